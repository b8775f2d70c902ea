using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Cần ảo đa hướng cho màn hình cảm ứng.
///
/// Đẩy thẳng vector -1..1 vào <see cref="PlayerInput.SetJoystick"/>. Gắn vào Background (ảnh tròn nền to)
/// và kéo lên Handle (tròn nhỏ). Khi kéo xa hơn radius thì tay cầm bị ghim ở mép.
///
/// Dùng IPointerDownHandler/IDragHandler/IPointerUpHandler của Unity.
/// </summary>
public class OnScreenJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [Tooltip("Vòng tròn TO (nền). Kéo trong phạm vi này.")]
    public RectTransform background;
    [Tooltip("Vòng tròn NHỎ (nắm) di chuyển theo ngón tay.")]
    public RectTransform handle;
    [Tooltip("Bán kính kéo tối đa (pixel). Thường bằng nửa bề rộng vòng nền.")]
    public float radius = 90f;

    void Awake()
    {
        // Without an assigned background, this object's own RectTransform is used.
        if (background == null) background = transform as RectTransform;
    }

    /// <summary>
    /// A press moves the handle straight away, without waiting for the first drag.
    /// </summary>
    public void OnPointerDown(PointerEventData e) { OnDrag(e); }

    public void OnDrag(PointerEventData e)
    {
        if (background == null) return;
        // toạ độ cục bộ của Background (đặt anchor giữa để (0,0) là tâm)
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            background, e.position, e.pressEventCamera, out Vector2 local);
        // The handle stays inside the radius, so dragging past the edge pins it there.
        Vector2 clamped = Vector2.ClampMagnitude(local, radius);
        if (handle != null) handle.anchoredPosition = clamped;
        // Max(1, radius) avoids dividing by zero. With radius 90, local (45,0) gives (0.5,0), and
        // local (180,0) is clamped to (90,0) and gives (1,0).
        Vector2 n = clamped / Mathf.Max(1f, radius);   // 0..1, chuẩn hoá theo bán kính
        if (PlayerInput.Instance != null) PlayerInput.Instance.SetJoystick(n);
    }

    public void OnPointerUp(PointerEventData e)
    {
        if (handle != null) handle.anchoredPosition = Vector2.zero;   // lò xo về tâm
        if (PlayerInput.Instance != null) PlayerInput.Instance.SetJoystick(Vector2.zero);
    }

    // Bảo hiểm: nếu GameObject bị tắt giữa lúc kéo thì xoá hướng đang kẹt.
    void OnDisable()
    {
        if (handle != null) handle.anchoredPosition = Vector2.zero;
        if (PlayerInput.Instance != null) PlayerInput.Instance.SetJoystick(Vector2.zero);
    }
}
