/*
 * Runs on the server to give each fam one FamFarmZone, restore its saved plots and animals there,
 * lock rows the fam has not opened, and write changes back to the database. Start waits until the
 * server, DatabaseManager and a loaded FamManager exist, then copies every saved state into daLuu.
 * After that, Update rescans zones every 3 seconds and saves the fams in ban every giayLuu
 * seconds. Harvests, row upgrades, releases and leaves only mark a fam in ban, so saving is
 * batched. Positions are stored relative to the zone origin, so a fam's state can be restored into
 * any zone.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet;
using GameSave;
using UnityEngine;

/// <summary>
/// Nông trại fam (server): mỗi fam thuê một khu <see cref="FamFarmZone"/> trong scene NongTraiFam.
/// Xếp khu, đưa thành viên vào/ra, mở hàng đất, thả vật nuôi, chuyển thu hoạch vào quỹ fam
/// (<see cref="FamManager"/>) và lưu ô đất + vật nuôi của từng fam xuống bảng fam_farm_state.
/// </summary>
public class FamFarmManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only when it still points to this object.
    /// </summary>
    public static FamFarmManager Instance { get; private set; }

    [Header("Vật nuôi")]
    [Tooltip("Vật phẩm → prefab vật nuôi. Bỏ trống thì dùng bảng của BarnManager.")]
    public List<AnimalMapping> animalMappings = new List<AnimalMapping>();

    [Header("Rời nông trại")]
    public string exitSceneName = "SampleScene";
    /// <summary>
    /// ServerForceLeave sends players to this point in exitSceneName, scattered by 0.7.
    /// </summary>
    public Vector3 exitPosition = Vector3.zero;

    [Tooltip("Gom các thay đổi rồi lưu mỗi chừng này giây")]
    public float giayLuu = 10f;

    /// <summary>
    /// Kept sorted by zoneIndex, so KhuCua rents the free zone with the lowest index.
    /// </summary>
    readonly List<FamFarmZone> zones = new List<FamFarmZone>();
    /// <summary>
    /// Maps a famId to its zone; entries whose zone was destroyed are removed in DoKhu.
    /// </summary>
    readonly Dictionary<int, FamFarmZone> zoneTheoFam = new Dictionary<int, FamFarmZone>();
    /// <summary>
    /// Updated on every save, so reassigning a zone after a scene reload reuses the newest JSON
    /// without reading the database.
    /// </summary>
    readonly Dictionary<int, string[]> daLuu = new Dictionary<int, string[]>();   // famId → [plotsJson, animalsJson]
    /// <summary>
    /// FamIds with unsaved changes; LuuBan writes only those that still have a zone.
    /// </summary>
    readonly HashSet<int> ban = new HashSet<int>();
    bool daNap;
    /// <summary>
    /// Time.time deadlines starting at 0, so the first Update after loading runs DoKhu at once.
    /// </summary>
    float hanLuu, hanDoKhu;

    void Awake()
    {
        // A second manager destroys itself, keeping a single Instance.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // DontDestroyOnLoad works only on root objects, so the manager is detached from any parent
        // first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void Start() { StartCoroutine(ChoServerRoiNap()); }

    IEnumerator ChoServerRoiNap()
    {
        while (InstanceFinder.ServerManager == null || !InstanceFinder.IsServerStarted) yield return null;
        while (DatabaseManager.Instance == null || FamManager.Instance == null || !FamManager.Instance.IsLoaded) yield return null;
        // Saved entries overwrite anything already cached for the same famId.
        foreach (var kv in DatabaseManager.Instance.LoadAllFamFarmState()) daLuu[kv.Key] = kv.Value;
        daNap = true;
    }

    void Update()
    {
        if (!daNap) return;
        if (Time.time >= hanDoKhu) { hanDoKhu = Time.time + 3f; DoKhu(); }
        // The deadline moves only when a save runs, so the first change after an idle period is
        // saved on the next frame.
        if (ban.Count > 0 && Time.time >= hanLuu) { hanLuu = Time.time + giayLuu; LuuBan(); }
    }

    void OnApplicationQuit()
    {
        // Marks every assigned fam so the current state of every zone is written on quit.
        foreach (int famId in zoneTheoFam.Keys) ban.Add(famId);
        LuuBan();
    }

    // ===================================================================
    // KHU ĐẤT
    // ===================================================================

    /// <summary>Dò các khu trong scene (scene nạp/tắt lại thì khu cũ mất) và xếp lại các fam đã thuê.</summary>
    void DoKhu()
    {
        // Zones from an unloaded scene compare equal to null and are dropped here.
        zones.RemoveAll(z => z == null);
        foreach (var z in FindObjectsByType<FamFarmZone>(FindObjectsSortMode.None))
            if (z != null && !zones.Contains(z)) { zones.Add(z); z.famId = 0; }
        zones.Sort((a, b) => a.zoneIndex.CompareTo(b.zoneIndex));
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (int famId in new List<int>(zoneTheoFam.Keys))
            if (zoneTheoFam[famId] == null) zoneTheoFam.Remove(famId);
        foreach (FamRecord f in FamManager.Instance.GetFamsWithZone())
        {
            if (zoneTheoFam.ContainsKey(f.famId)) continue;
            // A fam returns only to the zone whose index FamManager recorded, and only if it is
            // free; otherwise it waits for a later pass.
            FamFarmZone z = zones.Find(x => x.zoneIndex == f.farmZone && x.famId == 0);
            if (z != null) GanKhu(f.famId, z);
        }
    }

    /// <summary>Khu của fam; <c>thue</c> = chưa có thì thuê khu trống đầu tiên.</summary>
    FamFarmZone KhuCua(int famId, bool thue)
    {
        // A famId of 0 or below means the player is in no fam.
        if (famId <= 0) return null;
        if (zoneTheoFam.TryGetValue(famId, out var z) && z != null) return z;
        if (!thue) return null;
        // With zones 0 and 1 taken and zone 2 free, zone 2 is rented.
        z = zones.Find(x => x != null && x.famId == 0);
        if (z != null) GanKhu(famId, z);
        return z;
    }

    void GanKhu(int famId, FamFarmZone z)
    {
        z.famId = famId;
        zoneTheoFam[famId] = z;
        // Recording the index in FamManager lets DoKhu reattach the fam to the same zone after a
        // rescan.
        FamManager.Instance.ServerSetFarmZone(famId, z.zoneIndex);
        daLuu.TryGetValue(famId, out string[] luu);
        // With no saved state, the empty string makes NapODat reset every plot.
        NapODat(z, luu != null && luu.Length > 0 ? luu[0] : "");
        NapVatNuoi(famId, z, luu != null && luu.Length > 1 ? luu[1] : "");
        // Rows are applied after the plots are restored, so rows that are not open are locked
        // whatever the save says.
        MoHang(z, FamManager.Instance.GetFarmRows(famId));
    }

    /// <summary>Hàng đã mở thì thôi khoá; hàng chưa mở thì khoá.</summary>
    static void MoHang(FamFarmZone z, int soHang)
    {
        // With soHang 2 and RowCount 5, Locked plots in rows 0–1 become Raw while other states are
        // kept, and rows 2–4 are forced to Locked.
        for (int i = 0; i < z.RowCount; i++)
            foreach (FarmPlot p in z.GetRow(i))
            {
                if (p == null) continue;
                if (i >= soHang) p.currentState.Value = FarmPlot.PlotState.Locked;
                else if (p.currentState.Value == FarmPlot.PlotState.Locked) p.currentState.Value = FarmPlot.PlotState.Raw;
            }
    }

    public bool ServerCanUseZone(FamFarmZone zone, PlayerStats stats)
    {
        // A zone with famId 0 is free and cannot be used by anyone.
        if (zone == null || stats == null || zone.famId <= 0 || FamManager.Instance == null) return false;
        FamMemberRec m = FamManager.Instance.GetMember(stats.accountUsername);
        // Membership is checked through FamManager using the account username.
        return m != null && m.famId == zone.famId;
    }

    // ===================================================================
    // VÀO / RA
    // ===================================================================

    public void ServerEnterFarm(PlayerFam pf)
    {
        if (pf == null) return;
        int famId = pf.famId.Value;
        if (famId <= 0) { pf.SrvNotify("Bạn chưa ở fam nào!"); return; }
        FamFarmZone z = KhuCua(famId, true);
        // An empty zones list means no zone has been found in the scene yet, as opposed to every
        // zone being taken.
        if (z == null) { pf.SrvNotify(zones.Count == 0 ? "Nông trại fam chưa sẵn sàng!" : "Nông trại fam đã hết khu trống, thử lại sau!"); return; }
        PlayerTeleport pt = pf.GetComponent<PlayerTeleport>();
        if (pt == null) return;
        pt.ServerTeleportTo(FamConfig.FARM_SCENE_NAME, PlayerTeleport.ScatterAround(z.GetSpawnPosition(), 0.7f));
    }

    /// <summary>Đưa người chơi ra khỏi nông trại fam. <c>dangOnline</c> = vẫn trong game (bị đuổi / rời fam).</summary>
    public void ServerForceLeave(PlayerFam pf, bool dangOnline)
    {
        if (pf == null) return;
        // The fam is marked even for offline players, so its state is saved on the next pass.
        if (pf.famId.Value > 0) MarkDirty(pf.famId.Value);
        // Only players still online and standing in the fam farm scene are moved out.
        if (!dangOnline || !FamConfig.IsFamFarmScene(pf.gameObject.scene.name)) return;
        PlayerTeleport pt = pf.GetComponent<PlayerTeleport>();
        if (pt != null) pt.ServerTeleportTo(exitSceneName, PlayerTeleport.ScatterAround(exitPosition, 0.7f));
        pf.SrvNotify("Bạn đã rời nông trại fam.");
    }

    /// <summary>Fam giải tán: đưa người ra, bỏ vật nuôi, trả khu đất về trống.</summary>
    public void ServerOnFamDisbanded(int famId)
    {
        foreach (FamMemberRec m in new List<FamMemberRec>(FamManager.Instance.GetMembers(famId)))
            ServerForceLeave(FamManager.Instance.GetOnline(m.username), true);
        // Despawns every AnimalAI tagged with this famId, whichever scene it is in.
        foreach (AnimalAI a in FindObjectsByType<AnimalAI>(FindObjectsSortMode.None))
            if (a != null && a.famId == famId) InstanceFinder.ServerManager.Despawn(a.gameObject);
        if (zoneTheoFam.TryGetValue(famId, out var z) && z != null)
        {
            // Plots go back to Raw without being relocked; MoHang relocks them when the zone is
            // next assigned.
            foreach (FarmPlot p in z.GetAllPlotsOrdered()) DatLaiODat(p);
            z.famId = 0;
        }
        zoneTheoFam.Remove(famId);
        // Drops the cached state and any pending save, so LuuBan writes nothing more for this fam.
        daLuu.Remove(famId);
        ban.Remove(famId);
    }

    static void DatLaiODat(FarmPlot p)
    {
        // Clears crop data so that a later NapODat without a match leaves an empty Raw plot.
        p.currentState.Value = FarmPlot.PlotState.Raw;
        p.isWatered.Value = false;
        p.currentStage.Value = 0;
        p.cropOwnerID.Value = "";
        p.cropOwnerName.Value = "";
        p.plantedSeedName.Value = "";
        p.stageStartTime.Value = 0;
    }

    // ===================================================================
    // NÂNG CẤP / THU HOẠCH
    // ===================================================================

    public void ServerUpgradeRow(PlayerFam pf, FamFarmZone zone)
    {
        if (pf == null || zone == null || FamManager.Instance == null) return;
        FamMemberRec me = FamManager.Instance.GetMember(pf.User);
        if (me == null || me.famId != zone.famId) { pf.SrvNotify("Đây không phải nông trại của fam bạn!"); return; }
        // Roles are compared numerically: only roles at or above ROLE_DEPUTY may upgrade.
        if (me.role < FamConfig.ROLE_DEPUTY) { pf.SrvNotify("Chỉ chủ fam hoặc phó fam mới nâng cấp được nông trại!"); return; }
        // Nothing is charged when every row of the zone is already open.
        if (zone.RowCount <= FamManager.Instance.GetFarmRows(zone.famId)) { pf.SrvNotify("Nông trại đã mở hết số hàng đất tối đa!"); return; }
        // FamManager charges the fam and raises its row count; its message is shown whether the
        // payment succeeds or fails.
        bool duoc = FamManager.Instance.ServerTryPayFarmRow(zone.famId, out string msg);
        pf.SrvNotify(msg);
        if (!duoc) return;
        // Reads the raised row count back so the new row unlocks immediately.
        MoHang(zone, FamManager.Instance.GetFarmRows(zone.famId));
        MarkDirty(zone.famId);
    }

    public void ServerOnCropHarvested(FamFarmZone zone, ItemData harvestItem, int yield, PlayerStats stats)
    {
        if (zone == null || FamManager.Instance == null) return;
        // Credits the harvest to the zone's fam; the PlayerFam is null when stats is missing.
        FamManager.Instance.ServerOnCropHarvest(zone.famId, harvestItem, yield, stats != null ? stats.GetComponent<PlayerFam>() : null);
        MarkDirty(zone.famId);
    }

    public void ServerOnAnimalHarvested(int famId, ItemData product, PlayerStats stats)
    {
        if (FamManager.Instance == null) return;
        FamManager.Instance.ServerOnAnimalHarvest(famId, product, stats != null ? stats.GetComponent<PlayerFam>() : null);
        MarkDirty(famId);
    }

    public void MarkDirty(int famId)
    {
        // FamIds of 0 or below are ignored.
        if (famId > 0) ban.Add(famId);
    }

    // ===================================================================
    // VẬT NUÔI
    // ===================================================================

    public GameObject GetAnimalPrefabForItem(string itemName)
    {
        GameObject p = TimPrefab(animalMappings, itemName);
        if (p == null && BarnManager.Instance != null) p = TimPrefab(BarnManager.Instance.animalMappings, itemName);
        return p;
    }

    static GameObject TimPrefab(List<AnimalMapping> ds, string ten)
    {
        if (ds == null || string.IsNullOrEmpty(ten)) return null;
        // Matches either the item name or the prefab name, ignoring case, so NapVatNuoi can
        // resolve saved prefab names.
        foreach (var m in ds)
            if (m != null && m.animalPrefab != null && m.animalItem != null
                && (string.Equals(m.animalItem.itemName, ten, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(m.animalPrefab.name, ten, System.StringComparison.OrdinalIgnoreCase)))
                return m.animalPrefab;
        return null;
    }

    /// <summary>Thả vật nuôi vào chuồng fam khi người chơi đang ở nông trại fam. False = không phải việc của nông trại fam.</summary>
    public bool ServerTryReleaseAnimal(PlayerStats player, ItemData animalItem, GameObject prefab)
    {
        // False lets the caller release the animal the normal way; true means the request was
        // handled here, even when it was refused.
        if (player == null || animalItem == null || !FamConfig.IsFamFarmScene(player.gameObject.scene.name)) return false;
        PlayerFam pf = player.GetComponent<PlayerFam>();
        // Uses only the fam's existing zone and never rents a new one.
        FamFarmZone z = pf != null ? KhuCua(pf.famId.Value, false) : null;
        FamRecord f = z != null ? FamManager.Instance.GetFam(z.famId) : null;
        if (f == null) { player.TargetNotifyClient(player.Owner, "Chỉ thả vật nuôi vào nông trại của fam mình!"); return true; }
        if (prefab == null) { player.TargetNotifyClient(player.Owner, $"Lỗi: Chưa cấu hình Prefab con vật cho vật phẩm '{animalItem.itemName}'!"); return true; }
        int dem = 0, cap = FamConfig.FarmAnimalCap(f.memberCap);
        // The count is made by scanning every AnimalAI tagged with this fam.
        foreach (AnimalAI a in FindObjectsByType<AnimalAI>(FindObjectsSortMode.None)) if (a != null && a.famId == f.famId) dem++;
        if (dem >= cap) { player.TargetNotifyClient(player.Owner, $"Chuồng fam đã đầy ({cap} con)!"); return true; }
        // The item is consumed on the server before anything spawns; the client backpack is
        // updated afterwards.
        if (!player.ServerTryConsumeItem(animalItem.itemName, 1))
        { player.TargetNotifyClient(player.Owner, $"Bạn không có {animalItem.itemName} trong balo!"); return true; }
        SinhVatNuoi(prefab, f.famId, z, z.GetBarnSpawnPosition());
        MarkDirty(f.famId);
        player.TargetRemoveItemFromBackpack(player.Owner, animalItem.itemName, 1);
        player.TargetNotifyClient(player.Owner, $"Đã thả {animalItem.itemName} vào chuồng fam!");
        return true;
    }

    static AnimalAI SinhVatNuoi(GameObject prefab, int famId, FamFarmZone z, Vector3 viTri)
    {
        GameObject go = Instantiate(prefab, viTri, Quaternion.identity);
        // Instantiate puts the object in the active scene, so it is moved into the zone's scene.
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, z.gameObject.scene);
        AnimalAI a = go.GetComponent<AnimalAI>();
        // The famId tag is how cap counts, saves and disband cleanup find this fam's animals.
        if (a != null) { a.famId = famId; a.roamArea = z.barnArea; }
        // Spawned on the network only after famId and roamArea are set.
        InstanceFinder.ServerManager.Spawn(go);
        return a;
    }

    // ===================================================================
    // LƯU / NẠP (vị trí tính từ tâm khu, để khu nào cũng dùng lại được)
    // ===================================================================

    void LuuBan()
    {
        if (DatabaseManager.Instance == null) return;
        foreach (int famId in ban)
        {
            // Fams without a live zone are skipped and still leave ban when it is cleared.
            if (!zoneTheoFam.TryGetValue(famId, out var z) || z == null) continue;
            Vector3 goc = z.transform.position;
            var dat = new WorldFarmSaveData();
            foreach (FarmPlot p in z.GetAllPlotsOrdered())
            {
                if (p == null) continue;
                // Only Planted and Dead plots store a running time; with BayGio at 1000 and a
                // stage start of 940, elapsedTime is 60.
                bool dangTinhGio = p.currentState.Value == FarmPlot.PlotState.Planted || p.currentState.Value == FarmPlot.PlotState.Dead;
                dat.plots.Add(new FarmPlotSaveData
                {
                    posX = p.transform.position.x - goc.x, posY = p.transform.position.y - goc.y,
                    sceneName = FamConfig.FARM_SCENE_NAME, state = (int)p.currentState.Value, isWatered = p.isWatered.Value,
                    currentStage = p.currentStage.Value, ownerID = p.cropOwnerID.Value, ownerName = p.cropOwnerName.Value,
                    seedName = p.plantedSeedName.Value, elapsedTime = dangTinhGio ? ODatMang.BayGio() - p.stageStartTime.Value : 0
                });
            }
            var nuoi = new WorldLivestockSaveData();
            foreach (AnimalAI a in FindObjectsByType<AnimalAI>(FindObjectsSortMode.None))
            {
                if (a == null || a.famId != famId) continue;
                nuoi.animals.Add(new AnimalSaveData
                {
                    prefabName = a.gameObject.name.Replace("(Clone)", "").Trim(),
                    posX = a.transform.position.x - goc.x, posY = a.transform.position.y - goc.y,
                    sceneName = FamConfig.FARM_SCENE_NAME, isAdult = a.isAdult.Value, hasPettedToday = a.hasPettedToday.Value,
                    hasEatenToday = a.hasEatenToday.Value, isProductReady = a.isProductReady.Value,
                    isNextProductPoor = a.isNextProductPoor.Value, harvestsRemaining = a.harvestsRemaining.Value,
                    livingDays = a.LivingDays, ownerAccount = a.chuThaTaiKhoan, ownerName = a.chuThaTen.Value,
                    petters = new List<string>(a.nguoiDaVuotVe)
                });
            }
            string pj = JsonUtility.ToJson(dat), aj = JsonUtility.ToJson(nuoi);
            daLuu[famId] = new[] { pj, aj };
            DatabaseManager.Instance.SaveFamFarmState(famId, pj, aj);
        }
        // Cleared once, after every marked fam has been handled.
        ban.Clear();
    }

    static void NapODat(FamFarmZone z, string json)
    {
        // Empty JSON gives null data, so every plot in the zone is reset.
        var dat = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<WorldFarmSaveData>(json);
        Vector3 goc = z.transform.position;
        foreach (FarmPlot p in z.GetAllPlotsOrdered())
        {
            if (p == null) continue;
            p.isRestored = true;
            // A saved plot matches when its offset from the zone origin is within 0.1 units; plots
            // without a match are reset.
            FarmPlotSaveData s = dat?.plots.Find(x => Vector2.Distance(p.transform.position - goc, new Vector2(x.posX, x.posY)) < 0.1f);
            if (s == null) { DatLaiODat(p); continue; }
            p.currentState.Value = (FarmPlot.PlotState)s.state;
            p.isWatered.Value = s.isWatered;
            p.currentStage.Value = s.currentStage;
            p.cropOwnerID.Value = s.ownerID ?? "";
            p.cropOwnerName.Value = s.ownerName ?? "";
            p.plantedSeedName.Value = s.seedName ?? "";
            // Rebases the timer on the current clock: with a saved 60 and BayGio at 5000,
            // stageStartTime becomes 4940; a saved 0 keeps it at 0.
            p.stageStartTime.Value = s.elapsedTime > 0 ? ODatMang.BayGio() - s.elapsedTime : 0;
        }
    }

    void NapVatNuoi(int famId, FamFarmZone z, string json)
    {
        var nuoi = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<WorldLivestockSaveData>(json);
        // Without saved JSON, no animals are spawned.
        if (nuoi == null) return;
        Vector3 goc = z.transform.position;
        foreach (AnimalSaveData s in nuoi.animals)
        {
            GameObject prefab = GetAnimalPrefabForItem(s.prefabName);
            // Saved animals whose prefab can no longer be resolved are skipped.
            if (prefab == null) continue;
            // Adds the saved offset to this zone's origin, so animals land correctly even in a
            // different zone.
            AnimalAI a = SinhVatNuoi(prefab, famId, z, goc + new Vector3(s.posX, s.posY, 0f));
            if (a != null) WorldSaveManager.ApDuLieuVatNuoi(a, s);
        }
    }
}
