/*
 * Client-side winter shop screen with two entry points. OpenSubmitPhase finds the first gift box
 * in the backpack and sends its name to the server. OpenShopPhase shows the panel, asks the server
 * for this player's points, and rebuilds the item list. The list comes from WinterEventCore's
 * year/month-seeded shuffle and monthly price, so every client shows the same items and prices.
 * Buy clicks are checked against the locally cached points before a request goes to the server.
 * The points arrive later through UpdateMyPointsLocal.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WinterShopUIManager : MonoBehaviour
{
    public static WinterShopUIManager Instance;

    [Header("UI Shop Mùa Đông")]
    public GameObject shopPanel;
    public Transform itemsContainer; // Khung chứa các ShopItem
    public GameObject shopItemPrefab;
    public TextMeshProUGUI myPointsText;
    public Button closeButton;

    private NPC_WinterEvent currentNPC;
    /// <summary>
    /// Stays 0 until the server's points reply calls UpdateMyPointsLocal, so any purchase attempted
    /// earlier fails the local check.
    /// </summary>
    private int currentPoints;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        // The panel starts hidden until an NPC opens the shop phase.
        if (shopPanel != null) shopPanel.SetActive(false);
        if (closeButton != null) closeButton.onClick.AddListener(CloseShop);
    }

    // Ngày 1-24: NPC nhận hộp quà
    public void OpenSubmitPhase()
    {
        if (InventoryManager.Instance == null) return;
        
        // An empty name means no gift box was found.
        string foundInvName = "";

        // Kiểm tra xem mình có Hộp Quà trong Balo không
        foreach (GameObject slotObj in InventoryManager.Instance.allBackpackSlots)
        {
            InventorySlot slot = slotObj.GetComponent<InventorySlot>();
            if (slot != null && slot.currentItem != null)
            {
                // Takes the first gift box in slot order and submits only that one per call.
                if (slot.currentItem.isGiftBox)
                {
                    foundInvName = slot.currentItem.itemName;
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(foundInvName)) 
        {
            ShowPopup("Thông Báo", "Shop Mùa Đông (Ngày 25-30). Bạn chưa có Hộp Quà nào để nộp lấy điểm!");
            return;
        }

        if (PlayerWinterEvent.LocalInstance != null)
        {
            // Local player data is pushed to the server before the submit request is sent.
            if (PlayerStats.Instance != null) 
                PlayerStats.Instance.SyncClientDataToServer();
            
            PlayerWinterEvent.LocalInstance.CmdSubmitGiftBoxServerRpc(foundInvName);
        }
    }

    // Ngày 25-30: NPC bán quân nhu
    public void OpenShopPhase(NPC_WinterEvent npc)
    {
        currentNPC = npc;
        shopPanel.SetActive(true);

        // Yêu cầu Server gửi điểm Mùa Đông
        if (PlayerWinterEvent.LocalInstance != null)
        {
            // The reply arrives asynchronously, so the points text may update after the items
            // appear.
            PlayerWinterEvent.LocalInstance.CmdRequestMyPoints();
        }

        // Dọn dẹp shop cũ
        foreach (Transform child in itemsContainer)
        {
            // Destroy is deferred to the end of the frame, so the old entries disappear just as
            // the new ones are added.
            Destroy(child.gameObject);
        }

        if (npc.shopItems != null )
        {
            List<WinterShopItem> tatCaMon = new List<WinterShopItem>(npc.shopItems);
            // Falls back to year 1, month 1 when there is no TimeManager, which still yields a
            // stable list and stable prices.
            int nam = 1;
            int thang = 1;
            if (TimeManager.Instance != null)
            {
                nam = TimeManager.Instance.currentYear.Value;
                thang = TimeManager.Instance.currentMonth.Value;
            }

            // Lấy random Món Hàng theo đúng Năm & Tháng hiện tại
            List<WinterShopItem> danhSachHienThi = WinterEventCore.GetRandomShopItems(tatCaMon, nam, thang);

            // At most 10 items are shown, in the shuffled order for that month.
            foreach (var shopItem in danhSachHienThi)
            {
                GameObject newItemObj = Instantiate(shopItemPrefab, itemsContainer);
                
                // Tham chiếu tới các phần tử con trong Prefab ShopItem
                var iconTrans = newItemObj.transform.Find("Icon");
                var costText = newItemObj.transform.Find("CostText");
                var nameText = newItemObj.transform.Find("NameText");
                var buyBtn = newItemObj.transform.Find("BuyBtn").GetComponent<Button>();

                if (iconTrans != null)
                {
                    Image img = iconTrans.GetComponent<Image>();
                    if (img != null) img.sprite = shopItem.item.icon;
                }

                // The price depends only on the item name, base cost, year and month. For example,
                // a base cost of 100 becomes somewhere between 70 and 160, the same on every
                // machine.
                int giaDeHienThi = WinterEventCore.GiaThangNay(shopItem.item.itemName, shopItem.pointCost, nam, thang);

                if (costText != null) costText.GetComponent<TextMeshProUGUI>().text = giaDeHienThi.ToString();
                if (nameText != null) nameText.GetComponent<TextMeshProUGUI>().text = shopItem.item.itemName;

                // Gan event Buy
                buyBtn.onClick.AddListener(() => OnBuyItemClicked(shopItem.item.itemName, giaDeHienThi));
            }
        }
    }

    /// <summary>
    /// Receives the displayed monthly price captured for that button, not the base cost.
    /// </summary>
    private void OnBuyItemClicked(string itemName, int cost)
    {
        // This only decides whether a request is sent. The server receives just the item name.
        if (currentPoints < cost)
        {
            ShowPopup("Thất bại", "Không đủ Điểm Mùa Đông!");
            return;
        }

        if (PlayerWinterEvent.LocalInstance != null)
        {
            PlayerWinterEvent.LocalInstance.CmdBuyWinterShopItem(itemName);
        }
    }

    /// <summary>
    /// Caches the points for buy checks and refreshes the label.
    /// </summary>
    public void UpdateMyPointsLocal(int newPoints)
    {
        currentPoints = newPoints;
        UpdatePointsText();
    }

    private void UpdatePointsText()
    {
        if (myPointsText != null)
            myPointsText.text = "Điểm Mùa Đông: " + currentPoints;
    }

    public void CloseShop()
    {
        if (shopPanel != null)
            shopPanel.SetActive(false);
    }

    /// <summary>
    /// The title is not passed on, so only the message reaches the alert, and nothing is shown
    /// without a SocialUIManager.
    /// </summary>
    public void ShowPopup(string title, string msg)
    {
        // Gọi giao diện thông báo hệ thống
        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.ShowAlertNotification(msg);
        }
    }
}
