// The progression jobs run from where their user starts them (the quest book's panel and the quest givers, the tutorial, the check-in
// board, the admin tools), with what the client was sent or shows (GameNotice lines read from the log, the state the Target RPCs hand
// to the screens) and the rows in the database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public partial class QuestTests : IDisposable
{
    readonly TestGame game = new TestGame();
    readonly List<string> notices = new List<string>();

    public QuestTests()
    {
        Application.logMessageReceived += Log;
        // Each game here is a new start of the program, but the quest UI's "just finished" flags are static: cleared, as at a start.
        foreach (var f in typeof(NhiemVuChinhUI).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => f.Name.StartsWith("vuaXongNv"))) f.SetValue(null, false);
    }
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

    /// <summary>
    /// The Mayor refuses the quest while the tutorial is unfinished (huong_dan 0). Once it is
    /// skipped he still refuses from 30 units away. From 1 unit away he accepts, and buoc moves
    /// from 0 to 1 in both the saved row and the client's book.
    /// </summary>
    [Fact]
    public void QuestBookGetsItsStateAndTheMayorGivesTheFirstQuestOnlyAfterTheTutorialAndUpClose()
    {
        var p = game.Login(row: "huong_dan = 0");
        TestGame.Act(p);
        // The book asks for the state by itself a few seconds after the character appears.
        Assert.True(GameHost.RunUntil(() => Book != null, 10f), "quest state received");
        // A player with no nv_chinh value starts the book at nv 1, buoc 0, not yet allowed to take
        // it.
        Assert.Equal(1, Book.td.nv);
        Assert.Equal(0, Book.td.buoc);
        Assert.False(Book.duocNhan);

        // One unit to the right counts as close enough; the helpers that walk the player to an NPC
        // use the same kind of small offset.
        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        Assert.True(Noticed("Cháu cứ làm xong phần hướng dẫn tân thủ đã"), All);

        // Skipping the tutorial opens the quest line; the giver must still be close.
        p.CmdHdBoQua();
        GameHost.Frame(3);
        // The skip is checked in the accounts row before the next attempt, so the refusal that
        // follows can only come from the distance.
        Eventually(() => Col("huong_dan", p.accountUsername) == HuongDanConfig.MOC_BO_QUA, "tutorial skipped");
        p.transform.position = Mayor(p) + new Vector3(30f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Trưởng Làng hơn!"), All);
        // Read straight from the client's cache: the refused attempt brought no state with a
        // higher buoc.
        Assert.Equal(0, Book.td.buoc);

        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 1, "quest accepted");
        Assert.Equal(1, Book.td.buoc);
        Assert.True(Book.duocNhan);
    }

    /// <summary>
    /// With nv 2 the book opens at quest 2's page. Quest 3's card, not yet reached, carries no
    /// Button component. Quest 1's card, finished, opens quest 1's page.
    /// </summary>
    [Fact]
    public void HudButtonOpensTheBookAtTheCurrentQuestAndItsCardsOpenFinishedPages()
    {
        // huong_dan = 1001 is the value these tests give every player whose tutorial is behind
        // them.
        var p = game.Login(row: "huong_dan = 1001, " + Progress("\"nv\":2,\"buoc\":1"));
        TestGame.Act(p);
        Assert.True(GameHost.RunUntil(() => Book != null && GameObject.Find("Btn_NhiemVu") != null, 10f), "state and HUD button");
        GameObject.Find("Btn_NhiemVu").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameHost.Frame();
        var book = GameObject.Find("BangNhiemVu");
        Assert.NotNull(book);
        // Page closes over the variable `book`, so after the reassignment below it reads the panel
        // found then. Only texts whose direct parent is named ChiTiet count, inactive ones
        // included, joined with "|".
        string Page() => string.Join("|", book.GetComponentsInChildren<TMPro.TMP_Text>(true).Where(t => t.transform.parent.name == "ChiTiet").Select(t => t.text));
        Assert.Contains("Ai Trộm Hạt Giống", Page());
        // A finished quest's card opens its page; a locked one has no button.
        Assert.Null(book.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "TheNV3").GetComponent<UnityEngine.UI.Button>());
        book.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "TheNV1").onClick.Invoke();
        GameHost.Frame();
        // The panel is looked up again after the tap, in case the card's click replaced the
        // GameObject found before.
        book = GameObject.Find("BangNhiemVu");
        Assert.Contains("Làm quen Buôn Làng", Page());
    }

    /// <summary>
    /// Returns the first active Button with a child text exactly equal to `text`; inactive children
    /// are counted. FindObjectsSortMode.None leaves the order open, so when two active buttons show
    /// the same text either may come back. Returns null when no button matches.
    /// </summary>
    static UnityEngine.UI.Button ButtonSaying(string text) =>
        UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.gameObject.activeInHierarchy && b.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(t => t.text == text));

    [Fact]
    public void GreetButtonBesideTheMayorOpensHisDialogAndItsAcceptButtonTakesTheQuest()
    {
        var p = game.Login(row: "huong_dan = 1001");
        TestGame.Act(p);
        AcceptTheMayorsQuest(p);
    }

    // Beside the Mayor: his greet button opens his dialog, its pages lead to its accept button, which takes the first quest.
    static void AcceptTheMayorsQuest(PlayerStats p)
    {
        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        // The greet button shows over the Mayor some frames after the player moves beside him;
        // RunUntil allows up to 10 seconds.
        Assert.True(GameHost.RunUntil(() => ButtonSaying("Nhiệm vụ") != null, 10f), "greet button over the Mayor");
        ButtonSaying("Nhiệm vụ").onClick.Invoke();
        GameHost.Frame();
        Assert.NotNull(ButtonSaying("Tiếp"));   // the Mayor's lines, page by page
        // At most five page turns. The "?." lets a missing "Tiếp" pass quietly so the loop ends on
        // its bound; the NotNull below then reports that the accept button never appeared.
        for (int i = 0; i < 5 && ButtonSaying("Nhận nhiệm vụ") == null; i++) { ButtonSaying("Tiếp")?.onClick.Invoke(); GameHost.Frame(); }
        Assert.NotNull(ButtonSaying("Nhận nhiệm vụ"));
        ButtonSaying("Nhận nhiệm vụ").onClick.Invoke();
        // The client's cache is checked first, then the saved row, which the database thread may
        // write later.
        Assert.True(GameHost.RunUntil(() => Book.td.buoc == 1), "the book shows the quest taken");
        Eventually(() => Saved(p.accountUsername).buoc == 1, "quest accepted");
    }

    /// <summary>
    /// Quest 1 starts with every villager greeted but two. Greeting is refused from afar, and each
    /// greet counts only that NPC. In the quiz, one wrong answer leaves the current question at 0,
    /// and the right answers finish the quest with coins and a gem.
    /// </summary>
    [Fact]
    public void FirstQuestGreetsTheLastVillagersUpCloseThenTheMayorsQuizRefusesAWrongAnswerAndPays()
    {
        // Every villager greeted but the hub's flower lady (Cô Hoa) and summer chef (Bếp Trưởng).
        string[] last = { "NPCSummerEventInteraction", "NPCSpringEventInteraction" };
        // Every ma that DanhSachCanChao lists, except the two in `last`, is quoted, so that
        // string.Join below gives a JSON array such as ["A","B"] for the gap field.
        var chao = NhiemVuChinhDuLieu.DanhSachCanChao().Where(n => !last.Contains(n.ma)).Select(n => "\"" + n.ma + "\"");
        // coins = 100 gives a known base: the reward is checked below as 100 + quaXu.
        var p = game.Login(row: "huong_dan = 1001, coins = 100, " + Progress("\"nv\":1,\"buoc\":1,\"gap\":[" + string.Join(",", chao) + "]"));
        TestGame.Act(p);
        p.transform.position = Mayor(p) + new Vector3(0f, 1f, 0f);
        // With two villagers still ungreeted this call must not start the quiz; buoc staying 1 is
        // what the next check shows.
        p.CmdNvBatDauHoi();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 1, "quest accepted");

        var chef = NhiemVuChinhDuLieu.TimNPCTrongScene(last[0], p.gameObject.scene);
        // 20 units from the chef is beyond greeting reach, so the notice naming him is expected.
        p.transform.position = chef.position + new Vector3(20f, 0f, 0f);
        p.CmdNvChao(last[0]);
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Bếp Trưởng Mùa Hè hơn!"), All);
        // Beside each, the greet button greets that one and nobody else.
        for (int i = 0; i < last.Length; i++)
        {
            Near(p, last[i]);
            Dialog("Đã hiểu", "Chào hỏi");
            // Counting only the `last` entries in gap shows that each greet added exactly one NPC:
            // 1 after the first round, 2 after the second. The lambda reads i during the wait
            // inside the same round, so it sees the current value.
            Eventually(() => Saved(p.accountUsername).gap.Count(ma => last.Contains(ma)) == i + 1, "greeted " + last[i]);
            Assert.Contains(last[i], Saved(p.accountUsername).gap);
        }

        p.transform.position = Mayor(p) + new Vector3(0f, 1f, 0f);
        p.CmdNvBatDauHoi();
        GameHost.Frame(3);
        // With every NPC greeted, the same call now starts the quiz: buoc becomes 2 and the drawn
        // question indices land in cau.
        Eventually(() => Saved(p.accountUsername).buoc == 2, "quiz started");
        var td = Saved(p.accountUsername);
        Assert.NotEmpty(td.cau);
        // The client's book holds the same draw the server saved.
        Assert.Equal(td.cau, Book.td.cau);

        // A wrong answer: the question stays (the answers below start from it again).
        var q = NhiemVuChinhDuLieu.CAU_HOI[td.cau[0]];
        // (dung + 1) % dapAn.Length picks another answer whenever a question has more than one:
        // with 4 answers and dung 3 it sends 0.
        p.CmdNvTraLoi(0, (q.dung + 1) % q.dapAn.Length);
        GameHost.Frame(3);
        Assert.Equal(0, Book.td.cauDang);

        // Answers each drawn question by its position i, in order, with the table's right index.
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
        // The inventory JSON is searched as plain text for the gem's item name.
        Eventually(() => TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername)?.Contains("Ngọc Lam Bảo Cấp 1") == true, "the gem in the bag");
    }

    /// <summary>
    /// The saved quiz has a second index equal to CAU_HOI.Length, one past the table's end. After
    /// question 0 is answered right, the answer sent for index 1 ends the quiz and finishes quest
    /// 1.
    /// </summary>
    [Fact]
    public void FirstQuestsQuizEndsWhenItsLastQuestionIsNoLongerInTheTable()
    {
        // A quiz drawn from a longer table: its last question is gone and is skipped, which ends the quiz.
        var p = game.Login(row: "huong_dan = 1001, " + Progress("\"nv\":1,\"buoc\":2,\"cau\":[0," + NhiemVuChinhDuLieu.CAU_HOI.Length + "],\"cauDang\":0"));
        TestGame.Act(p);
        p.transform.position = Mayor(p) + new Vector3(0f, 1f, 0f);
        p.CmdNvTraLoi(0, NhiemVuChinhDuLieu.CAU_HOI[0].dung);
        GameHost.Frame(2);
        // Answer 0 is sent for the question that is no longer in the table; only the call reaching
        // the server matters here.
        p.CmdNvTraLoi(1, 0);
        GameHost.Frame(2);
        Eventually(() => Saved(p.accountUsername).nv == 2, "quest 1 done");
        Assert.Equal(2, Book.td.nv);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Làm Quen Buôn Làng\"!"), All);
    }

    /// <summary>
    /// Quest 2 refuses the evidence until five witnesses are heard and refuses it in reversed
    /// order. After giayChoTrinhLai has passed, the right order closes the case and pays quaXuNv2.
    /// </summary>
    [Fact]
    public void SeedTheftCaseNeedsEveryWitnessAndTheRightOrderOfEvidence()
    {
        // The four witnesses in the City already heard; the hub's own one is left.
        var others = NhiemVu2DuLieu.NHAN_CHUNG.Where(n => n.ma != "NPC_FarmWorkerShop").Select(n => "\"" + n.ma + "\"");
        // nghe holds the four witnesses other than NPC_FarmWorkerShop, so exactly one is left, as
        // the five-witness notice below expects.
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":2,\"buoc\":1,\"nghe\":[" + string.Join(",", others) + "]"));
        TestGame.Act(p);
        // The right order is every VAT entry with thu above 0, sorted by thu and sent as its ma;
        // entries with thu 0 are left out.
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
        // Reversed, the sequence differs from dung whenever it holds two distinct entries.
        p.CmdNvTrinh(dung.Reverse().ToArray());
        GameHost.Frame(3);
        // The quest's title appears in no notice, so no completion was announced.
        Assert.False(Noticed("Ai Trộm Hạt Giống?"), All);
        Assert.Equal(2, Book.td.nv);
        // The same seconds-to-frames rule as Wait: giayChoTrinhLai × 30 frames plus 5, so the
        // second attempt falls after the wait.
        GameHost.Frame((int)(NhiemVuChinhConfig.Lay().giayChoTrinhLai * 30) + 5);
        p.CmdNvTrinh(dung);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).nv == 3, "case closed");
        Assert.Equal(3, Book.td.nv);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Ai Trộm Hạt Giống?\"!"), All);
        // The player started at 0 coins, so the balance equals quaXuNv2 exactly.
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv2, p.coins.Value);
    }

    /// <summary>
    /// The seating is judged by SoKhoChiu. The in-order seating 2..8 is first shown to upset
    /// someone and is refused. A seating found by Seat, with SoKhoChiu 0, then completes quest 3.
    /// </summary>
    [Fact]
    public void HarvestFeastSeatingIsJudgedByTheGuestsWishes()
    {
        // Every guest is already heard, so only the seating is left.
        var khach = NhiemVu3DuLieu.KHACH.Select(k => "\"" + k.ma + "\"");
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":3,\"buoc\":1,\"nghe\":[" + string.Join(",", khach) + "]"));
        TestGame.Act(p);
        // Guest k sits in seat k + 2: seats 2 to 8 in order.
        int[] sai = { 2, 3, 4, 5, 6, 7, 8 };
        int[] dung = null;
        // Fills `dung` by backtracking; it stays null if no seating pleases everyone.
        Seat(new int[7], new bool[9], 0, ref dung);
        // A precondition of the test: if the in-order seating happened to please everyone, the
        // refusal below would prove nothing.
        Assert.True(NhiemVu3DuLieu.SoKhoChiu(sai) > 0);

        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvXepCho(sai);
        GameHost.Frame(3);
        Assert.False(Noticed("Tiệc Mùa Gặt"), All);
        // Waits out giayChoTrinhLai before the second try.
        GameHost.Frame((int)(NhiemVuChinhConfig.Lay().giayChoTrinhLai * 30) + 5);
        p.CmdNvXepCho(dung);
        GameHost.Frame(3);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Tiệc Mùa Gặt\"!"), All);
        Assert.Equal(4, Book.td.nv);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv3, p.coins.Value);
        Eventually(() => Saved(p.accountUsername).nv == 4, "feast done");
    }

    /// <summary>
    /// Census, quest 30. A wrong count locks its question, so the right count sent straight after
    /// is refused. A second player who sends each right count once finishes the quest.
    /// </summary>
    [Fact]
    public void CensusLocksAWrongCountAndPaysWhenEveryCountIsRight()
    {
        // This local Accept hides the instance method of the same name. Each call logs in a new
        // client on nv 30, buoc 0, and takes the quest beside NPCElectionInteraction.
        PlayerStats Accept()
        {
            var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":30,\"buoc\":0"), newClient: true);
            TestGame.Act(p);
            p.transform.position = NhiemVuChinhDuLieu.TimNPCTrongScene("NPCElectionInteraction", p.gameObject.scene).position + new Vector3(1f, 0f, 0f);
            p.CmdNvNhan();
            GameHost.Frame(3);
            // Read from the client cache without Eventually, so three frames must be enough for
            // the new state to arrive.
            Assert.Equal(1, Book.td.buoc);
            Assert.NotEmpty(Book.td.dtCau);
            return p;
        }
        // A wrong count locks that question for a while.
        var a = Accept();
        int c0 = Book.td.dtCau[0];
        // dap + 1 is a wrong count for any question.
        a.CmdNvNopDem(c0, NhiemVu30DuLieu.CAU[c0].dap + 1);
        GameHost.Frame(3);
        a.CmdNvNopDem(c0, NhiemVu30DuLieu.CAU[c0].dap);
        GameHost.Frame(3);
        Assert.True(Noticed("Câu này vừa nộp sai, đi đếm lại đi!"), All);
        // The right count, sent after the wrong one, left dtDung empty, so the lock refused it.
        Assert.Empty(Book.td.dtDung);

        // A new player, so the first player's locked question plays no part.
        var b = Accept();
        // ToArray copies the questions before the loop, so state the server pushes between answers
        // does not change what is iterated.
        foreach (int c in Book.td.dtCau.ToArray()) { b.CmdNvNopDem(c, NhiemVu30DuLieu.CAU[c].dap); GameHost.Frame(2); }
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Điều Tra Dân Số\"!"), All);
        Assert.Equal(31, Book.td.nv);
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv30, b.coins.Value);
        Eventually(() => Saved(b.accountUsername).nv == 31, "census done");
    }

    /// <summary>
    /// A petition needs three signatures. A signer with 0 coins is refused, a refusal is reported,
    /// and three paying signers move the petitioner to buoc 2. The petition is handed in only close
    /// to the officer.
    /// </summary>
    [Fact]
    public void PetitionTakesThreeSignaturesThatCostTheSignersAndIsHandedInAtTheOfficer()
    {
        // Found by scene name before any player logs in, so Scenes.First must already be loaded;
        // GetSceneByName returns an invalid Scene otherwise.
        var officer = NhiemVuChinhDuLieu.TimNPCTrongScene("NPCElectionInteraction", SceneManagerScene());
        var a = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":18,\"buoc\":1"));
        PlayerStats Signer(int coins) => game.Login(row: "huong_dan = 1001, coins = " + coins, newClient: true);
        var poor = Signer(0);
        var signers = new[] { Signer(100000), Signer(100000), Signer(100000) };
        // Everyone stands 2 units from the officer, and so close to one another.
        foreach (var x in signers.Append(poor).Append(a)) x.transform.position = officer.position + new Vector3(2f, 0f, 0f);

        // Ask and Answer each call TestGame.Act with the player whose command follows: requests
        // come from a, replies from the signer.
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
        // The refusal notice begins with the poor signer's name.
        Assert.True(Noticed(poor.playerName.Value + " không có nổi"), All);
        Ask(signers[0]);
        Answer(signers[0], false);
        Assert.True(Noticed(signers[0].playerName.Value + " đã từ chối ký đơn."), All);
        foreach (var x in signers) { Ask(x); Answer(x, true); }
        // Each signer paid an amount between MucThap and MucCao of the config, so each balance
        // lies between 100000 − MucCao and 100000 − MucThap.
        Assert.All(signers, x => Assert.InRange(x.coins.Value, 100000 - NhiemVu18DuLieu.MucCao(NhiemVuChinhConfig.Lay()), 100000 - NhiemVu18DuLieu.MucThap(NhiemVuChinhConfig.Lay())));
        Eventually(() => Saved(a.accountUsername).buoc == 2, "three signatures");

        TestGame.Act(a);
        // At 30 units away the hand-in is refused with the closeness notice; at 1 unit it goes
        // through.
        a.transform.position = officer.position + new Vector3(30f, 0f, 0f);
        a.CmdNvNopDon();
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Cán Bộ Bầu Cử hơn!"), All);
        a.transform.position = officer.position + new Vector3(1f, 0f, 0f);
        a.CmdNvNopDon();
        GameHost.Frame(3);
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"Lá Đơn Ba Chữ Ký\"!"), All);
        // a started at 0 coins and the signatures cost only the signers, so a's balance equals the
        // reward.
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv18, a.coins.Value);
        Eventually(() => Saved(a.accountUsername).nv == 19, "petition handed in");
    }

    /// <summary>
    /// Quest 4. Feeding the dog without a bone fails. A bone from NPC_FarmWorkerShop lets the
    /// feeding move buoc to 2, and the keys are returned to the same worker.
    /// </summary>
    [Fact]
    public void DogReturnsTheKeysForABoneFromTheFarmHandsManager()
    {
        // lanChoAn starts at soLanToiDa − 1.
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":4,\"buoc\":1,\"lanChoAn\":" + (NhiemVuChinhConfig.Lay().soLanToiDa - 1)));
        TestGame.Act(p);
        // The dog in the player's own scene; First throws if there is none.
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
        // xuong 1 is the bone the worker handed over.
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
        // Coins started at 0, so the balance is exactly the quest 4 reward.
        Assert.Equal(NhiemVuChinhConfig.Lay().quaXuNv4, p.coins.Value);
        Eventually(() => Saved(p.accountUsername).nv == 5, "keys returned");
    }

    // Where the quest giver stands in the player's map (PlayerStats.NvDungCanh looks it up the same way).
    static Vector3 Mayor(PlayerStats p) => NhiemVuChinhDuLieu.TimNPCTrongScene("NPCMayorInteraction", p.gameObject.scene).position;

    /// <summary>
    /// The scene named Scenes.First; it is valid only while that scene is loaded.
    /// </summary>
    static UnityEngine.SceneManagement.Scene SceneManagerScene() => UnityEngine.SceneManagement.SceneManager.GetSceneByName(Scenes.First);

    // A seating (seats 2..8, one guest each) that leaves nobody unhappy.
    static void Seat(int[] ghe, bool[] dung, int k, ref int[] kq)
    {
        // Stops the whole search once one seating has been kept.
        if (kq != null) return;
        // All seven guests are seated. The seating is kept only if SoKhoChiu is 0, and as a copy,
        // because ghe is reused by the other branches.
        if (k == ghe.Length) { if (NhiemVu3DuLieu.SoKhoChiu(ghe) == 0) kq = (int[])ghe.Clone(); return; }
        // Each of seats 2 to 8 is taken at most once. `dung` is indexed by seat number, so its
        // entries 0 and 1 stay unused. At most 7! = 5040 full seatings are tried.
        for (int g = 2; g <= 8; g++)
            if (!dung[g]) { dung[g] = true; ghe[k] = g; Seat(ghe, dung, k + 1, ref kq); dung[g] = false; }
    }

    /// <summary>
    /// Searches inactive children too. First throws when no Button has that name, which fails the
    /// test at that point.
    /// </summary>
    static UnityEngine.UI.Button ButtonNamed(GameObject under, string name) =>
        under.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == name);

    /// <summary>
    /// Mid-tutorial (huong_dan 2), popups are held and the City portal is shut. "BoQua" followed by
    /// the confirming "Co" stops the tutorial, releases popups and saves MOC_BO_QUA.
    /// </summary>
    [Fact]
    public void TutorialResumesAtItsStepHoldsPopupsAndPortalsAndItsSkipButtonEndsIt()
    {
        var p = game.Login(row: "huong_dan = 2");
        TestGame.Act(p);
        // The tutorial asks for its step by itself and resumes there; meanwhile popups wait and foreign portals are shut.
        Assert.True(GameHost.RunUntil(() => HuongDanUI.DangChay, 10f), "tutorial running");
        Assert.True(HuongDanUI.ChanBangTuBat);
        // ChoPhepCong is asked about the "City" portal only.
        Assert.False(HuongDanUI.ChoPhepCong("City"));

        var tutorial = GameObject.Find("[HuongDanUI]");
        ButtonNamed(tutorial, "BoQua").onClick.Invoke();
        // The first press only opens the confirmation; "Co" answers it.
        ButtonNamed(tutorial, "Co").onClick.Invoke();
        GameHost.Frame(3);
        Assert.False(HuongDanUI.DangChay);
        Assert.False(HuongDanUI.ChanBangTuBat);
        Eventually(() => Col("huong_dan", p.accountUsername) == HuongDanConfig.MOC_BO_QUA, "tutorial skipped");
    }

    /// <summary>
    /// Step 3 pays its milestone once, repeating it or going back pays nothing, and skipping saves
    /// MOC_BO_QUA. A replay on the client runs the tutorial again, while an admin's replay resets
    /// the saved step.
    /// </summary>
    [Fact]
    public void TutorialStepPaysItsMilestoneOnceAndSkippingEndsIt()
    {
        var p = game.Login(row: "huong_dan = 2, coins = 50");
        TestGame.Act(p);
        p.CmdHdBuoc(3);
        GameHost.Frame(3);
        Eventually(() => Col("huong_dan", p.accountUsername) == 3, "step saved");
        // 50 to 350: the step 3 milestone is worth 300 coins.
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
        // The client replay for the skipped player runs the tutorial, while its saved step stays
        // MOC_BO_QUA, as the last check shows.
        Assert.True(HuongDanUI.DangChay);
        var admin = game.Login(row: "is_admin = 1, huong_dan = 1001", newClient: true);
        TestGame.Act(admin);
        // The same replay asked by an admin sets the admin's saved step back to 0.
        admin.CmdHdXemLai();
        GameHost.Frame(3);
        Eventually(() => Col("huong_dan", admin.accountUsername) == 0, "admin's tutorial reset");
        // The admin's reset touched only the admin's own row.
        Assert.Equal(HuongDanConfig.MOC_BO_QUA, Col("huong_dan", p.accountUsername));
    }

    [Fact]
    public void CheckInBoardReopenedFromItsHudButtonShowsTodaysSlotAndPaysItOnce()
    {
        var p = game.Login(row: "huong_dan = 1001, coins = 0");
        TestGame.Act(p);
        var board = LoginRewardPanelUI.Instance;
        UnityEngine.UI.Button Named(string ten) => board.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == ten);
        // Closed (it may have opened by itself at login), then reopened from the HUD's check-in button.
        Assert.True(GameHost.RunUntil(() => PlayerLoginReward.CoDuLieu), "check-in state");
        // The wait for CoDuLieu just above means the check-in state has arrived before the board
        // is closed and reopened.
        Named("BtnDong").onClick.Invoke();
        GameObject.Find("Btn_DiemDanh").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameHost.Frame(3);
        // A new player's next slot is 1.
        Assert.Equal(1, PlayerLoginReward.TrangThaiCuoi.mocKeTiep);
        var slot = Named("Ngay_1");
        Assert.True(slot.interactable && slot.gameObject.activeInHierarchy);

        // Day 1's gold. Coins started at 0, so after the tap the balance equals it.
        int vang = LoginRewardManager.Instance.QuaCuaNgay(1).vang;
        slot.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal(vang, p.coins.Value);
        Eventually(() => Col("coins", p.accountUsername) == vang, "reward saved");
        // The claim is saved in login7_player's data JSON as daNhan [1].
        Assert.Contains("\"daNhan\":[1]", TestGame.Text("SELECT data FROM login7_player WHERE username = @u", p.accountUsername) ?? "");
        Assert.False(PlayerLoginReward.TrangThaiCuoi.nhanDuocNgay);

        // The next slot the same day is refused.
        GameHost.Frame(40);
        // Sent straight through PlayerLoginReward.Local's command, so the refusal comes from the
        // server, not from the board's slot state.
        PlayerLoginReward.Local.CmdNhanMoc(2);
        GameHost.Frame(3);
        Assert.Equal(vang, p.coins.Value);
    }

    /// <summary>
    /// The admin moves an offline player's quest, first by skipping it and then by setting a
    /// number. A non-admin's calls change nothing. The admin's quick button greets every villager
    /// for the admin alone.
    /// </summary>
    [Fact]
    public void AdminUnsticksAnOfflinePlayersQuestButNotForAPlayer()
    {
        var stuck = game.Login(row: Progress("\"nv\":5,\"buoc\":1"));
        string user = stuck.accountUsername;
        var admin = game.Login(row: "is_admin = 1", newClient: true);
        // The stuck player goes offline, so the admin's commands act on the saved row, and the
        // notice says "(offline)".
        stuck.Owner.Disconnect(true);
        GameHost.Frame(10);

        TestGame.Act(admin);
        // Mode 1 skips the current quest: NV5 at buoc 1 becomes NV6.
        admin.CmdNvAdminNguoi(user, 1, 0);
        GameHost.Frame(3);
        Assert.True(Noticed("(offline): bỏ qua NV5 (bước 1) → NV6"), All);
        Eventually(() => Saved(user).nv == 6, "skipped to NV6");
        // Mode 3 sets the quest to the number given, here 12.
        admin.CmdNvAdminNguoi(user, 3, 12);
        GameHost.Frame(3);
        Eventually(() => Saved(user).nv == 12, "jumped to NV12");

        // A player without admin rights changes nothing, by name or with the book's quick buttons.
        var other = game.Login(row: Progress("\"nv\":1,\"buoc\":1"), newClient: true);
        TestGame.Act(other);
        // The non-admin's two calls are judged below: user stays at NV12 and other's gap stays
        // empty.
        other.CmdNvAdminNguoi(user, 3, 30);
        other.CmdNvAdmin(1);
        GameHost.Frame(3);

        // The admin's quick button in the book: every villager greeted at once.
        TestGame.Act(admin);
        admin.CmdNvAdmin(1);
        GameHost.Frame(3);
        Assert.True(Noticed("[ADMIN] đã chào hết"), All);
        // The admin's own gap now lists as many NPCs as DanhSachCanChao returns.
        Eventually(() => Saved(admin.accountUsername).gap.Count == NhiemVuChinhDuLieu.DanhSachCanChao().Count, "all greeted");
        Assert.Equal(12, Saved(user).nv);
        Assert.Empty(Saved(other.accountUsername).gap);
    }
    /// <summary>
    /// Harvests add up across a logout: 20 counted online plus 99980 counted while offline make
    /// 100000 at the next login. Claiming all five tiers pays the sums in the notice once, and the
    /// precious-stone box opened from the bag turns into Đá Máu Cấp 2.
    /// </summary>
    [Fact]
    public void AchievementProgressKeptOfflineIsAddedAtLoginAndItsTiersAreClaimedOnceWithTheirBoxesAndTitle()
    {
        var p = game.Login(row: "huong_dan = 1001, coins = 0, diamonds = 0");
        string user = p.accountUsername;
        ThanhTuu.Cong(p, LoaiThanhTuu.ThuHoachCay, 20);
        p.Owner.Disconnect(true);
        GameHost.Frame(10);
        // Harvests counted while the player is away wait in achievement_pending.
        ThanhTuu.CongTheoTaiKhoan(user, LoaiThanhTuu.ThuHoachCay, 99980);
        // Counted by account name while no player object exists; the row kept in
        // achievement_pending is what this waits for.
        Eventually(() => TestGame.Scalar("SELECT COUNT(*) FROM achievement_pending WHERE username = @u", user) > 0, "kept aside");

        p = game.Login(user: user, newClient: true);
        TestGame.Act(p);
        // The book: Ông Lão Lang Thang tapped, his window's Thành Tựu tab.
        ThanhTuuGoiTin book = null;
        // Hooked before the window opens so the book's state is not missed; the finally unhooks it
        // even when the wait fails.
        Action<ThanhTuuGoiTin> seen = g => book = g;
        PlayerStats.OnThanhTuu += seen;
        var window = WandererUI.Instance.mainPanel;
        try
        {
            p.transform.position = Scenes.ThuyHuu;
            // NPC_Wanderer is tapped by sending OnMouseDown to its GameObject, the message Unity
            // sends on a click on its collider.
            PlayerLoopStandIn.SendMessage(UnityEngine.Object.FindObjectOfType<NPC_Wanderer>().gameObject, "OnMouseDown");
            GameHost.Frame(2);
            ButtonNamed(window, "The_1").onClick.Invoke();
            // Waits for a book whose harvest count is above 0, so an earlier state without the
            // count is not taken.
            Assert.True(GameHost.RunUntil(() => book != null && book.dem[LoaiThanhTuu.ThuHoachCay] > 0, 5f), "book sent");
        }
        finally { PlayerStats.OnThanhTuu -= seen; }
        // 20 + 99980 = 100000: the offline count was added at login.
        Assert.Equal(100000, book.dem[LoaiThanhTuu.ThuHoachCay]);
        Assert.Equal(0, book.daNhan[LoaiThanhTuu.ThuHoachCay]);

        // All five tiers from the harvest row's button: the seed boxes from the second on, the precious-stone box at the fourth, the title at the fifth.
        ButtonNamed(window.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "TT_" + LoaiThanhTuu.ThuHoachCay).gameObject, "Nhan").onClick.Invoke();
        GameHost.Frame(3);
        // The harvest row is found by the name "TT_" plus the enum value. Its "Nhan" button
        // claimed every reached tier at once, and one notice lists the summed reward.
        Assert.True(Noticed("Nhận quà 5 bậc thành tựu: +1,240,000 xu · +162 kim cương · 11 HOP_HatGiong · 1 DK_Hop_Quy · 1 DH_TT_ThuHoachCay"), All);
        // Coins and diamonds both began at 0, so the balances equal the sums in the notice.
        Assert.Equal(1240000, p.coins.Value);
        Assert.Equal(162, p.diamonds.Value);
        Eventually(() => Col("coins", user) == 1240000, "reward saved");
        Eventually(() => TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", user)?.Contains("DH_TT_ThuHoachCay") == true, "title in the bag");
        // After the claim nothing is left: the notice says so and coins stay where they were.
        ButtonNamed(window, "NhanHet").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Chưa có quà nào để nhận"), All);
        Assert.Equal(1240000, p.coins.Value);

        // The precious-stone box opened from the bag: an inlay stone (Đá Máu Cấp 2) takes its place.
        EventTests.UseFromBag(p, "DK_Hop_Quy");
        // The server's count of each item is checked first, then the client's backpack, then the
        // saved row.
        Eventually(() => p.ServerCountItem("DK_Hop_Quy") == 0 && p.ServerCountItem("Đá Máu Cấp 2") == 1, "the box opened");
        // The client's slot is checked only once the gift-box reveal has stopped; up to 15 seconds
        // are allowed.
        Assert.True(GameHost.RunUntil(() => !GiftBoxOpenFx.DangChay && InventoryManager.Instance.allBackpackSlots.Any(g => g.GetComponent<InventorySlot>().currentItem?.itemName == "Đá Máu Cấp 2"), 15f), "the stone in the bag once the box's reveal is over");
        Eventually(() => TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", user)?.Contains("Đá Máu Cấp 2") == true, "stone saved");
    }

    [Fact]
    public void AdminFullFillsTheBookAndUnlocksTheRainbowCloakThatOnlyItsOwnerCanWear()
    {
        var p = game.Login();
        TestGame.Act(p);
        // Asks to wear the cloak without owning it; the notice and the false sync flag show the
        // refusal.
        p.CmdBatAoCauVong(true);
        p.CmdChatFull();   // a player's "full" is only a chat line
        GameHost.Frame(3);
        Assert.True(Noticed("Bạn chưa có Áo Cầu Vồng!"), All);
        Assert.False(p.syncAoCauVong.Value);
        // The admin's message never appeared for a plain player.
        Assert.False(Noticed("[ADMIN] Đã FULL"), All);

        var admin = game.Login(row: "is_admin = 1", newClient: true);
        TestGame.Act(admin);
        admin.CmdChatFull();
        GameHost.Frame(3);
        // The count in the notice is the number of entries in ThanhTuuConfig's danhSach.
        Assert.True(Noticed("[ADMIN] Đã FULL sổ thành tựu (" + ThanhTuuConfig.Lay().danhSach.Count + " mục)"), All);
        // Filling the book also unlocks the cloak and puts it on; switching it off afterwards is
        // obeyed.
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
        // The highest achievement_points of any account. The leader is set 100 above it, so the
        // leader ranks first unless another row changes meanwhile.
        long top = TestGame.Scalar("SELECT IFNULL(MAX(achievement_points), 0) FROM accounts");
        TestGame.Sql("UPDATE accounts SET achievement_points = " + (top + 100) + " WHERE username = @u", user);

        var p = game.Login(newClient: true);
        TestGame.Act(p);
        BangVangDong[] rows = null;
        // Only the rows are kept; the rank and points arguments are ignored.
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
        // top + 100, written to the row above, is read back as the board's points.
        Assert.Equal(top + 100, rows[0].diem);
    }

    [Fact]
    public void PlaytimeMilestoneMailArrivesAndIsClaimedOnceThenDeleted()
    {
        // 298 seconds played today, two short of 300. lastLoginDate is today's date in yyyy-MM-dd.
        string save = "{\"lastLoginDate\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\",\"totalPlayedSeconds\":298.0}";
        var p = game.Login(row: "coins = 0, mail_data = '" + save + "'");
        TestGame.Act(p);
        var box = p.GetComponent<PlayerMailbox>();
        // The mailbox is still empty right after login; the mail is expected once the played time
        // passes the mark.
        Assert.Empty(box.mailbox);
        Assert.True(GameHost.RunUntil(() => box.mailbox.Count == 1, 10f), "milestone mail");
        var mail = box.mailbox[0];
        Assert.Equal("Quà online 5 phút", mail.title);
        Eventually(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Quà online 5 phút"), "row written");

        box.CmdClaimMail(mail.mailID);
        GameHost.Frame(3);
        Assert.True(Noticed("Đã nhận quà thành công!"), All);
        // Coins started at 0: the mail pays 1000.
        Assert.Equal(1000, p.coins.Value);
        box.CmdClaimMail(mail.mailID);
        GameHost.Frame(3);
        Assert.True(Noticed("Thư này đã được nhận quà trước đó!"), All);
        Assert.Equal(1000, p.coins.Value);

        box.CmdDeleteMail(mail.mailID);
        GameHost.Frame(3);
        // Deleting removes the mail from the player's list.
        Assert.Empty(box.mailbox);
    }

    // A player on quest `nv` who takes it from its giver (in `map` when the giver stands in another map).
    PlayerStats Accept(int nv, string row = null, string map = null, bool newClient = false, string nut = null)
    {
        // The extra row text goes before the progress, and Progress sets buoc 0 on quest nv, so
        // the giver hands the quest out afresh.
        var p = game.Login(row: "huong_dan = 1001, coins = 0, " + (row != null ? row + ", " : "") + Progress("\"nv\":" + nv + ",\"buoc\":0"), newClient: newClient);
        TestGame.Act(p);
        if (map != null) Goto(p, map);
        // NguoiGiao(nv) gives the ma of that quest's giver.
        Near(p, NhiemVuChinhDuLieu.NguoiGiao(nv));
        if (nut != null) Dialog(nut);   // through the giver's button and dialog
        else p.CmdNvNhan();
        GameHost.Frame(3);
        // Returns only once the saved row shows buoc 1.
        Eventually(() => Saved(p.accountUsername).buoc == 1, "NV" + nv + " accepted");
        return p;
    }

    // Beside an NPC of the player's map, once the map holds it (the player's map and its people settle over a few frames).
    static void Near(PlayerStats p, string npc)
    {
        Transform at = null;
        // The lambda assigns `at` on each try, so `at` holds the NPC once RunUntil succeeds. On
        // failure the message names the NPC and the scene searched.
        Assert.True(GameHost.RunUntil(() => (at = NhiemVuChinhDuLieu.TimNPCTrongScene(npc, p.gameObject.scene)) != null), npc + " in " + p.gameObject.scene.name);
        // One unit to the right of the NPC.
        p.transform.position = at.position + new Vector3(1f, 0f, 0f);
    }

    // Travel as the game's teleport does it.
    static void Goto(PlayerStats p, string map)
    {
        // The arrival point comes from the map's index. An unknown map gives a negative index,
        // which Math.Max turns into 0.
        p.GetComponent<PlayerTeleport>().ServerTeleportTo(map, Scenes.Arrival(Math.Max(0, Scenes.MapIndex(map))));
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == map, 5f), "arrived in " + map);
        // Ten more frames for the new map's NPCs and buttons to settle after the scene name
        // changes.
        GameHost.Frame(10);
    }

    // The quest paid (notice and coins) and the next one is saved.
    void Finished(PlayerStats p, int nv, string ten)
    {
        Assert.True(Noticed("Hoàn thành nhiệm vụ \"" + ten + "\"!"), All);
        // Compares the whole balance with the reward, so the player must have started at 0 coins
        // and earned nothing else, as Accept sets up.
        Assert.Equal(NhiemVuChinhConfig.Lay().QuaXuCua(nv), p.coins.Value);
        Eventually(() => Saved(p.accountUsername).nv == nv + 1, "NV" + nv + " done");
        Assert.Equal(nv + 1, Book.td.nv);
    }

    /// <summary>
    /// Seconds turned into frames at 30 per second, plus 5 spare: Wait(0.6f) = 18 + 5 = 23 frames,
    /// and Wait(2f) = 65.
    /// </summary>
    static int Wait(float giay) => (int)(giay * 30) + 5;

    [Fact]
    public void HelperIsFetchedFromThePrisonAndOnlyTheRightSickleSendsHerHome()
    {
        var p = Accept(5, nut: "Đi đón cô ấy");
        Goto(p, "NhaTu");
        Near(p, "PrisonWardenNPC");
        p.CmdNvDanGiupViec();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 2, "helper follows");

        Goto(p, Scenes.First);
        Near(p, "NPC_UpgradeEquipment");
        // monDung is the index of the sickle the server expects.
        int dung = Saved(p.accountUsername).monDung;
        // The smith's "Lấy liềm" opens his three sickles; a card tapped is the one taken.
        void Take(int liem) { ButtonNamed(Open("Lấy liềm"), "Liem" + liem).onClick.Invoke(); GameHost.Frame(3); }
        // Take closes any open dialog, presses "Lấy liềm" and taps the card named "Liem" plus the
        // index. (dung + 1) % LIEM.Length is another sickle; the last index wraps to 0.
        Take((dung + 1) % NhiemVu5DuLieu.LIEM.Length);
        p.CmdNvDuaLiem();
        GameHost.Frame(3);
        // After the wrong sickle the held item monCam is back to 0 and the quest stays at 5.
        Assert.Equal(0, Book.td.monCam);   // the wrong one is taken back
        Assert.Equal(5, Book.td.nv);
        Take(dung);
        p.CmdNvDuaLiem();
        GameHost.Frame(3);
        Finished(p, 5, "Dẫn Người Giúp Việc Về");
    }

    // Nets butterfly `i` of the player's map with the "Vợt" button that shows beside it when the player stands by it.
    static void Net(PlayerStats p, int i)
    {
        // Matched by scene and by a GameObject name equal to the butterfly's ma; First throws if
        // the map has none.
        var b = UnityEngine.Object.FindObjectsByType<ButterflyAI>(FindObjectsSortMode.None).First(x => x.gameObject.scene == p.gameObject.scene && x.name == NhiemVu6DuLieu.BUOM[i].ma);
        UnityEngine.UI.Button vot = null;
        // The butterfly moves, so the player is put back on it every frame, for at most 150
        // frames, until the "Vợt" button shows.
        for (int f = 0; f < 150 && vot == null; f++) { p.transform.position = b.transform.position; GameHost.Frame(); vot = ButtonSaying("Vợt"); }
        Assert.True(vot != null, "net button beside " + b.name);
        vot.onClick.Invoke();
    }

    [Fact]
    public void OnlyTheDescribedButterfliesCountAndTheFlowerLadyTakesThem()
    {
        var p = Accept(6);
        var can = Saved(p.accountUsername).buom;
        // The first butterfly index not in the saved list; First throws if every butterfly is
        // wanted.
        int khac = Enumerable.Range(0, NhiemVu6DuLieu.BUOM.Length).First(i => !can.Contains(i));
        Net(p, khac);
        GameHost.Frame(3);
        // The wrong butterfly left daBat empty.
        Assert.Empty(Book.td.daBat);
        foreach (int i in can)
        {
            // Waits giayChoTrinhLai before every net, the first right one included.
            GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
            Net(p, i);
            GameHost.Frame(3);
        }
        Eventually(() => Saved(p.accountUsername).buoc == 2, "three netted");
        Near(p, NhiemVuChinhDuLieu.NguoiGiao(6));
        p.CmdNvNopBuom();
        GameHost.Frame(3);
        Finished(p, 6, "Bắt Bướm Hiếm");
    }

    [Fact]
    public void MuteGuardAnswersYesOrNoAndAWrongDishIsRedrawn()
    {
        var p = Accept(20);
        // Asks question 0.
        p.CmdNvHoiGac(0);
        GameHost.Frame(3);
        Assert.Equal(new[] { 0 }, Book.td.gcHoi);
        int mon = Saved(p.accountUsername).gcMon;
        // gcTra holds 1 where TraLoi(mon, 0) gives true and 0 where it gives false.
        Assert.Equal(NhiemVu20DuLieu.TraLoi(mon, 0) ? 1 : 0, Book.td.gcTra[0]);
        GameHost.Frame(Wait(0.5f));
        // The next dish index, wrapping at MON.Length.
        p.CmdNvDoanMon((mon + 1) % NhiemVu20DuLieu.MON.Length);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).gcLanSai == 1, "wrong guess counted");
        GameHost.Frame(Wait(2f));
        // gcMon is read again after the wrong guess rather than reusing `mon`.
        p.CmdNvDoanMon(Saved(p.accountUsername).gcMon);
        GameHost.Frame(3);
        Finished(p, 20, "Người Gác Quảng Trường");
    }

    [Fact]
    public void BeadLockScoresAGuessAndOpensToItsCode()
    {
        var p = Accept(22);
        var ma = Saved(p.accountUsername).okMa;
        // Every bead is moved on by one colour, wrapping at MAU.Length, so no position keeps its
        // colour.
        p.CmdNvThuKhoa(ma.Select(m => (m + 1) % NhiemVu22DuLieu.MAU.Length).ToArray());
        GameHost.Frame(3);
        // Accepts either sign that the guess was scored: okLanDoi above 0, or two results in okKq.
        Eventually(() => Saved(p.accountUsername).okLanDoi > 0 || Saved(p.accountUsername).okKq.Count == 2, "guess scored");
        Assert.Equal(22, Book.td.nv);
        Assert.Empty(Book.td.okMa);   // the code stays on the server
        GameHost.Frame(Wait(0.8f));
        // The code is read from the row again before the right guess.
        p.CmdNvThuKhoa(Saved(p.accountUsername).okMa.ToArray());
        GameHost.Frame(3);
        Finished(p, 22, "Ổ Khoá Hạt Ngọc");
    }

    [Fact]
    public void FireIsTracedOnlyToWhereAndWhenItReallyStarted()
    {
        var p = Accept(39, map: "Land");
        // The puzzle is rebuilt here from the saved chSeed; its goc and batDau are the answer.
        var de = NhiemVu39De.Tao(Saved(p.accountUsername).chSeed);
        // The next cell, wrapping over RONG × CAO, together with the right start.
        p.CmdNvTruyLua((de.goc + 1) % (NhiemVu39De.RONG * NhiemVu39De.CAO), de.batDau);
        GameHost.Frame(3);
        Assert.Equal(39, Book.td.nv);
        GameHost.Frame(Wait(1.5f));
        p.CmdNvTruyLua(de.goc, de.batDau);
        GameHost.Frame(3);
        Finished(p, 39, "Truy Nguồn Đám Cháy");
    }

    [Fact]
    public void WeighingTheSacksThenAWrongPickMakesTheLandlordRestackAndTheRightOnePays()
    {
        var a = Accept(21, map: "Land");
        a.CmdNvCanBao(1, 2);   // sack 0 against sack 1
        GameHost.Frame(3);
        // One weighing gives one entry in cbKq.
        Assert.Single(Book.td.cbKq);
        var td = Saved(a.accountUsername);
        GameHost.Frame(Wait(2f));
        // Another sack, wrapping over the 12, sent with the flag cbNang == 1 as saved.
        a.CmdNvChiBao((td.cbBao + 1) % 12, td.cbNang == 1);
        GameHost.Frame(3);
        Eventually(() => Saved(a.accountUsername).cbLanSai == 1, "wrong pick counted");
        GameHost.Frame(Wait(2f));
        // A right pick after a wrong one does not pay; the notice about 12 new sacks comes
        // instead.
        a.CmdNvChiBao(Saved(a.accountUsername).cbBao, Saved(a.accountUsername).cbNang == 1);
        GameHost.Frame(3);
        Assert.True(Noticed("Quản Lý Đất đang gom 12 bao mới"), All);

        // A fresh player gets its own sacks, and a right pick on the first try pays.
        var b = Accept(21, map: "Land", newClient: true);
        td = Saved(b.accountUsername);
        b.CmdNvChiBao(td.cbBao, td.cbNang == 1);
        GameHost.Frame(3);
        Finished(b, 21, "Mười Hai Bao Hạt");
    }

    /// <summary>
    /// One stack of n of the item, in a 30-slot inventory JSON.
    /// </summary>
    static string Bag(string item, int n) => "inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"" + item + "\",\"amount\":" + n + "}]}'";

    [Fact]
    public void CollectionQuestTakesCropsFromTheBagAndIsDeliveredWhenFull()
    {
        // Accepted with carrots in the bag: they are counted and taken; a second hand-in finds nothing left.
        var b = Accept(41, Bag("Cà Rốt", 7));
        b.CmdNvThuGomNop();
        GameHost.Frame(3);
        // Index 4 of tgDa is the line the carrots count on.
        Eventually(() => Saved(b.accountUsername).tgDa[4] == 7, "carrots counted");
        Assert.Equal(7, Book.td.tgHomNay);
        // The saved inventory JSON no longer names the carrots.
        Eventually(() => !(TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", b.accountUsername) ?? "").Contains("Cà Rốt"), "carrots taken");
        GameHost.Frame(Wait(2f));
        b.CmdNvThuGomNop();
        GameHost.Frame(3);
        // The second hand-in left the line at 7.
        Assert.Equal(7, Saved(b.accountUsername).tgDa[4]);

        // One carrot short of the whole order: the last one fills it, then the giver takes delivery up close.
        var c = game.Login(row: "huong_dan = 1001, coins = 0, " + Bag("Cà Rốt", 3) + ", " + Progress("\"nv\":41,\"buoc\":1,\"tgDa\":[5000,4000,5000,6000,4999]"), newClient: true);
        // The carrot line is at 4999, so one of the three carrots in the bag fills the order; the
        // other lines are already preset.
        TestGame.Act(c);
        c.CmdNvThuGomNop();
        GameHost.Frame(3);
        Eventually(() => Saved(c.accountUsername).buoc == 2, "order filled");
        // 30 units from the receiver: refused with the closeness notice.
        c.transform.position = NhiemVuChinhDuLieu.TimNPCTrongScene("NPC_FarmWorkerShop", c.gameObject.scene).position + new Vector3(30f, 0f, 0f);
        c.CmdNvThuGomGiao();
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Người Quản Lý Nhân Công hơn!"), All);
        Near(c, "NPC_FarmWorkerShop");
        c.CmdNvThuGomGiao();
        GameHost.Frame(3);
        Finished(c, 41, "Kho Lúa Cho Mùa Đông");

        // NV44's fish rows are named by their groups in the quest book.
        var d = game.Login(row: "huong_dan = 1001, " + Progress("\"nv\":44,\"buoc\":1"), newClient: true);
        // This player is on NV44, buoc 1, so the book shows that quest's rows.
        TestGame.Act(d);
        // Allows up to 15 seconds for the NV44 state and the HUD button.
        Assert.True(GameHost.RunUntil(() => Book?.td.nv == 44 && GameObject.Find("Btn_NhiemVu") != null, 15f), "NV44 state");
        GameObject.Find("Btn_NhiemVu").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameHost.Frame();
        // The "Ten" text of each child of a row whose parent's name starts with "Dong", in
        // hierarchy order.
        Assert.Equal(new[] { "Cá thường", "Cá vừa", "Cá quý", "Cá rất hiếm" }, GameObject.Find("BangNhiemVu").GetComponentsInChildren<TMPro.TMP_Text>(true)
            .Where(t => t.name == "Ten" && t.transform.parent.name.StartsWith("Dong")).Select(t => t.text));

        // The last one, NV50, handed in from the Mayor's page: the page turns to his closing words.
        var e = game.Login(row: "huong_dan = 1001, " + Progress("\"nv\":50,\"buoc\":2"), newClient: true);
        // On NV50 at buoc 2, ready to hand in.
        TestGame.Act(e);
        Near(e, "NPCMayorInteraction");
        Dialog("Giao hàng");
        // Waits until the book is at nv 51 and the dialog shows the closing words in any of its
        // texts.
        Assert.True(GameHost.RunUntil(() => Book?.td.nv == 51 && GameObject.Find("HoiThoaiNhiemVu") != null && GameObject.Find("HoiThoaiNhiemVu")
            .GetComponentsInChildren<TMPro.TMP_Text>(true).Any(t => t.text.Contains("Lễ hội thành công rực rỡ!"))), "NV50's closing words");
    }

    [Fact]
    public void FeastQuestKeepsRoomForTheDishKindsStillMissingAndIsDeliveredOnceEveryKindIsIn()
    {
        // NV49 asks for 750 dishes of every kind there is (the 20 of Resources/Cook): 745 are in, of 18 kinds.
        string daCo = "\"nv\":49,\"buoc\":1,\"tgLoai\":[\"" + string.Join("|", Resources.LoadAll<ItemData>("Cook").Select(d => d.itemName).Where(t => t != "Bánh Bao" && t != "Bánh Xèo")) + "\"],\"tgDa\":";
        // For player c: 10 of a kind already counted, plus one of each of the two missing kinds.
        string bag = "inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Cơm Nắm\",\"amount\":10},{\"itemName\":\"Bánh Bao\",\"amount\":1},{\"itemName\":\"Bánh Xèo\",\"amount\":1}]}'";
        // More of a kind already in is taken only up to the room the two missing kinds leave; then it is refused.
        var b = game.Login(row: "huong_dan = 1001, coins = 0, " + Bag("Cơm Nắm", 10) + ", " + Progress(daCo + "[745]"));
        // 745 of 750 are in, and room is kept for the two missing kinds, so only 750 − 2 − 745 = 3
        // of the 10 are taken, leaving the line at 748 and 7 in the bag.
        TestGame.Act(b);
        b.CmdNvThuGomNop();
        GameHost.Frame(3);
        Eventually(() => Saved(b.accountUsername).tgDa[0] == 748, "three dishes counted");
        GameHost.Frame(Wait(2f));
        // A second hand-in, with only that kind left in the bag, is refused with the notice below.
        b.CmdNvThuGomNop();
        GameHost.Frame(3);
        Assert.True(Noticed("Những món trong ba lô đã nộp đủ số rồi, cần thêm món khác."), All);
        Assert.Equal(748, Saved(b.accountUsername).tgDa[0]);
        // 10 − 3 = 7 are left in the saved inventory.
        Assert.Contains("\"Cơm Nắm\",\"amount\":7", TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", b.accountUsername));

        // The two missing kinds fill the order (the extra dishes stay in the bag); the head cook takes delivery.
        var c = game.Login(row: "huong_dan = 1001, coins = 0, " + bag + ", " + Progress(daCo + "[748]"), newClient: true);
        // 748 plus one of each missing kind reaches 750, so buoc becomes 2 and all 10 Cơm Nắm stay
        // in the bag.
        TestGame.Act(c);
        c.CmdNvThuGomNop();
        GameHost.Frame(3);
        Eventually(() => Saved(c.accountUsername).buoc == 2, "order filled");
        Assert.Contains("\"Cơm Nắm\",\"amount\":10", TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", c.accountUsername));
        Near(c, "NPCSummerEventInteraction");
        c.CmdNvThuGomGiao();
        GameHost.Frame(3);
        Finished(c, 49, "Đại Tiệc Trăm Món");
    }

    [Fact]
    public void RumourIsTracedToItsEyewitnessAndOnlyTheTrueVersionIsAccepted()
    {
        var p = Accept(19, nut: "Nhận lời");
        var td = Saved(p.accountUsername);
        // The saved true version, sent before any teller is heard, is refused with the notice
        // below.
        p.CmdNvKhaiTinDon(td.tdGoc.ToArray());
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lần ra tới người tận mắt trông thấy đã!"), All);
        foreach (int ng in td.tdNguoi)
        {
            // Each teller in tdNguoi is reached and asked through "Hỏi chuyện".
            Near(p, NhiemVu19DuLieu.NGUOI[ng].ma);
            Dialog("Hỏi chuyện", "Hỏi chuyện");
            GameHost.Frame(3);
        }
        Eventually(() => Saved(p.accountUsername).nghe.Count == td.tdNguoi.Count, "every teller heard");

        Near(p, "NPCSummerEventInteraction");
        var sai = td.tdGoc.ToArray();
        // Changing the first element gives a version other than the saved one.
        sai[0]++;
        p.CmdNvKhaiTinDon(sai);
        GameHost.Frame(3);
        // tdSai counts the wrong version.
        Eventually(() => Saved(p.accountUsername).tdSai == 1, "wrong version counted");
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
        p.CmdNvKhaiTinDon(td.tdGoc.ToArray());
        GameHost.Frame(3);
        Finished(p, 19, "Tin Đồn Biến Dạng");
    }

    [Fact]
    public void WindBellsArePickedUpWhereTheyFellInTheirMapsAndHungAtTheFogGuard()
    {
        var p = Accept(25);
        // cgMap names each bell's map; it is read once, after the quest is taken.
        var maps = Saved(p.accountUsername).cgMap;
        for (int k = 0; k < 3; k++)
        {
            // In a bell's map the quest panel asks where it lies by itself; the ask is held 2 s between two.
            Goto(p, maps[k]);
            // Waits 2 seconds after arriving, since the ask is held that long between two
            // requests.
            GameHost.Frame(Wait(2f));
            p.CmdNvChuongXinCho();
            // cgCo[k] is 1 once bell k is placed. The lambda reads k during the wait inside the
            // same round.
            Eventually(() => Saved(p.accountUsername).cgCo[k] == 1, "bell " + k + " placed");
            GameHost.Frame(Wait(2f));
            var td = Saved(p.accountUsername);
            var bell = new Vector3(td.cgX[k], td.cgY[k], 0f);
            // For the first bell only, a pick-up is also tried 6 units away. The spot is the first
            // of (6,0), (0,6), (−6,0) and (0,−6) from the bell that has no collider within 1.5
            // units; First throws when all four have one.
            if (k == 0)
            {
                // Out of the bell's reach and on no portal: a portal there would take the player to another map.
                p.transform.position = new[] { 6f, -6f }.SelectMany(x => new[] { new Vector3(x, 0f, 0f), new Vector3(0f, x, 0f) })
                    .Select(o => bell + o).First(o => Physics2D.OverlapCircleAll(o, 1.5f).Length == 0);
                p.CmdNvNhatChuong();
                GameHost.Frame(Wait(1f));
                Assert.True(Noticed("Chưa thấy chuông đâu cả"), All);
            }
            // Right on the bell's saved cgX, cgY.
            p.transform.position = bell;
            p.CmdNvNhatChuong();
            GameHost.Frame(Wait(1f));
            // cgNhat[k] becomes 1 after the pick-up.
            Assert.Equal(1, Book.td.cgNhat[k]);
        }
        Eventually(() => Saved(p.accountUsername).buoc == 2, "three bells");
        Goto(p, Scenes.First);
        Near(p, "SurvivalRegisterNPC");
        p.CmdNvTreoChuong();
        GameHost.Frame(3);
        Finished(p, 25, "Chuông Gió Lạc");
    }

    [Fact]
    public void AnonymousLettersReachTheirReadersOnlyInTheirFreeHourThenTheEchoGoesBack()
    {
        var p = Accept(7, nut: "Nhận năm lá thư");
        var td = Saved(p.accountUsername);
        var time = global::TimeManager.Instance;
        // Keeps the current date and sets the hour to h, minute 0.
        void Hour(int h) { time.AdminSetTime(time.currentDay.Value, time.currentMonth.Value, time.currentYear.Value, h, 0); GameHost.Frame(2); }
        float cho = NhiemVuChinhConfig.Lay().giayChoTrinhLai;
        // The letter with this wax, picked on the reader's page and handed over.
        void Give(int sap)
        {
            // "Chon" plus the wax index selects the letter; the hand-over button then names that
            // wax from SAP.
            ButtonNamed(GameObject.Find("HoiThoaiNhiemVu"), "Chon" + sap).onClick.Invoke();
            GameHost.Frame();
            ButtonSaying("Đưa lá sáp " + NhiemVu7DuLieu.SAP[sap]).onClick.Invoke();
            GameHost.Frame(Wait(cho));
        }
        // Land's manager last: the others stand in the hub. Each reader is asked first ("Hỏi chuyện" ▸ "Ghi vào sổ"); the page then offers the letters.
        foreach (int nhan in Enumerable.Range(0, 5).OrderBy(n => NhiemVu7DuLieu.NHAN[n].ma == "NPC_LandLord"))
        {
            // The ordering key is whether the ma is NPC_LandLord. false sorts before true and
            // OrderBy keeps the others in their order, so the Land trip comes last and the other
            // four readers are reached without leaving the hub.
            string ma = NhiemVu7DuLieu.NHAN[nhan].ma;
            if (ma == "NPC_LandLord") Goto(p, "Land");
            Near(p, ma);
            Dialog("Ghi vào sổ", "Hỏi chuyện");
            // nghe contains the reader once they have been asked.
            Assert.True(GameHost.RunUntil(() => Book.td.nghe.Contains(ma)), "heard " + ma);
            // GioBatDau turns thuGio[nhan] into the hour the reader's free time starts.
            int gio = NhiemVu7DuLieu.GioBatDau(td.thuGio[nhan]);
            // Only the first reader also gets a try at (gio + SoGio) % 24; for example, gio 22
            // with SoGio 3 gives hour 1.
            if (nhan == 0)
            {
                Hour((gio + NhiemVu7DuLieu.SoGio) % 24);   // a busy hour: the letter stays in hand
                Give(td.thuSap[nhan]);
                // daGiao stays empty: the hand-over in the busy hour did not count.
                Assert.Empty(Book.td.daGiao);
            }
            Hour(gio);
            Give(td.thuSap[nhan]);
        }
        // All five letters delivered: buoc is 2.
        Eventually(() => Saved(p.accountUsername).buoc == 2, "five letters delivered");
        Goto(p, Scenes.First);
        Near(p, "NightHunterNPC");
        p.CmdNvTraHoiAm();
        GameHost.Frame(3);
        Finished(p, 7, "Năm Lá Thư Không Tên");
    }

    [Fact]
    public void FiveRockPaperScissorsMastersEachFallAfterAWinningStreakAndALossResetsIt()
    {
        var p = Accept(11, nut: "Nhận lời thách");
        // kbbLuat is read once and passed to NuocCua for every master.
        var luat = Saved(p.accountUsername).kbbLuat;
        float cho = NhiemVuChinhConfig.Lay().giayChoKbbNv11;
        int lien = NhiemVuChinhConfig.Lay().soThangLienNv11;
        var ls = new List<int>();   // the moves this master has seen (the server reads its players the same way)
        void Play(int master, bool thang)
        {
            // The master's next move, from kbbLuat and the player's moves so far in ls.
            int npc = NhiemVu11DuLieu.NuocCua(master, luat, ls);
            // Thang or Thua of the master's move, depending on whether this round is meant to win.
            int nuoc = thang ? NhiemVu11DuLieu.Thang(npc) : NhiemVu11DuLieu.Thua(npc);
            ButtonNamed(GameObject.Find("BangKeoBuaBao"), "Nuoc" + nuoc).onClick.Invoke();
            // Added after the move is sent, so the next prediction counts it.
            ls.Add(nuoc);
            GameHost.Frame(Wait(cho));
        }
        for (int m = 0; m < NhiemVu11DuLieu.CAO_THU.Length; m++)
        {
            Near(p, NhiemVu11DuLieu.CAO_THU[m].ma);
            Dialog("Vào trận", "Kéo Búa Bao");   // the master's page, then the match board
            // Only the first master also sees a broken streak.
            if (m == 0)
            {
                for (int i = 0; i < lien - 1; i++) Play(m, true);
                Play(m, false);   // one short of the streak: a loss starts it over
                // kbbNguoi stays 0 after the loss.
                Assert.Equal(0, Book.td.kbbNguoi);
            }
            for (int i = 0; i < lien; i++) Play(m, true);
            // The next master's history starts empty.
            ls.Clear();
            // kbbNguoi moves on after a full streak. It is not checked after the last master,
            // whose fall ends the quest.
            if (m + 1 < NhiemVu11DuLieu.CAO_THU.Length) Assert.Equal(m + 1, Book.td.kbbNguoi);
        }
        Finished(p, 11, "Năm Cao Thủ Kéo Búa Bao");
    }

    // Walks to a villager: the Prison Warden stands in the prison, the Land's manager in the Land, the others in the hub.
    static void Visit(PlayerStats p, string ma)
    {
        // Only these two NPCs are placed outside the hub here; every other ma is looked for in
        // Scenes.First.
        string map = ma == "PrisonWardenNPC" ? "NhaTu" : ma == "NPC_LandLord" ? "Land" : Scenes.First;
        // Teleports only when the player is in another map.
        if (p.gameObject.scene.name != map) Goto(p, map);
        Near(p, ma);
    }

    [Fact]
    public void BarterChainTradesEachVillagerWhatTheyWantUpToTheCow()
    {
        var p = Accept(15, nut: "Nhận kẹp tóc");
        var td = Saved(p.accountUsername);
        // dcNpc holds two entries per trader: at 2i what they give, at 2i + 1 what they want, as
        // toi reads them. A trader takes part when the pair exists and the entry at 2i is not
        // negative.
        var doi = Enumerable.Range(0, NhiemVu15DuLieu.NGUOI.Length).Where(i => 2 * i < td.dcNpc.Count && td.dcNpc[2 * i] >= 0).ToList();
        foreach (int i in doi)
        {
            Visit(p, NhiemVu15DuLieu.NGUOI[i].ma);
            Dialog("Hỏi chuyện", "Đổi đồ");
            GameHost.Frame(3);
        }
        Eventually(() => Saved(p.accountUsername).nghe.Count == doi.Count, "every trader heard");

        // A trader who wants something other than dcCam, the item in hand.
        int khong = doi.First(i => td.dcNpc[2 * i + 1] != td.dcCam);
        Visit(p, NhiemVu15DuLieu.NGUOI[khong].ma);
        p.CmdNvDoiDo(NhiemVu15DuLieu.NGUOI[khong].ma);
        GameHost.Frame(Wait(1f));
        Assert.True(Noticed(NhiemVu15DuLieu.NGUOI[khong].ten + " không thèm món bạn đang cầm."), All);

        // Up to 39 trades while buoc stays 1; td is refreshed at the end of each round.
        for (int lan = 1; lan < 40 && td.buoc == 1; lan++)
        {
            var d = td.dcNpc;
            // Some traders are dead ends: trade only where what they hold leads on to the cow.
            Func<int, int, bool> toi = null;
            // toi(mon, sau) holds when mon is item 1, where this search stops, or when some trader
            // wanting mon gives an item that leads there. sau caps the chain at 12 links, so a
            // loop of traders cannot recurse without end.
            toi = (mon, sau) => mon == 1 || (sau < 12 && doi.Any(j => d[2 * j + 1] == mon && toi(d[2 * j], sau + 1)));
            // The first trader who wants the item in hand and whose own item leads to item 1;
            // First throws if there is none.
            int n = doi.First(i => d[2 * i + 1] == td.dcCam && toi(d[2 * i], 0));
            Visit(p, NhiemVu15DuLieu.NGUOI[n].ma);
            p.CmdNvDoiDo(NhiemVu15DuLieu.NGUOI[n].ma);
            GameHost.Frame(Wait(1f));
            // dcLanDoi counts trades and must equal this round's number.
            Eventually(() => Saved(p.accountUsername).dcLanDoi == lan, "trade " + lan);
            td = Saved(p.accountUsername);
        }
        Assert.Equal(2, td.buoc);
        Visit(p, "NPC_Wanderer");
        Dialog("Dắt bò tới");
        GameHost.Frame(3);
        Finished(p, 15, "Từ Kẹp Tóc Tới Con Bò");
    }

    [Fact]
    public void LostItemsAreTakenOnlyByTheirOwners()
    {
        var p = Accept(31);
        var tui = Saved(p.accountUsername).dlTui;
        float cho = NhiemVuChinhConfig.Lay().giayChoTraNv31;
        int k0 = tui[0];
        // Someone on NhiemVu29DuLieu's list other than the item's owner, leaving out
        // PrisonWardenNPC and NPC_LandLord.
        string khac = NhiemVu29DuLieu.MON.Select(m => m.ma).First(m => m != NhiemVu31DuLieu.DO[k0].chu && m != "PrisonWardenNPC" && m != "NPC_LandLord");
        Visit(p, khac);
        p.CmdNvTraDo(khac, k0);
        GameHost.Frame(Wait(cho));
        // dlTra stays empty after the wrong person.
        Assert.Empty(Book.td.dlTra);
        foreach (int k in tui)
        {
            Visit(p, NhiemVu31DuLieu.DO[k].chu);
            p.CmdNvTraDo(NhiemVu31DuLieu.DO[k].chu, k);
            GameHost.Frame(Wait(cho));
        }
        Finished(p, 31, "Đồ Thất Lạc");
    }

    // The fewest pours (the game's own moves) that leave `can` litres in a bucket.
    static int[] Pours(IList<int> cap, int can)
    {
        // A state's key, for example "3,0,5".
        string K(int[] c) => string.Join(",", c);
        // A breadth-first search from three empty buckets. truoc maps each state seen to its
        // parent key and the move that led there; the start has no parent. Because states are
        // taken in the order of moves made, the first state CoDu accepts is reached with the
        // fewest moves. Returns null when no reachable state holds `can`.
        var truoc = new Dictionary<string, (string, int)> { [K(new int[3])] = (null, -1) };
        var q = new Queue<int[]>();
        q.Enqueue(new int[3]);
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            if (NhiemVu23DuLieu.CoDu(cur, can))
            {
                var l = new List<int>();
                // Walks back from the goal, putting each move in front, so the result runs from
                // the start.
                for (string k = K(cur); truoc[k].Item1 != null; k = truoc[k].Item1) l.Insert(0, truoc[k].Item2);
                return l.ToArray();
            }
            for (int ma = 0; ma < 16; ma++)
            {
                var n = (int[])cur.Clone();
                // NhiemVu23DuLieu.Di applies move `ma` to the copy and returns false when it does
                // not apply. A state already in truoc is skipped, since a path at least as short
                // reached it first.
                if (NhiemVu23DuLieu.Di(cap, n, ma) && !truoc.ContainsKey(K(n))) { truoc[K(n)] = (K(cur), ma); q.Enqueue(n); }
            }
        }
        return null;
    }

    [Fact]
    public void BrineIsMeasuredWithTheThreeBucketsAndAWrongAmountIsRefused()
    {
        var p = Accept(23);
        var td = Saved(p.accountUsername);
        p.CmdNvNopNuoc(new[] { 3 * 4 + 0 });   // only the first bucket filled
        GameHost.Frame(3);
        Assert.Equal(23, Book.td.nv);
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
        // The fewest moves that leave rnCan with the buckets of rnCap.
        p.CmdNvNopNuoc(Pours(td.rnCap, td.rnCan));
        GameHost.Frame(3);
        Finished(p, 23, "Đong Nước Muối");
    }

    // Lights every torch: the first row's presses chosen, each next row pressed under the torches still out.
    static int[] Torches(int ban)
    {
        // Light chasing on a 5 × 5 board held as bits of an int. For each of the 32 ways to press
        // the first row, bit o of dau chooses cell o. Every later cell o is then pressed when the
        // cell above it, o − 5, is still out. For example, dau = 5 (binary 101) presses cells 0
        // and 2. Returns null if no pattern ends at DU.
        for (int dau = 0; dau < 32; dau++)
        {
            int b = ban;
            var cham = new List<int>();
            // Cham applies the game's own press to the board's bits.
            for (int o = 0; o < 25; o++)
                if (o < 5 ? (dau >> o & 1) != 0 : (b >> (o - 5) & 1) == 0) { b = NhiemVu24DuLieu.Cham(b, o); cham.Add(o); }
            if (b == NhiemVu24DuLieu.DU) return cham.ToArray();
        }
        return null;
    }

    [Fact]
    public void CellarTorchesAreReshuffledOnRequestAndLitByTheRightTaps()
    {
        var p = Accept(24);
        int ban = Saved(p.accountUsername).dtBan;
        // A single press at cell 0.
        p.CmdNvThapDuoc(new[] { 0 });
        GameHost.Frame(Wait(1f));
        Assert.Equal(24, Book.td.nv);
        p.CmdNvBayLaiDuoc();
        GameHost.Frame(3);
        // dtLanBay counts reshuffles; dtBan is read again below because the board is new.
        Eventually(() => Saved(p.accountUsername).dtLanBay == 1, "torches reshuffled");
        // 5 seconds pass before the next try.
        GameHost.Frame(Wait(5f));
        p.CmdNvThapDuoc(Torches(Saved(p.accountUsername).dtBan));
        GameHost.Frame(3);
        Finished(p, 24, "Thắp Đuốc Hầm Cũ");
    }

    [Fact]
    public void SmithsHammerRhythmIsRepeatedStageByStageAndAnOffBeatDoesNotCount()
    {
        var p = Accept(14);
        p.CmdNvBatDauRen();
        GameHost.Frame(3);
        // The rhythm the smith played, as the forge panel got it.
        var ui = UnityEngine.Object.FindObjectsByType<NhiemVuChinhUI>(FindObjectsSortMode.None)[0];
        // The forge panel's private renMau, read by reflection and copied into a new list.
        var mau = ((List<int[]>)typeof(NhiemVuChinhUI).GetField("renMau", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ui)).ToList();
        // One rhythm per stage of CONG_DOAN.
        Assert.Equal(NhiemVu14DuLieu.CONG_DOAN.Length, mau.Count);
        GameHost.Frame(Wait(1f));   // the smith plays first
        // Stage 0's rhythm with each value tripled and shifted by 500, so 100 becomes 800; the
        // beats fall off the pattern and do not count.
        p.CmdNvRenGo(0, mau[0].Select(k => k * 3 + 500).ToArray());
        GameHost.Frame(Wait(0.3f));
        for (int cd = 0; cd < mau.Count; cd++)
        {
            // The quest is still at 14 before each stage is played.
            Assert.Equal(14, Book.td.nv);
            p.CmdNvRenGo(cd, mau[cd]);
            GameHost.Frame(Wait(0.3f));
        }
        Finished(p, 14, "Nhịp Búa Thợ Rèn");
    }

    [Fact]
    public void MusicBoxIsTunedFromTheThreeHummedPartsAndWrongNotesAreRefused()
    {
        var p = Accept(8, nut: "Nhận lời");
        var td = Saved(p.accountUsername);
        foreach (var n in NhiemVu8DuLieu.NGUOI_NHO)
        {
            // Each hummer in NGUOI_NHO is visited and heard through "Nghe ngân".
            Visit(p, n.ma);
            Dialog("Lắng nghe", "Nghe ngân");
            GameHost.Frame(3);
        }
        Eventually(() => Saved(p.accountUsername).nghe.Count == NhiemVu8DuLieu.NGUOI_NHO.Length, "three parts heard");
        // The tune chosen by monDung.
        var bai = NhiemVu8DuLieu.LayBai(td.monDung);
        var dien = new List<int>();
        // nhacKhoang holds a start and a length per part. Part d adds the notes of bai.not from
        // nhacKhoang[2d], nhacKhoang[2d + 1] of them, in part order. For example, [0,3,3,2,5,4]
        // gives notes 0–2, then 3–4, then 5–8.
        for (int d = 0; d < 3; d++)
            for (int j = 0; j < td.nhacKhoang[d * 2 + 1]; j++) dien.Add(bai.not[td.nhacKhoang[d * 2] + j]);

        Visit(p, "NPCMerchantInteraction");
        // Every note is moved to the next name, wrapping at TEN_NOT.Length.
        p.CmdNvLenDay(dien.Select(x => (x + 1) % NhiemVu8DuLieu.TEN_NOT.Length).ToArray());
        GameHost.Frame(3);
        Assert.Equal(8, Book.td.nv);
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
        p.CmdNvLenDay(dien.ToArray());
        GameHost.Frame(3);
        Finished(p, 8, "Hộp Nhạc Phương Xa");
    }

    [Fact]
    public void FogImpostorIsUnmaskedAfterHearingEveryoneAndReportedToTheWarden()
    {
        // The quest is taken in NhaTu, then the player goes back to the hub, where the suspects
        // stand.
        var p = Accept(13, map: "NhaTu", nut: "Nhận lời");
        Goto(p, Scenes.First);
        // Asks every suspect, then waits until nghe lists all of them.
        void HearAll()
        {
            foreach (var n in NhiemVu13DuLieu.NGHI_PHAM) { Near(p, n.ma); Dialog("Hỏi chuyện", "Hỏi chuyện"); GameHost.Frame(3); }
            Eventually(() => Saved(p.accountUsername).nghe.Count == NhiemVu13DuLieu.NGHI_PHAM.Length, "everyone heard");
        }
        HearAll();
        // A wrong accusation: the impostor slips into someone else and the talk starts over.
        string sai = NhiemVu13DuLieu.NGHI_PHAM[(Saved(p.accountUsername).gmGia + 1) % NhiemVu13DuLieu.NGHI_PHAM.Length].ma;
        // The suspect after the impostor, wrapping, is accused up close.
        Near(p, sai);
        p.CmdNvVachMat(sai);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).gmLanSai == 1, "wrong accusation counted");
        // Waits giayChoVachMatNv13 before talking to everyone again.
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoVachMatNv13));
        HearAll();
        // gmGia is read again after the wrong accusation.
        string gia = NhiemVu13DuLieu.NGHI_PHAM[Saved(p.accountUsername).gmGia].ma;
        Near(p, gia);
        p.CmdNvVachMat(gia);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 2, "impostor unmasked");
        Visit(p, "PrisonWardenNPC");
        p.CmdNvBaoQuanGiao();
        GameHost.Frame(3);
        Finished(p, 13, "Bóng Sương Đội Lốt");
    }

    [Fact]
    public void ReconciliationMessagesCarriedKindlyCalmBothSides()
    {
        var p = Accept(17, nut: "Nhận lời");
        Near(p, NhiemVu17DuLieu.BEN[0]);
        Dialog("Nghe lời nhắn", "Hỏi chuyện");
        GameHost.Frame(3);
        DatabaseManager.Instance.ChoGhiXong();
        var td = Saved(p.accountUsername);
        // hgCam is 0 before the first message.
        Assert.Equal(0, td.hgCam);
        // The first message told the worst way round: the listener gets angrier. Then the kindest way each time.
        for (int lan = 0; lan < 40 && td.buoc == 1; lan++)
        {
            // ben is the side other than hgCam; tinh, clamped to 0..3, picks the row of HIEU_UNG.
            int ben = 1 - td.hgCam, tinh = Mathf.Clamp(td.hgTinh[ben], 0, 3);
            // The three ways are ordered by their HIEU_UNG value in that row, lowest first.
            var cach = Enumerable.Range(0, 3).OrderBy(c => NhiemVu17DuLieu.HIEU_UNG[tinh, c]);
            int gian = td.hgGian[ben];
            Near(p, NhiemVu17DuLieu.BEN[ben]);
            // The first round uses the way with the highest value, every later round the lowest.
            p.CmdNvHgDua(lan == 0 ? cach.Last() : cach.First());
            GameHost.Frame(Wait(1f));
            DatabaseManager.Instance.ChoGhiXong();
            td = Saved(p.accountUsername);
            // The first message raised that side's hgGian.
            if (lan == 0) Assert.True(td.hgGian[ben] > gian);
        }
        Assert.Equal(2, td.buoc);
        Near(p, "NPCSpringEventInteraction");
        p.CmdNvHgXong();
        GameHost.Frame(3);
        Finished(p, 17, "Lời Nhắn Giảng Hoà");
    }

    [Fact]
    public void CrystalBallNightsAreJudgedByWhoTheFogShadowPosedAs()
    {
        var p = Accept(34, map: "NhaTu");
        // The night's thief is rebuilt from qcSeed on every call, so it follows whatever seed is
        // saved at that moment.
        int Thief() => NhiemVu34De.Tao(Saved(p.accountUsername).qcSeed).trom;
        // Another of the 8, with 7 wrapping to 0.
        p.CmdNvChiMat((Thief() + 1) % 8);
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).qcSaiDem == 1, "a wrong night counted");
        Assert.Equal(34, Book.td.nv);
        // soDungCanNv34 right nights.
        for (int dem = 0; dem < NhiemVuChinhConfig.Lay().soDungCanNv34; dem++)
        {
            p.CmdNvChiMat(Thief());
            GameHost.Frame(3);
            DatabaseManager.Instance.ChoGhiXong();
        }
        Finished(p, 34, "Quả Cầu Tua Lại");
    }

    [Fact]
    public void OxCartRouteIsSimulatedAndOnlyAPlanThatDeliversEverythingInTimePays()
    {
        var p = Accept(35);
        var de = NhiemVu35De.Tao(Saved(p.accountUsername).ghSeed);
        // A plan with a single entry, 1; only nv staying at 35 is checked.
        p.CmdNvGiaoHang(new[] { 1 });
        GameHost.Frame(Wait(1.5f));
        Assert.Equal(35, Book.td.nv);
        // MotLoiGiai builds one working plan for the puzzle rebuilt from ghSeed.
        p.CmdNvGiaoHang(NhiemVu35De.MotLoiGiai(de).ToArray());
        GameHost.Frame(3);
        Finished(p, 35, "Chuyến Xe Bò Cuối Ngày");
    }

    [Fact]
    public void ClockTowerGearsTurnTheHandsOnlyWhenTheTrainMeshes()
    {
        var p = Accept(36);
        var de = NhiemVu36De.Tao(Saved(p.accountUsername).brSeed);
        // -1 as the only gear.
        p.CmdNvLapBanhRang(new[] { -1 });
        GameHost.Frame(Wait(1.5f));
        Assert.Equal(36, Book.td.nv);
        p.CmdNvLapBanhRang(de.loiGiai);
        GameHost.Frame(3);
        Finished(p, 36, "Bánh Răng Tháp Đồng Hồ");
    }

    [Fact]
    public void VillageExamOpensRoundByRoundAndFourPassedRoundsOutOfFivePassIt()
    {
        var p = Accept(40);
        int Seed(int v) => Saved(p.accountUsername).thiSeed[v];
        // Each round's answer is rebuilt from its saved seed with the puzzles of NV34, NV35, NV36
        // and NV39; round 3 gets -1.
        int[] Answer(int v) =>
            v == 0 ? new[] { NhiemVu34De.Tao(Seed(v)).trom }
            : v == 1 ? NhiemVu35De.MotLoiGiai(NhiemVu35De.Tao(Seed(v))).ToArray()
            : v == 2 ? NhiemVu36De.Tao(Seed(v)).loiGiai
            : v == 4 ? new[] { NhiemVu39De.Tao(Seed(v)).goc, NhiemVu39De.Tao(Seed(v)).batDau }
            : new[] { -1 };   // round 3 (the warehouse) answered wrong
        // Round 1 from the quest book: its "Vào thi" pressed twice (the second confirms) opens its board; a seat is picked and the
        // paper handed in (pressed twice too).
        Assert.True(GameHost.RunUntil(() => Book?.td.nv == 40 && Book.td.buoc == 1 && GameObject.Find("Btn_NhiemVu") != null, 10f), "state and HUD button");
        GameObject.Find("Btn_NhiemVu").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameHost.Frame();
        // Pressed twice: the second press confirms.
        for (int lan = 0; lan < 2; lan++) ButtonNamed(GameObject.Find("VienVong0"), "Vao").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => GameObject.Find("BangQuaCau") != null, 10f), "round 1's board open");
        for (int v = 0; v < 5; v++)
        {
            // Rounds 1 to 4 are opened by command; round 0 was opened from the book.
            if (v > 0) p.CmdNvThiVao(v);
            // A nonzero thiSeed[v] marks round v as open.
            Eventually(() => Saved(p.accountUsername).thiSeed[v] != 0, "round " + v + " opened");
            if (v == 0)
            {
                GameHost.Frame(Wait(0.6f));
                // Opening round 1 while round 0's paper is still out is refused with the notice
                // below.
                p.CmdNvThiVao(1);   // one round at a time
                GameHost.Frame(3);
                Assert.True(Noticed("Đang thi vòng 1, nộp bài vòng đó trước đã!"), All);
                // The seat button for round 0's thief, "ChonThi" plus its index.
                ButtonNamed(GameObject.Find("BangQuaCau"), "ChonThi" + Answer(0)[0]).onClick.Invoke();
                GameHost.Frame();
                for (int lan = 0; lan < 2; lan++) ButtonNamed(GameObject.Find("BangQuaCau"), "NopBaiThi").onClick.Invoke();
            }
            else p.CmdNvThiNop(v, Answer(v));
            GameHost.Frame(Wait(0.6f));
            // thiKq[v] must be 2 for the wrong round 3 and 1 for the others; four rounds out of
            // five then finish quest 40.
            Assert.Equal(v == 3 ? 2 : 1, Saved(p.accountUsername).thiKq[v]);
        }
        Finished(p, 40, "Kỳ Thi Làng");
    }

    [Fact]
    public void PhotoJigsawIsTimedByTheServerAndARushedFinishIsNotBelieved()
    {
        var p = Accept(9);
        p.CmdNvBatDauGhep();
        GameHost.Frame(3);
        // Sent right after the start, so it is refused.
        p.CmdNvGhepXong();   // done in no time: not believed
        GameHost.Frame(3);
        Assert.Equal(9, Book.td.nv);
        p.CmdNvBatDauGhep();
        // Started again and given giayToiThieuNv9 seconds before the report.
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayToiThieuNv9));
        p.CmdNvGhepXong();
        GameHost.Frame(3);
        Finished(p, 9, "Tấm Ảnh Kỷ Niệm");
    }

    [Fact]
    public void LuckyScarfGoesToAPlayerWhoFinishedTheTutorialAndBringsThemCoins()
    {
        var p = Accept(10);
        // This player has not done the tutorial, and the scarf is refused for them.
        var newcomer = game.Login(row: "huong_dan = 0, coins = 0", newClient: true);
        var friend = game.Login(row: "huong_dan = 1001, coins = 0", newClient: true);
        // Both stand 1 unit from p.
        newcomer.transform.position = friend.transform.position = p.transform.position + new Vector3(1f, 0f, 0f);
        // The logins above were of other clients; Act(p) comes back to p before its commands.
        TestGame.Act(p);
        p.CmdNvTraoKhan(newcomer.NetworkObject);
        GameHost.Frame(Wait(1f));
        Assert.False(newcomer.nvDaNhanKhan.Value);
        Assert.Equal(10, Saved(p.accountUsername).nv);
        p.CmdNvTraoKhan(friend.NetworkObject);
        GameHost.Frame(3);
        Assert.True(friend.nvDaNhanKhan.Value);
        Finished(p, 10, "Chiếc Khăn Truyền Tay");
        Eventually(() => Saved(friend.accountUsername).daNhanKhan, "scarf saved");
        var nhan = Saved(friend.accountUsername);
        Assert.Equal(p.playerName.Value, nhan.khanTu);
        // The friend began at 0 coins, so the balance equals the khanXu saved with the scarf.
        Assert.Equal(nhan.khanXu, friend.coins.Value);
    }

    [Fact]
    public void TugOfWarNeedsTheFourRumoursAndASplitThatWinsTwoBouts()
    {
        var p = Accept(38);
        var de = NhiemVu38De.Tao(Saved(p.accountUsername).kcSeed);
        // The first split of CACH_CHIA that wins at least 2 bouts against de.ho; First throws if
        // none does.
        var thang = NhiemVu38De.CACH_CHIA.First(c => NhiemVu38De.SoTranThang(c, de.ho) >= 2);
        p.CmdNvKeoCo(thang);
        GameHost.Frame(3);
        Assert.True(Noticed("Đi hỏi cho đủ bốn tin đồn đã rồi hẵng ra sân!"), All);
        foreach (int ng in de.nguoi)
        {
            // Each person in de.nguoi is visited and heard.
            Visit(p, NhiemVu38De.NGUOI_TIN[ng]);
            p.CmdNvNgheTin(NhiemVu38De.NGUOI_TIN[ng]);
            GameHost.Frame(3);
        }
        Eventually(() => Saved(p.accountUsername).kcNghe.Count == 4, "four rumours heard");
        // 2 seconds pass before the second try.
        GameHost.Frame(Wait(2f));
        p.CmdNvKeoCo(thang);
        GameHost.Frame(3);
        Finished(p, 38, "Kéo Co Đêm Hội");
    }

    // The fewest crossings, searched as the game counts them (NhiemVu26DuLieu.ItNhat), keeping each trip's load.
    static int[] Crossings(int thu, IList<int> hai, int cho, bool boNang)
    {
        // A breadth-first search over states s = (animals on the right bank << 1) | boat side,
        // where bit 0 is 1 when the boat is on the right. It starts from 0, with everyone and the
        // boat on the left, and stops when every animal of `thu` is on the right with the boat
        // there. Each entry of truoc keeps the parent state and the trip's load. Returns the loads
        // from the start, the fewest trips, or null.
        var truoc = new Dictionary<int, (int s, int t)> { [0] = (-1, 0) };
        var hang = new Queue<int>();
        hang.Enqueue(0);
        while (hang.Count > 0)
        {
            int s = hang.Dequeue(), phai = s >> 1;
            bool oPhai = (s & 1) != 0;
            if (phai == thu && oPhai)
            {
                var l = new List<int>();
                for (int k = s; truoc[k].s >= 0; k = truoc[k].s) l.Insert(0, truoc[k].t);
                return l.ToArray();
            }
            // bo is the set of animals on the boat's side: the right set, or thu minus it.
            int bo = oPhai ? phai : (thu & ~phai);
            // (t − 1) & bo walks every subset of bo down to 0, the empty trip included, then
            // stops. For bo = 0b101 it gives 0b101, 0b100, 0b001 and 0b000.
            for (int t = bo; ; t = (t - 1) & bo)
            {
                // For example, thu = 0b111 from s = 0 with t = 0b011 gives p2 = 0b011 and s2 = (3
                // << 1) | 1 = 7.
                int p2 = oPhai ? (phai & ~t) : (phai | t), s2 = (p2 << 1) | (oPhai ? 0 : 1);
                // The bank checked is the one the boat leaves: the right set p2 when it leaves the
                // right, otherwise thu & ~p2. A state already reached is skipped.
                if (NhiemVu26DuLieu.ChoDuoc(thu, phai, oPhai, t, cho, boNang) && NhiemVu26DuLieu.CapHong(oPhai ? p2 : (thu & ~p2), hai) < 0 && !truoc.ContainsKey(s2))
                { truoc[s2] = (s, t); hang.Enqueue(s2); }
                if (t == 0) break;
            }
        }
        return null;
    }

    [Fact]
    public void AnimalsAreFerriedAcrossOnlyByTripsThatLeaveNoPairAloneToFight()
    {
        var p = Accept(26, nut: "Nhận lời");
        var td = Saved(p.accountUsername);
        p.CmdNvQuaSong(new[] { td.qsDo });   // everyone at once: the boat is too small
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
        Assert.Equal(26, Book.td.nv);
        // qsBo == 1 becomes the boNang flag.
        Ferry(Crossings(td.qsDo, td.qsHai, td.qsCho, td.qsBo == 1));
        GameHost.Frame(3);
        Finished(p, 26, "Chở Thú Qua Sông");
    }

    // One stroke over every line of the charm (Hierholzer's walk), from an odd dot when there is one.
    static int[] OneStroke(IList<int> diem, IList<int> canh)
    {
        // diem holds two numbers per dot and canh two dot indices per line; ke lists each dot's
        // lines. The stack moves along an unused line from its top dot, and a dot with no line
        // left is popped onto the result. The walk comes out reversed, which still crosses every
        // line once.
        int nd = diem.Count / 2, nc = canh.Count / 2;
        var ke = Enumerable.Range(0, nd).Select(_ => new List<int>()).ToArray();
        for (int c = 0; c < nc; c++) { ke[canh[2 * c]].Add(c); ke[canh[2 * c + 1]].Add(c); }
        // Odd-degree dots come first, then any dot with a line, then the rest. OrderBy keeps index
        // order within a group, so the lowest index wins.
        int dau = Enumerable.Range(0, nd).OrderBy(v => ke[v].Count % 2 == 1 ? 0 : ke[v].Count > 0 ? 1 : 2).First();
        var dung = new bool[nc];
        var ngan = new Stack<int>();
        var net = new List<int>();
        ngan.Push(dau);
        while (ngan.Count > 0)
        {
            // The first unused line at the top dot, or -1.
            int v = ngan.Peek(), c = ke[v].FirstOrDefault(x => !dung[x], -1);
            if (c < 0) { net.Add(ngan.Pop()); continue; }
            dung[c] = true;
            // Steps to the line's other end.
            ngan.Push(canh[2 * c] == v ? canh[2 * c + 1] : canh[2 * c]);
        }
        return net.ToArray();
    }

    [Fact]
    public void CharmIsDrawnInOneStrokeOverEveryLineOnce()
    {
        var p = Accept(28);
        var td = Saved(p.accountUsername);
        // Only the first line's two dot indices.
        p.CmdNvVeBua(new[] { td.vnCanh[0], td.vnCanh[1] });   // one line only
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
        Assert.Equal(28, Book.td.nv);
        p.CmdNvVeBua(OneStroke(td.vnDiem, td.vnCanh));
        GameHost.Frame(3);
        Finished(p, 28, "Bùa Một Nét");
    }

    // Packs the pieces (the game's own rotations), filling the chest from its first empty square.
    static int[] Pack(int rong, int cao, IList<int> manh)
    {
        // Tach splits manh into pieces; dat gets three numbers per piece: rotation, x and y.
        var ds = NhiemVu27DuLieu.Tach(manh);
        var phu = new bool[rong * cao];
        var dat = new int[ds.Count * 3];
        var dung = new bool[ds.Count];
        // Backtracking: take the first uncovered square e and try every unused piece in each of
        // its 4 rotations, with each of its squares laid on e. The square e must be covered by
        // some piece, so this misses no placement. A dead end uncovers the squares and frees the
        // piece again.
        bool Thu()
        {
            int e = Array.IndexOf(phu, false);
            // Nothing is left to cover.
            if (e < 0) return true;
            for (int i = 0; i < ds.Count; i++)
                for (int r = 0; r < 4 && !dung[i]; r++)
                {
                    var o = NhiemVu27DuLieu.Xoay(ds[i], r);
                    foreach (var (ax, ay) in o)
                    {
                        // Lays square (ax, ay) on e. With rong 4 and e = 5, e is at (1, 1), so a
                        // square at (1, 0) gives bx = 0 and by = 1.
                        int bx = e % rong - ax, by = e / rong - ay;
                        if (!o.All(c => bx + c.x >= 0 && by + c.y >= 0 && bx + c.x < rong && by + c.y < cao && !phu[(by + c.y) * rong + bx + c.x])) continue;
                        foreach (var c in o) phu[(by + c.y) * rong + bx + c.x] = true;
                        dung[i] = true; dat[i * 3] = r; dat[i * 3 + 1] = bx; dat[i * 3 + 2] = by;
                        if (Thu()) return true;
                        foreach (var c in o) phu[(by + c.y) * rong + bx + c.x] = false;
                        dung[i] = false;
                    }
                }
            return false;
        }
        return Thu() ? dat : null;
    }

    [Fact]
    public void ChestIsPackedOnlyWhenThePiecesFillItWithoutOverlapping()
    {
        var p = Accept(27);
        var td = Saved(p.accountUsername);
        p.CmdNvXepRuong(new int[NhiemVu27DuLieu.Tach(td.xhManh).Count * 3]);   // every piece in the corner
        GameHost.Frame(Wait(NhiemVuChinhConfig.Lay().giayChoTrinhLai));
        Assert.Equal(27, Book.td.nv);
        p.CmdNvXepRuong(Pack(td.xhRong, td.xhCao, td.xhManh));
        GameHost.Frame(3);
        Finished(p, 27, "Xếp Hàng Vào Rương");
    }

    [Fact]
    public void DowsingRodFindsTheSilverJarInTheLandAndOnlyADigRightAboveItStrikes()
    {
        var p = Accept(12);
        float cho = NhiemVuChinhConfig.Lay().giayChoDoNv12;
        // Digging outside Land is refused, and the notice names Đồng Đất.
        p.CmdNvDao();
        GameHost.Frame(3);
        Assert.True(Noticed("Hũ bạc chôn ở Đồng Đất cơ mà!"), All);
        Goto(p, "Land");
        // Dowsing in Land buries the jar, shown by coHu.
        p.CmdNvDo();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).coHu, "jar buried");
        var td = Saved(p.accountUsername);
        Assert.Equal(td.luotDo, Book.td.luotDo);
        Assert.Equal(0f, Book.td.huX);   // where it lies stays on the server
        var hu = new Vector3(td.huX, td.huY, 0f);
        GameHost.Frame(Wait(cho));
        // 5 units off: a miss that uses one of luotDo.
        p.transform.position = hu + new Vector3(5f, 0f, 0f);
        p.CmdNvDao();
        GameHost.Frame(Wait(cho));
        // One dig is used up.
        Assert.Equal(td.luotDo - 1, Book.td.luotDo);
        // Right on the jar's saved huX, huY.
        p.transform.position = hu;
        p.CmdNvDao();
        GameHost.Frame(3);
        Eventually(() => Saved(p.accountUsername).buoc == 2, "jar dug up");
        Visit(p, "NPC_Digger");
        p.CmdNvTraHu();
        GameHost.Frame(3);
        Finished(p, 12, "Que Dò Của Thợ Đào");
    }

    [Fact]
    public void EachVillagerIsGivenTheirFavouriteDishFromTheBagUpClose()
    {
        var mon = NhiemVu29DuLieu.MON;
        // One of each villager's favourite dish in the bag.
        string bag = "inventory_data = '{\"unlockedSlots\":30,\"items\":[" + string.Join(",", mon.Select(m => "{\"itemName\":\"" + m.mon + "\",\"amount\":1}")) + "]}'";
        var p = Accept(29, bag, nut: "Nhận lời");
        float cho = NhiemVuChinhConfig.Lay().giayChoTangNv29;
        // 30 units from the first villager: refused with the closeness notice naming them.
        p.transform.position = NhiemVuChinhDuLieu.TimNPCTrongScene(mon[0].ma, p.gameObject.scene).position + new Vector3(30f, 0f, 0f);
        p.CmdNvTangMon(mon[0].ma);
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần " + mon[0].ten + " hơn!"), All);
        // Each one asked ("Hỏi món": the head cook, who gave the quest, under "Nhiệm vụ"), then given the dish from their page.
        foreach (var m in mon)
        {
            Visit(p, m.ma);
            Dialog("Tặng món", m.ma == "NPCSummerEventInteraction" ? "Nhiệm vụ" : "Hỏi món");
            // Waits giayChoTangNv29 between gifts.
            GameHost.Frame(Wait(cho));
        }
        Finished(p, 29, "Món Ruột Cả Làng");
        // None of the dishes is left in the saved inventory.
        Eventually(() => !mon.Any(m => (TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains(m.mon)), "dishes eaten");
    }

    [Fact]
    public void WarehouseIsEnteredTurnByTurnAndOnlyARouteBackWithTheLedgerUnseenPays()
    {
        var p = Accept(37);
        var de = NhiemVu37De.Tao(Saved(p.accountUsername).lkSeed);
        p.CmdNvLenKho(new[] { NhiemVu37De.CHO });   // stood at the door: the ledger is still inside
        GameHost.Frame(Wait(1.5f));
        Assert.Equal(37, Book.td.nv);
        // GiaiKhongXuong must find a route; the route is sent as it is.
        Assert.True(NhiemVu37De.GiaiKhongXuong(de, out var duong) > 0);
        p.CmdNvLenKho(duong.ToArray());
        GameHost.Frame(3);
        Finished(p, 37, "Lẻn Vào Kho");
    }

    [Fact]
    public void HonourFrameIsWornOnlyOnceTheAchievementsBehindItAreDone()
    {
        // The frame code from VienDanhVong.Ma(1, 0).
        byte ma = VienDanhVong.Ma(1, 0);
        var admin = game.Login(row: "is_admin = 1");
        TestGame.Act(admin);
        uint moKhoa = 0;
        // Keeps only the unlocked mask. The event fires again after the fill below, so moKhoa is
        // checked afresh.
        Action<uint, byte[], byte, bool, bool> seen = (m, pt, deo, co, bat) => moKhoa = m;
        PlayerStats.OnVienDanhVong += seen;
        try
        {
            admin.CmdXemVien();
            GameHost.Frame(3);
            // DaMoVien tests the frame against the mask the server sent.
            Assert.False(PlayerStats.DaMoVien(moKhoa, ma));
            admin.CmdChonVien(ma);
            GameHost.Frame(3);
            Assert.True(Noticed("Bạn chưa mở khoá viền này!"), All);
            // syncVien stays 0: nothing is worn.
            Assert.Equal(0, admin.syncVien.Value);

            admin.CmdChatFull();
            GameHost.Frame(3);
            // The fill sent a new mask in which the frame is open.
            Assert.True(PlayerStats.DaMoVien(moKhoa, ma));
            admin.CmdChonVien(ma);
            GameHost.Frame(3);
        }
        finally { PlayerStats.OnVienDanhVong -= seen; }
        Assert.Equal(ma, admin.syncVien.Value);
        // The worn frame is saved in achievement_data as "vien".
        Eventually(() => (TestGame.Text("SELECT achievement_data FROM accounts WHERE username = @u", admin.accountUsername) ?? "").Contains("\"vien\":" + ma), "frame saved");
    }

    [Fact]
    public void RainbowCloakCharmFromTheBagUnlocksTheCloakForGood()
    {
        var p = game.Login(row: "huong_dan = 1001");
        TestGame.Act(p);
        // With no charm in the bag the use is refused.
        p.UseConsumableServerRpc(PlayerStats.TEN_BUA_AO_CAU_VONG);
        GameHost.Frame(3);
        Assert.True(Noticed("Không có Bùa Áo Cầu Vồng!"), All);
        Assert.False(p.syncAoCauVong.Value);

        var q = game.Login(row: "huong_dan = 1001, " + Bag(PlayerStats.TEN_BUA_AO_CAU_VONG, 1), newClient: true);
        TestGame.Act(q);
        q.UseConsumableServerRpc(PlayerStats.TEN_BUA_AO_CAU_VONG);
        GameHost.Frame(3);
        Assert.True(Noticed("Đã mở ÁO CẦU VỒNG vĩnh viễn!"), All);
        Assert.True(q.syncAoCauVong.Value);
        Eventually(() => (TestGame.Text("SELECT achievement_data FROM accounts WHERE username = @u", q.accountUsername) ?? "").Contains("\"coAoCauVong\":true"), "cloak saved");
        // The charm is gone from the saved inventory.
        Eventually(() => !(TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", q.accountUsername) ?? "").Contains(PlayerStats.TEN_BUA_AO_CAU_VONG), "charm used up");
    }

    [Fact]
    public void LeaderboardCardsAskForTheListedCharactersLooksFromTheDatabase()
    {
        var away = game.Login(row: "gender = 1");
        string ten = away.playerName.Value;
        // Offline, so the looks must come from the database.
        away.Owner.Disconnect(true);
        GameHost.Frame(10);
        var p = game.Login(newClient: true);
        TestGame.Act(p);
        NgoaiHinhDong[] rows = null;
        Action<NgoaiHinhDong[]> seen = d => rows = d;
        PlayerStats.OnNgoaiHinh += seen;
        try
        {
            // One listed name that exists, and one made unique with NewId that matches no account.
            TheTalnetixDanh.XinNgoaiHinhCho(new List<string> { ten, "Khong Ai Ten Nay " + TestGame.NewId() });
            Eventually(() => rows != null, "looks sent");
        }
        finally { PlayerStats.OnNgoaiHinh -= seen; }
        // A single row: the unknown name gives none.
        var nh = Assert.Single(rows);
        Assert.Equal(ten, nh.ten);
        Assert.Equal(1, nh.gioiTinh);
    }

    // Every text the leaderboard window shows (its title, cards and footer).
    static string[] BoardTexts()
    {
        // Reads the window's private static inst and its private goc root by reflection. Only
        // texts active in the hierarchy are returned, in hierarchy order.
        var b = typeof(BangTalnetixDanhUI).GetField("inst", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var goc = (GameObject)typeof(BangTalnetixDanhUI).GetField("goc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b);
        return goc.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
    }

    [Fact]
    public void SeasonTopsButtonOpensTheLeaderboardWithACardForEachRowInTheDatabase()
    {
        const int nam = 7301;   // a year that only this test plays
        // Clears any rows left in that year from an earlier run.
        TestGame.Sql("DELETE FROM summer_event_foods WHERE year = " + nam);
        var p = game.Login();
        TestGame.Act(p);
        // AdminSetTime takes day, month, year, hour and minute, in the order the letters test's
        // Hour passes them, so this is 10 May of the test year.
        global::TimeManager.Instance.AdminSetTime(10, 5, nam, 8, 0);
        GameHost.Frame(2);
        var summer = UnityEngine.Object.FindFirstObjectByType<SummerEventUIManager>(FindObjectsInactive.Include);
        var npc = UnityEngine.Object.FindFirstObjectByType<NPCSummerEventInteraction>();
        UnityEngine.UI.Button OpenTop()
        {
            // The first child from an earlier reply, so the wait below needs a new one.
            var before = summer.topContent.childCount > 0 ? summer.topContent.GetChild(0) : null;   // an earlier reply's button
            npc.Interact();
            summer.navTopButton.onClick.Invoke();
            // A new first child named NutXemTalnetixDanh marks the reply.
            Assert.True(GameHost.RunUntil(() => summer.topContent.childCount > 0 && summer.topContent.GetChild(0) != before && summer.topContent.GetChild(0).name == "NutXemTalnetixDanh"), "top sent");
            return summer.topContent.GetChild(0).GetComponent<UnityEngine.UI.Button>();
        }

        // Nobody has handed a dish in this year: the board opens empty and says so.
        OpenTop().onClick.Invoke();
        Assert.True(BangTalnetixDanhUI.DangMo);
        Assert.Contains("Chưa ai nộp món ăn nào.", BoardTexts());
        BangTalnetixDanhUI.Dong();

        // A rival's and the player's dishes: a card each with its rank, and the player's own rank at the foot.
        string rival = "r" + TestGame.NewId();
        // char_name equals the username, so the card shows the username.
        TestGame.Sql("INSERT INTO accounts (username, password, char_name) VALUES (@u, 'x', @u)", rival);
        // 3 dishes for the rival and 1 for the player, so the rival ranks first.
        TestGame.Sql("INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year) VALUES (@u, 'ComRang,CanhChua,Cá Kho', 3, 1, " + nam + ")", rival);
        TestGame.Sql("INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year) VALUES (@u, 'ComRang', 1, 2, " + nam + ")", p.accountUsername);
        OpenTop().onClick.Invoke();
        Assert.True(BangTalnetixDanhUI.DangMo);
        var texts = BoardTexts();
        Assert.Contains("TOP ĐẦU BẾP MÙA HÈ", texts);
        // Each card: its rank's badge, the name, the dishes.
        string Card(string ten) { int i = Array.IndexOf(texts, ten); return i > 0 ? texts[i - 1] + " " + ten + " " + texts[i + 1] : null; }
        Assert.Equal("#1 " + rival + " 3 món", Card(rival));
        Assert.Equal("#2 " + p.playerName.Value + " 1 món", Card(p.playerName.Value));
        // The footer line with the player's own rank.
        Assert.Contains(texts, t => t.StartsWith("Hạng của bạn:") && t.Contains("#2") && t.EndsWith("1 món"));
        Assert.DoesNotContain("Chưa ai nộp món ăn nào.", texts);
    }

    [Fact]
    public void SeasonalBoardListsThisYearsWinterTopOnly()
    {
        var p = game.Login();
        TestGame.Act(p);
        var time = global::TimeManager.Instance;
        int nam = 1000 + new System.Random().Next(8000);   // a year of its own: nobody else played its winter
        // 40 winter points for the year before.
        DatabaseManager.Instance.AddWinterPoints(p.accountUsername, 40, nam - 1);
        // 10 December of the test year.
        time.AdminSetTime(10, 12, nam, 8, 0);
        GameHost.Frame(2);
        // Asks for tab 3; the reply fills winterTop.
        YearlyHonorManager.Instance.RequestTopDataServerRpc(3);
        GameHost.Frame(3);
        Assert.Empty(YearlyHonorUIManager.Instance.winterTop);   // last winter's points do not count

        // 70 points in this year.
        DatabaseManager.Instance.AddWinterPoints(p.accountUsername, 70, nam);
        YearlyHonorManager.Instance.RequestTopDataServerRpc(3);
        GameHost.Frame(3);
        var top = Assert.Single(YearlyHonorUIManager.Instance.winterTop);
        Assert.Equal(p.playerName.Value, top.charName);
        Assert.Equal(1, top.rank);
    }

    [Fact]
    public void GuideButtonOpensTheGuideWithItsCategoriesAndEachCategoryButtonTurnsToItsPage()
    {
        game.Login();
        // Includes inactive objects, so the manager is found while its panel is closed.
        var guide = UnityEngine.Object.FindFirstObjectByType<GuideUIManager>(FindObjectsInactive.Include);
        var hud = GameObject.Find("NutHuongDan").GetComponent<UnityEngine.UI.Button>();
        hud.onClick.Invoke();
        GameHost.Frame();
        Assert.True(guide.panelGuide.activeSelf);
        // The first opening shows the first page, before any category is pressed.
        Assert.Equal("1. Trồng trọt", guide.txtGuideTitle.text);
        Assert.StartsWith("<color=#FFFF00><b>HƯỚNG DẪN TRỒNG TRỌT (FARMING)</b></color>", guide.txtGuideContent.text);

        // One button a category down the side; the last turns to its page; the close button puts the guide away.
        var nut = guide.sidebarContent.GetComponentsInChildren<UnityEngine.UI.Button>();
        // 36 category buttons.
        Assert.Equal(36, nut.Length);
        Assert.Equal("36. Kết Duyên & Sợi Tơ Hồng", nut[35].GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        nut[35].onClick.Invoke();
        Assert.Equal("36. Kết Duyên & Sợi Tơ Hồng", guide.txtGuideTitle.text);
        Assert.Contains("<b>3. Ngày Bên Nhau:</b>", guide.txtGuideContent.text);
        guide.btnCloseGuide.onClick.Invoke();
        Assert.False(guide.panelGuide.activeSelf);

        // Opened again, it starts at the first page.
        hud.onClick.Invoke();
        // Reopened after closing on page 36.
        Assert.True(guide.panelGuide.activeSelf);
        Assert.Equal("1. Trồng trọt", guide.txtGuideTitle.text);
        Assert.StartsWith("<color=#FFFF00><b>HƯỚNG DẪN TRỒNG TRỌT (FARMING)</b></color>", guide.txtGuideContent.text);
        Assert.Equal(36, guide.sidebarContent.GetComponentsInChildren<UnityEngine.UI.Button>().Length);
    }

    [Fact]
    public void AdminCompletesAnOnlinePlayersQuestWithItsRewardAndTellsThem()
    {
        var stuck = game.Login(row: "huong_dan = 1001, coins = 0, " + Progress("\"nv\":6,\"buoc\":1"));
        var admin = game.Login(row: "is_admin = 1", newClient: true);
        TestGame.Act(admin);
        // This time the player is named by character name, and is online. Mode 2 completes the
        // quest with its reward.
        admin.CmdNvAdminNguoi(stuck.playerName.Value, 2, 0);
        GameHost.Frame(3);
        Assert.True(Noticed("(online): hoàn thành NV6 (có quà) → NV7"), All);
        Assert.True(Noticed("Admin vừa chỉnh tiến độ nhiệm vụ chính của bạn."), All);
        // The online player's coins go from 0 to quest 6's reward.
        Assert.Equal(NhiemVuChinhConfig.Lay().QuaXuCua(6), stuck.coins.Value);
        Eventually(() => Saved(stuck.accountUsername).nv == 7, "NV7 saved");
    }

    [Fact]
    public void PlaytimeHudCountsDownToTheNextGiftAndBadgesTheUnclaimedMail()
    {
        // 290 seconds played, ten short of the 300-second gift.
        string save = "{\"lastLoginDate\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\",\"totalPlayedSeconds\":290.0}";
        var p = game.Login(row: "mail_data = '" + save + "'");
        TestGame.Act(p);
        var hud = PlaytimeUIManager.Instance;
        // Waits up to 5 seconds for the countdown text to start with "00:0"; on failure the
        // message is the text it had.
        Assert.True(GameHost.RunUntil(() => hud.txtCountdown.text.StartsWith("00:0"), 5f), hud.txtCountdown.text);
        Assert.False(hud.mailNotificationBadge.activeSelf);
        // The badge shows once the gift mail arrives.
        Assert.True(GameHost.RunUntil(() => hud.mailNotificationBadge.activeSelf, 15f), "badge");
        // One unclaimed mail.
        Assert.Equal("1", hud.txtUnclaimedCount.text);
        Assert.StartsWith("2", hud.txtCountdown.text);   // about 25 minutes to the 30-minute gift
    }

    [Fact]
    public void QuestMarksHangOverTheGiverThenOverTheVillagersToGreet()
    {
        var p = game.Login(row: "huong_dan = 1001");
        TestGame.Act(p);
        // The mark over an NPC is a GameObject named "DauNhiemVu_" plus its ma; null when absent.
        SpriteRenderer Mark(string ma) => GameObject.Find("DauNhiemVu_" + ma)?.GetComponent<SpriteRenderer>();
        Assert.True(GameHost.RunUntil(() => Mark("NPCMayorInteraction")?.enabled == true, 10f), "mark over the Mayor");
        // Within 1.5 units of the Mayor horizontally.
        Assert.True(Mathf.Abs(Mark("NPCMayorInteraction").transform.position.x - Mayor(p).x) < 1.5f);
        // No mark over NPC_FarmWorkerShop before the quest is taken.
        Assert.False(Mark("NPC_FarmWorkerShop")?.enabled == true);

        p.transform.position = Mayor(p) + new Vector3(1f, 0f, 0f);
        p.CmdNvNhan();
        GameHost.Frame(3);
        // Once the quest is taken, a mark shows over a villager to greet.
        Assert.True(GameHost.RunUntil(() => Mark("NPC_FarmWorkerShop")?.enabled == true, 5f), "mark over a villager to greet");
    }

    // A face sent from the chat's emoji picker (the guest reads the public chat).
    static void Face(string ten)
    {
        // The emoji picker is driven through private members of the chat manager.
        var ui = ChatUIManager.Instance;
        // Reads a field of the chat manager by name, public or not, and casts it to T.
        T F<T>(string f) => (T)typeof(ChatUIManager).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(ui);
        F<UnityEngine.UI.Button>("emojiToggleBtn").onClick.Invoke();
        // The emoji button named "Emoji_" plus SoEmo's number for the face.
        F<GameObject>("emojiPickerPanel").GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Emoji_" + NhiemVu33DuLieu.SoEmo(ten)).onClick.Invoke();
        GameHost.Frame(3);
    }

    [Fact]
    public void MuteGuestIsGreetedWithAFaceThenEachVillagersWordsAreTranslatedAndAWrongTranslationIsRefused()
    {
        var p = Accept(33);
        string u = p.accountUsername;
        Face(NhiemVu33DuLieu.E_CHAO);
        // khQuen becomes true once the guest is greeted.
        Eventually(() => Saved(u).khQuen, "guest greeted");
        var td = Saved(u);
        for (int i = 0; i < td.khCau.Count; i++)
        {
            var cau = NhiemVu33DuLieu.CAU[td.khCau[i]];
            Visit(p, cau.ma);
            // The first right face for this villager's words.
            Face(cau.dung[0]);
            // khBuoc[i] becomes 1 after the face.
            Eventually(() => Saved(u).khBuoc[i] == 1, "guest understood " + cau.ma);
            if (i == 0)
            {
                // Another of the 3 translations, wrapping; only the first villager gets a wrong
                // one, and khBuoc stays 1.
                p.CmdNvKhachDich(cau.ma, (td.khPu[i] + 1) % 3);
                GameHost.Frame(Wait(1.5f));
                Assert.Equal(1, Book.td.khBuoc[0]);
            }
            // The right translation, khPu[i].
            p.CmdNvKhachDich(cau.ma, td.khPu[i]);
            GameHost.Frame(Wait(1.5f));
        }
        Eventually(() => Saved(u).buoc == 2, "every villager translated");
        Visit(p, "NPCMerchantInteraction");
        p.CmdNvKhachVe();
        GameHost.Frame(3);
        Finished(p, 33, NhiemVu33DuLieu.TEN);
    }

    [Fact]
    public void PetsHiddenInTheBoxesAreCaughtPairByPairFromMemoryUpCloseToTheExpert()
    {
        var p = Accept(16);
        var ui = UnityEngine.Object.FindFirstObjectByType<NhiemVuChinhUI>();
        // The panel's private latThu images, read by reflection on each call so the current
        // sprites are seen.
        UnityEngine.UI.Image[] Boxes() => (UnityEngine.UI.Image[])typeof(NhiemVuChinhUI).GetField("latThu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ui);
        // Moving 12 units down takes the player away from the expert.
        p.transform.position += new Vector3(0f, -12f, 0f);
        p.CmdNvBatDauLat();
        GameHost.Frame(3);
        Assert.True(Noticed("Hãy lại gần Chuyên Gia Thú Cưng hơn!"), All);
        Near(p, "NPCPetUpgradeInteraction");
        p.CmdNvBatDauLat();
        GameHost.Frame(Wait(1f));
        int n = Boxes().Length;
        // Two boxes per pair.
        Assert.Equal(2 * NhiemVuChinhConfig.Lay().soCapNv16, n);
        // Play from memory: the pet a box showed on the board.
        var seen = new Dictionary<int, string>();
        var caught = new HashSet<int>();
        // Opens box o, waits, and records the sprite name it shows.
        string Open(int o) { p.CmdNvLat(o); GameHost.Frame(Wait(0.12f)); return seen[o] = Boxes()[o].sprite.name; }
        // Another seen, uncaught box with the same sprite, or -1 when none is known.
        int Twin(int o) => seen.Keys.FirstOrDefault(k => k != o && !caught.Contains(k) && seen[k] == seen[o], -1);
        while (caught.Count < n)
        {
            // A seen box whose twin is already known comes first; otherwise the first box never
            // opened.
            int a = seen.Keys.FirstOrDefault(k => !caught.Contains(k) && Twin(k) >= 0, -1);
            if (a < 0) a = Enumerable.Range(0, n).First(o => !seen.ContainsKey(o));
            Open(a);
            int b = Twin(a);
            // When the twin is unknown, the second pick is another unopened box.
            if (b < 0) b = Enumerable.Range(0, n).First(o => !seen.ContainsKey(o));
            Open(b);
            // A match counts both boxes as caught.
            if (seen[a] == seen[b]) { caught.Add(a); caught.Add(b); }
            else GameHost.Frame(Wait(0.85f));   // a wrong pair closes again before the next turn
        }
        Finished(p, 16, NhiemVu16DuLieu.TEN);
    }
}
