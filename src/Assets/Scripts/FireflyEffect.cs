using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Hiệu ứng đom đóm bay lập lòe trong khu rừng, chỉ lúc TRỜI TỐI.
///
/// Chỉnh [Số lượng] và [Kích thước vùng] trong Inspector rồi chơi thử.
///
/// Mỗi con đom đóm là một object con có SpriteRenderer + Light2D riêng;
/// object này lo việc bật/tắt cả nhóm theo giờ game.
/// </summary>
public class FireflyEffect : MonoBehaviour
{
    // -------- các thông số bắt mọi người chỉnh --------
    [Header("Số lượng & vùng rải")]
    [Tooltip("Bao nhiêu con đom đóm trong khu này.")]
    [Label("Số lượng")]
    public int count = 14;

    [Tooltip("Kích thước vùng đom đóm bay (rộng × cao), lấy TÂM là vị trí object [Fireflies]. " +
             "Kéo object tới khu muốn có đom đóm rồi chỉnh cho vừa. Nhìn khung màu trong Scene để canh.")]
    [Label("Kích thước vùng")]
    public Vector2 areaSize = new Vector2(16f, 10f);

    [Header("Giờ đêm (theo giờ game)")]
    [Label("Giờ bắt đầu tối")] public int nightStartHour = 19;
    /// <summary>
    /// When nightStartHour &gt; nightEndHour the night window wraps past midnight. If the two are
    /// equal, IsNight never returns true and fireflies never show.
    /// </summary>
    [Label("Giờ trời sáng")]   public int nightEndHour   = 5;

    [Header("Ngẫu nhiên")]
    [Tooltip("Mỗi đêm, bao nhiêu phần trăm là CÓ đom đóm. Không phải đêm nào cũng có.")]
    [Label("Tỉ lệ có đom đóm mỗi đêm", 0f, 1f)]
    public float nightAppearChance = 0.6f;

    [Header("Hình dạng")]
    [Label("Màu")] public Color color = new Color(0.75f, 1f, 0.45f);
    [Label("Cỡ đom đóm")] public float size = 0.22f;
    [Tooltip("Thứ tự vẽ. Để cao cho đom đóm nổi trên cảnh.")]
    [Label("Thứ tự vẽ")] public int sortingOrder = 40;

    [Header("Ánh sáng thật (Light 2D — giống con đèn)")]
    [Tooltip("Bật để mỗi con đom đóm phát một vòng sáng nhỏ soi ra xung quanh trong tối.")]
    [Label("Phát sáng thật")] public bool emitLight = true;
    [Tooltip("Bán kính vòng sáng của mỗi con (nhỏ thôi cho ra dáng đom đóm).")]
    [Label("Bán kính vòng sáng")] public float lightRadius = 1.3f;
    [Tooltip("Độ sáng tối đa của vòng sáng.")]
    [Label("Độ sáng")] public float lightIntensity = 0.9f;

    [Header("Chuyển động & nhấp nháy")]
    [Label("Tốc độ trôi")]       public float driftSpeed = 0.5f;
    [Tooltip("Tốc độ nhấp nháy sáng-tối.")]
    [Label("Tốc độ nhấp nháy")] public float blinkSpeed = 1.3f;
    [Tooltip("Cả đàn mờ dần / hiện dần khi chuyển ngày-đêm nhanh chậm thế nào.")]
    [Label("Tốc độ hiện/tan")]   public float fadeSpeed = 0.6f;

    private readonly List<Fly> flies = new List<Fly>();
    private static Sprite glowSprite;

    /// <summary>
    /// Starts at 0, so the first night fades the flock in instead of showing it at once.
    /// </summary>
    private float groupAlpha;   // 0 = ẩn hẳn (ban ngày), 1 = hiện hẳn (đêm)
    /// <summary>
    /// Starts false, so if the scene opens already at night, the first Update counts as the switch
    /// to night and draws activeTonight.
    /// </summary>
    private bool wasNight;      // để biết LÚC VỪA CHUYỂN sang đêm mà rút thăm
    /// <summary>
    /// Đêm tối nay CÓ đom đóm không — chỉ rút một lần LÚC ĐẦU ĐÊM.
    /// Để giữa đêm đom đóm không tự nhiên bu đến hay bỏ đi.
    /// </summary>
    private bool activeTonight;

    // =========================================================
    //   Dựng cả đàn đom đóm lúc bắt đầu.
    // =========================================================
    private void Start()
    {
        for (int i = 0; i < count; i++)
        {
            flies.Add(CreateFly(i));
        }
    }

    private Fly CreateFly(int index)
    {
        var fly = new Fly();

        // Con đom đóm là một object con riêng — để nó TRÔI linh hoạt được,
        // mà vẫn thuộc object cha (bật tắt cả nhóm tại đây).
        var flyObj = new GameObject(string.Format("Firefly_{0}", index));
        flyObj.transform.SetParent(transform, false);  // false = giữ nguyên toạ độ local

        // 1) Hình: chấm sáng mờ, mặc định ẨN (alpha 0) — chờ tối.
        fly.sr = flyObj.AddComponent<SpriteRenderer>();
        fly.sr.sprite = GetGlow();
        fly.sr.color = new Color(color.r, color.g, color.b, 0f);
        fly.sr.sortingOrder = sortingOrder;
        fly.tf = flyObj.transform;
        fly.tf.localScale = Vector3.one * size;

        // 2) Ánh sáng thật: Light2D dạng Point, mặc định cường độ 0 — chờ tối.
        if (emitLight)
        {
            var light = flyObj.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Point;     // Point = Radial
            light.color = color;
            // The inner radius is 15% of the outer radius. With lightRadius 1.3 the core is 0.195
            // wide before the falloff starts.
            light.pointLightInnerRadius = lightRadius * 0.15f;
            light.pointLightOuterRadius = lightRadius;
            light.falloffIntensity = 0.85f;
            light.intensity = 0f;                               // mặc định sáng 0, chờ tối
            fly.light = light;
        }

        // 3) Mỗi con một pha nhấp nháy và một quỹ đạo riêng để cả nhóm
        //    không nhúc nhích y hệt nhau; rải ngẫu nhiên trong vùng.
        fly.blinkPhase = Random.Range(0f, 100f);
        fly.wanderSeed = Random.Range(0f, 100f);
        // If insideUnitCircle returns the zero vector, normalized stays zero and the fly starts at
        // rest until the wander blend picks it up.
        fly.vel = Random.insideUnitCircle.normalized * driftSpeed;

        Vector2 center = AreaCenter();
        float x = center.x + Random.Range(-areaSize.x * 0.5f, areaSize.x * 0.5f);
        float y = center.y + Random.Range(-areaSize.y * 0.5f, areaSize.y * 0.5f);
        
        fly.tf.position = new Vector3(x, y, 0f);
        return fly;
    }

    // =========================================================
    //   Mỗi frame: trôi, nhấp nháy và hiện/tan theo ngày-đêm.
    // =========================================================
    private void Update()
    {
        // Checked every frame, so game-hour changes take effect with no event wiring.
        bool isNight = IsNight();

        // Rút thăm ĐÚNG lúc vừa chuyển từ ngày sang đêm: đêm nay có đom đóm hay không.
        if (isNight && !wasNight)
        {
            activeTonight = Random.value < nightAppearChance;
        }
        wasNight = isNight;

        // Đom đóm chỉ hiện khi bật hiệu ứng, trời tối và rút trúng;
        // groupAlpha chuyển dần về giá trị đích.
        float target = EffectsSettings.Enabled && isNight && activeTonight ? 1f : 0f;
        // Moves at fadeSpeed per second. With 0.6, a full fade from 0 to 1 takes about 1.7 s.
        groupAlpha = Mathf.MoveTowards(groupAlpha, target, fadeSpeed * Time.deltaTime);

        Vector2 center = AreaCenter();
        float halfW = areaSize.x * 0.5f;
        float halfH = areaSize.y * 0.5f;
        float t = Time.time;

        for (int i = 0; i < flies.Count; i++)
        {
            var fly = flies[i];
            // Skips a fly whose child object was destroyed elsewhere.
            if (fly.tf == null) continue;

            // --- Trôi: Perlin noise đổi hướng nhẹ nhàng, không giật cục như random ---
            float angle = (Mathf.PerlinNoise(fly.wanderSeed, t * 0.3f) - 0.5f) * 2f * Mathf.PI;
            Vector2 wanderDir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * driftSpeed;
            // Blends a fixed 2% per frame, not per second.
            fly.vel = Vector2.Lerp(fly.vel, wanderDir, 0.02f);   // đổi hướng từ từ

            fly.tf.position += (Vector3)(fly.vel * Time.deltaTime);

            // --- Giữ trong vùng: chạm biên thì bật ngược lại ---
            var p = fly.tf.position;
            // The sign is forced with Abs rather than flipped, so a fly already heading back
            // inside is never pushed out again.
            if (p.x < center.x - halfW) { p.x = center.x - halfW; fly.vel.x = Mathf.Abs(fly.vel.x); }
            else if (p.x > center.x + halfW) { p.x = center.x + halfW; fly.vel.x = -Mathf.Abs(fly.vel.x); }
            if (p.y < center.y - halfH) { p.y = center.y - halfH; fly.vel.y = Mathf.Abs(fly.vel.y); }
            else if (p.y > center.y + halfH) { p.y = center.y + halfH; fly.vel.y = -Mathf.Abs(fly.vel.y); }
            fly.tf.position = p;

            // --- Nhấp nháy ---
            float blink = (Mathf.Sin(t * blinkSpeed + fly.blinkPhase) + 1f) * 0.5f;  // chạy 0..1
            float a = blink * groupAlpha;

            var c = fly.sr.color;
            // RGB is rewritten every frame, so changing color in the Inspector shows while
            // playing.
            c.r = color.r; c.g = color.g; c.b = color.b; c.a = a;
            fly.sr.color = c;
            if (fly.light != null) fly.light.intensity = a * lightIntensity;

            // --- Tắt hẳn hình và đèn khi cả đàn đã ẩn ---
            bool on = groupAlpha > 0.001f;
            if (fly.sr.enabled != on) fly.sr.enabled = on;
            if (fly.light != null && fly.light.enabled != on) fly.light.enabled = on;
        }
    }

    /// <summary>Có phải đêm theo giờ game không — dùng giờ có sẵn của TimeManager.</summary>
    private bool IsNight()
    {
        // With no TimeManager it is never night, so the flock stays hidden.
        if (TimeManager.Instance == null) return false;     // chưa có đồng hồ thì thôi
        int h = TimeManager.Instance.currentHour.Value;

        // Khung đêm vắt qua nửa đêm: vd 19 → 5.
        if (nightStartHour > nightEndHour)
            return h >= nightStartHour || h < nightEndHour;

        return h >= nightStartHour && h < nightEndHour;
    }

    /// <summary>Tâm vùng đom đóm = vị trí object [Fireflies] ta đang đặt.</summary>
    private Vector2 AreaCenter()
    {
        return new Vector2(transform.position.x, transform.position.y);
    }

    // =========================================================
    //   Khung vùng đom đóm trong Scene.
    // =========================================================
    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(color.r, color.g, color.b, 0.85f);
        Gizmos.DrawWireCube(new Vector3(transform.position.x, transform.position.y, 0f),
                            new Vector3(areaSize.x, areaSize.y, 0.01f));
    }

    // =========================================================
    //   Sprite chấm sáng mờ, tạo lúc chạy — không cần file ảnh.
    // =========================================================
    private static Sprite GetGlow()
    {
        // The static cache is shared by every FireflyEffect and built once.
        if (glowSprite != null) return glowSprite;

        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        Vector2 center = new Vector2(32f, 32f);
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Samples pixel centers (+0.5) and divides by the radius 32, so the rim is d = 1.
                // Squaring the falloff softens the edge: d = 0.5 gives alpha 0.25.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / 32f;
                float a = Mathf.Clamp01(1f - d);
                a *= a;
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();

        // 64 pixels per unit makes the sprite 1 world unit wide, so localScale = size is its
        // diameter in world units (0.22).
        glowSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
        return glowSprite;
    }

    private class Fly
    {
        public Transform tf;
        public SpriteRenderer sr;
        public Light2D light;
        public Vector2 vel;
        public float blinkPhase;    // lệch pha nhấp nháy của con này
        public float wanderSeed;    // lệch pha quỹ đạo của con này
    }
}
