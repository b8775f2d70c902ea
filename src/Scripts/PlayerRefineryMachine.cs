/*
 * Runs a per-player refinery on the FishNet server. The owner puts chip items from the inventory
 * into it until it counts as repaired, sockets gems, queues recipe crafts that consume input
 * items, and later claims the finished items back into the inventory. Each client call is an
 * owner-only ServerRpc that parses PlayerStats.serverInventoryJson, edits the parsed copy, writes
 * it back, pushes it with TargetLoadInventory and then saves through PlayerStats.SaveToDatabase.
 * Update counts the synced crafting queue down and moves finished tasks into pendingOutputs,
 * merged by item name. State round-trips through SaveRefineryToJson and LoadRefineryFromJson, and
 * loading also replays the offline time against the queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;

/// <summary>
/// Expects PlayerStats, and optionally PlayerMiningManager, on the same GameObject; both are
/// fetched with GetComponent, and most server paths quietly do less when PlayerStats is missing.
/// </summary>
public class PlayerRefineryMachine : NetworkBehaviour
{
    // ==========================================
    // 1. CÂU HÌNH BẢNG & VẬT PHẨM
    // ==========================================
    [Header("Cơ sở dữ liệu Công thức (kéo thả thêm — KHÔNG bắt buộc)")]
    [Tooltip("Công thức đặt trong các thư mục Resources bên dưới thì TỰ NHẬN, không cần kéo.\nÔ này chỉ dùng khi muốn thêm công thức nằm ngoài mấy thư mục đó.")]
    public List<MachineRecipe> allRecipes = new List<MachineRecipe>();

    /// <summary>
    /// Each entry is passed as a folder path to Resources.LoadAll when the recipe list is first
    /// built; null or empty entries are skipped.
    /// </summary>
    [Tooltip("Thư mục CON trong Resources chứa file công thức. Bỏ file .asset vào là máy tự thấy.\n\nChỉ quét đúng mấy thư mục này chứ không quét cả Resources: quét hết thì Unity nạp luôn 600+ vật phẩm, thú cưng, ảnh động... vào bộ nhớ chỉ để lọc ra vài chục công thức.")]
    public string[] thuMucCongThuc = {
        "Gem_green",
        "Gem_yellow",
        "Gem_red",
        "Gem_rainbow",
        "Gem_blue"
    };

    /// <summary>
    /// Static, so the first instance that reads CongThuc builds the list from its own folder list
    /// and allRecipes, and every later instance reuses that same list; nothing here resets it.
    /// </summary>
    private static List<MachineRecipe> khoCongThuc;
    /// <summary>
    /// Builds the list lazily on first read. Folder scans come first and inspector entries follow,
    /// so the order is first-seen order, and FindRecipe returns the earliest name match.
    /// </summary>
    private List<MachineRecipe> CongThuc
    {
        get
        {
            if (khoCongThuc != null) return khoCongThuc;

            khoCongThuc = new List<MachineRecipe>();
            // Tracks recipes already added, so an asset found in two folders, or both scanned and
            // dragged in, appears in the list only once.
            var daCo = new HashSet<MachineRecipe>();

            // 1) Tự quét theo thư mục — bỏ file vào là thấy, không ai phải kéo ô nào.
            if (thuMucCongThuc != null)
            {
                foreach (string thuMuc in thuMucCongThuc)
                {
                    if (string.IsNullOrEmpty(thuMuc)) continue;
                    // Loads every MachineRecipe asset in that folder; a folder with no recipes
                    // adds nothing and the loop moves on.
                    MachineRecipe[] tim = Resources.LoadAll<MachineRecipe>(thuMuc);
                    if (tim == null) continue;
                    foreach (MachineRecipe r in tim)
                        if (r != null && daCo.Add(r)) khoCongThuc.Add(r);
                }
            }

            // 2) Cộng thêm mấy cái kéo tay bên trên.
            if (allRecipes != null)
                foreach (MachineRecipe r in allRecipes)
                    if (r != null && daCo.Add(r)) khoCongThuc.Add(r);

            // The logged count is after de-duplication, so it can be smaller than the folder hits
            // plus the hand-added entries.
            Debug.Log($"[Refinery] Nạp {khoCongThuc.Count} công thức " +
                      $"({(allRecipes != null ? allRecipes.Count : 0)} cái kéo tay).");
            return khoCongThuc;
        }
    }

    [Header("Cấu hình vật phẩm Sửa chữa")]
    public string chipItemName = "Chip Hỏng"; 
    /// <summary>
    /// Upper bound for contributedChips. Reaching it sets isRepaired, and contributions are trimmed
    /// so the stored total never goes past it.
    /// </summary>
    public int requiredChipsCount = 300;      

    [Header("Hao mòn Chip")]
    [Tooltip("Số Chip hao cho mỗi món, dùng khi công thức để chipCostPerItem = 0.")]
    [Min(0f)]
    public float defaultChipCostPerItem = 0.5f;

    [Tooltip("BẬT: hao chip theo LƯỢT chế tạo, trừ ngay lúc bấm nút (khuyên dùng).\nTẮT: quay về cách cũ - hao theo THỜI GIAN, 0.1 chip mỗi giây mỗi việc.\n\nCách cũ chỉ hợp với công thức vài giây: một công thức 1 giờ tốn 360 chip, trong khi máy chỉ chứa 300 - tức không bao giờ chế xong.")]
    public bool chargeChipsPerCraft = true;

    [Header("Ngọc Xanh Dương — phần thưởng thêm")]
    [Tooltip("Giảm thời gian chế tạo theo CẤP NGỌC XANH CAO NHẤT đang khảm.\n0.1 = nhanh hơn 10%. Không khảm ngọc xanh thì không giảm.")]
    [Range(0f, 0.9f)] public float giamGioCap1 = 0.1f;
    [Range(0f, 0.9f)] public float giamGioCap2 = 0.2f;
    [Range(0f, 0.9f)] public float giamGioCap3 = 0.3f;

    [Tooltip("CHỈ ngọc xanh CẤP 3: tỉ lệ mẻ hàng ra gấp đôi thành phẩm.\n0.1 = 10%. Quay số trên SERVER lúc mẻ hàng xong, mỗi mẻ một lần.")]
    [Range(0f, 1f)] public float tiLeNhanDoiCap3 = 0.1f;

    [Header("Trạng thái Cỗ máy")]
    public readonly SyncVar<int> contributedChips = new SyncVar<int>(0);
    public readonly SyncVar<bool> isRepaired = new SyncVar<bool>(false);
    /// <summary>
    /// Five socket entries after any load, indexed 0 to 4; an empty string means an empty socket,
    /// and entries hold gem item names.
    /// </summary>
    public readonly SyncList<string> gemSockets = new SyncList<string>();

    [Header("Danh sách Tiến trình Đang chế tạo")]
    public readonly SyncList<CraftingTask> craftingQueue = new SyncList<CraftingTask>();

    [Header("Danh sách Thành phẩm Chờ Thu hoạch")]
    public readonly SyncList<PendingOutput> pendingOutputs = new SyncList<PendingOutput>();

    [Header("Chạy bù khi offline")]
    [Tooltip("Số giờ offline tối đa được tính bù. Chặn trường hợp đồng hồ máy chủ bị sai làm người chơi bỗng nhận cả tháng tiến độ.")]
    public float maxOfflineHours = 24f;

    private PlayerStats stats;
    private float saveTimer = 0f;
    /// <summary>
    /// Update writes to the database at most once per this many seconds, and only when needSave has
    /// been set since the last write.
    /// </summary>
    private const float SAVE_INTERVAL = 30f; 
    private bool needSave = false; // Cờ đánh dấu cần ghi DB (tránh ghi liên tục làm treo Database)
    /// <summary>
    /// Fractional chips not yet subtracted in time-drain mode. Each drain removes its whole part,
    /// the value is saved, and it is clamped to 0..1 on load.
    /// </summary>
    private float chipDecayAccumulator = 0f;

    public override void Awake()
    {
        base.Awake();
        // Cached once; many server paths check it for null before using it for the owner name,
        // notifications or saving.
        stats = GetComponent<PlayerStats>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // LoadData only checks server state; the real state arrives later through
        // LoadRefineryFromJson.
        LoadData();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Saves on shutdown whether or not needSave is set, so progress since the last interval
        // save is written.
        SaveData();
    }

    private void Update()
    {
        // Only the server advances the queue; clients just see the synced lists change.
        if (!IsServerInitialized) return;
        // In time-drain mode an unrepaired machine is frozen; in per-craft mode the queue keeps
        // running because its chips were already paid.
        if (!isRepaired.Value && !chargeChipsPerCraft) return;

        int activeTasks = 0;
        bool anyFinished = false;

        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = craftingQueue.Count - 1; i >= 0; i--)
        {
            CraftingTask task = craftingQueue[i];
            if (task.remainingTime > 0)
            {
                task.remainingTime -= Time.deltaTime;
                if (task.remainingTime <= 0)
                {
                    task.remainingTime = 0;
                    AddOutputToPending(task);
                    craftingQueue.RemoveAt(i);
                    anyFinished = true;
                }
                else
                {
                    // Writes the decremented struct back, which also marks that SyncList entry
                    // dirty for clients.
                    craftingQueue[i] = task;
                    activeTasks++;
                }
            }
            else
            {
                // A task that was already at zero, for example one loaded with remainingTime 0, is
                // released on the next server frame.
                AddOutputToPending(task);
                craftingQueue.RemoveAt(i);
                anyFinished = true;
            }
        }

        if (!chargeChipsPerCraft && activeTasks > 0)
        {
            // Burns 0.1 chip per second per running task: with 2 tasks and a 0.02 s frame this
            // adds 0.004, so one chip is subtracted about every 250 frames.
            chipDecayAccumulator += (Time.deltaTime * 0.1f) * activeTasks;
            if (chipDecayAccumulator >= 1f)
            {
                // Only whole chips leave contributedChips; the fraction stays in the accumulator
                // for later frames.
                int drained = Mathf.FloorToInt(chipDecayAccumulator);
                chipDecayAccumulator -= drained;

                contributedChips.Value = Mathf.Max(0, contributedChips.Value - drained);

                // Running out unrepairs the machine, so this mode's early return in Update stops
                // the queue from the next frame until chips are added again.
                if (contributedChips.Value <= 0)
                {
                    isRepaired.Value = false;
                    contributedChips.Value = 0;
                    chipDecayAccumulator = 0f;

                    string ownerName = stats != null ? stats.playerName.Value : "?";
                    Debug.LogWarning($"[Refinery Server] Cỗ máy của '{ownerName}' đã hết sạch Chip và bị HỎNG!");

                    if (stats != null && Owner != null && Owner.IsValid)
                        stats.TargetNotifyClient(Owner, "Cỗ máy đã hết sạch Chip và ngừng hoạt động!\nHãy nạp thêm Chip Hỏng để chạy tiếp.");
                }
                // Reuses the save flag, so a chip drain gets persisted at the next interval even
                // when no task finished.
                anyFinished = true;
            }
        }

        if (anyFinished) needSave = true;

        // The timer runs every frame; when it passes the interval it resets even if there was
        // nothing to save.
        saveTimer += Time.deltaTime;
        if (saveTimer >= SAVE_INTERVAL)
        {
            saveTimer = 0f;
            if (needSave)
            {
                needSave = false;
                SaveData();
            }
        }
    }

    // ==========================================
    // CHẠY BÙ KHI OFFLINE
    // ==========================================
    // Chế tạo vẫn CHẠY khi offline: lúc nạp lại dữ liệu, thời gian đã trôi
    // (tối đa maxOfflineHours) được trừ vào hàng đợi.
    // Chế độ hao chip theo thời gian thì vẫn hao chip trong khoảng offline đó.

    private static double NowUnix()
    {
        // Seconds since the Unix epoch in UTC as a double; this timestamp is saved and later
        // compared on load.
        return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    [Server]
    private void SimulateOfflineProgress(double lastActiveUnix)
    {
        double now = NowUnix();
        if (lastActiveUnix <= 0) return;                       // chưa từng lưu mốc thì thôi
        if (craftingQueue.Count == 0) return;

        // Máy hỏng hoặc hết chip thì không có gì nhận bù.
        if (!isRepaired.Value && !chargeChipsPerCraft) return;

        double elapsed = now - lastActiveUnix;
        // Gaps of one second or less are ignored, so a quick reconnect does not touch the queue or
        // set needSave.
        if (elapsed <= 1) return;                              // chạm mạng trong vài giây, bỏ qua, đỡ ghi DB

        // Example: 24 hours gives a cap of 86400 seconds, so a gap of three days is replayed as
        // exactly one day.
        double maxSeconds = Mathf.Max(0f, maxOfflineHours) * 3600.0;
        if (elapsed > maxSeconds) elapsed = maxSeconds;

        Debug.Log($"[Refinery] Chạy bù {elapsed / 60.0:F1} phút offline cho " +
                  $"'{(stats != null ? stats.playerName.Value : "?")}' " +
                  $"({craftingQueue.Count} việc đang chờ, {contributedChips.Value} chip).");

        int done = 0;

        // In per-craft mode the chips were paid up front, so the whole gap can be applied in one
        // pass.
        if (chargeChipsPerCraft)
        {
            // Chip đã trừ trọn lúc bấm chế, nên chỉ cần trừ thời gian.
            for (int i = craftingQueue.Count - 1; i >= 0; i--)
            {
                CraftingTask t = craftingQueue[i];
                // Every task counts down in parallel, so each one loses the full elapsed time
                // rather than sharing it with the others.
                t.remainingTime -= (float)elapsed;
                if (t.remainingTime <= 0f)
                {
                    t.remainingTime = 0f;
                    AddOutputToPending(t);
                    craftingQueue.RemoveAt(i);
                    done++;
                }
                else craftingQueue[i] = t;
            }
        }
        else
        {
            // Cách cũ: hao theo thời gian. Phải mô phỏng từng đoạn, vì tốc độ hao
            // đổi theo số việc đang chế, và một việc xong sẽ nhả bớt việc còn lại.
            int guard = 0;
            // Time-drain mode advances in segments that end at the first finish, the point where
            // chips run out, or the end of the gap. The guard stops the loop after 500 segments.
            while (elapsed > 0 && craftingQueue.Count > 0 && guard++ < 500)
            {
                int n = craftingQueue.Count;

                // The shortest remaining time marks the next moment the task count, and with it
                // the burn rate, will change.
                double shortest = double.MaxValue;
                for (int i = 0; i < craftingQueue.Count; i++)
                {
                    double r = craftingQueue[i].remainingTime;
                    if (r < shortest) shortest = r;
                }
                if (shortest < 0) shortest = 0;

                // Rate and time left follow Update's rule: with 3 tasks the rate is 0.3 chip/s,
                // and 30 chips plus 0.5 pending gives about 101.7 seconds until the chips are
                // gone.
                double burnRate = 0.1 * n;                     // chip mỗi giây
                double carry    = contributedChips.Value + chipDecayAccumulator;
                double force    = burnRate > 0 ? carry / burnRate : double.MaxValue;

                // Taking the smallest of the three bounds keeps the burn rate constant inside the
                // segment.
                double seg = Math.Min(elapsed, Math.Min(shortest, force));
                // A zero-length segment, for a task already at zero, is bumped to a tiny step so
                // that task is released and the loop still moves on.
                if (seg <= 0) seg = 0.0001;

                // Same whole-chip draining as Update, done once for the whole segment.
                chipDecayAccumulator += (float)(seg * burnRate);
                if (chipDecayAccumulator >= 1f)
                {
                    int drained = Mathf.FloorToInt(chipDecayAccumulator);
                    chipDecayAccumulator -= drained;
                    contributedChips.Value = Mathf.Max(0, contributedChips.Value - drained);
                }

                // Finished tasks go to pendingOutputs in the same way as in Update; the others are
                // written back with the segment subtracted.
                for (int i = craftingQueue.Count - 1; i >= 0; i--)
                {
                    CraftingTask t = craftingQueue[i];
                    t.remainingTime -= (float)seg;
                    if (t.remainingTime <= 0f)
                    {
                        t.remainingTime = 0f;
                        AddOutputToPending(t);
                        craftingQueue.RemoveAt(i);
                        done++;
                    }
                    else craftingQueue[i] = t;
                }

                elapsed -= seg;

                // Once chips reach zero the machine unrepairs and the loop stops, leaving the
                // remaining tasks paused with the time they had left.
                if (contributedChips.Value <= 0)
                {
                    contributedChips.Value = 0;
                    chipDecayAccumulator = 0f;
                    isRepaired.Value = false;
                    Debug.Log("[Refinery] Máy hết chip trong lúc offline, các việc còn lại tạm dừng.");
                    break;
                }
            }
        }

        // Marks the state for the next interval save instead of writing straight away.
        if (done > 0)
        {
            Debug.Log($"[Refinery] Hoàn thành {done} việc trong lúc offline. " +
                      $"Còn {craftingQueue.Count} việc, {pendingOutputs.Count} thành phẩm chờ nhận.");
            needSave = true;
        }
    }

    [Server]
    private void AddOutputToPending(CraftingTask task)
    {
        MachineRecipe rec = FindRecipe(task.recipeName);
        if (rec != null && rec.outputItem != null)
        {
            string outName = rec.outputItem.itemName;
            // Per-run output times runs in the batch: a recipe giving 2 per run with a batch of 5
            // yields 10.
            int outAmount = rec.outputAmount * task.amount;

            // MERGE trên server: Cộng dồn trực tiếp vào vật phẩm chờ nếu đã tồn tại
            bool bonusFired = false;

            // Ngọc Xanh Dương Cấp 3 — SERVER quay số, mỗi mẻ đúng một lần.
            if (GetMaxBlueGemLevel() >= 3 && tiLeNhanDoiCap3 > 0f
                && UnityEngine.Random.value < tiLeNhanDoiCap3)
            {
                // Doubles the whole batch, so 10 becomes 20. The roll uses the gems socketed when
                // the task finishes, not when it started.
                outAmount *= 2;
                bonusFired = true;
            }

            // The message goes only to an active owner connection; the bonus is applied either
            // way.
            if (bonusFired && stats != null && stats.Owner != null && stats.Owner.IsActive)
                stats.TargetNotifyClient(stats.Owner,
                    $"Ngọc Xanh Dương Cấp 3 phát huy! Mẻ {outName} ra GẤP ĐÔI: {outAmount} món.");

            // Matches item names case-insensitively, so the same item under different
            // capitalisation still lands in one entry.
            int existingIndex = -1;
            for (int i = 0; i < pendingOutputs.Count; i++)
            {
                if (pendingOutputs[i].itemName.Equals(outName, StringComparison.OrdinalIgnoreCase))
                {
                    existingIndex = i;
                    break;
                }
            }

            if (existingIndex != -1)
            {
                // PendingOutput is a struct, so the summed copy must be stored back by index for
                // the SyncList to change.
                PendingOutput existing = pendingOutputs[existingIndex];
                existing.amount += outAmount;
                pendingOutputs[existingIndex] = existing;
            }
            else
            {
                // A new output name takes a new entry, which counts toward the slot cap checked in
                // CmdStartCraft.
                PendingOutput po = new PendingOutput
                {
                    itemName = outName,
                    amount = outAmount
                };
                pendingOutputs.Add(po);
            }
        }
    }

    // ==========================================
    // LƯU & TẢI JSON (FISHNET SERVER-AUTHORITATIVE)
    // ==========================================
    // Ghi DB đi qua PlayerStats.SaveToDatabase.

    [Server]
    public void SaveData()
    {
        // Does nothing before server start or without a PlayerStats; the write itself goes through
        // PlayerStats.SaveToDatabase.
        if (!IsServerInitialized) return;
        if (stats != null)
        {
            stats.SaveToDatabase();
        }
    }

    [Server]
    private void LoadData()
    {
        // Kept as the load hook called from OnStartServer; the state is filled in by
        // LoadRefineryFromJson.
        if (!IsServerInitialized) return;
        // Dữ liệu được nạp qua LoadRefineryFromJson.
    }

    // Tuần tự hóa trạng thái Máy Tinh Luyện ra chuỗi JSON lưu SQL
    public string SaveRefineryToJson()
    {
        // Copies the synced lists into plain lists on a Serializable class, because JsonUtility
        // writes public fields of such classes.
        RefinerySaveData data = new RefinerySaveData();
        data.contributedChips = contributedChips.Value;
        data.isRepaired = isRepaired.Value;
        data.chipDecayAccumulator = chipDecayAccumulator;
        // Stamps the save time; LoadRefineryFromJson passes it to SimulateOfflineProgress to work
        // out the time spent offline.
        data.lastActiveUnixTime = NowUnix();

        data.gemSockets = new List<string>();
        for (int i = 0; i < gemSockets.Count; i++)
        {
            data.gemSockets.Add(gemSockets[i]);
        }

        data.craftingQueue = new List<CraftingTask>();
        for (int i = 0; i < craftingQueue.Count; i++)
        {
            data.craftingQueue.Add(craftingQueue[i]);
        }

        data.pendingOutputs = new List<PendingOutput>();
        for (int i = 0; i < pendingOutputs.Count; i++)
        {
            data.pendingOutputs.Add(pendingOutputs[i]);
        }

        // Lưu danh sách ô mỏ đã đập từ PlayerMiningManager
        PlayerMiningManager miningMgr = GetComponent<PlayerMiningManager>();
        if (miningMgr != null)
        {
            // Mining state is carried in the same JSON; without a PlayerMiningManager these fields
            // keep their defaults.
            data.minedSlots = new List<int>(miningMgr.minedSlots);
            data.nextGlobalResetTime = miningMgr.nextGlobalResetTime.Value;
        }

        // Returns the whole machine state as one JSON string for the caller to store.
        return JsonUtility.ToJson(data);
    }

    // Phục hồi trạng thái Máy Tinh Luyện từ chuỗi JSON lưu SQL
    public void LoadRefineryFromJson(string json)
    {
        // 1. DỌN DẸP DỮ LIỆU (tránh nhân đôi khi nạp lại)
        gemSockets.Clear();
        // Clearing first means a second load replaces the state instead of appending to lists that
        // are already filled.
        craftingQueue.Clear();
        pendingOutputs.Clear();
        // Resets the fraction so a blank or failed load starts with no pending drain.
        chipDecayAccumulator = 0f;

        // 2. KHỞI TẠO MẢNG NGỌC RỖNG (Đảm bảo luôn đủ 5 ô khảm)
        if (string.IsNullOrEmpty(json) || json == "{}" || json == "[]")
        {
            // Blank or empty-container JSON gives a fresh, unrepaired machine with five empty
            // sockets, and no offline time is replayed.
            contributedChips.Value = 0;
            isRepaired.Value = false;
            for (int i = 0; i < 5; i++)
            {
                gemSockets.Add("");
            }
            return;
        }

        try
        {
            // JsonUtility maps fields by name; fields missing from older saves keep the defaults
            // set in RefinerySaveData.
            RefinerySaveData data = JsonUtility.FromJson<RefinerySaveData>(json);
            if (data != null)
            {
                contributedChips.Value = data.contributedChips;
                isRepaired.Value = data.isRepaired;
                // Clamped so a stored value outside 0..1 cannot drain extra chips or turn
                // negative.
                chipDecayAccumulator = Mathf.Clamp(data.chipDecayAccumulator, 0f, 1f);

                // Nạp danh sách ngọc thực tế
                if (data.gemSockets != null)
                {
                    foreach (string g in data.gemSockets) gemSockets.Add(g);
                }
                // Bù đắp chỗ trống nếu file cũ chưa đủ 5 ô ngọc
                while (gemSockets.Count < 5) gemSockets.Add("");

                if (data.craftingQueue != null)
                {
                    // The queue and outputs must be back in place before SimulateOfflineProgress
                    // runs at the end of this block, since it advances these lists.
                    foreach (CraftingTask t in data.craftingQueue) craftingQueue.Add(t);
                }

                if (data.pendingOutputs != null)
                {
                    foreach (PendingOutput po in data.pendingOutputs) pendingOutputs.Add(po);
                }

                // Phục hồi trạng thái các ô mỏ đã đập
                PlayerMiningManager miningMgr = GetComponent<PlayerMiningManager>();
                if (miningMgr != null)
                {
                    miningMgr.minedSlots.Clear();
                    if (data.minedSlots != null)
                    {
                        foreach (int slot in data.minedSlots) miningMgr.minedSlots.Add(slot);
                    }
                    // Restores the mining reset time through its SyncVar, so clients see it as
                    // well.
                    miningMgr.nextGlobalResetTime.Value = data.nextGlobalResetTime;
                }

                // Hàng đợi được tính bù theo đúng thời gian đã trôi, rồi máy tiếp tục chạy.
                SimulateOfflineProgress(data.lastActiveUnixTime);
            }
        }
        catch (Exception e)
        {
            // A parse error is logged and five empty sockets are appended; no offline time is
            // replayed on this path.
            Debug.LogError($"[Refinery Load] Lỗi tải dữ liệu JSON: {e.Message}");
            for (int i = 0; i < 5; i++) gemSockets.Add("");
        }
    }

    // ==========================================
    // 6. HỆ THỐNG KHẢM NGỌC & ĐÁY NÂNG CẤP
    // ==========================================
    public int GetMaxBlueGemLevel()
    {
        // Scans every socket, locked or not, and returns the highest gemLevel among Gem_Blue
        // items, or 0 when none is socketed.
        int maxLevel = 0;
        for (int i = 0; i < gemSockets.Count; i++)
        {
            if (!string.IsNullOrEmpty(gemSockets[i]))
            {
                ItemData data = FindItemDataLocal(gemSockets[i]);
                if (data != null && data.category == ItemData.ItemCategory.Gem_Blue)
                {
                    maxLevel = Mathf.Max(maxLevel, data.gemLevel);
                }
            }
        }
        return maxLevel;
    }

    public bool IsSocketUnlocked(int index)
    {
        // Sockets 0 and 1 are always open; sockets 2, 3 and 4 open at top blue gem levels 1, 2 and
        // 3; any other index is rejected.
        if (index < 0 || index >= 5) return false;
        // Ô 0, 1 Ống Đồng & Đồng Đỏ luôn mở
        if (index == 0 || index == 1) return true;
        
        int blueLevel = GetMaxBlueGemLevel();
        if (index == 2) return blueLevel >= 1; // Ống Đen
        if (index == 3) return blueLevel >= 2; // Ống Bạc
        if (index == 4) return blueLevel >= 3; // Ống Vàng
        return false;
    }

    public int GetMaxOutputSlots()
    {
        int blueLevel = GetMaxBlueGemLevel();
        // Caps running tasks plus pending outputs in CmdStartCraft: 1 with no blue gem, 3 at level
        // 1, 5 at level 2, and 10 above that.
        if (blueLevel <= 0) return 1;     // Đồng: 1 mẻ chờ
        if (blueLevel == 1) return 3;     // Cấp 1: 3 mẻ chờ
        if (blueLevel == 2) return 5;     // Cấp 2: 5 mẻ chờ
        return 10;                        // Cấp 3: 10 mẻ chờ
    }

    // Tốc độ chế = 1 / hệ số.
    // Trả về hệ số NHÂN THỜI GIAN (0.7 = nhanh hơn 30%), tra từ cấp ngọc xanh cao nhất.
    public float GetCraftTimeMultiplier()
    {
        // Example: a level 2 top gem with giamGioCap2 at 0.2 gives 0.8, so a 300 s craft takes 240
        // s.
        int level = GetMaxBlueGemLevel();
        float cat = level >= 3 ? giamGioCap3
                  : level == 2 ? giamGioCap2
                  : level == 1 ? giamGioCap1
                  : 0f;
        // The clamp keeps the factor between 0.05 and 1, so the time cut never goes past 95% and
        // never adds time.
        return Mathf.Clamp(1f - cat, 0.05f, 1f);
    }

    public int GetMaxBatchSize()
    {
        int blueLevel = GetMaxBlueGemLevel();
        // Level 0 keeps the base of 2, and levels 1, 2 and 3 allow 5, 10 and 20; CmdStartCraft
        // clamps the requested count to this size.
        int size = 2; // Đồng
        if (blueLevel == 1) size = 5;
        else if (blueLevel == 2) size = 10;
        else if (blueLevel == 3) size = 20;
        return size;
    }

    // ==========================================
    // TRỤC XUẤT NGỌC QUÁ KHẢ NĂNG & DỌN BALO (AN TOÀN)
    // ==========================================
    [Server]
    private void EvictLockedSockets(NetworkConnection conn)
    {
        // Runs after a socket change. Any gem sitting in socket 2, 3 or 4 whose lock now applies
        // is cleared from the machine and added to the owner's inventory JSON, which is then
        // pushed to the client.
        if (!IsServerInitialized) return;
        List<string> evictedGems = new List<string>();

        // Ô 2..4 mà bị khóa -> Ép tống ngọc ra
        for (int i = 2; i < 5; i++)
        {
            // Only sockets 2 to 4 can lock, and the socket-count check covers a sockets list
            // shorter than five.
            if (i < gemSockets.Count && !IsSocketUnlocked(i) && !string.IsNullOrEmpty(gemSockets[i]))
            {
                evictedGems.Add(gemSockets[i]);
                gemSockets[i] = ""; 
            }
        }

        // When nothing was ejected, the inventory is left untouched and not re-sent.
        if (evictedGems.Count > 0 && stats != null)
        {
            InventorySaveData inv = null;
            if (!string.IsNullOrEmpty(stats.serverInventoryJson))
            {
                try { inv = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson); }
                catch (Exception e) { Debug.LogError($"[Refinery Evict] Lỗi giải mã: {e.Message}"); }
            }
            if (inv == null)
            {
                // An unreadable or empty inventory is treated as an empty one with 30 slots, and
                // it is then saved over the stored JSON.
                inv = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };
            }

            foreach (string gemName in evictedGems)
            {
                var data = FindItemDataLocal(gemName);
                if (data == null) continue;

                bool stacked = false;
                if (data.isStackable)
                {
                    // A maxStack of zero or less is treated as 99 for stacking.
                    int maxS = data.maxStack > 0 ? data.maxStack : 99;
                    foreach (var item in inv.items)
                    {
                        if (item != null && item.itemName.Equals(gemName, StringComparison.OrdinalIgnoreCase) && item.amount + 1 <= maxS)
                        {
                            item.amount += 1; stacked = true; break;
                        }
                    }
                }
                // A gem with no stack that has room gets a new entry; gems with unknown item data
                // were skipped above.
                if (!stacked)
                {
                    InventoryItemData newSlot = new InventoryItemData { itemName = gemName, amount = 1 };
                    inv.items.Add(newSlot);
                }
            }

            // Writes the updated inventory to PlayerStats and sends it to the calling connection.
            stats.serverInventoryJson = JsonUtility.ToJson(inv);
            stats.TargetLoadInventory(conn, stats.serverInventoryJson);
        }
    }

    // ==========================================
    // 7. ĐIỀU KHIỂN VÀ LƯU LẠI JSON VÀO SQL (SYNC DATA DIRECTLY)
    // ==========================================
    [ServerRpc(RequireOwnership = true)]
    public void CmdContributeChips(int amount, NetworkConnection conn = null)
    {
        // FishNet fills conn with the caller's connection; the owner's PlayerStats is looked up
        // from it, not taken from this object.
        PlayerStats ownerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        // Rejects unknown callers and zero or negative amounts before touching the inventory.
        if (ownerStats == null || amount <= 0) return;

        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(ownerStats.serverInventoryJson))
        {
            try
            {
                inv = JsonUtility.FromJson<InventorySaveData>(ownerStats.serverInventoryJson);
            }
            catch (Exception e)
            {
                Debug.LogError($"[Refinery Server] Lỗi giải mã hành trang JSON: {e.Message}");
            }
        }
        if (inv == null)
        {
            inv = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };
        }

        // Sums chip items across all stacks, matching the name case-insensitively.
        int totalChips = 0;
        foreach (var item in inv.items)
        {
            if (item != null && item.itemName.Equals(chipItemName, StringComparison.OrdinalIgnoreCase))
            {
                totalChips += item.amount;
            }
        }

        // The inventory is checked against the full requested amount, before it is trimmed to the
        // room left in the machine.
        if (totalChips < amount)
        {
            ownerStats.TargetNotifyClient(conn, "Không đủ Chip Hỏng trong balo để nạp!");
            return;
        }

        // Example: a cap of 300 with 250 already in, and a request of 100, takes only 50 from the
        // inventory; a full machine takes 0.
        amount = Mathf.Min(amount, Mathf.Max(0, requiredChipsCount - contributedChips.Value));
        int remainingToDeduct = amount;
        // Deducts from the last stack backwards, removing stacks that empty out and shrinking the
        // one that covers the remainder.
        for (int i = inv.items.Count - 1; i >= 0; i--)
        {
            var item = inv.items[i];
            if (item != null && item.itemName.Equals(chipItemName, StringComparison.OrdinalIgnoreCase))
            {
                if (item.amount <= remainingToDeduct)
                {
                    remainingToDeduct -= item.amount;
                    inv.items.RemoveAt(i);
                }
                else
                {
                    item.amount -= remainingToDeduct;
                    remainingToDeduct = 0;
                    break;
                }
            }
        }

        // The edited copy becomes the server's inventory, and the client reloads it.
        ownerStats.serverInventoryJson = JsonUtility.ToJson(inv);
        ownerStats.TargetLoadInventory(conn, ownerStats.serverInventoryJson);

        // The sum is capped again, so contributedChips never goes past requiredChipsCount.
        contributedChips.Value = Mathf.Min(requiredChipsCount, contributedChips.Value + amount);

        if (contributedChips.Value >= requiredChipsCount)
        {
            isRepaired.Value = true;
        }

        // Saves immediately rather than waiting for the interval, because the inventory has
        // already changed.
        SaveData();
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdSocketGem(int socketIndex, string gemName, NetworkConnection conn = null)
    {
        // Sockets cannot be changed until the machine is repaired.
        PlayerStats ownerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ownerStats == null || !isRepaired.Value) return;

        // IsSocketUnlocked also rejects indexes outside 0..4.
        if (!IsSocketUnlocked(socketIndex))
        {
            ownerStats.TargetNotifyClient(conn, "Ô khảm này đang bị khóa!");
            return;
        }

        // The second range check covers a sockets list shorter than five; an occupied socket must
        // be emptied first.
        if (socketIndex < 0 || socketIndex >= gemSockets.Count || !string.IsNullOrEmpty(gemSockets[socketIndex]))
        {
            ownerStats.TargetNotifyClient(conn, "Ô khảm không hợp lệ hoặc đã có ngọc!");
            return;
        }

        // Only items whose category is one of the five gem colours can be socketed.
        ItemData gemData = FindItemDataLocal(gemName);
        if (gemData == null || !IsGemCategory(gemData.category))
        {
            ownerStats.TargetNotifyClient(conn, $"Vật phẩm '{gemName}' không phải ngọc hợp lệ!");
            return;
        }

        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(ownerStats.serverInventoryJson))
        {
            try { inv = JsonUtility.FromJson<InventorySaveData>(ownerStats.serverInventoryJson); }
            catch (Exception e) { Debug.LogError($"[Refinery Server] Lỗi giải mã hành trang JSON: {e.Message}"); }
        }
        if (inv == null) inv = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };

        // Takes the first stack with the gem name that holds at least one.
        int gemSlotIndex = -1;
        for (int i = 0; i < inv.items.Count; i++)
        {
            var item = inv.items[i];
            if (item != null && item.itemName.Equals(gemName, StringComparison.OrdinalIgnoreCase) && item.amount >= 1)
            {
                gemSlotIndex = i;
                break;
            }
        }
        if (gemSlotIndex == -1)
        {
            ownerStats.TargetNotifyClient(conn, $"Không tìm thấy ngọc {gemName} trong balo!");
            return;
        }

        // Removes one gem, and drops the stack entry when it reaches zero.
        InventoryItemData gemItem = inv.items[gemSlotIndex];
        gemItem.amount -= 1;
        if (gemItem.amount <= 0)
        {
            inv.items.RemoveAt(gemSlotIndex);
        }

        ownerStats.serverInventoryJson = JsonUtility.ToJson(inv);
        ownerStats.TargetLoadInventory(conn, ownerStats.serverInventoryJson);

        // The socket is filled only after the inventory has been updated and sent.
        gemSockets[socketIndex] = gemName;

        // Re-checks locks after the change, since the socketed gem may change the top blue level.
        EvictLockedSockets(conn);
        SaveData();
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdUnsocketGem(int socketIndex, NetworkConnection conn = null)
    {
        // Returns a socketed gem to the owner's inventory; it needs a repaired machine and a
        // non-empty socket.
        PlayerStats ownerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ownerStats == null || !isRepaired.Value) return;

        if (socketIndex < 0 || socketIndex >= gemSockets.Count || string.IsNullOrEmpty(gemSockets[socketIndex]))
        {
            ownerStats.TargetNotifyClient(conn, "Ô khảm trống rỗng!");
            return;
        }

        string gemName = gemSockets[socketIndex];
        ItemData gemData = FindItemDataLocal(gemName);
        // When the item data cannot be found, the call ends silently and the gem stays in its
        // socket.
        if (gemData == null) return;

        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(ownerStats.serverInventoryJson))
        {
            try { inv = JsonUtility.FromJson<InventorySaveData>(ownerStats.serverInventoryJson); }
            catch (Exception e) { Debug.LogError($"[Refinery Server] Lỗi giải mã hành trang JSON: {e.Message}"); }
        }
        if (inv == null) inv = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };

        // Checks for room before clearing the socket, so a full inventory leaves the gem where it
        // is instead of losing it.
        bool canStack = false;
        if (gemData.isStackable)
        {
            int maxS = gemData.maxStack > 0 ? gemData.maxStack : 99;
            foreach (var item in inv.items)
            {
                if (item != null && item.itemName.Equals(gemName, StringComparison.OrdinalIgnoreCase) && item.amount + 1 <= maxS)
                {
                    canStack = true; break;
                }
            }
        }
        // A gem that cannot join an existing stack needs a free slot below unlockedSlots.
        if (!canStack && inv.items.Count >= inv.unlockedSlots)
        {
            ownerStats.TargetNotifyClient(conn, "Hành trang đầy! Hãy dọn chỗ trống trước khi tháo ngọc.");
            return;
        }

        // Clearing this socket can lower the top blue level, which EvictLockedSockets acts on
        // below.
        gemSockets[socketIndex] = "";

        // Repeats the stack search to place the gem; it matches the earlier check because nothing
        // changed in between.
        bool stacked = false;
        if (gemData.isStackable)
        {
            int maxS = gemData.maxStack > 0 ? gemData.maxStack : 99;
            foreach (var item in inv.items)
            {
                if (item != null && item.itemName.Equals(gemName, StringComparison.OrdinalIgnoreCase) && item.amount + 1 <= maxS)
                {
                    item.amount += 1; stacked = true; break;
                }
            }
        }
        if (!stacked)
        {
            InventoryItemData newSlot = new InventoryItemData { itemName = gemName, amount = 1 };
            inv.items.Add(newSlot);
        }

        ownerStats.serverInventoryJson = JsonUtility.ToJson(inv);
        ownerStats.TargetLoadInventory(conn, ownerStats.serverInventoryJson);

        // Example: removing the only level 3 blue gem locks socket 4, so a gem held there is sent
        // back to the inventory too.
        EvictLockedSockets(conn);
        SaveData();
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdStartCraft(string recipeName, int craftCount, NetworkConnection conn = null)
    {
        // Every check comes before any change; input items are deducted first and chips charged
        // after, so a rejected call costs nothing.
        PlayerStats ownerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ownerStats == null || !isRepaired.Value) return;

        // Running tasks and unclaimed outputs share one cap from GetMaxOutputSlots.
        if (craftingQueue.Count + pendingOutputs.Count >= GetMaxOutputSlots())
        {
            ownerStats.TargetNotifyClient(conn, "Hàng chờ chế tạo và thành phẩm đã đạt giới hạn tối đa!");
            return;
        }

        MachineRecipe rec = FindRecipe(recipeName);
        if (rec == null || rec.inputItem == null)
        {
            ownerStats.TargetNotifyClient(conn, "Không tìm thấy công thức này!");
            return;
        }

        if (!CanCraftRecipe(rec))
        {
            ownerStats.TargetNotifyClient(conn, "Bạn chưa khảm loại ngọc hoặc cấp ngọc yêu cầu!");
            return;
        }

        int maxBatch = GetMaxBatchSize();
        // Clamps the requested count: 0 or negative becomes 1, and anything above the batch size
        // is cut down to it.
        int actualCount = Mathf.Clamp(craftCount, 1, maxBatch);
        int totalInputNeeded = rec.inputAmount * actualCount;

        // HAO CHIP THEO LƯỢT.
        // Kiểm tra & trừ ngay tại đây thay vì cứ 0.1 chip mỗi giây. Cách theo
        // thời gian vô lý với công thức dài: một việc mất 30 phút sẽ kéo mất
        // 180 chip, gần bằng cả cái máy chứa được (requiredChipsCount = 300).
        int chipToCharge = 0;
        if (chargeChipsPerCraft)
        {
            // The cost is based on the clamped count, so it matches what is actually queued.
            chipToCharge = GetChipCostForCraft(rec, actualCount);
            if (contributedChips.Value < chipToCharge)
            {
                ownerStats.TargetNotifyClient(conn,
                    $"Máy không đủ Chip cho lượt này!\n" +
                    $"Cần {chipToCharge} Chip, máy đang có {contributedChips.Value}.");
                return;
            }
        }

        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(ownerStats.serverInventoryJson))
        {
            try { inv = JsonUtility.FromJson<InventorySaveData>(ownerStats.serverInventoryJson); }
            catch (Exception e) { Debug.LogError($"[Refinery Server] Lỗi giải mã hành trang JSON: {e.Message}"); }
        }
        if (inv == null) inv = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };

        // Totals the input item across all stacks, matching the name case-insensitively.
        int totalInputAvailable = 0;
        foreach (var item in inv.items)
        {
            if (item != null && item.itemName.Equals(rec.inputItem.itemName, StringComparison.OrdinalIgnoreCase))
            {
                totalInputAvailable += item.amount;
            }
        }

        if (totalInputAvailable < totalInputNeeded)
        {
            ownerStats.TargetNotifyClient(conn, $"Không đủ nguyên liệu '{rec.inputItem.itemName}' để chế tạo (Cần {totalInputNeeded}, có {totalInputAvailable})!");
            return;
        }

        int remainingToDeduct = totalInputNeeded;
        // Deducts backwards through the stacks, like CmdContributeChips, removing stacks that
        // empty out.
        for (int i = inv.items.Count - 1; i >= 0; i--)
        {
            var item = inv.items[i];
            if (item != null && item.itemName.Equals(rec.inputItem.itemName, StringComparison.OrdinalIgnoreCase))
            {
                if (item.amount <= remainingToDeduct)
                {
                    remainingToDeduct -= item.amount;
                    inv.items.RemoveAt(i);
                }
                else
                {
                    item.amount -= remainingToDeduct;
                    remainingToDeduct = 0;
                    break;
                }
            }
        }

        ownerStats.serverInventoryJson = JsonUtility.ToJson(inv);
        ownerStats.TargetLoadInventory(conn, ownerStats.serverInventoryJson);

        // Trừ chip sau khi đã chắc chắn đủ nguyên liệu, để bấm nhầm mà không đủ
        // đồ thì không mất chip một cách vô lý.
        if (chargeChipsPerCraft && chipToCharge > 0)
        {
            // When the charge uses the last chip, the machine unrepairs; tasks already queued
            // still finish in per-craft mode.
            contributedChips.Value = Mathf.Max(0, contributedChips.Value - chipToCharge);
            if (contributedChips.Value <= 0)
            {
                isRepaired.Value = false;
                ownerStats.TargetNotifyClient(conn,
                    "Cỗ máy đã dùng hết Chip! Việc đang chạy vẫn hoàn thành, " +
                    "nhưng cần nạp thêm Chip mới chế tạo tiếp được.");
            }
        }

        // Example: 60 s per run, 5 runs, and a multiplier of 0.8 gives 240 s; the result is kept
        // at 0.1 s or more.
        float oneRunTime = rec.craftTimeSeconds * actualCount;
        float calculatedTime = Mathf.Max(0.1f, oneRunTime * GetCraftTimeMultiplier());

        // Stores the name as sent by the client; FindRecipe ignores case, so the recipe is still
        // found when the task finishes.
        CraftingTask newTask = new CraftingTask
        {
            recipeName = recipeName,
            amount = actualCount,
            remainingTime = calculatedTime,
            maxTime = calculatedTime
        };

        // New tasks go to the end of the list and count down in parallel with the others.
        craftingQueue.Add(newTask);

        SaveData();
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdClaimOutput(int index, NetworkConnection conn = null)
    {
        // Claims one pending entry by index, all or nothing; unknown item data ends the call
        // silently.
        PlayerStats ownerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ownerStats == null || index < 0 || index >= pendingOutputs.Count) return;

        PendingOutput claimedOut = pendingOutputs[index];
        ItemData claimedData = FindItemDataLocal(claimedOut.itemName);
        if (claimedData == null) return;

        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(ownerStats.serverInventoryJson))
        {
            try { inv = JsonUtility.FromJson<InventorySaveData>(ownerStats.serverInventoryJson); }
            catch (Exception e) { Debug.LogError($"[Refinery Server] Lỗi giải mã hành trang JSON: {e.Message}"); }
        }
        if (inv == null) inv = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };

        // Non-stackable items take one slot each; stackable ones use maxStack, or 99 when that is
        // unset.
        int maxStackSize = claimedData.isStackable ? (claimedData.maxStack > 0 ? claimedData.maxStack : 99) : 1;
        // An unlockedSlots value of zero or less is treated as 30 slots.
        int capacity = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;

        int leftoverAmount = claimedOut.amount;

        // Ưu tiên gộp vào stack cùng tên còn chỗ trống trước
        // MERGE THEO ITEMNAME và chỉ gộp nếu item không có instanceId (không phải equipment)
        if (claimedData.isStackable)
        {
            foreach (var item in inv.items)
            {
                if (leftoverAmount <= 0) break;
                // Merges only into stacks without an instanceId and stops as soon as everything
                // has a place.
                if (item != null && item.itemName.Equals(claimedOut.itemName, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(item.instanceId))
                {
                    int spaceInStack = maxStackSize - item.amount;
                    if (spaceInStack > 0)
                    {
                        int merged = Mathf.Min(spaceInStack, leftoverAmount);
                        item.amount += merged;
                        leftoverAmount -= merged;
                    }
                }
            }
        }

        // Example: 250 items left with a stack size of 99 need ceil(2.53) = 3 new slots.
        int slotsNeeded = leftoverAmount > 0 ? Mathf.CeilToInt((float)leftoverAmount / maxStackSize) : 0;
        int availableSlots = capacity - inv.items.Count;

        // Returning here drops the merges above, since they changed only the parsed copy and
        // serverInventoryJson stays as it was.
        if (slotsNeeded > availableSlots)
        {
            ownerStats.TargetNotifyClient(conn, $"Rương đồ đầy! Cần {slotsNeeded} ô trống để nhận {claimedOut.amount} {claimedOut.itemName}.");
            return;
        }

        // Ghi nốt phần còn lại vào các stack mới hoàn toàn
        while (leftoverAmount > 0)
        {
            // Fills new stacks to the stack size and puts the remainder last: 250 becomes 99, 99
            // and 52.
            int mergedAmount = Mathf.Min(maxStackSize, leftoverAmount);
            inv.items.Add(new InventoryItemData { itemName = claimedOut.itemName, amount = mergedAmount });
            leftoverAmount -= mergedAmount;
        }

        ownerStats.serverInventoryJson = JsonUtility.ToJson(inv);
        ownerStats.TargetLoadInventory(conn, ownerStats.serverInventoryJson);

        // The entry is removed only after the inventory has been written and sent.
        pendingOutputs.RemoveAt(index);

        SaveData(); 
    }

    // Số chip hao cho một lượt chế: lấy theo công thức, công thức để 0 thì dùng mặc định.
    // Có hao thì tối thiểu 1 chip.
    public int GetChipCostForCraft(MachineRecipe recipe, int craftCount)
    {
        // Returns 0 for a missing recipe or a count of zero or less.
        if (recipe == null || craftCount <= 0) return 0;
        float perItem = recipe.chipCostPerItem > 0f ? recipe.chipCostPerItem : defaultChipCostPerItem;
        if (perItem <= 0f) return 0;
        // Rounds up with a minimum of 1: 0.5 per item gives 1 chip for 1 item and ceil(1.5) = 2
        // for 3 items.
        return Mathf.Max(1, Mathf.CeilToInt(perItem * craftCount));
    }

    // ==========================================
    // 8. TRUY VẤN DỮ LIỆU VẬT PHẨM HELPER
    // ==========================================
    private bool IsGemCategory(ItemData.ItemCategory cat)
    {
        // Phải khớp đủ 5 màu ngọc.
        return cat == ItemData.ItemCategory.Gem_Green
            || cat == ItemData.ItemCategory.Gem_Red
            || cat == ItemData.ItemCategory.Gem_Yellow
            || cat == ItemData.ItemCategory.Gem_Rainbow
            || cat == ItemData.ItemCategory.Gem_Blue;
    }

    // Tra công thức theo tên, không phân biệt hoa thường.
    public MachineRecipe FindRecipe(string recipeName)
    {
        // Linear search over the shared list, returning the first case-insensitive name match or
        // null.
        if (string.IsNullOrEmpty(recipeName)) return null;
        foreach (MachineRecipe rec in CongThuc)
        {
            if (rec != null && rec.recipeName.Equals(recipeName, StringComparison.OrdinalIgnoreCase))
            {
                return rec;
            }
        }
        return null;
    }

    // Kiểm tra player có khảm đúng loại/cấp ngọc yêu cầu chưa
    public bool CanCraftRecipe(MachineRecipe recipe)
    {
        // True when any one unlocked, filled socket holds a gem of the recipe's category at or
        // above its level; locked sockets are skipped.
        if (recipe == null) return false;
        for (int i = 0; i < gemSockets.Count; i++)
        {
            if (!IsSocketUnlocked(i)) continue;
            string gemName = gemSockets[i];
            if (string.IsNullOrEmpty(gemName)) continue;

            ItemData gemData = FindItemDataLocal(gemName);
            if (gemData != null && gemData.category == recipe.requiredGemCategory && gemData.gemLevel >= recipe.requiredGemLevel)
            {
                return true;
            }
        }
        return false;
    }

    // Lấy danh sách công thức khả dụng dựa theo ngọc đã khảm
    public List<MachineRecipe> GetAvailableRecipes()
    {
        // Returns a new list in CongThuc order, checked against the gems socketed right now.
        List<MachineRecipe> available = new List<MachineRecipe>();
        foreach (MachineRecipe rec in CongThuc)
        {
            if (CanCraftRecipe(rec))
            {
                available.Add(rec);
            }
        }
        return available;
    }
    /// <summary>
    /// Item lookups in this class go through ItemData.FindItem by name.
    /// </summary>
    public static ItemData FindItemDataLocal(string itemName) { return ItemData.FindItem(itemName); }

    /// <summary>
    /// JsonUtility uses these field names as JSON keys, so renaming a field makes older saves load
    /// that field as its default.
    /// </summary>
    [Serializable]
    public class RefinerySaveData
    {
        public int contributedChips;
        public bool isRepaired;
        public float chipDecayAccumulator;
        /// <summary>
        /// Unix seconds written by SaveRefineryToJson; a value of zero or less means no offline
        /// time is replayed.
        /// </summary>
        public double lastActiveUnixTime;
        /// <summary>
        /// Carried for PlayerMiningManager and copied straight to and from its SyncVar.
        /// </summary>
        public double nextGlobalResetTime;
        public List<string> gemSockets = new List<string>();
        public List<CraftingTask> craftingQueue = new List<CraftingTask>();
        public List<PendingOutput> pendingOutputs = new List<PendingOutput>();
        public List<int> minedSlots = new List<int>();
    }

    /// <summary>
    /// Value type: code that edits an entry must store the copy back into craftingQueue.
    /// </summary>
    [Serializable]
    public struct CraftingTask
    {
        public string recipeName;
        public int amount;
        /// <summary>
        /// Seconds left, already scaled by the gem multiplier when the task was queued, and clamped
        /// to zero when it finishes.
        /// </summary>
        public float remainingTime;
        public float maxTime;
    }

    /// <summary>
    /// One claimable stack of output, merged by item name in AddOutputToPending.
    /// </summary>
    [Serializable]
    public struct PendingOutput
    {
        public string itemName;
        public int amount;
    }
}
