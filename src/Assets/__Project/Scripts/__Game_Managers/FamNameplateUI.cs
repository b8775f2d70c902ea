/*
 * Builds and maintains a client-side label with a guild-style icon and name, placed just above an
 * existing character name line. On client start it finds the PlayerFam data and the name text,
 * builds the UI objects in code, subscribes to the synced fam fields, then runs Refresh once. Each
 * change to those fields, and each call to SetHiddenByTitle, goes back through Refresh, which
 * decides visibility and picks the icon entry. Update then steps through the frames of animated
 * icons, and ApplyLayout pushes the Inspector sizes and colour onto the built objects.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hiển thị "tên fam + icon fam" trên đầu nhân vật, nằm ngay trên dòng tên của PlayerNameUI.
/// </summary>
public class FamNameplateUI : NetworkBehaviour
{
    [Header("Bố cục")]
    [Tooltip("Dòng fam nằm cao hơn dòng tên bao nhiêu (đơn vị của Canvas)")]
    public float heightAboveName = 24f;

    [Tooltip("Cạnh của icon (vuông)")]
    public float iconSize = 22f;

    [Tooltip("Khoảng hở giữa icon và chữ")]
    public float spacing = 4f;

    [Tooltip("Cỡ chữ tên fam")]
    public float fontSize = 12f;

    [Tooltip("Màu chữ tên fam")]
    public Color famColor = new Color(1f, 0.86f, 0.55f);

    [Header("Tham chiếu")]
    [Tooltip("Dòng chữ tên nhân vật. Bỏ trống thì tự lấy từ PlayerNameUI trên cùng object.")]
    public TextMeshProUGUI nameText;

    private RectTransform _root;
    private Image _iconImage;
    private TextMeshProUGUI _famText;
    private LayoutElement _iconLayout;
    private HorizontalLayoutGroup _layout;

    private PlayerFam _fam;
    /// <summary>
    /// Icon entry chosen by Refresh; null whenever there is no fam, which also stops Update from
    /// animating.
    /// </summary>
    private FamIconEntry _entry;
    /// <summary>
    /// Last sprite Update assigned, so it only sets the Image again when the frame actually
    /// changes.
    /// </summary>
    private Sprite _lastSprite;

    /// <summary>
    /// Guards Refresh and ApplyLayout from running before BuildUI has created the objects.
    /// </summary>
    private bool _built;
    private bool _hiddenByTitle;

    private float _appliedHeight;
    private float _appliedIconSize;
    private float _appliedSpacing;
    private float _appliedFontSize;
    private Color _appliedColor;

    public override void OnStartClient()
    {
        base.OnStartClient();
        _fam = GetComponent<PlayerFam>();
        if (_fam == null)
        {
            Debug.LogWarning("[FamNameplate] Thiếu PlayerFam trên cùng GameObject!");
            enabled = false;
            return;
        }

        // Tự tìm PlayerNameUI của cùng nhân vật để bám vào
        if (nameText == null)
        {
            PlayerNameUI nameUI = GetComponent<PlayerNameUI>();
            if (nameUI != null) nameText = nameUI.nameText;
        }

        if (nameText == null)
        {
            Debug.LogWarning("[FamNameplate] Không tìm thấy dòng tên nhân vật để bám vào!");
            enabled = false;
            return;
        }

        // BuildUI must run before Refresh, because Refresh returns early until _built is set.
        BuildUI();

        // Name and icon changes share one handler and the id uses another only because the synced
        // values have different types; all three just call Refresh.
        _fam.famName.OnChange += OnFamChanged;
        _fam.famIcon.OnChange += OnFamChanged;
        _fam.famId.OnChange += OnFamIdChanged;

        Refresh();
    }

    public override void OnStopClient()
    {
        // Unsubscribing here keeps synced-value callbacks from calling Refresh on a stopped
        // client.
        base.OnStopClient();
        if (_fam != null)
        {
            _fam.famName.OnChange -= OnFamChanged;
            _fam.famIcon.OnChange -= OnFamChanged;
            _fam.famId.OnChange -= OnFamIdChanged;
        }
    }

    private void OnFamChanged(string prev, string next, bool asServer) { Refresh(); }
    private void OnFamIdChanged(int prev, int next, bool asServer) { Refresh(); }

    /// <summary>
    /// Ẩn/hiện nhãn fam theo trạng thái dòng title.
    /// </summary>
    public void SetHiddenByTitle(bool hidden)
    {
        // Stored so later fam changes keep the label hidden until this is called again with false.
        _hiddenByTitle = hidden;
        Refresh();
    }

    private void Refresh()
    {
        if (!_built || _fam == null) return;
        // A fam counts only with an id above zero and a non-empty name, so id 0 with the name "A"
        // is still hidden.
        bool hasFam = _fam.famId.Value > 0 && !string.IsNullOrEmpty(_fam.famName.Value);
        bool show = hasFam && !_hiddenByTitle;

        if (_root != null) _root.gameObject.SetActive(show);
        // With no fam the entry is cleared, so Update stops animating the hidden icon.
        if (!hasFam)
        {
            _entry = null;
            return;
        }

        if (_famText != null) _famText.text = _fam.famName.Value;

        // Chọn icon; hiện khung đầu tiên trước
        _entry = FamIconLibrary.Get(_fam.famIcon.Value);
        // Clearing this makes Update assign the correct frame again on the next animated tick.
        _lastSprite = null;

        if (_iconImage != null)
        {
            bool showIcon = _entry != null && _entry.FirstFrame != null;
            _iconImage.gameObject.SetActive(showIcon);
            if (showIcon) _iconImage.sprite = _entry.FirstFrame;
        }
    }

    private void Update()
    {
        // Chỉ chạy khi icon hiện tại có nhiều khung (động)
        if (_entry == null || !_entry.IsAnimated) return;
        // activeSelf is false when Refresh hid the icon for lacking a first frame.
        if (_iconImage == null || !_iconImage.gameObject.activeSelf) return;

        // Lấy khung theo thời gian hiện tại
        Sprite current = _entry.GetFrameAt(Time.time);
        if (current != null && current != _lastSprite)
        {
            _iconImage.sprite = current;
            _lastSprite = current;
        }
    }

    /// <summary>
    /// Dựng UI bằng code, không cần chỉnh prefab — giữ an toàn cho merge.
    /// </summary>
    private void BuildUI()
    {
        if (_built) return;

        // Bám vào RectTransform của dòng tên
        RectTransform nameRect = nameText.rectTransform;
        Transform parent = nameRect.parent;

        // Gốc: cùng layout và anchor với dòng tên, chỉ cao hơn một đoạn
        GameObject rootObj = new GameObject("FamNameplate", typeof(RectTransform));
        rootObj.transform.SetParent(parent, false);
        _root = rootObj.GetComponent<RectTransform>();
        _root.anchorMin = nameRect.anchorMin;
        _root.anchorMax = nameRect.anchorMax;
        _root.pivot = new Vector2(0.5f, 0.5f);
        _root.localScale = nameRect.localScale;
        _root.anchoredPosition = nameRect.anchoredPosition + new Vector2(0f, heightAboveName);
        // Height fits the taller of icon and text; with the defaults that is max(22, 12 + 4) = 22.
        _root.sizeDelta = new Vector2(0f, Mathf.Max(iconSize, fontSize + 4f));

        _layout = rootObj.AddComponent<HorizontalLayoutGroup>();
        _layout.spacing = spacing;
        _layout.childAlignment = TextAnchor.MiddleCenter;
        // The group reads each child's preferred size, so the icon's LayoutElement sets its box
        // and the text is sized to fit its content.
        _layout.childControlWidth = true;
        _layout.childControlHeight = true;
        _layout.childForceExpandWidth = false;
        _layout.childForceExpandHeight = false;

        // With PreferredSize the root's width follows icon, spacing and text, so the zero width
        // above is replaced.
        ContentSizeFitter fitter = rootObj.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

        // Icon
        GameObject iconObj = new GameObject("Icon", typeof(RectTransform));
        iconObj.transform.SetParent(rootObj.transform, false);
        _iconImage = iconObj.AddComponent<Image>();
        _iconImage.raycastTarget = false;
        _iconImage.preserveAspect = true;
        _iconLayout = iconObj.AddComponent<LayoutElement>();

        // Tên fam
        GameObject famObj = new GameObject("FamName", typeof(RectTransform));
        famObj.transform.SetParent(rootObj.transform, false);
        _famText = famObj.AddComponent<TextMeshProUGUI>();
        _famText.fontSize = fontSize;
        _famText.color = famColor;
        _famText.alignment = TextAlignmentOptions.Center;
        _famText.raycastTarget = false;
        _famText.textWrappingMode = TextWrappingModes.NoWrap;

        // Cùng font với dòng tên cho đồng bộ
        if (nameText.font != null) _famText.font = nameText.font;

        // The root starts hidden and is only switched on by Refresh once a fam exists.
        rootObj.SetActive(false);
        // Set before ApplyLayout, which returns early while _built is still false.
        _built = true;
        ApplyLayout();
    }

    /// <summary>
    /// Đẩy giá trị Inspector xuống UI đang chạy và ghi lại các giá trị đã áp dụng.
    /// </summary>
    private void ApplyLayout()
    {
        if (!_built) return;

        if (_root != null)
        {
            if (nameText != null)
            {
                // The name line's current position is read again, so the label follows it whenever
                // the layout is reapplied.
                _root.anchoredPosition = nameText.rectTransform.anchoredPosition
                                         + new Vector2(0f, heightAboveName);
            }
            _root.sizeDelta = new Vector2(0f, Mathf.Max(iconSize, fontSize + 4f));
        }

        if (_iconLayout != null)
        {
            _iconLayout.preferredWidth = iconSize;
            _iconLayout.preferredHeight = iconSize;
        }

        if (_layout != null) _layout.spacing = spacing;

        if (_famText != null)
        {
            _famText.fontSize = fontSize;
            _famText.color = famColor;
        }

        // Records the values just applied to the UI.
        _appliedHeight = heightAboveName;
        _appliedIconSize = iconSize;
        _appliedSpacing = spacing;
        _appliedFontSize = fontSize;
        _appliedColor = famColor;
    }
}
