/*
 * Holds the tunable settings and fixed tables for the flower event: packing costs, gift distance
 * and cooldown, and the two weighted prize tables for the pink and gold ribbons. Lay loads one
 * shared asset from Resources, or builds a blank instance, and DienMacDinh fills any empty prize
 * table with the built-in defaults, so a missing or half-filled asset still yields complete
 * tables. Each table is a list of groups whose tiLe values sum to 100. Each group holds weighted
 * item names, meant for a draw with SuKienHoa.BocNhom and then SuKienHoa.BocTrongSo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Cấu hình Sự Kiện Hoa (8/3 + 20/10) — Cô Bán Hoa.</summary>
[CreateAssetMenu(fileName = "SuKienHoaConfig", menuName = "NongTrai/Sự Kiện Hoa")]
public class SuKienHoaConfig : ScriptableObject
{
    /// <summary>
    /// Same key SuKienHoa uses to read and write its saved state, so the two must stay equal.
    /// </summary>
    public const string MA = "hoa";
    public const string TIEN_TO_BO_HOA = "BOHOA_";
    /// <summary>
    /// Both bouquet names begin with TIEN_TO_BO_HOA, so LaBoHoa accepts them; a new bouquet kind
    /// needs that prefix too.
    /// </summary>
    public const string BO_HONG = "BOHOA_hong", BO_VANG = "BOHOA_vang";
    public const string TIEN_TO_BI_KIP = "BIKIP_", TIEN_TO_VE = "VEVM_", TIEN_TO_HOA = "Hoa_";

    // === CẤU HÌNH ===
    [Header("Thời gian")] public int soNgayMacDinh = 15;

    [Header("Gói bó hoa")]
    public int xuRuyBangHong = 10000;
    public int hoaRuyBangHong = 10;
    public int kcRuyBangVang = 2;
    public int hoaRuyBangVang = 5;
    public int toiDaMotLan = 50;

    [Header("Tặng hoa")]
    [Tooltip("Hai người phải cách nhau tối đa chừng này (đơn vị thế giới), cùng map.")]
    public float khoangCach = 20f;
    [Tooltip("Chờ bao nhiêu giây giữa hai lần tặng của cùng một người.")]
    public float choTang = 2f;

    [Header("Quà mỗi lần bốc — Ruy Băng Hồng (xu) / Ruy Băng Vàng (KC)")]
    public List<NhomQua> quaHong, quaVang;

    /// <summary>
    /// Shared by every caller after the first Lay and never cleared here.
    /// </summary>
    static SuKienHoaConfig cache;

    public static SuKienHoaConfig Lay()
    {
        if (cache != null) return cache;
        cache = Resources.Load<SuKienHoaConfig>("SuKienHoaConfig");
        // With no asset under Resources the event still runs on the field initializers plus the
        // default prize tables.
        if (cache == null) cache = CreateInstance<SuKienHoaConfig>();
        cache.DienMacDinh();
        return cache;
    }

    private void OnEnable() => DienMacDinh();

    public void DienMacDinh()
    {
        // Only a null or empty list is replaced; a list with entries is kept as is, even if its
        // tiLe values do not sum to 100.
        if (quaHong == null || quaHong.Count == 0) quaHong = QuaHongMacDinh();
        if (quaVang == null || quaVang.Count == 0) quaVang = QuaVangMacDinh();
    }

    /// <summary>
    /// Gives every name the same weight; e.g. the two tickets under "ve" get 1 each, a 50% chance
    /// apiece once that group is picked.
    /// </summary>
    static List<MonTrongSo> Deu(IEnumerable<string> ds, float w = 1f)
    {
        var l = new List<MonTrongSo>(); foreach (var x in ds) l.Add(new MonTrongSo(x, w));
        return l;
    }
    static NhomQua N(string ma, float tl, int sl, List<MonTrongSo> mon)
        => new NhomQua(ma, tl, sl) { mon = mon };

    // Kẹo: trọng số 15 cho 6 kẹo đầu, 10 cho "Ngũ Sắc".
    static List<MonTrongSo> Keo()
    {
        var l = new List<MonTrongSo>();
        L("DN_keo_gio"); L("DN_keo_hoisuc"); L("DN_keo_matvang"); L("DN_keo_mau"); L("DN_keo_sucben"); L("DN_keo_tritue");
        l.Add(new MonTrongSo("DN_keo_ngusac", 10f));
        return l;
        // Local function sharing l; its six calls plus the last candy make the list total 6×15+10
        // = 100, so the last candy has a 10% chance.
        void L(string t) => l.Add(new MonTrongSo(t, 15f));
    }
    // Dây — 9 loại, 8 loại đầu trọng số đều nhau, riêng "DN_day_9" thấp hơn.
    static List<MonTrongSo> Day()
    {
        var l = new List<MonTrongSo>();
        // Weights total 8×11.5 + 8 = 100, so each of the first eight has an 11.5% chance and
        // DN_day_9 has 8%.
        for (int i = 1; i <= 8; i++) l.Add(new MonTrongSo($"DN_day_{i}", 11.5f));
        l.Add(new MonTrongSo("DN_day_9", 8f));
        return l;
    }
    static List<MonTrongSo> Nhuom()
    {
        var l = new List<MonTrongSo>();
        for (int i = 1; i <= 8; i++) l.Add(new MonTrongSo($"DN_nhuom_{i}", 1f));
        return l;
    }
    /// <summary>Các Bí Kíp (<see cref="BI_KIP"/>), trọng số đều.</summary>
    static List<MonTrongSo> BiKip()
    {
        var l = new List<MonTrongSo>();
        // Takes the file names from BI_KIP in array order, so a new row there becomes a prize with
        // no other change.
        foreach (var x in BI_KIP) l.Add(new MonTrongSo(x.file, 1f));
        return l;
    }
    /// <summary>11 Vé Vào Map (<see cref="VAO_MAP"/>), trọng số đều.</summary>
    static List<MonTrongSo> VeVaoMap()
    {
        var l = new List<MonTrongSo>();
        for (int i = 0; i < VAO_MAP.Length; i++) l.Add(new MonTrongSo(VAO_MAP[i].file, 1f));
        return l;
    }

    /// <summary>
    /// Group chances sum to 26+3+24+5+11+11+11+3+2+4 = 100, so each tiLe reads as a percentage. The
    /// nong_san group has an empty item list, and BocTrongSo returns null for an empty list.
    /// </summary>
    static List<NhomQua> QuaHongMacDinh() => new List<NhomQua>
    {
        N("nong_san", 26f, 3, new List<MonTrongSo>()),
        N("ve", 3f, 1, Deu(new[] { "VE_giam_toi_ac", "VE_dich_chuyen" })),
        N("hat", 24f, 3, Deu(HAT_THUONG)),
        N("hat_tot", 5f, 1, Deu(HAT_TOT)),
        N("nhuom", 11f, 1, Nhuom()),
        N("day", 11f, 1, Day()),
        N("keo", 11f, 1, Keo()),
        N("da", 3f, 1, Deu(new[] { "DN_da_thang_sao" })),
        N("bi_kip", 2f, 1, BiKip()),
        N("ve_vao_map", 4f, 1, VeVaoMap()),
    };

    /// <summary>
    /// Also sums to 100 (9+4+13+7+13+13+20+9.8+0.2+4+7). Against the pink table it raises the
    /// counts for nong_san, hat and hat_tot. Only this table holds the four gems, at 0.2%.
    /// </summary>
    static List<NhomQua> QuaVangMacDinh() => new List<NhomQua>
    {
        N("nong_san", 9f, 5, new List<MonTrongSo>()),
        N("ve", 4f, 1, Deu(new[] { "VE_giam_toi_ac", "VE_dich_chuyen" })),
        N("hat", 13f, 5, Deu(HAT_THUONG)),
        N("hat_tot", 7f, 2, Deu(HAT_TOT)),
        N("nhuom", 13f, 1, Nhuom()),
        N("day", 13f, 1, Day()),
        N("keo", 20f, 1, Keo()),
        N("da", 9.8f, 1, Deu(new[] { "DN_da_thang_sao" })),
        N("xi_teen", 0.2f, 1, Deu(new[] { "Gem_Red", "Gem_Blue", "Gem_Green", "Gem_Yellow" })),
        N("bi_kip", 4f, 1, BiKip()),
        N("ve_vao_map", 7f, 1, VeVaoMap()),
    };

    /// <summary>
    /// Any value other than 2, including 0, gets the 8/3 name, matching SuKienHoa.AdminBat, which
    /// turns every non-2 input into 1.
    /// </summary>
    public static string TenDip(int dip) =>
        dip == 2 ? "Phụ Nữ Việt Nam 20/10" : "Quốc Tế Phụ Nữ 8/3";
    /// <summary>
    /// Ordinal prefix match, so case counts: "hoa_x" is not a flower.
    /// </summary>
    public static bool LaHoa(string tenFile) => !string.IsNullOrEmpty(tenFile) && tenFile.StartsWith(TIEN_TO_HOA, StringComparison.Ordinal);
    public static bool LaBoHoa(string tenFile) => !string.IsNullOrEmpty(tenFile) && tenFile.StartsWith(TIEN_TO_BO_HOA, StringComparison.Ordinal);
    public static bool LaBoHoa(ItemData it) => it != null && LaBoHoa(it.name);

    /// <summary>Chỉ số trong <see cref="BI_KIP"/> của một file Bí Kíp — `-1` nếu không phải Bí Kíp.</summary>
    public static int SoBiKip(string tenFile)
    {
        for (int i = 0; i < BI_KIP.Length; i++) if (BI_KIP[i].file == tenFile) return i;
        return -1;
    }

    /// <summary>Số thứ tự 1..11 của một file Vé Vào Map, `0` nếu không phải Vé Vào Map.</summary>
    public static int SoVe(string tenFile)
    {
        // Returns a 1-based number so that 0 can mean no match; e.g. "VEVM_co" is the second row
        // and gives 2, which MaVaoMap turns into "V2".
        for (int i = 0; i < VAO_MAP.Length; i++) if (VAO_MAP[i].file == tenFile) return i + 1;
        return 0;
    }

    public static bool LaHanhDongTalnetixVien(HanhDongVui l)
    {
        // True only for actions that some BI_KIP row unlocks.
        foreach (var x in BI_KIP) if (x.loai == l) return true;
        return false;
    }

    /// <summary>Mã hành động dạng <c>"H&lt;số&gt;"</c>, ví dụ <c>H16</c>.</summary>
    public static string MaHanhDong(HanhDongVui l) => "H" + (int)l;

    /// <summary>Mã vé vào map dạng <c>"V&lt;số vé&gt;"</c>.</summary>
    public static string MaVaoMap(int so) => "V" + so;

    /// <summary>Danh sách mã ngăn cách bằng dấu phẩy có chứa <paramref name="ma"/> không.</summary>
    public static bool DaMo(string ds, string ma)
    {
        // Matches whole entries after splitting on commas, so "H1,H16" contains "H16" and "H1" but
        // not "H6"; an empty list or empty code is never found.
        if (string.IsNullOrEmpty(ds) || string.IsNullOrEmpty(ma)) return false;
        var parts = ds.Split(','); foreach (var p in parts) if (p == ma) return true;
        return false;
    }
    /// <summary>
    /// Appends only when absent: ThemMa("H16", "V2") gives "H16,V2", ThemMa("H16,V2", "V2") returns
    /// the input unchanged, and an empty list becomes just "V2".
    /// </summary>
    public static string ThemMa(string ds, string ma) => DaMo(ds, ma) ? ds : string.IsNullOrEmpty(ds) ? ma : ds + "," + ma;

    /// <summary>
    /// One prize candidate: ten is the name BocTrongSo returns, and trongSo is its weight, which
    /// that method counts as zero when negative.
    /// </summary>
    [Serializable] public class MonTrongSo { public string ten; public float trongSo; public MonTrongSo(string t, float w) { ten = t; trongSo = w; } }
    [Serializable] public class NhomQua
    {
        public string ma;
        public float tiLe;            // tỉ lệ bốc của nhóm trong vòng quay này
        public int soLuong = 1;
        /// <summary>
        /// N replaces this list for every default group.
        /// </summary>
        public List<MonTrongSo> mon = new List<MonTrongSo>();
        public NhomQua(string m, float tl, int sl) { ma = m; tiLe = tl; soLuong = sl; }
    }

    // === GÓI BÍ KÍP ===
    // Mỗi dòng = (tên file, hành động) — thứ tự giữ nguyên vì SoBiKip trả về chỉ số trong mảng.
    public static readonly (string file, HanhDongVui loai)[] BI_KIP =
    {
        ($"{TIEN_TO_BI_KIP}hoa_no",    HanhDongVui.HoaNo),
        ($"{TIEN_TO_BI_KIP}bong_bong", HanhDongVui.BongBongXaPhong),
        ($"{TIEN_TO_BI_KIP}den_long",  HanhDongVui.DenLong),
        ($"{TIEN_TO_BI_KIP}tay_meo",   HanhDongVui.BanTayMeo),
        ($"{TIEN_TO_BI_KIP}ca_voi",    HanhDongVui.CaVoiMay),
        ($"{TIEN_TO_BI_KIP}pinata",    HanhDongVui.Pinata),
    };
    /// <summary>11 Vé Vào Map — (tên file, nhãn hiển thị).</summary>
    public static readonly (string file, string nhan)[] VAO_MAP =
    {
        ($"{TIEN_TO_VE}may_bay",       "Máy Bay Thả"),
        ($"{TIEN_TO_VE}co",             "Cò Mang Tới"),
        ($"{TIEN_TO_VE}chuot_chui",     "Chuột Chũi Đào Lên"),
        ($"{TIEN_TO_VE}sao_bang",       "Sao Băng Rơi"),
        ($"{TIEN_TO_VE}khinh_khi_cau",  "Khinh Khí Cầu"),
        ($"{TIEN_TO_VE}dia_bay",        "Đĩa Bay"),
        ($"{TIEN_TO_VE}cau_vong",       "Cầu Vồng Trượt"),
        ($"{TIEN_TO_VE}cay_dau",        "Cây Đậu Thần"),
        ($"{TIEN_TO_VE}bong_bay",       "Chùm Bóng Bay"),
        ($"{TIEN_TO_VE}hop_qua",        "Hộp Quà Khổng Lồ"),
        ($"{TIEN_TO_VE}loc_xoay",       "Lốc Xoáy"),
    };

    /// <summary>30 loại hạt thường.</summary>
    public static readonly string[] HAT_THUONG =
        { "Hg_BapCai", "Hg_BapNgo", "Hg_BiNgo", "Hg_BongCaiTrang", "Hg_CaChua", "Hg_Cam", "Hg_Carot",
          "Hg_Catim", "Hg_CuCaiDo", "Hg_CuCaiTrang", "Hg_CuDenDo", "Hg_DauNanh", "Hg_DauTay", "Hg_Dua",
          "Hg_Dualeo", "Hg_HanhLa", "Hg_KhoaiLang", "Hg_KhoaiTay", "Hg_LuaMach", "Hg_LuaMi", "Hg_MangTay",
          "Hg_NhoTim", "Hg_NhoXanh", "Hg_OtDo", "Hg_OtXanh", "Hg_SupLo", "Hg_TaoDo", "Hg_TaoXanh",
          "Hg_ToiTay", "Hg_VietQuat" };
    /// <summary>8 loại hạt tốt.</summary>
    public static readonly string[] HAT_TOT =
        { "Hg_CamTot", "Hg_CamHaoHang", "Hg_TaoDoTot", "Hg_TaoDoHaoHang", "Hg_TaoXanhTot",
          "Hg_TaoXanhHaoHang", "Hg_VietQuatTot", "Hg_VietQuatHaoHang" };

    // === LỜI TẶNG / LỜI ĐÁP ===
    public static readonly string[] CAU_TANG = {
        "Tặng cậu bó hoa nè!", "Chúc cậu luôn xinh đẹp!", "Hoa đẹp tặng người đẹp~",
        "Chúc cậu ngày vui nhé!", "Bó hoa này dành cho cậu!" };
    public static readonly string[] CAU_DAP = {
        "Cảm ơn cậu nhiều nha!", "Bó hoa đẹp quá!", "Ôi dễ thương ghê, cảm ơn nhé!",
        "Thích quá đi~", "Cảm ơn cậu, vui ghê!" };
}
