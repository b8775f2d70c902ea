/*
 * Client-side window for the spring event, with two modes. OpenCollectPhase scans the backpack for
 * SpringFlower items and prices each one with SpringEventCore.GetFlowerPoint for the current year
 * and month. The player can then submit all of them through
 * PlayerSpringEvent.LocalInstance.CmdSubmitFlowers. OpenShopPhase sends a request for the player's
 * points, which are shown later through UpdatePointsUI, and builds one SpringShopItemUI row per
 * item. ShowPopup displays results and rescans the backpack while the collect panel is open.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SpringEventUIManager : MonoBehaviour
{
    public static SpringEventUIManager Instance;

    [Header("Panels")]
    public GameObject mainPanel;      // Panel chính (chứa Collect hoặc Shop)
    public GameObject collectPanel;   // Panel khi đang gom hoa
    public GameObject shopPanel;      // Panel khi đã tổng kết
    public GameObject popupPanel;     // Thông báo nhỏ (đổ đồ, mua xong...)

    [Header("Collect Phase UI")]
    public TextMeshProUGUI collectInfoText;
    public Button submitFlowersButton;

    [Header("Shop Phase UI")]
    public TextMeshProUGUI currentPointsText;
    public Transform shopContent;
    public GameObject shopItemPrefab;

    [Header("Popup UI")]
    public TextMeshProUGUI popupTitleText;
    public TextMeshProUGUI popupMessageText;
    public Button closePopupButton;
    public Button closeMainButton;

    void Awake()
    {
        // Only the first instance is kept; any other copy destroys its game object.
        if (Instance == null) Instance = this;
        else if (Instance != this) Destroy(gameObject);
    }

    void Start()
    {
        // Each button is optional; a null button simply gets no listener.
        if (closeMainButton != null) closeMainButton.onClick.AddListener(CloseAll);
        if (closePopupButton != null) closePopupButton.onClick.AddListener(ClosePopup);
        if (submitFlowersButton != null) submitFlowersButton.onClick.AddListener(OnSubmitClicked);
    }

    public void OpenCollectPhase()
    {
        // The whole object is activated first because CloseAll deactivates it. mainPanel is not
        // null-checked, so it must be assigned.
        gameObject.SetActive(true);
        mainPanel.SetActive(true);
        if (collectPanel != null) collectPanel.SetActive(true);
        if (shopPanel != null) shopPanel.SetActive(false);
        if (popupPanel != null) popupPanel.SetActive(false);

        // The scan runs on every open, so the summary always reflects the backpack as it is now.
        ScanInventoryForFlowers();
    }

    public void OpenShopPhase(List<SpringShopItem> availableItems)
    {
        gameObject.SetActive(true);
        mainPanel.SetActive(true);
        if (collectPanel != null) collectPanel.SetActive(false);
        if (shopPanel != null) shopPanel.SetActive(true);
        if (popupPanel != null) popupPanel.SetActive(false);

        // Cập nhật UI
        RefreshPoints(); // Server sẽ response lại
        // The rows are rebuilt from the passed list every time the shop opens.
        PopulateShop(availableItems);
    }

    public void CloseAll()
    {
        gameObject.SetActive(false);
    }

    // --- COLLECT PHASE ---
    private List<string> currentFlowerNames = new List<string>();
    /// <summary>
    /// This list runs parallel to currentFlowerNames, so index i of one matches index i of the
    /// other. A flower kind spread over two slots shows up as two entries, each with its own slot
    /// amount.
    /// </summary>
    private List<int> currentFlowerQuantities = new List<int>();

    private void ScanInventoryForFlowers()
    {
        // Clearing first means that an early return leaves nothing for OnSubmitClicked to send.
        currentFlowerNames.Clear();
        currentFlowerQuantities.Clear();

        // Nếu chưa có InventoryManager hoặc TimeManager thì hiện thông báo "chưa sẵn sàng".
        if (InventoryManager.Instance == null || TimeManager.Instance == null)
        {
            if (collectInfoText != null)
                collectInfoText.text = "Đang chờ máy chủ, thử mở lại sau vài giây...";
            if (submitFlowersButton != null)
                submitFlowersButton.interactable = false;
            // With empty lists, the submit button is disabled and OnSubmitClicked returns at once.
            return;
        }

        int totalPoints = 0;
        string summary = "Các loại hoa bạn đang có:\n";
        int year = TimeManager.Instance.currentYear.Value;
        int month = TimeManager.Instance.currentMonth.Value;

        foreach (var slotObj in InventoryManager.Instance.allBackpackSlots)
        {
            InventorySlot slot = slotObj.GetComponent<InventorySlot>();
            if (slot != null && slot.currentItem != null && slot.amount > 0)
            {
                if (slot.currentItem.eventKind == ItemData.EventItemKind.SpringFlower)
                {
                    int amount = slot.amount;
                    // The point value is between 10 and 100, fixed for a given name, year and
                    // month. For example, 3 flowers at 25 points give a subtotal of 75.
                    int p = SpringEventCore.GetFlowerPoint(slot.currentItem.itemName, year, month);
                    int subTotal = p * amount;
                    totalPoints += subTotal;

                    currentFlowerNames.Add(slot.currentItem.itemName);
                    currentFlowerQuantities.Add(amount);

                    summary += $"- {slot.currentItem.itemName} x{amount} ({p}đ/bông)\n";
                }
            }
        }

        // Each counted flower adds at least 10 points, so a total above zero means at least one
        // flower was found.
        if (totalPoints > 0)
        {
            summary += $"\nTổng cộng: {totalPoints} Điểm.\nBạn có muốn nộp toàn bộ không?";
            if (submitFlowersButton != null) submitFlowersButton.interactable = true;
        }
        else
        {
            // The summary is replaced, not appended to, which drops the header line.
            summary = "Bạn không có bông hoa nào trong balo cả!";
            if (submitFlowersButton != null) submitFlowersButton.interactable = false;
        }

        if (collectInfoText != null) collectInfoText.text = summary;
    }

    private void OnSubmitClicked()
    {
        // Nothing is sent if the last scan found no flowers or if there is no local player object.
        if (currentFlowerNames.Count == 0 || PlayerSpringEvent.LocalInstance == null) return;

        // The button is disabled to stop double submits. It comes back only when a later scan
        // finds flowers, for example through ShowPopup.
        if (submitFlowersButton != null) submitFlowersButton.interactable = false;
        if (collectInfoText != null) collectInfoText.text = "Đang gửi hoa lên máy chủ...";

        // 1. ĐỒNG BỘ RƯƠNG: Đảm bảo máy chủ có dữ liệu khớp với giao diện trước khi nộp/trừ
        if (PlayerStats.Instance != null)
        {
            PlayerStats.Instance.SyncClientDataToServer();
        }

        // 2. GỬI NỘP HOA
        PlayerSpringEvent.LocalInstance.CmdSubmitFlowers(currentFlowerNames.ToArray(), currentFlowerQuantities.ToArray());
    }

    // --- SHOP PHASE ---
    private void PopulateShop(List<SpringShopItem> items)
    {
        // Clear cũ
        foreach (Transform child in shopContent)
        {
            // Unity's Destroy is deferred until the end of the frame, so old rows still exist
            // briefly while the new ones are added.
            Destroy(child.gameObject);
        }

        // Tạo mới
        foreach (var it in items)
        {
            GameObject go = Instantiate(shopItemPrefab, shopContent);
            // The copy is forced active whatever active state the prefab was saved with.
            go.SetActive(true); // Force bật lên
            SpringShopItemUI ui = go.GetComponent<SpringShopItemUI>();
            if (ui != null)
            {
                ui.Setup(it);
            }
        }
    }

    /// <summary>
    /// This only sends a request; the text changes when UpdatePointsUI is called with the reply.
    /// Without a local player the text stays as it was.
    /// </summary>
    public void RefreshPoints()
    {
        if (PlayerSpringEvent.LocalInstance != null)
        {
            PlayerSpringEvent.LocalInstance.CmdRequestPoints();
        }
    }

    public void UpdatePointsUI(int points)
    {
        if (currentPointsText != null)
        {
            currentPointsText.text = $"Điểm: {points}";
        }
    }

    // --- POPUP ---
    public void ShowPopup(string title, string message)
    {
        // The popup opens on top of the current panel without hiding it.
        if (popupPanel != null) popupPanel.SetActive(true);
        if (popupTitleText != null) popupTitleText.text = title;
        if (popupMessageText != null) popupMessageText.text = message;

        // The rescan shows the updated flower list after a submit and re-enables the button if
        // flowers remain.
        if (collectPanel != null && collectPanel.activeSelf)
        {
            ScanInventoryForFlowers(); // Cap nhat lai list hoa sau khi nop
        }
    }

    private void ClosePopup()
    {
        // Only the popup is hidden; CloseAll is the one that hides the whole window.
        if (popupPanel != null) popupPanel.SetActive(false);
    }
}
