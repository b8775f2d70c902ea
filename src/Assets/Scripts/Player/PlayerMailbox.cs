using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using UnityEngine;

/// <summary>
/// Quản lý hệ thống Hộp thư (Ingame Mailbox) và mốc quà online của người chơi.
/// Tự động theo dõi thời gian chơi thực tế và gửi thư tự động khi đạt mốc. 
/// </summary>
public class PlayerMailbox : NetworkBehaviour
{
    [Serializable]
    public class RewardMilestone
    {
        public int minutes;           // Số phút online để nhận
        public string title;          // Tiêu đề thư
        [TextArea(2, 5)]
        public string content;        // Nội dung thư
        public ItemData rewardItem;   // Vật phẩm đính kèm (Optional)
        public int amount;            // Số lượng vật phẩm đính kèm
        public int coins;             // Tiền đính kèm (Optional)
        public int diamonds;          // Kim cương đính kèm (Optional)
    }

    [Header("Cài đặt Mốc Quà Online (Thứ tự tăng dần phút)")]
    public List<RewardMilestone> milestones = new List<RewardMilestone>();

    [Header("Đồng bộ dữ liệu mảng thư và thời gian chơi")]
    public readonly SyncVar<float> currentPlayedSeconds = new SyncVar<float>(0f);
    public readonly SyncList<MailData> mailbox = new SyncList<MailData>();

    private List<int> claimedMilestones = new List<int>();
    private PlayerStats stats;

    // Ngày (yyyy-MM-dd) mà dữ liệu giờ chơi hiện tại thuộc về
    private string ngayDuLieu = "";

    /// <summary>
    /// Uses the server's local clock, so the daily reset follows the server's local midnight. It is
    /// checked about every GIAY_KIEM_NGAY seconds.
    /// </summary>
    private static string HomNay()
    {
        return DateTime.Now.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// New day: playtime and claimed milestones go back to zero and claimed mails are removed.
    /// Unclaimed mails keep their rewards.
    /// </summary>
    private void SangNgayMoi(string homNay)
    {
        currentPlayedSeconds.Value = 0f;
        claimedMilestones.Clear();
        // Xóa các thư đã nhận quà, giữ lại thư chưa nhận
        for (int i = mailbox.Count - 1; i >= 0; i--)
        {
            if (mailbox[i].isClaimed) mailbox.RemoveAt(i);
        }
        ngayDuLieu = homNay;
    }



    private float saveTimer = 0f;
    private const float SAVE_INTERVAL = 30f; // Tự save mỗi 30s

    // --- Kiểm tra chuyển ngày khi đang online ---
    private float hoiKiemNgay = 0f;
    private const float GIAY_KIEM_NGAY = 5f;  // Soi chuyển ngày nửa đêm mỗi 5s (không cần chính xác quá)

    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
    }

    private void Update()
    {
        if (!IsServerInitialized) return;

        // --- Mỗi 5s kiểm tra: qua nửa đêm thì reset giờ + mốc quà online ngay ---
        hoiKiemNgay += Time.deltaTime;
        if (hoiKiemNgay >= GIAY_KIEM_NGAY)
        {
            hoiKiemNgay = 0f;
            string homNay = HomNay();
            // Empty only before any load has set the date. Adopting today here avoids a false
            // day-change reset.
            if (string.IsNullOrEmpty(ngayDuLieu))
            {
                ngayDuLieu = homNay; // Lần đầu (chưa có dữ liệu) — bỏ qua, không reset
            }
            else if (ngayDuLieu != homNay)
            {
                SangNgayMoi(homNay);
                Debug.Log("[Playtime Server] Qua nửa đêm khi đang online — reset giờ chơi + mốc quà online.");
                if (stats != null) stats.SaveToDatabase(); // Lưu mốc mới ngay, không đợi 30s
            }
        }

        currentPlayedSeconds.Value += Time.deltaTime;
        // Truncates to whole minutes. 119.9 s gives 1, so a 2-minute milestone fires only at 120
        // s.
        int playedMinutes = (int)(currentPlayedSeconds.Value / 60f);

        // Kiểm tra các mốc quà online
        foreach (var milestone in milestones)
        {
            // Milestones are tracked by their minute value, so two entries with the same minutes
            // send only the first one's mail. The whole list is checked every frame, so several
            // milestones can fire in one frame.
            if (playedMinutes >= milestone.minutes && !claimedMilestones.Contains(milestone.minutes))
            {
                claimedMilestones.Add(milestone.minutes);

                // Tự động tạo và gửi bức thư thưởng tới người chơi!
                MailData newMail = new MailData
                {
                    mailID = Guid.NewGuid().ToString(),
                    title = milestone.title,
                    content = milestone.content,
                    itemName = milestone.rewardItem != null ? milestone.rewardItem.itemName : "",
                    itemAmount = milestone.amount,
                    coins = milestone.coins,
                    diamonds = milestone.diamonds,
                    isClaimed = false
                };

                mailbox.Add(newMail);
                Debug.Log($"[Playtime Server] Người chơi '{stats.playerName.Value}' đã đạt mốc {milestone.minutes} phút. Đã gửi thư thưởng!");

                // Rung chuông thông báo trên To-Client (chỉ cho chủ sở hữu kết nối này)
                TargetNotifyNewMail(Owner);
                
                // Lưu ngay lập tức xuống Database
                if (stats != null)
                {
                    stats.SaveToDatabase();
                }
            }
        }

        // Tự động lưu định kỳ
        saveTimer += Time.deltaTime;
        // Periodic save covers playtime between milestone saves, so at most SAVE_INTERVAL seconds
        // of play go unsaved.
        if (saveTimer >= SAVE_INTERVAL)
        {
            saveTimer = 0f;
            if (stats != null)
            {
                stats.SaveToDatabase();
            }
        }
    }

    // --- RPC GỬI BÁO HIỆU THƯ MỚI ---
    [TargetRpc]
    private void TargetNotifyNewMail(NetworkConnection conn)
    {
        // Ting chuông thông báo hệ thống
        GameAudioManager.Play("notify", 1.0f, 1.0f);
        Debug.Log("<color=cyan>[Playtime UI] Bạn nhận được hộp thư quà online mới!</color>");
    }

    // --- COMMAND: NHẬN QUÀ ---
    [ServerRpc]
    public void CmdClaimMail(string mailID, NetworkConnection conn = null)
    {
        PlayerStats playerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (playerStats == null) return;

        int index = -1;
        for (int i = 0; i < mailbox.Count; i++)
        {
            if (mailbox[i].mailID == mailID)
            {
                index = i;
                break;
            }
        }

        if (index == -1)
        {
            playerStats.TargetNotifyClient(conn, "Lỗi: Thư không tồn tại!");
            return;
        }

        MailData mail = mailbox[index];
        if (mail.isClaimed)
        {
            playerStats.TargetNotifyClient(conn, "Thư này đã được nhận quà trước đó!");
            return;
        }

        // AN TOÀN: kiểm tra ba lô CÓ ĐỦ CHỖ cho quà ĐÍNH KÈM trước khi nhận
        ItemData rewardItem = null;
        bool coItem = !string.IsNullOrEmpty(mail.itemName) && mail.itemAmount > 0;
        if (coItem)
        {
            rewardItem = ItemData.FindItem(mail.itemName);
            // An unknown item name stops the whole claim. Coins and diamonds on the same mail are
            // also held back, and the mail stays unclaimed.
            if (rewardItem == null)
            {
                Debug.LogError($"[Playtime Server] Không tìm thấy ItemData để trao quà: {mail.itemName}");
                playerStats.TargetNotifyClient(conn, $"Lỗi hệ thống: Không thể trao vật phẩm {mail.itemName}!");
                return;
            }
            // Space is checked before the mail is marked claimed, so a full backpack leaves the
            // mail unclaimed and the player can claim it again later.
            if (!playerStats.ServerDuChoTrong(rewardItem, mail.itemAmount))
            {
                int choConLai = playerStats.ServerChoTrongConLai(rewardItem, mail.itemAmount);
                playerStats.TargetNotifyClient(conn,
                    $"Ba lô không đủ chỗ cho {mail.itemAmount} {rewardItem.itemName} " +
                    $"(chỉ còn chỗ cho {choConLai}). Hãy dọn bớt rồi nhận lại — thư vẫn còn nguyên.");
                return;
            }
        }

        // 1. Đánh dấu đã nhận
        mail.isClaimed = true;
        // Write the changed entry back by index so the SyncList records the change and sends it to
        // the owner. Editing only the local does not mark the entry changed.
        mailbox[index] = mail;

        // 2. Trao Tiền & Kim cương
        if (mail.coins > 0) playerStats.AddCoins(mail.coins);
        if (mail.diamonds > 0) playerStats.AddDiamonds(mail.diamonds);

        // 3. Trao Vật phẩm vào Ba Lô và đồng bộ cho đúng owner
        if (coItem)
        {
            int daNhan = playerStats.ServerAddItem(rewardItem, mail.itemAmount);
            if (daNhan > 0)
            {
                playerStats.TargetAddItemToBackpack(conn, rewardItem, daNhan);
            }
            // ServerAddItem can place fewer than requested. The rest is dropped, and the mail is
            // still marked claimed because step 1 already set the flag.
            if (daNhan < mail.itemAmount)
            {
                playerStats.TargetNotifyClient(conn, "Balo vừa đầy nên một phần quà không nhận được!");
            }
        }

        playerStats.TargetNotifyClient(conn, "Đã nhận quà thành công!");
        
        // 4. Lưu lại nhận quà ngay lập tức
        if (stats != null)
        {
            stats.SaveToDatabase();
        }
    }

    // --- COMMAND: XÓA THƯ ---
    [ServerRpc]
    public void CmdDeleteMail(string mailID, NetworkConnection conn = null)
    {
        PlayerStats playerStats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (playerStats == null) return;

        int index = -1;
        for (int i = 0; i < mailbox.Count; i++)
        {
            if (mailbox[i].mailID == mailID)
            {
                index = i;
                break;
            }
        }

        if (index != -1)
        {
            mailbox.RemoveAt(index);
            playerStats.TargetNotifyClient(conn, "Đã xóa thư thành công!");
            
            // Lưu xóa thư ngay lập tức
            if (stats != null)
            {
                stats.SaveToDatabase();
            }
        }
        else
        {
            playerStats.TargetNotifyClient(conn, "Lỗi: Không tìm thấy thư để xóa!");
        }
    }

    /// <summary>
    /// Gui 1 THU MOI vao hom thu (mailbox) roi luu DB. Chi chay tren SERVER;
    /// mailbox (SyncList) tu dong dong bo cho owner.
    /// </summary>
    public void SendMail(string title, string content, int rewardCoins = 0, int rewardDiamonds = 0, string rewardItemName = "", int rewardItemAmount = 0)
    {
        // Does nothing on clients. The item name is not checked here; an unknown name only fails
        // when the mail is claimed.
        if (!IsServerInitialized) return;

        MailData mail = new MailData
        {
            mailID = Guid.NewGuid().ToString(),
            title = title,
            content = content,
            itemName = rewardItemName,
            itemAmount = rewardItemAmount,
            coins = rewardCoins,
            diamonds = rewardDiamonds,
            isClaimed = false
        };

        mailbox.Add(mail);
        // The mail is stored even when no client owns this object. Only the notification needs a
        // valid owner.
        if (Owner.IsValid) TargetNotifyNewMail(Owner); // Rung chuong bao co thu moi
        if (stats != null) stats.SaveToDatabase();      // Luu xuong DB ngay, khong doi 30s luu tu dong
    }

    /// <summary>
    /// Xuất dữ liệu giờ chơi và mảng thư ra chuỗi JSON để lưu vào Database.
    /// </summary>
    public string SaveMailboxToJson()
    {
        PlaytimeSave data = new PlaytimeSave();
        // Stamping today when no date is set keeps the next load from treating this save as a
        // previous day.
        data.lastLoginDate = string.IsNullOrEmpty(ngayDuLieu) ? HomNay() : ngayDuLieu;
        data.totalPlayedSeconds = currentPlayedSeconds.Value;
        data.claimedMilestones = new List<int>(claimedMilestones);
        data.savedMails = new List<MailData>();
        for (int i = 0; i < mailbox.Count; i++)
        {
            data.savedMails.Add(mailbox[i]);
        }

        return JsonUtility.ToJson(data);
    }

    /// <summary>
    /// Khôi phục dữ liệu từ chuỗi JSON. Nếu ngày lưu khác hôm nay thì reset giờ + mốc quà online về đầu
    /// và xóa thư đã nhận. Phần THƯ chưa nhận vẫn giữ.
    /// </summary>
    public void LoadMailboxFromJson(string json)
    {
        // Start from a fresh state for today, so empty or unreadable JSON leaves zero playtime, no
        // milestones and an empty mailbox.
        claimedMilestones.Clear();
        mailbox.Clear();
        currentPlayedSeconds.Value = 0f;
        ngayDuLieu = HomNay();

        if (string.IsNullOrEmpty(json) || json == "{}" || json == "[]")
        {
            return;
        }

        try
        {
            PlaytimeSave saveData = JsonUtility.FromJson<PlaytimeSave>(json);
            if (saveData != null)
            {
                string homNay = HomNay();

                // Luôn nạp bức thư cũ
                if (saveData.savedMails != null)
                {
                    // Mails are loaded before the date check so that SangNgayMoi can remove the
                    // claimed ones. Unclaimed mail survives a day change.
                    foreach (var mail in saveData.savedMails) mailbox.Add(mail);
                }

                // Any mismatch counts as a new day, including a saved date later than today. The
                // saved seconds and milestones are then discarded.
                if (saveData.lastLoginDate != homNay)
                {
                    SangNgayMoi(homNay);
                    Debug.Log($"[Playtime Server] Đã reset ngày mới cho người chơi (giữ {mailbox.Count} thư chưa nhận).");
                }
                else
                {
                    currentPlayedSeconds.Value = saveData.totalPlayedSeconds;
                    if (saveData.claimedMilestones != null)
                    {
                        claimedMilestones = new List<int>(saveData.claimedMilestones);
                    }
                    Debug.Log($"[Playtime Server] Đã load thành công mailbox từ database. Phút đã chơi: {currentPlayedSeconds.Value / 60f:F1}");
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[Playtime Load] Lỗi khi load dữ liệu hộp thư JSON: " + e.Message);
        }
    }

    private ItemData FindItemData(string itemName)
    {
        return ItemData.FindItem(itemName);
    }
}
