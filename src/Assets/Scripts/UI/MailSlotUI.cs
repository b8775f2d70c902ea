using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// References for one mail row. MailUIManager fills these in when it rebuilds the grid.
/// </summary>
public class MailSlotUI : MonoBehaviour
{
    [Header("Tham chiếu UI ô Thư")]
    public TextMeshProUGUI txtTitle;
    public Button btnOpen; // Nút bấm để mở xem chi tiết thư
    public GameObject claimedOverlay; // Lớp phủ mờ xám khi thư đã nhận quà (hoặc hiển thị trạng thái đã xong)
}
