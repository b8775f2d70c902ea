/*
 * A ScriptableObject that holds the Tet event's tuning in one place: item names, ingredient drop
 * weights, cake recipes, the possible contents of opened cakes, red envelope tiers, the shop list,
 * top-rank rewards and where the event objects sit. Lay() loads the asset from Resources once, or
 * builds one in memory if none exists, and caches it for every later call. DienMacDinh then fills
 * each list that has no field initializer, but only if that list is still null or empty. Small
 * builder helpers make the default weighted tables for cake contents. Static helpers check whether
 * an item is a Tet item and turn Unix seconds into a day number with an hour offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tỉ lệ + toạ độ của sự kiện Tết. User chỉnh ở đây không phải sửa code.
/// Để ở Resources.Load("SuKienTetConfig").
/// </summary>
[CreateAssetMenu(fileName = "SuKienTetConfig", menuName = "NongTrai/Sự Kiện Tết Config")]
public class SuKienTetConfig : ScriptableObject
{
    /// <summary>Mã phần cấu hình này.</summary>
    public const string MA = "tet";

    /// <summary>Tiền tố tên món của đồ Tết.</summary>
    public const string TIEN_TO_DO_TET = "TET_";

    /// <summary>Tên các món nguyên liệu, bánh và lì xì Tết.</summary>
    public const string GAO_NEP = "TET_gao_nep";
    public const string DAU_XANH = "TET_dau_xanh";
    public const string LA_DONG = "TET_la_dong";
    public const string LA_CHUOI = "TET_la_chuoi";
    public const string THIT_HEO = "TET_thit_heo";
    public const string BANH_CHUNG = "TET_banh_chung";
    public const string BANH_DAY = "TET_banh_day";
    /// <summary>
    /// The two red envelope item names, which also name the two envelope tier lists liXiDo and
    /// liXiVang below.
    /// </summary>
    public const string LI_XI_DO = "TET_li_xi_do";
    public const string LI_XI_VANG = "TET_li_xi_vang";

    [Header("Thời gian")]
    [Tooltip("Số ngày mặc định khi admin bấm Bật.")]
    public int soNgayMacDinh = 30;
    [Tooltip("Lệch giờ để tính 'ngày' hái lộc (giờ Việt Nam = +7).")]
    public int gioLechNgay = 7;

    [Header("Nguyên liệu rơi khi tự tay thu hoạch")]
    [Tooltip("Tỉ lệ rơi = phút mọc ÷ số này (cây ≥ số phút này chắc chắn rơi 1 món).")]
    public float phutChacChan = 60f;
    [Tooltip("Cây mọc từ chừng này phút trở lên rơi 2 món.")]
    public float phutRoiHai = 120f;
    /// <summary>
    /// The default weights are 32+24+16+16+12 = 100, so each one also reads as a percent of the
    /// total.
    /// </summary>
    public List<MonTrongSo> nguyenLieuRoi = new List<MonTrongSo>
    {
        new MonTrongSo(GAO_NEP, 32), new MonTrongSo(DAU_XANH, 24),
        new MonTrongSo(LA_DONG, 16), new MonTrongSo(LA_CHUOI, 16), new MonTrongSo(THIT_HEO, 12),
    };

    [Header("Gói bánh")]
    public List<NguyenLieu> congThucChung = new List<NguyenLieu>
    {
        new NguyenLieu(GAO_NEP, 2), new NguyenLieu(LA_DONG, 2),
        new NguyenLieu(DAU_XANH, 1), new NguyenLieu(THIT_HEO, 1),
    };
    public int kcBanhChung = 2;
    public List<NguyenLieu> congThucDay = new List<NguyenLieu>
    {
        new NguyenLieu(GAO_NEP, 2), new NguyenLieu(LA_CHUOI, 1), new NguyenLieu(DAU_XANH, 1),
    };
    public int xuBanhDay = 10000;
    [Tooltip("Gói / góp / mở tối đa bao nhiêu cái một lần bấm.")]
    public int toiDaMotLan = 100;

    [Header("Góp bánh lấy điểm")]
    public int diemBanhChung = 10;
    public int diemBanhDay = 6;

    [Header("Mở bánh")]
    [Tooltip("Bánh chưng: % ra thêm món thứ 2.")]
    public float tiLeMonHaiChung = 25f;
    /// <summary>
    /// These lists, and liXiDo, liXiVang, quay and top, have no initializer. They stay null until
    /// DienMacDinh runs.
    /// </summary>
    public List<NhomRuot> ruotChung;
    public List<NhomRuot> ruotDay;

    [Header("Lì xì")]
    public List<MocLiXi> liXiDo;
    public List<MocLiXi> liXiVang;
    [Tooltip("Mở lì xì trúng từ chừng này xu / KC trở lên thì có pháo + chữ ĐẠI CÁT.")]
    public int xuTrungLon = 100000;
    public int kcTrungLon = 20;

    [Header("Cây mai")]
    public int locVang = 5;
    public int locDo = 2;
    [Tooltip("Tổng lộc cả server để cây mai chuyển dáng 2 / dáng 3.")]
    public int locDang2 = 1500;
    public int locDang3 = 6000;

    [Header("Quầy Ông Đồ")]
    public List<MonQuay> quay;

    [Header("Quà top cây mai (gửi thư khi hết sự kiện)")]
    public List<HangTop> top;
    [Tooltip("Ngoài top 100 mà đủ chừng này lộc thì nhận xu an ủi.")]
    public int locAnUi = 30;
    public int xuAnUi = 30000;

    [Header("Chỗ đặt Ông Đồ + 2 cây (toạ độ thế giới)")]
    [Tooltip("Nông trại chung: ngã tư đường đất giữa 4 ruộng — Ông Đồ ngồi giữa, đào trái, mai phải. Số do user chỉnh tay trong game 24/11 — gốc SuKienTet_Canh + toạ độ của từng vật (local).")]
    public string sceneDat = "SampleScene";
    public Vector2 viTriGoc = new Vector2(0.14f, 10.44f);
    public Vector2 viTriOngDo = new Vector2(-12.11f, -1.23f);
    public Vector2 viTriDao = new Vector2(-14f, -3.39f);
    public Vector2 viTriMai = new Vector2(-10.11f, -3.39f);
    [Tooltip("Đứng cách bao nhiêu (đơn vị) thì chạm được.")]
    public float tamVoi = 3.5f;

    /// <summary>
    /// Seven collectible names. The suu_tam cake group uses them with equal weight, and the same
    /// seven appear in the default quay at 50 points each.
    /// </summary>
    static readonly string[] ST_TET =
    {
        "ST_khung_cau_doi", "ST_khung_vang", "ST_ten_vang", "ST_ten_lua",
        "ST_chan_hoa_dao", "ST_chan_dong_xu", "ST_chan_tia_lua",
    };
    /// <summary>
    /// Forty-five flower item names. DeuNhau gives each weight 1, so inside a hoa group every
    /// flower has the same share.
    /// </summary>
    internal static readonly string[] HOA =
    {
        "Hoa_Anhdao", "Hoa_Bimbip", "Hoa_Bingan", "Hoa_Camchuong", "Hoa_Camtucau",
        "Hoa_Chuongxanh", "Hoa_Cuchoami", "Hoa_Cucvang", "Hoa_Cucvantho", "Hoa_Cuczinnia",
        "Hoa_Dambut", "Hoa_Dienvi", "Hoa_Doquyen", "Hoa_Duacanh", "Hoa_Giaytim",
        "Hoa_Giottuyet", "Hoa_Gungdo", "Hoa_Hong", "Hoa_Hongmon", "Hoa_Huongduong",
        "Hoa_Luuly", "Hoa_Lycam", "Hoa_Lytrang", "Hoa_Mantrang", "Hoa_Maoluongvang",
        "Hoa_Maudon", "Hoa_Moclantrang", "Hoa_Ngusac", "Hoa_Nhai", "Hoa_Nhungtuyet",
        "Hoa_OaiHuong", "Hoa_Pangxe", "Hoa_Phonglando", "Hoa_Phonglantim", "Hoa_Saonhai",
        "Hoa_Sen", "Hoa_Suhong", "Hoa_Suvang", "Hoa_Thanhcuc", "Hoa_Thiendieu",
        "Hoa_Thuytienvang", "Hoa_Trado", "Hoa_Tulip", "Hoa_Tulipdo", "Hoa_Violet",
    };

    /// <summary>
    /// A name with a relative weight. The tables here set weights by hand, so their totals vary
    /// (Keo sums to 100, VatNuoi to 110.5).
    /// </summary>
    [Serializable] public class MonTrongSo { public string ten; public float trongSo; public MonTrongSo(string t, float w){ten=t;trongSo=w;} }
    [Serializable] public class NguyenLieu { public string ten; public int so; public NguyenLieu(string t,int s){ten=t;so=s;} }
    /// <summary>
    /// One possible group of contents for an opened cake. tiLe is the group's weight, soLuong a
    /// count and bac a tier that BacCua reads. The group holds either a weighted item list in mon
    /// or, for goi_tiep, ingredients in goiTiep.
    /// </summary>
    [Serializable]
    public class NhomRuot
    {
        public string ma;
        public float tiLe;
        public int soLuong;
        public int bac;
        public List<MonTrongSo> mon = new List<MonTrongSo>();
        public List<NguyenLieu> goiTiep = new List<NguyenLieu>();
        public NhomRuot(string m, float tl, int sl, int b){ma=m;tiLe=tl;soLuong=sl;bac=b;}
    }
    /// <summary>
    /// One red envelope tier with an xu amount, a kc amount and a weight tiLe. baoChat defaults to
    /// false and is true only on the rarest default tiers.
    /// </summary>
    [Serializable]
    public class MocLiXi
    {
        public int xu;
        public int kc;
        public float tiLe;
        public bool baoChat;
        public MocLiXi(int x, int k, float t, bool b=false){xu=x;kc=k;tiLe=t;baoChat=b;}
    }
    /// <summary>
    /// One shop entry with an item name, its point price diem and the flag laThuCuoi.
    /// </summary>
    [Serializable]
    public class MonQuay
    {
        public string ten;
        public int diem;
        public bool laThuCuoi;
        public MonQuay(string t, int d, bool tc){ten=t;diem=d;laThuCuoi=tc;}
    }
    /// <summary>
    /// One reward band for ranks tu through den. The defaults make these contiguous and inclusive,
    /// e.g. 2–3 covers ranks 2 and 3.
    /// </summary>
    [Serializable]
    public class HangTop
    {
        public int tu;
        public int den;
        public int kc;
        public int xu;
        public int locToiThieu;
        public HangTop(int a, int b, int k, int x, int l){tu=a;den=b;kc=k;xu=x;locToiThieu=l;}
    }

    /// <summary>
    /// Shared by every caller, so all code that calls Lay() reads and edits the same instance.
    /// </summary>
    static SuKienTetConfig _cache;

    /// <summary>Load một lần, lưu cache. Không có asset trong Resources thì tạo trên RAM
    /// (vẫn đủ giá trị mặc định).</summary>
    public static SuKienTetConfig Lay()
    {
        if (_cache != null) return _cache;
        // This works only if the asset is named SuKienTetConfig and sits directly in a Resources
        // folder.
        _cache = Resources.Load<SuKienTetConfig>("SuKienTetConfig");
        // Fallback when no asset is found: field initializers give the scalar defaults, and the
        // next line fills the lists.
        if (_cache == null) _cache = CreateInstance<SuKienTetConfig>();
        // Called again after loading, which costs nothing extra. DienMacDinh only fills lists that
        // are null or empty, so running it twice keeps any entries already set.
        _cache.DienMacDinh();
        return _cache;
    }

    /// <summary>
    /// Unity calls this when the asset loads or an instance is created, so the lists are filled
    /// even when the object is not reached through Lay().
    /// </summary>
    void OnEnable() => DienMacDinh();

    public void DienMacDinh()
    {
        // A list with at least one entry is left as it is. To restore the defaults, clear the
        // list.
        if (ruotChung == null || ruotChung.Count == 0) ruotChung = RuotChungMacDinh();
        if (ruotDay == null || ruotDay.Count == 0) ruotDay = RuotDayMacDinh();
        // The red tier weights sum to 35+30+18+10+5+1.5+0.45+0.05 = 100.
        if (liXiDo == null || liXiDo.Count == 0)
            liXiDo = new List<MocLiXi>
            {
                new MocLiXi(2000, 0, 35), new MocLiXi(5000, 0, 30), new MocLiXi(10000, 0, 18),
                new MocLiXi(20000, 0, 10), new MocLiXi(50000, 0, 5), new MocLiXi(100000, 0, 1.5f),
                new MocLiXi(500000, 0, 0.45f, true), new MocLiXi(1000000, 0, 0.05f, true),
            };
        // The gold tiers mix xu-only and kc-only entries. Their weights also sum to 100, e.g.
        // 32.4+25+15+8+4+0.8+0.1 = 85.3 for xu plus 14.7 for kc.
        if (liXiVang == null || liXiVang.Count == 0)
            liXiVang = new List<MocLiXi>
            {
                new MocLiXi(5000, 0, 32.4f), new MocLiXi(10000, 0, 25), new MocLiXi(20000, 0, 15),
                new MocLiXi(50000, 0, 8), new MocLiXi(100000, 0, 4),
                new MocLiXi(500000, 0, 0.8f, true), new MocLiXi(2000000, 0, 0.1f, true),
                new MocLiXi(0, 2, 10), new MocLiXi(0, 5, 3.5f), new MocLiXi(0, 20, 1, true),
                new MocLiXi(0, 100, 0.2f, true),
            };
        // Three TC_ entries cost 500 points with laThuCuoi true. The seven ST_TET collectibles
        // cost 50 each.
        if (quay == null || quay.Count == 0)
            quay = new List<MonQuay>
            {
                new MonQuay("TC_ky_lan", 500, true), new MonQuay("TC_ti_huu", 500, true), new MonQuay("TC_nghe", 500, true),
                new MonQuay("ST_khung_cau_doi", 50, false), new MonQuay("ST_khung_vang", 50, false),
                new MonQuay("ST_ten_vang", 50, false), new MonQuay("ST_ten_lua", 50, false),
                new MonQuay("ST_chan_hoa_dao", 50, false), new MonQuay("ST_chan_dong_xu", 50, false),
                new MonQuay("ST_chan_tia_lua", 50, false),
            };
        if (top == null || top.Count == 0)
            top = new List<HangTop>
            {
                new HangTop(1, 1, 300, 3000000, 230), new HangTop(2, 3, 200, 2000000, 200),
                new HangTop(4, 10, 100, 1000000, 170), new HangTop(11, 30, 40, 400000, 120),
                new HangTop(31, 100, 15, 150000, 60),
            };
    }

    // ─── tiện tay ghi bảng ──────────────────────────────────────────
    internal static List<MonTrongSo> DeuNhau(IEnumerable<string> ds, float w = 1f)
    {
        // Every name gets the same weight w (1 by default). Passing a null sequence throws at the
        // foreach.
        var l = new List<MonTrongSo>();
        foreach (var m in ds) l.Add(new MonTrongSo(m, w));
        return l;
    }
    /// <summary>
    /// Wraps the NhomRuot constructor and attaches the given item list as mon.
    /// </summary>
    internal static NhomRuot Nhom(string ma, float tl, int sl, int bac, List<MonTrongSo> mon)
        => new NhomRuot(ma, tl, sl, bac) { mon = mon };

    /// <summary>
    /// Six sweets at 15 plus one at 10 make a total of 100.
    /// </summary>
    internal static List<MonTrongSo> Keo() => new List<MonTrongSo>
    {
        new MonTrongSo("DN_keo_gio", 15), new MonTrongSo("DN_keo_hoisuc", 15), new MonTrongSo("DN_keo_matvang", 15),
        new MonTrongSo("DN_keo_mau", 15), new MonTrongSo("DN_keo_sucben", 15), new MonTrongSo("DN_keo_tritue", 15),
        new MonTrongSo("DN_keo_ngusac", 10),
    };
    /// <summary>
    /// Eight entries at 11.5 plus DN_day_9 at 8 make 92 + 8 = 100.
    /// </summary>
    internal static List<MonTrongSo> Day() => new List<MonTrongSo>
    {
        new MonTrongSo("DN_day_1", 11.5f), new MonTrongSo("DN_day_2", 11.5f), new MonTrongSo("DN_day_3", 11.5f),
        new MonTrongSo("DN_day_4", 11.5f), new MonTrongSo("DN_day_5", 11.5f), new MonTrongSo("DN_day_6", 11.5f),
        new MonTrongSo("DN_day_7", 11.5f), new MonTrongSo("DN_day_8", 11.5f), new MonTrongSo("DN_day_9", 8f),
    };
    internal static List<MonTrongSo> Nhuom() => DeuNhau(new[] { "DN_nhuom_1", "DN_nhuom_2", "DN_nhuom_3", "DN_nhuom_4", "DN_nhuom_5", "DN_nhuom_6", "DN_nhuom_7", "DN_nhuom_8" });
    /// <summary>
    /// These weights total 110.5, not 100, so they are relative and not percents.
    /// </summary>
    internal static List<MonTrongSo> VatNuoi() => new List<MonTrongSo>
    {
        new MonTrongSo("Iteam_suabo", 14), new MonTrongSo("Iteam_trunggavang", 14), new MonTrongSo("Iteam_thitbo", 12),
        new MonTrongSo("Iteam_thitga", 12), new MonTrongSo("Iteam_thitlon", 12), new MonTrongSo("Iteam_suade", 12),
        new MonTrongSo("Iteam_suacuu", 12), new MonTrongSo("Iteam_trungdadieu", 12), new MonTrongSo("Iteam_sungcuu", 2),
        new MonTrongSo("Iteam_sungde", 2), new MonTrongSo("Iteam_longdadieu", 2), new MonTrongSo("Iteam_longcuu", 1.5f),
        new MonTrongSo("Iteam_longde", 1.5f), new MonTrongSo("Iteam_trungdadieuvang", 1.5f),
    };
    /// <summary>
    /// These weights total 100, falling from 18 down to 1 for Iteam_kimcuongtho.
    /// </summary>
    internal static List<MonTrongSo> DoMo() => new List<MonTrongSo>
    {
        new MonTrongSo("Iteam_datset", 18), new MonTrongSo("Iteam_satvun", 18), new MonTrongSo("Iteam_racthai", 18),
        new MonTrongSo("Iteam_chiphong", 14), new MonTrongSo("Iteam_khoibac", 12), new MonTrongSo("Iteam_daumo", 10),
        new MonTrongSo("Iteam_khoivang", 6), new MonTrongSo("Iteam_thachanhtho", 3), new MonTrongSo("Iteam_kimcuongtho", 1),
    };

    // ─── Ruột bánh mặc định ─────────────────────────────

    /// <summary>Ruột bánh chưng mặc định.</summary>
    private static List<NhomRuot> RuotChungMacDinh()
    {
        // This group gives ingredients instead of items: the bánh chưng recipe without thịt heo.
        var goiTiep = new NhomRuot("goi_tiep", 12, 1, 0)
        {
            goiTiep = new List<NguyenLieu> { new NguyenLieu(GAO_NEP, 2), new NguyenLieu(LA_DONG, 2), new NguyenLieu(DAU_XANH, 1) },
        };
        // Group weights sum to 12+12+15+3+10+10+15+15+4+3+1 = 100.
        return new List<NhomRuot>
        {
            Nhom("hoa", 12, 5, 0, DeuNhau(HOA)),
            goiTiep,
            Nhom("li_xi_do", 15, 1, 2, DeuNhau(new[] { LI_XI_DO })),
            Nhom("ve", 3, 1, 2,     VeSuKien.DanhSach()),
            Nhom("nhuom", 10, 1, 1, Nhuom()),
            Nhom("day", 10, 1, 1, Day()),
            Nhom("vat_nuoi", 15, 2, 1, VatNuoi()),
            Nhom("do_mo", 15, 2, 1, DoMo()),
            Nhom("keo", 4, 1, 3, Keo()),
            Nhom("suu_tam", 3, 1, 4, DeuNhau(ST_TET)),
            Nhom("da", 1, 1, 4, DeuNhau(new[] { "DN_da_thang_sao" })),
        };
    }

    /// <summary>Ruột bánh dày mặc định.</summary>
    private static List<NhomRuot> RuotDayMacDinh()
    {
        // The bánh dày version gives the dày recipe without đậu xanh.
        var goiTiep = new NhomRuot("goi_tiep", 14, 1, 0)
        {
            goiTiep = new List<NguyenLieu> { new NguyenLieu(GAO_NEP, 2), new NguyenLieu(LA_CHUOI, 1) },
        };
        // Group weights sum to 100 (18+14+2+10+10+20+20+3+2.5+0.5). Unlike bánh chưng, there is no
        // li_xi_do group.
        return new List<NhomRuot>
        {
            Nhom("hoa", 18, 3, 0, DeuNhau(HOA)),
            goiTiep,
            Nhom("ve", 2, 1, 2,     VeSuKien.DanhSach()),
            Nhom("nhuom", 10, 1, 1, Nhuom()),
            Nhom("day", 10, 1, 1, Day()),
            Nhom("vat_nuoi", 20, 1, 1, VatNuoi()),
            Nhom("do_mo", 20, 1, 1, DoMo()),
            Nhom("keo", 3, 1, 3, Keo()),
            Nhom("suu_tam", 2.5f, 1, 4, DeuNhau(ST_TET)),
            Nhom("da", 0.5f, 1, 4, DeuNhau(new[] { "DN_da_thang_sao" })),
        };
    }

    // ─── truy hàm tiện -----------------------------------------------

    /// <summary>Món có tên bắt đầu bằng tiền tố đồ Tết.</summary>
    public static bool LaDoTet(ItemData it)
        => it != null && it.name.StartsWith(TIEN_TO_DO_TET, StringComparison.Ordinal);

    /// <summary>Như LaDoTet(ItemData) nhưng nhận tên file hoặc tên món.</summary>
    public static bool LaDoTet(string tenFileHoacTen)
    {
        // Null or empty input is never a Tet item.
        if (string.IsNullOrEmpty(tenFileHoacTen)) return false;
        // A name that already carries the prefix is accepted without looking up the item.
        if (tenFileHoacTen.StartsWith(TIEN_TO_DO_TET, StringComparison.Ordinal)) return true;
        // Otherwise the item is looked up so its asset name can be checked. An unknown name gives
        // null, which the overload above turns into false.
        return LaDoTet(ItemData.FindItem(tenFileHoacTen));
    }

    /// <summary>
    /// Returns the highest bac among the cake groups whose mon list has this name, across both
    /// ruotChung and ruotDay. The lists must already be filled, as they are after Lay().
    /// </summary>
    public int BacCua(string tenFile)
    {
        // Mấy món hiếm trong nhóm thường vẫn tính bậc 2.
        if (tenFile == "DN_day_9" || tenFile == "Iteam_kimcuongtho" || tenFile == "Iteam_longcuu" ||
            tenFile == "Iteam_longde" || tenFile == "Iteam_trungdadieuvang" || tenFile == "Iteam_thachanhtho")
            return 2;
        // Names that appear in no group fall through to 0, and so do hoa items, whose groups are
        // bac 0.
        var bac = 0;
        foreach (var list in new[] { ruotChung, ruotDay })
            foreach (var n in list)
                foreach (var m in n.mon)
                    if (m.ten == tenFile) bac = Math.Max(bac, n.bac);
        return bac;
    }

    // ─── ngày theo giờ Việt Nam (lệch tính bằng giờ)
    public static int NgayVN(long unix, int lech) => (int)Math.Floor((unix + lech * 3600L) / 86400.0);
    /// <summary>
    /// Current UTC time in Unix seconds, the kind of value NgayVN takes. With lech 7, unix 61200
    /// becomes 61200 + 25200 = 86400, which is day 1. Without the offset the same moment would
    /// still be day 0.
    /// </summary>
    public static long BayGioUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
