using UnityEngine;

/// <summary>
/// Viền Danh Vọng: mã một byte = số viền (0 không viền · 1..6 sáu nhóm thành tựu · 7 cầu vồng) + kiểu × 8
/// (kiểu 0 thường · 1 sáng · 2 chấm chạy · 3 hạt bay).
/// </summary>
public static class VienDanhVong
{
    public static readonly string[] TEN =
    {
        "Không viền", "Viền Nông Trại", "Viền Bếp & Mỏ", "Viền Trưởng Thành", "Viền Thú Cưng", "Viền Sưu Tầm", "Viền Phiêu Lưu", "Viền Cầu Vồng"
    };
    public static readonly string[] TEN_KIEU = { "Thường", "Sáng", "Chấm chạy", "Hạt bay" };

    static readonly Color[] MAU =
    {
        Color.clear,
        new Color(0.45f, 0.85f, 0.35f), new Color(0.95f, 0.55f, 0.25f), new Color(0.35f, 0.65f, 1f),
        new Color(1f, 0.55f, 0.75f), new Color(0.75f, 0.5f, 1f), new Color(1f, 0.85f, 0.3f), new Color(1f, 1f, 1f),
    };

    public static byte Ma(int so, int kieu) => (byte)(Mathf.Clamp(so, 0, 7) + Mathf.Clamp(kieu, 0, 3) * 8);
    public static int So(byte ma) => ma & 7;
    public static int Kieu(byte ma) => (ma >> 3) & 3;
    public static Color Mau(byte so) => MAU[so & 7];
}
