using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// CrimeBarUI - Hien thi thanh toi ac (Wanted Level) cho local player.
/// Cach dung:
///   1. Tao Canvas UI, drag Slider + TextMeshPro + Image (icon canh bao) vao cac o tren Inspector
///   2. Component nay tu tim PlayerStats local qua PlayerStats.Instance
///   3. Slider tu set Min=0, Max=maxCrimePoints -> KHONG CAN cau hinh sai
///   4. Thanh tu an khi diem toi ac = 0
/// </summary>
public class CrimeBarUI : MonoBehaviour
{
    [Header("Phan tu UI")]
    [Tooltip("Slider hien thi diem toi ac. Script tu dat Min = 0 va Max = maxCrimePoints.")]
    public Slider crimeSlider;
    [Tooltip("Text hien so diem (vi du: 45/100)")]
    public TextMeshProUGUI crimeText;
    [Tooltip("Panel cha chua toan bo thanh toi ac (se tu an/hien)")]
    public GameObject crimePanel;
    [Tooltip("Image an/hien canh bao khi diem >= 70")]
    public GameObject warningIcon;

    [Header("Mau sac theo muc do")]
    public Color colorSafe = new Color(1f, 0.85f, 0f, 1f); // Vang - 0-29
    public Color colorWarning = new Color(1f, 0.5f, 0f, 1f); // Cam - 30-69
    public Color colorDanger = new Color(0.9f, 0.1f, 0.1f, 1f); // Do - 70-100

    [Header("Toc do nhay cua fill bar khi cap nhat")]
    public float lerpSpeed = 5f;

    // --- Runtime ---
    private PlayerStats localStats;
    private Image sliderFill;
    private float targetValue;
    /// <summary>
    /// -1 never equals a real point count (points are kept at 0 or more), so the first read always
    /// goes through ApplyPoints.
    /// </summary>
    private int lastPoints = -1;
    private int maxPoints = 100;
    private bool isDanger;
    private bool blinkState;
    private float blinkTimer;
    private const float BLINK_INTERVAL = 0.4f;

    // Cach an/hien crimePanel dung CanvasGroup de fix loi lan voi SetActive
    private bool panelIsSelf;
    private CanvasGroup panelGroup;

    void Start()
    {
        SetupSlider();
        SetupPanelHiding();
        // Starts hidden; the first read of points above 0 shows it.
        SetPanelVisible(false);

        if (warningIcon != null) warningIcon.SetActive(false);
    }

    /// <summary>Tu dat Min/Max cho slider va tim fill Image de doi mau</summary>
    void SetupSlider()
    {
        if (crimeSlider == null) return;

        // Quan trong: dat Min = 0 (mac dinh cua Slider la 0, nhung nhieu prefab lam sai)
        crimeSlider.minValue = 0f;
        crimeSlider.maxValue = maxPoints;
        crimeSlider.wholeNumbers = false;
        crimeSlider.value = 0f;

        // Tu tim Image fill - fix loi inspector tham chieu sai
        Transform fillTransform = crimeSlider.transform.Find("Fill Area/Fill");
        if (fillTransform != null)
        {
            sliderFill = fillTransform.GetComponent<Image>();
        }
        if (sliderFill == null && crimeSlider.fillRect != null)
        {
            sliderFill = crimeSlider.fillRect.GetComponent<Image>();
        }
    }

    /// <summary>
    /// Chuan bi cach an/hien crimePanel.
    /// Neu script nam tren chinh crimePanel (hoac con cua no) thi KHONG dung SetActive,
    /// vi SetActive(false) -> object tat -> Update() khong chay nua.
    /// Thay vao do dung CanvasGroup: chi doi alpha va blocksRaycasts,
    /// khong dong den active state -> Update() luon chay.
    /// </summary>
    void SetupPanelHiding()
    {
        if (crimePanel == null) return;

        // Neu script dat ngay tren crimePanel (truong hop cu)
        panelIsSelf = crimePanel == gameObject || transform.IsChildOf(crimePanel.transform);

        if (!panelIsSelf) return;

        // Lay hoac tu them CanvasGroup vao panel
        panelGroup = crimePanel.GetComponent<CanvasGroup>();
        if (panelGroup == null)
        {
            panelGroup = crimePanel.AddComponent<CanvasGroup>();
        }
    }

    /// <summary>An/hien panel bang CanvasGroup (alpha + blocksRaycasts), KHONG dong vao SetActive</summary>
    void SetPanelVisible(bool visible)
    {
        if (crimePanel == null) return;

        if (panelIsSelf)
        {
            if (panelGroup != null)
            {
                // alpha 0 = an hoan toan, alpha 1 = hien ro
                // blocksRaycasts = false khi an de khong can tro player click nut khac phia duoi
                panelGroup.alpha = visible ? 1f : 0f;
                panelGroup.blocksRaycasts = visible;
            }
        }
        else
        {
            // Panel khac -> van dung SetActive nhu cu
            crimePanel.SetActive(visible);
        }
    }

    void Update()
    {
        // When the local PlayerStats instance changes, lastPoints is reset so the new player's
        // value is applied even if it equals the old one.
        if (localStats != PlayerStats.Instance)
        {
            localStats = PlayerStats.Instance;
            lastPoints = -1;

            // Doc maxCrimePoints tu PlayerStats de dat max dung, khong phu thuoc vao inspector
            if (localStats != null)
            {
                // At least 1, so the slider range 0..max is never empty.
                maxPoints = Mathf.Max(1, localStats.maxCrimePoints);
                if (crimeSlider != null) crimeSlider.maxValue = maxPoints;
            }
        }

        if (localStats != null)
        {
            int current = localStats.crimePoints.Value;
            if (current != lastPoints)
            {
                ApplyPoints(current);
            }
        }

        UpdateSliderVisual();
        UpdateWarningBlink();
    }

    /// <summary>Cap nhat UI khi diem toi ac thay doi</summary>
    void ApplyPoints(int points)
    {
        lastPoints = points;
        targetValue = points;

        // Panel tu an khi diem = 0, hien khi co diem toi ac.
        SetPanelVisible(points > 0);

        if (crimeText != null)
        {
            // For example, 45 points with max 100 shows "45/100".
            crimeText.text = string.Format("{0}/{1}", points, maxPoints);
        }

        // The thresholds 70 and 30 are absolute points, not fractions of maxPoints.
        isDanger = points >= 70;

        if (warningIcon != null)
        {
            warningIcon.SetActive(isDanger);
            // The icon starts visible, and the timer is reset so the first toggle comes one
            // interval after the change.
            blinkState = isDanger;
            blinkTimer = 0f;
        }
    }

    /// <summary>Lam fill bar nhay lerp va doi mau theo muc do</summary>
    void UpdateSliderVisual()
    {
        if (crimeSlider == null) return;

        // Lerp gia tri - khong nhay thinh thich
        crimeSlider.value = Mathf.Lerp(crimeSlider.value, targetValue, Time.deltaTime * lerpSpeed);

        if (sliderFill == null) return;

        // Doi mau theo muc do toi ac
        Color targetColor;
        // The colour follows the target value, so it can change before the fill has caught up.
        if (targetValue >= 70f)
        {
            targetColor = colorDanger;
        }
        else if (targetValue >= 30f)
        {
            targetColor = colorWarning;
        }
        else
        {
            targetColor = colorSafe;
        }

        sliderFill.color = Color.Lerp(sliderFill.color, targetColor, Time.deltaTime * lerpSpeed);
    }

    /// <summary>Nhap nhay canh bao khi diem danger>=70</summary>
    void UpdateWarningBlink()
    {
        if (warningIcon == null || !isDanger) return;

        blinkTimer += Time.deltaTime;
        // Toggles every 0.4 s, so one full on/off cycle takes 0.8 s.
        if (blinkTimer >= BLINK_INTERVAL)
        {
            blinkTimer = 0f;
            blinkState = !blinkState;
            warningIcon.SetActive(blinkState);
        }
    }
}
