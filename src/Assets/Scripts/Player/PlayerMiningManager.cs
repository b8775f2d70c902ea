using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using UnityEngine;

/// <summary>
/// Quản lý hệ thống Đào mỏ bí ẩn (Mining) phân tán toàn map và tự reset sau 2 ngày game.
/// Đồng bộ trạng thái mỏ đã đào cho tất cả người chơi (SyncList), tự động tính toán chu kỳ reset.
/// </summary>
public class PlayerMiningManager : NetworkBehaviour
{
    [Header("Đồng bộ dữ liệu Đào Mỏ")]
    public readonly SyncList<int> minedSlots = new SyncList<int>();
    public readonly SyncVar<double> nextGlobalResetTime = new SyncVar<double>(0.0);
    
    [Header("Bảng rơi vật phẩm (Loot Table)")]
    public List<MiningLoot> dropTable = new List<MiningLoot>();

    private PlayerStats stats;

    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
    }

    private void Update()
    {
        if (!IsServerInitialized) return;

        // Kiểm tra định kỳ xem mỏ đã hết hạn đào sau 2 ngày chưa để tự reset
        if (minedSlots.Count > 0 && nextGlobalResetTime.Value > 0.0)
        {
            if (GetAbsoluteGameDays() >= nextGlobalResetTime.Value)
            {
                minedSlots.Clear();
                nextGlobalResetTime.Value = 0.0;
                if (stats != null)
                {
                    stats.SaveToDatabase();
                }
                Debug.Log("[Mining Server] Mỏ đá đã tự động reset sau 2 ngày game.");
            }
        }
    }

    /// <summary>
    /// Flattens the calendar into days using 360-day years and 30-day months. For example, year 1,
    /// month 2, day 3, 12:00 gives 360 + 60 + 3 + 0.5 = 423.5. Without a TimeManager it returns 0,
    /// so a pending reset is not reached.
    /// </summary>
    public double GetAbsoluteGameDays()
    {
        if (global::TimeManager.Instance == null) return 0.0;
        return (global::TimeManager.Instance.currentYear.Value * 360.0) +
               (global::TimeManager.Instance.currentMonth.Value * 30.0) +
                global::TimeManager.Instance.currentDay.Value +
               (global::TimeManager.Instance.currentHour.Value / 24.0) +
               (global::TimeManager.Instance.currentMinute.Value / 1440.0);
    }

    /// <summary>
    /// Each level unlocks one slot, clamped to 1..30. Missing stats count as level 1.
    /// </summary>
    public int GetUnlockedSlotCount()
    {
        int playerLevel = (stats != null) ? stats.CurrentLevel : 1;
        return Mathf.Clamp(playerLevel, 1, 30);
    }

    // --- COMMAND: YÊU CẦU ĐÀO MỎ ---
    [ServerRpc]
    public void CmdMineSlot(int slotIndex, NetworkConnection conn = null)
    {
        // Nếu đây là lần khai thác đầu tiên của chu kỳ, thiết lập đếm ngược 2 ngày game
        if (minedSlots.Count == 0)
        {
            nextGlobalResetTime.Value = GetAbsoluteGameDays() + 2.0;
        }

        int unlockedSlots = GetUnlockedSlotCount();

        // 1. Kiểm tra ID hợp lệ
        if (slotIndex < 1 || slotIndex > 30)
        {
            if (stats != null) stats.TargetNotifyClient(conn, "ID ô mỏ không hợp lệ (phải từ 1 đến 30)!");
            return;
        }

        // 2. Kiểm tra cấp độ người chơi đã mở khóa chưa
        if (slotIndex > unlockedSlots)
        {
            if (stats != null) stats.TargetNotifyClient(conn, $"Mỏ số {slotIndex} chưa mở khóa! Bạn cần đạt cấp độ {slotIndex} để mở.");
            return;
        }

        // 3. Kiểm tra ô mỏ đã được đào trong chu kỳ hiện tại chưa
        if (minedSlots.Contains(slotIndex))
        {
            if (stats != null) stats.TargetNotifyClient(conn, "Mỏ đá này đã được khai thác trong chu kỳ 12 giờ hiện tại!");
            return;
        }

        if (stats == null)
        {
            return;
        }

        // Thể lực (Máu) dưới mức cần thì KHÔNG cho đào, báo rõ cho client
        const float chiPhiTheLuc = 5f;
        // Exactly 5 health is enough to mine.
        if (stats.CurrentHealth < chiPhiTheLuc)
        {
            stats.TargetNotifyClient(conn, $"Thể lực không đủ! Đào mỏ yêu cầu {(int)chiPhiTheLuc} Thể lực (Máu).");
            return;
        }

        if (dropTable == null || dropTable.Count == 0)
        {
            stats.TargetNotifyClient(conn, "Lỗi: Kho quặng (Loot Table) trống, không thể đào.");
            return;
        }

        // 4. Roll tỉ lệ vật phẩm rơi ra từ Quặng (Loot Table)
        float totalWeight = 0f;
        foreach (var loot in dropTable)
        {
            if (loot.item != null)
            {
                totalWeight += loot.dropWeight;
            }
        }

        // The float Random.Range can return either end. Entries with a null item are skipped in
        // both loops and take no share. With weights 1 and 3 the total is 4; a roll of 2.5 drops
        // to 1.5 after the first and to -1.5 after the second, so the second item is awarded.
        float randomPoint = UnityEngine.Random.Range(0f, totalWeight);
        ItemData itemAwarded = null;

        foreach (var loot in dropTable)
        {
            if (loot.item == null) continue;
            randomPoint -= loot.dropWeight;
            if (randomPoint <= 0f)
            {
                itemAwarded = loot.item;
                break;
            }
        }

        // Fallback an toàn nếu Roll đạt giới hạn phân đoạn biên
        if (itemAwarded == null && dropTable.Count > 0)
        {
            foreach (var loot in dropTable)
            {
                if (loot.item != null)
                {
                    itemAwarded = loot.item;
                    break;
                }
            }
        }

        if (itemAwarded != null)
        {
            // Kiểm tra xếp chồng/ô đầy của hành trang trước khi trao đồ
            InventorySaveData inventoryData = null;
            if (!string.IsNullOrEmpty(stats.serverInventoryJson))
            {
                try
                {
                    inventoryData = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[Mining Server] Lỗi giải mã hành trang JSON: {e.Message}");
                }
            }

            // A blank or unreadable backpack string is treated as an empty 30-slot backpack, and
            // that is what gets written back below.
            if (inventoryData == null)
            {
                inventoryData = new InventorySaveData();
                inventoryData.unlockedSlots = 30;
                inventoryData.items = new List<InventoryItemData>();
            }

            // Detect trước ô có sẵn để add vào chỗ hiện tại
            bool hasExisting = false;
            // This test must match the stacking loop below, because the space check relies on that
            // loop finding the same stack. A maxStack of 0 or less means 99.
            if (itemAwarded.isStackable)
            {
                int maxAmt = (itemAwarded.maxStack > 0) ? itemAwarded.maxStack : 99;
                foreach (var invItem in inventoryData.items)
                {
                    if (invItem != null && invItem.itemName.Equals(itemAwarded.itemName, System.StringComparison.OrdinalIgnoreCase) && (invItem.amount + 1 <= maxAmt))
                    {
                        hasExisting = true;
                        break;
                    }
                }
            }

            // Kiểm tra ô đầy nếu trước đó không có ô nào đủ chỗ
            if (!hasExisting && inventoryData.items.Count >= inventoryData.unlockedSlots)
            {
                stats.TargetNotifyClient(conn, "Hành trang của bạn đã đầy! Hãy dọn chỗ trống trước khi đào.");
                return;
            }

            // Đã chắc chắn còn chỗ: trừ thể lực vì đào thành công
            stats.TakeDamage(5f);

            bool added = false;
            // Thêm vào hành trang (cộng dồn vào ô có sẵn nếu được)
            if (itemAwarded.isStackable)
            {
                int maxAmt = (itemAwarded.maxStack > 0) ? itemAwarded.maxStack : 99;
                foreach (var invItem in inventoryData.items)
                {
                    if (invItem != null && invItem.itemName.Equals(itemAwarded.itemName, System.StringComparison.OrdinalIgnoreCase) && (invItem.amount + 1 <= maxAmt))
                    {
                        invItem.amount += 1;
                        added = true;
                        break;
                    }
                }
            }
            
            if (!added)
            {
                InventoryItemData newItem = new InventoryItemData
                {
                    itemName = itemAwarded.itemName,
                    amount = 1
                };
                inventoryData.items.Add(newItem);
            }

            stats.serverInventoryJson = JsonUtility.ToJson(inventoryData);
            // Gửi lại hành trang cho client để đồng bộ
            stats.TargetLoadInventory(conn, stats.serverInventoryJson);

            // 5. Đánh dấu ô mỏ đã đào
            minedSlots.Add(slotIndex);

            ThanhTuu.Cong(stats, LoaiThanhTuu.DaoMo, 1L);
            stats.GtRoiKhiDaoMo();
            stats.SaveToDatabase();

            // 6. Báo cho owner để hiện hiệu ứng đào mỏ
            TargetOnMineSuccess(conn, slotIndex, itemAwarded.itemName);

            Debug.Log($"[Mining Server] Người chơi '{stats.playerName.Value}' đã đào mỏ {slotIndex} thành công. Nhận: {itemAwarded.itemName}");
        }
    }

    // --- SERVER: RESET ĐÀO MỎ (buff Trưởng Nông Trại) ---
    // Reset trên server, lưu DB và xóa thời điểm reset.
    public void ServerResetMining()
    {
        minedSlots.Clear();
        nextGlobalResetTime.Value = 0.0;
        if (stats != null)
        {
            stats.SaveToDatabase();
        }
        UnityEngine.Debug.Log("[Mining Server] Lượt đào mỏ reset bởi Buff Trưởng Nông Trại.");
    }

    // --- TARGET RPC: THÔNG BÁO ĐÀO MỎ ---
    [TargetRpc]
    private void TargetOnMineSuccess(NetworkConnection conn, int slotIndex, string itemName)
    {
        // Phát tiếng đào mỏ (Client)
        GameAudioManager.Play("mine", 1.0f, 1.0f);

        // Tìm vị trí ô mỏ trong Scene để trình diễn hiệu ứng (Client-side VFX)
        Vector3 targetPos = transform.position; // Mặc định là vị trí người chơi
        // Falls back to the player's position when no MiningNode in the scene has this slotIndex.
        MiningNode[] nodes = UnityEngine.Object.FindObjectsByType<MiningNode>(FindObjectsSortMode.None);
        foreach (MiningNode node in nodes)
        {
            if (node.slotIndex == slotIndex)
            {
                targetPos = node.transform.position;
                break;
            }
        }

        if (MiningEffectManager.Instance != null)
        {
            MiningEffectManager.Instance.PlayMiningEffect(targetPos, itemName);
        }
        else
        {
            Debug.LogWarning("[Mining Client] Không tìm thấy MiningEffectManager.Instance! Hãy chắc chắn đã đính kèm script này vào Scene.");
        }
    }
}
