/*
 * Builds a floating item tooltip entirely in code. `Awake` creates the background, icon, name and
 * body, borrows a font from `PlayerUIManager`, and starts hidden. `Show` fills the content, sizes
 * the frame to the body text and places it beside the pointer. `Update` keeps it following the
 * pointer only when it was opened by hover, and `Hide` clears the source slot.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Bảng thông tin vật phẩm NỔI cạnh con trỏ (PlayerUIManager.useFloatingTooltip): tên + icon + nội dung
/// của PlayerUIManager.BuildItemInfoText, tự giãn theo lượng chữ. Mở từ rê chuột thì đi theo chuột.
/// </summary>
public class ItemTooltipUI : MonoBehaviour
{
    /// <summary>
    /// Each `Awake` overwrites this, so the last tooltip created becomes the instance.
    /// </summary>
    public static ItemTooltipUI Instance;

    /// <summary>
    /// In order: frame width, margin, and icon size in pixels.
    /// </summary>
    const float RONG = 320f, LE = 12f, CO_ICON = 48f;
    static readonly Vector2 LECH_CHUOT = new Vector2(18f, -18f);

    private RectTransform khung;
    private Image anh;
    private TextMeshProUGUI chuTen, chuNoiDung;
    private bool theoChuot;
    [System.NonSerialized] public InventorySlot oNguon;

    private void Awake()
    {
        Instance = this;
        khung = gameObject.GetComponent<RectTransform>();
        if (khung == null) khung = gameObject.AddComponent<RectTransform>();
        // The top-left pivot makes the frame's position its top-left corner, and children are laid
        // out downward with negative y.
        khung.pivot = new Vector2(0f, 1f);
        var nen = gameObject.AddComponent<Image>();
        nen.color = new Color(0.12f, 0.08f, 0.04f, 0.94f);
        nen.raycastTarget = false;
        anh = TaoCon<Image>("Icon", new Vector2(LE, -LE), new Vector2(CO_ICON, CO_ICON));
        anh.preserveAspect = true;
        chuTen = TaoCon<TextMeshProUGUI>("Ten", new Vector2(LE * 2 + CO_ICON, -LE), new Vector2(RONG - CO_ICON - LE * 3, CO_ICON));
        chuTen.fontSize = 22f; chuTen.fontStyle = FontStyles.Bold; chuTen.color = new Color(1f, 0.82f, 0.29f);
        // The body height starts at 0 and is set from the text in `Show`.
        chuNoiDung = TaoCon<TextMeshProUGUI>("NoiDung", new Vector2(LE, -(LE * 2 + CO_ICON)), new Vector2(RONG - LE * 2, 0f));
        chuNoiDung.fontSize = 17f; chuNoiDung.color = new Color(0.95f, 0.9f, 0.8f); chuNoiDung.richText = true;
        // Uses the configured tooltip font first, then the font of the info-panel name text.
        // Otherwise the TMP default stays.
        TMP_FontAsset font = PlayerUIManager.Instance != null ? PlayerUIManager.Instance.tooltipFont : null;
        if (font == null && PlayerUIManager.Instance != null && PlayerUIManager.Instance.txtInfoItemName != null)
            font = PlayerUIManager.Instance.txtInfoItemName.font;
        if (font != null) { chuTen.font = font; chuNoiDung.font = font; }
        gameObject.SetActive(false);
    }

    private T TaoCon<T>(string ten, Vector2 viTri, Vector2 co) where T : Graphic
    {
        var go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = viTri;
        rt.sizeDelta = co;
        T g = go.AddComponent<T>();
        // Parts do not catch pointer raycasts, so the tooltip does not take pointer events from
        // what lies under it.
        g.raycastTarget = false;
        return g;
    }

    public void Show(ItemData item, InventoryItemData extra, bool fromHover, InventorySlot slot)
    {
        if (item == null) { Hide(); return; }
        oNguon = slot;
        theoChuot = fromHover;
        anh.sprite = item.icon;
        anh.enabled = item.icon != null;
        chuTen.text = item.itemName;
        chuNoiDung.text = PlayerUIManager.BuildItemInfoText(item, extra);
        float cao = Mathf.Max(0f, chuNoiDung.preferredHeight);
        chuNoiDung.rectTransform.sizeDelta = new Vector2(RONG - LE * 2, cao);
        // Frame height is three margins plus the icon plus the text height. For example, 100 px of
        // text gives 36 + 48 + 100 = 184 px.
        khung.sizeDelta = new Vector2(RONG, LE * 3 + CO_ICON + cao);
        gameObject.SetActive(true);
        // Moving it to the last sibling draws it above its siblings.
        transform.SetAsLastSibling();
        DatViTri();
    }

    public void Hide()
    {
        oNguon = null;
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (theoChuot) DatViTri();
    }

    // Cạnh con trỏ, không tràn ra ngoài màn hình.
    private void DatViTri()
    {
        Vector2 p = (Vector2)Input.mousePosition + LECH_CHUOT;
        Vector2 co = khung.sizeDelta;
        // Keeps the whole frame on screen. On a 1920 px wide screen, a pointer at x 1800 gives
        // 1818, which is clamped to 1920 − 320 = 1600.
        p.x = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, Screen.width - co.x));
        // Because the pivot is at the top, y is kept at least the frame height so the bottom edge
        // stays above 0.
        p.y = Mathf.Clamp(p.y, co.y, Mathf.Max(co.y, Screen.height));
        khung.position = p;
    }
}
