using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hiệu ứng tia nắng (sun shaft) ban ngày: 3-5 vệt sáng mỏng rọi chéo từ trên trời,
/// hơi đong đưa & lung linh; tự ẩn giờ đêm.
///
/// Làm sao gắn:
///  • Tạo 1 Empty object, Add Component = SunShaftEffect. Muốn đặt riêng cho map nào thì
///    đặt object trong sub-scene của map đó.
///
/// Màu/độ mờ tia = tham số của hiệu ứng (không phải code-cứng trong shader) → đổi phong cách trong Inspector.
/// </summary>
public class SunShaftEffect : MonoBehaviour
{
    [Header("Số lượng & vùng")]
    [Tooltip("Bao nhiêu tia nắng.")]
    [Label("Số tia")] public int beamCount = 4;
    [Tooltip("Kích thước vùng rải tia (rộng × cao), tâm = vị trí object. Nhìn khung màu trong Scene.")]
    [Label("Kích thước vùng")] public Vector2 areaSize = new Vector2(8f, 6f);

    [Header("Hình tia")]
    [Tooltip("Góc nghiêng của tia (độ). 0 = thẳng đứng, ~25-35 = chéo như nắng xiên.")]
    [Label("Góc nghiêng")] public float angleDeg = 28f;
    [Tooltip("Mỗi tia nghiêng lệch nhau ngẫu nhiên bao nhiêu độ cho tự nhiên.")]
    [Label("Lệch góc ngẫu nhiên")] public float angleJitter = 6f;
    [Label("Bề rộng tia")] public float beamWidth = 0.7f;
    [Label("Chiều dài tia")] public float beamLength = 5f;
    [Tooltip("Màu tia (trắng ngả vàng ấm).")]
    [Label("Màu tia")] public Color color = new Color(1f, 0.96f, 0.78f);
    [Tooltip("Độ sáng/đục tia. Để vừa phải cho mờ ảo, đừng đặc.")]
    [Label("Độ đục", 0f, 1f)] public float alpha = 0.16f;
    [Tooltip("Thứ tự vẽ. Cao để tia nổi trên cảnh.")]
    [Label("Thứ tự vẽ")] public int sortingOrder = 85;

    [Header("Lung linh & đong đưa")]
    [Tooltip("Tốc độ sáng-mờ nhấp nháy dịu.")]
    [Label("Tốc độ lung linh")] public float shimmerSpeed = 0.8f;
    [Tooltip("Biên độ đong đưa (độ). Tia lắc nhẹ như gió lay tán lá.")]
    [Label("Biên độ đong đưa")] public float swayDegrees = 2.5f;
    [Label("Tốc độ đong đưa")] public float swaySpeed = 0.5f;

    [Header("Giờ ban ngày (theo giờ game)")]
    [Tooltip("Bật = lúc nào cũng hiện (tiện xem thử). Tắt = chỉ hiện ban ngày.")]
    [Label("Luôn hiện")] public bool alwaysOn = true;
    [Label("Giờ bắt đầu ngày")] public int dayStartHour = 7;
    [Label("Giờ kết thúc ngày")] public int dayEndHour = 18;
    [Label("Tốc độ hiện/tan")] public float fadeSpeed = 0.5f;

    // Cụm tia đang sống (tạo lúc Start)
    readonly List<Beam> beams = new List<Beam>();

    // Độ hiện chung của cả cụm (0 = ẩn, 1 = đầy)
    float groupAlpha;

    class Beam
    {
        public Transform tf;
        public SpriteRenderer sr;
        public float baseAngle;
        public float phase;
    }

    void Start()
    {
        // Beams are built once. Later changes to count, area, size, angle or sortingOrder only
        // affect new objects. Color and alpha are read every frame.
        for (int i = 0; i < beamCount; i++) beams.Add(CreateBeam(i));
    }

    // Tạo 1 tia: sprite gradient dọc (dựng theo code, không cần texture ngoài), rọi chéo từ trên xuống.
    Beam CreateBeam(int index)
    {
        Beam b = new Beam();
        GameObject go = new GameObject("SunShaft_" + index);
        go.transform.SetParent(transform, false);
        b.sr = go.AddComponent<SpriteRenderer>();
        b.sr.sprite = GetBeam();
        // Starts fully transparent so the group fade in Update brings it in.
        b.sr.color = new Color(color.r, color.g, color.b, 0f);
        b.sr.sortingOrder = sortingOrder;
        b.tf = go.transform;
        // The sprite is 128 px at 32 px per unit, i.e. 4 units tall and 1 unit wide. A beamLength
        // of 5 gives scale y 1.25, and beamWidth is used as-is.
        b.tf.localScale = new Vector3(beamWidth, beamLength / 4f, 1f); // sprite cao 128 = 4*1m
        Vector2 c = new Vector2(transform.position.x, transform.position.y);
        float x = c.x + Random.Range(-areaSize.x * 0.5f, areaSize.x * 0.5f);
        // Every beam starts on the top edge of the area. With the sprite pivot at its top, the
        // beam hangs downward from there.
        float y = c.y + areaSize.y * 0.5f;
        b.tf.position = new Vector3(x, y, 0f);
        b.baseAngle = angleDeg + Random.Range(-angleJitter, angleJitter);
        // A random phase keeps shimmer and sway out of step between beams.
        b.phase = Random.Range(0f, 100f);
        b.tf.rotation = Quaternion.Euler(0, 0, b.baseAngle);
        return b;
    }

    void Update()
    {
        // Ngoài chế độ chơi: hiện đầy. Khi chơi: theo ngày/đêm.
        float target;
        if (!Application.isPlaying) target = 1f;
        else target = EffectsSettings.Enabled && (alwaysOn || IsDay()) ? 1f : 0f;
        // Fades at fadeSpeed per second. At 0.5, going from hidden to full takes 2 s.
        groupAlpha = Mathf.MoveTowards(groupAlpha, target, fadeSpeed * Time.deltaTime);

        float t = Time.time;
        for (int i = 0; i < beams.Count; i++)
        {
            Beam b = beams[i];
            if (b.tf == null) continue;

            // Lung linh: nhịp sáng giao động nhẹ quanh 65-100%, lệch pha giữa các tia
            float shim = 0.65f + 0.35f * (Mathf.Sin(t * shimmerSpeed + b.phase) + 1f) * 0.5f;
            // shim runs from 0.65 to 1.0. With alpha 0.16, a beam's opacity swings between about
            // 0.10 and 0.16 times groupAlpha.
            float a = groupAlpha * alpha * shim;
            Color col = color;
            col.a = a;
            b.sr.color = col;

            // Đong đưa: lắc nhẹ góc nghiêng quanh baseline
            float sway = Mathf.Sin(t * swaySpeed + b.phase) * swayDegrees;
            b.tf.rotation = Quaternion.Euler(0, 0, b.baseAngle + sway);

            // Tắt hẳn renderer khi đêm để khỏi tốn
            bool show = groupAlpha > 0.001f;
            // Renderers are switched off once the group has faded below 0.001, and set only when
            // the state changes.
            if (b.sr.enabled != show) b.sr.enabled = show;
        }
    }

    bool IsDay()
    {
        if (TimeManager.Instance == null) return false;
        int h = TimeManager.Instance.currentHour.Value;
        // Equal start and end hours give an empty day, so the effect never shows unless alwaysOn
        // is set. A start of 20 and end of 5 means hours 20–23 and 0–4.
        if (dayStartHour <= dayEndHour) return h >= dayStartHour && h < dayEndHour;
        return h >= dayStartHour || h < dayEndHour; // ngày vượt nửa đêm
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(color.r, color.g, color.b, 0.7f);
        Gizmos.DrawWireCube(new Vector3(transform.position.x, transform.position.y, 0f),
            new Vector3(areaSize.x, areaSize.y, 0.01f));
    }

    // ============================================================
    //  SPRITE GRADIENT TIA — dựng 1 lần, dùng chung
    // ============================================================

    static Sprite beamSprite;

    /// <summary>Sprite tia: ngang mịn sin (sáng giữa, viền 2 cạnh mờ dần), dọc mờ dần xuống đáy.</summary>
    static Sprite GetBeam()
    {
        // Built once and shared by every instance, scene and beam.
        if (beamSprite != null) return beamSprite;
        Texture2D tx = new Texture2D(32, 128, TextureFormat.RGBA32, false);
        tx.filterMode = FilterMode.Bilinear; tx.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[32 * 128];
        for (int y = 0; y < 128; y++)
        {
            // Alpha grows linearly from 0 on the bottom row to full on the top row.
            float v = y / 127f; // 0 = đáy (hướng lan tỏa xuống đất), 1 = ngọn (nguồn sáng)
            for (int x = 0; x < 32; x++)
            {
                float h = Mathf.Sin(Mathf.PI * (x + 0.5f) / 32f); // 0 ở rìa → 1 giữa
                // sin² across the width makes the edges near 0 and the center 1. Multiplying by v
                // fades the bottom.
                float a = h * h * v;                              // đáy mờ + viền mềm
                px[y * 32 + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tx.SetPixels(px); tx.Apply();
        // The pivot sits at the top center, so the beam rotates and sways around its top.
        beamSprite = Sprite.Create(tx, new Rect(0, 0, 32, 128), new Vector2(0.5f, 1f), 32f); // pivot 0.5,1 (đỉnh giữa tia)
        return beamSprite;
    }
}
