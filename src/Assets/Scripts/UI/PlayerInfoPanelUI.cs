/*
 * A singleton that shows a modal panel with five equipment slots and four summed stats for one
 * player. Awake keeps the first instance and destroys any later copy, together with the canvas
 * that holds its panel. The first instance then either keeps an assigned panel's root canvas alive
 * across scene loads or builds the whole hierarchy in code through BuildUI. BuildUI fills the same
 * fields that ShowPlayerInfo later writes into, and Hide deactivates the panel and overlay again.
 * Slot index i lines up with SLOT_LABELS[i], equippedItemNames[i] and upgradeLevels[i].
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Panel hiển thị đồ trang bị của người chơi khi bấm vào tên:
/// Hiện 5 slot (Danh Hiệu, Cánh, Hào Raldavex, Trang Phục, Thú Cưng) với tên + cấp độ nâng, cộng thêm tổng bonus.
/// </summary>
public class PlayerInfoPanelUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake that runs. Later copies destroy themselves, so callers should always
    /// reach the panel through Instance.
    /// </summary>
    public static PlayerInfoPanelUI Instance { get; private set; }

    /// <summary>
    /// When panel is left empty, BuildUI replaces panel, overlayGo, titleText, closeBtn, the four
    /// stat texts and all three slot arrays with objects it creates itself.
    /// </summary>
    [Header("UI References (Tự động điền khi bấm 'Tạo Giao Diện')")]
    public GameObject panel;
    public GameObject overlayGo;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI statMaxHPText;
    public TextMeshProUGUI statExpText;
    public TextMeshProUGUI statSellText;
    public TextMeshProUGUI statSpeedText;

    // Slot icons + name + level (5 slots: Danh Hiệu, Cánh, Hào Raldavex, Trang Phục, Thú Cưng)
    public Image[]           slotIcons    = new Image[5];
    /// <summary>
    /// Inspector-filled arrays need at least five entries, because ShowPlayerInfo indexes 0 to 4
    /// directly and only null-checks the elements themselves.
    /// </summary>
    public TextMeshProUGUI[] slotNameTexts = new TextMeshProUGUI[5];
    public TextMeshProUGUI[] slotLevelTexts = new TextMeshProUGUI[5];

    [Header("Buttons")]
    public Button closeBtn;

    // ================================================================
    // 🔥 LIFECYCLE
    // ================================================================

    void Awake()
    {
        // This duplicate also removes the canvas above its own panel, so a second copy of the UI
        // brought in by another scene does not stay on screen.
        if (Instance != null && Instance != this)
        {
            if (panel != null)
            {
                Canvas parentCanvas = panel.GetComponentInParent<Canvas>();
                if (parentCanvas != null) Destroy(parentCanvas.gameObject);
            }
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // DontDestroyOnLoad only applies to root objects, hence the parent check. A nested
        // instance lives only as long as its scene.
        if (transform.parent == null) DontDestroyOnLoad(gameObject);

        if (panel != null)
        {
            Canvas parentCanvas = panel.GetComponentInParent<Canvas>();
            // Only a root canvas can be kept alive across loads. A nested canvas follows whatever
            // its own root does.
            if (parentCanvas != null && parentCanvas.transform.parent == null)
                DontDestroyOnLoad(parentCanvas.gameObject);
        }
        else
        {
            // The canvas built here is already marked to persist, so this branch needs no further
            // DontDestroyOnLoad call.
            BuildUI();
        }

        // Placed after both branches so it always receives a non-null panel, whether assigned or
        // built.
        TuDongC.Gan(panel);

        // The panel starts hidden and becomes visible only when ShowPlayerInfo runs.
        if (panel    != null) panel.SetActive(false);
        if (overlayGo != null) overlayGo.SetActive(false);

        // When BuildUI ran, the close button and overlay already have Hide attached. A click then
        // calls Hide twice, which only repeats the same SetActive(false) calls.
        if (closeBtn != null) closeBtn.onClick.AddListener(Hide);

        // Bấm nền đen → Đóng
        if (overlayGo != null)
        {
            Button overlayBtn = overlayGo.GetComponent<Button>();
            if (overlayBtn != null) overlayBtn.onClick.AddListener(Hide);
        }
    }

    // ================================================================
    // 🔥 TẠO GIAO DIỆN TỰ ĐỘNG
    // ================================================================

    private static readonly string[] SLOT_LABELS = { "Danh Hiệu", "Cánh", "Hào Raldavex", "Trang Phục", "Thú Cưng" };

    /// <summary>
    /// Creates a persistent screen-space canvas holding a full-screen overlay and a centred 460x520
    /// panel. From top to bottom the panel contains a header, a row of five slot cells, a divider
    /// and a block of stat rows. Every text and image that ShowPlayerInfo updates is stored into
    /// the component's fields as it is created.
    /// </summary>
    private void BuildUI()
    {
        // Khởi tạo arrays mỗi lần rebuild
        slotIcons     = new Image[5];
        slotNameTexts = new TextMeshProUGUI[5];
        slotLevelTexts = new TextMeshProUGUI[5];

        // 1. Canvas
        GameObject canvasGo = new GameObject("PlayerInfoCanvas");
        // DontDestroyOnLoad is only valid in play mode, so the guard keeps this call out of
        // editor-time builds.
        if (Application.isPlaying) DontDestroyOnLoad(canvasGo);
        Canvas canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        // Sorting order 200 draws this canvas above screen-space overlay canvases with a lower
        // order.
        canvas.sortingOrder = 200;

        CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match value of 0.5 weighs width and height equally against the 1920x1080 reference
        // when scaling.
        scaler.matchWidthOrHeight  = 0.5f;
        canvasGo.AddComponent<GraphicRaycaster>();

        // 2. Overlay (nền đen mờ toàn màn hình)
        GameObject overlay = new GameObject("Overlay");
        // The overlay is parented before the panel, so it sits behind the panel. Its zero offsets
        // stretch it edge to edge, so clicks anywhere outside the panel hit its Button and call
        // Hide.
        overlay.transform.SetParent(canvas.transform, false);
        RectTransform overlayRT = overlay.AddComponent<RectTransform>();
        overlayRT.anchorMin = Vector2.zero;
        overlayRT.anchorMax = Vector2.one;
        overlayRT.offsetMin = Vector2.zero;
        overlayRT.offsetMax = Vector2.zero;
        Image overlayImg = overlay.AddComponent<Image>();
        overlayImg.color = new Color(0f, 0f, 0f, 0.6f);
        Button overlayBtn = overlay.AddComponent<Button>();
        overlayBtn.onClick.AddListener(Hide);
        overlayGo = overlay;

        // 3. Panel chính (460x520)
        panel = new GameObject("PlayerInfoPanel");
        panel.transform.SetParent(canvas.transform, false);
        RectTransform panelRT = panel.AddComponent<RectTransform>();
        panelRT.anchorMin = new Vector2(0.5f, 0.5f);
        panelRT.anchorMax = new Vector2(0.5f, 0.5f);
        panelRT.pivot     = new Vector2(0.5f, 0.5f);
        panelRT.sizeDelta = new Vector2(460, 520);
        panelRT.anchoredPosition = Vector2.zero;
        Image panelImg = panel.AddComponent<Image>();
        panelImg.color = new Color(0.12f, 0.15f, 0.22f, 0.98f);

        Outline outline = panel.AddComponent<Outline>();
        outline.effectColor    = new Color(0.4f, 0.75f, 1f, 0.8f);
        outline.effectDistance = new Vector2(2f, -2f);

        // ── HEADER (Tên + nút X) ──────────────────────────────────────
        GameObject header = CreateObject("Header", panel.transform);
        RectTransform headerRT = header.GetComponent<RectTransform>();
        headerRT.anchorMin        = new Vector2(0, 1);
        headerRT.anchorMax        = new Vector2(1, 1);
        headerRT.pivot            = new Vector2(0.5f, 1);
        // Anchors span the panel's width, so a sizeDelta of (0, 50) gives a full-width strip 50
        // units tall, pinned to the top.
        headerRT.sizeDelta        = new Vector2(0, 50);
        headerRT.anchoredPosition = Vector2.zero;
        Image headerImg = header.AddComponent<Image>();
        headerImg.color = new Color(0.08f, 0.12f, 0.18f, 1f);

        titleText = CreateTMPText(header.transform, "TitleText", "Thông Tin: ...", 22, true);
        RectTransform titleRT = titleText.GetComponent<RectTransform>();
        titleRT.anchorMin = new Vector2(0, 0);
        titleRT.anchorMax = new Vector2(1, 1);
        titleRT.offsetMin = new Vector2(15, 0);
        // The right offset of -50 reserves room for the close button. That button is 40 wide and
        // placed 5 in from the right edge, so it covers 5 to 45.
        titleRT.offsetMax = new Vector2(-50, 0);

        closeBtn = CreateButton(header.transform, "CloseBtn", "✕", 20);
        RectTransform closeRT = closeBtn.GetComponent<RectTransform>();
        closeRT.anchorMin        = new Vector2(1, 0.5f);
        closeRT.anchorMax        = new Vector2(1, 0.5f);
        closeRT.pivot            = new Vector2(1, 0.5f);
        closeRT.sizeDelta        = new Vector2(40, 40);
        closeRT.anchoredPosition = new Vector2(-5, 0);
        closeBtn.GetComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f, 1f);
        closeBtn.onClick.AddListener(Hide);

        // ── EQUIPMENT SLOTS (5 ô) ─────────────────────────────────────
        GameObject slotsRow = new GameObject("SlotRow");
        slotsRow.transform.SetParent(panel.transform, false);
        RectTransform slotsRT = slotsRow.AddComponent<RectTransform>();
        slotsRT.anchorMin        = new Vector2(0, 1);
        slotsRT.anchorMax        = new Vector2(1, 1);
        slotsRT.pivot            = new Vector2(0.5f, 1);
        slotsRT.sizeDelta        = new Vector2(0, 160);
        // The row starts 60 below the panel top, which leaves 10 under the 50-unit header. It is
        // 160 tall, so it ends at -220.
        slotsRT.anchoredPosition = new Vector2(0, -60);

        HorizontalLayoutGroup hLayout = slotsRow.AddComponent<HorizontalLayoutGroup>();
        hLayout.padding            = new RectOffset(15, 15, 10, 10);
        hLayout.spacing            = 8f;
        hLayout.childAlignment     = TextAnchor.UpperCenter;
        hLayout.childControlWidth  = true;
        hLayout.childControlHeight = false;
        // The five cells share the width equally. 460 minus 30 of padding minus 4 gaps of 8 leaves
        // 398, or 79.6 per cell.
        hLayout.childForceExpandWidth = true;

        for (int i = 0; i < 5; i++)
        {
            GameObject cell = BuildEquipSlotCell(slotsRow.transform, i);
            LayoutElement le = cell.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
        }

        // ── DIVIDER ────────────────────────────────────────────────────
        GameObject divider = new GameObject("Divider");
        divider.transform.SetParent(panel.transform, false);
        RectTransform divRT = divider.AddComponent<RectTransform>();
        divRT.anchorMin        = new Vector2(0, 1);
        divRT.anchorMax        = new Vector2(1, 1);
        divRT.pivot            = new Vector2(0.5f, 1);
        divRT.sizeDelta        = new Vector2(-40, 2);
        // A negative sizeDelta width with stretched anchors insets the line by 20 on each side.
        // Placed at -230, it sits 10 below the slot row.
        divRT.anchoredPosition = new Vector2(0, -230);
        Image divImg = divider.AddComponent<Image>();
        divImg.color = new Color(0.4f, 0.75f, 1f, 0.3f);

        // ── STAT BLOCK ─────────────────────────────────────────────────
        GameObject statBlock = new GameObject("StatBlock");
        statBlock.transform.SetParent(panel.transform, false);
        RectTransform statRT = statBlock.AddComponent<RectTransform>();
        statRT.anchorMin        = new Vector2(0, 1);
        statRT.anchorMax        = new Vector2(1, 1);
        statRT.pivot            = new Vector2(0.5f, 1);
        statRT.sizeDelta        = new Vector2(0, 250);
        // The block spans -245 to -495, which keeps it within the 520-tall panel.
        statRT.anchoredPosition = new Vector2(0, -245);

        VerticalLayoutGroup statLayout = statBlock.AddComponent<VerticalLayoutGroup>();
        statLayout.padding            = new RectOffset(30, 30, 15, 15);
        statLayout.spacing            = 15f;
        statLayout.childControlWidth  = true;
        statLayout.childControlHeight = false;

        // The rows are created in the order HP, speed, EXP, sell, so that is their display order.
        // Each call returns only the value text, which is kept for later updates.
        statMaxHPText = CreateStatRow(statBlock.transform, "Max HP", "---");
        statSpeedText = CreateStatRow(statBlock.transform, "Tốc Độ", "---");
        statExpText   = CreateStatRow(statBlock.transform, "Bonus EXP", "---");
        statSellText  = CreateStatRow(statBlock.transform, "Giá Bán", "---");
    }

    /// <summary>Tạo 1 ô slot trang bị: icon + tên + cấp độ</summary>
    private GameObject BuildEquipSlotCell(Transform parent, int index)
    {
        // Builds one slot column and records its icon, name text and level text at the given
        // index. The index must be 0 to 4 for SLOT_LABELS and the arrays.
        GameObject cell = new GameObject($"SlotCell_{index}");
        cell.transform.SetParent(parent, false);

        // Layout dọc bên trong ô
        VerticalLayoutGroup vLayout = cell.AddComponent<VerticalLayoutGroup>();
        vLayout.padding            = new RectOffset(2, 2, 2, 2);
        vLayout.spacing            = 4f;
        vLayout.childControlWidth  = true;
        vLayout.childControlHeight = false;
        vLayout.childAlignment     = TextAnchor.UpperCenter;

        // Icon box
        GameObject iconBox = new GameObject("IconBox");
        iconBox.transform.SetParent(cell.transform, false);
        RectTransform iconBoxRT = iconBox.AddComponent<RectTransform>();
        iconBoxRT.sizeDelta = new Vector2(70, 70);

        LayoutElement iconBoxLE = iconBox.AddComponent<LayoutElement>();
        // The icon box keeps a fixed height of 70 inside the cell's vertical layout.
        iconBoxLE.minHeight      = 70f;
        iconBoxLE.preferredHeight = 70f;

        Image iconBg = iconBox.AddComponent<Image>();
        iconBg.color = new Color(0.15f, 0.15f, 0.25f, 1f);

        GameObject iconGo = new GameObject("Icon");
        iconGo.transform.SetParent(iconBox.transform, false);
        RectTransform iconRT = iconGo.AddComponent<RectTransform>();
        // Anchors at 0.1 and 0.9 inset the icon by 10% on each side, so the darker box background
        // shows as a frame.
        iconRT.anchorMin = new Vector2(0.1f, 0.1f);
        iconRT.anchorMax = new Vector2(0.9f, 0.9f);
        iconRT.offsetMin = Vector2.zero;
        iconRT.offsetMax = Vector2.zero;
        Image iconImg = iconGo.AddComponent<Image>();
        iconImg.preserveAspect = true;
        // A faint placeholder tint that lasts until ShowPlayerInfo sets either white or 0.15
        // alpha.
        iconImg.color = new Color(1f, 1f, 1f, 0.3f);
        slotIcons[index] = iconImg;

        // Nhãn loại slot
        TextMeshProUGUI label = CreateTMPText(cell.transform, $"SlotLabel_{index}",
            SLOT_LABELS[index], 14, true);
        label.alignment = TextAlignmentOptions.Center;
        label.color     = new Color(0.6f, 0.8f, 1f, 1f);
        // The label text is fixed from SLOT_LABELS and is never changed afterwards.
        label.gameObject.AddComponent<LayoutElement>().minHeight = 18f;

        // Tên trang bị
        TextMeshProUGUI nameTxt = CreateTMPText(cell.transform, $"SlotName_{index}", "-", 13, false);
        nameTxt.alignment = TextAlignmentOptions.Center;
        nameTxt.color     = new Color(0.9f, 0.85f, 0.6f, 1f);
        nameTxt.gameObject.AddComponent<LayoutElement>().minHeight = 16f;
        slotNameTexts[index] = nameTxt;

        // Cấp nâng
        TextMeshProUGUI lvlTxt = CreateTMPText(cell.transform, $"SlotLv_{index}", "", 14, true);
        // This text starts empty and is only filled for an equipped item whose level is above
        // zero.
        lvlTxt.alignment = TextAlignmentOptions.Center;
        lvlTxt.color     = new Color(0.3f, 1f, 0.5f, 1f);
        lvlTxt.gameObject.AddComponent<LayoutElement>().minHeight = 16f;
        slotLevelTexts[index] = lvlTxt;

        return cell;
    }

    /// <summary>
    /// Builds a row split at its horizontal midpoint: a fixed label on the left and a value on the
    /// right. Only the value text is returned, since the label never changes.
    /// </summary>
    private TextMeshProUGUI CreateStatRow(Transform parent, string label, string defaultVal)
    {
        GameObject row = new GameObject("StatRow_" + label);
        row.transform.SetParent(parent, false);

        LayoutElement le = row.AddComponent<LayoutElement>();
        le.minHeight      = 35f;
        le.preferredHeight = 35f;

        GameObject lblGo = new GameObject("Lbl");
        lblGo.transform.SetParent(row.transform, false);
        RectTransform lblRT = lblGo.AddComponent<RectTransform>();
        lblRT.anchorMin = new Vector2(0, 0);
        lblRT.anchorMax = new Vector2(0.5f, 1);
        lblRT.offsetMin = Vector2.zero;
        lblRT.offsetMax = Vector2.zero;
        TextMeshProUGUI lbl = lblGo.AddComponent<TextMeshProUGUI>();
        lbl.text      = label;
        lbl.fontSize  = 20;
        lbl.color     = new Color(0.8f, 0.85f, 0.95f, 1f);
        lbl.alignment = TextAlignmentOptions.MidlineLeft;

        GameObject valGo = new GameObject("Val");
        valGo.transform.SetParent(row.transform, false);
        RectTransform valRT = valGo.AddComponent<RectTransform>();
        valRT.anchorMin = new Vector2(0.5f, 0);
        valRT.anchorMax = new Vector2(1, 1);
        valRT.offsetMin = Vector2.zero;
        valRT.offsetMax = Vector2.zero;
        TextMeshProUGUI val = valGo.AddComponent<TextMeshProUGUI>();
        val.text       = defaultVal;
        val.fontSize   = 22;
        val.fontStyle  = FontStyles.Bold;
        val.color      = new Color(1f, 0.9f, 0.5f, 1f);
        val.alignment  = TextAlignmentOptions.MidlineRight;

        return val;
    }

    // ================================================================
    // 🔥 API
    // ================================================================

    /// <summary>Hiển thị thông tin đồ trang bị của người chơi</summary>
    public void ShowPlayerInfo(PlayerEquipmentInfo info)
    {
        // Nothing is shown and nothing is built here if panel is missing.
        if (panel == null) return;

        if (overlayGo != null) overlayGo.SetActive(true);
        panel.SetActive(true);

        if (titleText != null)
            titleText.text = $"Thông Tin: <color=#88CCFF>{info.playerName}</color>";

        // Cập nhật từng slot
        for (int i = 0; i < 5; i++)
        {
            // A null or short array falls back to an empty name and level 0, so that slot is shown
            // as empty.
            string itemName = (info.equippedItemNames != null && i < info.equippedItemNames.Length)
                ? info.equippedItemNames[i] : "";
            int lvl = (info.upgradeLevels != null && i < info.upgradeLevels.Length)
                ? info.upgradeLevels[i] : 0;

            // An empty slot shows "-", a faint icon with no sprite, and no level.
            bool hasItem = !string.IsNullOrEmpty(itemName);

            if (slotNameTexts[i] != null)
                slotNameTexts[i].text = hasItem ? ShortenName(itemName) : "-";

            if (slotIcons[i] != null)
            {
                if (hasItem)
                {
                    // Hiện icon màu đầy đủ, load từ ItemData
                    slotIcons[i].color = Color.white;
                    // The lookup uses the full item name, not the shortened display text.
                    ItemData id = ItemData.FindItem(itemName);
                    slotIcons[i].sprite = id != null ? id.icon : null;
                }
                else
                {
                    // Trống: mờ nhạt, không sprite
                    slotIcons[i].color  = new Color(1f, 1f, 1f, 0.15f);
                    slotIcons[i].sprite = null;
                }
            }

            if (slotLevelTexts[i] != null)
                slotLevelTexts[i].text = (hasItem && lvl > 0) ? $"Cấp {lvl}" : "";
        }

        // Chỉ số tổng
        if (statMaxHPText != null)
            statMaxHPText.text = $"{info.totalMaxHP:F0} HP";
        if (statSpeedText != null)
            statSpeedText.text = info.totalBonusSpeed > 0
                ? $"+{info.totalBonusSpeed * 100:F1}%" : "Cơ bản";
        if (statExpText != null)
            statExpText.text = info.totalBonusExp > 0
                ? $"+{info.totalBonusExp * 100:F1}%" : "Cơ bản";
        if (statSellText != null)
            statSellText.text = info.totalBonusSell > 0
                ? $"+{info.totalBonusSell * 100:F1}%" : "Cơ bản";
    }

    /// <summary>Ẩn panel (gọi khi bấm X hoặc click ngoài)</summary>
    public void Hide()
    {
        // Null checks let this run before any UI exists and let it be called repeatedly.
        if (panel     != null) panel.SetActive(false);
        if (overlayGo != null) overlayGo.SetActive(false);
    }

    // Rút ngắn tên nếu quá dài
    private static string ShortenName(string name)
    {
        // Names of 10 characters or fewer pass through unchanged. Longer ones keep 9 characters
        // plus an ellipsis. For example, "Cánh Thiên Thần" (15 characters) becomes "Cánh Thiê…".
        // Only non-empty names reach this method.
        if (name.Length <= 10) return name;
        return name.Substring(0, 9) + "…";
    }

    // ================================================================
    // 🔥 HELPERS UI
    // ================================================================

    private static GameObject CreateObject(string name, Transform parent)
    {
        // Adds the RectTransform up front so callers can fetch it immediately to set anchors.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        return go;
    }

    /// <summary>
    /// Every text created here starts left-aligned and white, without word wrap, and cut with an
    /// ellipsis when too long. Callers override alignment and colour as needed.
    /// </summary>
    private static TextMeshProUGUI CreateTMPText(Transform parent, string name,
        string text, float size, bool bold)
    {
        GameObject go  = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text      = text;
        tmp.fontSize  = size;
        tmp.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        tmp.color     = Color.white;
        tmp.enableWordWrapping = false;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        return tmp;
    }

    /// <summary>
    /// Returns a button with a full-size TMP label. Callers set its position, size and colour, and
    /// add any click handler.
    /// </summary>
    private static Button CreateButton(Transform parent, string name, string label, float fontSize)
    {
        GameObject go  = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        Image img = go.AddComponent<Image>();
        img.color = new Color(0.2f, 0.2f, 0.3f, 0.9f);
        Button btn = go.AddComponent<Button>();

        GameObject lblGo = new GameObject("Label");
        lblGo.transform.SetParent(go.transform, false);
        RectTransform lblRT = lblGo.AddComponent<RectTransform>();
        lblRT.anchorMin = Vector2.zero;
        lblRT.anchorMax = Vector2.one;
        TextMeshProUGUI lbl = lblGo.AddComponent<TextMeshProUGUI>();
        lbl.text      = label;
        lbl.fontSize  = fontSize;
        lbl.alignment = TextAlignmentOptions.Center;
        lbl.color     = Color.white;

        return btn;
    }
}
