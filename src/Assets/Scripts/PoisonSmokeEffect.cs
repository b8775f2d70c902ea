using UnityEngine;

/// <summary>
/// Hiệu ứng khói độc bốc lên. Đính vào một GameObject trong thế giới (ví dụ con quái),
/// nó tự dâng khói từ vùng xung quanh lên ngọn, quẩn quanh một chút rồi mờ tan.
/// Phát chậm thôi, không gây vệt đen như nổ, nên dùng được cho cả khu đầm lẫn quái đến liên tục.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(ParticleSystem))]
public class PoisonSmokeEffect : MonoBehaviour
{
    [Header("Vùng phun khói")]
    [Tooltip("Bề rộng dải khói (lấy tâm là vị trí object). Chỉnh cho vừa bề rộng vũng nước. "
        + "Nhìn khung màu trong Scene để canh.")]
    [Label("Bề rộng vùng")] public float areaWidth = 4f;
    [Tooltip("Bao nhiêu luồng khói bốc lên mỗi giây. Cao = dày đặc hơn.")]
    [Label("Mật độ khói")] public float spawnRate = 6f;

    [Header("Màu & hình khói")]
    [Tooltip("Màu khói. Xanh nhợt = độc, tím = ma quái... tùy bạn.")]
    [Label("Màu khói")] public Color color = new Color(0.55f, 0.85f, 0.40f);
    [Tooltip("Độ đục tối đa của khói (0 = trong suốt, 1 = đặc). Để vừa phải cho mờ ảo.")]
    [Label("Độ đục tối đa", 0f, 1f)] public float maxAlpha = 0.45f;
    [Label("Cỡ nhỏ nhất")] public float minSize = 0.8f;
    [Label("Cỡ lớn nhất")] public float maxSize = 1.8f;
    [Tooltip("Thứ tự vẽ. Để cao cho khói nổi trên mặt nước.")]
    [Label("Thứ tự vẽ")] public int sortingOrder = 45;

    [Header("Chuyển động")]
    [Tooltip("Tốc độ khói bốc lên (đơn vị/giây).")]
    [Label("Tốc độ bốc lên")] public float riseSpeed = 0.8f;
    [Tooltip("Khói lắc trái phải khi bay lên nhiều hay ít.")]
    [Label("Độ lắc ngang")] public float drift = 0.25f;
    [Tooltip("Mỗi luồng khói sống bao lâu (giây) trước khi tan.")]
    [Label("Thời gian sống")] public float lifetime = 3.5f;

    private static Material smokeMat;
    private ParticleSystem ps;

    // Người chơi tắt hiệu ứng vẫn thấy khói phụt ra rồi tan dần,
    // chứ không biến mất ngay, nên cứ theo dõi cờ chung mà ngừng/bắt lại phát.
    private void Update()
    {
        if (!Application.isPlaying || ps == null) return;
        var emission = ps.emission;
        bool enabled = EffectsSettings.Enabled;
        if (emission.enabled != enabled)
            emission.enabled = enabled;
    }

    /// <summary>
    /// ExecuteAlways makes this run in the editor too, so settings preview outside Play mode. In a
    /// -server process the component disables itself before Build, so ps stays null and Update
    /// never runs.
    /// </summary>
    private void OnEnable()
    {
        // Server không có gì cần hiển thị, tự tắt luôn.
        if (Application.isPlaying && IsServerProcess()) { enabled = false; return; }
        Build();
    }

    private void Build()
    {
        ps = GetComponent<ParticleSystem>();
        // Stop and clear come before reconfiguring, because Unity rejects a new duration while the
        // system is playing. Clearing also drops particles made with the old settings.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.duration = 5f;
        main.startLifetime = lifetime;
        // With zero start speed, all motion comes from velocityOverLifetime.
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        // The gradient's colour keys are white, so the tint comes only from startColor and the
        // gradient shapes alpha alone.
        main.startColor = color;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = 0f;
        // At the defaults about 6 × 3.5 = 21 particles are alive. The cap only binds when
        // spawnRate × lifetime exceeds 200.
        main.maxParticles = 200;
        // In local space, smoke already emitted moves with the object.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        var emission = ps.emission;
        emission.rateOverTime = spawnRate;

        // Phun từ một dải ngang phía dưới.
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(areaWidth, 0.1f, 1f);
        shape.rotation = Vector3.zero;

        // Bốc lên, lắc ngang nhẹ.
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(-drift, drift);
        // Rise speed varies by ±30%. At 0.8 that is 0.56 to 1.04 units per second, so over 3.5 s a
        // puff climbs about 2 to 3.6 units.
        vel.y = new ParticleSystem.MinMaxCurve(riseSpeed * 0.7f, riseSpeed * 1.3f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        // Hiện lên, đậm nhất ở giữa đời, rồi mờ dần tan biến.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(maxAlpha, 0.3f),
                new GradientAlphaKey(maxAlpha * 0.7f, 0.7f),
                new GradientAlphaKey(0f, 1f),
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        // To dần ra khi lên cao.
        var sizeOverLife = ps.sizeOverLifetime;
        sizeOverLife.enabled = true;
        AnimationCurve curve = new AnimationCurve(
            new Keyframe(0f, 0.5f), new Keyframe(1f, 1.4f));
        // The size multiplier goes from 0.5 at birth to 1.4 at death. A puff that starts at 0.8
        // grows from 0.4 to 1.12.
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, curve);

        var rend = GetComponent<ParticleSystemRenderer>();
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.sharedMaterial = GetSmokeMaterial();
        rend.sortingOrder = sortingOrder;

        ps.Play();
    }

    private static Material GetSmokeMaterial()
    {
        // One material and texture are shared by every instance, so all smoke sources show the
        // same noise pattern.
        if (smokeMat != null) return smokeMat;

        Texture2D smokeTex = BuildSmokeTex();

        // Ưu tiên shader Particles/Unlit của URP, đúng vật liệu pipeline đang dùng.
        Shader s = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (s != null)
        {
            // On a material made in code, setting _Surface does not switch blend state or keywords
            // by itself, so each is set explicitly. 3000 is the Transparent queue.
            smokeMat = new Material(s);
            smokeMat.SetFloat("_Surface", 1);        // Transparent
            smokeMat.SetFloat("_Blend", 0);          // Alpha
            smokeMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            smokeMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            smokeMat.SetFloat("_ZWrite", 0);
            smokeMat.SetFloat("_ColorMode", 0);
            smokeMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            smokeMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            smokeMat.renderQueue = 3000;
            if (smokeMat.HasProperty("_BaseMap")) smokeMat.SetTexture("_BaseMap", smokeTex);
            if (smokeMat.HasProperty("_BaseColor")) smokeMat.SetColor("_BaseColor", Color.white);
            smokeMat.mainTexture = smokeTex;
        }
        else
        {
            Shader fallback = Shader.Find("Sprites/Default");
            if (fallback == null) fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            smokeMat = new Material(fallback);
            smokeMat.mainTexture = smokeTex;
        }

        return smokeMat;
    }

    /// <summary>Sinh sẵn một cụm khói tròn mờ (đậm ở giữa, mờ dần ra xung quanh).</summary>
    private static Texture2D BuildSmokeTex()
    {
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        // Clamp stops bilinear sampling from pulling in the opposite edge.
        tex.wrapMode = TextureWrapMode.Clamp;

        Vector2 center = new Vector2(size / 2f, size / 2f);
        Color[] cols = new Color[size * size];
        // The random offset makes the noise pattern differ from run to run.
        float seed = Random.Range(0f, 100f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // d is 0 at the centre and 1 at the edge of the inscribed circle. Beyond that
                // alpha is 0, so the corners are empty.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / (size / 2f);
                float a = Mathf.Clamp01(1f - d);
                a = a * a; // cong hơn, mềm hơn
                // Thêm nhiễu Perlin nhẹ để mép khói không tròn trịa đơn thuần.
                float noise = Mathf.PerlinNoise(x * 0.09f + seed, y * 0.09f + seed);
                // Noise scales alpha to between 55% and 100%. Halfway out (d 0.5) alpha lies
                // between about 0.14 and 0.25.
                a *= Mathf.Lerp(0.55f, 1f, noise);
                cols[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(cols);
        tex.Apply();
        return tex;
    }

    private void OnDrawGizmos()
    {
        // Khung bề rộng vùng phun, dễ canh khi để ở tâm vũng nước.
        Gizmos.color = new Color(color.r, color.g, color.b, 0.85f);
        Gizmos.DrawWireCube(new Vector3(transform.position.x, transform.position.y, 0), new Vector3(areaWidth, 0.3f, 0.01f));
    }

    private static bool IsServerProcess()
    {
        foreach (string arg in System.Environment.GetCommandLineArgs())
        {
            // Only an exact "-server" argument counts, in any letter case.
            if (string.Equals(arg, "-server", System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
