// The minigames' jobs run from where their user starts them (the orchard, the warden and his screens, the server's clock), with what
// the client was sent or shows and the rows in the database: crime and prison, the warden's games, traps, fishing, the arena, the night
// hunt, treasure, survival and clones.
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

        // The sentence starts at the arrest (24 hours), counts down each game hour and is kept in prison_inmates.
        Assert.Equal("Ngươi còn phải lao động công ích 24 giờ (game) nữa mới được thả!", AskWarden(p));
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
        var p = Enter("crime_points = 30, crime_ngay = " + ((today - 3) * 2 + 1) + ", inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"VE_giam_toi_ac\",\"amount\":2}]}'");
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

        // The crime-reduction ticket from the bag: the slot chosen, Use pressed.
        UseTicket(p);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã giảm điểm tội ác: 16 → 6."), 1f), string.Join("\n", notices));
        Assert.Equal(6, p.crimePoints.Value);
        p.SaveToDatabase();
        Assert.True(Saved(user, "crime_points", 6), "saved");
        Assert.Contains("\"VE_giam_toi_ac\",\"amount\":1", TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", user));

        // Refused with no crime points left: the second ticket stays.
        p.GetComponent<CrimeSystem>().ServerAddCrime(-6, false);
        UseTicket(p);
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn đang không có điểm tội ác nào."), 1f), string.Join("\n", notices));
        Assert.Equal(1, InventoryManager.Instance.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).Where(s => s.currentItem?.itemName == "VE_giam_toi_ac").Sum(s => s.amount));
    }

    static void UseTicket(PlayerStats p)
    {
        GameHost.Frame(30);   // past the anti-spam gap
        TestGame.Act(p);
        PlayerStats.Instance = p;
        var inv = InventoryManager.Instance;
        inv.ShowActionMenu(inv.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).First(s => s.currentItem?.itemName == "VE_giam_toi_ac"));
        inv.btnUse.onClick.Invoke();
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
    public void LeavingTheDiceTableOnTheWardensTurnEndsThatGame()
    {
        var p = Enter("level = 1, coins = 5000, current_xp = 0");
        Goto(p, "NhaTu", Vector3.zero);
        var dice = DiceGameManager.Instance;
        var menu = OpenWarden(p);
        menu.betSlider.value = 200;
        menu.btnPlayDiceGame.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => dice.diceGamePanel.activeSelf, 1f));
        dice.btnRollStart.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => dice.btnStop.gameObject.activeSelf, 3f), "the first roll lands");
        dice.btnStop.onClick.Invoke();   // the warden's turn: he rolls and guesses for a while
        GameHost.Frame(5);

        notices.Clear();
        dice.btnCloseGame.onClick.Invoke();   // leaving the table counts as a loss, and the warden plays no more
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn đã THUA và mất 200 Xu cược!"), 1f), string.Join("\n", notices));
        Assert.False(GameHost.RunUntil(() => Noticed("Chơi vui"), 30f), string.Join("\n", notices));   // no second result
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
        Assert.True(GameHost.RunUntil(() => Noticed("Cá đã sổng mất, rọ trôi theo dòng nước.") || Noticed("Bắt được ")), string.Join("\n", notices));
        bool lost = Noticed("Cá đã sổng mất, rọ trôi theo dòng nước.");   // the tension bar may hold a fish that stays in the net by itself
        // The catch: any fish of the normal trap's table.
        int Caught() => game.normalTrapDrops.Sum(d => p.ServerCountItem(d.fishItem.itemName));
        Assert.Equal(lost ? 0 : 1, Caught());
        notices.Clear();

        // Another trap, the game won (its own finish, as the bot ends it): the catch from the normal trap's table.
        Select("BayCa");
        inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => game.DangChoi, 1f), "the fishing game opens");
        game.BotKetThuc(true);
        Assert.True(GameHost.RunUntil(() => Noticed("Bắt được "), 1f), string.Join("\n", notices));
        Assert.Equal(lost ? 1 : 2, Caught());
        Assert.True(Becomes("SELECT inventory_data LIKE '%CaChepThu%' OR inventory_data LIKE '%\"Cá %' FROM accounts WHERE username = @u", user, 1), "the catch is saved");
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

        // At the period's end (28 game days) the board's top deliverers get their prize by mail.
        for (int i = 0; i < 28 && !p.GetComponent<PlayerMailbox>().SaveMailboxToJson().Contains("Thưởng BXH Dắt Rùa"); i++) { Clock.AdminAdvanceToNextDay(); GameHost.Frame(2); }
        Assert.Contains("Chúc mừng! Bạn hạng 1 kỳ vừa rồi với 1 rùa đã dắt về. Phần thưởng: 3,000 vàng.", p.GetComponent<PlayerMailbox>().SaveMailboxToJson());
        Assert.True(Becomes("SELECT mail_data LIKE '%Thưởng BXH Dắt Rùa%' FROM accounts WHERE username = @u", user, 1), "the mail is saved");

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

    [Fact]
    public void TheMayorsPardonGivesEveryoneOnlineThreeMorePlaysOfEachWardenGameAndHisGoldenHourOpensTheTreasureEarly()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        var mayor = Enter("level = 10, coins = 300000");
        var b = Enter("level = 1, minigame_data = '{\"lastPlayDate\":\"" + today + "\",\"playCounts\":[5,5,4,1,0,5]}'", newClient: true);
        // A cycle of its own year: the mayor funds his candidacy, B votes for him; month 3 is his term.
        int year = 1000 + new System.Random().Next(100000);
        var em = FarmElectionManager.Instance;
        Clock.AdminSetTime(30, 12, year - 1, 8, 0); Clock.AdminAdvanceToNextDay();
        TestGame.Act(mayor); em.DonateForCandidacyServerRpc(200000);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã góp 200,000 xu vào quỹ tranh cử!")), string.Join("\n", notices));
        Clock.AdminSetTime(30, 1, year, 8, 0); Clock.AdminAdvanceToNextDay();
        int before = notices.Count;
        TestGame.Act(b); em.CastVoteServerRpc(0);
        Assert.True(GameHost.RunUntil(() => notices.Count > before), "the vote answered");   // (B, at level 1, is refused: the mayor is the only candidate)
        Clock.AdminSetTime(30, 2, year, 8, 0); Clock.AdminAdvanceToNextDay();
        GameHost.Frame(2);

        // B presses the mayor's pardon button: refused, he is not the mayor. The mayor presses it: 30,000 of the budget.
        var ui = FarmElectionUIManager.Instance;
        ui.btnBuffPardon.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn không phải Trưởng Nông Trại!"), 1f), string.Join("\n", notices));
        long budget = em.currentBudget.Value;
        TestGame.Act(mayor);
        ui.btnBuffPardon.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn được Trưởng Nông Trại ân xá! Nhận thêm 3 lượt chơi mỗi Minigame!"), 1f), string.Join("\n", notices));
        Assert.Equal(budget - 30000, em.currentBudget.Value);
        Assert.Equal(2, b.GetGameAttempts(0));
        Assert.True(Becomes("SELECT COUNT(*) FROM accounts WHERE username = @u AND minigame_data LIKE '%\"playCounts\":[2,2,1,0,0,2]%'", b.accountUsername, 1), "plays saved");

        // Once a game day only.
        ui.btnBuffPardon.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bùa này mỗi 1 ngày game chỉ mua được 1 lần."), 1f), string.Join("\n", notices));
        Assert.Equal(budget - 30000, em.currentBudget.Value);

        // His golden hour: tonight the forest's treasure chests come out from 18:00 instead of 20:00.
        ui.btnBuffGoldenHour.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => em.goldenHourActive.Value, 1f), string.Join("\n", notices));
        Goto(mayor, "KhuVucRung", Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        Clock.AdminSetTime(0, 0, 0, 18, 0);
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<TreasureChest>(FindObjectsSortMode.None).Any(c => c.IsSpawned), 12f), "a chest at 18:00");
    }

    [Fact]
    public void TheOrchardGuardPatrolsAndPunchesAThiefHeCatchesButNeverBelowOneHealth()
    {
        var p = Enter("crime_points = 0, current_health = 20");
        Goto(p, "VuonCay", Scenes.Arrival(Scenes.MapIndex("VuonCay")));
        var guard = UnityEngine.Object.FindObjectsByType<GuardNPC>(FindObjectsSortMode.None).Single(g => g.gameObject.scene == p.gameObject.scene);

        // He walks his round (a guard who has just reached a point stands there first).
        Vector3 from = guard.transform.position;
        Assert.True(GameHost.RunUntil(() => guard.CurrentAnim.Value.StartsWith("Walk_") && guard.transform.position != from, guard.waitTimeAtTarget + 2f), "patrolling");

        // Caught picking up fruit three steps from him: +2 crime, he runs up and punches (−15).
        void Steal()
        {
            Vector3 spot = guard.transform.position + new Vector3(3f, 0f);
            Place(p, spot);
            var drop = UnityEngine.Object.Instantiate(Scenes.DroppedItemPrefab().gameObject, spot, Quaternion.identity);
            drop.GetComponent<DroppedItem>().itemData.Value = Resources.Load<ItemData>("Items/Củ Cải Trắng");
            InstanceFinder.ServerManager.Spawn(drop, null, p.gameObject.scene);
            GameHost.Frame(2);
            notices.Clear();
            PlayerLoopStandIn.SendMessage(drop, "OnMouseDown");
        }
        Steal();
        Assert.True(GameHost.RunUntil(() => Noticed("Bảo vệ vườn cây đấm bạn một cú! -15 sức khoẻ."), 3f), string.Join("\n", notices));
        Assert.Equal(2, p.crimePoints.Value);
        Assert.Equal(5f, p.CurrentHealth);
        Assert.True(guard.alertIndicator.activeSelf);

        // The next punch leaves him 1.
        GameHost.Frame(120);
        Steal();
        Assert.True(GameHost.RunUntil(() => Noticed("Bảo vệ vườn cây đấm bạn một cú! -4 sức khoẻ."), 3f), string.Join("\n", notices));
        Assert.Equal(1f, p.CurrentHealth);
        Assert.Equal(4, p.crimePoints.Value);
    }

    [Fact]
    public void TheForestGuardianBitesAPlayerWhoComesNearAndTheArenaMonsterEatsAStrayTurtle()
    {
        var p = Enter("diamonds = 5, current_health = 100");
        Goto(p, "KhuVucRung", Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        var guardian = UnityEngine.Object.FindObjectsByType<TreasureMonsterAI>(FindObjectsSortMode.None).Single(m => m.gameObject.scene == p.gameObject.scene);
        Place(p, guardian.transform.position + new Vector3(2f, 0f));
        Assert.True(GameHost.RunUntil(() => p.CurrentHealth == 85f, 3f), "bitten: " + p.CurrentHealth);
        Assert.True(GameHost.RunUntil(() => p.GetComponentInChildren<SpriteRenderer>().color == Color.red, 1f), "flashes red: " + p.GetComponentInChildren<SpriteRenderer>().color);

        // In the arena: a turtle left beside the monster, its owner out of leash, is eaten.
        SignUp(p);
        PlayerLoopStandIn.SendMessage(Find<ArenaTurtleSpawnerNPC>().gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None).Length == 1, 1f), "a turtle");
        var turtle = UnityEngine.Object.FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None).Single();
        float hp = p.CurrentHealth;
        var monster = UnityEngine.Object.FindObjectsByType<TreasureMonsterAI>(FindObjectsSortMode.None).Single(m => m.gameObject.scene == p.gameObject.scene);
        turtle.transform.position = monster.transform.position + new Vector3(1f, -1f);
        Assert.True(GameHost.RunUntil(() => turtle.hp.Value < turtle.maxHp, 3f), "the turtle is bitten");
        Assert.True(GameHost.RunUntil(() => Noticed("Rùa của bạn bị quái ăn thịt!"), 20f), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => !turtle.IsSpawned, 2f), "gone");
        Assert.Equal(hp, p.CurrentHealth);   // the owner, out of its reach, is not bitten
    }

    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
    static void WalkOnto(PlayerStats p, Vector3 gate) { Place(p, gate + new Vector3(-3f, 0f)); GameHost.Frame(2); Place(p, gate); GameHost.Frame(3); }

    [Fact]
    public void AtNightTheHunterGoesThroughTheGateLightsAGhostToDeathBanksItsSoulsAndSellsThemToTheWatchman()
    {
        var p = Enter("coins = 0, current_health = 100");
        string user = p.accountUsername;
        var h = p.GetComponent<PlayerNightHunter>();
        var gate = UnityEngine.Object.FindObjectsByType<NightPortalGate>(FindObjectsSortMode.None).Single(g => g.mode == NightPortalGate.GateMode.EnterHuntMap);

        // Before 18:00 the gate is shut; at 18:00 it lets him into the hunt.
        Clock.AdminSetTime(0, 0, 0, 17, 0);
        WalkOnto(p, gate.transform.position);
        Assert.True(GameHost.RunUntil(() => Noticed("Cổng chỉ mở khi trời tối (18h - 6h)."), 1f), string.Join("\n", notices));
        NextHour();
        GameHost.Frame(200);   // the gate's cooldown (3 s)
        WalkOnto(p, gate.transform.position);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SanBanDem", 3f), "into the hunt");
        Assert.True(Noticed("Bạn bước vào màn đêm. Giữ đèn sáng, đừng để Tinh Thần cạn!"));
        Assert.True(h.lanternOn.Value);

        // The hunt's HUD shows his nerve and oil; its lantern button, pressed off and on again, costs 5 health.
        var hud = NightHunterHUD.Instance;
        Assert.True(GameHost.RunUntil(() => Field<GameObject>(hud, "hudRoot").activeSelf, 1f), "the hunt's HUD");
        Assert.Equal(h.maxOil.Value, Field<UnityEngine.UI.Slider>(hud, "oilBar").maxValue);
        Assert.Equal(h.maxDread.Value, Field<UnityEngine.UI.Slider>(hud, "dreadBar").maxValue);
        var lantern = Field<TMPro.TextMeshProUGUI>(hud, "lanternLabel");
        Assert.Equal("TẮT ĐÈN", lantern.text);
        Field<UnityEngine.UI.Button>(hud, "lanternBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => !h.lanternOn.Value && lantern.text == "BẬT ĐÈN", 1f), "off");
        Field<UnityEngine.UI.Button>(hud, "lanternBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => h.lanternOn.Value, 1f));
        Assert.Equal(95f, p.CurrentHealth);

        // A wisp rises in the haunt and shows in his light; he clicks it and channels the light (the HUD's "stop" ends it) until it dies:
        // its souls go in the pouch.
        NightGhostAI ghost = null;
        Assert.True(GameHost.RunUntil(() => (ghost = NightGhostAI.All.FirstOrDefault()) != null && ghost.revealed.Value, 20f), "a ghost in the light");
        var stop = Field<UnityEngine.UI.Button>(hud, "stopChannelBtn");
        PlayerLoopStandIn.SendMessage(ghost.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => h.channeling.Value && stop.gameObject.activeSelf, 1f), "channeling");
        stop.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => !h.channeling.Value && !stop.gameObject.activeSelf, 1f), "stopped");
        PlayerLoopStandIn.SendMessage(ghost.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => h.channeling.Value, 1f), "channeling");
        Assert.True(GameHost.RunUntil(() => h.soulPouch.Value > 0, 15f), "the ghost dies");
        int souls = h.soulPouch.Value;
        Assert.InRange(souls, 12, 20);

        // Out through the gate: the pouch is banked.
        var exit = UnityEngine.Object.FindObjectsByType<NightPortalGate>(FindObjectsSortMode.None).Single(g => g.mode == NightPortalGate.GateMode.LeaveHuntMap);
        GameHost.Frame(200);
        WalkOnto(p, exit.transform.position);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SampleScene", 3f), "home");
        Assert.True(Noticed("Về an toàn! Đã cất " + souls + " Linh Hồn vào kho."), string.Join("\n", notices));
        Assert.True(Becomes("SELECT souls FROM night_hunter WHERE username = @u", user, souls), "souls banked");

        // The Night Watchman buys them all; the gold is counted as today's soul gold. With none left, he refuses.
        var npc = Find<NightHunterNPC>();
        var shop = NightHunterShopUI.Instance;
        Place(p, npc.transform.position + new Vector3(1f, 0f));
        PlayerLoopStandIn.SendMessage(npc.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Field<GameObject>(shop, "shopRoot").activeSelf, 1f), "the shop opens");
        Assert.Contains(souls.ToString(), Field<TMPro.TextMeshProUGUI>(shop, "soulsText").text);
        Field<UnityEngine.UI.Button>(shop, "sellAllBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => p.coins.Value > 0, 1f), "paid");
        int gold = p.coins.Value;
        Assert.True(GameHost.RunUntil(() => Field<TMPro.TextMeshProUGUI>(shop, "messageText").text.StartsWith("Đã bán " + souls + " Linh Hồn × "), 1f), Field<TMPro.TextMeshProUGUI>(shop, "messageText").text);
        Assert.Contains("Hôm nay đã kiếm " + gold.ToString("N0") + " vàng từ Linh Hồn", Field<TMPro.TextMeshProUGUI>(shop, "capText").text);
        Assert.True(Becomes("SELECT COUNT(*) FROM accounts WHERE username = @u AND minigame_data LIKE '%\"soulGoldWonToday\":" + gold + "%'", user, 1), "soul gold counted");
        Assert.True(Saved(user, "coins", gold), "coins saved");
        Field<UnityEngine.UI.Button>(shop, "sell10Btn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Field<TMPro.TextMeshProUGUI>(shop, "messageText").text == "Bạn không có Linh Hồn nào trong kho.", 1f));
        Assert.Equal(gold, p.coins.Value);

        // At the week's end the board's top hunters get their prize: gold and the time-limited title.
        for (int i = 0; i < 7 && !Noticed("Chúc mừng! Bạn hạng 1 kỳ vừa rồi."); i++) { Clock.AdminAdvanceToNextDay(); GameHost.Frame(2); }
        Assert.Equal(gold + 5000, p.coins.Value);
        Assert.True(Noticed("Bạn nhận DH_Cudem — dùng được 7 ngày trong game."), string.Join("\n", notices));
        Assert.Equal(1, p.ServerCountItem("DH_Cudem"));
    }

    [Fact]
    public void TheWatchmanSellsUpgradesAndTheBoardTheDarkEjectsAHunterForTheNightAndDawnSendsHunterHome()
    {
        var p = Enter("coins = 1000, current_health = 100");
        string user = p.accountUsername;
        var h = p.GetComponent<PlayerNightHunter>();
        DatabaseManager.Instance.LoadNightHunter(user, out _, out _, out _);   // the server's table, as on its first hunter
        TestGame.Sql("REPLACE INTO night_hunter (username, souls) VALUES (@u, 600)", user);

        // The Watchman: a bigger oil flask for 500 souls, then too few for the next level; oil to fill it (300 gold), not past full; the week's board.
        var npc = Find<NightHunterNPC>();
        var shop = NightHunterShopUI.Instance;
        var message = Field<TMPro.TextMeshProUGUI>(shop, "messageText");
        Place(p, npc.transform.position + new Vector3(1f, 0f));
        PlayerLoopStandIn.SendMessage(npc.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Field<GameObject>(shop, "shopRoot").activeSelf, 1f), "the shop opens");
        Field<UnityEngine.UI.Button[]>(shop, "nodeBtns")[0].onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => message.text == "Đã nâng Bình dầu lớn lên cấp 1! (+15 dầu tối đa)", 1f), message.text);
        Assert.Equal(115f, h.maxOil.Value);
        Assert.True(Becomes("SELECT souls FROM night_hunter WHERE username = @u", user, 100), "souls paid");
        Field<UnityEngine.UI.Button[]>(shop, "nodeBtns")[0].onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => message.text.StartsWith("Cần ") && message.text.EndsWith(" Linh Hồn (bạn có 100)."), 1f), message.text);
        Field<UnityEngine.UI.Button>(shop, "oilBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã đổ thêm 50 dầu vào đèn."), 1f), string.Join("\n", notices));
        Assert.Equal(115f, h.oil.Value);
        Assert.Equal(700, p.coins.Value);
        Field<UnityEngine.UI.Button>(shop, "oilBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bình dầu của bạn đang đầy."), 1f), string.Join("\n", notices));
        Assert.Equal(700, p.coins.Value);
        Field<UnityEngine.UI.Button>(shop, "lbBtn").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => BangTalnetixDanhUI.DangMo, 1f), "the board opens");

        // In the hunt with the lantern off, his nerve drains away until the night throws him out, for the rest of the night.
        var gate = UnityEngine.Object.FindObjectsByType<NightPortalGate>(FindObjectsSortMode.None).Single(g => g.mode == NightPortalGate.GateMode.EnterHuntMap);
        Clock.AdminSetTime(0, 0, 0, 18, 0);
        WalkOnto(p, gate.transform.position);
        Assert.True(GameHost.RunUntil(() => h.IsInHunterMap && p.gameObject.scene.name == "SanBanDem", 3f), "into the hunt");
        Field<UnityEngine.UI.Button>(NightHunterHUD.Instance, "lanternBtn").onClick.Invoke();   // the lantern off, from the hunt's HUD
        Assert.True(GameHost.RunUntil(() => h.dread.Value < 90f, 3f), "the dark drains him");
        Assert.True(GameHost.RunUntil(() => Noticed("Tinh thần sụp đổ! Bạn bị màn đêm hất về nông trại. Đêm mai hãy quay lại."), 20f), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SampleScene", 3f), "thrown home");
        Assert.True(Becomes("SELECT last_locked_night FROM night_hunter WHERE username = @u", user, PlayerNightHunter.CurrentNightId()), "locked for the night");
        GameHost.Frame(200);
        WalkOnto(p, gate.transform.position);
        Assert.True(GameHost.RunUntil(() => Noticed("Đêm nay màn đêm đã hất bạn ra rồi. Hãy quay lại vào đêm mai."), 1f), string.Join("\n", notices));

        // The next night he stays until dawn: at 06:00 the hunters are sent home.
        Clock.AdminAdvanceToNextDay();
        Clock.AdminSetTime(0, 0, 0, 18, 0);
        GameHost.Frame(200);
        WalkOnto(p, gate.transform.position);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SanBanDem", 3f), "into the hunt again");
        Clock.AdminSetTime(0, 0, 0, 6, 0);
        Assert.True(GameHost.RunUntil(() => Noticed("Trời hửng sáng, lũ ma tan biến. Bạn trở về nông trại."), 1f), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SampleScene", 3f), "home at dawn");
    }

    [Fact]
    public void AClonesPanelFeedsItGivesItAJobSetsItsOptionsTakesItemsAndDiamondsAndItPicksUpDropsWhileItsOwnerIsOfflineForHimToCollect()
    {
        // A clone fused earlier: weak, with 500 gold, 30 XP and two potions in its store.
        string user = "t" + TestGame.NewId();
        DatabaseManager.Instance.TryLoadClone(user, out _);   // the server's table, as on its first clone
        TestGame.Sql("REPLACE INTO clone_player (username, data) VALUES (@u, '{\"coPhanThan\":true,\"mau\":5,\"mauToiDa\":100,\"khoVang\":500,\"khoXp\":30,"
            + "\"khoDo\":[{\"itemName\":\"ThuocHoiMau\",\"amount\":2}],\"theoChu\":true}')", user);
        var p = Enter("diamonds = 20, coins = 0, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"ThuocHoiMau\",\"amount\":1}]}'", newClient: true, user: user);
        var ui = ClonePanelUI.Instance;
        T Ui<T>(string name) => Serialized.Get<T>(ui, name);

        // It follows its owner in the village; clicking it opens its panel.
        ClonePuppet puppet = null;
        Assert.True(GameHost.RunUntil(() => (puppet = UnityEngine.Object.FindObjectsByType<ClonePuppet>(FindObjectsSortMode.None).FirstOrDefault(c => c.ChuTaiKhoan == user)) != null, 3f), "the clone follows");
        PlayerLoopStandIn.SendMessage(puppet.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Ui<GameObject>("root").activeSelf && Ui<TMPro.TextMeshProUGUI>("txtMau").text == "5 / 100", 1f), Ui<TMPro.TextMeshProUGUI>("txtMau").text);
        Assert.Equal("PT_" + p.playerName.Value, Ui<TMPro.TextMeshProUGUI>("txtTen").text);

        // Too weak for a job until it eats a potion from its store.
        UnityEngine.UI.Button Row(string content, string name) => Ui<Transform>(content).Find(name).GetComponent<UnityEngine.UI.Button>();
        Row("ngheContent", "Nghe_NhatDoRoi").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân quá yếu để nhận việc. Cho nó ăn trước đã."), 1f), string.Join("\n", notices));
        Row("khoContent", "O_ThuocHoiMau").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân ăn 1 ThuocHoiMau, máu 55/100."), 1f), string.Join("\n", notices));
        GameHost.Frame(3);
        Row("ngheContent", "Nghe_NhatDoRoi").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã giao việc: Nhặt đồ rơi. Phân Thân sẽ đi làm khi bạn thoát game."), 1f), string.Join("\n", notices));

        // Its options: diamonds per self-heal, the action tick; 5 diamonds into its store (not more than he has).
        Ui<TMPro.TMP_InputField>("oSoKimCuong").text = "3";
        Ui<UnityEngine.UI.Button>("btnMuaMau").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân được dùng tối đa 3 kim cương mỗi lần tự hồi máu."), 1f), string.Join("\n", notices));
        Ui<TMPro.TMP_InputField>("oNhipPhut").text = "2";
        Ui<UnityEngine.UI.Button>("btnDatNhip").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân sẽ làm một việc mỗi 2 phút game."), 1f), string.Join("\n", notices));
        Ui<TMPro.TMP_InputField>("oNapKimCuong").text = "100";
        Ui<UnityEngine.UI.Button>("btnNapKimCuong").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn không đủ 100 kim cương."), 1f), string.Join("\n", notices));
        Ui<TMPro.TMP_InputField>("oNapKimCuong").text = "5";
        Ui<UnityEngine.UI.Button>("btnNapKimCuong").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã bỏ 5 kim cương vào kho Phân Thân (còn 5)."), 1f), string.Join("\n", notices));
        Assert.Equal(15, p.diamonds.Value);

        // From his bag a potion goes into its store; its turtle-race limit; it copies his look.
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.GetItemCount("ThuocHoiMau") == 1, 2f), "the bag is shown");
        Ui<UnityEngine.UI.Button>("btnMoNapDo").onClick.Invoke();
        Row("napContent", "Nap_ThuocHoiMau").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã bỏ 1 ThuocHoiMau vào kho Phân Thân."), 1f), string.Join("\n", notices));
        Assert.Equal(0, p.ServerCountItem("ThuocHoiMau"));
        Ui<TMPro.TMP_InputField>("oGioiHanRua").text = "3";
        Ui<UnityEngine.UI.Button>("btnDatGioiHanRua").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân được ĐĂNG KÝ đấu trường rùa tối đa 3 lần mỗi ngày"), 1f), string.Join("\n", notices));
        Ui<UnityEngine.UI.Button>("btnCapNhatNgoaiHinh").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân đã mặc bộ đồ hiện tại của bạn."), 1f), string.Join("\n", notices));
        Ui<UnityEngine.UI.Button>("btnTheoChu").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân thôi đi theo bạn.") && puppet == null, 2f), "it stays home");

        // He logs out: the clone is saved and turns up in the city, where it picks up what lies on the ground.
        var city = UnityEngine.SceneManagement.SceneManager.GetSceneByName("City");
        var drop = UnityEngine.Object.Instantiate(Scenes.DroppedItemPrefab().gameObject, (Vector3)(Vector2)Scenes.Arrival(Scenes.MapIndex("City")) + new Vector3(6f, -9f), Quaternion.identity);
        drop.GetComponent<DroppedItem>().itemData.Value = Resources.Load<ItemData>("Items/Củ Cải Trắng");
        InstanceFinder.ServerManager.Spawn(drop, null, city);
        InstanceFinder.ClientManager.StopConnection(p.Owner);
        Assert.True(Becomes("SELECT data LIKE '%\"nghe\":1,\"khoKimCuong\":5,\"kimCuongMoiLanHoi\":3%' FROM clone_player WHERE username = @u", user, 1), "saved on logout");
        Assert.True(GameHost.RunUntil(() => CloneManager.Instance.LayHoSo(user).khoDo.Any(o => o.itemName == "Củ Cải Trắng"), 10f), "picked up");
        Assert.False(drop.GetComponent<DroppedItem>().IsSpawned);

        // Back in the game, he collects its store: gold, XP (1 more for the pick) and the pick come home; the potion stays for the clone.
        p = Enter("coins = 0", newClient: true, user: user);
        ClonePanelUI.Instance.Open();
        notices.Clear();
        Ui<UnityEngine.UI.Button>("btnThuHoach").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Thu hoạch: 500 vàng, 31 kinh nghiệm, 1 món đồ."), 1f), string.Join("\n", notices));
        Assert.Equal(500, p.coins.Value);
        Assert.Equal(1, p.ServerCountItem("Củ Cải Trắng"));
        Assert.Contains("ThuocHoiMau", JsonUtility.ToJson(CloneManager.Instance.LayHoSo(user)));

        // "Stop work": the clone rests, and so it stays.
        Ui<UnityEngine.UI.Button>("btnNghiViec").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân đã nghỉ việc."), 1f), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM clone_player WHERE username = @u AND data LIKE '%\"nghe\":0,%'", user) == 1, 8f), "saved");
    }

    [Fact]
    public void TheSurvivalBoardReloadsAfterARestartShowsAtItsPanelPaysAtMidnightAndHoldsThePrizeOfTheAbsent()
    {
        // Today's board as the server that stopped left it: B 80 points, A 50.
        GameHost.Frame(30);
        string a = "t" + TestGame.NewId(), b = "t" + TestGame.NewId();
        int day = PlayerStats.GetGameAbsoluteDay();
        DatabaseManager.Instance.NapDiemSinhTon(day);   // the server's tables, as on its first board
        TestGame.Sql($"DELETE FROM survival_daily WHERE ngay = {day}");   // what earlier runs left on this day
        TestGame.Sql($"INSERT INTO survival_daily (username, ngay, ten, diem) VALUES ('{a}', {day}, 'NguoiA', 50), ('{b}', {day}, 'NguoiB', 80)");
        game.Dispose();
        game = new TestGame();
        var p = Enter("coins = 0, current_health = 50", user: a);
        Assert.Equal(day, PlayerStats.GetGameAbsoluteDay());

        // The Keeper of the Mist in the city opens the survival panel (from close by): its rules; sign up and cancel; today's board.
        Goto(p, "City", Scenes.Arrival(Scenes.MapIndex("City")));
        var keeper = UnityEngine.Object.FindObjectsByType<SurvivalRegisterNPC>(FindObjectsSortMode.None).Single(n => n.gameObject.scene == p.gameObject.scene);
        PlayerLoopStandIn.SendMessage(keeper.gameObject, "OnMouseDown");
        Assert.True(Noticed("Lại gần Người Gác Sương Quên hơn nhé!"), string.Join("\n", notices));
        Place(p, keeper.transform.position + new Vector3(1f, 0f));
        PlayerLoopStandIn.SendMessage(keeper.gameObject, "OnMouseDown");
        var npc = SurvivalNpcUI.Instance;
        T Ui<T>(object ui, string name) => Serialized.Get<T>(ui, name);
        Assert.True(Ui<GameObject>(npc, "root").activeSelf, "the panel opens");
        Assert.StartsWith("<b>SƯƠNG QUÊN</b>", Ui<TMPro.TextMeshProUGUI>(npc, "txtLuat").text);
        Ui<UnityEngine.UI.Button>(npc, "btnDangKy").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã đăng ký. Cần 3 người mới mở được (hiện có 1)."), 1f), string.Join("\n", notices));
        Assert.Equal("Huỷ đăng ký", Ui<TMPro.TextMeshProUGUI>(npc, "txtNutDangKy").text);
        Assert.True(SurvivalMatchManager.Instance.DangCho(a));
        Ui<UnityEngine.UI.Button>(npc, "btnDangKy").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã huỷ đăng ký."), 1f), string.Join("\n", notices));
        Assert.False(SurvivalMatchManager.Instance.DangCho(a));
        Ui<UnityEngine.UI.Button>(npc, "btnBangNgay").onClick.Invoke();
        var board = SurvivalResultUI.Instance;
        Assert.True(GameHost.RunUntil(() => Ui<TMPro.TextMeshProUGUI>(board, "txtBang").text.StartsWith("1. NguoiB  —  80 điểm"), 1f), Ui<TMPro.TextMeshProUGUI>(board, "txtBang").text);
        Assert.Contains("2. NguoiA  —  50 điểm", Ui<TMPro.TextMeshProUGUI>(board, "txtBang").text);

        // Too tired (20 health or less): refused.
        p.CurrentHealth = 15f;
        Ui<UnityEngine.UI.Button>(npc, "btnDangKy").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn quá mệt! Mỗi ván tốn 20 sức khoẻ"), 1f), string.Join("\n", notices));
        Assert.False(SurvivalMatchManager.Instance.DangCho(a));
        Assert.Equal("Đăng ký (-20 sức khoẻ)", Ui<TMPro.TextMeshProUGUI>(npc, "txtNutDangKy").text);

        // Midnight closes the day: A (second, online) is paid at once with the second's aura; B's prize and aura (first) wait for him; the day's rows go.
        Clock.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => Noticed("Sương Quên — bạn xếp hạng 2 ngày hôm qua, nhận 100,000 xu!"), 1f), string.Join("\n", notices));
        Assert.True(Noticed("nhận 100,000 xu!\nKèm Hq_Songnuoc, dùng được 1 ngày trong game."), string.Join("\n", notices));
        Assert.Equal(100000, p.coins.Value);
        Assert.Equal(1, p.ServerCountItem("Hq_Songnuoc"));
        Assert.True(Becomes("SELECT xu FROM survival_reward WHERE username = @u AND hao_raldavex = 'Hq_Nguyetque' AND hq_ngay = 2", b, 150000), "held for B");
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM survival_daily WHERE ngay = {day} AND username IN ('{a}', '{b}')"));
        var q = Enter("coins = 0", newClient: true, user: b);
        Assert.True(GameHost.RunUntil(() => Noticed("Sương Quên — nhận 150,000 xu tiền thưởng xếp hạng!"), 1f), string.Join("\n", notices));
        Assert.True(Noticed("Sương Quên — phần thưởng còn giữ cho bạn:\nKèm Hq_Nguyetque, dùng được 2 ngày trong game."), string.Join("\n", notices));
        Assert.Equal(1, q.ServerCountItem("Hq_Nguyetque"));
        Assert.Equal(150000, q.coins.Value);
        Assert.True(Becomes("SELECT COUNT(*) FROM survival_reward WHERE username = @u AND xu > 0", b, 0), "paid out");
    }

    [Fact]
    public void ThreeSignUpForSurvivalTheMatchTakesItsFeeOneFromItsHudPicksAnUltimateWalksStrikesOpensAChestPicksUpLootThoseWhoLeaveAreOutAndTheLastStandingWinsPoints()
    {
        var players = new[] { Enter("current_health = 100", newClient: true), Enter("current_health = 100", newClient: true), Enter("current_health = 100", newClient: true) };
        var m = SurvivalMatchManager.Instance;
        foreach (var p in players) { TestGame.Act(p); p.GetComponent<PlayerSurvival>().CmdDangKy(); GameHost.Frame(2); }
        Assert.True(Noticed("Đủ người! Trận bắt đầu sau 60 giây."), string.Join("\n", notices));

        // After the countdown each enters (20 health) and gets a fighter in the survival map; the match's HUD opens.
        Assert.True(GameHost.RunUntil(() => m.Pha == SVPhaTran.ChuanBi, 65f), "the match starts");
        Assert.True(GameHost.RunUntil(() => Noticed("Vào trận Sương Quên! -20 sức khoẻ.")));
        Assert.All(players, p => Assert.Equal(80f, p.CurrentHealth));
        Assert.True(GameHost.RunUntil(() => players.All(p => m.LayHinh(p.accountUsername) != null), 5f), "fighters");
        Assert.Equal("SinhTon", m.LayHinh(players[0].accountUsername).gameObject.scene.name);
        Assert.Equal(25 + 3, UnityEngine.Object.FindObjectsByType<SurvivalMonster>(FindObjectsSortMode.None).Count(q => q.IsSpawned && q.gameObject.scene.name == "SinhTon"));   // its monsters and bosses
        var hud = SurvivalHUD.Instance;
        T Ui<T>(string name) => Serialized.Get<T>(hud, name);
        Assert.True(SurvivalHUD.DangTrongTran, "the HUD");
        // The HUD plays the last one's fighter (this machine's, in one process); the others are his foes.
        var me = players[2];
        var fa = m.LayHinh(me.accountUsername);
        Assert.Same(fa, SurvivalFighter.Local);
        TestGame.Act(me);

        // While they get ready, the three ultimate cards drawn for him are dealt on the HUD; he picks the second.
        var n = m.Lay(me.accountUsername);
        Transform card = null;
        Assert.True(GameHost.RunUntil(() => (card = Ui<GameObject>("root").transform.Find("TK_BangThe/The_1")) != null, 25f), "the cards");
        card.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Tuyệt Kỹ trận này: " + SurvivalTuyetKy.Tra(n.tkLuaChon[1]).ten + "."), 1f), string.Join("\n", notices));
        Assert.Equal(n.tkLuaChon[1], n.tuyetKy);

        // The fight begins. He walks right with the pad (his fighter moves) and drags the attack button right: it strikes the foe beside him.
        Assert.True(GameHost.RunUntil(() => m.Pha == SVPhaTran.DangDau, 25f), "the fight");
        var pad = Ui<SVCanDiChuyen>("can");
        var tap = new UnityEngine.EventSystems.PointerEventData(null) { position = pad.transform.position + Vector3.right * 70f };
        Vector3 from = fa.transform.position;
        pad.OnPointerDown(tap);
        Assert.True(GameHost.RunUntil(() => fa.transform.position.x > from.x + 0.3f, 2f), "walking");
        pad.OnPointerUp(tap);
        GameHost.Frame(2);
        var foe = m.LayHinh(players[1].accountUsername);
        foe.transform.position = fa.transform.position + Vector3.right;
        float mau = m.Lay(players[1].accountUsername).mau;
        StrikeRight();
        Assert.True(GameHost.RunUntil(() => m.Lay(players[1].accountUsername).mau < mau, 2f), "struck");

        // A chest of the map (the others stand a few steps off): its button shows only beside it; pressed, after a moment the chest spills
        // its loot, and the pick-up button beside the loot takes it into his bag, which its button opens.
        var chests = new List<Vector2>();
        SurvivalWorldView.Instance.LayRuongChuaMo(chests);
        Vector2 at = chests[0];
        foe.transform.position = at + new Vector2(4f, 0f);
        m.LayHinh(players[0].accountUsername).transform.position = at + new Vector2(-4f, 0f);
        fa.transform.position = at + new Vector2(5f, 0f);
        GameHost.Frame(3);
        Assert.False(Ui<UnityEngine.UI.Button>("btnMoRuong").gameObject.activeSelf, "no chest in reach");
        fa.transform.position = at;
        Assert.True(GameHost.RunUntil(() => Ui<UnityEngine.UI.Button>("btnMoRuong").gameObject.activeSelf, 1f), "the chest's button");
        Ui<UnityEngine.UI.Button>("btnMoRuong").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => m.DoRoiGan(at).Any(d => Vector2.Distance(d.viTri, at) < 1.5f), 8f), "the chest spills its loot");
        var loot = m.DoRoiGan(at).First(d => Vector2.Distance(d.viTri, at) < 1.5f);
        fa.transform.position = loot.viTri;
        Assert.True(GameHost.RunUntil(() => Ui<UnityEngine.UI.Button>("btnNhat").gameObject.activeSelf, 1f), "the pick-up button");
        Assert.True(GameHost.RunUntil(() => Ui<TMPro.TextMeshProUGUI>("txtNhat")?.text == "Nhặt " + SurvivalCatalog.Tra(loot.mon.ma).ten, 1f), "its label names the loot");
        Ui<UnityEngine.UI.Button>("btnNhat").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Nhặt được "), 1f), string.Join("\n", notices));
        Assert.DoesNotContain(m.DoRoiGan(loot.viTri), d => d.id == loot.id);
        Ui<UnityEngine.UI.Button>("btnBaLo").onClick.Invoke();
        Assert.True(SurvivalBagUI.Instance.DangMo, "the bag opens");
        Assert.True(GameHost.RunUntil(() => SurvivalBagUI.Instance.GetComponentsInChildren<SVO>().Any(o => o.mon.maRieng == loot.mon.maRieng), 1f), "in the bag");

        InstanceFinder.ClientManager.StopConnection(players[0].Owner);
        InstanceFinder.ClientManager.StopConnection(players[1].Owner);
        Assert.True(GameHost.RunUntil(() => m.Pha == SVPhaTran.KetThuc, 3f), "the match ends");
        Assert.True(m.Lay(players[0].accountUsername).daChet && m.Lay(players[1].accountUsername).daChet, "those who left are out");
        Assert.False(n.daChet, "the one who stayed plays on");
        Assert.True(me != null && me.Owner.IsActive, "his client is still in the game");
        var result = SurvivalResultUI.Instance;
        Assert.True(GameHost.RunUntil(() => Serialized.Get<TMPro.TextMeshProUGUI>(result, "txtTieuDe").text == "KẾT QUẢ TRẬN", 1f));
        Assert.Equal(1f, result.GetComponent<CanvasGroup>()?.alpha ?? 1f);   // shown over the match's HUD
        Assert.StartsWith("Bạn hạng 1 với ", Serialized.Get<TMPro.TextMeshProUGUI>(result, "txtCuaBan").text);
        Assert.True(Becomes("SELECT COUNT(*) FROM survival_daily WHERE username = @u AND diem >= 100", me.accountUsername, 1), "points saved");

        // The map is cleared and the winner sent back to the village; the HUD closes.
        Assert.True(GameHost.RunUntil(() => m.LayHinh(me.accountUsername) == null, 25f), "cleared");
        Assert.True(GameHost.RunUntil(() => !SurvivalHUD.DangTrongTran, 5f), "the HUD closes");
    }

    // The match HUD's attack button dragged right (aimed at who stands there) and let go.
    static void StrikeRight()
    {
        var attack = Serialized.Get<SVNutNham>(SurvivalHUD.Instance, "nutDanh");
        var e = new UnityEngine.EventSystems.PointerEventData(null) { position = attack.transform.position + Vector3.right * 80f };
        attack.OnPointerDown(e);
        attack.OnPointerUp(e);
    }

    // Three sign up and the match runs to its fight; returns them (each with a fighter in the survival map).
    PlayerStats[] SurvivalFight()
    {
        var players = new[] { Enter("current_health = 100", newClient: true), Enter("current_health = 100", newClient: true), Enter("current_health = 100", newClient: true) };
        var m = SurvivalMatchManager.Instance;
        foreach (var p in players) { TestGame.Act(p); p.GetComponent<PlayerSurvival>().CmdDangKy(); GameHost.Frame(2); }
        Assert.True(GameHost.RunUntil(() => m.Pha == SVPhaTran.DangDau, 90f), "the fight");
        Assert.True(players.All(p => m.LayHinh(p.accountUsername) != null), "fighters");
        return players;
    }

    [Fact]
    public void InTheFightABandageHealsAGemGoesIntoTheSwordThreeMergeTheHammerPullsOneOutAndAGhostsBombHurtsWhoStandsBy()
    {
        var players = SurvivalFight();
        var m = SurvivalMatchManager.Instance;
        // He plays from the match's HUD (the last one's fighter is this machine's, in one process).
        var me = m.Lay(players[2].accountUsername);
        var fa = m.LayHinh(players[2].accountUsername);
        // What he picked up on the way: a bandage, a stone hammer, a sword (Khá: one socket) and four Blood Stones; he is hurt (30 health).
        var bang = SurvivalCatalog.Tao("th_bang", SVBac.Thuong);
        var bua = SurvivalCatalog.Tao("th_buathaoda", SVBac.Thuong);
        var kiem = SurvivalCatalog.Tao("vk_kiem", SVBac.Kha);
        var da = Enumerable.Range(0, 4).Select(_ => SurvivalCatalog.Tao("da_mau", SVBac.Thuong)).ToArray();
        foreach (var v in new[] { bang, bua, kiem }.Concat(da)) me.Nhet(v);
        me.mau = 30f;
        m.GuiTui(players[2].accountUsername);   // his bag as the server sends it on a pick-up
        // The three stand beyond the map's edge, where no monster roams.
        for (int i = 0; i < 3; i++) m.LayHinh(players[i].accountUsername).transform.position = (Vector3)(SurvivalConfig.TAM_BAN_DO + new Vector2(150f, 5f * i));
        SVTuiMsg Tui() => PlayerSurvival.TuiCuoi;   // the bag the client was sent (SurvivalBagUI.Ve)
        TestGame.Act(players[2]);

        // The bandage, tapped in the HUD's quick slots, heals 40 and is used up; the hammer cannot be used on its own.
        void QuickSlot(int maRieng) => Serialized.Get<Transform>(SurvivalHUD.Instance, "luoiONhanh").Find("ONhanh_" + Array.FindIndex(Tui().baLo, x => x.maRieng == maRieng))
            .GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Tui().baLo.Any(x => x.maRieng == bang.maRieng), 1f), "his bag");
        QuickSlot(bang.maRieng);
        Assert.True(GameHost.RunUntil(() => Noticed("Hồi 40 máu."), 1f), string.Join("\n", notices));
        Assert.Equal(Mathf.Min(me.mauToiDa, 70f), Tui().mau);
        Assert.DoesNotContain(Tui().baLo, x => x.ma == "th_bang");
        QuickSlot(bua.maRieng);
        Assert.True(GameHost.RunUntil(() => Noticed("Kéo Búa Tháo Đá thả vào viên đá muốn rút ra."), 1f), string.Join("\n", notices));
        Assert.Contains(Tui().baLo, x => x.ma == "th_buathaoda");

        // He equips the sword and drags a stone into it (+20 max health); its one socket refuses a second; three stones merge into a Hiếm one.
        fa.CmdKeoTha(kiem.maRieng, -1, 0);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã trang bị Kiếm [Khá]."), 1f), string.Join("\n", notices));
        float mauToiDa = Tui().mauToiDa;
        fa.CmdKeoTha(da[0].maRieng, kiem.maRieng, -1);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã cắm Đá Máu vào Kiếm."), 1f), string.Join("\n", notices));
        Assert.Equal(mauToiDa + 20f, Tui().mauToiDa);
        Assert.Equal("da_mau", Tui().vuKhi[0].da[0].ma);
        fa.CmdKeoTha(da[1].maRieng, kiem.maRieng, -1);
        Assert.True(GameHost.RunUntil(() => Noticed("Kiếm hết ô cắm rồi. Bậc cao hơn mới có thêm ô."), 1f), string.Join("\n", notices));
        fa.CmdKeoTha(da[1].maRieng, da[2].maRieng, -1);
        Assert.True(GameHost.RunUntil(() => Noticed("Ghép được một viên Đá Máu bậc Hiếm!"), 1f), string.Join("\n", notices));
        Assert.Equal(new[] { (byte)SVBac.Hiem }, Tui().baLo.Where(x => x.ma == "da_mau").Select(x => x.bac));

        // The hammer dropped on the socketed stone pulls it out whole, and is used up.
        fa.CmdKeoTha(bua.maRieng, da[0].maRieng, -1);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã rút Đá Máu ra nguyên vẹn."), 1f), string.Join("\n", notices));
        Assert.Equal(mauToiDa, Tui().mauToiDa);
        Assert.Equal(2, Tui().baLo.Count(x => x.ma == "da_mau"));
        Assert.DoesNotContain(Tui().baLo, x => x.ma == "th_buathaoda");

        // The second falls to his sword (1 health left) and becomes a ghost; his bomb (from his own client) goes off 3 s later under him.
        var b = m.Lay(players[1].accountUsername);
        var fb = m.LayHinh(players[1].accountUsername);
        fb.transform.position = fa.transform.position + Vector3.right;
        b.mau = 1f;
        StrikeRight();
        Assert.True(GameHost.RunUntil(() => b.laHon && fb.laHon.Value, 2f), "a ghost");
        TestGame.Act(players[1]);
        fb.transform.position = fa.transform.position;
        float mau = me.mau;
        fb.CmdHonDatBom(fb.transform.position);
        GameHost.Frame(60);
        Assert.Equal(mau, me.mau);
        Assert.True(GameHost.RunUntil(() => me.mau < mau, 2f), "the bomb hurts");

        // Refused: the ghost's next bomb before 12 s, and a bomb from the living, who is no ghost.
        var c = m.Lay(players[0].accountUsername);
        m.LayHinh(players[0].accountUsername).transform.position = fa.transform.position;
        mau = me.mau;
        float mauC = c.mau;
        fb.CmdHonDatBom(fb.transform.position);
        TestGame.Act(players[2]);
        fa.CmdHonDatBom(fa.transform.position);
        GameHost.Frame(120);
        Assert.Equal(mau, me.mau);
        Assert.Equal(mauC, c.mau);
    }

    [Fact]
    public void InHisBagHeTapsTheSwordAndDragsTheHammerOntoTheStoneInItsSocket()
    {
        var players = SurvivalFight();
        var m = SurvivalMatchManager.Instance;
        // He carries a sword with a Blood Stone in it and a stone hammer.
        var me = m.Lay(players[2].accountUsername);
        var kiem = SurvivalCatalog.Tao("vk_kiem", SVBac.Kha);
        var da = SurvivalCatalog.Tao("da_mau", SVBac.Thuong);
        kiem.CamDa(da);
        var bua = SurvivalCatalog.Tao("th_buathaoda", SVBac.Thuong);
        me.Nhet(kiem);
        me.Nhet(bua);
        m.GuiTui(players[2].accountUsername);
        TestGame.Act(players[2]);

        // The bag's button opens it; he taps the sword (its socket shows the stone), drags the hammer and lets it go on that socket.
        Assert.True(GameHost.RunUntil(() => PlayerSurvival.CoDuLieuTui && PlayerSurvival.TuiCuoi.baLo.Any(x => x.maRieng == bua.maRieng), 1f), "his bag");
        Serialized.Get<UnityEngine.UI.Button>(SurvivalHUD.Instance, "btnBaLo").onClick.Invoke();
        var bag = SurvivalBagUI.Instance;
        SVO Cell(int maRieng, bool socket) => bag.GetComponentsInChildren<SVO>().FirstOrDefault(o => o.mon.maRieng == maRieng && o.laOCam == socket);
        var e = new UnityEngine.EventSystems.PointerEventData(null) { clickCount = 1 };
        Cell(kiem.maRieng, false).GetComponent<SVKeoTha>().OnPointerClick(e);
        Assert.NotNull(Cell(da.maRieng, true));
        var hammer = Cell(bua.maRieng, false).GetComponent<SVKeoTha>();
        hammer.OnBeginDrag(e);
        var socket = Cell(da.maRieng, true);
        Assert.NotNull(socket);
        socket.GetComponent<SVKeoTha>().OnDrop(e);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã rút Đá Máu ra nguyên vẹn."), 1f), string.Join("\n", notices));
        Assert.Contains(PlayerSurvival.TuiCuoi.baLo, x => x.ma == "da_mau");
        Assert.DoesNotContain(PlayerSurvival.TuiCuoi.baLo, x => x.ma == "th_buathaoda");
    }

    [Fact]
    public void TheFogClosesInAndStripsAStoneFromWhoStaysOutSuppliesFallInTheSafeZoneAndTheBossesRiseAgain()
    {
        var players = SurvivalFight();
        var m = SurvivalMatchManager.Instance;
        var me = m.Lay(players[0].accountUsername);
        var fa = m.LayHinh(players[0].accountUsername);
        // He carries a sword with a Blood Stone in it; one of the three bosses has been killed.
        var kiem = SurvivalCatalog.Tao("vk_kiem", SVBac.Kha);
        kiem.CamDa(SurvivalCatalog.Tao("da_mau", SVBac.Thuong));
        me.Nhet(kiem);
        TestGame.Act(players[0]);
        fa.CmdKeoTha(kiem.maRieng, -1, 0);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã trang bị Kiếm [Khá]."), 1f), string.Join("\n", notices));
        var boss = UnityEngine.Object.FindObjectsByType<SurvivalMonster>(FindObjectsSortMode.None).First(q => q.IsSpawned && q.LaTrum && q.gameObject.scene.name == "SinhTon");
        boss.SrvAnDon(boss.mau.Value, out _);
        Assert.True(boss.DaChet);
        // The fight's clock (Time.time when it began) is moved on to just before each of its moments.
        void At(float giay) => Serialized.Set(m, "batDauTran", Time.time - giay);

        // Three minutes in the fog closes in (ring 1: 70% of the map, shown to the clients); out in it he loses health and the stone falls.
        At(179.9f);
        Assert.True(GameHost.RunUntil(() => Noticed("Sương Quên đang siết! Vòng 1."), 1f), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => PlayerSurvival.TranCuoi.vongSuong == 1, 1f), "shown");
        var tran = PlayerSurvival.TranCuoi;
        Assert.Equal(48f * 0.7f, tran.banKinhBoKe, 3);
        fa.transform.position = tran.tamBo + Vector2.right * (tran.banKinhBo + 10f);
        float mau = me.mau;
        Assert.True(GameHost.RunUntil(() => Noticed("Sương tước mất Đá Máu!"), 2f), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => me.mau < mau, 1f), "the fog hurts");
        Assert.All(kiem.daCam, d => Assert.Null(d));
        Assert.Contains(m.DoRoiGan(fa.transform.position), d => d.mon.ma == "da_mau");
        fa.transform.position = tran.tamBoKe;

        // At 5:30 a supply crate's loot (two items, and at times a manual) falls inside the safe zone.
        var doRoi = (System.Collections.IList)typeof(SurvivalMatchManager).GetField("doRoi", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(m);
        int truoc = doRoi.Count;
        At(329.9f);
        Assert.True(GameHost.RunUntil(() => Noticed("Kiện tiếp tế vừa rơi trong vùng an toàn!"), 1f), string.Join("\n", notices));
        Assert.InRange(doRoi.Count - truoc, 2, 4);
        tran = PlayerSurvival.TranCuoi;
        for (int i = truoc; i < doRoi.Count; i++)
            Assert.True(Vector2.Distance((Vector2)doRoi[i].GetType().GetField("viTri").GetValue(doRoi[i]), tran.tamBo) <= tran.banKinhBo, "in the safe zone");

        // At 9:30 the bosses rise again at full health.
        At(569.9f);
        Assert.True(GameHost.RunUntil(() => Noticed("Ba trùm khu đã sống lại, đồ rơi tốt hơn trước!"), 1f), string.Join("\n", notices));
        Assert.False(boss.DaChet);
        Assert.Equal(boss.mauToiDa.Value, boss.mau.Value);
    }

    [Fact]
    public void HisSwordRingCutsDownAFoesFrostTowerAndTheMatchTicksOn()
    {
        var players = SurvivalFight();
        var m = SurvivalMatchManager.Instance;
        var errors = new List<string>();
        Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception) errors.Add(text); };
        Application.logMessageReceived += onLog;
        // Beyond the map's edge, where no monster roams: the first raises his Frost Tower (his ultimate, his Nộ full) and steps away.
        var at = SurvivalConfig.TAM_BAN_DO + new Vector2(150f, 0f);
        var a = m.Lay(players[0].accountUsername);
        var fa = m.LayHinh(players[0].accountUsername);
        m.LayHinh(players[1].accountUsername).transform.position = (Vector3)(at + new Vector2(0f, 20f));
        fa.transform.position = at;
        a.tuyetKy = "tk_trusuong";
        m.NapNo(a, SurvivalConfig.NO_TOI_DA);
        TestGame.Act(players[0]);
        fa.CmdTuyetKy(Vector2.right);
        var trieuHoi = (System.Collections.IList)typeof(SurvivalMatchManager).GetField("trieuHoi", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(m);
        Assert.True(GameHost.RunUntil(() => trieuHoi.Count == 1, 1f), "the tower");
        fa.transform.position = (Vector3)(at + new Vector2(-20f, 0f));

        // He stands by the tower and turns his Sword Ring on: it cuts the tower down, and the match's tick goes on.
        var me = m.Lay(players[2].accountUsername);
        var fme = m.LayHinh(players[2].accountUsername);
        fme.transform.position = (Vector3)(at + new Vector2(1f, 0f));
        me.tuyetKy = "tk_lockiem";
        m.NapNo(me, SurvivalConfig.NO_TOI_DA);
        TestGame.Act(players[2]);
        fme.CmdTuyetKy(Vector2.left);
        Assert.True(GameHost.RunUntil(() => trieuHoi.Count == 0, 3f), "the tower falls");
        GameHost.Frame(30);
        Application.logMessageReceived -= onLog;
        Assert.Empty(errors);
    }

    [Fact]
    public void AHunterOfflineWhenTheWeeksPrizesArePaidIsOwedHisTitleAndGetsItWhenHeLogsInAndCallsOnTheWatchman()
    {
        // A hunter banked 100 souls this week (what a ghost's death records) and is offline when the week ends.
        string user = "t" + TestGame.NewId();
        string file = System.IO.Path.Combine(Application.persistentDataPath, "night_hunter_leaderboard.json");
        GameHost.Frame(30);
        NightHunterLeaderboard.Instance.ServerRecordSouls(user, user, 100);
        string Board() => System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : "";
        string owed = "\"no\":[{\"user\":\"" + user + "\",\"tenItem\":\"DH_Cudem\",\"soNgay\":7}";
        for (int i = 0; i < 7 && !Board().Contains(owed); i++) { Clock.AdminAdvanceToNextDay(); GameHost.Frame(2); }
        Assert.Contains(owed, Board());

        // He logs in and calls on the Night Watchman: his hunter record loads (once a session) and the owed title is paid.
        var p = Enter("coins = 0", user: user);
        var npc = Find<NightHunterNPC>();
        Place(p, npc.transform.position + new Vector3(1f, 0f));
        PlayerLoopStandIn.SendMessage(npc.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Noticed("Phần thưởng BXH Thợ Săn còn giữ lại cho bạn: DH_Cudem — dùng được 7 ngày trong game."), 2f), string.Join("\n", notices));
        Assert.Equal(1, p.ServerCountItem("DH_Cudem"));
        Assert.DoesNotContain(user, Board());
    }

    [Fact]
    public void ANestRisesForThreeHuntersItsWardHoldsAgainstTwoAndBreaksForThreeWhoShareItsSoulsAndTheTopDealerTakesTheRareItem()
    {
        var hunters = new[] { Enter("current_health = 100", newClient: true), Enter("current_health = 100", newClient: true), Enter("current_health = 100", newClient: true) };
        var gate = UnityEngine.Object.FindObjectsByType<NightPortalGate>(FindObjectsSortMode.None).Single(g => g.mode == NightPortalGate.GateMode.EnterHuntMap);
        Clock.AdminSetTime(0, 0, 0, 18, 0);
        foreach (var p in hunters)
        {
            TestGame.Act(p);
            WalkOnto(p, gate.transform.position);
            Assert.True(GameHost.RunUntil(() => p.GetComponent<PlayerNightHunter>().IsInHunterMap && p.gameObject.scene.name == "SanBanDem", 3f), "into the hunt");
        }
        NightNestAI nest = null;
        Assert.True(GameHost.RunUntil(() => (nest = NightNestAI.All.FirstOrDefault()) != null, 3f), "a nest rises");

        // Two lanterns on it: the ward holds and it heals back. The third breaks the ward and the nest falls.
        void Channel(PlayerStats p) { TestGame.Act(p); p.GetComponent<PlayerNightHunter>().RequestChannel(nest.NetworkObject); GameHost.Frame(2); }
        Channel(hunters[0]);
        Channel(hunters[1]);
        GameHost.Frame(120);
        Assert.True(nest.wardActive.Value);
        Assert.Equal(nest.maxHp, nest.hp.Value);
        Channel(hunters[2]);
        Assert.True(GameHost.RunUntil(() => !nest.wardActive.Value, 2f), "the ward breaks");
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn giành được Bản Đồ Kho Báu từ Ổ Ma!"), 15f), string.Join("\n", notices));
        Assert.True(hunters.All(p => p.GetComponent<PlayerNightHunter>().soulPouch.Value > 0), "each has a share");
        Assert.InRange(hunters.Sum(p => p.GetComponent<PlayerNightHunter>().soulPouch.Value), 600, 1100);
        Assert.Equal(1, hunters.Sum(p => p.ServerCountItem("Bản Đồ Kho Báu")));
    }

    [Fact]
    public void ACloneSentToTheArenaSignsUpWithItsOwnDiamondsWhileItsOwnerIsOfflineAndAPlayerShootsItDown()
    {
        string owner = "t" + TestGame.NewId();
        DatabaseManager.Instance.TryLoadClone(owner, out _);   // the server's table, as on its first clone
        TestGame.Sql("REPLACE INTO clone_player (username, data) VALUES (@u, '{\"coPhanThan\":true,\"nghe\":8,\"mau\":100,\"mauToiDa\":100,\"khoKimCuong\":10,\"gioiHanVaoRua\":2,\"theoChu\":true}')", owner);
        // The owner looks in and logs off: his clone goes to the arena, and once someone is there it signs up with 5 of its diamonds.
        var o = Enter("coins = 0", newClient: true, user: owner);
        InstanceFinder.ClientManager.StopConnection(o.Owner);
        var s = Enter("diamonds = 5", newClient: true);
        SignUp(s);
        ClonePuppet clone = null;
        Assert.True(GameHost.RunUntil(() => (clone = UnityEngine.Object.FindObjectsByType<ClonePuppet>(FindObjectsSortMode.None).FirstOrDefault(c => c.ChuTaiKhoan == owner)) != null && clone.DangThiDau, 5f), "the clone fights");
        Assert.Equal("Arena", clone.gameObject.scene.name);
        Assert.Equal(5, CloneManager.Instance.LayHoSo(owner).khoKimCuong);

        // The player shoots it (once a second) until it is down and out of the fight.
        TestGame.Act(s);
        var shooter = s.GetComponent<PlayerArenaShooter>();
        float full = clone.mauDau.Value;
        for (int i = 0; i < 60 && clone.DangThiDau; i++)
        {
            Place(s, clone.transform.position + new Vector3(2f, 0f));
            shooter.FireAt(clone.NetworkObject);
            GameHost.Frame(32);
            Assert.True(clone.mauDau.Value < full || !clone.DangThiDau, "hit");
        }
        Assert.False(clone.DangThiDau);

        // The owner comes back and stops its work (kept so: a clone on a job works on in every later game).
        o = Enter("coins = 0", newClient: true, user: owner);
        o.GetComponent<PlayerClone>().CmdGiaoViec((int)CloneJob.Ranh);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM clone_player WHERE username = @u AND data LIKE '%\"nghe\":0,%'", owner) == 1, 8f), "stopped and saved");
    }

    [Fact]
    public void FusingACloneTakesTheFiveLevelTwoGemsAndIsRefusedWithoutThem()
    {
        var p = Enter("level = 10");
        var pc = p.GetComponent<PlayerClone>();
        pc.CmdGhepPhanThan();   // what the gem merger's clone row sends
        Assert.True(GameHost.RunUntil(() => Noticed("Cần đủ 5 viên ngọc cấp 2 khác màu (thiếu Gem_Green2)."), 1f), string.Join("\n", notices));
        Assert.False(CloneManager.Instance.LayHoSo(p.accountUsername)?.coPhanThan ?? false);

        // A player with one gem of each colour (and a seed whose draws fall in the 50% success): the gems go and the clone is made.
        p = Enter("level = 10, inventory_data = '{\"unlockedSlots\":30,\"items\":[" + string.Join(",", CloneConfig.NGOC_CAN_CO.Select(g => "{\"itemName\":\"" + g + "\",\"amount\":1}")) + "]}'", newClient: true);
        pc = p.GetComponent<PlayerClone>();
        TestGame.Act(p);
        var luck = UnityEngine.Random.state;
        UnityEngine.Random.InitState(52);
        pc.CmdGhepPhanThan();
        bool ok = GameHost.RunUntil(() => Noticed("Ghép thành công! Bạn đã có Phân Thân PT_" + p.playerName.Value + "."));   // the seed holds until the server has drawn
        UnityEngine.Random.state = luck;
        Assert.True(ok, string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => PlayerClone.TrangThaiCuoi.coPhanThan));
        Assert.Equal(0, CloneConfig.NGOC_CAN_CO.Sum(g => p.ServerCountItem(g)));
        Assert.True(Becomes("SELECT COUNT(*) FROM clone_player WHERE username = @u AND data LIKE '%\"coPhanThan\":true%'", p.accountUsername, 1), "the clone is saved");
        Assert.True(Becomes("SELECT inventory_data NOT LIKE '%Gem_%2%' FROM accounts WHERE username = @u", p.accountUsername, 1), "the gems are gone");
    }

    [Fact]
    public void AnOnlineOwnersCloneIsSavedOnItsOwnTimerAndAnUnreadableRecordIsNeverWrittenOver()
    {
        // A clone on the pick-up job; its owner, in the game, sets its action tick from its panel.
        string user = "t" + TestGame.NewId();
        DatabaseManager.Instance.TryLoadClone(user, out _);   // the server's table, as on its first clone
        TestGame.Sql("REPLACE INTO clone_player (username, data) VALUES (@u, '{\"coPhanThan\":true,\"nghe\":1,\"mau\":100,\"mauToiDa\":100}')", user);
        var p = Enter("coins = 0", user: user);
        var ui = ClonePanelUI.Instance;
        ui.Open();
        Serialized.Get<TMPro.TMP_InputField>(ui, "oNhipPhut").text = "7";
        Serialized.Get<UnityEngine.UI.Button>(ui, "btnDatNhip").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Phân Thân sẽ làm một việc mỗi 7 phút game."), 1f), string.Join("\n", notices));

        // The change waits for the clone's save timer (2.5 s of game time) and is then written, its owner still in the game.
        const string saved = "SELECT COUNT(*) FROM clone_player WHERE username = @u AND data LIKE '%\"phutMoiHanhDong\":7%'";
        GameHost.Frame(45);
        Assert.Equal(0, TestGame.Scalar(saved, user));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar(saved, user) == 1, 2f), "saved on its timer");
        Assert.True(p.IsSpawned);

        // A record that cannot be read is not loaded, and is left as it is, even when its owner logs out.
        string other = "t" + TestGame.NewId();
        TestGame.Sql("REPLACE INTO clone_player (username, data) VALUES (@u, 'hỏng')", other);
        var q = Enter("coins = 0", newClient: true, user: other);
        Assert.False(q.GetComponent<PlayerClone>().DaNap);
        InstanceFinder.ClientManager.StopConnection(q.Owner);
        GameHost.Frame(150);
        Assert.Equal(1, TestGame.Scalar("SELECT COUNT(*) FROM clone_player WHERE username = @u AND data = 'hỏng'", other));
    }
}
