using UnityEngine;

/// <summary>
/// AI cho BƯỚM.
/// - Animator (tùy có/không): 1 state vẫy cánh = "Butterfly_Fly"  -- đổi qua ô "Tên hoạt ảnh vẫy cánh".
///   Có thể đặt thêm state riêng lúc đậu ở ô "Hoạt ảnh lúc đậu".
/// - Cách di chuyển: bướm BAY ra một điểm RỒI MỚI đậu (không bao giờ teleport vào đậu thẳng);
///   lúc bay thì rung lắc, gần tới nơi thì bớt rung. Đậu xong một lúc lại cất cánh bay sang chỗ khác.
/// - Chỗ đậu: chỉ đậu tại những "Điểm đậu" đã tạo sẵn (bông hoa, ngọn cỏ).
///   Cách tạo: Tạo GameObject rỗng rồi đặt nó vào bông hoa/ngọn cỏ, kéo nó vào "Chỗ đậu" của Inspector.
///   Để trống "Chỗ đậu" thì chỉ tự bay sang một điểm ngẫu nhiên rồi đáp nghỉ ngay tại đó.
/// - VÙNG BAY: kéo một BoxCollider2D vào "Vùng bay" để bướm chỉ lượn trong khu đó.
///   Chưa gán Vùng bay thì bay quanh vị trí ban đầu trong "Bán kính bay quanh".
/// - Ban đêm (theo giờ game) bướm rắc bụi phấn lấp lánh lúc bay/lượn.
/// </summary>
public class ButterflyAI : MonoBehaviour
{
    [Header("Hình ảnh & Hoạt ảnh")]
    [Label("Sprite")] public SpriteRenderer spriteRenderer;
    [Label("Animator")] public Animator animator;
    [Tooltip("Tên state vẫy cánh trong Animator.")]
    [Label("Tên hoạt ảnh vẫy cánh")] public string flyAnim = "Butterfly_Fly";
    [Tooltip("Tên state lúc đậu (để trống = vẫn dùng hoạt ảnh vẫy cánh như khi bay).")]
    [Label("Hoạt ảnh lúc đậu")] public string perchAnim = "";
    [Tooltip("Ảnh gốc quay mặt sang PHẢI thì bật, quay sang TRÁI thì tắt.")]
    [Label("Ảnh quay sang phải")] public bool spriteFacesRight = true;
    [Tooltip("Bán kính bay quanh khi KHÔNG gán Vùng bay.")]
    [Label("Bán kính bay quanh")] public float freeRoamRadius = 4f;

    [Header("Bay")]
    [Tooltip("Tốc độ bay (bướm nên chậm, thong dong).")]
    [Label("Tốc độ bay")] public float flySpeed = 1.6f;
    [Tooltip("Đến gần đích chừng này thì coi như tới nơi.")]
    [Label("Khoảng tới nơi")] public float arriveDistance = 0.12f;
    [Tooltip("Đậu chán rồi thì bao nhiêu % là bay ra chỗ trống lượn, thay vì sang chỗ đậu khác.")]
    [Label("Tỉ lệ bay ra chỗ trống", 0f, 1f)] public float wanderChance = 0.6f;
    [Tooltip("Một chuyến lượn thì vọt qua mấy điểm giữa trời trước khi tìm chỗ đậu.")]
    [Label("Số chặng lượn tối thiểu")] public int minWanderHops = 2;
    [Label("Số chặng lượn tối đa")] public int maxWanderHops = 4;
    [Tooltip("Tới mỗi điểm giữa trời thì lượn tại chỗ bao lâu (giây).")]
    [Label("Lượn tại chỗ tối thiểu")] public float minHoverTime = 0.3f;
    [Label("Lượn tại chỗ tối đa")] public float maxHoverTime = 1f;

    [Header("Rung rinh (bay kiểu bướm)")]
    [Tooltip("Dập dềnh lên xuống bao nhiêu.")]
    [Label("Dập dềnh lên xuống")] public float wobbleHeight = 0.35f;
    [Tooltip("Lắc trái phải bao nhiêu.")]
    [Label("Lắc ngang")] public float wobbleSideways = 0.22f;
    [Tooltip("Số nhịp rung mỗi giây.")]
    [Label("Tốc độ rung")] public float wobbleSpeed = 6f;
    [Tooltip("Bay lộn xộn/thất thường bao nhiêu (0 = bay mượt).")]
    [Label("Bay lộn xộn")] public float flutterNoise = 0.3f;
    [Label("Tốc độ lộn xộn")] public float flutterNoiseSpeed = 1.2f;

    [Header("Đậu")]
    [Label("Đậu tối thiểu (giây)")] public float minPerchTime = 3f;
    [Label("Đậu tối đa (giây)")] public float maxPerchTime = 8f;
    [Tooltip("Lúc đậu vẫn khẽ dập dềnh cho sống động (0 = đứng im).")]
    [Label("Dập dềnh lúc đậu")] public float perchBob = 0.03f;

    [Header("Bụi phấn lấp lánh (chỉ ban đêm, khi bay)")]
    [Label("Màu bụi phấn")] public Color pollenColor = new Color(1f, 0.95f, 0.6f);
    [Tooltip("Bao nhiêu chấm phấn mỗi giây.")]
    [Label("Mật độ bụi phấn")] public float pollenRate = 12f;
    [Label("Cỡ nhỏ nhất")] public float pollenMinSize = 0.03f;
    [Label("Cỡ lớn nhất")] public float pollenMaxSize = 0.08f;
    [Tooltip("Mỗi chấm phấn sống bao lâu (giây).")]
    [Label("Thời gian sống")] public float pollenLifetime = 1.2f;
    [Label("Thứ tự vẽ bụi phấn")] public int pollenSortingOrder = 39;
    [Header("Giờ đêm (theo giờ game)")]
    [Label("Giờ bắt đầu tối")] public int nightStartHour = 19;
    [Label("Giờ trời sáng")] public int nightEndHour = 5;

    /// <summary>
    /// Trạng thái: Bay tới điểm đích -> Lượn tại đó (nếu là điểm giữa trời)
    ///             -> đáp xuống Đậu -> chán rồi lại bay đi.
    /// </summary>
    public enum ButterflyState { Flying, Hovering, Perched }
    private ButterflyState state;

    private Vector3 homePos;    // điểm đứng ban đầu (tâm vùng bay khi không gán Vùng bay)
    private string currentAnim = "";
    private Vector3 flightPos;  // vị trí bay gốc (tách khỏi rung/lắc)
    private Vector3 targetPos;  // đích của chặng này
    private Transform targetPerch; // chỗ đậu đang bay đến (null nếu bay giữa trời)
    private bool isWandering;   // chặng này là lượn giữa trời chứ không đậu
    private bool haCanh;        // không có điểm đậu: tới điểm ngẫu nhiên thì đáp nghỉ luôn tại đó
    private float stateTimer;   // bướm còn đậu bao lâu nữa
    private float hoverTimer;   // còn lượn tại chỗ giữa trời bao lâu
    private int wanderHopsLeft; // còn bao nhiêu chặng lượn giữa trời trước khi tìm chỗ đậu
    private float phase;
    private float seed;

    // Material bụi phấn tạo một lần, dùng chung cho mọi bướm.
    private static Material pollenMat;
    private ParticleSystem pollen;

    void Start()
    {
        homePos = transform.position;
        flightPos = transform.position;
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (animator == null)
            animator = GetComponentInChildren<Animator>();

        // Each butterfly gets its own phase and noise seed, so several in one scene don't flap and
        // drift in sync.
        phase = UnityEngine.Random.Range(0f, 100f);
        seed = UnityEngine.Random.Range(0f, 100f);

        BuildPollen();

        // Đậu ngay tại một chỗ đậu có sẵn lúc bắt đầu cho tự nhiên
        Transform startPerch = PickRandomPerch(null);
        if (startPerch != null)
        {
            // Both positions must be set before EnterPerched, because it copies transform.position
            // into flightPos.
            flightPos = startPerch.position;
            transform.position = startPerch.position;
            targetPerch = startPerch;
            EnterPerched();
        }
        else
        {
            StartWander();
        }
    }

    void Update()
    {
        switch (state)
        {
            case ButterflyState.Flying: TickFlying(); break;
            case ButterflyState.Hovering: TickHovering(); break;
            case ButterflyState.Perched: TickPerched(); break;
        }
        UpdatePollen();
    }

    void TickFlying()
    {
        // Bay mượt, gần tới nơi thì bớt rung lắc
        float inst = flySpeed * (0.75f + 0.25f * Mathf.PerlinNoise(seed, Time.time * 0.8f));
        // MoveTowards never overshoots, so dist reaches 0 and the arrive check is always met.
        flightPos = Vector3.MoveTowards(flightPos, targetPos, inst * Time.deltaTime);

        float dist = Vector3.Distance(flightPos, targetPos);
        // Flutter amplitude fades with distance: full at 1.2 units or more, half at 0.6, zero at
        // the target. This keeps the snap in OnArrive from causing a visible jump.
        float speedT = Mathf.Clamp01(dist / 1.2f);

        transform.position = flightPos + FlutterOffset() * speedT;
        FaceTowards(targetPos);

        if (dist <= arriveDistance)
            OnArrive();
    }

    void TickHovering()
    {
        // Đứng yên, chỉ có rung/lắc tại chỗ, đếm ngược lúc lượn
        transform.position = flightPos + FlutterOffset();
        hoverTimer -= Time.deltaTime;
        if (hoverTimer <= 0f)
        {
            // The first hop was started by StartWander, so decrementing here makes the total
            // number of air points equal wanderHopsLeft. With 2, there is one more hop and then a
            // perch.
            wanderHopsLeft--;
            if (wanderHopsLeft > 0)
                FlyToAir(RandomPlayPoint());
            else
                FlyTo(PickRandomPerch(null));
        }
    }

    void TickPerched()
    {
        // With perchBob at 0, the position is left alone, so the butterfly stays exactly where it
        // landed.
        if (perchBob > 0.0001f)
        {
            float bob = Mathf.Sin(Time.time * (wobbleSpeed * 0.5f) + phase) * perchBob;
            transform.position = flightPos + new Vector3(0f, bob, 0f);
        }

        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
            DecideNextMove();
    }

    /// <summary>Lắc nhẹ trái phải + dập dềnh lên xuống + rối loạn ngẫu nhiên = bay kiểu bướm.</summary>
    Vector3 FlutterOffset()
    {
        float t = Time.time;
        float bx = Mathf.Sin(t * wobbleSpeed + phase) * wobbleSideways;
        // A different frequency and phase from the sideways sway keep the two axes from moving in
        // lockstep.
        float by = Mathf.Sin(t * wobbleSpeed * 1.4f + phase * 1.7f) * wobbleHeight;

        // The noise is recentred from 0..1 to -flutterNoise..+flutterNoise, so it does not push
        // the butterfly in one direction.
        float nx = (Mathf.PerlinNoise(seed, t * flutterNoiseSpeed) - 0.5f) * 2f * flutterNoise;
        // The seed offset samples a different noise row, so the x and y jitter are not identical.
        float ny = (Mathf.PerlinNoise(seed + 11f, t * flutterNoiseSpeed) - 0.5f) * 2f * flutterNoise;

        return new Vector3(bx + nx, by + ny, 0f);
    }

    void OnArrive()
    {
        // Snapping both positions drops the leftover flutter. EnterPerched then takes flightPos
        // from transform.position as the base for the bob.
        flightPos = targetPos;
        transform.position = targetPos;

        // haCanh marks a landing at a random point when no perch exists. It is cleared so the next
        // flight does not land by mistake.
        if (targetPerch != null || haCanh)
        {
            // Đáp xuống chỗ đậu (có điểm đậu hoặc đậu tại chỗ khi không có điểm đậu)
            haCanh = false;
            EnterPerched();
        }
        else if (isWandering)
        {
            // Lượn tại chỗ giữa trời một lúc
            EnterHovering();
        }
        else
        {
            // Không phải chặng lượn, cũng không có đích đậu -> tìm chỗ đậu
            FlyTo(PickRandomPerch(null));
        }
    }

    /// <summary>Đậu chán rồi thì bay đi hướng khác.</summary>
    void DecideNextMove()
    {
        // Random.value is 0..1, so 0 never wanders and 1 always wanders.
        if (UnityEngine.Random.value < wanderChance)
            StartWander();
        else
            FlyTo(PickRandomPerch(targetPerch));
    }

    void StartWander()
    {
        // The int Random.Range excludes its max, hence the +1 to make maxWanderHops reachable.
        // Max(1, …) guarantees at least one hop even if both limits are 0.
        wanderHopsLeft = Mathf.Max(1, UnityEngine.Random.Range(minWanderHops, maxWanderHops + 1));
        FlyToAir(RandomPlayPoint());
    }

    /// <summary>Chọn ngẫu nhiên một chỗ đậu có sẵn, có thể bỏ qua 1 chỗ (để không đậu lại liên tục).</summary>
    Transform PickRandomPerch(Transform avoid)
    {
        // Null or empty array means no perches; callers treat null as "land at a random point".
        if (perchPoints == null || perchPoints.Length == 0) return null;

        // Đếm rồi chọn theo kiểu reservoir để không cần tạo danh sách tạm (tránh alloc rác)
        Transform chosen = null;
        int count = 0;
        for (int i = 0; i < perchPoints.Length; i++)
        {
            Transform p = perchPoints[i];
            if (p == null) continue;
            if (p == avoid) continue;
            count++;
            // Reservoir pick: the k-th eligible point replaces the choice with chance 1/k, so each
            // ends up chosen with equal odds. With 3 eligible points, the third wins 1/3 of the
            // time and the first two 1/3 each, without building a temporary list.
            if (UnityEngine.Random.Range(0, count) == 0) chosen = p;
        }

        // Chỉ còn đúng chỗ đã bỏ qua → đậu lại đúng nó thôi
        if (chosen != null) return chosen;

        // Reached only when every non-null point was the avoided one. The butterfly then perches
        // on the same point again instead of having no perch.
        for (int i = 0; i < perchPoints.Length; i++)
            if (perchPoints[i] != null) return perchPoints[i];

        return null;
    }

    /// <summary>Một điểm ngẫu nhiên để bướm bay giữa trời lượn một lúc (trong vùng bay nếu có).</summary>
    Vector3 RandomPlayPoint()
    {
        if (playArea != null)
        {
            // Bounds is the world-space axis-aligned box, so a rotated collider yields its
            // enclosing rectangle.
            Bounds b = playArea.bounds;
            return new Vector3(
                UnityEngine.Random.Range(b.min.x, b.max.x),
                UnityEngine.Random.Range(b.min.y, b.max.y),
                0f);
        }

        // insideUnitCircle gives a point in the disc of radius freeRoamRadius around the start
        // position.
        Vector2 rnd = UnityEngine.Random.insideUnitCircle * freeRoamRadius;
        return homePos + new Vector3(rnd.x, rnd.y, 0f);
    }

    /// <summary>Bay đến chỗ đậu rồi mới đậu (không có chỗ đậu thì bay tới điểm ngẫu nhiên rồi đáp nghỉ).</summary>
    void FlyTo(Transform perch)
    {
        // No perch means fly to a random point and land there via haCanh.
        if (perch == null)
        {
            targetPerch = null;
            isWandering = false;
            haCanh = true;
            targetPos = RandomPlayPoint();
            EnterFlying();
            return;
        }

        haCanh = false;
        targetPerch = perch;
        isWandering = false;
        targetPos = perch.position;
        EnterFlying();
    }

    /// <summary>Bay ra một điểm giữa trời, không bám chỗ đậu nào.</summary>
    void FlyToAir(Vector3 point)
    {
        targetPerch = null;
        haCanh = false;
        isWandering = true;
        targetPos = point;
        EnterFlying();
    }

    void EnterFlying()
    {
        state = ButterflyState.Flying;
        PlayAnim(flyAnim);
    }

    void EnterHovering()
    {
        state = ButterflyState.Hovering;
        hoverTimer = UnityEngine.Random.Range(minHoverTime, maxHoverTime);
        PlayAnim(flyAnim); // vẫn vẫy cánh lúc lượn giữa trời
    }

    void EnterPerched()
    {
        state = ButterflyState.Perched;
        flightPos = transform.position;
        stateTimer = UnityEngine.Random.Range(minPerchTime, maxPerchTime);
        PlayAnim(string.IsNullOrEmpty(perchAnim) ? flyAnim : perchAnim);
    }

    void PlayAnim(string stateName)
    {
        if (animator == null) return;
        if (string.IsNullOrEmpty(stateName)) return;
        // Không phát lại state đang chạy (tránh giật hoạt ảnh)
        if (stateName == currentAnim) return;
        animator.Play(stateName);
        currentAnim = stateName;
    }

    void FaceTowards(Vector3 pos)
    {
        if (spriteRenderer == null) return;
        float dir = pos.x - transform.position.x;
        // The dead zone stops the sprite from flipping back and forth when moving almost straight
        // up or down.
        if (Mathf.Abs(dir) < 0.05f) return;
        bool movingRight = dir > 0f;
        spriteRenderer.flipX = spriteFacesRight ? !movingRight : movingRight;
    }

    /// <summary>Giờ game hiện tại có phải ban đêm không.</summary>
    bool IsNight()
    {
        // Without a TimeManager it is never night, so pollen never shows.
        if (TimeManager.Instance == null) return false;
        int h = TimeManager.Instance.currentHour.Value;
        // A start hour later than the end hour wraps past midnight. 19 and 5 mean hours 19–23 and
        // 0–4. If both are equal, it is never night.
        if (nightStartHour > nightEndHour) return h >= nightStartHour || h < nightEndHour;
        return h >= nightStartHour && h < nightEndHour;
    }

    // ---------------------------------------------------------------
    // Bụi phấn lấp lánh (chỉ ban đêm, chỉ lúc bay)
    // ---------------------------------------------------------------

    /// <summary>
    /// Tạo hệ hạt bụi phấn nhỏ quanh bướm, hiện dần rồi mờ dần khi rơi nhẹ xuống.
    /// </summary>
    void BuildPollen()
    {
        GameObject go = new GameObject("PhanBuom");
        // worldPositionStays false places the emitter at the butterfly's own origin.
        go.transform.SetParent(transform, false);

        pollen = go.AddComponent<ParticleSystem>();
        // The system keeps playing from here on. UpdatePollen only toggles emission, so dots
        // already released finish their lifetime instead of vanishing.
        pollen.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = pollen.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(pollenLifetime * 0.6f, pollenLifetime);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(pollenMinSize, pollenMaxSize);
        // Alpha is forced to 1 because fading comes entirely from colorOverLifetime.
        main.startColor = new Color(pollenColor.r, pollenColor.g, pollenColor.b, 1f);
        main.gravityModifier = 0f;
        // At rate 12 and lifetime up to 1.2 s, about 15 dots are alive at once, well under this
        // cap.
        main.maxParticles = 60;
        // World simulation leaves dots where they were spawned, so they trail behind the moving
        // butterfly.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = pollen.emission;
        emission.rateOverTime = pollenRate;
        emission.enabled = false; // tắt sẵn, UpdatePollen bật khi cần

        var shape = pollen.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.12f;

        // Trôi nhẹ xuống dưới
        var vel = pollen.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        vel.y = new ParticleSystem.MinMaxCurve(-0.35f, -0.1f);
        vel.z = new ParticleSystem.MinMaxCurve(0f,      0f);

        // Hiện dần rồi mờ dần → lấp lánh
        var col = pollen.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0f, 1f)
            }
        );
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var siz = pollen.sizeOverLifetime;
        siz.enabled = true;
        // Size multiplier: 20% at birth, full at 40% of life, back to 20% at death, matching the
        // alpha peak at 0.4.
        AnimationCurve g = new AnimationCurve(
            new Keyframe(0f, 0.2f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.2f)
        );
        siz.size = new ParticleSystem.MinMaxCurve(1f, g);

        ParticleSystemRenderer r = pollen.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.sharedMaterial = GetPollenMaterial();
        r.sortingOrder = pollenSortingOrder;

        pollen.Play();
    }

    void UpdatePollen()
    {
        if (pollen == null) return;
        // Pollen shows only while flying or hovering at night, and only when EffectsSettings
        // allows it.
        bool wantPollen = (state == ButterflyState.Flying || state == ButterflyState.Hovering) && IsNight() && EffectsSettings.Enabled;
        var emission = pollen.emission;
        // Assign only on change, so emission is not rewritten every frame.
        if (emission.enabled != wantPollen) emission.enabled = wantPollen;
    }

    /// <summary>
    /// Material cho bụi phấn: ưu tiên shader URP Particles/Unlit (trong suốt, cộng sáng);
    /// không có thì dùng Sprites/Default, hoặc Legacy Particles/Additive.
    /// </summary>
    static Material GetPollenMaterial()
    {
        // A static cache, so one material and one dot texture are shared by every butterfly.
        if (pollenMat != null) return pollenMat;

        Texture2D dot = BuildDot();
        // Shader.Find returns null for a shader not present in the build, which triggers the
        // fallbacks below.
        Shader urp = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (urp != null)
        {
            // URP: bề mặt trong suốt, blend cộng
            Material m = new Material(urp);
            m.SetFloat("_Surface", 1f);              // Transparent
            m.SetFloat("_Blend", 2f);                // Add
            m.SetFloat("_SrcBlend", 5f);             // SrcAlpha
            m.SetFloat("_DstBlend", 1f);             // One (Additive)
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            if (m.HasProperty("_BaseMap"))  m.SetTexture("_BaseMap", dot);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = dot;
            pollenMat = m;
        }
        else
        {
            // Dự phòng khi không có URP
            Shader def = Shader.Find("Sprites/Default");
            if (def == null) def = Shader.Find("Legacy Shaders/Particles/Additive");
            pollenMat = new Material(def) { mainTexture = dot };
        }
        return pollenMat;
    }

    /// <summary>
    /// Đốm sáng mềm: RGB trắng nguyên, chỉ alpha giảm dần từ tâm ra mép (falloff³)
    /// để viền mịn. Tạo một lần cùng material.
    /// </summary>
    static Texture2D BuildDot()
    {
        const int size = 32;
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        // Pixel centres are sampled at +0.5, so the dot is symmetric around (16,16).
        Vector2 center = new Vector2(size / 2f, size / 2f);
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // r is 0 at the centre and 1 at the inscribed circle's edge; corners go above 1
                // and clamp to alpha 0. A pixel at r = 0.5 gets alpha 0.125.
                float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / (size * 0.5f);
                float a = Mathf.Clamp01(1f - r);
                a = a * a * a; // sụt xuống rất mạnh ở mép
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    [Header("Chỗ đậu & vùng bay")]
    [Tooltip("Các điểm bướm có thể đậu (bông hoa, ngọn lá...). Tạo GameObject rỗng đặt vào rồi kéo vào đây. Để trống thì bay quanh chỗ đặt và tự đáp nghỉ trong Bán kính bay.")]
    [Label("Chỗ đậu")] public Transform[] perchPoints;
    [Tooltip("Vùng bay. Kéo một BoxCollider2D vào để giới hạn bướm trong khu này. Để trống thì bay quanh vị trí ban đầu.")]
    [Label("Vùng bay")] public BoxCollider2D playArea;
}
