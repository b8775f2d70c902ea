using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Biểu đồ vẽ đường nối theo một dãy số trên chính giao diện, không dùng thư viện ngoài.
///
/// Cách dùng: tạo một GameObject phía trên Image nền của bảng rồi gắn script này.
/// Giao diện dựa trên Canvas nên cũng chạy đúng trên điện thoại.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public class UILineChart : MaskableGraphic
{
    [Tooltip("Độ dày đường kẻ (pixel).")]
    public float lineThickness = 3f;
    public Color upColor   = new Color(0.35f, 0.85f, 0.45f);
    public Color downColor = new Color(0.90f, 0.35f, 0.35f);
    public Color flatColor = new Color(0.75f, 0.78f, 0.85f);

    private float[] values;

    protected override void Awake()
    {
        base.Awake();
        // The chart never catches clicks meant for the panel underneath.
        raycastTarget = false;
    }

    /// <summary>Đặt dãy số cần vẽ rồi yêu cầu giao diện vẽ lại.</summary>
    public void SetData(float[] data)
    {
        values = data;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Fewer than two points make no segment. This also keeps n - 1 below from being 0.
        if (values == null || values.Length < 2) return;

        Rect r = GetPixelAdjustedRect();

        // Tìm biên độ dao động
        float min = float.MaxValue;
        float max = float.MinValue;
        foreach (var v in values)
        {
            if (v < min) min = v;
            if (v > max) max = v;
        }
        // The floor stops division by zero when all values are equal.
        float range = Mathf.Max(0.0001f, max - min);
        bool flat = (max - min) < 0.001f; // gần như đi ngang

        // Colour compares last with first: [3, 5, 2] draws down, [3, 1, 4] draws up, equal ends
        // draw up.
        Color32 col = flat ? (Color32)flatColor : (values[values.Length - 1] >= values[0] ? (Color32)upColor : (Color32)downColor);
        // RGB comes from the trend colour. Alpha follows Graphic.color so fades still apply.
        col.a = (byte)Mathf.RoundToInt(color.a * 255f);

        int n = values.Length;
        // Example: width 300 with 4 points puts them 100 px apart.
        float stepX = r.width / (n - 1);
        float half = lineThickness * 0.5f;

        // Vẽ từng đoạn nối
        Vector2 prev = Vector2.zero;
        for (int i = 0; i < n; i++)
        {
            float x = r.xMin + stepX * i;
            // giá trị thấp nhất nằm dưới đáy khu vẽ
            float t = flat ? 0.5f : (values[i] - min) / range;
            float y = r.yMin + t * r.height;
            Vector2 cur = new Vector2(x, y);
            if (i > 0) AddSegment(vh, prev, cur, half, col);
            prev = cur;
        }
    }

    /// <summary>Thêm một hình chữ nhật mảnh nối hai điểm.</summary>
    private void AddSegment(VertexHelper vh, Vector2 a, Vector2 b, float half, Color32 col)
    {
        Vector2 dir = b - a;
        float len = dir.magnitude;
        // Zero-length segments are skipped rather than normalising a zero vector.
        if (len < 0.0001f) return;
        dir /= len;
        // Offsetting half the thickness each way along the normal gives a band lineThickness wide.
        Vector2 normal = new Vector2(-dir.y, dir.x);
        Vector2 off = normal * half;

        int idx = vh.currentVertCount;
        // 4 đỉnh của đoạn thẳng
        UIVertex v0 = UIVertex.simpleVert; v0.color = col; v0.position = a - off;
        UIVertex v1 = UIVertex.simpleVert; v1.color = col; v1.position = a + off;
        UIVertex v2 = UIVertex.simpleVert; v2.color = col; v2.position = b + off;
        UIVertex v3 = UIVertex.simpleVert; v3.color = col; v3.position = b - off;

        vh.AddVert(v0); vh.AddVert(v1); vh.AddVert(v2); vh.AddVert(v3);
        // Two triangles, v0-v1-v2 and v2-v3-v0, cover the quad.
        vh.AddTriangle(idx, idx + 1, idx + 2);
        vh.AddTriangle(idx + 2, idx + 3, idx);
    }
}
