/*
 * Lets players talk to a prison warden NPC and start six betting minigames through it, with each
 * bet settled on the server. A local click goes through OnMouseDown to either the interaction UI
 * or a question about prison time. The public Request methods forward a bet to a ServerRpc, which
 * checks the caller with NguoiGoiHopLe, the feature gate and KiemMucCuoc, takes the coins, and
 * answers with a TargetRpc that opens the matching game manager on that one client. The amount
 * actually charged is kept in PlayerStats.activeGamblingBet until ClaimCardGameRewardServerRpc
 * reads and clears it. Each game counts attempts under its own index, 0 to 5.
 */
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using TMPro;

public class PrisonWardenNPC : NetworkBehaviour
{
    [Header("Chat UI")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    /// <summary>
    /// Khoảng cách tối đa từ người chơi tới Quản Giáo để server nhận lệnh.
    /// Đặt bằng hoặc nhỉnh hơn bán kính bấm/chat, tránh client bấm xa mà server vẫn trả lời.
    /// </summary>
    [Header("Khoảng cách bấm được")]
    [Tooltip("Đứng xa hơn mức này thì server từ chối mọi lệnh gửi tới Quản Giáo.")]
    public float interactDistance = 3.5f;

    void Start()
    {
        // Keeps the bubble hidden until the first chat reply arrives.
        if (chatBubble != null) chatBubble.SetActive(false);
    }

    /// <summary>
    /// Gate bắt buộc ở mọi entry point server:
    ///  1) Trả về PlayerStats của người gọi (null → thoát).
    ///  2) Khác scene → từ chối (chống lệnh giả từ client khác map).
    ///  3) Xa quá interactDistance → từ chối (chống bấm xa hoặc tool gửi lệnh qua).
    /// </summary>
    private PlayerStats NguoiGoiHopLe(NetworkConnection conn)
    {
        // On the server, FishNet fills conn with the calling client's connection, so a failed
        // lookup means no player stats are bound to that caller.
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null) return null;

        // A player in another loaded scene is turned away without a message, unlike the distance
        // case below.
        if (stats.gameObject.scene != this.gameObject.scene) return null;

        // Vector2.Distance ignores z, so only the 2D gap counts; at the default 3.5, a player 3.6
        // units away is refused.
        if (Vector2.Distance(stats.transform.position, transform.position) > interactDistance)
        {
            stats.TargetNotifyClient(stats.Owner, "Quá xa! Hãy tiến lại gần Quản Giáo.");
            return null;
        }

        // Each ServerRpc that calls this returns on null, so a refusal here ends the request
        // before any coins move.
        return stats;
    }

    /// <summary>
    /// Mức cược phải nằm trong [100, CuocToiDa(cấp)].
    /// Do chỗ kiểm tra nằm ở server nên hack client không nhấc trần được.
    /// </summary>
    private static bool KiemMucCuoc(PlayerStats stats, ref int betAmount)
    {
        // Returns false only for bets under 100; a bet above the level cap is lowered rather than
        // refused, which is why betAmount is passed by ref and the caller charges the adjusted
        // value. Example: if CuocNhaTu.CuocToiDa gave 2,000 for the player's level, a request of
        // 9,000 would pass and charge 2,000.
        if (betAmount < 100)
        {
            stats.TargetNotifyClient(stats.Owner, $"Cược tối thiểu {100:N0} Xu.");
            return false;
        }

        int tran = CuocNhaTu.CuocToiDa(stats.currentLevel.Value);
        // Capping happens before the caller's coin check, so the balance is compared against the
        // lowered amount.
        if (betAmount > tran) betAmount = tran;

        return true;
    }

    void OnMouseDown()
    {
        // A click on a menu drawn over the warden would otherwise also open the warden.
        if (UIClickGuard.IsPointerOverUI()) return;

        // PlayerStats.Instance is the local player; everything here runs only on this client, and
        // the server repeats its own checks when an RPC arrives.
        if (PlayerStats.Instance != null)
        {
            // KIỂM TRA KHOẢNG CÁCH
            float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
            if (distance > 3f) // Khoảng cách tối đa cho phép
            {
                PlayerStats.Instance.TargetNotifyClient(PlayerStats.Instance.Owner, "Quá xa! Hãy tiến lại gần Quản Giáo.");
                return;
            }

            // MỞ UI TƯƠNG TÁC MỚI
            if (WardenInteractionUI.Instance != null)
            {
                WardenInteractionUI.Instance.OpenUI(this);
            }
            else
            {
                // Without the interaction UI in the scene, a click falls back to asking the warden
                // how much prison time remains.
                AskForTime();
            }
        }
    }

    public void AskForTime()
    {
        // Each client wrapper sends its ServerRpc only once a local player exists; the bet is a
        // request that the server may replace with 0, lower to the level cap, or refuse.
        if (PlayerStats.Instance != null) CheckTimeServerRpc();
    }

    public void RequestPlayCardGame(int betAmount)
    {
        if (PlayerStats.Instance != null) RequestPlayCardGameServerRpc(betAmount);
    }

    public void RequestPlayGridGame(int betAmount)
    {
        if (PlayerStats.Instance != null) RequestPlayGridGameServerRpc(betAmount);
    }

    public void RequestPlayBombGame(int betAmount)
    {
        if (PlayerStats.Instance != null) RequestPlayBombGameServerRpc(betAmount);
    }

    public void RequestPlayDiceGame(int betAmount)
    {
        if (PlayerStats.Instance != null) RequestPlayDiceGameServerRpc(betAmount);
    }

    public void RequestPlayElementalGame(int betAmount)
    {
        if (PlayerStats.Instance != null) RequestPlayElementalGameServerRpc(betAmount);
    }

    public void RequestPlayBlackMarketGame(int betAmount)
    {
        if (PlayerStats.Instance != null) RequestPlayBlackMarketGameServerRpc(betAmount);
    }

    // ------------------------------------------------------------------
    //  Game 6: Chợ đen.
    // ------------------------------------------------------------------

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlayBlackMarketGameServerRpc(int betAmount, NetworkConnection conn = null)
    {
        // This game counts attempts under index 5; the other game handlers follow the same steps
        // with their own index and feature flag.
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;
        // The feature gate runs after the caller gate, so a disabled game is refused even for
        // players in range.
        if (GameFeatureGate.Blocked(GameFeature.PrisonBlackMarket, stats)) return;

        int attempts = stats.GetGameAttempts(5);
        // Once five paid rounds are counted, play is free: nothing is charged and the counter is
        // not raised again, so it stays at 5 or above.
        if (attempts >= 5)
        {
            // Chơi miễn phí: ép amount = 0 để UI không treo lại số lớn cũ.
            betAmount = 0;
        }
        else
        {
            // Order matters: the bet is validated and capped, the balance is checked against the
            // capped value, then coins are spent and the attempt counted, so a failed check leaves
            // both coins and counter untouched.
            if (!KiemMucCuoc(stats, ref betAmount)) return;
            if (stats.coins.Value < betAmount) { stats.TargetNotifyClient(stats.Owner, "Không đủ Xu để cược!"); return; }

            stats.SpendCoins(betAmount);
            stats.IncrementGameAttempts(5);
        }

        // Stores what was actually charged, 0 in free play; the reward claim later reads this
        // instead of any amount the client sends.
        stats.activeGamblingBet = betAmount;
        // stats.Owner targets the start message at the caller's client only.
        TargetStartBlackMarketGame(stats.Owner, betAmount);
    }

    [TargetRpc]
    private void TargetStartBlackMarketGame(NetworkConnection conn, int betAmount)
    {
        // Runs on the caller's client: the warden menu closes before the minigame opens, and this
        // NPC is passed to the manager.
        if (WardenInteractionUI.Instance != null) WardenInteractionUI.Instance.CloseUI();
        if (BlackMarketGameManager.Instance != null)
            BlackMarketGameManager.Instance.StartGame(betAmount, this);
        else
            Debug.LogError("[PrisonWardenNPC] BlackMarketGameManager.Instance is null!");
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlayElementalGameServerRpc(int betAmount, NetworkConnection conn = null)
    {
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;
        if (GameFeatureGate.Blocked(GameFeature.PrisonElemental, stats)) return;

        // Index 4 here; the free-play threshold is still five rounds.
        int attempts = stats.GetGameAttempts(4);
        if (attempts >= 5)
        {
            // Quay miễn phí: ép amount = 0 để UI không treo lại số lớn cũ.
            betAmount = 0;
        }
        else
        {
            if (!KiemMucCuoc(stats, ref betAmount)) return;
            if (stats.coins.Value < betAmount) { stats.TargetNotifyClient(stats.Owner, "Không đủ Xu để cược!"); return; }

            stats.SpendCoins(betAmount);
            stats.IncrementGameAttempts(4);
        }

        stats.activeGamblingBet = betAmount;
        TargetStartElementalGame(stats.Owner, betAmount);
    }

    [TargetRpc]
    private void TargetStartElementalGame(NetworkConnection conn, int betAmount)
    {
        if (WardenInteractionUI.Instance != null) WardenInteractionUI.Instance.CloseUI();
        if (ElementalGameManager.Instance != null)
            ElementalGameManager.Instance.StartGame(betAmount, this);
        else
            Debug.LogError("[PrisonWardenNPC] ElementalGameManager.Instance is null!");
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlayDiceGameServerRpc(int betAmount, NetworkConnection conn = null)
    {
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;
        if (GameFeatureGate.Blocked(GameFeature.PrisonDice, stats)) return;

        // Dice uses attempt index 3.
        int attempts = stats.GetGameAttempts(3);
        if (attempts >= 5)
        {
            // Xúc xắc miễn phí: ép amount = 0.
            betAmount = 0;
        }
        else
        {
            if (!KiemMucCuoc(stats, ref betAmount)) return;
            if (stats.coins.Value < betAmount) { stats.TargetNotifyClient(stats.Owner, "Không đủ Xu để cược!"); return; }

            stats.SpendCoins(betAmount);
            stats.IncrementGameAttempts(3);
        }

        stats.activeGamblingBet = betAmount;
        TargetStartDiceGame(stats.Owner, betAmount);
    }

    [TargetRpc]
    private void TargetStartDiceGame(NetworkConnection conn, int betAmount)
    {
        if (WardenInteractionUI.Instance != null) WardenInteractionUI.Instance.CloseUI();
        if (DiceGameManager.Instance != null)
            DiceGameManager.Instance.StartGame(betAmount, this);
        else
            Debug.LogError("[PrisonWardenNPC] DiceGameManager.Instance is null!");
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlayBombGameServerRpc(int betAmount, NetworkConnection conn = null)
    {
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;
        if (GameFeatureGate.Blocked(GameFeature.PrisonBomb, stats)) return;

        // Bomb uses attempt index 2.
        int attempts = stats.GetGameAttempts(2);
        if (attempts >= 5)
        {
            // Bom miễn phí: ép amount = 0.
            betAmount = 0;
        }
        else
        {
            if (!KiemMucCuoc(stats, ref betAmount)) return;
            if (stats.coins.Value < betAmount) { stats.TargetNotifyClient(stats.Owner, "Không đủ Xu để cược!"); return; }

            stats.SpendCoins(betAmount);
            stats.IncrementGameAttempts(2);
        }

        stats.activeGamblingBet = betAmount;
        TargetStartBombGame(stats.Owner, betAmount);
    }

    [TargetRpc]
    private void TargetStartBombGame(NetworkConnection conn, int betAmount)
    {
        if (WardenInteractionUI.Instance != null) WardenInteractionUI.Instance.CloseUI();
        if (BombGameManager.Instance != null)
            BombGameManager.Instance.StartGame(betAmount, this);
        else
            Debug.LogError("[PrisonWardenNPC] BombGameManager.Instance is null!");
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlayGridGameServerRpc(int betAmount, NetworkConnection conn = null)
    {
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;
        if (GameFeatureGate.Blocked(GameFeature.PrisonGrid, stats)) return;

        // Grid uses attempt index 1.
        int attempts = stats.GetGameAttempts(1);
        if (attempts >= 5)
        {
            // Săn Kho Báu FREE: ép amount = 0 mặc kệ client gửi gì.
            betAmount = 0;
        }
        else
        {
            if (!KiemMucCuoc(stats, ref betAmount)) return;
            if (stats.coins.Value < betAmount) { stats.TargetNotifyClient(stats.Owner, "Không đủ Xu để cược!"); return; }

            stats.SpendCoins(betAmount);
            stats.IncrementGameAttempts(1);
        }

        stats.activeGamblingBet = betAmount;
        TargetStartGridGame(stats.Owner, betAmount);
    }

    [TargetRpc]
    private void TargetStartGridGame(NetworkConnection conn, int betAmount)
    {
        if (WardenInteractionUI.Instance != null) WardenInteractionUI.Instance.CloseUI();
        if (GridGameManager.Instance != null) 
            GridGameManager.Instance.StartGame(betAmount, this);
        else
            Debug.LogError("[PrisonWardenNPC] GridGameManager.Instance is null!");
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlayCardGameServerRpc(int betAmount, NetworkConnection conn = null)
    {
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;
        if (GameFeatureGate.Blocked(GameFeature.PrisonCard21, stats)) return;

        int attempts = stats.GetGameAttempts(0); // 0 = Card Game
        if (attempts >= 5)
        {
            // Đã chơi đủ 5 lượt có cược: bốc bài miễn phí
            betAmount = 0; // Ép cược bằng 0 để không trừ xu
        }
        else
        {
            if (!KiemMucCuoc(stats, ref betAmount)) return;

            if (stats.coins.Value < betAmount)
            {
                stats.TargetNotifyClient(stats.Owner, "Không đủ Xu để cược!");
                return;
            }

            stats.SpendCoins(betAmount);
            stats.IncrementGameAttempts(0);
        }

        stats.activeGamblingBet = betAmount;
        TargetStartCardGame(stats.Owner, betAmount);
    }

    [TargetRpc]
    private void TargetStartCardGame(NetworkConnection conn, int betAmount)
    {
        if (WardenInteractionUI.Instance != null) 
            WardenInteractionUI.Instance.CloseUI();

        if (CardGameManager.Instance != null) 
            CardGameManager.Instance.StartGame(betAmount, this);
        else
            Debug.LogError("[PrisonWardenNPC] CardGameManager.Instance is null!");
    }

    [ServerRpc(RequireOwnership = false)]
    public void ClaimCardGameRewardServerRpc(int betAmount, bool isWin, NetworkConnection conn = null)
    {
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null) return;

        // Luôn lấy lại cược đã ghi nhận ở server khi bắt đầu game, không tin input từ client sau trận.
        int realBetAmount = stats.activeGamblingBet;
        // Clearing before any branch means a repeated claim for the same round finds 0 and gets
        // only the free-play message, so XP is paid once per charged round.
        stats.activeGamblingBet = 0; // Reset sau khi nhận thưởng/phạt

        // Free rounds and claims with no recorded bet both end here without XP.
        if (realBetAmount <= 0)
        {
            // Đánh miễn phí
            stats.TargetNotifyClient(stats.Owner, isWin ? "Bạn đã THẮNG! (Chơi vui, 0 XP)." : "Bạn đã THUA! (Chơi vui).");
            return;
        }

        // A win pays XP only; the coins spent at the start are not returned here.
        if (isWin)
        {
            // Integer division: a 250 bet gives 2 XP, a 199 bet gives 1.
            int xpReward = realBetAmount / 100; // Thưởng XP bằng 1% số cược
            stats.AddXP(xpReward);
            stats.TargetNotifyClient(stats.Owner, $"Bạn đã THẮNG! Nhận được {xpReward} XP.");
        }
        else
        {
            // Thua không nhận lại tiền (đã bị trừ lúc StartGame), chỉ thông báo.
            stats.TargetNotifyClient(stats.Owner, $"Bạn đã THUA và mất {realBetAmount} Xu cược!");
        }
    }

    // ==========================================
    // HÀM XỬ LÝ LỜI THOẠI
    // ==========================================
    [ServerRpc(RequireOwnership = false)]
    private void CheckTimeServerRpc(NetworkConnection conn = null)
    {
        // Uses the same caller gate, so asking from too far away yields the distance message
        // instead of a reply.
        PlayerStats stats = NguoiGoiHopLe(conn); if (stats == null) return;

        int hoursLeft = 0;
        // Hours are looked up only for imprisoned players; for others, or with no PrisonManager,
        // hoursLeft stays 0.
        if (stats.isImprisoned.Value && PrisonManager.Instance != null)
            hoursLeft = PrisonManager.Instance.GetRemainingHours(stats.accountUsername);

        // Both values are sent because a visitor and an inmate whose time is up both arrive with
        // hoursLeft 0.
        TargetShowWardenChat(stats.Owner, hoursLeft, stats.isImprisoned.Value);
    }

    [TargetRpc]
    private void TargetShowWardenChat(NetworkConnection conn, int hoursLeft, bool isImprisoned)
    {
        // Runs on the asking client only, so the bubble appears just for that player.
        if (chatBubble == null || txtChat == null) return;

        chatBubble.SetActive(true);
        // Example: not imprisoned gives the visitor line; imprisoned with 3 hours left gives the
        // countdown line with 3; imprisoned with 0 gives the release line.
        if (!isImprisoned)
        {
            txtChat.text = "Ngươi là khách thăm nuôi à? Cứ tự nhiên tham quan, đừng làm loạn là được!";
        }
        else if (hoursLeft > 0)
        {
            txtChat.text = $"Ngươi còn phải lao động công ích {hoursLeft} giờ (game) nữa mới được thả!";
        }
        else
        {
            txtChat.text = "Giờ của ngươi đã hết, đợi chút ta đang làm thủ tục thả tự do...";
        }

        // Cancelling first restarts the timer, so asking again keeps the bubble up for 4 seconds
        // after the latest reply instead of letting an older Invoke hide it early.
        CancelInvoke("HideChat");
        Invoke("HideChat", 4f);
    }

    private void HideChat()
    {
        // Invoke calls this by name, so the bubble is null-checked again here.
        if (chatBubble != null) chatBubble.SetActive(false);
    }
}
