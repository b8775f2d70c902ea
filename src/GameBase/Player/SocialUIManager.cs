using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FriendInfo = PlayerFriendManager.FriendInfo;

/// <summary>
/// Bảng Bạn Bè phía client: danh sách bạn kèm trạng thái online, lời mời đang chờ, người đã nhắn riêng và thông báo;
/// các nút Kết bạn / Đồng ý / Huỷ bạn / Nhắn riêng theo tên trong ô nhập.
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
    [Tooltip("Chữ danh sách người đã nhắn riêng, kèm trạng thái online")]
    public TextMeshProUGUI chatText;

    [Header("Ô nhập & nút")]
    [Tooltip("Tên người chơi cho các nút bên dưới")]
    public TMP_InputField inputTen;
    [Tooltip("Nội dung tin nhắn riêng (tối đa 300 ký tự)")]
    public TMP_InputField inputTinNhan;
    public Button btnKetBan;
    public Button btnDongY;
    [Tooltip("Huỷ bạn / từ chối lời mời")]
    public Button btnHuyBan;
    public Button btnNhanRieng;

    readonly List<FriendInfo> banBe = new List<FriendInfo>();
    readonly Dictionary<string, bool> nguoiChatOnline = new Dictionary<string, bool>();

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    void Start()
    {
        Gan(btnKetBan, (toi, ten) => toi.CmdSendFriendRequest(ten));
        Gan(btnDongY, (toi, ten) => toi.CmdAcceptFriend(ten));
        Gan(btnHuyBan, (toi, ten) => toi.CmdRemoveFriend(ten));
        Gan(btnNhanRieng, (toi, ten) =>
        {
            if (inputTinNhan == null) return;
            toi.CmdSendPrivateMessage(ten, inputTinNhan.text);
            inputTinNhan.text = "";
        });
    }

    /// <summary>Gắn nút: bấm là gọi server với tên trong ô nhập.</summary>
    void Gan(Button nut, System.Action<PlayerFriendManager, string> lam)
    {
        if (nut == null) return;
        nut.onClick.AddListener(() =>
        {
            PlayerFriendManager toi = Toi;
            string ten = inputTen != null ? inputTen.text.Trim() : "";
            if (toi != null && ten.Length > 0) lam(toi, ten);
        });
    }

    /// <summary>Nút Bạn bè trên HUD: mở/đóng bảng; mở thì xin lại danh sách bạn và trạng thái người đã nhắn riêng.</summary>
    public void TogglePanel()
    {
        if (socialPanel == null) return;
        bool mo = !socialPanel.activeSelf;
        socialPanel.SetActive(mo);
        if (!mo) return;
        RefreshFriendsTab();
        RefreshPendingTab();
        PlayerFriendManager toi = Toi;
        if (toi != null && toi.activeChatPartners.Count > 0) toi.CmdRequestOnlineStatus(new List<string>(toi.activeChatPartners));
    }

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
        foreach (FriendInfo f in list)
        {
            DatOnline(f.name, f.isOnline);
            nguoiChatOnline[f.name] = f.isOnline;
        }
        VeBanBe();
        VeNguoiChat();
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
            sb.Append(Cham(f.isOnline)).Append(f.name).Append('\n');
        friendsText.text = banBe.Count == 0 ? "Chưa có bạn bè nào." : sb.ToString();
    }

    static string Cham(bool online) => online ? "<color=#7CFF9A>●</color> " : "<color=#808080>●</color> ";

    void VeNguoiChat()
    {
        PlayerFriendManager toi = Toi;
        if (chatText == null || toi == null) return;
        var sb = new StringBuilder();
        foreach (string ten in toi.activeChatPartners)
            sb.Append(Cham(nguoiChatOnline.TryGetValue(ten, out bool online) && online)).Append(ten).Append('\n');
        chatText.text = sb.ToString();
    }
}
