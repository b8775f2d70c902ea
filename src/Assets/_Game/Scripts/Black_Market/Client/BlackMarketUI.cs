/*
 * Client-side panel for the black market's diamond-to-gold exchange. Opening it asks the local
 * PlayerBlackMarket for current info, and the OnInfo event it raises fills in the rate text. The
 * exchange button parses the typed diamond count and sends it as a command. The panel starts
 * hidden and warns or does nothing while PlayerBlackMarket.Local is missing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BlackMarketUI : MonoBehaviour
{
    public static BlackMarketUI Instance;

    [Header("Panel chính")]
    public GameObject mainPanel;
    public Button btnClose;

    [Header("Đổi tiền")]
    [Tooltip("Có thể để trống nếu panel đổi tiền chính là mainPanel.")]
    public GameObject exchangePanel;
    public TextMeshProUGUI txtExchangeInfo;
    public TMP_InputField inputDiamond;
    public Button btnExchange;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        if (mainPanel != null) mainPanel.SetActive(false);

        if (btnClose != null) btnClose.onClick.AddListener(CloseUI);
        if (btnExchange != null) btnExchange.onClick.AddListener(OnClickExchange);
        // The static event is unsubscribed in OnDestroy, so a destroyed panel is not left as a
        // handler.
        PlayerBlackMarket.OnInfo += OnInfo;

        if (exchangePanel != null) exchangePanel.SetActive(true);
    }

    private void OnDestroy()
    {
        PlayerBlackMarket.OnInfo -= OnInfo;
    }

    public void OpenUI()
    {
        if (mainPanel != null) mainPanel.SetActive(true);
        // The rate is re-requested on every open rather than cached.
        RequestInfo();
    }

    public void CloseUI()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    private void RequestInfo()
    {
        if (PlayerBlackMarket.Local == null)
        {
            GameNotice.Show("Chưa kết nối được máy chủ.", GameNotice.Kind.Warn);
            return;
        }
        PlayerBlackMarket.Local.CmdRequestInfo();
    }

    private void OnClickExchange()
    {
        if (PlayerBlackMarket.Local == null || inputDiamond == null) return;
        int amount = 0;
        // Empty, non-numeric or out-of-range text leaves amount at 0, so "" or "abc" falls into
        // the warning below.
        int.TryParse(inputDiamond.text, out amount);
        if (amount <= 0)
        {
            GameNotice.Show("Nhập số kim cương muốn đổi.", GameNotice.Kind.Warn);
            return;
        }
        // Only a positive count is sent; the diamond balance is checked by the server.
        PlayerBlackMarket.Local.CmdExchangeDiamondToGold(amount);
    }

    private void OnInfo(BlackMarketInfoMsg msg)
    {
        if (txtExchangeInfo != null)
        {
            // N0 adds group separators, so a rate of 1000 shows as "1,000" under an English
            // culture.
            txtExchangeInfo.text =
                $"1 kim cương = <b>{msg.diamondToGold:N0}</b> vàng.\n" +
                "Đây là chỗ tiêu kim cương lấy vàng.";
        }
    }
}
