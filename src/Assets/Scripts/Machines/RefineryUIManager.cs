using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet.Object.Synchronizing;

/// <summary>
/// Quản lý Panel Viện Luyện Kim (Refinery).
/// </summary>
public class RefineryUIManager : MonoBehaviour
{
    public static RefineryUIManager Instance;

    [Header("Giao diện Chính Panel")]
    public GameObject panelRefinery;
    public Button btnClose;

    [Header("Giao diện Sửa chữa (Chưa sửa)")]
    public GameObject panelRepair;
    public Slider sliderRepairProgress;
    public TextMeshProUGUI txtRepairProgress;
    public Button btnContribute1;
    public Button btnContribute10;
    public Button btnContributeAll;

    [Header("Giao diện Cỗ máy Hoạt động (Đã sửa)")]
    public GameObject panelMainMachine;
    
    [Header("Hiển thị Độ bền (Tùy chọn cho panelMainMachine)")]
    public Slider sliderDurability;
    public TextMeshProUGUI txtDurability;
    
    [Header("Cấu hình Ô Khảm Ngọc (Tối đa 5 ô)")]
    public Button[] btnSockets = new Button[5];
    public Image[] imgSocketIcons = new Image[5];
    public GameObject[] objSocketLockedIndicators = new GameObject[5];

    [Header("Giao diện Chọn Ngọc (Balo overlay)")]
    public GameObject panelGemSelection;
    public Transform gridGems;
    public GameObject prefabGemSelectSlot;
    public Button btnCloseGemSelection;

    [Header("Danh sách Công thức")]
    public Transform gridRecipes;
    public GameObject prefabRecipeSlot;

    [Header("Hàng đợi Chế tạo Đang chạy (Dạng Grid)")]
    public Transform gridCraftingTasks;
    public GameObject prefabCraftingTaskSlot;

    [Header("Thành phẩm Chờ thu hoạch (Dạng Grid)")]
    public Transform gridPendingOutputs;
    public GameObject prefabPendingSlot;

    private PlayerRefineryMachine activeMachine;
    /// <summary>
    /// -1 means no socket is waiting for a gem choice.
    /// </summary>
    private int activeSelectingSocketIndex = -1;

    // Từ điển lưu số lượng yêu cầu (Batch Size) mà người chơi chọn cho từng recipe (Lưu theo recipeName)
    private Dictionary<string, int> selectedQuantities = new Dictionary<string, int>();

    // Danh sách theo dõi các slot GameObject đang sinh ra trong GridTasks để cập nhật Timer Live
    private List<GameObject> activeTaskUIList = new List<GameObject>();

    private void Awake()
    {
        // Only the first instance becomes Instance. A later one destroys its whole GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        // Ẩn panel lúc khởi động
        if (panelRefinery != null) panelRefinery.SetActive(false);
        if (panelGemSelection != null) panelGemSelection.SetActive(false);

        // Đăng ký sự kiện cho các nút điều khiển chính
        if (btnClose != null) btnClose.onClick.AddListener(CloseRefinery);
        if (btnCloseGemSelection != null) btnCloseGemSelection.onClick.AddListener(CloseGemSelection);

        // Đăng ký sự kiện nộp Chip
        if (btnContribute1 != null) btnContribute1.onClick.AddListener(() => ContributeChips(1));
        if (btnContribute10 != null) btnContribute10.onClick.AddListener(() => ContributeChips(10));
        if (btnContributeAll != null) btnContributeAll.onClick.AddListener(() => ContributeChips(-1));

        // Đăng ký sự kiện cho các ô Khảm Ngọc
        for (int i = 0; i < btnSockets.Length; i++)
        {
            // Each listener needs its own copy of the index. A for-loop variable is shared by
            // every closure made in the loop, so capturing i directly would give every button
            // btnSockets.Length when clicked.
            int index = i;
            if (btnSockets[i] != null)
            {
                btnSockets[i].onClick.AddListener(() => OnSocketClicked(index));
            }
        }
    }

    private void Update()
    {
        // Nothing is refreshed while no machine is open or the panel is hidden.
        if (activeMachine == null || !panelRefinery.activeSelf) return;

        // 1. Cập nhật thanh tiến độ Sửa chữa (Chip Progress)
        float currentChips = activeMachine.contributedChips.Value;
        float requiredChips = activeMachine.requiredChipsCount;

        if (sliderRepairProgress != null)
        {
            sliderRepairProgress.maxValue = requiredChips;
            sliderRepairProgress.value = currentChips;
        }
        if (txtRepairProgress != null)
        {
            txtRepairProgress.text = $"{currentChips} / {requiredChips} Chip";
        }

        // 1.5 Cập nhật thanh Độ bền vật lý (Nếu có slider/text riêng trên panelMainMachine)
        if (sliderDurability != null)
        {
            // The durability widgets show the same chip counts as the repair progress.
            sliderDurability.maxValue = requiredChips;
            sliderDurability.value = currentChips;
        }
        if (txtDurability != null)
        {
            txtDurability.text = $"{currentChips} / {requiredChips} Chip";
        }

        // 2. Chuyển đổi giao diện giữa "Sửa chữa" và "Hoạt động"
        if (!activeMachine.isRepaired.Value)
        {
            panelRepair.SetActive(true);
            panelMainMachine.SetActive(false);
        }
        else
        {
            panelRepair.SetActive(false);
            panelMainMachine.SetActive(true);

            // 3. Cập nhật trạng thái hiển thị của 5 ô khảm ngọc
            for (int i = 0; i < btnSockets.Length; i++)
            {
                // Socket buttons past gemSockets.Count are left as they are.
                if (i < activeMachine.gemSockets.Count)
                {
                    bool isUnlocked = activeMachine.IsSocketUnlocked(i);
                    
                    if (i < objSocketLockedIndicators.Length && objSocketLockedIndicators[i] != null)
                        objSocketLockedIndicators[i].SetActive(!isUnlocked);

                    if (isUnlocked)
                    {
                        string socketedGem = activeMachine.gemSockets[i];
                        // An empty or null entry means no gem is socketed.
                        if (string.IsNullOrEmpty(socketedGem))
                        {
                            if (i < imgSocketIcons.Length && imgSocketIcons[i] != null)
                                imgSocketIcons[i].gameObject.SetActive(false);
                        }
                        else
                        {
                            ItemData gemData = PlayerRefineryMachine.FindItemDataLocal(socketedGem);
                            if (gemData != null && i < imgSocketIcons.Length && imgSocketIcons[i] != null)
                            {
                                imgSocketIcons[i].sprite = gemData.icon;
                                imgSocketIcons[i].gameObject.SetActive(true);
                            }
                        }
                    }
                    else
                    {
                        if (i < imgSocketIcons.Length && imgSocketIcons[i] != null)
                            imgSocketIcons[i].gameObject.SetActive(false);
                    }
                }
            }

            // 3.5 Cập nhật Đồng hồ đếm ngược (Countdown Live) cho các Task chế tạo
            // Đảm bảo tính đồng bộ và re-draw nếu danh sách bị thay đổi
            if (activeTaskUIList.Count != activeMachine.craftingQueue.Count)
            {
                RedrawCraftingQueue();
            }

            // The queue slots are blank prefabs, and this loop fills in name, progress and timer
            // every frame.
            for (int i = 0; i < activeMachine.craftingQueue.Count; i++)
            {
                if (i < activeTaskUIList.Count && activeTaskUIList[i] != null)
                {
                    var task = activeMachine.craftingQueue[i];
                    GameObject slotObj = activeTaskUIList[i];
                    
                    // Cập nhật slider và timer text bên trong slotObj thông qua hàm tìm kiếm đa tầng
                    TextMeshProUGUI txtName = FindComponentByName<TextMeshProUGUI>(slotObj, "txtName");
                    Slider slider = FindComponentByName<Slider>(slotObj, "sliderProgress");
                    TextMeshProUGUI txtTimer = FindComponentByName<TextMeshProUGUI>(slotObj, "txtTimer");

                    var r = activeMachine.FindRecipe(task.recipeName);
                    if (r != null)
                    {
                        if (txtName != null) txtName.text = $"{r.recipeName} (x{task.amount})";
                    }
                    else
                    {
                        if (txtName != null) txtName.text = $"{task.recipeName} (x{task.amount})";
                    }

                    if (slider != null)
                    {
                        slider.maxValue = task.maxTime;
                        // The slider shows elapsed time. For example, maxTime 120 and
                        // remainingTime 45 give 75 of 120.
                        slider.value = task.maxTime - task.remainingTime;
                    }

                    if (txtTimer != null)
                    {
                        // For example, 125.7 s gives 2 minutes and 125.7 % 60 = 5.7, truncated to
                        // 5, so the text is "02:05". Minutes of 100 or more print with more than
                        // two digits.
                        int minutes = (int)(task.remainingTime / 60);
                        int seconds = (int)(task.remainingTime % 60);
                        txtTimer.text = $"{minutes:00}:{seconds:00}";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mở Panel Viện Luyện Kim cho một máy cụ thể.
    /// </summary>
    public void OpenRefinery(PlayerRefineryMachine machine)
    {
        if (machine == null) return;

        // Unsubscribe from the previous machine first. Otherwise its SyncList changes would keep
        // redrawing this panel for a machine no longer shown. Reopening the same machine does -=
        // before +=, so handlers are never doubled.
        if (activeMachine != null)
        {
            // Hủy đăng ký sự kiện cũ
            activeMachine.gemSockets.OnChange -= OnGemSocketsChanged;
            activeMachine.pendingOutputs.OnChange -= OnPendingOutputsChanged;
            activeMachine.craftingQueue.OnChange -= OnCraftingQueueChanged;
        }

        activeMachine = machine;

        // Đăng ký sự kiện đồng bộ lại giao diện khi máy thay đổi
        activeMachine.gemSockets.OnChange += OnGemSocketsChanged;
        activeMachine.pendingOutputs.OnChange += OnPendingOutputsChanged;
        activeMachine.craftingQueue.OnChange += OnCraftingQueueChanged;

        panelRefinery.SetActive(true);
        panelGemSelection.SetActive(false);

        // Reset mảng chọn số lượng khi mở máy mới
        selectedQuantities.Clear();

        // Xóa sạch danh sách tracking slot live cũ trước khi vẽ lại
        foreach (var ui in activeTaskUIList)
        {
            if (ui != null) Destroy(ui);
        }
        activeTaskUIList.Clear();

        RedrawRecipes();
        RedrawPendingOutputs();
        RedrawCraftingQueue();
    }

    /// <summary>
    /// Đóng Panel Luyện Kim.
    /// </summary>
    public void CloseRefinery()
    {
        if (activeMachine != null)
        {
            // GIẢI PHÓNG CÁC LISTENER TRƯỚC KHI ĐÓNG
            activeMachine.gemSockets.OnChange -= OnGemSocketsChanged;
            activeMachine.pendingOutputs.OnChange -= OnPendingOutputsChanged;
            activeMachine.craftingQueue.OnChange -= OnCraftingQueueChanged;
            // Setting this to null stops Update and keeps OnDestroy from unsubscribing a second
            // time.
            activeMachine = null;
        }

        // Xóa sạch danh sách tracking khi đóng
        foreach (var ui in activeTaskUIList)
        {
            if (ui != null) Destroy(ui);
        }
        activeTaskUIList.Clear();

        panelRefinery.SetActive(false);
        panelGemSelection.SetActive(false);
    }

    /// <summary>
    /// Giải phóng bộ nhớ Listener khi đối tượng bị phá hủy đột ngột.
    /// </summary>
    private void OnDestroy()
    {
        // Without this the machine's SyncLists would keep calling into a destroyed manager.
        if (activeMachine != null)
        {
            activeMachine.gemSockets.OnChange -= OnGemSocketsChanged;
            activeMachine.pendingOutputs.OnChange -= OnPendingOutputsChanged;
            activeMachine.craftingQueue.OnChange -= OnCraftingQueueChanged;
        }
    }

    private void OnGemSocketsChanged(SyncListOperation op, int index, string oldItem, string newItem, bool asServer)
    {
        // On a host the SyncList raises OnChange for both the server and the client side. Only the
        // client-side call is handled, so each change redraws once.
        if (asServer) return;
        // Socketed gems can change the available recipes and the craft-time multiplier shown on
        // them.
        RedrawRecipes(); // Vẽ lại để áp dụng hiệu quả Đá Ma Thuật
    }

    private void OnPendingOutputsChanged(SyncListOperation op, int index, PlayerRefineryMachine.PendingOutput oldItem, PlayerRefineryMachine.PendingOutput newItem, bool asServer)
    {
        if (asServer) return;
        RedrawPendingOutputs();
    }

    private void OnCraftingQueueChanged(SyncListOperation op, int index, PlayerRefineryMachine.CraftingTask oldItem, PlayerRefineryMachine.CraftingTask newItem, bool asServer)
    {
        if (asServer) return;
        RedrawCraftingQueue();
    }

    /// <summary>
    /// Gửi lệnh nộp Chip Hỏng (1, 10 hoặc Tất cả).
    /// </summary>
    private void ContributeChips(int amount)
    {
        if (activeMachine == null || InventoryManager.Instance == null) return;

        int currentChip = InventoryManager.Instance.GetItemCount(activeMachine.chipItemName);
        if (currentChip <= 0)
        {
            Debug.LogWarning("[Refinery UI] Không có Chip Hỏng trong balo!");
            return;
        }

        int actualAmount = amount;
        // -1 is the "contribute all" sentinel set on btnContributeAll. For example, 25 chips in
        // the bag with 40 of 50 contributed sends 10. If the machine is already full, remaining is
        // 0 or less and nothing is sent.
        if (amount == -1)
        {
            // Nộp tất cả -> Giới hạn bằng số còn thiếu của máy
            int remaining = activeMachine.requiredChipsCount - activeMachine.contributedChips.Value;
            actualAmount = Mathf.Min(currentChip, remaining);
        }

        if (actualAmount > 0)
        {
            activeMachine.CmdContributeChips(actualAmount);
        }
    }

    private void OnSocketClicked(int index)
    {
        if (activeMachine == null) return;

        if (!activeMachine.IsSocketUnlocked(index))
        {
            Debug.LogWarning("[Refinery UI] Ô khảm này đang bị khóa!");
            return;
        }

        // An empty string marks an empty socket. Clicking it opens gem selection, while clicking a
        // filled socket unsockets at once.
        if (string.IsNullOrEmpty(activeMachine.gemSockets[index]))
        {
            OpenGemSelection(index);
        }
        else
        {
            activeMachine.CmdUnsocketGem(index);
        }
    }

    private void OpenGemSelection(int socketIndex)
    {
        // Kept until a gem is chosen or the overlay closes, so the select buttons know which
        // socket to fill.
        activeSelectingSocketIndex = socketIndex;
        panelGemSelection.SetActive(true);
        RedrawGemSelection();
    }

    private void CloseGemSelection()
    {
        activeSelectingSocketIndex = -1;
        panelGemSelection.SetActive(false);
    }

    private void RedrawGemSelection()
    {
        if (gridGems == null || prefabGemSelectSlot == null || InventoryManager.Instance == null) return;

        // Destroy takes effect at the end of the frame, so removing children while iterating the
        // transform is allowed. The old children remain until then.
        foreach (Transform child in gridGems) Destroy(child.gameObject);

        // Only unlocked backpack slots are scanned, capped at the slot list's length.
        int activeSlots = Mathf.Min(InventoryManager.Instance.currentUnlockedSlots, InventoryManager.Instance.allBackpackSlots.Count);
        // A gem split across several backpack slots gets one entry, and its count is the
        // backpack-wide total.
        HashSet<string> collectedGems = new HashSet<string>();

        for (int i = 0; i < activeSlots; i++)
        {
            var slotObj = InventoryManager.Instance.allBackpackSlots[i];
            if (slotObj == null) continue;

            InventorySlot inv = slotObj.GetComponent<InventorySlot>();
            if (inv != null && inv.currentItem != null)
            {
                ItemData data = inv.currentItem;
                if (IsGemCategory(data.category) && !collectedGems.Contains(data.itemName))
                {
                    collectedGems.Add(data.itemName);
                    int totalInStock = InventoryManager.Instance.GetItemCount(data.itemName);

                    GameObject newGemSlot = Instantiate(prefabGemSelectSlot, gridGems);
                    Image imgIcon = FindComponentByName<Image>(newGemSlot, "imgIcon");
                    TextMeshProUGUI txtName = FindComponentByName<TextMeshProUGUI>(newGemSlot, "txtName");
                    TextMeshProUGUI txtLevel = FindComponentByName<TextMeshProUGUI>(newGemSlot, "txtLevel");
                    TextMeshProUGUI txtCount = FindComponentByName<TextMeshProUGUI>(newGemSlot, "txtCount");
                    Button btnSelect = newGemSlot.GetComponent<Button>();

                    if (imgIcon != null) imgIcon.sprite = data.icon;
                    if (txtName != null) txtName.text = data.itemName;
                    if (txtLevel != null) txtLevel.text = $"Cấp {data.gemLevel}";
                    if (txtCount != null) txtCount.text = $"x{totalInStock}";

                    string selectedGemName = data.itemName;
                    if (btnSelect != null)
                    {
                        // RemoveAllListeners clears only runtime listeners. Listeners set in the
                        // Inspector on the prefab stay.
                        btnSelect.onClick.RemoveAllListeners();
                        btnSelect.onClick.AddListener(() =>
                        {
                            // A click after CloseGemSelection finds -1 here and does nothing.
                            if (activeMachine != null && activeSelectingSocketIndex != -1)
                            {
                                activeMachine.CmdSocketGem(activeSelectingSocketIndex, selectedGemName);
                                // The overlay closes as soon as the command is sent, without
                                // waiting for the server's result.
                                CloseGemSelection();
                            }
                        });
                    }
                }
            }
        }
    }

    private void RedrawRecipes()
    {
        if (gridRecipes == null || prefabRecipeSlot == null || activeMachine == null) return;

        foreach (Transform child in gridRecipes) Destroy(child.gameObject);

        List<MachineRecipe> available = activeMachine.GetAvailableRecipes();
        foreach (var recipe in available)
        {
            // Recipes missing either item are skipped, so the code below can dereference both.
            if (recipe == null || recipe.inputItem == null || recipe.outputItem == null) continue;

            // Mặc định số lượng chọn là 1
            if (!selectedQuantities.ContainsKey(recipe.recipeName))
            {
                selectedQuantities[recipe.recipeName] = 1;
            }

            GameObject newRecipeSlot = Instantiate(prefabRecipeSlot, gridRecipes);

            // Tìm kiếm Component Đa Tầng theo tên để đảm bảo render chính xác dù bị bọc trong Layout Group
            Image imgInput = FindComponentByName<Image>(newRecipeSlot, "imgInput");
            TextMeshProUGUI txtInputName = FindComponentByName<TextMeshProUGUI>(newRecipeSlot, "txtInputName");
            TextMeshProUGUI txtInputAmount = FindComponentByName<TextMeshProUGUI>(newRecipeSlot, "txtInputAmount");

            Image imgOutput = FindComponentByName<Image>(newRecipeSlot, "imgOutput");
            TextMeshProUGUI txtOutputName = FindComponentByName<TextMeshProUGUI>(newRecipeSlot, "txtOutputName");
            TextMeshProUGUI txtOutputAmount = FindComponentByName<TextMeshProUGUI>(newRecipeSlot, "txtOutputAmount");

            TextMeshProUGUI txtTime = FindComponentByName<TextMeshProUGUI>(newRecipeSlot, "txtTime");

            TextMeshProUGUI txtQuantity = FindComponentByName<TextMeshProUGUI>(newRecipeSlot, "txtQuantity");
            Button btnMinus = FindComponentByName<Button>(newRecipeSlot, "btnMinus");
            Button btnPlus = FindComponentByName<Button>(newRecipeSlot, "btnPlus");

            Button btnCraft = FindComponentByName<Button>(newRecipeSlot, "btnCraft");

            if (imgInput != null) imgInput.sprite = recipe.inputItem.icon;
            if (txtInputName != null) txtInputName.text = recipe.inputItem.itemName;

            if (imgOutput != null) imgOutput.sprite = recipe.outputItem.icon;
            if (txtOutputName != null) txtOutputName.text = recipe.outputItem.itemName;

            // Thời gian chế tạo — nằm NGANG: hiển thị giây thực tế đã nhân Đá Tốc Độ (ghi đè text Inspector "Xx").
            if (txtTime != null)
            {
                // For example, 10 s with a multiplier of 0.75 shows "7.5 giây/món  (-25%)". A
                // multiplier of 0.999 or more, including values above 1, shows the unmultiplied
                // base time.
                float mult0 = activeMachine != null ? activeMachine.GetCraftTimeMultiplier() : 1f;
                float effSec = recipe.craftTimeSeconds * mult0;
                txtTime.text = (mult0 < 0.999f)
                    ? $"{effSec:0.#} giây/món  (-{Mathf.RoundToInt((1f - mult0) * 100f)}%)"
                    : $"{recipe.craftTimeSeconds} giây/món";
            }

            // Giữ con trỏ tham chiếu cục bộ cho closure lambda
            string rName = recipe.recipeName;

            System.Action UpdateSlotQuantityText = () =>
            {
                // The quantity is read from the dictionary at call time, so the + and - handlers
                // see the current value.
                int q = selectedQuantities[rName];
                if (txtQuantity != null) txtQuantity.text = q.ToString();

                // For example, inputAmount 3 and q 4 need 12; outputAmount 2 shows x8.
                int reqInput = recipe.inputAmount * q;
                int reqOutput = recipe.outputAmount * q;

                // Lấy số lượng Nguyên Liệu hiện có trong Balo
                int currentInBag = InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(recipe.inputItem.itemName) : 0;

                // Hiển thị số lượng hiện có / Số lượng yêu cầu (phân biệt màu xanh đủ / đỏ thiếu)
                if (txtInputAmount != null)
                {
                    txtInputAmount.text = $"{currentInBag} / {reqInput}";
                    txtInputAmount.color = (currentInBag >= reqInput) ? Color.green : Color.red;
                }
                if (txtOutputAmount != null)
                {
                    txtOutputAmount.text = $"x{reqOutput}";
                }
            };

            // Khởi tạo text hiển thị ban đầu
            UpdateSlotQuantityText();

            // Đăng ký sự kiện bấm nút Trừ (-)
            if (btnMinus != null)
            {
                btnMinus.onClick.RemoveAllListeners();
                btnMinus.onClick.AddListener(() =>
                {
                    // The lower bound is 1.
                    if (selectedQuantities[rName] > 1)
                    {
                        selectedQuantities[rName]--;
                        UpdateSlotQuantityText();
                    }
                });
            }

            // Đăng ký sự kiện bấm nút Cộng (+)
            if (btnPlus != null)
            {
                btnPlus.onClick.RemoveAllListeners();
                btnPlus.onClick.AddListener(() =>
                {
                    // The max batch is read on every click, so a changed limit applies at once. A
                    // quantity already above a lowered limit is not reduced here.
                    int maxBatch = activeMachine.GetMaxBatchSize();
                    if (selectedQuantities[rName] < maxBatch)
                    {
                        selectedQuantities[rName]++;
                        UpdateSlotQuantityText();
                    }
                });
            }

            // Đăng ký sự kiện bấm nút Khởi động (Craft)
            if (btnCraft != null)
            {
                btnCraft.onClick.RemoveAllListeners();
                btnCraft.onClick.AddListener(() =>
                {
                    int amountToCraft = selectedQuantities[rName];
                    activeMachine.CmdStartCraft(rName, amountToCraft);
                });
            }
        }
    }

    private void RedrawCraftingQueue()
    {
        if (gridCraftingTasks == null || prefabCraftingTaskSlot == null || activeMachine == null) return;

        // Xóa sạch các ô UI và reset mảng tracking trước khi vẽ lại
        foreach (var uiObj in activeTaskUIList)
        {
            if (uiObj != null) Destroy(uiObj);
        }
        activeTaskUIList.Clear();

        // Vẽ theo số lượng task thực tế
        for (int i = 0; i < activeMachine.craftingQueue.Count; i++)
        {
            // Empty slots are created here and stored in activeTaskUIList so Update can fill them
            // by index.
            GameObject newTaskSlot = Instantiate(prefabCraftingTaskSlot, gridCraftingTasks);
            activeTaskUIList.Add(newTaskSlot);
        }
    }

    private void RedrawPendingOutputs()
    {
        if (gridPendingOutputs == null || prefabPendingSlot == null || activeMachine == null) return;

        foreach (Transform child in gridPendingOutputs) Destroy(child.gameObject);

        for (int i = 0; i < activeMachine.pendingOutputs.Count; i++)
        {
            var output = activeMachine.pendingOutputs[i];
            GameObject newPendingSlot = Instantiate(prefabPendingSlot, gridPendingOutputs);

            // Tìm kiếm Component Đa Tầng
            Image imgIcon = FindComponentByName<Image>(newPendingSlot, "imgIcon");
            TextMeshProUGUI txtName = FindComponentByName<TextMeshProUGUI>(newPendingSlot, "txtName");
            TextMeshProUGUI txtCount = FindComponentByName<TextMeshProUGUI>(newPendingSlot, "txtCount");
            Button btnClaim = FindComponentByName<Button>(newPendingSlot, "btnClaim");

            // Fallback nếu không tìm thấy theo tên cụ thể trong Grid Child
            if (btnClaim == null)
            {
                // This picks the first Button in hierarchy order, which can be one on the slot
                // root itself.
                btnClaim = newPendingSlot.GetComponentInChildren<Button>();
            }

            ItemData itemData = PlayerRefineryMachine.FindItemDataLocal(output.itemName);
            if (itemData != null)
            {
                if (imgIcon != null) imgIcon.sprite = itemData.icon;
                if (txtName != null) txtName.text = itemData.itemName;
            }
            else
            {
                if (txtName != null) txtName.text = output.itemName;
            }

            if (txtCount != null) txtCount.text = $"x{output.amount}";

            // Local copy for the closure. It is the output's position at the time of the redraw,
            // and every pendingOutputs change redraws this grid, so the buttons stay aligned with
            // the list.
            int index = i;
            if (btnClaim != null)
            {
                btnClaim.onClick.RemoveAllListeners();
                btnClaim.onClick.AddListener(() =>
                {
                    activeMachine.CmdClaimOutput(index);
                });
            }
        }
    }

    /// <summary>
    /// Kiểm tra một mặt hàng là loại Ngọc (Gem).
    /// </summary>
    private bool IsGemCategory(ItemData.ItemCategory cat)
    {
        // Only these categories appear in the gem selection overlay.
        return cat == ItemData.ItemCategory.Gem_Green ||
               cat == ItemData.ItemCategory.Gem_Red ||
               cat == ItemData.ItemCategory.Gem_Yellow ||
               cat == ItemData.ItemCategory.Gem_Rainbow ||
               cat == ItemData.ItemCategory.Gem_Blue;
    }

    /// <summary>
    /// Tìm cục bộ component bên trong Prefab (bao gồm các Layout Group con), bất kể được bọc trong GameObject tên gì.
    /// </summary>
    private T FindComponentByName<T>(GameObject parent, string name) where T : Component
    {
        // Inactive children are included. The first case-insensitive name match in hierarchy order
        // wins, and null is returned when nothing matches, so callers check for null.
        var components = parent.GetComponentsInChildren<T>(true);
        foreach (var comp in components)
        {
            if (comp.gameObject.name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
            {
                return comp;
            }
        }
        return null;
    }
}
