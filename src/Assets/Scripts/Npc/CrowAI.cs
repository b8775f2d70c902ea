using UnityEngine;

/// <summary>
/// CrowAI - Con Qua
/// Thang nay khong di bo. No BAY. Bay long vong, thi thoang ha xuong
/// dau mot cai (cay, hang rao, noc nha), dau mot lat roi bay tiep. Si ra chan
/// thi no vo bay di.
/// </summary>
public class CrowAI : MonoBehaviour
{
    [Header("Hình ảnh & Hoạt ảnh")]
    public SpriteRenderer spriteRenderer;
    public Animator animator;

    [Header("Chỗ đậu")]
    [Tooltip("Các điểm con quạ có thể đậu. Tạo GameObject rỗng đặt vào cành cây, " +
             "hàng rào, nóc nhà... rồi kéo vào đây. Để trống thì nó chỉ bay chơi " +
             "lung tung quanh vị trí ban đầu.")]
    public Transform[] perchPoints;

    [Tooltip("Cái tổ. Con quạ thỉnh thoảng bay về đây, và ban đêm thì thích về " +
             "đây ngủ.")]
    public Transform nestPoint;

    [Header("Bay chơi giữa trời")]
    [Tooltip("Vùng bay chơi. Kéo một BoxCollider2D vào để giới hạn quạ chơi " +
             "trong khu này (ví dụ cả khoảng sân). Để trống thì lấy quanh vị trí " +
             "ban đầu, bán kính ô dưới.")]
    public BoxCollider2D playArea;

    [Tooltip("Bán kính bay chơi khi KHÔNG gán Vùng Bay Chơi ở trên.")]
    public float freeRoamRadius = 6f;

    [Range(0f, 1f)]
    [Tooltip("Đậu chán rồi thì bao nhiêu phần trăm là bay RA CHỖ TRỐNG chơi, " +
             "thay vì sang cành khác. 0 = không bao giờ bay chơi (chỉ quanh quẩn " +
             "mấy cành). 0.5 = một nửa số lần.")]
    public float wanderChance = 0.5f;

    [Tooltip("Một lần bay chơi thì vọt qua mấy điểm giữa trời trước khi tìm cành " +
             "đáp.")]
    public int minWanderHops = 2;
    public int maxWanderHops = 4;

    [Tooltip("Tới mỗi điểm giữa trời thì lơ lửng tại chỗ bao lâu rồi mới bay tiếp " +
             "(giây).")]
    public float minHoverTime = 0.4f;
    public float maxHoverTime = 1.3f;

    [Header("Tốc độ bay")]
    [Tooltip("Tốc độ bay bình thường (thong thả).")]
    public float flySpeed = 3.5f;

    [Tooltip("Tốc độ lúc hoảng sợ bay trốn. Nên cao hơn hẳn cho ra vẻ giật mình.")]
    public float fleeSpeed = 7f;

    [Tooltip("Đến gần đích chừng này thì coi như đã tới nơi.")]
    public float arriveDistance = 0.15f;

    [Header("Bay nhấp nhô cho tự nhiên")]
    [Tooltip("Bay lên xuống bao nhiêu. 0 = bay thẳng đơ như tên lửa.")]
    public float wobbleHeight = 0.22f;

    [Tooltip("Số nhịp nhấp nhô mỗi giây.")]
    public float wobbleSpeed = 3.5f;

    [Tooltip("Tên state trong Animator lúc đang bay.")]
    public string flyAnim = "Crow_Fly";

    [Header("Thời gian đậu & ngủ")]
    public float minPerchTime = 4f;
    public float maxPerchTime = 12f;
    public float minSleepTime = 15f;
    public float maxSleepTime = 40f;

    [Tooltip("Tên state lúc đậu, gõ gõ linh tinh.")]
    public string perchAnim = "Crow_Perch";

    [Tooltip("Tên state lúc ngủ.")]
    public string sleepAnim = "Crow_Sleep";

    [Tooltip("Ảnh gốc của bạn quay mặt sang PHẢI thì bật ô này, quay sang TRÁI thì tắt.")]
    public bool spriteFacesRight = true;

    [Header("Tính cách")]
    [Range(0f, 1f)]
    [Tooltip("Đậu chán rồi thì bao nhiêu phần trăm là lăn ra ngủ (ban ngày).")]
    public float sleepChance = 0.25f;

    [Range(0f, 1f)]
    [Tooltip("Khi quyết định bay đi, bao nhiêu phần trăm là bay về tổ (được xét " +
             "TRƯỚC bay chơi).")]
    public float goHomeChance = 0.25f;

    [Range(0f, 1f)]
    [Tooltip("Đang ở TRONG TỔ thì khả năng ngủ được cộng thêm bấy nhiêu. Tổ là chỗ " +
             "ngủ ngon nhất mà.")]
    public float nestSleepBonus = 0.35f;

    [Header("Sợ người chơi")]
    [Tooltip("Người chơi vào trong bán kính này lúc quạ đang thức là nó bay mất.")]
    public float fleeRadius = 3.5f;

    [Tooltip("Lúc đang NGỦ thì mê man hơn, phải tới gần hơn mới đánh thức được. " +
             "Nên để nhỏ hơn bán kính trên.")]
    public float wakeRadius = 2f;

    [Tooltip("Bay trốn thì phải tìm chỗ đậu cách người chơi ít nhất chừng này. " +
             "Tránh cảnh vừa bay đi lại đáp ngay xuống cạnh chân người ta.")]
    public float safeDistance = 7f;

    [Tooltip("Vừa đáp xuống thì đứng yên chừng này giây rồi mới lại biết sợ. " +
             "Không có nó thì quạ rung bần bật khi người chơi đứng lì một chỗ.")]
    public float landingGrace = 0.6f;

    [Header("Ban đêm")]
    [Tooltip("Từ giờ này trở đi tính là đêm.")]
    public int nightStartHour = 20;

    [Tooltip("Đến giờ này thì hết đêm.")]
    public int nightEndHour = 5;

    [Range(0f, 1f)]
    [Tooltip("Ban đêm cộng thêm bấy nhiêu khả năng ngủ, và cũng thích bay về tổ " +
             "hơn. Ban đêm thì KHÔNG bay chơi lung tung nữa - về tổ ngủ thôi.")]
    public float nightSleepBonus = 0.45f;

    // --- NỘI BỘ ---------------------------------------------------------

    private string currentAnim = "";

    /// <summary>
    /// Only Flying moves the crow. Hovering happens only between wander points. Perched and
    /// Sleeping stay in place.
    /// </summary>
    public enum CrowState { Flying, Hovering, Perched, Sleeping }

    private CrowState state = CrowState.Flying;

    // Vị trí ban đầu - tâm vùng bay chơi khi không gán playArea
    private Vector3 homePos;

    /// <summary>
    /// Position without the bob. The transform is flightPos plus wobble, so the bob never builds up
    /// into the path.
    /// </summary>
    private Vector3 flightPos;     // VỊ TRÍ THẬT - xuất phát sẵn tại cành, bay từ đó
    private Vector3 targetPos;
    private Transform targetPerch;        // Cành đang nhắm tới (hoặc đang đậu)
    private bool isWandering;             // Khoảng giữa trời, không có cành nào
    private float stateTimer;
    private float hoverTimer;
    private int wanderHopsLeft;           // Còn vọt mấy điểm giữa trời nữa
    private float graceTimer;             // Còn bao nhiêu giây "lì" sau khi vừa đáp
    private float wobblePhase;
    private bool isFleeing;

    // Cache danh sách player + đếm ngược quét
    private const float PLAYER_SCAN_INTERVAL = 0.7f;
    private float playerScanTimer;
    private GameObject[] cachedPlayers;

    void Start()
    {
        homePos = transform.position;
        flightPos = transform.position;

        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (animator == null)
            animator = GetComponentInChildren<Animator>();

        // A random phase keeps several crows from bobbing in step.
        wobblePhase = Random.Range(0f, 100f);

        // Bắt đầu bằng việc đậu lên một cành nếu có cành.
        stateTimer = Random.Range(0f, 2f);

        // No scan has run yet, so no player is known and any non-null perch can be picked.
        Transform start = PickRandomPerch(null);
        if (start != null)
        {
            flightPos = start.position;     // XUẤT PHÁT Ở CHÍNH CÀNH NÓ CHỌN
            transform.position = start.position;
            targetPerch = start;
            EnterPerched();
        }
        else
        {
            StartWander();
        }
    }

    void Update()
    {
        // Scans before the state tick so flee checks use the current list.
        ScanPlayers();

        // Counts down in every state. It is set again on each arrival.
        if (graceTimer > 0f) graceTimer -= Time.deltaTime;

        switch (state)
        {
            case CrowState.Flying:    TickFlying();    break;
            case CrowState.Hovering:  TickHovering();  break;
            case CrowState.Perched:   TickPerched();   break;
            case CrowState.Sleeping:  TickSleeping();  break;
        }
    }

    // --- TRẠNG THÁI ĐANG BAY -------------------------------------------

    void TickFlying()
    {
        float speed = isFleeing ? fleeSpeed : flySpeed;

        flightPos = Vector3.MoveTowards(flightPos, targetPos, speed * Time.deltaTime);

        // Nhấp nhô lên xuống, và CHỈ nhấp nhô khi đang ở giữa đường bay - tới gần
        // đích thì hạ độ nhấp nhô xuống dần để điểm đậu kết thúc ở đúng chỗ cành.
        float dist = Vector3.Distance(flightPos, targetPos);
        // Full bob at 1.5 units or more from the target, half at 0.75, none on arrival.
        float fade = Mathf.Clamp01(dist / 1.5f);
        float wobble = Mathf.Sin(Time.time * wobbleSpeed + wobblePhase) * wobbleHeight * fade;
        transform.position = flightPos + new Vector3(0f, wobble, 0f);

        FaceTowards(targetPos);

        // Distance is measured without the bob, so the wobble can't delay or trigger arrival.
        if (dist <= arriveDistance)
        {
            OnArrive();
        }
    }

    // --- TRẠNG THÁI LƠ LỬNG GIỮA TRỜI ----------------------------------

    void TickHovering()
    {
        if (ShouldFlee(fleeRadius))
        {
            FleeFromPlayer();
            return;
        }

        // Lơ lửng tại chỗ, chỉ có nhịp nhấp nhô nhẹ giữ thân.
        float wobble = Mathf.Sin(Time.time * wobbleSpeed + wobblePhase) * wobbleHeight;
        transform.position = flightPos + new Vector3(0f, wobble, 0f);

        hoverTimer -= Time.deltaTime;
        if (hoverTimer <= 0f)
        {
            // One hop is used per hover. Starting with 3 gives three air points, then a perch.
            wanderHopsLeft--;

            if (wanderHopsLeft > 0)
            {
                // Còn vọt tiếp tới chỗ khác
                FlyToAir(RandomPlayPoint());
            }
            else
            {
                // Chơi đủ rồi -> tìm một cành mà đậu
                FlyTo(PickRandomPerch(null));
            }
        }
    }

    // --- TRẠNG THÁI ĐẬU & NGỦ --------------------------------------------

    void TickPerched()
    {
        if (ShouldFlee(fleeRadius))
        {
            FleeFromPlayer();
            return;
        }

        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            DecideNextMove();
        }
    }

    void TickSleeping()
    {
        if (ShouldFlee(wakeRadius))
        {
            // Ngủ mê man hơn - chỉ bị đánh thức khi đi gần hơn.
            FleeFromPlayer();
            return;
        }

        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            // Tỉnh dậy - ngồi đó thôi, không phải quyết định lại bay đâu.
            EnterPerched();
        }
    }

    // --- ĐÁP XUỐNG XONG -------------------------------------------------

    void OnArrive()
    {
        // Đặt đúng vào đích, không để lệch vài pixel.
        flightPos = targetPos;
        transform.position = targetPos;
        // The next flight uses flySpeed.
        isFleeing = false;
        // Grace applies after air points too, not only on perches.
        graceTimer = landingGrace;

        // Tới cành -> quyết định đậu hay ngủ.
        if (targetPerch != null)
        {
            DecideAfterLanding();
            return;
        }

        // Vọt giữa trời tới nơi -> lơ lửng một lát rồi tìm cành.
        if (isWandering)
        {
            EnterHovering();
            return;
        }

        // Bay trốn xong mà không có cành -> tìm một cành mà đậu.
        FlyTo(PickRandomPerch(null));
    }

    void DecideAfterLanding()
    {
        // Vừa đáp xuống thì quyết đậu hay ngủ luôn.
        float sleepProb = sleepChance;
        // The chances add up and can go past 1. At night in the nest 0.25 + 0.45 + 0.35 = 1.05, so
        // it always sleeps.
        if (IsNight()) sleepProb += nightSleepBonus;
        // The null check stops a missing nest from matching an air landing.
        if (targetPerch != null && targetPerch == nestPoint) sleepProb += nestSleepBonus;

        if (Random.value < sleepProb)
        {
            EnterSleeping();
        }
        else
        {
            EnterPerched();
        }
    }

    // --- QUYẾT ĐỊNH ĐI TIẾP ---------------------------------------------

    void DecideNextMove()
    {
        float goHomeProb = goHomeChance;
        // With defaults, 0.25 + 0.45 = 0.70 at night.
        if (IsNight()) goHomeProb += nightSleepBonus;   // Ban đêm thì muốn về nhà hơn

        // 1) Về tổ
        if (nestPoint != null && targetPerch != nestPoint && Random.value < goHomeProb)
        {
            FlyTo(nestPoint);
            return;
        }

        // 2) Bay chơi giữa trời - CHỈ ban ngày.
        if (!IsNight() && Random.value < wanderChance)
        {
            StartWander();
            return;
        }

        // 3) Sang cành khác đậu
        FlyTo(PickRandomPerch(targetPerch));
    }

    // --- BAY CHƠI GIỮA TRỜI --------------------------------------------

    /// <summary>
    /// Bắt đầu một vòng chơi: vọt qua vài điểm giữa trời rồi mới hạ xuống đậu,
    /// thay vì nhảy cóc cành nào cũng phải đậu lên.
    /// </summary>
    void StartWander()
    {
        // The int Random.Range excludes its max, hence +1. Max(1) keeps at least one hop even if
        // the inputs are 0 or reversed.
        wanderHopsLeft = Mathf.Max(1, Random.Range(minWanderHops, maxWanderHops + 1));
        FlyToAir(RandomPlayPoint());
    }

    /// <summary>
    /// Chọn chỗ ngẫu nhiên để bay qua. Ưu tiên vùng BoxCollider2D nếu đã gán,
    /// không thì lấy quanh vị trí ban đầu.
    /// </summary>
    Vector3 RandomPlayPoint()
    {
        if (playArea != null)
        {
            Bounds b = playArea.bounds;
            return new Vector3(
                Random.Range(b.min.x, b.max.x),
                Random.Range(b.min.y, b.max.y),
                0f);
        }

        Vector2 r = Random.insideUnitCircle * freeRoamRadius;
        return homePos + new Vector3(r.x, r.y, 0f);
    }

    // --- CHỌN CÀNH NGẪU NHIÊN -------------------------------------------

    Transform PickRandomPerch(Transform avoid)
    {
        if (perchPoints == null || perchPoints.Length == 0) return null;

        // Sợ người chơi thì chọn cành KHÔNG gần người nào.
        Transform nearestPlayer = FindNearestPlayer();

        // Chọn xác suất đều (reservoir sampling) thay vì List - đỡ rác mỗi lần quyết định.
        Transform safe = null;
        int safeCount = 0;
        for (int i = 0; i < perchPoints.Length; i++)
        {
            Transform p = perchPoints[i];
            if (p == null || p == avoid) continue;
            // Only the player nearest the crow is checked, not every player.
            if (nearestPlayer != null &&
                Vector2.Distance(p.position, nearestPlayer.position) < fleeRadius)
                continue;

            safeCount++;
            if (Random.Range(0, safeCount) == 0) safe = p;
        }
        if (safe != null) return safe;

        // Không còn chỗ "an toàn" (người chơi bao kín) thì đành chọn đại chỗ khác avoid.
        Transform any = null;
        int anyCount = 0;
        // This pass ignores players. It returns null only if every entry is null or avoid.
        for (int i = 0; i < perchPoints.Length; i++)
        {
            Transform p = perchPoints[i];
            if (p == null || p == avoid) continue;
            anyCount++;
            if (Random.Range(0, anyCount) == 0) any = p;
        }
        return any;
    }

    // --- DI CHUYỂN -------------------------------------------------------

    void FlyTo(Transform perch)
    {
        if (perch == null)
        {
            StartWander();
            return;
        }

        targetPerch = perch;
        isWandering = false;
        targetPos = perch.position;
        EnterFlying();
    }

    void FlyToAir(Vector3 point)
    {
        // Bay giữa trời thì không neo vào cành nào cả.
        targetPerch = null;
        isWandering = true;
        targetPos = point;
        EnterFlying();
    }

    // --- PHẢN ỨNG KHI NGƯỜI CHƠI TỚI GẦN ---------------------------------

    /// <summary>
    /// Người chơi gần hơn bán kính thì bay. Vừa đáp xuống (graceTimer còn) thì
    /// chưa biết sợ, để quạ không rung bần bật.
    /// </summary>
    bool ShouldFlee(float radius)
    {
        // Grace stops both fleeing and waking.
        if (graceTimer > 0f) return false;

        Transform p = FindNearestPlayer();
        if (p == null) return false;
        // Vector2 distance ignores z.
        return Vector2.Distance(transform.position, p.position) < radius;
    }

    void FleeFromPlayer()
    {
        Transform player = FindNearestPlayer();
        isFleeing = true;

        // Chọn chỗ đậu xa người chơi nhất trong tất cả mọi cành được phép.
        if (player != null && perchPoints != null && perchPoints.Length > 0)
        {
            Transform far = null;
            // Starting at 0 lets any perch at a positive distance be a candidate.
            float bestDist = 0f;
            for (int i = 0; i < perchPoints.Length; i++)
            {
                Transform p = perchPoints[i];
                // Skips the current perch so it doesn't "flee" onto the spot it is leaving.
                if (p == null || p == targetPerch) continue;
                float d = Vector2.Distance(p.position, player.position);
                if (d > bestDist) { bestDist = d; far = p; }
            }

            // Chỉ chạy sang cành đó khi nó đủ cách xa safeDistance.
            if (far != null && bestDist >= safeDistance)
            {
                FlyTo(far);
                return;
            }
        }

        // Không còn cành nào đủ xa -> bay ngược hướng người chơi.
        Vector3 away;
        if (player != null)
        {
            away = (transform.position - player.position).normalized;
            // Standing exactly on the player normalizes to zero, so it flees to the right.
            if (away.sqrMagnitude < 0.01f) away = Vector3.right;
        }
        else
        {
            away = Random.insideUnitCircle.normalized;
        }

        // Neither a perch nor a wander point, so OnArrive then looks for a perch.
        targetPerch = null;
        isWandering = false;
        // With safeDistance 7 the target is 7 units away from the player and 0.5–1.5 higher.
        targetPos = transform.position + away * safeDistance
                  + new Vector3(0f, Random.Range(0.5f, 1.5f), 0f); // Bay vọt lên một chút
        EnterFlying();
    }

    /// <summary>
    /// Lấy danh sách người chơi NHẸ ĐẦU - chỉ gọi FindGameObjectsWithTag theo chu kỳ
    /// PLAYER_SCAN_INTERVAL rồi cache lại, không quét mỗi frame.
    /// </summary>
    void ScanPlayers()
    {
        playerScanTimer -= Time.deltaTime;
        // A null cache forces a scan on the first call. After that, changes to the player list are
        // seen up to 0.7 s late.
        if (playerScanTimer > 0f && cachedPlayers != null) return;
        playerScanTimer = PLAYER_SCAN_INTERVAL;
        cachedPlayers = GameObject.FindGameObjectsWithTag("Player");
    }

    Transform FindNearestPlayer()
    {
        if (cachedPlayers == null) return null;

        Transform nearest = null;
        float nearestDist = float.MaxValue;
        for (int i = 0; i < cachedPlayers.Length; i++)
        {
            var go = cachedPlayers[i];
            if (go == null) continue;
            // The squared distance is enough for picking the smallest.
            float d = (go.transform.position - transform.position).sqrMagnitude;
            if (d < nearestDist)
            {
                nearestDist = d;
                nearest = go.transform;
            }
        }
        return nearest;
    }

    // --- CHUYỂN TRẠNG THÁI & HOẠT ẢNH ------------------------------------

    void EnterFlying()
    {
        state = CrowState.Flying;
        PlayAnim(flyAnim);
    }

    void EnterHovering()
    {
        state = CrowState.Hovering;
        hoverTimer = Random.Range(minHoverTime, maxHoverTime);
        PlayAnim(flyAnim);
    }

    void EnterPerched()
    {
        state = CrowState.Perched;
        stateTimer = Random.Range(minPerchTime, maxPerchTime);
        PlayAnim(perchAnim);
    }

    void EnterSleeping()
    {
        state = CrowState.Sleeping;
        stateTimer = Random.Range(minSleepTime, maxSleepTime);
        PlayAnim(sleepAnim);
    }

    void PlayAnim(string stateName)
    {
        if (animator == null || string.IsNullOrEmpty(stateName)) return;
        // Without this check, each Enter call would restart the clip. Flying to Hovering keeps the
        // same flyAnim running.
        if (stateName == currentAnim) return;
        animator.Play(stateName);
        currentAnim = stateName;
    }

    void FaceTowards(Vector3 pos)
    {
        if (spriteRenderer == null) return;
        float dx = pos.x - transform.position.x;
        // A 0.05 dead zone stops flipping back and forth on near-vertical moves.
        if (Mathf.Abs(dx) < 0.05f) return;
        bool right = dx > 0f;
        spriteRenderer.flipX = spriteFacesRight ? !right : right;
    }

    // --- GIỜ NGÀY ---------------------------------------------------------

    bool IsNight()
    {
        if (TimeManager.Instance == null) return false;

        int h = TimeManager.Instance.currentHour.Value;
        // Wrapping range: 20 and 5 mean 20–23 and 0–4. Equal hours never count as night.
        if (nightStartHour > nightEndHour)
        {
            // Ban đêm vắt qua nửa đêm, ví dụ 20h -> 5h
            return h >= nightStartHour || h < nightEndHour;
        }
        return h >= nightStartHour && h < nightEndHour;
    }
}
