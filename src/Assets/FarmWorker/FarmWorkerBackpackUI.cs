/*
 * Displays a hired worker's backpack as a fixed grid of slot widgets inside a panel. OpenUI
 * remembers the worker, fills the name and expiry labels, and builds slots from the worker's
 * current backpack. RefreshFromJson rebuilds the same grid from a JSON payload, but only while the
 * panel is open for a worker. Each rebuild destroys the previous slot widgets and creates as many
 * as FarmWorkerManager allows, falling back to 10. CloseUI hides the panel and clears the current
 * worker.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
[System.Serializable]
public class WorkerBackpackSlot
{
    public string itemName = "";
    public int count;

    public WorkerBackpackSlot() { }
    public WorkerBackpackSlot(string name, int amount) { itemName = name; count = amount; }
}

/// <summary>
/// JsonUtility cannot parse a bare top-level array, so the slot list sits inside an object under a
/// "slots" field.
/// </summary>
[System.Serializable]
public class WorkerBackpackData
{
    public List<WorkerBackpackSlot> slots = new List<WorkerBackpackSlot>();
}
public class FarmWorkerBackpackUI : MonoBehaviour
{
    public static FarmWorkerBackpackUI Instance;

    [Header("Panel chinh")]
    public GameObject mainPanel;

    [Header("Thong tin worker")]
    public TextMeshProUGUI txtWorkerName;
    public TextMeshProUGUI txtExpiry;
    public TextMeshProUGUI txtStatus;

    [Header("Khung chua cac o balo")]
    public Transform slotContainer;
    public GameObject slotPrefab;

    [Header("Nut dong")]
    public Button btnClose;

    private FarmWorkerNPC currentWorker;
    /// <summary>
    /// Holds an empty string whenever no worker is open; OpenUI sets it and CloseUI resets it.
    /// </summary>
    public string CurrentWorkerId { get; private set; } = "";
    private List<FarmWorkerBackpackSlotUI> slots = new List<FarmWorkerBackpackSlotUI>();

    void Awake()
    {
        // A second copy destroys its whole GameObject, so only the first instance stays reachable
        // through Instance.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Start()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
        if (btnClose != null) btnClose.onClick.AddListener(CloseUI);
    }

    /// <summary>
    /// Mo UI balo worker
    /// </summary>
    public void OpenUI(FarmWorkerNPC worker)
    {
        currentWorker = worker;
        // The worker is dereferenced without a null check, so callers must pass a real worker.
        CurrentWorkerId = worker.WorkerId.Value;
        if (mainPanel != null) mainPanel.SetActive(true);

        // Hien thi thong tin worker
        if (txtWorkerName != null)
            txtWorkerName.text = "Balo của [" + worker.OwnerCharname.Value + "]";

        if (txtExpiry != null)
            txtExpiry.text = $"Hết hạn: Ngày {worker.ExpireDay.Value} Tháng {worker.ExpireMonth.Value}";

        // Tao cac o balo
        BuildSlots(worker.GetBackpackSlots());
    }

    /// <summary>
    /// Dong UI
    /// </summary>
    public void CloseUI()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
        currentWorker = null;
        CurrentWorkerId = "";
    }

    /// <summary>
    /// Nhan data balo moi tu server (khi worker harvest them)
    /// </summary>
    public void RefreshFromJson(string json)
    {
        // Updates that arrive while the panel is closed or no worker is selected are dropped.
        if (currentWorker == null || mainPanel == null || !mainPanel.activeSelf) return;

        // If parsing throws, the exception is swallowed and the slots already on screen stay as
        // they were.
        try
        {
            var data = JsonUtility.FromJson<WorkerBackpackData>(json);
            // Null data or a null list is treated as an empty backpack, so every slot renders
            // empty.
            var slotList = data?.slots ?? new List<WorkerBackpackSlot>();
            BuildSlots(slotList);
        }
        catch { }
    }

    private void BuildSlots(List<WorkerBackpackSlot> slotData)
    {
        // Xoa cac o cu
        foreach (var s in slots)
            if (s != null) Destroy(s.gameObject);
        // The old widgets are cleared before the null check, so a missing container or prefab
        // leaves the grid empty.
        slots.Clear();

        if (slotContainer == null || slotPrefab == null) return;

        // So o hien thi = max slots tu FarmWorkerManager
        int totalSlots = FarmWorkerManager.Instance != null ? FarmWorkerManager.Instance.workerBackpackSlots : 10;

        // Slot i shows data entry i, and entries beyond totalSlots are not shown; with 10 slots
        // and 3 items, slots 0–2 are filled and 3–9 are empty.
        for (int i = 0; i < totalSlots; i++)
        {
            var go = Instantiate(slotPrefab, slotContainer);
            var slotUI = go.GetComponent<FarmWorkerBackpackSlotUI>();
            if (slotUI == null) continue;

            if (slotData != null && i < slotData.Count && slotData[i] != null && !string.IsNullOrEmpty(slotData[i].itemName))
            {
                slotUI.Setup(currentWorker?.WorkerId.Value ?? "", i, slotData[i].itemName, slotData[i].count);
            }
            else
            {
                slotUI.SetEmpty(i);
            }

            slots.Add(slotUI);
        }

        // Kiem tra balo day
        if (txtStatus != null)
        {
            // Counts every entry, including ones with empty names, so 10 entries with 10 slots
            // shows the red warning.
            bool isFull = slotData != null && slotData.Count >= totalSlots;
            txtStatus.text = isFull ? "<color=red>Balo đầy! Hãy lấy đồ đi.</color>" : "";
        }
    }
}
