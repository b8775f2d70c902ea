/*
 * Keeps each player's night-hunt state on the server: whether they are in the hunt scene, lantern
 * oil, the dread meter, an unbanked soul pouch, light-channeling targets, and a database record of
 * banked souls, upgrade levels and a per-night session snapshot. ServerEnsureRecord loads that
 * record once, and ServerEnterMap checks block reasons, restores or resets oil and dread, then
 * teleports the player in. While inside, an outside night loop calls ServerTick, which burns or
 * regenerates oil, drains or restores dread, ejects the player at zero dread and damages channel
 * targets. The exit paths (safe leave, dawn, eject, a scene change seen in Update, and server
 * stop) all settle the pouch into the bank, snapshot the session, save the record and clear
 * inHunterMap. On clients, owner RPCs request actions, and SyncVar change handlers freeze the
 * owner's PlayerController while channeling.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// <b>Linh hồn thợ săn</b> — gắn kèm prefab <i>Player</i>. Toàn bộ trạng thái
/// nằm trên SERVER; client chỉ gửi yêu cầu.
/// </summary>
[RequireComponent(typeof(PlayerStats))]
public class PlayerNightHunter : NetworkBehaviour
{
    /// <summary>
    /// Set only on the owning client in OnStartClient and cleared in OnStopClient.
    /// </summary>
    public static PlayerNightHunter Local { get; private set; }
    /// <summary>
    /// Static and shared by every instance: RegisterHunter adds a player on map entry, and each
    /// exit path removes them again; TocDoThapNhatTrongMap reads it.
    /// </summary>
    private static readonly System.Collections.Generic.List<PlayerNightHunter> activeHunters =
        new System.Collections.Generic.List<PlayerNightHunter>();
    /// <summary>
    /// Returns the live static list itself, so callers that change it change the registry.
    /// </summary>
    public static System.Collections.Generic.List<PlayerNightHunter> ActiveHunters => activeHunters;

    public bool IsInHunterMap => inHunterMap.Value;
    /// <summary>
    /// All three must hold; with lanternOn true but oil at 0 this reads false.
    /// </summary>
    public bool LanternActive => inHunterMap.Value && lanternOn.Value && oil.Value > 0f;
    public bool IsChanneling => channeling.Value;
    /// <summary>
    /// targets is filled only by server-side methods, so on a client that is not also the server
    /// this stays 0.
    /// </summary>
    public int ChannelTargetCount => targets.Count;

    // -------------------------------------------------------------------------
    // Cấu hình scene / vị trí
    // -------------------------------------------------------------------------
    [Header("Bản đồ")]
    [Tooltip("Tên Scene map săn ban đêm. Phải khớp với cổng và ServerSceneLoader.")]
    [Label("Tên scene map săn")] public string hunterSceneName = "SanBanDem";
    [Tooltip("Scene trả người chơi về khi bị đẩy ra hoặc trời sáng.")]
    [Label("Scene trở về")] public string homeSceneName = "SampleScene";
    /// <summary>
    /// The return spot is scattered by 0.7 in ServerExitToHome, so players arriving together do not
    /// stack.
    /// </summary>
    [Label("Vị trí trở về")] public Vector3 homeReturnPosition = Vector3.zero;

    [Header("Bình dầu (mua bằng vàng ở NPC)")]
    [Label("Giá 1 bình dầu (vàng)")] public int oilFlaskPrice = 300;
    /// <summary>
    /// ServerBuyOilFlask adds this amount capped at maxOil, so any excess is lost.
    /// </summary>
    [Label("Lượng dầu mỗi bình")] public float oilFlaskAmount = 50f;

    // -------------------------------------------------------------------------
    // Trạng thái runtime (SERVER ghi, đồng bộ cho chủ so sánh)
    // -------------------------------------------------------------------------
    public readonly SyncVar<bool> inHunterMap = new SyncVar<bool>(false);
    public readonly SyncVar<bool> lanternOn = new SyncVar<bool>(false);
    public readonly SyncVar<bool> channeling = new SyncVar<bool>(false);
    /// <summary>
    /// Reaching 0 in ServerTick ejects the player and locks the current night.
    /// </summary>
    public readonly SyncVar<float> dread = new SyncVar<float>(100f);
    public readonly SyncVar<float> maxDread = new SyncVar<float>(100f);
    public readonly SyncVar<float> oil = new SyncVar<float>(100f);
    public readonly SyncVar<float> maxOil = new SyncVar<float>(100f);
    public readonly SyncVar<float> lanternRadius = new SyncVar<float>(5f);
    /// <summary>
    /// Souls caught this run, not yet banked; ServerSettlePouch moves them into record.souls minus
    /// a loss share.
    /// </summary>
    public readonly SyncVar<int> soulPouch = new SyncVar<int>(0);
    /// <summary>
    /// Mirrors record.souls after each load and save, so clients can display it.
    /// </summary>
    public readonly SyncVar<long> bankedSouls = new SyncVar<long>(0); // tổng kho (hiển thị)

    // Mục tiêu đang truyền sáng. Giữ ở server; số tối đa tùy theo nâng cấp.
    private readonly System.Collections.Generic.List<INightLightTarget> targets =
        new System.Collections.Generic.List<INightLightTarget>();

    // -------------------------------------------------------------------------
    // Tham chiếu
    // -------------------------------------------------------------------------
    private PlayerStats stats;
    private PlayerTeleport teleport;
    private NightHunterRecord record;
    /// <summary>
    /// Becomes true after the first successful load and stays true, so later calls reuse the
    /// in-memory record.
    /// </summary>
    private bool recordLoaded;
    /// <summary>
    /// Set when oil burns down to 0; while set, passive regeneration is blocked until a flask is
    /// bought or the player enters fresh on a new night.
    /// </summary>
    private bool oilExhausted;
    /// <summary>
    /// 0 means the hunt scene's handle is not captured yet; Update captures it and then watches for
    /// changes.
    /// </summary>
    private int hunterSceneHandle;
    private PlayerController playerController;
    /// <summary>
    /// Tracks whether ApplyFreeze disabled the controller, so ReleaseFreeze re-enables only what
    /// this component turned off.
    /// </summary>
    private bool frozenByUs;
    /// <summary>
    /// Maximum distance CongGan accepts between the player and a gate.
    /// </summary>
    private const float DungSaiCong = 3f;
    /// <summary>
    /// Health charged each time the lantern is switched on through CmdSetLantern.
    /// </summary>
    private const float LanternHealthCost = 5f;

    // -------------------------------------------------------------------------
    // Vòng đời
    // -------------------------------------------------------------------------
    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
        // May be null; every teleport call checks it first.
        teleport = GetComponent<PlayerTeleport>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (IsOwner) Local = this;
        // Both handlers only call ApplyFreeze, which acts only on the owner.
        channeling.OnChange += OnChannelingChanged;
        inHunterMap.OnChange += OnInMapChanged;
        // Applies the freeze to the values already synced at start, since OnChange fires only on
        // later changes.
        ApplyFreeze();
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        channeling.OnChange -= OnChannelingChanged;
        inHunterMap.OnChange -= OnInMapChanged;
        // Re-enables the controller if this component froze it, so it never stays disabled after
        // despawn.
        ReleaseFreeze();
        if (Local == this) Local = null;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // A hunter stopped on the server while inside settles the pouch at the full loss rate,
        // like an eject, but the night is not locked.
        if (inHunterMap.Value)
        {
            ServerStopChanneling();
            ServerSettlePouch(NightHunterConfig.PouchLossRate(Upgrades));
            ServerStoreSession();
            ServerSaveRecord();
            inHunterMap.Value = false;
        }
        UnregisterHunter();
    }

    // =========================================================================
    // Hồ sơ & nâng cấp (server)
    // =========================================================================
    private int[] Upgrades => record != null ? record.upgrades : null;

    /// <summary>Nạp hồ sơ Linh Hồn từ DB (một lần / phiên kết nối).</summary>
    [Server]
    public bool ServerEnsureRecord()
    {
        if (recordLoaded) return true;
        // A player without an account username has no record, and every caller that depends on it
        // fails.
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return false;

        // Created before the database check, so with no DatabaseManager instance a default record
        // is used and still marked loaded.
        record = new NightHunterRecord();
        if (DatabaseManager.Instance != null)
        {
            if (!DatabaseManager.Instance.LoadNightHunter(
                stats.accountUsername, out long souls, out string json, out int locked))
            { record = null; return false; } // lỗi đọc DB: không coi như hồ sơ mới, kẻo lưu đè mất tiến độ
            // Souls and the locked night come from their own values; the JSON carries upgrade
            // levels and the session snapshot.
            record.souls = souls;
            record.lastLockedNight = locked;
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var w = JsonUtility.FromJson<NightUpgradeWrapper>(json);
                    if (w != null)
                    {
                        // A JSON with null levels keeps the record's default upgrade array.
                        if (w.levels != null) record.upgrades = w.levels;
                        record.hasSession = w.hasSession;
                        record.sessionNight = w.sessionNight;
                        record.sessionOil = w.sessionOil;
                        record.sessionDread = w.sessionDread;
                        record.sessionOilExhausted = w.sessionOilExhausted;
                    }
                }
                catch (System.Exception e)
                { Debug.LogWarning("[NightHunter] Hỏng JSON nâng cấp của " + stats.accountUsername + ": " + e.Message); }
            }
        }
        // Runs whatever the JSON path did, before stats are derived from the upgrades.
        record.Normalize();
        recordLoaded = true;
        // Recalculating after the load caps current dread and oil at the maxima from the loaded
        // upgrades.
        ServerRecalcStats();
        bankedSouls.Value = record.souls;

        if (NightHunterLeaderboard.Instance != null)
            NightHunterLeaderboard.Instance.ServerTraNoDanhHieu(stats);
        return true;
    }

    [Server]
    private void ServerSaveRecord()
    {
        // Does nothing until a record is loaded, so a failed load never overwrites stored progress
        // with defaults.
        if (!recordLoaded || record == null || stats == null
            || string.IsNullOrEmpty(stats.accountUsername)) return;
        if (DatabaseManager.Instance == null) return;

        // Packs the same fields that ServerEnsureRecord unpacks; a field added to one side has to
        // be added to the other.
        string json = JsonUtility.ToJson(new NightUpgradeWrapper
        {
            levels = record.upgrades,
            hasSession = record.hasSession,
            sessionNight = record.sessionNight,
            sessionOil = record.sessionOil,
            sessionDread = record.sessionDread,
            sessionOilExhausted = record.sessionOilExhausted
        });
        DatabaseManager.Instance.SaveNightHunter(
            stats.accountUsername, stats.playerName.Value,
            record.souls, json, record.lastLockedNight);
        bankedSouls.Value = record.souls;
    }

    [Server]
    private void ServerStoreSession()
    {
        // Only updates the in-memory record; it reaches the database on the next ServerSaveRecord.
        if (record == null) return;
        int id = CurrentNightId();
        // With no TimeManager the night id is -1 and no snapshot is taken.
        if (id < 0) return;
        record.hasSession = true;
        record.sessionNight = id;
        record.sessionOil = oil.Value;
        record.sessionDread = dread.Value;
        record.sessionOilExhausted = oilExhausted;
    }

    /// <summary>Tính lại chỉ số hiển thị từ nâng cấp (không chạm Dread đang có).</summary>
    [Server]
    private void ServerRecalcStats()
    {
        float dreadMax = NightHunterConfig.MaxDread(Upgrades);
        float oilMax = NightHunterConfig.MaxOil(Upgrades);
        maxDread.Value = dreadMax;
        maxOil.Value = oilMax;
        lanternRadius.Value = NightHunterConfig.LanternRadius(Upgrades);
        // Only lowers the current values when a maximum shrinks; it never raises them.
        if (dread.Value > dreadMax) dread.Value = dreadMax;
        if (oil.Value > oilMax) oil.Value = oilMax;
    }

    /// <summary>Số Linh Hồn đã cất (server tra ra).</summary>
    public long ServerGetBankedSouls()
    {
        return record != null ? record.souls : 0;
    }

    /// <summary>Trả mảng cấp nâng cấp hiện tại.</summary>
    public int[] ServerGetUpgrades()
    {
        // Returns the record's own array, not a copy, or null with no record.
        return Upgrades;
    }

    // =========================================================================
    // Cổng (server)
    // =========================================================================

    /// <summary>Id đêm hiện tại, hoặc -1 nếu không xác định được.</summary>
    public static int CurrentNightId()
    {
        var tm = global::TimeManager.Instance;
        if (tm == null) return -1;
        // The night id is derived from the synced year, month, day and hour; -1 means no
        // TimeManager.
        return NightHunterConfig.NightId(
            tm.currentYear.Value, tm.currentMonth.Value, tm.currentDay.Value, tm.currentHour.Value);
    }

    /// <summary>Đồng hồ TimeManager đang ở khung đêm (không phụ thuộc ánh sáng map).</summary>
    public static bool IsNightNow()
    {
        var tm = global::TimeManager.Instance;
        if (tm == null) return false;
        return NightHunterConfig.IsNightHour(tm.currentHour.Value);
    }

    /// <summary>null = được phép vào; ngược lại là lý do từ chối.</summary>
    [Server]
    public string ServerGetBlockReason()
    {
        // Checked first: a true result guarantees record is non-null for the lastLockedNight read
        // below.
        if (!ServerEnsureRecord()) return "Dữ liệu chưa sẵn sàng, thử lại sau giây lát.";
        if (inHunterMap.Value) return "Bạn đang ở trong vùng săn rồi.";
        if (!IsNightNow()) return "Cổng chỉ mở khi trời tối (18h - 6h).";
        if (stats != null && stats.isImprisoned.Value) return "Bạn đang thụ án, không đi đâu được!";

        int id = CurrentNightId();
        // The lock applies only while the current id equals the night saved by ServerEject, so it
        // lifts when the id changes.
        if (id >= 0 && record.lastLockedNight == id)
            return "Đêm nay màn đêm đã hất bạn ra rồi. Hãy quay lại vào đêm mai.";
        return null;
    }

    [Server]
    public bool ServerEnterMap(Vector3 spawnPosition)
    {
        string fail = ServerGetBlockReason();
        if (fail != null)
        {
            // The reason goes only to the owning client.
            if (stats != null) stats.TargetNotifyClient(Owner, fail);
            return false;
        }

        // Recalculated first so restored session values are clamped against the current maxima.
        ServerRecalcStats();
        int night = CurrentNightId();
        // Re-entering on the same night resumes the saved oil, dread and exhaustion; any other
        // night starts full.
        bool sameNight = record != null && record.hasSession && record.sessionNight == night;
        if (sameNight)
        {
            dread.Value = Mathf.Clamp(record.sessionDread, 0f, maxDread.Value);
            oil.Value = Mathf.Clamp(record.sessionOil, 0f, maxOil.Value);
            oilExhausted = record.sessionOilExhausted;
            // Example: a saved dread of 0.5 with max 100 is raised to Min(100, 15) = 15.
            if (dread.Value <= 1f) dread.Value = Mathf.Min(maxDread.Value, 15f);
        }
        else
        {
            dread.Value = maxDread.Value;
            oil.Value = maxOil.Value;
            oilExhausted = false;
        }
        soulPouch.Value = 0;
        // Per-session counters read by TocDoThapNhatTrongMap are reset on each entry.
        honPhienNay = 0f;
        gioPhienNay = 0f;
        // Entry lights the lantern whenever oil remains, without the health cost CmdSetLantern
        // charges.
        lanternOn.Value = oil.Value > 0f;
        inHunterMap.Value = true;
        // Snapshots right away so this night has a session even before any exit.
        ServerStoreSession();
        RegisterHunter();

        if (teleport != null)
            teleport.ServerTeleportTo(hunterSceneName, PlayerTeleport.ScatterAround(spawnPosition, 0.7f));
        // Cleared so Update waits until the player actually sits in the hunt scene before
        // capturing its handle.
        hunterSceneHandle = 0;
        if (stats != null)
            stats.TargetNotifyClient(Owner, "Bạn bước vào màn đêm. Giữ đèn sáng, đừng để Tinh Thần cạn!");
        return true;
    }

    /// <summary>Tự rời an toàn: vẫn cất túi (không phạt bị đẩy ra).</summary>
    [Server]
    public void ServerLeaveMapSafely()
    {
        if (!inHunterMap.Value) return;
        // Read before settling, because ServerSettlePouch zeroes the pouch.
        int poured = soulPouch.Value;
        ServerStopChanneling();
        // A loss rate of 0 banks the whole pouch.
        ServerSettlePouch(0f);
        ServerExitToHome();
        if (stats != null)
            stats.TargetNotifyClient(Owner, poured > 0
                ? $"Về an toàn! Đã cất {poured} Linh Hồn vào kho."
                : "Bạn rời vùng săn an toàn.");
    }

    /// <summary>Dread cạn: bị đẩy ra, Soul Pouch theo rate, khóa đêm.</summary>
    [Server]
    private void ServerEject()
    {
        if (!inHunterMap.Value) return;
        ServerStopChanneling();
        // Uses the upgrade-dependent loss rate; the returned count is what the player loses.
        float loss = NightHunterConfig.PouchLossRate(Upgrades);
        int lost = ServerSettlePouch(loss);
        if (record != null)
        {
            int id = CurrentNightId();
            // Stores the night id so ServerGetBlockReason refuses re-entry for the rest of this
            // night.
            if (id >= 0) record.lastLockedNight = id;
        }
        ServerExitToHome();
        if (stats != null)
            stats.TargetNotifyClient(Owner, lost > 0
                ? $"Tinh thần sụp đổ! Bạn hoảng loạn bỏ chạy và đánh rơi {lost} Linh Hồn. Đêm mai hãy quay lại."
                : "Tinh thần sụp đổ! Bạn bị màn đêm hất về nông trại. Đêm mai hãy quay lại.");
    }

    /// <summary>Trời sáng: tan ca an toàn, không khóa đêm.</summary>
    [Server]
    public void ServerForceDawnExit()
    {
        if (!inHunterMap.Value) return;
        // Same flow as a safe leave, and the night is not locked.
        int poured = soulPouch.Value;
        ServerStopChanneling();
        ServerSettlePouch(0f);
        ServerExitToHome();
        if (stats != null)
            stats.TargetNotifyClient(Owner, poured > 0
                ? $"Trời hửng sáng, lũ ma tan biến. Bạn mang về {poured} Linh Hồn."
                : "Trời hửng sáng, lũ ma tan biến. Bạn trở về nông trại.");
    }

    /// <summary>Chia túi theo loss rate; phần giữ lại vào kho, trả về số bị mất.</summary>
    [Server]
    private int ServerSettlePouch(float lossRate)
    {
        int pouch = soulPouch.Value;
        // Zeroed before the empty check, so the pouch is cleared on every call.
        soulPouch.Value = 0;
        if (pouch <= 0) return 0;

        // Example: pouch 7 at rate 0.3 gives RoundToInt(2.1) = 2 lost and 5 kept; the clamp keeps
        // lost between 0 and pouch.
        int lost = Mathf.Clamp(Mathf.RoundToInt(pouch * lossRate), 0, pouch);
        int kept = pouch - lost;
        // Kept souls are credited and passed to ThanhTuu.Cong only when a record is available.
        if (kept > 0 && ServerEnsureRecord())
        {
            record.souls += kept;
            ThanhTuu.Cong(stats, LoaiThanhTuu.LinhHon, kept);
        }
        return lost;
    }

    [Server]
    private void ServerExitToHome()
    {
        // The snapshot is taken before the save so the current oil and dread are written with it.
        ServerStoreSession();
        ServerSaveRecord();
        inHunterMap.Value = false;
        lanternOn.Value = false;
        UnregisterHunter();
        if (teleport != null)
            teleport.ServerTeleportTo(homeSceneName, PlayerTeleport.ScatterAround(homeReturnPosition, 0.7f));
    }

    /// <summary>Dọn túi + truyền sáng khi rời scene săn qua hố sâu / tele khác.
    /// Chạy mỗi frame server trong khi isInHunterMap — rẻ vì chỉ so sanh scene.</summary>
    private void Update()
    {
        // Runs only on the server, and only while the player is flagged as in the map.
        if (!IsServerInitialized || !inHunterMap.Value) return;

        if (hunterSceneHandle == 0)
        {
            // Captures the handle only once the object is in a scene named hunterSceneName, and
            // skips the rest of this frame.
            if (gameObject.scene.IsValid() && gameObject.scene.name == hunterSceneName)
                hunterSceneHandle = (int)gameObject.scene.handle;
            return;
        }
        // Any later move to a scene with a different handle counts as leaving: the pouch is banked
        // with no loss and nothing is teleported, since the player has already moved.
        if ((int)gameObject.scene.handle != hunterSceneHandle)
        {
            ServerStopChanneling();
            ServerSettlePouch(0f);
            ServerStoreSession();
            ServerSaveRecord();
            inHunterMap.Value = false;
            lanternOn.Value = false;
            UnregisterHunter();
            hunterSceneHandle = 0;
        }
    }
    private void RegisterHunter()
    {
        // The Contains check prevents duplicate entries on re-entry.
        if (!activeHunters.Contains(this)) activeHunters.Add(this);
    }
    private void UnregisterHunter()
    {
        activeHunters.Remove(this);
    }

    // -------------------------------------------------------------------------
    // ServerRpc — chỉ chủ sở hữu gọi được
    // -------------------------------------------------------------------------
    [ServerRpc]
    public void CmdSetLantern(bool on)
    {
        // Requests from outside the map are ignored.
        if (!inHunterMap.Value) return;
        if (on)
        {
            if (lanternOn.Value) return;
            // No oil means the lantern cannot be relit, whether or not oilExhausted is set.
            if (oil.Value <= 0f)
            {
                if (stats != null)
                    stats.TargetNotifyClient(Owner, "Đèn đã cạn sạch dầu! Mua Bình Dầu hoặc rời vùng săn để nạp lại.");
                return;
            }
            if (stats != null)
            {
                // Example: health 4 is below the cost of 5, so the lantern stays off and no health
                // is taken.
                if (stats.CurrentHealth < LanternHealthCost)
                {
                    stats.TargetNotifyClient(Owner, $"Không đủ sức khoẻ! Bật đèn tốn {LanternHealthCost:0} máu.");
                    return;
                }
                stats.TakeDamage(LanternHealthCost);
            }
            lanternOn.Value = true;
            return;
        }
        // Turning off also drops every channel target.
        lanternOn.Value = false;
        ServerStopChanneling();
    }

    /// <summary>Bắt đầu soi hoặc ngắt một mục tiêu.</summary>
    [ServerRpc]
    public void CmdChannelTarget(NetworkObject targetNob)
    {
        // The target must carry an INightLightTarget component, or the request is ignored.
        if (!inHunterMap.Value || targetNob == null) return;

        var target = targetNob.GetComponent<INightLightTarget>();
        if (target == null) return;

        // Nhấn cùng mục tiêu lần nữa sẽ dừng riêng mục tiêu đó.
        if (targets.Contains(target))
        {
            // Removal works even with the lantern off, so a player can always release a target.
            targets.Remove(target);
            if (targets.Count == 0) ServerStopChanneling();
            return;
        }

        if (!lanternOn.Value || oil.Value <= 0f)
        {
            if (stats != null)
                stats.TargetNotifyClient(Owner, "Phải bật đèn mới truyền sáng được!");
            return;
        }
        // Invalid targets are dropped silently: dead, in another scene or outside lanternRadius.
        if (!ServerTargetValid(target)) return;

        // The cap comes from the upgrades; adding stops once targets.Count reaches it.
        int maxTargets = NightHunterConfig.MaxChannelTargets(Upgrades);
        if (targets.Count >= maxTargets)
        {
            if (stats != null)
                stats.TargetNotifyClient(Owner,
                    $"Đèn của bạn chỉ soi được {maxTargets} mục tiêu cùng lúc.");
            return;
        }

        targets.Add(target);
        channeling.Value = true;
    }

    [ServerRpc]
    public void CmdStopChanneling()
    {
        // No map check; clearing is harmless when nothing is channeled.
        ServerStopChanneling();
    }

    /// <summary>Tự rời an toàn khi đang ở map săn.</summary>
    [Server]
    public void ServerRequestLeave()
    {
        ServerLeaveMapSafely();
    }

    /// <summary>Cổng đúng chiều gần người chơi, hoặc null (tránh bắt nhầm cổng của scene khác).</summary>
    private NightPortalGate CongGan(NightPortalGate.GateMode chieu)
    {
        // Scans every NightPortalGate and returns the first one of the requested mode in this
        // scene within DungSaiCong, or null.
        const float dungSai = DungSaiCong;
        // Converting to Vector2 drops z, so distance is measured on the plane only.
        Vector2 toi = transform.position;
        foreach (var gate in Object.FindObjectsByType<NightPortalGate>(FindObjectsSortMode.None))
        {
            if (gate == null || gate.mode != chieu) continue;
            if (gate.gameObject.scene != gameObject.scene) continue;
            var col = gate.GetComponent<Collider2D>();
            // With a Collider2D, distance is measured to its nearest point, so a large gate counts
            // from its edge rather than its centre.
            float d = col != null ? Vector2.Distance(col.ClosestPoint(toi), toi)
                                  : Vector2.Distance(gate.transform.position, toi);
            if (d <= dungSai) return gate;
        }
        return null;
    }

    [ServerRpc]
    public void CmdGateEnter(Vector3 spawnPosition)
    {
        // The spawn point used is the nearby gate's huntMapSpawnPosition.
        var gate = CongGan(NightPortalGate.GateMode.EnterHuntMap);
        if (gate == null)
        {
            Debug.LogWarning($"[NightHunter] {name}: xin vào map săn khi không đứng gần cổng — bỏ qua.");
            return;
        }
        ServerEnterMap(gate.huntMapSpawnPosition);
    }

    /// <summary>Rời map săn khi đang đứng tại cổng về nhà (Trigger + E).</summary>
    [ServerRpc]
    public void CmdGateLeave()
    {
        if (!inHunterMap.Value) return;
        // Leaving needs a LeaveHuntMap gate within range in the current scene.
        if (CongGan(NightPortalGate.GateMode.LeaveHuntMap) == null)
        {
            Debug.LogWarning($"[NightHunter] {name}: xin ra an toàn khi không đứng gần cổng — bỏ qua.");
            return;
        }
        ServerLeaveMapSafely();
    }

    // -------------------------------------------------------------------------
    // SERVER
    // -------------------------------------------------------------------------
    [Server]
    public void ServerStopChanneling()
    {
        targets.Clear();
        // Writes only on a change, so no redundant sync or OnChange callback fires.
        if (channeling.Value) channeling.Value = false;
    }

    /// <summary>Mua bình dầu bằng vàng từ NPC (server).</summary>
    [Server]
    public bool ServerBuyOilFlask()
    {
        if (stats == null) return false;
        if (!ServerEnsureRecord()) return false;
        // Refused at full oil; the player is not charged.
        if (oil.Value >= maxOil.Value)
        {
            stats.TargetNotifyClient(Owner, "Bình dầu của bạn đang đầy.");
            return false;
        }
        if (stats.coins.Value < oilFlaskPrice)
        {
            stats.TargetNotifyClient(Owner, $"Cần {oilFlaskPrice} vàng để mua một bình dầu.");
            return false;
        }
        // Coins are spent and saved before the oil is added.
        stats.SpendCoins(oilFlaskPrice);
        stats.SaveToDatabase();

        // Example: oil 80 of 100 plus a 50 flask gives 100.
        oil.Value = Mathf.Min(maxOil.Value, oil.Value + oilFlaskAmount);
        if (oil.Value > 0f) oilExhausted = false;
        // There is no map check, so buying at night outside the map also updates the snapshot, and
        // a same-night entry resumes with this oil.
        ServerStoreSession();
        ServerSaveRecord();
        stats.TargetNotifyClient(Owner, $"Đã đổ thêm {oilFlaskAmount:0} dầu vào đèn.");
        return true;
    }

    /// <summary>Nâng một chỉ số bằng Linh Hồn trong kho (server).</summary>
    [Server]
    public string ServerBuyUpgrade(int nodeIndex)
    {
        if (!ServerEnsureRecord()) return "Dữ liệu chưa sẵn sàng.";
        var def = NightHunterConfig.GetNode(nodeIndex);
        // GetNode rejects the index first, so the upgrades array is indexed only after a valid
        // definition is found.
        if (def == null) return "Chỉ số không hợp lệ.";

        int lvl = record.upgrades[nodeIndex];
        if (lvl >= def.maxLevel) return def.name + " đã đạt cấp tối đa.";
        // Cost depends on the current level, before the increment.
        int cost = NightHunterConfig.UpgradeCost(lvl);
        if (record.souls < cost)
            return $"Cần {cost:N0} Linh Hồn (bạn có {record.souls:N0}).";

        record.souls -= cost;
        record.upgrades[nodeIndex] = lvl + 1;
        // Recalculated so new maxima and lantern radius take effect at once.
        ServerRecalcStats();
        ServerSaveRecord();
        return $"Đã nâng {def.name} lên cấp {lvl + 1}! ({def.effect})";
    }

    /// <summary>Bán Linh Hồn trong kho lấy vàng theo giá NPC thị trường.</summary>
    [Server]
    public string ServerSellSouls(int amount)
    {
        if (!ServerEnsureRecord()) return "Dữ liệu chưa sẵn sàng.";
        if (stats == null) return "Lỗi dữ liệu nhân vật.";
        if (amount <= 0) return "Số lượng không hợp lệ.";
        if (record.souls <= 0) return "Bạn không có Linh Hồn nào trong kho.";
        // The amount is reduced to the banked total.
        if (amount > record.souls) amount = (int)System.Math.Min(record.souls, int.MaxValue);

        int priceUse = NightHunterManager.CurrentSoulPrice();
        float bonus = NightHunterConfig.SellBonus(Upgrades);
        // Example: price 10 with bonus 0.2 gives Round(12) = 12 per soul, and never less than 1.
        long pricePer = (long)Mathf.Max(1f, Mathf.Round(priceUse * (1f + bonus)));
        long gold = pricePer * amount;

        record.souls -= amount;
        ServerSaveRecord();
        // Coins are capped at int.MaxValue, while AddSoulGoldWon receives the full long total.
        stats.AddCoins((int)System.Math.Min(gold, int.MaxValue));
        stats.AddSoulGoldWon(gold);
        stats.SaveToDatabase();

        if (NightHunterManager.Instance != null)
            NightHunterManager.Instance.ServerReportSoulsSold(amount);
        return $"Đã bán {amount} Linh Hồn × {pricePer:N0} = {gold:N0} vàng.";
    }

    /// <summary>
    /// Souls added by ServerAddSouls this session; reset on entry.
    /// </summary>
    public float honPhienNay { get; private set; } = 0f;
    /// <summary>
    /// Grows by dt/900 each ServerTick, so 225 seconds of ticks reach 0.25.
    /// </summary>
    public float gioPhienNay { get; private set; } = 0f;

    /// <summary>
    /// Returns the lowest honPhienNay / gioPhienNay among hunters in the map, or 0 when none
    /// qualifies.
    /// </summary>
    public static float TocDoThapNhatTrongMap()
    {
        float minRate = -1f;
        for (int i = 0; i < activeHunters.Count; i++)
        {
            var h = activeHunters[i];
            if (h == null || !h.inHunterMap.Value) continue;
            // Example: 20 souls at gioPhienNay 0.5 gives a ratio of 40.
            if (h.gioPhienNay < 0.25f) continue; // parked buổi đầu không kéo đáy
            float r = h.honPhienNay / h.gioPhienNay;
            if (minRate < 0f || r < minRate) minRate = r;
        }
        return minRate >= 0f ? minRate : 0f;
    }

    /// <summary>Cộng Linh Hồn vào Túi đựng ngay lúc bắt hồn.</summary>
    [Server]
    public void ServerAddSouls(int amount)
    {
        // Ignored outside the map or for non-positive amounts.
        if (amount <= 0 || !inHunterMap.Value) return;
        soulPouch.Value += amount;
        honPhienNay += amount;
    }

    /// <summary>Cộng thẳng Linh Hồn vào kho đã cất.</summary>
    [Server]
    public void ServerAwardBankedSouls(long amount)
    {
        // Unlike ServerAddSouls, this skips the pouch, needs no map presence and saves at once.
        if (amount <= 0 || !ServerEnsureRecord()) return;
        record.souls += amount;
        ServerSaveRecord();
    }

    /// <summary>Tick mỗi frame từ loop đêm (server).</summary>
    [Server]
    public void ServerTick(float dt, bool inLight, int bitingGhosts, int heldGhosts)
    {
        if (!inHunterMap.Value) return;
        // Every tick from here on runs only while in the map.
        gioPhienNay += dt / 900f;

        // Counts above 4 add no extra gnaw or oil drain.
        bitingGhosts = Mathf.Clamp(bitingGhosts, 0, 4);
        heldGhosts = Mathf.Clamp(heldGhosts, 0, 4);

        // Dầu chỉ hao khi đèn đang bật: đèn + soi đang soi + mỗi ma giữ đèn (0.35/s).
        if (lanternOn.Value && oil.Value > 0f)
        {
            // Burn is the base, plus an extra while channeling, plus a share per held ghost.
            float drain = NightHunterConfig.OIL_BURN_BASE + (channeling.Value ? NightHunterConfig.OIL_BURN_CHANNEL_EXTRA : 0f) + NightHunterConfig.OIL_BURN_PER_HELD_GHOST * heldGhosts;
            if (DaKham.Co(stats, DaDacBiet.DemDen))
                drain *= 1f - Mathf.Clamp01(DaKhamConfig.Lay().demDenGiamDauPhanTram / 100f);
            oil.Value = Mathf.Max(0f, oil.Value - drain * dt);
            if (oil.Value <= 0f)
            {
                // Marks the lantern as burnt out, which blocks regeneration in the branch below.
                oilExhausted = true;
                lanternOn.Value = false;
                ServerStopChanneling();
                if (stats != null)
                    stats.TargetNotifyClient(Owner, "Đèn phụt tắt — hết sạch dầu! Bóng tối đang nuốt bạn.");
            }
        }
        else if (!lanternOn.Value && !oilExhausted && oil.Value > 0f)
        {
            // Hồi dầu khi đèn tắt, tốc độ theo nâng cấp.
            oil.Value = Mathf.Min(maxOil.Value,
                oil.Value + NightHunterConfig.OilRegenRate(Upgrades) * dt);
        }

        // Tinh thần hồi dần trong ánh sáng (trừ lúc đang soi); ngoài ánh sáng
        // thì bị bào mòn. Ma cắn trừ thêm.
        if (inLight)
        {
            // Dread recovers in light only while not channeling; channeling in light leaves it
            // unchanged.
            if (!channeling.Value)
                dread.Value = Mathf.Min(maxDread.Value,
                    dread.Value + NightHunterConfig.DreadRegenRate(Upgrades) * dt);
        }
        else
        {
            // Outside light, dread falls at the upgrade-dependent drain rate, floored at 0.
            dread.Value = Mathf.Max(0f, dread.Value - NightHunterConfig.DreadDrainRate(Upgrades) * dt);
        }

        if (bitingGhosts > 0)
        {
            // Gnaw stacks on top of the light drain, scaled by the clamped number of biting
            // ghosts.
            float gnaw = NightHunterConfig.GnawPerGhost(Upgrades) * bitingGhosts * dt;
            dread.Value = Mathf.Max(0f, dread.Value - gnaw);
        }

        if (dread.Value <= 0f)
        {
            // The eject returns before channel damage, so nothing is lit on the tick the player
            // leaves.
            ServerEject();
            return;
        }

        ServerTickChannel(dt);
    }

    /// <summary>Soi liên tục: ma mục tiêu bị bào Sức Mạnh; hết mục tiêu/dầu thì dừng.</summary>
    [Server]
    private void ServerTickChannel(float dt)
    {
        // An empty list also clears the channeling flag, which unfreezes the owner.
        if (targets.Count == 0)
        {
            if (channeling.Value) ServerStopChanneling();
            return;
        }
        if (!lanternOn.Value || oil.Value <= 0f)
        {
            ServerStopChanneling();
            return;
        }

        // Chạy ngược để xoá target vừa tan khỏi vùng/đêm giữa lúc đang soi.
        float dps = NightHunterConfig.LightDps(Upgrades);
        for (int i = targets.Count - 1; i >= 0; i--)
        {
            var target = targets[i];
            if (!ServerTargetValid(target))
            {
                targets.RemoveAt(i);
                continue;
            }
            target.ServerTakeLight(dps * dt, this);
        }
        // Stops channeling when every target became invalid during this pass.
        if (targets.Count == 0) ServerStopChanneling();
    }

    /// <summary>Kiểm tra mục tiêu trên server trước khi chiếu sáng.</summary>
    [Server]
    private bool ServerTargetValid(INightLightTarget t)
    {
        // Casting to MonoBehaviour uses Unity's null comparison, so a destroyed target counts as
        // null.
        if ((t as MonoBehaviour) == null || !t.ServerIsAlive()) return false;
        if (t.TargetScene != gameObject.scene) return false;
        // Compares squared distance against the squared radius, using the full 3D offset.
        float r = lanternRadius.Value;
        var d = t.TargetPosition - transform.position;
        return d.sqrMagnitude <= r * r;
    }

    // -------------------------------------------------------------------------
    // CLIENT
    // -------------------------------------------------------------------------
    private void OnChannelingChanged(bool prev, bool next, bool asServer)
    {
        ApplyFreeze();
    }

    private void OnInMapChanged(bool prev, bool next, bool asServer)
    {
        ApplyFreeze();
    }

    /// <summary>Đang soi thì đứng im.</summary>
    private void ApplyFreeze()
    {
        // Only the owning client controls its own movement.
        if (!IsOwner) return;
        if (playerController == null) playerController = GetComponent<PlayerController>();
        if (playerController == null) return;

        if (channeling.Value && inHunterMap.Value)
        {
            // A controller that is already disabled is left alone and not marked, so ReleaseFreeze
            // will not enable it.
            if (!frozenByUs && playerController.enabled)
            {
                playerController.enabled = false;
                frozenByUs = true;
            }
        }
        else
        {
            // Unfreezes whenever channeling stops or the player leaves the map.
            ReleaseFreeze();
        }
    }

    private void ReleaseFreeze()
    {
        // Does nothing unless this component did the freezing.
        if (!frozenByUs) return;
        frozenByUs = false;
        if (playerController == null) playerController = GetComponent<PlayerController>();
        if (playerController != null) playerController.enabled = true;
    }

    /// <summary>Client yêu cầu bật/tắt đèn.</summary>
    public void ToggleLantern()
    {
        // Early client check; the server repeats every check in CmdSetLantern.
        if (!inHunterMap.Value) return;
        // Requests the opposite of the synced state, so a lag in syncing can send the same request
        // twice.
        CmdSetLantern(!lanternOn.Value);
    }

    /// <summary>Client gửi mục tiêu vừa soi trúng; server vẫn tự validate.</summary>
    public void RequestChannel(NetworkObject target)
    {
        // Client-side filter only; CmdChannelTarget repeats the checks on the server.
        if (!inHunterMap.Value || target == null) return;
        CmdChannelTarget(target);
    }
}
