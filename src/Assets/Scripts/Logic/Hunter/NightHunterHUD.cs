/*
 * Builds a night-time HUD in code and refreshes it every frame from the local hunter's synced
 * values. Awake keeps one instance, builds the UI unless a root is already assigned, caches the
 * slider fill images and wires the buttons. Update shows the root only while the local player is
 * in the hunter map. It then copies dread, oil, soul pouch and lantern state into the bars and
 * labels. Both buttons forward to PlayerNightHunter.Local.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD màn đêm cho Thợ Săn: thanh Tinh Thần + thanh Dầu, đèn lồng, số hồn lượm được.
///
/// Giao diện được dựng bằng code lúc Awake. Update chỉ hiển thị khi người chơi local là Thợ Săn
/// đang ở map săn đêm.
/// </summary>
public class NightHunterHUD : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and cleared in OnDestroy; any later copy destroys its own GameObject.
    /// </summary>
    public static NightHunterHUD Instance;

    [Header("Tham chiếu UI (tool tự gán — chỉnh tay được)")]
    [SerializeField] GameObject hudRoot;
    [SerializeField] Slider dreadBar;
    [SerializeField] Slider oilBar;
    [SerializeField] TextMeshProUGUI dreadValue;
    [SerializeField] TextMeshProUGUI oilValue;

    [SerializeField] TextMeshProUGUI soulText;
    [SerializeField] Button lanternBtn;
    [SerializeField] TextMeshProUGUI lanternLabel;
    [SerializeField] Button stopChannelBtn;

    [Header("Màu sắc")]
    [SerializeField] Color dreadColor = new Color(0.85f, 0.28f, 0.25f);
    [SerializeField] Color dreadWarnColor = new Color(1f, 0.55f, 0.2f);
    [SerializeField] Color oilColor = new Color(0.95f, 0.72f, 0.25f);
    [SerializeField] Color oilLowColor = new Color(0.75f, 0.35f, 0.15f);

    /// <summary>
    /// Slider fill images, looked up once in CacheFills so Update can recolour them without a
    /// component lookup each frame.
    /// </summary>
    Image dreadFill, oilFill;

    void Awake()
    {
        // A duplicate returns before building, so only one set of HUD objects ever exists.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        // Order matters: CacheFills and WireEvents read the sliders and buttons that BuildUI
        // creates, and both tolerate nulls if building was skipped.
        BuildUI();
        CacheFills();
        WireEvents();
        if (hudRoot != null) hudRoot.SetActive(false);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void CacheFills()
    {
        // A slider without a fillRect leaves its fill null, and that bar simply keeps its original
        // colour.
        if (dreadBar != null && dreadBar.fillRect != null)
            dreadFill = dreadBar.fillRect.GetComponent<Image>();
        if (oilBar != null && oilBar.fillRect != null)
            oilFill = oilBar.fillRect.GetComponent<Image>();
    }

    void Update()
    {
        PlayerNightHunter me = PlayerNightHunter.Local;
        // Visibility is set before the early return, so the HUD hides as soon as the local player
        // leaves the map or disappears.
        bool show = me != null && me.IsInHunterMap;
        if (hudRoot != null && hudRoot.activeSelf != show)
            hudRoot.SetActive(show);
        if (!show || me == null) return;

        // ── Tinh thần ──
        float maxDread = Mathf.Max(1f, me.maxDread.Value);
        // maxDread is floored at 1 so the slider range is never zero, and dread is clamped into
        // it; with max 100 and dread 120, the bar shows 100/100.
        float dread = Mathf.Clamp(me.dread.Value, 0f, maxDread);
        if (dreadBar != null) { dreadBar.maxValue = maxDread; dreadBar.value = dread; }
        // The current value rounds up, so 0.2 remaining reads as 1 and only a true 0 reads as 0.
        if (dreadValue != null) dreadValue.text = $"{Mathf.CeilToInt(dread)}/{Mathf.RoundToInt(maxDread)}";
        if (dreadFill != null)
        {
            // The warning uses an absolute 30, not a fraction of max. PingPong(Time.time * 3, 1)
            // sweeps 0 to 1 and back every two thirds of a second, blending the colours.
            bool low = dread <= 30f;
            dreadFill.color = low
                ? Color.Lerp(dreadColor, dreadWarnColor, Mathf.PingPong(Time.time * 3f, 1f))
                : dreadColor;
        }

        // ── Dầu ──
        float maxOil = Mathf.Max(1f, me.maxOil.Value);
        float oil = Mathf.Clamp(me.oil.Value, 0f, maxOil);
        if (oilBar != null) { oilBar.maxValue = maxOil; oilBar.value = oil; }
        if (oilValue != null) oilValue.text = $"{Mathf.CeilToInt(oil)}/{Mathf.RoundToInt(maxOil)}";
        // Oil counts as low at or below 20 percent of max, for example 20 of 100, or 30 of 150.
        if (oilFill != null)
            oilFill.color = (oil / maxOil) <= 0.2f ? oilLowColor : oilColor;

        // ── Túi hồn ──
        if (soulText != null)
            soulText.text = $"◈ Túi Hồn: {me.soulPouch.Value}";

        // ── Đèn lồng ──
        if (lanternLabel != null)
        {
            // An empty tank overrides the on/off wording.
            if (oil <= 0f) lanternLabel.text = "HẾT DẦU";
            else lanternLabel.text = me.lanternOn.Value ? "TẮT ĐÈN" : "BẬT ĐÈN";
        }
        // With no oil the button stays usable only while the lantern is lit, so it can be switched
        // off but not on.
        if (lanternBtn != null)
            lanternBtn.interactable = oil > 0f || me.lanternOn.Value;

        // ── Nút ngừng soi ──
        if (stopChannelBtn != null && stopChannelBtn.gameObject.activeSelf != me.IsChanneling)
            stopChannelBtn.gameObject.SetActive(me.IsChanneling);
    }

    void OnLantern()
    {
        if (PlayerNightHunter.Local != null)
            PlayerNightHunter.Local.ToggleLantern();
    }

    void OnStopChannel()
    {
        if (PlayerNightHunter.Local != null)
            PlayerNightHunter.Local.CmdStopChanneling();
    }

    void WireEvents()
    {
        Wire(lanternBtn, OnLantern);
        Wire(stopChannelBtn, OnStopChannel);
    }

    /// <summary>
    /// Clearing runtime listeners first leaves each button calling only this one handler.
    /// </summary>
    void Wire(Button b, UnityEngine.Events.UnityAction a)
    {
        if (b == null) return;
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(a);
    }

    // ════════════════════════════════ XÂY UI ════════════════════════════════

    public void BuildUI()
    {
        // With an assigned root nothing is built, and the serialized references are used as they
        // are.
        if (hudRoot != null) return;
        Transform canvas = PvpUiUtil.ResolveUIParent(this);

        hudRoot = new GameObject("NightHunterHUD", typeof(RectTransform));
        // The root is stretched with zero offsets to cover the whole parent returned by
        // ResolveUIParent.
        hudRoot.transform.SetParent(canvas, false);
        RectTransform full = hudRoot.GetComponent<RectTransform>();
        full.anchorMin = Vector2.zero; full.anchorMax = Vector2.one;
        full.offsetMin = full.offsetMax = Vector2.zero;

        // ── Panel chỉ số phía trên trái ──
        GameObject statPanel = new GameObject("StatPanel", typeof(RectTransform));
        statPanel.transform.SetParent(hudRoot.transform, false);
        RectTransform sp = statPanel.GetComponent<RectTransform>();
        // The anchor and pivot both sit at the top-left corner, so the panel is placed 18 px in
        // from the left and 18 px down from the top.
        sp.anchorMin = sp.anchorMax = new Vector2(0, 1);
        sp.pivot = new Vector2(0, 1);
        sp.anchoredPosition = new Vector2(18, -18);
        sp.sizeDelta = new Vector2(320, 122);
        Image bg = statPanel.AddComponent<Image>();
        bg.color = new Color(0.05f, 0.06f, 0.11f, 0.72f);
        // The panel background ignores raycasts, so it never swallows clicks.
        bg.raycastTarget = false;

        // Tinh thần
        PvpUiUtil.Label(statPanel.transform, "TINH THẦN", 13, new Color(1f, 0.72f, 0.68f),
            new Vector2(0, 1), new Vector2(12, -8), new Vector2(150, 18),
            TextAlignmentOptions.TopLeft, true);
        dreadValue = PvpUiUtil.Label(statPanel.transform, "100/100", 13, new Color(0.85f, 0.85f, 0.9f),
            new Vector2(1, 1), new Vector2(-12, -8), new Vector2(120, 18),
            TextAlignmentOptions.TopRight, false);
        dreadBar = PvpUiUtil.Bar(statPanel.transform, new Vector2(0, 26), new Vector2(292, 14), dreadColor);

        // Dầu
        PvpUiUtil.Label(statPanel.transform, "DẦU ĐÈN", 13, new Color(1f, 0.88f, 0.6f),
            new Vector2(0, 1), new Vector2(12, -48), new Vector2(150, 18),
            TextAlignmentOptions.TopLeft, true);
        oilValue = PvpUiUtil.Label(statPanel.transform, "100/100", 13, new Color(0.85f, 0.85f, 0.9f),
            new Vector2(1, 1), new Vector2(-12, -48), new Vector2(120, 18),
            TextAlignmentOptions.TopRight, false);
        oilBar = PvpUiUtil.Bar(statPanel.transform, new Vector2(0, -14), new Vector2(292, 14), oilColor);

        // Túi hồn
        soulText = PvpUiUtil.Label(statPanel.transform, "◈ Túi Hồn: 0", 15, new Color(0.55f, 0.95f, 0.85f),
            new Vector2(0, 1), new Vector2(12, -90), new Vector2(280, 24),
            TextAlignmentOptions.TopLeft, true);

        // ── Nút đèn lồng + ngừng soi: góc phải dưới ──
        GameObject lbObj = new GameObject("LanternBtn", typeof(RectTransform));
        lbObj.transform.SetParent(hudRoot.transform, false);
        RectTransform lr = lbObj.GetComponent<RectTransform>();
        lr.anchorMin = lr.anchorMax = new Vector2(1, 0);
        lr.pivot = new Vector2(1, 0);
        // The lantern button is a 130 px square at y 170, so its top is at 300; the stop button at
        // y 312 sits 12 px above it.
        lr.anchoredPosition = new Vector2(-40, 170);
        lr.sizeDelta = new Vector2(130, 130);
        Image lbg = lbObj.AddComponent<Image>();
        lbg.color = new Color(0.72f, 0.52f, 0.16f);
        lanternBtn = lbObj.AddComponent<Button>();
        lanternBtn.targetGraphic = lbg;

        lanternLabel = MakeStretchLabel(lbObj.transform, "BẬT ĐÈN", 20);

        GameObject scObj = new GameObject("StopChannelBtn", typeof(RectTransform));
        scObj.transform.SetParent(hudRoot.transform, false);
        RectTransform sr = scObj.GetComponent<RectTransform>();
        sr.anchorMin = sr.anchorMax = new Vector2(1, 0);
        sr.pivot = new Vector2(1, 0);
        sr.anchoredPosition = new Vector2(-40, 312);
        sr.sizeDelta = new Vector2(130, 54);
        Image scBg = scObj.AddComponent<Image>();
        scBg.color = new Color(0.45f, 0.25f, 0.3f);
        stopChannelBtn = scObj.AddComponent<Button>();
        stopChannelBtn.targetGraphic = scBg;

        MakeStretchLabel(scObj.transform, "NGỪNG SOI", 15);
        // The stop button starts hidden, and Update shows it only while IsChanneling is true.
        scObj.SetActive(false);

        hudRoot.SetActive(false);
    }

    TextMeshProUGUI MakeStretchLabel(Transform parent, string text, float size)
    {
        GameObject o = new GameObject("Text", typeof(RectTransform));
        o.transform.SetParent(parent, false);
        RectTransform r = o.GetComponent<RectTransform>();
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        // The text is inset 4 px on each side of its button.
        r.offsetMin = new Vector2(4, 4); r.offsetMax = new Vector2(-4, -4);
        TextMeshProUGUI t = o.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.color = Color.white;
        t.alignment = TextAlignmentOptions.Center;
        // The label ignores raycasts so that clicks fall through to the button behind it.
        t.raycastTarget = false;
        t.fontStyle = FontStyles.Bold;
        return t;
    }
}
