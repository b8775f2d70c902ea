/*
 * Runs a summer food event for each player, with the server holding the authority. The owning
 * client calls the server RPCs to fetch the top 10, fetch its own rank, submit foods or claim a
 * reward. The server checks the in-game month and year from TimeManager, reads and writes through
 * DatabaseManager, and answers through target RPCs that pass data to SummerEventUIManager. Foods
 * can be submitted only in month 5 and rewards claimed only in month 6. After a submit or a claim,
 * the server pushes the refreshed rank to the caller, and after a submit it also pushes the top
 * 10.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using System.Linq;

/// <summary>
/// JsonUtility serializes objects but not a bare list, so the ranking list travels inside this
/// field.
/// </summary>
[System.Serializable]
public class SerializationTopWrapper { public List<SummerTopData> list; }

public class PlayerSummerEvent : NetworkBehaviour
{
    /// <summary>
    /// Set only on the owning client, so it points at the local player's component and stays null
    /// wherever no owned instance has started.
    /// </summary>
    public static PlayerSummerEvent LocalInstance;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (base.IsOwner) LocalInstance = this;
    }

    /// <summary>
    /// FishNet fills the trailing connection parameter with the caller's connection, so clients
    /// call this without arguments.
    /// </summary>
    [ServerRpc]
    public void CmdRequestTop10(NetworkConnection conn = null)
    {
        SrvGuiTop10(conn);
    }

    [Server]
    private void SrvGuiTop10(NetworkConnection conn)
    {
        // A missing connection gets no reply at all.
        if (conn == null) return;
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;
        // Rankings are kept per in-game year, so each year's event has its own table.
        int year = global::TimeManager.Instance.currentYear.Value;
        List<SummerTopData> top10 = DatabaseManager.Instance.GetSummerTop10(year);
        // Danh sách được bọc vào wrapper JSON để gửi qua RPC dạng chuỗi.
        string json = JsonUtility.ToJson(new SerializationTopWrapper { list = top10 });
        TargetReceiveTop10(conn, json);
    }

    [TargetRpc]
    public void TargetReceiveTop10(NetworkConnection conn, string json)
    {
        if (SummerEventUIManager.Instance != null)
        {
            // The UI is updated only when the JSON parses to a wrapper that holds a list.
            SerializationTopWrapper wrapper = JsonUtility.FromJson<SerializationTopWrapper>(json);
            if (wrapper != null && wrapper.list != null)
            {
                SummerEventUIManager.Instance.UpdateTopUI(wrapper.list);
            }
        }
    }

    [ServerRpc]
    public void CmdRequestMyRank(NetworkConnection conn = null) { SrvGuiMyRank(conn); }

    [Server]
    private void SrvGuiMyRank(NetworkConnection conn)
    {
        if (conn == null) return;
        PlayerStats ps = GetComponent<PlayerStats>();
        if (ps == null || string.IsNullOrEmpty(ps.accountUsername)) return;
        
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;
        int year = global::TimeManager.Instance.currentYear.Value;
        SummerTopData data = DatabaseManager.Instance.GetUserSummerData(ps.accountUsername, year);
        
        // With no database record the client gets rank 0, count 0 and not claimed.
        if (data != null) TargetReceiveMyRank(conn, data.rank, data.foodCount, data.rewardClaimed);
        else TargetReceiveMyRank(conn, 0, 0, false);
    }

    [TargetRpc]
    public void TargetReceiveMyRank(NetworkConnection conn, int rank, int count, bool isClaimed)
    {
        if (SummerEventUIManager.Instance != null)
            SummerEventUIManager.Instance.UpdateMyRankUI(rank, count, isClaimed);
    }

    /// <summary>
    /// Stays null until a lookup finds at least one item; an empty result is not cached, so later
    /// calls retry until the recipe data can be loaded.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> _monAnHopLe = null;
    private static System.Collections.Generic.HashSet<string> MonAnHopLe()
    {
        if (_monAnHopLe != null) return _monAnHopLe;
        var set = new System.Collections.Generic.HashSet<string>();
        // When no RecipeDatabase instance exists, the asset is loaded from Resources instead.
        RecipeDatabase rd = RecipeDatabase.Instance != null ? RecipeDatabase.Instance : Resources.Load<RecipeDatabase>("RecipeDatabase");
        if (rd != null && rd.allRecipes != null)
        {
            // Only recipes whose result is a named Consumable item count as valid event foods.
            foreach (Recipe r in rd.allRecipes)
                if (r != null && r.resultItem != null && !string.IsNullOrEmpty(r.resultItem.itemName)
                    && r.resultItem.type == ItemData.ItemType.Consumable)
                    set.Add(r.resultItem.itemName);
        }
        if (set.Count > 0) _monAnHopLe = set; // chỉ cache khi tra cứu có dữ liệu
        return set;
    }

    [ServerRpc]
    public void CmdSubmitFoods(string[] newFoods, NetworkConnection conn = null)
    {
        PlayerStats ps = GetComponent<PlayerStats>();
        if (ps == null || string.IsNullOrEmpty(ps.accountUsername)) 
        {
            TargetReceivePopup(conn, "Lỗi", "Không tìm thấy dữ liệu nhân vật hoặc chưa đăng nhập!");
            return;
        }
        
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) 
        {
            TargetReceivePopup(conn, "Lỗi", "Máy chủ chưa sẵn sàng (Thiếu TimeManager hoặc Database).");
            return;
        }
        
        int year = global::TimeManager.Instance.currentYear.Value;
        // Submission is allowed only while the in-game month is 5.
        if (global::TimeManager.Instance.currentMonth.Value != 5) 
        {
            TargetReceivePopup(conn, "Lỗi", "Chỉ được nộp món ăn vào Tháng 5.");
            return;
        }

        // Names are also added to this set inside the loop, so a repeat in the same request counts
        // once; for ["Soup","Soup"] the second entry is skipped.
        HashSet<string> submitted = DatabaseManager.Instance.GetUserSubmittedFoods(ps.accountUsername, year);
        List<string> actuallySubmitted = new List<string>();

        if (newFoods == null) newFoods = new string[0];

        foreach (string item in newFoods)
        {
            // Bỏ qua món rỗng hoặc đã nộp trước
            if (string.IsNullOrEmpty(item) || submitted.Contains(item)) continue;

            // Chỉ cộng điểm món có trong RecipeDatabase và người chơi phải thực sự có vật phẩm.
            if (!MonAnHopLe().Contains(item)) continue;
            // The item is removed from the client backpack only after the server has consumed it;
            // if consuming fails, the food is skipped and nothing is sent to the client.
            if (ps.ServerCountItem(item) < 1) continue;
            if (!ps.ServerTryConsumeItem(item, 1)) continue;
            ps.TargetRemoveItemFromBackpack(conn, item, 1);
            actuallySubmitted.Add(item);
            submitted.Add(item);
        }

        if (actuallySubmitted.Count > 0)
        {
            // Every food in this batch is recorded with the same timestamp.
            long now = SummerEventCore.GetCurrentTimestampMs();

            foreach (string item in actuallySubmitted)
            {
                DatabaseManager.Instance.SubmitSummerFood(ps.accountUsername, item, year, now);
            }
            
            TargetReceivePopup(conn, "Thành Công", $"Bạn đã nộp thành công {actuallySubmitted.Count} món ăn mới!");
        }
        else
        {
            TargetReceivePopup(conn, "Thất Bại", "Bạn không có món ăn nào mới để nộp, hoặc tất cả đều đã được nộp từ trước.");
        }

        // Runs on every path past the checks above, even when nothing was accepted, so the
        // client's rank and top 10 are refreshed after the popup.
        SrvGuiMyRank(conn);
        SrvGuiTop10(conn);
    }

    /// <summary>
    /// Sends du units of the item as a mail attachment with a notice to the owner; when du is zero
    /// or less, or no mailbox exists, nothing is sent, and a missing mailbox is only logged.
    /// </summary>
    private static void GuiThuPhanDu(PlayerStats stats, ItemData item, int du, string tieuDe)
    {
        if (stats == null || item == null || du <= 0) return;
        PlayerMailbox mailbox = stats.GetComponent<PlayerMailbox>();
        if (mailbox != null)
        {
            mailbox.SendMail(tieuDe, $"Ba lô đầy nên {du} {item.itemName} được gửi qua thư. Mở thư để nhận nhé!", 0, 0, item.itemName, du);
            stats.TargetNotifyClient(stats.Owner, $"Ba lô đầy! {du} {item.itemName} đã được gửi vào hộp thư.");
            return;
        }
        Debug.LogError($"[SuKien] {stats.playerName.Value}: không có hộp thư để gửi {du} {item.itemName}!");
    }

    [ServerRpc]
    public void CmdClaimReward(NetworkConnection conn = null)
    {
        PlayerStats ps = GetComponent<PlayerStats>();
        if (ps == null || string.IsNullOrEmpty(ps.accountUsername)) return;
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int year = global::TimeManager.Instance.currentYear.Value;
        // Rewards can be claimed only while the in-game month is 6.
        if (global::TimeManager.Instance.currentMonth.Value != 6)
        {
            TargetReceivePopup(conn, "Lỗi", "Chỉ được nhận phần thưởng vào Tháng 6.");
            return;
        }

        SummerTopData data = DatabaseManager.Instance.GetUserSummerData(ps.accountUsername, year);
        if (data == null)
        {
            TargetReceivePopup(conn, "Lỗi", "Bạn không có hạng trong bảng xếp hạng.");
            return;
        }

        // A null table means no event NPC with a reward table was found on the server.
        List<SummerTopReward> rewards = NPCSummerEventInteraction.LayBangQua();
        if (rewards == null)
        {
            TargetReceivePopup(conn, "Lỗi", "Máy chủ chưa cấu hình bảng phần thưởng. Hãy báo quản trị viên!");
            Debug.LogError("[SummerEvent] Không tìm thấy NPCSummerEventInteraction nào có bảng quà. Kiểm tra NPC lễ hội có nằm trong scene mà server nạp không.");
            return;
        }

        // No reward for the player's rank means they are outside the rewarded ranks.
        SummerTopReward? reward = SummerEventCore.GetRewardForRank(data.rank, rewards);
        if (!reward.HasValue)
        {
            TargetReceivePopup(conn, "Từ Chối", "Rất tiếc, bạn không lọt vào top nhận thưởng.");
            SrvGuiMyRank(conn); // Cập nhật lại UI
            return;
        }

        SummerTopReward r = reward.Value;
        // Marked as claimed before anything is granted; a false result is treated as already
        // claimed, so a repeat claim stops here.
        if (!DatabaseManager.Instance.ClaimSummerReward(ps.accountUsername, year))
        {
            TargetReceivePopup(conn, "Lỗi", "Bạn đã nhận phần thưởng này rồi!");
            SrvGuiMyRank(conn); // Cập nhật lại UI
            return;
        }

        // Coins do not depend on the gate. With minFoods 10 and foodCount 7, the player gets only
        // the coins, with no diamonds or item.
        bool đạtGate = data.foodCount >= r.minFoods;
        if (r.xuReward > 0)
            ps.AddCoins(r.xuReward); // xu hạng luôn rót đủ (kể cả khi chưa đạt gate)
        // Kim cương + item thưởng hạng chỉ rót khi foodCount >= minFoods.
        if (đạtGate)
        {
            if (r.diamondReward > 0) ps.AddDiamonds(r.diamondReward);
            if (r.itemReward != null && r.itemQuantity > 0)
            {
                // The returned count is mirrored into the client backpack and the rest of the
                // quantity goes to mail. For a quantity of 5 and a return of 3, the client shows 3
                // and 2 are mailed.
                int dư = ps.ServerAddItem(r.itemReward, r.itemQuantity);
                if (dư > 0) ps.TargetAddItemToBackpack(conn, r.itemReward, dư);
                GuiThuPhanDu(ps, r.itemReward, r.itemQuantity - dư, "Quà Top Ẩm Thực Mùa Hè");
            }
        }

        // The message tells the player whether the full reward or only the coin part was granted.
        if (đạtGate) TargetReceivePopup(conn, "Chúc Mừng", $"Bạn đã nhận thành công phần thưởng Top {data.rank}!");
        else TargetReceivePopup(conn, "Nhận Một Phần",
            $"Bạn hạng {data.rank} nhưng mới nộp {data.foodCount} loại món — hạng này cần " +
            $"{r.minFoods} loại mới lấy được kim cương và vật phẩm.\n" +
            $"Bạn vẫn nhận đủ {r.xuReward:N0} xu. Mùa sau nấu thêm nhé!");

        SrvGuiMyRank(conn); // Cập nhật lại UI
    }

    // RPC hiển thị thông báo nhỏ trên màn hình
    [TargetRpc]
    public void TargetReceivePopup(NetworkConnection conn, string title, string message)
    {
        // The notice sound plays even when no event UI is present to show the popup.
        GameAudioManager.PlayNotice("notice_info");
        if (SummerEventUIManager.Instance != null)
        {
            SummerEventUIManager.Instance.ShowPopup(title, message);
        }
    }
}
