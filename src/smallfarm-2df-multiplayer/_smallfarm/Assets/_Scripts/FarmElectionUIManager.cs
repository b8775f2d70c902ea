/*
 * Drives the client-side panel of a three-phase farm election. It reads replicated state from
 * FarmElectionManager.Instance and forwards button and slider actions to that manager's server
 * RPCs. Start wires the listeners once and hides the panel. OpenUI shows the panel and refreshes
 * it at once, and Update then calls RefreshUI every frame until CloseUI hides it. RefreshUI picks
 * the sub-panel from currentPhase (1 donation, 2 voting, 3 term) and finds the local player's
 * PlayerStats through FishNet's client connection. It fills mayor-only controls just for the
 * player whose name matches the mayor, and GhiGiaBua appends cost lines to the buff buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet;

public class FarmElectionUIManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the first instance that wakes; any later copy destroys its own GameObject,
    /// so this always points at the surviving one.
    /// </summary>
    public static FarmElectionUIManager Instance;

    public GameObject uiPanel;

    [Header("Giai Đoạn 1 - Tranh Cử")]
    public GameObject phase1Panel;
    public Slider sliderDonateAmount;
    public TMP_Text txtDonateAmountDisplay;
    public Button btnDonate;

    [Header("Giai Đoạn 2 - Bầu Cử")]
    public GameObject phase2Panel;
    public Button[] btnVoteCandidates;
    public TMP_Text[] txtVoteCandidateNames;

    [Header("Giai Đoạn 3 - Nhiệm Kỳ (Người dân)")]
    public GameObject phase3CitizenPanel;
    public TMP_Text mayorInfoText;
    public TMP_Text budgetText;
    public TMP_Text taxRateText;
    public TMP_Text impeachProgressText;
    [Tooltip("Thanh tiến độ BÃI NHIỆM: đầy dần theo số phiếu bãi nhiệm / số phiếu cần. (Slider tắt tương tác, dùng như thanh máu.)")]
    public Slider impeachProgressBar;
    public Button btnImpeach;
    public Button btnClaimGiveaway;

    [Header("Giai Đoạn 3 - Nhiệm Kỳ (Trưởng Nông Trại)")]
    public GameObject phase3MayorPanel;

    [Tooltip("Text tóm tắt cho Trưởng tự kiểm: thuế, số người Tẩu Tán, thuế thu về bản thân, đã góp ngân sách, số lần mua vé/buff.")]
    public TMP_Text mayorSummaryText;

    public Slider taxRateSlider;
    public TMP_Text taxRateSliderValueText;
    public Button btnSetTax;
    public Slider sliderMayorDonate;
    public TMP_Text txtMayorDonateDisplay;
    public Button btnMayorDonate;
    public Button btnBuffMining;
    public Button btnBuffBoss;
    public Button btnBuffPardon;
    public Button btnBuffGoldenHour;
    [Tooltip("Nut mua buff Ngay Hoc Tap: toan dan x1.5 EXP trong 1 ngay game ke tu luc mua")]
    public Button btnBuffExpDay;
    public Slider sliderGiveawayCount;
    public TMP_Text txtGiveawayCountDisplay;
    public Button btnSetGiveaway;

    [Header("General")]
    public TMP_Text statusText;
    public Button btnClose;

    /// <summary>
    /// Gray tint for vote buttons once the local account has voted; normalColor restores the look
    /// while voting is still open to it.
    /// </summary>
    private Color votedColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    private Color normalColor = Color.white;

    // Chữ gốc của nút buff để luôn hiển thị kèm giá và chu kỳ hiện hành.
    private readonly System.Collections.Generic.Dictionary<UnityEngine.UI.Button, string> chuGocNutBua
        = new System.Collections.Generic.Dictionary<UnityEngine.UI.Button, string>();

    private void Awake()
    {
        // Keeps the first instance only, so two managers never both poll and both rebind the same
        // vote buttons.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        // Listeners are added once here. The buff buttons pass fixed ids 0 to 4, the same ids
        // GhiGiaBua uses to look up each button's cost and period.
        if (btnClose != null) btnClose.onClick.AddListener(CloseUI);
        if (btnDonate != null) btnDonate.onClick.AddListener(OnDonateClicked);
        if (btnImpeach != null) btnImpeach.onClick.AddListener(OnImpeachClicked);
        if (btnClaimGiveaway != null) btnClaimGiveaway.onClick.AddListener(OnClaimGiveawayClicked);
        if (btnSetTax != null) btnSetTax.onClick.AddListener(OnSetTaxClicked);
        if (taxRateSlider != null) taxRateSlider.onValueChanged.AddListener(OnTaxSliderChanged);
        if (btnMayorDonate != null) btnMayorDonate.onClick.AddListener(OnMayorDonateClicked);
        if (btnBuffMining != null) btnBuffMining.onClick.AddListener(() => OnBuyBuffClicked(0));
        if (btnBuffBoss != null) btnBuffBoss.onClick.AddListener(() => OnBuyBuffClicked(1));
        if (btnBuffPardon != null) btnBuffPardon.onClick.AddListener(() => OnBuyBuffClicked(2));
        if (btnBuffGoldenHour != null) btnBuffGoldenHour.onClick.AddListener(() => OnBuyBuffClicked(3));
        if (btnBuffExpDay != null) btnBuffExpDay.onClick.AddListener(() => OnBuyBuffClicked(4));
        if (btnSetGiveaway != null) btnSetGiveaway.onClick.AddListener(OnSetGiveawayClicked);

        if (sliderDonateAmount != null) sliderDonateAmount.onValueChanged.AddListener(OnDonateSliderChanged);
        if (sliderMayorDonate != null) sliderMayorDonate.onValueChanged.AddListener(OnMayorDonateSliderChanged);
        if (sliderGiveawayCount != null) sliderGiveawayCount.onValueChanged.AddListener(OnGiveawaySliderChanged);

        // The panel starts hidden, so Update does no refresh work until OpenUI is called.
        if (uiPanel != null) uiPanel.SetActive(false);
    }

    private void Update()
    {
        // While open, every frame re-reads the networked values, so the display follows server
        // changes without any change-event subscriptions.
        if (uiPanel != null && uiPanel.activeSelf)
        {
            RefreshUI();
        }
    }

    public void OpenUI()
    {
        if (uiPanel != null)
        {
            uiPanel.SetActive(true);
            RefreshUI();
        }
    }

    public void CloseUI()
    {
        if (uiPanel != null)
        {
            uiPanel.SetActive(false);
        }
    }

    private void RefreshUI()
    {
        // Without the election manager there is nothing to read, so the panel keeps whatever it
        // last showed.
        if (FarmElectionManager.Instance == null) return;

        int phase = FarmElectionManager.Instance.currentPhase.Value;
        bool isMayor = false;

        PlayerStats localStats = null;
        // FirstObject is used as the local player's object. If any link is missing, localStats
        // stays null and isMayor false, which hides the mayor panel and skips the slider and
        // voted-state updates.
        if (InstanceFinder.ClientManager != null && InstanceFinder.ClientManager.Connection != null && InstanceFinder.ClientManager.Connection.FirstObject != null)
        {
            localStats = InstanceFinder.ClientManager.Connection.FirstObject.GetComponent<PlayerStats>();
            if (localStats != null)
            {
                // Mayor status is a case-insensitive match of the replicated mayor name against
                // the local playerName, so "Bob" and "bob" both count.
                isMayor = string.Equals(FarmElectionManager.Instance.mayorCharName.Value, localStats.playerName.Value, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        // Toggle panels
        if (phase1Panel != null) phase1Panel.SetActive(phase == 1);
        if (phase2Panel != null) phase2Panel.SetActive(phase == 2);

        bool isPhase3 = phase == 3;
        if (phase3CitizenPanel != null) phase3CitizenPanel.SetActive(isPhase3);
        // The citizen panel shows to everyone in phase 3, the mayor included, who also gets the
        // mayor panel on top.
        if (phase3MayorPanel != null) phase3MayorPanel.SetActive(isPhase3 && isMayor);

        // Update common status text
        if (statusText != null)
        {
            statusText.text = $"Trạng thái: Giai đoạn {phase} | Ngân sách: {FarmElectionManager.Instance.currentBudget.Value:N0} xu";
        }

        // Specific logic per phase
        if (phase == 1)
        {
            // Donation phase
            if (sliderDonateAmount != null && localStats != null)
            {
                sliderDonateAmount.minValue = 1;
                // Range is 1 to the player's coins; with 0 coins the max is held at 1 so the range
                // stays valid. The handler is called directly so the amount label tracks the
                // current value every frame.
                sliderDonateAmount.maxValue = Mathf.Max(1, localStats.coins.Value);
                OnDonateSliderChanged(sliderDonateAmount.value);
            }
        }
        else if (phase == 2)
        {
            // Voting phase
            bool hasVoted = false;
            if (localStats != null)
            {
                // Voted status is looked up by the local accountUsername in votedCharNames.
                hasVoted = FarmElectionManager.Instance.votedCharNames.Contains(localStats.accountUsername);
            }

            // Up to five candidate slots. A slot is skipped if either array is too short or the
            // element is unassigned, and slots past the candidate count are hidden.
            for (int i = 0; i < 5; i++)
            {
                if (btnVoteCandidates == null || btnVoteCandidates.Length <= i || txtVoteCandidateNames == null || txtVoteCandidateNames.Length <= i)
                    continue;

                Button btn = btnVoteCandidates[i];
                TMP_Text txt = txtVoteCandidateNames[i];
                if (btn == null || txt == null) continue;

                if (i < FarmElectionManager.Instance.candidates.Count)
                {
                    btn.gameObject.SetActive(true);
                    CandidateSyncData cand = FarmElectionManager.Instance.candidates[i];
                    txt.text = $"{cand.charName} ({cand.votes} phiếu)";
                    // Listeners are rebuilt every frame; clearing first stops clicks from stacking
                    // into repeated vote RPCs.
                    btn.onClick.RemoveAllListeners();
                    // Local copy of i, so each lambda sends its own slot index rather than the
                    // loop's final value.
                    int candidateIndex = i;
                    btn.onClick.AddListener(() =>
                    {
                        FarmElectionManager.Instance.CastVoteServerRpc(candidateIndex);
                    });

                    if (hasVoted)
                    {
                        btn.interactable = false;
                        btn.image.color = votedColor;
                    }
                    else
                    {
                        btn.interactable = true;
                        btn.image.color = normalColor;
                    }
                }
                else
                {
                    btn.gameObject.SetActive(false);
                }
            }
        }
        else if (phase == 3)
        {
            // Term phase
            bool impeached = FarmElectionManager.Instance.isImpeached.Value;

            if (mayorInfoText != null)
            {
                if (impeached)
                {
                    mayorInfoText.text = "Trưởng Nông Trại: ĐÃ BỊ PHẾ TRUẤT!";
                }
                else
                {
                    mayorInfoText.text = "Trưởng Nông Trại: " + FarmElectionManager.Instance.mayorCharName.Value;
                }
            }

            if (budgetText != null)
            {
                budgetText.text = $"Ngân sách: {FarmElectionManager.Instance.currentBudget.Value:N0} xu";
            }

            if (taxRateText != null)
            {
                taxRateText.text = $"Thuế giao dịch: {Mathf.RoundToInt(FarmElectionManager.Instance.currentTaxRate.Value * 100)}%";
            }

            // Votes needed to impeach: ceil(mayor's election votes × impeachThresholdPercent), at
            // least 1. With 15 votes and a factor of 0.5, ceil(7.5) gives 8. With 0 votes the
            // floor of 1 keeps the bar's max above its min.
            int threshold = Mathf.Max(1, Mathf.CeilToInt(FarmElectionManager.Instance.mayorVotesAtElection.Value * FarmElectionManager.Instance.impeachThresholdPercent));
            int currentImpeachVotes = FarmElectionManager.Instance.impeachVotes.Value;

            // Bãi nhiệm hiển thị dạng "3 / 20" + thanh đầy dần theo số phiếu.
            if (impeachProgressText != null)
            {
                impeachProgressText.text = $"Bãi nhiệm: {currentImpeachVotes} / {threshold}";
            }

            if (impeachProgressBar != null)
            {
                // Trần ở ngưỡng bãi nhiệm: vượt quá vẫn tính là đầy 100%.
                impeachProgressBar.minValue = 0;
                impeachProgressBar.maxValue = threshold;
                impeachProgressBar.value = Mathf.Min(currentImpeachVotes, threshold);
            }

            if (btnClaimGiveaway != null)
            {
                // The claim button is clickable only while the server has the giveaway enabled.
                btnClaimGiveaway.interactable = FarmElectionManager.Instance.giveawayEnabled.Value;
            }

            // Mayor controls
            if (isMayor && localStats != null)
            {
                // Tự kiểm thuế của mình: thuế đang đặt + số người Tẩu Tán đã đặt.
                if (mayorSummaryText != null)
                {
                    FarmElectionManager elec = FarmElectionManager.Instance;
                    // The tax rate is stored as a fraction, so 0.12 shows as 12%.
                    int pct = Mathf.RoundToInt(elec.currentTaxRate.Value * 100);
                    mayorSummaryText.text =
                        $"Thuế hiện tại: {pct}%\n" +
                        $"Tẩu Tán cho: {elec.giveawayMaxRecipients.Value} người\n" +
                        $"Thuế thu về bản thân: {elec.taxCollectedTotal.Value:N0} xu\n" +
                        $"Đã góp ngân sách: {elec.budgetContributedTotal.Value:N0} xu\n" +
                        $"Đã mua vé giúp dân: {elec.buffsPurchasedCount.Value} lần";
                }

                if (sliderMayorDonate != null)
                {
                    sliderMayorDonate.minValue = 1;
                    // Same 1-to-coins range rule as the phase 1 donation slider.
                    sliderMayorDonate.maxValue = Mathf.Max(1, localStats.coins.Value);
                    OnMayorDonateSliderChanged(sliderMayorDonate.value);
                }

                if (sliderGiveawayCount != null)
                {
                    // 20 to 100 recipients, the same range OnSetGiveawayClicked checks before
                    // sending.
                    sliderGiveawayCount.minValue = 20f;
                    sliderGiveawayCount.maxValue = 100f;
                    OnGiveawaySliderChanged(sliderGiveawayCount.value);
                }

                // Nút buff giữ nguyên chữ riêng của từng nút,
                // chỉ phụ thêm dòng giá và chu kỳ lấy từ server.
                GhiGiaBua(btnBuffMining, 0);
                GhiGiaBua(btnBuffBoss, 1);
                GhiGiaBua(btnBuffPardon, 2);
                GhiGiaBua(btnBuffGoldenHour, 3);
                GhiGiaBua(btnBuffExpDay, 4);
            }
        }
    }

    /// <summary>Hiện giá + chu kỳ ngay dưới chữ gốc của nút buff, tự cập nhật theo nhịp RefreshUI.</summary>
    private void GhiGiaBua(Button nut, int buffId)
    {
        // Searches the button's children, inactive ones included. A button with no TMP label is
        // left untouched.
        if (nut == null) return;
        TMP_Text nhan = nut.GetComponentInChildren<TMP_Text>(true);
        if (nhan == null) return;

        // The label is cached the first time each button is seen, and later calls rebuild from
        // that cache. Reading nhan.text again would pick up the already appended line and append
        // it a second time every frame.
        if (!chuGocNutBua.TryGetValue(nut, out string chuGoc))
        {
            chuGoc = nhan.text;
            chuGocNutBua[nut] = chuGoc;
        }

        FarmElectionManager elec = FarmElectionManager.Instance;
        int ngayCho = elec.SoNgayCachBua(buffId);
        // The period is added only when SoNgayCachBua returns more than 0; otherwise the small
        // line shows just the cost. With a cost of 5000 and a value of 3, it shows the formatted
        // cost followed by "· 3 ngày/lần".
        string chuKy = ngayCho > 0 ? $" · {ngayCho} ngày/lần" : "";
        string moi = $"{chuGoc}\n<size=70%>{elec.GetBuffCost(buffId):N0} xu{chuKy}</size>";
        // Assigning only on change avoids rewriting identical text on every refresh.
        if (nhan.text != moi) nhan.text = moi;
    }

    /// <summary>
    /// Used both by the slider's change event and by RefreshUI; N0 shows the amount as a whole
    /// number with group separators.
    /// </summary>
    private void OnDonateSliderChanged(float val)
    {
        if (txtDonateAmountDisplay != null)
        {
            txtDonateAmountDisplay.text = $"{val:N0} xu";
        }
    }

    private void OnMayorDonateSliderChanged(float val)
    {
        if (txtMayorDonateDisplay != null)
        {
            txtMayorDonateDisplay.text = $"{val:N0} xu";
        }
    }

    private void OnGiveawaySliderChanged(float val)
    {
        if (txtGiveawayCountDisplay != null)
        {
            txtGiveawayCountDisplay.text = $"{val:N0} người";
        }
    }

    private void OnDonateClicked()
    {
        if (sliderDonateAmount != null)
        {
            // The slider value is rounded to whole coins, and only positive amounts are sent.
            int amt = Mathf.RoundToInt(sliderDonateAmount.value);
            if (amt > 0)
            {
                FarmElectionManager.Instance.DonateForCandidacyServerRpc(amt);
            }
        }
    }

    private void OnImpeachClicked()
    {
        FarmElectionManager.Instance.CastImpeachVoteServerRpc();
    }

    private void OnClaimGiveawayClicked()
    {
        FarmElectionManager.Instance.ClaimGiveawayServerRpc();
    }

    private void OnTaxSliderChanged(float val)
    {
        if (taxRateSliderValueText != null)
        {
            // Rounds the fraction to a whole percent for display only, e.g. 0.25 shows as 25%.
            taxRateSliderValueText.text = $"{Mathf.RoundToInt(val * 100)}%";
        }
    }

    private void OnSetTaxClicked()
    {
        if (taxRateSlider != null)
        {
            // The raw slider fraction is sent as is; only the label rounds it to a percent.
            FarmElectionManager.Instance.SetTaxRateServerRpc(taxRateSlider.value);
        }
    }

    private void OnMayorDonateClicked()
    {
        if (sliderMayorDonate != null)
        {
            // Same rounding and positive-only rule as the phase 1 donation.
            int amt = Mathf.RoundToInt(sliderMayorDonate.value);
            if (amt > 0)
            {
                FarmElectionManager.Instance.MayorDonateServerRpc(amt);
            }
        }
    }

    private void OnBuyBuffClicked(int buffId)
    {
        // buffId is one of 0 to 4, as bound to the buff buttons in Start.
        FarmElectionManager.Instance.BuyBuffServerRpc(buffId);
    }

    private void OnSetGiveawayClicked()
    {
        if (sliderGiveawayCount != null)
        {
            int val = Mathf.RoundToInt(sliderGiveawayCount.value);
            // Only 20 to 100 is sent, matching the slider range set in RefreshUI.
            if (val >= 20 && val <= 100)
            {
                FarmElectionManager.Instance.SetGiveawayServerRpc(val);
            }
        }
    }
}
