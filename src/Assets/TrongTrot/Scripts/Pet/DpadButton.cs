using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Một nút tay cầm ảo. Mỗi nút tự báo nhấn/nhả tay cho OnScreenDpad ở cha.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class DpadButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    [Tooltip("Hướng của nút này. Lên = (0,1), Xuống = (0,-1), Trái = (-1,0), Phải = (1,0).")]
    public Vector2 direction = Vector2.up;

    private OnScreenDpad pad;

    private void Awake()
    {
        // Looked up once. A button with no OnScreenDpad above it ignores presses, and moving it
        // under another pad later is not picked up.
        pad = GetComponentInParent<OnScreenDpad>();
    }

    public void OnPointerDown(PointerEventData e)
    {
        if (pad != null) pad.Press(this);
    }

    public void OnPointerUp(PointerEventData e)
    {
        if (pad != null) pad.Release(this);
    }

    /// <summary>
    /// Nút bị tắt giữa lúc đang nhấn thì OnPointerUp không chạy; nhả luôn ở đây.
    /// </summary>
    private void OnDisable()
    {
        if (pad != null) pad.Release(this);
    }
}
