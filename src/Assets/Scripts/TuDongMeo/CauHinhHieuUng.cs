/*
 * Holds editable switches and tuning values for decorative visual effects as a ScriptableObject
 * asset. Lay returns one shared instance: on the first call it loads the asset from Resources at
 * HieuUng/CauHinhHieuUng, and if none exists it falls back to a fresh in-memory instance carrying
 * the field defaults shown here, so every switch starts on. Later calls return the cached instance
 * without looking again. Effect code reads the fields directly; for example DoHiem.Bac compares
 * item prices against the three price thresholds.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Nút tổng cho hiệu ứng hình ảnh "trang trí": bật/tắt từng loại KHÔNG cần sửa code.
/// Tạo một lần: chuột phải Project → Create → NongTrai → Cấu hình hiệu ứng hình ảnh,
/// đặt tên file CauHinhHieuUng, để trong thư mục Assets/Resources/HieuUng/
/// (không tự tạo: không có thì mọi hiệu ứng mặc định đang BẬT).
/// </summary>
[CreateAssetMenu(fileName = "CauHinhHieuUng", menuName = "NongTrai/Cấu hình hiệu ứng hình ảnh")]
public class CauHinhHieuUng : ScriptableObject
{
    static CauHinhHieuUng cache;
    static bool daTim;

    public static CauHinhHieuUng Lay()
    {
        if (!daTim)
        {
            // Set before the load so the lookup runs at most once, even when the asset is missing
            // and cache comes from CreateInstance.
            daTim = true;
            cache = Resources.Load<CauHinhHieuUng>("HieuUng/CauHinhHieuUng");
            // The fallback is not saved as an asset; it lives only in memory and keeps the
            // initializer values below.
            if (cache == null) cache = CreateInstance<CauHinhHieuUng>();  // mặc định: mọi thứ bật
        }
        return cache;
    }

    [Header("Gió lướt cỏ / lá (shader MoiTruong2D) — CHỈ trong vùng tự vẽ bằng tilemap có component VungGio")]
    public bool batGio = true;
    /// <summary>
    /// Range only limits the inspector slider; values assigned from code are not clamped here.
    /// </summary>
    [Range(0f, 1f)] public float gioNenDat = 0.6f;
    [Range(0f, 1f)] public float gioVatCan = 0.35f;
    [Range(0f, 3f)] public float tocGio = 0.6f;
    public Vector2 huongGio = new Vector2(1f, 0.35f);
    [Tooltip("Tilemap có tên BẮT ĐẦU bằng các chữ này thì nhận gió + mưa ướt (nền đất).")]
    public string[] tilemapNenDat = { "Tilemap_NenDat" };
    [Tooltip("Tilemap có tên BẮT ĐẦU bằng các chữ này thì chỉ nhận gió (cây, bụi trên lớp vật cản).")]
    public string[] tilemapVatCan = { "Tilemap_VatCan" };

    [Header("Mưa")]
    [Tooltip("Mưa: mặt đất sẫm dần như thấm nước, tạnh thì khô dần.")]
    public bool batMatDatUot = true;

    [Tooltip("Map trong nhà / hầm: không ướt khi mưa.")]
    [FormerlySerializedAs("sceneKhongMay")] public string[] sceneTrongNha = { "UIScene", "SanBanDem", "SinhTon", "NhaTu", "WorldBossScene", "Arena", "SanBong" };

    [Header("Ban đêm")]
    public int gioToiBatDau = 19;
    public int gioSangKetThuc = 5;
    public bool batDomDom = true;
    /// <summary>
    /// Inspector slider capped at 40.
    /// </summary>
    [Range(0, 40)] public int soDomDom = 14;
    [Tooltip("Đèn (Light2D không phải đèn toàn cảnh) lung linh nhẹ ban đêm.")]
    public bool batDenLungLinh = true;
    [Tooltip("Map không có đom đóm.")]
    public string[] sceneKhongDomDom = { "UIScene", "NhaTu", "SinhTon", "WorldBossScene", "Arena", "SanBong" };

    [Header("Nông trại")]
    [Tooltip("Cây chín khẽ phát sáng + lấp lánh.")]
    public bool batCayChinSang = true;
    [Tooltip("Tưới: tia nước bắn + đất thấm dần.")]
    public bool batHieuUngTuoi = true;
    [Tooltip("Vật nuôi vui: tim bay lên; đói: bong bóng suy nghĩ.")]
    public bool batVatNuoiCamXuc = true;

    [Header("Sáng viền NPC khi lại gần")]
    public bool batVienNPC = true;
    [Range(1f, 6f)] public float banKinhNPC = 2.8f;
    public Color mauVienNPC = new Color(1f, 0.86f, 0.35f, 1f);

    [Header("Trên người nhân vật / quái / pet (shader NhanVat2D)")]
    [Tooltip("Chớp trắng khi trúng đòn.")]
    public bool batChopTrungDon = true;
    [Tooltip("Hoà tan hiện ra khi qua cổng, đổi map, hồi sinh, vào tù.")]
    public bool batHoaTan = true;
    [Tooltip("Phủ màu băng (Gậy Băng, bão tuyết City) / màu độc (ong, đá Hôi Hám, khói độc).")]
    public bool batMauTrangThai = true;
    [Tooltip("Đứng trong vùng nước tự vẽ (VungNuocLoi): nửa dưới chìm, gợn sóng, đúng màu nước.")]
    public bool batLoiNuoc = true;

    [Header("Quanh nhân vật")]
    public bool batBuiChay = true;
    public bool batDauChan = true;
    public bool batCotSangLenCap = true;
    public bool batHutDo = true;
    public bool batHoiMauBuff = true;

    [Header("Đồ hiếm (chỉ để vẽ hiệu ứng)")]
    [Tooltip("Giá trị (giá bán, hoặc nửa giá mua) từ ngưỡng này là HIẾM / QUÝ / HUYỀN THOẠI.")]
    public int giaHiem = 3000;
    public int giaQuy = 20000;
    public int giaHuyenThoai = 100000;
    [Tooltip("Dải sáng lướt qua cả ô ba lô / rương có đồ quý / huyền thoại.")]
    public bool batAnhChayO = true;

    [Header("Chiến đấu")]
    [Tooltip("Vệt đuôi đạn / chiêu bay + vệt chém vòng cung.")]
    public bool batVetBay = true;
    public bool batRungManHinh = true;
    [Tooltip("Tàng hình: người mờ, rung như kính, dải sáng chạy dọc.")]
    public bool batTangHinhLapLanh = true;
}
