/*
 * Holds the settings for the Giỗ Tổ event: the two faction codes, a daily chest table by rank,
 * weighted chest contents, the point-exchange counter, offering drop rates, and the bonus for the
 * smaller faction. Every reader goes through Lay(), which caches one instance. Lay() loads the
 * asset from Resources or builds one in memory, then DienMacDinh fills any list that is empty with
 * hand-written defaults. The static helpers turn a faction number into its code, display name or
 * offering item.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Số liệu sự kiện Giỗ Tổ: hai phe, rương mỗi ngày theo hạng, ruột rương
/// theo trọng số, quầy đổi điểm, tỉ lệ rơi lễ vật và phần cộng cho phe ít người.
/// Lấy asset trong Resources, không có thì tạo bản theo số tay.
/// </summary>
[CreateAssetMenu(fileName = "GioToConfig", menuName = "NongTrai/Sự Kiện Giỗ Tổ")]
public class GioToConfig : ScriptableObject
{
    // =================================================================
    //  HAI PHE
    // =================================================================

    /// <summary>Mã sự kiện và mã hai phe.</summary>
    public const string MA = "gioto";
    /// <summary>
    /// MaPhe returns these two codes for factions 1 and 2.
    /// </summary>
    public const string MA_SON = "gt_son";
    public const string MA_THUY = "gt_thuy";

    /// <summary>Tiền tố tên file lễ vật / rương.</summary>
    public const string TIEN_TO_LE_VAT = "GTO_";
    /// <summary>
    /// DA_NUI and NGOC_SONG below begin with TIEN_TO_LE_VAT, so LaLeVat accepts them. The two chest
    /// names are matched exactly by LaRuong instead.
    /// </summary>
    public const string TIEN_TO_RUONG = "GTR_";
    public const string DA_NUI = "GTO_da_nui";
    public const string NGOC_SONG = "GTO_ngoc_song";
    public const string RUONG_THANG = "GTR_ruong_thang";
    public const string RUONG_AN_UI = "GTR_ruong_an_ui";

    public const string BAY_THUONG = "BayCa";
    public const string BAY_VIP = "BayCaVIP";

    /// <summary>
    /// Factions are 1 and 2, and 0 means no faction. GioToClient sizes its per-faction arrays at 3
    /// and indexes them directly with these values, so slot 0 stays at its default.
    /// </summary>
    public const int PHE_SON = 1;
    public const int PHE_THUY = 2;

    /// <summary>
    /// Any value other than 1 or 2, including 0 or a negative number, gives an empty string. TenPhe
    /// and LeVatCua follow the same pattern.
    /// </summary>
    public static string MaPhe(int phe)
    {
        if (phe == PHE_THUY) return MA_THUY;
        if (phe == PHE_SON) return MA_SON;
        return "";
    }

    public static string TenPhe(int phe)
    {
        if (phe == PHE_THUY) return "Thủy Tinh";
        if (phe == PHE_SON) return "Sơn Tinh";
        return "";
    }

    public static string LeVatCua(int phe)
    {
        if (phe == PHE_THUY) return NGOC_SONG;
        if (phe == PHE_SON) return DA_NUI;
        return "";
    }

    // =================================================================
    //  RƯƠNG MỖI NGÀY THEO HẠNG
    // =================================================================

    [Header("Rương mỗi ngày theo hạng trong phe (phe thắng: Thắng Trận · phe thua: An Ủi)")]
    public List<HangRuong> bangRuong;

    /// <summary>
    /// Serializable lets Unity store the list inside the asset and edit it in the inspector.
    /// </summary>
    [System.Serializable]
    public class HangRuong
    {
        /// <summary>
        /// tu and den form an inclusive rank range.
        /// </summary>
        public int tu, den, soRuong;
        public HangRuong(int a, int b, int s) { tu = a; den = b; soRuong = s; }
    }

    /// <summary>Số rương mỗi ngày theo hạng.</summary>
    public int SoRuong(int hang)
    {
        // Rows are checked in list order and the first match wins. For example, rank 5 hits (4,
        // 10, 6) and returns 6. A rank outside every row, such as 150 or 0, falls through to
        // ruongConLai. bangRuong must be non-null, which DienMacDinh ensures when the object comes
        // from Lay().
        foreach (var h in bangRuong)
            if (hang >= h.tu && hang <= h.den) return h.soRuong;
        return ruongConLai;
    }

    // =================================================================
    //  RUỘT RƯƠNG (trọng số, máy chủ quay)
    // =================================================================

    public List<SuKienTetConfig.NhomRuot> ruotThang, ruotAnUi;

    /// <summary>Độ hiếm (0..4) của món: lấy bậc bên Tết rồi nâng theo nhóm ruột
    /// rương Giỗ Tổ có chứa món đó.</summary>
    public int BacCua(string tenFile)
    {
        // These two boxes are always rarity 4, whatever the tables say.
        if (tenFile == "HOP_ThuCung" || tenFile == "HOP_ThoiTrang") return 4;
        // The Tết rarity is the floor. The loop below can only raise it, never lower it.
        int bac = SuKienTetConfig.Lay().BacCua(tenFile);
        // Both content lists are scanned in full. The item takes the highest bac of any group that
        // lists it, so an item appearing in several groups gets the maximum.
        foreach (var ds in new[] { ruotThang, ruotAnUi })
            foreach (var nhom in ds)
                foreach (var m in nhom.mon)
                    if (m.ten == tenFile) bac = Mathf.Max(bac, nhom.bac);
        return bac;
    }

    /// <summary>
    /// The weights add up to 100 (25+25+25+10+5+4+2.5+2.5+0.8+0.2), so each one reads as a percent
    /// within the box group. A new list is built on each call.
    /// </summary>
    static List<SuKienTetConfig.MonTrongSo> Hop()
    {
        var ds = new List<SuKienTetConfig.MonTrongSo>();
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_HatGiong",   25f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_Ca",         25f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_MonAn",      25f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_HuyChuong",  10f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_PhuKien",     5f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_HaoRaldavex",    4f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_Canh",       2.5f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_DanhHieu",   2.5f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_ThoiTrang",  0.8f));
        ds.Add(new SuKienTetConfig.MonTrongSo("HOP_ThuCung",    0.2f));
        return ds;
    }

    /// <summary>
    /// The group weights total 100 (19+3+22+22+10+10+6+4+3+1).
    /// </summary>
    static List<SuKienTetConfig.NhomRuot> RuotThangMacDinh()
    {
        var ds = new List<SuKienTetConfig.NhomRuot>();
        ds.Add(SuKienTetConfig.Nhom("hoa",     19f, 5, 0, SuKienTetConfig.DeuNhau(SuKienTetConfig.HOA, 1f)));
        ds.Add(SuKienTetConfig.Nhom("ve",       3f, 1, 2, VeSuKien.DanhSach()));
        ds.Add(SuKienTetConfig.Nhom("vat_nuoi", 22f, 2, 1, SuKienTetConfig.VatNuoi()));
        ds.Add(SuKienTetConfig.Nhom("do_mo",    22f, 2, 1, SuKienTetConfig.DoMo()));
        ds.Add(SuKienTetConfig.Nhom("nhuom",    10f, 1, 1, SuKienTetConfig.Nhuom()));
        ds.Add(SuKienTetConfig.Nhom("day",      10f, 1, 1, SuKienTetConfig.Day()));
        ds.Add(SuKienTetConfig.Nhom("hop",       6f, 1, 3, Hop()));
        ds.Add(SuKienTetConfig.Nhom("keo",       4f, 1, 3, SuKienTetConfig.Keo()));
        ds.Add(SuKienTetConfig.Nhom("suu_tam",   3f, 1, 4, SuKienTetConfig.DeuNhau(ST_GIO_TO, 1f)));
        ds.Add(SuKienTetConfig.Nhom("da",        1f, 1, 4, SuKienTetConfig.DeuNhau(new[] { "DN_da_thang_sao" }, 1f)));
        return ds;
    }

    /// <summary>
    /// These weights also total 100 (22+2+23+23+10+10+4+3+2.5+0.5). Compared with the winning
    /// chest, weight moves from the rarer groups toward the common ones; for example, the da group
    /// drops from 1 to 0.5.
    /// </summary>
    static List<SuKienTetConfig.NhomRuot> RuotAnUiMacDinh()
    {
        var ds = new List<SuKienTetConfig.NhomRuot>();
        ds.Add(SuKienTetConfig.Nhom("hoa",     22f, 3, 0, SuKienTetConfig.DeuNhau(SuKienTetConfig.HOA, 1f)));
        ds.Add(SuKienTetConfig.Nhom("ve",       2f, 1, 2, VeSuKien.DanhSach()));
        ds.Add(SuKienTetConfig.Nhom("vat_nuoi", 23f, 1, 1, SuKienTetConfig.VatNuoi()));
        ds.Add(SuKienTetConfig.Nhom("do_mo",    23f, 1, 1, SuKienTetConfig.DoMo()));
        ds.Add(SuKienTetConfig.Nhom("nhuom",    10f, 1, 1, SuKienTetConfig.Nhuom()));
        ds.Add(SuKienTetConfig.Nhom("day",      10f, 1, 1, SuKienTetConfig.Day()));
        ds.Add(SuKienTetConfig.Nhom("hop",       4f, 1, 3, Hop()));
        ds.Add(SuKienTetConfig.Nhom("keo",       3f, 1, 3, SuKienTetConfig.Keo()));
        ds.Add(SuKienTetConfig.Nhom("suu_tam",  2.5f, 1, 4, SuKienTetConfig.DeuNhau(ST_GIO_TO, 1f)));
        ds.Add(SuKienTetConfig.Nhom("da",       0.5f, 1, 4, SuKienTetConfig.DeuNhau(new[] { "DN_da_thang_sao" }, 1f)));
        return ds;
    }

    // =================================================================
    //  QUẦY ĐỔI ĐIỂM
    // =================================================================

    [Header("Quầy đổi điểm")]
    public List<MonQuay> quay;

    /// <summary>
    /// An exchange entry holds the item name, its point price diem, and kieu. The defaults use kieu
    /// 0 for the TC_ items, 1 for the BB_ items and 2 for the ST_ items.
    /// </summary>
    [System.Serializable]
    public class MonQuay
    {
        public string ten;
        public int diem, kieu;
        public MonQuay(string t, int d, int k) { ten = t; diem = d; kieu = k; }
    }

    // =================================================================
    //  SƯU TẦM MỚI CỦA SỰ KIỆN NÀY
    // =================================================================

    public static readonly string[] ST_GIO_TO =
    {
        "ST_khung_go", "ST_khung_sen", "ST_khung_may",
        "ST_chan_co_moc", "ST_chan_bong_bong", "ST_ten_gio",
    };

    // =================================================================
    //  LỄ VẬT VÀ RƯƠNG
    // =================================================================

    /// <summary>Tên file hoặc tên món có phải lễ vật (tiền tố GTO_) hay không.</summary>
    public static bool LaLeVat(string tenFileHoacTen)
    {
        // A null or empty string is never an offering.
        if (string.IsNullOrEmpty(tenFileHoacTen)) return false;
        // Fast path: the name already carries the prefix. The comparison is ordinal, so it is
        // case-sensitive.
        if (tenFileHoacTen.StartsWith(TIEN_TO_LE_VAT, System.StringComparison.Ordinal)) return true;
        // Otherwise the text is treated as an item name and looked up, and the found item's asset
        // name is checked for the prefix.
        var it = ItemData.FindItem(tenFileHoacTen);
        return it != null && it.name.StartsWith(TIEN_TO_LE_VAT, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// This overload checks only the asset name and does no lookup.
    /// </summary>
    public static bool LaLeVat(ItemData it) =>
        it != null && it.name.StartsWith(TIEN_TO_LE_VAT, System.StringComparison.Ordinal);

    /// <summary>Món có phải một trong hai rương Giỗ Tổ hay không.</summary>
    public static bool LaRuong(ItemData it) =>
        it != null && (it.name == RUONG_THANG || it.name == RUONG_AN_UI);

    // =================================================================
    //  THỜI GIAN
    // =================================================================

    /// <summary>Trận kéo mấy ngày.</summary>
    [Header("Thời gian")]
    public int soNgayMacDinh = 15;

    /// <summary>
    /// The hour offset sets where one day ends and the next begins. HomNay passes it to
    /// SuKienTetConfig.NgayVN.
    /// </summary>
    [Tooltip("Lệch giờ để tính 'ngày' (giờ Việt Nam = +7). Chốt trận lúc 0 giờ theo giờ này.")]
    public int gioLechNgay = 7;

    /// <summary>Số ngày hiện tại theo giờ lệch gioLechNgay.</summary>
    public static int HomNay() => SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), Lay().gioLechNgay);

    // =================================================================
    //  TỈ LỆ RƠI
    // =================================================================

    [Header("Rơi lễ vật — Sơn Tinh")]
    [Tooltip("Thu hoạch: kỳ vọng = phút mọc ÷ số này (cây ≥ số phút này chắc chắn 1 cái) — y như nguyên liệu Tết.")]
    public float phutChacChan = 60f;
    [Tooltip("Cây mọc từ chừng này phút trở lên rơi 2 cái.")]
    public float phutRoiHai = 120f;
    [Tooltip("Mỗi nhát đào mỏ rơi bao nhiêu Đá Núi Tản.")]
    public float daMoiNhatDao = 1f;

    [Header("Rơi lễ vật — Thủy Tinh (mỗi con cá câu được)")]
    [Tooltip("Bẫy thường: % ra 1 Ngọc Sóng.")] public float phanTramBayThuong = 25f;
    [Tooltip("Bẫy VIP: % ra 1 Ngọc Sóng.")]    public float phanTramBayVip = 100f;

    // =================================================================
    //  CÔNG BẰNG: PHE ÍT NGƯỜI ĐƯỢC CỘNG
    // =================================================================

    [Header("Phe ít người được cộng tỉ lệ rơi")]
    [Tooltip("Tổng người đăng ký dưới số này thì chưa cộng (đầu sự kiện ít người, lệch là chuyện thường).")]
    public int nguoiToiThieuDeCong = 10;
    /// <summary>
    /// GioToClient.HeSoRoi uses these values. A faction whose share is below tiLePheIt2 gets
    /// congPheIt2; otherwise a share below tiLePheIt1 gets congPheIt1. Example: with 12 Sơn and 18
    /// Thủy, the total of 30 is at least 10 and Sơn's share is 0.40. That is not below 0.40 but is
    /// below 0.45, so Sơn's factor is 1.10. The tiLePheIt2 check runs first, so if it were larger
    /// than tiLePheIt1 the first tier could never be reached.
    /// </summary>
    public float tiLePheIt1 = 0.45f, congPheIt1 = 0.10f;
    public float tiLePheIt2 = 0.40f, congPheIt2 = 0.20f;

    // =================================================================
    //  BẪY CÁ BÁN Ở CỤ THỦ TỪ (chỉ phe Thủy Tinh)
    // =================================================================

    [Header("Bẫy cá bán ở Cụ Thủ Từ (chỉ phe Thủy Tinh) — giá như NPC mùa Thu trong City.unity")]
    public int giaBayThuongXu = 200;
    public int giaBayVipKc = 1;

    /// <summary>
    /// SoRuong returns this when no bangRuong row covers the rank.
    /// </summary>
    [Tooltip("Ngoài các hạng trên mà có dâng thì nhận chừng này rương.")]
    public int ruongConLai = 1;
    /// <summary>
    /// Points credited for each chest contributed, by chest type.
    /// </summary>
    [Header("Góp rương lấy điểm")]
    public int diemRuongThang = 10, diemRuongAnUi = 6;
    [Tooltip("Dâng / góp / mở / mua tối đa bao nhiêu một lần bấm.")]
    public int toiDaMotLan = 100;

    [Header("Ruột rương (bậc 0..4 = màu độ hiếm khi mở)")]
    [Tooltip("Rương Thắng Trận: % ra thêm món thứ 2.")] public float tiLeMonHaiThang = 25f;

    // =================================================================
    //  ỐNG LẤY (cache)
    // =================================================================

    static GioToConfig _cache;

    /// <summary>
    /// Lay() is the single entry point, and every later call returns the cached instance. Because
    /// Unity overloads the null check on _cache, a destroyed instance counts as null, and the
    /// config is loaded again.
    /// </summary>
    public static GioToConfig Lay()
    {
        if (_cache != null) return _cache;
        // Resources.Load returns null when no asset named GioToConfig exists in a Resources
        // folder.
        _cache = Resources.Load<GioToConfig>("GioToConfig");
        if (_cache == null)
            _cache = ScriptableObject.CreateInstance<GioToConfig>();
        // OnEnable has usually filled the lists already. This call only touches null or empty
        // lists, so running it twice leaves filled lists as they are.
        _cache.DienMacDinh();
        return _cache;
    }

    /// <summary>
    /// Unity calls OnEnable when the asset is loaded or an instance is created, so a directly
    /// referenced asset also gets its defaults.
    /// </summary>
    void OnEnable() => DienMacDinh();

    /// <summary>
    /// Each list is replaced only when null or empty. A non-empty list saved in the asset is kept
    /// exactly as authored, even if it is partial.
    /// </summary>
    public void DienMacDinh()
    {
        // The default rows cover ranks 1 to 100: rank 1 gets 10 chests, 2–3 get 8, 4–10 get 6,
        // 11–30 get 4, and 31–100 get 3. Any other rank uses ruongConLai.
        if (bangRuong == null || bangRuong.Count == 0)
            bangRuong = new List<HangRuong>
            {
                new HangRuong(1, 1, 10), new HangRuong(2, 3, 8), new HangRuong(4, 10, 6),
                new HangRuong(11, 30, 4), new HangRuong(31, 100, 3),
            };
        if (ruotThang == null || ruotThang.Count == 0) ruotThang = RuotThangMacDinh();
        if (ruotAnUi == null || ruotAnUi.Count == 0) ruotAnUi = RuotAnUiMacDinh();
        // The defaults are three TC_ items at 250 points, three BB_ items at 100, and the six
        // ST_GIO_TO collectibles at 20 each.
        if (quay == null || quay.Count == 0)
            quay = new List<MonQuay>
            {
                new MonQuay("TC_ngua_giong",     250, 0),
                new MonQuay("TC_voi_9_nga",       250, 0),
                new MonQuay("TC_ngua_hong",       250, 0),
                new MonQuay("BB_dieu_sao",        100, 1),
                new MonQuay("BB_dieu_rong",       100, 1),
                new MonQuay("BB_dieu_ca_chep",    100, 1),
                new MonQuay("ST_khung_go",        20, 2),
                new MonQuay("ST_khung_sen",        20, 2),
                new MonQuay("ST_khung_may",        20, 2),
                new MonQuay("ST_chan_co_moc",      20, 2),
                new MonQuay("ST_chan_bong_bong",   20, 2),
                new MonQuay("ST_ten_gio",          20, 2),
            };
    }
}
