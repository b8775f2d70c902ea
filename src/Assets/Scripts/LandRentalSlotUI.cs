/*
 * Fills one row of the land rental panel from a LandPlotGroup. It shows the plot ID, the tenant,
 * deadlines, and a price read from LandRentalManager. Rent buttons show on free plots, and renew
 * buttons show on a plot the local player owns. Clicking a button calls the matching server RPC
 * for the stored group. The server's TargetRentResult reports the outcome.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MyFarm.Economy;

/// <summary>
/// Prefab 1 slot trong bảng thuê đất.
/// Hiển thị: tên mảnh, ai đang thuê, hạn cuối, giá cả.
/// Nút: THUÊ / GIA HẠN (xu hoặc kim cương).
/// </summary>
public class LandRentalSlotUI : MonoBehaviour
{
    [Header("Hien thi thong tin")]
    public TextMeshProUGUI txtPlotName;
    public TextMeshProUGUI txtOwnerName;
    public TextMeshProUGUI txtDeadline;
    public TextMeshProUGUI txtPrice;

    [Header("Nut bam")]
    public Button btnRentCoins;
    public Button btnRentDiamonds;
    public Button btnRenewCoins;
    public Button btnRenewDiamonds;

    private LandPlotGroup plotGroup;

    /// <summary>
    /// Setup can be called again to refresh the row. It rebinds the group and redraws every field.
    /// </summary>
    public void Setup(LandPlotGroup group)
    {
        plotGroup = group;

        if (txtPlotName != null)
            txtPlotName.text = $"Mảnh Đất: {group.plotGroupId}";

        // Ownership is judged by character name here, while the server checks account username
        // before renewing.
        bool myPlot = PlayerStats.Instance != null && group.IsOwnerByCharName(PlayerStats.Instance.playerName.Value);
        bool rented = group.isRented.Value;

        if (txtOwnerName != null)
        {
            if (!rented)
                txtOwnerName.text = "<color=#AAAAAA>Trống (Chưa có người thuê)</color>";
            else
                txtOwnerName.text = $"<color=#FFD700>Chủ đất: {group.tenantCharname.Value}</color>";
        }

        if (txtDeadline != null)
        {
            if (!rented)
            {
                txtDeadline.text = "Sẵn sàng để thuê";
            }
            else
            {
                int days = group.GetDaysRemaining();
                string baseText = $"Hết hạn: Ngày {group.rentEndDay.Value} Tháng {group.rentEndMonth.Value}";
                string graceText = $"(Âm hạn đến: Ngày {group.graceEndDay.Value} Tháng {group.graceEndMonth.Value})";
                // Five days or fewer remaining turns the whole deadline block red.
                string color = days > 5 ? "#FFFFFF" : "#FF4444";
                txtDeadline.text = $"<color={color}>{baseText}\n{graceText}\nCòn lại: {days} ngày</color>";
            }
        }

        if (LandRentalManager.Instance != null && txtPrice != null)
        {
            // Computed on the client from the synced isRented flags. For a rented plot, the
            // manager leaves the plot itself out of the count, so this matches the renewal charge.
            int coins    = LandRentalManager.Instance.GetRentPriceCoins(group.plotGroupId);
            int diamonds = LandRentalManager.Instance.GetRentPriceDiamonds(group.plotGroupId);
            string label = rented ? "Giá gia hạn" : "Giá thuê";
            txtPrice.text = $"{label}: {coins:N0} xu | {diamonds} kim cương";
        }

        bool showRent  = !rented;
        bool showRenew = rented && myPlot;

        if (btnRentCoins != null)
        {
            btnRentCoins.gameObject.SetActive(showRent);
            // Clearing listeners first keeps repeated Setup calls from stacking handlers and
            // sending duplicate RPCs.
            btnRentCoins.onClick.RemoveAllListeners();
            btnRentCoins.onClick.AddListener(OnRentCoins);
        }
        if (btnRentDiamonds != null)
        {
            btnRentDiamonds.gameObject.SetActive(showRent);
            btnRentDiamonds.onClick.RemoveAllListeners();
            btnRentDiamonds.onClick.AddListener(OnRentDiamonds);
        }
        if (btnRenewCoins != null)
        {
            btnRenewCoins.gameObject.SetActive(showRenew);
            btnRenewCoins.onClick.RemoveAllListeners();
            btnRenewCoins.onClick.AddListener(OnRenewCoins);
        }
        if (btnRenewDiamonds != null)
        {
            btnRenewDiamonds.gameObject.SetActive(showRenew);
            btnRenewDiamonds.onClick.RemoveAllListeners();
            btnRenewDiamonds.onClick.AddListener(OnRenewDiamonds);
        }
    }

    /// <summary>
    /// Passing null lets FishNet supply the caller's connection on the server. plotGroup must
    /// already be set by Setup.
    /// </summary>
    void OnRentCoins()     { if (LandRentalManager.Instance != null) LandRentalManager.Instance.RentLandServerRpc(plotGroup.plotGroupId, false, null); }
    void OnRentDiamonds()  { if (LandRentalManager.Instance != null) LandRentalManager.Instance.RentLandServerRpc(plotGroup.plotGroupId, true,  null); }
    void OnRenewCoins()    { if (LandRentalManager.Instance != null) LandRentalManager.Instance.RenewLandServerRpc(plotGroup.plotGroupId, false, null); }
    void OnRenewDiamonds() { if (LandRentalManager.Instance != null) LandRentalManager.Instance.RenewLandServerRpc(plotGroup.plotGroupId, true,  null); }
}
