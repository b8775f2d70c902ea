using System.Collections.Generic;
using UnityEngine;
using static SuKienTetConfig;

/// <summary>
/// Sự kiện hè CUA KỀNH - dùng chung hạ tầng của sự kiện Tết (điểm / hạng top /
/// ngày theo giờ VN / bảng rương).
///
/// Cách chơi:
///   - Kem Que: tặng mỗi ngày, rớt khi tự tay thu hoạch hoặc câu cá (theo %, có trần).
///   - Nuôi Cua Kềnh: cho ăn bằng kem, OẲN TÙ XÌ với cua.
///   - Hạ cua: ai góp đủ trong lượt cua được 1 Rương Cua; Cua Con rớt kem / xu / rương.
///   - Quầy đổi điểm + quà top khi hết sự kiện.
/// </summary>
[CreateAssetMenu(fileName = "CuaKenhConfig", menuName = "NongTrai/Sự Kiện Hè Cua Kềnh")]
public class CuaKenhConfig : ScriptableObject
{
    // ---------------------------------------------------------------- Mã
    public const string MA = "cuakenh";
    public const string MA_NGAY = "ck_ngay";

    /// <summary>
    /// LaKem and LaRuong compare ItemData.name exactly against these strings, so they must match
    /// the item asset names.
    /// </summary>
    public const string KEM         = "HE_kem_que";
    public const string RUONG       = "HE_ruong_cua";
    public const string RUONG_VANG  = "HE_ruong_cua_vang";
    public const string TIEN_TO     = "HE_";

    // Tay oẳn tù xì
    public const int KEO = 0, BUA = 1, BAO = 2;

    // ---------------------------------------------------------------- Vòng đời
    [Header("Thời gian")]
    public int soNgayMacDinh = 15;
    public System.Collections.Generic.List<KhungGio> khungGio;
    public int gioLechNgay = 7;

    [Header("Rương (mở ra, giữ mãi)")]
    public System.Collections.Generic.List<NhomRuot> ruotCua;
    public System.Collections.Generic.List<NhomRuot> ruotCuaVang;

    // ---------------------------------------------------------------- Kem Que
    [Header("Kem Que")]
    public int kemMienPhi = 20;
    [Tooltip("% ra 1 kem mỗi lần TỰ TAY thu hoạch một ô.")]
    public float phanTramKemThuHoach = 50f;
    [Tooltip("% ra 1 kem mỗi con cá câu được.")]
    public float phanTramKemCauCa = 50f;
    public int tranKemThuHoach = 100, tranKemCauCa = 100;

    [Tooltip("Tự ăn 1 kem hồi bao nhiêu máu.")]
    public float mauMoiKem = 5f;

    // ---------------------------------------------------------------- Cua lớn
    [Header("Cua Kềnh xuất hiện")]
    public string sceneCua = "City";

    [Tooltip("Chỗ cua bò ra; (0,0) = tự tìm ô trống gần giữa map.")]
    public Vector2 viTriCua = Vector2.zero;

    [Tooltip("Hạ xong thì bao nhiêu giây sau con mới bò ra (nếu còn trong khung giờ).")]
    public int giayHoiSinh = 300;

    public int mauCoBan = 300, mauMoiNguoiOnline = 40, mauToiDa = 6000;

    [Header("Hạ cua")]
    [Tooltip("Góp ít nhất chừng này giận trong lượt cua thì được 1 Rương Cua.")]
    public int gopToiThieu = 30;

    [Header("Cua kẹp")]
    public float giayMoiLanKep = 10f, banKinhKep = 6f, matMauKep = 10f;
    [Tooltip("Người còn dưới chừng này máu thì cua không kẹp nữa.")]
    public float khongKepDuoi = 15f;

    // ---------------------------------------------------------------- Cho ăn
    [Header("Cho ăn")]
    public int kemMoiLan = 5, giamGianAn = 10, diemAn = 2, anToiDaNgay = 50;

    // ---------------------------------------------------------------- Oẳn tù xì
    [Header("Oẳn tù xì")]
    public int giamGianThang = 15, diemThang = 3;
    public float matMauThua = 30f;
    public float giayMoiVan = 4f;
    [Tooltip("Dưới chừng này máu thì không được chơi (ăn kem / đồ ăn hồi máu trước).")]
    public float mauToiThieuChoi = 30f;
    [Range(0f, 1f)] public float tiLeTheoTat = 0.5f;
    public int choiToiDaNgay = 100;
    [Tooltip("Đứng cách cua tối đa bấy nhiêu thì cho ăn / oẳn tù xì được.")]
    public float banKinhChoi = 7f;

    // ---------------------------------------------------------------- Quầy đổi điểm
    [Header("Quầy đổi điểm")]
    public System.Collections.Generic.List<MonQuay> quay;

    // ---------------------------------------------------------------- Xếp hạng
    [Header("Quà top điểm (thư khi hết sự kiện)")]
    public System.Collections.Generic.List<HangTop> top;

    // ---------------------------------------------------------------- Cua đi rồi
    [Header("Cua Con")]
    public int cuaConIt = 3;
    [Header("Cua Con")]
    public int cuaConNhieu = 5;
    public float giayCuaCon = 30f;
    public float banKinhCuaCon = 7f;          // kem rớt ra rơi quanh chỗ cua bò
    public float banKinhBatCuaCon = 1.6f;     // bắt ngay trước mặt mới được kem

    public System.Collections.Generic.List<QuaCuaCon> quaCuaCon;

    public int toiDaMotLan = 100;

    /// <summary>
    /// The counter lists the same three names as literal strings, so a rename must be made in both
    /// places.
    /// </summary>
    public static readonly string[] ST_HE = { "ST_chan_not_nhac", "ST_ten_cau_vong", "ST_khung_keo" };

    [Tooltip("Rương Cua Vàng: bốc thêm 1 lần xu / KC (giống lì xì).")]
    public System.Collections.Generic.List<MocLiXi> thuongVang;

    /// <summary>
    /// The weights add up to 100 (25+25+25+10+5+4+2.5+2.5+0.8+0.2). Each call builds a new list, so
    /// the two chest tables never share one instance.
    /// </summary>
    static System.Collections.Generic.List<MonTrongSo> Hop()
    {
        return new System.Collections.Generic.List<MonTrongSo>
        {
            new MonTrongSo("HOP_HatGiong", 25), new MonTrongSo("HOP_Ca", 25),
            new MonTrongSo("HOP_MonAn", 25),
            new MonTrongSo("HOP_HuyChuong", 10), new MonTrongSo("HOP_PhuKien", 5),
            new MonTrongSo("HOP_HaoRaldavex", 4), new MonTrongSo("HOP_Canh", 2.5f),
            new MonTrongSo("HOP_DanhHieu", 2.5f),
            new MonTrongSo("HOP_ThoiTrang", 0.8f),
            new MonTrongSo("HOP_ThuCung", 0.2f),
        };
    }

    /// <summary>
    /// This fills in the missing blocks as soon as Unity loads the asset.
    /// </summary>
    void OnEnable() => DienMacDinh();

    /// <summary>Bản data đã lưu trong asset cũ không có khối mới thì tự bù.</summary>
    public void DienMacDinh()
    {
        // Each list is refilled only when it is null or empty. A list the asset already holds is
        // kept untouched, but an asset saved with an empty list gets these defaults back on the
        // next load.
        if (khungGio == null || khungGio.Count == 0)
        {
            khungGio = new()
            {
                new KhungGio(11, 13),
                new KhungGio(19, 22),
            };
        }
        if (ruotCua == null || ruotCua.Count == 0)
        {
            // The second arguments in this table add up to 100 (24+24+15+10+10+6+5+4+1.5+0.5).
            ruotCua = new()
            {
                Nhom("vat_nuoi", 24, 2, 1, VatNuoi()),
                Nhom("do_mo", 24, 2, 1, DoMo()),
                Nhom("kem", 15, 5, 0, DeuNhau(new[] { KEM }, 1f)),
                Nhom("nhuom", 10, 1, 1, Nhuom()),
                Nhom("day", 10, 1, 1, Day()),
                Nhom("ve", 6, 1, 2, VeSuKien.DanhSach()),
                Nhom("hop", 5, 1, 3, Hop()),
                Nhom("keo", 4, 1, 3, Keo()),
                Nhom("suu_tam", 1.5f, 1, 4, DeuNhau(ST_HE, 1f)),
                Nhom("da", 0.5f, 1, 4, DeuNhau(new[] { "DN_da_thang_sao" }, 1f)),
            };
        }
        if (ruotCuaVang == null || ruotCuaVang.Count == 0)
        {
            // The second arguments here also add up to 100. Unlike the regular chest, this table
            // has no "kem" group.
            ruotCuaVang = new()
            {
                Nhom("vat_nuoi", 18, 3, 1, VatNuoi()),
                Nhom("do_mo", 18, 3, 1, DoMo()),
                Nhom("nhuom", 12, 1, 1, Nhuom()),
                Nhom("day", 12, 1, 1, Day()),
                Nhom("ve", 12, 1, 2, VeSuKien.DanhSach()),
                Nhom("hop", 8, 1, 3, Hop()),
                Nhom("keo", 10, 1, 3, Keo()),
                Nhom("suu_tam", 7, 1, 4, DeuNhau(ST_HE, 1f)),
                Nhom("da", 3, 1, 4, DeuNhau(new[] { "DN_da_thang_sao" }, 1f)),
            };
        }

        if (thuongVang == null || thuongVang.Count == 0)
        {
            thuongVang = new()
            {
                new MocLiXi(5000, 0, 40, false),
                new MocLiXi(10000, 0, 25, false),
                new MocLiXi(20000, 0, 12, false),
                new MocLiXi(0, 2, 15, false),
                new MocLiXi(0, 5, 6, false),
                new MocLiXi(0, 20, 2, true),
            };
        }

        if (quay == null || quay.Count == 0)
        {
            quay = new() {
                new MonQuay("TC_rong_tien", 900, 0),
                new MonQuay("TC_ho_ly", 900, 0),
                new MonQuay("TC_su_ung", 900, 0),
                new MonQuay("BB_ca_heo", 350, 1),
                new MonQuay("BB_keo_bong", 350, 1),
                new MonQuay("BB_may_cau_vong", 350, 1),
                new MonQuay("BB_dieu_buom", 350, 1),
                new MonQuay("ST_chan_not_nhac", 60, 2),
                new MonQuay("ST_ten_cau_vong", 60, 2),
                new MonQuay("ST_khung_keo", 60, 2),
            };
        }
        if (top == null || top.Count == 0)
        {
            top = new() {
                new HangTop(1, 1, 200, 2000000, 1),
                new HangTop(2, 3, 120, 1200000, 1),
                new HangTop(4, 10, 60, 600000, 1),
                new HangTop(11, 30, 25, 250000, 1),
                new HangTop(31, 100, 10, 100000, 1),
            };
        }

        if (quaCuaCon == null || quaCuaCon.Count == 0)
        {
            quaCuaCon = new() {
                new QuaCuaCon(3, 0,     "",    55f),
                new QuaCuaCon(0, 5000,  "",    35f),
                new QuaCuaCon(0, 0,     RUONG, 10f),
            };
        }
    }

    // ---------------------------------------------------------------- Tiện
    static CuaKenhConfig _cache;

    /// <summary>Lấy asset (có sẵn mặc định phòng chưa tạo nguyên .asset).</summary>
    public static CuaKenhConfig Lay()
    {
        if (_cache != null) return _cache;
        _cache = Resources.Load<CuaKenhConfig>("CuaKenhConfig");
        // When no .asset exists under Resources, a fresh in-memory instance is used. The result is
        // cached for the session, so later edits to the asset file are not picked up.
        if (_cache == null) _cache = CreateInstance<CuaKenhConfig>();
        // The defaults are applied again here so both the loaded path and the created path leave
        // every list filled.
        _cache.DienMacDinh();
        return _cache;
    }

    /// <summary>Có phải Kem Que hè.</summary>
    public static bool LaKem(ItemData it) => it != null && it.name == KEM;

    /// <summary>Có phải Kem Que theo tên file hoặc tên món (tra qua ItemData.FindItem).</summary>
    public static bool LaKem(string tenFileHoacTen)
    {
        if (string.IsNullOrEmpty(tenFileHoacTen)) return false;
        // A direct match skips the ItemData lookup. Otherwise a display name is resolved to its
        // item first.
        if (tenFileHoacTen == KEM) return true;
        var it = ItemData.FindItem(tenFileHoacTen);
        return it != null && it.name == KEM;
    }

    /// <summary>Có phải rương hè.</summary>
    public static bool LaRuong(ItemData it) => it != null && (it.name == RUONG || it.name == RUONG_VANG);

    /// <summary>Chỉ số ngày theo giờ VN (mốc 0h VN).</summary>
    public static int HomNay() => SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), Lay().gioLechNgay);

    /// <summary>Bây giờ là mấy giờ VN (0-23).</summary>
    public static int GioVN()
    {
        var cfg = Lay();
        long gio = SuKienTetConfig.BayGioUnix() + cfg.gioLechNgay * 3600L;
        // The offset is added in seconds before the modulo. For example, 17:00 UTC is 61200 s into
        // the day; adding 7 × 3600 gives 86400, which wraps to hour 0.
        return (int)(gio % 86400L / 3600L);
    }

    /// <summary>Khung giờ hiện tại - KHÔNG dùng DateTime.Now của máy player.</summary>
    public bool TrongKhungGio()
    {
        int gio = GioVN();
        foreach (var k in khungGio)
            if (gio >= k.tu && gio < k.den) return true;
        return false;
    }

    /// <summary>Thưởng của 1 hạng (null nếu hạng không thuộc dòng nào).</summary>
    public HangTop HangCua(int hang)
    {
        foreach (var h in top)
            if (hang >= h.tu && hang <= h.den) return h;
        return null;
    }

    /// <summary>Bậc của 1 món hè: hộp thú cưng / thời trang là bậc 4, còn lại lấy bậc
    /// cao nhất giữa bảng Tết và 2 rương hè.</summary>
    public int BacCua(string tenFile)
    {
        // These two boxes are always tier 4, whatever the tables say.
        if (tenFile == "HOP_ThuCung" || tenFile == "HOP_ThoiTrang") return 4;
        int bac = SuKienTetConfig.Lay().BacCua(tenFile);
        // An item found in several groups or both chests takes the highest tier among them and the
        // Tết table.
        foreach (var ds in new[] { ruotCua, ruotCuaVang })
            foreach (var r in ds)
                foreach (var m in r.mon)
                    if (m.ten == tenFile) bac = Mathf.Max(bac, r.bac);
        return bac;
    }

    /// <summary>
    /// Any value other than BUA or KEO, including an out-of-range one, is shown as "Bao".
    /// </summary>
    public static string TenTay(int t) => t == BUA ? "Búa" : t == KEO ? "Kéo" : "Bao";

    /// <summary>a thắng b → 1, hoà → 0, thua → -1.</summary>
    public static int SoTay(int a, int b)
    {
        if (a == b) return 0;
        // Any pair that is not equal and not one of these three wins counts as a loss, including
        // values outside 0–2.
        if ((a == KEO && b == BAO) || (a == BUA && b == KEO) || (a == BAO && b == BUA)) return 1;
        return -1;
    }

    // ---------------------------------------------------------------- Kiểu dữ liệu
    [System.Serializable] public class KhungGio
    {
        public int tu, den;
        public KhungGio(int a, int b) { tu = a; den = b; }
    }

    [System.Serializable] public class MonQuay
    {
        public string ten;
        public int diem, kieu;
        public MonQuay(string t, int d, int k) { ten = t; diem = d; kieu = k; }
    }

    /// <summary>Phần thưởng khi cua con bị bắt.</summary>
    [System.Serializable] public class QuaCuaCon
    {
        public int kem;                   // số kem được cộng
        public int xu;                    // 0 = không có xu
        public string mon;                // "" = không có món; "HE_ruong_cua" = rương
        public float tiLe;
        public QuaCuaCon(int k, int x, string m, float t) { kem = k; xu = x; mon = m; tiLe = t; }
    }
}
