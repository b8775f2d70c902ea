using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Bản đồ có thể phóng và kéo:
///   • KÉO         → dời bản đồ (chỉ tính là kéo khi con trỏ đi quá NGUONG_KEO).
///   • LĂN         → phóng to/nhỏ quanh con trỏ.
///   • HAI NGÓN    → pinch phóng quanh tâm hai ngón.
///   • BẤM (không kéo) → báo khiCham với toạ độ 0..1 trên nội dung.
/// </summary>
public class BanDoKeoPhong : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IScrollHandler
{
    /// <summary>Zoom tối thiểu: 1 là vừa khung (không được thu nhỏ hơn khung).</summary>
    public const float PHONG_MIN = 1f;
    /// <summary>Zoom tối đa.</summary>
    public const float PHONG_MAX = 8f;

    /// <summary>Quãng con trỏ phải đi (px) mới phân biệt KÉO với BẤM.</summary>
    private const float NGUONG_KEO = 12f;

    public RectTransform noiDung;
    public System.Action<Vector2> khiCham; // tham số: toạ độ 0..1 trên nội dung (dùng khi KHÔNG kéo)
    /// <summary>Báo bàn vẽ đổi khung/zoom để vẽ lại cho vừa.</summary>
    public System.Action khiDoi;

    /// <summary>Phóng hiện tại: KHÔNG thu được nhỏ hơn vừa khung (1.0), 2.0 là to gấp đôi.</summary>
    public float Phong { get; private set; } = 1f;

    private RectTransform khung;
    private Vector2 diemXuong;
    private bool dangKeo;
    private float khoangChumTruoc;

    private void Awake()
    {
        khung = (RectTransform)transform;
    }

    // ----- Phóng & ghim -----------------------------------------------------------

    private Vector2 CoKhung => khung.rect.size;

    /// <summary>Phóng tới <paramref name="moi"/>, GIỮ NGUYÊN điểm dưới <paramref name="tamKhung"/> (toạ độ cục bộ của khung).</summary>
    public void PhongToi(float moi, Vector2 tamKhung)
    {
        moi = Mathf.Clamp(moi, PHONG_MIN, PHONG_MAX);
        // Returns early when the clamp leaves the zoom unchanged (already at PHONG_MIN or
        // PHONG_MAX), so khiDoi does not fire for nothing.
        if (Mathf.Approximately(moi, Phong)) return;
        Vector2 viTri = noiDung.anchoredPosition;
        // Keeps the content point under tamKhung fixed while zooming. For example, going from
        // Phong 1 to 2 with tamKhung.x = 100 and viTri.x = 0 gives viTri.x = 100 - 100 * 2 = -100.
        viTri = tamKhung - (tamKhung - viTri) * (moi / Phong);
        Phong = moi;
        // The size must be updated before KepPan, because KepPan's limits depend on the new Phong.
        noiDung.sizeDelta = CoKhung * Phong;
        noiDung.anchoredPosition = KepPan(viTri);
        khiDoi?.Invoke();
    }

    /// <summary>Đưa điểm <paramref name="chuanHoa"/> (0..1 trên nội dung) về giữa khung, phóng ít nhất <paramref name="phongToiThieu"/>.</summary>
    public void DuaVeGiua(Vector2 chuanHoa, float phongToiThieu)
    {
        Phong = Mathf.Clamp(Mathf.Max(Phong, phongToiThieu), PHONG_MIN, PHONG_MAX);
        noiDung.sizeDelta = CoKhung * Phong;
        Vector2 co = noiDung.sizeDelta;
        // This is the offset of the target point from the content centre. For example, chuanHoa.x
        // = 0.75 on an 800-wide content gives lech.x = 200, so the content shifts by -200.
        Vector2 lech = new Vector2((chuanHoa.x - 0.5f) * co.x, (chuanHoa.y - 0.5f) * co.y);
        noiDung.anchoredPosition = KepPan(-lech);
        khiDoi?.Invoke();
    }

    /// <summary>Giữ nội dung luôn phủ kín khung (không lộ nền ra ngoài).</summary>
    private Vector2 KepPan(Vector2 p)
    {
        // The allowed pan is half the overflow on each side. A 400-wide frame at Phong 2 gives
        // du.x = 200. At Phong 1, du is zero, so the content is locked in place.
        Vector2 du = (CoKhung * Phong - CoKhung) * 0.5f;
        return new Vector2(Mathf.Clamp(p.x, -du.x, du.x), Mathf.Clamp(p.y, -du.y, du.y));
    }

    private bool DiemTrongKhung(Vector2 manHinh, out Vector2 lp)
    {
        // A null camera gives the right conversion for a Screen Space Overlay canvas.
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(khung, manHinh, null, out lp);
    }

    // ----- Lăn & pinch ------------------------------------------------------------

    public void OnScroll(PointerEventData e)
    {
        if (!DiemTrongKhung(e.position, out Vector2 tam)) return;
        // 1.25 and 0.8 are reciprocals, so one notch in and one notch out returns to the same
        // zoom.
        float heSo = e.scrollDelta.y > 0f ? 1.25f : 0.8f;
        PhongToi(Phong * heSo, tam);
    }

    private void Update()
    {
        if (Input.touchCount != 2)
        {
            // Resetting here means a new pinch never divides by a distance left over from an
            // earlier pinch.
            khoangChumTruoc = 0f;
            return;
        }

        Touch ngon0 = Input.GetTouch(0);
        Touch ngon1 = Input.GetTouch(1);
        Vector2 giua = (ngon0.position + ngon1.position) * 0.5f;
        // ScreenPointToLocalPointInRectangle can return true for points outside the rect, so
        // Contains is needed to ignore pinches centred outside the frame.
        if (!DiemTrongKhung(giua, out Vector2 tam) || !khung.rect.Contains(tam))
        {
            khoangChumTruoc = 0f;
            return;
        }

        float khoang = Vector2.Distance(ngon0.position, ngon1.position);
        // On the first pinch frame this only records the distance. The > 1 check also avoids
        // dividing by a near-zero distance.
        if (khoangChumTruoc > 1f) PhongToi(Phong * (khoang / khoangChumTruoc), tam);
        khoangChumTruoc = khoang;
        // Setting this means lifting the fingers after a pinch is not reported as a tap.
        dangKeo = true;
    }

    // ----- Kéo & bấm --------------------------------------------------------------

    public void OnPointerDown(PointerEventData e)
    {
        diemXuong = e.position;
        dangKeo = false;
    }

    public void OnDrag(PointerEventData e)
    {
        // With two fingers down, Update handles the pinch, so dragging is ignored here.
        if (Input.touchCount >= 2) return;
        if (!dangKeo && (e.position - diemXuong).magnitude < NGUONG_KEO) return;
        dangKeo = true;

        Canvas canvas = khung.GetComponentInParent<Canvas>();
        float tiLe = canvas != null ? canvas.scaleFactor : 1f;
        // e.delta is in screen pixels. Dividing by the canvas scaleFactor converts it to
        // anchoredPosition units, and Max guards against a zero factor.
        noiDung.anchoredPosition = KepPan(noiDung.anchoredPosition + e.delta / Mathf.Max(0.01f, tiLe));
        khiDoi?.Invoke();
    }

    public void OnPointerUp(PointerEventData e)
    {
        // Releasing after a drag or pinch is not a tap. dangKeo is cleared here so the next press
        // starts fresh.
        if (dangKeo || Input.touchCount >= 2)
        {
            dangKeo = false;
            return;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(noiDung, e.position, null, out Vector2 lp)) return;
        Vector2 co = noiDung.rect.size;
        // lp is relative to noiDung's pivot. Adding 0.5 maps it to 0..1 when that pivot is the
        // centre.
        khiCham?.Invoke(new Vector2(lp.x / co.x + 0.5f, lp.y / co.y + 0.5f));
    }
}
