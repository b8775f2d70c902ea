// The social jobs run from the start with two or more players, each on its own client: chat, friends, fam and its football
// tournament, marriage, Teencode, fun actions, bug reports, viewing another player. Notices that the client shows (GameNotice) are read from the log they write.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public partial class SocialTests : IDisposable
{
    readonly TestGame game = new TestGame();
    readonly List<string> log = new List<string>();
    /// <summary>
    /// logMessageReceived is a static event, so Dispose has to remove this handler, or every later
    /// test would keep filling this instance's list.
    /// </summary>
    public SocialTests() => Application.logMessageReceived += OnLog;
    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        game.Dispose();
    }
    /// <summary>
    /// For exceptions the stack trace is kept in the same entry, so Said can also match text that
    /// appears only in the trace.
    /// </summary>
    void OnLog(string c, string s, LogType t) { lock (log) log.Add(t == LogType.Exception ? c + "\n" + s : c); }
    /// <summary>
    /// Matches any line logged since this test started, including lines from before the step being
    /// checked. A notice that repeats within one test can't be told apart this way (see Rejoined).
    /// </summary>
    bool Said(string part) { lock (log) return log.Any(l => l.Contains(part)); }

    // A player is online for friends and whispers once its PlayerFriendManager has registered (RoutineInitializeServer).
    PlayerStats Online(string row = null, bool newClient = false, string user = null)
    {
        var p = game.Login(row: row, newClient: newClient, user: user);
        Assert.True(GameHost.RunUntil(() => PlayerFriendManager.FindOnlinePlayer(p.playerName.Value) != null), "online " + p.playerName.Value);
        return p;
    }

    /// <summary>
    /// Reads the saved row, not the synced value, so callers wrap it in RunUntil to wait for the
    /// save. The cast assumes the value fits in an int.
    /// </summary>
    static int Col(string col, PlayerStats p) => (int)TestGame.Scalar("SELECT " + col + " FROM accounts WHERE username = @u", p.accountUsername);

    [Fact]
    public void ChatAreaWorldAndWhisper()
    {
        var a = Online(row: "diamonds = 7");
        var b = Online(newClient: true);
        var ui = ChatUIManager.Instance;
        var bubble = a.GetComponentInChildren<PlayerChatBubble>(true);

        TestGame.Act(a);
        ui.chatInputField.text = "xin chao ca nha";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal("xin chao ca nha", bubble.bubbleText.text);

        // Whisper to b: both get it; to someone offline: a notice.
        ui.chatInputField.text = "/w " + b.playerName.Value + " bi mat";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal("bi mat", b.GetComponent<PlayerFriendManager>().privateChats[a.playerName.Value].Last().message);
        Assert.True(Said("Bạn nhận được tin nhắn từ " + a.playerName.Value), "b is told");

        // World chat: 5 diamonds, banner on the clients; refused once below 5.
        ui.channelSelectBtn.onClick.Invoke();
        ui.chatInputField.text = "mua ban ga";
        ui.sendBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.worldChatText.text.Contains("mua ban ga")), ui.worldChatText.text);
        Assert.True(GameHost.RunUntil(() => Col("diamonds", a) == 2));
        ui.chatInputField.text = "lan nua";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Said("Bạn không đủ Kim cương để chat Thế giới"));
        Assert.Equal(2, a.diamonds.Value);
    }

    /// <summary>
    /// GetField returns null for a missing or renamed field. A rename therefore shows up here as a
    /// NullReferenceException at run time, not as a compile error.
    /// </summary>
    static T F<T>(object o, string field) =>
        (T)o.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(o);

    // Fam commands have a 0.25 s cooldown per player: each one runs its own frames.
    static void Fam(PlayerStats p, Action<PlayerFam> cmd) { TestGame.Act(p); cmd(p.GetComponent<PlayerFam>()); GameHost.Frame(10); }

    [Fact]
    public void FamCreateApplyAcceptDonateKickDisband()
    {
        // The leader logs in last: its client is the one whose panel (PlayerFam.Local) is on screen.
        var b = game.Login(row: "diamonds = 10, coins = 20000");
        var c = game.Login(row: "diamonds = 10", newClient: true);
        var a = game.Login(row: "diamonds = 999, coins = 50000", newClient: true);
        string name = "Fam" + TestGame.NewId().Substring(0, 6);
        var fa = a.GetComponent<PlayerFam>(); var fb = b.GetComponent<PlayerFam>();
        // The arguments read as day, month, year, hour, minute; -1 leaves that field as it is. The
        // 12h draw later keeps day 10 this way.
        global::TimeManager.Instance.AdminSetTime(5, -1, -1, 8, 0); // not a football match day (those lock kicks and disbanding)

        // a starts with 999 diamonds, one short of the 1000 a fam costs. With 1500 the fam is
        // created and 500 are left.
        Fam(a, f => f.CmdCreateFam(name, ""));
        Assert.True(Said("Lập fam cần 1000 kim cương!"));
        a.diamonds.Value = 1500;
        Fam(a, f => f.CmdCreateFam(name, ""));
        Assert.Equal(name, fa.famName.Value);
        // Roles here: 2 leader, 1 deputy, 0 member (see the promote and demote steps below).
        Assert.Equal(2, fa.famRole.Value);
        int id = fa.famId.Value;
        Assert.Equal(a.accountUsername, TestGame.Text($"SELECT leader_user FROM fams WHERE fam_id = {id}"));
        Assert.Equal(500, a.diamonds.Value);

        // The leader opens the panel: the Info tab shows the fam.
        TestGame.Act(a);
        FamPanelUI.Instance.Open();
        Assert.True(GameHost.RunUntil(() => F<TMPro.TextMeshProUGUI>(FamPanelUI.Instance, "headerText").text.Contains(name)));

        // b applies (pays the 1 KC fee), a member can't accept; the leader accepts.
        Fam(b, f => f.CmdApply(id));
        // The application fee: 10 − 1 = 9.
        Assert.Equal(9, b.diamonds.Value);
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM fam_applications WHERE fam_id = {id} AND username = @u", b.accountUsername));
        Fam(c, f => f.CmdApply(id));
        Fam(c, f => f.CmdCancelApply(id));
        // Cancelling refunds the fee, so c is back at 10.
        Assert.Equal(10, c.diamonds.Value);
        Fam(a, f => f.CmdAccept(b.accountUsername));
        Assert.Equal(id, fb.famId.Value);
        // b's application is removed on accept, and c's went with the cancel, so none are left.
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fam_applications WHERE fam_id = {id}"));
        Assert.Equal(id, TestGame.Scalar("SELECT fam_id FROM fam_members WHERE username = @u", b.accountUsername));
        Fam(b, f => f.CmdKick(a.accountUsername));
        Assert.True(Said("Chỉ chủ fam hoặc phó fam mới làm được việc này!"));

        // Donations: gold too much refused; 10 000 gold → fund and contribution.
        Fam(b, f => f.CmdDonateGold(30000));
        Assert.True(Said("Bạn không đủ vàng!"));
        Fam(b, f => f.CmdDonateGold(10000));
        // 20 000 − 10 000 = 10 000 left; the 30 000 donation was refused and took nothing.
        Assert.Equal(10000, b.coins.Value);
        // The fund reaches the database after the command, hence the wait.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT dona_gold FROM fams WHERE fam_id = {id}") == 10000));
        Assert.True(fb.contribution.Value > 0);

        // Promote, demote, then kick; the leader can't leave, only disband.
        Fam(a, f => f.CmdPromote(b.accountUsername));
        Assert.Equal(1, fb.famRole.Value);
        Fam(a, f => f.CmdDemote(b.accountUsername));
        Assert.Equal(0, fb.famRole.Value);
        Fam(a, f => f.CmdKick(b.accountUsername));
        Assert.Equal(0, fb.famId.Value);
        Assert.Equal(0, TestGame.Scalar("SELECT COUNT(*) FROM fam_members WHERE username = @u", b.accountUsername));
        Fam(a, f => f.CmdLeave());
        Assert.True(Said("Chủ fam phải chuyển quyền"));
        Fam(a, f => f.CmdDisband());
        Assert.Equal(0, fa.famId.Value);
        // Disbanding deletes the fam's row itself, not only the members.
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fams WHERE fam_id = {id}"));
    }

    [Fact]
    public void BugReportSubmitListAdminReplyDelete()
    {
        var a = game.Login();
        var ui = BugReportUI.Instance;
        // The panel's buttons are left out: their listeners are gone by the time the host runs (see the report); the panel shows the answers.
        a.GetComponent<BugReportManager>().CmdSubmitBugReport("Loi ga", "Con ga bien mat");
        // status 0 is pending. The row lands after the command returns, hence the wait.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM bug_reports WHERE username = @u AND status = 0", a.accountUsername) == 1));
        Assert.True(GameHost.RunUntil(() => F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text.Contains("Gửi báo cáo thành công")));
        long id = TestGame.Scalar("SELECT id FROM bug_reports WHERE username = @u", a.accountUsername);
        var showList = typeof(BugReportUI).GetMethod("ShowListView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // ShowListView is private, so it is called by reflection before the reports are loaded.
        showList.Invoke(ui, null);
        a.GetComponent<BugReportManager>().CmdLoadMyReports();
        GameHost.Frame(2);
        Assert.Equal(1, F<int>(ui, "_loadedCount"));

        // A pending report can't be deleted; five pending refuse a sixth.
        a.GetComponent<BugReportManager>().CmdDeleteReport((int)id);
        GameHost.Frame(3);
        Assert.Contains("Chỉ xoá được báo cáo ADMIN ĐÃ TRẢ LỜI", F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text);
        // These rows take the status column's default, which has to count as pending. With the
        // first report that makes five, and the sixth is refused.
        for (int i = 0; i < 4; i++) TestGame.Sql("INSERT INTO bug_reports (username, char_name, title, content) VALUES (@u, 'x', 't', 'c')", a.accountUsername);
        a.GetComponent<BugReportManager>().CmdSubmitBugReport("Them", "nua");
        GameHost.Frame(3);
        Assert.Contains("Bạn đang có 5 báo cáo chờ xử lý", F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text);

        // A non-admin's reply does nothing; the admin replies, then the player deletes the answered report.
        a.GetComponent<BugReportManager>().CmdAdminReply((int)id, "khong");
        GameHost.Frame(3);
        // NULL: the non-admin's reply was not stored at all.
        Assert.Null(TestGame.Text($"SELECT admin_reply FROM bug_reports WHERE id = {id}"));
        var admin = game.Login(row: "is_admin = 1", newClient: true);
        var bm = admin.GetComponent<BugReportManager>();
        bm.CmdHoiQuyenAdmin();
        GameHost.Frame(3);
        Assert.True(F<bool>(ui, "laAdmin"));
        // The admin's tab shows the list, then its pending rows (the tab buttons lose their listeners in the host: see the report).
        showList.Invoke(ui, null);
        bm.CmdAdminLoadPending();
        GameHost.Frame(3);
        // At least five: a's five pending reports plus any other pending rows in the database.
        Assert.True(F<int>(ui, "_loadedCount") >= 5);
        bm.CmdAdminReply((int)id, "Da sua");
        GameHost.Frame(3);
        Assert.Equal("Da sua", TestGame.Text($"SELECT admin_reply FROM bug_reports WHERE id = {id}"));
        TestGame.Act(a);
        a.GetComponent<BugReportManager>().CmdDeleteReport((int)id);
        GameHost.Frame(3);
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM bug_reports WHERE id = {id}"));
    }

    [Fact]
    public void FunActionOnANearbyPlayer()
    {
        var b = Online();
        // 17 000 coins pay for three actions at 5 000 each: 12 000, 7 000, 2 000 left.
        var a = Online(row: "coins = 17000", newClient: true); // a's client is the one on screen (PlayerStats.Instance)
        string nb = b.playerName.Value;
        var chon = typeof(HanhDongVuiUI).GetMethod("Chon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        void Bam(HanhDongVui loai) { HanhDongVuiUI.Mo(nb); chon.Invoke(UnityEngine.Object.FindFirstObjectByType<HanhDongVuiUI>(), new object[] { loai }); GameHost.Frame(2); }

        Bam(HanhDongVui.ThaLike);
        Assert.Equal("Thả like cho " + nb + "!", a.GetComponentInChildren<PlayerChatBubble>(true).bubbleText.text);
        Assert.Equal(12000, a.coins.Value);
        Bam(HanhDongVui.CaChua);
        // A second action within 3 s is refused and costs nothing.
        Assert.True(Said("Chờ 3 giây nữa nhé."));
        // 4 * 30 frames, about 4 s, clears the 3 s wait.
        GameHost.Frame(4 * 30);
        Bam(HanhDongVui.CaChua);
        Assert.Equal(7000, a.coins.Value);
        GameHost.Frame(4 * 30);
        Bam(HanhDongVui.CaChua);
        // The same tease on the same player is refused again; the coins stay at 7 000.
        Assert.True(Said("Vừa trêu " + nb + " rồi"));
        // Sent right after a refusal. The refusal didn't restart the 3 s wait, or this would be
        // refused too.
        Bam(HanhDongVui.HoanHo);
        Assert.Equal(2000, a.coins.Value);
        // The synced value changes first and the row follows, hence the wait.
        Assert.True(GameHost.RunUntil(() => Col("coins", a) == 2000));
        // Below the price the panel refuses before asking the server.
        GameHost.Frame(4 * 30);
        Bam(HanhDongVui.HoanHo);
        Assert.True(Said("Không đủ xu! Cần 5,000 xu."));
        Assert.Equal(2000, a.coins.Value);
    }

    [Fact]
    public void ViewAnotherPlayersInfo()
    {
        var b = game.Login();
        var a = game.Login(newClient: true);
        Tap(b, "ThongTin");   // b's character tapped, then Thông tin
        Assert.True(GameHost.RunUntil(() => PlayerInfoPanelUI.Instance.titleText.text.Contains(b.playerName.Value)), PlayerInfoPanelUI.Instance.titleText.text);
        Assert.True(PlayerInfoPanelUI.Instance.panel.activeSelf);
    }

    /// <summary>
    /// Each player is put at its own offset from Ông Tơ's spot (x + dx), so two players don't stand
    /// on one point.
    /// </summary>
    static void ToOngTo(PlayerStats p, float dx)
    {
        p.GetComponent<PlayerTeleport>().ServerTeleportTo("DatKyNiem", Scenes.OngTo + new Vector3(dx, 0f, 0f));
        // The move takes frames; the scene name shows that it finished.
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "DatKyNiem"), "in Đất Kỷ Niệm");
    }

    [Fact]
    public void MarriageBuyRingProposeAccept()
    {
        var b = Online(row: "gender = 1");
        // The ring at index 0, Nhẫn Bạc, costs 200 000 here: 250 000 leaves 50 000.
        var a = Online(row: "coins = 250000", newClient: true);
        string na = a.playerName.Value, nb = b.playerName.Value;

        // The first call comes from where a logged in and is refused as too far from Ông Tơ.
        a.CmdKdMuaNhan(0);
        GameHost.Frame(2);
        Assert.True(Said("Lại gần Ông Tơ"));
        ToOngTo(a, 1f); ToOngTo(b, 2f);
        GameHost.Frame(31); // marriage calls: one a second
        TestGame.Act(a);
        a.CmdKdMuaNhan(0);
        GameHost.Frame(2);
        Assert.Equal(50000, a.coins.Value);
        Assert.Equal(1, a.ServerCountItem("Nhẫn Bạc"));

        // Propose: b is asked (the dialog), refuses, the ring stays; asked again, accepts: the ring is used, the couple is saved.
        GameHost.Frame(60);
        a.CmdKdCauHon(nb, 1, 0);
        GameHost.Frame(2);
        Assert.True(Said("Đã ngỏ lời với " + nb));
        TestGame.Act(b);
        b.CmdKdTraLoi(false);
        GameHost.Frame(2);
        Assert.True(Said(nb + " đã từ chối"));
        // A refused proposal leaves the ring with a.
        Assert.Equal(1, a.ServerCountItem("Nhẫn Bạc"));
        GameHost.Frame(60);
        TestGame.Act(a);
        a.CmdKdCauHon(nb, 1, 0);
        GameHost.Frame(2);
        TestGame.Act(b);
        b.CmdKdTraLoi(true);
        GameHost.Frame(3);
        // Once the proposal is accepted, the ring is used up.
        Assert.Equal(0, a.ServerCountItem("Nhẫn Bạc"));
        Assert.Equal(nb, a.kdNguoiAy.Value);
        Assert.Equal(na, b.kdNguoiAy.Value);
        Assert.Equal(1, TestGame.Scalar("SELECT COUNT(*) FROM ket_duyen WHERE (tk_a = @u OR tk_b = @u)", a.accountUsername));
    }

    [Fact]
    public void FamFootballRegistrationOpensOnDay10AndDrawsAtNoon()
    {
        var tm = global::TimeManager.Instance;
        Assert.True(GameHost.RunUntil(() => FootballManager.Instance.IsLoaded), "the tournament clock is listened to");
        tm.AdminSetTime(5, -1, -1, 8, 0);
        var a = game.Login(row: "diamonds = 1000");
        Fam(a, f => f.CmdCreateFam("Bong" + TestGame.NewId().Substring(0, 6), ""));
        int id = a.GetComponent<PlayerFam>().famId.Value;
        Assert.True(id > 0);
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername }));
        Assert.True(Said("Hôm nay không có giải đá bóng"));

        // Day 10 opens registration (a fresh tournament for the date); the leader registers a squad, withdraws, registers again.
        string date = $"day = 10 AND month = {tm.currentMonth.Value} AND year = {tm.currentYear.Value}";
        // On a database where fb_teams doesn't exist yet, both deletes are skipped.
        if (TestGame.Scalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'fb_teams'") == 1)
        {
            // Teams are deleted first, because their subquery finds the tournaments that the next
            // line deletes.
            TestGame.Sql($"DELETE FROM fb_teams WHERE tour_id IN (SELECT tour_id FROM fb_tournaments WHERE {date})");
            TestGame.Sql($"DELETE FROM fb_tournaments WHERE {date}");
        }
        // Day 10 with no tournament row for the date makes a fresh one, in state 0 (open).
        tm.AdminSetTime(10, -1, -1, 8, 0);
        GameHost.Frame(2);
        long tour = TestGame.Scalar($"SELECT tour_id FROM fb_tournaments WHERE {date} AND state = 0");
        Assert.True(tour > 0);
        // The made-up account is not a member and is dropped, so the squad counts 1.
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername, "khongphai" + TestGame.NewId() }));
        Assert.True(Said("Đã đăng ký đội hình 1 người cho giải đá bóng!"));
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM fb_teams WHERE tour_id = {tour} AND fam_id = {id}"));
        Fam(a, f => f.CmdFbUnregister());
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fb_teams WHERE tour_id = {tour}"));
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername }));

        // At 12h the draw closes registration: one team alone cancels the tournament.
        tm.AdminSetTime(-1, -1, -1, 12, 0);
        GameHost.Frame(2);
        // States seen in these tests: 0 open, 1 drawn, 2 finished, 3 cancelled (one team alone).
        Assert.Equal(3, TestGame.Scalar($"SELECT state FROM fb_tournaments WHERE tour_id = {tour}"));
        Fam(a, f => f.CmdFbUnregister());
        Assert.True(Said("Đã bốc thăm xong, không rút được nữa!"));
        // Back to day 5, away from the match days that lock kicks and disbanding, for the tests
        // that follow.
        tm.AdminSetTime(5, -1, -1, 8, 0);
    }

    [Fact]
    public void FriendsSeeEachOtherLogInAndOut()
    {
        string ia = TestGame.NewId(), ib = TestGame.NewId(), na = "Tn" + ia, nb = "Tn" + ib;
        // status 1 makes them friends from the start. The names follow "Tn" + id and the accounts
        // "t" + id.
        TestGame.Sql($"INSERT INTO friendships (player1_name, player2_name, status) VALUES ('{na}', '{nb}', 1)");
        // a logs in alone, so its list first shows nb offline and then has to update when b
        // arrives.
        var a = Online(user: "t" + ia);
        a.GetComponent<PlayerFriendManager>().CmdRequestFriendList();
        GameHost.Frame(2);
        var list = SocialUIManager.Instance.friendsText;
        // Grey dot: nb is offline.
        Assert.Equal("<color=#808080>●</color> " + nb + "\n", list.text);

        var b = Online(user: "t" + ib, newClient: true);
        Assert.Contains(na, b.GetComponent<PlayerFriendManager>().friendsList);
        // Green dot: nb is online.
        Assert.True(GameHost.RunUntil(() => list.text == "<color=#7CFF9A>●</color> " + nb + "\n"), "a sees " + nb + " online: " + list.text);

        FishNet.InstanceFinder.ClientManager.StopConnection(b.Owner);
        GameHost.Frame(3);
        Assert.Equal("<color=#808080>●</color> " + nb + "\n", list.text);
        Assert.Null(PlayerFriendManager.FindOnlinePlayer(nb));
    }

    [Fact]
    public void ChatCommandFullIsAdminOnly()
    {
        var p = game.Login();
        var ui = ChatUIManager.Instance;
        ui.chatInputField.text = "full";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(2);
        // For a non-admin, "full" is ordinary chat and shows in the bubble.
        Assert.Equal("full", p.GetComponentInChildren<PlayerChatBubble>(true).bubbleText.text);

        // The player logs out (the screen's chat finds the first local player), the admin logs in on a client of its own.
        FishNet.InstanceFinder.ClientManager.StopConnection(p.Owner);
        var admin = game.Login(row: "is_admin = 1", newClient: true);
        ui.chatInputField.text = "full";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(2);
        Assert.True(admin.syncAoCauVong.Value);
        // achievement_data can still be NULL before the save; ?? "" keeps Contains from throwing.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT achievement_data FROM accounts WHERE username = @u", admin.accountUsername) ?? "").Contains("\"coAoCauVong\":true")));
    }

    [Fact]
    public void ChatEmojiFromThePicker()
    {
        var a = game.Login();
        var ui = ChatUIManager.Instance;
        F<UnityEngine.UI.Button>(ui, "emojiToggleBtn").onClick.Invoke();
        var picker = F<GameObject>(ui, "emojiPickerPanel");
        Assert.True(picker.activeSelf);
        // First throws if the picker has no button named Emoji_2.
        picker.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Emoji_2").onClick.Invoke();
        GameHost.Frame(3);
        Assert.False(picker.activeSelf);
        var bubble = a.GetComponentInChildren<PlayerChatBubble>(true);
        Assert.Equal("tim_bong", F<UnityEngine.UI.Image>(bubble, "emojiImage").sprite.name);
    }

    [Fact]
    public void ChatHistoryIsClearedAtLogout()
    {
        var a = Online();
        var b = Online(newClient: true);
        var ui = ChatUIManager.Instance;   // the chat speaks for the first local player: a
        ui.chatInputField.text = "/w " + b.playerName.Value + " hen mai nhe";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(3);
        var fa = a.GetComponent<PlayerFriendManager>();
        Assert.Equal("hen mai nhe", fa.privateChats[a.playerName.Value].Last().message);
        UnityEngine.Object.FindFirstObjectByType<SettingsUIManager>().btnLogout.onClick.Invoke();
        // Checked with no frame run: the history is cleared inside the logout click itself.
        Assert.Empty(fa.privateChats);
    }

    /// <summary>
    /// Inactive children are included, so text in hidden rows counts too. The texts are joined with
    /// | so separate texts don't run together.
    /// </summary>
    static string Texts(Component root) => string.Join("|", root.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text));

    [Fact]
    public void FamFeeNoticeIconRejectTransferLeaveAndBoards()
    {
        var b = game.Login(row: "diamonds = 20");
        // 1600 covers the 1000 for creation and the 500 for the icon change: 100 left.
        var a = game.Login(row: "diamonds = 1600", newClient: true);
        string name = "Fm" + TestGame.NewId().Substring(0, 6);
        var fa = a.GetComponent<PlayerFam>(); var fb = b.GetComponent<PlayerFam>();
        global::TimeManager.Instance.AdminSetTime(5, -1, -1, 8, 0);

        // Created with the icon picked: every client's banner announces it (a system announcement), the nameplate shows it.
        Fam(a, f => f.CmdCreateFam(name, "trau"));
        int id = fa.famId.Value;
        Assert.Equal("trau", fa.famIcon.Value);
        Assert.True(Said("Fam [" + name + "] vừa được"));   // in the clients' banner queue
        var plate = a.GetComponent<FamNameplateUI>();
        Assert.Equal(name, F<TMPro.TextMeshProUGUI>(plate, "_famText").text);
        Assert.Equal("trau", F<UnityEngine.UI.Image>(plate, "_iconImage").sprite.name);

        // Fee and notice; b finds the fam with its fee, applies, is rejected and refunded, applies again and is taken.
        Fam(a, f => f.CmdSetJoinFee(3));
        Fam(a, f => f.CmdSetNotice("Hop fam toi nay"));
        Assert.True(GameHost.RunUntil(() => TestGame.Text($"SELECT notice FROM fams WHERE fam_id = {id}") == "Hop fam toi nay"));
        Assert.Equal(3, TestGame.Scalar($"SELECT join_fee FROM fams WHERE fam_id = {id}"));
        Fam(b, f => f.CmdBrowse(name));
        Assert.Contains("3 KC", Texts(F<Transform>(FamPanelUI.Instance, "browseContent")));
        Fam(b, f => f.CmdApply(id));
        // Fee 3: 20 − 3 = 17; the rejection then refunds b back to 20.
        Assert.Equal(17, b.diamonds.Value);
        Fam(a, f => f.CmdReject(b.accountUsername));
        Assert.Equal(20, b.diamonds.Value);
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fam_applications WHERE fam_id = {id}"));
        Fam(b, f => f.CmdApply(id));
        Fam(a, f => f.CmdAccept(b.accountUsername));

        // The icon: the same one refused, another costs the leader 500 KC and reaches the members. b donates KC.
        Fam(a, f => f.CmdChangeIcon("trau"));
        Assert.True(Said("Fam đang dùng đúng icon này rồi!"));
        Fam(a, f => f.CmdChangeIcon("ga"));
        Assert.Equal(100, a.diamonds.Value);
        Assert.Equal("ga", fb.famIcon.Value);
        Fam(b, f => f.CmdDonateDiamond(5));   // the fund holds b's 3 KC fee too
        // The fund holds b's 3 KC fee plus the 5 KC donation: 8.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT dona_diamond FROM fams WHERE fam_id = {id}") == 8));
        // The 5 KC donation gave a contribution of 10.
        Assert.Equal(10L, fb.contribution.Value);

        // A new fam can't raise its cap (level 10 needed) nor pay out an empty farm fund.
        Fam(a, f => f.CmdUpgradeCap());
        Assert.True(Said("Fam phải đạt cấp 10 mới nâng được sức chứa"));
        Fam(a, f => f.CmdDistribute(b.accountUsername, 100, 0));
        Assert.True(Said("Quỹ Nông Trại chỉ còn 0 vàng!"));

        // The leaderboard in the main house: the first row is the fam with the most XP.
        var board = UnityEngine.Object.FindFirstObjectByType<FamLeaderboardBoard>();
        // a is placed on the board first, so the click comes from up close.
        a.transform.position = board.transform.position;
        PlayerLoopStandIn.SendMessage(board.gameObject, "OnMouseDown");
        GameHost.Frame(3);
        // Ties on XP go to the fam created first, the order the board is expected to show.
        string top = TestGame.Text("SELECT fam_name FROM fams ORDER BY guild_xp DESC, created_time LIMIT 1");
        Assert.Contains(top, Texts(F<GameObject>(FamPanelUI.Instance, "lbRoot").transform));

        // Leadership passes to b; a leaves.
        Fam(a, f => f.CmdTransfer(b.accountUsername));
        Assert.Equal(2, fb.famRole.Value);
        Assert.Equal(b.accountUsername, TestGame.Text($"SELECT leader_user FROM fams WHERE fam_id = {id}"));
        // Once leadership has passed, leaving is allowed.
        Fam(a, f => f.CmdLeave());
        Assert.Equal(0, fa.famId.Value);
        Assert.Equal(0, TestGame.Scalar("SELECT COUNT(*) FROM fam_members WHERE username = @u", a.accountUsername));
    }

    [Fact]
    public void MarriageCoupleAtLoginTugTeleportHoldHandsTitleBreakUp()
    {
        string ia = TestGame.NewId(), ib = TestGame.NewId(), na = "Tn" + ia, nb = "Tn" + ib;
        // a is online before the couple's row exists, so a learns of b only through b's login, not
        // through its own.
        var a = Online(user: "t" + ia);
        // A couple together for 40 days (a milestone past teleport and the title); the thread is read at login.
        TestGame.Sql($"INSERT INTO ket_duyen (tk_a, tk_b, ten_a, ten_b, loai, ngay_ket, ngay_ben_nhau) VALUES ('t{ia}', 't{ib}', '{na}', '{nb}', 1, NOW() - INTERVAL 40 DAY, 40)");
        var b = Online(user: "t" + ib, newClient: true);
        Assert.Equal(na, b.kdNguoiAy.Value);
        // a's side is set by b's arrival, hence the wait.
        Assert.True(GameHost.RunUntil(() => a.kdNguoiAy.Value == nb && a.kdNguoiAyOnline.Value), "a sees b");

        // b is away in Đất Kỷ Niệm (past the couples' board): a tugs the thread (b is told), then teleports to b.
        ToOngTo(b, 10f);
        TestGame.Act(a);
        a.CmdKdGiatChi();
        GameHost.Frame(2);
        Assert.True(Said(na + " vừa giật nhẹ sợi chỉ của hai bạn."));
        a.CmdKdDichChuyen();
        Assert.True(GameHost.RunUntil(() => a.gameObject.scene.name == "DatKyNiem"), "a with b");

        // Hand in hand: a invites, b agrees and follows; a lets go.
        GameHost.Frame(10);
        a.CmdKdHanhDong(1);
        GameHost.Frame(2);
        Assert.True(Said("Đã mời " + nb));
        TestGame.Act(b);
        b.CmdKdTraLoiDiCung(true);
        GameHost.Frame(2);
        Assert.Equal(na, b.kdTheoSau.Value);
        TestGame.Act(a);
        a.CmdKdBuongTay();
        GameHost.Frame(2);
        // An empty string: b no longer follows anyone.
        Assert.Equal("", b.kdTheoSau.Value);

        // The couple title; then both agree to part: the thread is cut and saved so.
        a.CmdKdDeoDanhHieu(true);
        GameHost.Frame(2);
        Assert.True(a.kdDeoDanhHieu.Value);
        // a's call alone doesn't cut the thread; the notice says it waits for nb.
        a.CmdKdChiaTay(0);
        GameHost.Frame(2);
        Assert.True(Said("Đã gửi lời, chờ " + nb));
        TestGame.Act(b);
        b.CmdKdChiaTay(3);
        GameHost.Frame(3);
        Assert.Equal("", a.kdNguoiAy.Value);
        // Cutting the thread also takes off the couple title.
        Assert.False(a.kdDeoDanhHieu.Value);
        // trang_thai 0: the row is kept, marked as cut.
        Assert.Equal(0, TestGame.Scalar("SELECT trang_thai FROM ket_duyen WHERE tk_a = @u", "t" + ia));
    }

    [Fact]
    public void MarriageRequestToPartComesDueWhileTheCoupleIsOnline()
    {
        string ia = TestGame.NewId(), ib = TestGame.NewId(), na = "Tn" + ia, nb = "Tn" + ib;
        var a = Online(user: "t" + ia);
        // a asked to part three days ago, less a few seconds: the thread is still tied at login and is cut by the minute tick.
        TestGame.Sql($"INSERT INTO ket_duyen (tk_a, tk_b, ten_a, ten_b, loai, ngay_ket, ngay_ben_nhau, xin_chia_tay, ngay_xin) VALUES ('t{ia}', 't{ib}', '{na}', '{nb}', 1, NOW() - INTERVAL 40 DAY, 40, 't{ia}', NOW() - INTERVAL 3 DAY + INTERVAL 8 SECOND)");
        var b = Online(user: "t" + ib, newClient: true);
        Assert.Equal(na, b.kdNguoiAy.Value);
        // Real time has to pass for NOW() to reach the due point; no frames run while sleeping.
        System.Threading.Thread.Sleep(8000);

        // 61 s covers one full minute tick after the request comes due.
        Assert.True(GameHost.RunUntil(() => b.kdNguoiAy.Value == "", 61f), "the thread is cut");
        Assert.Equal(0, TestGame.Scalar("SELECT trang_thai FROM ket_duyen WHERE tk_a = @u", "t" + ia));
        // The cut runs inside the tick's pass over the couples. An exception about a modified
        // collection, logged from it, fails the test.
        Assert.False(Said("Collection was modified"));
    }

    /// <summary>
    /// Same as F, but for static fields; a missing field fails the same way.
    /// </summary>
    static object Static(Type t, string field) =>
        t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).GetValue(null);

    [Fact]
    public void MarriageOngToPanelAndTheCouplesBoards()
    {
        string ia = TestGame.NewId(), ib = TestGame.NewId(), na = "Tn" + ia, nb = "Tn" + ib;
        // 1000 days more than any couple in the table, so this couple is first on the board.
        long ngay = TestGame.Scalar("SELECT IFNULL(MAX(ngay_ben_nhau), 0) FROM ket_duyen") + 1000;   // the longest couple
        TestGame.Sql($"INSERT INTO ket_duyen (tk_a, tk_b, ten_a, ten_b, loai, ngay_ket, ngay_ben_nhau) VALUES ('t{ia}', 't{ib}', '{na}', '{nb}', 1, NOW() - INTERVAL {ngay} DAY, {ngay})");
        var b = Online(user: "t" + ib);
        var a = Online(user: "t" + ia, newClient: true); // a's client is the one on screen

        // "To the plaza": a is taken to the couples' board, which shows the couple first.
        a.CmdKdDenRaldavexTruong();
        Assert.True(GameHost.RunUntil(() => a.gameObject.scene.name == "DatKyNiem"), "in the plaza");
        var bang = UnityEngine.Object.FindFirstObjectByType<BangDuyenRaldavexTruong>();
        Assert.True(GameHost.RunUntil(() => bang.chu.text.Contains("1. " + na + " ♥ " + nb), 100f), bang.chu.text);   // the server keeps the board a minute

        // Ông Tơ, clicked up close: his tab opens with the couple's info.
        GameHost.Frame(31);   // marriage calls: one a second
        PlayerLoopStandIn.SendMessage(NPC_OngTo.TimTheoTenScene("DatKyNiem").gameObject, "OnMouseDown");
        GameHost.Frame(3);
        var ui = (KetDuyenUI)Static(typeof(KetDuyenUI), "may");
        var tt = F<KdThongTin>(ui, "tt");
        Assert.Equal(nb, tt.nguoiAy);
        Assert.True(tt.nguoiAyOnline);
        // At least ngay: the count may have gone up by the time it is read.
        Assert.True(tt.ngay >= ngay);

        // The panel's Bảng Duyên tab: the couples together longest, a's on top.
        GameHost.Frame(31);
        typeof(KetDuyenUI).GetMethod("ChonTab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, new object[] { 2 });
        GameHost.Frame(3);
        var lb = F<GameObject>(Static(typeof(BangTalnetixDanhUI), "inst"), "goc");
        Assert.True(lb.activeSelf);
        Assert.Contains(na, Texts(lb.transform));
    }

    [Fact]
    public void BugReportThroughThePanel()
    {
        var a = game.Login();
        var ui = BugReportUI.Instance;
        var feedback = F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText");
        GameObject.Find("NutBaoLoi").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(F<GameObject>(ui, "mainPanel").activeSelf);

        // Empty fields are refused; filled ones are sent.
        F<UnityEngine.UI.Button>(ui, "sendBtn").onClick.Invoke();
        Assert.Contains("Vui lòng nhập đầy đủ", feedback.text);
        F<TMPro.TMP_InputField>(ui, "titleInput").text = "Ga bay mat";
        F<TMPro.TMP_InputField>(ui, "contentInput").text = "Con ga bay qua hang rao";
        F<UnityEngine.UI.Button>(ui, "sendBtn").onClick.Invoke();
        Assert.Contains("Đã gửi báo cáo", feedback.text);
        long id = 0;
        // The assignment inside the lambda keeps the id once the row appears.
        Assert.True(GameHost.RunUntil(() => (id = TestGame.Scalar("SELECT id FROM bug_reports WHERE username = @u", a.accountUsername)) > 0), "saved");

        // My list: the report's row opens its detail, not answered yet.
        void Xem(long rid) => F<Transform>(ui, "listContainer").Find("ReportItem_" + rid).GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
        F<UnityEngine.UI.Button>(ui, "tabListBtn").onClick.Invoke();
        GameHost.Frame(3);
        Xem(id);
        Assert.Equal("Ga bay mat", F<TMPro.TextMeshProUGUI>(ui, "detailTitleTxt").text);
        Assert.Contains("Chưa có phản hồi", F<TMPro.TextMeshProUGUI>(ui, "detailAdminReplyTxt").text);

        // The admin opens the panel: its pending tab lists the report (the oldest first: earlier runs' are set answered), the detail takes the reply.
        TestGame.Sql($"UPDATE bug_reports SET status = 1 WHERE status = 0 AND id < {id}");
        game.Login(row: "is_admin = 1", newClient: true);
        var nut = GameObject.Find("NutBaoLoi").GetComponent<UnityEngine.UI.Button>();
        nut.onClick.Invoke();
        nut.onClick.Invoke();
        GameHost.Frame(3);
        var tabAdmin = F<UnityEngine.UI.Button>(ui, "tabAdminBtn");
        Assert.True(tabAdmin.gameObject.activeSelf);
        tabAdmin.onClick.Invoke();
        GameHost.Frame(3);
        Xem(id);
        F<TMPro.TMP_InputField>(ui, "adminReplyInput").text = "Da sua roi";
        F<UnityEngine.UI.Button>(ui, "adminReplyBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => TestGame.Text($"SELECT admin_reply FROM bug_reports WHERE id = {id}") == "Da sua roi"));
    }

    [Fact]
    public void FamFootballDrawAdminRoundPrizesAndTheFundPaidOut()
    {
        var tm = global::TimeManager.Instance;
        Assert.True(GameHost.RunUntil(() => FootballManager.Instance.IsLoaded), "the tournament clock is listened to");
        tm.AdminSetTime(5, -1, -1, 8, 0);
        var b = game.Login(row: "diamonds = 1000");
        // a is an admin, which the round's button and the simulate call need.
        var a = game.Login(row: "diamonds = 1000, is_admin = 1", newClient: true);   // a's panel is on screen
        Fam(a, f => f.CmdCreateFam("Bo" + TestGame.NewId().Substring(0, 6), ""));
        Fam(b, f => f.CmdCreateFam("Bo" + TestGame.NewId().Substring(0, 6), ""));
        int fa = a.GetComponent<PlayerFam>().famId.Value, fb = b.GetComponent<PlayerFam>().famId.Value;

        // Day 10: a fresh tournament; both fams register a squad. At 12h the bracket is drawn: one match, announced to all.
        string date = $"day = 10 AND month = {tm.currentMonth.Value} AND year = {tm.currentYear.Value}";
        TestGame.Sql($"DELETE FROM fb_tournaments WHERE {date}");
        tm.AdminSetTime(10, -1, -1, 8, 0);
        GameHost.Frame(2);
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername }));
        Fam(b, f => f.CmdFbRegister(new[] { b.accountUsername }));
        long tour = TestGame.Scalar($"SELECT tour_id FROM fb_tournaments WHERE {date} AND state = 0");
        tm.AdminSetTime(-1, -1, -1, 12, 0);
        GameHost.Frame(2);
        // 1 means drawn; two fams make a single match.
        Assert.Equal(1, TestGame.Scalar($"SELECT state FROM fb_tournaments WHERE tour_id = {tour}"));
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM fb_matches WHERE tour_id = {tour}"));
        Assert.True(Said("ĐÃ BỐC THĂM! 2 fam"));   // the clients' banner queue has it

        // The Football tab shows the fixture and, to the admin, the round's button; b is refused the admin call.
        Fam(b, f => f.CmdFbAdminSimulate());
        Assert.True(Said("Lệnh này chỉ dành cho quản trị viên."));
        TestGame.Act(a);
        var ui = FamPanelUI.Instance;
        ui.Open();
        var tab = typeof(FamPanelUI).GetNestedType("Tab", System.Reflection.BindingFlags.NonPublic);
        // Tab is a private nested enum, so its value is parsed by name.
        typeof(FamPanelUI).GetMethod("SwitchTab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, new[] { Enum.Parse(tab, "Football") });
        GameHost.Frame(10);
        var list = F<RectTransform>(ui, "listContent");
        Assert.Contains("LỊCH THI ĐẤU", Texts(list));
        list.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(x => Texts(x).Contains("Xử vòng")).onClick.Invoke();
        // The button asks for confirmation; DialogOk stands in for pressing OK.
        typeof(FamPanelUI).GetMethod("DialogOk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, null);
        GameHost.Frame(10);

        // The only match decides the tournament: the champion fam's farm fund gets 1.5 M gold, and its leader pays some out.
        Assert.Equal(2, TestGame.Scalar($"SELECT state FROM fb_tournaments WHERE tour_id = {tour}"));
        long champ = TestGame.Scalar($"SELECT champion_fam FROM fb_tournaments WHERE tour_id = {tour}");
        Assert.Contains(champ, new long[] { fa, fb });
        Assert.True(Said("VÔ ĐỊCH giải đá bóng!"));
        // A new fam's farm fund starts empty, so the prize alone makes it 1 500 000.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT farm_gold FROM fams WHERE fam_id = {champ}") == 1500000));
        var leader = champ == fa ? a : b;
        int coins = leader.coins.Value;
        Fam(leader, f => f.CmdDistribute(leader.accountUsername, 1000, 0));
        Assert.Equal(coins + 1000, leader.coins.Value);
        // 1 500 000 − 1000 paid out.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT farm_gold FROM fams WHERE fam_id = {champ}") == 1499000));
        tm.AdminSetTime(5, -1, -1, 8, 0);
    }

    // A couple (the names are "Tn" + id, the accounts "t" + id) together for `ngay` days, read at login.
    static (string na, string nb) Couple(int ngay)
    {
        string ia = TestGame.NewId(), ib = TestGame.NewId();
        TestGame.Sql($"INSERT INTO ket_duyen (tk_a, tk_b, ten_a, ten_b, loai, ngay_ket, ngay_ben_nhau) VALUES ('t{ia}', 't{ib}', 'Tn{ia}', 'Tn{ib}', 1, NOW() - INTERVAL {ngay} DAY, {ngay})");
        return ("Tn" + ia, "Tn" + ib);
    }

    [Fact]
    public void MarriageCeremonyBookedAndHeldBeforeOngTo()
    {
        var (na, nb) = Couple(10);
        // Substring(2) drops "Tn" to get the id back; the account is "t" + id.
        var b = Online(user: "t" + nb.Substring(2));
        // 100 000 coins, short of the 300 000 the ceremony costs.
        var a = Online(row: "coins = 100000", user: "t" + na.Substring(2), newClient: true);
        ToOngTo(a, 1f); ToOngTo(b, 2f);
        GameHost.Frame(31);
        TestGame.Act(a);
        a.CmdKdDatLe(0, false);
        GameHost.Frame(2);
        Assert.True(Said("Không đủ xu! Cần 300,000 xu."));

        // Booked with the 300 000 coins: the small ceremony starts at once and its four steps end it (three minutes).
        a.coins.Value = 300000;
        GameHost.Frame(31);
        a.CmdKdDatLe(0, false);
        GameHost.Frame(2);
        Assert.True(Said("Đã đặt lễ!"));
        // 200 s covers the three minutes of the four steps.
        Assert.True(GameHost.RunUntil(() => a.kdDaLe.Value, 200f), "the ceremony ends");
        Assert.True(b.kdDaLe.Value);
        Assert.Equal(0, a.coins.Value);
        Assert.True(Said(na + " và " + nb + " đã se chỉ trước Ông Tơ"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT da_le FROM ket_duyen WHERE tk_a = @u", "t" + na.Substring(2)) == 1));
    }

    [Fact]
    public void MarriageThatTichFeathersAndTheBridgeVerdict()
    {
        var tm = global::TimeManager.Instance;
        // Saved so that the finally block can put the month back.
        int thang = tm.currentMonth.Value;
        tm.AdminSetTime(3, 7, -1, 8, 0);   // Thất Tịch: the 1st to the 7th of the 7th month
        try
        {
            var (na, nb) = Couple(10);
            var b = Online(user: "t" + nb.Substring(2));
            var a = Online(user: "t" + na.Substring(2), newClient: true);
            // The progress before this test's feather; other couples may already have added to
            // this year's row.
            long truoc = TestGame.Scalar($"SELECT IFNULL(MAX(tien_do), 0) FROM that_tich WHERE nam = {tm.currentYear.Value}");

            // A tug gives the bridge a feather; the Ông Tơ panel's info shows the bridge's progress.
            TestGame.Act(a);
            a.CmdKdGiatChi();
            GameHost.Frame(31);
            KetDuyenUI.MoOngTo();
            GameHost.Frame(3);
            var tt = F<KdThongTin>(Static(typeof(KetDuyenUI), "may"), "tt");
            Assert.True(tt.thatTichChay);
            // 1 after this couple's single tug.
            Assert.Equal(1, tt.ttCuaCap);
            Assert.True(tt.ttTienDo >= 1);

            // 19h on the 7th: the verdict, with far fewer feathers than the target — announced, the year's row saved.
            tm.AdminSetTime(7, 7, -1, 19, 0);
            GameHost.Frame(3);
            Assert.True(Said("Năm nay chưa đủ lông bắc Cầu Ô Thước"));
            Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT tien_do FROM that_tich WHERE nam = {tm.currentYear.Value}") > truoc));
        }
        finally { tm.AdminSetTime(5, thang, -1, 8, 0); }
    }

    [Fact]
    public void FamMembershipComesBackAtLogin()
    {
        var a = game.Login(row: "diamonds = 1000");
        string user = a.accountUsername, name = "Lg" + TestGame.NewId().Substring(0, 6);
        Fam(a, f => f.CmdCreateFam(name, "ga"));
        int id = a.GetComponent<PlayerFam>().famId.Value;

        // Logged out, the member leaves the fam's online list; logged in again, the fam, role and nameplate come back.
        FishNet.InstanceFinder.ClientManager.StopConnection(a.Owner);
        GameHost.Frame(3);
        Assert.Null(FamManager.Instance.GetOnline(user));
        var again = game.Login(user: user, newClient: true);
        var pf = again.GetComponent<PlayerFam>();
        Assert.True(GameHost.RunUntil(() => pf.famId.Value == id), "fam back");
        // Role 2: back as leader.
        Assert.Equal(2, pf.famRole.Value);
        Assert.Equal(name, F<TMPro.TextMeshProUGUI>(again.GetComponent<FamNameplateUI>(), "_famText").text);
        Assert.NotNull(FamManager.Instance.GetOnline(user));
    }

    [Fact]
    public void TeencodeWalletKeptAcrossLoginsAndFlushed()
    {
        var a = game.Login(row: "diamonds = 10");
        string user = a.accountUsername;
        Assert.True(GameHost.RunUntil(() => TeencodeServer.DaNap), "the board has loaded");
        a.CmdTcDoiRuby(true, 4);
        GameHost.Frame(2);
        // 4 from the 10 diamonds gives 12 Ruby here.
        Assert.Equal(12, a.rubyTc.Value);

        // The wallet reaches its row with the next flush (every 5 s); at the next login the Ruby are back on the player.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT ruby FROM tc_vi WHERE tk = @u", user) == 12, 120f), "flushed");
        FishNet.InstanceFinder.ClientManager.StopConnection(a.Owner);
        GameHost.Frame(3);
        var again = game.Login(user: user, newClient: true);
        Assert.True(GameHost.RunUntil(() => again.rubyTc.Value == 12), "wallet at login");
    }

    static void ClickOn(PlayerStats p, GameObject target)
    {
        // Half a unit beside the target, so the player is up close without standing on it.
        p.transform.position = target.transform.position + new Vector3(0.5f, 0f);
        // The Rigidbody2D keeps its own position, so it is set too; otherwise physics could move
        // the player back to where it was.
        p.GetComponent<Rigidbody2D>().position = p.transform.position;
        PlayerLoopStandIn.SendMessage(target, "OnMouseDown");
        GameHost.Frame(2);
    }

    [Fact]
    public void FamFarmEnterOpenARowFarmForTheFundAndKeepOutsidersOut()
    {
        const string Hat = "Hạt Giống Củ Cải Trắng";
        var b = game.Login();   // in no fam
        // 2 200 000 coins: 2 100 000 for the row, donated below, and 100 000 spare; plus one seed
        // for the crop.
        var a = game.Login(row: "diamonds = 1000, coins = 2200000, inventory_data = '{\"items\":[{\"itemName\":\"" + Hat + "\",\"amount\":1}]}'", newClient: true);
        Fam(a, f => f.CmdCreateFam("Nt" + TestGame.NewId().Substring(0, 6), ""));
        int id = a.GetComponent<PlayerFam>().famId.Value;
        var ui = FamPanelUI.Instance;

        // The panel's farm button takes a to the zone the fam now holds: its first row open, the second locked.
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<FamFarmZone>() != null), "the farm loaded on the server");
        GameHost.Frame(100);   // the manager looks for zones every 3 s
        Fam(b, f => f.CmdEnterFamFarm());
        Assert.True(Said("Bạn chưa ở fam nào!"));
        TestGame.Act(a);
        ui.Open();
        Assert.True(GameHost.RunUntil(() => ui.GetComponentsInChildren<UnityEngine.UI.Button>(true).Any(x => Texts(x).Contains("Nông trại"))), "the panel's farm button");
        ui.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(x => Texts(x).Contains("Nông trại")).onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => a.gameObject.scene.name == "NongTraiFam"), "in the fam farm");
        // Single throws unless exactly one zone belongs to this fam.
        var zone = UnityEngine.Object.FindObjectsByType<FamFarmZone>(FindObjectsSortMode.None).Single(z => z.famId == id);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT farm_zone FROM fams WHERE fam_id = {id}") == zone.zoneIndex));
        // Row 1 is the second row, locked until it is bought.
        Assert.Equal(FarmPlot.PlotState.Locked, zone.GetRow(1)[0].currentState.Value);

        // The stake asks the price and, confirmed, opens the next row from the funds: refused while they are empty.
        var ok = typeof(FamPanelUI).GetMethod("DialogOk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        ClickOn(a, zone.stake.gameObject);
        ok.Invoke(ui, null);
        GameHost.Frame(3);
        // The first try finds the funds empty and only reports the price.
        Assert.True(Said("Mở hàng đất kế tiếp cần 2,100,000 vàng."));
        GameHost.Frame(10);   // fam calls: one each 0.25 s
        // The donation fills the fund that the stake pays from.
        Fam(a, f => f.CmdDonateGold(2100000));
        ClickOn(a, zone.stake.gameObject);
        ok.Invoke(ui, null);
        GameHost.Frame(3);
        Assert.Equal(FarmPlot.PlotState.Raw, zone.GetRow(1)[0].currentState.Value);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT farm_rows FROM fams WHERE fam_id = {id}") == 2));

        // A crop grown on the zone pays its worth into the farm fund and gives a contribution.
        var plot = zone.GetRow(0)[0];
        var farm = FarmUIManager.Instance;
        ClickOn(a, plot.gameObject);
        farm.btnTill.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Tilled, 2f), "tilled");
        var inv = InventoryManager.Instance;
        Assert.True(GameHost.RunUntil(() => inv.allBackpackSlots.Any(g => g.GetComponent<InventorySlot>().currentItem?.itemName == Hat), 2f), Hat);
        inv.ShowActionMenu(inv.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).First(x => x.currentItem?.itemName == Hat));
        farm.btnPlant.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Planted, 2f), "planted");
        ClickOn(a, plot.gameObject);
        farm.btnWater.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == 1, 5f), "grows");
        farm.btnWater.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == 2, 5f), "ripe");
        ClickOn(a, plot.gameObject);
        // Harvesting leaves the plot in the Dead state.
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Dead, 2f), "harvested");
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT farm_gold FROM fams WHERE fam_id = {id}") > 0));
        Assert.True(a.GetComponent<PlayerFam>().contribution.Value > 0);

        // An outsider in the farm can't work the fam's plots.
        var other = zone.GetRow(0)[1];
        b.GetComponent<PlayerTeleport>().ServerTeleportTo("NongTraiFam", zone.GetSpawnPosition());
        Assert.True(GameHost.RunUntil(() => b.gameObject.scene.name == "NongTraiFam"), "b in the farm");
        TestGame.Act(b);
        // LayMa gives the map and plot index that the server command addresses.
        Assert.True(ODatMang.LayMa(other, out string map, out int o));
        b.CmdODat(map, o, (byte)FarmInteraction.HanhDong.Cuoc, "");
        GameHost.Frame(3);
        Assert.True(Said(b.playerName.Value + " khong co quyen tren manh dat nay!"));
        // Still Raw: the refused hoeing changed nothing.
        Assert.Equal(FarmPlot.PlotState.Raw, other.currentState.Value);

        // Disbanded, the fam gives its zone back.
        Fam(a, f => f.CmdDisband());
        // Disbanding frees the zone (famId 0) for the next fam.
        Assert.Equal(0, zone.famId);
    }

    [Fact]
    public void FamFootballMatchRefereedShotGoalRejoinAndTopScorer()
    {
        var tm = global::TimeManager.Instance;
        Assert.True(GameHost.RunUntil(() => FootballManager.Instance.IsLoaded), "the tournament clock is listened to");
        tm.AdminSetTime(5, -1, -1, 8, 0);
        var a = game.Login(row: "diamonds = 1000");
        var b = game.Login(row: "diamonds = 1000", newClient: true);   // on a client of its own: it logs out and in again
        Fam(a, f => f.CmdCreateFam("Sa" + TestGame.NewId().Substring(0, 6), ""));
        Fam(b, f => f.CmdCreateFam("Sb" + TestGame.NewId().Substring(0, 6), ""));
        string date = $"day = 10 AND month = {tm.currentMonth.Value} AND year = {tm.currentYear.Value}";
        TestGame.Sql($"DELETE FROM fb_tournaments WHERE {date}");
        tm.AdminSetTime(10, -1, -1, 8, 0);
        GameHost.Frame(2);
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername }));
        Fam(b, f => f.CmdFbRegister(new[] { b.accountUsername }));
        long tour = TestGame.Scalar($"SELECT tour_id FROM fb_tournaments WHERE {date} AND state = 0");

        // The draw puts the match on the pitch: both players are called onto it; the ball rolls after the 90 s to get ready.
        tm.AdminSetTime(-1, -1, -1, 12, 0);
        var pitch = UnityEngine.Object.FindFirstObjectByType<FootballPitch>();
        Assert.True(GameHost.RunUntil(() => a.gameObject.scene.name == "SanBong" && b.gameObject.scene.name == "SanBong"), "on the pitch");
        // 1 while the players are called onto the pitch; 2 is play.
        Assert.Equal(1, pitch.trangThai.Value);
        // 100 s covers the 90 s to get ready.
        Assert.True(GameHost.RunUntil(() => pitch.trangThai.Value == 2, 100f), "kick-off");

        // b drops out and logs in again mid-match: put back on the pitch.
        // (One process: the clients share Unity's active scene, and a client that drops out of a map reloads the hub, the server's too.)
        string ub = b.accountUsername;
        UnityEngine.SceneManagement.SceneManager.SetActiveScene(UnityEngine.SceneManagement.SceneManager.GetSceneByName(Scenes.First));
        // Counts matching lines instead of calling Said, because a rejoin notice logged earlier in
        // the test would already make Said true. The count taken before the drop-out shows that a
        // new notice arrived.
        int Rejoined() { lock (log) return log.Count(l => l.Contains("[GameNotice] (Warn) Bạn đang có trận dở dang ở sân 1")); }
        int before = Rejoined();
        FishNet.InstanceFinder.ClientManager.StopConnection(b.Owner);
        GameHost.Frame(3);
        var b2 = game.Login(user: ub, newClient: true);
        Assert.True(GameHost.RunUntil(() => b2.gameObject.scene.name == "SanBong"), "back on the pitch");
        Assert.True(GameHost.RunUntil(() => Rejoined() > before));   // b2's client told (after its client has snapped onto the pitch)

        // b holds the HUD's shot button to full power, steps beside the ball facing the goal its team attacks (team 1 defends the left
        // one) and lets go: a goal for b's fam, b its scorer.
        TestGame.Act(b2);
        var sut = Serialized.Get<GameObject>(FootballHudUI.Instance, "nutSutRoot");
        Assert.True(GameHost.RunUntil(() => sut.activeInHierarchy, 2f), "the shot button shows");
        sut.GetComponent<UnityEngine.EventSystems.EventTrigger>().OnPointerDown(null);
        Assert.True(GameHost.RunUntil(() => Serialized.Get<TMPro.TextMeshProUGUI>(FootballHudUI.Instance, "txtNutSut").text == "SÚT\n100%", 3f), "full power");
        // Five units above the centre, out of the ball's path to the goal.
        a.transform.position = pitch.ViTriTamSan + new Vector3(0f, 5f, 0f);   // a keeps off the ball's line
        a.GetComponent<Rigidbody2D>().position = a.transform.position;
        // dir is the way b's side shoots: +1 (right) for side 0, −1 for side 1.
        int side = b2.GetComponent<PlayerFootball>().side.Value, dir = side == 0 ? 1 : -1;
        // 0.8 behind the ball along dir, so the ball lies straight ahead.
        b2.transform.position = pitch.ball.ViTri - new Vector3(0.8f * dir, 0f, 0f);
        b2.GetComponent<Rigidbody2D>().position = b2.transform.position;
        // The facing is set toward the goal before the release.
        b2.GetComponent<PlayerController>().networkAnimState.Value = dir > 0 ? "Idle_Right" : "Idle_Left";
        sut.GetComponent<UnityEngine.EventSystems.EventTrigger>().OnPointerUp(null);
        // tiSo1 is side 0's score, tiSo2 is side 1's.
        Assert.True(GameHost.RunUntil(() => (side == 0 ? pitch.tiSo1 : pitch.tiSo2).Value == 1, 5f), "goal");
        Assert.True(Said("VÀOOO!"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT goals FROM fb_scorers WHERE tour_id = {tour} AND username = @u", ub) == 1));

        // Time is up at 1-0: b's fam is champion; b, the top scorer, gets 500 000 coins and 50 KC.
        int coins = b2.coins.Value, kc = b2.diamonds.Value;
        // Up to 400 s for the match time to run out.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT state FROM fb_tournaments WHERE tour_id = {tour}") == 2, 400f), "the tournament ends");
        Assert.Equal(b2.GetComponent<PlayerFam>().famId.Value, TestGame.Scalar($"SELECT champion_fam FROM fb_tournaments WHERE tour_id = {tour}"));
        // The prize arrives after the state changes, hence a separate wait.
        Assert.True(GameHost.RunUntil(() => b2.coins.Value == coins + 500000 && b2.diamonds.Value == kc + 50), "top scorer's prize");
        tm.AdminSetTime(5, -1, -1, 8, 0);
    }

    // A member releases a Gà Trắng from the bag on the fam farm: it lives in the fam barn, its eggs and, at its last harvest, its meat go
    // to the fam warehouse; the contribution earned withdraws the meat.
    [Fact]
    public void FamFarmReleaseAnimalHarvestToWarehouseDeathAndWithdraw()
    {
        var a = game.Login(row: "diamonds = 1000, inventory_data = '{\"items\":[{\"itemName\":\"Gà Trắng\",\"amount\":1}]}'");
        Fam(a, f => f.CmdCreateFam("Nu" + TestGame.NewId().Substring(0, 6), ""));
        int id = a.GetComponent<PlayerFam>().famId.Value;
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<FamFarmZone>() != null), "the farm loaded on the server");
        GameHost.Frame(100);   // the manager looks for zones every 3 s
        Fam(a, f => f.CmdEnterFamFarm());
        Assert.True(GameHost.RunUntil(() => a.gameObject.scene.name == "NongTraiFam"), "in the fam farm");

        // Used from the bag on the fam farm, the chicken goes into the fam barn and leaves the bag.
        EventTests.UseFromBag(a, "Gà Trắng");
        AnimalAI hen = null;
        // SingleOrDefault throws if two spawned animals belong to this fam; the wait ends once
        // exactly one does.
        Assert.True(GameHost.RunUntil(() => (hen = AnimalAI.AllAnimals.SingleOrDefault(x => x != null && x.IsSpawned && x.famId == id)) != null, 2f), "released");
        Assert.Equal(0, a.ServerCountItem("Gà Trắng"));
        Assert.True(GameHost.RunUntil(() => Said("Đã thả Gà Trắng vào chuồng fam!"), 2f), "the notice");

        // Grown, it lays each day; its eggs and then its meat go to the fam warehouse, not the bag.
        var tm = global::TimeManager.Instance;
        // Here @u is bound to the item name, not to a user.
        long Kho(string item) => TestGame.Scalar($"SELECT COALESCE(SUM(amount), 0) FROM fam_warehouse WHERE fam_id = {id} AND item_name = @u", item);
        // Three days for the chicken to grow and have an egg ready.
        for (int day = 1; day <= 3; day++) tm.AdminAdvanceToNextDay();
        Assert.True(hen.isProductReady.Value, "an egg");
        ClickOn(a, hen.gameObject);
        // The egg may come out as either kind; one in all.
        Assert.True(GameHost.RunUntil(() => Kho("Trứng Gà") + Kho("Trứng Gà Lép") == 1, 2f), "egg in the warehouse");
        // One more day, then the last harvest: the hen despawns and its meat goes to the
        // warehouse.
        tm.AdminAdvanceToNextDay();
        ClickOn(a, hen.gameObject);
        Assert.True(GameHost.RunUntil(() => !hen.IsSpawned && Kho("Thịt Gà") == 1, 2f), "its meat in the warehouse");
        // Nothing went into the bag.
        Assert.Equal(0, a.ServerCountItem("Thịt Gà"));

        // Withdrawn with contribution points: what the warehouse lacks is refused.
        GameHost.Frame(8);   // a fam command comes at least 0.25 s after the last (the release)
        Fam(a, f => f.CmdWithdraw("Cá Rô", 1));
        Assert.True(Said("Kho fam không còn vật phẩm này!"));
        Fam(a, f => f.CmdWithdraw("Thịt Gà", 1));
        Assert.True(GameHost.RunUntil(() => a.ServerCountItem("Thịt Gà") == 1 && Kho("Thịt Gà") == 0, 2f), "withdrawn");
        Fam(a, f => f.CmdDisband());   // the zone back for the next fam
    }

    // The leader raises the member cap from the panel: refused below fam level 10; at level 10 (its XP in the fam's row when the game loads
    // it) the funds pay and the cap goes from 5 to 10.
    [Fact]
    public void FamUpgradeTheMemberCapAtLevel10()
    {
        var a = game.Login(row: "diamonds = 1000");
        string user = a.accountUsername;
        Fam(a, f => f.CmdCreateFam("Sc" + TestGame.NewId().Substring(0, 6), ""));
        int id = a.GetComponent<PlayerFam>().famId.Value;
        void Raise()
        {
            var ui = FamPanelUI.Instance;
            ui.Open();
            GameHost.Frame(10);
            ui.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(x => Texts(x).Contains("Nâng sức chứa")).onClick.Invoke();
            typeof(FamPanelUI).GetMethod("DialogOk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, null);
            GameHost.Frame(10);
        }
        Raise();
        Assert.True(Said("Fam phải đạt cấp 10 mới nâng được sức chứa lần này (đang cấp 1)."));

        // The fam's XP is read when the game loads it, so the game is shut down before the row is
        // changed, and a new one is started after.
        game.Dispose();
        // The funds are set to what the raise costs, so both end at 0.
        TestGame.Sql($"UPDATE fams SET guild_xp = {FamConfig.GuildXpForLevel(10)}, dona_gold = 1050000, dona_diamond = 200 WHERE fam_id = {id}");
        using var again = new TestGame();
        a = again.Login(user: user);
        TestGame.Act(a);
        Raise();
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT member_cap FROM fams WHERE fam_id = {id}") == 10), "cap raised");
        // Both fund columns are spent to zero: 1 050 000 gold and 200 KC.
        Assert.Equal(0, TestGame.Scalar($"SELECT dona_gold + dona_diamond FROM fams WHERE fam_id = {id}"));
    }
}
