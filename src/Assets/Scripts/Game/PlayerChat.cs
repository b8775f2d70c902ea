using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

public class PlayerChat : NetworkBehaviour
{
    #region 1. Gửi / Nhận Chat Khu Vực (Local)
    [ServerRpc]
    public void CmdSendPublicChat(string message)
    {
        if (string.IsNullOrEmpty(message)) return;

        // NGĂN CHẶN: Nếu tin nhắn bắt đầu bằng "/w" (Tin nhắn mật) -> Xử lý riêng và KHÔNG broadcast vùng
        if (message.StartsWith("/w ", System.StringComparison.OrdinalIgnoreCase))
        {
            ProcessPrivateChat(message);
            return;
        }

        // Cắt bớt nếu nhập quá 300 ký tự
        if (message.Length > 300) message = message.Substring(0, 300);
        
        // Phát sóng cho mọi người đang đứng gần/chung khu vực
        RpcReceivePublicChat(message);
        
        var stats = GetComponent<PlayerStats>();
        // The chat hook gets the trimmed text, after the broadcast.
        if (stats != null) stats.NvNgheChat(message);
    }

    /// <summary>
    /// Server-side entry with no whisper check and no length cap.
    /// </summary>
    public void ServerChatKhuVuc(string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        RpcReceivePublicChat(message);
    }

    [ObserversRpc]
    private void RpcReceivePublicChat(string message)
    {
        // 1. Thử tìm PlayerChatBubble ngay từ gốc (nếu Exp_Player được đặt làm con của bóng nổi)
        PlayerChatBubble pcb = GetComponentInChildren<PlayerChatBubble>();
        if (pcb != null)
        {
            pcb.ShowBubble(message);
            return;
        }

        // 2. Tìm trong con của bóng nổi (nếu Exp_Player là tiến trình gốc và bóng nổi nằm dưới Exp_Player)
        // Lúc này component có thể đang bị Disable, nên GetComponentInChildren mặc định sẽ bỏ qua nó.
        PlayerChatBubble pcb2 = gameObject.GetComponentInChildren<PlayerChatBubble>(true);
        if (pcb2 != null)
        {
            pcb2.gameObject.SetActive(true); // Bật vật thể bong bóng lên
            pcb2.ShowBubble(message);        // Gọi hàm hiển thị text
            return;
        }
    }
    [ServerRpc]
    public void CmdSendWorldChat(string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        
        var stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        // Checked before spending so the 5-diamond cost never runs on a short balance.
        if (stats.diamonds.Value < 5)
        {
            stats.TargetNotifyClient(Owner, "Bạn không đủ Kim cương để chat Thế giới (Cần 5 Kim cương)!");
            return;
        }
        
        // Trừ kim cương
        stats.SpendDiamonds(5);
        // Saved right after the deduction, before the message is trimmed or broadcast.
        stats.SaveToDatabase();
        
        // Cắt bớt nếu nhập quá 300 ký tự
        if (message.Length > 300) message = message.Substring(0, 300);
        
        string fullName = stats.playerName.Value;
        
        // Phát sóng cho toàn bộ Server
        WorldChatBroadcastMsg msg = new WorldChatBroadcastMsg
        {
            senderName = fullName,
            message = message
        };
        
        if (FishNet.InstanceFinder.ServerManager != null)
        {
            FishNet.InstanceFinder.ServerManager.Broadcast(msg);
            Debug.Log($"[Chat Server] Broadcast World Chat: {fullName}: {message} (Trừ 5 kim cương)");
        }
    }
    #endregion

    #region 2. Gửi / Nhận Chat Mật (Private Whisper)
    private void ProcessPrivateChat(string fullMessage)
    {
        // Tách chuỗi: /w User123 nội dung tin nhắn
        string[] parts = fullMessage.Split(new char[] { ' ' }, 3, System.StringSplitOptions.RemoveEmptyEntries);
        
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        // Fewer than 3 parts means the name or the content is missing.
        if (parts.Length < 3)
        {
            stats.TargetNotifyClient(Owner, "<color=yellow>Cú pháp nhắn mật: /w [Tên_Nhân_Vật] [Tin_Nhắn]</color>");
            return;
        }

        string targetName = parts[1];
        string content = parts[2];
        
        // Không cho phép tự nhắn tin cho mình
        string selfName = stats.playerName.Value;
        if (targetName.Equals(selfName, System.StringComparison.OrdinalIgnoreCase))
        {
            stats.TargetNotifyClient(Owner, "<color=red>Không thể tự nhắn tin mật cho chính mình!</color>");
            return;
        }

        // Chuyển tin nhắn qua PlayerFriendManager để xử lý định tuyến real-time
        PlayerFriendManager friendManager = GetComponent<PlayerFriendManager>();
        if (friendManager != null)
        {
            friendManager.ServerSendPrivateMessage(targetName, content);
        }
    }

    [TargetRpc]
    public void TargetReceivePrivateChat(NetworkConnection conn, string senderName, string message)
    {
        // Không dùng ChatManager nữa, xử lý hoàn toàn ở ChatSystem mới
    }
    #endregion
}
