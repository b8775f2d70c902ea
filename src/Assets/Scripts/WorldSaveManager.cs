using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Transporting;
using Time = UnityEngine.Time;

using FishNet.Managing;
using UnityEngine.SceneManagement;

/// <summary>
/// Server-side owner of world persistence. It caches each saved section in memory, fills the cache
/// from DatabaseManager on server start, rebuilds scene objects from it, and writes it back as JSON
/// sections. No save goes through until a load has succeeded.
/// </summary>
public class WorldSaveManager : MonoBehaviour
{
    public static WorldSaveManager Instance;

    [Header("Cấu hình chu kỳ tự động lưu")]
    [Tooltip("Thời gian giữa các đợt lưu thế giới tự động (giây). Mặc định: 300 giây = 5 phút.")]
    public float autosaveInterval = 300f;

    [Header("Scene gốc (Hub) chứa AuthManager/Login")]
    [Tooltip("Server LUÔN ghim scene này làm Active Scene để FishNet không tự Unload nó khi client cuối cùng rời đi. Nếu để trống mặc định là SampleScene.")]
    public string hubSceneName = "SampleScene";

    [Header("Cấu hình Prefab cho Bẫy thú (Restore)")]
    public GameObject normalTrapPrefab;
    public GameObject vipTrapPrefab;

    // Local server memory cache (populated ONLY on the server instance after LoadWorldState)
    private List<GameSave.FarmPlotSaveData> cachedPlots = new List<GameSave.FarmPlotSaveData>();
    private List<GameSave.TroughSaveData> cachedTroughs = new List<GameSave.TroughSaveData>();
    private List<GameSave.AnimalSaveData> cachedAnimals = new List<GameSave.AnimalSaveData>();

    private List<GameSave.TownProjectSaveData> cachedProjects = new List<GameSave.TownProjectSaveData>();
    /// <summary>
    /// Used until the DB or TownManager supplies a value.
    /// </summary>
    private int cachedMaxAnimalCapacity = 5;
    private List<GameSave.ProjectContributionSaveData> cachedContributions = new List<GameSave.ProjectContributionSaveData>();

    private List<GameSave.TrapSaveData> cachedTraps = new List<GameSave.TrapSaveData>();

    private List<GameSave.SpawnerItemSaveData> cachedSpawnerDrops = new List<GameSave.SpawnerItemSaveData>();
    private GameSave.WorldShopSaveData cachedShopData = new GameSave.WorldShopSaveData();

    // --- BOSS THẾ GIỚI ---
    // Trạng thái boss lưu dưới dạng JSON thô do WorldBossManager sinh/đọc.
    [HideInInspector] public string cachedBossData = "{}";

    // Timer Autosave
    private float autosaveTimer = 0f;
    
    // Trạng thái thế giới đã được nạp hay chưa
    private bool isWorldStateLoaded = false;
    /// <summary>
    /// Calendar used when the DB has no time data or invalid time data.
    /// </summary>
    private GameSave.TimeSaveData cachedTimeData = new GameSave.TimeSaveData { minute = 0, hour = 6, day = 1, month = 1, year = 1 };
    private bool timeRestored = false;

    // Debounce để gom nhiều thay đổi trong cùng 1 frame thành 1 lần lưu duy nhất
    private const float GIAY_GOM_LUU = 3f;
    /// <summary>
    /// Set by SaveWorldState and cleared by SaveWorldStateNow; hanLuuKeTiep holds its Time.time
    /// deadline.
    /// </summary>
    private bool theGioiBan = false;
    private float hanLuuKeTiep;

    // Trả về true nếu dữ liệu thế giới đã nạp thành công từ DB (khác mặc định)
    public bool DaNapTheGioi => isWorldStateLoaded;

    // Expose cached shop data (last saved/loaded values) for accurate day-restore logic
    public GameSave.WorldShopSaveData ShopDaLuu => cachedShopData;

    private void Awake()
    {
        // The first instance becomes the singleton and initialises the ItemData cache once; later
        // copies are destroyed.
        if (Instance == null)
        {
            Instance = this;
            // DontDestroyOnLoad only works on root objects.
            transform.SetParent(null); // Ensure it's a root GameObject for DontDestroyOnLoad
            DontDestroyOnLoad(gameObject);
            ItemData.InitializeCache();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
    }

    // Bảo vệ AuthManager (sống ở scene gốc Hub) khỏi bị FishNet tự UnloadUnused khi client cuối cùng
    // rời đi. Vấn đề: khi toàn bộ client ngắt kết nối, FishNet có thể coi scene gốc (SampleScene)
    // là scene không còn ai cần và unload luôn — kéo theo AuthManager/login panel bị destroy.
    // Khi Active Scene bị đổi sang scene khác, server ghim lại scene gốc làm Active Scene.
    // Kết quả: ngay cả khi không còn client nào, scene gốc vẫn còn tồn tại & giữ AuthManager
    // sống để client mới có thể đọc/cập nhật tên/tài khoản khi đăng nhập lại.
    private void OnActiveSceneChanged(Scene previous, Scene next)
    {
        // Only on a server running without a local client; a host keeps Unity's normal
        // active-scene behaviour.
        if (!FishNet.InstanceFinder.IsServerOnlyStarted) return;

        string hubScene = string.IsNullOrEmpty(hubSceneName) ? "SampleScene" : hubSceneName;
        if (next.name == hubScene) return; // Server chủ động rời khỏi hub — không can thiệp.

        Scene hub = SceneManager.GetSceneByName(hubScene);
        if (hub.IsValid() && hub.isLoaded)
        {
            // This fires activeSceneChanged again with next == hub, which returns early above, so
            // it does not recurse. If the hub is not loaded, nothing is pinned.
            SceneManager.SetActiveScene(hub);
            Debug.Log($"[WorldSaveManager] (Server) Đã ghim lại Active Scene về '{hubScene}' (thay vì '{next.name}') để bảo vệ AuthManager khỏi bị FishNet auto-unload.");
        }
    }

    private void Start()
    {
        // 1. Luôn luôn đăng ký lắng nghe sự kiện trạng thái Server.
        // Trong FishNet v4, khi Server khởi động, State sẽ là Starting trước, sau đó mới là Started. 
        // Nếu ta chỉ kiểm tra ServerManager.Started ở đây, khi chạy dưới nền, kết quả sẽ bị False 
        // do lệnh StartConnection(server: true) trả về sớm. Do đó ta PHẢI đăng ký sự kiện OnServerConnectionState 
        // để nhận được thông báo khi Server trực tuyến hoàn toàn.
        if (InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.OnServerConnectionState += OnServerConnectionState;

            // 2. Nếu điều hành Server đã chạy sẵn trước khi game vào scene, chạy hàm tải ngay lập tức
            if (InstanceFinder.ServerManager.Started)
            {
                // Covers a server that started before this object existed. Repeat calls don't
                // reload from the DB, because LoadWorldState returns early once loaded.
                OnStartServer();
            }
        }
    }

    private void OnDestroy()
    {
        if (InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.OnServerConnectionState -= OnServerConnectionState;
        }
    }

    public void OnStartServer()
    {
        Debug.Log("<color=green>[WorldSaveManager] Khởi động Server... Tiến hành tải trạng thái thế giới từ Database...</color>");
        LoadWorldState();

        // Khôi phục thời gian toàn cục trước tiên
        if (isWorldStateLoaded && TimeManager.Instance != null)
        {
            // Time is restored before the delayed scene restore, so trap offline days are measured
            // against the stored calendar, not the default one. If it fails here, Update retries.
            RestoreTimeState(TimeManager.Instance);
        }

        // Sau khi tải xong trạng thái, ta chủ động khôi phục các Scene đang quản lý
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene s = SceneManager.GetSceneAt(i);
            if (s.isLoaded)
            {
                // Flags plots synchronously, before the two-frame wait; only plots with a cached
                // entry are flagged.
                MarkPlotsAsRestored(s);
                StartCoroutine(RestoreSceneStateDelayed(s));
            }
        }
    }

    public void OnStopServer()
    {
        Debug.Log("<color=red>[WorldSaveManager] Dừng Server... Tiến hành lưu trạng thái thế giới vào Database...</color>");
        // Khi đóng server, thực hiện lưu khẩn cấp cuối cùng
        SaveWorldStateNow();
        // Without this reset, a restarted server would skip LoadWorldState and keep the old
        // in-memory cache.
        isWorldStateLoaded = false; // Reset lại trạng thái nạp khi server dừng hoàn toàn
        timeRestored = false;
    }

    private void OnApplicationQuit()
    {
        // SaveWorldStateNow repeats the loaded check; this one only avoids its error log.
        if (isWorldStateLoaded && DatabaseManager.Instance != null)
        {
            Debug.Log("[WorldSaveManager] OnApplicationQuit - Lưu khẩn cấp trước khi đóng game...");
            SaveWorldStateNow();
        }
    }

    private void Update()
    {
        if (!isWorldStateLoaded) return;

        // Khôi phục thời gian cho đến khi khôi phục thành công
        if (!timeRestored && FishNet.InstanceFinder.IsServerStarted && TimeManager.Instance != null)
        {
            RestoreTimeState(TimeManager.Instance);
        }

        if (theGioiBan && Time.time >= hanLuuKeTiep)
        {
            SaveWorldStateNow();
        }

        // Tự động lưu (Autosave) định kỳ
        autosaveTimer += Time.deltaTime;
        // Independent of the batched save: a batched save does not reset this timer.
        if (autosaveTimer >= autosaveInterval)
        {
            autosaveTimer = 0f;
            Debug.Log("[WorldSaveManager] Tiến hành tự động lưu (Autosave) trạng thái thế giới...");
            SaveWorldStateNow();
        }
    }

    private void OnServerConnectionState(ServerConnectionStateArgs args)
    {
        if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Started)
        {
            OnStartServer();
        }
        else if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopped)
        {
            OnStopServer();
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Scenes loaded before the world state are handled by the loop in OnStartServer.
        if (!isWorldStateLoaded) return;
        Debug.Log($"[WorldSaveManager] Scene Loaded: {scene.name}. Restoring scene state...");
        MarkPlotsAsRestored(scene);
        StartCoroutine(RestoreSceneStateDelayed(scene));
    }

    private IEnumerator RestoreSceneStateDelayed(Scene scene)
    {
        // Chờ 2 frame để đảm bảo các script và Awake/Start đã chạy xong, đồng thời chạy SAU các Start năng lực (BeeHive, Trough) để khôi phục giá trị cuối cùng
        yield return null;
        yield return null;
        
        // Kiểm tra xem Server có vẫn đang hoạt động không
        if (InstanceFinder.ServerManager != null && InstanceFinder.ServerManager.Started)
        {
            RestoreSceneState(scene);
        }
    }

    private void MarkPlotsAsRestored(Scene scene)
    {
        // FindObjectsByType searches every loaded scene, hence the per-scene filter.
        FarmPlot[] plots = UnityEngine.Object.FindObjectsByType<FarmPlot>(FindObjectsSortMode.None);
        if (plots != null)
        {
            foreach (var plot in plots)
            {
                if (plot.gameObject.scene != scene) continue;
                
                bool foundInDB = false;
                foreach (var s in cachedPlots)
                {
                    if (string.IsNullOrEmpty(s.sceneName) || s.sceneName == scene.name)
                    {
                        if (Vector2.Distance(plot.transform.position, new Vector2(s.posX, s.posY)) < 0.1f)
                        {
                            foundInDB = true;
                            break;
                        }
                    }
                }
                
                if (foundInDB)
                {
                    plot.isRestored = true;
                }
            }
        }
    }

    // Đánh dấu thế giới cần lưu. Gom nhiều lần gọi trong cùng 1 frame (hoặc vài frame) thành 1 lần lưu
    // rồi mới ghi 1 lần — tránh spam DB mỗi lần có thay đổi nhỏ.
    public void SaveWorldState()
    {
        // Only the first call in a window sets the deadline, and later calls don't push it back. A
        // save therefore happens at most GIAY_GOM_LUU seconds after the first change, even while
        // changes keep coming.
        if (!isWorldStateLoaded) return;
        if (!theGioiBan)
        {
            theGioiBan = true;
            hanLuuKeTiep = Time.time + GIAY_GOM_LUU;
        }
    }

    // Save all active scene and server state to DB
    public void SaveWorldStateNow()
    {
        // Cleared before the early returns, so a pending batched save is dropped rather than
        // retried when saving is refused.
        theGioiBan = false;

        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("[WorldSaveManager] Không tìm thấy DatabaseManager.Instance!");
            return;
        }

        // QUAN TRỌNG: nếu chưa nạp thành công dữ liệu thế giới từ DB mà đã lưu => sẽ ghi đè mất toàn bộ
        // tiến độ (thời gian, ruộng, thú, ...) về mặc định. Phải chặn lại trong trường hợp này.
        if (!isWorldStateLoaded)
        {
            Debug.LogError("[WorldSaveManager] CHƯA nạp được trạng thái thế giới từ Database -> BỎ QUA việc lưu để tránh ghi đè mất dữ liệu!");
            return;
        }

        // 1. Cập nhật Thời gian trước khi lưu
        // QUAN TRỌNG: chỉ cập nhật khi CHẮC CHẮN đã khôi phục ngày thực từ DB.
        // Nếu lúc này TimeManager chưa nạp (vẫn 1/1/1 mặc định) mà chạy Update/autosave thì việc ép ghi sẽ
        // ghi đè mất thời gian đã lưu trước đó => đây chính là lỗi "mỗi lần lưu lại về ngày 1/1/1".
        if (timeRestored && TimeManager.Instance != null)
        {
            cachedTimeData.minute = TimeManager.Instance.currentMinute.Value;
            cachedTimeData.hour = TimeManager.Instance.currentHour.Value;
            cachedTimeData.day = TimeManager.Instance.currentDay.Value;
            cachedTimeData.month = TimeManager.Instance.currentMonth.Value;
            cachedTimeData.year = TimeManager.Instance.currentYear.Value;
        }
        else if (!timeRestored)
        {
            Debug.LogWarning("[WorldSaveManager] TimeManager CHƯA áp ngày thật -> lưu bằng thời gian đã nạp từ DB, KHÔNG ghi đè bằng 1/1/1 mặc định.");
        }

        // 2. Quét và cập nhật cache Ruộng & Chuồng trên các Scene đang mở
        FarmPlot[] liveFarmPlots = UnityEngine.Object.FindObjectsByType<FarmPlot>(FindObjectsSortMode.None);
        if (liveFarmPlots != null)
        {
            foreach (var plot in liveFarmPlots)
            {
                // Plots with isFamPlot are skipped, and their entries are left as they were.
                if (plot == null || plot.isFamPlot) continue;
                string scene = plot.gameObject.scene.name;
                
                GameSave.FarmPlotSaveData existing = null;
                // Plots are updated in place by position (within 0.1 units) rather than rebuilt,
                // so entries for plots in unloaded scenes survive. An entry with no sceneName
                // matches the first plot at that position in any scene and is then stamped with
                // that scene's name.
                foreach (var s in cachedPlots)
                {
                    if ((string.IsNullOrEmpty(s.sceneName) || s.sceneName == scene) && Vector2.Distance(plot.transform.position, new Vector2(s.posX, s.posY)) < 0.1f)
                    {
                        existing = s;
                        break;
                    }
                }

                if (existing == null)
                {
                    existing = new GameSave.FarmPlotSaveData { posX = plot.transform.position.x, posY = plot.transform.position.y };
                    cachedPlots.Add(existing);
                }

                existing.sceneName = scene;
                existing.state = (int)plot.currentState.Value;
                existing.isWatered = plot.isWatered.Value;
                existing.currentStage = plot.currentStage.Value;
                existing.ownerID = plot.cropOwnerID.Value;
                existing.ownerName = plot.cropOwnerName.Value;
                existing.seedName = plot.plantedSeedName.Value; // Save physical seed instance name
                // Defaults to 0 for plots that are not growing. For Planted/Dead it is seconds
                // since the stage began on the FishNet tick clock, so restore can rebase it onto a
                // fresh server's clock. E.g. tick time 1000, stage start 940, saved 60.
                existing.elapsedTime = 0f;

                if (plot.currentState.Value == FarmPlot.PlotState.Planted || plot.currentState.Value == FarmPlot.PlotState.Dead)
                {
                    if (FishNet.InstanceFinder.TimeManager != null)
                    {
                        existing.elapsedTime = FishNet.InstanceFinder.TimeManager.TicksToTime(FishNet.InstanceFinder.TimeManager.Tick) - plot.stageStartTime.Value;
                    }
                }
            }
        }

        Trough[] liveTroughs = UnityEngine.Object.FindObjectsByType<Trough>(FindObjectsSortMode.None);
        if (liveTroughs != null)
        {
            foreach (var trough in liveTroughs)
            {
                GameSave.TroughSaveData existing = null;
                foreach (var s in cachedTroughs)
                {
                    if ((string.IsNullOrEmpty(s.sceneName) || s.sceneName == trough.gameObject.scene.name) && Vector2.Distance(trough.transform.position, new Vector2(s.posX, s.posY)) < 0.1f)
                    {
                        existing = s;
                        break;
                    }
                }

                if (existing == null)
                {
                    existing = new GameSave.TroughSaveData { posX = trough.transform.position.x, posY = trough.transform.position.y };
                    cachedTroughs.Add(existing);
                }

                existing.sceneName = trough.gameObject.scene.name;
                existing.currentFood = trough.currentFood.Value;
            }
        }

        HashSet<string> loadedSceneNames = new HashSet<string>();
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            UnityEngine.SceneManagement.Scene s = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
            if (s.isLoaded) loadedSceneNames.Add(s.name);
        }
        // Animals in loaded scenes are dropped from the cache and re-added from live objects, so
        // repeated saves don't duplicate them. Entries for unloaded scenes are kept untouched. An
        // entry with no sceneName counts as belonging to "Nongtrai".
        cachedAnimals.RemoveAll(a => loadedSceneNames.Contains(a.sceneName) || (string.IsNullOrEmpty(a.sceneName) && loadedSceneNames.Contains("Nongtrai")));
        
        AnimalAI[] liveAnimals = UnityEngine.Object.FindObjectsByType<AnimalAI>(FindObjectsSortMode.None);
        if (liveAnimals != null)
        {
            foreach (var animal in liveAnimals)
            {
                if (animal == null) continue;
                // Animals with famId > 0 are not written to cachedAnimals.
                if (animal.famId > 0) continue;
                
                // Stored name is the instance name without "(Clone)". Restore matches it,
                // case-insensitively, against a mapping's item name or prefab name.
                string rawPrefabName = animal.gameObject.name.Replace("(Clone)", "").Trim();
                
                cachedAnimals.Add(new GameSave.AnimalSaveData
                {
                    prefabName = rawPrefabName,
                    posX = animal.transform.position.x,
                    posY = animal.transform.position.y,
                    sceneName = animal.gameObject.scene.name,
                    isAdult = animal.isAdult.Value,
                    hasPettedToday = animal.hasPettedToday.Value,
                    hasEatenToday = animal.hasEatenToday.Value,
                    isProductReady = animal.isProductReady.Value,
                    isNextProductPoor = animal.isNextProductPoor.Value,
                    harvestsRemaining = animal.harvestsRemaining.Value,
                    livingDays = animal.LivingDays,
                    ownerAccount = animal.chuThaTaiKhoan,
                    ownerName = animal.chuThaTen.Value,
                    petters = new List<string>(animal.nguoiDaVuotVe)
                });
            }
        }

        // 3. Quét và cập nhật cache Chợ & Sức chứa Thú (Town Projects)
        List<GameSave.ProjectContributionSaveData> contributionsSerializable = TownManager.Instance != null ? new List<GameSave.ProjectContributionSaveData>() : cachedContributions;
        if (TownManager.Instance != null)
        {
            cachedContributions = contributionsSerializable;
            cachedMaxAnimalCapacity = TownManager.Instance.maxAnimalCapacity.Value;
            cachedProjects.Clear();
            foreach (var proj in TownManager.Instance.projects)
            {
                cachedProjects.Add(new GameSave.TownProjectSaveData
                {
                    projectName = proj.projectName,
                    currentCoins = proj.currentCoins,
                    isCompleted = proj.isCompleted
                });
            }
            foreach (var kv in TownManager.Instance.projectContributions)
            {
                int pIndex = kv.Key;
                var contribDict = kv.Value;

                GameSave.ProjectContributionSaveData pcs = new GameSave.ProjectContributionSaveData();
                pcs.projectIndex = pIndex;
                pcs.contributions = new List<GameSave.ContributorSaveData>();
                foreach (var c in contribDict)
                {
                    pcs.contributions.Add(new GameSave.ContributorSaveData { username = c.Key, amount = c.Value });
                }
                contributionsSerializable.Add(pcs);
            }
        }

        // 4. Quét và cập nhật cache Bẫy Thú (AnimalTrap)
        cachedTraps.RemoveAll(t => loadedSceneNames.Contains(t.sceneName) || (string.IsNullOrEmpty(t.sceneName) && loadedSceneNames.Contains("khuvucrung")));
        
        double absoluteDays = 0;
        if (TimeManager.Instance != null)
        {
            // Absolute day count assumes 30-day months and 360-day years, e.g. year 2, month 3,
            // day 5 at 12:00 gives 720 + 90 + 5 + 0.5 = 815.5. It must stay identical to the
            // formula in RestoreSceneState, because the gap between the two is the time a trap
            // spent offline.
            absoluteDays = TimeManager.Instance.currentYear.Value * 360.0
                         + TimeManager.Instance.currentMonth.Value * 30.0
                         + TimeManager.Instance.currentDay.Value
                         + TimeManager.Instance.currentHour.Value / 24.0
                         + TimeManager.Instance.currentMinute.Value / 1440.0;
        }

        AnimalTrap[] liveTraps = UnityEngine.Object.FindObjectsByType<AnimalTrap>(FindObjectsSortMode.None);
        if (liveTraps != null)
        {
            foreach (var trap in liveTraps)
            {
                cachedTraps.Add(new GameSave.TrapSaveData
                {
                    posX = trap.transform.position.x,
                    posY = trap.transform.position.y,
                    sceneName = trap.gameObject.scene.name,
                    isVip = vipTrapPrefab != null && trap.gameObject.name.Contains(vipTrapPrefab.name),
                    ownerId = trap.ownerId.Value,
                    isTriggered = trap.isTriggered.Value,
                    trappedAnimalIndex = trap.trappedAnimalIndex.Value,
                    trappedPetIndex = trap.trappedPetIndex.Value,
                    trappedElapsedDays = trap.TrappedElapsedDays,
                    elapsedGameDays = trap.ElapsedGameDays,
                    lastSavedAbsoluteDays = absoluteDays
                });
            }
        }

        // 5. Quét và cập nhật cache NPC Merchant Shop (Quầy shop NPC)
        NPCMerchantManager npcManager = UnityEngine.Object.FindFirstObjectByType<NPCMerchantManager>();
        if (npcManager != null)
        {
            cachedShopData.lastUpdatedDay = npcManager.LastUpdatedDay;
            cachedShopData.ngayTuyetDoi = npcManager.NgayTuyetDoiCuaHang;
            cachedShopData.daMuaBiAn = npcManager.DanhSachDaMuaBiAn();

            cachedShopData.normalShop.Clear();
            foreach (ShopSlot s in npcManager.normalShop)
            {
                cachedShopData.normalShop.Add(new GameSave.NPCShopSlotSaveData
                {
                    itemName = s.itemName,
                    price = s.price
                });
            }

            cachedShopData.mysteryShop.Clear();
            foreach (MysteryShopSlot s in npcManager.mysteryShop)
            {
                cachedShopData.mysteryShop.Add(new GameSave.MysteryShopSlotSaveData
                {
                    itemName = s.itemName,
                    price = s.price,
                    currentStock = s.currentStock
                });
            }
        }

        // 6. Quét và cập nhật cache Vật phẩm rơi ngoài (DroppedItems) trên các Scene đang mở
        cachedSpawnerDrops.RemoveAll(d => loadedSceneNames.Contains(d.sceneName));

        DroppedItem[] liveDrops = UnityEngine.Object.FindObjectsByType<DroppedItem>(FindObjectsSortMode.None);
        if (liveDrops != null)
        {
            foreach (var drop in liveDrops)
            {
                // Drops without item data are not saved.
                if (drop.itemData.Value != null)
                {
                    cachedSpawnerDrops.Add(new GameSave.SpawnerItemSaveData
                    {
                        posX = drop.transform.position.x,
                        posY = drop.transform.position.y,
                        sceneName = drop.gameObject.scene.name,
                        itemName = drop.itemData.Value.itemName,
                        amount = drop.amount.Value,
                        daysAlive = drop.DaysAlive,
                        hoursTillExpire = drop.hoursTillExpire,
                        expirationHour = drop.expirationHour
                    });
                }
            }
        }

        // 7. Đẩy toàn bộ dữ liệu xuống Database MySQL
        string timeJson = JsonUtility.ToJson(cachedTimeData);
        string farmJson = JsonUtility.ToJson(new GameSave.WorldFarmSaveData { plots = cachedPlots });
        string livestockJson = JsonUtility.ToJson(new GameSave.WorldLivestockSaveData { troughs = cachedTroughs, animals = cachedAnimals });
        string marketJson = JsonUtility.ToJson(new GameSave.MarketSaveData { maxAnimalCapacity = cachedMaxAnimalCapacity, projects = cachedProjects, projectContributions = contributionsSerializable });
        string trapJson = JsonUtility.ToJson(new GameSave.WorldTrapSaveData { traps = cachedTraps });
        string shopJson = JsonUtility.ToJson(cachedShopData);
        string spawnerJson = JsonUtility.ToJson(new GameSave.WorldSpawnerSaveData { activeDrops = cachedSpawnerDrops });
        // Dữ liệu hồ sen: luôn gửi JSON rỗng "{}".
        string lotusPondJson = "{}";
        // Boss: nếu WorldBossManager tồn tại thì lấy trạng thái mới nhất (kể cả đang sống giữa đợt)
        // thay vì tin cachedBossData cũ đọc lúc load.
        string bossJson = string.IsNullOrEmpty(cachedBossData) ? "{}" : cachedBossData;
        // A live boss manager overrides the cached JSON, so in-progress boss state is saved.
        if (WorldBossManager.Instance != null)
        {
            bossJson = WorldBossManager.Instance.GetBossStateJson();
            cachedBossData = bossJson;
        }

        DatabaseManager.Instance.SaveWorldState(farmJson, livestockJson, marketJson, trapJson, timeJson, shopJson, spawnerJson, lotusPondJson, bossJson);
        Debug.Log("[WorldSaveManager] Đã lưu trạng thái thế giới (Autosave/Stop) thành công vào Database.");
        WorldStateReporter.WriteReport(cachedTimeData, cachedAnimals, cachedMaxAnimalCapacity, cachedPlots, cachedTroughs, cachedTraps, cachedShopData, cachedBossData);
    }

    public void LoadWorldState()
    {
        if (isWorldStateLoaded) return;
        // Set before the DB call, so repeated calls return early; every failure path below clears
        // it again.
        isWorldStateLoaded = true;

        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("[WorldSaveManager] Không tìm thấy DatabaseManager.Instance!");
            isWorldStateLoaded = false; // chưa nạp được -> thử lại lần sau
            return;
        }

        DatabaseManager.WorldStateResult dbResult = DatabaseManager.Instance.LoadWorldState();
        if (!dbResult.success)
        {
            // A read error and a valid empty result are told apart. Only the empty case counts as
            // loaded, so a first run can save defaults, while a broken DB blocks all saving until
            // a later load succeeds.
            if (dbResult.dbError)
            {
                isWorldStateLoaded = false; // KHÔNG được coi là "đã nạp" -> tránh lưu đè lên dữ liệu thật
                Debug.LogError("[WorldSaveManager] LỖI đọc Database! Tạm khóa việc lưu để không ghi đè mất dữ liệu thế giới. Sẽ thử nạp lại sau.");
            }
            else
            {
                isWorldStateLoaded = true; // DB trả về RỖNG một cách hợp lệ: coi như lần đầu -> chạy mặc định
                Debug.LogWarning("[WorldSaveManager] Chưa có dữ liệu thế giới trong Database (server chạy lần đầu). Dùng dữ liệu mặc định và sẽ tạo mới khi lưu.");
            }
            return;
        }

        if (dbResult.success)
        {
            // 1. Nạp Farm Plot cache
            try
            {
                GameSave.WorldFarmSaveData farmData = JsonUtility.FromJson<GameSave.WorldFarmSaveData>(dbResult.farmData);
                if (farmData != null && farmData.plots != null) cachedPlots = farmData.plots;
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp Farm: {e.Message}"); }

            // 2. Nạp Livestock cache
            try
            {
                GameSave.WorldLivestockSaveData livestockData = JsonUtility.FromJson<GameSave.WorldLivestockSaveData>(dbResult.livestockData);
                if (livestockData != null)
                {
                    if (livestockData.troughs != null) cachedTroughs = livestockData.troughs;
                    if (livestockData.animals != null) cachedAnimals = livestockData.animals;
                }
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp Thú nuôi: {e.Message}"); }

            // 3. Nạp Market cache
            try
            {
                GameSave.MarketSaveData marketData = JsonUtility.FromJson<GameSave.MarketSaveData>(dbResult.marketData);
                if (marketData != null)
                {
                    cachedMaxAnimalCapacity = marketData.maxAnimalCapacity;
                    if (marketData.projects != null) cachedProjects = marketData.projects;
                    if (marketData.projectContributions != null) cachedContributions = marketData.projectContributions;
                }
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp Chợ/Dự án: {e.Message}"); }

            // 4. Nạp Bẫy thú (Trap) cache
            try
            {
                GameSave.WorldTrapSaveData trapDataParsed = JsonUtility.FromJson<GameSave.WorldTrapSaveData>(dbResult.trapData);
                if (trapDataParsed != null && trapDataParsed.traps != null) cachedTraps = trapDataParsed.traps;
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp Bẫy: {e.Message}"); }

            // 5. Nạp trạng thái thời gian (QUAN TRỌNG: nếu DB hỏng/rỗng mà ghi đè cachedTimeData thành
            //    toàn 0 rồi vẫn đánh dấu isWorldStateLoaded=true thì LẦN LƯU SAU sẽ ghi đè mất ngày thật
            //    — đó chính là lỗi "mỗi lần reset về ngày 1"). Chỉ chấp nhận nếu dữ liệu hợp lệ.
            try
            {
                GameSave.TimeSaveData timeData = JsonUtility.FromJson<GameSave.TimeSaveData>(dbResult.timeData);
                // Only day, month and year are checked; hour and minute are taken as stored. An
                // all-zero parse of an empty string fails this check.
                if (timeData != null && timeData.day >= 1 && timeData.month >= 1 && timeData.year >= 1)
                {
                    cachedTimeData = timeData;
                }
                else
                {
                    Debug.LogWarning($"[WorldSaveManager] Dữ liệu thời gian rỗng/không hợp lệ ('{dbResult.timeData}') -> giữ mặc định, KHÔNG reset về 0.");
                }
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp Thời gian: {e.Message}"); }

            // 6. Nạp trạng thái Shop NPC (Rớt cache)
            try
            {
                GameSave.WorldShopSaveData shopData = JsonUtility.FromJson<GameSave.WorldShopSaveData>(dbResult.shopData);
                if (shopData != null) cachedShopData = shopData;
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp Shop: {e.Message}"); }

            // 7. Nạp vật phẩm spawner rơi trên đất (Rớt cache)
            try
            {
                GameSave.WorldSpawnerSaveData spawnerData = JsonUtility.FromJson<GameSave.WorldSpawnerSaveData>(dbResult.spawnerData);
                if (spawnerData != null && spawnerData.activeDrops != null) cachedSpawnerDrops = spawnerData.activeDrops;
            }
            catch (System.Exception e) { Debug.LogError($"[WorldSaveManager] Lỗi nạp vật phẩm spawner: {e.Message}"); }

            // 8. Nạp trạng thái boss thế giới -> truyền cho WorldBossManager tự khôi phục (nếu đã có).
            cachedBossData = dbResult.bossData;
            if (WorldBossManager.Instance != null && !string.IsNullOrEmpty(cachedBossData))
            {
                WorldBossManager.Instance.LoadBossStateFromDB(cachedBossData);
            }
        }

        isWorldStateLoaded = true;
    }

    public void RestoreTownProjects()
    {
        if (!isWorldStateLoaded) LoadWorldState();

        if (TownManager.Instance == null)
        {
            return;
        }

        Debug.Log("[WorldSaveManager] Bắt đầu phục hồi Dự án Thị trưởng từ cache...");
        // Khởi tạo mặc định trước
        TownManager.Instance.InitializeInitialProjects();

        TownManager.Instance.maxAnimalCapacity.Value = cachedMaxAnimalCapacity;

        if (cachedProjects != null && cachedProjects.Count > 0)
        {
            for (int i = 0; i < TownManager.Instance.projects.Count; i++)
            {
                TownProject p = TownManager.Instance.projects[i];
                foreach (var s in cachedProjects)
                {
                    if (p.projectName.Equals(s.projectName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        p.currentCoins = s.currentCoins;
                        p.isCompleted = s.isCompleted;
                        // Writing back to the list keeps this correct whether TownProject is a
                        // struct or a class.
                        TownManager.Instance.projects[i] = p;
                        break;
                    }
                }
            }
        }

        TownManager.Instance.projectContributions.Clear();
        if (cachedContributions != null)
        {
            foreach (var s in cachedContributions)
            {
                int pIndex = s.projectIndex;
                // Entries sharing a project index merge, and a repeated username keeps the last
                // amount.
                if (!TownManager.Instance.projectContributions.ContainsKey(pIndex))
                {
                    TownManager.Instance.projectContributions[pIndex] = new Dictionary<string, int>();
                }

                if (s.contributions != null)
                {
                    foreach (var c in s.contributions)
                    {
                        TownManager.Instance.projectContributions[pIndex][c.username] = c.amount;
                    }
                }
            }
        }

        Debug.Log("[WorldSaveManager] Phục hồi Dự án Thị trưởng hoàn tất.");
    }

    public bool RestoreTimeState(TimeManager timeManager)
    {
        if (timeManager == null) return false;
        // May trigger the load. Returns false while nothing is loaded, leaving the current
        // calendar untouched.
        if (!isWorldStateLoaded) LoadWorldState();

        // Chặn áp thời gian mặc định (1/1/1) nếu DB chưa nạp xong,
        // nếu không autosave/lần lưu sau sẽ ghi đè đè mất ngày thật.
        if (!isWorldStateLoaded)
        {
            Debug.LogError("[WorldSaveManager] CHƯA nạp được dữ liệu thời gian từ Database -> GIỮ NGUYÊN lịch hiện tại, sẽ thử lại. Không reset về 1/1/1!");
            return false; // Trả false để Update() lần sau thử lại việc khôi phục
        }

        timeManager.currentMinute.Value = cachedTimeData.minute;
        timeManager.currentHour.Value = cachedTimeData.hour;
        timeManager.currentDay.Value = cachedTimeData.day;
        timeManager.currentMonth.Value = cachedTimeData.month;
        timeManager.currentYear.Value = cachedTimeData.year;
        // From here on, saves read the live TimeManager instead of cachedTimeData.
        timeRestored = true;
        
        string season = timeManager.GetCurrentSeason();
        Debug.Log($"[WorldSaveManager] Restored time: Day {cachedTimeData.day}, Month {cachedTimeData.month}, Season {season}, Year {cachedTimeData.year}");
        return true;
    }

    public bool RestorePlotState(FarmPlot plot)
    {
        if (!isWorldStateLoaded) LoadWorldState();
        if (cachedPlots == null) return false;

        string scene = plot.gameObject.scene.name;
        GameSave.FarmPlotSaveData saved = null;
        foreach (var s in cachedPlots)
        {
            if (string.IsNullOrEmpty(s.sceneName) || s.sceneName == scene)
            {
                if (Vector2.Distance(plot.transform.position, new Vector2(s.posX, s.posY)) < 0.1f)
                {
                    saved = s;
                    break;
                }
            }
        }

        if (saved != null)
        {
            plot.isRestored = true;
            plot.currentState.Value = (FarmPlot.PlotState)saved.state;
            plot.isWatered.Value = saved.isWatered;
            plot.currentStage.Value = saved.currentStage;
            plot.cropOwnerID.Value = saved.ownerID;
            plot.cropOwnerName.Value = saved.ownerName;
            plot.plantedSeedName.Value = saved.seedName; // Restore physical seed instance name

            if (saved.state == (int)FarmPlot.PlotState.Planted || saved.state == (int)FarmPlot.PlotState.Dead)
            {
                if (FishNet.InstanceFinder.TimeManager != null)
                {
                    // Inverse of the save: stageStartTime = now - elapsed. E.g. tick time 5 and 60
                    // saved gives -55, keeping the same stage progress.
                    plot.stageStartTime.Value = FishNet.InstanceFinder.TimeManager.TicksToTime(FishNet.InstanceFinder.TimeManager.Tick) - saved.elapsedTime;
                }
            }
            else
            {
                plot.stageStartTime.Value = 0f;
            }

            // Logs only plots past Raw.
            if (saved.state > (int)FarmPlot.PlotState.Raw)
            {
                Debug.Log($"[WorldSaveManager] Restored plot at {plot.transform.position} to state={saved.state}, seedName={saved.seedName}");
            }
            return true;
        }
        return false;
    }

    public bool RestoreTroughState(Trough trough)
    {
        if (!isWorldStateLoaded) LoadWorldState();
        if (cachedTroughs == null) return false;

        string scene = trough.gameObject.scene.name;
        GameSave.TroughSaveData saved = null;
        foreach (var s in cachedTroughs)
        {
            if (string.IsNullOrEmpty(s.sceneName) || s.sceneName == scene)
            {
                if (Vector2.Distance(trough.transform.position, new Vector2(s.posX, s.posY)) < 0.1f)
                {
                    saved = s;
                    break;
                }
            }
        }

        if (saved != null)
        {
            trough.currentFood.Value = saved.currentFood;
            Debug.Log($"[WorldSaveManager] Restored trough at {trough.transform.position} to currentFood={saved.currentFood}");
            return true;
        }
        return false;
    }

    public bool RestoreAnimalState(AnimalAI animal)
    {
        if (!isWorldStateLoaded) LoadWorldState();
        if (cachedAnimals == null) return false;

        string scene = animal.gameObject.scene.name;
        GameSave.AnimalSaveData saved = null;
        foreach (var s in cachedAnimals)
        {
            if (string.IsNullOrEmpty(s.sceneName) || s.sceneName == scene)
            {
                if (Vector2.Distance(animal.transform.position, new Vector2(s.posX, s.posY)) < 0.1f)
                {
                    saved = s;
                    break;
                }
            }
        }

        if (saved != null)
        {
            ApDuLieuVatNuoi(animal, saved);

            Debug.Log($"[WorldSaveManager] Restored animal {animal.gameObject.name} at {animal.transform.position} to isAdult={saved.isAdult}, harvests={saved.harvestsRemaining}, livingDays={saved.livingDays}");
            return true;
        }
        return false;
    }

    /// <summary>Chép trạng thái đã lưu vào một vật nuôi (nông trại fam cũng dùng).</summary>
    public static void ApDuLieuVatNuoi(AnimalAI animal, GameSave.AnimalSaveData saved)
    {
        animal.isAdult.Value = saved.isAdult;
        animal.hasPettedToday.Value = saved.hasPettedToday;
        animal.hasEatenToday.Value = saved.hasEatenToday;
        animal.isProductReady.Value = saved.isProductReady;
        animal.isNextProductPoor.Value = saved.isNextProductPoor;
        animal.harvestsRemaining.Value = saved.harvestsRemaining;
        animal.LivingDays = saved.livingDays;
        // Null owner fields become empty strings.
        animal.chuThaTaiKhoan = saved.ownerAccount ?? "";
        animal.chuThaTen.Value = saved.ownerName ?? "";

        // Cleared first, so applying the same save twice doesn't duplicate petters.
        animal.nguoiDaVuotVe.Clear();
        if (saved.petters != null) animal.nguoiDaVuotVe.AddRange(saved.petters);
    }

    private void RestoreSceneState(Scene scene)
    {
        if (!isWorldStateLoaded) return;
        Debug.Log($"[WorldSaveManager] Tiến hành khôi phục trạng thái thực thể tại Scene: {scene.name}");

        // 1. Khôi phục Thú nuôi (AnimalAI) tại Scene Nongtrai hoặc scene chứa Barn
        BarnManager barn = BarnManager.Instance;
        if (barn == null) barn = UnityEngine.Object.FindFirstObjectByType<BarnManager>();
        
        // Kiểm tra xem có thuộc Scene chứa chuồng không (vd: Nongtrai)
        if (barn != null && barn.gameObject.scene == scene && barn.animalMappings != null)
        {
            // Despawn các animals trên scene mode
            AnimalAI[] existingAnimals = UnityEngine.Object.FindObjectsByType<AnimalAI>(FindObjectsSortMode.None);
            foreach (var ea in existingAnimals)
            {
                if (ea.gameObject.scene == scene)
                {
                    FishNet.InstanceFinder.ServerManager.Despawn(ea.gameObject);
                }
            }

            int animalRestored = 0;
            foreach (var s in cachedAnimals)
            {
                if (s.sceneName == scene.name || (string.IsNullOrEmpty(s.sceneName) && scene.name == "Nongtrai"))
                {
                    GameObject prefabToSpawn = null;
                    foreach (var am in barn.animalMappings)
                    {
                        if (am.animalItem != null)
                        {
                            if (am.animalItem.itemName.Equals(s.prefabName, System.StringComparison.OrdinalIgnoreCase) ||
                                am.animalPrefab.name.Equals(s.prefabName, System.StringComparison.OrdinalIgnoreCase))
                            {
                                prefabToSpawn = am.animalPrefab;
                                break;
                            }
                        }
                    }

                    if (prefabToSpawn != null)
                    {
                        // Moved into the target scene before Spawn for the same reason as the
                        // traps: Instantiate places it in the active scene, which may be the
                        // pinned hub.
                        GameObject go = UnityEngine.Object.Instantiate(prefabToSpawn, new Vector3(s.posX, s.posY, 0), Quaternion.identity);
                        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, scene);
                        FishNet.InstanceFinder.ServerManager.Spawn(go);
                        animalRestored++;
                    }
                }
            }
            if (animalRestored > 0)
            {
                Debug.Log($"[WorldSaveManager] Đã thả lại {animalRestored} thú nuôi vào Scene '{scene.name}'");
            }
        }

        // 2. Khôi phục Bẫy thú (AnimalTrap)
        // Despawn bẫy thú đang có trên scene
        AnimalTrap[] existingTraps = UnityEngine.Object.FindObjectsByType<AnimalTrap>(FindObjectsSortMode.None);
        // Traps are despawned and rebuilt in every restored scene, regardless of the barn.
        foreach (var et in existingTraps)
        {
            if (et.gameObject.scene == scene)
            {
                FishNet.InstanceFinder.ServerManager.Despawn(et.gameObject);
            }
        }

        int trapRestored = 0;
        double absoluteDaysCurrent = 0;
        if (TimeManager.Instance != null)
        {
            // Same formula as in SaveWorldStateNow. Offline days are this value minus the
            // lastSavedAbsoluteDays stored with each trap. It stays 0 when there is no
            // TimeManager.
            absoluteDaysCurrent = TimeManager.Instance.currentYear.Value * 360.0
                                + TimeManager.Instance.currentMonth.Value * 30.0
                                + TimeManager.Instance.currentDay.Value
                                + TimeManager.Instance.currentHour.Value / 24.0
                                + TimeManager.Instance.currentMinute.Value / 1440.0;
        }

        List<GameSave.TrapSaveData> expiredTraps = new List<GameSave.TrapSaveData>();
        foreach (var s in cachedTraps)
        {
            if (s.sceneName == scene.name || (string.IsNullOrEmpty(s.sceneName) && scene.name == "khuvucrung"))
            {
                double elapsedOfflineDays = 0;
                // Only a positive stamp that is not ahead of the current calendar counts. A zero
                // stamp, or a calendar that moved backwards, gives no offline time rather than a
                // negative amount.
                if (s.lastSavedAbsoluteDays > 0 && absoluteDaysCurrent >= s.lastSavedAbsoluteDays)
                {
                    elapsedOfflineDays = absoluteDaysCurrent - s.lastSavedAbsoluteDays;
                }

                bool isTriggered = s.isTriggered;
                float elapsedGameDays = s.elapsedGameDays;
                float trappedElapsedDays = s.trappedElapsedDays;
                int trappedAnimalIndex = s.trappedAnimalIndex;

                if (!isTriggered)
                {
                    // An untriggered trap spends offline days toward the 0.9-day activation, and
                    // any overflow counts as trapped time. E.g. 0.5 stored + 1.2 offline = 1.7, so
                    // it triggers with 0.8 trapped days and is respawned. With 1.5 offline it
                    // reaches 2.0, gets 1.1 trapped days and expires below.
                    elapsedGameDays += (float)elapsedOfflineDays;
                    float activationDelay = 0.9f;
                    if (elapsedGameDays >= activationDelay)
                    {
                        isTriggered = true;
                        float extraTrappedDays = elapsedGameDays - activationDelay;
                        trappedElapsedDays += extraTrappedDays;
                    }
                }
                else
                {
                    trappedElapsedDays += (float)elapsedOfflineDays;
                }

                // Nếu bẫy đã kích hoạt và timer kẹt >= 1.0 ngày, thú đã tự đục bẫy trốn đi
                float maxTrapDuration = 1.0f;
                if (isTriggered && trappedElapsedDays >= maxTrapDuration)
                {
                    Debug.Log($"[WorldSaveManager] Bẫy của {s.ownerId} tại map '{scene.name}' đã hết hạn (Thú đã xổng) khi offline. Tự động xóa bẫy.");
                    // Expired entries are collected and removed after the loop, because removing
                    // from cachedTraps inside its own foreach would throw.
                    expiredTraps.Add(s);
                    continue;
                }

                GameObject prefabToSpawn = s.isVip ? vipTrapPrefab : normalTrapPrefab;
                if (prefabToSpawn != null)
                {
                    // Nếu bẫy đã kích hoạt mà chưa có mã thú lẻ, random một con để hiển thị khi spawn lại
                    if (isTriggered && trappedAnimalIndex == -1 && s.trappedPetIndex < 0)
                    {
                        AnimalTrap trapNew = prefabToSpawn.GetComponent<AnimalTrap>();
                        if (trapNew != null && trapNew.catchableAnimals != null && trapNew.catchableAnimals.Count > 0)
                        {
                            trappedAnimalIndex = UnityEngine.Random.Range(0, trapNew.catchableAnimals.Count);
                        }
                    }

                    // Unity puts new objects in the active scene, which on a dedicated server is
                    // pinned to the hub. Moving the object before Spawn registers it in the scene
                    // being restored.
                    GameObject go = UnityEngine.Object.Instantiate(prefabToSpawn, new Vector3(s.posX, s.posY, 0), Quaternion.identity);
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, scene);
                    FishNet.InstanceFinder.ServerManager.Spawn(go);

                    AnimalTrap trap = go.GetComponent<AnimalTrap>();
                    // The trap gets the offline-adjusted values, not the raw cache entry. The
                    // entry itself is not updated; the next save reads these back from the live
                    // trap.
                    if (trap != null)
                    {
                        trap.ownerId.Value = s.ownerId;
                        trap.isTriggered.Value = isTriggered;
                        trap.trappedAnimalIndex.Value = trappedAnimalIndex;
                        trap.trappedPetIndex.Value = s.trappedPetIndex;
                        trap.TrappedElapsedDays = trappedElapsedDays;
                        trap.ElapsedGameDays = elapsedGameDays;
                    }

                    trapRestored++;
                }
            }
        }

        // Loại bỏ các bẫy đã xổng khỏi cache để cập nhật Database cho lần lưu tiếp theo
        foreach (var t in expiredTraps)
        {
            cachedTraps.Remove(t);
        }

        if (trapRestored > 0)
        {
            Debug.Log($"[WorldSaveManager] Đã khôi phục {trapRestored} bẫy thú vào Scene '{scene.name}'");
        }

        // 3. Khôi phục vật phẩm rơi tự do (Spawner Drops)
        // Despawn các vật phẩm rơi đang có trên scene
        DroppedItem[] existingDrops = UnityEngine.Object.FindObjectsByType<DroppedItem>(FindObjectsSortMode.None);
        foreach (var ed in existingDrops)
        {
            if (ed.gameObject.scene == scene)
            {
                FishNet.InstanceFinder.ServerManager.Despawn(ed.gameObject);
            }
        }

        // Tìm một RandomItemSpawner ưu tiên trong cùng scene, nếu không có thì lấy spawner bất kỳ có prefab đầy đủ
        RandomItemSpawner targetSpawner = null;
        RandomItemSpawner[] spawnersInScene = UnityEngine.Object.FindObjectsByType<RandomItemSpawner>(FindObjectsSortMode.None);
        foreach (var sp in spawnersInScene)
        {
            if (sp == null || sp.dropPrefab == null) continue;
            if (sp.gameObject.scene == scene)
            {
                targetSpawner = sp;
                break;
            }
            if (targetSpawner == null)
            {
                targetSpawner = sp;
            }
        }

        if (targetSpawner != null && targetSpawner.dropPrefab != null)
        {
            int spawnCount = 0;
            foreach (var s in cachedSpawnerDrops)
            {
                if (s.sceneName == scene.name)
                {
                    GameObject go = UnityEngine.Object.Instantiate(targetSpawner.dropPrefab, new Vector3(s.posX, s.posY, 0), Quaternion.identity);
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, scene);
                    FishNet.InstanceFinder.ServerManager.Spawn(go);

                    DroppedItem drop = go.GetComponent<DroppedItem>();
                    if (drop != null)
                    {
                        // spawnCount counts only drops whose item name resolved.
                        ItemData itemData = PlayerRefineryMachine.FindItemDataLocal(s.itemName);
                        if (itemData != null)
                        {
                            drop.itemData.Value = itemData;
                            drop.amount.Value = s.amount;
                            drop.DaysAlive = s.daysAlive;
                            drop.hoursTillExpire = s.hoursTillExpire;
                            drop.expirationHour = s.expirationHour;
                            spawnCount++;
                        }
                    }
                }
            }
            if (spawnCount > 0)
            {
                Debug.Log($"[WorldSaveManager] Đã khôi phục {spawnCount} vật phẩm rơi tự do vào Scene '{scene.name}'");
            }
        }
    }
}
