/*
 * Lets the owning client redeem a gift code through the server and shows the result. The client
 * calls CmdRedeemGiftcode on its own player object. The server checks the account, asks
 * DatabaseManager to redeem the code, and adds any positive coins, diamonds and XP to the
 * PlayerStats on the same object. It then saves those stats and builds a summary text. Only the
 * calling connection gets the reply through TargetReceiveGiftcodeResponse, which passes it to
 * GiftcodeUIManager or logs it.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

public class PlayerGiftcodeManager : NetworkBehaviour
{
    public static PlayerGiftcodeManager Instance;

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Only the owning client sets Instance, so local UI reaches its own player object and
        // remote players' copies never overwrite it.
        if (base.IsOwner) Instance = this;
    }

    // =========================================================================
    // client -> server: nhập gift code
    // =========================================================================
    [ServerRpc]
    public void CmdRedeemGiftcode(string code, NetworkConnection conn = null)
    {
        PlayerStats stats = base.GetComponent<PlayerStats>();
        
        // The account username is the key for the database redemption, so without it the server
        // replies with a failure and grants nothing.
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername))
        {
            TargetReceiveGiftcodeResponse(conn, false, "Không thể xác thực thông tin người chơi.");
            return;
        }

        if (DatabaseManager.Instance == null)
        {
            TargetReceiveGiftcodeResponse(conn, false, "Máy chủ đang gặp sự cố kết nối Database.");
            return;
        }

        string userKey = stats.accountUsername;

        // dùng RedeemGiftcode từ DatabaseManager
        if (DatabaseManager.Instance.RedeemGiftcode(userKey, code, out GiftcodeReward reward, out string message))
        {
            // phần thưởng hợp lệ -> cộng cho player
            if (reward.coins > 0) stats.AddCoins(reward.coins);
            // A zero or negative reward field is skipped, so a code granting only diamonds leaves
            // coins and XP untouched.
            if (reward.diamonds > 0) stats.AddDiamonds(reward.diamonds);
            if (reward.xp > 0) stats.AddXP(reward.xp);

            // Saving comes after all the additions, so every granted amount is stored in one
            // write.
            stats.SaveToDatabase(); // lưu lại vào Database

            // trả thông báo thành công
            string successMsg = "Thành công! Bạn nhận được:\n";
            // Each line is added only for a positive amount: coins 100 with diamonds 0 and xp 50
            // gives the header plus a coin line and an XP line.
            if (reward.coins > 0) successMsg += $"- {reward.coins} Xu\n";
            if (reward.diamonds > 0) successMsg += $"- {reward.diamonds} Kim Cương\n";
            if (reward.xp > 0) successMsg += $"- {reward.xp} Kinh Nghiệm\n";
            if (!string.IsNullOrEmpty(reward.message)) successMsg += "\nLời nhắn: " + reward.message;

            TargetReceiveGiftcodeResponse(conn, true, successMsg);
        }
        else
        {
            // lỗi giftcode
            TargetReceiveGiftcodeResponse(conn, false, message);
        }
    }

    // =========================================================================
    // server -> client: trả lời sau khi nhập code
    // =========================================================================
    [TargetRpc]
    public void TargetReceiveGiftcodeResponse(NetworkConnection conn, bool isSuccess, string message)
    {
        if (GiftcodeUIManager.Instance != null)
        {
            GiftcodeUIManager.Instance.OnReceiveResponse(isSuccess, message);
        }
        else
        {
            // Without a gift code UI in the scene, the result still shows up in the log.
            Debug.LogWarning($"[Giftcode] {(isSuccess ? "Thành công" : "Thất bại")}: {message}");
        }
    }
}
