using System;
using UnityEngine;

/// <summary>
/// Chỉ số riêng của từng con thú cưỡi / quả bóng bay, lưu ngay trong InventoryItemData của nó:
/// dòng gốc quay lúc nhận (rand*), phần kẹo bồi thêm (boi*), sao (saoThu), màu (mauNhuom/mauDay),
/// mã riêng (maThuCuoi) để chọn. Chỉ số: 0 Máu, 1 % Máu, 2 Hồi máu, 3 Kinh nghiệm, 4 Giá bán, 5 Tốc độ.
/// </summary>
public static class ThuCuoiChiSo
{
    public const int SO_CHI_SO = 6;
    private static readonly string[] TEN = { "Máu", "% Máu", "Hồi máu", "Kinh nghiệm", "Giá bán", "Tốc độ" };

    public static bool LaDoDongHanh(ItemData item) => item != null && (item.LaThuCuoi() || item.LaBongBay());

    public static string TenChiSo(int chiSo) => chiSo >= 0 && chiSo < TEN.Length ? L.T(TEN[chiSo]) : "?";

    public static int Sao(InventoryItemData con) => con == null ? 1 : Mathf.Max(1, con.saoThu);

    // Ô lưu của một dòng: gốc quay lúc nhận (rand*) hoặc phần kẹo bồi (boi*).
    private static ref float Truong(InventoryItemData c, int i, bool boi)
    {
        switch (i)
        {
            case 0: if (boi) return ref c.boiMau; return ref c.randMaxHealth;
            case 1: if (boi) return ref c.boiPhanTramMau; return ref c.randHealthPercent;
            case 2: if (boi) return ref c.boiHoiMau; return ref c.randHealthRegenPercent;
            case 3: if (boi) return ref c.boiKinhNghiem; return ref c.randExpPercent;
            case 4: if (boi) return ref c.boiGiaBan; return ref c.randSellPricePercent;
            default: if (boi) return ref c.boiTocDo; return ref c.randTocDo;
        }
    }

    private static float Goc(InventoryItemData c, int i) => Truong(c, i, false);
    private static float Boi(InventoryItemData c, int i) => Truong(c, i, true);

    private static float O(float[] mang, int i) => mang != null && i >= 0 && i < mang.Length ? mang[i] : 0f;

    public static bool CoDong(InventoryItemData con, int chiSo)
        => con != null && chiSo >= 0 && chiSo < SO_CHI_SO && Goc(con, chiSo) > 0f;

    private static int SoDong(InventoryItemData con)
    {
        int n = 0;
        for (int i = 0; i < SO_CHI_SO; i++) if (CoDong(con, i)) n++;
        return n;
    }

    /// <summary>Con thú chưa từng được quay (chưa có mã riêng) thì cấp mã + 1 sao + quay các dòng đầu.</summary>
    public static void QuayNeuChuaCo(InventoryItemData con, ItemData nguon)
    {
        if (con == null || !LaDoDongHanh(nguon) || !string.IsNullOrEmpty(con.maThuCuoi)) return;
        con.maThuCuoi = Guid.NewGuid().ToString("N").Substring(0, 12);
        con.saoThu = 1;
        int muonCo = Mathf.Clamp(ThuCuoiConfig.Lay().soDongBanDau, 1, ThuCuoiConfig.Lay().soDongToiDa);
        while (SoDong(con) < muonCo && MoDongMoi(con) >= 0) { }
    }

    /// <summary>Mở thêm một dòng chỉ số ngẫu nhiên; trả về chỉ số vừa mở, -1 nếu đã đủ dòng.</summary>
    public static int MoDongMoi(InventoryItemData con)
    {
        ThuCuoiConfig cfg = ThuCuoiConfig.Lay();
        if (con == null || SoDong(con) >= Mathf.Min(cfg.soDongToiDa, SO_CHI_SO)) return -1;
        int batDau = UnityEngine.Random.Range(0, SO_CHI_SO);
        for (int k = 0; k < SO_CHI_SO; k++)
        {
            int i = (batDau + k) % SO_CHI_SO;
            if (CoDong(con, i)) continue;
            Truong(con, i, false) = Mathf.Max(0.0001f, UnityEngine.Random.Range(O(cfg.chiSoMin, i), O(cfg.chiSoMax, i)));
            return i;
        }
        return -1;
    }

    /// <summary>Cho ăn tối đa <paramref name="soKeo"/> kẹo vào một dòng; trả số kẹo thật sự dùng (dừng ở trần).</summary>
    public static int AnKeo(InventoryItemData con, int chiSo, int soKeo, out float dungSau)
    {
        dungSau = 0f;
        if (!CoDong(con, chiSo)) return 0;
        ThuCuoiConfig cfg = ThuCuoiConfig.Lay();
        float moiKeo = O(cfg.keoCong, chiSo), tran = O(cfg.tranChiSo, chiSo);
        float goc = Goc(con, chiSo), boi = Boi(con, chiSo);
        int daAn = 0;
        while (daAn < soKeo && moiKeo > 0f && goc + boi < tran)
        {
            boi = Mathf.Min(boi + moiKeo, tran - goc);
            daAn++;
        }
        Truong(con, chiSo, true) = boi;
        dungSau = goc + boi;
        return daAn;
    }

    /// <summary>Giá trị thật của một dòng: (gốc + bồi) × hệ số sao.</summary>
    public static float GiaTri(InventoryItemData con, ItemData data, int chiSo)
    {
        if (!CoDong(con, chiSo) || !LaDoDongHanh(data)) return 0f;
        return (Goc(con, chiSo) + Boi(con, chiSo)) * ThuCuoiConfig.Lay().HeSoSao(Sao(con));
    }

    /// <summary>Chữ hiển thị giá trị: Máu là số, còn lại là phần trăm.</summary>
    public static string Chu(int chiSo, float giaTri)
        => chiSo == 0 ? "+" + giaTri.ToString("0.#") : "+" + (giaTri * 100f).ToString("0.##") + "%";

    /// <summary>Con đang chọn (thú cưỡi hoặc bóng bay) trong kho, theo mã riêng.</summary>
    public static InventoryItemData TimMonDangChon(InventorySaveData inv, bool laBong)
    {
        string ma = inv == null ? null : (laBong ? inv.bongBayChon : inv.thuCuoiChon);
        if (string.IsNullOrEmpty(ma) || inv.items == null) return null;
        foreach (InventoryItemData mon in inv.items)
            if (mon != null && mon.maThuCuoi == ma) return mon;
        return null;
    }

    /// <summary>Mô tả sao + các dòng chỉ số (nối sau tên trong bảng thông tin).</summary>
    public static string MoTa(InventoryItemData con, ItemData data)
    {
        if (!LaDoDongHanh(data)) return "";
        if (con == null || string.IsNullOrEmpty(con.maThuCuoi))
            return "\n<color=#AAAAAA>" + L.T("Chỉ số quay khi nhận.") + "</color>";
        int sao = Sao(con);
        string s = "\n<color=#FFD24A>" + new string('★', sao) + "</color>";
        for (int i = 0; i < SO_CHI_SO; i++)
            if (CoDong(con, i)) s += "\n• " + TenChiSo(i) + ": " + Chu(i, GiaTri(con, data, i));
        return s;
    }
}
