/*
 * Runs the backpack screen as a singleton MonoBehaviour. Start wires the buttons, and
 * ShowActionMenu records the chosen slot for the use, drop and split handlers. Use, drop, split,
 * sort, unlock and unequip are sent to PlayerStats as requests, while the add, remove and count
 * helpers edit the unlocked slot objects locally. GetInventoryJson and LoadInventoryFromJson
 * convert the unlocked count, backpack stacks in slot order, the five equipped names with their
 * upgrade stats, and any cooking-pot contents to and from JSON. selectedSlot is shared state:
 * ShowActionMenu sets it, HideActionMenu and CloseSplitPanel clear it, and removal and loading
 * both read it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class InventoryManager : MonoBehaviour
{
    /// <summary>
    /// Filled by Awake with the first instance. Other scripts reach the backpack through this
    /// field.
    /// </summary>
    public static InventoryManager Instance;

    [Header("Giao diện Balo")]
    public GameObject inventoryWindow; 
    public GameObject equipmentPanel;
    /// <summary>Ảnh hiển thị nhân vật.</summary>
    public Image characterPreviewImage;
    public Button openBackpackBtn; 
    public Button expandBagBtn;    
    public Button sortBtn;         
    /// <summary>Nút đóng balo.</summary>
    public Button btnCloseInventory; 

    [Header("Action Menu (Sử dụng/Vứt/Tách)")]
    public GameObject actionMenu;  
    public Button btnUse;
    public Button btnDrop;
    public Button btnSplit;        
    public Button btnCloseAction;

    [Header("Split Panel (Bảng Tách đồ)")]
    public GameObject splitPanel;           
    public Slider splitSlider;              
    public TextMeshProUGUI txtSplitAmount;  
    public Button btnSplitOK;               
    public Button btnSplitCancel;           

    /// <summary>
    /// The slot that the action menu and split panel act on. It is null whenever neither panel was
    /// opened from a slot, and every handler below checks for that.
    /// </summary>
    private InventorySlot selectedSlot;

    public InventorySlot SelectedSlot
    {
        get { return selectedSlot; }
    }

    /// <summary>
    /// The first manager to wake keeps the singleton. Any later one destroys its whole GameObject,
    /// not just this component.
    /// </summary>
    void Awake() { if (Instance == null) Instance = this; else Destroy(gameObject); }

    void Start()
    {
        // All three panels start hidden, so the backpack only appears through ToggleInventory or
        // OpenInventoryForCooking.
        if (inventoryWindow != null) inventoryWindow.SetActive(false);
        if (actionMenu != null) actionMenu.SetActive(false);
        if (splitPanel != null) splitPanel.SetActive(false);

        if (openBackpackBtn != null) openBackpackBtn.onClick.AddListener(ToggleInventory);
        if (expandBagBtn != null) expandBagBtn.onClick.AddListener(RequestUnlockBagSlots);
        if (btnCloseInventory != null) btnCloseInventory.onClick.AddListener(CloseInventory);

        if (btnUse != null) btnUse.onClick.AddListener(UseItem);
        if (btnDrop != null) btnDrop.onClick.AddListener(DropItem);
        if (btnSplit != null) btnSplit.onClick.AddListener(OpenSplitPanel);
        if (btnCloseAction != null) btnCloseAction.onClick.AddListener(HideActionMenu);

        // onValueChanged passes the new float, but UpdateSplitText reads the slider itself, so a
        // parameterless delegate is used to adapt it.
        if (splitSlider != null) splitSlider.onValueChanged.AddListener(delegate { UpdateSplitText(); });
        if (btnSplitOK != null) btnSplitOK.onClick.AddListener(ConfirmSplit);
        if (btnSplitCancel != null) btnSplitCancel.onClick.AddListener(CloseSplitPanel);

        if (sortBtn != null) sortBtn.onClick.AddListener(RequestSortInventory);

        // Nạp đồ từ JSON của server nếu có
        if (PlayerStats.Instance != null && !string.IsNullOrEmpty(PlayerStats.Instance.serverInventoryJson))
        {
            // LoadInventoryFromJson already calls RefreshVisibleSlots after applying the saved
            // slot count, so only the branch without JSON needs its own refresh.
            LoadInventoryFromJson(PlayerStats.Instance.serverInventoryJson);
        }
        else
        {
            // Cập nhật giao diện lần đầu nếu không có JSON
            RefreshVisibleSlots();
        }
    }

    /// <summary>Tháo trang bị ở ô index.</summary>
    public void UnequipSlot(int index)
    {
        // Only the slot index is sent; the server-side unequip decides the outcome. The equip
        // sound plays only when PlayerStats exists to receive the request.
        if (PlayerStats.Instance != null)
        {
            PlayerStats.Instance.CmdUnequipItem(index);
            GameAudioManager.Play("equip", 0.8f, 0.9f);
        }
    }

    public void ToggleInventory()
    {
        if (inventoryWindow != null)
        {
            // The sound is chosen after the flip, so "ui_open" plays when the window has just
            // become visible. The equipment panel is re-enabled in both directions, which undoes
            // the hiding done by OpenInventoryForCooking.
            inventoryWindow.SetActive(!inventoryWindow.activeSelf);
            GameAudioManager.Play(inventoryWindow.activeSelf ? "ui_open" : "ui_close", 1f, 1f);
            if (equipmentPanel != null) equipmentPanel.SetActive(true);
            // The expand button and the character preview are refreshed only when the window
            // opens, not when it closes.
            if (inventoryWindow.activeSelf) CapNhatNutMoRong();
            // Chụp ảnh nhân vật khi mở balo
            if (inventoryWindow.activeSelf && characterPreviewImage != null)
                XemTruocNhanVatBaLo.GanVao(characterPreviewImage);
        }
    }

    public void CloseInventory()
    {
        // The close sound plays only if the window was actually open. Closing still runs when it
        // was already hidden, so the cooking panel and any open chest get shut either way.
        if (inventoryWindow != null && inventoryWindow.activeSelf)
            GameAudioManager.Play("ui_close", 1f, 1f);
        if (inventoryWindow != null) inventoryWindow.SetActive(false);
        
        // ★ Khi tắt balo, bật lại bảng trang bị
        if (equipmentPanel != null) equipmentPanel.SetActive(true);
        
        // ★ Đóng bảng bếp nếu đang mở
        if (CookingUI.Instance != null && CookingUI.Instance.cookingPanel != null && CookingUI.Instance.cookingPanel.activeSelf)
            CookingUI.Instance.cookingPanel.SetActive(false);

        // ★ Đóng rương nếu đang mở
        if (ChestUI.Instance != null && ChestUI.Instance.DangMo)
            ChestUI.Instance.DongRuong(false);
    }

    /// <summary>Mở balo để nấu ăn (ẩn bảng trang bị).</summary>
    public void OpenInventoryForCooking()
    {
        // Opens without a sound and hides the equipment panel. HideActionMenu also drops any
        // selection left over from earlier.
        if (inventoryWindow != null) inventoryWindow.SetActive(true);
        if (equipmentPanel != null) equipmentPanel.SetActive(false);
        HideActionMenu();
    }

    // ========================================================================
    // QUẢN LÝ Ô TRONG BALO
    // ========================================================================
    private void RefreshVisibleSlots()
    {
        // Shows the first currentUnlockedSlots slot objects and hides the rest. For example, with
        // 30 unlocked and 100 objects, indexes 0–29 are active and 30–99 are hidden.
        for (int i = 0; i < allBackpackSlots.Count; i++)
        {
            if (allBackpackSlots[i] != null)
                allBackpackSlots[i].SetActive(i < currentUnlockedSlots);
        }
        CapNhatNutMoRong();
    }

    private void CapNhatNutMoRong()
    {
        if (expandBagBtn == null) return;

        // 100 is the same ceiling that LoadInventoryFromJson clamps to, so the button disappears
        // once the bag is fully unlocked. SetActive is called only when the state actually
        // changes.
        bool coTheMoRong = currentUnlockedSlots < 100;
        if (expandBagBtn.gameObject.activeSelf != coTheMoRong)
            expandBagBtn.gameObject.SetActive(coTheMoRong);
        if (!coTheMoRong) return;

        expandBagBtn.interactable = true;
        // Moves the button to the end of its parent's children, so it follows the slot objects in
        // hierarchy order.
        expandBagBtn.transform.SetAsLastSibling();
    }

    // ========================================================================
    // LOGIC ACTION MENU
    // ========================================================================
    public void ShowActionMenu(InventorySlot slot)
    {
        // Showing the menu also hides the split panel, so at most one of the two is open for the
        // selected slot.
        selectedSlot = slot;
        if (actionMenu != null) actionMenu.SetActive(true);
        if (splitPanel != null) splitPanel.SetActive(false);

        // Tên vật phẩm + số lượng ngay cạnh Action Menu.
        var txtDaChon = actionMenu != null ? actionMenu.transform.Find("TxtDaChon") : null;
        var tenText = txtDaChon != null ? txtDaChon.GetComponent<TMP_Text>() : null;
        if (tenText != null)
            tenText.text = (slot == null || slot.currentItem == null)
                ? ""
                : slot.amount > 1
                    ? $"{slot.currentItem.itemName}  ×{slot.amount}"
                    : slot.currentItem.itemName;

        // Splitting needs at least one unit to stay behind, so stacks of 0 or 1 disable the
        // button. A null slot falls through to the else branch, which leaves the button enabled;
        // OpenSplitPanel repeats the check.
        if (slot != null && slot.amount <= 1 && btnSplit != null)
            btnSplit.interactable = false;
        else if (btnSplit != null)
            btnSplit.interactable = true;
    }

    /// <summary>
    /// Clearing selectedSlot here means every handler called afterwards sees no selection.
    /// </summary>
    public void HideActionMenu()
    {
        if (actionMenu != null) actionMenu.SetActive(false);
        selectedSlot = null;
    }

    void UseItem()
    {
        // The order of checks decides the path: an item-specific command first, then pet food,
        // then consumables and gift boxes through the server, and finally local use for everything
        // else.
        if (selectedSlot == null || selectedSlot.currentItem == null) { HideActionMenu(); return; }
        ItemData itemToUse = selectedSlot.currentItem;

        // Món có lệnh server riêng (đồ sự kiện, thú cưỡi, đồ nuôi thú, sưu tầm) đi lệnh đó, không qua hồi máu / mặc đồ.
        if (selectedSlot.DungLenhRieng()) return;

        // Pet items that are not gift boxes are used directly when they restore no health, or when
        // the pet panel is open. Pet items that do heal fall through to the consumable check
        // below.
        if (itemToUse.petExpProvide > 0 && !itemToUse.isGiftBox)
        {
            // Đồ Pet: dùng trực tiếp nếu không hồi máu, hoặc khi panel Pet đang mở.
            if (itemToUse.healthRestoreAmount <= 0 || (PetUIManager.Instance != null && PetUIManager.Instance.IsPanelActive()))
            {
                selectedSlot.UseItemAction();
                return;
            }
        }
        
        // ★ Đồ tiêu hao và hộp quà được xử lý qua ServerRpc
        if (selectedSlot.currentItem.type == ItemData.ItemType.Consumable || selectedSlot.currentItem.isGiftBox)
        {
            // Slot data is pushed before the RPC so the server works from the client's current
            // slots. The item is named rather than indexed, and the menu is left open on this
            // path.
            if (PlayerStats.Instance != null)
            {
                PlayerStats.Instance.SyncClientDataToServer(); // Đẩy data ô đồ lên trước khi dùng
                PlayerStats.Instance.UseConsumableServerRpc(selectedSlot.currentItem.itemName);
            }
            return;
        }

        // After a local use, the menu closes only if the slot ended up empty; otherwise it stays
        // open so the item can be used again.
        InventorySlot slot = selectedSlot;
        slot.UseItemAction();

        if (slot == null || slot.currentItem == null || slot.amount <= 0) HideActionMenu();
    }

    void DropItem()
    {
        // GetSlotIndex returns -1 when nothing is selected, which skips the request. The item name
        // travels with the index, and the menu closes whether or not a request was sent.
        int slotIndex = GetSlotIndex(selectedSlot);
        if (slotIndex >= 0 && PlayerStats.Instance != null)
        {
            PlayerStats.Instance.CmdDropItem(slotIndex, selectedSlot.currentItem != null ? selectedSlot.currentItem.itemName : "");
        }
        HideActionMenu();
    }

    void RequestSortInventory()
    {
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdSortInventory();
    }

    void RequestUnlockBagSlots()
    {
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdUnlockBagSlots();
    }

    /// <summary>Tìm index của slot trong mảng allBackpackSlots</summary>
    public int GetSlotIndex(InventorySlot slot)
    {
        // A linear search over every slot object, including locked ones, matched by component
        // identity. It returns -1 for null or for a slot that is not in the list.
        if (slot == null) return -1;
        for (int i = 0; i < allBackpackSlots.Count; i++)
        {
            if (allBackpackSlots[i] != null && allBackpackSlots[i].GetComponent<InventorySlot>() == slot)
                return i;
        }
        return -1;
    }
    
    // ========================================================================
    // LOGIC TÁCH ĐỒ (SPLIT ITEM)
    // ========================================================================
    private void OpenSplitPanel()
    {
        // ★ Guard: phải có slot + item + amount > 1 mới tách được
        if (selectedSlot == null || selectedSlot.currentItem == null || selectedSlot.amount <= 1) return;

        // Only the action menu is hidden; selectedSlot stays set because ConfirmSplit needs it.
        // The slider range 1..amount-1 always leaves at least one unit behind: a stack of 5 gives
        // 1–4.
        if (actionMenu != null) actionMenu.SetActive(false);
        if (splitPanel != null)
        {
            splitPanel.SetActive(true);
            if (splitSlider != null)
            {
                splitSlider.minValue = 1;
                splitSlider.maxValue = selectedSlot.amount - 1;
                splitSlider.value = 1;
            }
            UpdateSplitText();
        }
    }

    private void UpdateSplitText()
    {
        if (txtSplitAmount != null && splitSlider != null)
        {
            // Shows the slider's float value using its default string form.
            txtSplitAmount.text = splitSlider.value.ToString();
        }
    }

    private void ConfirmSplit()
    {
        // ★ Guard: selectedSlot và item không được null
        if (selectedSlot == null || selectedSlot.currentItem == null || splitSlider == null)
        {
            CloseSplitPanel();
            return;
        }

        // The cast truncates toward zero, and the value is then capped at amount-1. A stack of 5
        // with a slider at 7 sends 4; a stack of 1 gives 0, which closes the panel without sending
        // anything.
        int splitAmount = (int)splitSlider.value;
        if (splitAmount >= selectedSlot.amount) splitAmount = selectedSlot.amount - 1;
        if (splitAmount <= 0) { CloseSplitPanel(); return; }

        int slotIndex = GetSlotIndex(selectedSlot);
        if (slotIndex >= 0 && PlayerStats.Instance != null)
        {
            // The split itself happens on the server, and this call changes no slot locally.
            // CloseSplitPanel then clears the selection.
            PlayerStats.Instance.CmdSplitItem(slotIndex, splitAmount, selectedSlot.currentItem.itemName);
        }
        CloseSplitPanel();
    }

    /// <summary>
    /// Clears the selection without reopening the action menu, so both panels end up closed.
    /// </summary>
    private void CloseSplitPanel()
    {
        if (splitPanel != null) splitPanel.SetActive(false);
        selectedSlot = null;
    }

    // ========================================================================
    // LOGIC METHOD CHUNG
    // ========================================================================
    /// <summary>Thêm vật phẩm — stack tối đa: maxStack > 0 ? maxStack : 99</summary>
    public bool AddItemToInventory(ItemData item, int count, string instanceId = null, InventoryItemData fullData = null)
    {
        // Only unlocked slots are considered. The first pass tops up existing stacks with the same
        // itemName, and the second puts the whole remainder into the first empty slot. For
        // example, with maxStack 0 (so the cap is 99), a stack of 95 and an add of 10, the stack
        // gets 4 and 6 go into an empty slot.
        if (item == null || count <= 0) return false;

        List<InventorySlot> activeSlots = new List<InventorySlot>();
        int safeSlotLimit = Mathf.Min(currentUnlockedSlots, allBackpackSlots.Count);
        for (int i = 0; i < safeSlotLimit; i++)
        {
            if (allBackpackSlots[i] != null)
            {
                InventorySlot slot = allBackpackSlots[i].GetComponent<InventorySlot>();
                if (slot != null) activeSlots.Add(slot);
            }
        }

        // Chỉ stack khi không có instanceId (không có bonus stats riêng lẻ)
        if (item.isStackable && string.IsNullOrEmpty(instanceId))
        {
            // Stacking is skipped for items with an instanceId, so those always take an empty slot
            // of their own.
            int maxStack = item.maxStack > 0 ? item.maxStack : 99;
            foreach (InventorySlot slot in activeSlots)
            {
                if (slot.currentItem != null && slot.currentItem.itemName == item.itemName)
                {
                    int availableInStack = maxStack - slot.amount;
                    if (availableInStack > 0)
                    {
                        int amountToAdd = Mathf.Min(availableInStack, count);
                        slot.AddAmount(amountToAdd);
                        count -= amountToAdd;
                        if (count <= 0) return true;
                    }
                }
            }
        }

        // If no empty slot is found, the top-ups already made in the first pass stay applied, even
        // though the method returns false.
        if (count > 0)
        {
            foreach (InventorySlot slot in activeSlots)
            {
                if (slot.currentItem == null)
                {
                    // The remainder is placed as one count in this single slot and is not split up
                    // by maxStack. The instanceId and upgrade data are attached to this new slot
                    // only.
                    slot.AddItem(item, count);
                    if (!string.IsNullOrEmpty(instanceId)) slot.instanceId = instanceId;
                    if (fullData != null) slot.SetUpgradeData(fullData);
                    return true;
                }
            }
        }
        Debug.LogWarning("<color=red>Balo đầy! Không thể thêm vật phẩm thu hoạch.</color>");
        return false; 
    }

    public bool RemoveItemFromInventory(string itemName, int amountToRemove)
    {
        // A name matches either the item's itemName or its asset name. The selected slot is
        // drained first, so the stack the player is looking at shrinks before any other stack.
        if (string.IsNullOrEmpty(itemName) || amountToRemove <= 0) return false;

        // ★ Ưu tiên trừ từ slot đang chọn (nếu cùng tên)
        if (selectedSlot != null && selectedSlot.currentItem != null &&
            (selectedSlot.currentItem.itemName == itemName || selectedSlot.currentItem.name == itemName))
        {
            int amountToTake = Mathf.Min(selectedSlot.amount, amountToRemove);
            selectedSlot.AddAmount(-amountToTake);
            amountToRemove -= amountToTake;
            
            // An emptied selected slot is cleared and the menu is closed. A slot that still holds
            // items keeps its selection highlight.
            if (selectedSlot.amount <= 0)
            {
                selectedSlot.ClearSlot();
                HideActionMenu();
            }
            else
            {
                selectedSlot.SetSelected(true);
            }

            if (amountToRemove <= 0) return true;
        }

        // ★ Sau đó mới trừ từ các slot khác
        List<InventorySlot> activeSlots = new List<InventorySlot>();
        // The remaining amount is taken from unlocked slots in index order, emptying earlier
        // stacks first.
        int safeSlotLimit = Mathf.Min(currentUnlockedSlots, allBackpackSlots.Count);
        for (int i = 0; i < safeSlotLimit; i++)
        {
            if (allBackpackSlots[i] != null)
            {
                InventorySlot slot = allBackpackSlots[i].GetComponent<InventorySlot>();
                if (slot != null) activeSlots.Add(slot);
            }
        }

        foreach (InventorySlot slot in activeSlots)
        {
            if (slot.currentItem != null && (slot.currentItem.itemName == itemName || slot.currentItem.name == itemName))
            {
                int amountToTake = Mathf.Min(slot.amount, amountToRemove);
                slot.AddAmount(-amountToTake);
                amountToRemove -= amountToTake;
                if (slot.amount <= 0) slot.ClearSlot();
                if (amountToRemove <= 0) return true;
            }
        }

        // Whatever was taken before running out stays removed. Holding 3 and removing 5 takes all
        // 3 and returns false.
        return amountToRemove <= 0;
    }

    /// <summary>Kiểm tra số lượng vật phẩm đang có trong balo</summary>
    public int GetItemCount(string itemName)
    {
        // Sums the amounts across unlocked slots only, using the same two-way name match that
        // removal uses.
        if (string.IsNullOrEmpty(itemName)) return 0;

        int count = 0;
        int safeSlotLimit = Mathf.Min(currentUnlockedSlots, allBackpackSlots.Count);
        for (int i = 0; i < safeSlotLimit; i++)
        {
            if (allBackpackSlots[i] != null)
            {
                InventorySlot slot = allBackpackSlots[i].GetComponent<InventorySlot>();
                if (slot != null && slot.currentItem != null)
                {
                    if (slot.currentItem.itemName == itemName || slot.currentItem.name == itemName)
                    {
                        count += slot.amount;
                    }
                }
            }
        }
        return count;
    }

    public string GetInventoryJson()
    {
        // The saved slot count is the current unlocked count, not the number of occupied slots.
        InventorySaveData saveData = new InventorySaveData();
        saveData.unlockedSlots = currentUnlockedSlots;

        // Equipped names come from the cache filled by LoadInventoryFromJson, and are cloned so
        // later cache writes do not change this snapshot.
        saveData.equippedItems = (string[])cachedEquippedItems.Clone();
        saveData.equippedItemsData = new InventoryItemData[5];
        if (equipmentSlots != null)
        {
            for(int i = 0; i < equipmentSlots.Length && i < 5; i++)
            {
                // A stats entry is written only for equipment slots that have both an item and
                // upgrade data; the other entries stay null.
                if (equipmentSlots[i] != null && equipmentSlots[i].upgradeData != null && equipmentSlots[i].currentItem != null)
                {
                    saveData.equippedItemsData[i] = new InventoryItemData { itemName = equipmentSlots[i].currentItem.itemName };
                    saveData.equippedItemsData[i].CopyStatsFrom(equipmentSlots[i].upgradeData);
                }
            }
        }

        int safeSlotLimit = Mathf.Min(currentUnlockedSlots, allBackpackSlots.Count);
        for(int i = 0; i < safeSlotLimit; i++)
        {
            if (allBackpackSlots[i] != null)
            {
                InventorySlot slot = allBackpackSlots[i].GetComponent<InventorySlot>();
                if (slot != null && slot.currentItem != null)
                {
                    // Empty slots are skipped, so the saved list is packed. Because loading places
                    // one record per slot in order, items in slots 0 and 3 come back in slots 0
                    // and 1.
                    if (slot.amount <= 0) continue;
                    InventoryItemData itemData = new InventoryItemData();
                    itemData.itemName = slot.currentItem.itemName;
                    itemData.amount = slot.amount;
                    itemData.instanceId = slot.instanceId;
                    itemData.CopyStatsFrom(slot.upgradeData);
                    saveData.items.Add(itemData);
                }
            }
        }

        // ====================================================================
        // Gom vật phẩm đang nằm trong nồi nấu (bảng bếp đang mở) vào dữ liệu lưu
        // ====================================================================
        if (CookingUI.Instance != null && CookingUI.Instance.cookingPanel != null && CookingUI.Instance.cookingPanel.activeSelf)
        {
            // Pot contents are saved only while the cooking panel is open. They go after the
            // backpack items with just a name and amount, so on reload they land in the next
            // backpack slots, and loading also clears the pot.
            foreach(var potSlot in CookingUI.Instance.potSlots)
            {
                if (potSlot != null && potSlot.currentItem != null && potSlot.amount > 0)
                {
                    InventoryItemData itemData = new InventoryItemData();
                    itemData.itemName = potSlot.currentItem.itemName;
                    itemData.amount = potSlot.amount;
                    saveData.items.Add(itemData);
                }
            }
        }

        return JsonUtility.ToJson(saveData); 
    }

    public void LoadInventoryFromJson(string json)
    {
        // If there is no JSON or it fails to parse, the error is logged and the bag resets to 30
        // slots. Otherwise the saved count is clamped to 30–100.
        int savedSlots = 30;
        InventorySaveData saveData = null;

        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                saveData = JsonUtility.FromJson<InventorySaveData>(json);
                if (saveData != null)
                {
                    savedSlots = Mathf.Clamp(saveData.unlockedSlots, 30, 100);
                }
            }
            catch (System.Exception e) { Debug.LogError("[InventoryManager] JSON Error: " + e.Message); }
        }

        currentUnlockedSlots = savedSlots;
        RefreshVisibleSlots();

        // The selected item's name and instanceId are remembered before the slots are wiped, so
        // the selection can be kept if the same item returns to that slot.
        string savedItemName = (selectedSlot != null && selectedSlot.currentItem != null) ? selectedSlot.currentItem.itemName : null;
        string savedItemInstanceId = (selectedSlot != null) ? selectedSlot.instanceId : null;

        // The pot is emptied to match the save format, which folds pot items into the backpack
        // list.
        if (CookingUI.Instance != null) CookingUI.Instance.ClearPotSlots();

        // Every slot object is cleared, including locked ones, so loading replaces the contents
        // instead of merging them.
        for (int i = 0; i < allBackpackSlots.Count; i++)
        {
            if (allBackpackSlots[i] != null)
            {
                InventorySlot slot = allBackpackSlots[i].GetComponent<InventorySlot>();
                if (slot != null) slot.ClearSlot();
            }
        }

        // With no item list, the backpack stays empty and the equipment slots are left as they
        // were.
        if (saveData == null || saveData.items == null) return;

        try
        {
            // On every load, all ItemData assets are reloaded from each non-empty folder in
            // THU_MUC_VAT_PHAM and gathered into one array for name lookup.
            List<ItemData> dsVatPhamNap = new List<ItemData>();
            foreach (var thuMuc in ItemData.THU_MUC_VAT_PHAM)
            {
                if (!string.IsNullOrEmpty(thuMuc))
                {
                    ItemData[] danhSach = Resources.LoadAll<ItemData>(thuMuc);
                    if (danhSach != null) dsVatPhamNap.AddRange(danhSach);
                }
            }
            ItemData[] itemAssets = dsVatPhamNap.ToArray();

            // ★ Mỗi bản ghi chiếm đúng một ô theo thứ tự (kể cả bản ghi rỗng hoặc không tìm thấy dữ liệu) để giữ nguyên vị trí đồ.
            int targetSlotIdx = 0;
            int safeSlotLimitNew = Mathf.Min(currentUnlockedSlots, allBackpackSlots.Count);
            
            // Each record uses up one slot index, even when it is empty, invalid or unknown.
            // Records past the last unlocked slot are dropped.
            for (int i = 0; i < saveData.items.Count; i++)
            {
                if (targetSlotIdx >= safeSlotLimitNew) break;

                var itemData = saveData.items[i];
                if (itemData == null || string.IsNullOrEmpty(itemData.itemName) || itemData.amount <= 0) { targetSlotIdx++; continue; }

                ItemData matchedItem = null;
                if (itemAssets != null)
                {
                    foreach (var iSo in itemAssets)
                    {
                        // The first asset whose itemName or asset name equals the saved name wins.
                        if (iSo != null && (iSo.itemName == itemData.itemName || iSo.name == itemData.itemName))
                        {
                            matchedItem = iSo;
                            break;
                        }
                    }
                }

                if (matchedItem == null)
                {
                    Debug.LogWarning($"[InventoryManager] Ô {targetSlotIdx}: không có dữ liệu cho '{itemData.itemName}' — để trống giữ chỗ.");
                    targetSlotIdx++;
                    continue;
                }

                if (allBackpackSlots[targetSlotIdx] == null) { targetSlotIdx++; continue; }
                InventorySlot targetSlot = allBackpackSlots[targetSlotIdx].GetComponent<InventorySlot>();
                
                if (targetSlot != null) 
                {
                    // The whole record is passed as upgrade data, even when it carries no
                    // instanceId.
                    targetSlot.AddItem(matchedItem, itemData.amount); 
                    if (!string.IsNullOrEmpty(itemData.instanceId)) 
                        targetSlot.instanceId = itemData.instanceId;
                    targetSlot.SetUpgradeData(itemData);
                }
                targetSlotIdx++;
            }

            // RESTORE SLOT TRANG BỊ NHÂN VẬT
            if (saveData.equippedItems != null && saveData.equippedItems.Length >= 5)
            {
                for (int i = 0; i < 5; i++)
                {
                    if (equipmentSlots[i] != null)
                    {
                        string equippedName = saveData.equippedItems[i];
                        cachedEquippedItems[i] = equippedName;
                        
                        if (string.IsNullOrEmpty(equippedName))
                        {
                            equipmentSlots[i].ClearSlot();
                        }
                        else
                        {
                            ItemData matchedItem = null;
                            if (itemAssets != null)
                            {
                                foreach (var iSo in itemAssets)
                                {
                                    if (iSo != null && (iSo.itemName == equippedName || iSo.name == equippedName))
                                    {
                                        matchedItem = iSo;
                                        break;
                                    }
                                }
                            }
                            
                            // Ô trang bị thứ 5 chỉ nhận đồ loại Special
                            if (i == 4 && matchedItem != null && matchedItem.equipType != ItemData.EquipType.Special)
                            {
                                // A non-Special item saved in the fifth slot is dropped from both
                                // the slot and the cache, so the next save writes an empty name
                                // there.
                                matchedItem = null;
                                cachedEquippedItems[i] = "";
                                equipmentSlots[i].ClearSlot();
                            }
                            
                            // A non-empty name with no matching asset leaves the slot unchanged,
                            // while the cache still keeps that name.
                            if (matchedItem != null)
                            {
                                equipmentSlots[i].AddItem(matchedItem, 1);
                                if (saveData.equippedItemsData != null && i < saveData.equippedItemsData.Length && saveData.equippedItemsData[i] != null)
                                {
                                    equipmentSlots[i].SetUpgradeData(saveData.equippedItemsData[i]);
                                }
                                else equipmentSlots[i].SetUpgradeData(null);
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception e) { Debug.LogError("[InventoryManager] Restore Error: " + e.Message); }

        // The selection survives only if the same item name and instanceId are back in that slot;
        // null and empty instanceIds count as equal. Otherwise it is unmarked and the menu closes.
        if (selectedSlot != null)
        {
            if (selectedSlot.currentItem != null && selectedSlot.currentItem.itemName == savedItemName 
                && (selectedSlot.instanceId ?? "") == (savedItemInstanceId ?? ""))
                selectedSlot.SetSelected(true);
            else
            {
                selectedSlot.SetSelected(false);
                HideActionMenu();
            }
        }
    }

    /// <summary>
    /// Five equipment slots, indexed the same way as the saved equipped arrays. Index 4 accepts
    /// only Special items when loading.
    /// </summary>
    public InventorySlot[] equipmentSlots = new InventorySlot[5];
    /// <summary>
    /// Equipped item names per slot, written only by LoadInventoryFromJson and cloned by
    /// GetInventoryJson. Until the first load, the entries are null.
    /// </summary>
    private string[] cachedEquippedItems = new string[5];

    [Header("Dữ liệu Ô đồ")]
    public List<GameObject> allBackpackSlots = new List<GameObject>();
    /// <summary>
    /// Number of usable slots, starting at 30. Loading clamps it to 30–100, and the expand button
    /// hides once it reaches 100.
    /// </summary>
    public int currentUnlockedSlots = 30;
    public int unlockCostDiamond = 10;
}
