/*
 * Runs a farm helper NPC on the server that picks a planted plot, walks to it, and then harvests
 * or waters it. Harvests go into a backpack with a limited number of slots, and when there is no
 * eligible work the NPC wanders near its plots. OnStartServer starts the AILoop and ChatLoop
 * coroutines, which move the transform directly and write results into SyncVars (backpack JSON,
 * full flag, animation clip, flip). Clients mirror those SyncVars through the OnChange handlers
 * registered in OnStartClient. Workers coordinate through the static AllWorkers list, so a plot
 * another worker is targeting is skipped. Every backpack change updates SyncBackpackJson and is
 * pushed to the database.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections;
using System.Collections.Generic;
using TMPro;

public class FarmWorkerNPC : NetworkBehaviour
{
    /// <summary>
    /// Registry of workers running on the server, added in OnStartServer and removed in
    /// OnStopServer. FindBestTarget scans it so a plot already claimed by another worker is
    /// skipped.
    /// </summary>
    public static readonly List<FarmWorkerNPC> AllWorkers = new List<FarmWorkerNPC>();

    [Header("Hien thi tren dau")]
    public TextMeshProUGUI txtOwnerName;
    public TextMeshProUGUI txtStatus;

    [Header("Bong bong chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Animation")]
    public Animator animator;

    [Header("Collider de nhan click")]
    public Collider2D clickCollider;

    /// <summary>
    /// The server writes this replicated state and clients read it or react to it through OnChange.
    /// WorkerType 0 selects the rented-group filter in FindBestTarget and GetMyPlots, and any other
    /// value selects plots with no LandPlotGroup parent.
    /// </summary>
    public readonly SyncVar<string> WorkerId = new SyncVar<string>("");
    public readonly SyncVar<string> OwnerCharname = new SyncVar<string>("");
    public readonly SyncVar<int> WorkerType = new SyncVar<int>(0);
    public readonly SyncVar<int> ExpireDay = new SyncVar<int>(0);
    public readonly SyncVar<int> ExpireMonth = new SyncVar<int>(0);
    public readonly SyncVar<bool> IsBackpackFull = new SyncVar<bool>(false);
    public readonly SyncVar<string> PlotGroupId = new SyncVar<string>("");
    /// <summary>
    /// Holds the backpack serialized as WorkerBackpackData. The initial "[]" is treated as empty by
    /// InitFromData and OnStartClient.
    /// </summary>
    public readonly SyncVar<string> SyncBackpackJson = new SyncVar<string>("[]");
    /// <summary>
    /// CurrentAnim and CurrentFlipX carry the clip name and horizontal flip chosen by SyncAnim, so
    /// a client that starts later can apply them in OnStartClient.
    /// </summary>
    public readonly SyncVar<string> CurrentAnim = new SyncVar<string>("Idle_Down");
    public readonly SyncVar<bool> CurrentFlipX = new SyncVar<bool>(false);

    [Header("Toc do di chuyen")]
    public float moveSpeed = 3f;

    [Header("Khoang cach den muc tieu de bat dau action")]
    public float actionRange = 0.6f;

    [Header("Thoi gian giua moi lan tim viec (giay)")]
    public float aiTickInterval = 2f;

    [Header("Đi loanh quanh khi rảnh")]
    [Tooltip("Khi không có việc: bao nhiêu phần trăm là ĐỨNG IM một lúc thay vì đi loanh quanh.")]
    [Range(0f, 1f)] public float wanderIdleChance = 0.25f;
    [Tooltip("Mỗi lần đi loanh quanh, chọn điểm cách một ô đất trong khoảng này (đơn vị thế giới).")]
    public float wanderRadiusMin = 1.2f;
    public float wanderRadiusMax = 3f;
    [Tooltip("Không đứng gần một ô đất hơn khoảng này — để không đè lên ô, người thuê dễ click.")]
    public float wanderClearance = 0.8f;
    [Tooltip("Tới điểm loanh quanh xong đứng nghỉ bao lâu (giây).")]
    public float wanderPauseMin = 0.6f;
    public float wanderPauseMax = 2.2f;

    /// <summary>
    /// The plot this worker is heading to or working on. Other workers read it through
    /// CurrentTarget to avoid duplicates, and it is set to null whenever no work is found.
    /// </summary>
    private FarmPlot currentTarget;
    /// <summary>
    /// Compared with LandPlotGroup.tenantUsername when WorkerType is 0. It is only set from save
    /// data in InitFromData.
    /// </summary>
    private string ownerUsername = "";
    private List<WorkerBackpackSlot> backpack = new List<WorkerBackpackSlot>();
    /// <summary>
    /// Counts distinct item names, not quantities. The default of 10 is replaced by the manager's
    /// workerBackpackSlots in InitFromData.
    /// </summary>
    private int maxSlots = 10;
    private bool isMoving = false;
    private Coroutine aiCoroutine;
    private Coroutine chatCoroutine;

    private string currentAction = "Idle";
    /// <summary>
    /// The last movement direction. Idle, water and harvest clips reuse it to choose their facing,
    /// and it starts pointing down.
    /// </summary>
    private Vector2 moveDir = Vector2.down;

    private string[] chatLines = {
        "Để tôi lo, chủ cứ nghỉ ngơi đi!",
        "Cây này sắp chín rồi, để tôi thu hoạch!",
        "Nước đây, cây lớn nhanh lắm!",
        "Ba lô của tôi còn nhiều chỗ lắm!",
        "Trời hôm nay đẹp quá, tôi làm việc thật hăng!"
    };

    private string[] fullBackpackLines = {
        "Ba lô tôi đầy rồi! Chủ lấy đồ giúp tôi nhé!",
        "Không còn chỗ chứa đồ nữa! Lấy đi giúp tôi!",
        "Tôi dừng rồi! Ba lô quá nặng!"
    };

    public FarmPlot CurrentTarget => currentTarget;

    /// <summary>
    /// Sets up the worker on the server from a save record. It copies the identity fields, restores
    /// the backpack, then reads the slot limit and recomputes the full flag.
    /// </summary>
    public void InitFromData(FarmWorkerSaveData data)
    {
        WorkerId.Value = data.workerId;
        OwnerCharname.Value = data.ownerCharname;
        WorkerType.Value = data.workerType;
        ExpireDay.Value = data.expireDay;
        ExpireMonth.Value = data.expireMonth;
        PlotGroupId.Value = data.plotGroupId;
        ownerUsername = data.ownerUsername;
        // An empty or "[]" record leaves the initial empty list and the SyncVar's "[]" untouched.
        // JSON that fails to parse also ends with an empty list, although the SyncVar still holds
        // the raw text.
        if (!string.IsNullOrEmpty(data.backpackJson) && data.backpackJson != "[]")
        {
            SyncBackpackJson.Value = data.backpackJson;
            try
            {
                WorkerBackpackData bpData = JsonUtility.FromJson<WorkerBackpackData>(data.backpackJson);
                if (bpData != null && bpData.slots != null)
                    backpack = bpData.slots;
            }
            catch
            {
                backpack = new List<WorkerBackpackSlot>();
            }
        }

        // This must run before CheckBackpackFull. Otherwise, for example, 10 stored slots under a
        // configured limit of 12 would be flagged full against the default 10.
        if (FarmWorkerManager.Instance != null)
            maxSlots = FarmWorkerManager.Instance.workerBackpackSlots;
        CheckBackpackFull();
    }

    /// <summary>
    /// AI and chat coroutines run only on the server instance. Clients only see their results
    /// through SyncVars and RPCs.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        // The Contains check keeps the list free of duplicates if the server start runs more than
        // once for this object.
        if (!AllWorkers.Contains(this))
            AllWorkers.Add(this);
        if (FarmWorkerManager.Instance != null)
            FarmWorkerManager.Instance.RegisterWorker(this);
        aiCoroutine = StartCoroutine(AILoop());
        chatCoroutine = StartCoroutine(ChatLoop());
    }

    /// <summary>
    /// Subscribes to changes, then calls the handlers directly with the current values. This makes
    /// the visuals match state that already existed when the object started on this client.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();

        OwnerCharname.OnChange += OnOwnerCharnameChanged;
        IsBackpackFull.OnChange += OnBackpackFullChanged;
        SyncBackpackJson.OnChange += OnSyncBackpackChanged;
        CurrentAnim.OnChange += OnCurrentAnimChanged;
        CurrentFlipX.OnChange += OnCurrentFlipXChanged;

        if (!string.IsNullOrEmpty(SyncBackpackJson.Value) && SyncBackpackJson.Value != "[]")
        {
            // Passing asServer as false keeps OnSyncBackpackChanged from returning early.
            OnSyncBackpackChanged("", SyncBackpackJson.Value, false);
        }

        if (!string.IsNullOrEmpty(CurrentAnim.Value))
        {
            OnCurrentAnimChanged("", CurrentAnim.Value, false);
        }
        OnCurrentFlipXChanged(false, CurrentFlipX.Value, false);

        RefreshUI();
    }

    /// <summary>
    /// Reverses OnStartServer: it leaves the registry and manager, and stops both loops so no more
    /// plot changes or chat RPCs are issued.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();
        AllWorkers.Remove(this);
        if (FarmWorkerManager.Instance != null)
            FarmWorkerManager.Instance.UnregisterWorker(this);
        if (aiCoroutine != null) StopCoroutine(aiCoroutine);
        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
    }

    private void OnOwnerCharnameChanged(string prev, string next, bool asServer) { RefreshUI(); }
    private void OnBackpackFullChanged(bool prev, bool next, bool asServer) { RefreshUI(); }

    /// <summary>
    /// Plays the synced clip on the client. An empty name is ignored.
    /// </summary>
    private void OnCurrentAnimChanged(string prev, string next, bool asServer)
    {
        if (animator != null && !string.IsNullOrEmpty(next))
        {
            animator.Play(next);
        }
    }

    /// <summary>
    /// The flip is applied to the first SpriteRenderer found among the children.
    /// </summary>
    private void OnCurrentFlipXChanged(bool prev, bool next, bool asServer)
    {
        SpriteRenderer spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.flipX = next;
        }
    }

    /// <summary>
    /// Rebuilds the client's copy of the backpack from JSON so GetBackpackSlot and GetBackpackSlots
    /// reflect the server. The server-side callback returns immediately because the server holds
    /// the list it serialized. Bad JSON or missing slots gives an empty list.
    /// </summary>
    private void OnSyncBackpackChanged(string prev, string next, bool asServer)
    {
        if (asServer) return;
        try
        {
            WorkerBackpackData bpData = JsonUtility.FromJson<WorkerBackpackData>(next);
            if (bpData != null && bpData.slots != null)
                backpack = bpData.slots;
            else
                backpack = new List<WorkerBackpackSlot>();
        }
        catch { backpack = new List<WorkerBackpackSlot>(); }

        // The open backpack window is refreshed only when it is showing this worker.
        if (FarmWorkerBackpackUI.Instance != null && FarmWorkerBackpackUI.Instance.CurrentWorkerId == WorkerId.Value)
            FarmWorkerBackpackUI.Instance.RefreshFromJson(next);
    }

    /// <summary>
    /// Shows the owner name in brackets. The status text is red while the backpack is full and
    /// cleared otherwise.
    /// </summary>
    private void RefreshUI()
    {
        if (txtOwnerName != null)
            txtOwnerName.text = "[" + OwnerCharname.Value + "]";
        if (txtStatus != null)
            txtStatus.text = IsBackpackFull.Value ? "<color=red>Ba lô đầy!</color>" : "";
    }

    /// <summary>
    /// After a 1 s delay, runs one decision every aiTickInterval seconds. A full backpack skips the
    /// search entirely, so the worker only wanders. Each task coroutine is awaited, so one tick
    /// handles at most one plot.
    /// </summary>
    private IEnumerator AILoop()
    {
        yield return new WaitForSeconds(1f);

        while (true)
        {
            yield return new WaitForSeconds(aiTickInterval);
            // Keeps waiting while the server is not initialized instead of ending the loop.
            if (!IsServerInitialized) continue;

            // Có việc thì dọn; không có việc thì đi loanh quanh thay vì đứng.
            FarmPlot target = IsBackpackFull.Value ? null : FindBestTarget();
            if (target == null)
            {
                currentTarget = null;
                yield return StartCoroutine(WanderStep());
                continue;
            }

            currentTarget = target;
            yield return StartCoroutine(MoveToTarget(target.transform.position));
            // Ends the loop if the server stopped while the worker was walking.
            if (!IsServerInitialized) yield break;
            if (currentTarget == null) continue;

            // The plot is checked again after arrival because its state can change during the
            // walk. If it no longer qualifies, nothing happens and the next tick picks again.
            if (target.currentState.Value == FarmPlot.PlotState.Planted)
            {
                ItemData seed = target.GetPlantedSeedData();
                if (seed != null)
                {
                    // The last index of growthStages is the ripe stage. With 4 stages, maxStage is
                    // 3: stage 3 or above is harvested, and stages 0 to 2 are watered if dry.
                    int maxStage = seed.growthStages.Length - 1;

                    if (target.currentStage.Value >= maxStage)
                    {
                        yield return StartCoroutine(DoHarvest(target, seed, maxStage));
                    }
                    else if (!target.isWatered.Value)
                    {
                        yield return StartCoroutine(DoWater(target));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scans AllPlots for planted, non-isFamPlot plots in this scene that are unclaimed and inside
    /// this worker's territory. It keeps the nearest ripe plot and the nearest dry plot separately,
    /// and a ripe plot always wins. Example: ripe at 5 units and dry at 1 unit returns the ripe
    /// one.
    /// </summary>
    private FarmPlot FindBestTarget()
    {
        List<FarmWorkerNPC> workers = AllWorkers;
        List<FarmPlot> plots = FarmPlot.AllPlots;

        // Ưu tiên tuyệt đối các cây đã chín để thu hoạch trước
        FarmPlot bestHarvest = null;
        FarmPlot bestWater = null;
        float minHarvestDist = float.MaxValue;
        float minWaterDist = float.MaxValue;

        foreach (FarmPlot plot in plots)
        {
            if (plot == null || plot.isFamPlot) continue;
            if (plot.currentState.Value != FarmPlot.PlotState.Planted) continue;
            if (plot.gameObject.scene != gameObject.scene) continue;

            bool taken = false;
            foreach (FarmWorkerNPC w in workers)
                if (w != this && w.CurrentTarget == plot) { taken = true; break; }
            if (taken) continue;

            // Type 0 needs a configured PlotGroupId and a matching rented group whose tenant is
            // ownerUsername. An empty PlotGroupId therefore yields no targets.
            if (WorkerType.Value == 0)
            {
                if (string.IsNullOrEmpty(PlotGroupId.Value)) continue;
                LandPlotGroup group = plot.GetComponentInParent<LandPlotGroup>();
                if (group == null || group.plotGroupId != PlotGroupId.Value || !group.isRented.Value)
                    continue;
                if (group.tenantUsername.Value != ownerUsername)
                    continue;
            }
            else
            {
                if (plot.GetComponentInParent<LandPlotGroup>() != null)
                    continue;
            }

            ItemData seed = plot.GetPlantedSeedData();
            if (seed == null) continue;

            int maxStage = seed.growthStages.Length - 1;
            float dist = Vector2.Distance(transform.position, plot.transform.position);

            // A ripe plot is never a watering candidate, and a watered unripe plot is not a
            // candidate at all.
            if (plot.currentStage.Value >= maxStage)
            {
                if (dist < minHarvestDist)
                {
                    bestHarvest = plot;
                    minHarvestDist = dist;
                }
            }
            else if (!plot.isWatered.Value)
            {
                if (dist < minWaterDist)
                {
                    bestWater = plot;
                    minWaterDist = dist;
                }
            }
        }
        return bestHarvest != null ? bestHarvest : bestWater;
    }

    /// <summary>
    /// Moves in a straight line at moveSpeed units per second, one step per frame, until within
    /// actionRange. For example, speed 3 at 60 fps moves 0.05 units per frame. It stops early if
    /// the server stops.
    /// </summary>
    private IEnumerator MoveToTarget(Vector3 targetPos)
    {
        isMoving = true;
        while (Vector2.Distance(transform.position, targetPos) > actionRange)
        {
            if (!IsServerInitialized) yield break;
            Vector3 dir = (targetPos - transform.position).normalized;
            moveDir = new Vector2(dir.x, dir.y);
            transform.position += dir * moveSpeed * Time.deltaTime;
            SetWalkAnimation(moveDir);
            yield return null;
        }
        isMoving = false;
    }

    // ===== Đi loanh quanh khi không có việc =====
    // Thỉnh thoảng đứng im rồi mới đi tiếp, để không trông như một con robot.
    private IEnumerator WanderStep()
    {
        // Has three outcomes: stand idle by chance, stand idle because no point was found, or walk
        // to a point and pause. The by-chance pause is longer; with the defaults it lasts 1.1 to
        // 3.7 s.
        if (Random.value < wanderIdleChance)
        {
            SetAnimation("Idle");
            yield return new WaitForSeconds(Random.Range(wanderPauseMin + 0.5f, wanderPauseMax + 1.5f));
            yield break;
        }

        Vector3 dest;
        if (!TryPickWanderPoint(out dest))
        {
            SetAnimation("Idle");
            yield return new WaitForSeconds(Random.Range(wanderPauseMin, wanderPauseMax));
            yield break;
        }

        // Đi về điểm loanh quanh, dừng giữa đường nếu có việc mới xuất hiện (ô ở sát đó).
        float checkTimer = 0f;
        // The fixed arrival threshold of 0.15 is tighter than actionRange because there is no task
        // to perform at a wander point.
        while (Vector2.Distance(transform.position, dest) > 0.15f)
        {
            if (!IsServerInitialized) yield break;

            checkTimer += Time.deltaTime;
            // Every 0.4 s of walking, runs FindBestTarget again and drops the wander if work
            // exists. AILoop still waits a full aiTickInterval before picking it up.
            if (checkTimer >= 0.4f)
            {
                checkTimer = 0f;
                if (!IsBackpackFull.Value && FindBestTarget() != null)
                    yield break;
            }

            Vector3 dir = (dest - transform.position).normalized;
            moveDir = new Vector2(dir.x, dir.y);
            transform.position += dir * moveSpeed * Time.deltaTime;
            SetWalkAnimation(moveDir);
            yield return null;
        }

        SetAnimation("Idle");
        yield return new WaitForSeconds(Random.Range(wanderPauseMin, wanderPauseMax));
    }

    // Chọn một điểm cách một ô đất trong khoảng, nhưng không đè lên ô nào —
    // để người thuê vẫn click được, và không bị dáng này che mất slot dọn.
    private bool TryPickWanderPoint(out Vector3 point)
    {
        point = transform.position;

        List<FarmPlot> myPlots = GetMyPlots();
        if (myPlots.Count == 0) return false;

        for (int tries = 0; tries < 14; tries++)
        {
            FarmPlot anchor = myPlots[Random.Range(0, myPlots.Count)];
            if (anchor == null) continue;

            Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(wanderRadiusMin, wanderRadiusMax);
            Vector3 candidate = anchor.transform.position + new Vector3(offset.x, offset.y, 0f);

            // Từ chối nếu quá gần bất kỳ ô nào — kể cả chính anchor.
            bool blocked = false;
            foreach (FarmPlot plot in myPlots)
            {
                if (plot == null) continue;
                if (Vector2.Distance(candidate, plot.transform.position) < wanderClearance)
                {
                    blocked = true;
                    break;
                }
            }
            if (blocked) continue;

            point = candidate;
            return true;
        }
        return false;
    }

    // Danh sách ô đất thuộc "địa bàn" của con NPC này (cho người thuê hoặc trồng thường).
    private List<FarmPlot> GetMyPlots()
    {
        List<FarmPlot> result = new List<FarmPlot>();
        foreach (FarmPlot plot in FarmPlot.AllPlots)
        {
            if (plot == null || plot.isFamPlot) continue;
            if (plot.gameObject.scene != gameObject.scene) continue;

            LandPlotGroup group = plot.GetComponentInParent<LandPlotGroup>();
            if (WorkerType.Value == 0)
            {
                if (string.IsNullOrEmpty(PlotGroupId.Value)) continue;
                if (group == null || group.plotGroupId != PlotGroupId.Value || !group.isRented.Value) continue;
                if (group.tenantUsername.Value != ownerUsername) continue;
            }
            else
            {
                if (group != null) continue;
            }

            result.Add(plot);
        }
        return result;
    }

    /// <summary>
    /// Plays the harvest clip for 1.2 s, then checks the plot again: still planted, still ripe, and
    /// the seed still has a harvest item. It then marks the plot Dead, clears the crop owner,
    /// stamps stageStartTime with the current network time, stores the yield, and saves the world.
    /// </summary>
    private IEnumerator DoHarvest(FarmPlot plot, ItemData seed, int maxStage)
    {
        SetHarvestAnimation(moveDir);
        yield return new WaitForSeconds(1.2f);

        if (plot == null || plot.currentState.Value != FarmPlot.PlotState.Planted) yield break;
        if (plot.currentStage.Value < maxStage) yield break;
        if (seed.harvestItem == null) yield break;

        // The integer Random.Range excludes its upper bound, so the +1 makes maxYield reachable.
        // For example, min 2 and max 4 gives 2, 3 or 4.
        int yield_ = Random.Range(seed.minYield, seed.maxYield + 1);
        string itemName = seed.harvestItem.itemName;

        plot.currentState.Value = FarmPlot.PlotState.Dead;
        plot.cropOwnerID.Value = "";
        plot.cropOwnerName.Value = "";
        plot.stageStartTime.Value = base.TimeManager.TicksToTime(base.TimeManager.Tick);

        AddToBackpack(itemName, yield_);

        if (WorldSaveManager.Instance != null)
            WorldSaveManager.Instance.SaveWorldState();

        SetAnimation("Idle");
    }

    /// <summary>
    /// Follows the same pattern as DoHarvest: a 1.2 s clip, then a check that the plot is still
    /// planted, dry and not ripe. It then marks the plot watered and restarts its stage timer.
    /// </summary>
    private IEnumerator DoWater(FarmPlot plot)
    {
        SetWaterAnimation(moveDir);
        yield return new WaitForSeconds(1.2f);

        if (plot == null || plot.currentState.Value != FarmPlot.PlotState.Planted) yield break;
        if (plot.isWatered.Value) yield break;
        ItemData seed = plot.GetPlantedSeedData();
        if (seed == null) yield break;
        if (plot.currentStage.Value >= seed.growthStages.Length - 1) yield break;

        plot.isWatered.Value = true;
        plot.stageStartTime.Value = base.TimeManager.TicksToTime(base.TimeManager.Tick);

        if (WorldSaveManager.Instance != null)
            WorldSaveManager.Instance.SaveWorldState();

        SetAnimation("Idle");
    }

    /// <summary>
    /// A name already in the backpack stacks onto its slot even when the backpack is full. A new
    /// name needs a free slot; if none is left, the amount is not stored and the flag is raised.
    /// For example, with a limit of 10, a new item added at 9 slots makes 10 slots, so the backpack
    /// becomes full and AILoop stops searching.
    /// </summary>
    private void AddToBackpack(string itemName, int amount)
    {
        foreach (WorkerBackpackSlot slot in backpack)
        {
            if (slot.itemName == itemName)
            {
                slot.count += amount;
                SaveBackpackToDB();
                CheckBackpackFull();
                return;
            }
        }
        if (backpack.Count < maxSlots)
        {
            backpack.Add(new WorkerBackpackSlot(itemName, amount));
            SaveBackpackToDB();
            CheckBackpackFull();
            return;
        }
        IsBackpackFull.Value = true;
    }

    /// <summary>
    /// Full means the slot count has reached maxSlots; item quantities do not matter.
    /// </summary>
    private void CheckBackpackFull()
    {
        IsBackpackFull.Value = backpack.Count >= maxSlots;
    }

    /// <summary>
    /// Serializes the list and pushes it to both the SyncVar and the database. When DatabaseManager
    /// is missing, it returns before the SyncVar is updated as well.
    /// </summary>
    private void SaveBackpackToDB()
    {
        if (DatabaseManager.Instance == null) return;
        string json = JsonUtility.ToJson(new WorkerBackpackData { slots = backpack });
        SyncBackpackJson.Value = json;
        DatabaseManager.Instance.UpdateWorkerBackpack(WorkerId.Value, json);
    }

    /// <summary>
    /// Returns null for an index out of range.
    /// </summary>
    public WorkerBackpackSlot GetBackpackSlot(int index)
    {
        if (index < 0 || index >= backpack.Count) return null;
        return backpack[index];
    }

    /// <summary>
    /// Amounts of zero or less and invalid indices are ignored. A slot that drops to zero or below
    /// is removed, which shifts later indices down by one.
    /// </summary>
    public void TakeFromBackpackSlot(int index, int amount)
    {
        if (index < 0 || index >= backpack.Count || amount <= 0) return;
        WorkerBackpackSlot slot = backpack[index];
        slot.count -= amount;
        if (slot.count <= 0) backpack.RemoveAt(index);
        CheckBackpackFull();
        SaveBackpackToDB();
    }

    /// <summary>
    /// Removes the whole slot regardless of its count, then saves.
    /// </summary>
    public void ClearBackpackSlot(int index)
    {
        if (index < 0 || index >= backpack.Count) return;
        backpack.RemoveAt(index);
        IsBackpackFull.Value = false;
        SaveBackpackToDB();
    }

    /// <summary>
    /// Gives a serialized snapshot in the same format as SyncBackpackJson.
    /// </summary>
    public string GetBackpackJson() => JsonUtility.ToJson(new WorkerBackpackData { slots = backpack });
    
    /// <summary>
    /// Returns the live list itself, so changes to it affect this worker's backpack directly.
    /// </summary>
    public List<WorkerBackpackSlot> GetBackpackSlots() => backpack;

    /// <summary>
    /// Every 10 to 20 s, shows a random line on all observers for 3 s. It draws from the
    /// full-backpack lines while the backpack is full. It skips a round when the bubble or text is
    /// not assigned on the server instance.
    /// </summary>
    private IEnumerator ChatLoop()
    {
        while (true)
        {
            yield return new WaitForSeconds(Random.Range(10f, 20f));
            if (chatBubble == null || txtChat == null) continue;

            string[] lines = IsBackpackFull.Value ? fullBackpackLines : chatLines;
            string line = lines[Random.Range(0, lines.Length)];
            ShowChatObservers(line);
            yield return new WaitForSeconds(3f);
            HideChatObservers();
        }
    }

    /// <summary>
    /// As a FishNet ObserversRpc, this is sent from the server and runs on the clients observing
    /// this object.
    /// </summary>
    [ObserversRpc]
    private void ShowChatObservers(string text)
    {
        if (chatBubble != null) chatBubble.SetActive(true);
        if (txtChat != null) txtChat.text = text;
    }

    [ObserversRpc]
    private void HideChatObservers()
    {
        if (chatBubble != null) chatBubble.SetActive(false);
    }

    /// <summary>
    /// Each SyncVar is assigned only when its value differs, so a walk that keeps the same clip
    /// does not write it every frame. The clip and flip are also applied locally so the server's
    /// own view updates.
    /// </summary>
    private void SyncAnim(string clipName, bool facingLeft)
    {
        if (CurrentAnim.Value != clipName)
        {
            CurrentAnim.Value = clipName;
        }
        if (CurrentFlipX.Value != facingLeft)
        {
            CurrentFlipX.Value = facingLeft;
        }

        if (animator != null)
        {
            animator.Play(clipName);
        }

        SpriteRenderer spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.flipX = facingLeft;
        }
    }

    /// <summary>
    /// Only "Idle" changes the clip. Its facing comes from the last moveDir; for example, (-0.9,
    /// 0.2) gives Idle_Right flipped.
    /// </summary>
    private void SetAnimation(string state)
    {
        currentAction = state;
        if (state == "Idle")
        {
            bool facingLeft = moveDir.x < -0.1f;
            string clipName;

            if (moveDir.y > 0.3f) clipName = "Idle_Up";
            else if (moveDir.y < -0.3f) clipName = "Idle_Down";
            else clipName = "Idle_Right";

            SyncAnim(clipName, facingLeft);
        }
    }

    /// <summary>
    /// Uses y above 0.3 for up, below -0.3 for down, and otherwise the side clip, flipped when x is
    /// below -0.1. Vertical wins whenever its threshold is passed, so (0.8, 0.6) gives Walk_Up and
    /// (0.6, -0.8) gives Walk_Down unflipped.
    /// </summary>
    private void SetWalkAnimation(Vector2 dir)
    {
        bool facingLeft = dir.x < -0.1f;
        bool isUp = dir.y > 0.3f;
        bool isDown = dir.y < -0.3f;

        string clipName;
        if (isUp) clipName = "Walk_Up";
        else if (isDown) clipName = "Walk_Down";
        else clipName = "Walk_Right";

        SyncAnim(clipName, facingLeft);
    }

    /// <summary>
    /// Uses the same direction thresholds as SetWalkAnimation, with the Water clip names.
    /// </summary>
    private void SetWaterAnimation(Vector2 dir)
    {
        bool facingLeft = dir.x < -0.1f;
        string clipName;

        if (dir.y > 0.3f) clipName = "Water_Up";
        else if (dir.y < -0.3f) clipName = "Water_Down";
        else clipName = "Water_Right";

        SyncAnim(clipName, facingLeft);
    }

    /// <summary>
    /// Uses the same direction thresholds as SetWalkAnimation, with the Thu clip names.
    /// </summary>
    private void SetHarvestAnimation(Vector2 dir)
    {
        bool facingLeft = dir.x < -0.1f;
        string clipName;

        if (dir.y > 0.3f) clipName = "Thu_Up";
        else if (dir.y < -0.3f) clipName = "Thu_Down";
        else clipName = "Thu_Right";

        SyncAnim(clipName, facingLeft);
    }

    /// <summary>
    /// Runs on the clicking client. It opens this worker's backpack window only when the click is
    /// not over UI, the local player is within 4 units, and the player's name equals OwnerCharname.
    /// </summary>
    private void OnMouseDown()
    {
        // Nếu click chuột trúng UI, bỏ qua không tính động tác click nhân vật
        if (UIClickGuard.IsPointerOverUI()) return;

        if (PlayerStats.Instance == null) return;
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > 4f) return;
        if (PlayerStats.Instance.playerName.Value != OwnerCharname.Value)
        {
            Debug.Log("[FarmWorkerNPC] Day la worker cua [" + OwnerCharname.Value + "], ban khong the mo balo!");
            return;
        }
        if (FarmWorkerBackpackUI.Instance != null)
            FarmWorkerBackpackUI.Instance.OpenUI(this);
    }
}
