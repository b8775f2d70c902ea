/*
 * Keeps the Christmas event's tuning values in a ScriptableObject and serves one shared instance
 * through Lay, which loads the asset from Resources or falls back to an in-memory default.
 * DienMacDinh fills any empty reward tables, shop list or map list with built-in entries; it runs
 * on enable and on the first Lay. Instance methods turn these values into per-hour pile counts,
 * box drop counts, random stocking bundle sizes, reward tiers and a four-step build stage. Static
 * helpers identify the stocking and bag items by asset name.
 */
using System.Collections.Generic;
using UnityEngine;

// Sự kiện giáng sinh: đắp người tuyết, Chiếc Tất, Túi Quà Noel, quầy đổi điểm.
// Ngày tính theo giờ VN (gioLechNgay = 7).
[CreateAssetMenu(fileName = "GiangSinhConfig", menuName = "NongTrai/Sự Kiện Giáng Sinh")]
public class GiangSinhConfig : ScriptableObject
{
    public const string MA = "giangsinh";
    public const string MA_NGAY = "gs_ngay";
    public const string TAT = "GS_tat_noel";
    public const string TUI = "GS_tui_qua_noel";
    public const string HOP_MUA_DONG = "Hop_Qua";

    [Header("Thời gian")]
    public int soNgayMacDinh = 15;
    public int gioLechNgay = 7;

    [Header("Đống tuyết")]
    public string[] cacMap = new string[] { "SampleScene", "City", "KhuVucRung", "Land", "VuonCay" };
    [Tooltip("Mỗi giờ rải bấy nhiêu đống = max(dongToiThieu, online / nguoiMoiDong).")]
    public int dongToiThieu = 10;
    public int nguoiMoiDong = 2;
    [Tooltip("Tối đa bao nhiêu đống chưa đắp xong cùng lúc (đống không tự mất).")]
    public int dongToiDa = 40;
    [Tooltip("Số cục cần cho 1 người tuyết — BÍ MẬT, bốc ngẫu nhiên trong khoảng này.")]
    public int cucIt = 15;
    [Tooltip("Số cục cần cho 1 người tuyết — BÍ MẬT, bốc ngẫu nhiên trong khoảng này.")]
    public int cucNhieu = 30;
    public float cachChoCu = 8f;
    public int nhoChoCu = 60;
    [Tooltip("Cách Ông Già Noel ít nhất chừng này (khỏi đắp ngay cạnh chỗ lấy tuyết).")]
    public float cachNoel = 12f;
    [Tooltip("Người tuyết xong đứng trang trí bấy nhiêu phút rồi tan.")]
    public float phutNguoiTuyetDung = 10f;

    [Header("Đắp")]
    [Tooltip("Server: đứng cách đống tối đa bấy nhiêu thì đắp được.")]
    public float banKinhDap = 3f;
    [Tooltip("Máy người chơi: chạm trong bán kính này.")]
    public float banKinhCham = 2.6f;
    public int diemMoiCuc = 1;
    public int diemHoanThanh = 10;
    [Tooltip("% mỗi cục đắp ra 1 Chiếc Tất.")]
    public float phanTramTat = 5f;
    public int tatToiDaNgay = 10;
    public int toiDaMoMotLan = 100;

    [Header("Xe tuần lộc")]
    [Tooltip("Cả server đắp đủ bấy nhiêu người tuyết (dồn nhiều giờ) thì xe tuần lộc bay qua Thành Phố.")]
    public int mocNguoiTuyet = 50;
    public string sceneXe = "City";
    [Tooltip("Số Hộp Quà Mùa Đông rơi = max(hopToiThieu, hopMoiNguoi × online), trần hopToiDa.")]
    public int hopToiThieu = 10;
    public float hopMoiNguoi = 2f;
    public int hopToiDa = 60;
    public int nhatToiDa = 5;
    public float giayXeBay = 8f;
    public float phutHopNam = 5f;
    public float banKinhNhat = 2f;

    // Tỉ lệ văng 1 cục (cục gộp 1,2,3,5,7,10)
    [System.Serializable] public class MocKc { public int kc; public float tiLe; public MocKc(int k, float t) { kc = k; tiLe = t; } }
    /// <summary>
    /// Weighted table for how many stockings one drop bundles together. The weights need not sum to
    /// 100, and BocKcTat counts negative weights as zero.
    /// </summary>
    public List<MocKc> kcTat;

    // Túi Quà Noel: mở ra bốc 1 nhóm → bốc món.
    [Header("Túi Quà Noel (người đắp cục cuối — mở ra quà như các sự kiện trước)")]
    public List<SuKienTetConfig.NhomRuot> ruotTui;

    [Header("Quầy đổi (điểm + xu — xu ×10 theo user)")]
    public List<MonQuay> quay;
    [System.Serializable] public class MonQuay { public string ten; public int diem; public int xu; public int kieu; public MonQuay(string t, int d, int x, int k) { ten = t; diem = d; xu = x; kieu = k; } }

    // Bộ sưu tầm Noel.
    public static readonly string[] ST_GS = new string[] { "ST_chan_tuyet", "ST_ten_bang", "ST_khung_bang" };

    /// <summary>
    /// Weighted contents of the bag's "hop" group; the weights add up to exactly 100.
    /// </summary>
    static List<SuKienTetConfig.MonTrongSo> Hop()
    {
        var v = new List<SuKienTetConfig.MonTrongSo>();
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_HatGiong", 25f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_Ca", 25f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_MonAn", 25f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_HuyChuong", 10f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_PhuKien", 5f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_HaoRaldavex", 4f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_Canh", 2.5f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_DanhHieu", 2.5f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_ThoiTrang", 0.8f));
        v.Add(new SuKienTetConfig.MonTrongSo("HOP_ThuCung", 0.2f));
        return v;
    }

    static GiangSinhConfig _cache;
    /// <summary>
    /// Returns the cached instance. The first call loads the asset named GiangSinhConfig from
    /// Resources, creates a default instance if none is found, and then fills defaults, so callers
    /// never get null.
    /// </summary>
    public static GiangSinhConfig Lay()
    {
        if (_cache != null) return _cache;
        _cache = Resources.Load<GiangSinhConfig>("GiangSinhConfig");
        if (_cache == null) _cache = CreateInstance<GiangSinhConfig>();
        _cache.DienMacDinh();
        return _cache;
    }

    void OnEnable() { DienMacDinh(); }

    /// <summary>
    /// Replaces only null or empty lists, so lists set in the asset are kept. cacMap gets the same
    /// default as its field initialiser.
    /// </summary>
    public void DienMacDinh()
    {
        if (kcTat == null || kcTat.Count == 0)
        {
            kcTat = new List<MocKc>{
                new MocKc(1, 50f), new MocKc(2, 25f), new MocKc(3, 12f),
                new MocKc(5, 8f), new MocKc(7, 3.5f), new MocKc(10, 1.5f)
            };
        }
        if (ruotTui == null || ruotTui.Count == 0)
        {
            var r = new List<SuKienTetConfig.NhomRuot>();
            r.Add(SuKienTetConfig.Nhom("vat_nuoi", 22f, 2, 1, SuKienTetConfig.VatNuoi()));
            r.Add(SuKienTetConfig.Nhom("do_mo", 22f, 2, 1, SuKienTetConfig.DoMo()));
            r.Add(SuKienTetConfig.Nhom("nhuom", 13f, 1, 1, SuKienTetConfig.Nhuom()));
            r.Add(SuKienTetConfig.Nhom("day", 13f, 1, 1, SuKienTetConfig.Day()));
            r.Add(SuKienTetConfig.Nhom("ve", 10f, 1, 2, VeSuKien.DanhSach()));
            r.Add(SuKienTetConfig.Nhom("keo", 8f, 1, 3, SuKienTetConfig.Keo()));
            r.Add(SuKienTetConfig.Nhom("hop", 6f, 1, 3, Hop()));
            r.Add(SuKienTetConfig.Nhom("suu_tam", 4f, 1, 4, SuKienTetConfig.DeuNhau(ST_GS, 1f)));
            r.Add(SuKienTetConfig.Nhom("da", 2f, 1, 4, SuKienTetConfig.DeuNhau(new string[] { "DN_da_thang_sao" }, 1f)));
            ruotTui = r;
        }
        if (quay == null || quay.Count == 0)
        {
            var v = new List<MonQuay>();
            v.Add(new MonQuay("TC_tuan_loc", 500, 1000000, 0));
            v.Add(new MonQuay("TC_bach_loc", 500, 1000000, 0));
            v.Add(new MonQuay("BB_nguoi_tuyet", 200, 300000, 1));
            v.Add(new MonQuay("BB_tim_doi", 200, 300000, 1));
            v.Add(new MonQuay("BB_ga_con", 200, 300000, 1));
            v.Add(new MonQuay("ST_chan_tuyet", 50, 50000, 2));
            v.Add(new MonQuay("ST_ten_bang", 50, 50000, 2));
            v.Add(new MonQuay("ST_khung_bang", 50, 50000, 2));
            quay = v;
        }
        if (cacMap == null || cacMap.Length == 0) cacMap = new string[] { "SampleScene", "City", "KhuVucRung", "Land", "VuonCay" };
    }

    /// <summary>
    /// Compares the item asset's name with one of the file constants; a null item gives false.
    /// </summary>
    public static bool La(ItemData it, string file) { return it != null && it.name == file; }
    public static bool LaTat(ItemData it) { return La(it, TAT); }
    public static bool LaTui(ItemData it) { return La(it, TUI); }
    /// <summary>
    /// Passes gioLechNgay from the shared instance to NgayVN, so a value set in the asset takes the
    /// place of the field's default.
    /// </summary>
    public static int HomNay() { return SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), Lay().gioLechNgay); }

    // Số đống rải trong 1 giờ theo online hiện tại.
    public int SoDongGio(int online)
    {
        // With defaults, 25 online / 2 gives 12, and max(10, 12) gives 12 piles. Negative online
        // counts as 0, a non-positive nguoiMoiDong ignores online entirely, and the result is at
        // least 1.
        int tu = nguoiMoiDong > 0 ? Mathf.Max(0, online) / nguoiMoiDong : 0;
        return Mathf.Max(1, Mathf.Max(dongToiThieu, tu));
    }

    // Số Hộp Quà Mùa Đông rơi tại 1 người tuyết.
    public int SoHopRoi(int online)
    {
        // With defaults, 20 online gives round(2×20) = 40 boxes, while 50 online gives 100, which
        // is capped at 60. The cap stays at least 1 even if hopToiDa is zero or below.
        return Mathf.Clamp(Mathf.Max(hopToiThieu, Mathf.RoundToInt(hopMoiNguoi * online)), 1, Mathf.Max(1, hopToiDa));
    }

    // Bốc ngẫu nhiên theo tỉ lệ → số cục gộp.
    public int BocKcTat()
    {
        // Roulette pick: r lands in [0, total], and the first entry whose running weight reaches r
        // wins. With defaults, r = 60 drops to 10 after the first entry, then to −15 on the
        // second, so it returns 2.
        float t = 0f;
        foreach (var m in kcTat) t += Mathf.Max(0f, m.tiLe);
        float r = Random.value * t;
        foreach (var m in kcTat)
        {
            r -= Mathf.Max(0f, m.tiLe);
            if (r <= 0f) return m.kc;
        }
        // Reached only when no entry brought r to zero or below, as with an empty table, which
        // returns 1.
        return kcTat.Count > 0 ? kcTat[0].kc : 1;
    }

    // Bậc quà của 1 món: Hộp Thú Cưng / Hộp Thời Trang là bậc 4, còn lại lấy bậc cao nhất
    // giữa sự kiện Tết và các nhóm trong Túi Quà Noel.
    public int BacCua(string tenFile)
    {
        if (tenFile == "HOP_ThuCung" || tenFile == "HOP_ThoiTrang") return 4;
        // Starts from the Tết event's tier and raises it to the highest tier of any bag group that
        // lists the item. An item found in several places therefore takes the highest tier.
        int b = SuKienTetConfig.Lay().BacCua(tenFile);
        foreach (var nh in ruotTui)
            foreach (var m in nh.mon)
                if (m.ten == tenFile) b = Mathf.Max(b, nh.bac);
        return b;
    }

    // Dạng 0..3 theo số đã đắp so với số cần: dưới 1/3 → 0, dưới 2/3 → 1, chưa đủ → 2, đủ → 3.
    public static int Dang(int da, int can)
    {
        // Integer cross-multiplication avoids rounding from division. With can = 30, da 9 gives 0,
        // da 10 gives 1, da 20 gives 2 and da 30 gives 3. A can of 0 with da of 0 or more gives 3.
        if (da < can) return da * 3 >= can ? (da * 3 >= can * 2 ? 2 : 1) : 0;
        return 3;
    }
}
