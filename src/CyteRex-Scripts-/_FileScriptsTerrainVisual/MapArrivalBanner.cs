using System.Collections;
using UnityEngine;

/// <summary>
/// Bảng chào MAP: bay xuống mượt, mờ dần, đứng yên cho người ta đọc, rồi mờ
/// trở lại và bay lên.
/// </summary>
public class MapArrivalBanner : MonoBehaviour
{
    public static MapArrivalBanner Instance;

    [Header("Kéo sẵn từ scene vào đây — để trống thì code tự dựng lúc chạy")]
    [Tooltip("Khung ngoài cùng của bảng. Đây là ô QUYẾT ĐỊNH: có nó thì code không dựng lại gì cả.")]
    [SerializeField] private RectTransform khung;
    [Tooltip("CanvasGroup trên chính khung đó — dùng để mờ dần lúc hiện và lúc tan.")]
    [SerializeField] private CanvasGroup nhom;
    [Tooltip("Chữ TÊN MAP (dòng lớn ở trên).")]
    [SerializeField] private TMPro.TextMeshProUGUI txtTen;
    [Tooltip("Chữ MÔ TẢ + DANH SÁCH NGƯỜI trong map (dòng nhỏ ở dưới).")]
    [SerializeField] private TMPro.TextMeshProUGUI txtNguoi;
    [Tooltip("Vạch màu trang trí. Không bắt buộc, xoá đi cũng được.")]
    [SerializeField] private UnityEngine.UI.Image vach;

    [Header("Nhịp chạy")]
    [Tooltip("Trượt từ ngoài màn hình xuống mất mấy giây.")]
    [SerializeField] private float giayTruot  = 0.45f;
    [Tooltip("Đứng yên cho người ta đọc mấy giây.")]
    [SerializeField] private float giayGiu    = 2.9f;
    [Tooltip("Mờ dần rồi bay lên mất mấy giây.")]
    [SerializeField] private float giayTan    = 0.7f;
    [Tooltip("Lúc tan thì nhích lên bao nhiêu pixel.")]
    [SerializeField] private float bayLenKhiTan = 26f;

    private Coroutine dangChay;
    /// <summary>
    /// This is the resting y for the code-built banner, which is anchored to the top centre: 22 px
    /// below the top edge. Dung overwrites it with the scene position when Khung is assigned.
    /// </summary>
    private float lechNghi = -22f;
    private const float CAO_BANG = 96f;
    private const float RONG_BANG = 460f;

    // ─────────────────────────────────────────────────────────────────────
    public static MapArrivalBanner DamBaoCo()
    {
        // AddComponent runs Awake straight away, so the banner is built and hidden before this
        // returns.
        if (Instance != null) return Instance;
        var g = new GameObject("MapArrivalBanner");
        Instance = g.AddComponent<MapArrivalBanner>();
        return Instance;
    }

    void Awake()
    {
        // Only one banner lives across scenes; a later copy destroys itself.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // DontDestroyOnLoad only works on a root object, hence the detach.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        // Building comes first so that An has khung and nhom to hide.
        Dung();
        An();
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// Ưu tiên nhận ô KÉO SẴN từ scene thay vì dựng lại bằng code.
    /// Gắn Khung thì đủ (code chỉ lo lấy CanvasGroup và vị trí nghỉ);
    /// thiếu Khung thì dựng hẳn một bảng mới trên canvas.
    /// </summary>
    void Dung()
    {
        if (khung != null)
        {
            if (nhom == null) nhom = khung.GetComponent<CanvasGroup>();
            if (nhom == null) nhom = khung.gameObject.AddComponent<CanvasGroup>();
            // The banner never blocks clicks to the UI underneath.
            nhom.blocksRaycasts = false;
            // bay từ đúng vị trí gắn trong scene chứ không hardcode, nên chỉnh
            // vị trí trong Inspector là đời sống hiện theo đó luôn.
            lechNghi = khung.anchoredPosition.y;
            if (txtTen == null || txtNguoi == null)
                Debug.LogWarning("[BangChaoMap] Đã kéo Khung vào nhưng còn thiếu Txt Ten hoặc Txt Nguoi -> bảng sẽ hiện mà không có chữ.");
            return;
        }

        var canvas = PvpUiUtil.GetCanvas().transform;
        var go = new GameObject("BangChaoMap", typeof(RectTransform));
        go.transform.SetParent(canvas, false);
        khung = go.GetComponent<RectTransform>();
        khung.anchorMin = new Vector2(0.5f, 1f);
        khung.anchorMax = new Vector2(0.5f, 1f);
        // With the pivot and anchor both at the top, anchoredPosition.y is the offset of the
        // banner's top edge from the screen's top edge.
        khung.pivot     = new Vector2(0.5f, 1f);
        khung.sizeDelta = new Vector2(RONG_BANG, CAO_BANG);

        nhom = go.AddComponent<CanvasGroup>();
        nhom.blocksRaycasts = false;

        // ── nền ────────────────────────────────────────────────────────────
        var nen = go.AddComponent<UnityEngine.UI.Image>();
        nen.color = new Color(0.06f, 0.07f, 0.10f, 0.88f);
        nen.raycastTarget = false;

        vach = PvpUiUtil.Anh(go.transform, "Vach",
            new Vector2(0f, -46f), new Vector2(RONG_BANG, 3f), new Color(1f, 0.82f, 0.40f));

        // ── 2 dòng chữ ─────────────────────────────────────────────────────
        txtTen = PvpUiUtil.Label(go.transform, "", 24f, new Color(1f, 0.88f, 0.55f),
            new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(RONG_BANG - 30f, 32f),
            TMPro.TextAlignmentOptions.Center, true);

        txtNguoi = PvpUiUtil.Label(go.transform, "", 13.5f, new Color(0.82f, 0.87f, 0.94f),
            new Vector2(0.5f, 1f), new Vector2(0f, -50f), new Vector2(RONG_BANG - 30f, 40f),
            TMPro.TextAlignmentOptions.Top, false);
        txtNguoi.textWrappingMode = TMPro.TextWrappingModes.Normal;
    }

    void An()
    {
        if (nhom != null) nhom.alpha = 0f;
        if (khung != null) khung.gameObject.SetActive(false);
    }

    // ─────────────────────────────────────────────────────────────────────
    /// <summary>Gọi lúc bản đồ thay đổi: hiện tên map, mô tả và những người
    /// đang có mặt.</summary>
    public void Hien(string tenScene, string[] tenNguoiKhac)
    {
        if (khung == null) return;
        // Máy có tắt hiệu ứng thì KHÔNG hiện — bảng này vẫn là một thứ
        // tự nhúc nhích hiện ra, nên gom vào cùng công tắc với rung màn và
        // nhấp nháy nhân vật.
        if (!EffectsSettings.Enabled) return;
        if (txtTen == null || txtNguoi == null) return;

        string ten  = TenMap.Hien(tenScene);
        string moTa = TenMap.MoTa(tenScene);
        txtTen.text = ten;

        // A null list counts as nobody else being present.
        int n = tenNguoiKhac != null ? tenNguoiKhac.Length : 0;
        if (n == 0)
        {
            txtNguoi.text = string.IsNullOrEmpty(moTa) ? "<color=#8B97A3>Chỉ có bạn ở đây.</color>"
                                                       : $"<color=#8B97A3>{moTa}</color>\n<color=#8B97A3>Chỉ có bạn ở đây.</color>";
        }
        else
        {
            // tối đa 5 cái tên cho vừa 2 dòng, dư thì "và N người nữa" chứ đừng
            // để chữ tràn khỏi bảng.
            int hien = Mathf.Min(n, 5);
            string ds = string.Join(", ", tenNguoiKhac, 0, hien);
            if (n > hien) ds += $" và {n - hien} người nữa";
            txtNguoi.text = $"<color=#7CFF9A>{n} người đang ở đây:</color> {ds}";
        }

        // A new call stops the running animation so two coroutines don't fight over position and
        // alpha. It restarts from off-screen.
        if (dangChay != null) StopCoroutine(dangChay);
        dangChay = StartCoroutine(ChayHieuUng());
    }

    IEnumerator ChayHieuUng()
    {
        khung.gameObject.SetActive(true);
        float x = khung.anchoredPosition.x;
        // Xuất phát cao hơn chiều cao khung thêm 40px để bắt đầu khuất khỏi
        // mép trên màn hình.
        float caoNgoai = khung.rect.height + 40f;

        float t = 0f;
        while (t < giayTruot)
        {
            t += Time.deltaTime;
            // The clamp stops the last frame overshooting k = 1. When giayTruot is 0 or less the
            // loop never runs.
            float k = Mathf.Clamp01(t / giayTruot);
            // bay XUỐNG ở nhịp "nảy nhẹ" — nhìn khác cái trượt đều một tẹo
            float kEase = NayRa(k);
            khung.anchoredPosition = new Vector2(x, Mathf.Lerp(caoNgoai, lechNghi, kEase));
            nhom.alpha = k;
            yield return null;
        }
        // The banner is snapped to rest explicitly, which also covers the case where the slide
        // loop was skipped.
        khung.anchoredPosition = new Vector2(x, lechNghi);
        nhom.alpha = 1f;

        // WaitForSeconds and Time.deltaTime both follow Time.timeScale, so at timeScale 0 the
        // banner freezes on screen.
        yield return new WaitForSeconds(giayGiu);

        t = 0f;
        while (t < giayTan)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / giayTan);
            khung.anchoredPosition = new Vector2(x, Mathf.Lerp(lechNghi, lechNghi + bayLenKhiTan, k));
            nhom.alpha = 1f - k;
            yield return null;
        }

        // An hides the banner and resets alpha to 0. Clearing dangChay means the next Hien won't
        // stop a coroutine that has already finished.
        An();
        dangChay = null;
    }

    /// <summary>Nảy rồi dừng (easeOutBack rút gọn) — cho cái "bay xuống" có thần.</summary>
    static float NayRa(float k)
    {
        // 1.70158 is the usual easeOutBack overshoot. NayRa(0) = 0 and NayRa(1) = 1, and in
        // between it goes past 1, so the banner dips below its rest position and settles back.
        const float s = 1.70158f;
        float m = k - 1f;
        return 1f + (s + 1f) * m * m * m + s * m * m;
    }
}
