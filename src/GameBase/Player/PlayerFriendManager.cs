using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>
/// Quản lý Bạn bè & Lời mời kết bạn cho người chơi.
/// Gắn vào Prefab Player.
/// </summary>
public class PlayerFriendManager : NetworkBehaviour
{
    [Header("Đồng bộ danh sách")]
    public readonly SyncList<string> friendsList = new SyncList<string>();
    public readonly SyncList<string> pendingList = new SyncList<string>();

    private PlayerStats stats;
    private string myName = "";
    private bool isInitialized = false;

    // Thread-safe / Dictionary ánh xạ tên nhân vật -> đối tượng PlayerFriendManager đang Online
    public static readonly Dictionary<string, PlayerFriendManager> OnlinePlayers = new Dictionary<string, PlayerFriendManager>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Thông tin bạn bè kèm trạng thái online
    /// </summary>
    [Serializable]
    public struct FriendInfo
    {
        public string name;
        public bool isOnline;
    }

    // ========================================================
    // LIFECYCLE
    // ========================================================
    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        StartCoroutine(RoutineInitializeServer());
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // myName stays empty if the init coroutine never finished. In that case nothing was
        // registered and there is nothing to undo.
        if (!string.IsNullOrEmpty(myName))
        {
            lock (OnlinePlayers)
            {
                // Remove the entry only if it still points at this instance. A newer instance for
                // the same name may already have replaced it, and removing it would make that
                // player look offline.
                if (OnlinePlayers.TryGetValue(myName, out var p) && p == this)
                {
                    OnlinePlayers.Remove(myName);
                }
            }

            // Thông báo cho bạn bè biết mình offline
            NotifyFriendsMyStatus(false);
            Debug.Log($"[Social Server] Người chơi '{myName}' đã Offline (Đã huỷ đăng ký).");
        }
    }

    // ========================================================
    // INITIALIZATION
    // ========================================================
    private System.Collections.IEnumerator RoutineInitializeServer()
    {
        // Polls every 0.5 s with no timeout until the name is set. An empty name or "Farmer"
        // counts as not yet assigned, so registration never happens under either value.
        while (stats == null || string.IsNullOrEmpty(stats.playerName.Value) || stats.playerName.Value == "Farmer")
        {
            yield return new WaitForSeconds(0.5f);
        }

        myName = stats.playerName.Value;
        lock (OnlinePlayers)
        {
            // Registration overwrites any existing entry for the name, so the newest instance
            // wins. OnStopServer relies on this when it checks identity before removing.
            OnlinePlayers[myName] = this;
        }

        isInitialized = true;
        Debug.Log($"[Social Server] Khởi tạo PlayerFriendManager thành công cho '{myName}' (Đăng ký Online).");

        // Load từ DB
        LoadFriendsAndPendingFromDb();

        // Gửi status online cho bạn bè của mình
        NotifyFriendsMyStatus(true);
    }

    private void LoadFriendsAndPendingFromDb()
    {
        // Without a database the synced lists keep whatever they held, which is empty on first
        // start.
        if (DatabaseManager.Instance == null) return;

        // Tải bạn bè
        var friends = DatabaseManager.Instance.GetFriendList(myName);
        // Clear first so a repeated load replaces the lists instead of appending duplicates.
        friendsList.Clear();
        foreach (var fr in friends)
        {
            friendsList.Add(fr);
        }

        // Tải lời mời
        var pending = DatabaseManager.Instance.GetPendingRequests(myName);
        pendingList.Clear();
        foreach (var p in pending)
        {
            pendingList.Add(p);
        }
    }

    /// <summary>
    /// Only friends currently in the registry are told. Offline friends get nothing and learn the
    /// status when they next request their list.
    /// </summary>
    private void NotifyFriendsMyStatus(bool isOnline)
    {
        foreach (var name in friendsList)
        {
            PlayerFriendManager friend = FindOnlinePlayer(name);
            if (friend != null)
            {
                // DÙNG TargetRpc để thông báo cập nhật trạng thái bạn bè cho client tương ứng
                friend.TargetUpdateFriendOnlineStatus(friend.Owner, myName, isOnline);
            }
        }
    }

    /// <summary>
    /// Returns null for a null or empty name and for any name not currently registered.
    /// </summary>
    public static PlayerFriendManager FindOnlinePlayer(string charName)
    {
        if (string.IsNullOrEmpty(charName)) return null;
        lock (OnlinePlayers)
        {
            if (OnlinePlayers.TryGetValue(charName, out var p))
            {
                return p;
            }
        }
        return null;
    }

    // ========================================================
    // NETWORK RPCs - SERVER SECTION
    // ========================================================

    /// <summary>
    /// [SERVER] Client gửi lời mời kết bạn
    /// </summary>
    [ServerRpc]
    public void CmdSendFriendRequest(string targetName)
    {
        if (string.IsNullOrEmpty(targetName)) return;
        targetName = targetName.Trim();

        if (targetName.Equals(myName, StringComparison.OrdinalIgnoreCase))
        {
            stats.TargetNotifyClient(Owner, "<color=red>Không thể tự kết bạn với chính mình!</color>");
            return;
        }

        if (DatabaseManager.Instance == null) return;

        // Kiểm tra Character có tồn tại trong DB không
        if (!DatabaseManager.Instance.CheckCharNameExists(targetName))
        {
            stats.TargetNotifyClient(Owner, $"<color=red>Người chơi '{targetName}' không tồn tại!</color>");
            return;
        }

        // Kiểm tra đã kết bạn hoặc đã có lời mời chưa
        int status = DatabaseManager.Instance.GetFriendshipStatus(myName, targetName);
        // 1 means already friends and 0 means a pending request in either direction. Any other
        // status value falls through to creating a new request.
        if (status == 1)
        {
            stats.TargetNotifyClient(Owner, $"<color=yellow>Bạn và '{targetName}' đã là bạn bè từ trước!</color>");
            return;
        }
        else if (status == 0)
        {
            // Có lời mời pending
            string reqSender = DatabaseManager.Instance.GetFriendshipRequestSender(myName, targetName);
            if (reqSender.Equals(myName, StringComparison.OrdinalIgnoreCase))
            {
                stats.TargetNotifyClient(Owner, $"<color=yellow>Bạn đã gửi lời mời kết bạn cho '{targetName}' rồi, đang chờ phản hồi.</color>");
                return;
            }
            else
            {
                stats.TargetNotifyClient(Owner, $"<color=cyan>'{targetName}' đã gửi lời mời cho bạn trước đó. Hãy vào tab Lời mời để đồng ý!</color>");
                return;
            }
        }

        // Gửi lời mời vào DB
        bool success = DatabaseManager.Instance.SendFriendRequest(myName, targetName);
        if (success)
        {
            stats.TargetNotifyClient(Owner, $"<color=green>Đã gửi lời mời kết bạn tới '{targetName}'!</color>");
            Debug.Log($"[Social Server] '{myName}' gửi lời mời kết bạn tới '{targetName}'");

            // Thông báo cho Target nếu đang Online
            PlayerFriendManager targetPfm = FindOnlinePlayer(targetName);
            if (targetPfm != null)
            {
                // The database write does not reach the target's already loaded list. Patch it
                // directly, guarding against a duplicate entry.
                if (!targetPfm.pendingList.Contains(myName))
                {
                    targetPfm.pendingList.Add(myName);
                }
                targetPfm.TargetNotifyClientRequest(targetPfm.Owner, myName);
            }
        }
    }

    /// <summary>
    /// [SERVER] Client chấp nhận lời mời kết bạn
    /// </summary>
    [ServerRpc]
    public void CmdAcceptFriend(string targetName)
    {
        if (string.IsNullOrEmpty(targetName)) return;
        targetName = targetName.Trim();

        if (DatabaseManager.Instance == null) return;

        // Kiểm tra xem có lời mời thực sự từ targetName gửi cho mình không
        string reqSender = DatabaseManager.Instance.GetFriendshipRequestSender(targetName, myName);
        // Only a request sent by targetName to this player can be accepted. A request this player
        // sent, or no request at all, stops here.
        if (reqSender != targetName)
        {
            stats.TargetNotifyClient(Owner, "Không có lời mời kết bạn nào từ người này.");
            return;
        }

        // Update DB sang accepted
        bool success = DatabaseManager.Instance.AcceptFriendRequest(targetName, myName);
        if (success)
        {
            // Xoá khỏi pending (nếu đang pending trên list này) và thêm vào friends trên server sync
            if (pendingList.Contains(targetName))
            {
                pendingList.Remove(targetName);
            }
            if (!friendsList.Contains(targetName))
            {
                friendsList.Add(targetName);
            }

            stats.TargetNotifyClient(Owner, $"<color=green>Kết bạn thành công với '{targetName}'!</color>");

            // Cập nhật bên người gửi nếu đang Online
            PlayerFriendManager targetPfm = FindOnlinePlayer(targetName);
            if (targetPfm != null)
            {
                if (targetPfm.pendingList.Contains(myName))
                {
                    targetPfm.pendingList.Remove(myName);
                }
                if (!targetPfm.friendsList.Contains(myName))
                {
                    targetPfm.friendsList.Add(myName);
                }

                // Thông báo cho target biết là đã đồng ý
                targetPfm.TargetNotifyClientAccepted(targetPfm.Owner, myName);

                // Cập nhật trạng thái online cho nhau
                targetPfm.TargetUpdateFriendOnlineStatus(targetPfm.Owner, myName, true);
                TargetUpdateFriendOnlineStatus(Owner, targetName, true);
            }
            else
            {
                // The target is not in the registry, so the accepter's UI shows the new friend as
                // offline.
                TargetUpdateFriendOnlineStatus(Owner, targetName, false);
            }

            Debug.Log($"[Social Server] '{myName}' và '{targetName}' đã là bạn bè!");
        }
    }

    /// <summary>
    /// [SERVER] Client từ chối / Huỷ kết bạn
    /// </summary>
    [ServerRpc]
    public void CmdRemoveFriend(string targetName)
    {
        if (string.IsNullOrEmpty(targetName)) return;
        targetName = targetName.Trim();

        if (DatabaseManager.Instance == null) return;

        // Serves both unfriending and declining, so the name is removed from both lists on each
        // side. Either list may hold it.
        bool success = DatabaseManager.Instance.RemoveFriendship(myName, targetName);
        if (success)
        {
            // Xoá khỏi 2 bên
            if (friendsList.Contains(targetName))
            {
                friendsList.Remove(targetName);
            }
            if (pendingList.Contains(targetName))
            {
                pendingList.Remove(targetName);
            }

            stats.TargetNotifyClient(Owner, $"<color=red>Đã huỷ kết bạn / từ chối lời mời với '{targetName}'</color>");

            PlayerFriendManager targetPfm = FindOnlinePlayer(targetName);
            if (targetPfm != null)
            {
                if (targetPfm.friendsList.Contains(myName))
                {
                    targetPfm.friendsList.Remove(myName);
                }
                if (targetPfm.pendingList.Contains(myName))
                {
                    targetPfm.pendingList.Remove(myName);
                }

                // Thông báo cho target đồng bộ UI
                targetPfm.TargetNotifyClientRemoved(targetPfm.Owner, myName);
            }

            Debug.Log($"[Social Server] '{myName}' huỷ kết bạn / từ chối với '{targetName}'");
        }
    }

    /// <summary>
    /// [SERVER] Client yêu cầu tải bạn bè từ server (kéo trạng thái mới nhất)
    /// </summary>
    [ServerRpc]
    public void CmdRequestFriendList()
    {
        // Gửi list danh sách bạn bè kèm status online mới nhất
        List<FriendInfo> list = new List<FriendInfo>();
        foreach (var name in friendsList)
        {
            // Online here means present in the registry, which a player joins only after its name
            // is resolved.
            bool isOnline = FindOnlinePlayer(name) != null;
            list.Add(new FriendInfo { name = name, isOnline = isOnline });
        }
        TargetReceiveFriendList(Owner, list);
    }

    /// <summary>
    /// [SERVER] Client yêu cầu kiểm tra trạng thái Online của 1 danh sách khách (dùng cho UI ẩn danh)
    /// </summary>
    [ServerRpc]
    public void CmdRequestOnlineStatus(List<string> names)
    {
        if (names == null || names.Count == 0) return;

        // Giới hạn tối đa 50 tên mỗi lần để tránh quá tải server
        const int MAX_CHECK_PER_REQUEST = 50;
        // For example, a request with 120 names checks only the first 50. Null or empty entries
        // still count toward the 50 but get no reply entry.
        int limit = Math.Min(names.Count, MAX_CHECK_PER_REQUEST);

        var list = new List<FriendInfo>();
        for (int i = 0; i < limit; i++)
        {
            string n = names[i];
            if (string.IsNullOrEmpty(n)) continue;

            bool isOnline = FindOnlinePlayer(n) != null;
            list.Add(new FriendInfo { name = n, isOnline = isOnline });
        }

        // If every name was skipped, no reply is sent.
        if (list.Count > 0)
        {
            TargetReceiveOnlineStatus(Owner, list);
        }
    }

    // ========================================================
    // NETWORK RPCs - CLIENT SECTION
    // ========================================================

    /// <summary>
    /// [CLIENT] Nhận phản hồi trạng thái online cho danh sách
    /// </summary>
    [TargetRpc]
    private void TargetReceiveOnlineStatus(NetworkConnection conn, List<FriendInfo> list)
    {
        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.OnReceiveOnlineStatus(list);
        }
    }

    /// <summary>
    /// [CLIENT] Nhận thông báo có lời mời kết bạn mới
    /// </summary>
    [TargetRpc]
    public void TargetNotifyClientRequest(NetworkConnection conn, string senderName)
    {
        // Phát âm thanh thông báo
        GameAudioManager.Play("notify", 1f, 1f);
        Debug.Log($"[Social Client] Lời mời kết bạn từ: {senderName}");

        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.ShowAlertNotification($"{senderName} gửi lời mời kết bạn!");
            SocialUIManager.Instance.RefreshPendingTab();
        }
    }

    /// <summary>
    /// [CLIENT] Nhận thông báo bạn bè đã đồng ý kết bạn
    /// </summary>
    [TargetRpc]
    public void TargetNotifyClientAccepted(NetworkConnection conn, string accepterName)
    {
        Debug.Log($"[Social Client] {accepterName} đã đồng ý kết bạn!");

        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.ShowAlertNotification($"{accepterName} đã đồng ý kết bạn!");
            SocialUIManager.Instance.RefreshFriendsTab();
        }
    }

    /// <summary>
    /// [CLIENT] Nhận thông báo bạn bè đã từ chối hoặc huỷ kết bạn
    /// </summary>
    [TargetRpc]
    public void TargetNotifyClientRemoved(NetworkConnection conn, string removerName)
    {
        Debug.Log($"[Social Client] Hủy kết bạn/Từ chối với: {removerName}");

        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.RefreshFriendsTab();
            SocialUIManager.Instance.RefreshPendingTab();
        }
    }

    /// <summary>
    /// [CLIENT] Nhận danh sách bạn bè từ Server
    /// </summary>
    [TargetRpc]
    private void TargetReceiveFriendList(NetworkConnection conn, List<FriendInfo> list)
    {
        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.OnReceiveFriendList(list);
        }
    }

    /// <summary>
    /// [CLIENT] Nhận bản cập nhật trạng thái online của bạn bè (Online/Offline)
    /// </summary>
    [TargetRpc]
    public void TargetUpdateFriendOnlineStatus(NetworkConnection conn, string friendName, bool isOnline)
    {
        if (SocialUIManager.Instance != null)
        {
            SocialUIManager.Instance.UpdateFriendOnlineStatus(friendName, isOnline);
        }
    }

    // ========================================================
    // MECHANIC NHẮN TIN RIÊNG (WHISPER SYSTEM)
    // ========================================================

    /// <summary>
    /// Cấu trúc lưu tin nhắn riêng
    /// </summary>
    [Serializable]
    public struct PrivateMessage
    {
        public string senderName;
        public string message;
        public string timeStr;
    }

    // ========================================================
    // BỘ NHỚ TĨNH: Dùng static để TỒN TẠI XUYÊN suốt các lần Respawn
    // Nếu để là instance variable, mỗi lần PvP respawn sẽ tạo NetworkObject mới
    // → FriendManager mới → MẤT toàn bộ lịch sử chat
    // ========================================================
    private static readonly Dictionary<string, List<PrivateMessage>> s_privateChats = new Dictionary<string, List<PrivateMessage>>();
    /// <summary>
    /// Ordered with the most recent conversation first.
    /// </summary>
    private static readonly List<string> s_activeChatPartners = new List<string>();

    // Proxy giữ API cũ cho SocialUIManager (không cần sửa các file khác)
    public Dictionary<string, List<PrivateMessage>> privateChats => s_privateChats;
    public List<string> activeChatPartners => s_activeChatPartners;

    /// <summary>Xoá sạch bộ nhớ chat (gọi khi ngắt kết nối Server)</summary>
    public static void XoaLichSuChat()
    {
        s_privateChats.Clear();
        s_activeChatPartners.Clear();
    }

    // Sự kiện để SocialUIManager lắng nghe tin nhắn riêng mới
    public event Action<string> OnPrivateMessageReceived;

    /// <summary>
    /// [SERVER] API để bên khác gọi đẩy tin nhắn Private xuống người chơi
    /// </summary>
    public void ServerSendPrivateMessage(string targetName, string message)
    {
        PlayerFriendManager targetPfm = FindOnlinePlayer(targetName);

        if (targetPfm != null)
        {
            // Đẩy xuống Client người nhận
            targetPfm.TargetReceivePrivateMessage(targetPfm.Owner, myName, targetName, message);

            // Đồng bộ Echo lại cho chính người gửi để hiển thị ngay trên giao diện chat họ
            TargetReceivePrivateMessage(Owner, myName, targetName, message);
        }
        else
        {
            // Without a database every offline target is reported as not existing.
            bool hasCharRecord = DatabaseManager.Instance != null && DatabaseManager.Instance.CheckCharNameExists(targetName);
            string notification = hasCharRecord
                ? $"<color=yellow>'{targetName}' hiện đang Offline, tin nhắn không gửi được.</color>"
                : $"<color=red>Không có người chơi nào tên '{targetName}'. Kiểm tra lại tên nhé!</color>";

            stats.TargetNotifyClient(Owner, notification);
        }
    }

    /// <summary>
    /// [SERVER] Client yêu cầu gửi tin nhắn Private (Whisper)
    /// </summary>
    [ServerRpc]
    public void CmdSendPrivateMessage(string targetName, string message)
    {
        if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(message)) return;

        targetName = targetName.Trim();
        message = message.Trim();

        // Giới hạn tối đa 300 ký tự trên server
        if (message.Length > 300)
            message = message.Substring(0, 300);

        // Checked after trimming, so padded copies of one's own name are also rejected.
        if (targetName.Equals(myName, StringComparison.OrdinalIgnoreCase))
        {
            stats.TargetNotifyClient(Owner, "<color=red>Không thể nhắn tin riêng cho chính mình!</color>");
            return;
        }

        // Gọi nội bộ Server xử lý gửi tin nhắn đến đích
        ServerSendPrivateMessage(targetName, message);
    }

    /// <summary>
    /// [CLIENT] Nhận tin nhắn riêng từ Server gửi tới
    /// </summary>
    [TargetRpc]
    public void TargetReceivePrivateMessage(NetworkConnection conn, string senderName, string receiverName, string message)
    {
        // This runs on the client, where myName is never set. The synced player name from stats is
        // the reliable source there.
        string localName = (stats != null) ? stats.playerName.Value : myName;

        // Xác định đối phương chat
        string partner = senderName.Equals(localName, StringComparison.OrdinalIgnoreCase) ? receiverName : senderName;

        // Phát ÂM THANH thông báo NGAY NẾU LÀ TIN NHẮN ĐẾN TỪ NGƯỜI KHÁC (Notification Sound)
        if (senderName == partner)
        {
            GameAudioManager.Play("message", 1f, 1f);
        }

        // Lưu vào lịch sử privateChats tĩnh
        PrivateMessage pm = new PrivateMessage
        {
            senderName = senderName,
            message = message,
            timeStr = DateTime.Now.ToString("HH:mm")
        };

        // Keys use the default case-sensitive comparer, unlike OnlinePlayers.
        if (!privateChats.ContainsKey(partner))
        {
            privateChats[partner] = new List<PrivateMessage>();
        }
        privateChats[partner].Add(pm);

        // Thêm đối tác vào danh sách hội thoại gần đây (nếu chưa có)
        if (!activeChatPartners.Contains(partner))
        {
            activeChatPartners.Insert(0, partner);
        }
        else
        {
            // Đưa đối tác lên đầu cùng nếu có tin nhắn mới
            activeChatPartners.Remove(partner);
            activeChatPartners.Insert(0, partner);
        }

        // Phát sự kiện cập nhật UI Chat
        OnPrivateMessageReceived?.Invoke(partner);

        // Hiện thông báo nếu tin nhắn đến từ người khác
        if (!senderName.Equals(localName, StringComparison.OrdinalIgnoreCase))
        {
            if (SocialUIManager.Instance != null)
            {
                SocialUIManager.Instance.ShowAlertNotification($"Bạn nhận được tin nhắn từ {senderName}!");
            }
        }
    }
}
