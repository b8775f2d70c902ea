using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Núm analog ảo để di chuyển, biến thao tác kéo ngón cái thành vector hướng đi.
/// Trên máy tính có thể đi bằng bàn phím.
/// </summary>
public class SVCanDiChuyen : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [Tooltip("Núm tròn di chuyển theo ngón tay.")]
    public RectTransform num;

    [Tooltip("Bán kính kéo tối đa, tính bằng pixel giao diện.")]
    public float banKinh = 70f;

    [Header("Bàn phím (máy tính)")]
    [Tooltip("Cho phép đi bằng W A S D và các phím mũi tên.")]
    public bool choBanPhim = true;

    /// <summary>Hướng đi hiện tại, có độ dài 0‥1.</summary>
    public Vector2 Huong { get; private set; }

    private RectTransform vung;
    private Canvas canvas;
    private Vector2 huongKeo;
    private bool dangKeo;

    private void Awake()
    {
        vung = GetComponent<RectTransform>();
        canvas = GetComponentInParent<Canvas>();
    }

    private void Update()
    {
        // Đang kéo núm thì giữ hướng kéo; không thì đọc bàn phím nếu được phép.
        if (dangKeo)
        {
            // While the stick is held, keyboard input is ignored.
            Huong = huongKeo;
            return;
        }

        if (!choBanPhim)
        {
            Huong = Vector2.zero;
            return;
        }

        // GetAxisRaw has no smoothing. Pressing two keys gives (1,1), length 1.414, which
        // normalizes to about (0.707, 0.707).
        Vector2 pt = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
        // Đi chéo thì chuẩn hóa cho khỏi nhanh hơn đi thẳng.
        Huong = pt.sqrMagnitude > 1f ? pt.normalized : pt;
        // The knob mirrors keyboard movement too, at the same scale as a drag.
        if (num != null) num.anchoredPosition = Huong * banKinh;
    }

    public void OnPointerDown(PointerEventData e)
    {
        dangKeo = true;
        OnDrag(e);
    }

    public void OnDrag(PointerEventData e)
    {
        if (vung == null) return;
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector2 pt;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(vung, e.position, cam, out pt)) return;

        // The knob is kept inside the radius. With banKinh 70, a 140 px drag right gives (1,0).
        Vector2 gioiHan = Vector2.ClampMagnitude(pt, banKinh);
        if (num != null) num.anchoredPosition = gioiHan;
        huongKeo = gioiHan / banKinh;
        Huong = huongKeo;
    }

    public void OnPointerUp(PointerEventData e)
    {
        dangKeo = false;
        // Release zeroes the direction immediately rather than waiting for the next Update.
        huongKeo = Vector2.zero;
        Huong = Vector2.zero;
        if (num != null) num.anchoredPosition = Vector2.zero;
    }
}
