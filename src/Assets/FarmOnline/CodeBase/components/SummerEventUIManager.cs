/*
 * Runs the summer food-event window. OpenEvent uses the month to choose a phase and shows the
 * matching panel. It then asks the local PlayerSummerEvent for top-10 and own-rank data, which
 * UpdateTopUI and UpdateMyRankUI turn into list rows and reward text. Submitting sends the
 * distinct consumable recipe results that ScanInventoryForFoods found in the backpack and stored
 * in pendingSubmitFoods. currentRewards, set by OpenEvent, is the table that UpdateMyRankUI looks
 * ranks up in. ShowPopup rescans the backpack while the submit panel is open, so the submit button
 * follows inventory changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SummerEventUIManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake. Any later copy destroys its whole GameObject, so only one window
    /// answers through Instance.
    /// </summary>
    public static SummerEventUIManager Instance;

    [Header("Panels")]
    public GameObject mainPanel;
    public GameObject topPanel;
    public GameObject submitPanel;
    public GameObject rewardPanel;
    public GameObject popupPanel;

    [Header("Top Phase (Tháng 5 & 6)")]
    public Transform topContent;
    public GameObject topItemPrefab;
    public TextMeshProUGUI myRankText;

    [Header("Submit Phase (Tháng 5)")]
    public TextMeshProUGUI submitInfoText;
    public Button submitFoodButton;
    
    [Header("Reward Phase (Tháng 6)")]
    public TextMeshProUGUI rewardInfoText;
    public Button claimRewardButton;

    [Header("Popup UI")]
    public TextMeshProUGUI popupTitleText;
    public TextMeshProUGUI popupMessageText;
    public Button closePopupButton;
    public Button closeMainButton; 
    public Button navTopButton;
    public Button navSubmitButton;

    /// <summary>
    /// Holds the last list given to UpdateTopUI, so MoTalnetixDanh can build its rows when its
    /// button is pressed. It is null until the first update.
    /// </summary>
    private List<SummerTopData> topCuoi;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        // Listeners are added once here. Each button is optional, and null references are skipped.
        if (closeMainButton != null) closeMainButton.onClick.AddListener(CloseAll);
        if (closePopupButton != null) closePopupButton.onClick.AddListener(ClosePopup);
        if (navTopButton != null) navTopButton.onClick.AddListener(ShowTopPanel);
        if (navSubmitButton != null) navSubmitButton.onClick.AddListener(ShowSubmitPanel);
        if (submitFoodButton != null) submitFoodButton.onClick.AddListener(OnSubmitClicked);
        if (claimRewardButton != null) claimRewardButton.onClick.AddListener(OnClaimRewardClicked);
    }

    /// <summary>
    /// Month 5 is the submit phase and month 6 is the reward phase. Any other month shows the top
    /// panel with a notice and returns before any server request. Placeholder texts stay, and
    /// claiming stays disabled, until rank data arrives.
    /// </summary>
    public void OpenEvent(int month, List<SummerTopReward> rewards)
    {
        currentRewards = rewards;
        gameObject.SetActive(true);
        mainPanel.SetActive(true);
        popupPanel.SetActive(false);

        if (myRankText != null) myRankText.text = "Đang tải bảng xếp hạng...";
        if (rewardInfoText != null) rewardInfoText.text = "Đang kiểm tra phần thưởng...";
        if (submitInfoText != null) submitInfoText.text = "Đang kiểm tra balo...";
        if (claimRewardButton != null) claimRewardButton.interactable = false;

        if (month == 5)
        {
            if (navSubmitButton != null) navSubmitButton.gameObject.SetActive(true);
            // ShowSubmitPanel also hides this panel and starts a backpack scan, so the submit text
            // is replaced right away.
            rewardPanel.SetActive(false);
            ShowSubmitPanel();
        }
        else if (month == 6)
        {
            // In month 6 the submit nav button is hidden, leaving only the top list to switch to.
            if (navSubmitButton != null) navSubmitButton.gameObject.SetActive(false);
            submitPanel.SetActive(false);
            ShowRewardPanel();
        }
        else
        {
            if (navSubmitButton != null) navSubmitButton.gameObject.SetActive(false);
            ShowTopPanel();
            if (myRankText != null) myRankText.text = "Lễ Hội Ẩm Thực chỉ diễn ra vào Tháng 5 và Tháng 6.";
            return;
        }

        // Request server data
        if (PlayerSummerEvent.LocalInstance != null)
        {
            // Both requests go out together. This code does not depend on which reply arrives
            // first.
            PlayerSummerEvent.LocalInstance.CmdRequestTop10();
            PlayerSummerEvent.LocalInstance.CmdRequestMyRank();
        }
        else
        {
            // Nothing retries here. The player must close the window and call OpenEvent again.
            if (myRankText != null) myRankText.text = "Chưa kết nối được máy chủ.";
            if (rewardInfoText != null) rewardInfoText.text = "Thử đóng bảng rồi mở lại.";
        }
    }

    public void CloseAll()
    {
        // OpenEvent reactivates the object, so closing and reopening works without extra setup.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Each Show method leaves exactly one of the three phase panels active.
    /// </summary>
    private void ShowTopPanel()
    {
        topPanel.SetActive(true);
        submitPanel.SetActive(false);
        rewardPanel.SetActive(false);
    }

    private void ShowSubmitPanel()
    {
        topPanel.SetActive(false);
        submitPanel.SetActive(true);
        rewardPanel.SetActive(false);
        // Only this panel rescans, so its text and button match the backpack at the moment it is
        // shown.
        ScanInventoryForFoods();
    }

    private void ShowRewardPanel()
    {
        topPanel.SetActive(false);
        submitPanel.SetActive(false);
        rewardPanel.SetActive(true);
    }

    /// <summary>
    /// Holds the distinct food names from the latest scan. OnSubmitClicked sends them as an array.
    /// </summary>
    private List<string> pendingSubmitFoods = new List<string>();
    private List<SummerTopReward> currentRewards = new List<SummerTopReward>();

    private void ScanInventoryForFoods()
    {
        // Cleared first, so missing managers leave an empty list and OnSubmitClicked does nothing.
        // The text and button keep their previous state in that case.
        pendingSubmitFoods.Clear();
        if (InventoryManager.Instance == null || RecipeDatabase.Instance == null) return;

        HashSet<string> foodsInInventory = new HashSet<string>();

        // Lấy danh sách tất cả món ăn (resultItem) từ Recipe
        HashSet<string> allRecipeFoods = new HashSet<string>();
        // Collects the names of Consumable results from every recipe. Two recipes that produce the
        // same dish add one name.
        foreach (var recipe in RecipeDatabase.Instance.allRecipes)
        {
            if (recipe.resultItem != null && !string.IsNullOrEmpty(recipe.resultItem.itemName))
            {
                // Hạn chế: chỉ tính những món Consumable
                if (recipe.resultItem.type == ItemData.ItemType.Consumable)
                {
                    allRecipeFoods.Add(recipe.resultItem.itemName);
                }
            }
        }

        foreach (GameObject slot in InventoryManager.Instance.allBackpackSlots)
        {
            InventorySlot invSlot = slot.GetComponent<InventorySlot>();
            // Skips empty slots and zero amounts. For example, bread in three slots plus soup in
            // one gives a count of 2.
            if (invSlot != null && invSlot.currentItem != null && invSlot.amount > 0)
            {
                if (allRecipeFoods.Contains(invSlot.currentItem.itemName))
                {
                    foodsInInventory.Add(invSlot.currentItem.itemName);
                }
            }
        }

        if (foodsInInventory.Count > 0)
        {
            // The whole set is sent. The repeat rule in this message is not applied by this
            // method.
            submitInfoText.text = $"Bạn đang có {foodsInInventory.Count} món ăn (không tính trùng lặp) trong Balo.\n\nChú ý: Những món đã từng nộp trong năm nay sẽ không được tính thêm.\nBấm Nộp để đóng góp tất cả món ăn mới.";
            foreach (var f in foodsInInventory)
            {
                pendingSubmitFoods.Add(f);
            }
            submitFoodButton.interactable = true;
        }
        else
        {
            submitInfoText.text = "Bạn không có Món Ăn nào trong balo. Hãy dùng lò nướng hoặc bếp để nấu ăn nhé!";
            submitFoodButton.interactable = false;
        }
    }

    private void OnSubmitClicked()
    {
        // The button stays disabled after a send. It is only re-enabled when a rescan, such as the
        // one in ShowPopup, finds foods.
        if (pendingSubmitFoods.Count == 0 || PlayerSummerEvent.LocalInstance == null) return;

        submitFoodButton.interactable = false;
        if (submitInfoText != null) submitInfoText.text = "Đang gửi món ăn lên máy chủ...";

        // Ensure client data is synced to server before submitting foods
        if (PlayerStats.Instance != null) PlayerStats.Instance.SyncClientDataToServer();
        
        PlayerSummerEvent.LocalInstance.CmdSubmitFoods(pendingSubmitFoods.ToArray());
    }

    private void OnClaimRewardClicked()
    {
        if (PlayerSummerEvent.LocalInstance == null) return;
        
        // The button stays disabled until UpdateMyRankUI enables it again for an unclaimed reward.
        claimRewardButton.interactable = false;
        if (rewardInfoText != null) rewardInfoText.text = "Đang gửi yêu cầu nhận quà...";
        PlayerSummerEvent.LocalInstance.CmdClaimReward();
    }

    public void UpdateTopUI(List<SummerTopData> topList)
    {
        // Old rows are removed before rebuilding. Destroy takes effect at the end of the frame,
        // not immediately.
        foreach (Transform child in topContent)
        {
            Destroy(child.gameObject);
        }

        foreach (var data in topList)
        {
            GameObject item = Instantiate(topItemPrefab, topContent);
            item.SetActive(true);
            
            // The prefab must hold at least two texts: the first gets rank and name, the second
            // the count. For example, rank 1, "An", 12 gives "Top 1: An" and "12 Món". Prefabs
            // with fewer texts keep their default text.
            TextMeshProUGUI[] texts = item.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (texts.Length >= 2)
            {
                texts[0].text = $"Top {data.rank}: {data.charName}";
                texts[1].text = $"{data.foodCount} Món";
            }
        }

        // Kept for the full-ranking view. TaoNutMo attaches the button that opens it to the same
        // content.
        topCuoi = topList;
        BangTalnetixDanhUI.TaoNutMo(topContent, MoTalnetixDanh);
    }

    private void MoTalnetixDanh()
    {
        // Marks the player's own row by comparing the character name with the player's name.
        string tenMinh = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        List<DongTalnetixDanh> dong = new List<DongTalnetixDanh>();
        if (topCuoi != null)
            foreach (SummerTopData d in topCuoi)
                dong.Add(new DongTalnetixDanh { hang = d.rank, ten = d.charName,
                    laMinh = d.charName == tenMinh, diem = L.F("{0:N0} món", d.foodCount) });
        BangTalnetixDanhUI.HienDon(L.T("TOP ĐẦU BẾP MÙA HÈ"),
            L.T("Nấu và nộp nhiều món ăn khác nhau nhất — top đầu nhận quà cuối sự kiện."),
            dong, BangTalnetixDanhUI.DongHangCuaMinh(dong, L.T("Bạn chưa vào top 10.")),
            L.T("Chưa ai nộp món ăn nào."));
    }

    /// <summary>
    /// A rank of 0 or less means the player has no rank. Outside month 6, or without a TimeManager,
    /// only a wait message is shown. In month 6 the result is one of three: no reward for the rank,
    /// already claimed, or the reward text with claiming enabled.
    /// </summary>
    public void UpdateMyRankUI(int rank, int count, bool isClaimed)
    {
        if (rank > 0)
        {
            if (myRankText != null) myRankText.text = $"Xếp hạng của bạn: Top {rank} ({count} món ăn)";
            
            if (TimeManager.Instance == null || TimeManager.Instance.currentMonth.Value != 6)
            {
                if (rewardInfoText != null) rewardInfoText.text = "Phần thưởng được phát vào Tháng 6. Cứ nộp thêm món để lên hạng nhé!";
                if (claimRewardButton != null) claimRewardButton.interactable = false;
                return;
            }
            
            // Uses the table stored by OpenEvent. A null result means the rank has no reward.
            SummerTopReward? reward = SummerEventCore.GetRewardForRank(rank, currentRewards);
            if (reward == null)
            {
                if (rewardInfoText != null) rewardInfoText.text = "Rất tiếc, bạn không lọt vào danh sách nhận quà của sự kiện lần này.";
                if (claimRewardButton != null) claimRewardButton.interactable = false;
            }
            else if (isClaimed)
            {
                if (rewardInfoText != null) rewardInfoText.text = "Bạn đã nhận phần thưởng Lễ Hội rồi!";
                if (claimRewardButton != null) claimRewardButton.interactable = false;
            }
            else
            {
                if (rewardInfoText != null)
                {
                    // For example, rank 3 with 1000 xu and 5 diamonds reads "Bạn đạt Top 3! Phần
                    // thưởng: 1,000 Xu, 5 Kim Cương". Xu uses group separators from the current
                    // culture.
                    string info = $"Bạn đạt Top {rank}! Phần thưởng: {reward.Value.xuReward:N0} Xu, " +
                                  $"{reward.Value.diamondReward} Kim Cương";
                    // The item part is added only when an item is set and its quantity is
                    // positive.
                    if (reward.Value.itemReward != null && reward.Value.itemQuantity > 0)
                    {
                        info += $", {reward.Value.itemReward.itemName} x{reward.Value.itemQuantity}";
                    }
                    rewardInfoText.text = info;
                }
                if (claimRewardButton != null) claimRewardButton.interactable = true;
            }
        }
        else
        {
            if (myRankText != null) myRankText.text = $"Xếp hạng của bạn: Chưa có hạng";
            if (rewardInfoText != null) rewardInfoText.text = "Bạn chưa nộp món ăn nào.";
            if (claimRewardButton != null) claimRewardButton.interactable = false;
        }
    }

    public void ShowPopup(string title, string message)
    {
        // The popup opens over whichever panel is showing. Closing it only hides the popup.
        popupPanel.SetActive(true);
        if (popupTitleText != null) popupTitleText.text = title;
        if (popupMessageText != null) popupMessageText.text = message;
        
        // After a submit result, this refreshes the food count and the submit button state.
        if (submitPanel != null && submitPanel.activeSelf)
        {
            ScanInventoryForFoods();
        }
    }

    private void ClosePopup()
    {
        popupPanel.SetActive(false);
    }
}

[Serializable]
public class SerializationWrapper
{
    public List<SummerTopReward> list;
}
