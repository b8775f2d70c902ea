/*
 * Drives the client-side screens of a seasonal event with three phases: buying traps, submitting
 * fish, and viewing the ranking and claiming a reward. Each Open*Phase method activates the object
 * and shows one phase panel with the popup hidden, and the button handlers wired in Start forward
 * player actions as commands on PlayerAutumnEvent.LocalInstance. Replies come back through the
 * public UpdateTopUI, UpdateMyRankUI, GrantRewardLocal and ShowPopup methods, which refill the
 * panels and re-enable buttons. The trap items from OpenShopPhase gate the buy handlers. The
 * reward list from OpenRewardPhase is what rank lookups match against, so until it is set no rank
 * finds a reward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet.Object;
using FishNet.Connection;

public class AutumnEventUIManager : MonoBehaviour
{
    /// <summary>
    /// Singleton: the first instance to run Awake is kept, and any later duplicate destroys its own
    /// GameObject.
    /// </summary>
    public static AutumnEventUIManager Instance;

    [Header("Panels")]
    public GameObject mainPanel;
    public GameObject shopPanel;
    public GameObject submitPanel;
    public GameObject rewardPanel;
    public GameObject popupPanel;

    [Header("Shop Phase (Tháng 7, 8)")]
    public TextMeshProUGUI shopNormalTrapText;
    public TextMeshProUGUI shopVipTrapText;
    public Button buyNormalTrapBtn;
    public Button buyNormal10Btn;
    public Button buyNormal100Btn;
    /// <summary>
    /// Set by OpenShopPhase; while null, the normal-trap buy handlers return without sending any
    /// command.
    /// </summary>
    private ItemData curNormalTrap;
    private int curNormalPrice;

    /// <summary>
    /// Set by OpenShopPhase; while null, the VIP buy handlers return without sending any command.
    /// </summary>
    private ItemData curVipTrap;
    private int curVipPrice;
    public Button buyVipTrapBtn;
    public Button buyVip10Btn;
    public Button buyVip100Btn;

    [Header("Submit Phase (Tháng 9, Ngày 1-15)")]
    public TextMeshProUGUI submitInfoText;
    public Button submitAllFishBtn;

    [Header("Reward Phase (Tháng 9, Ngày 16-30)")]
    public Transform topContent;
    public GameObject topItemPrefab;
    public TextMeshProUGUI myRankText;
    public TextMeshProUGUI rewardInfoText;
    public Button claimRewardBtn;

    [Header("Popup UI")]
    public TextMeshProUGUI popupTitleText;
    public TextMeshProUGUI popupMessageText;
    public Button closePopupBtn;
    public Button closeMainBtn;

    [Header("Fish Point Guide")]
    [Tooltip("Bảng hướng dẫn điểm cá.\n\n" +
             "Tự ẨN trong giai đoạn bán bẫy (tháng 7, 8) vì lúc đó chưa tính điểm cá — bảng có hiện ra " +
             "cũng chỉ trơ chữ mặc định.\n" +
             "Từ tháng 9 trở đi tự HIỆN và tự điền nội dung.")]
    public GameObject fishPointGuidePanel;
    /// <summary>
    /// Rewritten by RefreshDynamicFishPoints with a header plus one line per non-null fish in
    /// eventFishes.
    /// </summary>
    public TextMeshProUGUI dynamicFishPointText;
    public List<ItemData> eventFishes;
    /// <summary>
    /// Starts empty, so rank lookups in UpdateMyRankUI and GrantRewardLocal match nothing until
    /// OpenRewardPhase replaces it.
    /// </summary>
    private List<AutumnRewardConfig> currentRewards = new List<AutumnRewardConfig>();
    /// <summary>
    /// Last list given to UpdateTopUI; MoTalnetixDanh reads it only when invoked, so it always
    /// shows the latest list.
    /// </summary>
    private List<AutumnTopData> topCuoi;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else if (Instance != this) Destroy(gameObject);
    }

    void Start()
    {
        // Each listener is added only if its button is assigned. The 10 and 100 buttons reuse the
        // quantity handlers with fixed counts, and the single buttons pass 1.
        if (closeMainBtn != null) closeMainBtn.onClick.AddListener(CloseAll);
        if (closePopupBtn != null) closePopupBtn.onClick.AddListener(ClosePopup);
        if (buyNormalTrapBtn != null) buyNormalTrapBtn.onClick.AddListener(OnBuyNormalClicked);
        if (buyNormal10Btn != null) buyNormal10Btn.onClick.AddListener(() => OnBuyNormalQuantity(10));
        if (buyNormal100Btn != null) buyNormal100Btn.onClick.AddListener(() => OnBuyNormalQuantity(100));
        if (buyVipTrapBtn != null) buyVipTrapBtn.onClick.AddListener(OnBuyVipClicked);
        if (buyVip10Btn != null) buyVip10Btn.onClick.AddListener(() => OnBuyVipQuantity(10));
        if (buyVip100Btn != null) buyVip100Btn.onClick.AddListener(() => OnBuyVipQuantity(100));
        if (submitAllFishBtn != null) submitAllFishBtn.onClick.AddListener(OnSubmitClicked);
        if (claimRewardBtn != null) claimRewardBtn.onClick.AddListener(OnClaimRewardClicked);
    }

    public void OpenShopPhase(ItemData normalTrap, int priceXu, ItemData vipTrap, int priceDiamond)
    {
        curNormalTrap = normalTrap;
        curNormalPrice = priceXu;
        curVipTrap = vipTrap;
        curVipPrice = priceDiamond;

        gameObject.SetActive(true);

        mainPanel.SetActive(true);
        popupPanel.SetActive(false);
        shopPanel.SetActive(true);
        submitPanel.SetActive(false);
        rewardPanel.SetActive(false);

        // Bẫy bán từ tháng 7, 8 — lúc đó bảng hướng dẫn điểm cá vô nghĩa → ẩn đi.
        HienBangDiemCa(false);

        // A label is written only when both the text field and the item are non-null; otherwise it
        // keeps its previous text.
        if (shopNormalTrapText != null && normalTrap != null)
        {
            shopNormalTrapText.text = $"Mua {normalTrap.itemName} (Giá: {priceXu} Xu)";
        }
        if (shopVipTrapText != null && vipTrap != null)
        {
            shopVipTrapText.text = $"Mua {vipTrap.itemName} (Giá: {priceDiamond} KC)";
        }
    }

    public void OpenSubmitPhase()
    {
        gameObject.SetActive(true);

        mainPanel.SetActive(true);
        popupPanel.SetActive(false);
        shopPanel.SetActive(false);
        submitPanel.SetActive(true);
        rewardPanel.SetActive(false);

        // Counts the backpack now, so the message and the submit button state reflect the
        // inventory at the moment the panel opens.
        RefreshSubmitInfo();
        RefreshDynamicFishPoints();
        HienBangDiemCa(true);
    }

    public void OpenRewardPhase(List<AutumnRewardConfig> rewards)
    {
        currentRewards = rewards;
        gameObject.SetActive(true);

        mainPanel.SetActive(true);
        popupPanel.SetActive(false);
        shopPanel.SetActive(false);
        submitPanel.SetActive(false);
        rewardPanel.SetActive(true);

        RefreshDynamicFishPoints();
        HienBangDiemCa(true);
        
        // Without a local player instance nothing is requested, and the ranking area keeps
        // whatever it last showed.
        if (PlayerAutumnEvent.LocalInstance != null)
        {
            PlayerAutumnEvent.LocalInstance.CmdRequestTop10();
            PlayerAutumnEvent.LocalInstance.CmdRequestMyRank();
        }
    }

    /// <summary>
    /// Ẩn/hiện bảng hướng dẫn điểm cá.
    /// </summary>
    private void HienBangDiemCa(bool hien)
    {
        if (fishPointGuidePanel == null) return;
        // SetActive is called only when the state actually differs.
        if (fishPointGuidePanel.activeSelf != hien)
            fishPointGuidePanel.SetActive(hien);
    }

    private void CloseAll()
    {
        gameObject.SetActive(false);
    }

    // --- QUẢN LÝ ĐIỂM CÁ ĐỘNG ---
    private void RefreshDynamicFishPoints()
    {
        // Returns early and leaves the old text when the target field is missing or there are no
        // event fishes to list.
        if (dynamicFishPointText == null || eventFishes == null || eventFishes.Count == 0) return;

        // Year and month come from the local device clock, and the points shown are those for that
        // month, e.g. month 9 lists each fish's month-9 value from AutumnEventCore.
        int currentYear = DateTime.Now.Year;
        int currentMonth = DateTime.Now.Month;

        string text = $"<color=yellow>ĐIỂM CÁ THÁNG {currentMonth}/{currentYear}</color>\n\n";

        foreach (var fish in eventFishes)
        {
            if (fish == null) continue;
            // Points are looked up by item name, so two entries with the same name get identical
            // lines.
            int points = AutumnEventCore.GetFishPoint(fish.itemName, currentYear, currentMonth);
            text += $"- {fish.itemName}: <color=green>{points} điểm</color>\n";
        }

        dynamicFishPointText.text = text;
    }

    // --- CÁC HÀM MUA BẪY ---
    private void OnBuyNormalClicked()
    {
        OnBuyNormalQuantity(1);
    }

    private void OnBuyNormalQuantity(int quantity)
    {
        // The quantity is sent to the server unchanged; no price or balance check happens on this
        // side.
        if (curNormalTrap == null) return;
        
        if (PlayerAutumnEvent.LocalInstance != null)
        {
            PlayerAutumnEvent.LocalInstance.CmdBuyTrap(false, quantity);
        }
    }

    private void OnBuyVipClicked()
    {
        OnBuyVipQuantity(1);
    }

    private void OnBuyVipQuantity(int quantity)
    {
        if (curVipTrap == null) return;
        
        if (PlayerAutumnEvent.LocalInstance != null)
        {
            PlayerAutumnEvent.LocalInstance.CmdBuyTrap(true, quantity);
        }
    }

    // --- CÁC HÀM NỘP CÁ ---
    private void RefreshSubmitInfo()
    {
        // Only the total is needed here, so the per-name breakdown is discarded.
        int count = GetTotalFishCount(out _);
        if (count > 0)
        {
            submitInfoText.text = $"Bạn đang có {count} con cá trong balo. Bấm NỘP để đổi lấy điểm!";
            submitAllFishBtn.interactable = true;
        }
        else
        {
            submitInfoText.text = "Bạn không có cá nào trong balo để nộp.";
            submitAllFishBtn.interactable = false;
        }
    }

    private void OnSubmitClicked()
    {
        // The breakdown is rebuilt at click time, so the counts sent match the backpack now, not
        // what the info text showed earlier.
        int totalCount = GetTotalFishCount(out Dictionary<string, int> fishDict);
        if (totalCount > 0 && PlayerAutumnEvent.LocalInstance != null)
        {
            // Keys and values are read from the same unchanged dictionary, so index i in both
            // arrays pairs a fish name with its count.
            List<string> keys = new List<string>(fishDict.Keys);
            List<int> values = new List<int>(fishDict.Values);
            
            // Tắt nút nộp tức thời để tránh bấm đúp mất cá
            submitAllFishBtn.interactable = false;

            // Sync thẳng balo lên Server trước khi nộp cá
            if (PlayerStats.Instance != null) PlayerStats.Instance.SyncClientDataToServer();

            // The submit button stays disabled until ShowPopup re-enables it.
            PlayerAutumnEvent.LocalInstance.CmdSubmitFish(keys.ToArray(), values.ToArray());
        }
    }

    private int GetTotalFishCount(out Dictionary<string, int> fishDict)
    {
        // Sums every backpack slot whose item is an AutumnFish and merges stacks by item name. For
        // example, slots holding 3 and 5 of one fish and 2 of another give a total of 10 and
        // entries of 8 and 2. Null objects, objects without an InventorySlot, empty slots and
        // slots with an amount of 0 or less are skipped. With no InventoryManager, the method
        // returns 0 and an empty dictionary.
        fishDict = new Dictionary<string, int>();
        int totalCount = 0;

        if (InventoryManager.Instance != null)
        {
            foreach (var slotObj in InventoryManager.Instance.allBackpackSlots)
            {
                if (slotObj == null) continue;
                InventorySlot slot = slotObj.GetComponent<InventorySlot>();
                
                if (slot != null && slot.currentItem != null && slot.amount > 0)
                {
                    if (slot.currentItem.eventKind == ItemData.EventItemKind.AutumnFish)
                    {
                        totalCount += slot.amount;
                        string fName = slot.currentItem.itemName;
                        if (fishDict.ContainsKey(fName))
                            fishDict[fName] += slot.amount;
                        else
                            fishDict[fName] = slot.amount;
                    }
                }
            }
        }
        return totalCount;
    }

    // --- CÁC HÀM PHẦN THƯỞNG ---
    public void UpdateTopUI(List<AutumnTopData> topList)
    {
        if (topContent == null || topItemPrefab == null) return;

        // Destroy takes effect at the end of the frame, so the old rows are still children while
        // the new ones are instantiated below them in this call.
        foreach (Transform child in topContent)
        {
            Destroy(child.gameObject);
        }

        foreach (var data in topList)
        {
            GameObject rowGO = Instantiate(topItemPrefab, topContent);
            // Only the first TextMeshProUGUI in the row prefab receives text; any other text
            // components keep their prefab defaults.
            TextMeshProUGUI[] tmps = rowGO.GetComponentsInChildren<TextMeshProUGUI>();
            if (tmps.Length >= 1)
            {
                tmps[0].text = $"Top {data.rank}: {data.charName} - {data.points} Điểm";
            }
        }

        topCuoi = topList;
        BangTalnetixDanhUI.TaoNutMo(topContent, MoTalnetixDanh);
    }

    private void MoTalnetixDanh()
    {
        // The player's own row is flagged by an exact match between playerName and each entry's
        // charName.
        string ai = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        var dong = new List<DongTalnetixDanh>();
        if (topCuoi != null)
            foreach (var d in topCuoi)
                dong.Add(new DongTalnetixDanh {
                    hang = d.rank,
                    ten = d.charName,
                    laMinh = d.charName == ai,
                    diem = L.F("{0:N0} điểm", d.points),
                });

        BangTalnetixDanhUI.HienDon(
            L.T("TOP 10 SỰ KIỆN MÙA THU"),
            L.T("Câu cá mùa thu, nộp cá lấy điểm — top đầu nhận quà cuối sự kiện."),
            dong,
            BangTalnetixDanhUI.DongHangCuaMinh(dong, L.T("Bạn chưa vào top 10.")),
            L.T("Chưa ai có điểm sự kiện mùa thu."));
    }

    /// <summary>
    /// A rank of 0 or less counts as unranked. Otherwise the reward is found by an exact rank match
    /// in currentRewards. For example, rank 4 with configs only for ranks 1 to 3 shows the
    /// not-in-list message and hides the claim button.
    /// </summary>
    public void UpdateMyRankUI(int rank, int points, bool claimed)
    {
        if (rank > 0)
        {
            myRankText.text = string.Format("Xếp hạng của bạn: Top {0} ({1} điểm)", rank, points);
            
            // Kiểm tra xem có được nhận quà không
            AutumnRewardConfig? myReward = null;
            foreach (var r in currentRewards)
            {
                if (r.rank == rank)
                {
                    myReward = r;
                    break;
                }
            }

            if (myReward != null)
            {
                if (claimed)
                {
                    rewardInfoText.text = "Bạn đã nhận quà rồi!";
                    claimRewardBtn.gameObject.SetActive(false);
                }
                else
                {
                    rewardInfoText.text = string.Format("Bạn đạt Top {0}! Phần thưởng: {1} Xu, {2} KC", rank, myReward.Value.xuReward, myReward.Value.diamondReward);
                    claimRewardBtn.gameObject.SetActive(true);
                }
            }
            else
            {
                rewardInfoText.text = "Thứ hạng của bạn không có trong danh sách nhận quà.";
                claimRewardBtn.gameObject.SetActive(false);
            }
        }
        else
        {
            myRankText.text = "Bạn chưa có xếp hạng.";
            rewardInfoText.text = "";
            claimRewardBtn.gameObject.SetActive(false);
        }
    }

    private void OnClaimRewardClicked()
    {
        if (PlayerAutumnEvent.LocalInstance != null)
        {
            // The claim button stays non-interactable until ShowPopup turns it back on.
            claimRewardBtn.interactable = false;
            PlayerAutumnEvent.LocalInstance.CmdClaimReward();
        }
    }

    /// <summary>
    /// Acts only when the rank matches a config in currentRewards and PlayerStats exists. The
    /// reward amounts themselves are not applied here: it syncs client data, shows the success
    /// popup and asks for the rank again, so a claimed flag can hide the claim button.
    /// </summary>
    public void GrantRewardLocal(int rank)
    {
        AutumnRewardConfig? rewardToGet = null;
        foreach (var r in currentRewards)
        {
            if (r.rank == rank) { rewardToGet = r; break; }
        }

        if (rewardToGet != null && PlayerStats.Instance != null)
        {
            PlayerStats.Instance.SyncClientDataToServer(); 
            ShowPopup("Thành Công", "Đã nhận quà thành công!");

            // Request UI Reload check if claimed
            if (PlayerAutumnEvent.LocalInstance != null)
            {
                PlayerAutumnEvent.LocalInstance.CmdRequestMyRank();
            }
        }
    }

    /// <summary>
    /// Besides the popup, it re-enables the submit and claim buttons, so any reply routed here ends
    /// the disabled state set by OnSubmitClicked and OnClaimRewardClicked. RefreshSubmitInfo then
    /// disables submit again if no fish remain.
    /// </summary>
    public void ShowPopup(string title, string msg)
    {
        if (popupPanel != null)
        {
            popupPanel.SetActive(true);
            if (popupTitleText != null) popupTitleText.text = title;
            if (popupMessageText != null) popupMessageText.text = msg;
        }

        // Mở lại nút chờ thao tác
        submitAllFishBtn.interactable = true;
        RefreshSubmitInfo();
        claimRewardBtn.interactable = true;
    }

    private void ClosePopup()
    {
        if (popupPanel != null) popupPanel.SetActive(false);
    }
}
