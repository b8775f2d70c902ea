using UnityEngine;

/// <summary>
/// SƯƠNG MUỐI BUỔI SÁNG — hệ hạt phủ sương lên một vùng trong khung giờ game đã chỉnh.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(ParticleSystem))]
public class MorningFogEffect : MonoBehaviour
{
    // ===== Cửa sổ giờ game =====
    [Tooltip("Bắt đầu có sương lúc mấy giờ.")]
    [Label("Giờ bắt đầu")]
    public int appearHour = 4;

    [Tooltip("Tan hết sương lúc mấy giờ.")]
    [Label("Giờ tan hết")]
    public int disappearHour = 9;

    [Header("Khung giờ có sương (giờ game)")]
    [Tooltip("Bật để lúc nào cũng có sương (tiện xem thử, hoặc khu lạnh giá luôn có mù). " +
             "Tắt = chỉ có buổi sáng theo giờ.")]
    [Label("Luôn có sương")]
    public bool alwaysOn = false;

    // ===== Độ dày =====
    [Tooltip("Độ dày tối đa (0-1). Cao = mù mịt hơn nhưng che tầm nhìn.")]
    [Label("Độ dày tối đa", 0f, 1f)]
    public float maxThickness = 1.0f;

    [Tooltip("Sương dày lên / tan đi nhanh chậm thế nào (giây thực).")]
    [Label("Tốc độ hiện/tan")]
    public float fadeSeconds = 3f;

    // ===== Hình sương =====
    [Header("Hình sương")]
    [Label("Màu sương")]
    public Color fogColor = new Color(0.85f, 0.88f, 0.92f, 0.5f);

    [Tooltip("Cụm sương to cỡ nào (đơn vị thế giới).")]
    [Label("Cỡ cụm sương")]
    public float puffSize = 6f;

    [Tooltip("Bao nhiêu cụm sương/giây. Vùng càng to càng cần cao cho đỡ thưa.")]
    [Label("Mật độ")]
    public float density = 8f;

    [Tooltip("Gió thổi sương trôi ngang.")]
    [Label("Tốc độ trôi")]
    public float driftSpeed = 0.35f;

    // ===== Phạm vi =====
    [Header("Vùng phủ sương")]
    [Tooltip("Kích thước vùng có sương (rộng × cao), lấy TÂM là vị trí object. Chỉnh trùm cả khu hoặc cả map. " +
             "Nhìn khung màu trong Scene để canh.")]
    [Label("Kích thước vùng")]
    public Vector2 areaSize = new Vector2(30f, 20f);

    [Tooltip("Thứ tự vẽ. Cao để sương phủ LÊN TRÊN cảnh vật.")]
    [Label("Thứ tự vẽ")]
    public int sortingOrder = 100;

    [Header("Xem thử trong Editor")]
    [Tooltip("Khi CHƯA bấm Play, hiện sương ở độ dày này để dễ canh (lúc chơi thì theo giờ game).")]
    [Label("Độ hiện khi xem thử", 0f, 1f)]
    public float editorPreview = 0.6f;

    static Material fogMat;

    ParticleSystem ps;
    float thickness;   // độ dày đang biểu diễn (mượt)

    // ============================== VÒNG ĐỜI ==============================

    void OnEnable()
    {
        // ExecuteAlways also runs this in edit mode. The server check applies only in play.
        if (Application.isPlaying && IsServerProcess())
        {
            // Server batchmode không cần hiệu ứng và không được tạo tài nguyên đồ hoạ.
            enabled = false;
            return;
        }
        Build();
    }

    /// <summary>
    /// Runs on every OnEnable. Shape, size, density, drift and sortingOrder take effect only when
    /// the component is re-enabled, while colour and thickness are reapplied every Update.
    /// </summary>
    void Build()
    {
        ps = GetComponent<ParticleSystem>();

        // Dừng và xoá hạt cũ trước khi cấu hình lại.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.prewarm = true;                 // buổi sáng vừa bắt đầu là có sương liền
        main.duration = 6f;
        // An 8 s lifetime over a 6 s loop overlaps cycles, so the fog never thins out between
        // loops.
        main.startLifetime = new ParticleSystem.MinMaxCurve(8f);   // LÂU: sương không vèo qua
        main.startSpeed = 0f;
        // ±30% around puffSize. The default 6 gives 4.2 to 7.8.
        main.startSize = new ParticleSystem.MinMaxCurve(puffSize * 0.7f, puffSize * 1.3f);
        main.startColor = fogColor;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = 0f;
        // Live particles ≈ density × lifetime. At 8/s × 8 s that is about 64. Above a density of
        // 15 (15 × 8 = 120) the cap thins the output.
        main.maxParticles = 120;
        // Local space lets puffs move with the object, matching the box centred on it.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        var emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(density);

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        // Matches the areaSize rectangle drawn by OnDrawGizmos.
        shape.scale = new Vector3(areaSize.x, areaSize.y, 1f);

        // Gió: sương không đứng im, nhưng trôi chậm thôi kẻo thành mưa.
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        // With a positive driftSpeed, puffs always drift toward +x at 0.5× to 1.5× speed, with
        // only ±0.05 vertical wobble.
        vel.x = new ParticleSystem.MinMaxCurve(driftSpeed * 0.5f, driftSpeed * 1.5f);
        vel.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        // Hiện từ từ, tan từ từ. Không gradient này là sương bật lên cái rụp và tắt cái rụp.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),       // mới sinh: trong suốt
                new GradientAlphaKey(1f, 0.25f),    // đạt đỉnh
                new GradientAlphaKey(1f, 0.75f),    // giữ
                new GradientAlphaKey(0f, 1f),       // tan
            });
        col.color = grad;

        var renderer = GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = GetFogMaterial();
        renderer.sortingOrder = sortingOrder;

        // Đang chạy thì bắt đầu từ 0 rồi đợi giờ game; đang xem thử thì hiện luôn mức chỉnh.
        thickness = Application.isPlaying ? 0f : editorPreview * maxThickness;
        ApplyThickness();
        ps.Play();
    }

    void Update()
    {
        if (ps == null) return;

        float target;
        if (!Application.isPlaying)
        {
            // Xem thử: chỉ đổi khi kéo slider, khỏi đợi giờ game.
            target = editorPreview * maxThickness;
        }
        else
        {
            target = EffectsSettings.Enabled && (alwaysOn || IsFoggyHour()) ? maxThickness : 0f;
        }

        // Step is deltaTime / fadeSeconds, so a 0→1 change takes fadeSeconds. A change to 0.6
        // takes 0.6 × fadeSeconds. Scaled time, so the fade follows timeScale.
        thickness = Mathf.MoveTowards(thickness, target, Time.deltaTime / Mathf.Max(0.01f, fadeSeconds));
        ApplyThickness();
    }

    /// <summary>Khung vùng phủ, vẽ cả khi KHÔNG chọn object — để canh mà khỏi bấm Play.</summary>
    void OnDrawGizmos()
    {
        Gizmos.color = new Color(fogColor.r, fogColor.g, fogColor.b, 0.85f);
        Vector3 c = new Vector3(transform.position.x, transform.position.y, 0f);
        Gizmos.DrawWireCube(c, new Vector3(areaSize.x, areaSize.y, 0.01f));
    }

    // ============================== GIỜ ==============================

    /// <summary>Có đang trong khung giờ có sương không.</summary>
    bool IsFoggyHour()
    {
        TimeManager tm = TimeManager.Instance;
        if (tm == null) return false;          // game chưa có giờ ⇒ không bịa sương

        int h = tm.currentHour.Value;

        // Trường hợp bình thường: trong cùng một ngày (vd 4→9, không vượt nửa đêm).
        if (appearHour <= disappearHour)
            return h >= appearHour && h < disappearHour;

        // Khung vượt nửa đêm thì đảo lại.
        return h >= appearHour || h < disappearHour;
    }

    void ApplyThickness()
    {
        var main = ps.main;
        var c = fogColor;
        // startColor only affects newly emitted particles. Existing puffs keep their alpha for up
        // to their 8 s lifetime, so density changes lag behind.
        c.a = fogColor.a * Mathf.Clamp01(thickness);
        main.startColor = c;

        var emission = ps.emission;
        bool want = thickness > 0.01f;
        // Below 0.01 emission stops but the system keeps playing, so remaining puffs fade out
        // through their own lifetime gradient.
        if (emission.enabled != want) emission.enabled = want;

        if (want && !ps.isPlaying) ps.Play();
    }

    // ============================== VẬT LIỆU ==============================

    static Material GetFogMaterial()
    {
        // One static material and texture are shared by every fog instance and kept for the whole
        // session.
        if (fogMat != null) return fogMat;

        Texture2D tex = BuildFogTex();

        // URP Particles/Unlit ở chế độ Transparent (alpha blend, queue 3000) để sương
        // vẽ SAU cảnh vật. Shader không tìm thấy thì rớt về Sprites/Default.
        Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh != null)
        {
            var m = new Material(sh);
            m.SetFloat("_Surface", 1f);      // Transparent
            m.SetFloat("_Blend", 0f);        // Alpha
            m.SetFloat("_SrcBlend", 5f);     // SrcAlpha
            m.SetFloat("_DstBlend", 10f);    // OneMinusSrcAlpha
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = tex;
            fogMat = m;
            return fogMat;
        }

        Shader fallback = Shader.Find("Sprites/Default");
        if (fallback == null) fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        fogMat = new Material(fallback) { mainTexture = tex };
        return fogMat;
    }

    /// <summary>
    /// Cụm sương mềm: alpha cao ở TÂM, rơi dần ra mép, biến dạng bằng perlin để trông như
    /// đám bụi trắng chứ không phải hình tròn.
    /// RGB LUÔN là trắng, chỉ chỉnh ALPHA; màu sương lấy từ màu hạt.
    /// </summary>
    static Texture2D BuildFogTex()
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);  // không mipmap
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color[64 * 64];
        Vector2 c = new Vector2(32f, 32f);
        // Độ lệch nhiễu cố định để texture luôn giống nhau.
        float ox = 13.7f, oy = 13.7f;

        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Sampled at pixel centres. d is 0 at the centre and 1 at 32 px, and the corners
                // beyond it get alpha 0. At 16 px, d = 0.5 and a = 0.25 before noise.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c) / 32f;   // 0 tâm, 1 mép
                float a = Mathf.Clamp01(1f - d);
                a = a * a;   // giữ tâm dày, mép tan dần

                // Biến dạng mép bằng nhiễu để không thành hình đĩa.
                float n = Mathf.PerlinNoise(x * 0.06f + ox, y * 0.06f + oy);
                // Noise scales alpha between half and full, so the 16 px example ends between
                // 0.125 and 0.25.
                a *= Mathf.Lerp(0.5f, 1f, n);

                px[y * 64 + x] = new Color(1f, 1f, 1f, a);
            }
        }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    // ============================== SERVER ==============================

    /// <summary>Tiến trình được chạy với tham số "-server" thì là server.</summary>
    static bool IsServerProcess()
    {
        foreach (string arg in System.Environment.GetCommandLineArgs())
        {
            // Matches "-server" exactly, ignoring case. Arguments that only start with it don't
            // count.
            if (arg.ToLower() == "-server") return true;
        }
        return false;
    }
}
