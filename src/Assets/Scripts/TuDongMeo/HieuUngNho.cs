using UnityEngine;

/// <summary>
/// Vệt đuôi TrailRenderer cho đạn / chiêu bay. Tự hết khi object bị xoá.
/// </summary>
public static class VetBay
{
    static Material vatLieu;

    /// <summary>Gắn TrailRenderer vào object đang bay; tự hết khi object bị Destroy (vệt tự biến).</summary>
    public static void Gan(GameObject go, Color mau, float rong = 0.12f, float giay = 0.16f, int thuTu = 59)
    {
        if (go == null || Application.isBatchMode || !EffectsSettings.Enabled ||
            !CauHinhHieuUng.Lay().batVetBay || go.GetComponent<TrailRenderer>() != null) return;
        if (vatLieu == null)
        {
            // Sprites/Default: shader sprite có sẵn, nhận màu của TrailRenderer.
            Shader s = Shader.Find("Sprites/Default");
            if (s == null) return;
            // One material is shared by every trail and kept for the whole session.
            vatLieu = new Material(s) { name = "VetBay" };
        }
        TrailRenderer tr = go.AddComponent<TrailRenderer>();
        tr.sharedMaterial = vatLieu;
        tr.time = giay;
        tr.startWidth = rong;
        tr.endWidth = 0f;
        tr.startColor = new Color(mau.r, mau.g, mau.b, mau.a * 0.85f);
        tr.endColor = new Color(mau.r, mau.g, mau.b, 0f);
        tr.numCapVertices = 2;
        tr.minVertexDistance = 0.05f;
        tr.sortingOrder = thuTu;
        tr.alignment = LineAlignment.TransformZ;
    }
}

/// <summary>
/// Vệt chém vòng cung (LineRenderer): dải mỏng quét theo góc;
/// gọi MỘT LẦN lúc bắt đầu đòn. Tự xoá sau 0.2s.
/// </summary>
public class VetChem : MonoBehaviour
{
    const int DIEM = 14;
    const float GIAY = 0.2f;
    LineRenderer l;
    float t0;
    Color mau;

    /// <summary>tam: tâm vòng cung. huong: mặt chém. gocQuet tính bằng độ.</summary>
    public static void Ve(Vector2 tam, Vector2 huong, float banKinh, float gocQuet, Color mau)
    {
        if (Application.isBatchMode || !EffectsSettings.Enabled || !CauHinhHieuUng.Lay().batVetBay) return;
        // A near-zero direction gives no meaningful angle, and a tiny radius gives no visible arc.
        if (huong.sqrMagnitude < 1e-4f || banKinh <= 0.05f) return;
        GameObject go = new GameObject("VetChem");
        VetChem v = go.AddComponent<VetChem>();
        v.mau = mau;
        v.l = go.AddComponent<LineRenderer>();
        Shader s = Shader.Find("Sprites/Default");  // xem ghi chú VetBay.vatLieu
        // Each slash owns its material, which Update destroys together with the object.
        if (s != null) v.l.sharedMaterial = new Material(s);
        v.l.positionCount = DIEM;
        v.l.useWorldSpace = true;
        v.l.sortingOrder = 61;
        v.l.numCapVertices = 2;
        v.l.widthCurve = new AnimationCurve(
            new Keyframe(0f, 0.02f), new Keyframe(0.6f, 0.22f), new Keyframe(1f, 0.04f));
        float goc = Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg;
        // The full sweep is clamped to 40..200 degrees. For 90 degrees facing +x, the 14 points
        // run from -45 to +45 in steps of about 6.9 degrees.
        float nua = Mathf.Clamp(gocQuet, 40f, 200f);
        float r = banKinh * 0.85f;
        for (int i = 0; i < DIEM; i++)
        {
            float a = (goc - nua / 2f + nua * i / (DIEM - 1)) * Mathf.Deg2Rad;
            v.l.SetPosition(i, new Vector3(tam.x + Mathf.Cos(a) * r, tam.y + Mathf.Sin(a) * r, 0));
        }
        v.t0 = Time.time;
    }

    void Update()
    {
        float x = (Time.time - t0) / GIAY;
        // The per-slash material must be destroyed explicitly, because destroying the object does
        // not free it.
        if (x >= 1f) { if (l != null && l.sharedMaterial != null) Destroy(l.sharedMaterial); Destroy(gameObject); return; }
        // Both ends fade linearly. At 0.1 s the white end has alpha 0.45 and the coloured end
        // 0.35.
        Color sang = new Color(1, 1, 1, (1f - x) * 0.9f);
        Color mo = new Color(mau.r, mau.g, mau.b, (1f - x) * 0.7f);
        l.startColor = mo; l.endColor = sang;  // LineRenderer đầu/đuôi đúng bằng 2 đầu mảng
    }
}

/// <summary>
/// Rung máy ảnh, mức rung chặn trong khoảng 0..0.6.
/// </summary>
public static class RungManHinh
{
    static CameraFollow cam;

    public static void Rung(float manh, float giay = 0.25f)
    {
        if (Application.isBatchMode || !CauHinhHieuUng.Lay().batRungManHinh) return;
        // The camera is cached and searched again only after the cached one has been destroyed.
        if (cam == null) cam = Object.FindFirstObjectByType<CameraFollow>();
        if (cam == null) return;
        cam.Shake(Mathf.Clamp(manh, 0f, 0.6f), giay);
    }

    /// <summary>Rung chỉ khi diem nằm gần nhân vật; xa thì giảm rồi thôi.</summary>
    public static void RungNeuGan(Vector3 diem, float banKinh, float manhToiDa)
    {
        PlayerStats me = PlayerStats.Instance;
        if (me == null) return;
        float d = Vector2.Distance(me.transform.position, diem);
        if (d > banKinh) return;
        // Strength falls linearly to 40% at the edge. With radius 5, distance 2.5 and max 0.5, the
        // result is 0.5 × 0.7 = 0.35.
        Rung(manhToiDa * (1f - d / banKinh * 0.6f), 0.25f);
    }
}
