using System.Collections.Generic;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing.Logging;
using UnityEngine;
using System.Linq;

/// <summary>
/// Server RPCs for the autumn event: selling traps, submitting fish, the leaderboard and claiming
/// top rewards. All checks use server-side state, and replies return to the caller through
/// TargetRpc.
/// </summary>
public class PlayerAutumnEvent : NetworkBehaviour
{
    /// <summary>
    /// Set only on the client that owns this player object, so the local UI can reach its own RPC
    /// sender.
    /// </summary>
    public static PlayerAutumnEvent LocalInstance;

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Every client runs OnStartClient for every player. Without the owner check, another
        // player's object would overwrite LocalInstance.
        if (base.IsOwner)
        {
            LocalInstance = this;
        }
    }

    /// <summary>Ghi nhận / gửi thư phần thưởng bị hụt vì balô đầy. Server-only.</summary>
    private static void GuiThuPhanDu(PlayerStats stats, ItemData item, int du, string tieuDe)
    {
        // A shortfall of zero or less does nothing, so callers can pass requested minus added
        // without checking it first.
        if (stats == null || item == null || du <= 0) return;
        PlayerMailbox box = stats.GetComponent<PlayerMailbox>();
        if (box != null)
        {
            box.SendMail(tieuDe,
                $"Ba lô đầy nên {du} {item.itemName} được gửi qua thư. Mở thư để nhận nhé!",
                0, 0, item.itemName, du);
            stats.TargetNotifyClient(stats.Owner,
                $"Ba lô đầy! {du} {item.itemName} đã được gửi vào hộp thư.");
        }
        else
        {
            // Without a mailbox nothing is delivered for the shortfall. The event is only logged.
            Debug.LogError($"[SuKien] {stats.playerName.Value}: không có hộp thư để gửi {du} {item.itemName}!");
        }
    }

    // ================================================================
    // 1. BÁN BẪY (Tháng 7 & Tháng 8)
    // ================================================================
    [ServerRpc]
    public void CmdBuyTrap(bool loaiVip, int quantity, NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        // A request with no logged-in account gets no reply at all.
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;
        if (global::TimeManager.Instance == null)
        {
            TargetReceiveResponse(conn, false, "Máy chủ chưa sẵn sàng, thử lại sau.");
            return;
        }
        if (!AutumnEventCore.IsRacingPhase(global::TimeManager.Instance.currentMonth.Value))
        {
            TargetReceiveResponse(conn, false, "Chỉ có thể mua bẫy vào tháng 7 và 8!");
            return;
        }
        // This bounds one purchase to 1..999, which also bounds the price product below.
        if (quantity <= 0 || quantity > 999)
        {
            TargetReceiveResponse(conn, false, "Số lượng mua không hợp lệ!");
            return;
        }

        NPC_AutumnEvent npc = NPC_AutumnEvent.LayCauHinh();
        if (npc == null)
        {
            // Thiếu cấu hình cửa hàng thì không bán, tránh bẫy miễn phí.
            TargetReceiveResponse(conn, false, "Máy chủ chưa cấu hình cửa hàng bẫy. Hãy báo quản trị viên!");
            Debug.LogError("[AutumnEvent] Không tìm thấy NPC_AutumnEvent nào. Kiểm tra NPC sự kiện có nằm trong scene mà server nạp không.");
            return;
        }

        ItemData trap = loaiVip ? npc.vipTrapItem : npc.normalTrapItem;
        int priceEach = loaiVip ? npc.vipTrapPriceDiamond : npc.normalTrapPriceXu;
        if (trap == null)
        {
            TargetReceiveResponse(conn, false, "Loại bẫy này chưa được cấu hình!");
            return;
        }
        // A price of 0 is allowed. The item is then given without any spend call.
        if (priceEach < 0)
        {
            TargetReceiveResponse(conn, false, "Bẫy này đang cấu hình sai giá, hãy báo quản trị viên!");
            Debug.LogError($"[AutumnEvent] Bẫy '{trap.itemName}' có giá âm: {priceEach}.");
            return;
        }

        // Example: a price of 3,000,000 times 999 is 2,997,000,000, which is above int.MaxValue.
        // The product is formed in long so the balance comparison below sees the true total.
        long totalPrice = (long)priceEach * quantity; // long: lan 2,1 ty x 999 vuot int
        // Hỏi TRƯỚC khi trừ tiền: trừ rồi thêm đồ thì món không lọt phải trả lại tiền,
        // trong khi món lọt thì trả lại làm tiền bay MÃI MÃI.
        if (stats.ServerChoTrongConLai(trap, quantity) < quantity)
        {
            TargetReceiveResponse(conn, false, $"Ba lô không đủ chỗ cho {quantity}x {trap.itemName}! Hãy dọn bớt rồi mua lại.");
            return;
        }

        // --- Trừ tiền ---
        if (loaiVip)
        {
            if (stats.diamonds.Value < totalPrice)
            {
                TargetReceiveResponse(conn, false, $"Không đủ Kim Cương! Cần {totalPrice}.");
                return;
            }
            // Skipping the call for a zero total keeps a free trap from touching the balance.
            // Diamonds and coins are checked separately because each trap kind has its own
            // currency.
            if (totalPrice > 0) stats.SpendDiamonds((int)totalPrice);
        }
        else
        {
            if (stats.coins.Value < totalPrice)
            {
                TargetReceiveResponse(conn, false, $"Không đủ Xu! Cần {totalPrice:N0}.");
                return;
            }
            if (totalPrice > 0) stats.SpendCoins((int)totalPrice);
        }

        // --- Cho item vào balo ---
        int dat = stats.ServerAddItem(trap, quantity);
        // The client is told only about the amount the server really added, so both backpacks stay
        // in step.
        if (dat > 0) stats.TargetAddItemToBackpack(conn, trap, dat);

        // Money has already been taken at this point, so the reply is sent as a success. The
        // client therefore still runs its post-success sync.
        if (dat < quantity)
        {
            // Balô đầy giữa chừng (thi đấu quà ăn lấp 1 slot giữa request và phản hồi).
            // Không lẽ thừa — cứ cho người chơi DỌN balô rồi mua lại, nhưng NÓI RÕ là
            // đã bị trừ tiền, không thì họ mua tiếp vào ba lô vẫn đầy mà tưởng bị lừa.
            TargetReceiveResponse(conn, true,
                $"Balo đầy nên chỉ nhận được {dat}/{quantity}x {trap.itemName}. Tiền vẫn bị trừ, hãy dọn balo trước khi mua tiếp!");
            return;
        }

        TargetReceiveResponse(conn, true, $"Mua thành công {quantity}x {trap.itemName}!");
    }

    // ================================================================
    // 2. NỘP CÁ (Từ ngày 1 đến 15 tháng 9)
    // ================================================================
    [ServerRpc]
    public void CmdSubmitFish(string[] fishNames, int[] quantities, NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int currentMonth = global::TimeManager.Instance.currentMonth.Value;
        int currentDay = global::TimeManager.Instance.currentDay.Value;
        int currentYear = global::TimeManager.Instance.currentYear.Value;

        // CHỈ CHO NỘP TỪ NGÀY 1 ĐẾN 15 THÁNG 9
        if (!AutumnEventCore.IsSubmitPhase(currentMonth, currentDay))
        {
            TargetReceiveResponse(conn, false, "Chưa đến thời gian nộp cá (Từ ngày 1-15 Tháng 9).");
            return;
        }

        if (fishNames == null || quantities == null) return;

        // Server KHÔNG tin số lượng client gửi: trừ thật từ balô của server;
        // nộp bao nhiêu đếm bấy nhiêu (có thể là 0).
        int totalPointsGained = 0;
        // Mismatched array lengths do not throw. Entries past the shorter array are ignored.
        int sl = Mathf.Min(fishNames.Length, quantities.Length);
        for (int i = 0; i < sl; i++)
        {
            int yeu = quantities[i];
            if (yeu <= 0) continue;

            ItemData item = ItemData.FindItem(fishNames[i]);
            if (item == null || item.eventKind != ItemData.EventItemKind.AutumnFish) continue;
            // FindItem theo NAME — không kiểm dòng này thì nộp "Carp" 999999 con là
            // trừ từ balô một con CÁ ĂN CHƠI còn cộng điểm sự kiện là cá mùa thu.

            int co = stats.ServerCountItem(fishNames[i]);
            // The amount is capped at what the server-side backpack holds. For example, asking for
            // 10 while holding 3 submits 3.
            int duoc = Mathf.Min(yeu, co);
            if (duoc <= 0) continue;
            // Mỗi con có thể là cá khác nhau (DB tra theo loại) → tính từng con rồi cộng.
            if (!stats.ServerTryConsumeItem(fishNames[i], duoc)) continue;

            // Points come per fish type for the current year and month, times the count taken. For
            // example, 5 points times 3 fish gives 15.
            totalPointsGained += AutumnEventCore.GetFishPoint(fishNames[i], currentYear, currentMonth) * duoc;
            stats.TargetRemoveItemFromBackpack(conn, fishNames[i], duoc);
        }

        if (totalPointsGained > 0)
        {
            DatabaseManager.Instance.AddAutumnEventPoints(stats.accountUsername, totalPointsGained, currentYear);
            string msg = $"Nộp cá thành công! Bạn nhận được {totalPointsGained} điểm Mùa Thu.";
            TargetReceiveResponse(conn, true, msg);
        }
        else
        {
            TargetReceiveResponse(conn, false, "Không có cá nào được nộp.");
        }
    }

    // ================================================================
    // 3. XEM BẢNG XẾP HẠNG (Mọi lúc)
    // ================================================================
    [ServerRpc]
    public void CmdRequestTop10(NetworkConnection conn = null)
    {
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;
        
        int currentYear = global::TimeManager.Instance.currentYear.Value;
        List<AutumnTopData> top10 = DatabaseManager.Instance.GetAutumnTop10(currentYear);
        
        // Đóng gói thành mảng JSON để gửi về client
        string json = JsonUtility.ToJson(new SerializationAutumnTopWrapper { list = top10 });
        TargetReceiveTop10(conn, json);
    }

    [TargetRpc]
    public void TargetReceiveTop10(NetworkConnection conn, string json)
    {
        if (AutumnEventUIManager.Instance != null)
        {
            var wrapper = JsonUtility.FromJson<SerializationAutumnTopWrapper>(json);
            // A null or unparsable payload leaves the leaderboard UI unchanged.
            if (wrapper != null && wrapper.list != null)
            {
                AutumnEventUIManager.Instance.UpdateTopUI(wrapper.list);
            }
        }
    }

    // ================================================================
    // 4. XEM HẠNG CỦA TÔI (Cập nhật panel "Hạng của tôi")
    // ================================================================
    [ServerRpc]
    public void CmdRequestMyRank(NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;
        
        int currentYear = global::TimeManager.Instance.currentYear.Value;
        AutumnTopData myData = DatabaseManager.Instance.GetUserAutumnData(stats.accountUsername, currentYear);
        if (myData != null)
        {
            TargetReceiveMyRank(conn, myData.rank, myData.points, myData.reward_claimed);
        }
        else
        {
            // Rank 0 means unranked, the same meaning the reward claim treats as having no rank.
            TargetReceiveMyRank(conn, 0, 0, false);
        }
    }

    [TargetRpc]
    public void TargetReceiveMyRank(NetworkConnection conn, int rank, int points, bool claimed)
    {
        if (AutumnEventUIManager.Instance != null)
        {
            AutumnEventUIManager.Instance.UpdateMyRankUI(rank, points, claimed);
        }
    }

    // ================================================================
    // 5. CLAIM PHẦN THƯỞNG TOP (NHẬN TẠI BẤT CỨ ĐÂU)
    // ================================================================
    [ServerRpc]
    public void CmdClaimReward(NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int currentMonth = global::TimeManager.Instance.currentMonth.Value;
        int currentDay = global::TimeManager.Instance.currentDay.Value;
        int currentYear = global::TimeManager.Instance.currentYear.Value;

        // CHỈ CHO NHẬN TỪ NGÀY 16 ĐẾN HẾT THÁNG 9
        if (!AutumnEventCore.IsRewardPhase(currentMonth, currentDay))
        {
            TargetReceiveResponse(conn, false, "Chưa đến thời gian nhận thưởng (Từ ngày 16-30 Tháng 9).");
            return;
        }

        AutumnTopData myData = DatabaseManager.Instance.GetUserAutumnData(stats.accountUsername, currentYear);
        if (myData == null || myData.rank <= 0)
        {
            TargetReceiveResponse(conn, false, "Bạn chưa có hạng trong bảng xếp hạng!");
            return;
        }
        // This read is only a fast path. Two parallel requests can both pass it, so the database
        // claim further down decides who actually gets the reward.
        if (myData.reward_claimed)
        {
            TargetReceiveResponse(conn, false, "Bạn đã nhận phần thưởng rồi!");
            return;
        }

        NPC_AutumnEvent npc = NPC_AutumnEvent.LayCauHinh();
        if (npc == null || npc.topRewards == null)
        {
            // DB OK nhưng thiếu cấu hình bọc trong class NPC → đánh dấu "đã nhận" mà
            // không cho quà là mãi không nhận lại được. Chặn trước rồi mới khoá DB.
            TargetReceiveResponse(conn, false, "Máy chủ chưa cấu hình phần thưởng. Hãy báo quản trị viên!");
            Debug.LogError("[AutumnEvent] Không tìm thấy NPC_AutumnEvent nào có bảng quà. Kiểm tra NPC sự kiện có nằm trong scene mà server nạp không.");
            return;
        }
        // Dải thưởng: dòng rank=5 rankTo=10 sẽ bao mọi hạng 5,6,7,8,9,10 trong MỘT dòng.
        AutumnRewardConfig? myConfig = null;
        foreach (var r in npc.topRewards)
        {
            // A row whose rankTo is not above rank covers only that single rank. For example,
            // rank=3 with rankTo=0 matches rank 3 alone. The first matching row wins, so row order
            // settles overlapping ranges.
            int cuoi = r.rankTo > r.rank ? r.rankTo : r.rank;
            if (myData.rank >= r.rank && myData.rank <= cuoi)
            {
                myConfig = r;
                break;
            }
        }

        // Returning here happens before the database claim, so the reward stays unclaimed and the
        // player can try again if the reward table later covers their rank.
        if (myConfig == null)
        {
            TargetReceiveResponse(conn, false, "Rất tiếc, hạng của bạn chưa tới mốc nhận thưởng!");
            return;
        }

        // Khóa phần thưởng DUY NHẤT QUA DB để tránh nhận Item song song vượt đè (Double-dip)
        if (!DatabaseManager.Instance.ClaimAutumnReward(stats.accountUsername, currentYear))
        {
            // The database claim is the lock. Only the request that flips the flag gets past this
            // point, and everything after it pays out exactly once per account and year.
            TargetReceiveResponse(conn, false, "Bạn đã nhận phần thưởng này rồi!");
            return;
        }

        // Thưởng MỐC THEO ĐIỂM: không đạt thì cả kim cương lẫn vật phẩm bị bỏ —
        // đã có quà top sự kiện, phát thêm vật phẩm chỉ tạo quà miễn phí.
        AutumnRewardConfig conf = myConfig.Value;
        // The coin reward does not depend on this check; only diamonds and items do. With
        // minPoints at 0, every ranked player meets the threshold.
        bool datMoc = myData.points >= conf.minPoints;

        // Xu luôn được nhận: phần thưởng theo xu là quà an ủi cho mọi hạng đua được,
        // đạt mốc hay không.
        if (conf.xuReward > 0) stats.AddCoins(conf.xuReward);
        if (datMoc && conf.diamondReward > 0) stats.AddDiamonds(conf.diamondReward);
        if (datMoc && conf.itemsReward != null)
        {
            foreach (ItemData item in conf.itemsReward)
            {
                if (item == null) continue;
                // Ba lô đầy thì chỉ nhận được một phần; hụt phần nào thì gửi vào THƯ.
                int soMon = conf.soLuongMoiMon > 0 ? conf.soLuongMoiMon : 1;
                int datDuoc = stats.ServerAddItem(item, soMon);
                if (datDuoc > 0) stats.TargetAddItemToBackpack(conn, item, datDuoc);
                // When everything fitted the shortfall is 0, and the helper returns without
                // sending mail.
                GuiThuPhanDu(stats, item, soMon - datDuoc, "Quà Đua Bẫy Cá Mùa Thu");
            }
        }

        // This failure popup is followed by TargetRewardGranted, so a player below the threshold
        // still gets the reward notification for the coins.
        if (!datMoc)
            TargetReceiveResponse(conn, false,
                $"Bạn hạng {myData.rank} nhưng mới được {myData.points} điểm — hạng này cần " +
                $"{conf.minPoints} điểm mới lấy được kim cương và vật phẩm. Xu thì bạn vẫn nhận đủ!");

        // Gửi thông báo nhận thưởng thành công về cho người chơi
        TargetRewardGranted(conn, myData.rank);
    }

    [TargetRpc]
    public void TargetRewardGranted(NetworkConnection conn, int rank)
    {
        GameAudioManager.Play("reward", 1f, 1f);
        if (AutumnEventUIManager.Instance != null)
        {
            AutumnEventUIManager.Instance.GrantRewardLocal(rank);
        }
    }

    [TargetRpc]
    public void TargetReceiveResponse(NetworkConnection conn, bool isSuccess, string message)
    {
        GameAudioManager.Play(isSuccess ? "reward" : "error", 1f, 1f);
        if (AutumnEventUIManager.Instance != null)
        {
            AutumnEventUIManager.Instance.ShowPopup(isSuccess ? "Thành Công" : "Thất Bại", message);
            
            // Nếu mua/nhận thành công, yêu cầu đồng bộ dữ liệu lên Server ngay lập tức.
            if (isSuccess && PlayerStats.Instance != null)
            {
                PlayerStats.Instance.SyncClientDataToServer();
            }
        }
    }
}
