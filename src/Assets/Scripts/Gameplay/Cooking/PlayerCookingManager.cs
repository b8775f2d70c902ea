/*
 * Runs the server side of cooking for a networked player. A client sends the pot's item names and
 * amounts to CmdCook, which refuses uncookable items, finds the first recipe whose ingredient
 * kinds exactly match the pot, and works out how many batches it can make. A pot that matches no
 * recipe becomes spoiled food instead. VerifyAndDeductIngredientsOnServer then checks and edits
 * the server's JSON copy of the inventory kept on PlayerStats, adds the result, mails whatever
 * does not fit, and pushes the new inventory back to the caller. Target RPCs update that client's
 * cooking UI and sound, and the names of unlocked dishes live in a synchronized list that is saved
 * to and restored from JSON.
 */
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;
using System.Collections.Generic;
using System;
using FishNet.Object.Synchronizing;

public class PlayerCookingManager : NetworkBehaviour
{
    /// <summary>
    /// Cached in Awake; every cooking path reports through it, so CmdCook does nothing when it is
    /// missing.
    /// </summary>
    private PlayerStats stats;

    /// <summary>
    /// Dish names the player has cooked successfully. The server adds to it only after a successful
    /// cook, and the Contains checks keep it free of duplicates.
    /// </summary>
    [Header("Sổ tay nấu ăn đồng bộ mạng")]
    public readonly SyncList<string> unlockedRecipes = new SyncList<string>();

    public override void Awake()
    {
        base.Awake();
        // Looked up on the same GameObject, so PlayerStats must sit beside this component.
        stats = GetComponent<PlayerStats>();
    }

    // ==========================================
    // 1. SERVER-AUTHORITATIVE NẤU ĂN
    // ==========================================

    [ServerRpc]
    public void CmdCook(string[] itemNames, int[] amounts, NetworkConnection conn = null)
    {
        // Returns without any client message, because notifications go through stats itself.
        if (stats == null) return;

        // Kiểm tra đầu vào hợp lệ
        if (itemNames == null || amounts == null || itemNames.Length == 0 || amounts.Length == 0 || itemNames.Length != amounts.Length)
        {
            // FishNet fills the trailing conn parameter with the caller's connection, so replies
            // go back only to the player who cooked.
            stats.TargetNotifyClient(conn, "Nồi nấu ăn trống rỗng hoặc dữ liệu lỗi!");
            return;
        }

        // Vật phẩm chưa mở khóa / không ăn được — không hủy mẻ, trả lại nguyên liệu
        for (int i = 0; i < itemNames.Length; i++)
        {
            // Empty names and non-positive amounts are skipped here, in IsRecipeMatch and in the
            // refund counts, so they never affect the outcome.
            if (string.IsNullOrEmpty(itemNames[i]) || amounts[i] <= 0) continue;
            ItemData input = ItemData.FindItem(itemNames[i]);
            // Unknown names are not rejected here. They still count as a distinct kind in
            // IsRecipeMatch, so the pot cannot match any recipe and is treated as spoiled.
            if (input == null) continue;
            // A single uncookable item aborts the whole pot before anything is deducted, so the
            // player loses nothing.
            if (!input.CoTheNauDuoc())
            {
                stats.TargetNotifyClient(conn, input.LyDoKhongNauDuoc());
                TargetOnCookAborted(conn);
                return;
            }
        }

        // Tries the Resources path first, then falls back to any RecipeDatabase instance already
        // loaded in memory.
        RecipeDatabase db = Resources.Load<RecipeDatabase>("RecipeDatabase");
        if (db == null)
        {
            RecipeDatabase[] dbs = Resources.FindObjectsOfTypeAll<RecipeDatabase>();
            if (dbs != null && dbs.Length > 0) db = dbs[0];
        }

        if (db == null)
        {
            Debug.LogError("[Cooking Server] Không tìm thấy RecipeDatabase.asset!");
            stats.TargetNotifyClient(conn, "Lỗi Server: Không tìm thấy cơ sở dữ liệu công thức nấu ăn!");
            return;
        }

        // Khớp công thức và số mẻ tối đa
        Recipe matchedRecipe = null;
        int batchCount = 0;
        // The first matching recipe wins, so the order of db.allRecipes decides between recipes
        // that share the same ingredient set.
        foreach (var recipe in db.allRecipes)
        {
            if (recipe == null || recipe.requiredIngredients == null || recipe.requiredIngredients.Count == 0 || recipe.resultItem == null) continue;
            if (IsRecipeMatch(recipe, itemNames, amounts, out batchCount))
            {
                matchedRecipe = recipe;
                break;
            }
        }

        // batchCount is at least 1 whenever a match is found, because IsRecipeMatch rejects any
        // input amount below the per-batch need.
        if (matchedRecipe != null && batchCount >= 1)
        {
            // Thông báo rõ: X mẻ, phần lẻ / nguyên liệu dư trả lại
            Dictionary<string, int> need = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ing in matchedRecipe.requiredIngredients)
            {
                if (ing == null || string.IsNullOrEmpty(ing.itemName)) continue;
                // Each listing of an ingredient costs one unit per batch. A recipe of Fish, Fish,
                // Rice cooked in 3 batches needs Fish 6 and Rice 3.
                if (need.ContainsKey(ing.itemName)) need[ing.itemName] += batchCount;
                else need[ing.itemName] = batchCount;
            }

            List<string> deductNames = new List<string>();
            List<int> deductAmounts = new List<int>();
            foreach (var kv in need)
            {
                deductNames.Add(kv.Key);
                deductAmounts.Add(kv.Value);
            }

            // Leftovers are never deducted, so they simply stay in the backpack and this count
            // only feeds the message. With Fish 7 and Rice 4 in the pot and a recipe of Fish×2,
            // Rice×1, the pot makes 3 batches, uses Fish 6 and Rice 3, and reports 2 refunded.
            int refunded = 0;
            for (int i = 0; i < itemNames.Length; i++)
            {
                if (string.IsNullOrEmpty(itemNames[i]) || amounts[i] <= 0) continue;
                int used;
                // The lookup ignores case because of the dictionary comparer.
                used = need.TryGetValue(itemNames[i], out var u) ? u : 0;
                if (amounts[i] > used) refunded += amounts[i] - used;
            }

            if (refunded > 0)
            {
                stats.TargetNotifyClient(conn, $"Nấu {batchCount} mẻ. {refunded} nguyên liệu dư đã trả lại ba lô.");
            }

            // Passes only the amounts actually used, so the server never takes the leftovers.
            VerifyAndDeductIngredientsOnServer(stats, deductNames.ToArray(), deductAmounts.ToArray(), matchedRecipe.resultItem.itemName, batchCount, true, conn);
        }
        else
        {
            // Công thức không khớp — thức ăn hỏng; khấu trừ đúng số món đã đọc (min mẻ)
            int minBatch = int.MaxValue;
            for (int i = 0; i < amounts.Length; i++)
            {
                // With no recipe, the smallest positive amount sets the batch count. With Fish 5
                // and Salt 2, minBatch is 2, each takes 2, 3 are refunded and 2 spoiled portions
                // result.
                if (!string.IsNullOrEmpty(itemNames[i]) && amounts[i] > 0 && amounts[i] < minBatch) minBatch = amounts[i];
            }
            // Falls back to 1 when every entry was blank or non-positive.
            if (minBatch == int.MaxValue || minBatch < 1) minBatch = 1;

            int[] deductAmounts = new int[amounts.Length];
            int refundedBurnt = 0;
            for (int i = 0; i < amounts.Length; i++)
            {
                // Entries with zero or negative amounts deduct nothing.
                deductAmounts[i] = amounts[i] > 0 ? minBatch : 0;
                if (amounts[i] > minBatch) refundedBurnt += amounts[i] - minBatch;
            }

            if (refundedBurnt > 0)
            {
                stats.TargetNotifyClient(conn, $"Nấu {minBatch} mẻ. {refundedBurnt} nguyên liệu dư đã trả lại ba lô.");
            }

            // Sends the spoiled-food name as the result; the deduction step maps it to the real
            // junk item.
            VerifyAndDeductIngredientsOnServer(stats, itemNames, deductAmounts, "Thức ăn hỏng", minBatch, false, conn);
        }
    }

    /// <summary>
    /// Matches only when the pot's distinct ingredient kinds equal the recipe's, with no extras,
    /// and each kind meets its per-batch need. The batch count is the smallest floored ratio of
    /// supplied to needed.
    /// </summary>
    private bool IsRecipeMatch(Recipe recipe, string[] inputNames, int[] inputAmounts, out int batchCount)
    {
        batchCount = 0;
        Dictionary<string, int> reqDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var ing in recipe.requiredIngredients)
        {
            if (ing == null || string.IsNullOrEmpty(ing.itemName)) continue;
            // A repeated recipe entry raises the per-batch need by one.
            if (reqDict.ContainsKey(ing.itemName)) reqDict[ing.itemName]++;
            else reqDict[ing.itemName] = 1;
        }

        Dictionary<string, int> inputDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < inputNames.Length; i++)
        {
            string name = inputNames[i];
            int amt = inputAmounts[i];
            if (string.IsNullOrEmpty(name) || amt <= 0) continue;
            // Pot slots holding the same item, case-insensitively, are added together before
            // matching.
            if (inputDict.ContainsKey(name)) inputDict[name] += amt;
            else inputDict[name] = amt;
        }

        // An extra or missing kind fails here. With equal counts, the ContainsKey check below
        // catches sets that differ.
        if (reqDict.Count != inputDict.Count) return false;

        int maxBatches = int.MaxValue;
        foreach (var kvp in reqDict)
        {
            string itemName = kvp.Key;
            int reqAmt = kvp.Value;
            if (!inputDict.ContainsKey(itemName)) return false;
            int inputAmt = inputDict[itemName];
            if (inputAmt < reqAmt) return false;
            // With Fish 7 against a need of 2, this gives 3; the smallest value over all kinds
            // becomes the result.
            int batches = inputAmt / reqAmt;
            if (batches < maxBatches) maxBatches = batches;
        }

        batchCount = maxBatches;
        return true;
    }

    /// <summary>
    /// Edits a freshly parsed copy and writes it back to serverInventoryJson only in step 5. Any
    /// early return therefore leaves the stored inventory unchanged. Returns true only after the
    /// result is added and saved.
    /// </summary>
    private bool VerifyAndDeductIngredientsOnServer(PlayerStats playerStats, string[] deductNames, int[] deductAmounts, string resultItemName, int resultCount, bool isSuccess, NetworkConnection conn)
    {
        // Fails without notifying the client when no server inventory exists.
        if (playerStats == null || string.IsNullOrEmpty(playerStats.serverInventoryJson)) return false;

        try
        {
            InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(playerStats.serverInventoryJson);
            if (data == null || data.items == null) return false;

            // 1. Xác minh tồn kho đủ nguyên liệu trên máy chủ
            for (int i = 0; i < deductNames.Length; i++)
            {
                string name = deductNames[i];
                int required = deductAmounts[i];
                int available = 0;
                foreach (var item in data.items)
                {
                    if (item == null) continue;
                    // Entries whose name carries a "(Clone)" suffix count as the same item.
                    if (item.itemName.Equals(name, StringComparison.OrdinalIgnoreCase) || item.itemName.Equals(name + "(Clone)", StringComparison.OrdinalIgnoreCase))
                    {
                        available += item.amount;
                    }
                }
                // Every ingredient is checked before any removal, so a shortfall aborts with
                // nothing taken.
                if (available < required)
                {
                    Debug.LogWarning($"[Cooking Server] Thiếu nguyên liệu trên server: {name} cần {required} nhưng chỉ có {available}");
                    TargetOnCookAborted(conn);
                    return false;
                }
            }

            // 2. Khấu trừ nguyên liệu
            for (int i = 0; i < deductNames.Length; i++)
            {
                string name = deductNames[i];
                int toRemove = deductAmounts[i];
                // Walks backwards so RemoveAt does not skip entries. For Fish stacks of 3 and 4
                // with 5 to remove, the last stack is removed and the first drops to 2.
                for (int j = data.items.Count - 1; j >= 0; j--)
                {
                    InventoryItemData itemData = data.items[j];
                    if (itemData == null) continue;
                    if (itemData.itemName.Equals(name, StringComparison.OrdinalIgnoreCase) || itemData.itemName.Equals(name + "(Clone)", StringComparison.OrdinalIgnoreCase))
                    {
                        if (itemData.amount > toRemove)
                        {
                            itemData.amount -= toRemove;
                            toRemove = 0;
                            break;
                        }
                        else
                        {
                            toRemove -= itemData.amount;
                            data.items.RemoveAt(j);
                        }
                    }
                }
            }

            // 3. Chuyển giao thành phẩm
            ItemData resultItem = Resources.Load<ItemData>("Items/" + resultItemName);
            // Falls back to scanning loaded ItemData by display name or asset name.
            if (resultItem == null)
            {
                ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
                foreach (ItemData item in allItems)
                {
                    if (item.itemName.Equals(resultItemName, StringComparison.OrdinalIgnoreCase) || item.name.Equals(resultItemName, StringComparison.OrdinalIgnoreCase))
                    {
                        resultItem = item;
                        break;
                    }
                }
            }
            // Đồng nhất tên vật phẩm với cơ sở dữ liệu nếu tìm thấy
            if (resultItem == null && resultItemName == "Thức ăn hỏng")
            {
                // The spoiled-food sentinel maps to a junk item asset, found by path or by name.
                resultItem = Resources.Load<ItemData>("Items/Iteam_racthai");
                if (resultItem == null)
                {
                    ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
                    foreach (ItemData item in allItems)
                    {
                        if (item.itemName.Equals("Rác Thải", StringComparison.OrdinalIgnoreCase) || item.name.Equals("Iteam_racthai", StringComparison.OrdinalIgnoreCase))
                        {
                            resultItem = item;
                            break;
                        }
                    }
                }
                if (resultItem != null)
                {
                    // Uses the real item name so the failure RPC and the log report what was
                    // actually granted.
                    resultItemName = resultItem.itemName;
                }
            }

            if (resultItem == null)
            {
                // Nothing has been saved yet, so the deductions above are discarded along with the
                // parsed copy.
                Debug.LogError($"[Cooking Server] Không tìm thấy vật phẩm '{resultItemName}' trên Server!");
                playerStats.TargetNotifyClient(conn, $"Lỗi: Không tìm thấy thành phẩm '{resultItemName}' trên Server!");
                TargetOnCookAborted(conn);
                return false;
            }

            // 4. Nhánh tỉ lệ/hiếm: kỹ năng bí truyền bếp trưởng (tĩnh mạng)
            SkillManager skillManager = playerStats.GetComponent<SkillManager>();
            // The chef skill applies only to successful cooks. Its total effect works as a chance
            // compared against Random.value in [0, 1], so an effect of 0.25 doubles the output
            // about a quarter of the time.
            if (skillManager != null && isSuccess)
            {
                var chefSkill = skillManager.GetSkill("ChefMastery");
                if (chefSkill != null && UnityEngine.Random.value <= chefSkill.GetTotalEffect())
                {
                    // The doubled count flows into the slots, the success RPC and the achievement
                    // progress.
                    resultCount = resultCount * 2;
                }
            }

            int remaining = resultCount;

            // Ưu tiên gộp vào ngăn xếp hiện có, chỉ dàn outsize vào nhiều ngăn
            if (resultItem.isStackable)
            {
                // Items with no maxStack set stack to 99.
                int maxStack = resultItem.maxStack > 0 ? resultItem.maxStack : 99;
                // Existing stacks fill up first. With maxStack 10, an existing stack of 8 and 5
                // portions, the stack reaches 10 and a new slot below gets 3.
                foreach (InventoryItemData slot in data.items)
                {
                    if (slot == null || !slot.itemName.Equals(resultItem.itemName, StringComparison.OrdinalIgnoreCase)) continue;
                    int space = maxStack - slot.amount;
                    if (space <= 0) continue;
                    int add = Mathf.Min(space, remaining);
                    slot.amount += add;
                    remaining -= add;
                    if (remaining <= 0) break;
                }
            }

            // Non-stackable results take one slot per unit.
            int stackCap = resultItem.isStackable ? (resultItem.maxStack > 0 ? resultItem.maxStack : 99) : 1;
            // With no unlocked slot count stored, the limit defaults to 30.
            int slotLimit = data.unlockedSlots > 0 ? data.unlockedSlots : 30;
            while (remaining > 0 && data.items.Count < slotLimit)
            {
                int add = Mathf.Min(stackCap, remaining);
                data.items.Add(new InventoryItemData { itemName = resultItem.itemName, amount = add });
                remaining -= add;
            }

            // Whatever found no slot goes to the mailbox below.
            int overflow = remaining;

            // 5. Lưu trữ và gửi đồng bộ về client
            playerStats.serverInventoryJson = JsonUtility.ToJson(data);
            playerStats.TargetLoadInventory(conn, playerStats.serverInventoryJson);

            // Ưu tiên giữ món ngon trong ba lô; phần thừa gửi đủ số lượng vào hộp thư
            if (overflow > 0)
            {
                PlayerMailbox mb = playerStats.GetComponent<PlayerMailbox>();
                if (mb != null)
                {
                    // The mail carries the overflow item and its count as an attachment.
                    mb.SendMail("Món ăn vừa nấu", $"Ba lô đầy nên {overflow} {resultItem.itemName} được gửi qua thư. Mở thư để nhận nhé!", 0, 0, resultItem.itemName, overflow);
                    playerStats.TargetNotifyClient(conn, $"Ba lô đầy! {overflow} {resultItem.itemName} đã được gửi vào hộp thư.");
                }
                else
                {
                    // Without a mailbox component, the overflow is only logged and is not
                    // delivered.
                    Debug.LogError($"[Cooking Server] Không có hộp thư để gửi {overflow} {resultItem.itemName} thừa của {playerStats.playerName.Value}!");
                }
            }

            // 6. Nếu nấu thành công: mở khóa sổ tay (SyncList) và thông báo client
            if (isSuccess)
            {
                // The SyncList addition replicates to clients.
                if (!unlockedRecipes.Contains(resultItemName))
                {
                    unlockedRecipes.Add(resultItemName);
                }

                TargetOnCookSuccess(conn, resultItemName, resultCount);
                // Achievement progress counts the portions, including any doubling.
                ThanhTuu.Cong(playerStats, LoaiThanhTuu.NauMon, resultCount);
                Debug.Log($"[Cooking Server] {playerStats.playerName.Value} nấu thành công x{resultCount} {resultItemName}");
            }
            else
            {
                TargetOnCookFailure(conn, resultItemName, resultCount);
                Debug.Log($"[Cooking Server] {playerStats.playerName.Value} nấu ăn thất bại, nhận {resultItemName}");
            }

            // Persisted on both the success and failure branches, after the inventory has been
            // updated.
            playerStats.SaveToDatabase();
            return true;
        }
        catch (Exception e)
        {
            // Any exception during parsing or editing aborts the client's cook and returns false.
            Debug.LogError($"[Cooking Server] Lỗi xác minh/khấu trừ nấu ăn trên server: {e.Message}");
            TargetOnCookAborted(conn);
            return false;
        }
    }

    /// <summary>
    /// TargetRpc runs only on the client that owns conn.
    /// </summary>
    [TargetRpc]
    private void TargetOnCookSuccess(NetworkConnection conn, string resultItemName, int count)
    {
        // Phát âm thanh thành công (nhỏ)
        GameAudioManager.Play("cook_done");
        
        // Cập nhật lại giao diện nồi nấu ăn
        if (CookingUI.Instance != null)
        {
            // true tells the UI the dish succeeded, along with the name and count the server
            // granted.
            CookingUI.Instance.OnCookingOutcome(true, resultItemName, count);
        }
    }

    [TargetRpc]
    private void TargetOnCookFailure(NetworkConnection conn, string failedDishName, int count)
    {
        // Phát âm thanh thất bại (nhỏ)
        GameAudioManager.Play("upgrade_fail");
        
        // Cập nhật lại giao diện nồi nấu ăn
        if (CookingUI.Instance != null)
        {
            // false marks the spoiled outcome and carries the junk item's name and count.
            CookingUI.Instance.OnCookingOutcome(false, failedDishName, count);
        }
    }

    [TargetRpc]
    private void TargetOnCookAborted(NetworkConnection conn)
    {
        // Phát âm thanh lỗi/hủy (nhỏ)
        GameAudioManager.Play("error");

        // Cập nhật lại giao diện nồi nấu ăn
        if (CookingUI.Instance != null)
        {
            // Sent whenever the server stops a cook early.
            CookingUI.Instance.OnCookingAborted();
        }
    }

    // ==========================================
    // 2. DUNG LƯỢNG SAVE
    // ==========================================

    public string SaveCookingData()
    {
        // Copies the synced names into a plain save object that JsonUtility can serialize.
        GameSave.CookingSaveData cData = new GameSave.CookingSaveData();
        for (int i = 0; i < unlockedRecipes.Count; i++)
        {
            cData.unlockedRecipes.Add(unlockedRecipes[i]);
        }
        return JsonUtility.ToJson(cData);
    }

    public void LoadCookingData(string json)
    {
        // Clears first, so an empty or unreadable save leaves no names from an earlier load.
        unlockedRecipes.Clear();
        // Empty JSON objects or arrays count as having no saved recipes.
        if (string.IsNullOrEmpty(json) || json == "{}" || json == "[]") return;

        try
        {
            GameSave.CookingSaveData cData = JsonUtility.FromJson<GameSave.CookingSaveData>(json);
            if (cData != null && cData.unlockedRecipes != null)
            {
                foreach (string r in cData.unlockedRecipes)
                {
                    // Skips duplicates that a save may contain.
                    if (!unlockedRecipes.Contains(r)) unlockedRecipes.Add(r);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[PlayerCookingManager] Lỗi giải mã Cooking JSON: " + e.Message);
        }
    }
}
