using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;

/// <summary>
/// Quản lý gửi/nhận báo cáo lỗi giữa người chơi và Admin.
///
/// Anti-spam: giới hạn số report PENDING tối đa MỖI account (hiện tại = 5).
///   Limit theo số chưa giải quyết cho phép nộp bao nhiêu cũng được miễn đừng có quá nhiều cái chưa giải quyết.
/// </summary>
public class BugReportManager : NetworkBehaviour
{
    /// <summary>
    /// The limit counts only unanswered reports, not the total. Since the count is taken before
    /// inserting, 4 pending still allows a fifth, and 5 pending blocks further submissions.
    /// </summary>
    const int MAX_PENDING_REPORTS = 5;

    const int MAX_TITLE_LEN = 200;
    const int MAX_CONTENT_LEN = 2000;
    public static BugReportManager Instance { get; private set; }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Chỉ gán Instance cho local owner (one BugReportManager per client).
        if (IsOwner)
        {
            // Only the owning client registers, so BugReportUI always talks to the local player's
            // manager.
            Instance = this;
            Debug.Log("[BugReportManager] Da ket noi cho local player.");
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Clear only if this object is still the registered one, so stopping an older object does
        // not null out a newer local manager.
        if (IsOwner && Instance == this)
        {
            Instance = null;
        }
    }

    // =======================
    // CLIENT → SERVER: GỬI REPORT
    // =======================

    [ServerRpc(RequireOwnership = true)]
    public void CmdSubmitBugReport(string title, string content)
    {
        // Early returns here send nothing back, so the client waits with no result.
        if (DatabaseManager.Instance == null) return;
        var stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        string username = stats.accountUsername;
        string playerName = stats.playerName.Value;

        // Validate input
        title = (title ?? "").Trim();
        content = (content ?? "").Trim();
        // Checked after trimming, so input that is only whitespace counts as empty.
        if (title.Length == 0 || content.Length == 0)
        {
            TargetOnSubmitResult(Owner, false, "Phai nhap ca tieu de lan noi dung.");
            return;
        }
        // Text is trimmed first, then cut without a notice. A 250-character title is stored as its
        // first 200 characters.
        if (title.Length > MAX_TITLE_LEN) title = title.Substring(0, MAX_TITLE_LEN);
        if (content.Length > MAX_CONTENT_LEN) content = content.Substring(0, MAX_CONTENT_LEN);

        // Anti-spam: giới hạn số report PENDING chưa được admin trả lời.
        int pending = DatabaseManager.Instance.CountPendingBugReports(username);
        // Reject when the count reaches the limit. With 5 pending and a maximum of 5, the
        // submission is refused and nothing is written.
        if (pending >= MAX_PENDING_REPORTS)
        {
            TargetOnSubmitResult(Owner, false,
                $"Bạn đang có {pending} báo cáo chờ xử lý (tối đa {MAX_PENDING_REPORTS}). Vui lòng chờ admin phản hồi trước.");
            return;
        }

        bool ok = DatabaseManager.Instance.SubmitBugReport(username, playerName, title, content);
        if (ok)
        {
            TargetOnSubmitResult(Owner, true, "Gửi báo cáo thành công! Admin sẽ phản hồi sớm nhất có thể.");
        }
        else
        {
            TargetOnSubmitResult(Owner, false, "Gửi thất bại, có lỗi hệ thống. Vui lòng thử lại.");
        }
    }

    // =======================
    // CLIENT → SERVER: HỎI QUYỀN ADMIN
    // =======================
    //
    // Server kiểm tra PlayerStats.IsAdmin rồi trả lời qua TargetRpc tới đúng owner.
    //
    [ServerRpc(RequireOwnership = true)]
    public void CmdHoiQuyenAdmin()
    {
        var stats = GetComponent<PlayerStats>();
        // Any IsAdmin value above zero counts as admin, the same test the server-side guards use.
        bool admin = stats != null && stats.IsAdmin > 0;
        TargetTraLoiQuyenAdmin(Owner, admin);
    }

    [TargetRpc]
    private void TargetTraLoiQuyenAdmin(NetworkConnection conn, bool laAdmin)
    {
        if (BugReportUI.Instance != null)
        {
            BugReportUI.Instance.DatQuyenAdmin(laAdmin);
        }
    }

    // =======================
    // CLIENT → SERVER: ADMIN LOAD PENDING REPORTS
    // =======================
    // Admin xem report PENDING (MOI, DAEXEM)
    [ServerRpc(RequireOwnership = true)]
    public void CmdAdminLoadPending()
    {
        GuiDanhSachDangCho();
    }

    // Server helper: bơm DS PENDING (MOI, DAEXEM) cho admin hiện tại.
    // Dùng chung cho CmdAdminLoadPending và CmdAdminReply (refresh sau khi trả lời).
    private void GuiDanhSachDangCho()
    {
        if (DatabaseManager.Instance == null) return;
        var stats = GetComponent<PlayerStats>();
        // This check is repeated here because CmdAdminLoadPending calls this without checking
        // admin rights itself.
        if (stats == null || stats.IsAdmin <= 0) return; // anti-cheat

        var list = DatabaseManager.Instance.GetPendingBugReports(30);

        // Clear, then add each row, then finish: the client rebuilds its list from scratch, so
        // skipping the clear would duplicate rows on every reload.
        TargetClearReports(Owner);
        foreach (var r in list)
        {
            TargetAddReport(Owner, r.id, r.title, r.content, r.status, r.adminReply, r.createdAt, r.repliedAt);
        }
        TargetFinishedLoadReports(Owner);
    }

    // =======================
    // CLIENT → SERVER: ADMIN REPLY
    // =======================
    [ServerRpc(RequireOwnership = true)]
    public void CmdAdminReply(int reportId, string reply)
    {
        if (DatabaseManager.Instance == null) return;
        var stats = GetComponent<PlayerStats>();
        // A non-admin gets no reply at all, and the client sees no result message.
        if (stats == null || stats.IsAdmin <= 0)
        {
            return; // ANTI-CHEAT: chỉ admin mới được trả lời
        }
        reply = (reply ?? "").Trim();
        if (reply.Length == 0)
        {
            TargetOnSubmitResult(Owner, false, "Phai nhap noi dung tra loi.");
            return;
        }
        if (reply.Length > MAX_CONTENT_LEN) reply = reply.Substring(0, MAX_CONTENT_LEN);

        bool ok = DatabaseManager.Instance.ReplyBugReport(reportId, reply);
        TargetOnSubmitResult(Owner, ok, ok ? $"Da tra loi bao cao #{reportId}." : $"Khong thay bao cao #{reportId}.");
        // Refresh the pending list only after a successful reply. On failure the admin's list
        // stays as it was.
        if (ok)
        {
            // Tải lại danh sách chờ
            GuiDanhSachDangCho();
        }
    }

    [TargetRpc]
    private void TargetOnSubmitResult(NetworkConnection conn, bool success, string message)
    {
        if (BugReportUI.Instance != null)
        {
            BugReportUI.Instance.OnSubmitResult(success, message);
        }
    }

    // =======================
    // CLIENT → SERVER: TẢI CÁC REPORT CỦA MÌNH
    // =======================
    [ServerRpc(RequireOwnership = true)]
    public void CmdLoadMyReports()
    {
        if (DatabaseManager.Instance == null) return;
        var stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        string username = stats.accountUsername;
        var reports = DatabaseManager.Instance.GetMyBugReports(username);
        Debug.Log($"[BugReport Server] Loaded {reports.Count} reports for {username}");

        TargetClearReports(Owner);
        foreach (var r in reports)
        {
            TargetAddReport(Owner, r.id, r.title, r.content, r.status, r.adminReply, r.createdAt, r.repliedAt);
        }
        TargetFinishedLoadReports(Owner);
    }

    [TargetRpc]
    private void TargetClearReports(NetworkConnection conn)
    {
        if (BugReportUI.Instance != null)
        {
            BugReportUI.Instance.ClearReportList();
        }
    }

    [TargetRpc]
    private void TargetAddReport(NetworkConnection conn, int id, string title, string content,
        byte status, string adminReply, string createdAt, string repliedAt)
    {
        // Report fields arrive separately over the RPC and are packed back into BugReportData for
        // the UI.
        var r = new BugReportData
        {
            id = id,
            title = title,
            content = content,
            status = status,
            adminReply = adminReply,
            createdAt = createdAt,
            repliedAt = repliedAt,
        };
        if (BugReportUI.Instance != null)
        {
            BugReportUI.Instance.AddReportToList(r);
        }
    }

    [TargetRpc]
    private void TargetFinishedLoadReports(NetworkConnection conn)
    {
        if (BugReportUI.Instance != null)
        {
            BugReportUI.Instance.OnReportsLoaded();
        }
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdDeleteReport(int reportId)
    {
        if (DatabaseManager.Instance == null) return;
        var stats = GetComponent<PlayerStats>();
        if (stats == null) return;
        string username = stats.accountUsername;

        // Any false result gets the answered-only message, because this code cannot tell one
        // failure cause from another.
        bool ok = DatabaseManager.Instance.DeleteBugReport(reportId, username);
        if (ok)
        {
            // Tải lại sau khi xoá
            var reports = DatabaseManager.Instance.GetMyBugReports(username);
            TargetClearReports(Owner);
            foreach (var r in reports)
            {
                TargetAddReport(Owner, r.id, r.title, r.content, r.status, r.adminReply, r.createdAt, r.repliedAt);
            }
            TargetFinishedLoadReports(Owner);
        }
        else
        {
            TargetOnSubmitResult(Owner, false, "Chỉ xoá được báo cáo ADMIN ĐÃ TRẢ LỜI. Báo cáo đang chờ thì phải chờ xử lý xong.");
        }
    }
}
