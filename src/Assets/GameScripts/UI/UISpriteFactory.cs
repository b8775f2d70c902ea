using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bộ tạo sprite phục vụ giao diện, dựng hoàn toàn từ code.
///
/// Tạo được từ code nên không chạm vào file tài nguyên (không rủi ro vỡ
/// meta/GUID khi sửa tay định dạng YAML của asset).
/// </summary>
public static class UISpriteFactory
{
    // Bán kính bo góc và kích thước texture (pixel).
    private const int RADIUS = 16;
    private const int SIZE   = 48;

    private static Sprite roundedCache;

    /// <summary>
    /// Nền bo tròn góc, dùng chung cho mọi chỗ cần nền đồng bộ.
    /// Là sprite 9 lát nên co giãn THEO KÍCH THƯỚC Ô, các góc không bị bóp méo.
    /// </summary>
    public static Sprite RoundedBackground()
    {
        // Built lazily once and shared. The Unity null check also rebuilds it if the sprite was
        // destroyed.
        if (roundedCache == null) roundedCache = BuildRounded(SIZE, RADIUS);
        return roundedCache;
    }

    private static Sprite BuildRounded(int size, int radius)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // Kept out of scene saves and out of asset unloading, since nothing else references it.
        tex.hideFlags = HideFlags.HideAndDontSave;

        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float a = Coverage(x + 0.5f, y + 0.5f, size, radius);
                byte alpha = (byte)Mathf.RoundToInt(a * 255f);
                // RGB luôn là trắng, phần màu do Image.color tô lên kiểu Tinted
                px[y * size + x] = new Color32(255, 255, 255, alpha);
            }
        }
        tex.SetPixels32(px);
        // No mipmaps. The second argument makes the texture non-readable and frees its CPU copy.
        tex.Apply(false, true);

        // Viền 9 lát = đúng bán kính góc; phần giữa co giãn,
        // góc giữ nguyên kích thước.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
    }

    /// <summary>
    /// Tỉ lệ pixel nằm trong khung bo góc, có khử răng cưa 1 pixel ở mép cung.
    /// Khoảng cách đo từ tâm cung góc tới tâm pixel, nên mép mượt, không bậc thang.
    /// </summary>
    private static float Coverage(float px, float py, int size, int radius)
    {
        // Clamping to the inner square finds the nearest arc centre. Pixels beside a straight edge
        // get dx or dy of 0.
        float cx = Mathf.Clamp(px, radius, size - radius);
        float cy = Mathf.Clamp(py, radius, size - radius);
        float dx = px - cx, dy = py - cy;
        float dist = Mathf.Sqrt(dx * dx + dy * dy) - radius;
        // Example at size 48, radius 16: pixel (0.5, 24) gives dist -0.5, alpha 1. Corner pixel
        // (0.5, 0.5) gives dist ≈ 5.9, alpha 0.
        return Mathf.Clamp01(0.5f - dist);
    }
}
