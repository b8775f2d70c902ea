// The admin toolkit's jobs and the server operations behind it. An admin is an account whose accounts.is_admin is set (the game's
// IsAdmin check, on the server). The toolkit opens as the admin opens it: "adminchill" in the chat (CmdRequestAdminUI → TargetShowAdminUI
// → AdminToolkitUI.Mo); its tabs' fields and buttons start the jobs. Jobs no screen calls start from the admin client's own server call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gets its own TestGame. Replies from the server and the screens are read back as log
/// lines: every message logged during the test is kept in notices.
/// </summary>
public class AdminTests : IDisposable
{
    readonly TestGame game = new TestGame();
    readonly List<string> notices = new List<string>();

    public AdminTests() => Application.logMessageReceived += Log;
    /// <summary>
    /// Unsubscribes first, so lines logged while the game shuts down are not collected. If
    /// DatabaseManager.Instance is null, only the game is disposed.
    /// </summary>
    public void Dispose() { Application.logMessageReceived -= Log; DatabaseManager.Instance?.ChoGhiXong(); game.Dispose(); }
    void Log(string text, string stack, LogType type) { lock (notices) notices.Add(text); }
    /// <summary>
    /// Matches substrings of any line logged so far in this test, so a line left by an earlier step
    /// also counts.
    /// </summary>
    bool Noticed(string part) { lock (notices) return notices.Any(n => n.Contains(part)); }
    string All { get { lock (notices) return string.Join("\n", notices); } }

    /// <summary>
    /// The given row replaces "coins = 0" rather than adding to it. For example, row: "level = 5"
    /// gives "is_admin = 1, huong_dan = 1000, level = 5", with coins left unset.
    /// </summary>
    PlayerStats Admin(bool newClient = false, string row = "coins = 0") => game.Login(row: "is_admin = 1, huong_dan = 1000, " + row, newClient: newClient);
    /// <summary>
    /// Includes inactive objects, so the login screen is found even while it is hidden.
    /// </summary>
    static AuthUIManager Ui => UnityEngine.Object.FindFirstObjectByType<AuthUIManager>(FindObjectsInactive.Include);

    [Fact]
    public void AdminGivesWealthLevelAndSkillPointsToANamedPlayer()
    {
        var target = game.Login(row: "coins = 100, diamonds = 5, level = 3");
        var admin = Admin(newClient: true);
        // Server calls go out from the acting client, so Act has to come before the call.
        TestGame.Act(admin);
        // 100 + 400 coins gives 500, and 5 + 7 diamonds gives 12. The level ends at 12, not 3 +
        // 12, so it is set rather than added.
        admin.CmdAdminAddWealth(target.playerName.Value, 400, 7, 12, 3);
        GameHost.Frame(5);
        Assert.Equal(500, target.coins.Value);
        Assert.Equal(12, target.diamonds.Value);
        Assert.Equal(12, target.currentLevel.Value);
        Assert.Equal(3, target.SkillPoints);
        Assert.Equal(0, admin.coins.Value);   // the named player got it, not the admin
    }

    [Fact]
    public void NonAdminCallsAreRefused()
    {
        var p = game.Login(row: "coins = 100, level = 3");
        var other = game.Login(row: "coins = 100", newClient: true);
        TestGame.Act(p);
        // Each call would change something checked below if it were accepted: own coins and level,
        // an active ban on the other account, the item in the bag.
        p.CmdAdminAddWealth("", 999, 999, 50, 9);
        p.CmdAdminBanAccount(other.playerName.Value, 24, "x");
        p.CmdAdminSpawnItem("HatCaRot", 5);
        GameHost.Frame(5);
        Assert.Equal(100, p.coins.Value);
        Assert.Equal(3, p.currentLevel.Value);
        Assert.Equal(0, TestGame.Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u AND banned_until > NOW()", other.accountUsername));
        // The inventory may still be null, and then it counts as empty.
        Assert.DoesNotContain("HatCaRot", p.serverInventoryJson ?? "");
    }

    // "Vật phẩm" tab: an item by its file name into the own bag, an unknown one refused; "Thời gian" tab: set the date, or skip a day
    // (every field empty).
    [Fact]
    public void ToolkitSpawnsAnItemAndSetsOrSkipsTheGameDate()
    {
        var admin = Admin();
        var bang = Toolkit(admin, 1);
        Type(bang, "OTim", "HatCaRot");
        Type(bang, "OSoMon", "5");
        Click(bang, "Tao");
        // Waits for the saved row, not just the live bag, so the item is known to be written to
        // the database.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", admin.accountUsername) ?? "").Contains("HatCaRot")), "item saved");
        Assert.Equal(5, admin.ServerCountItem("HatCaRot"));
        Type(bang, "OTim", "khongcomonnay");
        Click(bang, "Tao");
        Assert.True(GameHost.RunUntil(() => Noticed("Không tìm thấy vật phẩm nào khớp với 'khongcomonnay'")), All);

        var tm = global::TimeManager.Instance;
        // The game date lives in a singleton that outlives this test. The finally puts it back
        // even if an assert fails.
        int d = tm.currentDay.Value, m = tm.currentMonth.Value, y = tm.currentYear.Value, h = tm.currentHour.Value, mi = tm.currentMinute.Value;
        try
        {
            Click(bang, "The2");
            // One frame lets the switched tab build before its fields are typed into.
            GameHost.Frame();
            Type(bang, "ONgay", "5"); Type(bang, "OThang", "2"); Type(bang, "OGio", "8"); Type(bang, "OPhut", "30");
            Click(bang, "DatGio");
            // The year field is left alone, so only day, month, hour and minute are compared.
            Assert.True(GameHost.RunUntil(() => (tm.currentDay.Value, tm.currentMonth.Value, tm.currentHour.Value, tm.currentMinute.Value) == (5, 2, 8, 30)), "date set");
            // With every field empty the button skips a day: 5/2 at 8:30 becomes 6/2 at hour 0.
            foreach (var f in new[] { "ONgay", "OThang", "OGio", "OPhut" }) Type(bang, f, "");
            Click(bang, "DatGio");
            Assert.True(GameHost.RunUntil(() => (tm.currentDay.Value, tm.currentMonth.Value, tm.currentHour.Value) == (6, 2, 0)), "next day");
        }
        finally { tm.AdminSetTime(d, m, y, h, mi); }
    }

    // "Khoá & IP" tab on the player named at the top: teleport to them, check their IPs, kick them (they can come back at once).
    [Fact]
    public void ToolkitTeleportsToKicksAndChecksTheIpsOfAPlayer()
    {
        var admin = Admin();
        var target = game.Login(newClient: true);
        // Placed away from the admin, so landing within 2 units shows the teleport happened.
        target.transform.position = new Vector3(5f, 3f, 0f);
        string name = target.playerName.Value, user = target.accountUsername;
        var bang = Toolkit(admin, 3);
        Click(bang, "DichChuyen");
        // Checked without waiting: with no name typed, the hint comes from the screen itself.
        Assert.True(Noticed("Nhập tên nhân vật vào ô Người chơi ở trên."), All);
        Type(bang, "ONguoi", name);

        Click(bang, "DichChuyen");
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Đã dịch chuyển tới " + name)), All);
        Assert.True(Vector2.Distance(admin.transform.position, target.transform.position) < 2f, admin.transform.position.ToString());

        Click(bang, "TraIp");
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Tra IP của '" + name + "' (" + user + ")")), All);
        Assert.True(Noticed("--- Lần đăng nhập gần đây ---"));

        Click(bang, "Da");
        Assert.True(GameHost.RunUntil(() => TestGame.Player(user) == null), "kicked");
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Đã đá '" + name + "' ra khỏi game")), All);
        // Logging straight back in shows that a kick leaves no ban.
        game.Login(user: user, newClient: true);
    }

    // "Khoá & IP" tab: not oneself; a ban (hours + reason) disconnects the player and refuses their login with the reason; unban lets them in.
    [Fact]
    public void ABannedPlayerIsDisconnectedAndRefusedAtLoginUntilUnbanned()
    {
        var admin = Admin();
        var target = game.Login(newClient: true);
        string name = target.playerName.Value, user = target.accountUsername;
        var bang = Toolkit(admin, 3);
        // The admin's own name is used first, to reach the self-ban refusal.
        Type(bang, "ONguoi", admin.playerName.Value);
        Click(bang, "Khoa");
        Assert.True(Noticed("Nhập SỐ GIỜ khoá (vd 24)."), All);
        // Fills in 24 hours, as the "24 giờ" notice below confirms.
        Click(bang, "GioNhanh0");   // 1 day
        Click(bang, "Khoa");
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Bạn không thể tự khoá tài khoản của mình!")), All);

        Type(bang, "ONguoi", name);
        Type(bang, "OLyDo", "gian lận");
        Click(bang, "Khoa");
        Assert.True(GameHost.RunUntil(() => TestGame.Player(user) == null), "banned player disconnected");
        Assert.True(GameHost.RunUntil(() => Noticed($"[Admin] Đã khoá '{name}' ({user}) 24 giờ.")), All);
        Assert.Equal("gian lận", TestGame.Text("SELECT ban_reason FROM accounts WHERE username = @u", user));
        Assert.Equal(1, TestGame.Scalar("SELECT banned_until > NOW() FROM accounts WHERE username = @u", user));

        // Logs in by hand rather than through game.Login, so the refusal text on the login screen
        // can be read.
        FishNet.InstanceFinder.ClientManager.StartConnection();
        AuthManager.Instance.CmdLogin(user, TestGame.Pass);
        Assert.True(GameHost.RunUntil(() => Ui.txtStatus.text.StartsWith("Tài khoản của bạn đang bị khoá")), Ui.txtStatus.text);
        Assert.Contains("Lý do: gian lận", Ui.txtStatus.text);
        Assert.Null(TestGame.Player(user));

        // The login attempt changed the acting client; unban has to go out from the admin's.
        TestGame.Act(admin);
        Click(bang, "MoKhoa");
        Assert.True(GameHost.RunUntil(() => Noticed($"[Admin] Đã MỞ KHOÁ cho '{name}'.")), All);
        game.Login(user: user, newClient: true);
    }

    // The toolkit's "Boss & Sự kiện" tab: both bosses, every festival's admin panel (each asks the server for its state), the ledger re-audit.
    [Fact]
    public void BossAndEventTabSummonsBossesOpensEveryFestivalPanelAndReauditsTheLedger()
    {
        var bang = Toolkit(Admin(), 4);
        Click(bang, "B0");
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Đã gọi Boss Thế Giới ra quảng trường.")), All);
        Click(bang, "B1");
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Đã gọi Boss Mùa Đông.")), All);
        Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<WinterBossAI>());
        // Festival panels in button order, B2 to B9. B10 opens the quest panel and B11 runs the
        // re-audit.
        string[] panels = { "Tet", "Hoa", "GioTo", "TraoCo", "CuaKenh", "TrungThu", "Halloween", "GiangSinh" };
        for (int i = 0; i < panels.Length; i++)
        {
            Click(bang, "B" + (i + 2));
            var panel = GameObject.Find("BangAdmin" + panels[i]);
            Assert.True(panel != null, panels[i]);
            var status = Child(panel.transform, "TrangThai").GetComponent<TMPro.TMP_Text>();
            // The status keeps its waiting text until the server answers.
            Assert.True(GameHost.RunUntil(() => status.text != "Đang hỏi máy chủ…"), panels[i] + " got no answer");
        }
        Click(bang, "B11");
        Assert.True(GameHost.RunUntil(() => Noticed("người online ghi kho.")), All);
    }

    // "Nguy hiểm" tab, reset Fam (two clicks within 5 s): the command file for the next boot, then the shutdown countdown (world chat,
    // everyone disconnected, the world saved with its report, quit). The wipe asks for its confirmation text and is refused while a
    // shutdown already runs. Nothing is truncated: no boot follows in this test.
    [Fact]
    public void ResetFamWritesItsCommandFileAndShutsTheServerDown()
    {
        var admin = Admin();   // the chat screen speaks for the first local player
        var other = game.Login(newClient: true);
        try
        {
            var bang = Toolkit(admin, 5);
            // Anything other than the exact confirmation text is refused before any command file
            // is written.
            Child(bang, "OXacNhan").GetComponent<TMPro.TMP_InputField>().text = "xoa";
            Click(bang, "XoaSach");
            Assert.True(Noticed("Gõ đúng \"XOA TAT CA\" vào ô xác nhận"), All);
            Click(bang, "ResetFam");
            // The first click only asks again, so no command file exists yet.
            GameHost.Frame(3);
            Assert.True(Noticed("Bấm lần nữa trong 5 giây để xác nhận."), All);
            Assert.False(File.Exists(Path.Combine(game.Folder, "XoaDuLieuFam.lenh")));
            Click(bang, "ResetFam");
            Assert.True(GameHost.RunUntil(() => File.Exists(Path.Combine(game.Folder, "XoaDuLieuFam.lenh"))), "command file");
            Assert.True(GameHost.RunUntil(() => Noticed("Server sẽ khởi động lại sau 10 giây")), All);

            // While the shutdown countdown runs, the wipe is refused and writes no command file.
            admin.CmdAdminXoaSachTatCa("XOA TAT CA");
            Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Đang trong quá trình tắt server rồi.")), All);
            Assert.False(File.Exists(XoaSachDuLieu.DuongDanLenh));

            // Given 20 s, since the countdown announced is 10 s.
            Assert.True(GameHost.RunUntil(() => PlayerLoopStandIn.QuitRequested, 20f), "server quits");
            Assert.Null(TestGame.Player(other.accountUsername));
            Assert.NotEmpty(File.ReadAllText(Path.Combine(game.Folder, "worldstate_report.txt")));   // the world saved on quit, with its report
        }
        finally { typeof(TatMayDeReset).GetProperty("DangChay").GetSetMethod(true).Invoke(null, new object[] { false }); }
    }

    [Fact]
    public void WipeAllWritesItsCommandFileForTheNextBoot()
    {
        var admin = Admin();
        try
        {
            var bang = Toolkit(admin, 5);
            Child(bang, "OXacNhan").GetComponent<TMPro.TMP_InputField>().text = "XOA TAT CA";
            Click(bang, "XoaSach");
            Click(bang, "XoaSach");
            Assert.True(GameHost.RunUntil(() => File.Exists(Path.Combine(game.Folder, "XoaSachTatCa.lenh"))), "command file");
            Assert.True(GameHost.RunUntil(() => Noticed("Server sẽ tắt sau 10 giây")), All);
            Assert.True(GameHost.RunUntil(() => PlayerLoopStandIn.QuitRequested, 20f), "server quits");
        }
        finally { typeof(TatMayDeReset).GetProperty("DangChay").GetSetMethod(true).Invoke(null, new object[] { false }); }
    }

    // At the next boot the server runs the command files that those buttons leave beside it (DatabaseManager.Awake), here a dedicated
    // server on a scratch database (nongtrai_xoa): the fam reset alone empties the fam tables; the wipe first backs the database up to
    // SaoLuuDB/, then empties every table but giftcodes and recreates the admins. Each command file is gone once it has run.
    [Fact]
    public void AtBootThePendingFamResetAndWipeRun()
    {
        // A separate database, because the wipe empties every table.
        string db = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(TestGame.Db) { Database = "nongtrai_xoa" }.ConnectionString;
        string folder = Path.GetDirectoryName(typeof(GameHost).Assembly.Location), saoLuu = Path.Combine(folder, "SaoLuuDB");
        string lenhFam = Path.Combine(folder, DatabaseManager.FILE_LENH_XOA_FAM), lenhXoa = Path.Combine(folder, XoaSachDuLieu.FILE_LENH);
        long Sql(string sql)
        {
            using var c = new MySql.Data.MySqlClient.MySqlConnection(db);
            c.Open();
            return Convert.ToInt64(new MySql.Data.MySqlClient.MySqlCommand(sql, c).ExecuteScalar() ?? 0L);
        }
        string boot = "[ServerSceneLoader] Hoàn thành load tất cả Scene.", server = "-server -dbconn \"" + db + "\"";
        try
        {
            // Runs the whole schema script as one command before seeding.
            Sql(File.ReadAllText(Path.Combine(Resources.RootPath, "db", "schema.sql")));
            // Two accounts (one admin), one giftcode and one fams row, so each step's effect shows
            // in the counts.
            Sql("DELETE FROM accounts; DELETE FROM giftcodes; CREATE TABLE IF NOT EXISTS fams (fam_id INT); INSERT INTO fams (fam_id) VALUES (1);"
                + "INSERT INTO accounts (username, password, char_name, is_admin) VALUES ('adxoa', 'x', 'AdXoa', 1), ('nguoixoa', 'x', 'NguoiXoa', 0);"
                + "INSERT INTO giftcodes (code, max_uses) VALUES ('MAXOA', 5);");

            // An empty file is enough: its presence is the command.
            File.WriteAllText(lenhFam, "");
            string console = LoginTests.RunServer(server, boot);
            Assert.Contains("đã xoá sạch bảng fams", console);
            // The fam reset alone keeps both accounts.
            Assert.Equal((0L, 2L), (Sql("SELECT COUNT(*) FROM fams"), Sql("SELECT COUNT(*) FROM accounts")));
            Assert.False(File.Exists(lenhFam));

            // A fresh fams row, so emptying it again can be seen.
            Sql("INSERT INTO fams (fam_id) VALUES (2);");
            File.WriteAllText(lenhFam, "");
            File.WriteAllText(lenhXoa, "");
            // Waits for the wipe's end marker as well as the scene-loading line.
            console = LoginTests.RunServer(server, "[XoaSach] ===== XONG", boot);
            Assert.Contains("tạo lại tài khoản admin 'adxoa'", console);
            // Fams emptied (0), only the admin recreated (1), the giftcode kept (1).
            Assert.Equal((0L, 1L, 1L), (Sql("SELECT COUNT(*) FROM fams"), Sql("SELECT COUNT(*) FROM accounts WHERE username = 'adxoa' AND is_admin = 1"), Sql("SELECT COUNT(*) FROM giftcodes")));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM accounts WHERE username = 'nguoixoa'"));
            // Exactly one backup file is expected, and it still holds the non-admin account.
            Assert.Contains("'nguoixoa'", File.ReadAllText(Directory.GetFiles(saoLuu, "*.sql", SearchOption.AllDirectories).Single()));
            Assert.False(File.Exists(lenhXoa) || File.Exists(lenhFam));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this cleanup holds whether or not
            // the boot ran.
            File.Delete(lenhFam);
            File.Delete(lenhXoa);
            if (Directory.Exists(saoLuu)) Directory.Delete(saoLuu, true);
        }
    }

    // Bot test accounts ("bot..." logging in on a server started with -choPhepBot) get one random wearable for each empty slot that has
    // one with its look (wing, aura, outfit); the program started as a host whose bot logs in.
    [Fact]
    public void ABotLoggingInOnAServerThatAllowsBotsGetsGear()
    {
        string bot = "bot" + TestGame.NewId(), tang = $"món đồ mặc cho tài khoản bot '{bot}'.";
        string console = LoginTests.RunServer($"-dbconn \"{TestGame.Db}\" -choPhepBot -bot -bottk {bot} -botmk {TestGame.Pass}", tang);
        // Accepts a gift count from 1 to 4.
        Assert.Matches(@"\[Bot\] Tặng [1-4] " + System.Text.RegularExpressions.Regex.Escape(tang), console);
    }

    // "Gỡ kẹt nhiệm vụ" from the toolkit: an online player's main quest viewed, skipped (two clicks) and completed with its reward.
    [Fact]
    public void ToolkitUnsticksAnOnlinePlayersMainQuest()
    {
        var admin = Admin();
        // A stored main quest at NV5 step 1, the state the panel is to unstick.
        var stuck = game.Login(row: "nv_chinh = '{\"nv\":5,\"buoc\":1}'", newClient: true);
        string name = stuck.playerName.Value;
        Click(Toolkit(admin, 4), "B10");
        var bang = GameObject.Find("BangAdminNhiemVu").transform;
        Child(bang, "OTen").GetComponent<TMPro.TMP_InputField>().text = name;
        // Clicked again on each poll until the answer is logged, so a click that gets no reply
        // does not fail the test.
        Assert.True(GameHost.RunUntil(() => { Click(bang, "Xem"); GameHost.Frame(2); return Noticed($"[ADMIN] {name} (online): đang ở NV5 bước 1"); }), All);

        Click(bang, "ChoQua");
        GameHost.Frame(2);
        Assert.False(Noticed("bỏ qua NV5"));   // the first click only asks again
        Click(bang, "ChoQua");
        Assert.True(GameHost.RunUntil(() => Noticed($"[ADMIN] {name} (online): bỏ qua NV5 (bước 1) → NV6")), All);
        Assert.True(Noticed("Admin vừa chỉnh tiến độ nhiệm vụ chính của bạn."));
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT nv_chinh FROM accounts WHERE username = @u", stuck.accountUsername) ?? "").Contains("\"nv\":6")), "saved");

        Click(bang, "HoanThanh");
        // Two clicks, like the skip: the first only asks again.
        Click(bang, "HoanThanh");
        Assert.True(GameHost.RunUntil(() => Noticed($"[ADMIN] {name} (online): hoàn thành NV6 (có quà) → NV7")), All);
    }

    // Football "simulate a round": a player without admin rights is refused; an admin is told when no round is running.
    [Fact]
    public void FootballSimulateIsAdminOnlyAndNeedsARunningRound()
    {
        var p = game.Login();
        var admin = Admin(newClient: true);
        // Waits for football to load, so the admin's call meets the no-round answer.
        Assert.True(GameHost.RunUntil(() => FootballManager.Instance != null && FootballManager.Instance.IsLoaded), "football loaded");
        TestGame.Act(p);
        p.GetComponent<PlayerFam>().CmdFbAdminSimulate();
        Assert.True(GameHost.RunUntil(() => Noticed("Lệnh này chỉ dành cho quản trị viên.")), All);
        TestGame.Act(admin);
        admin.GetComponent<PlayerFam>().CmdFbAdminSimulate();
        Assert.True(GameHost.RunUntil(() => Noticed("Không có vòng đấu nào đang chạy.")), All);
    }

    // "adminchill" in the chat opens the toolkit for an admin only (the server's IsAdmin check); its "Tài sản" tab gives to the admin.
    [Fact]
    public void AdminChillOpensTheToolkitWhoseWealthTabGives()
    {
        var p = game.Login();
        var chat = ChatUIManager.Instance;
        chat.chatInputField.text = "adminchill";
        chat.sendBtn.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Null(GameObject.Find("BangAdminToolkit"));

        // The chat screen speaks for the first local player, so the non-admin is disconnected
        // before the admin types.
        FishNet.InstanceFinder.ClientManager.StopConnection(p.Owner);
        var admin = Admin(newClient: true);
        chat.chatInputField.text = "adminchill";
        chat.sendBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => GameObject.Find("BangAdminToolkit") != null), "toolkit opens");
        var bang = GameObject.Find("BangAdminToolkit").transform;
        Child(bang, "Nhanh00").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();   // +10k coins
        Child(bang, "OKc").GetComponent<TMPro.TMP_InputField>().text = "25";
        Child(bang, "Cong").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // The admin starts at 0 coins and 0 diamonds, so the totals are exactly the +10k button
        // and the 25 typed.
        Assert.True(GameHost.RunUntil(() => admin.coins.Value == 10_000 && admin.diamonds.Value == 25), admin.coins.Value + " " + admin.diamonds.Value);
    }

    /// <summary>
    /// Depth-first, t itself first. Returns the first match in that order, or null if none.
    /// </summary>
    static Transform Child(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform c in t) { var f = Child(c, name); if (f != null) return f; }
        return null;
    }

    // Opens the toolkit as the admin does ("adminchill" in the chat on its own client) on tab `tab`; returns its window.
    // One process holds every client: the screens' own player (PlayerStats.Instance) follows the acting one.
    internal static Transform Toolkit(PlayerStats admin, int tab)
    {
        TestGame.Act(admin);
        // One process holds every client, so the screens' own player is pointed at the admin
        // before the chat is used.
        PlayerStats.Instance = admin;
        var chat = ChatUIManager.Instance;
        chat.chatInputField.text = "adminchill";
        chat.sendBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => GameObject.Find("BangAdminToolkit") != null), "toolkit opens");
        var bang = GameObject.Find("BangAdminToolkit").transform;
        // Tab buttons are named "The" followed by the tab number.
        Click(bang, "The" + tab);
        GameHost.Frame();
        return bang;
    }

    /// <summary>
    /// A missing field fails the test with its name as the message.
    /// </summary>
    internal static void Type(Transform t, string name, string text)
    {
        var c = Child(t, name);
        Assert.True(c != null, name);
        c.GetComponent<TMPro.TMP_InputField>().text = text;
    }

    /// <summary>
    /// A missing button fails the test with its name as the message.
    /// </summary>
    internal static void Click(Transform t, string name)
    {
        var c = Child(t, name);
        Assert.True(c != null, name);
        c.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
    }
}
