/*
 * Holds every tunable number for socketing stat stones, upgrading them with extra cost, merging
 * them, breaking down plain gear and the special stones, as one ScriptableObject asset edited in
 * the Inspector. Callers get the shared instance through Lay, which loads the asset from Resources
 * once and caches it, or falls back to an in-memory copy built from the field defaults. Per-level
 * arrays are read with a 1-based level that TheoCap or TiLeGhepTheoCap clamps into the array.
 * TiLePhanGiai turns the number of items put into a breakdown into the percent chances of a level
 * 2 or level 3 stone.
 */
using UnityEngine;

/// <summary>
/// CẤU HÌNH ĐÁ KHẢM / GHÉP / PHÂN GIẢI — một file duy nhất chứa mọi chỉ số,
/// giá, tỉ lệ và công thức phân giải.
///
/// CÁCH DÙNG (Thiết kế sửa công thức trong Inspector, dev KHÔNG sửa code):
///   Project ▸ Assets/Resources/DaKhamConfig.asset ▸ chọn để chỉnh.
///
/// Hướng dẫn chi tiết một số dòng nhạy cảm dọc điền ngay dưới [Tooltip].
/// </summary>
[CreateAssetMenu(fileName = "DaKhamConfig", menuName = "NongTrai/Cấu Hình Đá Khảm")]
public class DaKhamConfig : ScriptableObject
{
    /// <summary>
    /// Resource path given to Resources.Load, so the asset has to sit at
    /// Resources/DaKhamConfig.asset for Lay to find it.
    /// </summary>
    public const string DUONG_DAN = "DaKhamConfig";

    /// <summary>
    /// Filled by the first Lay call and returned to every later caller; nothing in this class
    /// resets it.
    /// </summary>
    static DaKhamConfig cache;

    [Header("===== KHẢM =====")]
    [Tooltip("Mỗi trang bị khảm tối đa bấy nhiêu viên ĐÁ CHỈ SỐ (trùng loại vẫn được, cộng dồn).")]
    [Min(1)] public int soODaChiSo = 5;

    /// <summary>
    /// Element i belongs to level i+1 when read through TheoCap; a shorter array makes every higher
    /// level reuse its last element.
    /// </summary>
    [Header("Giá trị đá chỉ số theo cấp (phần tử 0 = cấp 1 … 4 = cấp 5)")]
    [Tooltip("+ Máu tối đa (số tuyệt đối)")]
    public float[] giaTriMau = { 20f, 45f, 80f, 130f, 200f };
    [Tooltip("+ % Máu tối đa (0.02 = 2%)")]
    public float[] giaTriMauPT = { 0.02f, 0.04f, 0.07f, 0.11f, 0.16f };
    [Tooltip("+ % Máu hồi mỗi giờ game (0.01 = 1%)")]
    public float[] giaTriHoiMau = { 0.01f, 0.02f, 0.035f, 0.05f, 0.07f };
    [Tooltip("+ % Kinh nghiệm (0.03 = 3%)")]
    public float[] giaTriKinhNghiem = { 0.03f, 0.06f, 0.10f, 0.15f, 0.22f };
    [Tooltip("+ % Giá bán nông sản (0.02 = 2%)")]
    public float[] giaTriGiaBan = { 0.02f, 0.04f, 0.07f, 0.11f, 0.15f };

    /// <summary>
    /// These success rates are whole percents from 0 to 100, unlike the bonus values above, which
    /// are fractions.
    /// </summary>
    [Header("Ép đá chỉ số theo cấp (phần tử 0 = cấp 1 … 4 = cấp 5)")]
    [Tooltip("Tỉ lệ thành công % khi trả VÀNG")]
    public float[] tiLeKhamVang = { 90f, 75f, 55f, 35f, 20f };
    [Tooltip("Tỉ lệ thành công % khi trả thêm KIM CƯƠNG")]
    public float[] tiLeKhamKC = { 100f, 95f, 75f, 55f, 40f };
    public int[] giaKhamVang = { 2000, 8000, 25000, 70000, 200000 };
    public int[] giaKhamKC = { 5, 12, 25, 50, 100 };

    [Header("Ép đá ĐẶC BIỆT (không có cấp)")]
    public float tiLeKhamDacBietVang = 50f;
    public float tiLeKhamDacBietKC = 80f;
    public int giaKhamDacBietVang = 50000;
    public int giaKhamDacBietKC = 40;

    [Header("===== GHÉP ĐÁ (chỉ đá chỉ số) =====")]
    [Tooltip("Bao nhiêu viên cùng loại cùng cấp thì ghép ra 1 viên cấp trên.")]
    [Min(2)] public int soVienGhep = 5;
    [Tooltip("Giá vàng để ghép LÊN cấp 2, 3, 4, 5 (phần tử 0 = lên cấp 2).")]
    public int[] giaGhepVang = { 2000, 8000, 25000, 70000 };
    [Tooltip("% ghép THÀNH CÔNG, theo cấp của viên ĐANG CÓ: [0] ghép lên cấp 2 … [3] lên cấp 5.\n\n" +
             "Trước đây ghép LUÔN 100% — cả cây đá từ cấp 1 lên cấp 5 chỉ là phép nhân, không có chút rủi ro nào " +
             "trong khi mọi thứ khác trong game đều có tỉ lệ hỏng.\n\nHai bậc đầu CỐ Ý giữ 100% để người mới không nản.")]
    public float[] tiLeGhep = { 100f, 95f, 85f, 70f };
    [Tooltip("Ghép hỏng thì GIỮ LẠI mấy viên trong số đã bỏ vào (phần còn lại mất).\n\n" +
             "Để 3/5: mất 5 viên cấp 4 một lúc thì ức quá, mà không mất gì thì lại vô nghĩa.")]
    [Min(0)] public int soVienGiuLaiKhiGhepHong = 3;

    [Header("===== PHÂN GIẢI (chỉ đồ trắng: cấp 0, chưa khảm, không chỉ số) =====")]
    [Tooltip("Phí vàng cho MỖI LẦN phân giải (không nhân theo số món).")]
    public int giaPhanGiai = 500;
    [Tooltip("Ít nhất bao nhiêu món đồ trắng mới phân giải được (ra chắc 1 viên cấp 1).")]
    [Min(1)] public int soMonPhanGiaiToiThieu = 5;
    [Tooltip("Bỏ vào tối đa bao nhiêu món một lần.")]
    [Min(1)] public int soMonPhanGiaiToiDa = 15;

    /// <summary>
    /// The cap2 and cap3 fields below are only read by TiLePhanGiai.
    /// </summary>
    [Tooltip("Từ bao nhiêu món thì bắt đầu có cơ hội ra đá CẤP 2.")]
    public int cap2TuSoMon = 6;
    [Tooltip("% ra cấp 2 khi bỏ đúng [cap2TuSoMon] món.")]
    public float cap2TiLeDau = 0.5f;
    [Tooltip("Mỗi món thêm sau đó cộng bấy nhiêu % cấp 2…")]
    public float cap2TiLeMoiMon = 0.5f;
    [Tooltip("…cho tới số món này thì thôi tăng (6→10 món: 0.5% → 2.5%).")]
    public int cap2DungTangTaiSoMon = 10;
    [Tooltip("Từ bao nhiêu món thì có thêm cơ hội ra đá CẤP 3.")]
    public int cap3TuSoMon = 11;
    [Tooltip("% ra cấp 3 khi bỏ đúng [cap3TuSoMon] món.")]
    public float cap3TiLeDau = 0.2f;
    [Tooltip("Mỗi món thêm sau đó cộng bấy nhiêu % cấp 3 (11→15 món: 0.2% → 1%).")]
    public float cap3TiLeMoiMon = 0.2f;

    [Tooltip("% ra đá ĐẶC BIỆT thay cho đá chỉ số, mỗi lần phân giải (không theo số món). 0 = tắt.")]
    public float tiLeDacBietPhanGiai = 1f;

    [Header("===== ĐÁ ĐẶC BIỆT =====")]
    [Header("Hôi Hám")]
    public float hoiHamSatThuong = 10f;
    public float hoiHamBanKinh = 5f;
    [Tooltip("Mỗi người bị trúng xong phải đợi bấy nhiêu PHÚT GAME mới bị trúng lại (30 phút game = 7.5 phút thật).")]
    public int hoiHamHoiChieuPhutGame = 30;
    [Tooltip("Không trừ máu xuống dưới mức này (0.1 = 10% máu tối đa).")]
    [Range(0f, 1f)] public float hoiHamSanMau = 0.10f;

    [Header("Hào Phóng")]
    public float haoPhongHoiMau = 10f;
    public float haoPhongBanKinh = 5f;
    public int haoPhongHoiChieuPhutGame = 30;

    [Header("Map tắt hiệu ứng Hôi Hám / Hào Phóng / Ăn Ké (tên scene)")]
    public string[] mapTatHieuUngVung = { "NhaTu", "Arena", "SanBong", "SinhTon" };

    [Header("Ăn Ké")]
    [Range(0f, 100f)] public float anKeTiLe = 10f;
    [Tooltip("Tối đa bấy nhiêu lần ăn ké mỗi NGÀY GAME.")]
    public int anKeToiDaMoiNgay = 20;
    [Tooltip("Hai lần ăn ké cách nhau ít nhất bấy nhiêu giây thật.")]
    public float anKeHoiChieuGiay = 5f;

    [Header("Nam Châm")]
    public float namChamBanKinh = 2.5f;

    [Header("Bền Bỉ")]
    [Range(0f, 100f)] public float benBiGiamMauPhanTram = 30f;

    [Header("Mùa Màng")]
    [Range(0f, 100f)] public float muaMangTiLe = 15f;
    public int muaMangThem = 1;

    [Header("Chăn Nuôi")]
    [Range(0f, 100f)] public float chanNuoiTiLe = 25f;
    public int chanNuoiThem = 1;

    [Header("Canh Gác")]
    public int canhGacThemToiAc = 2;

    [Header("Thanh Tẩy")]
    public int thanhTayGiamMoiNgay = 5;

    [Header("Đêm Đen")]
    [Range(0f, 100f)] public float demDenGiamDauPhanTram = 20f;

    [Header("Ân Xá")]
    [Range(0f, 100f)] public float anXaGiamToiAcPhanTram = 30f;
    [Range(0f, 100f)] public float anXaGiamGioTuPhanTram = 30f;

    [Header("May Mắn")]
    [Tooltip("Cộng bấy nhiêu điểm % vào các phép thử thành công (hộp quà, nâng cấp, ép đá).\n" +
             "Với vòng quay / phân giải (bốc theo trọng số): bấy nhiêu % cơ hội bốc lại lần nữa và giữ món hiếm hơn.")]
    [Range(0f, 100f)] public float mayManCongTiLe = 5f;

    /// <summary>Tỉ lệ ghép thành công, theo cấp của viên sắp thành cấp trên.</summary>
    public float TiLeGhepTheoCap(int capHienTai)
    {
        // A missing or empty table makes every merge succeed.
        if (tiLeGhep == null || tiLeGhep.Length == 0) return 100f;
        // Example: a level 3 stone gives index 2, which is 85 with the defaults; level 0 or below
        // uses index 0, and levels past the end use the last element.
        int chi = Mathf.Clamp(capHienTai - 1, 0, tiLeGhep.Length - 1);
        return Mathf.Clamp(tiLeGhep[chi], 0f, 100f);
    }

    /// <summary>
    /// % ra đá cấp 2 và cấp 3, tính từ số món đồ trắng đã bỏ vào.
    /// </summary>
    public void TiLePhanGiai(int soMon, out float cap2, out float cap3)
    {
        // Growth stops at cap2DungTangTaiSoMon. Example: 8 items give 0.5 + (8-6)*0.5 = 1.5; 14
        // items are counted as 10, which gives 0.5 + 4*0.5 = 2.5.
        cap2 = soMon < cap2TuSoMon ? 0f
             : cap2TiLeDau + (Mathf.Min(soMon, cap2DungTangTaiSoMon) - cap2TuSoMon) * cap2TiLeMoiMon;
        // The level 3 chance has no stopping point of its own. Example: 15 items give 0.2 +
        // (15-11)*0.2 = 1.0.
        cap3 = soMon < cap3TuSoMon ? 0f
             : cap3TiLeDau + (soMon - cap3TuSoMon) * cap3TiLeMoiMon;
        cap2 = Mathf.Clamp(cap2, 0f, 100f);
        // cap2 is clamped first, so when the two chances would go past 100, level 2 keeps its
        // value and level 3 is the one cut back.
        cap3 = Mathf.Clamp(cap3, 0f, 100f - cap2);   // tổng hai tỉ lệ không vượt 100%
    }

    public static DaKhamConfig Lay()
    {
        // Unity's overloaded null check also treats a destroyed asset as null, so a destroyed
        // cache is loaded again.
        if (cache != null) return cache;
        cache = Resources.Load<DaKhamConfig>(DUONG_DAN);
        if (cache == null)
        {
            Debug.LogWarning("[DaKham] Chưa có Resources/DaKhamConfig.asset — đang dùng số mặc định. " +
                             "Chạy NongTrai Tools ▸ Đá Khảm ▸ 1. Tạo file cấu hình.");
            // The defaults instance exists only in memory; edits to it are never saved to an
            // asset.
            cache = ScriptableObject.CreateInstance<DaKhamConfig>();
        }
        return cache;
    }

    public static T TheoCap<T>(T[] mang, int cap, T macDinh = default)
    {
        if (mang == null || mang.Length == 0) return macDinh;
        // Example: level 5 on a 5-element array reads index 4; null or empty returns macDinh.
        return mang[Mathf.Clamp(cap - 1, 0, mang.Length - 1)];
    }
}
