using UnityEngine;

/// <summary>
/// Các bậc của <see cref="PetCardRarity"/>: tên tiếng Việt, màu, khoảng giá bán lại và tỉ lệ trúng, dùng chung
/// cho mọi chỗ cần đến, để không chép con số ra nhiều nơi:
/// - <see cref="PetCardMarket.GiaThuMua"/> để thu mua,
/// - <see cref="PetCardRegistry.BocVaTruHanNgach"/> để quay thẻ.
/// </summary>
public static class PetCardRarityUtil
{
    /// <summary>
    /// This sets the size of the registry's tier array and bounds loops that cast 0..SO_BAC-1 to
    /// the enum, so it must match the number of tiers.
    /// </summary>
    public const int SO_BAC = 5;

    /// <summary>Tên in ra màn. Gọi thêm <see cref="MaMauHex"/> để tô màu.</summary>
    public static string TenHienThi(PetCardRarity r)
    {
        switch (r)
        {
            case PetCardRarity.Trang: return "Trắng";
            case PetCardRarity.Xanh:  return "Xanh";
            case PetCardRarity.Vang:  return "Vàng";
            case PetCardRarity.Cam:   return "Cam";
            case PetCardRarity.Do:    return "Đỏ";
            default:                  return "?";
        }
    }

    /// <summary>
    /// Màu của từng bậc.
    /// </summary>
    public static Color Mau(PetCardRarity r)
    {
        switch (r)
        {
            case PetCardRarity.Trang: return new Color(0.82f, 0.85f, 0.89f);
            case PetCardRarity.Xanh:  return new Color(0.30f, 0.75f, 0.62f);
            case PetCardRarity.Vang:  return new Color(0.92f, 0.75f, 0.22f);
            case PetCardRarity.Cam:   return new Color(0.95f, 0.55f, 0.18f);
            case PetCardRarity.Do:    return new Color(0.90f, 0.25f, 0.25f);
            default:                  return Color.white;
        }
    }

    /// <summary>
    /// Returns RRGGBB without a leading '#'.
    /// </summary>
    public static string MaMauHex(PetCardRarity r)
        => ColorUtility.ToHtmlStringRGB(Mau(r));

    /// <summary>
    /// Khoảng giá bán lại (sàn, trần) của từng bậc.
    /// </summary>
    public static void KhoangGia(PetCardRarity r, out long san, out long tran)
    {
        switch (r)
        {
            case PetCardRarity.Trang: san = 500;  tran = 3000;   break;
            case PetCardRarity.Xanh:  san = 3000;  tran = 15000;  break;
            case PetCardRarity.Vang:  san = 20000;  tran = 80000;  break;
            case PetCardRarity.Cam:   san = 150000;  tran = 500000; break;
            case PetCardRarity.Do:    san = 1000000;  tran = 3000000;break;
            // Unknown tiers fall back to the Trang range.
            default:                  san = 500;  tran = 3000;   break;
        }
    }
    
    /// <summary>
    /// Tỷ lệ trúng từng bậc (trọng số).
    /// </summary>
    public static float TiLeTrungBac(PetCardRarity r)
    {
        switch (r)
        {
            // Weights are relative. These sum to 100, so Do is rolled 0.2% of the time, and a zero
            // weight is never rolled directly.
            case PetCardRarity.Trang: return 62f;
            case PetCardRarity.Xanh:  return 28f;
            case PetCardRarity.Vang:  return 8f;
            case PetCardRarity.Cam:   return 1.8f;
            case PetCardRarity.Do:    return 0.2f;
            default:                  return 0f;
        }
    }
}
