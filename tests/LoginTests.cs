// The start and the login, as a player does them: the host boots the first scene and takes the Host button's path; the account is
// registered and logged in through the login screen (AuthUIManager), against the local MariaDB (db/schema.sql loaded).
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using FishNet;
using UnityEngine;
using Xunit;

public partial class LoginTests : IDisposable
{
    readonly TestGame game = new TestGame();
    public void Dispose() => game.Dispose();

    [Fact]
    public void RegisterThenLogInSpawnsTheCharacterFromItsRow()
    {
        string id = Guid.NewGuid().ToString("N").Substring(0, 8), user = "t" + id, name = "Tn" + id, pass = "matkhau1";
        var ui = UnityEngine.Object.FindFirstObjectByType<AuthUIManager>();

        // A name with a space is refused by the server's IsValidCharName (a client that skips the screen's own check).
        AuthManager.Instance.CmdRegister(user, pass, "Ten Sai", 0);
        Assert.True(GameHost.RunUntil(() => ui.txtStatus.text.StartsWith("Tên nhân vật không được có dấu cách")), ui.txtStatus.text);

        ui.btnSwitchToRegister.onClick.Invoke();
        ui.inputRegUser.text = user;
        ui.inputRegPass.text = ui.inputRegConfirmPass.text = pass;
        ui.inputCharName.text = name;
        ui.btnRegister.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.txtStatus.text == "Đăng ký tài khoản thành công!"), ui.txtStatus.text);
        Assert.True(GameHost.RunUntil(() => ui.panelLogin.activeSelf), "back to the login panel");
        // The password is kept salted: not as its bare SHA-256, and not as the same string as another account's with that password.
        string other = Register();
        Assert.Equal(0, TestGame.Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u AND password = SHA2('matkhau1', 256)", user));
        Assert.NotEqual(TestGame.Text("SELECT password FROM accounts WHERE username = @u", other), TestGame.Text("SELECT password FROM accounts WHERE username = @u", user));
        TestGame.Sql("UPDATE accounts SET level = 7, coins = 1234 WHERE username = @u", user);

        ui.inputLoginUser.text = user;
        ui.inputLoginPass.text = pass;
        ui.btnLogin.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.txtStatus.text == "Đăng nhập thành công!"), ui.txtStatus.text);

        var player = UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None).Single(p => p.accountUsername == user);
        Assert.True(player.IsOwner);
        Assert.Equal("SampleScene", player.gameObject.scene.name);
        Assert.Equal(name, player.playerName.Value);
        Assert.Equal(7, player.currentLevel.Value);
        Assert.Equal(1234, player.coins.Value);
        Assert.True(GameHost.RunUntil(() => !ui.gameObject.activeSelf), "the login window closes");
    }

    // ---- helpers: the login screen as the player uses it ----
    AuthUIManager Ui => UnityEngine.Object.FindFirstObjectByType<AuthUIManager>(FindObjectsInactive.Include);

    // Runs frames until the account's column holds the value; the server writes on a background thread, so real time passes too.
    static bool SavedAs(string user, string column, long value)
    {
        for (int i = 0; i < 250; i++)
        {
            if (TestGame.Scalar("SELECT " + column + " FROM accounts WHERE username = @u", user) == value) return true;
            GameHost.Frame();
            Thread.Sleep(20);
        }
        return false;
    }

    static string Register()
    {
        string user = "t" + TestGame.NewId();
        AuthManager.Instance.CmdRegister(user, TestGame.Pass, "Tn" + user.Substring(1), 0);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u", user) == 1), "registered");
        return user;
    }

    // Types the name and password and presses the login button; returns the answer the client got (TargetAuthResponse).
    (bool ok, string msg) LogInOnScreen(string user, string pass)
    {
        bool? ok = null;
        string msg = null;
        Action<bool, string, bool> answer = (s, m, login) => { if (login) { ok = s; msg = m; } };
        AuthManager.OnAuthResponse += answer;
        try
        {
            var ui = Ui;
            ui.gameObject.SetActive(true);
            ui.inputLoginUser.text = user;
            ui.inputLoginPass.text = pass;
            ui.btnLogin.onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => ok != null), "an answer to the login");
        }
        finally { AuthManager.OnAuthResponse -= answer; }
        return (ok.Value, msg);
    }

    [Fact]
    public void WrongPasswordAndBannedAccountsAreRefused()
    {
        string user = Register();
        var ui = Ui;

        var (ok, msg) = LogInOnScreen(user, "saimatkhau");
        Assert.False(ok);
        Assert.Equal("Sai tài khoản hoặc mật khẩu!", msg);
        Assert.Equal(msg, ui.txtNotificationMsg.text);
        Assert.Null(TestGame.Player(user));

        TestGame.Sql("UPDATE accounts SET banned_until = NOW() + INTERVAL 2 HOUR, ban_reason = 'Hack' WHERE username = @u", user);
        (ok, msg) = LogInOnScreen(user, TestGame.Pass);
        Assert.False(ok);
        Assert.StartsWith("Tài khoản của bạn đang bị khoá còn 1 giờ", msg);
        Assert.EndsWith("Lý do: Hack", msg);
        Assert.Null(TestGame.Player(user));

        TestGame.Sql("UPDATE accounts SET banned_until = NOW() + INTERVAL 20 YEAR, ban_reason = NULL WHERE username = @u", user);
        Assert.Equal("Tài khoản của bạn đang bị khoá VĨNH VIỄN.", LogInOnScreen(user, TestGame.Pass).msg);

        // A ban that has run out no longer stops the login. The password here is stored as before salting (a bare SHA-256):
        // it still logs in, and is stored salted from then on.
        TestGame.Sql("UPDATE accounts SET banned_until = NOW() - INTERVAL 1 HOUR, password = SHA2('matkhau1', 256) WHERE username = @u", user);
        Assert.Equal((true, "Đăng nhập thành công!"), LogInOnScreen(user, TestGame.Pass));
        Assert.NotNull(TestGame.Player(user));
        Assert.StartsWith("pbkdf2$", TestGame.Text("SELECT password FROM accounts WHERE username = @u", user));
    }

    [Fact]
    public void ChangePasswordOnTheScreenReplacesTheOldOne()
    {
        string user = Register();
        var ui = Ui;
        ui.btnSwitchToChangePassword.onClick.Invoke();
        Assert.True(ui.panelChangePassword.activeSelf);

        void Change(string oldPass, string newPass)
        {
            ui.txtChangePasswordStatus.text = "";
            ui.inputChangeUser.text = user;
            ui.inputChangeOldPass.text = oldPass;
            ui.inputChangeNewPass.text = ui.inputChangeConfirmPass.text = newPass;
            ui.btnSubmitChangePassword.onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => ui.txtChangePasswordStatus.text != "" && !ui.txtChangePasswordStatus.text.StartsWith("Đang")), "an answer");
        }

        Change("saimatkhau", "matkhaumoi");
        Assert.Equal("Tài khoản hoặc mật khẩu cũ không chính xác!", ui.txtChangePasswordStatus.text);
        Change(TestGame.Pass, "ngan");
        Assert.Equal("Mật khẩu mới phải chứa ít nhất 6 ký tự!", ui.txtChangePasswordStatus.text);
        Change(TestGame.Pass, "matkhaumoi");
        Assert.Equal("Đổi mật khẩu thành công!", ui.txtChangePasswordStatus.text);
        Assert.True(GameHost.RunUntil(() => ui.panelLogin.activeSelf), "back to the login panel");

        Assert.Equal("Sai tài khoản hoặc mật khẩu!", LogInOnScreen(user, TestGame.Pass).msg);
        Assert.Equal((true, "Đăng nhập thành công!"), LogInOnScreen(user, "matkhaumoi"));
    }

    // The client's own retry (KetNoiLai) after its connection drops; a host never retries by itself (it is the server), so the test
    // starts the retry that KetNoiLai starts on a drop.
    [Fact]
    public void ReconnectWithTheSessionCodeBringsTheCharacterBack()
    {
        var p = game.Login(row: "coins = 321", newClient: true);
        string user = p.accountUsername;
        var ketNoiLai = UnityEngine.Object.FindFirstObjectByType<KetNoiLai>();
        Assert.NotNull(ketNoiLai);   // created by GhiPhien when the session code arrived

        var oldConn = p.Owner;
        InstanceFinder.ClientManager.StopConnection(oldConn);
        GameHost.Frame();
        Assert.Null(TestGame.Player(user));

        RetryLikeAfterADrop(ketNoiLai);
        Assert.True(KetNoiLai.DangThu);
        Assert.True(GameHost.RunUntil(() => !KetNoiLai.DangThu, 30f), "the retry ends");
        var back = TestGame.Player(user);
        Assert.NotNull(back);
        Assert.NotEqual(oldConn, back.Owner);
        Assert.Equal(321, back.coins.Value);

        // A wrong session code is refused: the retry gives up and the login screen says why.
        KetNoiLai.GhiPhien(user, "ma-sai");
        RetryLikeAfterADrop(ketNoiLai);
        Assert.True(GameHost.RunUntil(() => !KetNoiLai.DangThu, 30f), "the retry ends");
        Assert.Equal("Phiên đăng nhập đã hết hạn, vui lòng đăng nhập lại.", Ui.txtNotificationMsg.text);
        Assert.True(Ui.panelNotification.activeSelf);
        Assert.False(KetNoiLai.SeTuKetNoiLai());   // the code is forgotten
    }

    static void RetryLikeAfterADrop(KetNoiLai k) =>
        k.StartCoroutine((IEnumerator)typeof(KetNoiLai).GetMethod("Thu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(k, null));

    [Fact]
    public void SecondLoginOfTheSameAccountKicksTheFirst()
    {
        var first = game.Login(newClient: true);
        string user = first.accountUsername;
        var firstConn = first.Owner;
        GameHost.Frame(40);   // the login window has closed

        InstanceFinder.ClientManager.StartConnection();
        var (ok, msg) = LogInOnScreen(user, TestGame.Pass);
        Assert.False(ok);
        Assert.Equal("Tài khoản đang có người online. Đã kick người kia ra, vui lòng thử lại!", msg);
        // The first client is told (one login screen here: it shows the message the first client keeps for its login screen).
        Assert.True(GameHost.RunUntil(() => Ui.txtNotificationMsg.text == "Tài khoản của bạn đang có người khác muốn vào!", 1f), Ui.txtNotificationMsg.text);

        Assert.True(GameHost.RunUntil(() => TestGame.Player(user) == null && !firstConn.IsActive, 5f), "the first is kicked after 3 s");
        Assert.True(GameHost.RunUntil(() => Ui.btnLogin.interactable, 7f), "the login button comes back");
        Assert.Equal((true, "Đăng nhập thành công!"), LogInOnScreen(user, TestGame.Pass));
        Assert.Equal(InstanceFinder.ClientManager.Connection, TestGame.Player(user).Owner);

        // A connection that already has its character cannot log in again (and does not kick itself).
        GameHost.Frame(40);
        Assert.Equal((false, "Bạn đang trong game rồi!"), LogInOnScreen(user, TestGame.Pass));
        Assert.NotNull(TestGame.Player(user));
    }

    [Fact]
    public void TheCharacterIsSavedAndComesBackAtTheNextLogin()
    {
        var p = game.Login(row: "coins = 500, level = 3", newClient: true);
        string user = p.accountUsername;

        // Auto-save: a save request is written in one batch 2.5 s later.
        p.coins.Value = 777;
        p.SaveToDatabase();
        GameHost.Frame(30);
        Assert.Equal(500, TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", user));
        Assert.True(SavedAs(user, "coins", 777), "auto-saved");

        // On disconnect the server saves at once, without a save request.
        p.coins.Value = 888;
        p.currentLevel.Value = 4;
        InstanceFinder.ClientManager.StopConnection(p.Owner);
        Assert.True(SavedAs(user, "coins", 888), "saved on disconnect");
        Assert.Equal(4, TestGame.Scalar("SELECT level FROM accounts WHERE username = @u", user));

        var back = game.Login(newClient: true, user: user);
        Assert.Equal(888, back.coins.Value);
        Assert.Equal(4, back.currentLevel.Value);
    }

    [Fact]
    public void PortalTakesThePlayerToAnotherMapAndBack()
    {
        var p = game.Login(row: "huong_dan = 1000");   // past the tutorial, which holds a new player in the village
        var loading = LoadingManager.Instance;
        MapPortal Portal(string from, string to) => MapPortal.TatCa.Single(c => c.gameObject.scene.name == from && c.targetSceneName == to);

        // The player walks onto the portal (from beside it): its trigger fires on the player's own client.
        void Touch(MapPortal portal)
        {
            Place(p, portal.transform.position + new Vector3(-3f, 0f));
            GameHost.Frame(2);
            Place(p, portal.transform.position);
        }

        void WalkInto(MapPortal portal)
        {
            bool shown = false;
            Touch(portal);
            Assert.True(GameHost.RunUntil(() => { shown |= loading.loadingPanel.gameObject.activeSelf; return p.gameObject.scene.name == portal.targetSceneName; }, 5f), "arrived in " + portal.targetSceneName);
            Assert.True(shown, "the loading screen was shown");
            Assert.True(GameHost.RunUntil(() => !loading.loadingPanel.gameObject.activeSelf, 3f), "the loading screen closes");
            Assert.True(Vector2.Distance(p.transform.position, portal.spawnPosition) < 1f, "set down at the portal's spawn point");
            Assert.Equal(portal.targetSceneName, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            GameHost.Frame(100);   // past the portal cooldown
        }

        WalkInto(Portal("SampleScene", "City"));
        WalkInto(Portal("City", "SampleScene"));

        // Refused: a request with no portal beside the player, and a prisoner leaving for a map other than the prison.
        var land = Portal("SampleScene", "Land");
        p.GetComponent<PlayerTeleport>().RequestTeleportServerRpc("Land", land.spawnPosition);
        GameHost.Frame(3);
        Assert.Equal("SampleScene", p.gameObject.scene.name);
        Assert.False(loading.loadingPanel.gameObject.activeSelf);
        GameHost.Frame(100);
        p.isImprisoned.Value = true;
        Touch(land);
        GameHost.Frame(60);
        Assert.Equal("SampleScene", p.gameObject.scene.name);
        Assert.False(loading.loadingPanel.gameObject.activeSelf);
    }

    static void Place(PlayerStats p, Vector3 at)
    {
        p.transform.position = at;
        p.GetComponent<Rigidbody2D>().position = at;
    }

    [Fact]
    public void SettingsAreKeptInPlayerPrefsAndLogoutSavesAndShowsTheLogin()
    {
        var p = game.Login(row: "coins = 100");
        string user = p.accountUsername;
        GameHost.Frame(40);
        Assert.False(Ui.gameObject.activeSelf);   // the login window has closed
        var s = UnityEngine.Object.FindFirstObjectByType<SettingsUIManager>(FindObjectsInactive.Include);
        Assert.NotNull(s);
        try
        {
            s.btnOpenSettings.onClick.Invoke();
            Assert.True(s.panelSettings.activeSelf);

            s.btnSfx.onClick.Invoke();
            Assert.Equal(0, PlayerPrefs.GetInt("audio_sfx_enabled", 1));
            Assert.Contains("TẮT", s.btnSfx.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
            s.panelSettings.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == "BtnNhacNen").onClick.Invoke();
            Assert.Equal(0, PlayerPrefs.GetInt("audio_music_enabled", 1));

            s.toggleEffects.isOn = false;
            Assert.False(EffectsSettings.Enabled);
            Assert.Equal(0, PlayerPrefs.GetInt("fx_enabled", 1));

            s.panelSettings.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == "Nut_en").onClick.Invoke();
            Assert.Equal(NgonNgu.en, L.HienTai);
            Assert.Equal(1, PlayerPrefs.GetInt("ngon_ngu", 0));

            s.btnModeTouch.onClick.Invoke();
            Assert.Equal(PlayerInput.ControlMode.Touch, PlayerInput.Instance.Mode);
            Assert.Equal((int)PlayerInput.ControlMode.Touch, PlayerPrefs.GetInt("control_mode", 0));
            Assert.Equal(s.modeSelectedColor, s.btnModeTouch.GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(s.modeNormalColor, s.btnModeDefault.GetComponent<UnityEngine.UI.Image>().color);

            // Four buttons: the HUD's pad shows, and holding its right button walks the player right.
            s.btnModeFourButton.onClick.Invoke();
            var pad = UnityEngine.Object.FindFirstObjectByType<OnScreenDpad>(FindObjectsInactive.Include);
            Assert.True(pad.gameObject.activeInHierarchy);
            var right = pad.GetComponentsInChildren<DpadButton>().Single(b => b.direction == Vector2.right);
            float x = p.transform.position.x;
            right.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            GameHost.Frame(10);
            right.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.True(p.transform.position.x > x + 0.3f, "walked right");
        }
        finally
        {
            AudioSettings.SetSfxEnabled(true);
            AudioSettings.SetMusicEnabled(true);
            EffectsSettings.Enabled = true;
            L.Doi(NgonNgu.vi);
        }

        // Log out: the server saves the character as the connection closes, and the login screen comes back.
        p.coins.Value = 4321;
        s.btnLogout.onClick.Invoke();
        Assert.True(SavedAs(user, "coins", 4321), "saved at logout");
        Assert.False(InstanceFinder.ClientManager.Started);
        Assert.False(s.panelSettings.activeSelf);
        var ui = Ui;
        Assert.True(GameHost.RunUntil(() => ui.gameObject.activeInHierarchy && ui.panelLogin.activeSelf, 3f), "the login screen");
    }

    [Fact]
    public void PhotoModeHidesTheHudAndBringsItBack()
    {
        var p = game.Login();
        // One press hides, a second brings each back: in the hub, then on another map.
        static void HidesAndBringsBack()
        {
            var hud = UnityEngine.Object.FindFirstObjectByType<SettingsUIManager>(FindObjectsInactive.Include).btnOpenSettings;
            var photo = GameObject.Find("Btn_AnGiaoDien").GetComponent<UnityEngine.UI.Button>();   // "Ẩn UI"
            photo.onClick.Invoke();
            // The settings button, the bag button and the quest button bar: each piece of the HUD canvas that holds them.
            static Transform Piece(Transform t) => t.parent.name == "HUDCanvas" ? t : Piece(t.parent);
            var groups = new[] { hud.transform, GameObject.Find("BtnBackpack").transform, GameObject.Find("ThanhNutCuonVong").transform }.Select(t => Piece(t).GetComponent<CanvasGroup>()).ToArray();
            Assert.All(groups, g => { Assert.Equal(0f, g.alpha); Assert.False(g.interactable); });
            photo.onClick.Invoke();
            Assert.All(groups, g => { Assert.Equal(1f, g.alpha); Assert.True(g.interactable); });
        }
        HidesAndBringsBack();
        p.GetComponent<PlayerTeleport>().ServerTeleportTo("City", Scenes.Arrival(Scenes.MapIndex("City")));
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "City"), "in City");
        HidesAndBringsBack();
    }

    // The dedicated server as the program is started: `Host -server -dbconn "..."` (the game reads its command line itself), read from its
    // console for a bounded time. With a database it starts the server and prepares its tables; without one DatabaseManager says so.
    internal static string RunServer(string args, params string[] until)
    {
        string host = typeof(GameHost).Assembly.Location, folder = Path.Combine(Path.GetTempPath(), "nongtrai-server-" + TestGame.NewId());
        Directory.CreateDirectory(folder);
        var info = new ProcessStartInfo("dotnet", "\"" + host + "\" " + args) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        var console = new StringBuilder();
        using var server = Process.Start(info);
        server.OutputDataReceived += (_, e) => { lock (console) console.AppendLine(e.Data); };
        server.ErrorDataReceived += (_, e) => { lock (console) console.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 30 && !server.HasExited)
        {
            lock (console) if (until.All(u => console.ToString().Contains(u))) break;
            Thread.Sleep(100);
        }
        if (!server.HasExited) server.Kill(true);
        server.WaitForExit(5000);
        try { Directory.Delete(folder, true); } catch (IOException) { }
        lock (console) return console.ToString();
    }

    [Fact]
    public void DedicatedServerStartsWithServerFlagAndPreparesTheDatabase()
    {
        string started = "[NetworkConnectUI] Server started successfully. runInBackground=true, FPS=30.";
        string console = RunServer("-server -dbconn \"" + TestGame.Db + "\"", started, "[ServerSceneLoader] Hoàn thành load tất cả Scene.");
        Assert.Contains("[DatabaseManager] Đã nạp cấu hình CSDL từ tham số dòng lệnh -dbconn.", console);
        Assert.Contains(started, console);
        Assert.Contains("[BugReport DB] Bảng bug_reports đã sẵn sàng.", console);
        Assert.DoesNotContain("KHÔNG AI ĐĂNG NHẬP ĐƯỢC", console);
        Assert.Equal(1, TestGame.Scalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'login_logs'"));

        // No -dbconn and no dbconfig.txt beside the program: the server still starts, and says that nobody can log in.
        console = RunServer("-server", started);
        Assert.Contains("[DatabaseManager] Thiếu file này thì KHÔNG AI ĐĂNG NHẬP ĐƯỢC.", console);
        Assert.Contains(started, console);
    }

    // The bot started with its gift code (-botcode): once logged in it redeems the code through the gift code panel.
    [Fact]
    public void TheBotRedeemsItsGiftCodeThroughThePanel()
    {
        string bot = "bot" + TestGame.NewId(), code = "GC" + TestGame.NewId();
        TestGame.Sql($"INSERT INTO giftcodes (code, max_uses, coins) VALUES ('{code}', 0, 300)");
        string console = RunServer($"-dbconn \"{TestGame.Db}\" -bot -bottk {bot} -botmk {TestGame.Pass} -botcode {code}", $"[Bot] Mã quà '{code}'");
        Assert.Contains($"[Bot] Mã quà '{code}': Thành công! Bạn nhận được:", console);
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM user_giftcodes WHERE username = @u AND code = '{code}'", bot));
    }
}
