using UnityEngine;

// Hiệu ứng "luồng khí" thổi về một hướng — nhiều vạch trắng mỏng báo hướng gió,
// tuôn thành LUỒNG (không phải các hạt rải rác), thuôn nhọn, có xoáy nhẹ, và GIẬT
// từng cơn để có cảm giác gió thổi về một hướng rồi lặng đi.
//
// Chạy local: không đồng bộ mạng. Mọi thông số là trường ở Inspector; hiệu ứng tự
// bật/tắt theo EffectsSettings.Enabled.
[RequireComponent(typeof(ParticleSystem))]
public class WindWispEffect : MonoBehaviour
{
    [Header("Vùng gió")]
    [Tooltip("Kéo một BoxCollider2D để giới hạn gió trong khu này. Để trống thì thổi quanh vị trí object theo Bán kính.")]
    [Label("Vùng gió")] public BoxCollider2D playArea;

    [Header("Hướng & tốc độ")]
    [Tooltip("Hướng gió THỔI TỚI, tính bằng độ: 0 = sang phải, 90 = lên, 180 = sang trái, 270 = xuống.")]
    [Label("Hướng gió (độ)")] public float windAngle = 200f;
    [Label("Tốc độ trôi")]    public float speed      = 3.5f;

    [Header("Luồng khí")]
    [Label("Mật độ (luồng/giây)")] public float rate     = 14f;
    [Label("Bề dày nhỏ nhất")]   public float sizeMin   = 0.35f;
    [Label("Bề dày lớn nhất")]   public float sizeMax   = 0.8f;
    [Label("Độ dài (thuôn)")]    public float stretch   = 7f;
    [Label("Thời gian tồn tại")] public float lifetime  = 3.5f;
    [Label("Màu luồng khí")]     public Color color = new Color(1f, 1f, 1f, 0.18f);
    [Label("Thứ tự vẽ (nổi trên map)")] public int sortingOrder = 50;

    [Header("Xoáy (nhiễu)")]
    [Label("Độ mạnh xoáy")]    public float swirlStrength  = 0.6f; // noise strength
    [Label("Tần số xoáy")]     public float swirlFrequency = 0.25f; // noise frequency
    [Label("Bán kính (khi không có vùng)")] public float radius = 12f;

    [Header("Cơn giật")]
    [Tooltip("Cứ bao nhiêu giây có một cơn giật mạnh rồi lặng lại.")]
    [Label("Chu kỳ giật (giây)")] public float gustInterval = 6f;
    [Label("Độ mạnh giật")]       public float gustStrength = 1.4f;

    ParticleSystem ps;
    ParticleSystem.VelocityOverLifetimeModule velMod;

    // Material dùng chung cho mọi luồng gió.
    static Material _mat;

    void Start()
    {
        Build();
    }

    void Build()
    {
        ps = GetComponent<ParticleSystem>();
        // Clears leftover particles before reconfiguring, so the system always starts empty and
        // stopped. The matching flag reset is at the end of Build.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        Vector2 dir = Dir();

        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = lifetime;
        // All motion comes from the velocity module. A non-zero start speed would add a push along
        // the shape's emit direction that works against the wind.
        main.startSpeed = 0f;                                  // toc do o module velocity
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax); // BE DAY vach
        main.startColor = color;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Hard cap on live streaks. At the defaults (14/s × 3.5 s) about 49 are alive, so the cap
        // only matters when rate × lifetime grows past 600.
        main.maxParticles = 600;

        var emission = ps.emission;
        emission.rateOverTime = rate;

        // Vung tuoi: theo BoxCollider2D neu duoc gan, khong thi vong tron quanh object.
        var shape = ps.shape;
        shape.enabled = true;
        if (playArea != null)
        {
            Bounds b = playArea.bounds;
            // The box shape is centered on the transform, so the object is moved to the collider's
            // world-bounds center and scaled to the bounds' size.
            transform.position = b.center;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(b.size.x, b.size.y, 1f);
        }
        else
        {
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
        }

        // Toc do: đẩy thẳng theo hướng thổi.
        velMod = ps.velocityOverLifetime;
        velMod.enabled = true;
        // World space keeps the wind direction independent of the object's rotation.
        velMod.space = ParticleSystemSimulationSpace.World;
        velMod.x = new ParticleSystem.MinMaxCurve(dir.x * speed);
        velMod.y = new ParticleSystem.MinMaxCurve(dir.y * speed);

        // Xoáy nhẹ.
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = swirlStrength;
        noise.frequency = swirlFrequency;
        noise.scrollSpeed = 0.3f;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.damping = true;

        // Tàn mờ dần về cuối đời (alpha): đầu 0 → tăng → giữ → giảm 0 — 'fade'.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        // The gradient multiplies startColor. The peak alpha is therefore the color's own alpha,
        // 0.18 by default, and not 1.
        col.color = new ParticleSystem.MinMaxGradient(FadeGradient());

        // Bề dày thay đổi theo đời hạt.
        var sov = ps.sizeOverLifetime;
        sov.enabled = true;
        // The multiplier is applied to the start size. For example, 0.8 becomes 0.4 at birth, 0.8
        // at 40% of life, and 0.56 at death.
        sov.size = new ParticleSystem.MinMaxCurve(1f, GrowCurve());

        // Kéo dài theo chiều trôi.
        var r = GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;
        // A zero velocity scale stops gusts from changing streak length. Length comes only from
        // lengthScale, which is never below 1.
        r.velocityScale = 0f;                       // độ dài không phụ thuộc tốc độ
        r.lengthScale = Mathf.Max(1f, stretch);     // do dai co dinh theo stretch
        r.material = GetMat();  // trong suốt để ĐÈ được map
        r.sortingOrder = sortingOrder;
        r.alignment = ParticleSystemRenderSpace.View;

        // Matches the stopped state above. Update then calls Play on the first frame that
        // EffectsSettings.Enabled is true.
        playing = false;
    }

    bool playing;

    void Update()
    {
        if (ps == null) return;
        bool enabledNow = EffectsSettings.Enabled;
        if (enabledNow != playing)
        {
            playing = enabledNow;
            if (enabledNow) ps.Play(true);
            else ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (!enabledNow) return;
        // Giật từng cơn: hệ số tăng dần/hạ dần, thỉnh thoảng lên đỉnh —
        // cảm giác gió thổi về một hướng rồi lặng đi thay vì đều cả ngày.
        float t = Time.time * (Mathf.PI * 2f / Mathf.Max(0.5f, gustInterval));
        // Negative sine is clamped to 0, so half of each cycle is calm (factor 1). The 4th power
        // sharpens the peak. With strength 1.4, the peak factor is 2.4 (speed 3.5 → 8.4), while
        // sin = 0.5 gives only 1.0875.
        float gust = 1f + gustStrength * Mathf.Pow(Mathf.Clamp01(Mathf.Sin(t)), 4f);
        Vector2 dir = Dir();
        velMod.x = new ParticleSystem.MinMaxCurve(dir.x * speed * gust);
        velMod.y = new ParticleSystem.MinMaxCurve(dir.y * speed * gust);
    }

    Vector2 Dir()
    {
        // 0° points right and angles run counter-clockwise. The default 200° gives about (−0.94,
        // −0.34), i.e. left and slightly down.
        float a = windAngle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
    }

    // Tàn hạt mờ: đầu trong → đậm → giữ → mờ (tan ra) ở cuối đời.
    Gradient FadeGradient()
    {
        Gradient g = new Gradient();
        g.SetKeys(
            new GradientColorKey[]{ new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[]{
                new GradientAlphaKey(0f, 0f),    // xuất hiện mờ
                new GradientAlphaKey(1f, 0.25f),  // sáng rõ sớm
                new GradientAlphaKey(1f, 0.65f),  // giữ rõ
                new GradientAlphaKey(0f, 1f)      // tan cuối
            });
        return g;
    }

    // Lớn dần rồi thu lại lúc gần cuối. (0.5 → 1 → 0.7)
    AnimationCurve GrowCurve()
    {
        return new AnimationCurve(
            new Keyframe(0f, 0.5f),    // khởi đầu nhỏ cỡ 50%.
            new Keyframe(0.4f, 1f),    // đạt 100% sau 40% đời hạt.
            new Keyframe(1f, 0.7f)     // thu ở cuối cỡ 70%.
        );
    }

    static Material GetMat()
    {
        // One material, with its texture, is built once and shared by every instance. Later
        // settings changes do not rebuild it.
        if (_mat != null) return _mat;

        // Any assigned scriptable pipeline takes the URP branch.
        bool srp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null;
        Texture2D tex = BuildSoftTex();

        if (srp)
        {
            // URP: shader particle Unlit, dự phòng Unlit thường.
            Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
            _mat = new Material(sh);
            _mat.SetTexture("_BaseMap", tex);
            if (_mat.HasProperty("_MainTex")) _mat.SetTexture("_MainTex", tex);
            if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", Color.white);
            // TRONG SUỐT (Surface=1, Blend=0): alpha-blend mờ dần tự nhiên.
            if (_mat.HasProperty("_Surface"))   _mat.SetFloat("_Surface", 1f);
            if (_mat.HasProperty("_Blend"))     _mat.SetFloat("_Blend", 0f); // alpha blend
            _mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _mat.SetFloat("_ZWrite", 0f);
            _mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _mat.DisableKeyword("_ALPHATEST_ON");
            _mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
        else
        {
            // Built-in: alpha-blend mờ dần tự nhiên.
            Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            _mat = new Material(sh);
            _mat.mainTexture = tex;
        }

        return _mat;
    }

    // Dải mềm: màu trắng thuần (RGB=1), alpha = (1 − u² theo chiều rộng) × (1 − v²
    // theo bề dày), làm mượt bằng smoothstep → giữa rõ, viền mờ dần.
    static Texture2D BuildSoftTex()
    {
        int w = 128, h = 32;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        // Clamp keeps the zero-alpha edges from wrapping into the opposite side.
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float u = (x / (float)(w - 1)) * 2f - 1f;   // bề rộng: −1..1
                float v = (y / (float)(h - 1)) * 2f - 1f;   // bề dày: −1..1
                float across = Mathf.Clamp01(1f - u * u);
                float along  = Mathf.Clamp01(1f - v * v);
                float a = across * along;
                // Smoothstep keeps 0 and 1 fixed and softens the middle: a = 0.25 becomes about
                // 0.156, and 0.5 stays 0.5.
                a = a * a * (3f - 2f * a); // smoothstep
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        tex.Apply();
        return tex;
    }
}
