// The seasonal events' jobs run from the start: the calendar events (spring, summer, autumn, winter and its boss) opened from their
// NPCs and panels on the date the game's TimeManager is set to (as the admin toolkit sets it), and the festivals an admin starts
// through the admin's own server calls, played through the players' own server calls (and the town's props where the game has them);
// checked on the client's panels, notices and world chat, and in the rows.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Transporting;
using UnityEngine;
using Xunit;

public partial class EventTests : IDisposable
{
    readonly TestGame game = new TestGame();
    readonly List<string> chat = new List<string>();
    readonly List<string> notices = new List<string>();
    // A year of its own for each test: the events' tables rank everyone of a year.
    readonly int year = 1000 + System.Random.Shared.Next(1_000_000);

    // The world's date as the game restored it: put back before the world is saved at the end, so that no other test starts in
    // the season a test here set.
    readonly int[] worldDate;

    public EventTests()
    {
        // Registered before any login, so world chat sent while the first player joins is already
        // collected.
        InstanceFinder.ClientManager.RegisterBroadcast<WorldChatBroadcastMsg>(OnChat);
        Application.logMessageReceived += OnLog;
        var t = global::TimeManager.Instance;
        // Read before any test sets a date. The order day, month, year, hour, minute is the order
        // AdminSetTime takes in Dispose.
        worldDate = new[] { t.currentDay.Value, t.currentMonth.Value, t.currentYear.Value, t.currentHour.Value, t.currentMinute.Value };
        // Each game here is a new start of the program, but the festivals' server classes are static and keep what they loaded:
        // they load their state again, and make their clock ticks, as at a start.
        const System.Reflection.BindingFlags tinh = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        // Each field is looked up by name through reflection. A festival class without a static
        // non-public "daNap" makes GetField return null, and the constructor then throws before
        // any test of this class runs. The same holds for "choCu" below, which must also be an
        // IDictionary.
        foreach (var festival in new[] { typeof(SuKienTet), typeof(SuKienHoa), typeof(TraoCo), typeof(GioTo), typeof(CuaKenh), typeof(TrungThu), typeof(Halloween), typeof(GiangSinh) })
            festival.GetField("daNap", tinh).SetValue(null, false);
        // Nor do the spots their visitors stood on in an earlier game still hold them.
        foreach (var festival in new[] { typeof(TraoCo), typeof(TrungThu), typeof(GiangSinh) })
            ((System.Collections.IDictionary)festival.GetField("choCu", tinh).GetValue(null)).Clear();
    }
    /// <summary>
    /// The date is put back while the game still runs, since AdminSetTime goes through its
    /// TimeManager. The handlers come off before game.Dispose, and the festival rows are reset
    /// last.
    /// </summary>
    public void Dispose()
    {
        // With no TimeManager left, the date is not put back and the remaining steps still run.
        global::TimeManager.Instance?.AdminSetTime(worldDate[0], worldDate[1], worldDate[2], worldDate[3], worldDate[4]);
        Application.logMessageReceived -= OnLog;
        InstanceFinder.ClientManager.UnregisterBroadcast<WorldChatBroadcastMsg>(OnChat);
        game.Dispose();
        TestGame.Sql("UPDATE su_kien SET trang_thai = 0");   // no festival left running for the next test, even by one that failed
    }
    void OnChat(WorldChatBroadcastMsg m, Channel c) => chat.Add(m.message);
    // What GameNotice shows the player (its banner logs each notice).
    void OnLog(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]") || text.StartsWith("[Admin]")) lock (notices) notices.Add(text); }
    /// <summary>
    /// Notices are kept for the whole test and never cleared. A text already logged earlier in the
    /// same test therefore satisfies a later Notice or Noticed at once, so a repeated step proves
    /// something only if it waits on a text that its own call is the first to show.
    /// </summary>
    bool Noticed(string part) { lock (notices) return notices.Any(n => n.Contains(part)); }
    void Notice(string part) => Assert.True(GameHost.RunUntil(() => Noticed(part)), part + " / " + string.Join(" | ", notices));

    /// <summary>
    /// Builds a SET fragment, not a whole statement: callers join it to other columns with a comma,
    /// as in "coins = 15000, " + Bag(...). Names and amounts go into the JSON and the SQL literal
    /// as they are, so an item name must hold no quote, apostrophe or backslash. Bag(("A", 3))
    /// gives inventory_data = '{"unlockedSlots":30,"items":[{"itemName":"A","amount":3}]}'. A name
    /// given twice makes two stacks.
    /// </summary>
    static string Bag(params (string name, int amount)[] items) =>
        "inventory_data = '{\"unlockedSlots\":30,\"items\":[" + string.Join(",", items.Select(i => "{\"itemName\":\"" + i.name + "\",\"amount\":" + i.amount + "}")) + "]}'";
    /// <summary>
    /// Sums every stack of the item in the saved row, so Bag(("HE_kem_que", 99), ("HE_kem_que",
    /// 99)) counts 198.
    /// </summary>
    static int Count(PlayerStats p, string item) =>
        JsonUtility.FromJson<InventorySaveData>(TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername) ?? "{}")
            .items.Where(i => i.itemName == item).Sum(i => i.amount);
    // The bag row as saved (the game gathers saves for 2.5 s).
    static void Saved(PlayerStats p, string item, int amount) => Assert.True(GameHost.RunUntil(() => Count(p, item) == amount, 5), item + " x" + Count(p, item));
    static void Date(int day, int month, int year) => global::TimeManager.Instance.AdminSetTime(day, month, year, 8, 0);
    static long Points(string table, PlayerStats p) => TestGame.Scalar("SELECT points FROM " + table + " WHERE username = @u", p.accountUsername);
    // The honour points, written by the game's queued writer.
    static void Honor(PlayerStats p, long points) =>
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT SUM(total_points) FROM lifetime_honor_points WHERE username = @u", p.accountUsername) == points), "honour " + points);

    // ---------- Spring (months 1-3: flowers on days 1-15, the shop on days 16-30) ----------
    static SpringEventUIManager Spring => UnityEngine.Object.FindFirstObjectByType<SpringEventUIManager>(FindObjectsInactive.Include);
    static NPCSpringEventInteraction SpringNpc => UnityEngine.Object.FindFirstObjectByType<NPCSpringEventInteraction>();

    [Fact]
    public void SpringNpcTakesTheFlowersForThePointsOfTheMonth()
    {
        Date(3, 2, year);
        var p = game.Login(Bag(("Hoa_Hong", 3), ("Hoa_Tulip", 2), ("HatCaRot", 1)));
        // GetFlowerPoint takes the year and month, so the expected sum is asked of it for February
        // of this year: 3 × rose + 2 × tulip. HatCaRot is no flower and adds nothing.
        int expected = 3 * SpringEventCore.GetFlowerPoint("Hoa_Hong", year, 2) + 2 * SpringEventCore.GetFlowerPoint("Hoa_Tulip", year, 2);
        // The panel is opened only once the client's slots hold the roses, since the next asserts
        // read the flower count off that panel.
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "Hoa_Hong")));

        SpringNpc.Interact();
        Assert.True(Spring.collectPanel.activeInHierarchy);
        Assert.Contains("Hoa_Hong x3", Spring.collectInfoText.text);
        GameHost.Frame();
        Spring.submitFlowersButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text == $"Nộp hoa thành công! Bạn nhận được {expected} điểm Mùa Xuân."), Spring.popupMessageText.text);
        Assert.Equal(expected, Points("spring_event_points", p));
        Honor(p, expected);
        Saved(p, "Hoa_Hong", 0);
        Saved(p, "Hoa_Tulip", 0);
        // Only flowers are taken; the carrot seed stays.
        Saved(p, "HatCaRot", 1);

        // The 16th: flowers are no longer taken.
        Date(16, 2, year);
        // Flowers are taken on days 1-15 only. The server command is called directly because on
        // the 16th the NPC would open the shop, not the hand-in panel.
        PlayerSpringEvent.LocalInstance.CmdSubmitFlowers(new[] { "Hoa_Hong" }, new[] { 1 });
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text.StartsWith("Chưa đến thời gian nộp Hoa")), Spring.popupMessageText.text);
        Assert.Equal(expected, Points("spring_event_points", p));
    }

    [Fact]
    public void SpringShopSellsTheMonthsStockForPointsAndShowsMyPoints()
    {
        Date(20, 3, year);
        var p = game.Login();
        // last_year_participated is this test's year, so the row counts as this year's points.
        TestGame.Sql($"INSERT INTO spring_event_points (username, points, last_year_participated) VALUES (@u, 250, {year})", p.accountUsername);

        SpringNpc.Interact();
        Assert.True(Spring.shopPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Spring.currentPointsText.text == "Điểm: 250"), Spring.currentPointsText.text);
        var rows = Spring.shopContent.GetComponentsInChildren<SpringShopItemUI>();
        // March's stock holds exactly two rows.
        Assert.Equal(2, rows.Length);
        GameHost.Frame();
        rows.Single(r => r.itemNameText.text == "HatCaRot x15").buyButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text == "Đổi thành công 15x HatCaRot!"), Spring.popupMessageText.text);
        // 250 − 100 = 150, so the "HatCaRot x15" row costs 100 points.
        Assert.Equal("Điểm: 150", Spring.currentPointsText.text);
        Assert.Equal(150, Points("spring_event_points", p));
        Saved(p, "HatCaRot", 15);

        // Too few points for the 200-point row: refused, nothing taken.
        rows.Single(r => r.itemNameText.text == "HatBi x10").buyButton.onClick.Invoke();
        // 150 points fall short of the 200-point price.
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text == "Không đủ điểm để đổi vật phẩm này."), Spring.popupMessageText.text);
        Assert.Equal(150, Points("spring_event_points", p));
        Assert.Equal(0, Count(p, "HatBi"));

        // April, the window closed by its X: the NPC says spring is over, on screen.
        Spring.closeMainButton.onClick.Invoke();
        Date(2, 4, year);
        SpringNpc.Interact();
        Assert.True(Spring.popupPanel.activeInHierarchy, "notice shown");
        Assert.StartsWith("Sự kiện Lễ Hội Mùa Xuân chưa diễn ra", Spring.popupMessageText.text);
    }

    [Fact]
    public void SpringAndAutumnPhasesAreAnnouncedInWorldChat()
    {
        game.Login();
        // Year 7, not the test's year, because world chat is matched by text only. The next day is
        // the 16th, when January's shop opens.
        Date(15, 1, 7);
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Cửa hàng đổi đồ Mùa Xuân Tháng 1 đã mở"))), string.Join("|", chat));
        // Advancing from March 30 must bring no spring message. Three frames pass before the
        // absence is checked.
        Date(30, 3, 7);
        chat.Clear();
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        GameHost.Frame(3);
        Assert.DoesNotContain(chat, m => m.Contains("Mùa Xuân"));
        // From December 30 the next day opens spring's January phase. Chat is not cleared, but no
        // earlier message holds the text awaited below.
        Date(30, 12, 7);
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Lễ Hội Mùa Xuân (Tháng 1) đã bắt đầu"))), string.Join("|", chat));

        // Autumn: July 1 (traps), September 1 (hand-in), September 16 (the top is settled).
        Date(30, 6, 7);
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Lễ Hội Câu Cá Mùa Thu bắt đầu"))), string.Join("|", chat));
        Date(30, 8, 7);
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Giai đoạn Nộp cá"))), string.Join("|", chat));
        // Unlike the steps above, the settlement message follows from setting the date to the
        // 16th, with no day advanced.
        Date(16, 9, 7);
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Đã kết thúc nộp cá Mùa Thu"))), string.Join("|", chat));
    }

    // ---------- Summer food festival (month 5: hand in dishes; month 6: the top cooks' rewards) ----------
    static SummerEventUIManager Summer => UnityEngine.Object.FindFirstObjectByType<SummerEventUIManager>(FindObjectsInactive.Include);
    static NPCSummerEventInteraction SummerNpc => UnityEngine.Object.FindFirstObjectByType<NPCSummerEventInteraction>();
    /// <summary>
    /// Inactive texts are included, and only the "Top " lines are kept, in the panel's order.
    /// </summary>
    static string[] SummerTop => Summer.topContent.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).Where(t => t.StartsWith("Top ")).ToArray();

    [Fact]
    public void SummerNpcTakesNewDishesAndShowsTheTopAndMyRank()
    {
        Date(10, 5, year);
        // A rival with one dish this year ranks below the player's two. Its char_name is its
        // username, which is what the top list shows for it.
        string rival = "r" + TestGame.NewId();
        TestGame.Sql("INSERT INTO accounts (username, password, char_name) VALUES (@u, 'x', @u)", rival);
        TestGame.Sql($"INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year) VALUES (@u, 'ComRang', 1, 1, {year})", rival);
        // Two ComRang count as one dish. The player hands in two new dishes (ComRang and CanhChua)
        // and keeps one ComRang, and the carrot seed, which is no dish, stays.
        var p = game.Login(Bag(("ComRang", 2), ("CanhChua", 1), ("HatCaRot", 1)));
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "CanhChua")));

        SummerNpc.Interact();
        Assert.True(Summer.submitPanel.activeInHierarchy);
        Assert.StartsWith("Bạn đang có 2 món ăn", Summer.submitInfoText.text);
        // Before the hand-in the player has no row this year, so no rank.
        Assert.True(GameHost.RunUntil(() => Summer.myRankText.text == "Xếp hạng của bạn: Chưa có hạng"), Summer.myRankText.text);
        GameHost.Frame();
        Summer.submitFoodButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Bạn đã nộp thành công 2 món ăn mới!"), Summer.popupMessageText.text);
        Assert.True(GameHost.RunUntil(() => Summer.myRankText.text == "Xếp hạng của bạn: Top 1 (2 món ăn)"), Summer.myRankText.text);
        Summer.navTopButton.onClick.Invoke();
        Assert.True(Summer.topPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => SummerTop.SequenceEqual(new[] { "Top 1: " + p.playerName.Value, "Top 2: " + rival })), string.Join(",", SummerTop));
        Assert.Equal(2, TestGame.Scalar($"SELECT food_count FROM summer_event_foods WHERE username = @u AND year = {year}", p.accountUsername));
        // One honour point for each dish handed in: 2.
        Honor(p, 2);
        Saved(p, "ComRang", 1);
        Saved(p, "CanhChua", 0);

        // A dish handed in this year counts once; in June nothing is taken.
        PlayerSummerEvent.LocalInstance.CmdSubmitFoods(new[] { "ComRang" });
        // ComRang went in this year already, so nothing new is taken.
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text.StartsWith("Bạn không có món ăn nào mới để nộp")), Summer.popupMessageText.text);
        // June 1 closes the hand-in.
        Date(1, 6, year);
        PlayerSummerEvent.LocalInstance.CmdSubmitFoods(new[] { "ComRang" });
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Chỉ được nộp món ăn vào Tháng 5."), Summer.popupMessageText.text);
        Assert.Equal(2, TestGame.Scalar($"SELECT food_count FROM summer_event_foods WHERE username = @u AND year = {year}", p.accountUsername));
    }

    [Fact]
    public void SummerTopCookClaimsTheRewardOnceInJune()
    {
        Date(3, 6, year);
        var p = game.Login("coins = 100, diamonds = 0");
        // Alone with two dishes this year, the player is top 1.
        TestGame.Sql($"INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year) VALUES (@u, 'ComRang,CanhChua', 2, 1, {year})", p.accountUsername);

        SummerNpc.Interact();
        Assert.True(Summer.rewardPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Summer.rewardInfoText.text == "Bạn đạt Top 1! Phần thưởng: 1,000 Xu, 5 Kim Cương, HatCaRot x5"), Summer.rewardInfoText.text);
        Assert.True(Summer.claimRewardButton.interactable);
        GameHost.Frame();
        Summer.claimRewardButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Bạn đã nhận thành công phần thưởng Top 1!"), Summer.popupMessageText.text);
        Assert.True(GameHost.RunUntil(() => Summer.rewardInfoText.text == "Bạn đã nhận phần thưởng Lễ Hội rồi!"), Summer.rewardInfoText.text);
        // 100 + the 1,000 coins of the top 1 reward.
        Assert.Equal(1100, p.coins.Value);
        Assert.Equal(5, p.diamonds.Value);
        Saved(p, "HatCaRot", 5);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 1100));
        Assert.Equal(1, TestGame.Scalar($"SELECT reward_claimed FROM summer_event_foods WHERE username = @u AND year = {year}", p.accountUsername));

        // Claimed once only; and not in May.
        PlayerSummerEvent.LocalInstance.CmdClaimReward();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Bạn đã nhận phần thưởng này rồi!"), Summer.popupMessageText.text);
        // The May refusal comes before the already-claimed one, so the month is checked first;
        // coins stay at 1,100.
        Date(3, 5, year);
        PlayerSummerEvent.LocalInstance.CmdClaimReward();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Chỉ được nhận phần thưởng vào Tháng 6."), Summer.popupMessageText.text);
        Assert.Equal(1100, p.coins.Value);
    }

    // ---------- Autumn fishing festival (July-August traps, September 1-15 hand-in, 16-30 rewards) ----------
    static AutumnEventUIManager Autumn => UnityEngine.Object.FindFirstObjectByType<AutumnEventUIManager>(FindObjectsInactive.Include);
    static NPC_AutumnEvent AutumnNpc => UnityEngine.Object.FindFirstObjectByType<NPC_AutumnEvent>();

    [Fact]
    public void AutumnNpcSellsNormalTrapsForCoinsAndVipTrapsForDiamonds()
    {
        Date(5, 7, year);
        // The 600 coins buy ten 50-coin traps with 100 left. The 5 diamonds do not cover ten VIP
        // traps at 2 each (20), but they buy one, leaving 3.
        var p = game.Login("coins = 600, diamonds = 5");
        AutumnNpc.Interact();
        Assert.True(Autumn.shopPanel.activeInHierarchy);
        Assert.Equal("Mua BayCa (Giá: 50 Xu)", Autumn.shopNormalTrapText.text);
        GameHost.Frame();
        Autumn.buyNormal10Btn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Mua thành công 10x BayCa!"), Autumn.popupMessageText.text);
        Assert.Equal(100, p.coins.Value);
        Autumn.buyVip10Btn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Không đủ Kim Cương! Cần 20."), Autumn.popupMessageText.text);
        Autumn.buyVipTrapBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Mua thành công 1x BayCaVIP!"), Autumn.popupMessageText.text);
        Assert.Equal(3, p.diamonds.Value);
        Saved(p, "BayCa", 10);
        Saved(p, "BayCaVIP", 1);
        // coins × 100 + diamonds checks both columns in one query: 100 × 100 + 3 = 10003. This
        // holds only while diamonds stay below 100.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins * 100 + diamonds FROM accounts WHERE username = @u", p.accountUsername) == 10003));

        // September: the trap shop is closed.
        Date(1, 9, year);
        // Called straight on the server, so the month check is what refuses it.
        PlayerAutumnEvent.LocalInstance.CmdBuyTrap(false, 1);
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Chỉ có thể mua bẫy vào tháng 7 và 8!"), Autumn.popupMessageText.text);
        Assert.Equal(100, p.coins.Value);
    }

    [Fact]
    public void AutumnFishGivePointsThenTheTopClaimsItsRewardOnce()
    {
        Date(3, 9, year);
        var p = game.Login(Bag(("CaChepThu", 2), ("CaRoThu", 1)) + ", coins = 0, diamonds = 0, huong_dan = 1000");   // past the newcomers' tutorial, which would close the panel
        // Fish points take the year and month, so the expected sum is asked of GetFishPoint for
        // September of this year: 2 carp plus 1 of the other fish.
        int expected = 2 * AutumnEventCore.GetFishPoint("CaChepThu", year, 9) + AutumnEventCore.GetFishPoint("CaRoThu", year, 9);
        string rival = "r" + TestGame.NewId();
        TestGame.Sql("INSERT INTO accounts (username, password, char_name) VALUES (@u, 'x', @u)", rival);
        // The rival's 5 points put it second in the top list below.
        TestGame.Sql($"INSERT INTO autumn_event_points (username, points, last_year_participated) VALUES (@u, 5, {year})", rival);
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "CaRoThu")));

        AutumnNpc.Interact();
        Assert.True(Autumn.submitPanel.activeInHierarchy);
        // 2 + 1 fish.
        Assert.Equal("Bạn đang có 3 con cá trong balo. Bấm NỘP để đổi lấy điểm!", Autumn.submitInfoText.text);
        GameHost.Frame();
        Autumn.submitAllFishBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == $"Nộp cá thành công! Bạn nhận được {expected} điểm Mùa Thu."), Autumn.popupMessageText.text);
        Assert.Equal(expected, TestGame.Scalar($"SELECT points FROM autumn_event_points WHERE username = @u AND last_year_participated = {year}", p.accountUsername));
        Honor(p, expected);
        Saved(p, "CaChepThu", 0);
        Saved(p, "CaRoThu", 0);

        // From the 16th: the top 10, my rank and my reward.
        Date(16, 9, year);
        AutumnNpc.Interact();
        Assert.True(Autumn.rewardPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Autumn.myRankText.text == $"Xếp hạng của bạn: Top 1 ({expected} điểm)"), Autumn.myRankText.text);
        Assert.True(GameHost.RunUntil(() => Autumn.topContent.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).Where(t => t.StartsWith("Top ")).SequenceEqual(
            new[] { $"Top 1: {p.playerName.Value} - {expected} Điểm", $"Top 2: {rival} - 5 Điểm" })));
        Assert.Equal("Bạn đạt Top 1! Phần thưởng: 2000 Xu, 10 KC", Autumn.rewardInfoText.text);
        GameHost.Frame();
        Autumn.claimRewardBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.rewardInfoText.text == "Bạn đã nhận quà rồi!"), Autumn.rewardInfoText.text);
        Assert.Equal("Đã nhận quà thành công!", Autumn.popupMessageText.text);
        // Coins and diamonds started at 0, so these are the whole reward. The 3 VIP traps come
        // with it too, though the reward text names only coins and diamonds.
        Assert.Equal(2000, p.coins.Value);
        Assert.Equal(10, p.diamonds.Value);
        Saved(p, "BayCaVIP", 3);
        Assert.Equal(1, TestGame.Scalar($"SELECT reward_claimed FROM autumn_event_points WHERE username = @u AND last_year_participated = {year}", p.accountUsername));

        // Once only; the fish hand-in is closed now.
        PlayerAutumnEvent.LocalInstance.CmdClaimReward();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Bạn đã nhận phần thưởng rồi!"), Autumn.popupMessageText.text);
        PlayerAutumnEvent.LocalInstance.CmdSubmitFish(new[] { "CaChepThu" }, new[] { 1 });
        // From the 16th the fish hand-in is closed.
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Chưa đến thời gian nộp cá (Từ ngày 1-15 Tháng 9)."), Autumn.popupMessageText.text);
        Assert.Equal(2000, p.coins.Value);
    }

    [Fact]
    public void AutumnTopWhoClaimedLastYearClaimsAgainAfterANewYearsFish()
    {
        Date(3, 9, year);
        var p = game.Login(Bag(("CaChepThu", 1)) + ", coins = 0, diamonds = 0, huong_dan = 1000");
        // This is last year's row, already claimed. This year's fish must move the row to this
        // year, so that its claimed flag no longer blocks the claim below.
        TestGame.Sql($"INSERT INTO autumn_event_points (username, points, last_year_participated, reward_claimed) VALUES (@u, 50, {year - 1}, TRUE)", p.accountUsername);
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "CaChepThu")));

        AutumnNpc.Interact();
        GameHost.Frame();
        Autumn.submitAllFishBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text.StartsWith("Nộp cá thành công!")), Autumn.popupMessageText.text);

        // This year's reward is still to take.
        Date(16, 9, year);
        AutumnNpc.Interact();
        Assert.True(GameHost.RunUntil(() => Autumn.rewardInfoText.text == "Bạn đạt Top 1! Phần thưởng: 2000 Xu, 10 KC"), Autumn.rewardInfoText.text);
        GameHost.Frame();
        Autumn.claimRewardBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Đã nhận quà thành công!"), Autumn.popupMessageText.text);
        Assert.Equal(2000, p.coins.Value);
        // The row now carries this year and is marked claimed again.
        Assert.Equal(1, TestGame.Scalar($"SELECT reward_claimed FROM autumn_event_points WHERE username = @u AND last_year_participated = {year}", p.accountUsername));
    }

    // ---------- Winter (season "Đông": the asked gift box on days 1-24, the shop on days 25-30) ----------
    static WinterShopUIManager Winter => WinterShopUIManager.Instance;
    static NPC_WinterEvent WinterNpc => UnityEngine.Object.FindFirstObjectByType<NPC_WinterEvent>();
    // The player walks up to the NPC.
    static void NextTo(PlayerStats p, Component npc) => p.transform.position = npc.transform.position + Vector3.right;

    [Fact]
    public void WinterNpcTakesTheAskedGiftBoxForWinterPoints()
    {
        Date(5, 11, year);
        var p = game.Login(Bag(("HopQuaNoel", 2), ("Hop_Qua", 1)));
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "HopQuaNoel")));
        NextTo(p, WinterNpc);
        WinterNpc.Interact();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn đã nộp hộp quà và nhận được")), string.Join(" | ", notices));
        long points = Points("winter_event_points", p);
        // A box gives from 1 to 10 points, so the row is read and the notice and panel are checked
        // against it.
        Assert.InRange(points, 1, 10);
        Assert.Contains($"nhận được {points} Điểm Mùa Đông!", notices.Last(n => n.Contains("Bạn đã nộp hộp quà")));
        Assert.Equal("Điểm Mùa Đông: " + points, Winter.myPointsText.text);
        Honor(p, points);
        // One box of the two is taken.
        Saved(p, "HopQuaNoel", 1);

        // Only the asked box; nothing out of winter.
        PlayerWinterEvent.LocalInstance.CmdSubmitGiftBoxServerRpc("Hop_Qua");
        // Hop_Qua is not the asked box, so it is refused.
        Notice("Ông già Noel chỉ nhận HopQuaNoel thôi!");
        // March is outside winter: refused, and neither box nor points change.
        Date(5, 3, year);
        PlayerWinterEvent.LocalInstance.CmdSubmitGiftBoxServerRpc("HopQuaNoel");
        Notice("Sự kiện chỉ diễn ra vào Mùa Đông!");
        Saved(p, "Hop_Qua", 1);
        Saved(p, "HopQuaNoel", 1);
        Assert.Equal(points, Points("winter_event_points", p));
    }

    [Fact]
    public void WinterShopShowsMyPointsAndSellsForThem()
    {
        Date(26, 12, year);
        var p = game.Login();
        TestGame.Sql($"INSERT INTO winter_event_points (username, points, last_year_participated) VALUES (@u, 500, {year})", p.accountUsername);
        // The month's price comes from base 100 for December of this year, so it is asked of
        // GiaThangNay rather than written down.
        int price = WinterEventCore.GiaThangNay("HatCaRot", 100, year, 12);
        NextTo(p, WinterNpc);
        WinterNpc.Interact();
        Assert.True(Winter.shopPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Winter.myPointsText.text == "Điểm Mùa Đông: 500"), Winter.myPointsText.text);
        // Rows are found by the names of their children NameText, CostText and BuyBtn. Renaming
        // them breaks these lookups.
        var row = Winter.itemsContainer.Cast<Transform>().Single(t => t.Find("NameText").GetComponent<TMPro.TextMeshProUGUI>().text == "HatCaRot");
        Assert.Equal(price.ToString(), row.Find("CostText").GetComponent<TMPro.TextMeshProUGUI>().text);
        row.Find("BuyBtn").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Notice("Đổi thành công HatCaRot!");
        // The panel's points drop by exactly the price: 500 − price.
        Assert.Equal("Điểm Mùa Đông: " + (500 - price), Winter.myPointsText.text);
        Assert.Equal(500 - price, Points("winter_event_points", p));
        Saved(p, "HatCaRot", 1);

        // Too few points for the dear row: the server refuses too.
        PlayerWinterEvent.LocalInstance.CmdBuyWinterShopItem("HatBi");
        // The command was sent past the button, so this refusal comes from the server's own check.
        Notice("Không đủ điểm Mùa Đông!");
        Assert.Equal(500 - price, Points("winter_event_points", p));
        Assert.Equal(0, Count(p, "HatBi"));
    }

    /// <summary>
    /// Only spawned bosses count; an object that exists but is not spawned is not taken for a boss.
    /// </summary>
    static int Bosses => UnityEngine.Object.FindObjectsByType<WinterBossAI>(FindObjectsSortMode.None).Count(b => b.IsSpawned);

    [Fact]
    public void WinterBossComesOnceADayAtItsHourAndGoesAfterDay24()
    {
        game.Login();
        // The clock goes to 01:00 and then to 03:00 a few frames later. The test then waits until
        // the day's spawn hour reads 8 or more; at 03:00 that hour has not come, so no boss is out
        // yet.
        global::TimeManager.Instance.AdminSetTime(3, 11, year, 1, 0);
        GameHost.Frame(3);
        global::TimeManager.Instance.AdminSetTime(3, 11, year, 3, 0);
        Assert.True(GameHost.RunUntil(() => WinterBossManager.Instance.GetCurrentDaySpawnHour() >= 8f));
        // One past the whole part of the spawn hour puts the clock after it: a spawn hour of 9.5
        // gives 10:00.
        int hour = (int)WinterBossManager.Instance.GetCurrentDaySpawnHour() + 1;
        Assert.Equal(0, Bosses);
        global::TimeManager.Instance.AdminSetTime(3, 11, year, hour, 0);
        Assert.True(GameHost.RunUntil(() => Bosses == 1), "the boss appears at " + hour);
        Assert.True(GameHost.RunUntil(() => chat.Contains("Nguyệt Cốt Ma Long đã xuất hiện! Hãy đi tìm nó!")), string.Join("|", chat));
        // Day 25 at the same hour: the boss is gone after day 24.
        global::TimeManager.Instance.AdminSetTime(25, 11, year, hour, 0);
        Assert.True(GameHost.RunUntil(() => Bosses == 0), "the boss goes after day 24");
    }

    [Fact]
    public void OnlyAnAdminSummonsTheWinterBoss()
    {
        Date(5, 3, year);
        var player = game.Login();
        // A non-admin's summon is ignored: no boss and no admin reply.
        player.CmdAdminSummonBoss(2);
        GameHost.Frame(5);
        Assert.Equal(0, Bosses);
        Assert.False(Noticed("[Admin]"));

        // A second client. TestGame.Act makes the commands below come from it.
        var admin = game.Login("is_admin = 1", newClient: true);
        TestGame.Act(admin);
        admin.CmdAdminSummonBoss(2);
        Notice("[Admin] Đã gọi Boss Mùa Đông. Tự biến mất sau 10 phút thực.");
        Assert.True(GameHost.RunUntil(() => Bosses == 1));
        Assert.True(GameHost.RunUntil(() => chat.Contains("Nguyệt Cốt Ma Long đã xuất hiện! Hãy đi tìm nó!")), string.Join("|", chat));
    }

    [Fact]
    public void WinterBossThrowsFireOrbsThenGiftBoxesThatStunTheNearbyEachGameHour()
    {
        Date(4, 11, year);
        var admin = game.Login("is_admin = 1");
        admin.CmdAdminSummonBoss(2);
        Assert.True(GameHost.RunUntil(() => Bosses == 1));
        var boss = UnityEngine.Object.FindFirstObjectByType<WinterBossAI>();
        // Both the transform and the Rigidbody2D are moved, so the next physics step leaves the
        // admin beside the boss.
        admin.transform.position = boss.transform.position + Vector3.right;
        admin.GetComponent<Rigidbody2D>().position = admin.transform.position;

        // On appearing: fire orbs that leave burning zones.
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<WinterBossOrb>(FindObjectsSortMode.None).Count(o => o.IsSpawned) >= 3, 5), "fire orbs");
        // The next game hour (at least 20 s later): gift boxes that stun whoever stands near and stay on the ground.
        GameHost.Frame(30 * 21);
        // The boss may have moved during those 21 s, so the admin is put beside it again.
        admin.transform.position = boss.transform.position + Vector3.right;
        // The next game hour starts the gift-box throw.
        global::TimeManager.Instance.AdminSetTime(4, 11, year, global::TimeManager.Instance.currentHour.Value + 1, 0);
        Assert.True(GameHost.RunUntil(() => !admin.GetComponent<PlayerController>().enabled, 5), "stunned");
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<DroppedItem>(FindObjectsSortMode.None).Count(d => d.IsSpawned && d.itemData.Value?.itemName == "HopQuaNoel") >= 4, 5), "gift boxes");
    }

    // ---------- Yearly honour: the season tabs (the board's scene objects and last year's reward: the quests area) ----------
    static YearlyHonorUIManager Honour => YearlyHonorUIManager.Instance;

    [Fact]
    public void YearlyHonourSendsTheSeasonAndYearTops()
    {
        Date(5, 4, year);
        var p = game.Login();
        string rival = "r" + TestGame.NewId();
        TestGame.Sql("INSERT INTO accounts (username, password, char_name) VALUES (@u, 'x', @u)", rival);
        TestGame.Sql($"INSERT INTO spring_event_points (username, points, last_year_participated) VALUES (@u, 100, {year})", rival);
        TestGame.Sql($"INSERT INTO spring_event_points (username, points, last_year_participated) VALUES (@u, 300, {year})", p.accountUsername);
        TestGame.Sql($"INSERT INTO winter_event_points (username, points, last_year_participated) VALUES (@u, 7, {year})", p.accountUsername);

        // Tab 0 is spring, 3 is winter and 4 is the whole year, as the tops checked below show.
        YearlyHonorManager.Instance.RequestTopDataServerRpc(0);
        Assert.True(GameHost.RunUntil(() => Honour.springTop.Count == 2), "spring top");
        // 300 points rank first and the rival's 100 second, both of this year.
        Assert.Equal(new[] { (p.accountUsername, p.playerName.Value, 300, 1), (rival, rival, 100, 2) }, Honour.springTop.Select(t => (t.username, t.charName, t.points, t.rank)));
        YearlyHonorManager.Instance.RequestTopDataServerRpc(3);
        Assert.True(GameHost.RunUntil(() => Honour.winterTop.Count == 1), "winter top");
        Assert.Equal((p.accountUsername, 7, 1), (Honour.winterTop[0].username, Honour.winterTop[0].points, Honour.winterTop[0].rank));
        YearlyHonorManager.Instance.RequestTopDataServerRpc(4);
        // The yearly table must be for this test's year, set by Date above.
        Assert.True(GameHost.RunUntil(() => Honour.displayedYear == year && Honour.yearlyTop.Count > 0), "yearly top");
    }

    // ---------- Festivals (started by an admin; one at a time, they share the NPC's spot) ----------
    static long TetRunning => TestGame.Scalar("SELECT trang_thai FROM su_kien WHERE ma = 'tet'");
    // The server's throttle on festival commands (1 s of the game's clock between two).
    static void Wait() => GameHost.Frame(35);

    [Fact]
    public void AdminStartsTetWhichBlocksOtherFestivalsAndGivesTheDailyLocThenEndsIt()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdSkAdmin(4, 0, "HUY");   // a round left running by an earlier run is cancelled first
        Wait();
        var player = game.Login(newClient: true);
        TestGame.Act(player);
        // A plain player's start is ignored.
        player.CmdSkAdmin(1, 3, "");
        Wait();
        Assert.NotEqual(1, TetRunning);

        TestGame.Act(admin);
        admin.CmdSkAdmin(1, 3, "");
        Notice("Đã BẬT sự kiện Tết 3 ngày.");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Tết đến rồi! Ông Đồ đã về"))), string.Join("|", chat));
        Assert.Equal(1, TetRunning);
        Assert.True(GameHost.RunUntil(() => SuKienTetClient.DangChay), "the client sees Tết running");
        Wait();
        // Command 0 reports what is running and how long is left.
        admin.CmdSkAdmin(0, 0, "");
        Notice("sự kiện Tết lệnh 0: Tết · còn ");
        Wait();
        // Halloween is refused while Tết runs, since the festivals share the NPC's spot.
        admin.CmdHwAdmin(1, 3);
        Notice("Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.");

        // The daily lộc at the apricot tree: once a day.
        TestGame.Act(player);
        // The first pick of the day gives one envelope.
        player.CmdSkHaiLoc();
        Notice("Hái lộc đầu xuân: +1 TET_li_xi_vang!");
        Saved(player, "TET_li_xi_vang", 1);
        Wait();
        player.CmdSkHaiLoc();
        Notice("Hôm nay bạn đã hái lộc rồi, mai quay lại nhé!");
        Wait();
        player.CmdSkXin(true);   // Ông Đồ's panel asks for the player's lộc
        Assert.True(GameHost.RunUntil(() => SuKienTetClient.DaHai), "the panel shows today's lộc picked");

        TestGame.Act(admin);
        Wait();
        admin.CmdSkAdmin(3, 0, "");
        Notice("Đã KẾT THÚC sự kiện Tết");
        Assert.Equal(0, TetRunning);
        // Ending Tết takes its envelope out of the bag.
        Saved(player, "TET_li_xi_vang", 0);
        TestGame.Act(player);
        Wait();
        player.CmdSkHaiLoc();
        // After the end the tree gives nothing.
        Notice("Sự kiện Tết chưa diễn ra hoặc đã kết thúc.");
    }

    static long HalloweenRunning => TestGame.Scalar("SELECT trang_thai FROM su_kien WHERE ma = 'halloween'");

    [Fact]
    public void AdminStartsHalloweenPossessesAPlayerNowThenEndsIt()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdHwAdmin(3, 0);   // a round left running by an earlier run is closed first
        Wait();
        var player = game.Login(newClient: true);
        TestGame.Act(player);
        player.CmdHwAdmin(1, 3);
        Wait();
        Assert.NotEqual(1, HalloweenRunning);

        TestGame.Act(admin);
        admin.CmdHwAdmin(1, 3);
        Notice("sự kiện Halloween lệnh 1: Đã BẬT sự kiện Halloween 3 ngày.");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Halloween tới rồi! Bà Phù Thủy đã ghé"))), string.Join("|", chat));
        Assert.Equal(1, HalloweenRunning);
        Wait();
        admin.CmdSkAdmin(1, 3, "");
        Notice("Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.");

        // Possess one now: one of the two players wears the pumpkin head.
        Wait();
        admin.CmdHwAdmin(4, 1);
        Notice("sự kiện Halloween lệnh 4: Đã ám 1 người.");
        // Exactly one of the two players wears the pumpkin head.
        Assert.True(GameHost.RunUntil(() => admin.hwBiNgo.Value ^ player.hwBiNgo.Value), "one pumpkin head");
        TestGame.Act(player);
        player.CmdHwXin(true);
        Assert.True(GameHost.RunUntil(() => HalloweenClient.DangChay), "the panel's state");

        EndHalloween(admin);
        Assert.Equal(0, HalloweenRunning);
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Halloween đã khép lại"))), string.Join("|", chat));
        Assert.True(GameHost.RunUntil(() => !admin.hwBiNgo.Value && !player.hwBiNgo.Value), "the pumpkin heads go");
    }

    static long Running(string ma) => TestGame.Scalar("SELECT trang_thai FROM su_kien WHERE ma = @u", ma);

    [Fact]
    public void AdminStartsTrungThuReleasesRabbitsThenEndsIt()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdTtAdmin(3, 0);   // a round left running by an earlier run is closed first
        Wait();
        var player = game.Login(newClient: true);
        TestGame.Act(player);
        player.CmdTtAdmin(1, 3);
        Wait();
        Assert.NotEqual(1, Running("trungthu"));

        TestGame.Act(admin);
        admin.CmdTtAdmin(1, 3);
        Notice("sự kiện Trung Thu lệnh 1: Đã BẬT sự kiện Trung Thu 3 ngày.");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Trung Thu đã về! Chị Hằng xuống"))), string.Join("|", chat));
        Assert.Equal(1, Running("trungthu"));
        Assert.True(GameHost.RunUntil(() => TrungThuClient.DangChay), "the client's state");
        Wait();
        admin.CmdGsAdmin(1, 3);
        Notice("Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.");
        Wait();
        admin.CmdTtAdmin(4, 2);
        // Only the start of the notice is matched; the number released is not checked.
        Notice("sự kiện Trung Thu lệnh 4: Đã thả ");

        Wait();
        admin.CmdTtAdmin(3, 0);
        Notice("Đã KẾT THÚC sự kiện Trung Thu");
        Assert.Equal(0, Running("trungthu"));
        Assert.True(GameHost.RunUntil(() => !TrungThuClient.DangChay), "the client's state");
    }

    [Fact]
    public void AdminStartsGiangSinhWhichBlocksOtherFestivalsThenEndsIt()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdGsAdmin(3, 0);
        Wait();
        var player = game.Login(newClient: true);
        TestGame.Act(player);
        player.CmdGsAdmin(1, 3);
        Wait();
        Assert.NotEqual(1, Running("giangsinh"));

        TestGame.Act(admin);
        admin.CmdGsAdmin(1, 3);
        Notice("sự kiện Giáng Sinh lệnh 1: Đã BẬT sự kiện Giáng Sinh 3 ngày.");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Giáng Sinh an lành! Ông Già Noel đã tới"))), string.Join("|", chat));
        Assert.Equal(1, Running("giangsinh"));
        Assert.True(GameHost.RunUntil(() => GiangSinhClient.DangChay), "the client's state");
        Wait();
        admin.CmdTtAdmin(1, 3);
        Notice("Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.");

        Wait();
        admin.CmdGsAdmin(3, 0);
        Notice("Đã KẾT THÚC sự kiện Giáng Sinh.");
        Assert.Equal(0, Running("giangsinh"));
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Giáng Sinh đã khép lại"))), string.Join("|", chat));
    }
    // The box reveal shown on the client, played to its end (the bag's updates are held while it plays).
    static void Revealed() =>
        Assert.True(GameHost.RunUntil(() => MoBanhTetFx.DangChay, 5) && GameHost.RunUntil(() => !MoBanhTetFx.DangChay, 40), "the box reveal");

    // A player's festival row (the latest round) as the game saved it.
    static long Row(string ma, string col, PlayerStats p) =>
        TestGame.Scalar("SELECT " + col + " FROM su_kien_nguoi WHERE ma = '" + ma + "' AND username = @u ORDER BY dot DESC LIMIT 1", p.accountUsername);
    /// <summary>
    /// Waits up to 5 s for the saved value and reports the last value read. Row puts ma into the
    /// SQL text as it stands, so only fixed codes are passed; the highest dot is the latest round.
    /// </summary>
    static void RowIs(string ma, string col, PlayerStats p, long v) => Assert.True(GameHost.RunUntil(() => Row(ma, col, p) == v, 5), col + " " + Row(ma, col, p));

    // Tết started by an admin (a round an earlier run left is cancelled first); the player then acts on its own client.
    PlayerStats StartTet()
    {
        // The admin logs in first; every other player of these tests comes on a new client.
        var admin = game.Login("is_admin = 1");
        admin.CmdSkAdmin(4, 0, "HUY");
        Wait();
        admin.CmdSkAdmin(1, 3, "");
        Notice("Đã BẬT sự kiện Tết 3 ngày.");
        return admin;
    }
    void CancelTet(PlayerStats admin)
    {
        TestGame.Act(admin);
        Wait();
        admin.CmdSkAdmin(4, 0, "HUY");
        Assert.True(GameHost.RunUntil(() => TetRunning == 0), "Tết cancelled");
    }

    [Fact]
    public void TetCakesAreWrappedGivenToOngDoForPointsAndTraded()
    {
        var admin = StartTet();
        Wait();
        admin.CmdSkAdmin(2, 1, "");
        Notice("sự kiện Tết lệnh 2: Đã gia hạn 1 ngày.");
        // The bag holds rice 12, leaves 10, beans 5 and pork 5, plus 10 diamonds. Five cakes use
        // up all the leaves and diamonds: one cake takes 2 leaves, 1 bean, 1 pork and 2 diamonds,
        // exactly the shortfall the later notice lists for one cake. Rice is not in that
        // shortfall, so 12 covers five cakes.
        var p = game.Login("diamonds = 10, " + Bag(("TET_gao_nep", 12), ("TET_la_dong", 10), ("TET_dau_xanh", 5), ("TET_thit_heo", 5)), newClient: true);
        TestGame.Act(p);
        p.CmdSkGoi(0, 5);
        Notice("Đã gói 5 TET_banh_chung!");
        Saved(p, "TET_banh_chung", 5);
        Saved(p, "TET_la_dong", 0);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 0, 5), "diamonds paid");
        Wait();
        p.CmdSkGoi(0, 1);
        Notice("Thiếu 2 TET_la_dong, 1 TET_dau_xanh, 1 TET_thit_heo, 2 Kim Cương để gói 1 TET_banh_chung.");

        Wait();
        p.CmdSkGop(0, 5);
        // 10 points a cake: 5 cakes give 50.
        Notice("Đã góp 5 TET_banh_chung: +50 điểm (đang có 50).");
        RowIs("tet", "diem", p, 50);
        Saved(p, "TET_banh_chung", 0);
        Wait();
        p.CmdSkDoi(3, 2);   // the counter's 4th row: 50 points each, so one is traded
        Notice("Đã đổi 1 ST_khung_cau_doi (-50 điểm, còn 0).");
        RowIs("tet", "diem", p, 0);
        Saved(p, "ST_khung_cau_doi", 1);
        Wait();
        p.CmdSkDoi(3, 1);
        Notice("Chưa đủ điểm: cần 50, đang có 0.");
        CancelTet(admin);
    }

    [Fact]
    public void TetLiXiIsHungOnTheApricotTreeAndOpened()
    {
        var admin = StartTet();
        var p = game.Login(Bag(("TET_li_xi_vang", 3)), newClient: true);
        TestGame.Act(p);
        // Two envelopes are hung at 5 lộc each, 10 in all, and one is left in the bag.
        p.CmdSkTreo(1, 2);
        Notice("Đã treo 2 TET_li_xi_vang lên cây mai: +10 lộc (tổng 10).");
        RowIs("tet", "loc", p, 10);
        Assert.True(GameHost.RunUntil(() => SuKienTetClient.Loc == 10 && SuKienTetClient.TongLoc == 10), "the panel's lộc and the village's total");
        Saved(p, "TET_li_xi_vang", 1);

        // The last one opened: coins or diamonds.
        long before = p.coins.Value + p.diamonds.Value;
        Wait();
        p.CmdSkMo(0, "TET_li_xi_vang", 1);
        Revealed();
        Saved(p, "TET_li_xi_vang", 0);
        // Coins and diamonds are summed, since the prize may be either.
        Assert.True(GameHost.RunUntil(() => p.coins.Value + p.diamonds.Value > before, 5), "a prize");
        Wait();
        p.CmdSkTreo(1, 1);
        // The last envelope was opened, so none is left to hang.
        Notice("Bạn không có TET_li_xi_vang.");
        CancelTet(admin);
    }
    [Fact]
    public void FlowerDayBouquetIsWrappedFromTheBagsFlowersThenWithersAtTheEnd()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdHoaAdmin(3, 0, 0);   // a day left running by an earlier run is closed first
        Wait();
        admin.CmdHoaAdmin(1, 1, 3);
        Notice("sự kiện Hoa lệnh 1: Đã BẬT sự kiện Quốc Tế Phụ Nữ 8/3 3 ngày.");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Cô Bán Hoa đã về"))), string.Join("|", chat));

        // One bouquet takes 10 flowers and 10,000 coins. The 12 flowers leave 2 and the 15,000
        // coins leave 5,000, so the second try is 8 flowers short.
        var p = game.Login("coins = 15000, " + Bag(("Hoa_Hong", 6), ("Hoa_Tulip", 6)), newClient: true);
        TestGame.Act(p);
        p.CmdHoaGoi(0, 1);
        Notice("Đã gói 1 BOHOA_hong (dùng ");
        Saved(p, "BOHOA_hong", 1);
        Assert.Equal(2, Count(p, "Hoa_Hong") + Count(p, "Hoa_Tulip"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 5000, 5), "coins paid");
        Wait();
        p.CmdHoaGoi(0, 1);
        Notice("Thiếu 8 bông hoa, ");

        TestGame.Act(admin);
        Wait();
        admin.CmdHoaAdmin(3, 0, 0);
        Notice("Đã KẾT THÚC sự kiện Hoa.");
        // Ending the day withers the bouquet that was never given.
        Notice("Sự kiện Hoa đã kết thúc: bó hoa chưa tặng đã héo mất.");
        Saved(p, "BOHOA_hong", 0);
    }
    // A festival started by an admin through its admin call (a round an earlier run left is closed first), and ended by him
    // (`ten` then the end of its notice).
    PlayerStats Start(Action<PlayerStats, int, int> lenh, string ten, PlayerStats admin = null)
    {
        admin ??= game.Login("is_admin = 1");
        TestGame.Act(admin);
        // Each admin call is spaced by Wait, since the throttle refuses a second festival command
        // within 1 s.
        Wait();
        lenh(admin, 3, 0);
        Wait();
        lenh(admin, 1, 3);
        Notice("Đã BẬT sự kiện " + ten + " 3 ngày.");
        Wait();
        return admin;
    }
    void End(PlayerStats admin, Action<PlayerStats, int, int> lenh, string ten)
    {
        TestGame.Act(admin);
        Wait();
        lenh(admin, 3, 0);
        // Only the start of the end notice is matched: "ten" followed by the rest of it.
        Notice("Đã KẾT THÚC sự kiện " + ten);
    }
    PlayerStats StartGioTo() => Start((a, l, n) => a.CmdGtAdmin(l, n), "Giỗ Tổ");
    void EndGioTo(PlayerStats admin) => End(admin, (a, l, n) => a.CmdGtAdmin(l, n), "Giỗ Tổ");
    PlayerStats StartHalloween() => Start((a, l, n) => a.CmdHwAdmin(l, n), "Halloween");
    void EndHalloween(PlayerStats admin) => End(admin, (a, l, n) => a.CmdHwAdmin(l, n), "Halloween");
    PlayerStats StartCuaKenh(PlayerStats admin = null) => Start((a, l, n) => a.CmdCkAdmin(l, n), "Cua Kềnh", admin);
    void EndCuaKenh(PlayerStats admin) => End(admin, (a, l, n) => a.CmdCkAdmin(l, n), "Cua Kềnh");
    PlayerStats StartGiangSinh() => Start((a, l, n) => a.CmdGsAdmin(l, n), "Giáng Sinh");
    /// <summary>
    /// Giáng Sinh's end notice has a full stop right after the name.
    /// </summary>
    void EndGiangSinh(PlayerStats admin) => End(admin, (a, l, n) => a.CmdGsAdmin(l, n), "Giáng Sinh.");
    PlayerStats StartTrungThu() => Start((a, l, n) => a.CmdTtAdmin(l, n), "Trung Thu");
    void EndTrungThu(PlayerStats admin) => End(admin, (a, l, n) => a.CmdTtAdmin(l, n), "Trung Thu");
    PlayerStats StartTraoCo() => Start((a, l, n) => a.CmdTcAdmin(l, n), "Trao Cờ");
    void EndTraoCo(PlayerStats admin) => End(admin, (a, l, n) => a.CmdTcAdmin(l, n), "Trao Cờ");

    [Fact]
    public void GioToPlayerChoosesAFactionOffersItsTributesAndTheEndSettlesTheBattle()
    {
        var admin = StartGioTo();
        var p = game.Login(Bag(("GTO_ngoc_song", 7)), newClient: true);
        TestGame.Act(p);
        // An offering made before choosing a faction is refused.
        p.CmdGtDang(1);
        Notice("Bạn chưa chọn phe");
        Wait();
        p.CmdGtChonPhe(2);
        Notice("Bạn đã theo phe Thủy Tinh!");
        Wait();
        // A faction once chosen stays; the second choice is refused.
        p.CmdGtChonPhe(1);
        Notice("Bạn đã theo phe Thủy Tinh rồi");
        Wait();
        p.CmdGtDang(7);
        Notice("Đã dâng 7 GTO_ngoc_song cho phe Thủy Tinh (hôm nay 7).");
        // Thủy Tinh's offerings count in the gt_thuy row.
        RowIs("gt_thuy", "loc", p, 7);
        Saved(p, "GTO_ngoc_song", 0);
        Wait();
        p.CmdGtXin(true);   // the panel: my faction and today's offering
        Assert.True(GameHost.RunUntil(() => GioToClient.Phe == 2 && GioToClient.HomNay == 7), "the panel");

        // The end settles today's battle: the only faction that offered wins, its givers get chests by mail.
        EndGioTo(admin);
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Phe Thủy Tinh THẮNG"))), string.Join("|", chat));
        // The chests come in mail_data; a missing value reads as empty.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Giỗ Tổ · Trận ngày"), 5), "the chests' mail");
    }

    [Fact]
    public void GioToThuyTinhBuysTrapsDonatesChestsTradesThePointsAndOpensAChest()
    {
        var admin = StartGioTo();
        var p = game.Login("coins = 1000, " + Bag(("GTR_ruong_thang", 3)), newClient: true);
        TestGame.Act(p);
        p.CmdGtChonPhe(2);
        Notice("Bạn đã theo phe Thủy Tinh!");
        Wait();
        // At 200 coins a trap, 1,000 − 2 × 200 = 600, and five more would need 1,000.
        p.CmdGtMuaBay(false, 2);
        Notice("Đã mua 2 BayCa.");
        Saved(p, "BayCa", 2);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 600, 5), "coins paid");
        Wait();
        p.CmdGtMuaBay(false, 5);
        Notice("Không đủ xu! Cần ");
        Wait();
        // 10 points a chest: 2 chests give 20, and one chest stays in the bag.
        p.CmdGtGop(0, 2);
        Notice("Đã góp 2 GTR_ruong_thang: +20 điểm (đang có 20).");
        RowIs("gt_thuy", "diem", p, 20);
        Wait();
        p.CmdGtDoi(6, 3);   // 20 points a piece: one
        Notice("Đã đổi 1 ST_khung_go (-20 điểm, còn 0).");
        Saved(p, "ST_khung_go", 1);
        RowIs("gt_thuy", "diem", p, 0);

        // The chest left is opened.
        Wait();
        // Slot gives the chest's index in the saved bag.
        p.CmdGtMo(Slot(p, "GTR_ruong_thang"), "GTR_ruong_thang", 1);
        Revealed();
        Saved(p, "GTR_ruong_thang", 0);
        EndGioTo(admin);
    }
    [Fact]
    public void GiangSinhSnowballIsTakenNearSantaPointsExchangedAndAStockingOpened()
    {
        var admin = StartGiangSinh();
        // The player's Christmas points of this round, as packing snow would have left them.
        string user = "t" + TestGame.NewId();
        // The row takes the running round's dot from su_kien, so its points belong to this round.
        TestGame.Sql("INSERT INTO su_kien_nguoi (ma, dot, username, diem) SELECT 'giangsinh', dot, @u, 60 FROM su_kien WHERE ma = 'giangsinh'", user);
        var p = game.Login("coins = 60000, " + Bag(("GS_tat_noel", 1)), newClient: true, user: user);
        TestGame.Act(p);

        // Far from the NPC, so the command is refused.
        p.transform.position = new Vector3(40f, 40f, 0f);
        p.CmdGsLayTuyet();
        Notice("Hãy lại gần Ông Già Noel hơn!");
        var npc = SuKienTetConfig.Lay();
        // Every festival NPC stands at viTriGoc + viTriOngDo of the Tết config.
        p.transform.position = npc.viTriGoc + npc.viTriOngDo;
        Wait();
        p.CmdGsLayTuyet();
        Assert.True(GameHost.RunUntil(() => p.gsCamTuyet.Value), "holding a snowball");
        RowIs("gs_ngay", "loc", p, 1);

        Wait();
        // 60 − 50 = 10 points and 60,000 − 50,000 = 10,000 coins.
        p.CmdGsDoi(5, 2);   // 50 points and 50,000 coins a piece: one
        Notice("Đã đổi 1 ST_chan_tuyet (−50 điểm, ");
        Saved(p, "ST_chan_tuyet", 1);
        RowIs("giangsinh", "diem", p, 10);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 10000, 5), "coins paid");
        Wait();
        p.CmdGsXin();   // Santa's panel
        Assert.True(GameHost.RunUntil(() => GiangSinhClient.Diem == 10), "the panel's points");
        Wait();
        p.CmdGsDoi(5, 1);
        Notice("Chưa đủ: cần 50 điểm");

        long kc = p.diamonds.Value;
        Wait();
        p.CmdGsMoTat(0, "GS_tat_noel", 1);
        Revealed();
        Saved(p, "GS_tat_noel", 0);
        Assert.True(GameHost.RunUntil(() => p.diamonds.Value > kc), "the stocking's diamonds");

        EndGiangSinh(admin);
    }
    [Fact]
    public void TrungThuMooncakesAreBakedNearChiHangFromTodaysRecipeAndTurnedIntoPoints()
    {
        var admin = StartTrungThu();
        // Today's ingredients (crops, named by their assets) in the bag under their item names.
        var recipe = TrungThuConfig.Lay().CongThucNgay(TrungThu.Dot, TrungThuConfig.HomNay())[0].Select(r => (ten: ItemData.FindItem(r.ten).itemName, r.so)).ToList();
        // Today's first recipe of this round. The config names crops by asset, and ItemData gives
        // their item names. Three of each means three cakes use everything and a fourth is short.
        var p = game.Login(Bag(recipe.Select(r => (r.ten, r.so * 3)).ToArray()), newClient: true);
        TestGame.Act(p);

        p.transform.position = new Vector3(40f, 40f, 0f);
        p.CmdTtLamBanh(0, 3);
        Notice("Hãy lại gần Chị Hằng hơn!");
        var npc = SuKienTetConfig.Lay();
        p.transform.position = npc.viTriGoc + npc.viTriOngDo;
        Wait();
        p.CmdTtLamBanh(0, 3);
        Notice("Làm được 3 Bánh Trung Thu thơm phức!");
        Saved(p, "TT_banh_trung_thu", 3);
        foreach (var r in recipe) Saved(p, r.ten, 0);
        Wait();
        p.CmdTtLamBanh(0, 1);
        Notice("Chưa đủ nguyên liệu: ");

        Wait();
        p.CmdTtDoiDiem(2);
        // 10 points a cake: 2 cakes give 20, and one cake is left.
        Notice("Đổi 2 bánh lấy 20 điểm (đang có 20).");
        RowIs("trungthu", "diem", p, 20);
        Saved(p, "TT_banh_trung_thu", 1);
        Wait();
        p.CmdTtDoi(3, 1);
        Notice("Chưa đủ điểm: cần 50, đang có 20.");
        Wait();
        p.CmdTtXin(true);   // Chị Hằng's panel
        Assert.True(GameHost.RunUntil(() => TrungThuClient.Diem == 20), "the panel's points");

        // The last cake eaten: its gifts shown.
        Wait();
        p.CmdTtAn(Slot(p, "TT_banh_trung_thu"), "TT_banh_trung_thu", 1);
        Revealed();
        Saved(p, "TT_banh_trung_thu", 0);

        EndTrungThu(admin);
    }
    [Fact]
    public void FestivalItemsLeftAfterTheirFestivalsGoAtLogin()
    {
        // Every festival whose items are in the bag below is closed first, so those items count as
        // left after their festival.
        var admin = game.Login("is_admin = 1");
        admin.CmdSkAdmin(4, 0, "HUY");
        Wait();
        admin.CmdHoaAdmin(3, 0, 0);
        Wait();
        admin.CmdGtAdmin(3, 0);
        Wait();
        admin.CmdCkAdmin(3, 0);
        Wait();
        admin.CmdHwAdmin(3, 0);
        Wait();
        // HatCaRot belongs to no festival and stays.
        var p = game.Login(Bag(("TET_li_xi_vang", 2), ("BOHOA_hong", 1), ("GTO_ngoc_song", 3), ("HE_kem_que", 4), ("HW_bo_bi_ngo", 1), ("HatCaRot", 1)), newClient: true);
        foreach (var item in new[] { "TET_li_xi_vang", "BOHOA_hong", "GTO_ngoc_song", "HE_kem_que", "HW_bo_bi_ngo" }) Saved(p, item, 0);
        Saved(p, "HatCaRot", 1);
        Assert.False(SuKienTetClient.DangChay);
    }

    [Fact]
    public void CuaKenhFreeIceCreamIsClaimedOnceADayEatenToHealAndPointsExchanged()
    {
        var admin = StartCuaKenh();
        // The player's crab points of this round, as feeding and playing with the crab would have left them.
        string user = "t" + TestGame.NewId();
        // 70 crab points for this round.
        TestGame.Sql("INSERT INTO su_kien_nguoi (ma, dot, username, diem) SELECT 'cuakenh', dot, @u, 70 FROM su_kien WHERE ma = 'cuakenh'", user);
        var p = game.Login(newClient: true, user: user);
        TestGame.Act(p);
        var npc = SuKienTetConfig.Lay();
        p.transform.position = npc.viTriGoc + npc.viTriOngDo;
        p.CmdCkNhanKem();
        // The free ice cream is 20 cones, once a day.
        Notice("Nhận 20 Kem Que!");
        Saved(p, "HE_kem_que", 20);
        Wait();
        p.CmdCkNhanKem();
        Notice("Hôm nay bạn nhận kem rồi, mai quay lại nhé!");
        Wait();
        p.CmdCkXin(true);   // the ice-cream lady's panel
        Assert.True(GameHost.RunUntil(() => CuaKenhClient.DaNhanKem && CuaKenhClient.Diem == 70), "the panel");

        // Eaten when hurt: 5 HP a cone, no more than the bar takes.
        p.CurrentHealth = p.maxHealth - 10f;
        Wait();
        // The player is 10 HP below the bar and a cone heals 5 HP, so 2 of the 5 asked are eaten:
        // 20 − 2 = 18 left.
        p.CmdCkAnKem(0, "HE_kem_que", 5);
        Notice("Ăn 2 Kem Que, mát lạnh! +10 máu.");
        Assert.Equal(p.maxHealth, p.CurrentHealth);
        Saved(p, "HE_kem_que", 18);
        Wait();
        p.CmdCkAnKem(0, "HE_kem_que", 1);
        Notice("Máu đang đầy rồi.");

        Wait();
        // 70 − 60 = 10.
        p.CmdCkDoi(7, 2);   // 60 points a piece: one
        Notice("Đã đổi 1 ST_chan_not_nhac (-60 điểm, còn 10).");
        Saved(p, "ST_chan_not_nhac", 1);
        RowIs("cuakenh", "diem", p, 10);

        // The end melts the ice cream left.
        EndCuaKenh(admin);
        Saved(p, "HE_kem_que", 0);
    }
    [Fact]
    public void TraoCoFlagTakenNearCoPhatCoIsGivenToAGuestForAPhongBaoAndTheTopIsMailedAtTheEnd()
    {
        var admin = StartTraoCo();
        Wait();
        admin.CmdTcAdmin(4, 12);
        Notice("Đã thả ");
        var p = game.Login(newClient: true);
        TestGame.Act(p);

        p.transform.position = new Vector3(40f, 40f, 0f);
        p.CmdTcLayCo();
        Notice("Hãy lại gần Cô Phát Cờ hơn!");
        var npc = SuKienTetConfig.Lay();
        var coPhatCo = npc.viTriGoc + npc.viTriOngDo;
        p.transform.position = coPhatCo;
        Wait();
        p.CmdTcLayCo();
        Notice("Đã nhận 1 lá cờ!");
        Assert.True(GameHost.RunUntil(() => p.tcCamCo.Value), "the flag in hand");
        RowIs("traoco", "diem", p, 1);

        // A guest wandering the maps takes the flag and leaves a Phong Bao 30/4.
        var guest = TraoCo.DanhSachKhach.Last(k => k.map == Scenes.First);
        // The guest must be drawn on the clients before the player walks to it.
        Assert.True(GameHost.RunUntil(() => GameObject.Find("KhachTraoCo_" + guest.id) != null), "the guest drawn on the map's clients");
        Go(p, guest.map, guest.p);
        Wait();
        p.CmdTcTrao(guest.id);
        Notice("Trao cờ thành công! +1 Phong Bao 30/4 (đã trao 1 lá).");
        Assert.True(GameHost.RunUntil(() => !p.tcCamCo.Value), "the flag given");
        RowIs("traoco", "loc", p, 1);
        Saved(p, "LE304_phong_bao", 1);
        Wait();
        // A guest given a flag leaves, so the second hand-over is refused.
        p.CmdTcTrao(guest.id);
        Notice("Vị khách này đã rời đi rồi.");
        Wait();
        p.CmdTcXin(true);   // Cô Phát Cờ's panel: my flags given, the top
        Assert.True(GameHost.RunUntil(() => TraoCoClient.SoCo == 1 && TraoCoClient.TopTen.Contains(p.playerName.Value)), "the panel");

        long before = p.coins.Value + p.diamonds.Value;
        Wait();
        p.CmdTcMo(0, "LE304_phong_bao", 1);
        Revealed();
        Saved(p, "LE304_phong_bao", 0);
        Assert.True(GameHost.RunUntil(() => p.coins.Value + p.diamonds.Value > before), "the envelope's coins or diamonds");

        // A new flag in hand when the day ends: taken back; the top giver's prize comes by mail.
        Go(p, Scenes.First, coPhatCo);
        // The guest's map or spot may differ, so the player first goes back to Cô Phát Cờ for the
        // new flag.
        Wait();
        p.CmdTcLayCo();
        Assert.True(GameHost.RunUntil(() => p.tcCamCo.Value), "a new flag");
        EndTraoCo(admin);
        Assert.True(GameHost.RunUntil(() => !p.tcCamCo.Value), "the flag taken back");
        // The top line names the player with one flag given.
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Top trao cờ: 1. " + p.playerName.Value + " (1 lá)"))), string.Join("|", chat));
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Quà Top · Trao Cờ 30/4"), 5), "the top's mail");
    }


    [Fact]
    public void HalloweenCandyAndTheCostumeAreBoughtAtTheWitchThenWornAndEaten()
    {
        var admin = StartHalloween();
        // 10 candies cost 20,000 of the 25,000 coins, leaving 5,000, too few for ten more. The
        // costume costs all 50 diamonds.
        var p = game.Login("coins = 25000, diamonds = 50, " + Bag(("HW_ruong_bi_ngo", 1)), newClient: true);
        TestGame.Act(p);
        var npc = SuKienTetConfig.Lay();
        p.transform.position = npc.viTriGoc + npc.viTriOngDo;
        p.CmdHwMuaKeo(10);
        Notice("Đã mua 10 Kẹo Ma");
        Saved(p, "HW_keo_ma", 10);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 5000, 5), "coins paid");
        Wait();
        p.CmdHwMuaKeo(10);
        Notice("xu để mua 10 Kẹo Ma.");

        Wait();
        p.CmdHwMuaBoDo();
        Notice("Đã mua HW_bo_bi_ngo!");
        Saved(p, "HW_bo_bi_ngo", 1);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 0, 5), "diamonds paid");
        Wait();
        p.CmdHwMuaBoDo();
        Notice("Bạn đã có Bộ Đầu Bí Ngô rồi.");
        Wait();
        p.CmdHwMac(Slot(p, "HW_bo_bi_ngo"), "HW_bo_bi_ngo");
        Notice("Đã đội Bộ Đầu Bí Ngô");
        Assert.True(GameHost.RunUntil(() => p.hwBiNgo.Value), "the pumpkin head on");

        p.CurrentHealth = p.maxHealth - 10f;
        Wait();
        // A candy heals 5 HP, so 2 of the 5 asked cover the 10 missing: 10 − 2 = 8 left.
        p.CmdHwAnKeo(Slot(p, "HW_keo_ma"), "HW_keo_ma", 5);
        Notice("Ăn 2 Kẹo Ma: +10 sức khoẻ.");
        Saved(p, "HW_keo_ma", 8);
        Wait();
        p.CmdHwMo(0, "HW_ruong_bi_ngo", 1);   // the pumpkin chest opened
        Revealed();
        Saved(p, "HW_ruong_bi_ngo", 0);
        EndHalloween(admin);
        Assert.True(GameHost.RunUntil(() => !p.hwBiNgo.Value), "the pumpkin head off at the end");
        Saved(p, "HW_bo_bi_ngo", 0);   // and the costume taken back
    }

    [Fact]
    public void HalloweenCandyGivenToAPlayerInTheCostumeIsTrickedAndItsPointsExchanged()
    {
        var admin = StartHalloween();
        // The wearer's Halloween points of this round, as earlier tricks would have left them.
        string user = "t" + TestGame.NewId();
        // The row starts at 50 points. The trick adds 3 (53) and the exchange takes 50, leaving 3.
        TestGame.Sql("INSERT INTO su_kien_nguoi (ma, dot, username, diem) SELECT 'halloween', dot, @u, 50 FROM su_kien WHERE ma = 'halloween'", user);
        var wearer = game.Login(Bag(("HW_bo_bi_ngo", 1)), newClient: true, user: user);
        TestGame.Act(wearer);
        wearer.CmdHwMac(0, "HW_bo_bi_ngo");
        Assert.True(GameHost.RunUntil(() => wearer.hwBiNgo.Value), "the pumpkin head on");

        var giver = game.Login(Bag(("HW_keo_ma", 1)), newClient: true);
        TestGame.Act(giver);
        // The giver stands on the wearer's spot.
        giver.transform.position = wearer.transform.position;
        // The giver taps the pumpkin-head: the Giải Trừ panel, "Cho 1 Kẹo Ma".
        PlayerLoopStandIn.SendMessage(wearer.gameObject, "OnMouseDown");
        Press(GameObject.Find("BangGiaiTru"), "Cho");
        Notice("Lừa được kẹo của " + giver.playerName.Value + "! +3 điểm");
        Saved(giver, "HW_keo_ma", 0);
        RowIs("halloween", "diem", wearer, 53);
        PlayerLoopStandIn.SendMessage(wearer.gameObject, "OnMouseDown");   // no candy left: nothing to give
        // With no candy left, the panel's Cho button is shown but disabled.
        Assert.Contains(GameObject.Find("BangGiaiTru").GetComponentsInChildren<UnityEngine.UI.Button>(true), b => b.name == "Cho" && !b.interactable);

        TestGame.Act(wearer);
        Wait();
        wearer.CmdHwDoi(3, 1);
        Notice("Đã đổi 1 ST_khung_bi_ngo (−50 điểm, còn 3).");
        Saved(wearer, "ST_khung_bi_ngo", 1);
        RowIs("halloween", "diem", wearer, 3);
        Wait();
        wearer.CmdHwDoi(3, 1);
        Notice("Chưa đủ điểm: cần 50, đang có 3.");
        EndHalloween(admin);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", wearer.accountUsername) ?? "").Contains("Quà Top · Halloween"), 5), "the top's mail");
    }
    // Cua Kềnh started by an admin (a round an earlier run left is closed first) and the crab called out into the City.
    PlayerStats SummonCrab()
    {
        var admin = StartCuaKenh();
        Wait();
        admin.CmdCkAdmin(4, 0);   // in its hours (the real clock's) the crab has come out by itself: the call is then refused
        // Either notice passes, since whether the crab is already out depends on the real clock.
        Assert.True(GameHost.RunUntil(() => Noticed("Đã gọi Cua Kềnh ra") || Noticed("Cua đang ở ngoài rồi")), string.Join(" | ", notices));
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("CUA KỀNH nổi giận bò lên"))), string.Join("|", chat));
        return admin;
    }
    static void ToCity(PlayerStats p, Vector2 at) => Go(p, "City", at);
    // The player walks to a spot of its map, or is taken to another map.
    static void Go(PlayerStats p, string map, Vector2 at)
    {
        // On the same map the player is moved at once. On another map a server teleport is used,
        // awaited until the player is within 0.1 of the spot.
        if (p.gameObject.scene.name == map) { p.transform.position = at; return; }
        p.GetComponent<PlayerTeleport>().ServerTeleportTo(map, at);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == map && Vector2.Distance(p.transform.position, at) < 0.1f), "in " + map);
    }

    [Fact]
    public void CuaKenhCrabPinchesThoseNearbyThenIsFedAndPlayedWith()
    {
        var admin = SummonCrab();
        var p = game.Login(Bag(("HE_kem_que", 10)), newClient: true);
        TestGame.Act(p);
        p.CmdCkChoAn();
        Notice("Lại gần Cua Kềnh hơn nhé!");
        // Beside the crab, the player is pinched for 10 HP within 15 s.
        ToCity(p, CuaKenh.ViTri);
        float hp = p.CurrentHealth;
        Assert.True(GameHost.RunUntil(() => p.CurrentHealth == hp - 10f, 15), "pinched");

        Wait();
        p.CmdCkChoAn();
        // A feed takes 5 ice creams, gives 2 points and takes 10 of the crab's HP.
        Assert.True(GameHost.RunUntil(() => CuaKenhClient.KetQua == 2 && CuaKenhClient.DiemVan == 2), "fed");
        Saved(p, "HE_kem_que", 5);
        RowIs("cuakenh", "diem", p, 2);
        Assert.Equal(CuaKenh.MauMax - 10, CuaKenh.Mau);

        // Rock-paper-scissors: a win gives 3 points and calms the crab, a loss costs HP.
        hp = p.CurrentHealth;
        Wait();
        p.CmdCkOanTuXi(0);
        // Hand 0 is sent. The round may be won, lost or drawn, and a draw checks nothing.
        Assert.True(GameHost.RunUntil(() => CuaKenhClient.TayToi == 0), "the round's result");
        if (CuaKenhClient.KetQua > 0) RowIs("cuakenh", "diem", p, 5);
        if (CuaKenhClient.KetQua < 0) Assert.True(p.CurrentHealth < hp, "a lost round's HP");
        EndCuaKenh(admin);
    }

    [Fact]
    public void CuaKenhCrabFedDownGivesItsChestsAndLeavesBabyCrabsToCatch()
    {
        var admin = SummonCrab();
        // Each feed takes 10 HP off the crab, rounded up, so 95 HP need 10 feeds.
        int feeds = (CuaKenh.Mau + 9) / 10;
        // Two stacks of 99, enough for 5 cones a feed plus those eaten to heal.
        var p = game.Login(Bag(("HE_kem_que", 99), ("HE_kem_que", 99)), newClient: true);
        TestGame.Act(p);
        ToCity(p, CuaKenh.ViTri);
        for (int i = 0; i < feeds; i++)
        {
            Wait();
            if (p.CurrentHealth < 5f) { p.CmdCkAnKem(0, "HE_kem_que", 12); Wait(); }   // each feed costs 3 HP of event stamina: eat to go on
            p.CmdCkChoAn();
        }
        Assert.True(GameHost.RunUntil(() => !CuaKenh.CuaSong), "crab HP " + CuaKenh.Mau + " / " + string.Join(" | ", notices.TakeLast(3)));
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith(p.playerName.Value + " hạ hỏa Cua Kềnh bằng một que kem mát lạnh!"))), string.Join("|", chat));
        Notice("Nhận 1 HE_ruong_cua vì góp sức hạ Cua Kềnh!");
        Saved(p, "HE_ruong_cua", 2);   // the last feed's chest and the one for its share of the calming

        var baby = CuaKenh.DanhSachCuaCon[0];
        int babies = CuaKenh.DanhSachCuaCon.Count;
        Wait();
        // The baby's spot is worked out from its own data and the time since it appeared, so the
        // player stands where it is now.
        p.transform.position = CuaKenh.ViTriCuaCon(baby.goc, baby.hat, Time.unscaledTime - baby.sinh, CuaKenhConfig.Lay().banKinhCuaCon);
        p.CmdCkBatCuaCon(baby.id);
        Notice("Bắt được Cua Con! Nhận ");
        // One baby fewer.
        Assert.Equal(babies - 1, CuaKenh.DanhSachCuaCon.Count);
        Wait();
        p.CmdCkBatCuaCon(baby.id);
        Notice("Cua Con chạy mất rồi!");
        Wait();
        UseFromBag(p, "HE_ruong_cua");   // the chests opened from the bag, all of them
        Press(GameObject.Find("BangAnKeo"), "Nut3");
        Revealed();
        Saved(p, "HE_ruong_cua", 0);
        EndCuaKenh(admin);
    }

    /// <summary>
    /// The index of the item's first stack in the saved bag, or -1 when it has none.
    /// </summary>
    static int Slot(PlayerStats p, string item) =>
        JsonUtility.FromJson<InventorySaveData>(TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername)).items.FindIndex(i => i.itemName == item);

    [Fact]
    public void GiangSinhSnowIsPackedOntoAPileTillItsSnowmanGivesTheNoelBagWhichIsOpened()
    {
        var admin = StartGiangSinh();
        admin.CmdGsAdmin(4, 12);
        Notice("Đã rải ");
        var pile = GiangSinh.DanhSachDong.Last(d => d.map == Scenes.First);
        Assert.True(GameHost.RunUntil(() => GameObject.Find("DongTuyet_" + pile.id) != null), "the pile drawn on the map's clients");
        var p = game.Login(newClient: true);
        TestGame.Act(p);
        Go(p, pile.map, pile.p);
        // With no snowball in hand, the command is refused.
        p.CmdGsDap(pile.id);
        Notice("Bạn chưa cầm tuyết — tới Ông Già Noel lấy 1 cục nhé!");

        var npc = SuKienTetConfig.Lay();
        // pile.can balls finish the snowman, and each needs a trip to Santa and back.
        for (int i = 0; i < pile.can; i++)
        {
            Go(p, Scenes.First, npc.viTriGoc + npc.viTriOngDo);
            Wait();
            p.CmdGsLayTuyet();
            Assert.True(GameHost.RunUntil(() => p.gsCamTuyet.Value), "a snowball in hand");
            Go(p, pile.map, pile.p);
            Wait();
            p.CmdGsDap(pile.id);
            Assert.True(GameHost.RunUntil(() => !p.gsCamTuyet.Value), "the snowball packed on");
        }
        Notice("Bạn đắp cục cuối — NGƯỜI TUYẾT HOÀN THÀNH! +1 Túi Quà Noel");
        Assert.True(pile.xong);
        Saved(p, "GS_tui_qua_noel", 1);
        // One point a ball plus the completion bonus.
        RowIs("giangsinh", "diem", p, pile.can + GiangSinhConfig.Lay().diemHoanThanh);

        Wait();
        p.CmdGsMoTui(Slot(p, "GS_tui_qua_noel"), "GS_tui_qua_noel", 1);
        Revealed();
        Saved(p, "GS_tui_qua_noel", 0);
        EndGiangSinh(admin);
    }

    [Fact]
    public void GiangSinhSleighCalledByAnAdminDropsGiftsToPickUpInTheCity()
    {
        var admin = StartGiangSinh();
        admin.CmdGsAdmin(5, 0);
        Notice("Xe tuần lộc đang bay ngang Thành Phố");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Ông Già Noel đang cưỡi xe tuần lộc bay ngang Thành Phố"))), string.Join("|", chat));
        var sleigh = GiangSinh.XeDang;
        var gift = sleigh.qua[0];
        var p = game.Login(newClient: true);
        TestGame.Act(p);
        // Five units off the gift, to get the too-far refusal first.
        Go(p, "City", gift.p + new Vector2(5f, 0f));
        // The gift lies on the ground only once its fall time has passed since the sleigh set off.
        Assert.True(GameHost.RunUntil(() => Time.unscaledTime - sleigh.batDau >= gift.roi), "the gift on the ground");
        p.CmdGsNhatQua(gift.id);
        Notice("Lại gần hộp quà hơn nhé!");
        p.transform.position = gift.p;
        Wait();
        p.CmdGsNhatQua(gift.id);
        Notice("Nhặt được Hop_Qua! (1/");
        Saved(p, "Hop_Qua", 1);
        Wait();
        p.CmdGsNhatQua(gift.id);
        // A gift once picked up is gone for everyone else.
        Notice("Hộp quà này đã có người nhặt rồi.");
        EndGiangSinh(admin);
    }
    [Fact]
    public void TrungThuRabbitIsLuredFedAndHandedToChiHangAnotherReleased()
    {
        var admin = StartTrungThu();
        Wait();
        admin.CmdTtAdmin(4, 5);
        Notice("Đã thả ");
        var rabbit = TrungThu.DanhSachHoang.First(h => h.tham > 1);   // one that wants more than the cake it is lured with
        var p = game.Login(Bag(("TT_banh_trung_thu", 20)), newClient: true);
        TestGame.Act(p);
        Go(p, rabbit.map, rabbit.p + new Vector2(5f, 0f));
        p.CmdTtDat(rabbit.id);
        Notice("Lại gần Thỏ Ngọc hơn chút nữa nhé!");
        p.transform.position = rabbit.p;
        Wait();
        p.CmdTtDat(rabbit.id);
        Notice("Thỏ Ngọc ăn bánh rồi đi theo bạn!");
        Assert.True(GameHost.RunUntil(() => p.ttTho.Value != 0), "the rabbit led");
        // Luring takes one cake: 20 → 19.
        Saved(p, "TT_banh_trung_thu", 19);
        Wait();
        p.CmdTtChoAn();
        Notice("Thỏ Ngọc đang no, chưa đòi ăn.");

        // It asks for a cake within 40 to 90 s, and is fed.
        Assert.True(GameHost.RunUntil(() => TrungThuClient.HanDoi > 0f, 100), "the rabbit hungry");
        p.CmdTtChoAn();
        Notice("Thỏ Ngọc ăn ngon lành! Đã ăn 2/");

        // Handed to Chị Hằng, the cakes it still wants fed with it.
        var npc = SuKienTetConfig.Lay();
        Go(p, Scenes.First, npc.viTriGoc + npc.viTriOngDo);
        Wait();
        p.CmdTtNop(true);
        Notice("Chị Hằng cảm ơn bạn! Thỏ bậc ");
        Revealed();
        Assert.True(GameHost.RunUntil(() => p.ttTho.Value == 0), "the rabbit handed in");
        RowIs("trungthu", "loc", p, 1);

        // The other is lured, then let go back to the moon.
        var other = TrungThu.DanhSachHoang[0];
        Go(p, other.map, other.p);
        Wait();
        p.CmdTtDat(other.id);
        Assert.True(GameHost.RunUntil(() => p.ttTho.Value != 0), "the second rabbit led");
        Wait();
        p.CmdTtTha();
        Notice("Bạn đã thả Thỏ Ngọc về trăng.");
        Assert.True(GameHost.RunUntil(() => p.ttTho.Value == 0), "the rabbit let go");

        EndTrungThu(admin);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Quà Top · Trung Thu"), 5), "the top's mail");
    }
    [Fact]
    public void TetDecoratesTheTownWhereOngDoOpensHisPanelAndThePeachTreeGivesTheLoc()
    {
        var admin = StartTet();   // the host's own player, who walks up to the props
        GameObject ongDo = null, dao = null;
        Assert.True(GameHost.RunUntil(() => (ongDo = GameObject.Find("OngDo")) != null && (dao = GameObject.Find("CayDao")) != null), "Ông Đồ and the peach tree in the town");
        // 10 units from Ông Đồ is too far; 0.5 is close enough.
        admin.transform.position = ongDo.transform.position + new Vector3(10f, 0f, 0f);
        PlayerLoopStandIn.SendMessage(ongDo, "OnMouseDown");
        Notice("Lại gần hơn chút nữa nhé!");
        admin.transform.position = ongDo.transform.position + new Vector3(0.5f, 0f, 0f);
        PlayerLoopStandIn.SendMessage(ongDo, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<SuKienTetUI>() != null && SuKienTetClient.TopTen != null), "Ông Đồ's panel");

        admin.transform.position = dao.transform.position + new Vector3(0.5f, 0f, 0f);
        Wait();
        PlayerLoopStandIn.SendMessage(dao, "OnMouseDown");
        Notice("Hái lộc đầu xuân: +1 TET_li_xi_vang!");
        Saved(admin, "TET_li_xi_vang", 1);
        CancelTet(admin);
    }
    [Fact]
    public void FlowerBoxOpensAMapEntryEffectShownOnArrivalTillItIsTurnedOff()
    {
        var p = game.Login(Bag(("VEVM_may_bay", 2)));
        p.CmdHoaDung(0, "VEVM_may_bay");
        Notice("Đã mở hiệu ứng vào map Máy Bay Thả!");
        // The item sets effect id 1, and one of the two is used.
        Assert.True(GameHost.RunUntil(() => p.vaoMapId.Value == 1), "the effect on");
        Saved(p, "VEVM_may_bay", 1);
        Wait();
        p.CmdHoaDung(0, "VEVM_may_bay");
        // Used a second time it is refused, and the item is not taken.
        Notice("Bạn đã mở cái này rồi.");

        // Arriving in a map, the player appears in its effect's sparks.
        Go(p, "City", Scenes.Arrival(Scenes.MapIndex("City")));
        Assert.True(GameHost.RunUntil(() => GameObject.Find("[HatTheGioi]")?.GetComponentsInChildren<SpriteRenderer>().Any(h => h.enabled) == true), "the arrival's sparks");

        Wait();
        p.CmdChonVaoMap(0);
        Assert.True(GameHost.RunUntil(() => p.vaoMapId.Value == 0), "the effect off");
        // The choice is saved inside the inventory JSON as vaoMapBat.
        Assert.True(GameHost.RunUntil(() => TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername).Contains("\"vaoMapBat\":0"), 5), "saved off");
    }
    [Fact]
    public void TrungThuPlayerContestsAnotherPlayersRabbitAndWinsItAtRockPaperScissors()
    {
        var admin = StartTrungThu();
        Wait();
        admin.CmdTtAdmin(4, 3);
        Notice("Đã thả ");
        var rabbit = TrungThu.DanhSachHoang[0];
        var owner = game.Login(Bag(("TT_banh_trung_thu", 5)), newClient: true);
        TestGame.Act(owner);
        Go(owner, rabbit.map, rabbit.p);
        owner.CmdTtDat(rabbit.id);
        Assert.True(GameHost.RunUntil(() => owner.ttTho.Value != 0), "the rabbit led");

        var rival = game.Login(Bag(("TT_banh_trung_thu", 2)), newClient: true);
        TestGame.Act(rival);
        Go(rival, owner.gameObject.scene.name, owner.transform.position + new Vector3(1f, 0f, 0f));
        // Refused, because the rabbit was led just now.
        rival.CmdTtTranh(owner.ObjectId);
        Notice("Thỏ vừa đổi chủ, còn được yên ");
        GameHost.Frame(31 * 30);   // a rabbit just led is left alone for 30 s
        rival.CmdTtTranh(owner.ObjectId);
        Assert.True(GameHost.RunUntil(() => GameObject.Find("BangTranhTho") != null), "the contest's panel");
        Saved(rival, "TT_banh_trung_thu", 0);   // it costs two cakes

        TestGame.Act(owner);
        // Each side plays one hand. The rival's hand wins, so the rabbit changes owner.
        owner.CmdTtRaTay(CuaKenhConfig.KEO);
        TestGame.Act(rival);
        rival.CmdTtRaTay(CuaKenhConfig.BUA);
        Notice(rival.playerName.Value + " tranh được Thỏ Ngọc của " + owner.playerName.Value + "!");
        Assert.True(GameHost.RunUntil(() => rival.ttTho.Value != 0 && owner.ttTho.Value == 0), "the rabbit won");

        EndTrungThu(admin);
    }
    // The player leaves and comes back on a new client.
    PlayerStats Relog(PlayerStats p)
    {
        string user = p.accountUsername;
        // The player must be gone from the server before the same account logs in again.
        InstanceFinder.ClientManager.StopConnection(p.Owner);
        Assert.True(GameHost.RunUntil(() => TestGame.Player(user) == null), "logged out");
        return game.Login(newClient: true, user: user);
    }

    [Fact]
    public void TheFlagOrSnowballInHandComesBackAtLogin()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdTcAdmin(1, 3);
        Notice("Đã BẬT sự kiện Trao Cờ 3 ngày.");
        var npc = SuKienTetConfig.Lay();
        var p = game.Login(newClient: true);
        TestGame.Act(p);
        p.transform.position = npc.viTriGoc + npc.viTriOngDo;
        p.CmdTcLayCo();
        RowIs("traoco", "diem", p, 1);
        p = Relog(p);
        Assert.True(GameHost.RunUntil(() => p.tcCamCo.Value), "the flag back in hand");

        TestGame.Act(admin);
        Wait();
        admin.CmdTcAdmin(3, 0);
        Wait();
        admin.CmdGsAdmin(1, 3);
        Notice("Đã BẬT sự kiện Giáng Sinh 3 ngày.");
        TestGame.Act(p);
        p.transform.position = npc.viTriGoc + npc.viTriOngDo;
        p.CmdGsLayTuyet();
        RowIs("gs_ngay", "loc", p, 1);
        p = Relog(p);
        Assert.True(GameHost.RunUntil(() => p.gsCamTuyet.Value), "the snowball back in hand");
        EndGiangSinh(admin);
    }
    [Fact]
    public void GioToSonTinhFindsATributeWhenMining()
    {
        var admin = StartGioTo();
        var p = game.Login("level = 2, current_health = 100", newClient: true);
        TestGame.Act(p);
        p.CmdGtChonPhe(1);
        Notice("Bạn đã theo phe Sơn Tinh!");
        Go(p, "KhuVucRung", Scenes.Arrival(Scenes.MapIndex("KhuVucRung")));
        p.transform.position = GameObject.Find("MoDa_1").transform.position;   // the forest mine's first ore slot
        p.GetComponent<PlayerMiningManager>().CmdMineSlot(1);
        Saved(p, "GTO_da_nui", 1);
        EndGioTo(admin);
    }
    [Fact]
    public void TetAdminPanelStartsTheFestivalAndCancelsItOnTheSecondPress()
    {
        var admin = game.Login("is_admin = 1");   // the host's own player
        // Opens the Tết admin panel on this client; its buttons are found by name.
        SuKienTetUI.MoAdmin();
        var panel = GameObject.Find("BangAdminTet");
        UnityEngine.UI.Button Nut(string ten) => panel.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == ten);
        TMPro.TextMeshProUGUI status = panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).First(t => t.name == "TrangThai");
        Assert.True(GameHost.RunUntil(() => status.text.Contains("Sự kiện Tết đang TẮT.")), status.text);
        Wait();
        Nut("Bat").onClick.Invoke();
        // Started with the config's default number of days.
        Assert.True(GameHost.RunUntil(() => status.text.StartsWith("Đã BẬT sự kiện Tết " + SuKienTetConfig.Lay().soNgayMacDinh + " ngày.")), status.text);
        Assert.Equal(1, TetRunning);

        Wait();
        Nut("Huy").onClick.Invoke();   // the first press asks to confirm
        Assert.StartsWith("Bấm lần nữa để HUỶ", status.text);
        Assert.Equal(1, TetRunning);
        Wait();
        Nut("Huy").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => status.text.StartsWith("Đã HUỶ sự kiện Tết (không phát quà).")), status.text);
        Assert.Equal(0, TetRunning);
    }

    // ---------- The festivals' drops with the fishing catch and the harvest ----------
    // The player drops a trap by the village pond and wins the fishing game (as the bot ends it); the catch is saved with the bag.
    void FishAtThePond(PlayerStats p, string trap, int caught)
    {
        var ui = UnityEngine.Object.FindFirstObjectByType<UI_FishingMinigame>(FindObjectsInactive.Include);
        TestGame.Act(p);
        // Both the acting client and the static PlayerStats.Instance point at p, so the fishing
        // code acts for this player.
        PlayerStats.Instance = p;
        p.transform.position = (Vector3)Scenes.AoCa + new Vector3(1f, 0f);
        // The Rigidbody2D is moved too, so physics keeps the player by the pond.
        p.GetComponent<Rigidbody2D>().position = p.transform.position;
        p.GetComponent<PlayerFishing>().BatDauCau(ItemData.FindItem(trap));
        Assert.True(GameHost.RunUntil(() => ui.DangChoi), "the fishing game opens");
        // Ends the fishing game as won.
        ui.BotKetThuc(true);
        // The catch: any fish of the trap's table.
        var table = trap == "BayCaVIP" ? ui.vipTrapDrops : ui.normalTrapDrops;
        // The fish of the trap's table are counted together, and they stay in the bag between
        // calls. The expected count therefore grows with each call: 1, then 2, then 3 in the test
        // below.
        Assert.True(GameHost.RunUntil(() => table.Sum(d => p.ServerCountItem(d.fishItem.itemName)) == caught, 5), "caught " + caught);
    }

    [Fact]
    public void GioToAndCuaKenhDropsComeWithTheFishingCatch()
    {
        var admin = StartGioTo();
        var p = game.Login(Bag(("BayCaVIP", 3)), newClient: true);
        TestGame.Act(p);
        p.CmdGtChonPhe(2);
        Notice("Bạn đã theo phe Thủy Tinh!");
        // Thủy Tinh's fishers find a Ngọc Sóng with the catch; with a VIP trap for sure (phanTramBayVip: 100 %).
        FishAtThePond(p, "BayCaVIP", 1);
        Saved(p, "GTO_ngoc_song", 1);
        EndGioTo(admin);
        // Ending Giỗ Tổ removes its tributes from the bag.
        Saved(p, "GTO_ngoc_song", 0);

        // No festival running: the catch alone.
        FishAtThePond(p, "BayCaVIP", 2);
        // With no festival running, nothing extra comes with the catch.
        Assert.Equal(0, Count(p, "GTO_ngoc_song") + Count(p, "HE_kem_que"));

        // Cua Kềnh: an ice cream with the catch, for sure at the config's chance of 100 %; counted in today's row.
        var cfg = CuaKenhConfig.Lay();
        float chance = cfg.phanTramKemCauCa;
        // The config is shared, so the chance is put back in finally even when an assert fails.
        cfg.phanTramKemCauCa = 100f;
        try
        {
            // The same admin starts Cua Kềnh.
            StartCuaKenh(admin);
            FishAtThePond(p, "BayCaVIP", 3);
            Saved(p, "HE_kem_que", 1);
            // Fishing sets 1 << 9 = 512 in today's row; the harvest below sets 1 << 1 = 2.
            RowIs("ck_ngay", "diem", p, 1 << 9);
        }
        finally { cfg.phanTramKemCauCa = chance; }
        EndCuaKenh(admin);
    }

    // The player tills a plot of the common farm and sows it, the admin ripens the crops ("Cây lớn ngay"), the player harvests it.
    static void HarvestAPlot(PlayerStats p, PlayerStats admin, FarmPlot plot, string seed)
    {
        var fi = plot.GetComponent<FarmInteraction>();
        TestGame.Act(p);
        PlayerStats.Instance = p;
        p.transform.position = plot.transform.position;
        fi.TillPlotServerRpc();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Tilled, 2f), "tilled");
        fi.PlantPlotServerRpc(seed);
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Planted, 2f), "planted");
        TestGame.Act(admin);
        // The admin's command ripens the crops at once.
        admin.CmdAdminTimeSpace(1, "");
        TestGame.Act(p);
        // The last growth stage is at index Length − 1.
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == ItemData.FindItem(seed).growthStages.Length - 1, 2f), "ripe");
        fi.HarvestPlotServerRpc();
        // A harvested plot turns Dead.
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Dead, 2f), "harvested");
    }

    [Fact]
    public void TetIngredientsAndCuaKenhIceCreamDropOnTheHarvest()
    {
        const string hat = "Hạt Giống Củ Cải Trắng";
        var seed = ItemData.FindItem(hat);
        var tet = SuKienTetConfig.Lay();
        var ck = CuaKenhConfig.Lay();
        // Both config values are kept here and put back in finally, since the configs are shared
        // with every later test. timePerStage is in seconds, and a crop ripens through Length − 1
        // stages, so 60 s a stage over 4 stages gives 3 minutes.
        float chacChan = tet.phutChacChan, kem = ck.phanTramKemThuHoach;
        // A crop that grows phutChacChan minutes drops a Tết ingredient for sure: the config's minutes are this crop's; the ice cream's
        // chance is 100 %.
        tet.phutChacChan = seed.timePerStage * (seed.growthStages.Length - 1) / 60f;
        ck.phanTramKemThuHoach = 100f;
        try
        {
            // Raw plots are picked before anyone plays. Two are used, so at least two must be raw.
            var plots = GameObject.Find("NongTraiChung").GetComponentsInChildren<FarmPlot>().Where(f => f.currentState.Value == FarmPlot.PlotState.Raw).ToArray();
            var admin = StartTet();
            var p = game.Login(Bag((hat, 2)), newClient: true);
            string[] ingredients = tet.nguyenLieuRoi.Select(m => m.ten).ToArray();
            HarvestAPlot(p, admin, plots[0], hat);
            Assert.True(GameHost.RunUntil(() => ingredients.Sum(i => Count(p, i)) == 1, 5), "one Tết ingredient");
            Assert.Equal(0, Count(p, "HE_kem_que"));
            CancelTet(admin);
            // Cancelling Tết removes its ingredients as well.
            Assert.True(GameHost.RunUntil(() => ingredients.Sum(i => Count(p, i)) == 0, 5), "the Tết items go with the festival");

            // Cua Kềnh: an ice cream with the harvest, counted in today's row; Tết is over, so no ingredient.
            StartCuaKenh(admin);
            HarvestAPlot(p, admin, plots[1], hat);
            Saved(p, "HE_kem_que", 1);
            Assert.Equal(0, ingredients.Sum(i => Count(p, i)));
            RowIs("ck_ngay", "diem", p, 1 << 1);
            EndCuaKenh(admin);
        }
        finally { tet.phutChacChan = chacChan; ck.phanTramKemThuHoach = kem; }
    }
}
