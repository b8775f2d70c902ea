using UnityEngine;

// =====================================================================
// SnailAI - Ốc sên trong vườn cảnh
//
// Ốc sên đứng im, thỉnh thoảng bò đi quãng ngắn rồi lại nằm nghỉ.
// Người chơi lại gần thì rụt vào chiếu "sợ", mặc kệ mình, đi xa rồi mới
// thò ra bò tiếp.
//
// Có thêm VỆT NHỚT LẤP LÁNH lúc ban đêm:
//   - Chỉ xuất hiện ban đêm (theo giờ game, anh chỉnh giờ ở Night Start/End).
//   - Chỉ rớt khi đang bò, đứng yên thì ngừng.
//   - Mỗi đốm nhựa ĐỨNG YÊN trên đất (simulationSpace = World) nên để lại
//     vệt liền mạch, nhìn là thấy nó đã bò qua đó mấy giây trước.
//   - Có alpha-fade nên đốm cũ tan dần chứ không biến mất hẳn.
// =====================================================================

public class SnailAI : MonoBehaviour
{
    public enum SnailState { Moving, Resting, Scared }

    [Header("Hình ảnh & Hoạt ảnh")]
    [Label("Sprite")] public SpriteRenderer spriteRenderer;
    [Label("Animator")] public Animator animator;

    [Tooltip("Tên state lúc đang bò.")]
    [Label("Hoạt ảnh di chuyển")] public string moveAnim = "Snail_Move";
    [Tooltip("Tên state lúc rụt vào sợ.")]
    [Label("Hoạt ảnh sợ")] public string scaredAnim = "Snail_Scared";

    [Tooltip("Ảnh gốc quay mặt sang PHẢI thì bật, quay sang TRÁI thì tắt.")]
    [Label("Ảnh quay sang phải")] public bool spriteFacesRight = true;

    [Header("Vùng bò")]
    [Tooltip("Kéo một BoxCollider2D vào để giới hạn ốc sên bò trong khu này. " +
             "Để trống thì bò quanh vị trí ban đầu.")]
    [Label("Vùng bò")] public BoxCollider2D playArea;
    [Tooltip("Bán kính bò quanh khi KHÔNG gán Vùng bò.")]
    [Label("Bán kính bò quanh")] public float freeRoamRadius = 2.5f;

    [Header("Bò")]
    [Tooltip("Tốc độ bò (ốc sên nên RẤT chậm).")]
    [Label("Tốc độ bò")] public float moveSpeed = 0.35f;
    [Tooltip("Đến gần đích chừng này thì coi như tới nơi.")]
    [Label("Khoảng tới nơi")] public float arriveDistance = 0.08f;
    [Tooltip("Bò tới nơi thì nghỉ tối thiểu bao lâu (giây).")]
    [Label("Nghỉ tối thiểu")] public float minRestTime = 2f;
    [Label("Nghỉ tối đa")] public float maxRestTime = 6f;
    [Tooltip("Mỗi lần bò đi quãng ngắn thôi cho ra dáng ốc sên " +
             "(bán kính chọn đích quanh chỗ đang đứng).")]
    [Label("Quãng bò mỗi lần")] public float stepRadius = 1.2f;

    [Tooltip("Số nhịp rướn mỗi giây (ốc bò kiểu nhích: rướn tới - khựng - " +
             "rướn tới).")]
    [Label("Nhịp rướn")] public float gaitSpeed = 2.5f;
    [Tooltip("Lúc khựng giữa hai nhịp còn bò chậm cỡ nào " +
             "(0 = khựng hẳn, 1 = bò đều không nhịp).")]
    [Label("Độ khựng", 0f, 1f)] public float gaitMinSpeed = 0.15f;
    [Tooltip("Mỗi nhịp rướn chơi LẠI animation di chuyển từ đầu " +
             "(dùng khi anh đã TẮT loop của anim di chuyển).")]
    [Label("Chơi anim mỗi nhịp")] public bool stepAnim = true;

    [Header("Sợ người chơi")]
    [Tooltip("Người chơi vào trong bán kính này thì ốc sên rụt vào.")]
    [Label("Bán kính sợ")] public float scaredRadius = 1.6f;
    [Tooltip("Người chơi đi xa rồi, chờ bao lâu ốc sên mới từ từ ló ra " +
             "bò tiếp (giây).")]
    [Label("Chờ trước khi ló ra")] public float comeOutDelay = 2.5f;

    [Header("Vệt nhớt lấp lánh (chỉ ban đêm)")]
    [Tooltip("Bò tới đâu rớt lại các đốm nhựa lấp lánh ĐỨNG YÊN trên đất " +
             "tới đó, rồi tự tan. Chỉ thấy ban đêm.")]
    [Label("Bật vệt nhớt")] public bool slimeTrail = true;
    [Label("Màu nhựa")] public Color trailColor = new Color(0.6f, 1f, 0.75f);
    [Tooltip("Cỡ mỗi đốm nhựa.")]
    [Label("Cỡ đốm nhựa")] public float slimeSize = 0.12f;
    [Tooltip("Rớt bao nhiêu đốm mỗi giây (cao = vệt dày, liền mạch hơn).")]
    [Label("Độ dày vệt")] public float slimeRate = 20f;
    [Tooltip("Mỗi đốm nhựa tồn tại bao lâu rồi tan (giây).")]
    [Label("Thời gian tan")] public float trailTime = 4f;
    [Tooltip("Vẽ SAU con ốc mấy bậc (âm = phía sau, cho vệt nằm dưới thân " +
             "ốc).")]
    [Label("Vẽ sau ốc (bậc)")] public int trailSortingOffset = -2;
    [Tooltip("Nhựa rớt thấp hơn tâm ốc bao nhiêu (canh cho đúng bụng ốc).")]
    [Label("Lệch xuống bụng")] public float trailFootOffset = -0.12f;

    [Header("Giờ đêm (theo giờ game)")]
    [Label("Giờ bắt đầu tối")] public int nightStartHour = 19;
    [Label("Giờ trời sáng")] public int nightEndHour = 5;

    SnailState state = SnailState.Resting;
    string currentAnim = "";

    Vector3 homePos;
    Vector3 targetPos;
    float stateTimer;
    float safeTimer;

    // Quét Player định kỳ, cache lại để không scan mỗi frame
    const float PLAYER_SCAN_INTERVAL = 0.7f;
    float playerScanTimer;
    GameObject[] cachedPlayers;

    static Material trailMat;
    ParticleSystem slime;

    // Dáng bò: speed giả lắc qua lại thành nhịp, gần như sin của chính gaitSpeed
    float gaitPhase;
    float prevGaitSin;

    // ---------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------
    void Start()
    {
        // Free roaming is centered on this spawn position, captured once.
        homePos = transform.position;

        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (animator == null)
            animator = GetComponentInChildren<Animator>();

        if (slimeTrail) BuildSlime();

        // Random pha để ốc sên không bò đồng loạt
        gaitPhase = Random.Range(0f, 100f);

        // Mới vào scene cho nằm nghỉ một chút rồi mới bò, tránh bị lôi cả lũ
        stateTimer = Random.Range(0f, maxRestTime);
        EnterResting();
    }

    void Update()
    {
        ScanPlayers();

        // Ưu tiên cao nhất: eo thấy người là rụt vào, dù đang nghỉ hay đang bò
        if (state != SnailState.Scared && PlayerWithin(scaredRadius))
            EnterScared();

        switch (state)
        {
            case SnailState.Moving:  TickMoving();  break;
            case SnailState.Resting: TickResting(); break;
            case SnailState.Scared:  TickScared();  break;
        }

        UpdateTrail();
    }

    // ---------------------------------------------------------------
    // State logic
    // ---------------------------------------------------------------
    void TickMoving()
    {
        // Nhịp rướn: bình phương sin nên bò thành từng cú rướn RỒI KHỰNG,
        // không phải kiểu dao speed liên tục trông như bò máy.
        float gait = Mathf.Sin(Time.time * gaitSpeed + gaitPhase);
        // Maps the sine from -1..1 to 0..1 and squares it, so the snail spends most of each cycle
        // near gaitMinSpeed. For example, sin = 0 gives u = 0.25, and speed = 0.35 × Lerp(0.15, 1,
        // 0.25) ≈ 0.127.
        float u = (gait + 1f) * 0.5f;
        u *= u;                       // khựng lâu, rướn gọn
        float speed = moveSpeed * Mathf.Lerp(gaitMinSpeed, 1f, u);

        // Mỗi lúc bắt đầu nhịp rướn thì chơi lại anim từ đầu, nên bộ chân
        // bò vẫn nhịp theo thân kể cả khi anh tắt loop của anim.
        if (stepAnim && animator != null &&
            prevGaitSin < 0f && gait >= 0f)
        {
            // This calls the Animator directly, not through PlayAnim, because currentAnim already
            // equals moveAnim and PlayAnim would skip the restart.
            animator.Play(moveAnim, 0, 0f);
        }
        // Stored after the check, so the rising zero crossing fires only once per gait cycle. Its
        // starting value of 0 means the first frame never triggers a restart.
        prevGaitSin = gait;

        transform.position = Vector3.MoveTowards(
            transform.position, targetPos, speed * Time.deltaTime);

        FaceTowards(targetPos);

        // MoveTowards never overshoots, so the distance reaches arriveDistance instead of
        // oscillating around the target.
        if (Vector3.Distance(transform.position, targetPos) <= arriveDistance)
            EnterResting();
    }

    void TickResting()
    {
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            targetPos = PickNextPoint();
            EnterMoving();
        }
    }

    void TickScared()
    {
        if (PlayerWithin(scaredRadius))
        {
            // The player has to stay out of range for comeOutDelay seconds in a row. Any return
            // restarts the wait.
            safeTimer = 0f;           // Player còn đó, tiếp tục rụt
            return;
        }

        safeTimer += Time.deltaTime;
        // The snail goes back to Resting rather than Moving, so it waits a fresh rest time and
        // picks a new target before crawling.
        if (safeTimer >= comeOutDelay)
            EnterResting();           // đủ lâu không thấy người thì ló ra bò tiếp
    }

    // Điểm bò kế tiếp: quanh vị trí hiện tại, bị giữ trong vùng bò nếu có.
    Vector3 PickNextPoint()
    {
        // The target is at most stepRadius from the current position, then held inside the box or
        // inside freeRoamRadius around homePos.
        Vector2 r = Random.insideUnitCircle * stepRadius;
        Vector3 point = transform.position + new Vector3(r.x, r.y, 0f);

        if (playArea != null)
        {
            Bounds b = playArea.bounds;
            point.x = Mathf.Clamp(point.x, b.min.x, b.max.x);
            point.y = Mathf.Clamp(point.y, b.min.y, b.max.y);
        }
        else
        {
            Vector3 offset = point - homePos;
            if (offset.magnitude > freeRoamRadius)
                point = homePos + offset.normalized * freeRoamRadius;
        }

        return point;
    }

    void EnterMoving()
    {
        state = SnailState.Moving;
        PlayAnim(moveAnim);
    }

    void EnterResting()
    {
        state = SnailState.Resting;
        stateTimer = Random.Range(minRestTime, maxRestTime);
        // After moving, currentAnim is already moveAnim, so resting does not restart it. After
        // Scared, it switches back.
        PlayAnim(moveAnim);           // nằm nghỉ vẫn dùng anim bò (đứng im)
    }

    void EnterScared()
    {
        state = SnailState.Scared;
        safeTimer = 0f;
        PlayAnim(scaredAnim);
    }

    void PlayAnim(string stateName)
    {
        if (animator == null) return;
        if (string.IsNullOrEmpty(stateName)) return;
        if (stateName == currentAnim) return;

        animator.Play(stateName);
        currentAnim = stateName;
    }

    void FaceTowards(Vector3 pos)
    {
        if (spriteRenderer == null) return;

        float dx = pos.x - transform.position.x;
        // This dead zone stops the sprite flipping back and forth when the target lies almost
        // straight above or below.
        if (Mathf.Abs(dx) < 0.02f) return;

        bool faceRight = dx > 0f;
        // With spriteFacesRight on, moving right leaves flipX off. With it off, the flip is
        // inverted.
        spriteRenderer.flipX = spriteFacesRight ? !faceRight : faceRight;
    }

    // ---------------------------------------------------------------
    // Player detection (cache, không FindGameObjectsWithTag mỗi Update)
    // ---------------------------------------------------------------
    void ScanPlayers()
    {
        playerScanTimer -= Time.deltaTime;
        // Rescans once the interval runs out, or right away while nothing is cached yet, which
        // makes the first Update always scan.
        if (playerScanTimer > 0f && cachedPlayers != null) return;

        playerScanTimer = PLAYER_SCAN_INTERVAL;
        cachedPlayers = GameObject.FindGameObjectsWithTag("Player");
    }

    // Có Player nào trong bán kính không (so bình phương, khỏi căn bậc hai)
    bool PlayerWithin(float radius)
    {
        if (cachedPlayers == null) return false;

        float radiusSqr = radius * radius;
        for (int i = 0; i < cachedPlayers.Length; i++)
        {
            GameObject player = cachedPlayers[i];
            // Players destroyed since the last scan compare equal to null here and are skipped
            // until the next rescan.
            if (player == null) continue;

            // The comparison is strict, so a player exactly on the radius does not scare the
            // snail.
            if ((player.transform.position - transform.position).sqrMagnitude < radiusSqr)
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------
    // Vệt nhớt lấp lánh
    // ---------------------------------------------------------------
    void BuildSlime()
    {
        GameObject go = new GameObject("VetNhot");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, trailFootOffset, 0f);

        slime = go.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared so it is configured from an empty state before
        // Play at the end.
        slime.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = slime.main;
        main.loop = true;
        // With trailTime = 4, each dot lives 2.8–4 s.
        main.startLifetime = new ParticleSystem.MinMaxCurve(trailTime * 0.7f, trailTime);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(slimeSize * 0.6f, slimeSize);
        main.startColor = new Color(trailColor.r, trailColor.g, trailColor.b, 1f);
        main.gravityModifier = 0f;
        // At 20 dots per second with lifetimes up to 4 s, about 80 dots are alive at once, under
        // this cap.
        main.maxParticles = 300;
        main.simulationSpace = ParticleSystemSimulationSpace.World; // ĐỨNG YÊN sau khi rớt

        var emission = slime.emission;
        emission.rateOverTime = slimeRate;
        // Emission starts off and only UpdateTrail turns it on. The system keeps playing, so dots
        // already dropped go on fading.
        emission.enabled = false;

        var shape = slime.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = slimeSize * 0.4f;

        // Sáng lên cho đêm, mờ dần rồi tan
        var colOverLife = slime.colorOverLifetime;
        colOverLife.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(0.8f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            });
        colOverLife.color = new ParticleSystem.MinMaxGradient(g);

        var sol = slime.sizeOverLifetime;
        sol.enabled = true;
        AnimationCurve pulse = new AnimationCurve(
            new Keyframe(0f, 0.7f),
            new Keyframe(0.2f, 1f),
            new Keyframe(1f, 0.5f));
        // A multiplier of 1 on the curve means each dot starts at 70% size, peaks at 20% of its
        // life, and ends at 50%.
        sol.size = new ParticleSystem.MinMaxCurve(1f, pulse);

        var pr = slime.GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.sharedMaterial = GetTrailMaterial();

        if (spriteRenderer != null)
        {
            pr.sortingLayerID = spriteRenderer.sortingLayerID;
            // The trail shares the sprite's sorting layer, and the negative offset puts it under
            // the body.
            pr.sortingOrder = spriteRenderer.sortingOrder + trailSortingOffset;
        }
        else
        {
            pr.sortingOrder = trailSortingOffset;
        }

        slime.Play();
    }

    // Chỉ rớt khi vừa bò vừa là đêm. Bò nghỉ, ngày là tắt phát.
    void UpdateTrail()
    {
        if (slime == null) return;

        // The trail needs Moving, night and EffectsSettings.Enabled all at once.
        bool on = state == SnailState.Moving && IsNight() && EffectsSettings.Enabled;
        var e = slime.emission;
        // Emission is written only when the wanted state changes.
        if (e.enabled != on) e.enabled = on;
    }

    bool IsNight()
    {
        if (TimeManager.Instance == null) return false;

        int hour = TimeManager.Instance.currentHour.Value;

        // When the start hour is greater than the end hour, night wraps past midnight: with 19 and
        // 5, hours 19–23 and 0–4 are night. Equal start and end hours never count as night.
        if (nightStartHour > nightEndHour)
            return hour >= nightStartHour || hour < nightEndHour;

        return hour >= nightStartHour && hour < nightEndHour;
    }

    // Phát sáng là nhờ material hạt mặc định của URP khớp với Bloom đã bật
    // ở Graphics Settings. Tắt Bloom là hạt chỉ còn màu thường.
    static Material GetTrailMaterial()
    {
        // Static, so every snail shares one material and one dot texture, built on first use.
        if (trailMat != null) return trailMat;

        Texture2D dot = BuildDot();
        Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh != null)
        {
            Material m = new Material(sh);
            m.SetFloat("_Surface", 1f);       // Transparent
            m.SetFloat("_Blend", 2f);          // Additive, cộng dồn cho sáng
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);     // Multiply, giữ đúng trắng, không bị bóp tối
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent render queue.
            m.renderQueue = 3000;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", dot);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = dot;
            trailMat = m;
        }
        else
        {
            // Used when the URP particle shader is not found, such as outside URP.
            Shader legacy = Shader.Find("Sprites/Default");
            if (legacy == null) legacy = Shader.Find("Legacy Shaders/Particles/Additive");
            trailMat = new Material(legacy) { mainTexture = dot };
        }

        return trailMat;
    }

    static Texture2D BuildDot()
    {
        const int size = 32;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        Vector2 center = new Vector2(size / 2f, size / 2f);
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance from the texel center, normalized to 0 at the middle and 1 at the edge.
                // Corners go past 1 and clamp to alpha 0.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / (size / 2f);
                float a = Mathf.Clamp01(1f - d);
                // Squaring softens the falloff: a texel halfway out gets alpha 0.25 instead of
                // 0.5.
                a *= a;
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }
}
