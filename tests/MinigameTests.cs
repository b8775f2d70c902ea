// The minigames' jobs run from where their user starts them (the orchard, the warden and his screens, the server's clock), with what
// the client was sent or shows and the rows in the database: crime and prison, the warden's games, traps, fishing, the arena.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FishNet;
using UnityEngine;
using Xunit;

public class MinigameTests : IDisposable
{
    TestGame game = new TestGame();   // replaced by a new boot where a test restarts the server
    readonly List<string> notices = new List<string>();

    public MinigameTests() => Application.logMessageReceived += Log;
    public void Dispose() { Application.logMessageReceived -= Log; game.Dispose(); }
    void Log(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]") || text.StartsWith("[AnimalTrap UI]")) notices.Add(text); }
    bool Noticed(string part) => notices.Any(n => n.Contains(part));

    // A new player past the tutorial; crime_ngay = -1: no offline crime decay at login unless the test sets the day.
    const string Bag = "inventory_data = '{\"unlockedSlots\":30,\"items\":[]}', ";
    PlayerStats Enter(string row, bool newClient = false, string user = null)
    {
        var p = game.Login(row: "huong_dan = 1000, crime_ngay = -1, " + Bag + row, newClient: newClient, user: user);
        var auth = Find<AuthUIManager>();
        GameHost.RunUntil(() => auth == null || !auth.gameObject.activeSelf);
        GameHost.Frame(30);
        return p;
    }

    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
    static global::TimeManager Clock => global::TimeManager.Instance;
    static void NextHour() { Clock.AdminSetTime(0, 0, 0, (Clock.currentHour.Value + 1) % 24, 0); GameHost.Frame(3); }

    // Runs frames until the query gives the value; the server writes on a background thread, so real time passes too.
    static bool Becomes(string sql, string user, long value)
    {
        for (int i = 0; i < 250; i++)
        {
            if (TestGame.Scalar(sql, user) == value) return true;
            GameHost.Frame();
            Thread.Sleep(20);
        }
        return false;
    }
    static bool Saved(string user, string column, long value) => Becomes("SELECT " + column + " FROM accounts WHERE username = @u", user, value);
    static bool Inmate(string user, long hours) => Becomes("SELECT COALESCE(MAX(hours_left), 0) FROM prison_inmates WHERE username = @u", user, hours);

    static void Goto(PlayerStats p, string scene, Vector3 at)
    {
        p.GetComponent<PlayerTeleport>().ServerTeleportTo(scene, at);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == scene, 5f), "arrived in " + scene);
        GameHost.Frame(10);
    }

    static void Place(PlayerStats p, Vector3 at)
    {
        p.transform.position = at;
        p.GetComponent<Rigidbody2D>().position = at;
    }

    // The player walks up to the warden, clicks him and presses "how long is left"; returns the warden's bubble.
    static string AskWarden(PlayerStats p)
    {
        var warden = Find<PrisonWardenNPC>();
        Place(p, warden.transform.position + new Vector3(-1f, 0f));
        PlayerLoopStandIn.SendMessage(warden.gameObject, "OnMouseDown");
        var menu = WardenInteractionUI.Instance;
        Assert.True(menu.mainPanel.activeSelf, "the warden's menu opens");
        warden.txtChat.text = "";
        menu.btnCheckTime.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => warden.txtChat.text != "", 1f), "the warden answers");
        Assert.True(warden.chatBubble.activeSelf);
        return warden.txtChat.text;
    }

    [Fact]
    public void OrchardTheftSeenByTheGuardArrestsAtFullCrimeAndTheSentenceCountsDown()
    {
        var p = Enter("crime_points = 98, level = 10");
        string user = p.accountUsername;
        Goto(p, "VuonCay", Scenes.Arrival(Scenes.MapIndex("VuonCay")));
        var guard = UnityEngine.Object.FindObjectsByType<GuardNPC>(FindObjectsSortMode.None).Single(g => g.gameObject.scene == p.gameObject.scene);

        // A fruit lies on the ground right beside the guard; the player picks it up in front of him.
        Vector3 spot = guard.transform.position + new Vector3(-1f, -1f);
        Place(p, spot);
        var drop = UnityEngine.Object.Instantiate(Scenes.DroppedItemPrefab().gameObject, spot, Quaternion.identity);
        drop.GetComponent<DroppedItem>().itemData.Value = Resources.Load<ItemData>("Items/Củ Cải Trắng");
        InstanceFinder.ServerManager.Spawn(drop, null, p.gameObject.scene);
        GameHost.Frame(2);
        PlayerLoopStandIn.SendMessage(drop, "OnMouseDown");

        // +2 crime: 100, the maximum; arrested and taken to the prison.
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "NhaTu", 5f), "taken to the prison");
        Assert.Equal(100, p.crimePoints.Value);
        Assert.True(p.isImprisoned.Value);
        Assert.True(Saved(user, "crime_points", 100), "crime saved");
        Assert.Contains("Củ Cải Trắng", TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", user) ?? p.serverInventoryJson);

        // The sentence starts at the next game hour (24 hours, one gone) and is kept in prison_inmates.
        Assert.Equal("Giờ của ngươi đã hết, đợi chút ta đang làm thủ tục thả tự do...", AskWarden(p));
        NextHour();
        Assert.True(Inmate(user, 23), "sentence saved");
        Assert.Equal("Ngươi còn phải lao động công ích 23 giờ (game) nữa mới được thả!", AskWarden(p));

        // An escapee is brought back at the next hour.
        Goto(p, "SampleScene", Vector3.zero);
        NextHour();
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "NhaTu", 5f), "brought back to the prison");
        Assert.True(Inmate(user, 22), "one more hour served");
    }

    [Fact]
    public void SentencesReloadAfterARestartAndTheLastHourReleasesThePrisoner()
    {
        var p = Enter("crime_points = 100");
        string user = p.accountUsername;
        Assert.True(p.isImprisoned.Value);
        Assert.Equal("NhaTu", p.gameObject.scene.name);   // a full record logs in inside the prison

        // The server that jailed him wrote 2 hours left before it stopped; the new server reads them back.
        TestGame.Sql("REPLACE INTO prison_inmates (username, hours_left, jailed_time) VALUES (@u, 2, NOW())", user);
        game.Dispose();
        game = new TestGame();
        p = Enter("crime_points = 100", user: user);
        NextHour();
        Assert.True(Inmate(user, 1), "one hour left");
        Assert.Equal("Ngươi còn phải lao động công ích 1 giờ (game) nữa mới được thả!", AskWarden(p));

        NextHour();
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SampleScene", 5f), "released to the village");
        Assert.False(p.isImprisoned.Value);
        Assert.Equal(0, p.crimePoints.Value);
        Assert.True(Saved(user, "crime_points", 0), "the record is cleared");
        Assert.True(Becomes("SELECT COUNT(*) FROM prison_inmates WHERE username = @u", user, 0), "the sentence row is removed");
    }

    [Fact]
    public void CrimePointsFadeOnCleanDaysOfflineAndOnlineAndTheTicketTakesTen()
    {
        // Offline three game days, the last crime on the first: two clean days, −5 each.
        GameHost.Frame(30);   // the server has restored its calendar from the world save
        Clock.AdminSetTime(10, 2, 1, 8, 0);
        int today = PlayerStats.NgayGameTuyetDoi();
        var p = Enter("crime_points = 30, crime_ngay = " + ((today - 3) * 2 + 1) + ", inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"VE_giam_toi_ac\",\"amount\":1}]}'");
        string user = p.accountUsername;
        Assert.Equal(20, p.crimePoints.Value);

        // A clean day online: −5 at midnight; a day with a crime: nothing.
        Clock.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        Assert.Equal(15, p.crimePoints.Value);
        p.GetComponent<CrimeSystem>().ServerAddCrime(1);
        Clock.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        Assert.Equal(16, p.crimePoints.Value);

        // The crime-reduction ticket from the bag (the client's own server call: no screen calls it).
        UseTicket(p);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã giảm điểm tội ác: 16 → 6."), 1f), string.Join("\n", notices));
        Assert.Equal(6, p.crimePoints.Value);
        p.SaveToDatabase();
        Assert.True(Saved(user, "crime_points", 6), "saved");
        Assert.DoesNotContain("VE_giam_toi_ac", TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", user));

        // Refused without a ticket in that slot.
        UseTicket(p);
        Assert.True(GameHost.RunUntil(() => Noticed("Ba lô vừa được đồng bộ lại với máy chủ."), 1f));
        Assert.Equal(6, p.crimePoints.Value);
    }

    static void UseTicket(PlayerStats p)
    {
        GameHost.Frame(30);   // past the anti-spam gap
        typeof(PlayerStats).GetMethod("CmdVeGiamToiAc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(p, new object[] { 0, "VE_giam_toi_ac" });
        GameHost.Frame(3);
    }

    // The player walks up to the warden and clicks him: his menu opens.
    static WardenInteractionUI OpenWarden(PlayerStats p)
    {
        var warden = Find<PrisonWardenNPC>();
        Place(p, warden.transform.position + new Vector3(-1f, 0f));
        PlayerLoopStandIn.SendMessage(warden.gameObject, "OnMouseDown");
        var menu = WardenInteractionUI.Instance;
        Assert.True(menu.mainPanel.activeSelf, "the warden's menu opens");
        return menu;
    }

    [Fact]
    public void EachWardenGameTakesItsBetAndQuittingLoses()
    {
        var p = Enter("level = 1, coins = 5000, current_xp = 0");
        string user = p.accountUsername;
        Goto(p, "NhaTu", Vector3.zero);   // a visitor
        var games = new (Func<WardenInteractionUI, UnityEngine.UI.Button> play, GameObject panel, UnityEngine.UI.Button close)[]
        {
            (m => m.btnPlayCardGame, CardGameManager.Instance.cardGamePanel, CardGameManager.Instance.btnCloseGame),
            (m => m.btnPlayGridGame, GridGameManager.Instance.gridGamePanel, GridGameManager.Instance.btnCloseGame),
            (m => m.btnPlayBombGame, BombGameManager.Instance.bombGamePanel, BombGameManager.Instance.btnCloseGame),
            (m => m.btnPlayDiceGame, DiceGameManager.Instance.diceGamePanel, DiceGameManager.Instance.btnCloseGame),
            (m => m.btnPlayElementalGame, ElementalGameManager.Instance.elementalGamePanel, ElementalGameManager.Instance.btnCloseGame),
            (m => m.btnPlayBlackMarketGame, BlackMarketGameManager.Instance.blackMarketPanel, BlackMarketGameManager.Instance.btnCloseGame),
        };
        long coins = 5000;
        for (int i = 0; i < games.Length; i++)
        {
            var menu = OpenWarden(p);
            Assert.Equal("Còn 5/5 lượt thưởng XP", menu.txtRemainingPlays[i].text);
            menu.betSlider.value = 250;   // snapped to the 100-coin step
            Assert.StartsWith("Cược: 200 Xu", menu.betText.text);
            games[i].play(menu).onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => games[i].panel.activeSelf, 1f), "game " + i + " starts");
            Assert.False(menu.mainPanel.activeSelf);
            Assert.Equal(coins -= 200, p.coins.Value);
            Assert.Equal(1, p.GetGameAttempts(i));

            notices.Clear();
            games[i].close.onClick.Invoke();   // leaving the table counts as a loss
            Assert.True(GameHost.RunUntil(() => Noticed("Bạn đã THUA và mất 200 Xu cược!"), 1f), "game " + i + ": " + string.Join("\n", notices));
            Assert.False(games[i].panel.activeSelf);
        }
        Assert.Equal(0, p.CurrentXP);
        Assert.True(Becomes("SELECT COUNT(*) FROM accounts WHERE username = @u AND minigame_data LIKE '%\"playCounts\":[1,1,1,1,1,1]%'", user, 1), "plays saved");
        p.SaveToDatabase();
        Assert.True(Saved(user, "coins", 5000 - 6 * 200), "coins saved");
    }

    [Fact]
    public void WardenBetsAreRefusedWhenPoorOrFarTheSixthPlayIsFreeAndTheWinPaysTheStoredBet()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        var p = Enter("level = 1, coins = 150, current_xp = 0, minigame_data = '{\"lastPlayDate\":\"" + today + "\",\"playCounts\":[5,0,0,0,0,0]}'");
        string user = p.accountUsername;
        Goto(p, "NhaTu", Vector3.zero);
        var warden = Find<PrisonWardenNPC>();

        // Poorer than the bet: refused. Too far from the warden when pressing: refused.
        var menu = OpenWarden(p);
        menu.betSlider.value = 200;
        menu.btnPlayDiceGame.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Không đủ Xu để cược!"), 1f));
        Place(p, warden.transform.position + new Vector3(-6f, 0f));
        menu.betSlider.value = 100;
        menu.btnPlayDiceGame.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Quá xa! Hãy tiến lại gần Quản Giáo."), 1f));
        GameHost.Frame(5);
        Assert.False(DiceGameManager.Instance.diceGamePanel.activeSelf);
        Assert.Equal(150, p.coins.Value);

        // Card 21 played five times today: the sixth is free and pays nothing.
        menu = OpenWarden(p);
        Assert.Equal("Đã hết lượt (Chơi vui)", menu.txtRemainingPlays[0].text);
        Assert.Equal("Còn 5/5 lượt thưởng XP", menu.txtRemainingPlays[1].text);
        menu.btnPlayCardGame.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => CardGameManager.Instance.cardGamePanel.activeSelf, 1f));
        Assert.Equal(150, p.coins.Value);
        warden.ClaimCardGameRewardServerRpc(100, true);   // what the card table sends when the player wins
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn đã THẮNG! (Chơi vui, 0 XP)."), 1f));
        Assert.Equal(0, p.CurrentXP);

        // The table's rules button shows the game's rules and its card list.
        var rules = CardGameManager.Instance.GetComponentInChildren<HuongDanTheBaiUI>(true);
        rules.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(rules.bang.activeSelf);
        Assert.Equal(CardGameManager.Instance.TieuDeHuongDan, rules.txtTieuDe.text);
        Assert.Equal(CardGameManager.Instance.DanhSachLa().Count, rules.noiDung.childCount - 1);
        CardGameManager.Instance.btnCloseGame.onClick.Invoke();
        GameHost.Frame(3);

        // A paid win pays the bet the server kept (1% as XP), whatever bet the client claims.
        TestGame.Sql("UPDATE accounts SET coins = 5000 WHERE username = @u", user);
        p.coins.Value = 5000;
        menu = OpenWarden(p);
        menu.betSlider.value = 1000;
        menu.btnPlayGridGame.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => GridGameManager.Instance.gridGamePanel.activeSelf, 1f));
        Assert.Equal(4000, p.coins.Value);
        notices.Clear();
        warden.ClaimCardGameRewardServerRpc(1000000, true);
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn đã THẮNG! Nhận được 10 XP."), 1f), string.Join("\n", notices));
        Assert.Equal(10, p.CurrentXP);
        p.SaveToDatabase();
        Assert.True(Saved(user, "current_xp", 10), "XP saved");
    }

    // A sprung trap of `owner`'s in the forest, beside the player (as the game day leaves it: a rabbit inside).
    static AnimalTrap SprungTrap(PlayerStats beside, string owner)
    {
        var go = UnityEngine.Object.Instantiate(beside.GetComponent<PlayerTrapPlacer>().normalTrapPrefab, beside.transform.position + new Vector3(1f, 0f), Quaternion.identity);
        var trap = go.GetComponent<AnimalTrap>();
        trap.ownerId.Value = owner;
        trap.isTriggered.Value = true;
        trap.trappedAnimalIndex.Value = 0;
        InstanceFinder.ServerManager.Spawn(go, null, beside.gameObject.scene);
        GameHost.Frame(2);
        return trap;
    }

    [Fact]
    public void AThiefCannotRobATrapWhileItsOwnerIsOnlineAndAWonCatchCostsThreeCrime()
    {
        var owner = Enter("level = 1", newClient: true);
        var thief = Enter("crime_points = 0", newClient: true);
        Goto(thief, "KhuVucRung", Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        var rps = RPSManager.Instance;

        var trap = SprungTrap(thief, owner.accountUsername);
        PlayerLoopStandIn.SendMessage(trap.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Không thể trộm khi chủ bẫy đang online!"), 1f), string.Join("\n", notices));
        Assert.False(rps.rpsPanel.activeSelf);

        // The owner logs off: the thief plays for the catch (a win is one in three; a loss lets the animal go and clears the trap).
        // (one process plays every client here: the owner's client leaves from the village, as a client leaving elsewhere reloads the hub)
        Goto(thief, "SampleScene", Vector3.zero);
        InstanceFinder.ClientManager.StopConnection(owner.Owner);
        Assert.True(GameHost.RunUntil(() => TestGame.Player(owner.accountUsername) == null, 3f));
        TestGame.Act(thief);
        Goto(thief, "KhuVucRung", Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        bool won = false;
        for (int i = 0; i < 25 && !won; i++)
        {
            trap = SprungTrap(thief, owner.accountUsername);
            PlayerLoopStandIn.SendMessage(trap.gameObject, "OnMouseDown");
            Assert.True(GameHost.RunUntil(() => rps.rpsPanel.activeSelf && rps.txtStatus.text.StartsWith("Oẳn tù tì!"), 2f), "the RPS panel opens");
            rps.btnRock.onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => rps.txtStatus.text.StartsWith("THẮNG! ") || rps.txtStatus.text.StartsWith("THUA! "), 2f), rps.txtStatus.text);
            won = rps.txtStatus.text.StartsWith("THẮNG! ");
            Assert.Equal(won ? 3 : 0, thief.crimePoints.Value);
            Assert.True(GameHost.RunUntil(() => !trap.IsSpawned, 2f), "the trap is cleared");
        }
        Assert.True(won);
        Assert.Equal(1, thief.ServerCountItem("Thỏ Rừng"));
    }

    static void Select(string item)
    {
        var inv = InventoryManager.Instance;
        Assert.True(GameHost.RunUntil(() => inv.allBackpackSlots.Any(g => g.GetComponent<InventorySlot>().currentItem?.itemName == item), 2f), item + " in the backpack");
        inv.ShowActionMenu(inv.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).First(s => s.currentItem?.itemName == item));
    }

    [Fact]
    public void DropAFishTrapByThePondAndPlayTheFishingGame()
    {
        var p = Enter("inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"BayCa\",\"amount\":3}]}'");
        string user = p.accountUsername;
        var inv = InventoryManager.Instance;
        var game = UnityEngine.Object.FindFirstObjectByType<UI_FishingMinigame>(FindObjectsInactive.Include);

        // Away from the water: refused, the trap is kept.
        Select("BayCa");
        inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phải đứng sát bờ nước mới thả rọ được."), 1f), string.Join("\n", notices));
        Assert.Equal(3, p.ServerCountItem("BayCa"));

        // By the pond: the trap goes into the water and the minigame opens; nothing pressed until the time runs out.
        Place(p, (Vector3)Scenes.AoCa + new Vector3(1f, 0f));
        Select("BayCa");
        inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => game.DangChoi, 1f), "the fishing game opens");
        Assert.True(game.minigamePanel.activeSelf || game.tensionPanel.activeSelf);
        Assert.Equal(2, p.ServerCountItem("BayCa"));
        Assert.True(GameHost.RunUntil(() => !game.DangChoi, 20f), "the time runs out");
        bool lost = Noticed("Cá đã sổng mất, rọ trôi theo dòng nước.");   // the tension bar may hold a fish that stays in the net by itself
        Assert.True(lost || Noticed("Bắt được CaChepThu!"), string.Join("\n", notices));
        Assert.Equal(lost ? 0 : 1, p.ServerCountItem("CaChepThu"));
        notices.Clear();

        // Another trap, the game won (its own finish, as the bot ends it): the catch from the normal trap's table.
        Select("BayCa");
        inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => game.DangChoi, 1f), "the fishing game opens");
        game.BotKetThuc(true);
        Assert.True(GameHost.RunUntil(() => Noticed("Bắt được CaChepThu!"), 1f), string.Join("\n", notices));
        Assert.Equal(lost ? 1 : 2, p.ServerCountItem("CaChepThu"));
        Assert.True(Becomes("SELECT inventory_data LIKE '%CaChepThu%' FROM accounts WHERE username = @u", user, 1), "the catch is saved");
    }

    [Fact]
    public void SignUpForTheArenaTakeATurtleDeliverItSeeTheBoardAndLeave()
    {
        var p = Enter("diamonds = 4, coins = 0");
        string user = p.accountUsername;
        Goto(p, "Arena", Scenes.Arrival(Scenes.MapIndex("Arena")));
        var reg = ArenaRegistrationNPC.Instance;
        var keeper = Find<ArenaTurtleSpawnerNPC>();
        var shooter = p.GetComponent<PlayerArenaShooter>();
        Place(p, reg.transform.position + new Vector3(1f, 0f));

        // Sign up: 5 diamonds (4 is too few).
        PlayerLoopStandIn.SendMessage(reg.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Cần 5 kim cương để đăng ký!"), 1f), string.Join("\n", notices));
        Assert.False(shooter.registered.Value);
        p.diamonds.Value = 6;
        PlayerLoopStandIn.SendMessage(reg.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Đăng ký thành công! Đi bắt rùa nào."), 1f), string.Join("\n", notices));
        Assert.True(shooter.registered.Value);
        Assert.True(Saved(user, "diamonds", 1), "5 diamonds paid");

        // Take a turtle from the keeper (one at a time); it follows the player back to the sign-up NPC.
        PlayerLoopStandIn.SendMessage(keeper.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Đã nhả 1 con rùa! Dắt về NPC đăng ký. Còn 19 con."), 1f), string.Join("\n", notices));
        PlayerLoopStandIn.SendMessage(keeper.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn đang dắt 1 con rồi — giao xong hẵng lấy tiếp!"), 1f));
        Assert.Equal(19, keeper.remaining.Value);
        var turtle = UnityEngine.Object.FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None).Single();
        Assert.True(GameHost.RunUntil(() => Vector2.Distance(turtle.transform.position, reg.transform.position) <= reg.submitRange, 5f), "the turtle follows its owner");

        // Deliver it: gold by rank; with no turtle, the NPC shows this period's board.
        PlayerLoopStandIn.SendMessage(reg.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Giao rùa thành công! Nhận "), 1f), string.Join("\n", notices));
        Assert.InRange(p.coins.Value, 1200, 12000);
        Assert.True(GameHost.RunUntil(() => !turtle.IsSpawned, 1f), "the turtle is handed in");
        Assert.True(Saved(user, "coins", p.coins.Value), "gold saved");
        PlayerLoopStandIn.SendMessage(reg.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => BangTalnetixDanhUI.DangMo, 1f), "the board opens");

        // The keeper is refilled every game hour; leaving the arena cancels the sign-up.
        NextHour();
        Assert.Equal(keeper.perHour, keeper.remaining.Value);
        Goto(p, "SampleScene", Vector3.zero);
        Assert.True(GameHost.RunUntil(() => !shooter.registered.Value, 1f), "signed out on leaving");
    }

    // Walks into the arena and signs up at its NPC (5 diamonds).
    void SignUp(PlayerStats p)
    {
        Goto(p, "Arena", Scenes.Arrival(Scenes.MapIndex("Arena")));
        var reg = ArenaRegistrationNPC.Instance;
        Place(p, reg.transform.position + new Vector3(1f, 0f));
        PlayerLoopStandIn.SendMessage(reg.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => p.GetComponent<PlayerArenaShooter>().registered.Value, 1f), "signed up");
    }

    [Fact]
    public void ATurtleBuysOneItemAndShotsAtItAreReflectedEveryFifthHit()
    {
        var a = Enter("diamonds = 10");
        SignUp(a);
        var keeper = Find<ArenaTurtleSpawnerNPC>();
        PlayerLoopStandIn.SendMessage(keeper.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None).Length == 1, 1f), "a turtle");
        var turtle = UnityEngine.Object.FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None).Single();

        // The owner clicks the turtle: its item menu; one item only (2 diamonds each).
        var hud = ArenaHudUI.Instance;
        var items = (UnityEngine.UI.Button[])typeof(ArenaHudUI).GetField("itemBtns", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hud);
        PlayerLoopStandIn.SendMessage(turtle.gameObject, "OnMouseDown");
        items[1].onClick.Invoke();   // shield: every second hit is ignored
        Assert.True(GameHost.RunUntil(() => a.diamonds.Value == 10 - 5 - 2, 1f), "2 diamonds paid");
        PlayerLoopStandIn.SendMessage(turtle.gameObject, "OnMouseDown");
        items[2].onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Rùa chỉ dùng được 1 item duy nhất!"), 1f), string.Join("\n", notices));
        Assert.Equal(3, a.diamonds.Value);

        // Another player signs up and shoots the turtle by clicking it (once a second): the shield halves the damage, the fifth hit is reflected.
        var b = Enter("diamonds = 5", newClient: true);
        SignUp(b);
        Place(b, turtle.transform.position + new Vector3(2f, 0f));
        float hp = b.CurrentHealth;
        for (int i = 0; i < 5; i++)
        {
            PlayerLoopStandIn.SendMessage(turtle.gameObject, "OnMouseDown");
            GameHost.Frame(32);
        }
        Assert.Equal(turtle.maxHp - 2, turtle.hp.Value);
        Assert.Equal(hp - turtle.reflectDamage, b.CurrentHealth);

        // A registered player is a target too.
        Place(a, b.transform.position + new Vector3(2f, 0f));
        float hpA = a.CurrentHealth;
        b.GetComponent<PlayerArenaShooter>().FireAt(a.NetworkObject);
        Assert.True(GameHost.RunUntil(() => a.CurrentHealth == hpA - b.GetComponent<PlayerArenaShooter>().playerDamage, 1f), "A is hit");
    }

    [Fact]
    public void TreasureGateAndChestsOpenAtEightPmAChestOpensForWhoStandsByItTheRestAreClearedAtMidnight()
    {
        var p = Enter("level = 5");
        Goto(p, "KhuVucRung", Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        TreasureChest Chest() => UnityEngine.Object.FindObjectsByType<TreasureChest>(FindObjectsSortMode.None).SingleOrDefault(c => c.IsSpawned);

        // The treasure gate lets nobody through before 20:00 and nothing appears; from 20:00 it takes the player to the treasure ground.
        var gate = UnityEngine.Object.FindFirstObjectByType<TreasurePortal>();
        void WalkOnto() { Place(p, gate.transform.position + new Vector3(-3f, 0f)); GameHost.Frame(2); Place(p, gate.transform.position); GameHost.Frame(3); }
        Clock.AdminSetTime(0, 0, 0, 19, 0);
        WalkOnto();
        Assert.True(Noticed("Kho báu chỉ mở từ 20:00 trong game. Hãy quay lại vào buổi tối!"), string.Join("\n", notices));
        GameHost.Frame(400);
        Assert.Null(Chest());
        Clock.AdminSetTime(0, 0, 0, 20, 0);
        WalkOnto();
        Assert.True(GameHost.RunUntil(() => Vector2.Distance(p.transform.position, gate.destinationPoint.position) < 1f, 3f), "through the gate");
        Assert.True(GameHost.RunUntil(() => Chest() != null, 12f), "a chest appears");
        var chest = Chest();
        var area = TreasureManager.Instance.spawnArea.bounds;
        Assert.True(area.Contains(new Vector3(chest.transform.position.x, chest.transform.position.y, area.center.z)), "inside the treasure ground");

        // Standing beside it for 5 s opens it and throws its loot on the ground.
        Place(p, chest.transform.position + new Vector3(0.5f, 0f));
        Assert.True(GameHost.RunUntil(() => chest.isOpening.Value, 1f), "opening");
        Assert.True(GameHost.RunUntil(() => chest.hasBeenOpened.Value, 6f), "opened");
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<DroppedItem>(FindObjectsSortMode.None)
            .Any(d => d.IsSpawned && d.itemData.Value == chest.possibleRewards[0]), 2f), "the loot is on the ground");

        // Another chest, left alone, is cleared when the treasure hour ends.
        Place(p, Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        Assert.True(GameHost.RunUntil(() => Chest() != null && Chest() != chest, 15f), "a new chest");
        var left = Chest();
        Clock.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => !left.IsSpawned, 1f), "cleared at midnight");
    }
}
