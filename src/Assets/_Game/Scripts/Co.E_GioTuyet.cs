using UnityEngine;

/// <summary>
/// Hiệu ứng GIÓ TUYẾT:
///   - ĐỘC LẬP: code tự tạo particle + tự build ngay OnEnable → SP / Multiplayer / Host.
///   - Chỉ là TRANG TRÍ: không có Network Object → Fish-Net không động vào nó.
///   - Phía máy chủ (-server): tự tắt, không vẽ gì.
///
/// Cách dùng: tạo 1 object rỗng (hoặc để sẵn trong DongBang), gắn script này VÀ
/// component ParticleSystem (cùng object). Xong — không cần thiết lập gì thêm,
/// Play mode là thấy tuyết ngay.
///
/// Chỉnh đẹp: mạnh tay tăng "tốc độ gió" (mưa chéo) và "độ xoáy" (lốc xoáy).
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(ParticleSystem))]
public class BlizzardZoneEffect : MonoBehaviour
{
    [Header("Vùng gió tuyết")]
    [Label("Kích thước vùng"), Tooltip("Kích thước vùng có tuyết (rộng × cao), lấy TÂM là vị trí object. Nhìn khung màu trong Scene để canh.")]
    public Vector2 areaSize = new Vector2(12f, 8f);

    [Label("Mật độ tuyết"), Tooltip("Bao nhiêu bông tuyết sinh ra mỗi giây. Cao = bão tuyết dày đặc.")]
    public float density = 40f;

    [Header("Gió & rơi")]
    [Label("Tốc độ gió"), Tooltip("Gió thổi ngang. Dương = thổi phải, âm = thổi trái.")]
    public float windSpeed = 1.5f;

    [Label("Tốc độ rơi"), Tooltip("Tốc độ tuyết rơi xuống.")]
    public float fallSpeed = 2.5f;

    [Label("Gió giật"), Tooltip("Gió giật ngẫu nhiên mạnh nhẹ (mỗi bông một chút khác nhau).")]
    public float gust = 0.8f;

    [Label("Độ xoáy", 0f, 2f), Tooltip("Độ xoáy lốc của gió (0 = bay thẳng, cao = cuộn xoáy như bão).")]
    public float swirl = 0.4f;

    [Header("Bông tuyết")]
    [Label("Màu tuyết")] public Color color = Color.white;
    [Label("Độ đục", 0f, 1f)] public float alpha = 0.85f;
    [Label("Cỡ nhỏ nhất")] public float minSize = 0.07f;
    [Label("Cỡ lớn nhất")] public float maxSize = 0.18f;

    [Label("Thứ tự vẽ"), Tooltip("Thứ tự vẽ. Để cao cho tuyết nổi trên cảnh.")]
    public int sortingOrder = 46;

    [Label("Thời gian sống"), Tooltip("Mỗi bông tuyết sống bao lâu (giây). Nhỏ thì tuyết đỡ bay lan ra ngoài vùng.")]
    public float lifetime = 2.5f;

    [Header("Xuất hiện theo đợt (tùy chọn)")]
    [Label("Xuất hiện theo đợt"), Tooltip("Bật: chỉ có gió tuyết vài đợt ngẫu nhiên trong ngày. Tắt: lúc nào cũng có. (Chỉ áp dụng khi chơi thật; trong Editor luôn hiện để dễ canh.)")]
    public bool randomBouts;
    [Label("Số đợt mỗi ngày"), Tooltip("Mỗi ngày có mấy đợt gió tuyết.")]
    public int boutsPerDay = 3;
    [Label("Số giờ mỗi đợt"), Tooltip("Mỗi đợt kéo dài mấy giờ (giờ trong game).")]
    public int hoursPerBout = 2;
    [Label("Mã lịch (seed)"), Tooltip("Đổi số này để lịch đợt khác đi. Vùng tuyết và bão cát nên để số KHÁC nhau cho đỡ trùng giờ.")]
    public int scheduleSeed;

    // Particle dùng chung 1 material + 1 texture.
    static Material flakeMat;

    ParticleSystem ps;
    float scheduleTick;

    void OnEnable()
    {
        // Phía máy chủ: tự tắt — hiệu ứng chỉ vẽ ở máy người chơi.
        if (Application.isPlaying && IsServerProcess())
        {
            // Build never runs in a server process, and Update stays off as well.
            enabled = false;
            return;
        }
        Build();
    }

    void Update()
    {
        if (!Application.isPlaying) return;                 // trong Editor: luôn hiện để dễ canh
        if (ps == null) return;
        scheduleTick += Time.deltaTime;
        // The schedule is checked once a second, so a change shows up as much as a second late.
        if (scheduleTick < 1f) return;                      // xét lại 1 giây/lần
        scheduleTick = 0f;
        bool on = EffectsSettings.Enabled && (!randomBouts ||
            ZoneWeatherSchedule.IsActiveNow(boutsPerDay, hoursPerBout, scheduleSeed));
        var em = ps.emission;
        // Turning off only emission lets flakes already in the air finish their life instead of
        // vanishing.
        if (em.enabled != on) em.enabled = on;              // tắt/bật emission, không stop cả hệ hạt
    }

    void Build()
    {
        ps = GetComponent<ParticleSystem>();
        // Unity does not allow duration to change while the system plays, so it is stopped and
        // cleared first. This also makes each re-enable start from scratch.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        // Prewarm starts the zone already full of snow instead of filling it over one lifetime.
        main.prewarm = true;
        main.duration = 5f;
        main.startLifetime = lifetime;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = color;                     // × alpha trong gradient
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Start speed and gravity are zero, so all motion comes from velocityOverLifetime below.
        main.gravityModifier = 0f;                   // gió + rơi do velocity lo
        // The steady count is about density × lifetime: 40 × 2.5 = 100 at the defaults. At 300 ×
        // 2.5 = 750 the count is capped at 600.
        main.maxParticles = 600;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        var emission = ps.emission;
        emission.rateOverTime = density;
        // In edit mode emission is left on, so the schedule never hides the preview.
        if (Application.isPlaying)
            emission.enabled = EffectsSettings.Enabled &&
                (!randomBouts || ZoneWeatherSchedule.IsActiveNow(boutsPerDay, hoursPerBout, scheduleSeed));
        // Khi chơi, Update xét lại đợt mỗi giây.

        // Hạt sinh trải đều trong khung vùng.
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        // Flakes spawn inside the box but can drift past it by velocity × lifetime. At the
        // defaults that is up to (1.5 + 0.8) × 2.5 = 5.75 sideways and 3.0 × 2.5 = 7.5 down.
        shape.scale = new Vector3(areaSize.x, areaSize.y, 1f);
        shape.rotation = Vector3.zero;

        // Gió ngang + rơi xuống + gió giật ngẫu nhiên.
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        // The defaults give 0.7 to 2.3. If gust is larger than windSpeed, some flakes blow the
        // other way.
        vel.x = new ParticleSystem.MinMaxCurve(windSpeed - gust, windSpeed + gust);
        // Fall speed varies ±20%: 2.0 to 3.0 at the default 2.5.
        vel.y = new ParticleSystem.MinMaxCurve(-fallSpeed * 1.2f, -fallSpeed * 0.8f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        // Noise = gió xoáy.
        var noise = ps.noise;
        noise.enabled = swirl > 0.001f;
        noise.strength = swirl;
        noise.frequency = 0.4f;
        noise.scrollSpeed = 0.3f;

        // Mờ dần ở 2 đầu vòng đời.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        // Alpha ramps from 0 to alpha over the first 15% of life and back to 0 over the last 15%.
        // It is multiplied by the alpha of the start color.
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.15f),
                    new GradientAlphaKey(alpha, 0.85f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);

        var r = GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        // All instances share one static material, built once per process.
        r.sharedMaterial = GetFlakeMaterial();
        r.sortingOrder = sortingOrder;

        ps.Play();
    }

    // ============================================================
    // CHẤM TUYẾT — chạy trên mọi pipeline
    // ============================================================
    static Material GetFlakeMaterial()
    {
        if (flakeMat != null) return flakeMat;
        Texture2D tex = BuildFlakeTex();
        // Shader.Find returns null when the shader is not in the build, which falls through to the
        // built-in shaders.
        Shader pipelineShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (pipelineShader != null)
        {
            Material m = new Material(pipelineShader);
            // A new material starts opaque. These floats and keywords switch it to transparent
            // alpha blending, and at runtime the keywords are not updated from the floats by
            // themselves.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            // mainTexture is set as well so shaders reading _MainTex also get the dot.
            m.mainTexture = tex;
            flakeMat = m;
            return flakeMat;
        }
        Shader s = Shader.Find("Sprites/Default");
        if (s == null) s = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        flakeMat = new Material(s) { mainTexture = tex };
        return flakeMat;
    }

    // Chấm tròn mềm 32×32: tâm đặc (trắng) → viền mờ dần.
    static Texture2D BuildFlakeTex()
    {
        const int S = 32;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Vector2 c = new Vector2(S / 2f, S / 2f);
        Color[] px = new Color[S * S];
        for (int yy = 0; yy < S; yy++)
        {
            for (int xx = 0; xx < S; xx++)
            {
                // d is 0 at the centre and 1 at the middle of each edge. Corners go past 1 and
                // clamp to alpha 0. Cubing sharpens the falloff: d = 0.5 gives 0.125.
                float d = Vector2.Distance(new Vector2(xx + 0.5f, yy + 0.5f), c) / (S / 2f);
                float a = Mathf.Clamp01(1f - d); a = a * a * a;
                px[yy * S + xx] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(px); tex.Apply();
        return tex;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.7f, 0.9f, 1f, 0.85f);
        Gizmos.DrawWireCube(new Vector3(transform.position.x, transform.position.y, 0f),
            new Vector3(areaSize.x, areaSize.y, 0.01f));
    }

    static bool IsServerProcess()
    {
        foreach (string a in System.Environment.GetCommandLineArgs())
            if (a.ToLower() == "-server") return true;
        return false;
    }
}
