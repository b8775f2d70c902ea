/*
 * Makes a glowing-mushroom effect: soft sparkles that drift upward plus a pulsing 2D point light,
 * both set up in code on enable. Because it runs in edit mode too, the Editor shows a fixed
 * preview level, while in Play mode the effect fades in only at night, judged by TimeManager's
 * hour and EffectsSettings.Enabled. Update moves the shared nightAlpha toward its target and
 * passes a pulse factor to Apply, which sets the particle alpha, turns emission and the light on
 * or off, and scales the light. The sparkle material and its dot texture are built once and shared
 * by all instances. A process started with a "-server" argument disables the component in Play
 * mode.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Nấm phát sáng: bụi sáng li ti bay lên + vòng sáng dịu (Light2D).
/// Chỉ bật ban đêm theo TimeManager; trong Editor luôn xem thử được.
/// Tiến trình server (-server) bỏ qua hiệu ứng.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(ParticleSystem))]
public class GlowingMushroomEffect : MonoBehaviour
{
    [Header("Màu")]
    [Tooltip("Màu phát sáng của nấm (xanh lam/lục/tím ma mị tùy thích).")]
    [Label("Màu")] public Color color = new Color(0.55f, 0.9f, 1f);

    [Header("Bụi phấn lấp lánh")]
    [Tooltip("Bao nhiêu chấm sáng mỗi giây.")]
    [Label("Mật độ chấm sáng")] public float sparkleRate = 14f;
    [Tooltip("Vùng bụi phấn toả quanh nấm (bán kính).")]
    [Label("Bán kính toả")] public float sparkleRadius = 0.5f;
    [Tooltip("Chấm sáng bay lên nhanh chậm.")]
    [Label("Tốc độ bay lên")] public float riseSpeed = 0.35f;
    [Label("Cỡ nhỏ nhất")] public float minSize = 0.04f;
    [Label("Cỡ lớn nhất")] public float maxSize = 0.11f;
    [Tooltip("Mỗi chấm sáng sống bao lâu (giây) — ngắn thì lấp lánh dồn dập.")]
    [Label("Thời gian sống")] public float sparkleLifetime = 1.5f;
    [Label("Thứ tự vẽ")] public int sortingOrder = 32;

    [Header("Vòng sáng dịu (Light2D)")]
    [Tooltip("0 = không cần vòng sáng, chỉ có bụi phấn.")]
    [Label("Bán kính vòng sáng")] public float lightRadius = 1.2f;
    [Label("Độ sáng")] public float lightIntensity = 0.5f;
    [Label("Tốc độ thở")] public float pulseSpeed = 1.2f;

    [Header("Giờ đêm (theo giờ game)")]
    [Label("Giờ bắt đầu tối")] public int nightStartHour = 18;
    [Label("Giờ trời sáng")] public int nightEndHour = 6;
    [Label("Tốc độ hiện/tan")] public float fadeSpeed = 0.6f;

    [Header("Xem thử trong Editor")]
    [Label("Độ hiện khi xem thử", 0f, 1f)] public float editorPreview = 0.7f;

    /// <summary>
    /// This is created on first use by GetSparkleMaterial and reused by every mushroom.
    /// </summary>
    static Material sparkleMat;

    ParticleSystem ps;
    Light2D glowLight;
    /// <summary>
    /// This is the current fade level, 0 for hidden and 1 for full night.
    /// </summary>
    float nightAlpha;

    void OnEnable()
    {
        // The server check applies only in Play mode, so the effect is still built for preview in
        // the Editor.
        if (Application.isPlaying && IsServerProcess()) { enabled = false; return; }
        Build();
    }

    void Build()
    {
        ps = GetComponent<ParticleSystem>();
        if (ps == null) ps = gameObject.AddComponent<ParticleSystem>();
        // Stopping and clearing lets each rebuild on enable start from an empty system.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        glowLight = GetComponent<Light2D>();
        if (glowLight == null) glowLight = gameObject.AddComponent<Light2D>();
        glowLight.lightType = Light2D.LightType.Point;
        glowLight.color = color;
        // With lightRadius 1.2 the inner radius is 0.24 and the outer is 1.2; the outer radius
        // never drops below 0.01.
        glowLight.pointLightInnerRadius = lightRadius * 0.2f;
        glowLight.pointLightOuterRadius = Mathf.Max(0.01f, lightRadius);
        glowLight.falloffIntensity = 0.8f;
        // The light starts dark; Apply sets the real intensity from nightAlpha.
        glowLight.intensity = 0f;

        var main = ps.main;
        main.loop = true;
        main.prewarm = true;
        // Each particle lives between 60% and 100% of sparkleLifetime, so 1.5 gives 0.9 to 1.5 s.
        main.startLifetime = new ParticleSystem.MinMaxCurve(sparkleLifetime * 0.6f, sparkleLifetime);
        // With zero start speed, all motion comes from velocityOverLifetime below.
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = new Color(color.r, color.g, color.b, 1f);
        main.gravityModifier = 0f;
        // At 14 per second and at most 1.5 s each, about 21 particles are alive at once, well
        // under this cap.
        main.maxParticles = 80;
        // Local space makes the sparkles move with the mushroom's transform.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        var emission = ps.emission;
        emission.rateOverTime = sparkleRate;

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = sparkleRadius;

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
        // With riseSpeed 0.35, each sparkle rises at 0.21 to 0.42 units per second and sways up to
        // 0.08 sideways.
        vel.y = new ParticleSystem.MinMaxCurve(riseSpeed * 0.6f, riseSpeed * 1.2f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        // bụi lấp lánh: mờ→rõ→mờ
        var colOL = ps.colorOverLifetime;
        colOL.enabled = true;
        var g = new Gradient();
        // The color stays white; only alpha changes, peaking at 40% of the lifetime.
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0f, 1f) });
        colOL.color = new ParticleSystem.MinMaxGradient(g);

        var sizeOL = ps.sizeOverLifetime;
        sizeOL.enabled = true;
        var sizeCurve = new AnimationCurve(
            new Keyframe(0f, 0.2f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.2f));
        // This curve scales the start size, from 20% to full at 40% of life and back to 20%.
        sizeOL.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        var pr = GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.sharedMaterial = GetSparkleMaterial();
        pr.sortingOrder = sortingOrder;

        // In Play mode the effect starts hidden and fades in; in the Editor it jumps straight to
        // the preview level.
        nightAlpha = Application.isPlaying ? 0f : editorPreview;
        Apply(1f);
        ps.Play();
    }

    void Update()
    {
        if (ps == null) return;
        float target;
        if (!Application.isPlaying) target = editorPreview;
        else target = EffectsSettings.Enabled && IsNight() ? 1f : 0f;
        // The fade moves at most fadeSpeed per second, so 0.6 takes about 1.67 s to go from 0 to
        // 1.
        nightAlpha = Mathf.MoveTowards(nightAlpha, target, fadeSpeed * Time.deltaTime);

        // The sine wave is mapped to a factor between 0.75 and 1.0, so the light swings between
        // those fractions of its peak.
        float pulse = 0.75f + 0.25f * (Mathf.Sin(Time.time * pulseSpeed) + 1f) * 0.5f;
        Apply(pulse);
    }

    void Apply(float pulse)
    {
        var main = ps.main;
        var c = color;
        // The start alpha affects only newly emitted particles; ones already alive keep their
        // color.
        c.a = Mathf.Clamp01(nightAlpha);
        main.startColor = c;

        var em = ps.emission;
        // Below 0.01 emission stops and the light turns off, though live sparkles finish their
        // lifetime.
        bool vis = nightAlpha > 0.01f;
        // The values are written only when they change, not every frame.
        if (em.enabled != vis) em.enabled = vis;
        // This restarts the system if something stopped it while it should be visible.
        if (vis && !ps.isPlaying) ps.Play();

        if (glowLight != null)
        {
            glowLight.intensity = nightAlpha * lightIntensity * pulse;
            if (glowLight.enabled != vis) glowLight.enabled = vis;
        }
    }

    bool IsNight()
    {
        // With no TimeManager, it is never night and the effect stays hidden in Play mode.
        if (TimeManager.Instance == null) return false;
        int h = TimeManager.Instance.currentHour.Value;
        // A start hour after the end hour wraps past midnight: with 18 and 6, hours 18 to 23 and 0
        // to 5 count as night, hour 3 is night, and hour 6 is day. Equal hours never count as
        // night.
        if (nightStartHour > nightEndHour)
            return h >= nightStartHour || h < nightEndHour;
        return h >= nightStartHour && h < nightEndHour;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(color.r, color.g, color.b, 0.8f);
        // The wire sphere shows the sparkle spawn radius in the Scene view.
        Gizmos.DrawWireSphere(transform.position, sparkleRadius);
    }

    // ---------- hạt sáng (texture + material) tạo bằng code ----------
    static Material GetSparkleMaterial()
    {
        if (sparkleMat != null) return sparkleMat;
        Texture2D tex = BuildDot();
        // Shader.Find returns null when this shader is not available, which sends the code to the
        // fallbacks below.
        var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh != null)
        {
            var m = new Material(sh);
            m.SetFloat("_Surface", 1f);            // transparent
            m.SetFloat("_Blend", 2f);              // additive
            // SrcAlpha with One adds the faded sparkle color onto what is behind it.
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            // These properties are set only if the shader has them.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = tex;
            sparkleMat = m;
            return sparkleMat;
        }
        // If "Sprites/Default" is not found, the legacy additive particle shader is tried next.
        var fb = Shader.Find("Sprites/Default");
        if (fb == null) fb = Shader.Find("Legacy Shaders/Particles/Additive");
        var mb = new Material(fb) { mainTexture = tex };
        sparkleMat = mb;
        return sparkleMat;
    }

    // chấm tròn trắng mềm cho bụi phấn
    static Texture2D BuildDot()
    {
        // The dot is a 32 by 32 texture with no mipmaps, clamped so its edges do not repeat.
        const int S = 32;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Vector2 mid = new Vector2(S / 2f, S / 2f);
        var c = new Color[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // This is the distance from the pixel center to the texture center, divided by the
                // radius of 16. The center is near 0, the edge midpoints are 1, and the corners
                // are above 1, so they clamp to transparent.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), mid) / (S / 2f);
                float a = Mathf.Clamp01(1f - d);
                // A pixel halfway out has d 0.5, which gives an alpha of 0.5 cubed, or 0.125.
                a = a * a * a;    // lõi rất sáng, rìa mềm dần
                c[y * S + x] = new Color(1f, 1f, 1f, a);
            }
        tex.SetPixels(c);
        tex.Apply();
        return tex;
    }

    static bool IsServerProcess()
    {
        // The match ignores case but must be the whole argument.
        foreach (string a in System.Environment.GetCommandLineArgs())
            if (a.ToLower() == "-server") return true;
        return false;
    }
}
