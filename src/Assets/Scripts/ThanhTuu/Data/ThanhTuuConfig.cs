/*
 * Holds the achievement settings asset: tier names, colours and points; the percentage thresholds
 * for character border styles; Bảng Vàng size, refresh and admin options; limits on counting
 * challenge wins; the two character animators; and the list of achievement definitions. Lay()
 * loads the asset from Resources once and keeps it in a static cache. If the asset is missing, it
 * builds an in-memory instance filled from BANG_GOC with coins and diamonds only. Tim() looks
 * definitions up through a dictionary that is built lazily and cleared whenever the list may have
 * changed. TaoMacDinh turns one BANG_GOC row into a definition with five default reward tiers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CẤU HÌNH THÀNH TỰU — Resources/ThanhTuuConfig.asset.
/// Tool "NongTrai Tools ▸ Thành Tựu ▸ Tạo file cấu hình + 19 danh hiệu" tự tạo file này.
///
/// QUY TẮC BẤT DI BẤT DỊCH: KHÔNG bao giờ đổi số bậc (5) giữa chừng — người chơi đã "Đạt"/"Nhận thưởng"
/// cho bậc vẫn còn trong CSDL.
/// </summary>
[CreateAssetMenu(fileName = TEN_FILE, menuName = "Nong Trai/Sổ Thành Tựu")]
public class ThanhTuuConfig : ScriptableObject
{
    /// <summary>
    /// This name is used both as the file name proposed by CreateAssetMenu and as the
    /// Resources.Load path in Lay. If the two disagree, Lay does not find the asset and falls back
    /// to the default instance.
    /// </summary>
    public const string TEN_FILE = "ThanhTuuConfig";

    /// <summary>Số bậc mỗi thành tựu — CỐ ĐỊNH (đổi thì mọi dữ liệu lệch).</summary>
    public const int SO_BAC = 5;

    /// <summary>
    /// The three tier arrays are indexed by zero-based tier. TenBac, MauBac and DiemBac return a
    /// fallback value for an index outside the array, so a shorter array edited in the Inspector
    /// does not throw.
    /// </summary>
    [Header("Bậc")]
    public string[] tenBac = { "Đồng", "Bạc", "Vàng", "Bạch Kim", "Kim Cương" };
    public Color[]  mauBac = {
        new Color(0.80f, 0.50f, 0.25f), new Color(0.78f, 0.80f, 0.85f), new Color(1.00f, 0.82f, 0.20f),
        new Color(0.55f, 0.90f, 0.95f), new Color(0.75f, 0.55f, 1.00f)
    };
    /// <summary>Điểm thành tựu cộng cho mỗi bậc đạt được. Bảng Vàng xếp theo tổng điểm này.</summary>
    [Tooltip("Điểm thành tựu cộng cho mỗi bậc đạt được. Bảng Vàng xếp theo tổng điểm này.")]
    public int[] diemMoiBac = { 10, 20, 40, 80, 150 };

    /// <summary>
    /// MocKieu picks one of these four thresholds by border style index. The Range attribute only
    /// limits values in the Inspector, so nothing here forces them to rise from one style to the
    /// next.
    /// </summary>
    [Header("Viền Danh Vọng (viền nhân vật theo nhóm)")]
    [Tooltip("Tổng bậc đạt của một nhóm (so với tối đa = số mục × 5) từ chừng này % trở lên thì mở VIỀN màu nhóm đó.")]
    [Range(1, 100)] public int phanTramVien = 40;
    [Tooltip("Từ chừng này % trở lên thì mở bản viền SÁNG (phập phồng). Đủ viền thường cả 6 nhóm thì mở Cầu Vồng.")]
    [Range(1, 100)] public int phanTramVienSang = 80;
    [Tooltip("Từ chừng này % trở lên thì mở kiểu CHẤM CHẠY (2 đốm sáng chạy vòng quanh viền).")]
    [Range(1, 100)] public int phanTramVienCham = 90;
    [Tooltip("Từ chừng này % trở lên thì mở kiểu HẠT BAY (hạt sáng bay lên từ viền). 100 = phải full nhóm.")]
    [Range(1, 100)] public int phanTramVienHat = 100;

    [Header("Bảng Vàng")]
    [Min(1)] public int soNguoiBangVang = 20;
    [Tooltip("Ẩn tài khoản admin khỏi Bảng Vàng. Đang test thì để tắt cho admin thấy mình.")]
    public bool anAdminKhoiBangVang = false;
    [Tooltip("Server đọc lại bảng từ CSDL tối đa mỗi ngần này giây (đỡ nặng máy).")]
    [Min(5)] public float giayLamMoiBangVang = 60f;

    [Header("Chống cày 'Thắng trận pet' bằng thách đấu tự do")]
    [Tooltip("Thắng CÙNG MỘT đối thủ tối đa bấy nhiêu trận được tính mỗi ngày (ngày thật).")]
    [Min(0)] public int thachDauMoiDoiThuMoiNgay = 3;
    [Tooltip("Tổng số trận thắng thách đấu được tính mỗi ngày (ngày thật). Đấu trường tháng không bị giới hạn.")]
    [Min(0)] public int thachDauMoiNgay = 30;

    /// <summary>Hình nhân vật nam/nữ — tool tự điền.</summary>
    [Header("Hình nhân vật trên Bảng Vàng (tool tự điền từ 2 prefab)")]
    public RuntimeAnimatorController hinhNam;
    /// <summary>
    /// NgoaiHinhSong compares a player's base animator with hinhNu. A match gives gender 1, and
    /// anything else gives 0, including an unset hinhNu.
    /// </summary>
    public RuntimeAnimatorController hinhNu;

    [Header("19 thành tựu")]
    public List<ThanhTuuDinhNghia> danhSach = new List<ThanhTuuDinhNghia>();

    // ── MỐC MẶC ĐỊNH — dùng khi config chưa có hoặc tool "Tạo file + ĐIỀN mặc định" ──
    public static readonly int[] XU_MAC_DINH = { 10000, 30000, 100000, 300000, 800000 };
    public static readonly int[] KC_MAC_DINH = { 2, 5, 15, 40, 100 };
    public static readonly int[] HOP_MAC_DINH = { 0, 1, 2, 3, 5 };

    /// <summary>Bảng gốc 19 thành tựu: loại, nhóm, tên, mô tả, mốc {Đồng,Bạc,Vàng,BachKim,KimCuong}, tên item hộp, tên danh hiệu bậc 5.</summary>
    public static readonly (LoaiThanhTuu loai, NhomThanhTuu nhom, string ten, string moTa,
        long[] moc, string tenHop, string tenDanhHieu)[] BANG_GOC = {
        (LoaiThanhTuu.ThuHoachCay,    NhomThanhTuu.NongTrai,     "Thu hoạch cây",
            "Tự tay thu hoạch ruộng (tính cả ruộng fam, hái trộm cũng tính).",
            new long[] { 50, 500, 5000, 25000, 100000 },  "HOP_HatGiong",     "Lão Nông Huyền Thoại"),
        (LoaiThanhTuu.GieoHat,        NhomThanhTuu.NongTrai,     "Gieo hạt",
            "Tự tay gieo hạt xuống ruộng.",
            new long[] { 50, 500, 5000, 25000, 100000 },  "HOP_HatGiong",     "Thần Gieo Hạt"),
        (LoaiThanhTuu.ThuHoachVatNuoi, NhomThanhTuu.NongTrai,    "Thu hoạch vật nuôi",
            "Tự tay thu sản phẩm từ vật nuôi.",
            new long[] { 10, 100, 500, 1500, 4000 },       "HOP_MonAn",       "Trùm Chăn Nuôi"),
        (LoaiThanhTuu.XuBanNongSan,   NhomThanhTuu.NongTrai,     "Xu từ bán nông sản",
            "Tổng xu thu về khi bán hàng ở cửa hàng (không tính trang bị).",
            new long[] { 10000, 100000, 1000000, 10000000, 100000000 }, "HOP_PhuKien", "Đại Phú Hộ"),
        (LoaiThanhTuu.NauMon,         NhomThanhTuu.NauAnDaoMo,   "Nấu món ăn",
            "Số món ăn nấu thành công (món nào cũng tính).",
            new long[] { 10, 100, 1000, 5000, 20000 },     "HOP_MonAn",       "Đại Đầu Bếp"),
        (LoaiThanhTuu.MonKhacNhau,    NhomThanhTuu.NauAnDaoMo,   "Món ăn khác nhau",
            "Số món KHÁC NHAU đã từng nấu thành công.",
            new long[] { 5, 20, 60, 150, 366 },            "HOP_MonAn",       "Bách Khoa Ẩm Thực"),
        (LoaiThanhTuu.DaoMo,          NhomThanhTuu.NauAnDaoMo,   "Lượt đào mỏ",
            "Số ô mỏ đá đã đào.",
            new long[] { 10, 100, 1000, 3000, 7000 },      "DK_Hop_Thuong",   "Chúa Tể Hầm Mỏ"),
        (LoaiThanhTuu.CapDo,          NhomThanhTuu.TruongThanh,  "Cấp nhân vật",
            "Cấp cao nhất nhân vật đã đạt.",
            new long[] { 10, 20, 40, 70, 99 },             "HOP_Canh",        "Lão Làng"),
        (LoaiThanhTuu.NgayDangNhap,   NhomThanhTuu.TruongThanh,  "Ngày đăng nhập",
            "Số ngày (ngày thật) có vào game.",
            new long[] { 3, 7, 30, 100, 365 },             "HOP_HaoRaldavex",    "Kẻ Trung Thành"),
        (LoaiThanhTuu.BatPet,         NhomThanhTuu.ThuCung,      "Bắt pet",
            "Số pet bắt được bằng bẫy.",
            new long[] { 1, 5, 20, 50, 100 },              "HOP_ThuCung",     "Vua Bắt Thú"),
        (LoaiThanhTuu.ThangTranPet,   NhomThanhTuu.ThuCung,      "Thắng trận pet",
            "Thắng ở đấu trường tháng và thách đấu (thách đấu có giới hạn mỗi ngày).",
            new long[] { 5, 50, 200, 1000, 3000 },         "HOP_ThuCung",     "Bất Bại Đấu Trường"),
        (LoaiThanhTuu.MoHopQua,       NhomThanhTuu.SuuTam,       "Mở hộp quà",
            "Số hộp quà đã mở.",
            new long[] { 5, 25, 100, 300, 800 },           "HOP_DanhHieu",    "Tay Chơi Mở Hộp"),
        (LoaiThanhTuu.NgoaiTrang,     NhomThanhTuu.SuuTam,       "Bộ sưu tập ngoại trang",
            "Số trang phục / cánh / hào raldavex KHÁC NHAU từng sở hữu.",
            new long[] { 1, 5, 15, 30, 60 },               "HOP_ThoiTrang",   "Nhà Sưu Tầm"),
        (LoaiThanhTuu.NangCap,        NhomThanhTuu.SuuTam,       "Nâng cấp trang bị",
            "Số lần nâng cấp trang bị THÀNH CÔNG.",
            new long[] { 1, 10, 50, 200, 500 },            "HOP_PhuKien",     "Thợ Rèn Huyền Thoại"),
        (LoaiThanhTuu.KhamDa,         NhomThanhTuu.SuuTam,       "Khảm đá",
            "Số lần khảm đá THÀNH CÔNG.",
            new long[] { 1, 10, 50, 200, 500 },            "DK_Hop_HuyenBi",  "Nghệ Nhân Khảm Đá"),
        (LoaiThanhTuu.DiemSuongQuen,  NhomThanhTuu.PhieuLuu,     "Điểm Sương Quên",
            "Tổng điểm kiếm được trong các trận sinh tồn Sương Quên.",
            new long[] { 500, 5000, 25000, 100000, 300000 }, "HOP_Canh",      "Chúa Tể Sương Quên"),
        (LoaiThanhTuu.LinhHon,        NhomThanhTuu.PhieuLuu,     "Linh Hồn săn đêm",
            "Tổng Linh Hồn mang về kho an toàn (Thợ Săn Ban Đêm).",
            new long[] { 500, 10000, 170000, 1000000, 5000000 }, "HOP_HaoRaldavex", "Thợ Săn Bóng Đêm"),
        (LoaiThanhTuu.NhiemVu,        NhomThanhTuu.PhieuLuu,     "Nhiệm vụ",
            "Nhiệm vụ giao hàng + nhiệm vụ Ông Lão đã hoàn thành.",
            new long[] { 10, 100, 500, 2000, 5000 },       "HOP_MonAn",       "Người Giao Hàng Số 1"),
        (LoaiThanhTuu.DatRua,         NhomThanhTuu.PhieuLuu,     "Dắt rùa về đích",
            "Số lần dắt rùa về đích thành công.",
            new long[] { 5, 50, 200, 800, 2000 },          "HOP_ThuCung",     "Vua Dắt Rùa"),
    };

    /// <summary>
    /// TaoMacDinh adds one of this item, in addition to the others, only at tier index 3.
    /// </summary>
    public const string HOP_DA_QUY   = "DK_Hop_Quy";   // thêm ở bậc Bạch Kim
    /// <summary>
    /// The prefix is joined with the enum name, so LoaiThanhTuu.GieoHat gives "DH_TT_GieoHat".
    /// </summary>
    public const string TIEN_TO_DANH_HIEU = "DH_TT_";   // bậc 5: danh hiệu "DH_TT_<Loai>"

    // ── TRA CỨU ──────────────────────────────────────────────────────────────
    static ThanhTuuConfig cache;
    /// <summary>
    /// A per-instance lookup; null means Tim must rebuild it from danhSach.
    /// </summary>
    Dictionary<LoaiThanhTuu, ThanhTuuDinhNghia> theoLoai;

    /// <summary>% mở theo kiểu viền: 0 thường · 1 sáng · 2 chấm chạy · 3 hạt bay.</summary>
    public int MocKieu(int kieu)
    {
        // Any value other than 1, 2 or 3, including a negative one, returns the base border
        // threshold.
        switch (kieu)
        {
            case 1: return phanTramVienSang;
            case 2: return phanTramVienCham;
            case 3: return phanTramVienHat;
            default: return phanTramVien;
        }
    }

    /// <summary>Nạp asset ở trên. KHÔNG tìm thấy thì dùng bản tạo động + mốc mặc định — game không hỏng chỉ vì thiếu file.</summary>
    public static ThanhTuuConfig Lay()
    {
        // Once an instance is cached, it is returned as-is, and the lookup reset further down is
        // skipped.
        if (cache != null) return cache;
        cache = Resources.Load<ThanhTuuConfig>(TEN_FILE);
        if (cache == null)
        {
            Debug.LogWarning("[Thành Tựu] Chưa có Resources/" + TEN_FILE +
                ".asset — dùng bộ số mặc định (không có vật phẩm quà). Chạy NongTrai Tools ▸ Thành Tựu ▸ Tạo file cấu hình + 19 danh hiệu.");
            // The fallback instance is created in memory only. NapMacDinh(null) gives it
            // definitions and coin/diamond rewards but no item rewards, because no item lookup is
            // available.
            cache = CreateInstance<ThanhTuuConfig>();
            cache.NapMacDinh(null);
        }
        // Clears the lookup so that the first Tim after loading builds it from the danhSach just
        // loaded.
        cache.theoLoai = null;
        return cache;
    }

    public ThanhTuuDinhNghia Tim(LoaiThanhTuu loai)
    {
        // The dictionary is built on first use, not on load, so every path that replaces or edits
        // danhSach only needs to set theoLoai to null.
        if (theoLoai == null)
        {
            theoLoai = new Dictionary<LoaiThanhTuu, ThanhTuuDinhNghia>();
            foreach (var n in danhSach)
                if (n != null && !theoLoai.ContainsKey(n.loai)) theoLoai[n.loai] = n;
        }
        // Returns null for a loai that has no definition, so callers must handle null.
        return theoLoai.TryGetValue(loai, out var dn) ? dn : null;
    }

    /// <summary>
    /// An out-of-range tier falls back to a numbered label. For example, bac 5 gives "Bậc 6".
    /// </summary>
    public string TenBac(int bac) => tenBac != null && bac >= 0 && bac < tenBac.Length ? tenBac[bac] : "Bậc " + (bac + 1);
    public Color  MauBac(int bac) => mauBac != null && bac >= 0 && bac < mauBac.Length ? mauBac[bac] : Color.white;
    /// <summary>
    /// Returns 0 for an out-of-range tier, so tiers beyond the table add no points.
    /// </summary>
    public int DiemBac(int bac) => diemMoiBac != null && bac >= 0 && bac < diemMoiBac.Length ? diemMoiBac[bac] : 0;
    /// <summary>
    /// Adds up the points for the first soBac tiers. With the default table, 3 tiers give 10+20+40
    /// = 70 and all 5 give 300; a value of 0 or less gives 0.
    /// </summary>
    public int DiemCongDon(int soBac) { int d = 0; for (int i = 0; i < soBac; i++) d += DiemBac(i); return d; }

    /// <summary>
    /// Inspector edits to danhSach take effect because this forces Tim to rebuild the lookup.
    /// </summary>
    void OnValidate() { theoLoai = null; }

    // ── TÊN HIỂN THỊ ─────────────────────────────────────────────────────────
    public static string TenNhom(NhomThanhTuu n) => n switch
    {
        NhomThanhTuu.NongTrai   => "Nông trại",
        NhomThanhTuu.NauAnDaoMo => "Nấu ăn & đào mỏ",
        NhomThanhTuu.TruongThanh=> "Trưởng thành",
        NhomThanhTuu.ThuCung    => "Thú cưng",
        NhomThanhTuu.SuuTam     => "Sưu tầm",
        _                       => "Phiêu lưu",
    };
    /// <summary>Tên file danh hiệu bậc 5 = TIEN_TO_DANH_HIEU + loại.</summary>
    public static string TenFileDanhHieu(LoaiThanhTuu loai) => TIEN_TO_DANH_HIEU + loai;

    /// <summary>Tạo đủ 19 thành tựu với mốc MẶC ĐỊNH. timItem = null thì không gắn item (dùng trong game khi không có Item_Data).</summary>
    public void NapMacDinh(Func<string, ItemData> timItem)
    {
        // Replaces the list entirely, adding one definition per BANG_GOC row in table order.
        danhSach = new List<ThanhTuuDinhNghia>();
        foreach (var n in BANG_GOC) danhSach.Add(TaoMacDinh(n.loai, timItem));
        // The old lookup would still point at the discarded definitions, so it is cleared.
        theoLoai = null;
    }

    /// <summary>Một thành tựu với mốc mặc định. Dùng cho cả tool (asset) lẫn game (config tạo tạm).</summary>
    public static ThanhTuuDinhNghia TaoMacDinh(LoaiThanhTuu loai, Func<string, ItemData> timItem)
    {
        // A linear scan; the first row with a matching loai is used.
        foreach (var n in BANG_GOC)
        {
            if (n.loai != loai) continue;
            // Cloning moc lets a definition's targets be edited without changing the shared static
            // BANG_GOC array.
            var dn = new ThanhTuuDinhNghia { loai = n.loai, nhom = n.nhom, ten = n.ten, moTa = n.moTa,
                moc = (long[])n.moc.Clone(), qua = new QuaBacThanhTuu[5] };
            // When timItem is null, all three lookups come out null through ?., and the tier
            // rewards carry no items.
            ItemData radaHop = timItem?.Invoke(n.tenHop);
            ItemData radaCuoi = timItem?.Invoke(HOP_DA_QUY);
            ItemData danhHieu5 = timItem?.Invoke(TenFileDanhHieu(n.loai));
            for (int b = 0; b < 5; b++)
            {
                var q = new QuaBacThanhTuu { xu = XU_MAC_DINH[b], kimCuong = KC_MAC_DINH[b] };
                // A box is added only when the tier's count is above zero, so Bronze gets none and
                // the tiers after it get 1, 2, 3 and 5.
                if (radaHop != null && HOP_MAC_DINH[b] > 0)
                    q.vatPham.Add(new QuaVatPham { item = radaHop, soLuong = HOP_MAC_DINH[b] });
                // Example for tier index 3 with items found: 300000 coins, 40 diamonds, 3 boxes,
                // plus one HOP_DA_QUY item.
                if (b == 3 && radaCuoi != null) q.vatPham.Add(new QuaVatPham { item = radaCuoi, soLuong = 1 });
                // The title item is added only at the last tier, b == 4.
                if (b == 4 && danhHieu5 != null) q.vatPham.Add(new QuaVatPham { item = danhHieu5, soLuong = 1 });
                dn.qua[b] = q;
            }
            return dn;
        }
        // Returns null when loai is not in BANG_GOC. NapMacDinh would then add a null entry, which
        // Tim skips.
        return null;
    }
}
