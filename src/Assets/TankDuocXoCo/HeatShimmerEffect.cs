/*
 * Turns the attached ParticleSystem into a faint, rising heat-haze strip by setting every module
 * from code, and rebuilds it on each enable, in edit mode as well because of ExecuteAlways. In
 * play mode, OnEnable first checks the command line and switches the component off in a server
 * process, so no particles are built there. Build stops and clears the system, sets the main,
 * emission, shape, velocity, noise and colour-over-lifetime modules and the renderer, then plays
 * it. All instances share one lazily created material with a procedural soft-dot texture. While
 * playing, Update turns emission on or off to match EffectsSettings.Enabled.
 */
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(ParticleSystem))]
public class HeatShimmerEffect : MonoBehaviour
{
    void OnEnable()
    {
        // Server không render hiệu ứng hạt.
        if (Application.isPlaying && IsServerProcess())
        {
            // Disabling the component also stops Update, and ps stays null, so the server never
            // touches the particle system.
            enabled = false;
            return;
        }
        // Build runs on every enable, so Inspector edits only take effect after the component is
        // enabled again.
        Build();
    }
    void Build()
    {
        ps = GetComponent<ParticleSystem>();
        // Clearing first means no particles made with the previous settings survive a rebuild.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var mo = ps.main;
        mo.loop = true;
        // Prewarm simulates one full 5-second loop, so the strip is already full on the first
        // frame.
        mo.prewarm = true;            // lan khí có sẵn ngay lúc bật
        mo.duration = 5f;
        mo.startLifetime = lifetime;
        mo.startSpeed = 0f;           // chuyển động do velocity module, để dễ chỉnh 2 trục riêng
        mo.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        mo.startColor = new Color(color.r, color.g, color.b, alpha);
        mo.gravityModifier = 0f;      // không bị rơi, không tích luỹ lớp dưới đáy
        // With the defaults, 45 per second times a 1.6 s lifetime gives about 72 live particles,
        // well under this cap of 300.
        mo.maxParticles = 300;
        mo.simulationSpace = ParticleSystemSimulationSpace.Local;

        var em = ps.emission;
        em.rateOverTime = density;

        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Box;
        sh.scale = new Vector3(areaSize.x, 0.1f, 1f);      // 2D particle z=0 nên phải scale z=1
        // With areaSize (10, 4), emission comes from a 10-unit-wide strip 2 units below the
        // transform, which is the bottom edge of the gizmo box centred on the transform.
        sh.position = new Vector3(0f, -areaSize.y * 0.5f, 0f); // tâm component đặt ngang mép dưới vùng

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
        // A riseSpeed of 1.2 gives 0.96 to 1.44 units per second, so over a 1.6 s lifetime a
        // particle rises about 1.5 to 2.3 units.
        vel.y = new ParticleSystem.MinMaxCurve(riseSpeed * 0.8f, riseSpeed * 1.2f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        var noi = ps.noise;
        // Noise is switched off completely when wobble is effectively zero, not just set to zero
        // strength.
        noi.enabled = wobble > 0.001f;
        noi.strength = wobble;        // gợn sóng ngang
        noi.frequency = 0.6f;
        noi.scrollSpeed = 0.8f;
        noi.damping = true;

        // Fade in/out bằng alpha theo tuổi hạt: 0 -> 1 (30%) -> 1 (70%) -> 0.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);

        var rend = GetComponent<ParticleSystemRenderer>();
        rend.renderMode = ParticleSystemRenderMode.Stretch;    // kéo dài theo velocity -> vệt sóng dọc
        // A negative streak is clamped to 0, which leaves only the fixed lengthScale stretch.
        rend.velocityScale = Mathf.Max(0f, streak);
        rend.lengthScale = 2f;
        rend.sharedMaterial = GetShimmerMaterial();
        rend.sortingOrder = sortingOrder;

        ps.Play();
    }

    static Material GetShimmerMaterial()
    {
        // The cache is static, so the first instance to build creates the material and every later
        // instance reuses it.
        if (shimmerMat != null) return shimmerMat;

        var tex = BuildShimmerTex();
        var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh != null)
        {
            var m = new Material(sh);
            // Particles/Unlit: transparent, alpha blend thường.
            m.SetFloat("_Surface", 1f);      // Transparent
            m.SetFloat("_Blend", 0f);        // Alpha
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = tex;
            shimmerMat = m;
        }
        else
        {
            // Without URP, Sprites/Default is tried first, then the legacy alpha-blended particle
            // shader.
            var fallback = Shader.Find("Sprites/Default");
            if (fallback == null) fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            shimmerMat = new Material(fallback) { mainTexture = tex };
        }
        return shimmerMat;
    }

    /// <summary>Texture bụi mờ: lõi mềm, biên mờ dần. Nhỏ thôi - Stretch kéo dài nó theo velocity.</summary>
    static Texture2D BuildShimmerTex()
    {
        const int n = 32;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        var pix = new Color[n * n];
        var doan = new Vector2(n * 0.5f, n * 0.5f);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // d is the distance from the pixel centre to the texture centre divided by the
                // 16-pixel radius, so it is 0 at the centre and 1 at the inscribed circle.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), doan) / (n * 0.5f);
                float a = Mathf.Clamp01(1f - d);
                // Squaring the falloff softens the edge: a pixel with d = 0.5 gets alpha 0.25, and
                // pixels at d ≥ 1 (the corners) are fully transparent.
                a *= a; // lõi mềm, biên mờ dần - không để vẽ ra "chấm tròn"
                pix[y * n + x] = new Color(1f, 1f, 1f, a);
            }
        }
        t.SetPixels(pix);
        t.Apply();
        return t;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 0.85f, 0.4f, 0.85f);
        // Z is dropped so the box is drawn in the 2D plane whatever the transform's depth.
        var center = new Vector3(transform.position.x, transform.position.y, 0f);
        Gizmos.DrawWireCube(center, new Vector3(areaSize.x, areaSize.y, 0.01f));
    }

    static bool IsServerProcess()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
            if (args[i].ToLower() == "-server")
                return true;
        return false;
    }

    [Header("Vùng bốc hơi nóng")]
    [Tooltip("Kích thước vùng (rộng × cao). Hơi nóng bốc lên từ mép dưới vùng. Nhìn khung màu trong Scene để canh.")]
    public Vector2 areaSize = new Vector2(10f, 4f);
    [Tooltip("Bao nhiêu vệt khí/giây. Cao = dày, lung linh rõ hơn.")]
    public float density = 45f;

    [Header("Bốc & gợn")]
    [Tooltip("Tốc độ hơi nóng bốc lên.")]
    public float riseSpeed = 1.2f;
    [Tooltip("Độ gợn sóng ngang (lung linh). Cao = rung rinh mạnh như nắng cực gắt.")]
    [Range(0f, 1.5f)]
    public float wobble = 0.35f;
    [Tooltip("Kéo dài vệt khí theo chiều bốc lên. Cao = vệt dọc dài, ra dáng sóng nhiệt.")]
    public float streak = 0.3f;

    [Header("Hình khí nóng")]
    [Tooltip("Màu hơi nóng. Để trắng hơi ngả vàng ấm, ĐỪNG đậm - shimmer phải mờ ảo.")]
    public Color color = new Color(1f, 0.97f, 0.88f);
    [Tooltip("Độ đục. Để RẤT THẤP (0.06-0.15) cho lung linh mờ, không thành khói.")]
    [Range(0f, 1f)]
    public float alpha = 0.10f;
    public float minSize = 0.25f;
    public float maxSize = 0.6f;
    [Tooltip("Mỗi vệt khí sống bao lâu (giây).")]
    public float lifetime = 1.6f;
    [Tooltip("Thứ tự vẽ. Cao để hơi nóng nổi trên cảnh.")]
    public int sortingOrder = 90;

    // Mọi instance dùng chung một material.
    private static Material shimmerMat;

    private ParticleSystem ps;

    void Update()
    {
        // In edit mode, or when OnEnable disabled the component before building, there is nothing
        // to toggle.
        if (!Application.isPlaying || ps == null) return;
        var em = ps.emission;
        bool on = EffectsSettings.Enabled;
        // Emission is written only when it differs, so the module is not reassigned every frame.
        if (em.enabled != on) em.enabled = on;
    }
}
