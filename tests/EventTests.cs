// The seasonal events' jobs run from the start: the calendar events (spring, summer, autumn, winter and its boss) opened from their
// NPCs and panels on the date the game's TimeManager is set to (as the admin toolkit sets it), and the festivals an admin starts
// (Tết, Halloween) through the admin's own server calls; checked on the client's panels, notices and world chat, and in the rows.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Transporting;
using UnityEngine;
using Xunit;

public class EventTests : IDisposable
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
        InstanceFinder.ClientManager.RegisterBroadcast<WorldChatBroadcastMsg>(OnChat);
        Application.logMessageReceived += OnLog;
        var t = global::TimeManager.Instance;
        worldDate = new[] { t.currentDay.Value, t.currentMonth.Value, t.currentYear.Value, t.currentHour.Value, t.currentMinute.Value };
    }
    public void Dispose()
    {
        global::TimeManager.Instance?.AdminSetTime(worldDate[0], worldDate[1], worldDate[2], worldDate[3], worldDate[4]);
        Application.logMessageReceived -= OnLog;
        InstanceFinder.ClientManager.UnregisterBroadcast<WorldChatBroadcastMsg>(OnChat);
        game.Dispose();
    }
    void OnChat(WorldChatBroadcastMsg m, Channel c) => chat.Add(m.message);
    // What GameNotice shows the player (its banner logs each notice).
    void OnLog(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]") || text.StartsWith("[Admin]")) lock (notices) notices.Add(text); }
    bool Noticed(string part) { lock (notices) return notices.Any(n => n.Contains(part)); }
    void Notice(string part) => Assert.True(GameHost.RunUntil(() => Noticed(part)), part + " / " + string.Join(" | ", notices));

    static string Bag(params (string name, int amount)[] items) =>
        "inventory_data = '{\"unlockedSlots\":30,\"items\":[" + string.Join(",", items.Select(i => "{\"itemName\":\"" + i.name + "\",\"amount\":" + i.amount + "}")) + "]}'";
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
        int expected = 3 * SpringEventCore.GetFlowerPoint("Hoa_Hong", year, 2) + 2 * SpringEventCore.GetFlowerPoint("Hoa_Tulip", year, 2);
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
        Saved(p, "HatCaRot", 1);

        // The 16th: flowers are no longer taken.
        Date(16, 2, year);
        PlayerSpringEvent.LocalInstance.CmdSubmitFlowers(new[] { "Hoa_Hong" }, new[] { 1 });
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text.StartsWith("Chưa đến thời gian nộp Hoa")), Spring.popupMessageText.text);
        Assert.Equal(expected, Points("spring_event_points", p));
    }

    [Fact]
    public void SpringShopSellsTheMonthsStockForPointsAndShowsMyPoints()
    {
        Date(20, 3, year);
        var p = game.Login();
        TestGame.Sql($"INSERT INTO spring_event_points (username, points, last_year_participated) VALUES (@u, 250, {year})", p.accountUsername);

        SpringNpc.Interact();
        Assert.True(Spring.shopPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Spring.currentPointsText.text == "Điểm: 250"), Spring.currentPointsText.text);
        var rows = Spring.shopContent.GetComponentsInChildren<SpringShopItemUI>();
        Assert.Equal(2, rows.Length);
        GameHost.Frame();
        rows.Single(r => r.itemNameText.text == "HatCaRot x15").buyButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text == "Đổi thành công 15x HatCaRot!"), Spring.popupMessageText.text);
        Assert.Equal("Điểm: 150", Spring.currentPointsText.text);
        Assert.Equal(150, Points("spring_event_points", p));
        Saved(p, "HatCaRot", 15);

        // Too few points for the 200-point row: refused, nothing taken.
        rows.Single(r => r.itemNameText.text == "HatBi x10").buyButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Spring.popupMessageText.text == "Không đủ điểm để đổi vật phẩm này."), Spring.popupMessageText.text);
        Assert.Equal(150, Points("spring_event_points", p));
        Assert.Equal(0, Count(p, "HatBi"));

        // April: the NPC says spring is over.
        Date(2, 4, year);
        SpringNpc.Interact();
        Assert.StartsWith("Sự kiện Lễ Hội Mùa Xuân chưa diễn ra", Spring.popupMessageText.text);
    }

    [Fact]
    public void SpringAndAutumnPhasesAreAnnouncedInWorldChat()
    {
        game.Login();
        Date(15, 1, 7);
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Cửa hàng đổi đồ Mùa Xuân Tháng 1 đã mở"))), string.Join("|", chat));
        Date(30, 3, 7);
        chat.Clear();
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        GameHost.Frame(3);
        Assert.DoesNotContain(chat, m => m.Contains("Mùa Xuân"));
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
        Date(16, 9, 7);
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Đã kết thúc nộp cá Mùa Thu"))), string.Join("|", chat));
    }

    // ---------- Summer food festival (month 5: hand in dishes; month 6: the top cooks' rewards) ----------
    static SummerEventUIManager Summer => UnityEngine.Object.FindFirstObjectByType<SummerEventUIManager>(FindObjectsInactive.Include);
    static NPCSummerEventInteraction SummerNpc => UnityEngine.Object.FindFirstObjectByType<NPCSummerEventInteraction>();
    static string[] SummerTop => Summer.topContent.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).Where(t => t.StartsWith("Top ")).ToArray();

    [Fact]
    public void SummerNpcTakesNewDishesAndShowsTheTopAndMyRank()
    {
        Date(10, 5, year);
        string rival = "r" + TestGame.NewId();
        TestGame.Sql("INSERT INTO accounts (username, password, char_name) VALUES (@u, 'x', @u)", rival);
        TestGame.Sql($"INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year) VALUES (@u, 'ComRang', 1, 1, {year})", rival);
        var p = game.Login(Bag(("ComRang", 2), ("CanhChua", 1), ("HatCaRot", 1)));
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "CanhChua")));

        SummerNpc.Interact();
        Assert.True(Summer.submitPanel.activeInHierarchy);
        Assert.StartsWith("Bạn đang có 2 món ăn", Summer.submitInfoText.text);
        Assert.True(GameHost.RunUntil(() => Summer.myRankText.text == "Xếp hạng của bạn: Chưa có hạng"), Summer.myRankText.text);
        GameHost.Frame();
        Summer.submitFoodButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Bạn đã nộp thành công 2 món ăn mới!"), Summer.popupMessageText.text);
        Assert.True(GameHost.RunUntil(() => Summer.myRankText.text == "Xếp hạng của bạn: Top 1 (2 món ăn)"), Summer.myRankText.text);
        Summer.navTopButton.onClick.Invoke();
        Assert.True(Summer.topPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => SummerTop.SequenceEqual(new[] { "Top 1: " + p.playerName.Value, "Top 2: " + rival })), string.Join(",", SummerTop));
        Assert.Equal(2, TestGame.Scalar($"SELECT food_count FROM summer_event_foods WHERE username = @u AND year = {year}", p.accountUsername));
        Honor(p, 2);
        Saved(p, "ComRang", 1);
        Saved(p, "CanhChua", 0);

        // A dish handed in this year counts once; in June nothing is taken.
        PlayerSummerEvent.LocalInstance.CmdSubmitFoods(new[] { "ComRang" });
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text.StartsWith("Bạn không có món ăn nào mới để nộp")), Summer.popupMessageText.text);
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
        TestGame.Sql($"INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year) VALUES (@u, 'ComRang,CanhChua', 2, 1, {year})", p.accountUsername);

        SummerNpc.Interact();
        Assert.True(Summer.rewardPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Summer.rewardInfoText.text == "Bạn đạt Top 1! Phần thưởng: 1,000 Xu, 5 Kim Cương, HatCaRot x5"), Summer.rewardInfoText.text);
        Assert.True(Summer.claimRewardButton.interactable);
        GameHost.Frame();
        Summer.claimRewardButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Bạn đã nhận thành công phần thưởng Top 1!"), Summer.popupMessageText.text);
        Assert.True(GameHost.RunUntil(() => Summer.rewardInfoText.text == "Bạn đã nhận phần thưởng Lễ Hội rồi!"), Summer.rewardInfoText.text);
        Assert.Equal(1100, p.coins.Value);
        Assert.Equal(5, p.diamonds.Value);
        Saved(p, "HatCaRot", 5);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 1100));
        Assert.Equal(1, TestGame.Scalar($"SELECT reward_claimed FROM summer_event_foods WHERE username = @u AND year = {year}", p.accountUsername));

        // Claimed once only; and not in May.
        PlayerSummerEvent.LocalInstance.CmdClaimReward();
        Assert.True(GameHost.RunUntil(() => Summer.popupMessageText.text == "Bạn đã nhận phần thưởng này rồi!"), Summer.popupMessageText.text);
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
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins * 100 + diamonds FROM accounts WHERE username = @u", p.accountUsername) == 10003));

        // September: the trap shop is closed.
        Date(1, 9, year);
        PlayerAutumnEvent.LocalInstance.CmdBuyTrap(false, 1);
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Chỉ có thể mua bẫy vào tháng 7 và 8!"), Autumn.popupMessageText.text);
        Assert.Equal(100, p.coins.Value);
    }

    [Fact]
    public void AutumnFishGivePointsThenTheTopClaimsItsRewardOnce()
    {
        Date(3, 9, year);
        var p = game.Login(Bag(("CaChepThu", 2), ("CaRoThu", 1)) + ", coins = 0, diamonds = 0");
        int expected = 2 * AutumnEventCore.GetFishPoint("CaChepThu", year, 9) + AutumnEventCore.GetFishPoint("CaRoThu", year, 9);
        string rival = "r" + TestGame.NewId();
        TestGame.Sql("INSERT INTO accounts (username, password, char_name) VALUES (@u, 'x', @u)", rival);
        TestGame.Sql($"INSERT INTO autumn_event_points (username, points, last_year_participated) VALUES (@u, 5, {year})", rival);
        Assert.True(GameHost.RunUntil(() => InventoryManager.Instance.allBackpackSlots.Any(s => s.GetComponent<InventorySlot>().currentItem?.itemName == "CaRoThu")));

        AutumnNpc.Interact();
        Assert.True(Autumn.submitPanel.activeInHierarchy);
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
        Assert.Equal(2000, p.coins.Value);
        Assert.Equal(10, p.diamonds.Value);
        Saved(p, "BayCaVIP", 3);
        Assert.Equal(1, TestGame.Scalar($"SELECT reward_claimed FROM autumn_event_points WHERE username = @u AND last_year_participated = {year}", p.accountUsername));

        // Once only; the fish hand-in is closed now.
        PlayerAutumnEvent.LocalInstance.CmdClaimReward();
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Bạn đã nhận phần thưởng rồi!"), Autumn.popupMessageText.text);
        PlayerAutumnEvent.LocalInstance.CmdSubmitFish(new[] { "CaChepThu" }, new[] { 1 });
        Assert.True(GameHost.RunUntil(() => Autumn.popupMessageText.text == "Chưa đến thời gian nộp cá (Từ ngày 1-15 Tháng 9)."), Autumn.popupMessageText.text);
        Assert.Equal(2000, p.coins.Value);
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
        Assert.InRange(points, 1, 10);
        Assert.Contains($"nhận được {points} Điểm Mùa Đông!", notices.Last(n => n.Contains("Bạn đã nộp hộp quà")));
        Assert.Equal("Điểm Mùa Đông: " + points, Winter.myPointsText.text);
        Honor(p, points);
        Saved(p, "HopQuaNoel", 1);

        // Only the asked box; nothing out of winter.
        PlayerWinterEvent.LocalInstance.CmdSubmitGiftBoxServerRpc("Hop_Qua");
        Notice("Ông già Noel chỉ nhận HopQuaNoel thôi!");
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
        int price = WinterEventCore.GiaThangNay("HatCaRot", 100, year, 12);
        NextTo(p, WinterNpc);
        WinterNpc.Interact();
        Assert.True(Winter.shopPanel.activeInHierarchy);
        Assert.True(GameHost.RunUntil(() => Winter.myPointsText.text == "Điểm Mùa Đông: 500"), Winter.myPointsText.text);
        var row = Winter.itemsContainer.Cast<Transform>().Single(t => t.Find("NameText").GetComponent<TMPro.TextMeshProUGUI>().text == "HatCaRot");
        Assert.Equal(price.ToString(), row.Find("CostText").GetComponent<TMPro.TextMeshProUGUI>().text);
        row.Find("BuyBtn").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Notice("Đổi thành công HatCaRot!");
        Assert.Equal("Điểm Mùa Đông: " + (500 - price), Winter.myPointsText.text);
        Assert.Equal(500 - price, Points("winter_event_points", p));
        Saved(p, "HatCaRot", 1);

        // Too few points for the dear row: the server refuses too.
        PlayerWinterEvent.LocalInstance.CmdBuyWinterShopItem("HatBi");
        Notice("Không đủ điểm Mùa Đông!");
        Assert.Equal(500 - price, Points("winter_event_points", p));
        Assert.Equal(0, Count(p, "HatBi"));
    }

    static int Bosses => UnityEngine.Object.FindObjectsByType<WinterBossAI>(FindObjectsSortMode.None).Count(b => b.IsSpawned);

    [Fact]
    public void WinterBossComesOnceADayAtItsHourAndGoesAfterDay24()
    {
        game.Login();
        global::TimeManager.Instance.AdminSetTime(3, 11, year, 1, 0);
        GameHost.Frame(3);
        global::TimeManager.Instance.AdminSetTime(3, 11, year, 3, 0);
        Assert.True(GameHost.RunUntil(() => WinterBossManager.Instance.GetCurrentDaySpawnHour() >= 8f));
        int hour = (int)WinterBossManager.Instance.GetCurrentDaySpawnHour() + 1;
        Assert.Equal(0, Bosses);
        global::TimeManager.Instance.AdminSetTime(3, 11, year, hour, 0);
        Assert.True(GameHost.RunUntil(() => Bosses == 1), "the boss appears at " + hour);
        Assert.True(GameHost.RunUntil(() => chat.Contains("Nguyệt Cốt Ma Long đã xuất hiện! Hãy đi tìm nó!")), string.Join("|", chat));
        global::TimeManager.Instance.AdminSetTime(25, 11, year, hour, 0);
        Assert.True(GameHost.RunUntil(() => Bosses == 0), "the boss goes after day 24");
    }

    [Fact]
    public void OnlyAnAdminSummonsTheWinterBoss()
    {
        Date(5, 3, year);
        var player = game.Login();
        player.CmdAdminSummonBoss(2);
        GameHost.Frame(5);
        Assert.Equal(0, Bosses);
        Assert.False(Noticed("[Admin]"));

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
        admin.transform.position = boss.transform.position + Vector3.right;
        admin.GetComponent<Rigidbody2D>().position = admin.transform.position;

        // On appearing: fire orbs that leave burning zones.
        Assert.True(GameHost.RunUntil(() => UnityEngine.Object.FindObjectsByType<WinterBossOrb>(FindObjectsSortMode.None).Count(o => o.IsSpawned) >= 3, 5), "fire orbs");
        // The next game hour (at least 20 s later): gift boxes that stun whoever stands near and stay on the ground.
        GameHost.Frame(30 * 21);
        admin.transform.position = boss.transform.position + Vector3.right;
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

        YearlyHonorManager.Instance.RequestTopDataServerRpc(0);
        Assert.True(GameHost.RunUntil(() => Honour.springTop.Count == 2), "spring top");
        Assert.Equal(new[] { (p.accountUsername, p.playerName.Value, 300, 1), (rival, rival, 100, 2) }, Honour.springTop.Select(t => (t.username, t.charName, t.points, t.rank)));
        YearlyHonorManager.Instance.RequestTopDataServerRpc(3);
        Assert.True(GameHost.RunUntil(() => Honour.winterTop.Count == 1), "winter top");
        Assert.Equal((p.accountUsername, 7, 1), (Honour.winterTop[0].username, Honour.winterTop[0].points, Honour.winterTop[0].rank));
        YearlyHonorManager.Instance.RequestTopDataServerRpc(4);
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
        player.CmdSkAdmin(1, 3, "");
        Wait();
        Assert.NotEqual(1, TetRunning);

        TestGame.Act(admin);
        admin.CmdSkAdmin(1, 3, "");
        Notice("Đã BẬT sự kiện Tết 3 ngày.");
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.StartsWith("Tết đến rồi! Ông Đồ đã về"))), string.Join("|", chat));
        Assert.Equal(1, TetRunning);
        Assert.True(SuKienTetClient.DangChay);
        Wait();
        admin.CmdSkAdmin(0, 0, "");
        Notice("sự kiện Tết lệnh 0: Tết · còn ");
        Wait();
        admin.CmdHwAdmin(1, 3);
        Notice("Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.");

        // The daily lộc at the apricot tree: once a day.
        TestGame.Act(player);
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
        Saved(player, "TET_li_xi_vang", 0);
        TestGame.Act(player);
        Wait();
        player.CmdSkHaiLoc();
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
        Assert.True(GameHost.RunUntil(() => admin.hwBiNgo.Value ^ player.hwBiNgo.Value), "one pumpkin head");
        TestGame.Act(player);
        player.CmdHwXin(true);
        Assert.True(GameHost.RunUntil(() => HalloweenClient.DangChay), "the panel's state");

        TestGame.Act(admin);
        Wait();
        admin.CmdHwAdmin(3, 0);
        Notice("Đã KẾT THÚC sự kiện Halloween");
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
}
