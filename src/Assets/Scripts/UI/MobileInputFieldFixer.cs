using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Làm TextMeshPro InputField dùng được trên điện thoại, gồm hai phần tách rời:
///   1. THANH NHÁY + BÔI ĐEN  — không liên quan tới bàn phím, LUÔN áp dụng ở mọi nền tảng.
///   2. Xử lý bàn phím OS (bỏ chọn ô khi bàn phím đóng) — chỉ khi IsMobileLike().
///
/// ĐƯỢC KHỞI TẠO TỰ ĐỘNG (RuntimeInitializeOnLoadMethod), KHÔNG CẦN GẮN VÀO SCENE,
/// và sống qua các lần đổi scene (DontDestroyOnLoad).
/// </summary>
public class MobileInputFieldFixer : MonoBehaviour
{
    public static MobileInputFieldFixer Instance { get; private set; }

    [Header("Chế độ soạn thảo")]
    [Tooltip("BẬT = Unity tự vẽ ô nhập và con nháy, chạm được vào giữa chữ để đặt con trỏ.\n" +
             "Đây là thứ chữa được lỗi 'không thấy thanh nháy' và 'xoá không hết'.\n\n" +
             "⚠ Nếu gõ tiếng Việt có dấu bị lỗi trên một số bàn phím, hãy TẮT ô này rồi thử lại — " +
             "khi tắt thì mất con nháy nhưng bộ gõ dấu chắc chắn hoạt động.")]
    public bool hideMobileInput = true;

    [Header("Thanh nháy & bôi đen")]
    [Tooltip("Bề dày con nháy, tính bằng ĐƠN VỊ CANVAS (không phải pixel màn hình).\n" +
             "Cả 38 ô nhập trong dự án đang để 1 — trên điện thoại 1 đơn vị chỉ ~1.4 pixel thật, " +
             "mắt thường không thấy. Để 5 là vừa đẹp, muốn đậm nữa thì tăng tiếp.")]
    public int caretWidth = 5;

    [Tooltip("Số lần nháy mỗi giây. 0 = đứng yên không nháy.")]
    public float caretBlinkRate = 1.5f;

    public Color caretColor = new Color(1f, 1f, 1f, 1f);
    public Color selectionColor = new Color(0.40f, 0.65f, 1f, 0.55f);

    [Header("Quét ô nhập")]
    [Tooltip("Cứ bấy nhiêu giây quét lại một lượt để bắt các ô nhập mới xuất hiện " +
             "(bảng vừa mở, UI dựng lúc chạy...).")]
    public float rescanInterval = 2f;

    [Tooltip("TẮT = lấy lại tiêu điểm thì GIỮ NGUYÊN chữ cũ, con trỏ về cuối.\n" +
             "BẬT = bôi đen hết, gõ một phím là mất sạch (rất dễ mất chữ trên điện thoại).")]
    public bool focusSelectAll = false;

    [Header("Thử nghiệm")]
    [Tooltip("Giả lập phần XỬ LÝ BÀN PHÍM của điện thoại ngay trong Editor (bỏ chọn ô khi " +
             "bàn phím đóng)." +
             " Phần con nháy thì LUÔN áp ở mọi nền tảng, không cần bật ô này.")]
    public bool simulateMobileInEditor = false;

    [Header("Bàn phím điện thoại")]
    [Tooltip("Vừa chạm vào ô thì bỏ qua mọi lần bàn phím nhấp nháy trong bấy nhiêu giây.")]
    public float choMoBanPhim = 0.8f;

    [Tooltip("Bàn phím phải ẩn LIÊN TỤC bấy nhiêu giây mới tính là đã đóng.")]
    public float anLienTuc = 0.35f;

    float rescanTimer;
    bool keyboardWasVisible;

    // Theo dõi ô nhập đang được trỏ và thời điểm bàn phím ẩn đi.
    readonly System.Collections.Generic.HashSet<int> configured = new System.Collections.Generic.HashSet<int>();
    TMP_InputField oDangTheoDoi;
    float lucBatDauChon;   // thời điểm vừa trỏ vào ô — hết khoảng chờ này mới được phép ẩn
    float anTuLuc = -1f;   // <0 = bàn phím đang hiện
    bool daTungHien;       // bàn phím đã từng được bật cho ô này

    // ------------------------------------------------------------------
    // Tự tiêm (RuntimeInitializeOnLoadMethod) — KHÔNG chạm scene/prefab.
    // ------------------------------------------------------------------
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AutoCreate()
    {
        if (Instance != null) return;
        // An instance already placed in a scene handles DontDestroyOnLoad and the singleton in its
        // own Awake.
        if (FindAnyObjectByType<MobileInputFieldFixer>() != null) return;
        var go = new GameObject("MobileInputFieldFixer");
        go.AddComponent<MobileInputFieldFixer>();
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
        // DontDestroyOnLoad only applies to root objects, so the object is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()  { SceneManager.sceneLoaded += OnSceneLoaded; }
    void OnDisable() { SceneManager.sceneLoaded -= OnSceneLoaded; }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Fields in a newly loaded scene are configured at once rather than on the next rescan.
    /// </summary>
    void OnSceneLoaded(Scene s, LoadSceneMode m) { ScanAndConfigure(); }
    void Start()  { ScanAndConfigure(); }

    void Update()
    {
        // Unscaled time keeps rescans running while timeScale is 0.
        rescanTimer -= Time.unscaledDeltaTime;
        if (rescanTimer <= 0f)
        {
            // Floored at 0.5 s because FindObjectsByType walks every loaded object, and an
            // interval of zero or below would rescan every frame.
            rescanTimer = Mathf.Max(0.5f, rescanInterval);
            ScanAndConfigure();
        }

        // Nhánh con nháy: ô vừa được trỏ mà chưa cấu hình thì cấu hình NGAY mỗi frame,
        // mọi nền tảng. KHÔNG gói vào IsMobileLike().
        ConfigureFocusedNow();

        if (IsMobileLike())
        {
            HandleKeyboardClosed();
        }
    }

    /// <summary>Ô đang được trỏ mà chưa cấu hình thì cấu hình luôn, khỏi đợi lượt quét sau.</summary>
    void ConfigureFocusedNow()
    {
        var es = EventSystem.current;
        if (es == null || es.currentSelectedGameObject == null) return;
        var input = es.currentSelectedGameObject.GetComponent<TMP_InputField>();
        if (input == null) return;
        int id = input.GetInstanceID();
        // The id set is shared with ScanAndConfigure, so a field is configured once while its id
        // stays in the set. Inspector changes made later don't reach fields that are already
        // configured.
        if (configured.Contains(id)) return;
        configured.Add(id);
        Configure(input);
    }

    bool IsMobileLike()
    {
        return Application.isMobilePlatform
                   || (TouchScreenKeyboard.isSupported && simulateMobileInEditor)
                   || TouchScreenKeyboard.isSupported;
    }

    /// <summary>
    /// NHÁNH BÀN PHÍM – chỉ chạy dưới cổng IsMobileLike(). Khi bàn phím của ô đang
    /// gõ đã đóng (theo trạng thái TouchScreenKeyboard, hoặc ẩn liên tục đủ lâu)
    /// thì bỏ chọn ô đó.
    /// </summary>
    void HandleKeyboardClosed()
    {
        var es = EventSystem.current;
        var selected = es != null ? es.currentSelectedGameObject : null;
        var input = selected != null ? selected.GetComponent<TMP_InputField>() : null;
        // Unscaled time keeps the keyboard timers running while the game is paused.
        float now = Time.unscaledTime;
        bool kbVisible = TouchScreenKeyboard.visible;

        // Không trỏ vào ô nào: quên ô cũ đi, để lần trỏ sau được tính như mới.
        if (input == null)
        {
            oDangTheoDoi = null;
            anTuLuc = -1f;
            keyboardWasVisible = kbVisible;
            return;
        }

        // A newly selected field restarts the grace period and forgets that an earlier field's
        // keyboard was seen.
        if (input != oDangTheoDoi)
        {
            oDangTheoDoi = input;
            lucBatDauChon = now;
            anTuLuc = -1f;
            daTungHien = false;
        }

        // Any visible frame resets the hide timer, so only an unbroken hidden stretch counts.
        if (kbVisible) { daTungHien = true; anTuLuc = -1f; }
        else if (anTuLuc < 0f) anTuLuc = now;

        // For choMoBanPhim seconds after a field is selected (0.8 s by default), neither close
        // signal deselects it. The keyboard can flicker hidden and visible while it opens.
        bool quaGiaiDoanChon = (now - lucBatDauChon) >= choMoBanPhim;

        // Bàn phím của ô báo đã xong / huỷ / mất tiêu điểm.
        var kb = input.touchScreenKeyboard;
        // A keyboard reporting Canceled, Done or LostFocus counts as closed straight away, with no
        // anLienTuc wait.
        bool theoUnityAn = kb != null
                           && (kb.status == TouchScreenKeyboard.Status.Canceled
                               || kb.status == TouchScreenKeyboard.Status.Done
                               || kb.status == TouchScreenKeyboard.Status.LostFocus);

        // Counts as closed only if the keyboard showed at least once for this field and has then
        // stayed hidden for anLienTuc seconds without a break. With the default of 0.35, that is
        // 0.35 s of continuous hiding. A field whose keyboard never appeared is never deselected
        // by this rule.
        bool boBanPhimTrong = daTungHien && anTuLuc >= 0f && (now - anTuLuc) >= anLienTuc;

        if (quaGiaiDoanChon && (theoUnityAn || boBanPhimTrong))
        {
            // es is non-null here because input was taken from its selection. Clearing the
            // selection also makes the next frame take the input == null branch.
            input.DeactivateInputField(false);
            es.SetSelectedGameObject(null);
            oDangTheoDoi = null;
            anTuLuc = -1f;
        }

        keyboardWasVisible = kbVisible;
    }

    public void ScanAndConfigure()
    {
        var all = FindObjectsByType<TMP_InputField>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var f in all)
        {
            if (f == null) continue;
            int id = f.GetInstanceID();
            if (configured.Contains(id)) continue;
            configured.Add(id);
            Configure(f);
        }
        // Past 512 ids the set is emptied, so ids of destroyed fields don't pile up. The next scan
        // then reconfigures every field still present with the same settings.
        if (configured.Count > 512) configured.Clear();
    }

    void Configure(TMP_InputField f)
    {
        // Off mobile-like platforms shouldHideMobileInput is left at each field's own value.
        if (IsMobileLike())
            f.shouldHideMobileInput = hideMobileInput;

        f.onFocusSelectAll = focusSelectAll;
        f.resetOnDeActivation = false;
        f.caretWidth = Mathf.Max(1, caretWidth);
        f.caretBlinkRate = Mathf.Max(0f, caretBlinkRate);
        f.customCaretColor = true;            // ← BẮT BUỘC bật, nếu không màu dưới đây vô hiệu
        f.caretColor = caretColor;
        f.selectionColor = selectionColor;
    }
}
