/*
 * Runs the night hunt on the server: one persistent singleton polls every active hunter, ghost and
 * nest at a fixed interval instead of letting each update itself. Each tick it gathers lantern
 * circles, then works out for every ghost whether it is lit, held, chasing and far from everyone,
 * and for every hunter how many ghosts bite it and how many its lantern holds, all with squared
 * distances. TimeManager hour changes open the hunt at 18 and close it at 6, and closing removes
 * every ghost and nest. Spawning runs only while hunters are in the map and night is open; areas
 * take priority over the fallback zones, and only one nest exists at a time. A saturation value,
 * raised by soul sales and lowered hourly, sets the soul price and is written to a JSON file after
 * each change.
 */
using System;
using System.Collections.Generic;
using FishNet;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// NightHunterManager.cs — Bộ điều phối Săn Bản Đêm.
///
/// TOÀN BỘ LOGIC CHẠY TRÊN SERVER.
/// Mục tiêu thiết kế: NHIỀU PLAYER CÙNG LÚC NHƯNG KHÔNG LAG.
///
/// Nguyên tắc giữ cho map nhẹ:
///   - Một bộ điều phối duy nhất cập nhật TẤT CẢ ma trong map, thay vì mỗi con
///     tự chạy Update().
///   - Mọi phép đo khoảng cách đều dùng bình phương.
///   - Khi map trống người một lúc, dọn SẠCH ma và ổ.
///   - Nhịp 0.2s (5 lần/giây) là đủ mượt, rất rẻ với CPU.
/// </summary>
public class NightHunterManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; later copies destroy themselves, and it is cleared again in
    /// OnDestroy.
    /// </summary>
    public static NightHunterManager Instance { get; private set; }

    [Header("Bản đồ")]
    [Tooltip("Phải khớp với PlayerNightHunter và ServerSceneLoader.")]
    [Label("Tên scene map săn")]
    public string hunterSceneName = "SanBanDem";

    [Header("Hạn mức (giữ cho server nhẹ)")]
    [Tooltip("Trần tổng số ma tồn tại cùng lúc trong map. Đừng đẩy quá cao kẻo lag.")]
    [Label("Tối đa ma trong map")]
    public int maxGhostsInScene = 40;
    [Tooltip("Bao lâu quét một nhịp. 0.2 giây là mượt mà vẫn rất nhẹ.")]
    [Label("Nhịp quét (giây)", 0.05f, 1f)]
    public float tickInterval = 0.2f;

    [Header("Prefab (nhớ thêm vào DefaultPrefabObjects của FishNet)")]
    [Label("Prefab Ma Trơi")]
    public GameObject wispPrefab;
    [Tooltip("Để trống thì dùng tạm prefab Ma Trơi.")]
    [Label("Prefab Ma Bóng")]
    public GameObject shadowPrefab;
    [Tooltip("Để trống thì dùng tạm prefab Ma Trơi.")]
    [Label("Prefab Ma Cổ")]
    public GameObject ancientPrefab;

    [Header("Ổ Ma")]
    [Label("Prefab Ổ Ma")]
    public GameObject nestPrefab;
    [Tooltip("Chưa đủ ngần này thợ săn trong map thì KHÔNG mọc ổ (mọc ra cũng không ai phá nổi).")]
    [Label("Số thợ săn tối thiểu để mọc ổ")]
    public int nestMinHunters = 3;
    [Label("Giãn cách giữa 2 ổ (giây thật)")]
    public float nestCooldownSeconds = 300f;
    [Tooltip("Bật = ổ mọc ngẫu nhiên trong Vùng Săn. Tắt = chỉ mọc ở các điểm NightNestPoint đặt tay.")]
    [Label("Ổ mọc ngẫu nhiên trong vùng")]
    public bool nestRandomInArea = true;

    [Header("Dọn dẹp")]
    [Tooltip("Map trống bấy nhiêu giây thì xoá sạch ma cho đỡ tốn tài nguyên.")]
    [Label("Dọn map trống sau (giây)")]
    public float emptyMapCleanupSeconds = 30f;

    [Header("Thị trường Linh Hồn")]
    [Tooltip("0 = khan hàng (giá cao nhất 70). 1 = ngập hàng (giá sàn 20).")]
    [Label("Độ bão hoà ban đầu", 0f, 1f)]
    public float startingSaturation = 0.4f;

    /// <summary>
    /// Market saturation, kept in 0..1 by a clamp on every write; Awake replaces this default with
    /// startingSaturation and then with the saved value if one exists.
    /// </summary>
    float saturation = 0.4f;
    /// <summary>
    /// tickTimer collects frame time up to tickInterval; zoneRefreshTimer counts down to the next
    /// spawn-source rescan; nestTimer counts down the nest cooldown; emptyTimer counts continuous
    /// empty-map time while spawns still exist.
    /// </summary>
    float tickTimer, zoneRefreshTimer, nestTimer, emptyTimer;
    /// <summary>
    /// Read once in Start, then set true at 18 and false at 6; spawning is also allowed whenever
    /// PlayerNightHunter.IsNightNow() is true.
    /// </summary>
    bool nightOpen;

    // Zone cache (danh sách khu vực nằm trong các scene đang Active)
    readonly List<NightHuntArea> areas = new List<NightHuntArea>();
    /// <summary>
    /// Filled only when no NightHuntArea is found, so zones are a fallback spawn source.
    /// </summary>
    readonly List<NightHuntZone> zones = new List<NightHuntZone>();

    // Cache điểm sáng của đèn lồng khi đang tick (tránh cấp phát bộ nhớ rác)
    readonly List<LanternInfo> lanterns = new List<LanternInfo>();
    /// <summary>
    /// One entry per lit lantern, rebuilt at the start of every tick and reused by the ghost loop
    /// and IsInAnyLantern.
    /// </summary>
    struct LanternInfo
    {
        public Vector3 pos;
        public float radiusSq;
        /// <summary>
        /// Scene handle, so a lantern only affects ghosts and hunters in the same loaded scene.
        /// </summary>
        public int scene;
        public bool ownerIdle;   // chủ lồng KHÔNG đang niệm pháp → lồng giữ được ma
        /// <summary>
        /// Index into hunterBuf and so into heldCount for this tick; it is invalid after hunterBuf
        /// is refilled.
        /// </summary>
        public int hunterIndex;  // vị trí trong hunterBuf, để cộng dồn số ma đang theo
    }

    // Bộ đệm dùng lại mỗi nhịp tick
    readonly List<PlayerNightHunter> hunterBuf = new List<PlayerNightHunter>();
    readonly List<NightGhostAI> ghostBuf = new List<NightGhostAI>();
    readonly List<NightNestAI> nestBuf = new List<NightNestAI>();

    // Bộ đếm theo từng thợ săn: số ma đang cắn người đó
    int[] bitingCount = new int[8];
    int[] heldCount = new int[8]; // số ma bị đèn lồng của thợ săn đó giữ lại

    #region Lifecycle

    void Awake()
    {
        // A second manager removes itself so only one ticks and owns the market file.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // Tách khỏi đối tượng cha để DontDestroyOnLoad hoạt động đúng.
        if (transform.parent != null) transform.SetParent(null);
        // Kept across scene loads; the parent is cleared first because DontDestroyOnLoad only
        // works on root objects.
        DontDestroyOnLoad(gameObject);

        // Default first, then LoadMarket overwrites it only if the file exists and parses.
        saturation = Mathf.Clamp01(startingSaturation);
        LoadMarket();
    }

    void OnDestroy()
    {
        // Unsubscribes the handler added in Start so the event does not keep calling a destroyed
        // manager.
        if (Instance == this) Instance = null;
        // Rút khỏi sự kiện giờ của TimeManager.
        TimeManager.OnHourChanged -= OnHourChanged;
    }

    void Start()
    {
        // Subscribed in Start, and nightOpen is seeded from the current time so a server started
        // mid-night can spawn at once.
        TimeManager.OnHourChanged += OnHourChanged;
        nightOpen = PlayerNightHunter.IsNightNow();
    }

    #endregion

    #region Thị trường linh hồn

    /// <summary>Nguồn DUY NHẤT quyết định giá mua/bán linh hồn.</summary>
    public static int CurrentSoulPrice()
    {
        // Static so callers need no reference; with no manager the price uses 0.4, the same as the
        // field default.
        return NightHunterConfig.SoulPrice(Instance != null ? Instance.saturation : 0.4f);
    }

    public float CurrentSaturation { get { return saturation; } }

    /// <summary>Server gọi khi player bán linh hồn → thị trường biến động theo cung/cầu.</summary>
    public void ServerReportSoulsSold(int amount)
    {
        if (amount <= 0) return;
        // Each sold soul raises saturation by a fixed step; the clamp stops at 1 however large the
        // sale.
        saturation = Mathf.Clamp01(saturation + amount * NightHunterConfig.SATURATION_PER_SOUL);
        SaveMarket();
    }

    [Serializable]
    class MarketSave { public float saturation; }

    /// <summary>
    /// One shared file under persistentDataPath, read in Awake and rewritten after every saturation
    /// change.
    /// </summary>
    string FilePath { get { return System.IO.Path.Combine(Application.persistentDataPath, "night_hunter_market.json"); } }

    void LoadMarket()
    {
        try
        {
            // No file means the first run, and the starting saturation stays.
            if (!System.IO.File.Exists(FilePath)) return;
            MarketSave data = JsonUtility.FromJson<MarketSave>(System.IO.File.ReadAllText(FilePath));
            // The loaded value is clamped too, so an out-of-range file cannot push saturation past
            // 0..1.
            if (data != null) saturation = Mathf.Clamp01(data.saturation);
        }
        catch (Exception e)
        {
            // A read or parse error is only logged; saturation keeps the value set just before.
            Debug.LogWarning("[NightHunter] Lỗi đọc thị trường: " + e.Message);
        }
    }

    void SaveMarket()
    {
        try
        {
            MarketSave data = new MarketSave { saturation = saturation };
            System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(data));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[NightHunter] Lỗi lưu thị trường: " + e.Message);
        }
    }

    #endregion

    #region Ngày & đêm

    /// <summary>
    /// Đổi giờ: thị trường dịu bớt, 18h mở vùng săn, 6h kết thúc và dọn sạch ma.
    /// </summary>
    void OnHourChanged(int hour)
    {
        // Hour changes are acted on only on the server, so saturation and nightOpen change nowhere
        // else.
        if (!InstanceFinder.IsServerStarted) return;

        // Mỗi giờ trôi qua, độ bão hoà thị trường giảm dần.
        saturation = Mathf.Clamp01(saturation - NightHunterConfig.SATURATION_DECAY_PER_HOUR);
        SaveMarket();

        if (hour == 18)
        {
            nightOpen = true;
            // Rescan before resetting, so areas and zones in scenes loaded during the day are
            // reset as well.
            RefreshSpawnSources();
            for (int i = 0; i < areas.Count; i++)
                if (areas[i] != null) areas[i].ResetForNight();
            for (int i = 0; i < zones.Count; i++)
                if (zones[i] != null) zones[i].ResetForNight();
            // With the cooldown at zero, the first tick after opening may already place a nest if
            // enough hunters are present.
            nestTimer = 0f; // cho phép ổ xuất hiện ngay màn đầu
            Debug.Log("[NightHunter] Màn đêm buông xuống — vùng săn đã mở.");
            return;
        }
        if (hour == 6)
        {
            nightOpen = false;
            ForceDawn();
            Debug.Log("[NightHunter] Trời sáng — đã đuổi thợ săn về và dọn sạch lũ ma.");
        }
    }

    void ForceDawn()
    {
        // Đưa mọi thợ săn ra khỏi map rồi dọn sạch ma và ổ.
        hunterBuf.Clear();
        // Works on a copied snapshot instead of the live collection, so changes to that collection
        // during the calls do not disturb the loop.
        hunterBuf.AddRange(PlayerNightHunter.ActiveHunters);
        for (int i = 0; i < hunterBuf.Count; i++)
            if (hunterBuf[i] != null) hunterBuf[i].ServerForceDawnExit();
        ClearAllSpawns();
    }

    void ClearAllSpawns()
    {
        ghostBuf.Clear();
        // Snapshots of the static registries, copied for the same reason as the hunter list before
        // each ServerVanish call.
        ghostBuf.AddRange(NightGhostAI.All);
        for (int i = 0; i < ghostBuf.Count; i++)
            if (ghostBuf[i] != null) ghostBuf[i].ServerVanish();

        nestBuf.Clear();
        nestBuf.AddRange(NightNestAI.All);
        for (int i = 0; i < nestBuf.Count; i++)
            if (nestBuf[i] != null) nestBuf[i].ServerVanish();
    }

    #endregion

    #region Tick chính (mọi logic chạy ở đây)

    void Update()
    {
        if (!InstanceFinder.IsServerStarted) return;

        // Leftover time is kept: with tickInterval 0.2 and 0.07 s frames, the third frame reaches
        // 0.21 and ServerTick receives 0.21, so no elapsed time is lost.
        tickTimer += Time.deltaTime;
        if (tickTimer < tickInterval) return;
        float dt = tickTimer;
        tickTimer = 0f;
        ServerTick(dt);
    }

    void ServerTick(float dt)
    {
        // Fresh snapshots each tick; ghosts spawned later in this tick are appended to ghostBuf so
        // the caps see them.
        hunterBuf.Clear();
        hunterBuf.AddRange(PlayerNightHunter.ActiveHunters);
        ghostBuf.Clear();
        ghostBuf.AddRange(NightGhostAI.All);
        nestBuf.Clear();
        nestBuf.AddRange(NightNestAI.All);

        EnsureCounterSize(hunterBuf.Count);
        for (int i = 0; i < hunterBuf.Count; i++) { bitingCount[i] = 0; heldCount[i] = 0; }

        // 1) Gom điểm sáng đèn lồng + đếm người trong map
        lanterns.Clear();
        int huntersInMap = 0;
        for (int i = 0; i < hunterBuf.Count; i++)
        {
            PlayerNightHunter h = hunterBuf[i];
            // Hunters outside the hunt map are not counted and their lanterns are ignored.
            if (h == null || !h.IsInHunterMap) continue;
            huntersInMap++;
            if (h.LanternActive)
            {
                // Radius is squared once here so every later test compares squared distances.
                float r = h.lanternRadius.Value;
                lanterns.Add(new LanternInfo
                {
                    pos = h.transform.position,
                    radiusSq = r * r,
                    scene = h.gameObject.scene.handle,
                    ownerIdle = !h.IsChanneling,
                    hunterIndex = i,
                });
            }
        }

        float biteSq = NightHunterConfig.GNAW_RADIUS * NightHunterConfig.GNAW_RADIUS;
        float farSq = NightHunterConfig.GHOST_SLEEP_RADIUS * NightHunterConfig.GHOST_SLEEP_RADIUS;

        // 2) Cập nhật từng con ma
        for (int i = 0; i < ghostBuf.Count; i++)
        {
            NightGhostAI g = ghostBuf[i];
            if (g == null || !g.ServerIsAlive()) continue;

            Vector3 gpos = g.transform.position;
            int gscene = g.gameObject.scene.handle;

            // Every lantern is tested: a ghost is lit inside any same-scene lantern, and each
            // idle-owner lantern covering it adds one to that owner's heldCount, so two
            // overlapping idle lanterns both count it.
            bool lit = false;
            bool heldInCage = false;
            for (int L = 0; L < lanterns.Count; L++)
            {
                LanternInfo li = lanterns[L];
                if (li.scene != gscene) continue;
                if ((li.pos - gpos).sqrMagnitude > li.radiusSq) continue;
                lit = true;
                // Chỉ lồng của chủ không đang niệm pháp mới giữ được ma.
                if (li.ownerIdle) { heldInCage = true; heldCount[li.hunterIndex]++; }
            }

            // A held ghost still gets a nearest distance but picks no target and bites no one.
            bool held = heldInCage || g.ServerIsBeingChanneled;

            // Tìm thợ săn gần nhất trong tầm đánh hơi làm mục tiêu.
            Vector3 target = Vector3.zero;
            bool found = false;
            float aggroSq = g.aggroRadius * g.aggroRadius;
            // nearestSq tracks the nearest same-scene hunter whether or not the ghost is held; it
            // decides the far flag.
            float nearestSq = float.MaxValue;
            for (int h = 0; h < hunterBuf.Count; h++)
            {
                PlayerNightHunter ai = hunterBuf[h];
                if (ai == null || !ai.IsInHunterMap) continue;
                if (ai.gameObject.scene.handle != gscene) continue;
                float d2 = (ai.transform.position - gpos).sqrMagnitude;
                if (d2 < nearestSq) nearestSq = d2;
                if (!held)
                {
                    // d2 <= nearestSq after the update means this hunter is the nearest so far.
                    // With aggro² 25 and hunters at 16 then 9, the target moves to the second; at
                    // 16 then 36 the first stays, so the result is the nearest hunter if it is in
                    // range, else none.
                    if (d2 <= aggroSq && d2 <= nearestSq)
                    {
                        target = ai.transform.position;
                        found = true;
                    }
                    // Biting is counted for every hunter within gnaw range, not only the chased
                    // target.
                    if (d2 <= biteSq) bitingCount[h]++;
                }
            }

            // With no hunter in the ghost's scene nearestSq stays MaxValue, so the ghost is always
            // far then.
            bool far = nearestSq > farSq;
            g.ServerTick(dt, lit, held, target, found, far);
        }

        // 3) Thợ săn: cập nhật theo số ma đang cắn và số ma bị lồng giữ
        for (int i = 0; i < hunterBuf.Count; i++)
        {
            PlayerNightHunter h = hunterBuf[i];
            if (h == null || !h.IsInHunterMap) continue;
            // A hunter standing in any lantern, its own included, counts as lit.
            bool h_lit = IsInAnyLantern(h.transform.position, h.gameObject.scene.handle);
            h.ServerTick(dt, h_lit, bitingCount[i], heldCount[i]);
        }

        // 4) Ổ Ma
        for (int i = 0; i < nestBuf.Count; i++)
        {
            NightNestAI n = nestBuf[i];
            if (n == null || !n.ServerIsAlive()) continue;
            n.ServerTick(dt);
        }

        // 5) Quản lý vòng đời map
        if (huntersInMap == 0)
        {
            // Map trống: chỉ đếm giờ dọn khi vẫn còn ma hoặc ổ.
            if (ghostBuf.Count > 0 || nestBuf.Count > 0)
            {
                // The empty timer only runs while something is left to clear; at the 30 s default
                // that is about 150 ticks of 0.2 s.
                emptyTimer += dt;
                if (emptyTimer >= emptyMapCleanupSeconds)
                {
                    ClearAllSpawns();
                    emptyTimer = 0f;
                }
            }
            // An empty map never spawns ghosts or nests, and neither the zone refresh nor the nest
            // cooldown advances.
            return;
        }
        // Any hunter in the map resets the timer, so cleanup needs one unbroken empty stretch.
        emptyTimer = 0f;

        // 6) Chỉ sinh ma và ổ khi đêm đã mở
        if (!nightOpen && !PlayerNightHunter.IsNightNow()) return;

        // Spawn sources are rescanned every 5 seconds of tick time, not every tick.
        zoneRefreshTimer -= dt;
        if (zoneRefreshTimer <= 0f)
        {
            zoneRefreshTimer = 5f;
            RefreshSpawnSources();
        }

        TickSpawning(dt);
        TickNest(dt, huntersInMap);
    }

    void EnsureCounterSize(int n)
    {
        // Grows by doubling without copying: 9 hunters with length 8 gives max(9, 16) = 16; old
        // counts are not needed because used slots are zeroed every tick.
        if (bitingCount.Length >= n && heldCount.Length >= n) return;
        int newSize = Mathf.Max(n, bitingCount.Length * 2);
        bitingCount = new int[newSize];
        heldCount = new int[newSize];
    }

    bool IsInAnyLantern(Vector3 pos, int sceneHandle)
    {
        for (int i = 0; i < lanterns.Count; i++)
        {
            LanternInfo li = lanterns[i];
            if (li.scene != sceneHandle) continue;
            if ((li.pos - pos).sqrMagnitude <= li.radiusSq) return true;
        }
        return false;
    }

    #endregion

    #region Quản lý khu vực & phân bổ spawn

    void RefreshSpawnSources()
    {
        areas.Clear();
        // Scans all loaded objects; entries from scenes not loaded are skipped below.
        NightHuntArea[] foundAreas = UnityEngine.Object.FindObjectsByType<NightHuntArea>(FindObjectsSortMode.None);
        for (int i = 0; i < foundAreas.Length; i++)
        {
            NightHuntArea a = foundAreas[i];
            if (a == null) continue;
            Scene s = a.gameObject.scene;
            if (!s.IsValid() || !s.isLoaded) continue;
            // A negative density is treated as not yet reset for the night and is reset before
            // use.
            if (a.density < 0f) a.ResetForNight(); // sinh ra/đổi scene giữa đêm
            areas.Add(a);
        }

        zones.Clear();
        // Zones are searched only when no area exists.
        if (areas.Count > 0) return;

        NightHuntZone[] foundZones = UnityEngine.Object.FindObjectsByType<NightHuntZone>(FindObjectsSortMode.None);
        for (int i = 0; i < foundZones.Length; i++)
        {
            NightHuntZone z = foundZones[i];
            if (z == null) continue;
            Scene s = z.gameObject.scene;
            if (!s.IsValid() || !s.isLoaded) continue;
            if (z.density < 0f) z.ResetForNight();
            zones.Add(z);
        }
    }

    void TickSpawning(float dt)
    {
        // Counted once, then raised after each spawn so the map-wide cap holds across every source
        // in this tick.
        int alive = CountAliveGhosts();

        for (int i = 0; i < areas.Count; i++)
        {
            NightHuntArea a = areas[i];
            if (a == null) continue;

            // Density climbs at risePerSecond up to 1. spawnTimer is refilled before the cap
            // checks, so a source blocked by a cap waits a whole interval before trying again.
            a.density = Mathf.Clamp01(a.density + a.risePerSecond * dt);
            a.spawnTimer -= dt;
            if (a.spawnTimer > 0f) continue;
            a.spawnTimer = a.CurrentInterval();

            if (alive >= maxGhostsInScene) continue;
            // Per-area cap, counting live ghosts inside the area's bounds in the same scene.
            if (CountGhostsInBounds(a.AreaBounds, a.gameObject.scene.handle) >= a.maxGhosts) continue;
            if (!a.TryGetSpawnPoint(out Vector3 p, true)) continue;

            NightGhostAI g = ServerSpawnGhostAt(a.RollGhostType(), p, a.gameObject.scene, 6f);
            // Appended so later CountGhostsInBounds calls in this tick include the new ghost.
            if (g != null) { ghostBuf.Add(g); alive++; }
        }

        for (int i = 0; i < zones.Count; i++)
        {
            NightHuntZone z = zones[i];
            if (z == null) continue;

            z.density = Mathf.Clamp01(z.density + z.risePerSecond * dt);
            z.spawnTimer -= dt;
            if (z.spawnTimer > 0f) continue;
            z.spawnTimer = z.CurrentInterval();

            if (alive >= maxGhostsInScene) continue;
            // The zone's circle is approximated by a square of side 2 × radius around its centre
            // for the per-zone cap.
            Bounds b = new Bounds(z.transform.position, Vector3.one * z.radius * 2f);
            if (CountGhostsInBounds(b, z.gameObject.scene.handle) >= z.maxGhosts) continue;

            NightGhostAI g = ServerSpawnGhostAt(z.RollGhostType(), z.RandomPoint(),
                                                z.gameObject.scene, z.ghostWanderRadius);
            if (g != null) { ghostBuf.Add(g); alive++; }
        }
    }

    int CountAliveGhosts()
    {
        int c = 0;
        for (int i = 0; i < ghostBuf.Count; i++)
            if (ghostBuf[i] != null && ghostBuf[i].ServerIsAlive()) c++;
        return c;
    }

    int CountGhostsInBounds(Bounds b, int sceneHandle)
    {
        int c = 0;
        for (int i = 0; i < ghostBuf.Count; i++)
        {
            NightGhostAI g = ghostBuf[i];
            if (g == null || !g.ServerIsAlive()) continue;
            if (g.gameObject.scene.handle != sceneHandle) continue;
            Vector3 p = g.transform.position;
            // Only x and y are compared; z is ignored, so a ghost at any depth inside the
            // rectangle counts.
            if (p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y) c++;
        }
        return c;
    }

    /// <summary>Server spawn 1 con ma vào đúng scene của khu vực đó.</summary>
    public NightGhostAI ServerSpawnGhostAt(NightGhostType type, Vector3 position,
                                           Scene scene, float wanderRadius)
    {
        // Returns null on a client, and also when no prefab resolves for the type.
        if (!InstanceFinder.IsServerStarted) return null;
        GameObject prefab = PrefabFor(type);
        if (prefab == null) { Debug.LogWarning("[NightHunter] Chưa gán prefab ma cho NightHunterManager!"); return null; }

        GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        // Moved into the source's scene before Spawn, so the networked object appears in that
        // scene.
        if (scene.IsValid() && scene.isLoaded && go.scene != scene)
            SceneManager.MoveGameObjectToScene(go, scene);
        InstanceFinder.ServerManager.Spawn(go);

        NightGhostAI ai = go.GetComponent<NightGhostAI>();
        // The spawn position is passed to the ghost's setup along with the wander radius.
        if (ai != null) ai.ServerSetup(position, wanderRadius);
        return ai;
    }

    GameObject PrefabFor(NightGhostType type)
    {
        switch (type)
        {
            // Shadow and Ancient fall back to the wisp prefab when their own slot is empty.
            case NightGhostType.Shadow:  return shadowPrefab != null ? shadowPrefab : wispPrefab;
            case NightGhostType.Ancient: return ancientPrefab != null ? ancientPrefab : wispPrefab;
            default:                     return wispPrefab;
        }
    }

    /// <summary>Giết ma → giảm mật độ của khu vực chứa nó.</summary>
    public void ServerOnGhostKilled(NightGhostAI ghost)
    {
        if (ghost == null) return;
        int sceneHandle = ghost.gameObject.scene.handle;
        Vector3 p = ghost.transform.position;

        // The first area in the same scene containing the ghost takes the density drop and the
        // method returns; zones are checked only when none matches.
        for (int i = 0; i < areas.Count; i++)
        {
            NightHuntArea a = areas[i];
            if (a == null) continue;
            if (a.gameObject.scene.handle != sceneHandle) continue;
            if (!a.Contains(p)) continue;
            a.density = Mathf.Clamp01(a.density - a.dropPerKill);
            return;
        }

        NightHuntZone nearest = null;
        float bestSq = float.MaxValue;
        for (int i = 0; i < zones.Count; i++)
        {
            NightHuntZone z = zones[i];
            if (z == null) continue;
            if (z.gameObject.scene.handle != sceneHandle) continue;
            float d2 = (z.transform.position - p).sqrMagnitude;
            if (d2 < bestSq) { bestSq = d2; nearest = z; }
        }
        // Only the nearest same-scene zone is considered, and only if the ghost lies within that
        // zone's radius.
        if (nearest != null && bestSq <= nearest.radius * nearest.radius)
            nearest.density = Mathf.Clamp01(nearest.density - nearest.dropPerKill);
    }

    #endregion

    #region Ổ Ma

    void TickNest(float dt, int huntersInMap)
    {
        if (nestPrefab == null) return;
        // The cooldown only counts down while TickNest runs, that is, at night with hunters in the
        // map.
        if (nestTimer > 0f) { nestTimer -= dt; return; }
        if (NightNestAI.All.Count > 0) return; // mỗi lúc chỉ 1 ổ — tránh ổ mọc tràn lan.
        // At least one hunter is required even if nestMinHunters is set to 0 or below.
        if (huntersInMap < Mathf.Max(1, nestMinHunters)) return;
        // The cooldown is never shorter than 30 s and is set only on success, so a failed attempt
        // is retried on the next tick.
        if (ServerSpawnNest()) nestTimer = Mathf.Max(30f, nestCooldownSeconds);
    }

    bool ServerSpawnNest()
    {
        // A random area is used when enabled; a failed spawn point returns false without trying
        // the NightNestPoint fallback.
        if (nestRandomInArea && areas.Count > 0)
        {
            NightHuntArea a = areas[UnityEngine.Random.Range(0, areas.Count)];
            if (a == null) return false;
            if (!a.TryGetSpawnPoint(out Vector3 p, true)) return false;
            return SpawnNestAt(p, a.gameObject.scene);
        }

        NightNestPoint[] pts = UnityEngine.Object.FindObjectsByType<NightNestPoint>(FindObjectsSortMode.None);
        // Only points in loaded scenes are kept, so a nest is never placed into an unloaded scene.
        List<NightNestPoint> valid = new List<NightNestPoint>();
        for (int i = 0; i < pts.Length; i++)
        {
            if (pts[i] == null) continue;
            Scene s = pts[i].gameObject.scene;
            if (!s.IsValid() || !s.isLoaded) continue;
            valid.Add(pts[i]);
        }
        if (valid.Count == 0) return false;

        NightNestPoint picked = valid[UnityEngine.Random.Range(0, valid.Count)];
        return SpawnNestAt(picked.transform.position, picked.gameObject.scene);
    }

    bool SpawnNestAt(Vector3 position, Scene scene)
    {
        GameObject go = UnityEngine.Object.Instantiate(nestPrefab, position, Quaternion.identity);
        if (scene.IsValid() && scene.isLoaded && go.scene != scene)
            SceneManager.MoveGameObjectToScene(go, scene);
        InstanceFinder.ServerManager.Spawn(go);
        // Always returns true once the nest is spawned.
        Debug.Log("[NightHunter] Đã dựng Ổ Ma tại " + position + " (scene " + scene.name + ").");
        return true;
    }

    /// <summary>Ổ Ma bị phá → đặt thời gian chờ trước khi mọc ổ mới.</summary>
    public void ServerOnNestDestroyed(NightNestAI nest)
    {
        // The full cooldown restarts, replacing any countdown already running, with the same 30 s
        // floor as TickNest.
        nestTimer = Mathf.Max(30f, nestCooldownSeconds);
    }

    #endregion
}
