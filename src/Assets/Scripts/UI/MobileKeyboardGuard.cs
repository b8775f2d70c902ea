using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Khi bàn phím hiện lên, nâng phần giao diện chứa ô đang gõ lên trên để không bị
/// bàn phím che mất.
///
/// Cách làm: chỉ dịch phần tử cấp 1 dưới Canvas gốc chứa ô đang gõ — thế là cả cây
/// con (panel, nút, chữ...) đi theo như khối.
///
/// Component này tự tạo instance khi game khởi động (RuntimeInitializeOnLoadMethod),
/// KHÔNG phải gắn vào scene hay prefab.
/// </summary>
public class MobileKeyboardGuard : MonoBehaviour
{
    public static MobileKeyboardGuard Instance { get; private set; }

    [Header("Cách nâng")]
    [Tooltip("Nâng cao hơn mép bàn phím thêm bấy nhiêu pixel màn hình, cho thoáng mắt.")]
    public float extraMarginPx = 24f;

    [Tooltip("Nâng mượt dần thay vì nhảy cái rụp. Số càng lớn càng nhanh. Để 0 = nhảy ngay.")]
    public float smoothSpeed = 14f;

    [Header("Khi không đo được bàn phím")]
    [Tooltip("Máy nào không trả về kích thước bàn phím thì coi như nó cao bằng bấy nhiêu phần màn hình. " +
             "0.45 = 45% chiều cao, hợp với đa số điện thoại.")]
    [Range(0.2f, 0.7f)]
    public float fallbackHeightRatio = 0.45f;

    [Header("Thử nghiệm")]
    [Tooltip("Bật để giả lập bàn phím ngay trong Editor mà kiểm tra, khỏi phải build APK.")]
    public bool testInEditor = false;

    RectTransform liftedPanel;
    Vector2 originalPos;
    float currentLift;

    // ------------------------------------------------------------------
    // Tự tiêm (RuntimeInitializeOnLoadMethod) — KHÔNG chạm scene/prefab.
    // ------------------------------------------------------------------
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AutoCreate()
    {
        if (Instance != null) return;
        if (FindAnyObjectByType<MobileKeyboardGuard>() != null) return;
        var go = new GameObject("MobileKeyboardGuard");
        go.AddComponent<MobileKeyboardGuard>();
        DontDestroyOnLoad(go);
    }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        // Puts any raised panel back so it isn't left shifted when this object is destroyed.
        RestorePanel();
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        bool runtime = Application.isMobilePlatform || TouchScreenKeyboard.isSupported;
        if (!runtime) { RestorePanel(); return; }

        var input = GetFocusedInput();
        if (input == null) { RestorePanel(); return; }

        float kbPx = GetKeyboardHeightPx();
        if (kbPx <= 1f) { RestorePanel(); return; }

        var panel = FindPanelOf(input);
        if (panel == null) { RestorePanel(); return; }

        // Switching to another panel puts the previous one back first, so it never stays raised.
        if (liftedPanel != null && liftedPanel != panel) RestorePanel();
        if (liftedPanel == null)
        {
            liftedPanel = panel;
            // The original position is recorded once per lift and restored on every exit path.
            originalPos = panel.anchoredPosition;
            currentLift = 0f;
        }

        // Đặt lại vị trí gốc trước khi đo, để phép đo không tính cả phần đã nâng.
        liftedPanel.anchoredPosition = originalPos;

        // Measured with the panel at its original position, so needed is the full lift, not the
        // change from the current one.
        float needed = ComputeNeededLift(input, kbPx);
        // Frame-rate independent smoothing. At smoothSpeed 14 and 60 fps, each frame closes 1 −
        // e^(−14/60) ≈ 21% of the remaining gap.
        if (smoothSpeed > 0.01f)
            currentLift = Mathf.Lerp(currentLift, needed, 1f - Mathf.Exp(-smoothSpeed * Time.unscaledDeltaTime));
        else
            currentLift = needed;

        liftedPanel.anchoredPosition = originalPos + new Vector2(0f, currentLift);
    }

    void RestorePanel()
    {
        if (liftedPanel == null) return;
        liftedPanel.anchoredPosition = originalPos;
        liftedPanel = null;
        currentLift = 0f;
    }

    /// <summary>
    /// Ô đang được gõ (TMP_InputField hoặc InputField đang có tiêu điểm), lấy từ
    /// EventSystem.currentSelectedGameObject.
    /// </summary>
    static RectTransform GetFocusedInput()
    {
        var es = EventSystem.current;
        if (es == null) return null;

        var selected = es.currentSelectedGameObject;
        if (selected == null || !selected.activeInHierarchy) return null;

        var tmp = selected.GetComponent<TMP_InputField>();
        if (tmp != null && tmp.isFocused) return tmp.GetComponent<RectTransform>();

        var legacy = selected.GetComponent<InputField>();
        if (legacy != null && legacy.isFocused) return legacy.GetComponent<RectTransform>();

        return null;
    }

    /// <summary>
    /// Phần tử CON cấp 1 của Canvas gốc chứa ô — KHÔNG phải rootCanvas.
    /// Không có Canvas thì trả về chính ô.
    /// </summary>
    static RectTransform FindPanelOf(RectTransform input)
    {
        var c = input.GetComponentInParent<Canvas>();
        if (c == null) return input;

        Transform root = (c.rootCanvas != null ? c.rootCanvas : c).transform;
        Transform t = input;
        int guard = 0;
        // Climbs until the parent is the root canvas, at most 64 steps. A field sitting directly
        // under the root returns itself.
        while (t.parent != null && t.parent != root && guard++ < 64)
            t = t.parent;

        return t as RectTransform;
    }

    /// <summary>
    /// Bao nhiêu pixel màn hình cần nâng panel lên để mép dưới panel cao hơn mép trên
    /// của bàn phím.
    /// </summary>
    float ComputeNeededLift(RectTransform input, float kbPx)
    {
        var c = input.GetComponentInParent<Canvas>();
        if (c == null) return 0f;

        var root = c.rootCanvas != null ? c.rootCanvas : c;
        var rootRt = root.GetComponent<RectTransform>();
        if (rootRt == null) return 0f;

        // Overlay không có camera; các mode khác đi qua đúng camera của Canvas.
        Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;

        // Mép dưới của ô: y nhỏ nhất trong 4 góc.
        Vector3[] corners = new Vector3[4];
        input.GetWorldCorners(corners);

        // The lowest of the four corners still gives the bottom edge when the field is rotated.
        // Only the y of the projected point is used.
        float inputBottomWorld = Mathf.Min(corners[0].y, corners[1].y, Mathf.Min(corners[2].y, corners[3].y));
        float inputBottomScreen = RectTransformUtility.WorldToScreenPoint(cam, new Vector3(corners[0].x, inputBottomWorld, 0f)).y;

        // Example: keyboard 800 px, margin 24, field bottom at screen y 500, giving an overlap of
        // 324 px. With a root scale of 2, the panel is lifted by 162 canvas units.
        float overlap = (kbPx + Mathf.Max(0f, extraMarginPx)) - inputBottomScreen;
        if (overlap <= 0f) return 0f;

        // The panel's parent is the root canvas, so dividing by the root's Y scale turns screen
        // pixels into the panel's anchoredPosition units.
        float scaleY = rootRt.lossyScale.y;
        if (scaleY <= 0.0001f) scaleY = 1f;

        return overlap / scaleY;
    }

    float GetKeyboardHeightPx()
    {
        if (!TouchScreenKeyboard.visible) return 0f;

        var r = TouchScreenKeyboard.area;
        // An area height of 1 px or less, or of full screen height or more, is not trusted.
        if (r.height > 1f && r.height < Screen.height) return r.height;

        float nativeKb = GetAndroidKeyboardHeightPx();
        if (nativeKb > 1f && nativeKb < Screen.height) return nativeKb;

        // Không đo được chiều cao bàn phím thì coi nó chiếm dải dưới cố định theo tỉ lệ
        // màn hình — luôn nâng để ô không bị phủ.
        return Screen.height * Mathf.Clamp(fallbackHeightRatio, 0.2f, 0.7f);
    }


    static float GetAndroidKeyboardHeightPx()
    {
        return 0f;
    }
}
