using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Cụm hồn ma trôi LƠ LỬNG trong production (sảnh ma / lối vào / cuối nhà ma).
/// KHÔNG cần script phụ/prefab: script tự vẽ. Mỗi con = hồn trắng xanh
/// (đầu mái vòm + thân váy ráng tản nhẹ, không viền — giống bóng), ĐẦU LUÔN Ở TRÊN,
/// đuôi nghiêng/đung đưa mềm; trôi lơ lửng bập bênh + phe phẩy + thở + bung sáng vào đêm.
///
/// Dựng: tạo object rỗng → gắn script → đặt TÂM đúng chỗ → chỉnh KÍCH THƯỚC VÙNG
/// (2 biến) để nổi trên đường; còn lại chỉnh số lượng/màu/cỡ/tốc độ trên Inspector.
/// Chỉ hiện giờ đêm (19h–5h giờ game).
/// </summary>
public class WillOWispEffect : MonoBehaviour
{
    [Header("Số lượng & vùng bay")]
    [Tooltip("Bao nhiêu hồn ma (ít thôi cho ma mị).")]
    [Label("Số lượng")] public int count = 3;
    [Tooltip("Kích thước vùng chúng lơ lửng (rộng × cao), tâm = vị trí object. Nhìn khung màu trong Scene.")]
    [Label("Kích thước vùng")] public Vector2 areaSize = new Vector2(8f, 5f);

    [Header("Màu & độ sáng")]
    [Tooltip("Màu hồn ma (xanh lục nhợt / xanh lam lạnh là ghê nhất).")]
    [Label("Màu")] public Color color = new Color(0.5f, 0.95f, 0.7f);
    [Tooltip("Cỡ hồn ma.")]
    [Label("Cỡ hồn ma")] public float wispSize = 0.7f;
    [Label("Bán kính vòng sáng")] public float lightRadius = 2f;
    [Label("Độ sáng")] public float lightIntensity = 0.9f;
    [Label("Thứ tự vẽ")] public int sortingOrder = 38;

    [Header("Chuyển động")]
    [Tooltip("Tốc độ trôi lơ lửng.")]
    [Label("Tốc độ trôi")] public float driftSpeed = 0.5f;
    [Tooltip("Biên độ bập bênh lên xuống.")]
    [Label("Biên độ bập bênh")] public float bobAmount = 0.4f;
    [Label("Tốc độ bập bênh")] public float bobSpeed = 1.1f;
    [Tooltip("Tốc độ thở (sáng-tối nhịp nhàng).")]
    [Label("Tốc độ thở")] public float pulseSpeed = 1.4f;
    [Tooltip("Đuôi ngả/đung đưa mềm nhanh chậm thế nào (làm mượt góc nghiêng).")]
    [Label("Tốc độ ngả đuôi")] public float turnSpeed = 4f;
    [Tooltip("Biên độ đuôi phe phẩy khi lơ lửng (độ).")]
    [Label("Biên độ phe phẩy")] public float swayAmplitude = 8f;
    [Label("Tốc độ phe phẩy")] public float swaySpeed = 1.5f;
    [Tooltip("Nghiêng tối đa khi đang trôi ngang (độ). ĐẦU LUÔN Ở TRÊN, chỉ đuôi ngả theo.")]
    [Label("Độ nghiêng tối đa")] public float leanDegrees = 18f;

    [Header("Giờ đêm (theo giờ game)")]
    [Label("Giờ bắt đầu tối")] public int nightStartHour = 19;
    [Label("Giờ trời sáng")] public int nightEndHour = 5;
    [Label("Tốc độ hiện/tan")] public float fadeSpeed = 0.6f;

    /// <summary>
    /// Built once on first use and shared by every instance, so all wisps use the same texture.
    /// </summary>
    private static Sprite ghostSprite;

    private float groupAlpha;
    private readonly List<Wisp> wisps = new List<Wisp>();

    private class Wisp
    {
        public Transform tf;
        public SpriteRenderer sr;
        public Light2D light;
        public Vector2 vel;
        public Vector2 target;
        public float phase;
        public float angle; // góc nghiêng đang giữ (làm mượt)
    }

    private void Start()
    {
        for (int i = 0; i < count; i++) wisps.Add(CreateWisp(i));
    }

    private Wisp CreateWisp(int index)
    {
        Wisp w = new Wisp();
        GameObject go = new GameObject($"Wisp_{index}");
        go.transform.SetParent(transform, false);
        w.sr = go.AddComponent<SpriteRenderer>();
        w.sr.sprite = GetGhost();
        // Alpha starts at 0 so a wisp never flashes on before Update fades the group in.
        w.sr.color = new Color(color.r, color.g, color.b, 0f);
        w.sr.sortingOrder = sortingOrder;
        w.tf = go.transform;
        w.tf.localScale = Vector3.one * wispSize;

        // Vòng sáng riêng cho từng hồn (Light2D point, không có prefab lẻ).
        w.light = go.AddComponent<Light2D>();
        w.light.lightType = Light2D.LightType.Point;
        w.light.color = color;
        w.light.pointLightInnerRadius = lightRadius * 0.2f;
        w.light.pointLightOuterRadius = lightRadius;
        w.light.falloffIntensity = 0.8f;
        // Starts dark; Update drives intensity as alpha × lightIntensity every frame.
        w.light.intensity = 0f;

        // The random phase offsets bob, sway and pulse so the wisps never move in step.
        w.phase = Random.Range(0f, 100f);
        w.vel = Vector2.zero;
        w.angle = 0f; // thẳng đứng (đầu trên)
        Vector2 c = AreaCenter();
        float hx = areaSize.x * 0.5f, hy = areaSize.y * 0.5f;
        w.tf.position = new Vector3(c.x + Random.Range(-hx, hx), c.y + Random.Range(-hy, hy), 0f);
        w.target = RandomPointInArea(c, hx, hy);
        w.tf.rotation = Quaternion.identity;
        return w;
    }

    private void Update()
    {
        bool night = IsNight();
        // The group fades toward 1 only when effects are enabled and it is night; at fadeSpeed 0.6
        // a full fade takes about 1.7 s.
        float target = (EffectsSettings.Enabled && night) ? 1f : 0f;
        groupAlpha = Mathf.MoveTowards(groupAlpha, target, fadeSpeed * Time.deltaTime);

        Vector2 ctr = AreaCenter();
        float hx = areaSize.x * 0.5f, hy = areaSize.y * 0.5f;
        float t = Time.time;
        for (int i = 0; i < wisps.Count; i++)
        {
            Wisp w = wisps[i];
            // Skips wisps whose object has been destroyed.
            if (w.tf == null) continue;

            Vector2 cur = new Vector2(w.tf.position.x, w.tf.position.y);
            // Đổi điểm trôi mơ hồ khi gần tới
            if ((w.target - cur).magnitude < 0.35f) w.target = RandomPointInArea(ctr, hx, hy);

            // A new target is picked within 0.35 units of the old one, so wisps keep drifting.
            Vector2 desired = (w.target - cur).normalized * driftSpeed;
            // The 0.03 blend is applied once per frame, so velocity turns toward the new direction
            // over many frames.
            w.vel = Vector2.Lerp(w.vel, desired, 0.03f);
            Vector3 pos = w.tf.position + (Vector3)(w.vel * Time.deltaTime);
            // This adds a vertical speed rather than an offset; peak displacement is about
            // bobAmount / bobSpeed, e.g. 0.4 / 1.1 ≈ 0.36 units each way.
            pos.y += Mathf.Sin(t * bobSpeed + w.phase) * bobAmount * Time.deltaTime;
            // Targets always lie inside the box, but bobbing can push past it, so position is
            // clamped to the area.
            pos.x = Mathf.Clamp(pos.x, ctr.x - hx, ctr.x + hx);
            pos.y = Mathf.Clamp(pos.y, ctr.y - hy, ctr.y + hy);
            w.tf.position = pos;

            // Đầu luôn ở trên; chỉ ĐUÔI ngả theo chiều trôi + phe phẩy.
            float lean = Mathf.Clamp(-w.vel.x / Mathf.Max(0.01f, driftSpeed) * leanDegrees, -leanDegrees, leanDegrees);
            float sway = Mathf.Sin(t * swaySpeed + w.phase) * swayAmplitude;
            // Lean is −vel.x / driftSpeed × leanDegrees, clamped: vel.x 0.25 at speed 0.5 gives
            // −9°, and moving right tilts clockwise. Max(0.01) avoids dividing by zero when
            // driftSpeed is 0.
            float desiredAngle = lean + sway;
            // Closes turnSpeed × deltaTime of the gap per frame, about 0.067 at 60 fps with the
            // default 4.
            w.angle = Mathf.LerpAngle(w.angle, desiredAngle, turnSpeed * Time.deltaTime);
            w.tf.rotation = Quaternion.Euler(0f, 0f, w.angle);

            // Pulse ranges from 0.6 to 1.0, so a visible wisp never drops below 60% of the group
            // alpha.
            float pulse = 0.6f + 0.4f * (Mathf.Sin(t * pulseSpeed + w.phase) + 1f) * 0.5f;
            float a = groupAlpha * pulse;
            Color c = color; c.a = a;
            w.sr.color = c;
            if (w.light != null) w.light.intensity = a * lightIntensity;

            // Once fully faded, renderer and light are switched off; they are toggled only when
            // the state changes.
            bool show = groupAlpha > 0.001f;
            if (w.sr.enabled != show) w.sr.enabled = show;
            if (w.light != null && w.light.enabled != show) w.light.enabled = show;
        }
    }

    private bool IsNight()
    {
        // Without a TimeManager it is never night, so the wisps stay hidden.
        if (TimeManager.Instance == null) return false;
        int h = TimeManager.Instance.currentHour.Value;
        // A start after the end wraps past midnight: 19 and 5 give hours 19–23 and 0–4, with the
        // end hour excluded. Equal hours mean never night.
        if (nightStartHour > nightEndHour) return h >= nightStartHour || h < nightEndHour;
        return h >= nightStartHour && h < nightEndHour;
    }

    private Vector2 AreaCenter()
    {
        return new Vector2(transform.position.x, transform.position.y);
    }

    private Vector2 RandomPointInArea(Vector2 ctr, float hx, float hy)
    {
        return new Vector2(ctr.x + Random.Range(-hx, hx), ctr.y + Random.Range(-hy, hy));
    }

    // Khung hình chữ nhật vùng bay → nhìn ngay bằng mắt.
    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(color.r, color.g, color.b, 0.8f);
        Gizmos.DrawWireCube(new Vector3(transform.position.x, transform.position.y, 0f),
            new Vector3(areaSize.x, areaSize.y, 0.01f));
    }

    // ---------------- Sprite: hồn ma (đầu lên), không viền ----------------
    private static Sprite GetGhost()
    {
        if (ghostSprite != null) return ghostSprite;
        // At 72 pixels per unit, the 48×72 texture is 0.67 × 1 unit before wispSize scaling.
        const int W = 48, H = 72;
        Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        // The dome spans x 24 ± 15.36 and reaches y 64.32, so it fits inside 48×72.
        float cx = 24f, topY = 48.96f, r = 15.36f;      // mái vòm
        float hemY = topY + 3f, hemAmp = 6f, hemFreq = 1.2f; // mép váy ráng tản

        Color[] px = new Color[W * H];
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, topY));
                float inDome = Mathf.Clamp01((r - d) / r);
                float dome = inDome * inDome;

                float body = 0f;
                // Only below the dome centre: k goes from 0 at topY to about 1 at the bottom row.
                // Width narrows from 0.7r to 1 px, fades by (1 − k), and its centre swings up to
                // hemAmp × k.
                if (y < topY) // thân váy loe dưới, mép ráng sóng
                {
                    float k = (topY - y) / topY;
                    float swirl = cx + Mathf.Sin(k * Mathf.PI * hemFreq) * hemAmp * k;
                    float rx = Mathf.Lerp(r * 0.7f, 1f, k);
                    float u = Mathf.Abs((x + 0.5f) - swirl) / rx;
                    if (u <= 1f) body = (1f - u) * (1f - k);
                }

                // Body is scaled by 0.9 so the dome stays brightest where they overlap.
                float alpha = Mathf.Max(dome, body * 0.9f);
                // Hai chỗ mờ nhỏ hai bên trên đầu.
                float dL = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx - 6f, hemY));
                // Two soft holes at topY + 3, 6 px either side of centre; alpha falls linearly to
                // 0 over a 3.2 px radius.
                float dR = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx + 6f, hemY));
                float dTail = Mathf.Min(dL, dR);
                float tw = 3.2f;
                if (dTail < tw) alpha *= Mathf.Clamp01(dTail / tw);
                // Pixels are white so SpriteRenderer.color supplies the tint.
                px[y * W + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.SetPixels(px);
        tex.Apply();
        // Pivot at topY / H = 0.68 puts rotation at the dome centre, so the head stays put while
        // the tail swings.
        ghostSprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, topY / H), 72f);
        return ghostSprite;
    }
}
