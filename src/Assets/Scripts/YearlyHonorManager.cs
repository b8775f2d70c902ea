/*
 * Serves leaderboard views and the yearly reward claim on the server, then answers only the
 * calling client. Clients call the two server RPCs without owning this object. Each call reads the
 * current year and month from the time manager and the top-10 lists from the database manager.
 * Replies go back through the target RPCs, which hand the list to the client's UI manager if one
 * exists. The claim path checks the month, the rank, the claimed flag and the reward config. It
 * records the claim in the database before granting anything, then refreshes the yearly list and
 * announces the winner to all clients.
 */
using FishNet.Object;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine;
using System.Collections.Generic;

public class YearlyHonorManager : NetworkBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake, so it always points at the earliest copy.
    /// </summary>
    public static YearlyHonorManager Instance;

    [Header("Cấu hình Quà Top 1-5 (Năm Ngoái)")]
    public List<YearlyRewardConfig> rewardConfigs = new List<YearlyRewardConfig>();

    /// <summary>
    /// Any later instance destroys its whole GameObject, not just this component.
    /// </summary>
    public override void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // ==========================================================
    // YÊU CẦU TẢI BẢNG XẾP HẠNG (Gửi lên Server)
    // Tab: 0 = Mùa Xuân, 1 = Mùa Hè, 2 = Mùa Thu, 3 = Mùa Đông, 4 = Cả Năm
    // ==========================================================
    [ServerRpc(RequireOwnership = false)]
    public void RequestTopDataServerRpc(int tabIndex, NetworkConnection conn = null)
    {
        // With RequireOwnership false, the caller's connection fills this parameter. A null here
        // leaves no one to answer.
        if (conn == null) return;
        // Missing managers end the request silently, so the client gets no list.
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int year = global::TimeManager.Instance.currentYear.Value;

        // A tab index outside 0 to 4, such as 5 or -1, matches no case and sends no reply.
        switch (tabIndex)
        {
            case 0: // Mùa Xuân
                var topSpring = DatabaseManager.Instance.GetSpringTop10(year);
                TargetReceiveSpringTop(conn, topSpring);
                break;
            case 1: // Mùa Hè
                var topSummer = DatabaseManager.Instance.GetSummerTop10(year);
                TargetReceiveSummerTop(conn, topSummer);
                break;
            case 2: // Mùa Thu
                var topAutumn = DatabaseManager.Instance.GetAutumnTop10(year);
                TargetReceiveAutumnTop(conn, topAutumn);
                break;
            case 3: // Mùa Đông
                var topWinter = DatabaseManager.Instance.GetWinterTop10(year);
                TargetReceiveWinterTop(conn, topWinter);
                break;
            case 4: // Cả Năm (Của năm vừa qua nếu đang ở tháng 1, hoặc năm hiện tại nếu đang chơi)
                // In month 1 the yearly tab shows the year just ended, and in any other month the
                // running year. For example, year 3 and month 1 gives 2. Year 1 and month 1 is
                // clamped back to 1. The chosen year is sent along so the client can label the
                // list.
                int displayYear = year;
                if (global::TimeManager.Instance.currentMonth.Value == 1)
                {
                    displayYear = year - 1;
                    if (displayYear < 1) displayYear = 1;
                }
                var topYearly = DatabaseManager.Instance.GetYearlyTop10(displayYear);
                TargetReceiveYearlyTop(conn, topYearly, displayYear);
                break;
        }
    }

    // ==========================================================
    // YÊU CẦU NHẬN THƯỞNG CẢ NĂM (Chỉ vào Tháng 1)
    // ==========================================================
    [ServerRpc(RequireOwnership = false)]
    public void RequestClaimYearlyRewardServerRpc(NetworkConnection conn = null)
    {
        if (conn == null) return;
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null) return;

        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int currentMonth = global::TimeManager.Instance.currentMonth.Value;
        int currentYear = global::TimeManager.Instance.currentYear.Value;

        // 1. Kiểm tra có phải tháng 1 không
        if (currentMonth != 1)
        {
            stats.TargetNotifyClient(conn, "Chỉ có thể nhận phần thưởng Talnetix Danh vào Tháng 1 hàng năm!");
            return;
        }

        // In year 1 this gives 0, and the claim is refused because no finished year exists yet.
        int previousYear = currentYear - 1;
        if (previousYear < 1)
        {
            stats.TargetNotifyClient(conn, "Năm đầu tiên chưa có dữ liệu tổng kết!");
            return;
        }

        // 2. Tìm thứ hạng của tài khoản này trong Top 10 Talnetix Danh Cả Năm của năm ngoái
        string username = stats.accountUsername;
        var topYearly = DatabaseManager.Instance.GetYearlyTop10(previousYear);
        // The match uses the account username, not the display name. Only the stored top 10 is
        // searched, so anyone ranked lower is never found.
        YearlyTopData myRankData = topYearly.Find(x => x.username == username);

        // Only ranks 1 through 5 pass; ranks 6 to 10 are in the list but refused here.
        if (myRankData == null || myRankData.rank > 5)
        {
            stats.TargetNotifyClient(conn, "Bạn không nằm trong Top 5 Talnetix Danh Cả Năm của năm ngoái!");
            return;
        }

        // 3. Kiểm tra đã nhận chưa
        if (myRankData.rewardClaimed)
        {
            stats.TargetNotifyClient(conn, "Bạn đã nhận phần thưởng Talnetix Danh này rồi!");
            return;
        }

        // 4. Tìm cấu hình phần thưởng theo Rank
        YearlyRewardConfig? activeConfig = null;
        foreach (var config in rewardConfigs)
        {
            if (config.topRank == myRankData.rank)
            {
                activeConfig = config;
                break;
            }
        }

        if (activeConfig == null)
        {
            stats.TargetNotifyClient(conn, $"Chưa cấu hình phần thưởng cho Top {myRankData.rank}. Hãy báo Admin!");
            return;
        }

        // 5. Cập nhật Database
        bool dbSuccess = DatabaseManager.Instance.ClaimYearlyReward(username, previousYear);
        if (dbSuccess)
        {
            YearlyRewardConfig reward = activeConfig.Value;

            // TRAO THƯỞNG
            if (reward.xuReward > 0) stats.AddCoins(reward.xuReward);
            if (reward.diamondReward > 0) stats.AddDiamonds(reward.diamondReward);

            if (reward.itemsReward != null)
            {
                foreach (ItemData item in reward.itemsReward)
                {
                    if (item == null) continue;
                    // The return value is the count that ServerAddItem did not place. That count
                    // goes to the client through TargetAddItemToBackpack. Each listed item is
                    // granted once.
                    int remaining = stats.ServerAddItem(item, 1);
                    if (remaining > 0)
                    {
                        stats.TargetAddItemToBackpack(conn, item, remaining);
                    }
                }
            }

            stats.TargetNotifyClient(conn, $"Chúc mừng bạn đã nhận thưởng Top {myRankData.rank} Talnetix Danh Cả Năm!");

            // Cập nhật lại UI
            var topUpdated = DatabaseManager.Instance.GetYearlyTop10(previousYear);
            TargetReceiveYearlyTop(conn, topUpdated, previousYear);

            // Gửi World Broadcast chúc mừng
            string displayPName = stats.playerName.Value;
            // The name falls back from the synced player name, to the stored character name, to a
            // fixed default.
            if (string.IsNullOrEmpty(displayPName)) displayPName = myRankData.charName;
            if (string.IsNullOrEmpty(displayPName)) displayPName = "Một nông dân";
            
            // Sent to every connected client, not just the claimer.
            FishNet.InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg {
                message = $"Chúc mừng {displayPName} đã nhận thưởng Top {myRankData.rank} Talnetix Danh Nông Dân Chăm Chỉ Của Năm!"
            });
        }
        else
        {
            stats.TargetNotifyClient(conn, "Lỗi DB khi nhận phần thưởng!");
        }
    }

    // ==========================================================
    // CÁC HÀM GỌI VỀ CLIENT UPDATE UI
    // ==========================================================
    [TargetRpc]
    public void TargetReceiveSpringTop(NetworkConnection conn, List<SpringTopData> list)
    {
        // Runs on the receiving client only; FishNet uses conn to pick it. If that client has no
        // UI manager instance, the data is dropped.
        if (YearlyHonorUIManager.Instance != null)
        {
            YearlyHonorUIManager.Instance.UpdateSpringUI(list);
        }
    }

    [TargetRpc]
    public void TargetReceiveSummerTop(NetworkConnection conn, List<SummerTopData> list)
    {
        if (YearlyHonorUIManager.Instance != null)
        {
            YearlyHonorUIManager.Instance.UpdateSummerUI(list);
        }
    }

    [TargetRpc]
    public void TargetReceiveAutumnTop(NetworkConnection conn, List<AutumnTopData> list)
    {
        if (YearlyHonorUIManager.Instance != null)
        {
            YearlyHonorUIManager.Instance.UpdateAutumnUI(list);
        }
    }

    [TargetRpc]
    public void TargetReceiveWinterTop(NetworkConnection conn, List<WinterTopData> list)
    {
        if (YearlyHonorUIManager.Instance != null)
        {
            YearlyHonorUIManager.Instance.UpdateWinterUI(list);
        }
    }

    [TargetRpc]
    public void TargetReceiveYearlyTop(NetworkConnection conn, List<YearlyTopData> list, int displayedYear)
    {
        if (YearlyHonorUIManager.Instance != null)
        {
            // The displayed year is passed so the UI can show which year the list covers.
            YearlyHonorUIManager.Instance.UpdateYearlyUI(list, displayedYear);
        }
    }
}
