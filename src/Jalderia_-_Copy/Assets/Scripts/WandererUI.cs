using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WandererUI : MonoBehaviour
{
    public static WandererUI Instance;

    [Header("Panel chính")]
    public GameObject mainPanel;
    public Button btnClose;

    [Header("Thẻ Nhiệm vụ")]
    public GameObject questPanel;
    public TextMeshProUGUI txtQuestTitle;
    public TextMeshProUGUI txtQuestDetail;
    public TextMeshProUGUI txtQuestTimer;
    public Button btnAccept;

    [Tooltip("Ba nút chọn thưởng, chỉ hiện khi đã đủ đồ để nộp.")]
    public GameObject rewardChoiceGroup;
    public Button btnRewardCrime;
    public Button btnRewardGold;
    public Button btnRewardGift;

    // Thông tin server trả về cho WandererInfoMsg gần nhất. Giữ lại để đếm
    // ngược hiện trực giây mà không phải mỗi giây gọi server một lần.
    WandererInfoMsg last;
    bool hasInfo;
    ThanhTuuUI thanhTuuUI;

    void Awake()
    {
        // The first instance wins. A second copy destroys itself before Start, so OnInfo is
        // subscribed only once.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
    }

    void Start()
    {
        if (mainPanel != null)
            mainPanel.SetActive(false);

        if (btnClose != null) btnClose.onClick.AddListener(CloseUI);

        if (btnAccept != null)
            btnAccept.onClick.AddListener(() => PlayerWanderer.Local?.CmdAcceptQuest());

        // Ba nút chọn thưởng đều gọi cùng một request, chỉ khác tham số.
        if (btnRewardCrime != null)
            btnRewardCrime.onClick.AddListener(() => Complete(WandererRewardType.CrimeReduce));
        if (btnRewardGold != null)
            btnRewardGold.onClick.AddListener(() => Complete(WandererRewardType.Gold));
        if (btnRewardGift != null)
            btnRewardGift.onClick.AddListener(() => Complete(WandererRewardType.SecretGift));

        // Unsubscribed in OnDestroy so the static event does not keep calling a destroyed UI.
        PlayerWanderer.OnInfo += OnInfo;

        // Thẻ nhiệm vụ luôn bật, hiển thị bên trong cửa sổ (panel) của Lão Hành Giả khi người chơi ấn mở.
        if (questPanel != null) questPanel.SetActive(true);

        // Chèn cửa sổ Thành Tựu vào dưới prefab lão hành giả để đồng sở hữu một giao diện
        thanhTuuUI = gameObject.AddComponent<ThanhTuuUI>();
        thanhTuuUI.KhoiTao(this);
    }

    void OnDestroy()
    {
        PlayerWanderer.OnInfo -= OnInfo;
    }

    public void OpenUI()
    {
        if (mainPanel != null) mainPanel.SetActive(true);
        if (thanhTuuUI != null) thanhTuuUI.KhiMoBang();
        // The panel shows the last data until the server reply arrives through OnInfo.
        RequestInfo();
    }

    public void CloseUI()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    void RequestInfo()
    {
        if (PlayerWanderer.Local == null)
        {
            GameNotice.Show("Chưa kết nối được máy chủ.", GameNotice.Kind.Warn);
            return;
        }
        PlayerWanderer.Local.CmdRequestInfo();
    }

    void Complete(WandererRewardType type)
    {
        // Only the choice is sent. The server rechecks the accepter and the item count itself.
        PlayerWanderer.Local?.CmdCompleteQuest((int)type);
    }

    void OnInfo(WandererInfoMsg msg)
    {
        last = msg;
        hasInfo = true;
        RefreshQuest();
    }

    void RefreshQuest()
    {
        // Nothing is drawn before the first server reply.
        if (!hasInfo) return;

        bool showRewards = false;

        if (!last.hasQuest)
        {
            if (txtQuestTitle != null) txtQuestTitle.text = "Chưa có nhiệm vụ";
            if (txtQuestDetail != null) txtQuestDetail.text = "Ông lão đang nghĩ ra việc mới, quay lại sau nhé...";
            if (txtQuestTimer != null) txtQuestTimer.text = "";
            SetActive(btnAccept, false);
        }
        else if (last.questState == 0)
        {
            // questState 0 means the quest is unclaimed, so the accept button is offered.
            if (txtQuestTitle != null) txtQuestTitle.text = "CÓ NHIỆM VỤ MỚI!";
            if (txtQuestDetail != null)
                txtQuestDetail.text = $"Mang <b>{last.questAmount} {last.questItemName}</b> về đây.\n" +
                                      "Ai nhanh tay nhận trước thì được — chỉ một người thôi!";
            if (txtQuestTimer != null) txtQuestTimer.text = "";
            SetActive(btnAccept, true);
        }
        else if (last.questState == 1)
        {
            // State 1 means this player holds the quest. The timer text is driven by Update, not
            // set here.
            if (txtQuestTitle != null) txtQuestTitle.text = "NHIỆM VỤ CỦA BẠN";
            if (txtQuestDetail != null)
                txtQuestDetail.text = $"Mang <b>{last.questAmount} {last.questItemName}</b> về.\n" +
                                      $"Đang có: <b>{last.haveAmount}/{last.questAmount}</b>";
            SetActive(btnAccept, false);
            // Reward buttons appear only once the reported count reaches the target.
            showRewards = last.haveAmount >= last.questAmount;
        }
        else
        {
            // Any other state means someone else holds the quest.
            if (txtQuestTitle != null) txtQuestTitle.text = "Đã có người nhận";
            if (txtQuestDetail != null)
                txtQuestDetail.text = $"Nhiệm vụ mang {last.questAmount} {last.questItemName} " +
                                      $"đang được người khác thực hiện. Chờ lượt sau nhé!";
            if (txtQuestTimer != null) txtQuestTimer.text = "";
            SetActive(btnAccept, false);
        }

        // Every branch except the player's own quest leaves showRewards false, so the choices stay
        // hidden.
        SetActive(rewardChoiceGroup, showRewards);
        if (showRewards)
        {
            // Nhãn từng nút lấy từ chính dữ liệu server gửi về, không hardcode,
            // để sửa số trong Inspector lúc runtime là UI đổi theo.
            if (btnRewardCrime != null)
            {
                var t = btnRewardCrime.GetComponentInChildren<TextMeshProUGUI>(true);
                if (t != null) t.text = $"Giảm {last.crimeReduce} tội ác";
            }
            if (btnRewardGold != null)
            {
                var t = btnRewardGold.GetComponentInChildren<TextMeshProUGUI>(true);
                if (t != null) t.text = $"+{last.rewardGold:N0} xu";
            }
            if (btnRewardGift != null)
            {
                // Không tiết lộ quà gì — nếu không hiếm mất ý nghĩa.
                var t = btnRewardGift.GetComponentInChildren<TextMeshProUGUI>(true);
                if (t != null) t.text = "Quà bí mật ?";
            }
        }
    }

    /// <summary>
    /// The overloads let Buttons and plain GameObjects be toggled with the same null-tolerant call.
    /// </summary>
    static void SetActive(Component c, bool on)
    {
        if (c != null) c.gameObject.SetActive(on);
    }
    static void SetActive(GameObject go, bool on)
    {
        if (go != null) go.SetActive(on);
    }

    void Update()
    {
        // Đếm ngược cục bộ theo thời gian thực dựa trên giây còn lại server gửi về.
        if (!hasInfo || txtQuestTimer == null) return;
        // The countdown pauses while the panel is closed. Reopening requests fresh info, which
        // resets secondsLeft.
        if (!(mainPanel != null && mainPanel.activeSelf)) return;
        if (last.questState != 1) return;

        // Only the local copy counts down. The server deadline is untouched.
        last.secondsLeft -= Time.deltaTime;
        float s = Mathf.Max(0f, last.secondsLeft);
        int m = Mathf.FloorToInt(s / 60f);
        // For example, 125.7 seconds shows as 02:05.
        int sec = Mathf.FloorToInt(s % 60f);
        txtQuestTimer.text = $"Còn lại: {m:00}:{sec:00}";
        // The text turns red at 30 seconds or less.
        txtQuestTimer.color = s <= 30f ? new Color(1f, 0.4f, 0.4f) : Color.white;
    }
}
