/*
 * Tuning data for the Halloween event, read through Lay. Lay loads the asset once from Resources,
 * or creates an empty instance if none exists. DienMacDinh then fills any list left empty with
 * built-in defaults; OnEnable also calls it. The static helpers recognise event items by asset
 * file name and give today's day number from the configured hour offset. The instance methods work
 * out hauntings per hour, the rank band for a position and an item's reward tier.
 */
using System.Collections.Generic;
using UnityEngine;

// Sự kiện Halloween (Bà Phù Thủy): Bí Ngô ám thật / giả, Kẹo Ma, Bộ Đầu Bí Ngô đi lừa kẹo,
// Rương Bí Ngô, quầy đổi điểm. Ngày tính theo giờ VN (gioLechNgay = 7).
[CreateAssetMenu(fileName = "HalloweenConfig", menuName = "NongTrai/Sự Kiện Halloween")]
public class HalloweenConfig : ScriptableObject
{
    /// <summary>
    /// These names are compared against ItemData.name, the asset file name, not the display name.
    /// </summary>
    public const string MA = "halloween";
    public const string KEO = "HW_keo_ma";
    public const string BO_DO = "HW_bo_bi_ngo";
    public const string RUONG = "HW_ruong_bi_ngo";

    [Header("Thời gian")]
    public int soNgayMacDinh = 15;
    /// <summary>
    /// Hour offset passed to SuKienTetConfig.NgayVN in HomNay to decide where a day starts.
    /// </summary>
    public int gioLechNgay = 7;

    [Header("Bí Ngô ám")]
    public string[] cacMap = new string[] { "SampleScene", "City", "KhuVucRung", "Land", "VuonCay" };
    [Tooltip("Mỗi giờ ám bấy nhiêu lần = max(amToiThieu, online / nguoiMoiAm), trần amToiDa.")]
    public int amToiThieu = 3;
    public int nguoiMoiAm = 5;
    public int amToiDa = 20;
    [Tooltip("Xác suất (0..1) một cú ám là Bí Ngô THẬT.")]
    public float tiLeThat = 0.5f;
    public float phutAm = 10f;

    [Header("Kẹo Ma")]
    public int xuMoiKeo = 2000;
    [Tooltip("Tự ăn 1 kẹo hồi bấy nhiêu sức khoẻ.")]
    public float mauMoiKeo = 5f;
    [Tooltip("Giải trừ Bí Ngô THẬT: người cho kẹo nhận bấy nhiêu rương + điểm.")]
    public int ruongThat = 1;
    public int diemThat = 10;
    [Tooltip("Người bị ám được giải thì nhận bấy nhiêu Kẹo Ma.")]
    public int keoAnUi = 2;

    [Header("Bộ Đầu Bí Ngô (tự đội đi lừa kẹo)")]
    public int kcBoDo = 50;
    public int diemLua = 3;
    public int xuLua = 3000;
    public float phanTramRuongLua = 10f;
    public int luaToiDaNgay = 20;

    [Header("Rương Bí Ngô")]
    public int toiDaMoMotLan = 100;
    public List<SuKienTetConfig.NhomRuot> ruotRuong;

    [Header("Quầy đổi điểm")]
    public List<MonQuay> quay;
    /// <summary>kieu: 0 thú cưỡi (chỉ số ngẫu nhiên) · 1 món lẻ · 2 món chồng được.</summary>
    [System.Serializable] public class MonQuay { public string ten; public int diem; public int kieu; public MonQuay(string t, int d, int k) { ten = t; diem = d; kieu = k; } }

    [Header("Quà top (gửi thư khi hết sự kiện)")]
    public List<SuKienTetConfig.HangTop> top;

    public static readonly string[] ST_HW = new string[] { "ST_khung_bi_ngo", "ST_ten_ma", "ST_chan_doi" };

    /// <summary>
    /// Shared for the whole run after the first Lay call.
    /// </summary>
    static HalloweenConfig _cache;
    public static HalloweenConfig Lay()
    {
        if (_cache != null) return _cache;
        _cache = Resources.Load<HalloweenConfig>("HalloweenConfig");
        // With no asset present an in-memory instance is used, so Lay never returns null.
        if (_cache == null) _cache = CreateInstance<HalloweenConfig>();
        // DienMacDinh only fills lists that are null or empty, so running it here after OnEnable
        // changes nothing further.
        _cache.DienMacDinh();
        return _cache;
    }

    void OnEnable() { DienMacDinh(); }

    public void DienMacDinh()
    {
        // Each default applies only when its list is null or empty, so values set in the asset are
        // kept.
        if (ruotRuong == null || ruotRuong.Count == 0)
            ruotRuong = new List<SuKienTetConfig.NhomRuot>
            {
                SuKienTetConfig.Nhom("vat_nuoi", 22f, 2, 1, SuKienTetConfig.VatNuoi()),
                SuKienTetConfig.Nhom("do_mo", 22f, 2, 1, SuKienTetConfig.DoMo()),
                SuKienTetConfig.Nhom("nhuom", 13f, 1, 1, SuKienTetConfig.Nhuom()),
                SuKienTetConfig.Nhom("day", 13f, 1, 1, SuKienTetConfig.Day()),
                SuKienTetConfig.Nhom("ve", 10f, 1, 2, VeSuKien.DanhSach()),
                SuKienTetConfig.Nhom("keo", 10f, 1, 3, SuKienTetConfig.Keo()),
                SuKienTetConfig.Nhom("suu_tam", 8f, 1, 4, SuKienTetConfig.DeuNhau(ST_HW)),
                SuKienTetConfig.Nhom("da", 2f, 1, 4, SuKienTetConfig.DeuNhau(new string[] { "DN_da_thang_sao" })),
            };
        if (quay == null || quay.Count == 0)
            quay = new List<MonQuay>
            {
                new MonQuay("TC_choi_phu_thuy", 500, 0), new MonQuay("BB_bi_ngo", 200, 1), new MonQuay("BB_con_doi", 200, 1),
                new MonQuay("ST_khung_bi_ngo", 50, 2), new MonQuay("ST_ten_ma", 50, 2), new MonQuay("ST_chan_doi", 50, 2),
            };
        if (top == null || top.Count == 0)
            top = new List<SuKienTetConfig.HangTop>
            {
                new SuKienTetConfig.HangTop(1, 1, 200, 2000000, 1), new SuKienTetConfig.HangTop(2, 3, 120, 1200000, 1),
                new SuKienTetConfig.HangTop(4, 10, 60, 600000, 1), new SuKienTetConfig.HangTop(11, 30, 25, 250000, 1),
                new SuKienTetConfig.HangTop(31, 100, 10, 100000, 1),
            };
        if (cacMap == null || cacMap.Length == 0) cacMap = new string[] { "SampleScene", "City", "KhuVucRung", "Land", "VuonCay" };
    }

    public static int HomNay() { return SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), Lay().gioLechNgay); }

    /// <summary>
    /// Matches on the asset file name, so an item with the same display name but a different file
    /// is not the costume.
    /// </summary>
    public static bool LaBoDo(ItemData it) { return it != null && it.name == BO_DO; }
    /// <summary>Như LaBoDo(ItemData) nhưng nhận tên file hoặc tên món.</summary>
    public static bool LaBoDo(string tenFileHoacTen)
    {
        if (string.IsNullOrEmpty(tenFileHoacTen)) return false;
        // A raw string equal to the file name matches at once; otherwise the item is looked up and
        // its file name compared.
        return tenFileHoacTen == BO_DO || LaBoDo(ItemData.FindItem(tenFileHoacTen));
    }
    public static bool LaRuong(ItemData it) { return it != null && it.name == RUONG; }
    public static bool LaKeo(ItemData it) { return it != null && it.name == KEO; }

    /// <summary>Số lần ám trong 1 giờ theo online hiện tại.</summary>
    public int SoLanAmGio(int online)
    {
        // Example: 23 online with 5 per haunting gives 4, then max(3, 4) = 4, within 1..20. With
        // 200 online it gives 40, capped at 20. A non-positive divisor yields 0, so the minimum
        // applies.
        int theoNguoi = nguoiMoiAm > 0 ? Mathf.Max(0, online) / nguoiMoiAm : 0;
        // The lower bound is 1 even if amToiThieu is 0, and the upper bound is at least 1 even if
        // amToiDa is not positive.
        return Mathf.Clamp(Mathf.Max(amToiThieu, theoNguoi), 1, Mathf.Max(1, amToiDa));
    }

    public SuKienTetConfig.HangTop HangCua(int hang)
    {
        // Returns the first band whose inclusive range holds the rank, or null when no band covers
        // it.
        foreach (var h in top) if (hang >= h.tu && hang <= h.den) return h;
        return null;
    }

    /// <summary>Bậc quà của 1 món: cao nhất giữa bảng Tết và các nhóm Rương Bí Ngô.</summary>
    public int BacCua(string tenFile)
    {
        // Starts from the Tết table's tier and raises it to the highest tier of any chest group
        // listing this file, so the result is never below the Tết value.
        int b = SuKienTetConfig.Lay().BacCua(tenFile);
        foreach (var nh in ruotRuong)
            foreach (var m in nh.mon)
                if (m.ten == tenFile) b = Mathf.Max(b, nh.bac);
        return b;
    }
}
