using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using System.Collections.Generic;

/// <summary>
/// NightGhostAI — [SERVER] ma HÌNH NGƯỜI. Ba loại ở cùng một prefab.
///
/// ĐƯỢC SERVER ĐIỀU KHIỂN TỪ BÊN NGOÀI (NightHunterManager).
/// Ma KHÔNG tự chọn mục tiêu — logic quyết định (đêm hay ngày / lang thang hay đuổi /
/// bị đèn ghì) nằm trong manager, nhìn TOÀN BỘ người chơi.
///
/// Vòng đời: spawn -> ServerTick mỗi khung để set trạng thái -> chết, hoặc
/// máu tự hồi khi hết sáng -> ServerVanish khi manager dọn ma.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NightGhostAI : NetworkBehaviour, INightLightTarget
{
    // Danh sách ma đang sống trên map.
    private static readonly System.Collections.Generic.List<NightGhostAI> all =
        new System.Collections.Generic.List<NightGhostAI>();
    public static System.Collections.Generic.List<NightGhostAI> All => all;

    // ============================== INightLightTarget ==============================
    public Vector3 TargetPosition => transform.position;
    public Scene TargetScene => gameObject.scene;
    public bool ServerIsAlive() => !resolved && hp.Value > 0;
    /// <summary>
    /// Stays true for GHOST_REGEN_DELAY seconds after the last ServerTakeLight hit.
    /// </summary>
    public bool ServerIsBeingChanneled => Time.time - lastLightTime <= NightHunterConfig.GHOST_REGEN_DELAY;

    // ============================== Loại & thiết lập ==============================
    [Header("Loại ma")]
    [Tooltip("Quyết định độ hiếm khi manager thả ma. Mỗi loại nên là một prefab riêng.")]
    [Label("Loại ma")]
    public NightGhostType ghostType;
    // true = lấy MÁU / THƯỞNG / TỐC ĐỘ từ NightHunterConfig theo loại ma.
    //        SỬA SỐ MỘT CHỖ trong NightHunterConfig là toàn bộ ma đổi theo, không phải
    //        chỉnh từng prefab. Đây là mặc định.
    // false = DÙNG ĐÚNG SỐ ĐIỀN TAY ở các ô bên dưới. Tắt = ngoại lệ có chủ đích,
    //        không phải chỉnh sai. (Khi ngoại lệ chủ đích: nhớ ghi rõ trong prefab)
    [Header("Máu & thưởng")]
    [Tooltip("Bật = lấy máu/hồn/tốc độ chuẩn theo Loại ma (chỉnh tập trung trong NightHunterConfig). Tắt = dùng đúng số điền tay bên dưới.")]
    [Label("Dùng chỉ số chuẩn theo loại")]
    public bool useStandardStats = true;
    [Label("Máu tối đa")] public int maxHp = 150;
    [Label("Linh hồn tối thiểu")] public int soulMin = 12;
    [Label("Linh hồn tối đa")] public int soulMax = 20;

    [Header("Hình ảnh")]
    [Tooltip("Để trống thì tự tìm trong các đối tượng con.")]
    [Label("Ảnh nhân vật")] public SpriteRenderer spriteRenderer;
    [Tooltip("Tuỳ chọn — để trống nếu ma chỉ có một hoạt ảnh duy nhất.")]
    [Label("Animator")] public Animator animator;

    [Tooltip("Thanh máu world-space trên đầu ma (tuỳ chọn).")]
    [Label("Thanh máu")] public Slider hpSlider;

    // ============================== Di chuyển ==============================
    [Header("Di chuyển")]
    [Label("Tốc độ lang thang")] public float wanderSpeed = 1.2f;
    [Tooltip("Tốc độ khi ma bung ra lao vào cắn người chơi.")]
    [Label("Tốc độ lao vào cắn")] public float chaseSpeed = 2.1f;
    [Label("Tốc độ bỏ chạy")] public float fleeSpeed = 2.6f;
    [Label("Thời gian bỏ chạy (giây)")] public float fleeDuration = 2.5f;
    [Label("Bán kính lang thang")] public float wanderRadius = 6f;
    [Label("Nghỉ giữa 2 lần đi (giây)")] public float wanderPause = 1.2f;
    [Tooltip("Thấy người chơi trong tầm này là lao tới (khi không bị đèn ghì).")]
    [Label("Tầm phát hiện người chơi")] public float aggroRadius = 6.5f;
    [Tooltip("Tới khoảng cách này thì đứng lại gặm, không lao chồng lên người chơi nữa.")]
    [Label("Khoảng cách dừng lại")] public float stopDistance = 1.2f;
    [Tooltip("Khựng lại bấy nhiêu giây trước khi lao vào — cho người chơi kịp phản ứng.")]
    [Label("Khựng trước khi lao (giây)")] public float wakeUpDelay = 0.65f;

    [Label("Bên phải là ảnh lật của bên trái")]
    [Tooltip("BẬT = chỉ vẽ hướng TRÁI, quay phải thì lật ngang ảnh trái (khỏi cần state 'right'). TẮT = ngược lại: chỉ vẽ PHẢI, quay trái thì lật.")]
    public bool rightIsMirroredLeft = true;

    [Tooltip("Thứ tự BẮT BUỘC: [0] đứng yên, [1] đang đi. Ghép với tên hướng thành tên state.")]
    [Label("Tên state theo trạng thái")]
    public string[] stateNames = { "idle", "walk" };
    [Tooltip("Thứ tự BẮT BUỘC: [0] trái, [1] lên, [2] xuống, [3] phải.")]
    [Label("Tên state theo hướng")]
    public string[] dirNames = { "left", "up", "down", "right" };
    [Label("Ký tự nối tên state")] public string nameSeparator = "_";

    // ============================== Gợi ý khi lại gần ==============================
    [Header("Gợi ý khi ở rất gần (chưa soi trúng)")]
    [Tooltip("Lại gần trong khoảng này thì thấy ma lờ mờ, để soi trúng là do tay nghề chứ không phải may rủi.")]
    [Label("Bán kính lộ mờ")] public float hintRadius = 3.2f;
    [Label("Độ mờ khi lộ", 0f, 1f)] public float hintAlpha = 0.22f;

    // ============================== Đồng bộ ==============================
    public readonly SyncVar<int> hp      = new SyncVar<int>(150);
    /// <summary>
    /// Clients read max hp from here, because useStandardStats can replace the prefab's maxHp on
    /// the server only.
    /// </summary>
    public readonly SyncVar<int> hpMaxSync = new SyncVar<int>(150);
    // Đang bị đèn soi hay không. Client dùng để HIỆN MA: ngoài vùng ánh đèn thợ săn
    // thì bóng đêm che mất ma, không ai thấy.
    public readonly SyncVar<bool> revealed = new SyncVar<bool>(false);
    // Đang đứng im bị ĐÈN GHÌ. Client hiện ma đúng màu khi bị ghì, ngả đỏ khi chỉ bị soi.
    public readonly SyncVar<bool> held = new SyncVar<bool>(false);
    // Dáng ma đang làm (0 đứng / 1 đi) và hướng (0 trái / 1 lên / 2 xuống / 3 phải) —
    // client tra state theo hai cái này, không tự suy từ vị trí nữa.
    public readonly SyncVar<int> animState = new SyncVar<int>(0);
    public readonly SyncVar<int> animDir = new SyncVar<int>((int)WalkDirection.Down);

    // ====================== Ý ĐỊNH Từ NightHunterManager ======================
    float  lastLightTime = -999f;      // lần cuối bị đèn soi trúng
    /// <summary>
    /// Until the first ServerTick, ServerMove treats the ghost as asleep and it stands still.
    /// </summary>
    bool   intentSleeping = true;      // mặc định = ban NGÀY, để tới khi manager gọi 1 lần đã an toàn

    // ============================== Server ==============================
    // ai đã gọi ServerGhostHit trúng con ma này và tổng sát thương, để chia hồn cho đúng
    // người. Chỉ có SERVER biết.
    readonly Dictionary<PlayerNightHunter, float> damageMap = new Dictionary<PlayerNightHunter, float>();

    Vector3 homeCenter;
    Vector3 wanderTarget;
    float   pauseTimer;
    float   fleeTimer;
    Vector3 fleeDir;
    bool    resolved;
    float   hpFloat;
    float   hanChopTiep;               // server: chống bắn RPC băm chặt quá dày khi giữ ánh sáng liên tục
    bool    intentFrozen;              // manager báo: đang bị đèn ghì
    bool    intentHasPrey;
    Vector3 intentPreyPos;             // vị trí người chơi để ma chạy tới
    float   wakeDelay;                 // giây còn lại phải khựng sau khi lộ bóng người chơi
    float   dirCooldown;               // bộ đếm chống nháy hướng nhìn qua lại

    // ============================== Client ==============================
    float   hintTimer;                 // thăm bóng người chơi theo nhịp 4 Hz, không thăm mỗi khung
    bool    baseColorCaptured;
    Color   baseColor = Color.white;
    string  lastAnimPlayed;            // để khỏi gọi Play lại mỗi khung

    public override void Awake()
    {
        base.Awake();

        // Collider2D làm TRIGGER để không chặn tia đèn.
        Collider2D col = GetComponent<Collider2D>();
        // Only sets the collider that is already there. RequireComponent normally guarantees one.
        if (col != null) col.isTrigger = true;

        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
        if (animator == null) animator = GetComponentInChildren<Animator>(true);

        // With standard stats the hint radius is raised to at least 4.1, whatever the prefab says.
        if (useStandardStats) hintRadius = Mathf.Max(hintRadius, 4.1f);
    }

    // ============================== Mạng ==============================

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (useStandardStats)
        {
            NightHunterConfig.GhostStats(ghostType, out int mau, out int hoiMin, out int hoiMax,
                out float tocLangThang, out float tocDuoi);
            maxHp = mau;
            soulMin = hoiMin;
            soulMax = hoiMax;
            wanderSpeed = tocLangThang;
            chaseSpeed = tocDuoi;
        }
        // maxHp is at least 1, so the ghost starts alive and the regen and clamp limits stay
        // valid.
        if (maxHp < 1) maxHp = 1;
        hpMaxSync.Value = maxHp;
        hp.Value = maxHp;
        hpFloat = maxHp;
        homeCenter = transform.position;
        PickWanderTarget();
        // The check keeps the list free of duplicates if the server starts this object again.
        if (!all.Contains(this)) all.Add(this);
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        all.Remove(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        CaptureBaseColor();
        revealed.OnChange += (prev, next, asServer) => ApplyVisibility();
        held.OnChange += (prev, next, asServer) => ApplyVisibility();
        hp.OnChange += (prev, next, asServer) => UpdateHpBar();
        animState.OnChange += (prev, next, asServer) => ApplyAnim();
        animDir.OnChange += (prev, next, asServer) => ApplyAnim();
        // These initial calls apply values that were already synced before the handlers were
        // attached.
        ApplyVisibility();
        UpdateHpBar();
        ApplyAnim();
    }

    // ============================== Manager điều khiển ==============================
    // Manager chọn mục tiêu và độ hiếm, ma chỉ thực thi. radius = bán kính ma được phép lảng vảng.
    [Server]
    public void ServerSetup(Vector3 center, float radius)
    {
        homeCenter = center;
        // A radius of 0 or less keeps the prefab's wanderRadius.
        if (radius > 0f) wanderRadius = radius;
        PickWanderTarget();
    }

    [Server]
    public void ServerTick(float dt, bool lit, bool frozen, Vector3 preyPos, bool hasPrey, bool sleeping)
    {
        // After death or vanish, the manager's ticks are ignored even if the object has not been
        // despawned yet.
        if (resolved) return;

        // The SyncVar is only written on change, so nothing is marked dirty every frame.
        if (revealed.Value != lit) revealed.Value = lit;

        // held = ĐANG BỊ ĐÈN GHÌ.
        if (held.Value != frozen) held.Value = frozen;

        bool vuaBiSoi = Time.time - lastLightTime <= NightHunterConfig.GHOST_REGEN_DELAY;
        // Fleeing starts only when the ghost was hit recently but is not held. It does not restart
        // while already fleeing, otherwise every tick would pick a new direction.
        if (!frozen && vuaBiSoi && fleeTimer <= 0f) StartFlee();

        // Vừa có mục tiêu thì khựng lại một chút trước khi lao vào.
        if (hasPrey && !intentHasPrey) wakeDelay = wakeUpDelay;

        intentFrozen   = frozen;
        intentHasPrey  = hasPrey;
        intentPreyPos  = preyPos;
        intentSleeping = sleeping;

        // Hết bị soi thì máu tự hồi dần.
        if (!vuaBiSoi && hpFloat < maxHp)
        {
            hpFloat = Mathf.Min(maxHp, hpFloat + NightHunterConfig.GHOST_REGEN_PER_SEC * dt);
            SyncHp();
        }
    }

    // ============================== Di chuyển (server) ==============================
    [Server]
    void ServerMove(float dt)
    {
        if (resolved) return;
        if (dirCooldown > 0f) dirCooldown -= dt;

        // Ban ngày hoặc đang bị đèn ghì thì đứng yên.
        if (intentSleeping || intentFrozen)
        {
            SetAnim(0);
            return;
        }

        if (fleeTimer > 0f)
        {
            fleeTimer -= dt;
            MoveStep(fleeDir, fleeSpeed, dt);
            SetAnim(1);
            return;
        }

        if (intentHasPrey)
        {
            if (wakeDelay > 0f)
            {
                wakeDelay -= dt;
                SetAnim(0);
                return;
            }

            Vector3 toPrey = intentPreyPos - transform.position;
            float dist = toPrey.magnitude;

            if (dist > stopDistance)
            {
                // Max guards the division when dist is 0.
                MoveStep(toPrey / Mathf.Max(0.0001f, dist), chaseSpeed, dt);
                SetAnim(1);
            }
            else
            {
                SetAnim(0);
                SetDir(toPrey);
            }
        }
        else
        {
            WanderStep(dt);
        }
    }

    void StartFlee()
    {
        fleeTimer = fleeDuration;
        Vector2 rnd = Random.insideUnitCircle;
        // A vector near zero would normalize to a near-zero or unreliable direction, so it falls
        // back to right.
        if (rnd.sqrMagnitude < 0.01f) rnd = Vector2.right;
        fleeDir = new Vector3(rnd.x, rnd.y, 0f).normalized;
    }

    // SetAnim: CHỈ đổi trạng thái hoạt ảnh, KHÔNG đụng vào gì bên trong animation
    void SetAnim(int state)
    {
        if (animState.Value != state) animState.Value = state;
    }

    void WanderStep(float dt)
    {
        if (pauseTimer > 0f)
        {
            pauseTimer -= dt;
            SetAnim(0);
            return;
        }

        Vector3 toTarget = wanderTarget - transform.position;
        // A squared distance of 0.05 means about 0.22 units counts as arrival.
        if (toTarget.sqrMagnitude < 0.05f)
        {
            pauseTimer = wanderPause;
            PickWanderTarget();
            SetAnim(0);
            return;
        }
        MoveStep(toTarget.normalized, wanderSpeed, dt);
        SetAnim(1);
    }

    void MoveStep(Vector3 dir, float speed, float dt)
    {
        transform.position += dir * speed * dt;
        SetDir(dir);

        // Đi quá xa tâm lang thang thì chọn lại điểm đến.
        if ((transform.position - homeCenter).sqrMagnitude > wanderRadius * 2f * (wanderRadius * 2f))
            PickWanderTarget();
    }

    void PickWanderTarget()
    {
        // Max(1, ...) keeps the target spread at least 1 unit when wanderRadius is 0 or less.
        Vector2 rnd = Random.insideUnitCircle * Mathf.Max(1f, wanderRadius);
        wanderTarget = homeCenter + new Vector3(rnd.x, rnd.y, 0f);
    }

    // Chọn hướng nhìn theo trục trội hơn, có hãm để khỏi nháy qua lại.
    void SetDir(Vector3 v)
    {
        // While the cooldown runs, the facing stays put. The cooldown only restarts when the
        // facing actually changes.
        if (dirCooldown > 0f) return;
        int huong;
        // Ties go to the horizontal axis. A zero vector ends up facing Right.
        if (Mathf.Abs(v.x) >= Mathf.Abs(v.y))
            huong = v.x < 0f ? (int)WalkDirection.Left : (int)WalkDirection.Right;
        else
            huong = v.y > 0f ? (int)WalkDirection.Up : (int)WalkDirection.Down;
        if (animDir.Value == huong) return;
        animDir.Value = huong;
        dirCooldown = NightHunterConfig.GHOST_DIR_CHANGE_INTERVAL;
    }

    // ============================== Nhận sát thương (server) ==============================

    // Gọi từ ServerGhostHit của thợ săn. amount = lượng máu bị bào mòn.
    [Server]
    public void ServerTakeLight(float amount, PlayerNightHunter src)
    {
        // Hits after death and hits with non-positive amounts change nothing, not even
        // lastLightTime.
        if (resolved || amount <= 0f) return;
        lastLightTime = Time.time;
        hpFloat -= amount;
        // Cách 0.45 giây mới cho phát hiệu ứng chớp trúng, chống băm RPC quá dày.
        if (Time.time >= hanChopTiep) {
            // The flash RPC is sent at most once per 0.45 s, while damage still applies on every
            // call.
            hanChopTiep = Time.time + 0.45f;
            RpcChopTrungDon();
        }
        if (src != null)
        {
            if (!damageMap.TryGetValue(src, out float cu)) cu = 0f;
            damageMap[src] = cu + amount;
        }
        SyncHp();
        if (hpFloat <= 0f) ServerDie();
    }

    void SyncHp()
    {
        // CeilToInt keeps the displayed hp at 1 until hpFloat actually reaches 0, so 0.3 still
        // shows 1. This matches death at hpFloat <= 0.
        int v = Mathf.Clamp(Mathf.CeilToInt(hpFloat), 0, maxHp);
        if (hp.Value != v) hp.Value = v;
    }

    [ObserversRpc]
    void RpcChopTrungDon() => HieuUngNhanVat.ChopTrungDon(gameObject);

    // ============================== Chia hồn & biến mất ==============================
    [Server]
    void ServerDie()
    {
        // resolved is set before anything else, so a second hit in the same frame cannot pay out
        // souls twice.
        if (resolved) return;
        resolved = true;
        // Random.Range with ints excludes its upper bound, so the +1 makes soulMax reachable. The
        // Min/Max pair also copes with the two fields being entered in the wrong order: 12 and 20
        // give 12..20 either way.
        int souls = Random.Range(Mathf.Min(soulMin, soulMax), Mathf.Max(soulMin, soulMax) + 1);
        if (souls < 1) souls = 1;
        ServerDistributeSouls(souls);
        if (NightHunterManager.Instance != null) NightHunterManager.Instance.ServerOnGhostKilled(this);
        // The ghost leaves the list right away. OnStopServer's Remove later finds nothing, which
        // is harmless.
        all.Remove(this);
        Despawn(gameObject);
    }

    // Chia hồn theo TỈ LỆ SÁT THƯƠNG mỗi người thật sự gây ra trên con ma này,
    // chỉ tính người còn ở map săn đêm. Phần dư dồn cho người gây sát thương nhiều nhất.
    [Server]
    void ServerDistributeSouls(int souls)
    {
        List<PlayerNightHunter> nguoiThamGia = new List<PlayerNightHunter>();
        float tongSatThuong = 0f;
        foreach (var cap in damageMap)
        {
            // Skips destroyed player objects (Unity null) and players who have left the hunter
            // map.
            if (cap.Key == null || !cap.Key.IsInHunterMap) continue;
            nguoiThamGia.Add(cap.Key);
            tongSatThuong += cap.Value;
        }

        // If no contributor is still in the hunter map, or the total damage is not positive, no
        // souls are given to anyone.
        if (nguoiThamGia.Count == 0 || tongSatThuong <= 0f)
            return;

        // A single participant takes everything, with no rounding.
        if (nguoiThamGia.Count == 1)
        {
            GrantAndNotify(nguoiThamGia[0], souls);
            return;
        }

        int daChia = 0;
        PlayerNightHunter nguoiCaoNhat = null;
        float satThuongCaoNhat = -1f;
        foreach (var ng in nguoiThamGia)
        {
            float stat = damageMap[ng];
            if (stat > satThuongCaoNhat) {
                satThuongCaoNhat = stat;
                nguoiCaoNhat = ng;
            }
            // Each participant gets the floor of their damage share, and at least 1. For example,
            // 12 souls with damage 70/30 gives 8 and 3, and the leftover 1 goes to the top damager
            // below.
            int phan = Mathf.Max(1, Mathf.FloorToInt(
                souls * (stat / tongSatThuong)));
            // This cap keeps the total handed out from exceeding souls when the minimum of 1
            // inflates the shares. Players later in dictionary order can then get less or nothing.
            if (daChia + phan > souls) phan = Mathf.Max(0, souls - daChia);
            if (phan > 0)
            {
                GrantAndNotify(ng, phan);
                daChia += phan;
            }
        }
        // The remainder from flooring always goes to the player with the highest damage. Ties keep
        // whoever came first, because the comparison is strictly greater.
        int conDu = souls - daChia;
        if (conDu > 0 && nguoiCaoNhat != null) GrantAndNotify(nguoiCaoNhat, conDu);
    }

    void GrantAndNotify(PlayerNightHunter p, int số)
    {
        // Ignores a missing player and amounts of 0 or less.
        if (p == null || số <= 0) return;
        p.ServerAddSouls(số);
        if (NightHunterLeaderboard.Instance != null) {
            var stats = p.GetComponent<PlayerStats>();
            if (stats != null)
                NightHunterLeaderboard.Instance.ServerRecordSouls(stats.accountUsername, stats.playerName.Value, số);
        }
    }

    // Manager gọi khi dọn ma, không chia hồn.
    [Server]
    public void ServerVanish()
    {
        if (resolved) return;
        resolved = true;
        all.Remove(this);
        Despawn(gameObject);
    }

    // ============================== Hiển thị ở client ==============================

    void CaptureBaseColor()
    {
        if (baseColorCaptured || spriteRenderer == null) return;
        baseColor = spriteRenderer.color;
        baseColorCaptured = true;
    }

    void ApplyVisibility()
    {
        if (spriteRenderer == null) return;
        CaptureBaseColor();

        if (revealed.Value)
        {
            spriteRenderer.enabled = true;
            // Bị ghì thì hiện đúng màu gốc, chỉ bị soi thì ngả đỏ.
            spriteRenderer.color = held.Value
                ? baseColor
                : new Color(baseColor.r, baseColor.g * 0.55f, baseColor.b * 0.5f, baseColor.a);
            if (animator != null && !animator.enabled) animator.enabled = true;
            ApplyAnim();
        }
        else
        {
            spriteRenderer.enabled = false;
            if (animator != null && animator.enabled) animator.enabled = false;
            // The animator was disabled, so the next reveal must call Play again instead of being
            // skipped as a repeat.
            lastAnimPlayed = null;
        }
        if (hpSlider != null) hpSlider.gameObject.SetActive(revealed.Value);
    }

    void UpdateHpBar()
    {
        if (hpSlider == null) return;
        // Max(1, ...) keeps the slider range from collapsing to 0 before the max hp arrives.
        hpSlider.maxValue = Mathf.Max(1, hpMaxSync.Value);
        hpSlider.value = hp.Value;
    }

    // =====================================================================
    // Đổi hoạt ảnh theo hướng — ĐẶT TÊN STATE Ở ĐÂY
    // =====================================================================
    // Tên state = stateNames[animState] + nameSeparator + dirNames[hướng].
    // Không có state đó thì thử state chỉ có tên dáng.
    void ApplyAnim()
    {
        if (animator == null || !revealed.Value) return;

        int dir = animDir.Value;
        // Only one side is drawn. The other side reuses its state, and flipX mirrors it.
        int vẽ = dir;
        if (rightIsMirroredLeft)
        {
            if (dir == (int)WalkDirection.Right) vẽ = (int)WalkDirection.Left;
            if (spriteRenderer != null) spriteRenderer.flipX = (dir == (int)WalkDirection.Right);
        }
        else
        {
            if (dir == (int)WalkDirection.Left) vẽ = (int)WalkDirection.Right;
            if (spriteRenderer != null) spriteRenderer.flipX = (dir == (int)WalkDirection.Left);
        }

        string stateName = stateNames != null && animState.Value >= 0 && animState.Value < stateNames.Length
            ? stateNames[animState.Value] : null;
        if (string.IsNullOrEmpty(stateName)) return;

        string dirName = dirNames != null && vẽ >= 0 && vẽ < dirNames.Length ? dirNames[vẽ] : null;
        string fullName = string.IsNullOrEmpty(dirName) ? stateName : stateName + nameSeparator + dirName;

        // Repeated OnChange calls with the same name do not restart the animation.
        if (fullName == lastAnimPlayed) return;

        if (animator.HasState(0, Animator.StringToHash(fullName)))
        {
            animator.Play(fullName);
            lastAnimPlayed = fullName;
            return;
        }
        if (animator.HasState(0, Animator.StringToHash(stateName)))
        {
            animator.Play(stateName);
            // fullName is stored even on the fallback, so the missing directional state is not
            // looked up again every change.
            lastAnimPlayed = fullName;
        }
    }

    void Update()
    {
        // Movement runs on the server, and also on a host, which then goes on to the client part.
        if (IsServerInitialized) ServerMove(Time.deltaTime);
        if (!IsClientInitialized) return;

        // Chưa bị soi thì chỉ hiện mờ khi người chơi ở rất gần.
        if (revealed.Value || spriteRenderer == null) return;
        hintTimer -= Time.deltaTime;
        if (hintTimer > 0f) return;
        // The distance check runs every 0.25 s, which is 4 Hz.
        hintTimer = 0.25f;

        PlayerNightHunter me = PlayerNightHunter.Local;
        // Hidden when there is no local hunter, or the hunter is in another scene or outside the
        // hunter map.
        if (me == null || !me.IsInHunterMap || me.gameObject.scene != gameObject.scene)
        { if (spriteRenderer.enabled) spriteRenderer.enabled = false; return; }

        bool canThay = (me.transform.position - transform.position).sqrMagnitude <= hintRadius * hintRadius;
        if (canThay)
        {
            CaptureBaseColor();
            spriteRenderer.enabled = true;
            Color c = baseColor; c.a = hintAlpha;
            spriteRenderer.color = c;
        }
        else
        {
            if (spriteRenderer.enabled) spriteRenderer.enabled = false;
        }
    }

    // Click trực tiếp vào ma — gửi yêu cầu qua PlayerNightHunter.RequestChannel.
    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        // A ghost can only be clicked while it is revealed.
        if (!revealed.Value) return;
        var me = PlayerNightHunter.Local;
        if (me == null || !me.IsInHunterMap) return;
        me.RequestChannel(NetworkObject);
    }
}
