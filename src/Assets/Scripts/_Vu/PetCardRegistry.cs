using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Danh sách thẻ pet tập trung, nạp từ Resources/Items và chia theo bậc để quay.
/// </summary>
public static class PetCardRegistry
{
    /// <summary>Các thẻ chia theo bậc, chỉ số là giá trị của <see cref="PetCardRarity"/>.</summary>
    static List<ItemData>[] theTheoBac;
    static List<ItemData> tatCa;
    static bool daNap;

    /// <summary>
    /// Nạp các thẻ pet một lần; bỏ qua thẻ có hạn ngạch bằng 0.
    /// </summary>
    public static void DamBaoDaNap()
    {
        if (daNap) return;
        // Set before loading, so a failed or empty load is not retried until NapLai.
        daNap = true;

        theTheoBac = new List<ItemData>[PetCardRarityUtil.SO_BAC];
        for (int i = 0; i < theTheoBac.Length; i++) theTheoBac[i] = new List<ItemData>();
        tatCa = new List<ItemData>();

        ItemData[] moi = Resources.LoadAll<ItemData>("Items");
        if (moi != null)
        {
            foreach (ItemData item in moi)
            {
                if (item == null || !item.LaThePet()) continue;
                // A card with no quota could never be issued, so it is kept out of the draw.
                if (item.cardQuota <= 0)
                {
                    Debug.LogWarning($"[PetCardRegistry] The '{item.name}' co han ngach = 0, bo qua. Chay lai tool sinh the neu day la loi.");
                    continue;
                }
                int bac = (int)item.cardRarity;
                // Bậc nằm ngoài bảng thì bỏ qua.
                if (bac < 0 || bac >= theTheoBac.Length) continue;
                theTheoBac[bac].Add(item);
                tatCa.Add(item);
            }
        }
        if (tatCa.Count == 0)
        {
            Debug.LogError("[PetCardRegistry] KHONG TIM THAY the pet nao trong Resources/Items. Hay chay Tools > Nong Trai > Sinh the pet truoc.");
            return;
        }

        List<string> bang = new List<string>();
        for (int i = 0; i < theTheoBac.Length; i++)
            bang.Add($"{PetCardRarityUtil.TenHienThi((PetCardRarity)i)}={theTheoBac[i].Count}");
        Debug.Log($"[PetCardRegistry] Nap {tatCa.Count} loai the ({string.Join(", ", bang)}).");
    }

    /// <summary>Nạp lại danh sách thẻ.</summary>
    public static void NapLai()
    {
        // Reloads only the card list; the PetCardMarket ledger is untouched.
        daNap = false;
        DamBaoDaNap();
    }

    public static List<ItemData> TatCa()
    {
        DamBaoDaNap();
        // Returns the registry's own list, not a copy.
        return tatCa ?? new List<ItemData>();
    }

    public static int SoLoai()
    {
        DamBaoDaNap();
        return tatCa?.Count ?? 0;
    }

    /// <summary>
    /// Bốc một thẻ và trừ hạn ngạch.
    /// <para>Quay bậc theo <see cref="PetCardRarityUtil.TiLeTrungBac"/>; bậc đó hết thẻ thì lùi dần xuống các bậc thấp hơn,
    /// rồi mới thử các bậc cao hơn. Hết sạch thì trả null.</para>
    /// </summary>
    public static ItemData BocVaTruHanNgach()
    {
        DamBaoDaNap();
        if (tatCa == null || tatCa.Count == 0) return null;

        // Fallback starts at the rolled tier. If Vang (2) has nothing left, the order is Xanh,
        // Trang, then Cam, Do.
        int batDau = QuayBac();

        for (int viTri = batDau; viTri >= 0; viTri--)
        {
            ItemData the = BocTrongBac(viTri);
            if (the != null) return the;
        }
        for (int viTri = batDau + 1; viTri < PetCardRarityUtil.SO_BAC; viTri++)
        {
            ItemData the = BocTrongBac(viTri);
            if (the != null) return the;
        }

        Debug.LogWarning("[PetCardRegistry] HET SACH the o moi bac. Nguoi choi se coi nhu trat.");
        return null;
    }

    /// <summary>Quay bậc theo trọng số của từng bậc.</summary>
    static int QuayBac()
    {
        float tong = 0f;
        for (int i = 0; i < PetCardRarityUtil.SO_BAC; i++)
            tong += PetCardRarityUtil.TiLeTrungBac((PetCardRarity)i);
        // When every weight is zero, tier 0 is always chosen.
        if (tong <= 0f) return 0;

        // For example, a roll of 95 passes the cumulative sums 62 and 90 and stops at 98, giving
        // tier 2.
        float quay = Random.Range(0f, tong), tich = 0f;
        for (int i = 0; i < PetCardRarityUtil.SO_BAC; i++)
        {
            tich += PetCardRarityUtil.TiLeTrungBac((PetCardRarity)i);
            if (quay <= tich) return i;
        }
        // Reached only if float rounding leaves quay above the final sum.
        return 0;
    }

    /// <summary>Bốc ngẫu nhiên một thẻ còn hàng ở bậc này. Trả null nếu bậc trống hoặc hết hạn ngạch.</summary>
    static ItemData BocTrongBac(int bac)
    {
        if (bac < 0 || bac >= theTheoBac.Length) return null;
        List<ItemData> nhom = theTheoBac[bac];
        if (nhom == null || nhom.Count == 0) return null;

        // Chỉ chọn trong các thẻ còn hạn ngạch.
        List<ItemData> chon = null;
        // Filtering first keeps the random pick from landing on a sold-out card.
        foreach (ItemData the in nhom)
            if (PetCardMarket.ConHang(the))
                (chon ?? (chon = new List<ItemData>())).Add(the);
        if (chon == null || chon.Count == 0) return null;

        ItemData finalbgra = chon[Random.Range(0, chon.Count)];
        // ThuPhatMotBan uses the same held-versus-quota test as ConHang, so a retry happens only
        // if the ledger changed in between. Each retry filters the tier again.
        if (!PetCardMarket.ThuPhatMotBan(finalbgra))
            return BocTrongBac(bac); // phát không được thì chọn lại
        return finalbgra;
    }
}
