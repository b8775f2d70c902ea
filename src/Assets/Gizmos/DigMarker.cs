using UnityEngine;

/// <summary>
/// Đặt trên một GameObject trong scene để đánh dấu "chỗ này đào được báu".
///
/// Để trong scene thay vì hardcode vào code: thêm chỗ đào mới không cần đụng code.
/// </summary>
[AddComponentMenu("Nong Trai/Diem Dao (DigMarker)")]
public class DigMarker : MonoBehaviour
{
    /// <summary>
    /// DigMarkerRegistry also clamps radii to a minimum of 0.5, so values below that would not take
    /// effect anyway.
    /// </summary>
    [Tooltip("Người chơi phải đứng trong bán kính này mới đào được. Để 1.5 là vừa tầm một ô đất.")]
    [Range(0.5f, 5f)]
    public float banKinh = 1.5f;
    [Tooltip("Ghi chú cho chính bạn (ví dụ 'sau gốc cây to'). Người chơi không thấy dòng này.")]
    public string ghiChu = "";
}
