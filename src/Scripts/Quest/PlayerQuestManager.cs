using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using UnityEngine;

/// <summary>
/// Quản lý Nhiệm vụ Giao hàng của người chơi (chạy trên Server để chống gian lận).
/// </summary>
public class PlayerQuestManager : NetworkBehaviour
{
    /// <summary>
    /// Danh sách các nhiệm vụ hiện tại đăng trên Bảng thông báo. Đồng bộ từ Server đến Client.
    /// </summary>
    public readonly SyncList<DeliveryQuest> activeQuests = new SyncList<DeliveryQuest>();
    /// <summary>
    /// Thời điểm sẽ có thể sinh nhiệm vụ mới (khi bảng nhiệm vụ trống).
    /// </summary>
    private DateTime nextQuestAvailableTime;

    [Header("Cấu hình Quest")]
    public QuestConfig questConfig;

    private PlayerStats stats;

    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
    }

    private void Start()
    {
        // Only the server sets this; on clients it keeps its default value.
        if (base.IsServerInitialized)
        {
            nextQuestAvailableTime = DateTime.UtcNow;
        }
    }

    public DateTime NextQuestAvailableTime => nextQuestAvailableTime;

    public int GetMaxQuestSlots()
    {
        int level = stats != null ? stats.CurrentLevel : 1;
        // One slot per 10 levels plus one, capped at 7. Level 0 to 9 gives 1 slot, level 25 gives
        // 3, and level 60 or above gives 7.
        return Mathf.Clamp((level / 10) + 1, 1, 7);
    }

    private void Update()
    {
        if (!base.IsServerInitialized) return;

        bool changed = false;

        // Kiểm tra cooldown của từng nhiệm vụ
        for (int i = 0; i < activeQuests.Count; i++)
        {
            DeliveryQuest quest = activeQuests[i];
            if (quest.isOnCooldown)
            {
                // cooldownEndTime is written with the "o" format in CancelQuestServerRpc, and
                // RoundtripKind keeps its UTC kind when it is parsed back.
                if (DateTime.TryParse(quest.cooldownEndTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime endTime))
                {
                    if (DateTime.UtcNow >= endTime.ToUniversalTime())
                    {
                        // Config lookup order is the inspector field, then QuestConfig.Instance,
                        // then the "QuestConfig" asset in Resources.
                        QuestConfig runtimeConfig = questConfig != null ? questConfig : QuestConfig.Instance;
                        if (runtimeConfig == null)
                        {
                            runtimeConfig = Resources.Load<QuestConfig>("QuestConfig");
                        }

                        if (runtimeConfig != null)
                        {
                            // The new quest is scaled to the player's current level, or level 1
                            // when there is no PlayerStats.
                            DeliveryQuest newQuest = DeliveryQuest.GenerateQuest(stats != null ? stats.CurrentLevel : 1, runtimeConfig);
                            activeQuests[i] = newQuest;
                            Debug.Log($"[Quest Manager] Hết cooldown. Đã tự động sinh nhiệm vụ mới thay thế vào ô {i}: {newQuest.questID}");
                            changed = true;
                        }
                    }
                }
                else
                {
                    // Lỗi parse thời gian - sinh nhiệm vụ mới thay thế
                    QuestConfig runtimeConfig = questConfig != null ? questConfig : QuestConfig.Instance;
                    // A cooldown time that cannot be parsed would otherwise keep the slot on
                    // cooldown forever, so the slot gets a fresh quest instead.
                    if (runtimeConfig == null)
                    {
                        runtimeConfig = Resources.Load<QuestConfig>("QuestConfig");
                    }

                    if (runtimeConfig != null)
                    {
                        DeliveryQuest newQuest = DeliveryQuest.GenerateQuest(stats != null ? stats.CurrentLevel : 1, runtimeConfig);
                        activeQuests[i] = newQuest;
                        changed = true;
                    }
                }
            }
        }

        // Tự động mở rộng slot nhiệm vụ cho đến khi đạt số ô tối đa theo level
        int maxSlots = GetMaxQuestSlots();
        // This loop only adds slots. If the board already holds more than maxSlots quests, nothing
        // is removed here.
        while (activeQuests.Count < maxSlots)
        {
            QuestConfig expandConfig = questConfig != null ? questConfig : QuestConfig.Instance;
            if (expandConfig == null)
            {
                expandConfig = Resources.Load<QuestConfig>("QuestConfig");
            }

            if (expandConfig != null)
            {
                DeliveryQuest newQuest = DeliveryQuest.GenerateQuest(stats != null ? stats.CurrentLevel : 1, expandConfig);
                activeQuests.Add(newQuest);
                Debug.Log($"[Quest Manager] Mở rộng ô nhiệm vụ mới. Sinh nhiệm vụ: {newQuest.questID}");
                changed = true;
            }
            else
            {
                // Without a config no quest can be generated, so the loop has to stop here or it
                // would never end.
                break;
            }
        }

        // Nếu nhiệm vụ bên trong bảng đã bị sinh mới, lưu vào DB luôn cho chắc chắn
        if (changed && stats != null)
        {
            // The save runs only on frames where a slot was replaced or added, not on every
            // Update.
            stats.SaveToDatabase();
        }
    }

    /// <summary>
    /// Appends one quest to the end of the board and saves it at once.
    /// </summary>
    private void GenerateNewQuest()
    {
        QuestConfig runtimeConfig = questConfig != null ? questConfig : QuestConfig.Instance;
        if (runtimeConfig == null)
        {
            runtimeConfig = Resources.Load<QuestConfig>("QuestConfig");
        }

        if (runtimeConfig != null)
        {
            DeliveryQuest newQuest = DeliveryQuest.GenerateQuest(stats != null ? stats.CurrentLevel : 1, runtimeConfig);
            activeQuests.Add(newQuest);
            Debug.Log($"[Quest Manager] Đã tự động sinh nhiệm vụ giao hàng mới: {newQuest.questID}");
            if (stats != null)
            {
                stats.SaveToDatabase();
            }
        }
    }

    /// <summary>
    /// Yêu cầu Server hủy nhiệm vụ (người chơi xé bỏ vĩnh viễn).
    /// </summary>
    [ServerRpc]
    public void CancelQuestServerRpc(string questID)
    {
        int index = -1;
        for (int i = 0; i < activeQuests.Count; i++)
        {
            if (activeQuests[i].questID == questID)
            {
                index = i;
                break;
            }
        }

        if (index != -1)
        {
            DeliveryQuest quest = activeQuests[index];
            // Cancelling a quest that is already cooling down does nothing, so the 30 minute timer
            // is not restarted.
            if (quest.isOnCooldown) return;

            // Bắt đầu đếm ngược cooldown 30 phút trên ô đó, KHÔNG ĐƯỢC RemoveAt
            quest.isOnCooldown = true;
            DateTime endTime = DateTime.UtcNow;
            endTime = endTime.AddMinutes(30);
            quest.cooldownEndTime = endTime.ToString("o");

            // Assigning back through the indexer is what lets the SyncList send the changed slot
            // to clients.
            activeQuests[index] = quest;

            Debug.Log($"[Quest Server] Đã hủy nhiệm vụ '{questID}'. Bắt đầu đếm ngược 30 phút trên ô {index}.");

            // Lưu trạng thái
            if (stats != null)
            {
                stats.SaveToDatabase();
            }
        }
    }

    /// <summary>
    /// Yêu cầu Server kiểm tra và nộp nhiệm vụ.
    /// </summary>
    [ServerRpc]
    public void SubmitQuestServerRpc(string questID, NetworkConnection conn = null)
    {
        // FishNet fills conn with the calling client. Without it there is nobody to send
        // notifications to, so the request is ignored.
        if (conn == null) return;

        // 1. Tìm nhiệm vụ trong danh sách của người chơi
        int index = -1;
        for (int i = 0; i < activeQuests.Count; i++)
        {
            if (activeQuests[i].questID == questID)
            {
                index = i;
                break;
            }
        }

        if (index == -1)
        {
            Debug.LogWarning($"[Quest Server] Yêu cầu nộp nhiệm vụ '{questID}' không tồn tại!");
            return;
        }

        DeliveryQuest quest = activeQuests[index];

        // Chặn nộp nhiệm vụ đã hủy
        if (quest.isOnCooldown)
        {
            if (stats != null)
            {
                stats.TargetNotifyClient(conn, $"Nhiệm vụ này đã huỷ, chờ hết thời gian phạt để nhận nhiệm vụ mới!");
            }
            return;
        }

        // 2. Kiểm tra & khấu trừ vật phẩm từ Server Inventory JSON
        bool hasEnoughItems = VerifyAndDeductItemsOnServer(stats, quest.requiredItems);

        if (hasEnoughItems)
        {
            // 3. Trao thưởng cho người chơi
            if (stats != null)
            {
                stats.AddCoins(quest.rewardGold);
                stats.AddXP(quest.rewardExp);

                // Gửi thông báo thành công về cho Client
                stats.TargetLoadInventory(conn, stats.serverInventoryJson);
                stats.TargetNotifyClient(conn, $"Nộp nhiệm vụ thành công! Nhận {quest.rewardGold} xu và {quest.rewardExp} EXP.");

                // Thành tựu hệ thống: Chuyên gia Giao Nhận - Hoàn thành 1 nhiệm vụ giao hàng
                ThanhTuu.Cong(stats, LoaiThanhTuu.NhiemVu, 1L);
            }

            // 4. Thay vì xóa (RemoveAt), tự động sinh nhiệm vụ mới random thay thế ngay tại ô đó!
            QuestConfig runtimeConfig = questConfig != null ? questConfig : QuestConfig.Instance;
            if (runtimeConfig == null)
            {
                runtimeConfig = Resources.Load<QuestConfig>("QuestConfig");
            }

            if (runtimeConfig != null)
            {
                DeliveryQuest newQuest = DeliveryQuest.GenerateQuest(stats != null ? stats.CurrentLevel : 1, runtimeConfig);
                activeQuests[index] = newQuest; // Ghi đè lên ô cũ (SyncList tự động đồng bộ)
                Debug.Log($"[Quest Server] Đã trao thưởng và kết thúc nhiệm vụ '{questID}'. Sinh nhiệm vụ mới thay thế: {newQuest.questID}");
            }
            else
            {
                // The slot is dropped only when no config can be found. Update's fill loop adds it
                // back once a config becomes available.
                activeQuests.RemoveAt(index);
            }

            // Lưu cơ sở dữ liệu
            if (stats != null)
            {
                stats.SaveToDatabase();
            }
        }
        else
        {
            // KHÔNG đủ vật phẩm
            if (stats != null)
            {
                stats.TargetNotifyClient(conn, "Không đủ vật phẩm trong balo để nộp nhiệm vụ!");
            }
        }
    }

    /// <summary>
    /// Phân tích chuỗi JSON balo trên Server, đếm và rút trừ vật phẩm.
    /// </summary>
    private bool VerifyAndDeductItemsOnServer(PlayerStats playerStats, List<ItemRequirement> requiredItems)
    {
        // A missing or empty inventory counts as not having the items.
        if (playerStats == null || string.IsNullOrEmpty(playerStats.serverInventoryJson))
        {
            return false;
        }

        try
        {
            InventorySaveData invData = JsonUtility.FromJson<InventorySaveData>(playerStats.serverInventoryJson);
            if (invData == null || invData.items == null)
            {
                return false;
            }

            // a. Kiểm tra đủ dư vật phẩm
            foreach (var req in requiredItems)
            {
                int totalOwned = 0;
                foreach (var invItem in invData.items)
                {
                    if (invItem != null && invItem.itemName == req.itemName)
                    {
                        totalOwned += invItem.amount;
                    }
                }

                if (totalOwned < req.amount)
                {
                    return false; // Thiếu vật phẩm
                }
            }

            // b. Nếu đủ, tiến hành khấu trừ (trừ từ cuối đến đầu trong JSON danh sách)
            foreach (var req in requiredItems)
            {
                int remainingToRemove = req.amount;

                // Walking backwards keeps the indices valid while stacks are removed with
                // RemoveAt.
                for (int i = invData.items.Count - 1; i >= 0; i--)
                {
                    var invItem = invData.items[i];
                    if (invItem != null && invItem.itemName == req.itemName)
                    {
                        // A larger stack is reduced, and an equal or smaller stack is removed
                        // entirely. Example: stacks 5 then 3 with 6 needed removes the 3 first,
                        // then leaves 2 of the 5.
                        if (invItem.amount > remainingToRemove)
                        {
                            invItem.amount -= remainingToRemove;
                            remainingToRemove = 0;
                            break;
                        }
                        else
                        {
                            remainingToRemove -= invItem.amount;
                            invData.items.RemoveAt(i);
                        }
                    }
                }
            }

            // Lưu lại chuỗi JSON ballo mới trên server
            playerStats.serverInventoryJson = JsonUtility.ToJson(invData);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Quest Server] Lỗi xác minh/khấu trừ vật phẩm trên server: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Xuất dữ liệu nhiệm vụ dưới dạng chuỗi JSON (dùng để lưu xuống Database).
    /// </summary>
    public string SaveQuestData()
    {
        GameSave.QuestSaveData saveData = new GameSave.QuestSaveData();
        // The "o" format round-trips with the RoundtripKind parse in LoadQuestData.
        saveData.nextQuestAvailableTime = nextQuestAvailableTime.ToString("o");

        foreach (var quest in activeQuests)
        {
            saveData.activeQuests.Add(quest);
        }

        return JsonUtility.ToJson(saveData);
    }

    /// <summary>
    /// Phân tích chuỗi JSON và nạp lại nhiệm vụ (dùng khi gọi từ Database Server).
    /// </summary>
    public void LoadQuestData(string json)
    {
        // The board is cleared first, so an empty or unreadable save leaves no quests. Update then
        // refills it up to the slot limit.
        activeQuests.Clear();
        if (string.IsNullOrEmpty(json))
        {
            nextQuestAvailableTime = DateTime.UtcNow;
            return;
        }

        try
        {
            GameSave.QuestSaveData saveData = JsonUtility.FromJson<GameSave.QuestSaveData>(json);
            if (saveData != null)
            {
                if (DateTime.TryParse(saveData.nextQuestAvailableTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime nextTime))
                {
                    // Stored in UTC to match the DateTime.UtcNow comparisons.
                    nextQuestAvailableTime = nextTime.ToUniversalTime();
                }
                else
                {
                    nextQuestAvailableTime = DateTime.UtcNow;
                }

                if (saveData.activeQuests != null)
                {
                    foreach (var quest in saveData.activeQuests)
                    {
                        activeQuests.Add(quest);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[PlayerQuestManager] Lỗi giải mã Quest JSON: {ex.Message}");
            nextQuestAvailableTime = DateTime.UtcNow;
        }
    }
}
