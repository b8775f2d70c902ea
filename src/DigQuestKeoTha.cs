using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Gắn vào vùng bắt cú kéo/vuốt: kéo ngang đủ xa theo <see cref="huong"/> rồi nhả là gọi
/// <see cref="khiVuot"/>.
/// </summary>
public class DigQuestKeoTha : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Action khiVuot;

    /// <summary>+1 nếu kéo sang phải, -1 nếu kéo sang trái.</summary>
    public int huong = 1;

    /// <summary>Khoảng cách tối thiểu (tính theo pixel màn hình) phải kéo để coi là vuốt
    /// hợp lệ — bé hơn thì không gọi.</summary>
    public float nguong = 60f;

    private float _daKeo;

    public void OnBeginDrag(PointerEventData e)
    {
        _daKeo = 0f;
    }

    public void OnDrag(PointerEventData e)
    {
        // Only horizontal movement counts, and dragging back subtracts, so the net distance
        // decides.
        _daKeo += e.delta.x;
    }

    public void OnEndDrag(PointerEventData e)
    {
        // Multiplying by huong makes the wanted direction positive, e.g. -80 px with huong = -1
        // gives 80, which reaches 60 and fires.
        if (_daKeo * huong >= nguong) khiVuot?.Invoke();
        _daKeo = 0f;
    }
}
