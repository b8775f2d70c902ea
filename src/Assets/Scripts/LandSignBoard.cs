using TMPro;
using UnityEngine;

/// <summary>
/// Bảng gỗ / biển hiệu gắn vào từng mảnh đất.
/// 
/// Hiển thị tên chủ đất + số ngày còn lại.
/// Gắn vào prefab hoặc đặt trực tiếp trên map cạnh plot.
/// 
/// Cách hoạt động:
///   1. Kết nối plotGroup
///   2. Mỗi giây đọc lại SyncVar của plotGroup và refresh UI
///   3. Hiển thị theo trạng thái: trống / có chủ
/// 
/// Setup trong Inspector:
///   - txtOwnerName: TextMeshProUGUI hiện tên chủ đất
///   - txtDaysLeft: TextMeshProUGUI hiện số ngày còn lại
/// </summary>
public class LandSignBoard : MonoBehaviour
{
    [Header("Tham chieu")]
    public LandPlotGroup plotGroup;

    [Header("UI Text")]
    [Tooltip("TextMeshPro hien thi ten chu dat va so ngay con lai")]
    public TextMeshProUGUI txtOwnerName;
    [Tooltip("TextMeshPro hien thi so ngay con lai (co the de trong neu dung chung voi txtOwnerName)")]
    public TextMeshProUGUI txtDaysLeft;

    private float refreshTimer = 0f;
    private const float REFRESH_INTERVAL = 1f; // Refresh moi giay

    /// <summary>
    /// This polls instead of subscribing to OnChange, so both SyncVar changes and
    /// GetDaysRemaining's result show at most about one second late.
    /// </summary>
    private void Update()
    {
        // Refresh UI moi giay tu SyncVar
        refreshTimer += Time.deltaTime;
        if (refreshTimer >= REFRESH_INTERVAL)
        {
            // Resetting to zero drops the leftover time, so refreshes land slightly more than one
            // second apart.
            refreshTimer = 0f;
            RefreshDisplay();
        }
    }

    /// <summary>
    /// Refresh text hien thi tu SyncVar.
    /// </summary>
    public void RefreshDisplay()
    {
        if (plotGroup == null)
        {
            return;
        }

        // When empty, the days text is cleared so an earlier tenant's countdown does not stay on
        // the board.
        if (!plotGroup.isRented.Value)
        {
            // Dat trong — khong co nguoi thue
            if (txtOwnerName != null)
            {
                txtOwnerName.text = "<color=#AAAAAA>Chưa có người thuê</color>";
            }
            if (txtDaysLeft != null)
            {
                txtDaysLeft.text = "";
            }
        }
        else
        {
            // Dat co chu
            string owner = plotGroup.tenantCharname.Value;
            int daysLeft = plotGroup.GetDaysRemaining();

            if (txtOwnerName != null)
            {
                txtOwnerName.text = $"<color=#FFD700>{owner}</color>";
            }

            if (txtDaysLeft != null)
            {
                // Above 5 days shows plain. 1 to 5 shows a red warning. 0 or below shows expired.
                if (daysLeft > 5)
                {
                    txtDaysLeft.text = $"Còn: {daysLeft} ngày";
                }
                else if (daysLeft > 0)
                {
                    txtDaysLeft.text = $"<color=red>Sắp hết hạn: {daysLeft} ngày!</color>";
                }
                else
                {
                    txtDaysLeft.text = "<color=red>Đã hết hạn!</color>";
                }
            }
        }
    }
}
