using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Serialization;

public class DogAI : NetworkBehaviour
{
    private enum Behavior { Sit, Wander, Sniff, LickSpot, Sleep, Approach, Cuddle }

    // Dữ liệu animation đồng bộ tới mọi client (server quyết định, ai cũng chơi theo)
    public struct DogAnimState
    {
        public string state;
        public bool flip;
        public uint ver; // tăng mỗi lần đổi -> client bắt replay Play()
    }
    public readonly SyncVar<DogAnimState> syncAnim = new SyncVar<DogAnimState>();

    [Header("Hình ảnh")]
    [Label("Sprite")]
    public SpriteRenderer spriteRenderer;
    [Label("Animator")]
    public Animator animator;
    [Tooltip("Ảnh gốc quay mặt sang PHẢI thì bật. Bộ anim toàn '...Left' nên thường để TẮT (ảnh quay trái).")]
    [Label("Ảnh quay sang phải")]
    public bool spriteFacesRight = false;

    [Header("Tên animation (khớp Animator của bạn)")]
    [Tooltip("Đi: trái/lên/xuống (phải = lật trái).")]
    public string walkLeft = "Dog_Walk_Left";
    public string walkUp = "Dog_Walk_Up";
    public string walkDown = "Dog_Walk_Down";
    [Tooltip("Ngồi ngóng: trái/xuống (phải = lật; KHÔNG có lên).")]
    public string sitLeft = "Dog_Sit_Left";
    public string sitDown = "Dog_Sit_Down";
    [Tooltip("Vui sướng chạy đến: trái/lên/xuống.")]
    public string runLeft = "Dog_Run_Left";
    public string runUp = "Dog_Run_Up";
    public string runDown = "Dog_Run_Down";
    [Tooltip("Chỉ có trái (phải = lật).")]
    public string sleepLeft = "Dog_Sleep_Left";
    public string sniffLeft = "Dog_Sniff_Left";
    public string lickLeft = "Dog_Lick_Left";
    public string cuddleLeft = "Dog_Cuddle_Left";

    [Header("Vùng đi lại (chỉ trong map)")]
    [Tooltip("Kéo một BoxCollider2D để giới hạn con chó trong khu này. Để trống thì loanh quanh vị trí ban đầu.")]
    [Label("Vùng đi lại")]
    public BoxCollider2D playArea;
    [Label("Bán kính đi loanh quanh")]
    public float freeRoamRadius = 8f;

    [Header("Né vật cản")]
    [Tooltip("Layer của vật cản (grid có va chạm). Để trống thì tự lấy layer 'VatCan'.")]
    [Label("Layer vật cản")]
    public LayerMask obstacleMask;
    [Tooltip("Dò xa phía trước bao nhiêu để tránh (đơn vị).")]
    [Label("Tầm dò")]
    public float avoidProbeDistance = 0.7f;
    [Tooltip("Bề ngang thân chó khi dò (to thì né sớm/rộng hơn).")]
    [Label("Bán kính thân")]
    public float avoidBodyRadius = 0.2f;

    [Header("Tốc độ")]
    [Label("Tốc độ đi dạo")]
    public float walkSpeed = 2.2f;
    [Label("Tốc độ chạy vui")]
    public float runSpeed = 4.5f;
    [Label("Khoảng tới nơi")]
    public float arriveDistance = 0.2f;

    [Header("Phản ứng người chơi")]
    [Tooltip("Người chơi trong bán kính này thì con chó để ý tới (chạy lại/né).")]
    [Label("Bán kính để ý")]
    public float noticeRadius = 6f;
    [Tooltip("Tới sát người chơi cỡ này thì bắt đầu quấn quít / liếm.")]
    [Label("Khoảng quấn quít")]
    public float cuddleRange = 0.9f;
    [Tooltip("Mức hay để ý người chơi (THẤP = ít quấy rầy, thi thoảng thôi).")]
    [Label("Mức hay để ý", 0f, 1f)]
    public float reactionChance = 0.3f;
    [Tooltip("Bao lâu mới cân nhắc lại gần người chơi một lần (giây).")]
    [Label("Nhịp cân nhắc")]
    public float reactionCheckInterval = 2.5f;
    [Tooltip("Sau mỗi lần quấy người chơi, để yên họ ít nhất bao lâu (giây).")]
    [Label("Nghỉ giữa các lần: tối thiểu")]
    public float interactionCooldownMin = 12f;
    [Label("Nghỉ giữa các lần: tối đa")]
    public float interactionCooldownMax = 25f;
    [Tooltip("Đuổi theo lâu quá mà chưa tới được thì BỎ CUỘC (người chơi cứ chạy là nó thôi).")]
    [Label("Đuổi tối đa (giây)")]
    public float maxChaseTime = 4f;
    [Tooltip("Quấn quít / liếm nhiều nhất bao lâu rồi tự bỏ đi làm việc khác.")]
    [Label("Quấn quít tối đa (giây)")]
    public float cuddleMaxTime = 6f;

    [Header("Liếm: hồi / trừ máu (theo đợt)")]
    [Tooltip("Cách nhau bao lâu mới liếm một cái (giây) — trừ/hồi theo TỪNG ĐỢT chứ không liên tục.")]
    [Label("Nhịp liếm (giây)")]
    public float lickInterval = 2.5f;
    [Label("Máu hồi mỗi lần (yêu quý)")]
    public float healPerLick = 1f;
    [Label("Máu trừ mỗi lần (ghét)")]
    public float damagePerLick = 1f;
    [Tooltip("Ghét mà người chơi cứ lì không chạy thì mỗi đợt liếm trừ tăng dần, tối đa gấp mấy lần.")]
    [Label("Trừ tăng tối đa (lần)")]
    public int hateEscalateMax = 4;

    [Header("Tính cách / nghỉ ngơi")]
    [Tooltip("Càng cao càng LƯỜI: nằm/ngồi nghỉ nhiều, ít đi lại. Chó thật khá lười.")]
    [Label("Độ lười", 0f, 1f)]
    public float laziness = 0.6f;
    [Tooltip("Mỗi lần đi dạo chỉ loanh quanh quãng ngắn cỡ này (không đi xuyên map).")]
    [Label("Quãng đi dạo mỗi lần")]
    public float wanderStepRadius = 3f;
    [Header("Nơi nghỉ & liếm")]
    [Tooltip("Các điểm nước để chó tới liếm (bể nước, vũng...). Để trống thì bỏ qua trò liếm nước.")]
    [Label("Chỗ liếm nước")]
    public Transform[] waterSpots;

    [Header("Thời gian mỗi việc")]
    [Label("Ngồi nghỉ tối thiểu")]
    public float minSitTime = 5f;
    [Label("Ngồi nghỉ tối đa")]
    public float maxSitTime = 14f;
    [Label("Đánh hơi / liếm (giây)")]
    public float actionTime = 3f;
    [Tooltip("Ngồi ngóng thì chốc chốc chơi LẠI animation (dùng khi tắt loop anim ngồi).")]
    [Label("Nhịp lặp anim ngồi")]
    public float sitReplayInterval = 2.5f;

    [Header("Giờ đêm (theo giờ game)")]
    [Label("Giờ bắt đầu tối")]
    public int nightStartHour = 21;
    [Label("Giờ trời sáng")]
    public int nightEndHour = 6;

    // ---------- Server state ----------
    private Behavior behavior;
    private Vector3 homePos;
    private Vector3 moveTarget;
    private float behaviorTimer;
    private float sitReplayTimer;

    // Hướng quay đã tính + buộc anim ngồi phải THAY khi xoay (khỏi không xoay)
    private bool curFlip;
    private uint animVer; // tăng mỗi lần server đổi anim state

    // Quấn quít / ghét bỏ
    private PlayerStats cuddleTarget;
    private float lickTimer;
    private int hateWave;       // số đợt trừ máu ghét đã qua
    private float energy = 0.6f; // 0..1: ngủ hồi, chơi/đi xài

    private float reactionCheckTimer;
    private float playerCooldownTimer;
    private float approachTimer;   // thời gian đã đuổi theo
    private float cuddleTimer;     // thời gian đã quấn quít
    private float sleepTimer;      // thời gian ngủ

    // Cache người chơi (khỏi FindObjectsByType mỗi frame)
    private const float SCAN_INTERVAL = 0.5f;
    private float scanTimer;
    private PlayerStats[] cachedPlayers;

    // Né bẫy
    private float stuckTimer;
    private bool Stuck => stuckTimer > 0.6f;
    private int facing = -1;        // 1 = phải, -1 = trái (đã mirror)
    private string curAnimState = ""; // anim đã đặt (tránh replay mỗi frame)
    // Thái độ theo TỪNG người: -1 ghét, 0 trung lập, 1 quen, 2 yêu
    private readonly Dictionary<PlayerStats, int> affinity = new Dictionary<PlayerStats, int>();

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (animator == null) animator = GetComponentInChildren<Animator>();
        syncAnim.OnChange += OnAnimChanged;
        // Late joiners get the current value here; before the server sets any anim, state is empty
        // and ApplyAnim does nothing.
        ApplyAnim(syncAnim.Value); // trạng thái hiện tại nếu vào game muộn
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Unsubscribing stops callbacks from reaching a stopped client.
        syncAnim.OnChange -= OnAnimChanged;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        homePos = transform.position;
        moveTarget = transform.position;
        // Only an unset mask falls back to the 'VatCan' layer.
        if (obstacleMask.value == 0) obstacleMask = LayerMask.GetMask("VatCan");
        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (animator == null) animator = GetComponentInChildren<Animator>();
        EnterSit();
    }

    private void Update()
    {
        // All AI runs only on the server; clients only play what syncAnim carries.
        if (!IsServerInitialized) return;

        ScanPlayers();
        if (playerCooldownTimer > 0f) playerCooldownTimer -= Time.deltaTime;

        // --- Năng lượng (ngủ hồi, chơi/đi mới tốn) ---
        float dt = Time.deltaTime;
        // Walking, chasing and cuddling drain 0.06/s (full to empty in about 17 s). Sleep restores
        // 0.12/s and anything else 0.05/s.
        if (behavior == Behavior.Wander || behavior == Behavior.Approach || behavior == Behavior.Cuddle)
            energy -= 0.06f * dt;
        else if (behavior == Behavior.Sleep)
            energy += 0.12f * dt;
        else
            energy += 0.05f * dt;
        energy = Mathf.Clamp01(energy);

        switch (behavior)
        {
            case Behavior.Sit:
                TickSit();
                break;
            case Behavior.Wander:
                TickWander();
                break;
            case Behavior.Sniff:
                TickAction();
                break;
            case Behavior.LickSpot:
                TickAction();
                break;
            case Behavior.Sleep:
                TickSleep();
                break;
            case Behavior.Approach:
                TickApproach();
                break;
            case Behavior.Cuddle:
                TickCuddle();
                break;
        }
    }

    // ============ Ngồi ngóng ============
    private void TickSit()
    {
        if (ReactToPlayer()) return; // người chơi lại gần -> chạy tới

        // Giữ anim ngồi phát liên tục
        sitReplayTimer -= Time.deltaTime;
        if (sitReplayTimer <= 0f)
        {
            sitReplayTimer = sitReplayInterval;
            SetSitAnim(true);
        }

        behaviorTimer -= Time.deltaTime;
        if (behaviorTimer <= 0f)
            DecideIdle();
    }

    // ============ Đi dạo ============
    private void TickWander()
    {
        if (ReactToPlayer()) return;

        MoveTo(moveTarget, walkSpeed);
        SetMoveAnim(false);

        behaviorTimer -= Time.deltaTime;
        if (Arrived(moveTarget) || behaviorTimer <= 0f || Stuck)
        {
            stuckTimer = 0f;
            DecideIdle();
        }
    }

    private void TickAction()
    {
        if (ReactToPlayer()) return;

        behaviorTimer -= Time.deltaTime;
        if (behaviorTimer <= 0f)
            DecideIdle();
    }

    // ============ Ngủ ============
    private void TickSleep()
    {
        // Người chơi tới sát là tỉnh chạy lại thăm
        if (NearestPlayer(cuddleRange * 1.5f) != null)
        {
            DecideIdle();
            return;
        }

        sleepTimer -= Time.deltaTime;
        if (sleepTimer <= 0f)
        {
            // Ban đêm thì ngủ tiếp cả đêm, ban ngày lâu lâu dậy
            if (IsNight() && Random.value < 0.6f) sleepTimer = Random.Range(20f, 45f);
            else DecideIdle();
        }
    }

    // ============ Đuổi theo -> quấn quít ============
    private void TickApproach()
    {
        // This covers a destroyed target as well as one that has died.
        if (cuddleTarget == null || cuddleTarget.CurrentHealth <= 0f)
        {
            GiveUp();
            return;
        }

        var targetPos = cuddleTarget.transform.position;
        float d = Vector2.Distance(transform.position, targetPos);

        // Đuổi xa quá thì bỏ
        if (d > noticeRadius * 1.5f)
        {
            GiveUp();
            return;
        }

        // ĐUỔI QUÁ LÂU thì bỏ cuộc (người chơi cứ chạy là nó hoài)
        approachTimer += Time.deltaTime;
        if (approachTimer > maxChaseTime)
        {
            GiveUp();
            return;
        }

        MoveTo(targetPos, runSpeed);
        SetMoveAnim(true);

        // Bí đường không tới nơi -> bỏ cuộc luôn (khỏi lẩn quẩn chạy sấp mặt vào tường)
        if (Stuck)
        {
            stuckTimer = 0f;
            GiveUp();
            return;
        }

        // d is measured before this frame's step, so entering Cuddle lags the move by one frame.
        if (d <= cuddleRange)
            EnterCuddle();
    }

    private void TickCuddle()
    {
        if (cuddleTarget == null || cuddleTarget.CurrentHealth <= 0f)
        {
            GiveUp();
            return;
        }

        Vector3 tp = cuddleTarget.transform.position;
        // Cuddling starts at cuddleRange and falls back to chasing only beyond 1.6x (0.9 and 1.44
        // by default), so small player moves do not flip the state every frame.
        if (Vector2.Distance(transform.position, tp) > cuddleRange * 1.6f)
        {
            // Escalation only continues while the player stays in reach; stepping away restarts it
            // at 1.
            hateWave = 0;
            // approachTimer is not reset here, so time already spent chasing still counts toward
            // maxChaseTime.
            behavior = Behavior.Approach;
            return;
        }

        cuddleTimer += Time.deltaTime;
        if (cuddleTimer > cuddleMaxTime)
        {
            GiveUp();
            return;
        }

        FaceX(tp.x - transform.position.x);

        // QUAN QUÍT / LIẾM: trừ/hồi máu làm THEO ĐỢT (cách nhau nhịp liếm),
        // chứ không liên tục. Trung lập/sợ thì cái được cái mất.
        int aff = GetAffinity(cuddleTarget);
        // A positive affinity uses the cuddle anim, and anything else uses the lick anim.
        SetActionAnim(aff > 0 ? cuddleLeft : lickLeft);
        lickTimer -= Time.deltaTime;
        if (lickTimer <= 0f)
        {
            lickTimer = lickInterval;
            ApplyLick(cuddleTarget, aff);
        }
    }

    // Mỗi đợt liếm (theo thái độ)
    private void ApplyLick(PlayerStats stats, int aff)
    {
        if (aff > 0) // yêu/quen: hồi máu, quên cái xấu
        {
            stats.Heal(healPerLick);
            hateWave = 0;
        }
        else if (aff < 0) // ghét: trừ máu TĂNG dần
        {
            // Damage grows by one step per lick and is capped: with defaults it goes 1, 2, 3, 4,
            // 4… A hateEscalateMax of 0 or less acts as 1.
            hateWave = Mathf.Min(hateWave + 1, Mathf.Max(1, hateEscalateMax));
            stats.ServerNhanDon(damagePerLick * hateWave);
        }
        else // trung lập / sợ: cái được cái mất (đôi khi hồi, đôi khi trừ)
        {
            if (Random.value < 0.5f) stats.Heal(healPerLick);
            else stats.ServerNhanDon(damagePerLick);
        }
    }

    private void GiveUp()
    {
        cuddleTarget = null;
        hateWave = 0;
        // The player is left alone for a random 12–25 s by default after each interaction.
        playerCooldownTimer = Random.Range(interactionCooldownMin, interactionCooldownMax);
        DecideIdle();
    }

    // ============ Phản ứng người chơi ============
    private bool ReactToPlayer()
    {
        if (playerCooldownTimer > 0f) return false;

        // This only counts down while a state calls ReactToPlayer (Sit, Wander, Sniff, LickSpot),
        // and a nearby player is rolled at most once per interval.
        reactionCheckTimer -= Time.deltaTime;
        if (reactionCheckTimer > 0f) return false;
        reactionCheckTimer = reactionCheckInterval;

        PlayerStats nearest = NearestPlayer(noticeRadius);
        if (nearest == null) return false;

        int aff = GetAffinity(nearest);
        // With reactionChance 0.3 the chance per check is: love 0.45, hate 0.36, familiar 0.3,
        // neutral 0.09.
        float mult = aff == 2 ? 1.5f : aff == -1 ? 1.2f : aff == 1 ? 1f : 0.3f;
        if (Random.value > reactionChance * mult) return false;

        cuddleTarget = nearest;
        hateWave = 0;
        approachTimer = 0f;
        behavior = Behavior.Approach;
        return true;
    }

    // ============ Chọn "stay" tiếp theo ============
    private void DecideIdle()
    {
        cuddleTarget = null;

        // Lười hơn + mệt (ít năng lượng) -> nằm/ngồi nghỉ thay vì đi
        float sleepProb = (IsNight() ? 0.55f : 0.12f) + (1f - energy) * 0.3f;
        sleepProb *= (0.6f + laziness); // lười cao -> nằm nghỉ nhiều
        if (Random.value < sleepProb)
        {
            EnterSleep();
            return;
        }

        // Example with energy 0.6 and laziness 0.6: Lerp gives 0.272, times 0.64 is about 0.174.
        // The later bands are cumulative: sniff up to walkProb + 0.10, water up to walkProb +
        // 0.16, and everything else is sit.
        float walkProb = Mathf.Lerp(0.08f, 0.4f, energy) * (1f - laziness * 0.6f);
        float r = Random.value;

        // With energy at or below 0.35, a roll under walkProb falls through to the sniff band, so
        // a tired dog sniffs instead of walking.
        if (r < walkProb && energy > 0.35f)
        {
            EnterWander();
            return;
        }

        if (r < walkProb + 0.10f)
        {
            EnterSniff();
            return;
        }

        if (r < walkProb + 0.16f && waterSpots != null && waterSpots.Length > 0)
        {
            EnterLickSpot();
            return;
        }

        EnterSit();
    }

    private void EnterSit()
    {
        behavior = Behavior.Sit;
        behaviorTimer = Random.Range(minSitTime, maxSitTime);
        sitReplayTimer = sitReplayInterval;
        SetSitAnim(true);
    }

    private void EnterWander()
    {
        behavior = Behavior.Wander;
        moveTarget = RandomPoint();
        // The 6 s cap ends a wander even if the target is never reached.
        behaviorTimer = 6f; // thời gian tối đa đi, chống bí
        pendingLickSpot = false;
    }

    private void EnterSniff()
    {
        behavior = Behavior.Sniff;
        behaviorTimer = actionTime;
        SetActionAnim(sniffLeft, true);
    }

    private void EnterLickSpot()
    {
        var spot = waterSpots[Random.Range(0, waterSpots.Length)];
        // A null spot in the array falls back to a normal wander.
        if (spot == null) { EnterWander(); return; }
        behavior = Behavior.Wander;
        moveTarget = spot.position;
        behaviorTimer = 6f; // thời gian tối đa đi, chống bí
        pendingLickSpot = true;
    }

    private bool pendingLickSpot;

    private void EnterSleep()
    {
        behavior = Behavior.Sleep;
        // Night naps last 25–60 s and day naps 8–20 s.
        sleepTimer = IsNight() ? Random.Range(25f, 60f) : Random.Range(8f, 20f);
        SetActionAnim(sleepLeft, true);
    }

    // Quay về phía người chơi, đánh hơi vài giây rồi trở lại ngủ/ngồi bình thường,
    // tạm thời không quấy người chơi. Gọi từ server.
    public void ServerGamXuong(Vector3 viTriNguoi, float giay = 3f)
    {
        if (!IsServerInitialized) return;
        cuddleTarget = null;
        hateWave = 0;
        pendingLickSpot = false;
        moveTarget = transform.position;

        FaceX(viTriNguoi.x - transform.position.x);

        // Sniff ends through TickAction when behaviorTimer runs out, then DecideIdle picks the
        // next state.
        behavior = Behavior.Sniff; // đang đánh hơi
        behaviorTimer = giay; // -> hết giây là Sniff xong, DecideIdle (ngủ/ngồi bình thường)
        // This keeps any longer cooldown already running; with the default 3 s it blocks reactions
        // for at least 5 s.
        playerCooldownTimer = Mathf.Max(playerCooldownTimer, giay + 2f); // chưa quấy lại ngay

        SetActionAnim(sniffLeft, true);
    }

    private void EnterCuddle()
    {
        behavior = Behavior.Cuddle;
        // The first lick comes 0.4 s after arriving, and later ones every lickInterval.
        lickTimer = 0.4f;
        cuddleTimer = 0f;
    }

    // ============ Né vật cản: hướng muốn đi, vướng thì lệch dần mà đi tiếp ============
    private void MoveTo(Vector3 target, float speed)
    {
        Vector2 pos = transform.position;
        Vector2 toTarget = (Vector2)target - pos;
        // Below 0.01 units this stops, so a zero vector is never normalized.
        if (toTarget.sqrMagnitude < 0.0001f) return;

        Vector2 dir = toTarget.normalized;
        // The probe is capped at the remaining distance, so an obstacle just past the target does
        // not deflect the final approach.
        float probe = Mathf.Min(avoidProbeDistance, toTarget.magnitude);
        dir = SteerAround(pos, dir, probe);

        Vector2 before = transform.position;
        transform.position += (Vector3)(dir * speed * Time.deltaTime);

        FaceX(dir.x);

        // Đo có nhích nổi không: đứng im hoài (bí đường) -> tích stuck
        if (((Vector2)transform.position - before).magnitude < speed * Time.deltaTime * 0.35f)
            stuckTimer += Time.deltaTime;
        else
            stuckTimer = 0f;
    }

    // Lệch dần ±25° tới ±90° tìm đường thông; nếu đường nào cũng kín thì giữ nguyên (đi sát)
    private Vector2 SteerAround(Vector2 pos, Vector2 dir, float dist)
    {
        if (!Blocked(pos, dir, dist)) return dir;

        // Candidates alternate sides with growing angle, so the smallest detour wins; positive
        // angles turn counter-clockwise.
        float[] angles = { 25f, -25f, 50f, -50f, 75f, -75f, 90f, -90f };
        for (int i = 0; i < angles.Length; i++)
        {
            Vector2 cand = Rotate(dir, angles[i]);
            if (!Blocked(pos, cand, dist)) return cand;
        }
        return dir;
    }

    private bool Blocked(Vector2 pos, Vector2 dir, float dist)
    {
        // An empty mask, including when no 'VatCan' layer exists, means nothing ever blocks and
        // the dog moves straight.
        if (obstacleMask.value == 0) return false;
        return Physics2D.CircleCast(pos, avoidBodyRadius, dir, dist, obstacleMask);
    }

    private static Vector2 Rotate(Vector2 v, float deg)
    {
        float rad = deg * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
        return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
    }

    private bool Arrived(Vector3 target)
    {
        if (Vector2.Distance(transform.position, target) > arriveDistance) return false;

        // Reaching a water spot here switches to LickSpot and returns false, so TickWander does
        // not call DecideIdle in the same frame and cancel the lick.
        if (pendingLickSpot)
        {
            pendingLickSpot = false;
            behavior = Behavior.LickSpot;
            behaviorTimer = actionTime;
            SetActionAnim(lickLeft, true);
            return false;
        }
        return true;
    }

    private Vector3 RandomPoint()
    {
        for (int tries = 0; tries < 6; tries++)
        {
            Vector2 off = Random.insideUnitCircle * wanderStepRadius;
            Vector3 c = transform.position + new Vector3(off.x, off.y, 0f);

            if (playArea != null)
            {
                Bounds b = playArea.bounds;
                // Clamping to the box can pull the point off the roam circle and onto the area's
                // edge.
                c.x = Mathf.Clamp(c.x, b.min.x, b.max.x);
                c.y = Mathf.Clamp(c.y, b.min.y, b.max.y);
            }
            else
            {
                Vector3 offHome = c - homePos;
                if (offHome.magnitude > freeRoamRadius) c = homePos + offHome.normalized * freeRoamRadius;
            }
            c.z = transform.position.z;

            // Chọn được điểm THÔNG đường (không dính tường/vật cản) thì thôi
            Vector2 delta = (Vector2)c - (Vector2)transform.position;
            // Points under 0.3 units away are skipped so a wander leg is never trivially short.
            if (delta.magnitude < 0.3f) continue;
            if (!Blocked((Vector2)transform.position, delta.normalized, delta.magnitude))
                return c;
        }
        // Returning the current position makes the next Arrived check succeed at once, which sends
        // the dog back to DecideIdle.
        return transform.position; // không tìm được -> đứng yên
    }

    // ============ Animation (server quyết định, đồng bộ mọi client) ============
    private void FaceX(float dx)
    {
        // Under 0.03 the previous facing is kept, so nearly vertical moves do not flicker left and
        // right.
        if (Mathf.Abs(dx) < 0.03f) return;
        facing = dx > 0f ? 1 : -1;
    }

    // flipX = cần mirror anim trái để hướng accurate theo mặt thật
    private bool FlipForFacing()
    {
        // The art faces left unless spriteFacesRight is set, so the sprite is mirrored when facing
        // the other way.
        return spriteFacesRight ? facing < 0 : facing > 0;
    }

    // Anim đi: hướng cố định theo lúc bắt đầu (dọc = Up/Down, ngang = Left + mirror)
    private void SetMoveAnim(bool running)
    {
        Vector3 dir = moveTarget - transform.position;
        string st;
        bool flip;

        // Vertical anims are used only when |dy| > |dx|; a tie uses Left + mirror.
        if (Mathf.Abs(dir.y) > Mathf.Abs(dir.x))
        {
            st = dir.y > 0 ? (running ? runUp : walkUp) : (running ? runDown : walkDown);
            flip = false;
        }
        else
        {
            st = running ? runLeft : walkLeft;
            flip = FlipForFacing();
        }

        SetAnim(st, flip, false);
    }

    // Ngồi ngóng: nhìn người chơi gần nhất chọn anim theo phương.
    // Luôn trả TRẠNG THÁI THẬT (VD Sit_Left) + flip -> client thấy anim đổi thật.
    private void SetSitAnim(bool replay)
    {
        PlayerStats p = NearestPlayer(noticeRadius);
        string st;
        bool flip = curFlip;

        if (p != null)
        {
            Vector3 d = p.transform.position - transform.position;
            if (Mathf.Abs(d.x) >= Mathf.Abs(d.y))
            {
                FaceX(d.x);
                st = sitLeft;
                flip = FlipForFacing();
            }
            else if (d.y < 0) // người chơi ở dưới
            {
                st = sitDown;
                flip = false;
            }
            else // người chơi ở trên -> không có anim Sit_Up, dùng Sit_Left quay theo x
            {
                FaceX(d.x);
                st = sitLeft;
                flip = FlipForFacing();
            }
        }
        else
        {
            st = sitDown;
            flip = false;
        }

        SetAnim(st, flip, replay);
    }

    private void SetActionAnim(string leftState, bool replay = false)
    {
        SetAnim(leftState, FlipForFacing(), replay);
    }

    // Đặt state + flip trên server, đẩy cho mọi client qua syncAnim
    private void SetAnim(string state, bool flip, bool replay)
    {
        // Without replay, an unchanged state and flip sends nothing, so per-frame calls from the
        // tick methods cost no network traffic.
        if (!replay && state == curAnimState && flip == curFlip) return;
        curAnimState = state;
        curFlip = flip;
        // Bumping the version makes every assignment a new value, so clients replay the same state
        // and flip too, e.g. the periodic sit replay.
        animVer++;
        syncAnim.Value = new DogAnimState { state = state, flip = flip, ver = animVer };
    }

    private uint lastAppliedVer;

    // Client: áp anim khi server đổi (và khi vào game muộn)
    private void OnAnimChanged(DogAnimState prev, DogAnimState next, bool asServer)
    {
        ApplyAnim(next);
    }

    private void ApplyAnim(DogAnimState a)
    {
        if (string.IsNullOrEmpty(a.state)) return;
        if (spriteRenderer != null) spriteRenderer.flipX = a.flip;
        // Flip is applied on every change, but Play restarts only on a new version, so repeated
        // deliveries of the same value do not restart the clip.
        if (animator != null && a.ver != lastAppliedVer)
        {
            lastAppliedVer = a.ver; // replay chỉ khi server bump ver (giữ = client cũng giữ)
            animator.Play(a.state, 0, 0f);
        }
    }

    // ============ Đồng bộ người chơi (cache, khỏi scan mỗi frame) ============
    private void ScanPlayers()
    {
        scanTimer -= Time.deltaTime;
        // A null cache forces a scan right away, so the first server frame already has players.
        if (scanTimer > 0f && cachedPlayers != null) return;
        scanTimer = SCAN_INTERVAL;
        cachedPlayers = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
    }

    private PlayerStats NearestPlayer(float radius)
    {
        if (cachedPlayers == null) return null;

        PlayerStats best = null;
        // The comparison is strict, so a player exactly at the radius is ignored. Players who are
        // in another scene, dead or imprisoned are never picked.
        float bestD = radius * radius;
        for (int i = 0; i < cachedPlayers.Length; i++)
        {
            PlayerStats p = cachedPlayers[i];
            // Cached entries can be destroyed between scans, so Unity's null check drops them.
            if (p == null || p.gameObject.scene != gameObject.scene) continue;
            if (p.CurrentHealth <= 0f) continue;
            if (p.isImprisoned.Value) continue;

            float dd = ((Vector2)(p.transform.position - transform.position)).sqrMagnitude;
            if (dd < bestD)
            {
                bestD = dd;
                best = p;
            }
        }
        return best;
    }

    private int GetAffinity(PlayerStats p)
    {
        if (p == null) return 0;
        // Affinity is rolled once per player and kept for this dog's lifetime; only the server
        // rolls it.
        if (affinity.TryGetValue(p, out int v)) return v;
        // lần đầu gặp: roll: ghét 20% / trung lập 35% / quen 27% / yêu 18%
        float r = Random.value;
        if (r < 0.20f) v = -1;
        else if (r < 0.55f) v = 0;
        else if (r < 0.82f) v = 1;
        else v = 2;
        affinity[p] = v;
        return v;
    }

    private bool IsNight()
    {
        if (global::TimeManager.Instance == null) return false;
        int h = global::TimeManager.Instance.currentHour.Value;
        // A start after the end wraps past midnight: 21 and 6 mean h >= 21 or h < 6. Equal hours
        // mean never night, and no TimeManager means day.
        if (nightStartHour > nightEndHour)
            return h >= nightStartHour || h < nightEndHour;
        return h >= nightStartHour && h < nightEndHour;
    }
}
