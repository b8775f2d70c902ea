using UnityEngine;

/// <summary>
/// Bụi theo chân khi đi. CHẠY Ở MÁY KHÁCH — tự xác định client/server qua command
/// line (không cần NetworkBehaviour), gắn lên bất kỳ Player nào.
///
/// Hạt bụi là chấm tròn mờ tự vẽ bằng code, không cần asset.
/// </summary>
public class FootstepDustEffect : MonoBehaviour
{
    [Header("Hạt bụi")]
    [Label("Màu bụi")]
    public Color color = new Color(0.76f, 0.68f, 0.54f);
    [Label("Độ đục", 0f, 1f)]
    public float alpha = 0.5f;
    [Tooltip("Bụi sinh ở dưới tâm nhân vật bao nhiêu (âm = xuống dưới, canh cho đúng bàn chân).")]
    [Label("Lệch xuống chân")]
    public float feetOffsetY = -0.35f;
    [Label("Cỡ bụi")]
    public float size = 0.18f;
    [Tooltip("Mỗi hạt bụi sống bao lâu rồi tan.")]
    [Label("Thời gian sống")]
    public float lifetime = 0.55f;
    [Tooltip("Vẽ sau nhân vật bao nhiêu bậc (âm = phía sau chân cho đẹp).")]
    [Label("Thứ tự so với nhân vật")]
    public int sortingOffset = -1;

    [Header("Nhạy di chuyển")]
    [Tooltip("Đi nhanh hơn mức này (đơn vị/giây) thì mới tung bụi.")]
    [Label("Ngưỡng di chuyển")]
    public float moveThreshold = 0.6f;
    [Tooltip("Bao nhiêu hạt bụi mỗi giây khi đang đi.")]
    [Label("Mật độ bụi")]
    public float puffsPerSecond = 12f;

    private ParticleSystem ps;
    private Vector3 lastPos;
    private bool ready;
    private PlayerStats stats;

    /// <summary>
    /// Returning straight after setting enabled to false means a "-server" process never builds the
    /// particle system and Update never runs.
    /// </summary>
    void OnEnable()
    {
        // CHỈ CLIENT: server không cần hiệu ứng.
        if (IsServerProcess()) { enabled = false; return; }

        if (ps == null)
        {
            // Tìm child "FootDust" (có sẵn hoặc vừa Build)
            var dustChild = transform.Find("FootDust");
            if (dustChild != null)
                ps = dustChild.GetComponent<ParticleSystem>();
            if (ps == null)
                Build();
            else
                ready = true;
        }
        // Reset here so the first Update after re-enabling does not count movement that happened
        // while disabled.
        lastPos = transform.position;
    }

    void Build()
    {
        // Build runs only when no usable ParticleSystem was found, so any "FootDust" child here
        // lacks one and is removed. Destroy takes effect at the end of the frame.
        foreach (Transform t in transform)
            if (t.name == "FootDust") Destroy(t.gameObject);

        GameObject go = new GameObject("FootDust");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, feetOffsetY, 0f);

        ps = go.AddComponent<ParticleSystem>();
        // AddComponent leaves the new system playing, so it is stopped and cleared before the
        // modules are set. Play is called only after setup.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop            = true; // hạt CÒN SỐNG thì có thể ngừng sinh tạm, không tan sạch
        main.startLifetime   = lifetime;
        main.startSpeed      = 0f;
        // With size 0.18, puffs start between 0.126 and 0.234.
        main.startSize       = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
        main.startColor      = new Color(color.r, color.g, color.b, alpha);
        main.gravityModifier = 0f;
        // At 12 puffs/s with a 0.55 s life, about 7 are alive at once, so 60 leaves wide headroom
        // if these values are raised.
        main.maxParticles    = 60;
        // In world space, puffs stay where they were dropped instead of following the player.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = ps.emission;
        emission.rateOverTime = puffsPerSecond;
        emission.enabled      = false; // bật ở Update khi thật sự đi

        // Sinh phẳng trải rộng dưới chân.
        var shape = ps.shape;
        shape.enabled   = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale     = new Vector3(0.25f, 0.05f, 1f);

        // Bay lên nhẹ + loe rộng + mờ dần.
        var vol = ps.velocityOverLifetime;
        vol.enabled = true;
        vol.space   = ParticleSystemSimulationSpace.Local;
        vol.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
        vol.y = new ParticleSystem.MinMaxCurve( 0.15f,  0.5f);
        vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        var sizeCurve = new AnimationCurve(
            new Keyframe(0f, 0.6f),
            new Keyframe(1f, 1.5f));
        // Multiplies the start size from 0.6 to 1.5 over a puff's life, so a 0.18 puff grows from
        // 0.108 to 0.27.
        sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Alpha fades in over the first quarter of life and then out to 0. It multiplies the start
        // alpha, so the peak is alpha itself.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.25f),
                new GradientAlphaKey(0f, 1f)
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode  = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = GetDustMaterial();
        var sr = GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            renderer.sortingLayerID = sr.sortingLayerID;
            // With sortingOffset -1 and a sprite at order 5, dust draws at 4, behind the
            // character. The first SpriteRenderer found, possibly on this object, sets the layer.
            renderer.sortingOrder   = sr.sortingOrder + sortingOffset;
        }

        ps.Play();
        ready = true;
    }

    void Update()
    {
        // Update does nothing until OnEnable or Build has found or made a particle system.
        if (!ready || ps == null) return;

        // Đo vận tốc từ CHUYỂN ĐỘNG THẬT (đã đúng ở mọi máy: local player tự điều
        // khiển, remote đi theo sync) — không đụng vào Rigidbody2D.
        Vector3 now = transform.position;
        float dt = Time.deltaTime;
        // A zero deltaTime, such as when timeScale is 0, gives speed 0 instead of a division by
        // zero.
        float speed = dt > 0f ? Vector3.Distance(now, lastPos) / dt : 0f;
        lastPos = now;

        // The upper limit of 40 units/s keeps one-frame jumps from emitting dust. A 2-unit jump in
        // a 0.016 s frame reads as 125 units/s and emits nothing.
        bool sprinting = EffectsSettings.Enabled && speed > moveThreshold && speed < 40f;

        if (stats == null) stats = GetComponent<PlayerStats>();
        if (stats != null)
        {
            // Any positive dauChanId.Value turns dust off, whatever the speed.
            if (stats.dauChanId.Value > 0) sprinting = false;
            // Đang cưỡi thú thì hạ chỗ sinh bụi xuống thấp hơn.
            float yMuc = (stats.dangCuoi.Value && !string.IsNullOrEmpty(stats.thuCuoiId.Value)) ? -0.55f : feetOffsetY;
            Transform psT = ps.transform;
            // The position is written only when the target height changes, not every frame.
            if (!Mathf.Approximately(psT.localPosition.y, yMuc))
                psT.localPosition = new Vector3(0f, yMuc, 0f);
        }

        var emission = ps.emission;
        if (emission.enabled != sprinting)
            emission.enabled = sprinting;
    }

    // ===================== MATERIAL bụi (tự vẽ) ======================
    static Material dustMat;
    static Material GetDustMaterial()
    {
        if (dustMat != null) return dustMat;

        Texture2D dotTex = BuildDustTex();
        Shader lit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (lit != null)
        {
            // No inspector step applies these surface floats and keywords, so they are set
            // together by hand for transparent blending.
            Material m = new Material(lit);
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 10f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
            if (m.HasProperty("_BaseMap"))   m.SetTexture("_BaseMap", dotTex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = dotTex;
            dustMat = m;
            return dustMat;
        }

        Shader sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        dustMat = new Material(sh) { mainTexture = dotTex };
        return dustMat;
    }

    /// <summary>Chấm tròn trắng mờ dần ra rìa — tạo sẵn bằng code, không cần file ảnh.</summary>
    static Texture2D BuildDustTex()
    {
        const int size = 32;
        Texture2D t       = new Texture2D(size, size, TextureFormat.RGBA32, false)
           { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Texture2D tex     = t;
        Vector2   center  = new Vector2(size / 2f, size / 2f);
        Color[]   pixels  = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance is measured from each pixel's centre and scaled so the edge of the
                // circle is 1.
                float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / (size / 2f);
                float a    = Mathf.Clamp01(1f - dist);
                // Squaring gives a soft edge: halfway out, alpha is 0.25. Corners beyond the
                // radius clamp to 0.
                a *= a; // mờ nhiều ở rìa
                pixels[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // Server và client cùng một EXE, phân theo command line lúc boot.
    static bool IsServerProcess()
    {
        foreach (string a in System.Environment.GetCommandLineArgs())
            if (a.ToLower() == "-server") return true;
        return false;
    }
}
