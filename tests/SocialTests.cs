// The social jobs run from the start with two or more players, each on its own client: chat, friends, fam and its football
// tournament, marriage, Teencode, fun actions, bug reports, viewing another player. Notices that the client shows (GameNotice) are read from the log they write.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class SocialTests : IDisposable
{
    readonly TestGame game = new TestGame();
    readonly List<string> log = new List<string>();
    public SocialTests() => Application.logMessageReceived += OnLog;
    public void Dispose() { Application.logMessageReceived -= OnLog; game.Dispose(); }
    void OnLog(string c, string s, LogType t) { lock (log) log.Add(t == LogType.Exception ? c + "\n" + s : c); }
    bool Said(string part) { lock (log) return log.Any(l => l.Contains(part)); }

    // A player is online for friends and whispers once its PlayerFriendManager has registered (RoutineInitializeServer).
    PlayerStats Online(string row = null, bool newClient = false, string user = null)
    {
        var p = game.Login(row: row, newClient: newClient, user: user);
        Assert.True(GameHost.RunUntil(() => PlayerFriendManager.FindOnlinePlayer(p.playerName.Value) != null), "online " + p.playerName.Value);
        return p;
    }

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

    [Fact]
    public void FriendsRequestAcceptListMessageRemove()
    {
        var a = Online();
        var b = Online(newClient: true);
        var fa = a.GetComponent<PlayerFriendManager>(); var fb = b.GetComponent<PlayerFriendManager>();
        string na = a.playerName.Value, nb = b.playerName.Value;

        TestGame.Act(a);
        fa.CmdSendFriendRequest("KhongCoAi" + TestGame.NewId());
        GameHost.Frame(2);
        Assert.True(Said("không tồn tại"));
        fa.CmdSendFriendRequest(nb);
        GameHost.Frame(3);
        Assert.Contains(na, fb.pendingList);
        Assert.True(Said(na + " gửi lời mời kết bạn!"));
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM friendships WHERE status = 1 AND (player1_name = '{na}' OR player2_name = '{na}')"));

        TestGame.Act(b);
        fb.CmdAcceptFriend(na);
        GameHost.Frame(3);
        Assert.Contains(nb, fa.friendsList);
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM friendships WHERE status = 1 AND (player1_name = '{na}' OR player2_name = '{na}')"));
        fb.CmdRequestFriendList();
        GameHost.Frame(3);
        Assert.Contains(na, SocialUIManager.Instance.friendsText.text);
        Assert.Contains("7CFF9A", SocialUIManager.Instance.friendsText.text);

        fb.CmdSendPrivateMessage(na, "chao ban");
        GameHost.Frame(3);
        Assert.Equal("chao ban", fa.privateChats[nb].Last().message);

        fb.CmdRemoveFriend(na);
        GameHost.Frame(3);
        Assert.DoesNotContain(nb, fa.friendsList);
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM friendships WHERE player1_name = '{na}' OR player2_name = '{na}'"));
    }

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
        global::TimeManager.Instance.AdminSetTime(5, -1, -1, 8, 0); // not a football match day (those lock kicks and disbanding)

        Fam(a, f => f.CmdCreateFam(name, ""));
        Assert.True(Said("Lập fam cần 1000 kim cương!"));
        a.diamonds.Value = 1500;
        Fam(a, f => f.CmdCreateFam(name, ""));
        Assert.Equal(name, fa.famName.Value);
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
        Assert.Equal(9, b.diamonds.Value);
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM fam_applications WHERE fam_id = {id} AND username = @u", b.accountUsername));
        Fam(c, f => f.CmdApply(id));
        Fam(c, f => f.CmdCancelApply(id));
        Assert.Equal(10, c.diamonds.Value);
        Fam(a, f => f.CmdAccept(b.accountUsername));
        Assert.Equal(id, fb.famId.Value);
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fam_applications WHERE fam_id = {id}"));
        Assert.Equal(id, TestGame.Scalar("SELECT fam_id FROM fam_members WHERE username = @u", b.accountUsername));
        Fam(b, f => f.CmdKick(a.accountUsername));
        Assert.True(Said("Chỉ chủ fam hoặc phó fam mới làm được việc này!"));

        // Donations: gold too much refused; 10 000 gold → fund and contribution.
        Fam(b, f => f.CmdDonateGold(30000));
        Assert.True(Said("Bạn không đủ vàng!"));
        Fam(b, f => f.CmdDonateGold(10000));
        Assert.Equal(10000, b.coins.Value);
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
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fams WHERE fam_id = {id}"));
    }

    [Fact]
    public void BugReportSubmitListAdminReplyDelete()
    {
        var a = game.Login();
        var ui = BugReportUI.Instance;
        // The panel's buttons are left out: their listeners are gone by the time the host runs (see the report); the panel shows the answers.
        a.GetComponent<BugReportManager>().CmdSubmitBugReport("Loi ga", "Con ga bien mat");
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM bug_reports WHERE username = @u AND status = 0", a.accountUsername) == 1));
        Assert.True(GameHost.RunUntil(() => F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text.Contains("Gửi báo cáo thành công")));
        long id = TestGame.Scalar("SELECT id FROM bug_reports WHERE username = @u", a.accountUsername);
        var showList = typeof(BugReportUI).GetMethod("ShowListView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        showList.Invoke(ui, null);
        a.GetComponent<BugReportManager>().CmdLoadMyReports();
        GameHost.Frame(2);
        Assert.Equal(1, F<int>(ui, "_loadedCount"));

        // A pending report can't be deleted; five pending refuse a sixth.
        a.GetComponent<BugReportManager>().CmdDeleteReport((int)id);
        GameHost.Frame(3);
        Assert.Contains("Chỉ xoá được báo cáo ADMIN ĐÃ TRẢ LỜI", F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text);
        for (int i = 0; i < 4; i++) TestGame.Sql("INSERT INTO bug_reports (username, char_name, title, content) VALUES (@u, 'x', 't', 'c')", a.accountUsername);
        a.GetComponent<BugReportManager>().CmdSubmitBugReport("Them", "nua");
        GameHost.Frame(3);
        Assert.Contains("Bạn đang có 5 báo cáo chờ xử lý", F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text);

        // A non-admin's reply does nothing; the admin replies, then the player deletes the answered report.
        a.GetComponent<BugReportManager>().CmdAdminReply((int)id, "khong");
        GameHost.Frame(3);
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
    public void TeencodeOpenPostLikeAndRuby()
    {
        var a = game.Login(row: "level = 10, diamonds = 20, coins = 100000");
        var b = game.Login(row: "level = 10", newClient: true);
        TcViDong vi = null; int daDang = 0;
        Action<TcViDong> onVi = v => vi = v; Action onDang = () => daDang++;
        PlayerStats.OnTcVi += onVi; PlayerStats.OnTcDaDang += onDang;
        try
        {
            // The hub opens once the board has loaded (TcNapTatCa at boot): the wallet comes back.
            TestGame.Act(a);
            Assert.True(GameHost.RunUntil(() => { a.CmdTcMo(); return vi != null; }), "wallet");
            Assert.Equal(0, vi.ruby);

            a.CmdTcDang(new byte[] { 3, 7, 9 }, 0, "", false, 0);
            GameHost.Frame(2);
            Assert.Equal(1, daDang);
            long id = 0;
            Assert.True(GameHost.RunUntil(() => (id = TestGame.Scalar("SELECT MAX(id) FROM tc_bai WHERE tk = @u", a.accountUsername)) > 0), "post saved");
            a.CmdTcDang(new byte[] { 1 }, 0, "", false, 0);
            GameHost.Frame(2);
            Assert.True(Said("giây nữa mới đăng tiếp được!"));
            Assert.Equal(1, daDang);

            // b likes a's post: a earns a Ruby; a second like by b counts nothing.
            TestGame.Act(b);
            b.CmdTcTim(id);
            GameHost.Frame(2);
            b.CmdTcTim(id);
            GameHost.Frame(2);
            Assert.Equal(1, a.rubyTc.Value);
            Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM tc_tim WHERE bai_id = {id}") == 1));

            // Coins → Ruby is closed (a daily allowance of 0); 5 KC → 15 Ruby.
            TestGame.Act(a);
            a.CmdTcDoiRuby(false, 1);
            GameHost.Frame(2);
            Assert.True(Said("Hôm nay đã đổi đủ Ruby từ xu"));
            a.CmdTcDoiRuby(true, 5);
            GameHost.Frame(2);
            Assert.Equal(16, vi.ruby);
            Assert.Equal(15, a.diamonds.Value);
        }
        finally { PlayerStats.OnTcVi -= onVi; PlayerStats.OnTcDaDang -= onDang; }
    }

    [Fact]
    public void FunActionOnANearbyPlayer()
    {
        var b = Online();
        var a = Online(row: "coins = 17000", newClient: true); // a's client is the one on screen (PlayerStats.Instance)
        string nb = b.playerName.Value;
        var chon = typeof(HanhDongVuiUI).GetMethod("Chon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        void Bam(HanhDongVui loai) { HanhDongVuiUI.Mo(nb); chon.Invoke(UnityEngine.Object.FindFirstObjectByType<HanhDongVuiUI>(), new object[] { loai }); GameHost.Frame(2); }

        Bam(HanhDongVui.ThaLike);
        Assert.Equal("Thả like cho " + nb + "!", a.GetComponentInChildren<PlayerChatBubble>(true).bubbleText.text);
        Assert.Equal(12000, a.coins.Value);
        Bam(HanhDongVui.CaChua);
        Assert.True(Said("Chờ 3 giây nữa nhé."));
        GameHost.Frame(4 * 30);
        Bam(HanhDongVui.CaChua);
        Assert.Equal(7000, a.coins.Value);
        GameHost.Frame(4 * 30);
        Bam(HanhDongVui.CaChua);
        Assert.True(Said("Vừa trêu " + nb + " rồi"));
        Bam(HanhDongVui.HoanHo);
        Assert.Equal(2000, a.coins.Value);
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
        PlayerInfoManager.Instance.RequestPlayerInfo(b.playerName.Value);
        GameHost.Frame(2);
        Assert.Contains(b.playerName.Value, PlayerInfoPanelUI.Instance.titleText.text);
        Assert.True(PlayerInfoPanelUI.Instance.panel.activeSelf);
    }

    static void ToOngTo(PlayerStats p, float dx)
    {
        p.GetComponent<PlayerTeleport>().ServerTeleportTo("DatKyNiem", Scenes.OngTo + new Vector3(dx, 0f, 0f));
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "DatKyNiem"), "in Đất Kỷ Niệm");
    }

    [Fact]
    public void MarriageBuyRingProposeAccept()
    {
        var b = Online(row: "gender = 1");
        var a = Online(row: "coins = 250000", newClient: true);
        string na = a.playerName.Value, nb = b.playerName.Value;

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
        Assert.Equal(1, a.ServerCountItem("Nhẫn Bạc"));
        GameHost.Frame(60);
        TestGame.Act(a);
        a.CmdKdCauHon(nb, 1, 0);
        GameHost.Frame(2);
        TestGame.Act(b);
        b.CmdKdTraLoi(true);
        GameHost.Frame(3);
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
        if (TestGame.Scalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'fb_teams'") == 1)
        {
            TestGame.Sql($"DELETE FROM fb_teams WHERE tour_id IN (SELECT tour_id FROM fb_tournaments WHERE {date})");
            TestGame.Sql($"DELETE FROM fb_tournaments WHERE {date}");
        }
        tm.AdminSetTime(10, -1, -1, 8, 0);
        GameHost.Frame(2);
        long tour = TestGame.Scalar($"SELECT tour_id FROM fb_tournaments WHERE {date} AND state = 0");
        Assert.True(tour > 0);
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername, "khongphai" + TestGame.NewId() }));
        Assert.True(Said("Đã đăng ký đội hình 1 người cho giải đá bóng!"));
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM fb_teams WHERE tour_id = {tour} AND fam_id = {id}"));
        Fam(a, f => f.CmdFbUnregister());
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM fb_teams WHERE tour_id = {tour}"));
        Fam(a, f => f.CmdFbRegister(new[] { a.accountUsername }));

        // At 12h the draw closes registration: one team alone cancels the tournament.
        tm.AdminSetTime(-1, -1, -1, 12, 0);
        GameHost.Frame(2);
        Assert.Equal(3, TestGame.Scalar($"SELECT state FROM fb_tournaments WHERE tour_id = {tour}"));
        Fam(a, f => f.CmdFbUnregister());
        Assert.True(Said("Đã bốc thăm xong, không rút được nữa!"));
        tm.AdminSetTime(5, -1, -1, 8, 0);
    }

    [Fact]
    public void FriendsSeeEachOtherLogInAndOut()
    {
        string ia = TestGame.NewId(), ib = TestGame.NewId(), na = "Tn" + ia, nb = "Tn" + ib;
        TestGame.Sql($"INSERT INTO friendships (player1_name, player2_name, status) VALUES ('{na}', '{nb}', 1)");
        var a = Online(user: "t" + ia);
        a.GetComponent<PlayerFriendManager>().CmdRequestFriendList();
        GameHost.Frame(2);
        var list = SocialUIManager.Instance.friendsText;
        Assert.Equal("<color=#808080>●</color> " + nb + "\n", list.text);

        var b = Online(user: "t" + ib, newClient: true);
        Assert.Contains(na, b.GetComponent<PlayerFriendManager>().friendsList);
        Assert.Equal("<color=#7CFF9A>●</color> " + nb + "\n", list.text);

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
        Assert.Equal("full", p.GetComponentInChildren<PlayerChatBubble>(true).bubbleText.text);

        // The player logs out (the screen's chat finds the first local player), the admin logs in on a client of its own.
        FishNet.InstanceFinder.ClientManager.StopConnection(p.Owner);
        var admin = game.Login(row: "is_admin = 1", newClient: true);
        ui.chatInputField.text = "full";
        ui.sendBtn.onClick.Invoke();
        GameHost.Frame(2);
        Assert.True(admin.syncAoCauVong.Value);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT achievement_data FROM accounts WHERE username = @u", admin.accountUsername) ?? "").Contains("\"coAoCauVong\":true")));
    }
}
