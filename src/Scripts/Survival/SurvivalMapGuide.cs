using UnityEngine;

/// <summary>
/// Tùy chọn lưới tọa độ để thiết kế map bằng mắt trong Scene view.
///
/// Gắn script này lên một GameObject trong scene map. ExecuteAlways: chạy cả lúc edit lẫn Play Mode.
/// </summary>
[ExecuteAlways]
public class SurvivalMapGuide : MonoBehaviour
{
    [Header("Hiện gì trong Scene view")]
    public bool veKhung = true;
    public bool veBonGoc = true;
    public bool veVongSuong = true;
    public bool veLuoiPhu = true;

    [Tooltip("Khoảng cách giữa các vạch chia phụ, tính bằng ô.")]
    public int buocLuoi = 16;
}
