/*
 * Runs a networked beehive whose honey stage (0 to 3) the server raises with in-game time, and
 * whose bees sting living players nearby during the day. Players can click to try to collect
 * honey, with a chance that depends on the stage. On the server, OnStartServer sets the stage and
 * subscribes to TimeManager ticks, and Update rescans players, sets aggro and stings on a timer. A
 * click sends CollectHoneyServerRpc, which checks range, cooldown and repeat requests, then starts
 * ResolveCollect, which rolls the chance, gives the item and lowers the stage. The stage SyncVar's
 * change event sets a target frame, and UpdateHiveVisual steps toward it on every instance, or
 * sets an Animator int parameter when there are no frames.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;

/// <summary>
/// AI của TỔ ONG (Bee Hive):
///  - Lớn dần theo GIỜ GAME (tối đa 3 nấc mật).
///  - Ít khi lấy được mật (càng lớn càng dễ lấy, nấc cuối = mật chảy).
///  - Ong đốt người chơi vào ban ngày (càng nhiều mật → ong càng hung).
///  - Ban đêm ong về tổ ngủ: không đốt, nhưng VẪN lấy được mật nếu ngó thấy.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class BeehiveAI : NetworkBehaviour
{
    [Header("Hình ảnh tổ ong")]
    [Label("Sprite tổ ong")]
    public UnityEngine.SpriteRenderer spriteRenderer;

    /// <summary>
    /// Frame animation is used only when this array is non-empty and a SpriteRenderer is found;
    /// otherwise the Animator path below takes over.
    /// </summary>
    [Tooltip("TẤT CẢ các frame của ảnh tổ ong (vd cả 7 frame). Frame 0 = trống, frame cuối = mật chảy. Kéo lần lượt vào.")]
    [Label("Các frame tổ ong")]
    public UnityEngine.Sprite[] honeyFrames;

    /// <summary>
    /// FrameForStage clamps each entry into the frame range; a stage with no entry here falls back
    /// to an even spread.
    /// </summary>
    [Tooltip("Mỗi nấc mật 0..3 ứng với frame số mấy trong 'Các frame tổ ong'. Mặc định rải đều 4 mốc trên 7 frame (0,2,4,6).")]
    [Label("Frame mốc của từng nấc")]
    public int[] stageFrame = new int[] { 0, 2, 4, 6 };

    [Tooltip("Tốc độ chạy qua các frame TRUNG GIAN khi lên/xuống nấc (frame mỗi giây) — làm mật đầy/vơi trông mượt và dùng hết mọi frame.")]
    [Label("Tốc độ đổ mật (fps)")]
    public float fillFps = 8f;

    /// <summary>
    /// Dripping alternates between the stage-3 target frame and the frame just before it.
    /// </summary>
    [Tooltip("Ở nấc mật chảy (nấc 3) lặp 2 frame cuối cho mật nhỏ giọt sống động.")]
    [Label("Nhỏ giọt ở nấc mật chảy")]
    public bool dripAtMaxStage = true;

    [Header("Hình ảnh — cách khác: Animator (tuỳ chọn)")]
    [Tooltip("Chỉ dùng khi để TRỐNG 'Các frame tổ ong' ở trên. Server đổi nấc sẽ set tham số Int này.")]
    [Label("Animator (tuỳ chọn)")]
    public UnityEngine.Animator animator;
    [Label("Tên tham số nấc")]
    public string stageIntParam = "stage";

    /// <summary>
    /// Clamped to 0..3 when the server starts.
    /// </summary>
    [Tooltip("Nấc mật lúc mới vào game / mới spawn.")]
    [Label("Nấc mật ban đầu", 0f, 3f)]
    public int startStage;

    [Header("Đồng bộ mạng (FishNet)")]
    [Tooltip("Nấc mật hiện tại: 0 trống, 1 đang đầy, 2 có mật, 3 mật chảy.")]
    public readonly SyncVar<int> stage = new SyncVar<int>(0);
    [Tooltip("Ong đang hung dữ (có người trong bán kính đốt và đang ban ngày).")]
    public readonly SyncVar<bool> aggro = new SyncVar<bool>(false);
    /// <summary>
    /// Starts at -1 so the first SetFrame call always assigns a sprite.
    /// </summary>
    private int currentFrameIndex = -1;

    [Header("Mật đầy dần theo giờ game")]
    [Tooltip("Cứ bao nhiêu GIỜ GAME thì tổ ong lên 1 nấc mật (tối đa nấc 3).")]
    [Label("Số giờ mỗi nấc")]
    public float hoursPerStage = 3f;
    /// <summary>
    /// Counts TimeManager callbacks, each counted as one game minute; cleared after a successful
    /// harvest.
    /// </summary>
    private float stageMinuteAccum;

    [Header("Lấy mật")]
    [Tooltip("Kéo thẳng asset 'Lọ Mật Ong' (Iteam_lomatong) vào đây cho chắc — khỏi lo sai/đổi tên.")]
    [Label("Vật phẩm mật")]
    public ItemData honeyItem;
    [Tooltip("Dự phòng: nếu quên kéo 'Vật phẩm mật' ở trên thì tìm theo tên này trong Resources/Items.")]
    [Label("Tên mật (dự phòng)")]
    public string honeyItemNameFallback = "Lọ Mật Ong";
    [Tooltip("Khoảng cách tối đa để bấm lấy mật.")]
    [Label("Tầm với lấy mật")]
    public float interactRange = 3f;
    [Tooltip("Thời gian đứng lấy mật (chữ 'Đang lấy mật...') trước khi quay số.")]
    [Label("Thời gian lấy mật (giây)")]
    public float collectSeconds = 2.5f;
    [Tooltip("Mỗi người phải chờ bao lâu (giây thực) mới được lấy mật tổ này lần nữa.")]
    [Label("Cooldown mỗi người (giây)")]
    public float collectCooldownSeconds = 45f;
    /// <summary>
    /// Indexed by the clamped stage; a missing entry makes ResolveCollect use 0.15.
    /// </summary>
    [Tooltip("Tỉ lệ lấy TRÚNG mật theo từng nấc 0..3 (0 = 0%, 1 = 100%). Để mật quý thì để RẤT NHỎ.")]
    [Label("Tỉ lệ trúng theo nấc")]
    public float[] stageSuccessChance = new float[] { 0.01f, 0.03f, 0.08f, 0.15f };
    /// <summary>
    /// A missing entry gives 1, and entries below 1 are raised to 1.
    /// </summary>
    [Tooltip("Số lọ mật nhận được khi trúng, theo từng nấc 0..3.")]
    [Label("Số lọ mỗi nấc")]
    public int[] honeyAmountByStage = new int[] { 1, 1, 1, 2 };
    /// <summary>
    /// Keyed by account username, or "conn_" plus the client id; values are Time.time seconds,
    /// written when an attempt starts, so failed attempts also start the cooldown.
    /// </summary>
    private readonly Dictionary<string, float> nextCollectTime = new Dictionary<string, float>();
    /// <summary>
    /// Holds users with a pending ResolveCollect; while it is non-empty the bees are aggro in
    /// daytime even with nobody in the sting radius, and they sting faster.
    /// </summary>
    private readonly HashSet<string> activeCollectors = new HashSet<string>();

    [Header("Ong đốt")]
    [Tooltip("Bán kính ong bu lại đốt người chơi.")]
    [Label("Bán kính đốt")]
    public float stingRadius = 2.2f;
    [Tooltip("Nhịp đốt gốc (giây). Mật càng cao / có người đang lấy mật thì nhịp này càng NHANH.")]
    [Label("Nhịp đốt gốc (giây)")]
    public float baseStingInterval = 1.5f;
    [Tooltip("Sát thương mỗi lần đốt (gốc, ở nấc 0).")]
    [Label("Sát thương mỗi đốt")]
    public float baseStingDamage = 3f;
    [Tooltip("Mỗi nấc mật làm ong đốt nhanh thêm bao nhiêu (hệ số).")]
    [Label("Hung thêm mỗi nấc")]
    public float stingAggressionPerStage = 0.3f;
    [Tooltip("Mỗi nấc mật làm sát thương đốt tăng thêm bao nhiêu (hệ số).")]
    [Label("Đau thêm mỗi nấc")]
    public float stingDamagePerStage = 0.25f;
    [Tooltip("Lúc có người ĐANG lấy mật, ong hung thêm bao nhiêu (hệ số cộng vào tốc độ đốt).")]
    [Label("Hung thêm khi đang lấy mật")]
    public float collectExtraAggression = 0.6f;
    /// <summary>
    /// Reset to zero whenever aggro ends, so the first sting lands on the first aggro frame.
    /// </summary>
    private float stingTimer;

    [Header("Giờ đêm (ong về tổ ngủ)")]
    [Label("Giờ bắt đầu tối")]
    public int nightStartHour = 19;
    /// <summary>
    /// When the start hour is after this hour, the night window wraps past midnight (see IsNight).
    /// </summary>
    [Label("Giờ trời sáng")]
    public int nightEndHour = 5;

    /// <summary>
    /// The player list is refreshed at most every half second instead of every frame.
    /// </summary>
    const float SCAN_INTERVAL = 0.5f;
    float scanTimer;
    PlayerStats[] cachedPlayers;

    // ------------------------------------------------------------------
    // LIFECYCLE
    // ------------------------------------------------------------------
    public override void OnStartClient()
    {
        base.OnStartClient();
        // Components are looked up separately on client and server because each side calls only
        // its own start callback.
        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<UnityEngine.SpriteRenderer>();
        if (animator == null && (honeyFrames == null || honeyFrames.Length == 0)) animator = GetComponentInChildren<UnityEngine.Animator>();
        // The handler is subscribed first, and InitStageVisual then applies the value that is
        // already synced, with no fill animation.
        stage.OnChange += OnStageChanged;
        InitStageVisual(stage.Value);
        // Tìm hệ ong bay (BeeSwarm) gắn trong tổ ong → bắt đầu cho bầy ong lượn quanh
        BeeSwarm swarm = GetComponentInChildren<BeeSwarm>(true);
        // The swarm is looked up including inactive children.
        if (swarm != null) swarm.BeginSwarm(this);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        stage.OnChange -= OnStageChanged;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<UnityEngine.SpriteRenderer>();
        if (animator == null && (honeyFrames == null || honeyFrames.Length == 0)) animator = GetComponentInChildren<UnityEngine.Animator>();
        stage.Value = Mathf.Clamp(startStage, 0, 3);
        stageMinuteAccum = 0f;
        // Subscribed to a static event, so OnStopServer must unsubscribe or the handler would keep
        // firing after this hive stops.
        global::TimeManager.OnTimeChanged += HandleTimeChanged;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        global::TimeManager.OnTimeChanged -= HandleTimeChanged;
    }

    void HandleTimeChanged(int hour, int minute)
    {
        // The hour and minute arguments are ignored; each callback adds exactly one minute.
        if (!IsServerInitialized) return;
        if (stage.Value >= 3) return;
        stageMinuteAccum += 1f;
        // With hoursPerStage 3 a stage takes 180 ticks; the 1-tick floor stops a zero or negative
        // setting from making the loop below run forever.
        float perStage = Mathf.Max(1f, hoursPerStage * 60f);
        // Leftover minutes carry over, and the loop stops at stage 3, where the early return above
        // freezes growth.
        while (stageMinuteAccum >= perStage && stage.Value < 3)
        {
            stageMinuteAccum -= perStage;
            stage.Value += 1;
        }
    }

    void Update()
    {
        // Placed before the server guard so every instance animates frames, including clients that
        // are not the server.
        UpdateHiveVisual(); // làm mật đổ/vơi + nhỏ giọt ở mọi máy (client)
        if (!IsServerInitialized) return;
        float dt = Time.deltaTime;
        ScanPlayers();

        bool collecting = activeCollectors.Count > 0;
        bool night = IsNight();
        int inRange = CountPlayersInStingRange();
        // Bees never turn aggro at night, even while someone is collecting.
        bool aggroed = !night && (inRange > 0 || collecting);
        // Written only on change to avoid sending redundant SyncVar updates.
        if (aggro.Value != aggroed) aggro.Value = aggroed;

        if (aggroed)
        {
            stingTimer -= dt;
            if (stingTimer <= 0f)
            {
                // The interval is recalculated each sting, so stage changes and collectors take
                // effect on the next cycle.
                stingTimer = EffectiveStingInterval(collecting);
                StingPlayersInRange(EffectiveStingDamage());
            }
        }
        else
        {
            stingTimer = 0f;
        }
    }

    float EffectiveStingInterval(bool collecting)
    {
        // Example: stage 2, 0.3 per stage, someone collecting (0.6) gives aggression 2.2, and 1.5
        // / 2.2 ≈ 0.68 s between stings; the 0.1 floor guards against negative settings.
        float aggression = 1f + stingAggressionPerStage * stage.Value + (collecting ? collectExtraAggression : 0f);
        if (aggression < 0.1f) aggression = 0.1f;
        return baseStingInterval / aggression;
    }

    float EffectiveStingDamage()
    {
        // Example: stage 3 with 0.25 per stage gives 3 × 1.75 = 5.25 damage.
        return baseStingDamage * (1f + stingDamagePerStage * stage.Value);
    }

    int CountPlayersInStingRange()
    {
        if (cachedPlayers == null) return 0;
        int n = 0;
        float r2 = stingRadius * stingRadius;
        for (int i = 0; i < cachedPlayers.Length; i++)
        {
            PlayerStats p = cachedPlayers[i];
            if (!IsValidTarget(p)) continue;
            // Compares squared 2D distance with the squared radius, so no square root is needed
            // and z is ignored.
            if (((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude <= r2) n++;
        }
        return n;
    }

    void StingPlayersInRange(float damage)
    {
        if (cachedPlayers == null) return;
        float r2 = stingRadius * stingRadius;
        for (int i = 0; i < cachedPlayers.Length; i++)
        {
            PlayerStats p = cachedPlayers[i];
            if (!IsValidTarget(p)) continue;
            if (((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude <= r2)
            {
                // Hit by the same test CountPlayersInStingRange uses, so whoever triggered aggro
                // is the one stung.
                p.ServerNhanDon(damage);
                // Bị đốt → mắc trạng thái "Trúng độc" (chip HP theo thời gian) trong vài giây.
                // Gọi liên tục mỗi nhịp đốt để nó luôn được làm mới, kể cả khi chỉ trúng 1-2 nhịp.
                p.ServerTrangThai(HieuUngNhanVat.TrangThai.TrungDoc, 4f);
            }
        }
    }

    bool IsValidTarget(PlayerStats p)
    {
        if (p == null) return false;
        // Only players in the hive's own scene count.
        if (p.gameObject.scene != gameObject.scene) return false;
        if (p.CurrentHealth <= 0f) return false;
        return true;
    }

    void ScanPlayers()
    {
        scanTimer -= Time.deltaTime;
        // Rescans when the timer runs out or before the first scan.
        if (scanTimer > 0f && cachedPlayers != null) return;
        scanTimer = SCAN_INTERVAL;
        cachedPlayers = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
    }

    bool IsNight()
    {
        if (global::TimeManager.Instance == null) return false;
        int h = global::TimeManager.Instance.currentHour.Value;
        // Example with 19 and 5: hour 23 and hour 3 are night, hour 5 is day. With no TimeManager
        // it is always day.
        if (nightStartHour > nightEndHour)
            return h >= nightStartHour || h < nightEndHour;
        return h >= nightStartHour && h < nightEndHour;
    }

    // ------------------------------------------------------------------
    // LẤY MẬT
    // ------------------------------------------------------------------
    void OnMouseDown()
    {
        // A client-side check against the local player only; the server checks range again with
        // extra slack.
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > interactRange)
        {
            GameNotice.Show("Bạn ở quá xa tổ ong!", GameNotice.Kind.Warn);
            return;
        }
        CollectHoneyServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    void CollectHoneyServerRpc(NetworkConnection conn = null)
    {
        // Stops if there is no caller connection to identify the player.
        if (conn == null) return;
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null) return;
        if (stats.CurrentHealth <= 0f) { stats.TargetNotifyClient(conn, "Bạn đã gục, không lấy mật được!"); return; }
        // Allows 1.5 units beyond interactRange for movement during network delay, and returns
        // without a message.
        if (Vector2.Distance(transform.position, stats.transform.position) > interactRange + 1.5f) return;

        string user = stats.accountUsername;
        // Players without a username share cooldowns by connection id, so reconnecting gives a new
        // key.
        if (string.IsNullOrEmpty(user)) user = "conn_" + conn.ClientId;
        // A second click during an attempt is ignored silently.
        if (activeCollectors.Contains(user)) return;

        float now = Time.time;
        if (nextCollectTime.TryGetValue(user, out float ready) && now < ready)
        {
            // Rounded up, so 12.3 s left shows as 13s.
            int sec = Mathf.CeilToInt(ready - now);
            stats.TargetNotifyClient(conn, $"Tổ ong còn cáu vì bạn vừa lấy. Chờ {sec}s nữa nhé!");
            return;
        }

        // The cooldown and active marker are set before the outcome is known.
        nextCollectTime[user] = now + collectCooldownSeconds;
        activeCollectors.Add(user);
        TargetShowCollectingText(conn, "Đang lấy mật...", collectSeconds);
        StartCoroutine(ResolveCollect(conn, stats, user));
    }

    System.Collections.IEnumerator ResolveCollect(NetworkConnection conn, PlayerStats stats, string user)
    {
        yield return new WaitForSeconds(collectSeconds);
        // Removed first so every exit path below clears the active marker.
        activeCollectors.Remove(user);
        if (stats == null) yield break;
        if (stats.CurrentHealth <= 0f) { stats.TargetNotifyClient(conn, "Bạn bị ong đốt gục, lấy mật thất bại!"); yield break; }
        // Uses the same slack distance as the RPC check.
        if (Vector2.Distance(transform.position, stats.transform.position) > interactRange + 1.5f) { stats.TargetNotifyClient(conn, "Bạn đã rời khỏi tổ ong, lấy mật thất bại!"); yield break; }

        int st = Mathf.Clamp(stage.Value, 0, 3);
        float chance = stageSuccessChance != null && st < stageSuccessChance.Length ? stageSuccessChance[st] : 0.15f;
        // With the default table, stage 3 succeeds about 15% of the time and stage 0 about 1%.
        if (Random.value <= chance)
        {
            // Falls back to looking the item up by name when no asset is assigned.
            ItemData honey = honeyItem != null ? honeyItem : ItemData.FindItem(honeyItemNameFallback);
            if (honey == null) { stats.TargetNotifyClient(conn, "Lỗi: chưa gán 'Vật phẩm mật' cho tổ ong!"); yield break; }
            int amount = honeyAmountByStage != null && st < honeyAmountByStage.Length ? Mathf.Max(1, honeyAmountByStage[st]) : 1;
            int added = stats.ServerAddItem(honey, amount);
            // If nothing was added, the stage is not lowered.
            if (added <= 0) { stats.TargetNotifyClient(conn, "Balo đã đầy, không lấy được mật! Hãy dọn chỗ trống."); yield break; }
            // Chắc ăn: đẩy mật về thẳng client này (phòng bản đồng bộ danh sách không tới kịp)
            stats.TargetAddItemToBackpack(conn, honey, added);
            stats.TargetNotifyClient(conn, $"Bạn lấy được {added}x {honey.itemName}!");
            // A success lowers the stage by one and clears progress, so the next stage needs a
            // full hoursPerStage.
            stage.Value = Mathf.Max(0, stage.Value - 1);
            stageMinuteAccum = 0f;
        }
        else
        {
            stats.TargetNotifyClient(conn, "Đàn ong hung quá, lần này bạn chưa lấy được mật!");
        }
    }

    [TargetRpc]
    void TargetShowCollectingText(NetworkConnection conn, string message, float seconds)
    {
        if (PlayerStats.Instance == null) return;
        // Shows the message through PlayerFishing's status display on the local player; without
        // that component nothing is shown.
        var fishing = PlayerStats.Instance.GetComponent<PlayerFishing>();
        if (fishing != null) fishing.ShowActionStatus(message, seconds);
    }

    // ------------------------------------------------------------------
    // HIỂN THỊ NẤC MẬT
    // ------------------------------------------------------------------
    void OnStageChanged(int prev, int next, bool asServer)
    {
        // Only the target is set here; UpdateHiveVisual steps through the frames in between.
        if (UseFrames()) { targetFrameIndex = FrameForStage(next); }
        else if (animator != null && !string.IsNullOrEmpty(stageIntParam)) animator.SetInteger(stageIntParam, Mathf.Clamp(next, 0, 3));
    }

    bool UseFrames()
    {
        return spriteRenderer != null && honeyFrames != null && honeyFrames.Length > 0;
    }

    int FrameForStage(int st)
    {
        st = Mathf.Clamp(st, 0, 3);
        int max = honeyFrames.Length - 1;
        if (stageFrame != null && st < stageFrame.Length) return Mathf.Clamp(stageFrame[st], 0, max);
        // Example: 7 frames (max 6), stage 2 gives round(2/3 × 6) = 4.
        return Mathf.Clamp(Mathf.RoundToInt(st / 3f * max), 0, max); // rải đều mặc định
    }

    void InitStageVisual(int st)
    {
        if (UseFrames())
        {
            targetFrameIndex = FrameForStage(st);
            // The cursor is snapped so the starting stage shows at once, with no fill animation.
            frameCursor = targetFrameIndex;
            SetFrame(targetFrameIndex);
        }
        else if (animator != null && !string.IsNullOrEmpty(stageIntParam))
        {
            animator.SetInteger(stageIntParam, Mathf.Clamp(st, 0, 3));
        }
    }

    // Chuyển frame mượt & đủ mọi frame theo giờ; ở nấc mật chảy thì lặp 2 frame cuối cho nhỏ giọt.
    float frameCursor;
    /// <summary>
    /// The frame that frameCursor moves toward, set from the current stage.
    /// </summary>
    int targetFrameIndex;
    float dripTimer;
    bool dripToggle;

    void UpdateHiveVisual()
    {
        if (!UseFrames()) return;
        // Example: at 8 fps, going from frame 2 to 4 takes 0.25 s and shows frame 3 along the way.
        if (Mathf.Abs(frameCursor - targetFrameIndex) > 0.01f)
        {
            frameCursor = Mathf.MoveTowards(frameCursor, targetFrameIndex, Mathf.Max(1f, fillFps) * Time.deltaTime);
            SetFrame(Mathf.RoundToInt(frameCursor));
            return;
        }
        // Snapped exactly so small float error does not restart the movement.
        frameCursor = targetFrameIndex;
        if (dripAtMaxStage && stage.Value >= 3 && honeyFrames.Length >= 2)
        {
            dripTimer -= Time.deltaTime;
            if (dripTimer <= 0f)
            {
                // Toggles every 1/fillFps seconds; the 1 fps floor keeps a zero setting from
                // dividing by zero.
                dripTimer = 1f / Mathf.Max(1f, fillFps);
                dripToggle = !dripToggle;
                // With a target of 0, Max keeps the alternate frame at 0.
                SetFrame(dripToggle ? Mathf.Max(0, targetFrameIndex - 1) : targetFrameIndex);
            }
        }
        else
        {
            // Reassigned each frame but skipped cheaply in SetFrame, which also ends any drip
            // frame left when the stage leaves 3.
            SetFrame(targetFrameIndex);
        }
    }

    void SetFrame(int idx)
    {
        // Clamped because callers may pass a rounded cursor or a shifted drip index.
        idx = Mathf.Clamp(idx, 0, honeyFrames.Length - 1);
        if (idx == currentFrameIndex) return;
        currentFrameIndex = idx;
        // Null slots in the frame array leave the current sprite in place.
        if (honeyFrames[idx] != null) spriteRenderer.sprite = honeyFrames[idx];
    }
}
