// The economy's jobs run from where their user starts them (the NPC, its screen's buttons, the server's clock), with what the client
// was sent or shows and the rows in the database: shops, black market, lucky wheel, delivery board, wanderer, election, town projects.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class EconomyTests : IDisposable
{
    TestGame game = new TestGame();
    readonly List<string> notices = new List<string>();

    public EconomyTests() => Application.logMessageReceived += Log;
    /// <summary>
    /// Unsubscribing keeps this test from collecting notices logged by later tests.
    /// </summary>
    public void Dispose() { Application.logMessageReceived -= Log; Stop(); }

    // Stops the game with its database writes done (the write queue flushed first), so none lands after the test.
    void Stop()
    {
        // The ?. skips the flush when no database manager is running.
        DatabaseManager.Instance?.ChoGhiXong();
        game.Dispose();
    }

    // Restarts the server on a world snapshot whose server_state columns hold the given JSON (pairs: column, json). A stopped server of an
    // earlier test may still be writing its last snapshot from its own write queue: the row is written again until it stays put for a second.
    void RestartWithSnapshot(params string[] columnJson)
    {
        Stop();
        var still = System.Diagnostics.Stopwatch.StartNew();
        // The loop ends once no write was needed for a full second, or after 10 s in all. Running
        // out of time does not fail the test; the restart goes ahead on whatever the row holds.
        for (var total = System.Diagnostics.Stopwatch.StartNew(); still.ElapsedMilliseconds < 1000 && total.ElapsedMilliseconds < 10000; System.Threading.Thread.Sleep(100))
            for (int i = 0; i < columnJson.Length; i += 2)
                if (TestGame.Text("SELECT " + columnJson[i] + " FROM server_state WHERE id = 1") != columnJson[i + 1])
                {
                    TestGame.Sql("INSERT INTO server_state (id, " + columnJson[i] + ") VALUES (1, '" + columnJson[i + 1] + "') ON DUPLICATE KEY UPDATE " + columnJson[i] + " = VALUES(" + columnJson[i] + ")");
                    // Each rewrite resets the quiet second, so the row must stay put for one
                    // second after the last write.
                    still.Restart();
                }
        game = new TestGame();
    }

    /// <summary>
    /// Notices pile up for the whole test and Noticed matches any earlier one. A refusal can only
    /// be told apart by text that no earlier step logged.
    /// </summary>
    void Log(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]")) notices.Add(text); }
    bool Noticed(string part) => notices.Any(n => n.Contains(part));

    // Logs a new player in (past the newcomers' tutorial: huong_dan 1000) and lets the client finish its side of the login.
    PlayerStats Enter(string row, bool newClient = false)
    {
        var p = game.Login(row: "huong_dan = 1000, " + row, newClient: newClient);
        var auth = Find<AuthUIManager>();
        // A null screen also ends the wait, so a login with no auth screen still returns.
        GameHost.RunUntil(() => auth == null || !auth.gameObject.activeSelf);
        GameHost.Frame(30);
        return p;
    }

    // One process holds every client: the screens' own player (the `Local` statics set when a client's player starts) follows the acting one.
    static void ActOn(PlayerStats p)
    {
        TestGame.Act(p);
        // The setter of `Local` is not public, hence the reflection. TestGame.Act alone leaves the
        // wanderer screen acting for whichever client started last.
        typeof(PlayerWanderer).GetProperty("Local").GetSetMethod(true).Invoke(null, new object[] { p.GetComponent<PlayerWanderer>() });
    }

    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
    /// <summary>
    /// NULL becomes an empty string so Contains checks still work.
    /// </summary>
    static string Inventory(string user) => TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", user) ?? "";
    static long Col(string col, string user) => TestGame.Scalar("SELECT " + col + " FROM accounts WHERE username = @u", user);

    // Walks the local player up to the NPC and clicks it.
    static void Click(PlayerStats p, Vector2 at, Type npc)
    {
        p.transform.position = at;   // the hub lies at the world's origin
        var go = ((Component)UnityEngine.Object.FindObjectOfType(npc)).gameObject;
        PlayerLoopStandIn.SendMessage(go, "OnMouseDown");
        GameHost.Frame(2);
    }

    [Fact]
    public void BlackMarketShowsTheRateAndExchangesDiamondsForGold()
    {
        var p = Enter("coins = 100, diamonds = 7");
        var ui = BlackMarketUI.Instance;
        Click(p, Scenes.ChoDen, typeof(NPC_BlackMarket));
        Assert.True(ui.mainPanel.activeSelf);
        Assert.Contains("1 kim cương = <b>1,000</b> vàng", ui.txtExchangeInfo.text);

        ui.inputDiamond.text = "5";
        ui.btnExchange.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Đã đổi 5 kim cương lấy 5,000 vàng."), string.Join("\n", notices));
        // 7 - 5 = 2 diamonds, and 100 + 5 × 1,000 = 5,100 coins.
        Assert.True(GameHost.RunUntil(() => Col("diamonds", p.accountUsername) == 2 && Col("coins", p.accountUsername) == 5100));

        // More diamonds than the player has: refused, nothing changes.
        ui.inputDiamond.text = "3";
        ui.btnExchange.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Bạn không đủ kim cương."));
        Assert.Equal(2, p.diamonds.Value);
        Assert.Equal(5100, p.coins.Value);
    }

    static void Press(UnityEngine.UI.Button b, EventTriggerType type)
    {
        // Triggers are invoked with null event data, in the order given, for the requested event
        // type only.
        foreach (var e in b.GetComponent<EventTrigger>().triggers) if (e.eventID == type) e.callback.Invoke(null);
    }

    [Fact]
    public void LuckyWheelSpinsForCoinsAndListsTheWin()
    {
        var p = Enter("coins = 250, diamonds = 0");
        var ui = LuckyWheelUI.Instance;
        Click(p, Scenes.VongQuay, typeof(NPCLuckyWheelInteraction));
        Assert.True(ui.wheelPanel.activeSelf);

        Press(ui.btnSpinCoin, EventTriggerType.PointerDown);
        GameHost.Frame(5);
        Press(ui.btnSpinCoin, EventTriggerType.PointerUp);
        GameHost.Frame(3);
        // The coin spin costs 100: 250 - 100 = 150.
        Assert.Equal(150, p.coins.Value);
        // Either a prize notice or no notice at all is accepted.
        Assert.True(Noticed("Chúc mừng! Bạn nhận được") || notices.Count == 0);
        Assert.True(GameHost.RunUntil(() => Col("coins", p.accountUsername) == 150));
        string inv = Inventory(p.accountUsername);
        // The prize is one of these two items.
        Assert.True(inv.Contains("HatCaRot") || inv.Contains("BuaMayMan"), inv);

        // The board of recent wins shows this spin with the player's name.
        Assert.True(GameHost.RunUntil(() => ui.lichSuContainer.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text == p.playerName.Value), 20f), "history row");

        // Diamond wheel with no diamonds: refused, the coins stay.
        GameHost.RunUntil(() => ui.btnSpinDiamond.interactable, 20f);
        Press(ui.btnSpinDiamond, EventTriggerType.PointerDown);
        Press(ui.btnSpinDiamond, EventTriggerType.PointerUp);
        GameHost.Frame(3);
        Assert.True(Noticed("Bạn không đủ Kim Cương để quay!"));
        Assert.Equal(150, p.coins.Value);
    }

    [Fact]
    public void DiamondShopSellsAWearableAndAGeneralItem()
    {
        var p = Enter("diamonds = 30");
        var ui = EquipmentShopUI.Instance;
        Click(p, Scenes.DoiDo, typeof(NPC_EquipmentShop));
        Assert.True(ui.mainPanel.activeSelf);
        var rows = ui.contentParent.GetComponentsInChildren<EquipmentShopSlotUI>();
        Assert.Equal(2, rows.Length);

        rows[0].btnBuy.onClick.Invoke();   // the rented wing: 20 diamonds
        GameHost.Frame(3);
        Assert.True(Noticed("Đã mua CanhThienThan (-20 Kim Cương)!"), string.Join("\n", notices));
        // 30 - 20 = 10 diamonds.
        Assert.Equal(10, p.diamonds.Value);

        ui.btnTabGeneral.onClick.Invoke();
        GameHost.Frame();
        ui.contentParent.GetComponentsInChildren<EquipmentShopSlotUI>().Single().btnBuy.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Đã mua 3 ThuocHoiMau (-5 Kim Cương)!"));
        // 10 - 5 = 5 diamonds.
        Assert.True(GameHost.RunUntil(() => Col("diamonds", p.accountUsername) == 5));
        string inv = Inventory(p.accountUsername);
        Assert.Contains("CanhThienThan", inv);
        Assert.Contains("ThuocHoiMau", inv);

        // The permanent wing costs 100: refused.
        ui.btnTabEquipment.onClick.Invoke();
        GameHost.Frame();
        rows = ui.contentParent.GetComponentsInChildren<EquipmentShopSlotUI>();
        Assert.Equal(2, rows.Length);
        rows[1].btnBuy.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Không đủ Kim cương! Cần 100."));
        Assert.Equal(5, p.diamonds.Value);
    }

    [Fact]
    public void MerchantRestocksEachDayAndSells()
    {
        var tm = global::TimeManager.Instance;
        var m = Find<NPCMerchantManager>();
        tm.AdminSetTime(14, 1, 1, 8, 0);
        // AdminSetTime takes day, month, year, hour and minute, so this lands on day 15 of month
        // 1.
        tm.AdminAdvanceToNextDay();   // day 15: the mystery market opens
        Assert.True(GameHost.RunUntil(() => m.LastUpdatedDay == 15 && m.mysteryShop.Count == 1));
        Assert.Single(m.normalShop);
        Assert.Contains(m.normalShop[0].itemName, new[] { "HatCaRot", "HatBi" });
        var mon = m.quanAn.First(s => !s.laHangCoDinh);   // a dish drawn from Resources/Cook, for coins
        Assert.False(mon.traBangKimCuong);
        Assert.Contains(m.quanAn, s => s.itemName == "ThuocHoiMau" && s.price == 3 && s.traBangKimCuong && s.laHangCoDinh);
        // The saved stock is found by the mystery item's name.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT shop_data FROM server_state WHERE id = 1") ?? "").Contains("BuaMayMan")), "stock saved");

        var p = Enter("coins = 100000, diamonds = 5");
        var ui = MerchantUI.Instance;
        Click(p, Scenes.ThuongNhan, typeof(NPCMerchantInteraction));
        Assert.True(ui.shopPanel.activeSelf);
        int price = m.normalShop[0].price;
        ui.normalGrid.GetComponentInChildren<MerchantSlotUI>().btnBuy.onClick.Invoke();
        GameHost.Frame(3);
        ui.tabChoDen.onClick.Invoke();
        ui.mysteryGrid.GetComponentInChildren<MerchantSlotUI>().btnBuy.onClick.Invoke();
        GameHost.Frame(3);
        // Start coins less the normal item's price and the 500 mystery item.
        Assert.Equal(100000 - price - 500, p.coins.Value);
        Assert.True(Noticed("Đã mua thành công BuaMayMan (-500 Xu)!"), string.Join("\n", notices));
        // The mystery limit is one per account.
        ui.mysteryGrid.GetComponentInChildren<MerchantSlotUI>().btnBuy.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Mỗi người chỉ được mua 1 BuaMayMan"));

        // Food counter: a dish for coins and the fixed row for a diamond.
        ui.tabQuanAn.onClick.Invoke();
        // Both food rows are bought in one pass, before any frame runs.
        foreach (var slot in ui.quanAnGrid.GetComponentsInChildren<MerchantSlotUI>())
            if (slot.txtName.text == mon.itemName || slot.txtName.text == "ThuocHoiMau") slot.btnBuy.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed($"Đã mua {mon.itemName} (-{mon.price} Xu)!") && Noticed("Đã mua ThuocHoiMau (-3 Kim Cương)!"), string.Join("\n", notices));
        // 5 - 3 = 2 diamonds.
        Assert.Equal(2, p.diamonds.Value);
        Assert.True(GameHost.RunUntil(() => Col("coins", p.accountUsername) == 100000 - price - 500 - mon.price));
        string inv = Inventory(p.accountUsername);
        Assert.Contains("BuaMayMan", inv);
        Assert.Contains(mon.itemName, inv);
    }

    [Fact]
    public void DeliveryBoardLoadsFillsAndTakesOrders()
    {
        // One order saved on the account comes back at login; level 10 fills a second slot (1 + level/10).
        string saved = "{\"nextQuestAvailableTime\":\"\",\"activeQuests\":[{\"questID\":\"don-1\",\"requiredItems\":[{\"itemName\":\"HatCaRot\",\"amount\":2}],\"rewardGold\":40,\"rewardExp\":12,\"isOnCooldown\":false,\"cooldownEndTime\":\"\"}]}";
        // Level 10 gives 1 + 10 / 10 = 2 slots: the saved order plus one newly drawn. The
        // inventory holds 3 seeds.
        var p = Enter("level = 10, coins = 0, current_xp = 0, delivery_data = '" + saved + "', inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"HatCaRot\",\"amount\":3}]}'");
        var orders = p.GetComponent<PlayerQuestManager>();
        Assert.Equal(2, orders.activeQuests.Count);
        Assert.Equal("don-1", orders.activeQuests[0].questID);
        Assert.Equal("HatCaRot", orders.activeQuests[1].requiredItems.Single().itemName);

        // The player walks into the board's area and clicks it: one row an order.
        var ui = DeliveryUIManager.Instance;
        var board = Find<DeliveryBoardTrigger>();
        p.transform.position = board.transform.position;
        PlayerLoopStandIn.SendMessage(board.gameObject, "OnTriggerEnter2D", p.GetComponent<Collider2D>());
        PlayerLoopStandIn.SendMessage(board.gameObject, "OnMouseDown");
        GameHost.Frame();
        Assert.True(ui.deliveryPanel.activeSelf);
        var rows = ui.contentTransform.GetComponentsInChildren<QuestUIElement>();
        Assert.Equal(2, rows.Length);
        Assert.Equal("HatCaRot x2", rows[0].txtItems.text);
        Assert.Equal("40 xu · 12 EXP", rows[0].txtReward.text);

        // Hand in the first: 2 of the 3 seeds go, 40 coins come.
        rows[0].btnSubmit.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Nộp nhiệm vụ thành công! Nhận 40 xu và 12 EXP."), string.Join("\n", notices));
        Assert.Equal(40, p.coins.Value);
        Assert.DoesNotContain(orders.activeQuests, q => q.questID == "don-1");
        // 3 seeds less the 2 handed in leaves an amount of 1.
        Assert.True(GameHost.RunUntil(() => Col("coins", p.accountUsername) == 40 && Inventory(p.accountUsername).Contains("\"amount\":1")), Inventory(p.accountUsername));

        // The second needs 2 seeds, one is left: refused. Then it is torn up: the slot waits 30 minutes.
        string second = orders.activeQuests.First(q => !q.isOnCooldown).questID;
        rows = ui.contentTransform.GetComponentsInChildren<QuestUIElement>();
        // Rows are looked up again after the hand-in and chosen by text and a live button, not by
        // position.
        var row = rows.First(r => r.txtItems.text == "HatCaRot x2" && r.btnSubmit.interactable);
        row.btnSubmit.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Không đủ vật phẩm trong balo để nộp nhiệm vụ!"));
        Assert.Equal(40, p.coins.Value);
        row.btnCancel.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Contains(orders.activeQuests, q => q.questID == second && q.isOnCooldown);
        // Either 29 or 30 minutes is accepted, because time passes between the cancel and this
        // read.
        Assert.Contains(ui.contentTransform.GetComponentsInChildren<QuestUIElement>(), r => r.txtItems.text.StartsWith("Đơn mới sau 29 phút") || r.txtItems.text.StartsWith("Đơn mới sau 30 phút"));
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT delivery_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("\"isOnCooldown\":true")));
    }

    [Fact]
    public void WandererQuestGoesToTheFirstTakerAndPaysOnHandIn()
    {
        var w = WandererManager.Instance;
        // Waits up to 10 s for the wanderer's first quest.
        Assert.True(GameHost.RunUntil(() => w.HasQuest, 10f), "a quest from the fallback items");
        Assert.Equal("HatCaRot", w.QuestItem);
        var a = Enter("coins = 0, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"HatCaRot\",\"amount\":9}]}'");
        var ui = WandererUI.Instance;
        Click(a, Scenes.ThuyHuu, typeof(NPC_Wanderer));
        Assert.True(ui.mainPanel.activeSelf);
        Assert.Equal("CÓ NHIỆM VỤ MỚI!", ui.txtQuestTitle.text);

        // Another player on his own client takes it first; A is refused.
        var b = Enter("coins = 0", newClient: true);
        TestGame.Act(b);
        // Calls the command on B's component directly. No screen is used, so `Local` does not need
        // to follow B.
        b.GetComponent<PlayerWanderer>().CmdAcceptQuest();
        Assert.True(GameHost.RunUntil(() => w.Accepter == b.accountUsername), w.Accepter);
        ActOn(a);
        ui.btnAccept.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Người khác nhanh tay hơn rồi!")), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => ui.txtQuestTitle.text == "Đã có người nhận"), ui.txtQuestTitle.text);

        // B leaves the server: the quest is free again; A takes it and hands it in for the coins.
        TestGame.Act(b);
        // Stops the client connection while acting as B, so B leaves the server.
        Assert.True(UnityEngine.Object.FindObjectOfType<FishNet.Managing.NetworkManager>().ClientManager.StopConnection());
        GameHost.Frame(5);
        // An empty Accepter means the quest is free again.
        Assert.Equal("", w.Accepter);
        ActOn(a);
        ui.btnAccept.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => w.Accepter == a.accountUsername), w.Accepter);
        Assert.True(GameHost.RunUntil(() => ui.txtQuestTitle.text == "NHIỆM VỤ CỦA BẠN"), ui.txtQuestTitle.text);
        // Read before the hand-in so the seeds left can be checked as 9 - amount.
        int amount = w.QuestAmount;
        Assert.True(ui.rewardChoiceGroup.activeSelf);
        ui.btnRewardGold.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Hoàn thành nhiệm vụ! nhận 3,000 xu.")), string.Join("\n", notices));
        Assert.True(GameHost.RunUntil(() => a.coins.Value == 3000), a.coins.Value.ToString());
        Assert.True(GameHost.RunUntil(() => Col("coins", a.accountUsername) == 3000 && Inventory(a.accountUsername).Contains("\"amount\":" + (9 - amount))), Inventory(a.accountUsername));

        // A second hand-in without taking the next quest is refused.
        ui.btnRewardGold.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn không phải người đang làm nhiệm vụ này.")));
        Assert.Equal(3000, a.coins.Value);

        // The next quest, taken and not brought back in time (3 to 7 minutes): it is dropped and the old man asks again.
        Assert.True(w.HasQuest);
        ui.btnAccept.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => w.Accepter == a.accountUsername), w.Accepter);
        // The wait is bounded by the quest's longest time plus 10 s.
        Assert.True(GameHost.RunUntil(() => w.Accepter == "", w.maxQuestSeconds + 10f), "expired");
        Assert.True(w.HasQuest);
    }

    [Fact]
    public void ElectionRunsFromDonationsThroughTheVoteToTheMayorsTax()
    {
        // A year of its own, so the cycle starts from an empty election: month 1 opens the donations.
        int year = 1000 + new System.Random().Next(100000);
        var tm = global::TimeManager.Instance;
        var em = FarmElectionManager.Instance;
        // 30-day months: 29 December moves to the 30th, then to 1 January. Two advances are needed
        // to reach month 1.
        tm.AdminSetTime(29, 12, year - 1, 8, 0);
        tm.AdminAdvanceToNextDay();
        tm.AdminAdvanceToNextDay();
        GameHost.Frame();
        Assert.Equal(1, em.currentPhase.Value);

        var a = Enter("level = 10, coins = 5000");
        var ui = FarmElectionUIManager.Instance;
        Click(a, Scenes.BauCu, typeof(NPCElectionInteraction));
        Assert.True(ui.uiPanel.activeSelf && ui.phase1Panel.activeSelf);
        ui.sliderDonateAmount.value = 2000;
        ui.btnDonate.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Đã góp 2,000 xu vào quỹ tranh cử! (Ngân sách chung: 2,000 xu)"), string.Join("\n", notices));
        Assert.Equal(3000, a.coins.Value);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT budget FROM farm_election WHERE season_year = {year}") == 2000));

        // Month 2: the vote. B (level 10) votes for A; the button greys out; a second vote is refused; a candidate may not vote.
        var b = Enter("level = 10, coins = 0", newClient: true);
        tm.AdminSetTime(30, 1, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        GameHost.Frame();
        Assert.Equal(2, em.currentPhase.Value);
        GameHost.Frame();
        // The first vote button belongs to A, the only candidate, with no votes so far.
        Assert.Equal(a.playerName.Value + " (0 phiếu)", ui.txtVoteCandidateNames[0].text);
        ui.btnVoteCandidates[0].onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Noticed("Đã bỏ phiếu!"), string.Join("\n", notices));
        GameHost.Frame();
        Assert.Equal(a.playerName.Value + " (1 phiếu)", ui.txtVoteCandidateNames[0].text);
        Assert.False(ui.btnVoteCandidates[0].interactable);
        // A second vote from the same player, sent without the screen.
        em.CastVoteServerRpc(0);
        GameHost.Frame(2);
        Assert.True(Noticed("Bạn đã bỏ phiếu rồi! Mỗi người chỉ được bỏ 1 phiếu."));
        TestGame.Act(a);
        // The candidate tries to vote, now acting as A.
        em.CastVoteServerRpc(0);
        GameHost.Frame(2);
        Assert.True(Noticed("Ứng cử viên không được phép bỏ phiếu!"));

        // Month 3: A's term. Only the mayor sets the tax, once a game day.
        tm.AdminSetTime(30, 2, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        Assert.Equal(3, em.currentPhase.Value);
        Assert.Equal(a.playerName.Value, em.mayorCharName.Value);
        TestGame.Act(b);
        em.SetTaxRateServerRpc(0.05f);
        GameHost.Frame(2);
        Assert.True(Noticed("Bạn không phải Trưởng Nông Trại!"));
        TestGame.Act(a);
        GameHost.Frame();
        Assert.True(ui.phase3MayorPanel.activeSelf);
        ui.taxRateSlider.value = 0.07f;
        ui.btnSetTax.onClick.Invoke();
        GameHost.Frame(2);
        // Compared to 3 decimal places because the rate is a float.
        Assert.Equal(0.07f, em.currentTaxRate.Value, 3);
        // The rate is compared as a whole percent, so 0.07 must be stored as 7.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT ROUND(tax_rate * 100) FROM farm_election WHERE season_year = {year}") == 7));
        ui.btnSetTax.onClick.Invoke();
        GameHost.Frame(2);
        Assert.True(Noticed("Mỗi ngày game chỉ được đổi Thuế 1 lần!"));
    }

    [Fact]
    public void TownProjectsComeBackAtStartAndCompleteOnDonations()
    {
        // The world snapshot holds 1,000 coins given to the barn: the projects come back with them when the server starts.
        RestartWithSnapshot("market_data", "{\"maxAnimalCapacity\":5,\"projects\":[{\"projectName\":\"Mở Rộng Chuồng Trại\",\"currentCoins\":1000,\"isCompleted\":false}],\"projectContributions\":[]}");
        var town = TownManager.Instance;
        Assert.True(GameHost.RunUntil(() => town.projects.Count == 2 && town.projects[0].currentCoins == 1000), "restored");

        var p = Enter("coins = 6000, mail_data = NULL");
        var ui = MayorUIManager.Instance;
        Click(p, Scenes.ThiTruong, typeof(NPCMayorInteraction));
        Assert.True(ui.mayorUIPanel.activeSelf);
        var rows = ui.contentContainer.GetComponentsInChildren<ProjectItemUI>();
        Assert.Equal(2, rows.Length);
        Assert.Equal("1,000 / 5,000 xu", rows[0].txtProgress.text);

        // More than the player has: nothing moves.
        rows[1].inputAmount.text = "9000";
        rows[1].btnDonate.onClick.Invoke();
        GameHost.Frame(2);
        // 9,000 is more than the 6,000 held, so neither the project nor the player changes.
        Assert.Equal(0, town.projects[1].currentCoins);
        Assert.Equal(6000, p.coins.Value);

        // 5,000 offered, 4,000 taken (what is left): the barn is done, capacity +5, the top donor is mailed 10 diamonds.
        rows[0].inputAmount.text = "5000";
        rows[0].btnDonate.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(town.projects[0].isCompleted);
        // Only the 4,000 still missing from 5,000 is taken: 6,000 - 4,000 = 2,000. Capacity goes
        // from 5 to 10.
        Assert.Equal(2000, p.coins.Value);
        Assert.Equal(10, town.maxAnimalCapacity.Value);
        Assert.Equal("<color=#00FF88>Đã hoàn thành!</color>", rows[0].txtProgress.text);
        Assert.False(rows[0].btnDonate.interactable);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Thưởng hoàn thành dự án")), "mail");
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT market_data FROM server_state WHERE id = 1") ?? "").Contains("\"isCompleted\":true")), "saved");
    }

    [Fact]
    public void WorldSnapshotLoadsAtStartAndSavesWithItsReport()
    {
        // The snapshot's clock comes back when the server starts.
        int year = 1000 + new System.Random().Next(100000);
        RestartWithSnapshot("time_data", "{\"minute\":30,\"hour\":10,\"day\":12,\"month\":3,\"year\":" + year + "}");
        var tm = global::TimeManager.Instance;
        Assert.True(GameHost.RunUntil(() => tm.currentYear.Value == year && tm.currentMonth.Value == 3 && tm.currentDay.Value == 12), $"{tm.currentDay.Value}/{tm.currentMonth.Value}/{tm.currentYear.Value}");

        // Saves asked for together are written once, 3 s later, with the readable report beside the program.
        string report = System.IO.Path.Combine(game.Folder, "worldstate_report.txt"), before = System.IO.Path.Combine(game.Folder, "worldstate_report_truoc.txt");
        var w = WorldSaveManager.Instance;
        // Lets the save asked for at start land first, so it cannot recreate the files deleted
        // next.
        GameHost.Frame(100);   // a save the start asked for is written first
        System.IO.File.Delete(report);
        System.IO.File.Delete(before);
        // Both calls come within one frame, so they are written as a single save.
        w.SaveWorldState();
        w.SaveWorldState();
        GameHost.Frame();
        // The write waits 3 s, so the report must not be there one frame later. The 3.2 s limit
        // below leaves 0.2 s to spare.
        Assert.False(System.IO.File.Exists(report));
        Assert.True(GameHost.RunUntil(() => System.IO.File.Exists(report), 3.2f), "report");
        GameHost.Frame(30);
        // The _truoc copy is made only when a second write moves the previous report aside. Its
        // absence shows both calls produced one write.
        Assert.False(System.IO.File.Exists(before));   // one write for both
        Assert.Contains($"Ngay 12/03/Nam {year}", System.IO.File.ReadAllText(report));
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT time_data FROM server_state WHERE id = 1") ?? "").Contains("\"year\":" + year)), "time saved");

        // With nothing asked, the autosave writes again after its interval (300 s): the report before is kept as _truoc.
        Assert.True(GameHost.RunUntil(() => System.IO.File.Exists(before), w.autosaveInterval + 5f), "autosave");
    }

    // A cycle of its own year up to the term: `mayor` funds the candidacy with `donation`, `voter` votes for him.
    static int ElectMayor(PlayerStats mayor, PlayerStats voter, int donation)
    {
        int year = 1000 + new System.Random().Next(100000);
        var tm = global::TimeManager.Instance;
        var em = FarmElectionManager.Instance;
        // Starting from the 30th, a single advance lands on 1 January.
        tm.AdminSetTime(30, 12, year - 1, 8, 0);
        tm.AdminAdvanceToNextDay();
        TestGame.Act(mayor);
        em.DonateForCandidacyServerRpc(donation);
        // Only this candidate donated, so the budget equals the donation.
        Assert.True(GameHost.RunUntil(() => em.currentBudget.Value == donation), "donated " + em.currentBudget.Value);
        tm.AdminSetTime(30, 1, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        TestGame.Act(voter);
        em.CastVoteServerRpc(0);
        Assert.True(GameHost.RunUntil(() => em.candidates.Count > 0 && em.candidates[0].votes == 1), "voted");
        tm.AdminSetTime(30, 2, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        Assert.Equal(3, em.currentPhase.Value);
        Assert.Equal(mayor.playerName.Value, em.mayorCharName.Value);
        return year;
    }

    [Fact]
    public void MayorTermTaxesSalesBuysBuffsAndSharesTheBudget()
    {
        var a = Enter("level = 10, coins = 300000");
        var b = Enter("level = 10, coins = 0, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"HatCaRot\",\"amount\":10}]}'", newClient: true);
        var em = FarmElectionManager.Instance;
        int year = ElectMayor(a, b, 200000);
        // The voter's reward: 30 % of the budget.
        Assert.Equal(60000, b.coins.Value);
        Assert.Equal(140000, em.currentBudget.Value);

        // The mayor adds his own coins (once a game hour) and buys the EXP day for 100,000 of the budget.
        TestGame.Act(a);
        em.MayorDonateServerRpc(1000);
        em.MayorDonateServerRpc(1000);
        GameHost.Frame(2);
        Assert.True(Noticed("Mỗi giờ game chỉ được góp Ngân Sách 1 lần!"), string.Join("\n", notices));
        // The second donation falls in the same game hour and is refused, so 140,000 + 1,000 =
        // 141,000.
        Assert.Equal(141000, em.currentBudget.Value);
        em.BuyBuffServerRpc(4);
        GameHost.Frame(2);
        Assert.True(em.expBuffActive.Value);
        // Buff 4 costs 100,000: 141,000 - 100,000 = 41,000.
        Assert.Equal(41000, em.currentBudget.Value);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT budget FROM farm_election WHERE season_year = {year}") == 41000), TestGame.Scalar($"SELECT budget FROM farm_election WHERE season_year = {year}") + " rows " + TestGame.Scalar($"SELECT COUNT(*) FROM farm_election WHERE season_year = {year}"));

        // 10 % sales tax: the citizen opens the sell counter and sells; the mayor gets the tax.
        em.SetTaxRateServerRpc(0.10f);
        GameHost.Frame(2);
        TestGame.Act(b);
        Click(b, Scenes.BanHang, typeof(NPCShopInteraction));
        Assert.True(ShopUIManager.Instance.shopPanel.activeSelf);
        int mayorBefore = a.coins.Value, citizenBefore = b.coins.Value;
        b.SellItemServerRpc(0, 10, "HatCaRot");
        GameHost.Frame(3);
        int tax = a.coins.Value - mayorBefore, net = b.coins.Value - citizenBefore;
        Assert.True(tax > 0 && net > 0, $"{tax} {net}");
        // The tax is taken from the gross sale, and gross = tax + net. At 10 %, a 200 coin sale
        // gives 20 to the mayor and 180 to the seller.
        Assert.Equal(Mathf.RoundToInt((tax + net) * 0.10f), tax);

        // Month 4 from day 15: the giveaway opens; 20 shares of the budget; a citizen claims one, once.
        var tm = global::TimeManager.Instance;
        // Day 14 moves to day 15, the first day the giveaway is open.
        tm.AdminSetTime(14, 4, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        Assert.True(em.giveawayEnabled.Value);
        TestGame.Act(a);
        em.SetGiveawayServerRpc(20);
        GameHost.Frame(2);
        // Integer division: 41,000 / 20 = 2,050 for each person.
        Assert.Equal(41000 / 20, em.giveawayAmountPerPerson.Value);
        TestGame.Act(b);
        int coins = b.coins.Value;
        em.ClaimGiveawayServerRpc();
        em.ClaimGiveawayServerRpc();
        GameHost.Frame(2);
        Assert.Equal(coins + 41000 / 20, b.coins.Value);
        Assert.True(Noticed("Bạn đã nhận quà Tán Tài rồi!"));

        // The impeachment petition: one signature of the five needed; the mayor may not sign.
        em.CastImpeachVoteServerRpc();
        GameHost.Frame(2);
        Assert.True(Noticed("Đã ký bãi nhiệm! (1/5 phiếu cần thiết)"), string.Join("\n", notices));
        TestGame.Act(a);
        em.CastImpeachVoteServerRpc();
        GameHost.Frame(2);
        Assert.True(Noticed("Trưởng không thể ký bãi nhiệm chính mình!"));
        Assert.Equal(1, em.impeachVotes.Value);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT impeach_votes FROM farm_election WHERE season_year = {year}") == 1));
    }

    [Fact]
    public void GiveawayPaysNothingOnceTheMayorSpentItsBudget()
    {
        var a = Enter("level = 10, coins = 300000");
        var b = Enter("level = 10, coins = 0", newClient: true);
        var em = FarmElectionManager.Instance;
        int year = ElectMayor(a, b, 145000);
        // A 145,000 donation less the voter's 30 % (43,500) leaves 101,500. That is 5,075 a share
        // over 20 shares, and after the 100,000 buff only 1,500 is left, below one share.
        Assert.Equal(101500, em.currentBudget.Value);

        // Month 4 from day 15: the mayor opens 20 shares of 5,075, then buys the EXP day for 100,000 of the budget.
        var tm = global::TimeManager.Instance;
        tm.AdminSetTime(14, 4, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        TestGame.Act(a);
        em.SetGiveawayServerRpc(20);
        GameHost.Frame(2);
        Assert.Equal(5075, em.giveawayAmountPerPerson.Value);
        em.BuyBuffServerRpc(4);
        GameHost.Frame(2);
        Assert.Equal(1500, em.currentBudget.Value);

        // What is left cannot pay a share: the claim is refused and no coins are made.
        TestGame.Act(b);
        int coins = b.coins.Value;
        em.ClaimGiveawayServerRpc();
        GameHost.Frame(2);
        Assert.True(Noticed("Ngân Sách đã cạn!"), string.Join("\n", notices));
        Assert.Equal(coins, b.coins.Value);
        Assert.Equal(1500, em.currentBudget.Value);
    }

    [Fact]
    public void DeliveryBoardReplacesATornOrderOnceItsWaitIsOver()
    {
        // Two orders torn up before logging out: one wait is over, the other has 20 minutes left.
        string Torn(string id, DateTime end) => "{\"questID\":\"" + id + "\",\"requiredItems\":[{\"itemName\":\"HatCaRot\",\"amount\":2}],\"rewardGold\":40,\"rewardExp\":12,\"isOnCooldown\":true,\"cooldownEndTime\":\"" + end.ToString("o") + "\"}";
        // Times are UTC with round-trip formatting, one minute past and 20 minutes ahead of now.
        string saved = "{\"nextQuestAvailableTime\":\"\",\"activeQuests\":[" + Torn("xe-1", DateTime.UtcNow.AddMinutes(-1)) + "," + Torn("xe-2", DateTime.UtcNow.AddMinutes(20)) + "]}";
        var p = Enter("level = 10, delivery_data = '" + saved + "'");
        var orders = p.GetComponent<PlayerQuestManager>();
        Assert.Equal(2, orders.activeQuests.Count);
        // The saved order whose wait had ended is replaced at login by a new order that is not
        // waiting. The one with 20 minutes left is kept.
        Assert.NotEqual("xe-1", orders.activeQuests[0].questID);
        Assert.False(orders.activeQuests[0].isOnCooldown);
        Assert.Equal("xe-2", orders.activeQuests[1].questID);
        Assert.True(orders.activeQuests[1].isOnCooldown);
        Assert.True(GameHost.RunUntil(() => { string d = TestGame.Text("SELECT delivery_data FROM accounts WHERE username = @u", p.accountUsername) ?? ""; return !d.Contains("xe-1") && d.Contains("xe-2"); }), "saved");
    }

    [Fact]
    public void FinishedTownProjectUnlocksItsFarmZone()
    {
        // No project funded and no plot saved yet: zone 2's plots are locked.
        RestartWithSnapshot("market_data", "{\"maxAnimalCapacity\":5,\"projects\":[],\"projectContributions\":[]}", "farm_data", "{\"plots\":[]}");
        var town = TownManager.Instance;
        var zone = GameObject.Find("KhuRuongSo2").GetComponentsInChildren<FarmPlot>();
        Assert.True(GameHost.RunUntil(() => town.projects.Count == 2), "projects");
        Assert.All(zone, z => Assert.Equal(FarmPlot.PlotState.Locked, z.currentState.Value));

        var p = Enter("coins = 20000, mail_data = NULL");
        Click(p, Scenes.ThiTruong, typeof(NPCMayorInteraction));
        // The second project. The 20,000 offered is all the player has, so coins drop to 0.
        var row = MayorUIManager.Instance.contentContainer.GetComponentsInChildren<ProjectItemUI>()[1];
        row.inputAmount.text = "20000";
        row.btnDonate.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(town.projects[1].isCompleted);
        Assert.Equal(0, p.coins.Value);
        Assert.All(zone, z => Assert.Equal(FarmPlot.PlotState.Raw, z.currentState.Value));
        // Both plots of zone 2 lie on KhuRuong2's row and must be saved as Raw.
        Assert.True(GameHost.RunUntil(() => JsonUtility.FromJson<GameSave.WorldFarmSaveData>(TestGame.Text("SELECT farm_data FROM server_state WHERE id = 1") ?? "{}")
            .plots.Count(s => s.posY == Scenes.KhuRuong2.y && s.state == (int)FarmPlot.PlotState.Raw) == 2), "plots saved");
    }

    [Fact]
    public void SceneObjectsComeBackFromTheWorldSnapshot()
    {
        // The snapshot: a day of its own year, the first plot of zone 2 tilled, and the merchant's stall as laid out that day.
        int year = 1000 + new System.Random().Next(100000);
        RestartWithSnapshot("time_data", "{\"minute\":0,\"hour\":9,\"day\":5,\"month\":2,\"year\":" + year + "}",
            "farm_data", "{\"plots\":[{\"posX\":" + Scenes.KhuRuong2.x + ",\"posY\":" + Scenes.KhuRuong2.y + ",\"sceneName\":\"SampleScene\",\"state\":2}]}",
            "shop_data", "{\"lastUpdatedDay\":5,\"ngayTuyetDoi\":" + (year * 360 + 2 * 30 + 5) + ",\"daMuaBiAn\":[],\"normalShop\":[{\"itemName\":\"HatBi\",\"price\":77}],\"mysteryShop\":[]}");
        var plots = GameObject.Find("KhuRuongSo2").GetComponentsInChildren<FarmPlot>();
        Assert.True(GameHost.RunUntil(() => plots[0].currentState.Value == FarmPlot.PlotState.Tilled), plots[0].currentState.Value.ToString());
        // Only the first plot is in the snapshot, so the second keeps its locked state.
        Assert.Equal(FarmPlot.PlotState.Locked, plots[1].currentState.Value);
        var m = Find<NPCMerchantManager>();
        Assert.True(GameHost.RunUntil(() => m.normalShop.Count == 1 && m.normalShop[0].price == 77), "stall");
        Assert.Equal("HatBi", m.normalShop[0].itemName);
    }

    [Fact]
    public void MayorBuysTheOtherBuffsAndReportsEachDay()
    {
        // The citizen has played today's minigames and mined a slot.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        var a = Enter("level = 10, coins = 3000000");
        // A reset time of 1e12 keeps the mined slot from clearing on its own. The play date is
        // today's local date, so the counts 5 and 1 count as today's.
        var b = Enter("level = 10, coins = 0, mining_data = '{\"nextGlobalResetTime\":1e12,\"minedSlots\":[3]}', minigame_data = '{\"lastPlayDate\":\"" + today + "\",\"playCounts\":[5,1,0,0,0,0]}'", newClient: true);
        var chat = new List<string>();
        FishNet.InstanceFinder.ClientManager.RegisterBroadcast<WorldChatBroadcastMsg>((msg, ch) => chat.Add(msg.message));
        var em = FarmElectionManager.Instance;
        var tm = global::TimeManager.Instance;
        // Buffs 0 to 3 together spend 1,380,000, which leaves the 20,000 checked below.
        int year = ElectMayor(a, b, 2000000);   // 1,400,000 left after the voter's 30 %
        Assert.Single(b.GetComponent<PlayerMiningManager>().minedSlots);

        // Day 30: the month's boss leaves; the mayor's daily report goes to everyone.
        tm.AdminSetTime(29, 3, year, 8, 0);
        tm.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        var boss = WorldBossManager.Instance;
        Assert.False(boss.isBossActive.Value);
        Assert.Contains(chat, c => c.StartsWith("[BÁO CÁO NHIỆM KỲ] Trưởng [" + a.playerName.Value + "]") && c.Contains("Vé/buff giúp dân: 0 lần"));

        // Buffs 0-3 from the mayor's panel: mining turns back, the boss, 3 more minigame plays, tonight's golden hour.
        TestGame.Act(a);
        var ui = FarmElectionUIManager.Instance;
        foreach (var btn in new[] { ui.btnBuffMining, ui.btnBuffBoss, ui.btnBuffPardon, ui.btnBuffGoldenHour }) btn.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal(20000, em.currentBudget.Value);
        Assert.Empty(b.GetComponent<PlayerMiningManager>().minedSlots);
        Assert.True(boss.isBossActive.Value);
        // The pardon takes 3 plays off each count without going below zero: 5 becomes 2, and 1
        // becomes 0, which saves as [2,0,0,0,0,0].
        Assert.Equal(2, b.GetGameAttempts(0));
        Assert.Equal(0, b.GetGameAttempts(1));
        Assert.True(em.GioVangHomNay());
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT minigame_data FROM accounts WHERE username = @u", b.accountUsername) ?? "").Contains("[2,0,0,0,0,0]")), "plays saved");

        // The next day: the golden hour is over, the report counts the 4 buffs, and mining may be bought only every 2 days.
        chat.Clear();
        tm.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        Assert.False(em.goldenHourActive.Value);
        Assert.Contains(chat, c => c.Contains("Vé/buff giúp dân: 4 lần") && c.Contains("Ngân sách hiện tại: 20,000 xu"));
        ui.btnBuffMining.onClick.Invoke();
        GameHost.Frame(2);
        // A day after the last mining buff, a second one is refused and the budget stays at
        // 20,000.
        Assert.True(Noticed("Bùa này mỗi 2 ngày game chỉ mua được 1 lần. Còn 1 ngày game nữa."), string.Join("\n", notices));
        Assert.Equal(20000, em.currentBudget.Value);
    }

    [Fact]
    public void FiveSignaturesImpeachTheMayor()
    {
        var a = Enter("level = 10, coins = 1000");
        var citizens = Enumerable.Range(0, 5).Select(i => Enter("level = 10, coins = 0", newClient: true)).ToList();
        var em = FarmElectionManager.Instance;
        // citizens[0] votes and is paid as voter, and still signs below.
        int year = ElectMayor(a, citizens[0], 1000);
        TestGame.Act(a);
        em.SetTaxRateServerRpc(0.05f);

        // Each citizen signs from the board; the fifth signature (the minimum, above 30 % of the mayor's 1 vote) deposes him.
        var ui = FarmElectionUIManager.Instance;
        foreach (var c in citizens)
        {
            TestGame.Act(c);
            ui.btnImpeach.onClick.Invoke();
            GameHost.Frame(2);
        }
        // The notice of the fourth signature. The fifth deposes the mayor instead.
        Assert.True(Noticed("Đã ký bãi nhiệm! (4/5 phiếu cần thiết)"));
        Assert.True(em.isImpeached.Value);
        // Impeachment sets the tax rate back to zero, and the row below is checked for the same.
        Assert.Equal(0f, em.currentTaxRate.Value);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT is_impeached FROM farm_election WHERE season_year = {year}") == 1
            && TestGame.Scalar($"SELECT tax_rate * 100 FROM farm_election WHERE season_year = {year}") == 0), "impeached row");

        // The deposed mayor can no longer set the tax.
        TestGame.Act(a);
        em.SetTaxRateServerRpc(0.05f);
        GameHost.Frame(2);
        Assert.True(Noticed("Hiện không có nhiệm kỳ Trưởng Nông Trại!"));
    }
}
