using UnityEngine;

/// <summary>
/// Bậc độ hiếm của một món đồ — CHỈ dùng để vẽ hiệu ứng, không đụng gameplay.
/// 0 thường, 1 hiếm, 2 quý, 3 huyền thoại. Giá lấy max(sellPrice, buyPrice/2) rồi so ngưỡng.
/// </summary>
public static class DoHiem
{
    public static int Bac(ItemData it)
    {
        if (it == null) return 0;
        CauHinhHieuUng cf = CauHinhHieuUng.Lay();
        int b = 0;
        // Integer division: with sell 2500 and buy 7001, the price is max(2500, 3500) = 3500,
        // which is tier 1 at default thresholds.
        int gia = Mathf.Max(it.sellPrice, it.buyPrice / 2);
        if (gia >= cf.giaHuyenThoai) b = 3;
        else if (gia >= cf.giaQuy) b = 2;
        else if (gia >= cf.giaHiem) b = 1;
        switch (it.type)
        {
            case ItemData.ItemType.Equipment:
            case ItemData.ItemType.Title:
                b = Mathf.Max(b, 2);
                break;
            case ItemData.ItemType.PetCard:
                // The clamp keeps the tier within 0..3, the valid indexes of MAU.
                b = Mathf.Max(b, Mathf.Clamp((int)it.cardRarity, 0, 3));
                break;
        }
        // A rainbow gem is always tier 3. The green..blue check relies on those enum values being
        // contiguous.
        if (it.category == ItemData.ItemCategory.Gem_Rainbow) b = 3;
        else if (it.category >= ItemData.ItemCategory.Gem_Green &&
                 it.category <= ItemData.ItemCategory.Gem_Blue && it.gemLevel >= 3)
            b = Mathf.Max(b, 2);
        if (it.isGiftBox) b = Mathf.Max(b, 1);
        return b;
    }

    /// <summary>Màu viền / vệt theo bậc: 0 trong suốt, 1 xanh lam, 2 tím, 3 vàng.</summary>
    public static readonly Color[] MAU = {
        Color.clear,
        new Color(0.35f, 0.75f, 1f),
        new Color(0.78f, 0.45f, 1f),
        new Color(1f, 0.82f, 0.3f)
    };
}
