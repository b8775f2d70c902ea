/*
 * Keeps the server's copy of a player's inventory as a JSON string and exposes server-side
 * operations on it: counting, consuming, adding with stacking, check-only capacity tests, one-off
 * and timed items, and cleanup of wrongly equipped, unknown or expired items. Each operation
 * parses the JSON into InventorySaveData, changes that copy, writes it back to serverInventoryJson
 * and, if anything changed, calls SaveToDatabase. The owner client then receives either the full
 * JSON through TargetLoadInventory or a delayed, GZip-compressed copy scheduled by HenGuiKho and
 * sent from Update. Update also runs a five-second expiry sweep and batched saves. XP and level-up
 * logic and a lookup from a network connection to its PlayerStats complete the class.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using FishNet.Connection;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.IO.Compression;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>So hai món có cùng dữ liệu nâng cấp (cường hóa, hạn, hệ số, chỉ số ngẫu nhiên, thú cưỡi, đá khảm) hay không.</summary>
    private static bool SameUpgradeData(InventoryItemData a, InventoryItemData b)
    {
        // Compares field by field and stops at the first difference. A null on either side counts
        // as different, so two nulls never match. Float coefficients go through
        // Mathf.Approximately, so values that differ only by float rounding still match. The
        // inlay-stone comparison is left to DaKham.CungDa as the final check.
        if (a == null || b == null) return false;
        if (a.upgradeLevel != b.upgradeLevel) return false;
        if (a.expireAbsDay != b.expireAbsDay) return false;          // khác hạn = đồ khác giá trị
        if (a.useRandomStatsOnly != b.useRandomStatsOnly) return false; // khác hẳn cơ chế stat
        if (!Mathf.Approximately(a.heSoMaxHealth, b.heSoMaxHealth)) return false;
        if (!Mathf.Approximately(a.heSoHealthPercent, b.heSoHealthPercent)) return false;
        if (!Mathf.Approximately(a.heSoHealthRegen, b.heSoHealthRegen)) return false;
        if (!Mathf.Approximately(a.heSoExpPercent, b.heSoExpPercent)) return false;
        if (!Mathf.Approximately(a.heSoSellPrice, b.heSoSellPrice)) return false;
        if (!Mathf.Approximately(a.randMaxHealth, b.randMaxHealth)) return false;
        if (!Mathf.Approximately(a.randHealthPercent, b.randHealthPercent)) return false;
        if (!Mathf.Approximately(a.randHealthRegenPercent, b.randHealthRegenPercent)) return false;
        if (!Mathf.Approximately(a.randExpPercent, b.randExpPercent)) return false;
        if (!Mathf.Approximately(a.randSellPricePercent, b.randSellPricePercent)) return false;
        if (!Mathf.Approximately(a.randTocDo, b.randTocDo)) return false;
        // Null and empty mount codes are treated as equal.
        if ((a.maThuCuoi ?? "") != (b.maThuCuoi ?? "")) return false;     // khác thú cưỡi = khác dòng chỉ số
        return DaKham.CungDa(a, b);                                       // khảm khác đá ⇒ khác món
    }

    /// <summary>[SERVER] Đếm TỔNG số món cùng tên trong TÚI SERVER (cộng mọi chồng cùng tên).</summary>
    public int ServerCountItem(string itemName)
    {
        // Returns 0 for an empty bag JSON, an empty name or unreadable JSON. Otherwise it adds up
        // amount over every stack that ItemNameMatches accepts. For example, stacks of 99 and 40
        // give 139.
        if (string.IsNullOrEmpty(serverInventoryJson) || string.IsNullOrEmpty(itemName)) return 0;
        InventorySaveData inv = null;
        try { inv = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); } catch { return 0; }
        if (inv == null || inv.items == null) return 0;
        int total = 0;
        foreach (var it in inv.items)
            if (it != null && ItemNameMatches(it.itemName, itemName)) total += it.amount;
        return total;
    }

    /// <summary>[SERVER] Trừ món trong ba lô. False = không đủ.</summary>
    public bool ServerTryConsumeItem(string itemName, int amount)
    {
        // This is all-or-nothing. The total held is counted first and the call fails before
        // anything is touched, so a partial consume never happens.
        if (!IsServerInitialized) return false;
        if (string.IsNullOrEmpty(itemName) || amount <= 0) return false;
        InventorySaveData inv = null;
        try { inv = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); }
        catch { inv = null; }
        if (inv == null || inv.items == null) return false;
        int have = 0;
        foreach (var it in inv.items)
            if (it != null && ItemNameMatches(it.itemName, itemName)) have += it.amount;
        if (have < amount) return false;
        int remaining = amount;
        // Walks backwards so RemoveAt does not shift entries that are still to be visited, and
        // takes from later stacks first. For example, with stacks [10, 5] and a request for 7, the
        // 5-stack is removed, 2 remain, and the 10-stack drops to 8.
        for (int i = inv.items.Count - 1; i >= 0 && remaining > 0; i--)
        {
            var item = inv.items[i];
            if (item == null || !ItemNameMatches(item.itemName, itemName)) continue;
            if (item.amount > remaining) { item.amount -= remaining; remaining = 0; }
            else { remaining -= item.amount; inv.items.RemoveAt(i); }
        }
        // Only saves; the client is not pushed an update here.
        serverInventoryJson = JsonUtility.ToJson(inv);
        SaveToDatabase();
        return true;
    }

    /// <summary>[SERVER] Nhét thưởng: dồn vào chồng cùng loại trước, phần thừa mở ô mới. Trả về số đã nhét được.</summary>
    public int ServerAddItem(ItemData itemData, int amount)
    {
        // Returns how many units were actually stored, which can be fewer than amount when the bag
        // fills up.
        if (!IsServerInitialized || itemData == null || amount <= 0) return 0;

        InventorySaveData inv = null;
        try { inv = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); }
        catch { inv = null; }
        // Empty or unreadable JSON is treated as an empty bag, so rewards still have somewhere to
        // go.
        if (inv == null) inv = new InventorySaveData();
        if (inv.items == null) inv.items = new List<InventoryItemData>();

        // A maxStack of zero or less falls back to 99 per stack.
        int sizeLimit = itemData.maxStack > 0 ? itemData.maxStack : 99;
        int remaining = amount;

        // 1) Ưu tiên xếp thêm vào ô cùng loại chưa đầy.
        if (itemData.isStackable && itemData.type != ItemData.ItemType.Pet)
        {
            foreach (var exist in inv.items)
            {
                // Only stacks that are not full and for which LaMonThuong holds receive more. For
                // example, with a limit of 99, an existing stack of 95 takes 4 of a 10-unit reward
                // and 6 are left over.
                if (exist != null && ItemNameMatches(exist.itemName, itemData.itemName) && exist.amount < sizeLimit && exist.LaMonThuong)
                {
                    int space = Mathf.Min(sizeLimit - exist.amount, remaining);
                    exist.amount += space;
                    remaining -= space;
                    if (remaining <= 0) break;
                }
            }
        }

        // 2) Phần còn thừa → tạo ô mới. Trần bằng số ô đã mở.
        bool isPet = itemData.type == ItemData.ItemType.Pet;
        PlayerPetManager pm = isPet ? GetComponent<PlayerPetManager>() : null;
        // The slot cap is unlockedSlots, or 30 when it is not set. A full bag ends the loop with
        // remaining still above zero.
        int maxSlotCount = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        while (remaining > 0 && inv.items.Count < maxSlotCount)
        {
            // Thú cưng phải định danh ngay tại đây — mọi nguồn thưởng đều đi qua đường này.
            int chunk = (!isPet && itemData.isStackable) ? Mathf.Min(sizeLimit, remaining) : 1;
            // Pets and non-stackable items take one unit per slot, while stackable items take up
            // to sizeLimit. Continuing the example above, the 6 left over become one new slot of
            // 6.
            var newItem = new InventoryItemData { itemName = itemData.itemName, amount = chunk };
            // Each pet slot gets its own registered pet record, and the record id is stored in
            // instanceId.
            if (pm != null) newItem.instanceId = pm.ServerRegisterNewPet(itemData);
            ThuCuoiChiSo.QuayNeuChuaCo(newItem, itemData);
            inv.items.Add(newItem);
            remaining -= chunk;
        }

        // Nothing is written or saved when zero units fit.
        int stored = amount - remaining;
        if (stored > 0) { serverInventoryJson = JsonUtility.ToJson(inv); SaveToDatabase(); }
        return stored;
    }

    /// <summary>[SERVER] CHECK-ONLY: đếm xem nhét được bao nhiêu phần trong số amount — KHÔNG ĐỤNG VÀO INVENTORY.</summary>
    public int ServerChoTrongConLai(ItemData itemData, int amount)
    {
        // Repeats ServerAddItem's two passes but only subtracts from a counter, so both methods
        // must keep the same stacking and slot rules for this prediction to stay correct.
        if (!IsServerInitialized || itemData == null || amount <= 0) return 0;
        InventorySaveData inv = null;
        try { inv = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); }
        catch { inv = null; }
        if (inv == null) inv = new InventorySaveData();
        if (inv.items == null) inv.items = new List<InventoryItemData>();

        int sizeLimit = itemData.maxStack > 0 ? itemData.maxStack : 99;
        int remaining = amount;
        bool isPet = itemData.type == ItemData.ItemType.Pet;
        if (itemData.isStackable && !isPet)
            foreach (var exist in inv.items)
            {
                if (exist != null && ItemNameMatches(exist.itemName, itemData.itemName) && exist.amount < sizeLimit && exist.LaMonThuong)
                {
                    remaining -= Mathf.Min(sizeLimit - exist.amount, remaining);
                    // If existing stacks absorb everything, the method returns the full amount
                    // early.
                    if (remaining <= 0) return amount;
                }
            }
        int cap = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        int freeSlots = Mathf.Max(0, cap - inv.items.Count);
        int soPhanMotO = (itemData.isStackable && !isPet) ? sizeLimit : 1;
        // Free slots are multiplied by per-slot capacity. For example, with a cap of 30, 28 items
        // held, maxStack 50 and 120 units left, 2×50 = 100 fit and the method returns amount − 20.
        remaining -= Mathf.Min(freeSlots * soPhanMotO, remaining);
        return amount - Mathf.Max(0, remaining); // = bấy nhiêu phần sẽ nhét THẬT sự
    }

    /// <summary>[SERVER] Nguồn thưởng này có nhét trọn hay không (check-only).</summary>
    public bool ServerDuChoTrong(ItemData itemData, int amount)
        => ServerChoTrongConLai(itemData, amount) >= amount;

    /// <summary>[SERVER] CHECK-ONLY: ba lô còn ô trống hay không.</summary>
    public bool ServerHasFreeBagSlot()
    {
        if (!IsServerInitialized) return false;
        // Null entries in items still count as taken slots.
        InventorySaveData inv = ParseServerInventory();
        int cap = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        return inv.items.Count < cap;
    }

    /// <summary>[SERVER] Thêm MỘT VẬT PHẨM CÓ HẠN vào ô riêng. ngayHetHan: ngày game tuyệt đối hết hạn, phải > 0.</summary>
    public bool ServerThemDoCoHan(ItemData mon, int ngayHetHan)
    {
        // A non-positive expiry day is rejected. The item name falls back to the asset name when
        // itemName is empty, and the item goes through ServerAddUniqueItem, so it always gets a
        // slot of its own and is never merged.
        if (!IsServerInitialized || mon == null || ngayHetHan <= 0) return false;
        return ServerAddUniqueItem(new InventoryItemData
        {
            itemName = !string.IsNullOrEmpty(mon.itemName) ? mon.itemName : mon.name,
            amount = 1,
            expireAbsDay = ngayHetHan
        });
    }

    /// <summary>[SERVER] Thả thẳng MỘT món riêng vào ba lô (không dồn chồng). Trả true nếu nhét được.</summary>
    public bool ServerAddUniqueItem(InventoryItemData newItem)
    {
        // A full bag rejects the item outright, with no partial insert.
        if (!IsServerInitialized || newItem == null || string.IsNullOrEmpty(newItem.itemName)) return false;
        InventorySaveData inv = ParseServerInventory();
        int maxSlotCount = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        if (inv.items.Count >= maxSlotCount) return false;
        // An amount of zero or less is corrected to 1.
        if (newItem.amount <= 0) newItem.amount = 1;
        ThuCuoiChiSo.QuayNeuChuaCo(newItem, ItemData.FindItem(newItem.itemName)); // có sẵn thì giữ
        inv.items.Add(newItem);
        // Saves and pushes the full inventory immediately instead of using the batched compressed
        // push.
        SaveAndPushInventory(inv);
        return true;
    }

    /// <summary>Ngày game tuyệt đối tính từ năm/tháng/ngày của TimeManager; 0 nếu chưa có TimeManager.</summary>
    public static int GetGameAbsoluteDay()
    {
        var tm = global::TimeManager.Instance;
        if (tm == null) return 0;
        // Flattens the date into a running day count, (year × months per year + month − 1) × days
        // per month + day. For example, with 4 months a year and 28 days a month, year 1, month 2,
        // day 3 gives (4 + 1) × 28 + 3 = 143.
        return (tm.currentYear.Value * global::TimeManager.THANG_MOI_NAM + (tm.currentMonth.Value - 1)) * global::TimeManager.NGAY_MOI_THANG + tm.currentDay.Value;
    }

    public static int CalcExpireAbsDay(int durationDays)
    {
        int nowDay = GetGameAbsoluteDay();
        // A result of 0 means no expiry, matching the expireAbsDay > 0 checks elsewhere. It is
        // returned when there is no TimeManager or when the duration is not positive. For example,
        // day 143 with 7 days gives 150, and the item disappears from day 151.
        if (nowDay <= 0 || durationDays <= 0) return 0;
        return nowDay + durationDays;
    }

    /// <summary>[SERVER] Gỡ các món đang mặc sai ô trang bị về ba lô.</summary>
    public void ServerSuaOTrangBiSai()
    {
        if (!IsServerInitialized || string.IsNullOrEmpty(serverInventoryJson)) return;
        InventorySaveData inv = ParseServerInventory();
        if (inv == null || inv.equippedItems == null) return;
        List<string> trasVe = new List<string>();
        // Slot order is 0 title, 1 wing, 2 aura, 3 outfit and 4 special. Only the first five slots
        // are checked.
        for (int i = 0; i < inv.equippedItems.Length && i < 5; i++)
        {
            string itemName = inv.equippedItems[i];
            if (string.IsNullOrEmpty(itemName)) continue;
            ItemData item = ItemData.FindItem(itemName);
            if (item == null) continue;                 // không rõ món → để nguyên
            // Slot 4 accepts pets. Equipment is valid only in the slot that OTrangBiCua maps its
            // equipType to.
            bool dungSlot = (i == 4 && item.type == ItemData.ItemType.Pet)
                            || (item.type == ItemData.ItemType.Equipment && OTrangBiCua(item.equipType) == i);
            if (dungSlot) continue;

            // The slot's data is read before it is cleared, so equipment returns to the bag with
            // its data. Other item types return with null data.
            InventoryItemData dataCu = (inv.equippedItemsData != null && i < inv.equippedItemsData.Length)
                ? inv.equippedItemsData[i] : null;
            inv.equippedItems[i] = "";
            if (inv.equippedItemsData != null && i < inv.equippedItemsData.Length) inv.equippedItemsData[i] = null;
            ReturnEquipmentToBag(inv, itemName, item.type == ItemData.ItemType.Equipment ? dataCu : null);
            trasVe.Add(itemName);
            // Clears the synced id field for the same slot so it no longer names the removed item.
            if (i == 0) equippedTitleId.Value = "";
            else if (i == 1) equippedWingId.Value = "";
            else if (i == 2) equippedAuraId.Value = "";
            else if (i == 3) equippedOutfitId.Value = "";
            else equippedSpecialId.Value = "";
        }
        // Nothing was moved, so nothing is recalculated, pushed or saved.
        if (trasVe.Count == 0) return;
        serverInventoryJson = JsonUtility.ToJson(inv);
        // Stats are recalculated from the updated JSON before the batched push and the save.
        RecalculateEquipmentStats(serverInventoryJson);
        HenGuiKho();
        SaveToDatabase();
        Debug.LogWarning($"[Ba lô] {accountUsername}: gỡ {trasVe.Count} món mặc sai ô về ba lô: {string.Join(", ", trasVe)}");
        if (Owner != null && Owner.IsValid)
            TargetNotifyClient(Owner, "Đã trả " + string.Join(", ", trasVe) + " từ ô trang bị về ba lô (lỗi mặc nhầm đồ cũ).");
    }

    /// <summary>[SERVER] Dọn món không còn trong game (và ô rỗng) khỏi hành trang, cả túi lẫn ô đang mặc.</summary>
    public void ServerDonMonKhongTonTai()
    {
        if (!IsServerInitialized || string.IsNullOrEmpty(serverInventoryJson)) return;
        InventorySaveData inv = ParseServerInventory();
        if (inv == null) return;

        List<string> daDon = new List<string>();

        if (inv.items != null)
        {
            // Walks backwards because entries are removed in place. Empty entries (null, no name,
            // or amount of zero or less) are dropped without being listed; entries whose name no
            // longer resolves are listed and removed.
            for (int i = inv.items.Count - 1; i >= 0; i--)
            {
                InventoryItemData item = inv.items[i];
                bool trong = item == null || string.IsNullOrEmpty(item.itemName) || item.amount <= 0;
                if (trong) { inv.items.RemoveAt(i); continue; }
                if (ItemData.FindItem(item.itemName) != null) continue;
                daDon.Add(item.itemName);
                inv.items.RemoveAt(i);
            }
        }

        bool moTrangBi = false;
        if (inv.equippedItems != null)
        {
            for (int i = 0; i < inv.equippedItems.Length; i++)
            {
                string itemName = inv.equippedItems[i];
                // Unlike ServerSuaOTrangBiSai, this loop covers every equipped slot. Slots past
                // index 4 are emptied without touching a synced field.
                if (string.IsNullOrEmpty(itemName) || ItemData.FindItem(itemName) != null) continue;
                daDon.Add(itemName);
                inv.equippedItems[i] = "";
                if (inv.equippedItemsData != null && i < inv.equippedItemsData.Length) inv.equippedItemsData[i] = null;
                moTrangBi = true;
                if (i == 0) equippedTitleId.Value = "";
                else if (i == 1) equippedWingId.Value = "";
                else if (i == 2) equippedAuraId.Value = "";
                else if (i == 3) equippedOutfitId.Value = "";
                else if (i == 4) equippedSpecialId.Value = "";
            }
        }

        // Comparing the serialized JSON catches every change, including the silent removal of
        // empty entries.
        string after = JsonUtility.ToJson(inv);
        if (after == serverInventoryJson) return;               // đang sạch → không làm gì
        serverInventoryJson = after;
        // Stats are recalculated only when an equipped slot was emptied.
        if (moTrangBi) RecalculateEquipmentStats(serverInventoryJson);
        HenGuiKho();
        SaveToDatabase();
        // The log and the player notice appear only when named items were removed; cleaning up
        // empty entries stays silent.
        if (daDon.Count > 0)
        {
            Debug.LogWarning($"[Ba lô] {accountUsername}: dọn {daDon.Count} món không còn trong game: {string.Join(", ", daDon)}");
            if (Owner != null && Owner.IsValid)
                TargetNotifyClient(Owner, $"Đã dọn {daDon.Count} vật phẩm không còn tồn tại trong game khỏi ba lô.");
        }
    }

    /// <summary>[SERVER] Kiểm tra item có hết hạn không — loại khỏi inventory + unequip nếu đang mặc.</summary>
    public void ServerRemoveExpiredEquipment()
    {
        if (!IsServerInitialized) return;
        int nowDay = GetGameAbsoluteDay();
        // Without a TimeManager the day is 0, so nothing expires.
        if (nowDay <= 0) return;

        InventorySaveData inv = ParseServerInventory();
        List<string> removed = new List<string>();
        bool changed = false;

        for (int i = inv.items.Count - 1; i >= 0; i--)
        {
            var item = inv.items[i];
            // Uses a strict greater-than, so an item lasts through its expiry day and disappears
            // on the next one.
            if (item != null && item.expireAbsDay > 0 && nowDay > item.expireAbsDay)
            {
                removed.Add(item.itemName);
                inv.items.RemoveAt(i);
                changed = true;
            }
        }

        if (inv.equippedItemsData != null && inv.equippedItems != null)
        {
            // Expiry of a worn item is read from equippedItemsData, and its name from
            // equippedItems.
            for (int i = 0; i < inv.equippedItemsData.Length && i < inv.equippedItems.Length; i++)
            {
                var eq = inv.equippedItemsData[i];
                if (eq != null && eq.expireAbsDay > 0 && nowDay > eq.expireAbsDay)
                {
                    removed.Add(inv.equippedItems[i]);
                    inv.equippedItems[i] = "";
                    inv.equippedItemsData[i] = null;
                    ClearEquipSyncVar(i);
                    changed = true;
                }
            }
        }

        // Đồ trong rương hết hạn cũng biến mất (cùng luật trong túi).
        // Xét độc lập với việc túi có đổi hay không.
        var rw = GetComponent<PlayerChest>();
        if (rw != null)
        {
            var expired = rw.ServerDonDoHetHan(nowDay);
            if (expired.Count > 0)
            {
                if (Owner != null && Owner.IsValid)
                    TargetNotifyClient(Owner, "Đồ trong rương đã hết hạn và biến mất: " + string.Join(", ", expired));
                Debug.Log($"[PlayerStats] '{playerName.Value}' mất {expired.Count} món hết hạn trong rương (ngày game {nowDay}).");
            }
        }

        // The chest is swept independently. Its changes alone do not cause the bag to be rewritten
        // or saved.
        if (!changed) return;

        serverInventoryJson = JsonUtility.ToJson(inv);
        RecalculateEquipmentStats(serverInventoryJson);

        if (Owner != null && Owner.IsValid)
        {
            // This path sends the full inventory right away rather than scheduling a compressed
            // push.
            TargetLoadInventory(Owner, serverInventoryJson);
            TargetNotifyClient(Owner, "Trang bị đã hết hạn và biến mất: " + string.Join(", ", removed));
        }
        SaveToDatabase();
        Debug.Log($"[PlayerStats] '{playerName.Value}' mất {removed.Count} trang bị hết hạn (ngày game {nowDay}).");
    }

    /// <summary>
    /// Maps slot indices 0–3 to their synced id fields. Any other index changes nothing.
    /// </summary>
    private void ClearEquipSyncVar(int slotIndex)
    {
        if (slotIndex == 0) equippedTitleId.Value = "";
        else if (slotIndex == 1) equippedWingId.Value = "";
        else if (slotIndex == 2) equippedAuraId.Value = "";
        else if (slotIndex == 3) equippedOutfitId.Value = "";
    }

    /// <summary>
    /// Never returns null, and the returned items list is never null. Unreadable JSON yields an
    /// empty inventory.
    /// </summary>
    private InventorySaveData ParseServerInventory()
    {
        InventorySaveData inv = null;
        try { inv = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); }
        catch { inv = null; }
        if (inv == null) inv = new InventorySaveData();
        if (inv.items == null) inv.items = new List<InventoryItemData>();
        return inv;
    }

    private void SaveAndPushInventory(InventorySaveData inv)
    {
        serverInventoryJson = JsonUtility.ToJson(inv);
        // Stats are recalculated only when ThuCuoiVuaMat reports true for the new inventory. The
        // owner then gets the full JSON and the result is saved.
        if (ThuCuoiVuaMat(inv))
            RecalculateEquipmentStats(serverInventoryJson);
        if (Owner != null && Owner.IsValid)
            TargetLoadInventory(Owner, serverInventoryJson);
        SaveToDatabase();
    }

    [Server]
    public InventorySaveData ServerDocBaLo()
    {
        // Returns a parsed copy. Changes to it take effect only once the copy is passed to
        // ServerGhiBaLo, which ignores null.
        return ParseServerInventory();
    }

    [Server]
    public void ServerGhiBaLo(InventorySaveData inv)
    {
        if (inv == null) return;
        SaveAndPushInventory(inv);
    }

    /// <summary>[SERVER] Nhét MỘT VẬT PHẨM (giữ nguyên hệ số rớt/cường hóa) vào một bản túi sẵn có.
    /// Trả về số đã nhét; phần thừa không nhét được.</summary>
    [Server]
    public int ServerNhetVaoBaLo(InventorySaveData inv, InventoryItemData mon, int soLuong)
    {
        // Works only on the caller's copy and does not save or push. The caller must write it
        // back, for example through ServerGhiBaLo.
        if (inv == null || mon == null || soLuong <= 0) return 0;
        if (inv.items == null) inv.items = new List<InventoryItemData>();

        ItemData gameItem = ItemData.FindItem(mon.itemName);
        // An item stacks only if the game item is stackable and this piece has no instance id, no
        // own coefficients, upgrade level 0 and no stones. Any unique trait, or an unknown item,
        // gives it one slot per unit.
        bool stackable = gameItem != null && gameItem.isStackable
                         && string.IsNullOrEmpty(mon.instanceId) && !mon.CoHeSoRieng()
                         && mon.upgradeLevel == 0 && !mon.CoDaNao;
        int sizeLimit = stackable ? (gameItem.maxStack > 0 ? gameItem.maxStack : 99) : 1;
        int remaining = soLuong;

        if (stackable)
            foreach (var exist in inv.items)
            {
                if (remaining <= 0) break;
                if (exist == null || !exist.itemName.Equals(mon.itemName, StringComparison.OrdinalIgnoreCase)) continue;
                // An existing stack qualifies only if it is equally plain and has the same expiry
                // day.
                if (!string.IsNullOrEmpty(exist.instanceId) || exist.CoHeSoRieng() || exist.upgradeLevel != 0 || exist.CoDaNao || exist.expireAbsDay != mon.expireAbsDay) continue;
                int space = Mathf.Min(remaining, sizeLimit - exist.amount);
                // Space can be zero or negative when a stack is already at or over the limit; such
                // stacks are skipped.
                if (space > 0) { exist.amount += space; remaining -= space; }
            }

        int maxSlotCount = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        while (remaining > 0 && inv.items.Count < maxSlotCount)
        {
            int chunk = stackable ? Mathf.Min(remaining, sizeLimit) : 1;
            var newItem = new InventoryItemData
            {
                itemName = mon.itemName,
                amount = chunk,
                instanceId = mon.instanceId,
                useRandomStatsOnly = mon.useRandomStatsOnly,
                expireAbsDay = mon.expireAbsDay
            };
            // Coefficients and the other stats are copied after the basic fields are set.
            newItem.CopyStatsFrom(mon);
            inv.items.Add(newItem);
            remaining -= chunk;
            // A piece with an instance id is inserted at most once, so a unique item is never
            // duplicated. For example, asking for 3 of one stores 1 and returns 1.
            if (!string.IsNullOrEmpty(mon.instanceId)) break;
        }
        return soLuong - remaining;
    }

    private static int GetItemSortPriority(string itemName)
    {
        ItemData item = ItemData.FindItem(itemName);
        // Lower numbers sort first: equipment 1, consumables 2, materials and seeds 3, other types
        // 4, and unknown items 5.
        if (item == null) return 5;
        switch (item.type)
        {
            case ItemData.ItemType.Equipment: return 1;
            case ItemData.ItemType.Consumable: return 2;
            case ItemData.ItemType.Material:
            case ItemData.ItemType.Seed: return 3;
            default: return 4;
        }
    }

    /// <summary>[SERVER] Thẻ thú cưng rời túi → trả lại hạn ngạch cho thị trường thẻ và ghi nhận lên bảng đào.</summary>
    private void ServerReleaseCardLedger(InventoryItemData item)
    {
        if (item == null || string.IsNullOrEmpty(item.itemName)) return;
        ItemData id = ItemData.FindItem(item.itemName);
        // Acts only on items that LaThePet identifies as pet cards.
        if (id == null || !id.LaThePet()) return;
        // Counts at least 1 card even when the stored amount is zero or below.
        int so = Mathf.Max(1, item.amount);
        PetCardMarket.GhiNhanBanLai(id, so);
        // The leaderboard is skipped when no DigLeaderboardManager instance exists.
        DigLeaderboardManager.Instance?.TheRoiTay(accountUsername, id.name, so);
        Debug.Log($"[ThePet] {playerName.Value} vứt {so} thẻ '{id.itemName}' — đã trả lại " +
                  $"hạn ngạch (còn {PetCardMarket.ConLai(id)} bản đào được).");
    }

    private void ServerReleasePetRecord(InventoryItemData item)
    {
        // Without an instance id there is no pet record to remove.
        if (item == null || string.IsNullOrEmpty(item.instanceId)) return;
        PlayerPetManager pm = GetComponent<PlayerPetManager>();
        if (pm != null) pm.ServerRemovePetByGuid(item.instanceId);
    }

    // ==============================================================================================
    // ================ [KHU VỰC 2: VÒNG LẶP ĐỒNG BỘ VÀ ĐỊNH DẠNG DỮ LIỆU KẾT QUẢ] =================
    // ==============================================================================================

    private void Update()
    {
        // 1. Tự động gom dữ liệu Client gửi lên Server mỗi 5 giây
        if (IsOwner)
        {
            // Runs only on the owning client. SyncClientDataToServer currently does nothing.
            clientSyncTimer += Time.deltaTime;
            if (clientSyncTimer >= CLIENT_SYNC_INTERVAL) { clientSyncTimer = 0f; SyncClientDataToServer(); }
        }

        // 2. [SERVER] Quét thuốc hết hạn mỗi 5s.
        if (IsServerInitialized && Time.unscaledTime >= hanKiemThuoc)
        {
            // Uses unscaledTime so changes to the time scale do not slow the sweep. The next
            // deadline is set before the sweep runs.
            hanKiemThuoc = Time.unscaledTime + 5f;
            KiemThuocHetHan();
        }

        // 3. Lưu theo nhịp gom; gửi kho nén khi tới hạn hẹn.
        if (duLieuBan && IsServerInitialized && Time.time >= hanGhiKeTiep) GhiTheoNhipGom();
        // The flag is cleared before sending, so any HenGuiKho call made after this point
        // schedules a new push.
        if (canGuiKho && IsServerInitialized && Time.unscaledTime >= hanGuiKho) { canGuiKho = false; GuiKhoNen(); }
    }

    /// <summary>Nhịp đồng bộ phía client (hiện để trống).</summary>
    public void SyncClientDataToServer()
    {
    }

    public void AddXP(float amount)
    {
        // Gains are ignored once the maximum level is reached.
        if (currentLevel.Value >= maxLevel) return;

        // Applies a multiplier of 1 + equipment bonus + potion strength, then the election
        // multiplier if one exists. For example, 100 XP with a 0.2 bonus and a 0.1 potion gives
        // 130, and ×1.5 gives 195.
        float hiệuQuảXp = amount * (1f + equipmentBonusExpPercent + ThuocManh(LoaiThuoc.KinhNghiem));
        if (FarmElectionManager.Instance != null)
        {
            hiệuQuảXp *= FarmElectionManager.Instance.GetExpMultiplier(); // Hệ số nhân EXP từ FarmElection
        }
        CurrentXP += hiệuQuảXp;
        Debug.Log($"<color=yellow>Nhận +{hiệuQuảXp:F1} XP (Gốc: {amount}). Kinh nghiệm hiện tại: {CurrentXP:F1}/{xpToNextLevel}</color>");

        // The loop allows several level-ups from one large gain. For example, at level 1 (800
        // needed), 2000 XP reaches level 2 with 1200 left, which is short of the 1600 needed next.
        while (currentXP.Value >= xpToNextLevel && currentLevel.Value < maxLevel)
        {
            LevelUp();
        }
    }

    private void LevelUp()
    {
        if (IsServerInitialized && Owner.IsValid) TargetLevelUpSound(Owner);
        // XP is subtracted before the level goes up, so the cost used is that of the level being
        // left.
        CurrentXP -= xpToNextLevel;
        CurrentLevel++;

        if (IsServerInitialized)
        {
            // Server cộng điểm kỹ năng; client không phải host được báo qua TargetRpc.
            if (!IsOwner) { SkillPoints++; if (Owner.IsValid) TargetAddSkillPoints(Owner, 1); }
            else SkillPoints++;
        }
        
        xpToNextLevel = CalculateXPToNextLevel(currentLevel.Value);
        // Each level-up restores full health.
        CurrentHealth = maxHealth; 
        
        Debug.Log($"<color=cyan><b>CHÚC MỪNG! BẠN ĐÃ LÊN CẤP {CurrentLevel}! Nhận +1 Điểm kỹ năng!</b></color>");
    }

    private float CalculateXPToNextLevel(int level)
    {
        return XpLenCap(level);
    }

    /// <summary>EXP cần để lên từ cấp hiện tại sang cấp tiếp theo.</summary>
    public static float XpLenCap(int level)
    {
        // The cost is linear: level 1 needs 800 and level 5 needs 4000.
        return level * 800f;
    }

    // ======================== GỬI KHO NÉN (GZip, hẹn giờ gộp) ========================
    public void HenGuiKho()
    {
        // Acts as a debounce. While a push is pending, further calls do not move the deadline, so
        // many changes within GIAY_GOP_GUI_KHO produce one packet.
        if (!IsServerInitialized || canGuiKho) return;
        canGuiKho = true;
        hanGuiKho = Time.unscaledTime + GIAY_GOP_GUI_KHO;
    }

    /// <summary>Nén kho bằng GZip rồi gửi qua TargetRpc.</summary>
    private void GuiKhoNen()
    {
        // With no valid owner the push is dropped. The pending flag is already cleared at this
        // point, so nothing is resent until the next HenGuiKho.
        if (Owner == null || !Owner.IsValid) return;
        byte[] raw = Encoding.UTF8.GetBytes(serverInventoryJson ?? "");
        using (var ms = new MemoryStream())
        {
            // leaveOpen is true so the memory stream stays usable. Disposing the GZip stream first
            // flushes the compressed data, which is why ToArray is called only after it.
            using (var gz = new GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true)) gz.Write(raw, 0, raw.Length);
            TargetNapKhoNen(Owner, ms.ToArray());
        }
    }

    // --- Báo thay đổi Backpack: hẹn gửi lại kho ---
    public void TargetRemoveItemFromBackpack(NetworkConnection conn, string itemName, int amount) => HenGuiKho();
    /// <summary>
    /// Both backpack notices ignore their arguments and only schedule a compressed push.
    /// </summary>
    public void TargetAddItemToBackpack(NetworkConnection conn, ItemData rewardItem, int amount) => HenGuiKho();

    /// <summary>Kiểm ô bấm so với item thật: lệch thì nói máy khách đồng bộ lại — tránh thao tác nhầm ô.</summary>
    private bool KhopMonTaiO(InventorySaveData inv, int viTri, string tenMon)
    {
        // A match needs an index within range, a non-null entry and a name accepted by
        // ItemNameMatches.
        if (inv != null && inv.items != null && viTri >= 0 && viTri < inv.items.Count
            && inv.items[viTri] != null && !string.IsNullOrEmpty(tenMon)
            && ItemNameMatches(inv.items[viTri].itemName, tenMon)) return true;
        // On a mismatch the player is told, a resend is scheduled and false is returned so the
        // caller can abort.
        Debug.LogWarning($"[Ba lô] {playerName.Value}: ô {viTri} phía máy khách là '{tenMon}' nhưng server khác — gửi lại kho.");
        TargetNotifyClient(Owner, "Ba lô vừa được đồng bộ lại với máy chủ. Bạn thao tác lại nhé!");
        HenGuiKho();
        return false;
    }

    // ==============================================================================================
    // ===================== [KHU VỰC 4: CÔNG CỤ LIÊN KẾT HỆ THỐNG KHÁC] ============================
    // ==============================================================================================

    public static PlayerStats GetPlayerStatsOfConnection(NetworkConnection conn)
    {
        // Tries the connection's first object, then scans every PlayerStats in the scene for a
        // matching owner. Returns null when none is found.
        if (conn == null) return null;
        if (conn.FirstObject != null)
        {
            PlayerStats ps = conn.FirstObject.GetComponent<PlayerStats>();
            if (ps != null) return ps;
        }
        PlayerStats[] allPlayers = UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        foreach (PlayerStats player in allPlayers)
        {
            if (player.Owner == conn) return player;
        }
        return null;
    }
}
