using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Phím ảo 4 hướng. Cộng hướng của các nút đang giữ rồi đẩy vào PlayerInput.
/// Dpad chỉ nhận Press/Release từ các nút DpadButton.
/// </summary>
public class OnScreenDpad : MonoBehaviour
{
    readonly HashSet<DpadButton> pressed = new HashSet<DpadButton>();

    public void Press(DpadButton b)   { pressed.Add(b); }
    public void Release(DpadButton b) { pressed.Remove(b); }

    void Update()
    {
        Vector2 v = Vector2.zero;
        // Opposite buttons cancel each other out.
        foreach (DpadButton b in pressed) if (b != null) v += b.direction;
        // Diagonals are capped at length 1. For example, (1,1) has length 1.414 and becomes
        // (0.707,0.707).
        if (v.sqrMagnitude > 1f) v = v.normalized;
        if (PlayerInput.Instance != null) PlayerInput.Instance.SetDpad(v);
    }

    void OnDisable()
    {
        // This stops movement from sticking when the Release events are lost while the object is
        // disabled.
        pressed.Clear();
        if (PlayerInput.Instance != null) PlayerInput.Instance.SetDpad(Vector2.zero);
    }
}
