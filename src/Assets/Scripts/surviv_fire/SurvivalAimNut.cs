using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Một nút kỹ năng: kéo để nhắm, nhả thì báo số nút và hướng qua KhiNha.</summary>
public class SVNutKyNang : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>Số của nút, gửi kèm khi nhả.</summary>
    public int o;
    /// <summary>
    /// Receives the button number o and the final direction, which is zero for a quick tap.
    /// </summary>
    public Action<int, Vector2> KhiNha;

    [Tooltip("Bán kính vùng kéo, tính bằng pixel giao diện.")]
    public float banKinh = 90f;

    [Tooltip("Kéo ngắn hơn mức này thì coi như bấm nhanh, không phải nhắm.")]
    public float nguongNham = 16f;

    private RectTransform vung;
    private Canvas canvas;

    /// <summary>Đang kéo hay không — true là phải hiện tia ngắm.</summary>
    public bool DangNham { get; private set; }

    /// <summary>Hướng đang kéo tới, có độ dài 0‥1.</summary>
    public Vector2 HuongNham { get; private set; }

    private void Awake()
    {
        vung = GetComponent<RectTransform>();
        canvas = GetComponentInParent<Canvas>();
    }

    public void OnPointerDown(PointerEventData e)
    {
        DangNham = true;
        // Cleared first, so a press whose point fails conversion still reports zero.
        HuongNham = Vector2.zero;
        OnDrag(e);
    }

    public void OnDrag(PointerEventData e)
    {
        if (vung == null) return;
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector2 cuc;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(vung, e.position, cam, out cuc)) return;
        if (cuc.magnitude < nguongNham) { HuongNham = Vector2.zero; return; }
        // With banKinh 90, a 45 px drag gives length 0.5. Anything beyond 90 px is capped at 1.
        HuongNham = cuc.normalized * Mathf.Clamp01(cuc.magnitude / banKinh);
    }

    public void OnPointerUp(PointerEventData e)
    {
        DangNham = false;
        // Nhả mới báo — bấm nhanh thì HuongNham = 0.
        KhiNha?.Invoke(o, HuongNham);
        // Cleared only after KhiNha has read it.
        HuongNham = Vector2.zero;
    }
}
