using UnityEngine;

/// <summary>
/// Tấm biển gắn cạnh chuồng trại.
///
/// Bấm vào biển khi đứng đủ gần → mở bảng thông tin chuồng trại.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class BangThongTinChuongTrai : MonoBehaviour
{
    [Tooltip("Đứng cách biển tối đa bao nhiêu mét thì bấm mở được. Đi xa hơn +3m thì bảng tự đóng.")]
    public float khoangCachMo = 4f;

    /// <summary>
    /// OnMouseDown only fires through the required Collider2D. Clicks landing on UI are ignored.
    /// </summary>
    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        // The distance is measured in 2D. For example, with khoangCachMo at 4, a player 4.5 m away
        // gets the warning instead of the panel.
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > khoangCachMo)
        {
            GameNotice.Show("Lại gần bảng thông tin hơn để xem.", GameNotice.Kind.Warn);
            return;
        }

        // The panel is looked up on every click rather than cached. If it is missing, the click
        // only logs an error.
        BangThongTinChuongTraiUI ui = BangThongTinChuongTraiUI.TimBang();
        if (ui == null)
        {
            Debug.LogError("[BangThongTinChuongTrai] Không tìm thấy BangThongTinChuongTraiUI trong UIScene. Chạy NongTrai Tools ▸ Chuồng Trại ▸ Tạo bảng thông tin trong UIScene.");
            return;
        }

        ui.Mo(this);
    }
}
