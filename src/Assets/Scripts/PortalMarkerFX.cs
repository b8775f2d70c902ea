using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Thêm hiệu ứng động cho các dấu hiệu chuyển map, vốn chỉ là tile đặt trong Tilemap.
/// Đính vào cùng GameObject có Tilemap (ví dụ Tilemap_WallGround), mỗi tile được duyệt thành
/// một dấu hiệu riêng biệt chứ không chuyển động theo nhau.
///
/// Hiệu ứng gồm 3 lớp:
///  1. Bay lên xuống nhè nhẹ, gợi cảm giác treo lơ lửng.
///  2. Sáng tối đều theo nhịp sin.
///  3. Vòng ánh sáng nở từ tâm ra ngoài rồi mờ dần, lặp lại nhiều tầng lệch pha để không bị ngừng nhịp.
///
/// Cách dùng:
///  1. Gắn script này vào GameObject có Tilemap chứa tile cổng.
///  2. Để nguyên hoặc kéo sprite vào ô Override Sprite nếu muốn thay hình.
///  3. Bật/tắt các nhóm hiệu ứng theo mong muốn, chỉnh tốc độ và cường độ rồi bấm Play.
/// </summary>
[RequireComponent(typeof(Tilemap))]
public class PortalMarkerFX : MonoBehaviour
{
    [Header("Ảnh dấu hiệu")]
    [Tooltip("Để trống = dùng luôn ảnh của tile bạn đã vẽ. Kéo ảnh khác vào đây nếu muốn thay.")]
    public Sprite overrideSprite;

    [Tooltip("Ẩn Tilemap gốc đi, chỉ hiện bản có hiệu ứng.\n"
        + "Tắt ô này thì tile gốc vẫn nằm im tại chỗ, dấu hiệu động sẽ chồng lên trên.")]
    public bool hideOriginalTilemap = true;

    [Tooltip("Thứ tự vẽ. Để số lớn cho dấu hiệu nổi trên cỏ cây.")]
    public int sortingOrder = 50;

    [Header("Bay lên xuống")]
    [Tooltip("Bay lên cao bao nhiêu (đơn vị thế giới).")]
    public float bobHeight = 0.18f;
    [Tooltip("Số nhịp bay mỗi giây.")]
    public float bobSpeed = 1.6f;

    [Header("Sáng tối theo nhịp")]
    [Tooltip("Lúc mờ nhất còn bao nhiêu phần độ đậm. 1 = không mờ đi chút nào.")]
    [Range(0f, 1f)]
    public float minAlpha = 0.55f;
    [Tooltip("Phóng to thêm bao nhiêu phần lúc sáng nhất. 0 = không phóng.")]
    public float pulseScale = 0.12f;

    [Header("Vòng sáng lan toả")]
    public bool enableRipple = true;
    [Tooltip("Đẩy vòng sáng xuống thấp hơn dấu hiệu bao nhiêu (đơn vị thế giới).\n"
        + "Số ÂM là xuống dưới, số DƯƠNG là lên trên. Đặt hơi thấp trông như vòng sáng nằm dưới chân cổng, dấu hiệu nổi lên trên nó.")]
    public Vector2 rippleOffset = new Vector2(0f, -0.22f);
    [Tooltip("Màu vòng sáng. Nên lấy màu gần với dấu hiệu cho hợp mắt.")]
    public Color rippleColor = new Color(0.45f, 0.85f, 1f, 0.85f);
    [Tooltip("Vòng sáng nở to tới cỡ nào rồi tan.")]
    public float rippleMaxScale = 1.9f;
    [Tooltip("Một vòng sáng sống bao lâu (giây).")]
    public float rippleDuration = 1.8f;
    [Tooltip("Số vòng chạy lệch pha nhau. 2 vòng nhìn liên tục hơn 1 vòng.")]
    [Range(1, 3)]
    public int rippleCount = 2;

    private static Sprite sharedRingSprite;
    private readonly List<Marker> markers = new List<Marker>();

    private void Start()
    {
        var tilemap = GetComponent<Tilemap>();
        if (tilemap == null) return;
        BuildMarkers(tilemap);

        // The original tilemap is hidden only when at least one marker was built, so an empty
        // tilemap stays visible.
        if (hideOriginalTilemap && markers.Count > 0)
        {
            var renderer = GetComponent<TilemapRenderer>();
            if (renderer != null) renderer.enabled = false;
        }
    }

    private void BuildMarkers(Tilemap tilemap)
    {
        // This shrinks cellBounds to painted cells, so the scan skips stale empty area.
        tilemap.CompressBounds();
        BoundsInt bounds = tilemap.cellBounds;
        int index = 0;
        foreach (var pos in bounds.allPositionsWithin)
        {
            if (!tilemap.HasTile(pos)) continue;
            Sprite sprite = overrideSprite != null ? overrideSprite : tilemap.GetSprite(pos);
            // A tile with no sprite is skipped unless overrideSprite is set. index only advances
            // for markers actually built.
            if (sprite == null) continue;
            Vector3 worldPos = tilemap.GetCellCenterWorld(pos);
            markers.Add(CreateMarker(sprite, worldPos, index++));
        }

        if (markers.Count == 0)
            Debug.LogWarning($"[PortalMarkerFX] Tilemap '{name}' chưa có ô nào được vẽ tile, nên không tạo được hiệu ứng nào.");
        else
            Debug.Log($"[PortalMarkerFX] Đã tạo hiệu ứng cho {markers.Count} điểm chuyển map.");
    }

    private Marker CreateMarker(Sprite sprite, Vector3 worldPos, int index)
    {
        var m = new Marker();
        m.basePos = worldPos;
        // Phase is measured in cycles, since both the bob and the ripple add it before period
        // scaling. Neighbouring markers are 0.7 cycle apart.
        m.phase = index * 0.7f; // lệch pha để các ô không đập cùng một nhịp

        GameObject signObj = new GameObject($"PortalSign_{index}");
        // The marker is parented first and then given a world position, so it lands on the cell
        // centre whatever the parent's transform.
        signObj.transform.SetParent(transform, false);
        signObj.transform.position = worldPos;
        m.signSr = signObj.AddComponent<SpriteRenderer>();
        m.signSr.sprite = sprite;
        m.signSr.sortingOrder = sortingOrder;

        var tmRenderer = GetComponent<TilemapRenderer>();
        if (tmRenderer != null)
            m.signSr.sortingLayerID = tmRenderer.sortingLayerID;

        m.sign = signObj.transform;

        // When ripples are off or rippleCount is 0, ripples stays null, and Update checks for
        // that.
        if (enableRipple && rippleCount > 0)
        {
            m.ripples = new Transform[rippleCount];
            m.rippleSrs = new SpriteRenderer[rippleCount];
            Vector3 ringPos = worldPos + new Vector3(rippleOffset.x, rippleOffset.y, 0f);
            for (int r = 0; r < rippleCount; r++)
            {
                GameObject ringObj = new GameObject($"PortalRipple_{index}_{r}");
                ringObj.transform.SetParent(transform, false);
                ringObj.transform.position = ringPos;
                var sr = ringObj.AddComponent<SpriteRenderer>();
                sr.sprite = GetRingSprite();
                sr.color = rippleColor;
                // One below the sign, so the rings draw beneath it.
                sr.sortingOrder = sortingOrder - 1;
                if (tmRenderer != null)
                    sr.sortingLayerID = tmRenderer.sortingLayerID;
                m.ripples[r] = ringObj.transform;
                m.rippleSrs[r] = sr;
            }
        }

        return m;
    }

    private void Update()
    {
        float now = Time.time;
        for (int i = 0; i < markers.Count; i++)
        {
            var m = markers[i];
            if (m.sign == null) continue;

            // 1) Bay lên xuống theo sin.
            float wave = Mathf.Sin((now * bobSpeed + m.phase) * Mathf.PI * 2f);
            // basePos is a world position, so the sign stays pinned to the cell centre captured at
            // Start.
            m.sign.position = m.basePos + new Vector3(0f, wave * bobHeight, 0f);

            // 2) Sáng tối + phóng nhẹ theo cùng nhịp (wave từ -1..1 đổi thành 0..1).
            float t01 = (wave + 1f) * 0.5f;
            if (m.signSr != null)
            {
                Color c = m.signSr.color;
                c.a = Mathf.Lerp(minAlpha, 1f, t01);
                m.signSr.color = c;
            }
            // With pulseScale 0.12 the scale runs from 1 to 1.12. It is largest and most opaque at
            // the top of the bob.
            float s = 1f + pulseScale * t01;
            m.sign.localScale = new Vector3(s, s, 1f);

            // 3) Các vòng ánh sáng nở ra từ tâm, mỗi vòng một pha để luôn liên tục.
            if (m.ripples != null)
            {
                for (int r = 0; r < m.ripples.Length; r++)
                {
                    if (m.ripples[r] == null) continue;
                    // r / count spreads the rings evenly over one cycle. With 2 rings they are
                    // half a cycle apart.
                    float pRaw = (float)r / m.ripples.Length;
                    // Duration is floored at 0.1 s to avoid dividing by zero.
                    float p = Mathf.Repeat(now / Mathf.Max(0.1f, rippleDuration) + pRaw + m.phase, 1f);
                    float rs = Mathf.Lerp(0.2f, rippleMaxScale, p);
                    m.ripples[r].localScale = new Vector3(rs, rs, 1f);
                    if (m.rippleSrs[r] != null)
                    {
                        // Alpha ramps in over the first quarter of the cycle and then falls with
                        // (1 - p). At p 0.25 with the default colour that is 0.85 × 0.75 ≈ 0.64.
                        Color c = rippleColor;
                        c.a = rippleColor.a * (1f - p) * Mathf.Clamp01(p * 4f); // mờ dần về cuối đời vòng
                        m.rippleSrs[r].color = c;
                    }
                }
            }
        }
    }

    private static Sprite GetRingSprite()
    {
        if (sharedRingSprite != null) return sharedRingSprite;

        const int size = 128;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        Vector2 center = new Vector2(size / 2f, size / 2f);
        Color[] cols = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The distance is divided by the full size, so 0.5 reaches the edge midpoints. The
                // ring fills 0.36 to 0.5.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / size;
                // Vành: chỉ sáng trong khoảng 0.36..0.5, phần trong và ngoài vành trong suốt.
                float band;
                if (d > 0.5f || d < 0.36f)
                {
                    band = 0f;
                }
                else
                {
                    // Độ sáng cao nhất ở giữa vành, mờ dần về hai mép.
                    float peak = 0.43f;
                    float halfWidth = 0.5f - peak;
                    // Half width is 0.07. The band is 1 at d 0.43 and 0 at 0.36 and 0.5, for
                    // example 0.5 at d 0.395.
                    band = 1f - Mathf.Abs(d - peak) / halfWidth;
                    band = Mathf.Clamp01(band);
                }
                cols[y * size + x] = new Color(1f, 1f, 1f, band);
            }
        }
        tex.SetPixels(cols);
        tex.Apply();

        // 128 pixels at 128 per unit give a one-unit sprite, so a ring's localScale equals its
        // diameter in parent units. The sprite is cached and shared by every instance.
        sharedRingSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 128f);
        return sharedRingSprite;
    }

    /// <summary>
    /// Per-tile state. ripples and rippleSrs are parallel arrays and are null when ripples are off.
    /// </summary>
    private class Marker
    {
        public Transform sign;
        public SpriteRenderer signSr;
        public Vector3 basePos;
        public float phase;
        public Transform[] ripples;
        public SpriteRenderer[] rippleSrs;
    }
}
