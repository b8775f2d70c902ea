using UnityEngine;

/// <summary>
/// Thu nhỏ khung khi màn hình không đủ chỗ, để khung và các nút nhô ra ngoài vẫn nằm trọn trong màn hình.
/// Chỉ tính lại khi kích cỡ canvas đổi.
/// </summary>
public class VuaManHinh : MonoBehaviour
{
    public RectTransform canvasRt;

    /// <summary>Kích cỡ khung theo pixel native (neo tâm canvas).</summary>
    public Vector2 co;

    const float LE = 8f; // khoảng cách tối thiểu tới mép, theo pixel native
    const float X_TREN = 68f;  // phần nhô thêm phía trên khung
    const float X_NGANG = 85f; // phần nhô thêm bên phải khung

    Vector2 daTinh; // kích cỡ canvas của lần tính trước
    bool daThu;

    void LateUpdate()
    {
        if (canvasRt == null) return;

        Vector2 a = canvasRt.rect.size;
        // Unchanged or not-yet-laid-out canvases are skipped, so scale is only recomputed on a
        // real size change.
        if (a == daTinh || a.x <= 1 || a.y <= 1) return;
        daTinh = a;

        RectTransform rt = (RectTransform)transform;
        float con = rt.anchoredPosition.y;
        float dot = rt.anchoredPosition.x;

        // nửa màn hình trừ khoảng cách tối thiểu tới mép
        float tran = a.y / 2f - LE;
        float phai = a.x / 2f - LE;

        float dung = 1f;
        // Each ratio is the room on one side divided by the extent needed there. Only the top and
        // right add the overhangs. For example, a 1080-high canvas with con 0 and co.y 900 gives
        // 532/518 ≈ 1.03 on top, so there is no shrink.
        dung = Mathf.Min(dung, (tran + con) / Mathf.Max(1f, co.y / 2f));
        dung = Mathf.Min(dung, (tran - con) / Mathf.Max(1f, co.y / 2f + X_TREN));
        dung = Mathf.Min(dung, (phai - dot) / Mathf.Max(1f, co.x / 2f + X_NGANG));
        dung = Mathf.Min(dung, (phai + dot) / Mathf.Max(1f, co.x / 2f));

        // The 0.4 floor means very small screens can still clip the frame.
        dung = Mathf.Clamp(dung, 0.4f, 1f);
        if (dung < 0.999f)
        {
            transform.localScale = new Vector3(dung, dung, 1f);
            daThu = true;
        }
        else if (daThu)
        {
            transform.localScale = Vector3.one;
            daThu = false;
        }
    }
}
