/*
 * Holds the tunable numbers for mounts, balloons and collectibles in one Resources asset, loaded
 * once and cached, with built-in defaults when the asset is absent. The star cap and star
 * multiplier are derived from daLenSao and heSoMoiSao. The collectible level is derived by
 * counting how many mocCapSuuTam thresholds a usage count has reached.
 */
using UnityEngine;

/// <summary>
/// Cấu hình Thú Cưỡi / Bóng Bay / Sưu Tầm (Resources/ThuCuoiConfig). Không có asset thì dùng số mặc định dưới đây.
/// Chỉ số thú: 0 Máu, 1 % Máu, 2 Hồi máu, 3 Kinh nghiệm, 4 Giá bán, 5 Tốc độ (xem ThuCuoiChiSo).
/// </summary>
[CreateAssetMenu(fileName = "ThuCuoiConfig", menuName = "GameData/Cấu hình thú cưỡi")]
public class ThuCuoiConfig : ScriptableObject
{
    [Header("Thời gian")]
    [Tooltip("Giây chờ giữa 2 lần bấm cưỡi / cầm bóng (server chặn spam).")]
    public float giayChoBamCuoi = 0.5f;
    [Tooltip("Giữ nút bao lâu thì hiện bảng chỉ số.")]
    public float giayGiuXemChiSo = 0.45f;
    [Tooltip("Đứng yên bao lâu thì diễn Siêu Cấp.")]
    public float giayDungYenSieuCap = 10f;
    [Tooltip("Server: tối thiểu bao nhiêu giây giữa 2 lần diễn Siêu Cấp.")]
    public float giayHoiSieuCapServer = 20f;

    [Header("Màu")]
    [Tooltip("Thuốc nhuộm: ô 0 = màu gốc.")]
    public Color[] mauNhuom = { Color.white, new Color(1f, 0.6f, 0.6f), new Color(0.6f, 0.8f, 1f), new Color(0.7f, 1f, 0.6f), new Color(1f, 0.9f, 0.4f), new Color(0.8f, 0.6f, 1f) };
    [Tooltip("Cuộn dây bóng bay: ô 0 = dây gốc của quả bóng.")]
    public Color[] mauDay = { Color.white, Color.red, new Color(1f, 0.85f, 0.1f), new Color(0.2f, 0.8f, 0.3f), new Color(0.2f, 0.5f, 1f), new Color(1f, 0.5f, 0.8f) };

    [Header("Sao")]
    [Tooltip("Số Đá Thăng Sao cần để lên sao kế tiếp (ô 0: 1→2 sao...). Sao tối đa = số ô + 1.")]
    public int[] daLenSao = { 1, 2, 3, 5 };
    [Tooltip("Mỗi sao thêm nhân toàn bộ chỉ số thêm bao nhiêu.")]
    public float heSoMoiSao = 0.25f;

    /// <summary>
    /// Index i in each stat array is stat i. ThuCuoiChiSo reads a missing or short slot as 0, so a
    /// stat with no max or no candy value rolls or grows by nothing.
    /// </summary>
    [Header("Chỉ số (theo thứ tự Máu, %Máu, Hồi máu, Kinh nghiệm, Giá bán, Tốc độ)")]
    public float[] chiSoMin = { 5f, 0.01f, 0.005f, 0.01f, 0.01f, 0.05f };
    public float[] chiSoMax = { 20f, 0.03f, 0.015f, 0.04f, 0.03f, 0.15f };
    [Tooltip("Mỗi viên kẹo cộng thêm bao nhiêu vào dòng tương ứng.")]
    public float[] keoCong = { 2f, 0.002f, 0.001f, 0.002f, 0.002f, 0.01f };
    [Tooltip("Trần của từng dòng (chưa nhân sao).")]
    public float[] tranChiSo = { 100f, 0.15f, 0.08f, 0.2f, 0.15f, 0.6f };
    public int soDongBanDau = 2;
    /// <summary>
    /// The starting line count is clamped to 1..soDongToiDa when rolling. More than six lines can
    /// never open.
    /// </summary>
    public int soDongToiDa = 5;

    [Header("Sưu tầm")]
    [Tooltip("Số món đã dùng để đạt Cấp 1, 2, 3... của một hiệu ứng sưu tầm.")]
    public int[] mocCapSuuTam = { 1, 5, 15, 30, 50 };

    private static ThuCuoiConfig cache;

    public static ThuCuoiConfig Lay()
    {
        if (cache != null) return cache;
        cache = Resources.Load<ThuCuoiConfig>("ThuCuoiConfig");
        if (cache == null) cache = CreateInstance<ThuCuoiConfig>();
        return cache;
    }

    /// <summary>
    /// A null daLenSao gives a cap of 1 star.
    /// </summary>
    public int SoSaoToiDa => (daLenSao != null ? daLenSao.Length : 0) + 1;

    /// <summary>
    /// For 3 stars the multiplier is 1 + 0.25 × 2 = 1.5. Stars below 1 give 1.0. With a cap of 5, 9
    /// stars clamp to 4 extra steps, giving 2.0.
    /// </summary>
    public float HeSoSao(int sao) => 1f + heSoMoiSao * Mathf.Clamp(sao - 1, 0, SoSaoToiDa - 1);

    /// <summary>Cấp sưu tầm theo số món đã dùng (0 = chưa học).</summary>
    public int CapSuuTam(int daDung)
    {
        int cap = 0;
        // With 16 items used, thresholds 1, 5 and 15 are met, so the level is 3.
        if (mocCapSuuTam != null) foreach (int moc in mocCapSuuTam) if (daDung >= moc) cap++;
        return cap;
    }

    /// <summary>Mốc cần đạt cho cấp kế tiếp; 0 khi đã tối đa.</summary>
    public int MocKeSuuTam(int daDung)
    {
        // With 16 used the next threshold is 30. At 50 or more, 0 is returned.
        if (mocCapSuuTam != null) foreach (int moc in mocCapSuuTam) if (daDung < moc) return moc;
        return 0;
    }

    /// <summary>
    /// This is the final threshold, or 1 when no thresholds are set.
    /// </summary>
    public int MocCuoiSuuTam => mocCapSuuTam != null && mocCapSuuTam.Length > 0 ? mocCapSuuTam[mocCapSuuTam.Length - 1] : 1;
}
