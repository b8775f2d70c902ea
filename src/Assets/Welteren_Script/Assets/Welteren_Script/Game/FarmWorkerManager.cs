using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;

/// <summary>
/// ====== FARM WORKER MANAGER ======
/// Quan ly viec thue/unthue NPC giup viec cua tat ca nguoi choi.
/// Dat tren NetworkObject "NetworkFarmWorkerManager" trong scene.
/// Gan singleton de de tim.
///
/// Chuc nang:
///   - Server RPC tu client yeu cau thue
///   - Tru xu nguoi choi
///   - Spawn FarmWorkerNPC len network
///   - Tu dong xoa worker khi het han
///   - Khi server restart: spawn lai cac worker chua het han tu DB
/// </summary>
public class FarmWorkerManager : NetworkBehaviour
{
    public static FarmWorkerManager Instance;

    [Header("Cau hinh Thue")]
    [Tooltip("Gia thue 1 ngay GAME bang xu (tho dat rieng)")]
    public int pricePerDayCoins = 1500; 

    [Tooltip("Gia thue 1 ngay bang kim cuong")]
    public int pricePerDayDiamonds = 2;

    [Tooltip("Toi da so ngay thue")]
    public int maxHireDays = 30;

    [Tooltip("Toi da so worker moi nguoi choi")]
    public int maxWorkersPerPlayer = 3;

    [Tooltip("So o balo NPC")]
    public int workerBackpackSlots = 10;

    [Header("Prefab")]
    [Tooltip("Prefab cua NPC giup viec (phai co NetworkObject + FarmWorkerNPC)")]
    public GameObject farmWorkerPrefab;

    [Header("Spawn Configuration")]
    [Tooltip("Bat on/true de tu dien toa do xuat hien co dinh. Tat off/false de lay toa do tu dong cua cuc dat.")]
    public bool useCustomSpawnPos = true;
    [Tooltip("Toa do xuat hien danh cho NPC Thue bang Xu (o map Land)")]
    public Vector2 customSpawnPos_Xu = new Vector2(0f, 0f);
    [Tooltip("Toa do xuat hien danh cho NPC Thue bang Kim Cuong (o map SampleScene)")]
    public Vector2 customSpawnPos_KimCuong = new Vector2(0f, 0f);
    private List<FarmWorkerNPC> activeWorkers = new List<FarmWorkerNPC>();

    private void Awake()
    {
        // A second instance destroys its whole GameObject, and the first one stays in Instance.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    // ======================== SERVER INIT ========================

    public override void OnStartServer()
    {
        base.OnStartServer();
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        LoadWorkersFromDB();

        // Subscribe to day change de kiem tra worker het han
        global::TimeManager.OnDayChanged += OnGameDayChanged;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // These static events would otherwise keep calling this instance after the server stops.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        global::TimeManager.OnDayChanged -= OnGameDayChanged;
    }

    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        Debug.Log($"[FarmWorkerManager] Phat hien Scene '{scene.name}' vua duoc load. Kiem tra xem co worker nao can spawn khong...");
        LoadWorkersFromDB();
    }

    /// <summary>
    /// Runs on server start and again on every scene load. A worker whose scene is not loaded yet
    /// is skipped by SpawnWorkerFromData and picked up on a later load. The WorkerId check keeps
    /// repeated loads from spawning the same worker twice.
    /// </summary>
    private void LoadWorkersFromDB()
    {
        if (DatabaseManager.Instance == null || farmWorkerPrefab == null) return;

        // Destroyed workers compare equal to null in Unity and are dropped before the duplicate
        // check.
        activeWorkers.RemoveAll(w => w == null);

        var workers = DatabaseManager.Instance.LoadAllActiveWorkers();
        foreach (var w in workers)
        {
            bool already = false;
            foreach (var existing in activeWorkers)
            {
                if (existing != null && existing.WorkerId.Value == w.workerId)
                {
                    already = true;
                    break;
                }
            }
            if (!already)
            {
                SpawnWorkerFromData(w);
            }
        }
        Debug.Log($"[FarmWorkerManager] Da load {workers.Count} worker tu DB.");
    }

    // ======================== SPAWN WORKER ========================

    private void SpawnWorkerFromData(FarmWorkerSaveData data)
    {
        if (farmWorkerPrefab == null) return;

        // Determine target scene and intended spawn position
        UnityEngine.SceneManagement.Scene targetScene;
        // targetScene stays invalid when no plot group, plot or name-matched scene is found, so
        // the spawn below is deferred.
        Vector3 spawnPos = GetSpawnPosition(data, out targetScene);

        if (!targetScene.IsValid() || !targetScene.isLoaded)
        {
            Debug.LogWarning($"[FarmWorkerManager] Scene muc tieu cho worker {data.workerId} chua san sang hoac khong hop le. Tam hoan viec spawn de cho Scene load.");
            return;
        }

        GameObject go = Instantiate(farmWorkerPrefab, spawnPos, Quaternion.identity);
        FarmWorkerNPC npc = go.GetComponent<FarmWorkerNPC>();
        if (npc == null)
        {
            Destroy(go);
            return;
        }

        // Khoi tao SyncVar truoc khi Spawn
        npc.InitFromData(data);

        // Move GameObject to the correct offline scene BEFORE spawning over network
        Debug.Log("[FarmWorkerManager] Chuyen worker sang Scene: " + targetScene.name);
        // The object is placed in its target scene before the network spawn, while it is still
        // local only.
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, targetScene);

        // Spawn len network (Cross-Scene spawn safe)
        ServerManager.Spawn(go);

        activeWorkers.Add(npc);
    }

    private Vector3 GetSpawnPosition(FarmWorkerSaveData data, out UnityEngine.SceneManagement.Scene targetScene)
    {
        targetScene = default; // invalid by default

        // 1. Type 0: Tho dat cua nguoi thue. Can tim dung cuc dat va dung Scene chua cuc do.
        if (data.workerType == 0 && !string.IsNullOrEmpty(data.plotGroupId))
        {
            Debug.Log($"[FarmWorkerManager] Worker type 0, dang tim plotGroupId: {data.plotGroupId}");
            LandPlotGroup[] groups = UnityEngine.Object.FindObjectsOfType<LandPlotGroup>(true);
            foreach (var g in groups)
            {
                if (g.gameObject.scene.IsValid()) // Chi xet cac object thuoc Scene load that su, bo qua prefab trong Project
                {
                    Debug.Log($"[FarmWorkerManager] Phat hien LandPlotGroup tren Scene: '{g.gameObject.scene.name}' voi ID: '{g.plotGroupId}'");
                    if (g.plotGroupId == data.plotGroupId)
                    {
                        targetScene = g.gameObject.scene;
                        Debug.Log($"[FarmWorkerManager] Match! Target Scene: {targetScene.name}");
                        if (!useCustomSpawnPos)
                            return g.transform.position;
                        return customSpawnPos_Xu;
                    }
                }
            }
            Debug.Log($"[FarmWorkerManager] Khong tim thay LandPlotGroup nao hop le. Fallback qua ten Scene...");
            // Khong tim thay cuc dat dang load, thi tam dung Scene "Land"
            targetScene = GetSceneByNameFallback("Land");
            // Without a custom position and with no matching group, this falls through and returns
            // Vector3.zero in the fallback scene.
            if (useCustomSpawnPos) return customSpawnPos_Xu;
        }
        // 2. Type 1: Tho mo ben ngoai (hoac thieu plotGroupId). Ep ve Scene mac dinh (SampleScene)
        else
        {
            FarmPlot[] plots = UnityEngine.Object.FindObjectsOfType<FarmPlot>(true);
            foreach (var p in plots)
            {
                // Chi lay mieng dat nao dang KHONG nam trong LandPlotGroup
                if (p.gameObject.scene.IsValid() && p.GetComponentInParent<LandPlotGroup>() == null)
                {
                    targetScene = p.gameObject.scene;
                    if (!useCustomSpawnPos) return p.transform.position;
                    return customSpawnPos_KimCuong;
                }
            }
            // fallback Scene mac dinh
            if (!targetScene.IsValid())
                targetScene = GetSceneByNameFallback("SampleScene");
                
            if (useCustomSpawnPos) return customSpawnPos_KimCuong;
        }

        // Fallback cuoi cung tranh loi null
        return Vector3.zero;
    }

    /// <summary>
    /// Matches a case-insensitive substring and returns the first loaded scene in load order, so
    /// "Land" also matches any longer name containing it. Returns an invalid default scene when
    /// nothing matches.
    /// </summary>
    private UnityEngine.SceneManagement.Scene GetSceneByNameFallback(string name)
    {
        int count = UnityEngine.SceneManagement.SceneManager.sceneCount;
        for (int i = 0; i < count; i++)
        {
            var s = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
            if (s.name.ToLower().Contains(name.ToLower()))
            {
                return s;
            }
        }
        return default;
    }

    // ======================== HIRE WORKER RPC ========================

    /// <summary>
    /// Client yeu cau thue NPC.
    /// workerType: 0=tho dat (tra xu), 1=tho mo (tra kim cuong)
    /// days: so ngay thue
    /// useDiamonds: bi ghi de theo workerType
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void HireWorkerServerRpc(int workerType, int days, bool useDiamonds, NetworkConnection conn = null)
    {
        if (DatabaseManager.Instance == null || global::TimeManager.Instance == null) return;
        if (farmWorkerPrefab == null)
        {
            TargetHireResult(conn, false, "Lỗi hệ thống: chưa gán Prefab người giúp việc!");
            return;
        }

        var player = GetPlayerStats(conn);
        // No result is sent to the client when its connection has no PlayerStats.
        if (player == null) return;

        // Validate
        if (workerType < 0 || workerType > 1)
        {
            TargetHireResult(conn, false, "Loại thợ không hợp lệ!");
            return;
        }
        if (days < 1 || days > maxHireDays)
        {
            TargetHireResult(conn, false, $"Số ngày thuê phải từ 1 đến {maxHireDays}!");
            return;
        }

        // Loai thanh toan do loai tho quyet dinh
        useDiamonds = workerType == 1;

        // Luu thong tin nguoi choi (username + charname) vao worker
        string ownerCharname = player.playerName.Value;
        string ownerUsername = player.accountUsername;

        // Kiem tra so luong worker toi da
        int currentCount = DatabaseManager.Instance.CountActiveWorkersByOwner(ownerUsername);
        // The limit counts active workers in the database by account username, not by character.
        if (currentCount >= maxWorkersPerPlayer)
        {
            TargetHireResult(conn, false, $"Bạn đã có tối đa {maxWorkersPerPlayer} người giúp việc!");
            return;
        }

        // Tho dat: tu dong gan vao manh dat cua nguoi choi.
        string plotGroupId = "";
        if (workerType == 0)
        {
            if (DatabaseManager.Instance != null)
                plotGroupId = DatabaseManager.Instance.GetPlayerLandPlotId(player.accountUsername);

            if (string.IsNullOrEmpty(plotGroupId))
            {
                TargetHireResult(conn, false, "Bạn chưa có mảnh đất nào! Hãy thuê đất trước.");
                return;
            }
        }

        // Tinh chi phi
        int cost;
        if (useDiamonds)
        {
            cost = pricePerDayDiamonds * days;
            if (player.diamonds.Value < cost)
            {
                TargetHireResult(conn, false, $"Cần {cost} kim cương ({pricePerDayDiamonds}/ngày × {days} ngày)!");
                return;
            }
            // Payment is taken before the save, and the refund below returns the same currency and
            // amount if the save fails.
            player.SpendDiamonds(cost);
        }
        else
        {
            cost = pricePerDayCoins * days;
            if (player.coins.Value < cost)
            {
                TargetHireResult(conn, false, $"Cần {cost} xu ({pricePerDayCoins}/ngày × {days} ngày)!");
                return;
            }
            player.SpendCoins(cost);
        }

        int currentDay = global::TimeManager.Instance.currentDay.Value;
        int currentMonth = global::TimeManager.Instance.currentMonth.Value;

        // Tinh ngay het han
        CalcFutureDate(currentDay, currentMonth, days, out int expireDay, out int expireMonth);

        // Tao worker data
        var data = new FarmWorkerSaveData
        {
            workerId = Guid.NewGuid().ToString("N").Substring(0, 16),
            ownerUsername = ownerUsername,
            ownerCharname = ownerCharname,
            workerType = workerType,
            hireDay = currentDay,
            hireMonth = currentMonth,
            expireDay = expireDay,
            expireMonth = expireMonth,
            plotGroupId = plotGroupId,
            backpackJson = "[]" // Rong ban dau
        };

        // Luu vao DB
        if (!DatabaseManager.Instance.SaveWorker(data))
        {
            // Hoan tien neu loi
            if (useDiamonds) player.AddDiamonds(cost);
            else player.AddCoins(cost);

            TargetHireResult(conn, false, "Lỗi lưu dữ liệu! Đã hoàn tiền, vui lòng thử lại.");
            return;
        }

        // Spawn NPC
        SpawnWorkerFromData(data);

        TargetHireResult(conn, true, $"Thuê thành công! Người giúp việc sẽ làm {days} ngày.");
    }

    // ======================== TAKE ITEM TỪ BALO THỢ ========================
    [ServerRpc(RequireOwnership = false)]
    public void TakeItemFromWorkerServerRpc(string workerId, int slotIndex, NetworkConnection conn = null)
    {
        var worker = FindWorkerById(workerId);
        if (worker == null) return;

        var player = GetPlayerStats(conn);
        if (player == null) return;

        // So khop theo charname => chi chu worker moi lay duoc do
        bool isOwner = worker.OwnerCharname.Value == player.playerName.Value;
        if (!isOwner)
        {
            Debug.LogWarning("[FarmWorkerManager] Nguoi choi khong phai chu worker!");
            return;
        }

        // Kiem tra slot
        var slot = worker.GetBackpackSlot(slotIndex);
        // An empty or invalid slot ends the request without any message.
        if (slot == null || string.IsNullOrEmpty(slot.itemName) || slot.count <= 0) return;

        // Tim ItemData
        string itemName = slot.itemName;
        int requestedCount = slot.count;

        // Add server-side thanh cong (ghép stack + ô trống) -> tra ve so luong DA them that su.
        // Cho lay NHIEU HON 1 stack (vd 1500 cu chuoi) — khong bi gioi han "1 stack/thao tac".
        int added;
        ItemData itemData = ItemData.FindItem(itemName);
        // An unknown item name leaves both backpacks unchanged.
        if (itemData == null) return;
        // Items are added to the player first, so anything that does not fit stays in the worker's
        // backpack.
        added = player.ServerAddItem(itemData, requestedCount);

        if (added <= 0)
        {
            player.TargetNotifyClient(conn, "Balo đầy! Hãy dọn chỗ trống rồi lấy lại.");
            return;
        }

        // Chi tru trong balo tho phan nguoi choi THUC SU da nhan
        worker.TakeFromBackpackSlot(slotIndex, added);

        // Them vao player backpack client thay (chi phan da them, de tranh nhan dup)
        player.TargetAddItemToBackpack(conn, itemData, added);
        if (added < requestedCount)
            player.TargetNotifyClient(conn, $"Balo chỉ nhận thêm được {added}/{requestedCount}. Phần còn lại vẫn để trong balo thợ.");
    }

    // ======================== DAILY CHECK - XÓA THỢ HẾT HẠN ========================

    private void OnGameDayChanged(int newDay)
    {
        CheckExpiredWorkers();
    }

    private void CheckExpiredWorkers()
    {
        if (global::TimeManager.Instance == null) return;

        int currentDay = global::TimeManager.Instance.currentDay.Value;
        int currentMonth = global::TimeManager.Instance.currentMonth.Value;

        List<FarmWorkerNPC> toRemove = new List<FarmWorkerNPC>();
        // This loop runs over a copy, so changes to activeWorkers during despawn do not break the
        // enumeration. Removals are applied afterwards.
        foreach (var w in new List<FarmWorkerNPC>(activeWorkers))
        {
            if (w == null) { toRemove.Add(w); continue; }

            if (IsExpired(currentMonth, currentDay, w.ExpireMonth.Value, w.ExpireDay.Value))
            {
                Debug.Log($"[FarmWorkerManager] Worker '{w.WorkerId.Value}' het han. Xoa!");
                // The expiry is written to the database before the despawn, so a later
                // LoadWorkersFromDB does not bring the worker back.
                DatabaseManager.Instance?.ExpireWorker(w.WorkerId.Value);
                ServerManager.Despawn(w.gameObject);
                toRemove.Add(w);
            }
        }
        foreach (var w in toRemove)
            activeWorkers.Remove(w);
    }

    public void RegisterWorker(FarmWorkerNPC w)
    {
        // The Contains check keeps a worker from being listed twice when it is registered again.
        if (!activeWorkers.Contains(w)) activeWorkers.Add(w);
    }

    public void UnregisterWorker(FarmWorkerNPC w)
    {
        activeWorkers.Remove(w);
    }

    // ======================== HELPERS ========================

    private FarmWorkerNPC FindWorkerById(string id)
    {
        foreach (var w in activeWorkers)
        {
            if (w != null && w.WorkerId.Value == id) return w;
        }
        return null;
    }

    private LandPlotGroup FindPlayerLandPlot(string ownerUsername)
    {
        foreach (var g in UnityEngine.Object.FindObjectsOfType<LandPlotGroup>())
        {
            if (g.isRented.Value && g.tenantUsername.Value == ownerUsername)
                return g;
        }
        return null;
    }

    private PlayerStats GetPlayerStats(NetworkConnection conn)
    {
        // The player is taken from the connection's first object and is null when that object is
        // missing.
        if (conn == null || conn.FirstObject == null) return null;
        return conn.FirstObject.GetComponent<PlayerStats>();
    }

    /// <summary>
    /// Uses a fixed calendar of 30-day months and 12 months, wrapping past month 12. Example: day
    /// 25 of month 12 plus 10 days gives total 364, which wraps to 4 and becomes day 5 of month 1.
    /// </summary>
    private void CalcFutureDate(int startDay, int startMonth, int addDays, out int outDay, out int outMonth)
    {
        int total = ((startMonth - 1) * 30) + (startDay - 1) + addDays;
        total = total % 360;
        outMonth = (total / 30) + 1;
        outDay = (total % 30) + 1;
    }

    /// <summary>
    /// Compares dates on a 360-day ring and treats an expiry less than half a year ahead as still
    /// valid. The expiry day itself is not expired (diff 0), so a worker leaves on the first day
    /// change after it. Example: now month 1 day 5 (4) and expiry month 1 day 3 (2) give diff 358,
    /// which counts as expired. Hire lengths must stay under 180 days, or a new worker reads as
    /// expired at once.
    /// </summary>
    private static bool IsExpired(int currentMonth, int currentDay, int expireMonth, int expireDay)
    {
        int now = ((currentMonth - 1) * 30) + (currentDay - 1);
        int exp = ((expireMonth - 1) * 30) + (expireDay - 1);
        int diff = ((exp - now) % 360 + 360) % 360;
        return diff >= 180;
    }

    [TargetRpc]
    private void TargetHireResult(NetworkConnection conn, bool success, string message)
    {
        if (FarmWorkerHireUI.Instance != null)
            FarmWorkerHireUI.Instance.ShowResult(success, message);
        else
            Debug.Log($"[FarmWorker] {(success ? "Thanh cong" : "That bai")}: {message}");
    }
}
