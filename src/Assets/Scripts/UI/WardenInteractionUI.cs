/*
 * Runs a single shared menu for a warden NPC. OpenUI binds the menu to one warden, sets the bet
 * slider's range from the player's level and fills six labels with each game's remaining XP-reward
 * plays. The slider handler snaps bets to steps of 100 and shows the XP a win would give. Each
 * play button sends the current slider value to the bound warden. Buttons do nothing until OpenUI
 * has set a warden, and CloseUI clears it again.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Quản lý giao diện Menu tương tác với Ngục Giam.
/// </summary>
public class WardenInteractionUI : MonoBehaviour
{
    public static WardenInteractionUI Instance;

    [Header("UI Panels")]
    public GameObject mainPanel;
    public Button btnCheckTime;
    public Button btnPlayCardGame;
    public Button btnPlayGridGame;
    public Button btnPlayBombGame;
    public Button btnPlayDiceGame;
    public Button btnPlayElementalGame; // 5. Thú nhỏ
    public Button btnPlayBlackMarketGame; // 6. Chợ đen
    public Button btnClose;

    [Header("Betting")]
    public Slider betSlider;
    public TextMeshProUGUI betText;

    [Header("Remaining Plays Texts")]
    [Tooltip("0:Bài, 1:Lưới, 2:Bom, 3:Xúcxắc, 4:NguyênTố, 5:ChợĐen")]
    public TextMeshProUGUI[] txtRemainingPlays;

    private PrisonWardenNPC currentWarden;

    private void Awake()
    {
        // The first instance to wake becomes Instance; any later copy destroys its own GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        // The panel starts hidden, so it must be assigned in the Inspector or this line throws.
        mainPanel.SetActive(false);

        if (betSlider != null)
        {
            betSlider.onValueChanged.AddListener(OnBetSliderChanged);
        }

        if (btnCheckTime != null)
        {
            btnCheckTime.onClick.AddListener(OnCheckTimeClicked);
        }

        if (btnPlayCardGame != null)
        {
            btnPlayCardGame.onClick.AddListener(OnPlayCardGameClicked);
        }

        if (btnPlayGridGame != null)
        {
            btnPlayGridGame.onClick.AddListener(OnPlayGridGameClicked);
        }

        if (btnPlayBombGame != null)
        {
            btnPlayBombGame.onClick.AddListener(OnPlayBombGameClicked);
        }

        if (btnPlayDiceGame != null)
        {
            btnPlayDiceGame.onClick.AddListener(OnPlayDiceGameClicked);
        }

        if (btnPlayElementalGame != null)
        {
            btnPlayElementalGame.onClick.AddListener(OnPlayElementalGameClicked);
        }

        if (btnPlayBlackMarketGame != null)
        {
            btnPlayBlackMarketGame.onClick.AddListener(OnPlayBlackMarketGameClicked);
        }

        if (btnClose != null)
        {
            btnClose.onClick.AddListener(CloseUI);
        }
    }

    public void OpenUI(PrisonWardenNPC warden)
    {
        currentWarden = warden;
        mainPanel.SetActive(true);

        // Setup slider range
        if (betSlider != null)
        {
            // Without PlayerStats the level falls back to 1, so the bet limit is the level-1
            // value.
            int playerLevel = PlayerStats.Instance != null ? PlayerStats.Instance.currentLevel.Value : 1;
            betSlider.wholeNumbers = true;
            betSlider.minValue = 100f;
            betSlider.maxValue = CuocNhaTu.CuocToiDa(playerLevel); // tran cuoc (tang theo cap)
            // The range has just changed, so the current value is snapped and clamped again and
            // the label is refreshed.
            OnBetSliderChanged(betSlider.value);
        }

        // Update remaining plays
        if (txtRemainingPlays != null && txtRemainingPlays.Length == 6 && PlayerStats.Instance != null)
        {
            // Indices 0–5 follow the tooltip order and are the same ids passed to GetGameAttempts.
            // If the array does not hold exactly six labels, no label is updated.
            for (int i = 0; i < 6; i++)
            {
                // Each game gives XP for 5 plays. For example, 2 attempts shows "3/5", and 7
                // attempts is clamped to 0 and shows the used-up text.
                int remainingXP = Mathf.Max(0, 5 - PlayerStats.Instance.GetGameAttempts(i));
                if (txtRemainingPlays[i] != null)
                {
                    if (remainingXP > 0)
                    {
                        txtRemainingPlays[i].text = $"Còn {remainingXP}/5 lượt thưởng XP";
                    }
                    else
                    {
                        txtRemainingPlays[i].text = $"Đã hết lượt (Chơi vui)";
                    }
                }
            }
        }
    }

    public void CloseUI()
    {
        mainPanel.SetActive(false);
        currentWarden = null;
    }

    private void OnBetSliderChanged(float val)
    {
        int step = 100; // buoc 100
        // The value is rounded to the nearest 100, so 1,260 becomes 12.6, then 13, then 1,300. The
        // clamp can still give a value that is not a multiple of 100 if maxValue is not one.
        int snapped = Mathf.RoundToInt(val / step) * step;
        snapped = Mathf.Clamp(snapped, (int)betSlider.minValue, (int)betSlider.maxValue);

        if (Mathf.Abs(betSlider.value - snapped) > 0.01f)
        {
            // SetValueWithoutNotify writes the snapped value back without firing onValueChanged,
            // so this handler does not call itself again.
            betSlider.SetValueWithoutNotify(snapped);
        }

        if (betText != null)
        {
            betText.text = $"Cược: {snapped:N0} Xu  <size=75%>(tối đa {betSlider.maxValue:N0} theo cấp)</size>\n" +
                           $"(Thắng nhận {snapped / 100:N0} XP)";
        }
    }

    private void OnCheckTimeClicked()
    {
        if (currentWarden != null)
        {
            currentWarden.AskForTime();
            // Asking the time closes the menu, while the game buttons leave it open.
            CloseUI();
        }
    }

    private void OnPlayCardGameClicked()
    {
        if (currentWarden != null)
        {
            // The bet comes straight from the slider, which OnBetSliderChanged keeps snapped and
            // within range. The cast truncates any fraction.
            int bet = (int)betSlider.value;
            currentWarden.RequestPlayCardGame(bet);
        }
    }

    private void OnPlayGridGameClicked()
    {
        if (currentWarden != null)
        {
            int bet = (int)betSlider.value;
            currentWarden.RequestPlayGridGame(bet);
        }
    }

    private void OnPlayBombGameClicked()
    {
        if (currentWarden != null)
        {
            int bet = (int)betSlider.value;
            currentWarden.RequestPlayBombGame(bet);
        }
    }

    private void OnPlayDiceGameClicked()
    {
        if (currentWarden != null)
        {
            int bet = (int)betSlider.value;
            currentWarden.RequestPlayDiceGame(bet);
        }
    }

    private void OnPlayElementalGameClicked()
    {
        if (currentWarden != null)
        {
            int bet = (int)betSlider.value;
            currentWarden.RequestPlayElementalGame(bet);
        }
    }

    private void OnPlayBlackMarketGameClicked()
    {
        if (currentWarden != null)
        {
            int bet = (int)betSlider.value;
            currentWarden.RequestPlayBlackMarketGame(bet);
        }
    }
}
