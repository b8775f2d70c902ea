/*
 * Lets the player choose a hire length with a slider, shows the per-day and total prices in coins
 * and diamonds, and sends a hire request to FarmWorkerManager. Start sets the slider range from
 * the manager's maxHireDays, falling back to 30, and wires the buttons. Each slider change updates
 * selectedDays, and the totals are recomputed from the manager's per-day prices. ShowResult shows
 * an outcome message for resultDisplayTime seconds; this class has no other way to show a hire
 * result.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public class FarmWorkerHireUI : MonoBehaviour
{
    public static FarmWorkerHireUI Instance;

    [Header("Panel chinh")]
    public GameObject mainPanel;

    [Header("Thanh keo so ngay")]
    public Slider daySlider;
    public TextMeshProUGUI txtDaysSelected;
    public TextMeshProUGUI txtPriceCoins;
    public TextMeshProUGUI txtPriceDiamonds;

    [Header("Nut bam")]
    public Button btnHireCoins;
    public Button btnHireDiamonds;
    public Button btnClose;

    [Header("Thong bao ket qua")]
    public GameObject resultPanel;
    public TextMeshProUGUI txtResult;
    public float resultDisplayTime = 3f;

    [Header("Thong tin hien thi")]
    public TextMeshProUGUI txtPriceInfo;  // Đơn giá: X xu/ngày | Y kim cương/ngày

    private int selectedDays = 1;
    private Coroutine resultCoroutine;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Start()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
        if (resultPanel != null) resultPanel.SetActive(false);

        if (daySlider != null)
        {
            daySlider.minValue = 1;
            // This is read once in Start, so a manager created later does not change the range.
            daySlider.maxValue = FarmWorkerManager.Instance != null ? FarmWorkerManager.Instance.maxHireDays : 30;
            daySlider.wholeNumbers = true;
            // The value is set before the listener is added, so this does not call
            // OnSliderChanged; selectedDays already starts at 1.
            daySlider.value = 1;
            daySlider.onValueChanged.AddListener(OnSliderChanged);
        }

        if (btnHireCoins != null) btnHireCoins.onClick.AddListener(OnHireCoins);
        if (btnHireDiamonds != null) btnHireDiamonds.onClick.AddListener(OnHireDiamonds);
        if (btnClose != null) btnClose.onClick.AddListener(CloseUI);

        RefreshPriceInfo();
        RefreshUI();
    }

    /// <summary>
    /// Mo UI thue worker
    /// </summary>
    public void OpenUI()
    {
        if (mainPanel != null) mainPanel.SetActive(true);
        // Prices are read from the manager on every open, so the labels show the manager's current
        // values.
        RefreshPriceInfo();
        RefreshUI();
    }

    public void CloseUI()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    private void OnSliderChanged(float value)
    {
        // wholeNumbers keeps the value integral, so rounding only converts the float to an int.
        selectedDays = Mathf.RoundToInt(value);
        RefreshUI();
    }

    /// <summary>
    /// Cap nhat don gia thue tu FarmWorkerManager
    /// </summary>
    private void RefreshPriceInfo()
    {
        if (FarmWorkerManager.Instance == null || txtPriceInfo == null) return;

        int coins = FarmWorkerManager.Instance.pricePerDayCoins;
        int diamonds = FarmWorkerManager.Instance.pricePerDayDiamonds;
        txtPriceInfo.text = $"Đơn giá: {coins} xu/ngày | {diamonds} kim cương/ngày";
    }

    private void RefreshUI()
    {
        // Without a manager the labels keep whatever text they had before.
        if (FarmWorkerManager.Instance == null) return;

        // The total is the per-day price times the days, for example 50 coins a day for 7 days
        // gives 350.
        int priceCoins = FarmWorkerManager.Instance.pricePerDayCoins * selectedDays;
        int priceDiamonds = FarmWorkerManager.Instance.pricePerDayDiamonds * selectedDays;

        if (txtDaysSelected != null)
            txtDaysSelected.text = $"{selectedDays} ngày";

        if (txtPriceCoins != null)
            txtPriceCoins.text = $"{priceCoins}";

        if (txtPriceDiamonds != null)
            txtPriceDiamonds.text = $"{priceDiamonds}";
    }

    private void OnHireCoins()
    {
        // Sends the selected days with 0 and false for coins; the diamond button sends 1 and true.
        // Nothing in the UI changes here.
        if (FarmWorkerManager.Instance != null)
            FarmWorkerManager.Instance.HireWorkerServerRpc(0, selectedDays, false, null);
    }

    private void OnHireDiamonds()
    {
        if (FarmWorkerManager.Instance != null)
            FarmWorkerManager.Instance.HireWorkerServerRpc(1, selectedDays, true, null);
    }
    public void ShowResult(bool success, string message)
    {
        // Stopping the earlier coroutine keeps its timer from hiding the panel partway through the
        // new message.
        if (resultCoroutine != null) StopCoroutine(resultCoroutine);
        resultCoroutine = StartCoroutine(ShowResultCoroutine(success, message));
    }

    private IEnumerator ShowResultCoroutine(bool success, string message)
    {
        if (resultPanel != null) resultPanel.SetActive(true);
        if (txtResult != null)
        {
            // Uses TextMeshPro rich-text color: green for success, red for failure.
            string color = success ? "#00FF88" : "#FF4444";
            txtResult.text = $"<color={color}>{message}</color>";
        }
        // WaitForSeconds runs on scaled time, so a Time.timeScale of 0 keeps the panel open.
        yield return new WaitForSeconds(resultDisplayTime);
        if (resultPanel != null) resultPanel.SetActive(false);
    }
}
