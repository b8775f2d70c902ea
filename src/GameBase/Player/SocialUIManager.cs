using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using FriendInfo = PlayerFriendManager.FriendInfo;

/// <summary>
/// Bảng Bạn Bè phía client: danh sách bạn kèm trạng thái online, lời mời đang chờ và thông báo.
/// PlayerFriendManager (TargetRpc) đẩy số liệu vào đây; làm mới thì xin lại server.
/// </summary>
public class SocialUIManager : MonoBehaviour
{
    public static SocialUIManager Instance { get; private set; }

    [Header("Bảng")]
    public GameObject socialPanel;
    [Tooltip("Menu tương tác khi bấm vào một người chơi")]
    public GameObject interactionMenuPanel;
    [Tooltip("Chữ danh sách bạn bè")]
    public TextMeshProUGUI friendsText;
    [Tooltip("Chữ danh sách lời mời đang chờ")]
    public TextMeshProUGUI pendingText;

    readonly List<FriendInfo> banBe = new List<FriendInfo>();

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    static PlayerFriendManager Toi
    {
        get
        {
            PlayerStats ps = PlayerStats.Instance;
            return ps != null ? ps.GetComponent<PlayerFriendManager>() : null;
        }
    }

    public void ShowAlertNotification(string msg) => GameNotice.Show(msg, GameNotice.Kind.Info);

    /// <summary>Xin lại danh sách bạn bè (server trả về qua OnReceiveFriendList).</summary>
    public void RefreshFriendsTab()
    {
        PlayerFriendManager toi = Toi;
        if (toi != null) toi.CmdRequestFriendList();
    }

    /// <summary>Vẽ lại lời mời đang chờ từ danh sách đồng bộ của người chơi.</summary>
    public void RefreshPendingTab()
    {
        PlayerFriendManager toi = Toi;
        if (pendingText == null || toi == null) return;
        pendingText.text = toi.pendingList.Count == 0 ? "Chưa có lời mời nào." : string.Join("\n", toi.pendingList);
    }

    public void OnReceiveFriendList(List<FriendInfo> list)
    {
        banBe.Clear();
        if (list != null) banBe.AddRange(list);
        VeBanBe();
    }

    public void OnReceiveOnlineStatus(List<FriendInfo> list)
    {
        if (list == null) return;
        foreach (FriendInfo f in list) DatOnline(f.name, f.isOnline);
        VeBanBe();
    }

    public void UpdateFriendOnlineStatus(string friendName, bool isOnline)
    {
        DatOnline(friendName, isOnline);
        VeBanBe();
    }

    void DatOnline(string ten, bool online)
    {
        int i = banBe.FindIndex(f => string.Equals(f.name, ten, System.StringComparison.OrdinalIgnoreCase));
        if (i >= 0) banBe[i] = new FriendInfo { name = banBe[i].name, isOnline = online };
    }

    void VeBanBe()
    {
        if (friendsText == null) return;
        var sb = new StringBuilder();
        foreach (FriendInfo f in banBe)
            sb.Append(f.isOnline ? "<color=#7CFF9A>●</color> " : "<color=#808080>●</color> ").Append(f.name).Append('\n');
        friendsText.text = banBe.Count == 0 ? "Chưa có bạn bè nào." : sb.ToString();
    }
}
