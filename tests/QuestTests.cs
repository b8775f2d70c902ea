// The progression jobs run from where their user starts them (the quest book's panel and the quest givers, the tutorial, the check-in
// board, the admin tools), with what the client was sent or shows (GameNotice lines read from the log, the state the Target RPCs hand
// to the screens) and the rows in the database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class QuestTests : IDisposable
{
    readonly TestGame game = new TestGame();
    readonly List<string> notices = new List<string>();

    public QuestTests() => Application.logMessageReceived += Log;
    public void Dispose() { Application.logMessageReceived -= Log; game.Dispose(); }
    // Logs come from the database thread too.
    void Log(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]")) lock (notices) notices.Add(text); }
    bool Noticed(string part) { lock (notices) return notices.Any(n => n.Contains(part)); }
    string All { get { lock (notices) return string.Join("\n", notices); } }

    static long Col(string col, string user) => TestGame.Scalar("SELECT " + col + " FROM accounts WHERE username = @u", user);
    // The game writes these rows on its database thread: wait (running frames) until the row shows the change.
    static void Eventually(Func<bool> done, string what)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000) { GameHost.Frame(); System.Threading.Thread.Sleep(10); }
        Assert.True(done(), what);
    }
    static NvChinhTienDo Saved(string user) =>
        JsonUtility.FromJson<NvChinhTienDo>(TestGame.Text("SELECT nv_chinh FROM accounts WHERE username = @u", user) ?? "{}");

    // What the quest book holds on the client: the last state the server sent (NhiemVuChinhUI's own cache).
    static NvChinhGoiTin Book => (NvChinhGoiTin)typeof(NhiemVuChinhUI).GetField("goi", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // A progress row as the server writes it, e.g. Progress("\"nv\":1,\"buoc\":1").
    static string Progress(string fields) => "nv_chinh = '{" + fields + "}'";

    [Fact]
    public void QuestBookGetsItsStateAndTheMayorGivesTheFirstQuestOnlyAfterTheTutorialAndUpClose()
    {
        var p = game.Login(row: "huong_dan = 0");
        TestGame.Act(p);
        // The book asks for the state by itself a few seconds after the character appears.
        Assert.True(GameHost.RunUntil(() => Book != null, 10f), "quest state received");
        Assert.Equal(1, Book.td.nv);
        Assert.Equal(0, Book.td.buoc);
        Assert.False(Book.duocNhan);

        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        Assert.True(Noticed("Cháu cứ làm xong phần hướng dẫn tân thủ đã"), All);

        // Skipping the tutorial opens the quest line; the giver must still be close.
        p.CmdHdBoQua();
        GameHost.Frame(3);
        Eventually(() => Col("huong_dan", p.accountUsername) == HuongDanConfig.MOC_BO_QUA, "tutorial skipped");
        p.transform.position = Mayor(p) + new Vector3(30f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Trưởng Làng hơn!"), All);
        Assert.Equal(0, Book.td.buoc);

        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 1, "quest accepted");
        Assert.Equal(1, Book.td.buoc);
        Assert.True(Book.duocNhan);
    }

    [Fact]
    public void HudButtonOpensTheBookAtTheCurrentQuestAndItsCardsOpenFinishedPages()
    {
        var p = game.Login(row: "huong_dan = 1001, " + Progress("\"nv\":2,\"buoc\":1"));
        TestGame.Act(p);
        Assert.True(GameHost.RunUntil(() => Book != null && GameObject.Find("Btn_NhiemVu") != null, 10f), "state and HUD button");
        GameObject.Find("Btn_NhiemVu").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameHost.Frame();
        var book = GameObject.Find("BangNhiemVu");
        Assert.NotNull(book);
        string Page() => string.Join("|", book.GetComponentsInChildren<TMPro.TMP_Text>(true).Where(t => t.transform.parent.name == "ChiTiet").Select(t => t.text));
        Assert.Contains("Ai Trộm Hạt Giống", Page());
        // A finished quest's card opens its page; a locked one has no button.
        Assert.Null(book.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "TheNV3").GetComponent<UnityEngine.UI.Button>());
        book.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "TheNV1").onClick.Invoke();
        GameHost.Frame();
        book = GameObject.Find("BangNhiemVu");
        Assert.Contains("Làm quen Buôn Làng", Page());
    }

    static UnityEngine.UI.Button ButtonSaying(string text) =>
        UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.gameObject.activeInHierarchy && b.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(t => t.text == text));

    [Fact]
    public void GreetButtonBesideTheMayorOpensHisDialogAndItsAcceptButtonTakesTheQuest()
    {
        var p = game.Login(row: "huong_dan = 1001");
        TestGame.Act(p);
        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        Assert.True(GameHost.RunUntil(() => ButtonSaying("Nhiệm vụ") != null, 10f), "greet button over the Mayor");
        ButtonSaying("Nhiệm vụ").onClick.Invoke();
        GameHost.Frame();
        Assert.NotNull(ButtonSaying("Tiếp"));   // the Mayor's lines, page by page
        for (int i = 0; i < 5 && ButtonSaying("Nhận nhiệm vụ") == null; i++) { ButtonSaying("Tiếp")?.onClick.Invoke(); GameHost.Frame(); }
        Assert.NotNull(ButtonSaying("Nhận nhiệm vụ"));
        ButtonSaying("Nhận nhiệm vụ").onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal(1, Book.td.buoc);
        Eventually(() => Saved(p.accountUsername).buoc == 1, "quest accepted");
    }

    [Fact]
    public void FirstQuestGreetsTheLastVillagerUpCloseThenTheMayorsQuizRefusesAWrongAnswerAndPays()
    {
        // Every villager greeted but the farm-hands' manager of the hub.
        var chao = NhiemVuChinhDuLieu.DanhSachCanChao().Where(n => n.ma != "NPC_FarmWorkerShop").Select(n => "\"" + n.ma + "\"");
        var p = game.Login(row: "huong_dan = 1001, coins = 100, " + Progress("\"nv\":1,\"buoc\":1,\"gap\":[" + string.Join(",", chao) + "]"));
        TestGame.Act(p);
        p.transform.position = Mayor(p) + new Vector3(0f, 1f, 0f);
        p.CmdNvBatDauHoi();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 1, "quest accepted");

        var worker = NhiemVuChinhDuLieu.TimNPCTrongScene("NPC_FarmWorkerShop", p.gameObject.scene);
        p.transform.position = worker.position + new Vector3(20f, 0f, 0f);
        p.CmdNvChao("NPC_FarmWorkerShop");
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Người Quản Lý Nhân Công hơn!"), All);
        p.transform.position = worker.position + new Vector3(1f, 0f, 0f);
        p.CmdNvChao("NPC_FarmWorkerShop");
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).gap.Contains("NPC_FarmWorkerShop"), "greeted");
        Assert.Contains("NPC_FarmWorkerShop", Book.td.gap);

        p.transform.position = Mayor(p) + new Vector3(0f, 1f, 0f);
        p.CmdNvBatDauHoi();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 2, "quiz started");
        var td = Saved(p.accountUsername);
        Assert.NotEmpty(td.cau);
        Assert.Equal(td.cau, Book.td.cau);

        // A wrong answer: the question stays (the answers below start from it again).
        var q = NhiemVuChinhDuLieu.CAU_HOI[td.cau[0]];
        p.CmdNvTraLoi(0, (q.dung + 1) % q.dapAn.Length);
        GameHost.Frame(3);
        Assert.Equal(0, Book.td.cauDang);

        for (int i = 0; i < td.cau.Count; i++)
        {
            p.CmdNvTraLoi(i, NhiemVuChinhDuLieu.CAU_HOI[td.cau[i]].dung);
            GameHost.Frame(2);
        }
        Eventually(() => Saved(p.accountUsername).nv == 2, "quest 1 done");
        td = Saved(p.accountUsername);
        Assert.Equal(0, td.buoc);
        Assert.Equal(2, Book.td.nv);
        int xu = NhiemVuChinhConfig.Lay().quaXu;
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Làm Quen Buôn Làng\"!"), All);
        Eventually(() => Col("coins", p.accountUsername) == 100 + xu, "reward saved");
    }

    [Fact]
    public void SeedTheftCaseNeedsEveryWitnessAndTheRightOrderOfEvidence()
    {
        // The four witnesses in the City already heard; the hub's own one is left.
        var others = NhiemVu2DuLieu.NHAN_CHUNG.Where(n => n.ma != "NPC_FarmWorkerShop").Select(n => "\"" + n.ma + "\"");
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":2,\"buoc\":1,\"nghe\":[" + string.Join(",", others) + "]"));
        TestGame.Act(p);
        int[] dung = NhiemVu2DuLieu.VAT.Where(v => v.thu > 0).OrderBy(v => v.thu).Select(v => v.ma).ToArray();
        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvTrinh(dung);
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy hỏi chuyện đủ 5 nhân chứng trước đã!"), All);

        var worker = NhiemVuChinhDuLieu.TimNPCTrongScene("NPC_FarmWorkerShop", p.gameObject.scene);
        p.transform.position = worker.position + new Vector3(1f, 0f, 0f);
        p.CmdNvNghe("NPC_FarmWorkerShop");
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).nghe.Count == 5, "witness heard");

        // The evidence in the wrong order is refused; the right order after the wait closes the case.
        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvTrinh(dung.Reverse().ToArray());
        GameHost.Frame(3);
        Assert.False(Noticed("Ai Trộm Hạt Giống?"), All);
        Assert.Equal(2, Book.td.nv);
        GameHost.Frame((int)(NhiemVuChinhConfig.Lay().giayChoTrinhLai * 30) + 5);
        p.CmdNvTrinh(dung);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).nv == 3, "case closed");
        Assert.Equal(3, Book.td.nv);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Ai Trộm Hạt Giống?\"!"), All);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv2, p.coins.Value);
    }

    [Fact]
    public void HarvestFeastSeatingIsJudgedByTheGuestsWishes()
    {
        var khach = NhiemVu3DuLieu.KHACH.Select(k => "\"" + k.ma + "\"");
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":3,\"buoc\":1,\"nghe\":[" + string.Join(",", khach) + "]"));
        TestGame.Act(p);
        int[] sai = { 2, 3, 4, 5, 6, 7, 8 };
        int[] dung = null;
        Seat(new int[7], new bool[9], 0, ref dung);
        Assert.True(NhiemVu3DuLieu.SoKhoChiu(sai) > 0);

        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvXepCho(sai);
        GameHost.Frame(3);
        Assert.False(Noticed("Tiệc Mùa Gặt"), All);
        GameHost.Frame((int)(NhiemVuChinhConfig.Lay().giayChoTrinhLai * 30) + 5);
        p.CmdNvXepCho(dung);
        GameHost.Frame(3);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Tiệc Mùa Gặt\"!"), All);
        Assert.Equal(4, Book.td.nv);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv3, p.coins.Value);
        Eventually(() => Saved(p.accountUsername).nv == 4, "feast done");
    }

    [Fact]
    public void CensusLocksAWrongCountAndPaysWhenEveryCountIsRight()
    {
        PlayerStats Accept()
        {
            var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":30,\"buoc\":0"), newClient: true);
            TestGame.Act(p);
            p.transform.position = NhiemVuChinhDuLieu.TimNPCTrongScene("NPCElectionInteraction", p.gameObject.scene).position + new Vector3(1f, 0f, 0f);
            p.CmdNvNhan();
            GameHost.Frame(3);
            Assert.Equal(1, Book.td.buoc);
            Assert.NotEmpty(Book.td.dtCau);
            return p;
        }
        // A wrong count locks that question for a while.
        var a = Accept();
        int c0 = Book.td.dtCau[0];
        a.CmdNvNopDem(c0, NhiemVu30DuLieu.CAU[c0].dap + 1);
        GameHost.Frame(3);
        a.CmdNvNopDem(c0, NhiemVu30DuLieu.CAU[c0].dap);
        GameHost.Frame(3);
        Assert.True(Noticed("Câu này vừa nộp sai, đi đếm lại đi!"), All);
        Assert.Empty(Book.td.dtDung);

        var b = Accept();
        foreach (int c in Book.td.dtCau.ToArray()) { b.CmdNvNopDem(c, NhiemVu30DuLieu.CAU[c].dap); GameHost.Frame(2); }
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Điều Tra Dân Số\"!"), All);
        Assert.Equal(31, Book.td.nv);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv30, b.coins.Value);
        Eventually(() => Saved(b.accountUsername).nv == 31, "census done");
    }

    [Fact]
    public void PetitionTakesThreeSignaturesThatCostTheSignersAndIsHandedInAtTheOfficer()
    {
        var officer = NhiemVuChinhDuLieu.TimNPCTrongScene("NPCElectionInteraction", SceneManagerScene());
        var a = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":18,\"buoc\":1"));
        PlayerStats Signer(int coins) => game.Login(row: "huong_dan = 1001, coins = " + coins, newClient: true);
        var poor = Signer(0);
        var signers = new[] { Signer(100000), Signer(100000), Signer(100000) };
        foreach (var x in signers.Append(poor).Append(a)) x.transform.position = officer.position + new Vector3(2f, 0f, 0f);

        void Ask(PlayerStats who)
        {
            TestGame.Act(a);
            a.CmdNvXinKy(who.NetworkObject);
            GameHost.Frame(100);   // a request every few seconds at most
        }
        void Answer(PlayerStats who, bool yes)
        {
            TestGame.Act(who);
            who.CmdNvTraLoiKy(a.NetworkObject, yes);
            GameHost.Frame(3);
        }
        Ask(poor);
        Assert.True(Noticed(poor.playerName.Value + " không có nổi"), All);
        Ask(signers[0]);
        Answer(signers[0], false);
        Assert.True(Noticed(signers[0].playerName.Value + " đã từ chối ký đơn."), All);
        foreach (var x in signers) { Ask(x); Answer(x, true); }
        Assert.All(signers, x => Assert.InRange(x.coins.Value, 100000 - NhiemVu18DuLieu.MucCao(NhiemVuChinhConfig.Lay()), 100000 - NhiemVu18DuLieu.MucThap(NhiemVuChinhConfig.Lay())));
        Eventually(() => Saved(a.accountUsername).buoc == 2, "three signatures");

        TestGame.Act(a);
        a.transform.position = officer.position + new Vector3(30f, 0f, 0f);
        a.CmdNvNopDon();
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Cán Bộ Bầu Cử hơn!"), All);
        a.transform.position = officer.position + new Vector3(1f, 0f, 0f);
        a.CmdNvNopDon();
        GameHost.Frame(3);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Lá Đơn Ba Chữ Ký\"!"), All);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv18, a.coins.Value);
        Eventually(() => Saved(a.accountUsername).nv == 19, "petition handed in");
    }

    [Fact]
    public void DogReturnsTheKeysForABoneFromTheFarmHandsManager()
    {
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":4,\"buoc\":1,\"lanChoAn\":" + (NhiemVuChinhConfig.Lay().soLanToiDa - 1)));
        TestGame.Act(p);
        var dog = UnityEngine.Object.FindObjectsByType<DogAI>(FindObjectsSortMode.None).First(d => d.gameObject.scene == p.gameObject.scene);
        var worker = NhiemVuChinhDuLieu.TimNPCTrongScene("NPC_FarmWorkerShop", p.gameObject.scene);
        // No bone yet: the dog gets nothing.
        p.transform.position = dog.transform.position;
        p.CmdNvChoAn(dog.NetworkObject);
        GameHost.Frame(3);
        Assert.True(Noticed("Hết xương rồi!"), All);

        p.transform.position = worker.position + new Vector3(1f, 0f, 0f);
        p.CmdNvXinXuong();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).xuong == 1, "bone given");
        p.transform.position = dog.transform.position;
        p.CmdNvChoAn(dog.NetworkObject);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 2, "keys dropped");
        Assert.Equal(2, Book.td.buoc);

        p.transform.position = worker.position + new Vector3(1f, 0f, 0f);
        p.CmdNvTraDo();
        GameHost.Frame(3);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Lũ Chó Tha Chìa Khoá\"!"), All);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv4, p.coins.Value);
        Eventually(() => Saved(p.accountUsername).nv == 5, "keys returned");
    }

    // Where the quest giver stands in the player's map (PlayerStats.NvDungCanh looks it up the same way).
    static Vector3 Mayor(PlayerStats p) => NhiemVuChinhDuLieu.TimNPCTrongScene("NPCMayorInteraction", p.gameObject.scene).position;

    static UnityEngine.SceneManagement.Scene SceneManagerScene() => UnityEngine.SceneManagement.SceneManager.GetSceneByName(Scenes.First);

    // A seating (seats 2..8, one guest each) that leaves nobody unhappy.
    static void Seat(int[] ghe, bool[] dung, int k, ref int[] kq)
    {
        if (kq != null) return;
        if (k == ghe.Length) { if (NhiemVu3DuLieu.SoKhoChiu(ghe) == 0) kq = (int[])ghe.Clone(); return; }
        for (int g = 2; g <= 8; g++)
            if (!dung[g]) { dung[g] = true; ghe[k] = g; Seat(ghe, dung, k + 1, ref kq); dung[g] = false; }
    }

    static UnityEngine.UI.Button ButtonNamed(GameObject under, string name) =>
        under.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == name);

    [Fact]
    public void TutorialResumesAtItsStepHoldsPopupsAndPortalsAndItsSkipButtonEndsIt()
    {
        var p = game.Login(row: "huong_dan = 2");
        TestGame.Act(p);
        // The tutorial asks for its step by itself and resumes there; meanwhile popups wait and foreign portals are shut.
        Assert.True(GameHost.RunUntil(() => HuongDanUI.DangChay, 10f), "tutorial running");
        Assert.True(HuongDanUI.ChanBangTuBat);
        Assert.False(HuongDanUI.ChoPhepCong("City"));

        var tutorial = GameObject.Find("[HuongDanUI]");
        ButtonNamed(tutorial, "BoQua").onClick.Invoke();
        ButtonNamed(tutorial, "Co").onClick.Invoke();
        GameHost.Frame(3);
        Assert.False(HuongDanUI.DangChay);
        Assert.False(HuongDanUI.ChanBangTuBat);
        Eventually(() => Col("huong_dan", p.accountUsername) == HuongDanConfig.MOC_BO_QUA, "tutorial skipped");
    }

    [Fact]
    public void TutorialStepPaysItsMilestoneOnceAndSkippingEndsIt()
    {
        var p = game.Login(row: "huong_dan = 2, coins = 50");
        TestGame.Act(p);
        p.CmdHdBuoc(3);
        GameHost.Frame(3);
        Eventually(() => Col("huong_dan", p.accountUsername) == 3, "step saved");
        Assert.Equal(350, p.coins.Value);
        // Going back or repeating a step pays nothing.
        p.CmdHdBuoc(3);
        p.CmdHdBuoc(2);
        GameHost.Frame(3);
        Assert.Equal(350, p.coins.Value);

        p.CmdHdBoQua();
        GameHost.Frame(3);
        Eventually(() => Col("huong_dan", p.accountUsername) == HuongDanConfig.MOC_BO_QUA, "tutorial skipped");

        // Replay from the guide: a player watches it again (the step is kept); an admin is set back to step 0.
        HuongDanUI.XemLai();
        GameHost.Frame(3);
        Assert.True(HuongDanUI.DangChay);
        var admin = game.Login(row: "is_admin = 1, huong_dan = 1001", newClient: true);
        TestGame.Act(admin);
        admin.CmdHdXemLai();
        GameHost.Frame(3);
        Eventually(() => Col("huong_dan", admin.accountUsername) == 0, "admin's tutorial reset");
        Assert.Equal(HuongDanConfig.MOC_BO_QUA, Col("huong_dan", p.accountUsername));
    }

    [Fact]
    public void CheckInBoardShowsTodaysSlotAndPaysItOnce()
    {
        var p = game.Login(row: "huong_dan = 1001, coins = 0");
        TestGame.Act(p);
        var board = LoginRewardPanelUI.Instance;
        board.Open();
        GameHost.Frame(3);
        Assert.True(PlayerLoginReward.CoDuLieu);
        Assert.Equal(1, PlayerLoginReward.TrangThaiCuoi.mocKeTiep);
        var slot = board.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Ngay_1");
        Assert.True(slot.interactable);

        int vang = LoginRewardManager.Instance.QuaCuaNgay(1).vang;
        slot.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal(vang, p.coins.Value);
        Eventually(() => Col("coins", p.accountUsername) == vang, "reward saved");
        Assert.Contains("\"daNhan\":[1]", TestGame.Text("SELECT data FROM login7_player WHERE username = @u", p.accountUsername) ?? "");
        Assert.False(PlayerLoginReward.TrangThaiCuoi.nhanDuocNgay);

        // The next slot the same day is refused.
        GameHost.Frame(40);
        PlayerLoginReward.Local.CmdNhanMoc(2);
        GameHost.Frame(3);
        Assert.Equal(vang, p.coins.Value);
    }

    [Fact]
    public void AdminUnsticksAnOfflinePlayersQuestButNotForAPlayer()
    {
        var stuck = game.Login(row: Progress("\"nv\":5,\"buoc\":1"));
        string user = stuck.accountUsername;
        var admin = game.Login(row: "is_admin = 1", newClient: true);
        stuck.Owner.Disconnect(true);
        GameHost.Frame(10);

        TestGame.Act(admin);
        admin.CmdNvAdminNguoi(user, 1, 0);
        GameHost.Frame(3);
        Assert.True(Noticed("(offline): bỏ qua NV5 (bước 1) → NV6"), All);
        Eventually(() => Saved(user).nv == 6, "skipped to NV6");
        admin.CmdNvAdminNguoi(user, 3, 12);
        GameHost.Frame(3);
        Eventually(() => Saved(user).nv == 12, "jumped to NV12");

        // A player without admin rights changes nothing, by name or with the book's quick buttons.
        var other = game.Login(row: Progress("\"nv\":1,\"buoc\":1"), newClient: true);
        TestGame.Act(other);
        other.CmdNvAdminNguoi(user, 3, 30);
        other.CmdNvAdmin(1);
        GameHost.Frame(3);

        // The admin's quick button in the book: every villager greeted at once.
        TestGame.Act(admin);
        admin.CmdNvAdmin(1);
        GameHost.Frame(3);
        Assert.True(Noticed("[ADMIN] đã chào hết"), All);
        Eventually(() => Saved(admin.accountUsername).gap.Count == NhiemVuChinhDuLieu.DanhSachCanChao().Count, "all greeted");
        Assert.Equal(12, Saved(user).nv);
        Assert.Empty(Saved(other.accountUsername).gap);
    }
    [Fact]
    public void AchievementProgressKeptOfflineIsAddedAtLoginAndATierIsClaimedOnce()
    {
        var p = game.Login(row: "huong_dan = 1001, coins = 0, diamonds = 0");
        string user = p.accountUsername;
        ThanhTuu.Cong(p, LoaiThanhTuu.ThuHoachCay, 20);
        p.Owner.Disconnect(true);
        GameHost.Frame(10);
        // Harvests counted while the player is away wait in achievement_pending.
        ThanhTuu.CongTheoTaiKhoan(user, LoaiThanhTuu.ThuHoachCay, 35);
        Eventually(() => TestGame.Scalar("SELECT COUNT(*) FROM achievement_pending WHERE username = @u", user) > 0, "kept aside");

        p = game.Login(user: user, newClient: true);
        TestGame.Act(p);
        ThanhTuuGoiTin book = null;
        Action<ThanhTuuGoiTin> seen = g => book = g;
        PlayerStats.OnThanhTuu += seen;
        try
        {
            p.CmdXinThanhTuu();
            Assert.True(GameHost.RunUntil(() => book != null, 5f), "book sent");
        }
        finally { PlayerStats.OnThanhTuu -= seen; }
        Assert.Equal(55, book.dem[LoaiThanhTuu.ThuHoachCay]);
        Assert.Equal(0, book.daNhan[LoaiThanhTuu.ThuHoachCay]);

        p.CmdNhanThanhTuu((int)LoaiThanhTuu.ThuHoachCay);
        GameHost.Frame(3);
        Assert.True(Noticed("Nhận quà 1 bậc thành tựu: +10,000 xu"), All);
        Assert.Equal(10000, p.coins.Value);
        Assert.Equal(2, p.diamonds.Value);
        Eventually(() => Col("coins", user) == 10000, "reward saved");
        p.CmdNhanThanhTuu(-1);
        GameHost.Frame(3);
        Assert.True(Noticed("Chưa có quà nào để nhận"), All);
        Assert.Equal(10000, p.coins.Value);
    }

    [Fact]
    public void AdminFullFillsTheBookAndUnlocksTheRainbowCloakThatOnlyItsOwnerCanWear()
    {
        var p = game.Login();
        TestGame.Act(p);
        p.CmdBatAoCauVong(true);
        p.CmdChatFull();   // a player's "full" is only a chat line
        GameHost.Frame(3);
        Assert.True(Noticed("Bạn chưa có Áo Cầu Vồng!"), All);
        Assert.False(p.syncAoCauVong.Value);
        Assert.False(Noticed("[ADMIN] Đã FULL"), All);

        var admin = game.Login(row: "is_admin = 1", newClient: true);
        TestGame.Act(admin);
        admin.CmdChatFull();
        GameHost.Frame(3);
        Assert.True(Noticed("[ADMIN] Đã FULL sổ thành tựu (" + ThanhTuuConfig.Lay().danhSach.Count + " mục)"), All);
        Assert.True(admin.syncAoCauVong.Value);
        Eventually(() => (TestGame.Text("SELECT achievement_data FROM accounts WHERE username = @u", admin.accountUsername) ?? "").Contains("\"coAoCauVong\":true"), "book saved");
        admin.CmdBatAoCauVong(false);
        GameHost.Frame(3);
        Assert.False(admin.syncAoCauVong.Value);
    }

    [Fact]
    public void GoldenBoardListsTheTopAchieversFromTheDatabase()
    {
        // A player away from the game leads the board (points kept on the account row).
        var leader = game.Login();
        string name = leader.playerName.Value, user = leader.accountUsername;
        leader.Owner.Disconnect(true);
        GameHost.Frame(10);
        long top = TestGame.Scalar("SELECT IFNULL(MAX(achievement_points), 0) FROM accounts");
        TestGame.Sql("UPDATE accounts SET achievement_points = " + (top + 100) + " WHERE username = @u", user);

        var p = game.Login(newClient: true);
        TestGame.Act(p);
        BangVangDong[] rows = null;
        Action<BangVangDong[], int, int> seen = (d, hang, diem) => rows = d;
        PlayerStats.OnBangVang += seen;
        try
        {
            p.CmdXinBangVang();
            Eventually(() => rows != null, "board sent");
        }
        finally { PlayerStats.OnBangVang -= seen; }
        Assert.Equal(name, rows[0].ten);
        Assert.Equal(1, rows[0].hang);
        Assert.Equal(top + 100, rows[0].diem);
    }

    [Fact]
    public void PlaytimeMilestoneMailArrivesAndIsClaimedOnceThenDeleted()
    {
        string save = "{\"lastLoginDate\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\",\"totalPlayedSeconds\":298.0}";
        var p = game.Login(row: "coins = 0, mail_data = '" + save + "'");
        TestGame.Act(p);
        var box = p.GetComponent<PlayerMailbox>();
        Assert.Empty(box.mailbox);
        Assert.True(GameHost.RunUntil(() => box.mailbox.Count == 1, 10f), "milestone mail");
        var mail = box.mailbox[0];
        Assert.Equal("Quà online 5 phút", mail.title);
        Eventually(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Quà online 5 phút"), "row written");

        box.CmdClaimMail(mail.mailID);
        GameHost.Frame(3);
        Assert.True(Noticed("Đã nhận quà thành công!"), All);
        Assert.Equal(1000, p.coins.Value);
        box.CmdClaimMail(mail.mailID);
        GameHost.Frame(3);
        Assert.True(Noticed("Thư này đã được nhận quà trước đó!"), All);
        Assert.Equal(1000, p.coins.Value);

        box.CmdDeleteMail(mail.mailID);
        GameHost.Frame(3);
        Assert.Empty(box.mailbox);
    }

    [Fact]
    public void YearlyHonourBoardListsTheTopAndLastYearsRewardIsClaimedOnlyInJanuaryAndOnce()
    {
        var p = game.Login(row: "coins = 0, diamonds = 0");
        TestGame.Act(p);
        // Honour points earned from the seasonal events (the table is made on first use); enough to lead everyone so far.
        DatabaseManager.Instance.AddLifetimeHonorPoints(p.accountUsername, 1);
        Eventually(() => TestGame.Scalar("SELECT COUNT(*) FROM lifetime_honor_points WHERE username = @u", p.accountUsername) == 1, "row written");
        long top = TestGame.Scalar("SELECT MAX(total_points) FROM lifetime_honor_points");
        DatabaseManager.Instance.AddLifetimeHonorPoints(p.accountUsername, (int)Math.Min(int.MaxValue / 4, top + 1000));
        Eventually(() => TestGame.Scalar("SELECT total_points FROM lifetime_honor_points WHERE username = @u", p.accountUsername) > top, "row written");
        var time = global::TimeManager.Instance;
        time.AdminSetTime(10, 3, 4, 8, 0);
        GameHost.Frame(2);
        var board = YearlyHonorUIManager.Instance;
        var honor = YearlyHonorManager.Instance;
        honor.RequestTopDataServerRpc(4);
        GameHost.Frame(3);
        Assert.Equal(p.accountUsername, board.yearlyTop[0].username);

        honor.RequestClaimYearlyRewardServerRpc();
        GameHost.Frame(3);
        Assert.True(Noticed("Chỉ có thể nhận phần thưởng Talnetix Danh vào Tháng 1 hàng năm!"), All);
        Assert.Equal(0, p.coins.Value);

        time.AdminSetTime(1, 1, 5, 8, 0);
        GameHost.Frame(2);
        honor.RequestClaimYearlyRewardServerRpc();
        GameHost.Frame(3);
        Assert.True(Noticed("Chúc mừng bạn đã nhận thưởng Top 1 Talnetix Danh Cả Năm!"), All);
        Assert.Equal(50000, p.coins.Value);
        Assert.Equal(1, TestGame.Scalar("SELECT reward_claimed FROM yearly_event_rewards WHERE username = @u AND year = 4", p.accountUsername));
        Assert.True(board.yearlyTop[0].rewardClaimed);
        honor.RequestClaimYearlyRewardServerRpc();
        GameHost.Frame(3);
        Assert.True(Noticed("Bạn đã nhận phần thưởng Talnetix Danh này rồi!"), All);
        Assert.Equal(50000, p.coins.Value);
    }
}
