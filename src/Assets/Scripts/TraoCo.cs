/*
 * Holds the tuning values for a timed event where players hand flags to visitors who appear on
 * several maps, and keeps the client-side state of that event. TraoCoConfig.Lay loads the asset
 * from Resources once, or creates an in-memory instance if it is missing, and DienMacDinh fills in
 * default reward lists and maps when they are empty. The config works out how many visitors to
 * keep from the online count, finds the reward tier for a rank, and recognises the envelope item
 * by its asset name. TraoCoClient stores the state and counts passed to NhanTrangThai and
 * NhanThongTin, raises DoiDuLieu after each update, and formats the remaining time and map display
 * names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Config: ScriptableObject / Resources/TraoCoConfig.asset.

/// <summary>Cờ 30/4 — dùng chung SuKienTetConfig.MocLiXi / HangTop. Thuần.</summary>
[CreateAssetMenu(fileName = "TraoCoConfig", menuName = "NongTrai/Sự Kiện Trao Cờ 30-4")]
public class TraoCoConfig : ScriptableObject {
    public const string MA = "traoco";
    /// <summary>
    /// LaPhongBao matches this text exactly against the item asset's name.
    /// </summary>
    public const string PHONG_BAO = "LE304_phong_bao";

    [Header("Thời gian")]
    public int soNgayMacDinh = 15;

    [Header("Số khách mỗi giờ")]
    [Tooltip("Ít nhất bao nhiêu khách / giờ (1 người online vẫn ra chừng này).")]
    public int khachToiThieu = 10;
    public int khachCoBan = 8;
    [Tooltip("Cứ mỗi 'nguoiMoiNhom' người online thì thêm chừng này khách.")]
    public int khachMoiNhom = 2;
    /// <summary>
    /// A value of zero or less turns the per-group bonus off instead of dividing by zero.
    /// </summary>
    public int nguoiMoiNhom = 5;
    /// <summary>
    /// This is the upper clamp in SoKhachGio, and it is raised to at least 1.
    /// </summary>
    public int khachToiDa = 60;
    [Tooltip("Khách đứng chờ tối đa bao nhiêu phút rồi tự rời đi (nếu chưa ai trao).")]
    public float phutChoToiDa = 40f;
    [Tooltip("Chừa bấy nhiêu giây cuối giờ không thả khách mới (khách thả sát giờ vẫn đứng đủ phutChoToiDa).")]
    public int giayChuaCuoiGio = 60;

    [Header("Chỗ đứng của khách")]
    [Tooltip("Các map có khách (đã bỏ Đất Kỷ Niệm, Sương Quên, Hầm Ngục, sân bóng, Đấu Trường Rùa, nông trại riêng / Fam).")]
    public string[] cacMap = new[] { "SampleScene", "City", "KhuVucRung", "Land", "NhaTu" };
    [Tooltip("Khách mới cách mọi chỗ khách đã đứng gần đây ít nhất chừng này đơn vị (ô).")]
    public float cachChoCu = 10f;
    [Tooltip("Nhớ bao nhiêu chỗ đứng gần đây mỗi map để tránh lặp.")]
    public int nhoChoCu = 40;
    [Tooltip("Cách Cô Phát Cờ ít nhất chừng này (khỏi đứng ngay cạnh chỗ phát cờ).")]
    public float cachChoPhatCo = 14f;

    [Header("Trao cờ")]
    [Tooltip("Server: đứng cách khách tối đa bấy nhiêu đơn vị thì trao được.")]
    public float banKinhTrao = 3f;
    [Tooltip("Máy người chơi: chạm khách trong bán kính này.")]
    public float banKinhCham = 2.4f;
    [Tooltip("Khách to bằng bao nhiêu lần chiều cao người chơi (nhỏ hơn cho khó nhìn).")]
    public float coKhach = 0.8f;
    [Tooltip("Mở nhiều nhất bao nhiêu bao một lần.")]
    public int toiDaMotLan = 100;
    [Tooltip("% mỗi bao ra THÊM 1 vé (Giảm Tội Ác / Dịch Chuyển, ngang nhau) — 26/11 user muốn 2 vé chỉ ra ngẫu nhiên.")]
    public float phanTramVe = 3f;

    [Header("Phong Bao 30/4 (mở như lì xì — giá trị nhỏ)")]
    public List<SuKienTetConfig.MocLiXi> phongBao;

    [Header("Quà top (tổng số cờ cả sự kiện, gửi thư khi hết)")]
    public List<SuKienTetConfig.HangTop> top;

    /// <summary>Tên khách (chỉ tên — user muốn gọn, không cần nghề).</summary>
    public static readonly string[] TEN_KHACH = {
        "Chú Công Nhân", "Cô Nông Dân", "Bác Sĩ", "Cô Giáo", "Chú Ngư Dân",
        "Anh Thợ Xây", "Bác Bưu Tá", "Chị Đầu Bếp" };
    /// <summary>Mỗi nghề 2 câu — 26/11 user: "mỗi nghề ít nhất 2 câu để random".</summary>
    public static readonly string[][] CAM_ON = {
        new[] { "Cảm ơn cháu! Nghỉ lễ mà vẫn nhớ chú.", "Lá cờ đẹp quá, mai chú treo ở xưởng!" },
        new[] { "Cờ này cô cắm ngay đầu bờ ruộng!", "Cảm ơn con, mùa này lúa trúng lắm!" },
        new[] { "Cảm ơn bạn, chúc bạn luôn khoẻ mạnh!", "Trực lễ mà được tặng cờ, vui ghê!" },
        new[] { "Cô treo lá cờ này trong lớp học!", "Ngoan quá, cô cảm ơn em nhé!" },
        new[] { "Chú cắm lên mũi thuyền ra khơi!", "Cảm ơn cháu, sóng êm biển lặng!" },
        new[] { "Anh treo lên giàn giáo cho đẹp!", "Cảm ơn nha, xây xong nhà mới rồi!" },
        new[] { "Bác đi phát thư cả ngày, gặp cháu vui quá!", "Cảm ơn cháu, bác cài lên xe đạp!" },
        new[] { "Chị nấu nồi chè mừng lễ nè, cảm ơn em!", "Cờ đỏ sao vàng, đẹp ghê!" } };

    static TraoCoConfig _cache;
    /// <summary>
    /// Later calls return the cached instance. If no asset is found, a fresh instance is created,
    /// so the result is never null. Defaults are applied to whichever instance gets cached.
    /// </summary>
    public static TraoCoConfig Lay() {
        if (_cache != null) return _cache;
        _cache = Resources.Load<TraoCoConfig>("TraoCoConfig");
        if (_cache == null) _cache = ScriptableObject.CreateInstance<TraoCoConfig>();
        _cache.DienMacDinh();
        return _cache;
    }
    /// <summary>
    /// Running DienMacDinh here as well fills a loaded asset's empty lists as soon as Unity enables
    /// it.
    /// </summary>
    void OnEnable() { DienMacDinh(); }
    public void DienMacDinh() {
        // Lists are replaced only when null or empty, so a non-empty list authored in the asset is
        // kept as is.
        if (phongBao == null || phongBao.Count == 0)
            phongBao = new List<SuKienTetConfig.MocLiXi> {
                new SuKienTetConfig.MocLiXi(1000, 0, 35f), new SuKienTetConfig.MocLiXi(2000, 0, 28f),
                new SuKienTetConfig.MocLiXi(5000, 0, 18f), new SuKienTetConfig.MocLiXi(10000, 0, 8f),
                new SuKienTetConfig.MocLiXi(20000, 0, 3f), new SuKienTetConfig.MocLiXi(0, 1, 6f),
                new SuKienTetConfig.MocLiXi(0, 2, 1.5f), new SuKienTetConfig.MocLiXi(0, 5, 0.5f, true) };
        if (top == null || top.Count == 0)
            top = new List<SuKienTetConfig.HangTop> {
                new SuKienTetConfig.HangTop(1, 1, 150, 1500000, 1),
                new SuKienTetConfig.HangTop(2, 3, 100, 1000000, 1),
                new SuKienTetConfig.HangTop(4, 10, 50, 500000, 1),
                new SuKienTetConfig.HangTop(11, 30, 20, 200000, 1),
                new SuKienTetConfig.HangTop(31, 100, 8, 80000, 1),
            };
        if (cacMap == null || cacMap.Length == 0) cacMap = new[] { "SampleScene", "City", "KhuVucRung", "Land", "NhaTu" };
    }

    /// <summary>Số khách nên có ngay lúc này = f(số người online).</summary>
    public int SoKhachGio(int online) {
        // The bonus uses integer division. With 12 online, 2 per group and groups of 5, it is
        // (2*12)/5 = 4. Negative online counts are treated as 0.
        int them = nguoiMoiNhom > 0 ? (khachMoiNhom * Mathf.Max(0, online)) / nguoiMoiNhom : 0;
        // Continuing the example, 8 + 4 = 12, which is above the floor of 10 and under the cap of
        // 60, so the result is 12. With 0 online the sum is 8, which is raised to 10.
        return Mathf.Clamp(Mathf.Max(khachToiThieu, khachCoBan + them), 1, Mathf.Max(1, khachToiDa));
    }

    public SuKienTetConfig.HangTop HangCua(int hang) {
        // The first tier in list order whose inclusive range contains the rank wins. With the
        // defaults, rank 101 or higher matches nothing and returns null.
        foreach (var h in top) if (hang >= h.tu && hang <= h.den) return h;
        return null;
    }

    /// <summary>Bao 30/4 = Item.asset tên "LE304_phong_bao".</summary>
    public static bool LaPhongBao(ItemData it) { return it != null && it.name == PHONG_BAO; }
    /// <summary>
    /// Accepts either the asset name itself or any string that ItemData.FindItem resolves. Null or
    /// empty input returns false without a lookup.
    /// </summary>
    public static bool LaPhongBao(string tenFileHoacTen) {
        if (string.IsNullOrEmpty(tenFileHoacTen)) return false;
        if (tenFileHoacTen == PHONG_BAO) return true;
        var it = ItemData.FindItem(tenFileHoacTen);
        return it != null && it.name == PHONG_BAO;
    }
}

/// <summary>Phía người chơi — server giữ khách + trạng thái.</summary>
public static class TraoCoClient {
    public static bool DangChay { get; private set; }
    public static long KetThuc { get; private set; }
    public static int SoCo { get; private set; }
    public static int Hang { get; private set; }
    public static bool CoSoLieu { get; private set; }
    public static string[] TopTen { get; private set; } = Array.Empty<string>();
    public static int[] TopSo { get; private set; } = Array.Empty<int>();
    public static event Action DoiDuLieu;

    /// <summary>Người chơi trên máy này đang cầm cờ.</summary>
    public static bool CamCo => PlayerStats.Instance != null && PlayerStats.Instance.tcCamCo.Value;

    public static void NhanTrangThai(bool chay, long ketThuc) {
        // Keeping the previous running flag lets XinLai fire only on the transition from stopped
        // to running, not on repeated "running" updates.
        bool da = DangChay;
        DangChay = chay; KetThuc = ketThuc;
        // When the event stops, CoSoLieu is cleared so old counts are not shown, the window is
        // closed and local visitors are removed.
        if (!chay) { CoSoLieu = false; TraoCoUI.DongNeuMo(); TraoCoKhachVe.XoaHet(); }
        SuKienTetCanh.DamBao();
        TraoCoKhachVe.DamBao();
        if (chay && !da) TraoCoKhachVe.XinLai();
        DoiDuLieu?.Invoke();
    }
    public static void NhanThongTin(bool camCo, int soCo, int hang, bool coTop, string[] ten, int[] so) {
        SoCo = soCo; Hang = hang;
        // Top lists are replaced only when this update carries them, and null arrays become empty
        // arrays, so TopTen and TopSo are never null.
        if (coTop) { TopTen = ten ?? Array.Empty<string>(); TopSo = so ?? Array.Empty<int>(); }
        CoSoLieu = true;
        DoiDuLieu?.Invoke();
    }
    public static void NhanAdmin(string cau) { TraoCoUI.HienAdmin(cau); }

    /// <summary>
    /// This is clamped at 0, so an end time in the past reads as 0 rather than a negative number.
    /// </summary>
    public static long ConLaiGiay => Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix());
    public static string ChuConLai() {
        long s = ConLaiGiay;
        if (s <= 0) return L.T("sắp kết thúc");
        // Under one day it shows hours and minutes. For example, 5400 s gives 1 hour and 30
        // minutes.
        if (s < 24 * 3600) return L.F("còn {0} giờ {1} phút", s / 3600, (s % 3600) / 60);
        // For example, 90000 s gives 90000/86400 = 1 day, and the remainder of 3600 gives 1 hour.
        return L.F("còn {0} ngày {1} giờ", s / 86400, (s % 86400) / 3600);
    }
    /// <summary>
    /// The cases cover the default cacMap entries, and any other scene name is returned unchanged.
    /// </summary>
    public static string TenMap(string m) {
        switch (m) {
            case "SampleScene": return L.T("Nông Trại Chung");
            case "City": return L.T("Thành Phố");
            case "KhuVucRung": return L.T("Khu Vực Rừng");
            case "Land": return L.T("Khu Đất");
            case "NhaTu": return L.T("Nhà Tù");
            default: return m;
        }
    }
}
