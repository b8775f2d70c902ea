// The farming area's jobs, started where the player starts them (the plot click and the farm panel's buttons, the NPC boards, the
// item handlers, else the client's own server call), with what comes back to the client and the rows in the database.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public partial class FarmingTests : IDisposable
{
    /// <summary>
    /// Hat is the item every planting here uses and Cu is what a harvest puts in the bag; the
    /// counts in the tests are checked against these two names.
    /// </summary>
    const string Hat = "Hạt Giống Củ Cải Trắng", Cu = "Củ Cải Trắng";
    /// <summary>
    /// xUnit builds a new instance for each fact, so this initializer runs Fresh once per test, and
    /// Dispose tears down whichever TestGame the field holds last, including a boot made inside the
    /// test.
    /// </summary>
    TestGame game = Fresh();   // replaced by a new boot where a test restarts the server

    // The world's saved plots, troughs, animals and rentals outlive a run (server_state, land_rentals): each test starts from an empty
    // world. The stopped server of the previous test may still be writing its last snapshot: the row is emptied until it stays empty.
    static TestGame Fresh()
    {
        // Measures how long the snapshot columns have stayed empty; it restarts whenever a written
        // snapshot is found again.
        var still = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 50 ms and stops once 300 ms pass with nothing found, or after 5 s in total
        // whatever the state; a snapshot seen at 120 ms restarts the quiet clock, so the loop
        // lasts at least 420 ms.
        for (var total = System.Diagnostics.Stopwatch.StartNew(); still.ElapsedMilliseconds < 300 && total.ElapsedMilliseconds < 5000; System.Threading.Thread.Sleep(50))
            if (TestGame.Scalar("SELECT COUNT(*) FROM server_state WHERE farm_data IS NOT NULL OR livestock_data IS NOT NULL OR trap_data IS NOT NULL") > 0)
            {
                // All three snapshot columns are cleared together, and the row is kept.
                TestGame.Sql("UPDATE server_state SET farm_data = NULL, livestock_data = NULL, trap_data = NULL");
                still.Restart();
            }
        // Rentals are deleted and hired workers set inactive so no rental or worker carries over.
        // Both statements share one try: a MySqlException from either is swallowed, and if the
        // DELETE throws, the UPDATE is not run. The boot goes ahead in every case.
        try { TestGame.Sql("DELETE FROM land_rentals"); TestGame.Sql("UPDATE farm_workers SET is_active = 0"); } catch (MySql.Data.MySqlClient.MySqlException) { }
        // The server boots only after the clearing, so it reads the emptied state.
        return new TestGame();
    }
    public void Dispose() => game.Dispose();

    /// <summary>
    /// Builds the inventory_data assignment that Login writes into the account row, e.g.
    /// Items(("A", 2)) gives inventory_data = '{"items":[{"itemName":"A","amount":2}]}'. With no
    /// arguments the list is empty. Callers append further assignments after a comma.
    /// </summary>
    static string Items(params (string name, int amount)[] items) =>
        "inventory_data = '{\"items\":[" + string.Join(",", items.Select(i => "{\"itemName\":\"" + i.name + "\",\"amount\":" + i.amount + "}")) + "]}'";

    /// <summary>
    /// The common farm's plots are the children of NongTraiChung, taken in scene order, so an index
    /// names the same plot in every test.
    /// </summary>
    static FarmPlot Plot(int i) => GameObject.Find("NongTraiChung").transform.GetChild(i).GetComponent<FarmPlot>();

    // Đứng cạnh ô rồi bấm vào nó (ClickablePlot: chín thì thu, không thì mở bảng hành động).
    static void Click(PlayerStats p, FarmPlot plot) => ClickOn(p, plot.gameObject);

    /// <summary>
    /// One plot's whole cycle through the farm panel and the plot click: raw to tilled, planted,
    /// stage 0 to 2 by two waterings, then the harvest.
    /// </summary>
    [Fact]
    public void TillPlantWaterGrowAndHarvestACommonPlot()
    {
        // Two seeds go in; planting one must leave one on the server.
        var p = game.Login(row: Items((Hat, 2)));
        var plot = Plot(0);
        var ui = FarmUIManager.Instance;
        // An unripe plot opens the action panel, so the panel's selected plot becomes this one and
        // its label reads the raw state.
        Click(p, plot);
        Assert.Same(plot, ui.DangChon);
        Assert.Equal("Trạng thái: Đất hoang", ui.txtCropName.text);

        // HP is read before tilling so the drop can be checked afterwards.
        float hp = p.CurrentHealth;
        ui.btnTill.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Tilled, 2f), "tilled");
        Assert.True(p.CurrentHealth < hp, "tilling costs HP");

        // Select only picks the bag slot; the Plant button then uses the selected seed.
        Select(Hat);   // chọn túi hạt trong ba lô rồi bấm Gieo
        ui.btnPlant.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Planted, 2f), "planted");
        Assert.Equal(p.playerName.Value, plot.cropOwnerName.Value);
        Assert.Equal(1, p.ServerCountItem(Hat));

        // Chưa tưới thì không lớn; tưới rồi thì lớn theo giờ mạng tới khi chín.
        GameHost.Frame(150);
        // After 150 frames unwatered, the stage is still 0.
        Assert.Equal(0, plot.currentStage.Value);
        // The plot is clicked again so the panel has it selected before Water is pressed.
        Click(p, plot);
        ui.btnWater.onClick.Invoke();
        // Each watering advances one stage, 0 to 1 here and 1 to 2 below, and stage 2 is ripe.
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == 1, 5f), "grows a stage once watered");
        ui.btnWater.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == 2, 5f), "ripe");
        // The panel's remaining-time text is read after this click; only the next click harvests.
        Click(p, plot);
        Assert.Equal("<color=#7CFF9A>Đã trưởng thành! Có thể thu hoạch</color>", ui.txtRemainingTime.text);

        Click(p, plot);   // chín: bấm là thu
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Dead, 2f), "harvested");
        // Counted on the server's bag, not the client's.
        Assert.Equal(3, p.ServerCountItem(Cu));   // 2 + 1 cho chủ ruộng
        // The database check below is a single read, so 90 frames pass first to let the account
        // save write inventory_data.
        GameHost.Frame(90);
        Assert.Contains(Cu, TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername));
    }

    /// <summary>
    /// Reads every text under the [GameNotice] object, inactive ones included. With no such object
    /// it returns an empty array, so Shown is false rather than throwing.
    /// </summary>
    static string[] Notices()
    {
        var go = GameObject.Find("[GameNotice]");
        return go == null ? new string[0] : go.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToArray();
    }
    /// <summary>
    /// Substring match, so a message followed by a name or number can be found by its fixed part.
    /// </summary>
    static bool Shown(string part) => Notices().Any(n => n.Contains(part));

    // Người chơi p bấm từ máy của mình.
    static void Use(PlayerStats p) { TestGame.Act(p); PlayerStats.Instance = p; }

    /// <summary>
    /// Two accounts on one plot: a plants, fertilises and ripens it as admin; b is refused the
    /// destroy and harvests it as a theft.
    /// </summary>
    [Fact]
    public void FertiliseAdminRipenClearAndTheftShareTheCrop()
    {
        // One seed and one fertiliser, with 0 diamonds, so the second fertilising has neither
        // fertiliser nor diamonds; is_admin allows the ripen command.
        var a = game.Login(row: Items((Hat, 1), ("Phân Bón", 1)) + ", diamonds = 0, is_admin = 1");
        // b gets 1 diamond, one short of the 2 the destroy needs.
        var b = game.Login(newClient: true, row: "diamonds = 1");
        var plot = Plot(1);
        var fi = plot.GetComponent<FarmInteraction>();
        // The server calls below go out from a's client and count as a's.
        Use(a);
        a.transform.position = plot.transform.position;
        // The server calls are made on the plot's FarmInteraction directly, not through the panel.
        fi.TillPlotServerRpc();
        // Two frames let the till land before the plant request.
        GameHost.Frame(2);
        fi.PlantPlotServerRpc(Hat);
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Planted, 2f), "planted");

        // Bón: dùng Phân Bón; lần sau không còn phân, không đủ 5 kim cương thì bị từ chối.
        fi.FertilizePlotServerRpc();
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == 1, 2f), "fertilised");
        Assert.Equal(0, a.ServerCountItem("Phân Bón"));
        // The second finds no fertiliser and 0 diamonds: refused, and the stage stays 1.
        fi.FertilizePlotServerRpc();
        Assert.True(GameHost.RunUntil(() => Shown("không đủ 5 kim cương để bón"), 2f), string.Join("|", Notices()));
        Assert.Equal(1, plot.currentStage.Value);

        // Admin: "Cây lớn ngay".
        a.CmdAdminTimeSpace(1, "");
        // The admin ripen is checked after two frames without polling: stage 2.
        GameHost.Frame(2);
        Assert.Equal(2, plot.currentStage.Value);

        // B: phá cây người khác cần 2 kim cương (có 1) → không được; hái trộm → +1 tội ác, chia một nửa cho người gieo.
        Use(b);
        b.transform.position = plot.transform.position;
        // b, with 1 diamond, is refused, so the plot stays Planted.
        fi.DestroyPlotServerRpc();
        GameHost.Frame(2);
        Assert.Equal(FarmPlot.PlotState.Planted, plot.currentState.Value);
        // Crime points are read first so the theft's +1 can be checked.
        int crime = b.crimePoints.Value;
        // b's click on the ripe plot harvests it as b.
        Click(b, plot);
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Dead, 2f), "harvested by the thief");
        Assert.Equal(crime + 1, b.crimePoints.Value);
        // One crop each: one to the thief and one to the planter.
        Assert.Equal(1, b.ServerCountItem(Cu));
        Assert.Equal(1, a.ServerCountItem(Cu));
        Assert.True(GameHost.RunUntil(() => Shown("Hái trộm ruộng của " + a.playerName.Value), 2f), string.Join("|", Notices()));

        // Ô chết tự về đất hoang sau deadDuration giây (giờ mạng).
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Raw, 15f), "dead plot turns raw");
    }

    // Đi qua cổng của map đang đứng sang map khác (như LoginTests: bước lên cổng từ bên cạnh).
    internal static void WalkTo(PlayerStats p, string map)
    {
        // Single requires exactly one portal in the player's current scene leading to the map, so
        // a missing or doubled portal fails here.
        var portal = MapPortal.TatCa.Single(c => c.gameObject.scene == p.gameObject.scene && c.targetSceneName == map);
        // The player waits two frames three units to the left, then is moved onto the portal, so
        // the portal sees an arrival.
        Place(p, portal.transform.position + new Vector3(-3f, 0f));
        GameHost.Frame(2);
        Place(p, portal.transform.position);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == map, 5f), "arrived in " + map);
        // Thirty frames after the scene change, before the caller goes on in the new map.
        GameHost.Frame(30);
    }
    /// <summary>
    /// Both the transform and the Rigidbody2D are moved, so the physics body and the drawn position
    /// agree.
    /// </summary>
    static void Place(PlayerStats p, Vector3 at)
    {
        p.transform.position = at;
        p.GetComponent<Rigidbody2D>().position = at;
    }
    /// <summary>
    /// The player is put half a unit to the right of the target and its OnMouseDown is sent, then
    /// two frames pass for the result. Tests that need to be out of range move the player again
    /// after this.
    /// </summary>
    static void ClickOn(PlayerStats p, GameObject target)
    {
        Place(p, target.transform.position + new Vector3(0.5f, 0f));
        PlayerLoopStandIn.SendMessage(target, "OnMouseDown");
        GameHost.Frame(2);
    }
    /// <summary>
    /// The rental board's slot rows, in container order; slot 0 is the first plot group offered.
    /// </summary>
    static LandRentalSlotUI[] Slots() => LandRentalUI.Instance.slotContainer.GetComponentsInChildren<LandRentalSlotUI>();
    /// <summary>
    /// Counts only active contracts, so an evicted rental counts 0.
    /// </summary>
    static long Rentals(string user) => TestGame.Scalar("SELECT COUNT(*) FROM land_rentals WHERE tenant_username = @u AND is_active = 1", user);

    /// <summary>
    /// A land plot rented for coins at the landlord's board: refusals for too few diamonds and for
    /// a second plot, a 30-day renewal, tilling by the tenant only, and eviction a year on.
    /// </summary>
    [Fact]
    public void RentALandPlotAtTheLandlordFarmItRenewAndLoseItAfterTheGrace()
    {
        // 100000 coins and 1 diamond: enough for the coin price but short of the 3 diamonds.
        var a = game.Login(row: "coins = 100000, diamonds = 1");
        WalkTo(a, "Land");
        var group = UnityEngine.Object.FindObjectsByType<LandPlotGroup>(FindObjectsSortMode.None).Single(g => g.plotGroupId == "Dat1");
        var plot = group.farmPlots[0];
        // An unrented plot is Locked, and renting turns it Raw.
        Assert.Equal(FarmPlot.PlotState.Locked, plot.currentState.Value);

        ClickOn(a, GameObject.Find("NPC_LandLord"));
        Assert.True(LandRentalUI.Instance.mainPanel.activeSelf, "the rental board opens");
        Assert.Equal(2, Slots().Length);
        Assert.Contains("3 kim cương", Slots()[0].txtPrice.text);

        // Thiếu kim cương: từ chối; trả xu: thuê được, ô mở khoá, hợp đồng vào land_rentals.
        Slots()[0].btnRentDiamonds.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shown("Bạn cần 3 kim cương để thuê đất này!"), 2f), string.Join("|", Notices()));
        Slots()[0].btnRentCoins.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => group.isRented.Value, 2f), "rented");
        GameHost.Frame(2);
        // The rent cost 100000 − 71000 = 29000 coins.
        Assert.Equal(71000, a.coins.Value);
        Assert.Equal(a.playerName.Value, group.tenantCharname.Value);
        Assert.Equal(FarmPlot.PlotState.Raw, plot.currentState.Value);
        Assert.Equal(1, Rentals(a.accountUsername));
        Assert.Contains(a.playerName.Value, Slots()[0].txtOwnerName.text);

        // Mỗi người một mảnh.
        Slots()[1].btnRentCoins.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shown("Mỗi người chỉ được thuê một mảnh."), 2f), string.Join("|", Notices()));

        // Gia hạn thêm 30 ngày.
        int end = LandRentalManager.ToAbsoluteDay(group.rentEndYear.Value, group.rentEndMonth.Value, group.rentEndDay.Value);
        Slots()[0].btnRenewCoins.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => LandRentalManager.ToAbsoluteDay(group.rentEndYear.Value, group.rentEndMonth.Value, group.rentEndDay.Value) == end + 30, 2f), "renewed");
        // The renewal cost the same 29000: 71000 − 42000.
        Assert.Equal(42000, a.coins.Value);

        // Chủ đất cày được ô của mình; người khác thì không.
        var b = game.Login(newClient: true);
        Use(b);
        WalkTo(b, "Land");
        Place(b, plot.transform.position);
        // b, who is not the tenant, asks to till: after 3 frames the plot is still Raw.
        plot.GetComponent<FarmInteraction>().TillPlotServerRpc();
        GameHost.Frame(3);
        Assert.Equal(FarmPlot.PlotState.Raw, plot.currentState.Value);
        Use(a);
        Place(a, plot.transform.position);
        plot.GetComponent<FarmInteraction>().TillPlotServerRpc();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Tilled, 2f), "the tenant tills");

        // Quá hạn ân hạn (một năm sau): bị tịch thu, ô khoá lại, hợp đồng hết hiệu lực.
        var tm = global::TimeManager.Instance;
        // Arguments are day, month, year, hour, minute, as the other calls use them: the same date
        // one year on, at 6:00.
        tm.AdminSetTime(tm.currentDay.Value, tm.currentMonth.Value, tm.currentYear.Value + 1, 6, 0);
        Assert.True(GameHost.RunUntil(() => !group.isRented.Value, 2f), "evicted");
        Assert.Equal(FarmPlot.PlotState.Locked, plot.currentState.Value);
        Assert.Equal(0, Rentals(a.accountUsername));
    }

    /// <summary>
    /// Cooking at the stove: a matching recipe, a second dish, a failed mix, a batch the server
    /// cannot pay for, and ingredients returning from the pot on close.
    /// </summary>
    [Fact]
    public void CookAtTheStoveBurnAMismatchAndGetThePotBackOnClose()
    {
        // Three crops, one fertiliser and one egg: enough for one batch of two, then a failed mix,
        // and then a pot the server bag can no longer cover.
        var p = game.Login(row: Items((Cu, 3), ("Phân Bón", 1), ("Trứng Gà", 1)) + ", huong_dan = 1000");   // past the tutorial, which closes open panels
        var ui = CookingUI.Instance;
        var stove = GameObject.Find("BepLo");
        // Five units off, then onto the stove, so the player walks into its area before clicking,
        // as OpenStove does.
        Place(p, stove.transform.position + new Vector3(5f, 0f));
        GameHost.Frame(2);
        Place(p, stove.transform.position);   // đi vào vùng bếp rồi bấm bếp
        GameHost.Frame(3);
        PlayerLoopStandIn.SendMessage(stove, "OnMouseDown");
        Assert.True(ui.cookingPanel.activeSelf, "the cooking panel opens");

        // 2 Củ Cải Trắng khớp công thức ComRang (1 củ một mẻ): 2 mẻ, sổ công thức mở món, lưu cooking_data.
        ui.potSlots[0].AddItem(ItemData.FindItem(Cu), 2);
        ui.btnCook.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.outcomePanel.activeSelf, 6f), "outcome shown");
        Assert.Equal("Nấu thành công x2 ComRang!", ui.outcomeText.text);
        // 3 − 2 = 1 crop left on the server, and 2 dishes.
        Assert.Equal(1, p.ServerCountItem(Cu));
        Assert.Equal(2, p.ServerCountItem("ComRang"));
        var cook = p.GetComponent<PlayerCookingManager>();
        Assert.Contains("ComRang", cook.unlockedRecipes);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT cooking_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("ComRang"), 6f), "cooking_data saved");

        // Món thứ hai trong sổ: 1 Trứng Gà thành Trứng Luộc, "Món ăn khác nhau" lên 2.
        long MonKhacNhau() => Serialized.Get<ThanhTuuSaveData>(p, "thanhTuu").muc.Single(m => m.id == "MonKhacNhau").dem;
        Assert.Equal(1, MonKhacNhau());
        GameHost.Frame(120);
        ui.potSlots[0].AddItem(ItemData.FindItem("Trứng Gà"), 1);
        ui.btnCook.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.outcomePanel.activeSelf, 6f), "outcome shown");
        Assert.Equal("Nấu thành công x1 Trứng Luộc!", ui.outcomeText.text);
        Assert.Equal(1, p.ServerCountItem("Trứng Luộc"));
        Assert.Equal(2, MonKhacNhau());

        // Không khớp công thức: món hỏng (Rác Thải).
        GameHost.Frame(120);
        // A crop plus a fertiliser matches no recipe.
        ui.potSlots[0].AddItem(ItemData.FindItem(Cu), 1);
        ui.potSlots[1].AddItem(ItemData.FindItem("Phân Bón"), 1);
        ui.btnCook.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.outcomePanel.activeSelf, 6f), "outcome shown");
        Assert.Equal("Nấu thất bại! Bạn nhận được Rác Thải.", ui.outcomeText.text);
        Assert.Equal(1, p.ServerCountItem("Rác Thải"));
        // The failed mix still used the crop: 1 − 1 = 0.
        Assert.Equal(0, p.ServerCountItem(Cu));

        // Nồi có món mà ba lô server không có: huỷ mẻ, không mất gì. Đóng bếp: nguyên liệu trong nồi về lại ba lô.
        GameHost.Frame(120);
        // The server bag has no crop left, so this pot cannot be paid for: the batch is dropped
        // and the dish count stays 2.
        ui.potSlots[0].AddItem(ItemData.FindItem(Cu), 1);
        ui.btnCook.onClick.Invoke();
        GameHost.Frame(60);
        Assert.True(ui.btnCook.interactable, "aborted: the cook button is back");
        Assert.Equal(2, p.ServerCountItem("ComRang"));
        // Closing through the panel empties the pot.
        ui.CloseCookingUI();
        Assert.False(ui.cookingPanel.activeSelf);
        Assert.Null(ui.potSlots[0].currentItem);

        // Mở lại bếp, kéo món từ ba lô vào nồi rồi đóng bằng nút X của ba lô: bảng nấu đóng theo, món về lại ba lô.
        var inv = InventoryManager.Instance;
        // The client bag must show both dishes before one is dragged from it.
        Assert.True(GameHost.RunUntil(() => inv.GetItemCount("ComRang") == 2, 2f), "the bag shows the dishes");
        PlayerLoopStandIn.SendMessage(stove, "OnMouseDown");
        Assert.True(ui.cookingPanel.activeSelf, "the cooking panel opens again");
        // A drag is played by setting the static dragged slot, dropping on the pot and clearing it
        // again, so later drops do not see this slot.
        InventorySlot.slotBeingDragged = inv.allBackpackSlots.Select(s => s.GetComponent<InventorySlot>()).First(s => s.currentItem != null && s.currentItem.itemName == "ComRang");
        ui.potSlots[0].OnDrop(null);
        InventorySlot.slotBeingDragged = null;
        // The client bag shows none while the dishes sit in the pot.
        Assert.Equal(0, inv.GetItemCount("ComRang"));
        inv.btnCloseInventory.onClick.Invoke();
        Assert.False(ui.cookingPanel.activeSelf);
        Assert.Null(ui.potSlots[0].currentItem);
        GameHost.Frame(30);
        // Thirty frames after closing through the bag's X, the dishes are back in the client bag;
        // the server count never changed.
        Assert.Equal(2, inv.GetItemCount("ComRang"));
        Assert.Equal(2, p.ServerCountItem("ComRang"));
    }

    /// <summary>
    /// Mining: one slot mined at level 2, refused again until the reset, and refused for a slot
    /// above the player's level.
    /// </summary>
    [Fact]
    public void MineOreSlotsGatedByLevelThatResetAfterTwoGameDays()
    {
        // Level 2 opens slot 1 but not slot 3; full health leaves room for the 5 HP cost.
        var p = game.Login(row: "level = 2, current_health = 100");
        WalkTo(p, "KhuVucRung");
        var mining = p.GetComponent<PlayerMiningManager>();
        var node = GameObject.Find("MoDa_1");
        Place(p, node.transform.position);
        GameHost.Frame(3);
        float hp = p.CurrentHealth;
        PlayerLoopStandIn.SendMessage(node, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => mining.minedSlots.Contains(1), 2f), "slot 1 mined");
        Assert.Equal(1, p.ServerCountItem("Chip Hỏng"));
        // Mining costs exactly 5 HP.
        Assert.Equal(hp - 5f, p.CurrentHealth);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mining_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("minedSlots"), 6f),
            "mining_data: " + TestGame.Text("SELECT mining_data FROM accounts WHERE username = @u", p.accountUsername));

        // Ô đã đào trong chu kỳ, ô trên cấp người chơi: từ chối.
        mining.CmdMineSlot(1);
        Assert.True(GameHost.RunUntil(() => Shown("Mỏ đá này đã được khai thác"), 2f), string.Join("|", Notices()));
        // The player stands at MoDa_3 before asking for slot 3, so the refusal is about the level.
        Place(p, GameObject.Find("MoDa_3").transform.position);
        GameHost.Frame(3);
        mining.CmdMineSlot(3);
        Assert.True(GameHost.RunUntil(() => Shown("Mỏ số 3 chưa mở khóa!"), 2f), string.Join("|", Notices()));
        Assert.Equal(1, p.ServerCountItem("Chip Hỏng"));

        // Hai ngày game sau: các ô mỏ mở lại.
        var tm = global::TimeManager.Instance;
        // Three day advances are made; the reset is then polled for up to 2 s.
        for (int i = 0; i < 3; i++) tm.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => mining.minedSlots.Count == 0, 2f), "reset");
    }

    /// <summary>
    /// The hive by day and by night: stung when standing on it in daylight, and at night honey or a
    /// failure notice, with no HP lost, then a cooldown refusal.
    /// </summary>
    [Fact]
    public void BeesStingByDayAndHoneyIsCollectedWithACooldown()
    {
        var p = game.Login(row: "current_health = 100");
        WalkTo(p, "KhuVucRung");
        var hive = GameObject.Find("ToOng").GetComponent<BeehiveAI>();
        var tm = global::TimeManager.Instance;

        // Ban ngày: đứng sát tổ là bị đốt.
        tm.AdminSetTime(0, 0, 0, 10, 0);
        float hp = p.CurrentHealth;
        Place(p, hive.transform.position);
        // Standing on the hive in daylight: it turns aggressive and HP drops within 4 s.
        Assert.True(GameHost.RunUntil(() => hive.aggro.Value && p.CurrentHealth < hp, 4f), "stung by day");

        // Ban đêm: ong ngủ; lấy mật mất 2.5 s, rồi có kết quả; lấy lại ngay thì tổ còn cáu.
        tm.AdminSetTime(0, 0, 0, 22, 0);
        Assert.True(GameHost.RunUntil(() => !hive.aggro.Value, 2f), "calm at night");
        hp = p.CurrentHealth;
        PlayerLoopStandIn.SendMessage(hive.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Shown("Đang lấy mật..."), 2f), string.Join("|", Notices()));
        // Either outcome is accepted, and the honey count below follows which notice was shown.
        Assert.True(GameHost.RunUntil(() => Shown("Bạn lấy được 1x Lọ Mật Ong!") || Shown("Đàn ong hung quá"), 4f), string.Join("|", Notices()));
        Assert.Equal(Shown("Bạn lấy được") ? 1 : 0, p.ServerCountItem("Lọ Mật Ong"));
        Assert.Equal(hp, p.CurrentHealth);
        // A second click right away meets the hive's cooldown.
        PlayerLoopStandIn.SendMessage(hive.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Shown("Tổ ong còn cáu vì bạn vừa lấy."), 2f), string.Join("|", Notices()));
    }

    // Chọn món trong ba lô (bấm ô: InventoryManager giữ ô đang chọn).
    static void Select(string item)
    {
        // Waits up to 2 s for the item in the client bag, then opens the action menu on the first
        // slot holding it, which makes that slot the selected one. No button is pressed.
        var inv = InventoryManager.Instance;
        Assert.True(GameHost.RunUntil(() => inv.allBackpackSlots.Any(g => g.GetComponent<InventorySlot>().currentItem?.itemName == item), 2f), item + " in the backpack");
        inv.ShowActionMenu(inv.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).First(s => s.currentItem?.itemName == item));
    }

    /// <summary>
    /// A village chicken from release to its end: fed from the trough, petted, grown and laying
    /// over game days, then gone after its last egg with its meat dropped.
    /// </summary>
    [Fact]
    public void FillTheTroughTheChickenEatsGrowsLaysAndDropsItsMeatAfterItsLastHarvest()
    {
        // Two feed portions, one to fill the trough and one left over, and one chicken.
        var p = game.Login(row: Items(("Thức ăn gia súc", 2), ("Gà Trắng", 1)));
        var trough = GameObject.Find("MangAn").GetComponent<Trough>();
        var tm = global::TimeManager.Instance;

        // Dùng "Gà Trắng" trong ba lô cạnh máng: con gà được thả vào chuồng của làng.
        Place(p, trough.transform.position + new Vector3(1f, 0f));
        Select("Gà Trắng");
        InventoryManager.Instance.btnUse.onClick.Invoke();
        AnimalAI hen = null;
        // The chicken is captured inside the polled lambda; SingleOrDefault fails if more than one
        // spawned animal has this player as its releaser.
        Assert.True(GameHost.RunUntil(() => (hen = AnimalAI.AllAnimals.SingleOrDefault(a => a != null && a.IsSpawned && a.chuThaTen.Value == p.playerName.Value)) != null, 2f), "released");
        Assert.Equal(0, p.ServerCountItem("Gà Trắng"));

        // Bấm máng khi chưa chọn thức ăn: chỉ nhắc; chọn "Thức ăn gia súc" rồi bấm: máng có 1 phần.
        InventoryManager.Instance.HideActionMenu();
        PlayerLoopStandIn.SendMessage(trough.gameObject, "OnMouseDown");
        // Checked once, right after the click, without polling.
        Assert.True(Shown("Hãy mở Balo và bấm chọn 'Thức ăn gia súc'"), string.Join("|", Notices()));
        Select("Thức ăn gia súc");
        PlayerLoopStandIn.SendMessage(trough.gameObject, "OnMouseDown");
        // One feed goes in: 2 − 1 = 1 left in the bag.
        Assert.True(GameHost.RunUntil(() => trough.currentFood.Value == 1, 2f), "trough filled");
        Assert.Equal(1, p.ServerCountItem("Thức ăn gia súc"));

        // Gà tự tìm tới máng và ăn; vuốt ve một lần mỗi ngày.
        Assert.True(GameHost.RunUntil(() => hen.hasEatenToday.Value, 20f), "the chicken eats");
        Assert.Equal(0, trough.currentFood.Value);
        Place(p, hen.transform.position + new Vector3(0.5f, 0f));
        PlayerLoopStandIn.SendMessage(hen.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => hen.hasPettedToday.Value, 2f), "petted");

        // Lớn sau 2 ngày, đẻ mỗi ngày; hết 2 lượt thu thì chết, rơi thịt xuống đất.
        for (int day = 1; day <= 3; day++) tm.AdminAdvanceToNextDay();
        Assert.True(hen.isAdult.Value && hen.isProductReady.Value, "adult with an egg");
        Assert.False(hen.hasPettedToday.Value || hen.hasEatenToday.Value);
        // Both egg kinds are counted, since a collection may give either.
        int Eggs() => p.ServerCountItem("Trứng Gà") + p.ServerCountItem("Trứng Gà Lép");
        Place(p, hen.transform.position + new Vector3(0.5f, 0f));
        PlayerLoopStandIn.SendMessage(hen.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Eggs() == 1, 2f), "egg collected");
        Assert.False(hen.isProductReady.Value);
        // The livestock snapshot has been written by now.
        Assert.NotNull(TestGame.Text("SELECT livestock_data FROM server_state WHERE id = 1"));
        tm.AdminAdvanceToNextDay();
        Place(p, hen.transform.position + new Vector3(0.5f, 0f));
        // The position is recorded before the last collection, because the chicken despawns and
        // its meat drops at this spot.
        Vector3 at = hen.transform.position;
        PlayerLoopStandIn.SendMessage(hen.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => Eggs() == 2 && !hen.IsSpawned, 2f), "last egg: the chicken is gone");
        // Single: exactly one meat drop; drops whose item data is null are skipped.
        var meat = DroppedItem.TatCa.Single(d => d.itemData.Value != null && d.itemData.Value.itemName == "Thịt Gà");
        Assert.True(Vector2.Distance(meat.transform.position, at) < 0.1f);

        // Nhặt thịt (đứng trong 3 m).
        Place(p, meat.transform.position + new Vector3(1f, 0f));
        PlayerLoopStandIn.SendMessage(meat.gameObject, "OnMouseDown");
        // Comparing with null uses Unity's destroyed-object check, so the drop counts as gone once
        // it is destroyed.
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem("Thịt Gà") == 1 && meat == null, 2f), "meat picked up");
    }

    /// <summary>
    /// Tills and plants one seed on the plot. No Use(p) is made here, so the calls go through
    /// whichever client is acting; the player needs a seed in the bag.
    /// </summary>
    static void PlantAt(PlayerStats p, FarmPlot plot)
    {
        var fi = plot.GetComponent<FarmInteraction>();
        Place(p, plot.transform.position);
        fi.TillPlotServerRpc();
        GameHost.Frame(2);
        fi.PlantPlotServerRpc(Hat);
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Planted, 2f), "planted");
    }

    /// <summary>
    /// A worker hired for diamonds: the coin hire needs a rented plot, 3 days are too dear, 2 days
    /// are hired. The worker harvests and waters the common farm, the owner takes the harvest, and
    /// the worker leaves when the hire ends.
    /// </summary>
    [Fact]
    public void HireAWorkerThatHarvestsAndWatersTakeItsHarvestAndItLeavesWhenTheHireEnds()
    {
        // Five diamonds: short of 3 days at 2 a day, enough for 2 days (5 − 4 = 1 left).
        var p = game.Login(row: Items((Hat, 2)) + ", diamonds = 5, is_admin = 1, current_health = 100");
        var tm = global::TimeManager.Instance;
        tm.AdminSetTime(1, 1, 0, 8, 0);   // ngày 1/1, 8 giờ sáng: hạn thuê tính từ đây
        var hire = FarmWorkerHireUI.Instance;
        ClickOn(p, GameObject.Find("NPC_FarmWorkerShop"));
        Assert.True(hire.mainPanel.activeSelf, "the hire window opens");

        // Thợ xu cần mảnh đất thuê; thợ kim cương 3 ngày cần 6 kim cương (có 5).
        hire.btnHireCoins.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => hire.txtResult.text.Contains("Bạn chưa có mảnh đất nào!"), 2f), hire.txtResult.text);
        hire.daySlider.value = 3;
        hire.btnHireDiamonds.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => hire.txtResult.text.Contains("Cần 6 kim cương (2/ngày × 3 ngày)!"), 2f), hire.txtResult.text);
        hire.daySlider.value = 2;
        hire.btnHireDiamonds.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => hire.txtResult.text.Contains("Thuê thành công! Người giúp việc sẽ làm 2 ngày."), 2f), hire.txtResult.text);
        Assert.Equal(1, p.diamonds.Value);
        // Single: the player owns exactly one worker after the hire.
        var worker = FarmWorkerNPC.AllWorkers.Single(w => w.OwnerCharname.Value == p.playerName.Value);
        Assert.Equal(1, TestGame.Scalar("SELECT COUNT(*) FROM farm_workers WHERE owner_username = @u AND is_active = 1", p.accountUsername));

        // Thợ thu ô chín và tưới ô khô của ruộng chung.
        PlantAt(p, Plot(2));
        p.CmdAdminTimeSpace(1, "");
        PlantAt(p, Plot(3));
        Assert.True(GameHost.RunUntil(() => worker.SyncBackpackJson.Value.Contains(Cu) && Plot(3).isWatered.Value, 30f), "worked: " + worker.SyncBackpackJson.Value);
        Assert.Equal(FarmPlot.PlotState.Dead, Plot(2).currentState.Value);
        // Reads the active contract's backpack, or "" when there is none.
        string Row() => TestGame.Text("SELECT backpack_json FROM farm_workers WHERE owner_username = @u AND is_active = 1", p.accountUsername) ?? "";
        Assert.True(GameHost.RunUntil(() => Row().Contains(Cu), 3f), "backpack_json: " + Row() + " workers " + TestGame.Scalar("SELECT COUNT(*) FROM farm_workers WHERE owner_username = @u", p.accountUsername));

        // Chủ bấm thợ: mở ba lô; lấy món ra.
        var bag = FarmWorkerBackpackUI.Instance;
        Place(p, worker.transform.position + new Vector3(0.5f, 0f));
        PlayerLoopStandIn.SendMessage(worker.gameObject, "OnMouseDown");
        Assert.True(bag.mainPanel.activeSelf, "the worker's backpack opens");
        // The first slot whose Take button is showing.
        bag.slotContainer.GetComponentsInChildren<FarmWorkerBackpackSlotUI>().First(x => x.btnTake.gameObject.activeSelf).btnTake.onClick.Invoke();
        // After the take, the owner's server bag holds 2 crops.
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem(Cu) == 2, 2f), "taken");
        Assert.DoesNotContain(Cu, worker.SyncBackpackJson.Value);

        // Hết hạn thuê: thợ rời đi, hợp đồng hết hiệu lực.
        for (int i = 0; i < 3; i++) tm.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => !worker.IsSpawned, 2f), "the worker leaves");
        Assert.Equal(0, TestGame.Scalar("SELECT COUNT(*) FROM farm_workers WHERE owner_username = @u AND is_active = 1", p.accountUsername));
    }

    // Cho đồng hồ game chạy từng phút bằng lệnh đặt giờ của admin (mỗi lần là một phút game, như đồng hồ tự sang).
    static void Minutes(int count, Func<bool> until = null)
    {
        var tm = global::TimeManager.Instance;
        for (int i = 0; i < count && (until == null || !until()); i++)
        {
            int m = tm.currentMinute.Value + 1, h = tm.currentHour.Value;
            if (m == 60) { m = 0; h = (h + 1) % 24; }
            if (m == 0 && h == 0) tm.AdminAdvanceToNextDay(); else tm.AdminSetTime(0, 0, 0, h, m);
        }
    }

    /// <summary>
    /// A trap placed in the forest's wild zone, sprung within a game day, and its catch won or lost
    /// at rock-paper-scissors.
    /// </summary>
    [Fact]
    public void PlaceATrapInTheForestItSpringsAndTheCatchIsPlayedForAtRockPaperScissors()
    {
        var p = game.Login(row: Items(("Bẫy Thú Thường", 2)));
        WalkTo(p, "KhuVucRung");
        var inv = InventoryManager.Instance;

        // Ngoài vùng thú hoang: không đặt được; trong vùng: bẫy nằm dưới chân, ba lô bớt một bẫy.
        Select("Bẫy Thú Thường");
        inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shown("Chỉ có thể đặt bẫy ở trong Khu Vực Rừng!"), 2f), string.Join("|", Notices()));
        var wild = GameObject.Find("VungThuHoang");
        Place(p, wild.transform.position);
        GameHost.Frame(2);
        Select("Bẫy Thú Thường");
        inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shown("Đặt thành công Bẫy Thường ngay dưới chân!"), 2f), string.Join("|", Notices()));
        // Single: the placed trap is the only one in the loaded scenes.
        var trap = UnityEngine.Object.FindObjectsByType<AnimalTrap>(FindObjectsSortMode.None).Single();
        Assert.Equal(p.accountUsername, trap.ownerId.Value);
        Assert.Equal(1, p.ServerCountItem("Bẫy Thú Thường"));

        // Sập sau 0.8–1 ngày game.
        Minutes(1000);
        Assert.False(trap.isTriggered.Value);
        Minutes(500, () => trap.isTriggered.Value);
        Assert.True(trap.isTriggered.Value, "sprung within a game day");

        // Bấm bẫy: bảng Oẳn tù tì; chọn Búa: thắng thì được Thỏ Rừng (hay thú cưng bẫy bắt được), thua/hòa thì thú chạy mất; bẫy được dọn.
        var rps = RPSManager.Instance;
        // The expected prize is taken before the click: the trap's pet item if it holds an index
        // of 0 or more, else the default name.
        string thu = trap.trappedPetIndex.Value >= 0 ? trap.catchablePetItems[trap.trappedPetIndex.Value].itemName : "Thỏ Rừng";
        PlayerLoopStandIn.SendMessage(trap.gameObject, "OnMouseDown");
        Assert.True(GameHost.RunUntil(() => rps.rpsPanel.activeSelf && rps.txtStatus.text.StartsWith("Oẳn tù tì!"), 2f), "the RPS panel opens");
        rps.btnRock.onClick.Invoke();
        // The result is polled for a win or a loss; the count below follows which one was shown.
        Assert.True(GameHost.RunUntil(() => rps.txtStatus.text.StartsWith("THẮNG! ") || rps.txtStatus.text.StartsWith("THUA! "), 2f), rps.txtStatus.text);
        Assert.Equal(rps.txtStatus.text.StartsWith("THẮNG! ") ? 1 : 0, p.ServerCountItem(thu));
        Assert.True(GameHost.RunUntil(() => !trap.IsSpawned, 2f), "the trap is cleared");
    }

    // The player walks up to the refinery and clicks it.
    static void ClickRefinery(PlayerStats p)
    {
        // The player stands a unit from the machine for two frames, then clicks it.
        var m = GameObject.Find("MayTinhLuyen");
        Place(p, m.transform.position + new Vector3(1f, 0f));
        GameHost.Frame(2);
        PlayerLoopStandIn.SendMessage(m, "OnMouseDown");
    }

    /// <summary>
    /// Repairing the refinery: 10 chips, a refusal for more chips than the bag holds, then "all",
    /// which tops it up to 300.
    /// </summary>
    [Fact]
    public void OpenTheRefineryAndRepairItWithChips()
    {
        // 305 chips: 5 more than the 300 the repair needs.
        var p = game.Login(row: Items(("Chip Hỏng", 305)));
        var ui = RefineryUIManager.Instance;
        var machine = p.GetComponent<PlayerRefineryMachine>();
        ClickRefinery(p);
        Assert.True(ui.panelRefinery.activeSelf, "the refinery panel opens");
        GameHost.Frame(2);
        Assert.True(ui.panelRepair.activeSelf && !ui.panelMainMachine.activeSelf, "broken: the repair panel");

        ui.btnContribute10.onClick.Invoke();
        // 10 go in, leaving 305 − 10 = 295.
        Assert.True(GameHost.RunUntil(() => machine.contributedChips.Value == 10, 2f), "10 chips in");
        Assert.Equal(295, p.ServerCountItem("Chip Hỏng"));
        GameHost.Frame();
        Assert.Equal("10 / 300 Chip", ui.txtRepairProgress.text);

        // Quá số chip đang có: máy từ chối; "Tất cả": nạp đủ phần còn thiếu rồi máy chạy.
        machine.CmdContributeChips(1000);
        Assert.True(GameHost.RunUntil(() => Shown("Không đủ Chip Hỏng trong balo để nạp!"), 2f), string.Join("|", Notices()));
        // "All" puts in only the 300 − 10 = 290 still needed, so 295 − 290 = 5 stay in the bag.
        ui.btnContributeAll.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => machine.isRepaired.Value, 2f), "repaired");
        Assert.Equal(5, p.ServerCountItem("Chip Hỏng"));
        GameHost.Frame(2);
        Assert.True(ui.panelMainMachine.activeSelf && !ui.panelRepair.activeSelf, "working: the machine panel");
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mining_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("\"isRepaired\":true"), 6f),
            "mining_data: " + TestGame.Text("SELECT mining_data FROM accounts WHERE username = @u", p.accountUsername));
    }

    [Fact]
    public void TheLastChipsOfTheRepairTakeOnlyWhatTheRefineryStillNeeds()
    {
        // The saved machine already holds 295 of 300 chips, and the bag has 15.
        var p = game.Login(row: Items(("Chip Hỏng", 15)) + ", mining_data = '{\"contributedChips\":295}'");
        var ui = RefineryUIManager.Instance;
        var machine = p.GetComponent<PlayerRefineryMachine>();
        ClickRefinery(p);
        GameHost.Frame(2);
        Assert.True(ui.panelRepair.activeSelf, "broken: the repair panel");

        // Nạp 10 khi máy chỉ còn thiếu 5: máy lấy 5, ba lô giữ 10.
        ui.btnContribute10.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => machine.isRepaired.Value, 2f), "repaired");
        Assert.Equal(300, machine.contributedChips.Value);
        Assert.Equal(10, p.ServerCountItem("Chip Hỏng"));
    }

    // Đồng hồ game sang từng giờ (lệnh đặt giờ của admin, phát sự kiện qua giờ như lúc đồng hồ tự sang).
    static void Hours(int count)
    {
        var tm = global::TimeManager.Instance;
        for (int i = 0; i < count; i++) tm.AdminSetTime(0, 0, 0, (tm.currentHour.Value + 1) % 24, 0);
    }

    [Fact]
    public void OrchardTreesGrowDropFruitThatRotsThenDieAndRegrow()
    {
        var p = game.Login();
        WalkTo(p, "VuonCay");
        // Only spawned trees count, so a dead tree drops out at once.
        OrchardTree[] Trees() => UnityEngine.Object.FindObjectsByType<OrchardTree>(FindObjectsSortMode.None).Where(t => t.IsSpawned).ToArray();
        DroppedItem[] Fruits() => DroppedItem.TatCa.Where(d => d != null && d.IsSpawned && d.itemData.Value?.itemName == "Táo Đỏ").ToArray();
        // Both trees must be up before the hours are counted.
        Assert.True(GameHost.RunUntil(() => Trees().Length == 2, 2f), "two trees at the start");

        // 2 giờ mỗi giai đoạn; ảnh cuối: quả rụng quanh gốc (3–8 quả), quả nằm được 2 giờ.
        Hours(2);
        Assert.All(Trees(), t => Assert.Equal(1, t.currentStageInt.Value));
        Hours(2);
        Assert.All(Trees(), t => Assert.Equal(2, t.currentStageInt.Value));
        // Two trees dropping 3 to 8 fruit each make 6 to 16.
        Assert.InRange(Fruits().Length, 6, 16);
        Hours(2);
        // Two more hours and the fallen fruit is gone.
        Assert.Empty(Fruits());

        // Hết 4 giờ của giai đoạn cuối: cây chết, trả điểm mọc; 30–120 s sau một cây mới mọc ở điểm trống.
        Hours(2);
        Assert.True(GameHost.RunUntil(() => Trees().Length == 0, 3f), "the trees die");
        // 125 s covers the 30–120 s regrow delay plus a 5 s margin; the check needs exactly one
        // tree at that moment.
        Assert.True(GameHost.RunUntil(() => Trees().Length == 1, 125f), "a tree regrows");
        Assert.Equal(0, Trees()[0].currentStageInt.Value);
    }

    [Fact]
    public void TheHiveFillsANotchEveryThreeGameHoursUpToFull()
    {
        var p = game.Login();
        WalkTo(p, "KhuVucRung");
        var hive = GameObject.Find("ToOng").GetComponent<BeehiveAI>();
        Assert.Equal(0, hive.stage.Value);
        Minutes(179);
        Assert.Equal(0, hive.stage.Value);
        Minutes(1);
        Assert.Equal(1, hive.stage.Value);
        Minutes(600);
        Assert.Equal(3, hive.stage.Value);
    }

    [Fact]
    public void ASprungTrapLeftUncheckedForAGameDayIsCleared()
    {
        // One trap, set at the wild zone's center.
        var p = game.Login(row: Items(("Bẫy Thú Thường", 1)));
        WalkTo(p, "KhuVucRung");
        Place(p, GameObject.Find("VungThuHoang").transform.position);
        GameHost.Frame(2);
        Select("Bẫy Thú Thường");
        InventoryManager.Instance.btnUse.onClick.Invoke();
        AnimalTrap trap = null;
        // The trap is captured inside the polled lambda once the server has spawned it.
        Assert.True(GameHost.RunUntil(() => (trap = UnityEngine.Object.FindObjectsByType<AnimalTrap>(FindObjectsSortMode.None).SingleOrDefault()) != null, 2f), "trap placed");
        // Up to 1500 minutes, stopping the minute it springs.
        Minutes(1500, () => trap.isTriggered.Value);
        Assert.True(trap.isTriggered.Value, "sprung");
        // 1430 minutes after springing it is still there; 20 more (1450) pass the 1440 minutes of
        // a game day and it is cleared.
        Minutes(1430);
        Assert.True(trap.IsSpawned);
        Minutes(20);
        Assert.True(GameHost.RunUntil(() => !trap.IsSpawned, 2f), "the catch got away: trap cleared");
    }

    // Đi vào vùng bếp rồi bấm bếp: bảng nấu ăn mở.
    static void OpenStove(PlayerStats p)
    {
        // The same approach as the cooking test: five units off, then onto the stove, then the
        // click.
        var stove = GameObject.Find("BepLo");
        Place(p, stove.transform.position + new Vector3(5f, 0f));
        GameHost.Frame(2);
        Place(p, stove.transform.position);
        GameHost.Frame(3);
        PlayerLoopStandIn.SendMessage(stove, "OnMouseDown");
        Assert.True(CookingUI.Instance.cookingPanel.activeSelf, "the cooking panel opens");
    }

    [Fact]
    public void ADishThatDoesNotFitInTheFullBagIsSentByMail()
    {
        // 29 full stacks of 99 dishes plus the crop slot fill all 30 slots. Cooking uses one of
        // the two crops, so that slot stays taken and the new dish has nowhere to go.
        var p = game.Login(row: Items(Enumerable.Repeat(("ComRang", 99), 29).Append((Cu, 2)).ToArray()));
        OpenStove(p);
        var ui = CookingUI.Instance;
        ui.potSlots[0].AddItem(ItemData.FindItem(Cu), 1);
        ui.btnCook.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shown("Ba lô đầy! 1 ComRang đã được gửi vào hộp thư."), 6f), string.Join("|", Notices()));
        Assert.Contains(p.GetComponent<PlayerMailbox>().mailbox, m => m.itemName == "ComRang" && m.itemAmount == 1 && !m.isClaimed);
        // The bag still holds 29 × 99 = 2871 dishes, so the dish went only to the mail.
        Assert.Equal(29 * 99, p.ServerCountItem("ComRang"));
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Món ăn vừa nấu"), 6f), "mail saved");
    }

    [Fact]
    public void AHarvestThatDoesNotFitInTheFullBagIsSentByMail()
    {
        // The same full bag with two seeds; planting one leaves the other in its slot, so the bag
        // stays full.
        var p = game.Login(row: Items(Enumerable.Repeat(("ComRang", 99), 29).Append((Hat, 2)).ToArray()) + ", is_admin = 1");
        var plot = Plot(0);
        PlantAt(p, plot);
        p.CmdAdminTimeSpace(1, "");
        Assert.True(GameHost.RunUntil(() => plot.currentStage.Value == 2, 2f), "ripe");

        Click(p, plot);   // ba lô đầy (30 ô): củ cải thu được đi qua thư
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Dead, 2f), "harvested");
        Assert.Equal(0, p.ServerCountItem(Cu));
        // The whole harvest of 3 goes into one mail, unclaimed.
        Assert.Contains(p.GetComponent<PlayerMailbox>().mailbox, m => m.itemName == Cu && m.itemAmount == 3 && !m.isClaimed);
    }

    [Fact]
    public void TheCookbookShowsTheAccountsUnlockedRecipesWithTheirIngredients()
    {
        // The account's saved cooking data unlocks one recipe, and it is loaded at login.
        var p = game.Login(row: "cooking_data = '{\"unlockedRecipes\":[\"CanhChua\"]}'");
        Assert.Equal(new[] { "CanhChua" }, p.GetComponent<PlayerCookingManager>().unlockedRecipes.ToArray());
        OpenStove(p);
        GameObject.Find("BtnSoCongThuc").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        var book = CookbookUI.Instance;
        Assert.True(book.cookbookPanel.activeSelf, "the cookbook opens");
        Assert.Equal("Trang 1/3", book.txtPageInfo.text);
        // Nine cells on the first page; only the second, the unlocked recipe, shows its name.
        Assert.Equal(new[] { "???", "CanhChua" }.Concat(Enumerable.Repeat("???", 7)), book.gridTransform.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).ToArray());

        // Công thức chưa mở: không có chi tiết; đã mở: tên, mô tả và nguyên liệu gộp (2 Củ Cải Trắng).
        book.gridTransform.GetChild(0).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.False(book.detailPopupPanel.activeSelf);
        book.gridTransform.GetChild(1).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(book.detailPopupPanel.activeSelf, "the recipe opens");
        Assert.Equal("CanhChua", book.detailTitleText.text);
        // The recipe's crop entries are merged into one row with a count of 2.
        Assert.Equal("x2", book.detailIngredientsGrid.Find("NguyenLieu_" + Cu).Find("TxtCount").GetComponent<TMPro.TextMeshProUGUI>().text);
    }

    /// <summary>
    /// Single: exactly one group with that id among the loaded plot groups.
    /// </summary>
    static LandPlotGroup Group(string id) => UnityEngine.Object.FindObjectsByType<LandPlotGroup>(FindObjectsSortMode.None).Single(g => g.plotGroupId == id);

    /// <summary>
    /// The land sign shows the tenant and the days left, and turns into a warning near the end.
    /// </summary>
    [Fact]
    public void TheOwnersSignShowsTheTenantAndTheDaysLeft()
    {
        var a = game.Login(row: "coins = 100000");
        WalkTo(a, "Land");
        var group = Group("Dat2");
        var sign = group.GetComponentInChildren<LandSignBoard>();
        // Before any rental the sign shows the grey placeholder.
        Assert.Equal("<color=#AAAAAA>Chưa có người thuê</color>", sign.txtOwnerName.text);
        // The rent call goes straight to the server, with false, as the restart test uses it.
        LandRentalManager.Instance.RentLandServerRpc("Dat2", false);
        Assert.True(GameHost.RunUntil(() => group.isRented.Value, 2f), "rented");
        // Thirty-five frames give the sign time to refresh.
        GameHost.Frame(35);
        Assert.Equal("<color=#FFD700>" + a.playerName.Value + "</color>", sign.txtOwnerName.text);
        Assert.Equal("Còn: 30 ngày", sign.txtDaysLeft.text);
        // 27 day advances leave 30 − 27 = 3 days, which gives the warning text.
        for (int i = 0; i < 27; i++) global::TimeManager.Instance.AdminAdvanceToNextDay();
        GameHost.Frame(35);
        Assert.Equal("<color=red>Sắp hết hạn: 3 ngày!</color>", sign.txtDaysLeft.text);
    }

    /// <summary>
    /// A trough, a released chicken, a hired worker and a rental are written to the database and
    /// read back by a fresh server boot.
    /// </summary>
    [Fact]
    public void RentalsWorkersTroughsAndAnimalsAreReadBackWhenTheServerStartsAgain()
    {
        // diamonds = 4 is the two-day hire at 2 diamonds a day shown in the hire test; the coins
        // pay the rent.
        var p = game.Login(row: Items(("Thức ăn gia súc", 1), ("Gà Trắng", 1)) + ", coins = 100000, diamonds = 4");
        string user = p.accountUsername, name = p.playerName.Value;
        var trough = GameObject.Find("MangAn").GetComponent<Trough>();
        trough.AddFoodServerRpc(1);
        Assert.True(GameHost.RunUntil(() => trough.currentFood.Value == 1, 2f), "trough filled");
        BarnManager.Instance.ReleaseAnimalServerRpc(Resources.Load<ItemData>("Items/Gà Trắng"));
        Assert.True(GameHost.RunUntil(() => AnimalAI.AllAnimals.Any(a => a != null && a.IsSpawned && a.chuThaTen.Value == name), 2f), "chicken released: " + string.Join("|", Notices()));
        FarmWorkerManager.Instance.HireWorkerServerRpc(1, 2, true);
        Assert.True(GameHost.RunUntil(() => FarmWorkerNPC.AllWorkers.Any(w => w != null && w.OwnerCharname.Value == name), 2f), "worker hired");
        WalkTo(p, "Land");
        LandRentalManager.Instance.RentLandServerRpc("Dat1", false);
        Assert.True(GameHost.RunUntil(() => Group("Dat1").isRented.Value, 2f), "rented");
        // The livestock snapshot must show the filled trough before the server stops, or the boot
        // would read an older one.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT livestock_data FROM server_state WHERE id = 1") ?? "").Contains("\"currentFood\":1"), 10f), "trough saved");
        Assert.Contains(user, TestGame.Text("SELECT livestock_data FROM server_state WHERE id = 1"));

        // The boot is made with new TestGame, not Fresh, so the saved snapshot and rows are kept
        // for it to read.
        game.Dispose();
        game = new TestGame();
        // The trough is read right after the boot, with no wait.
        Assert.Equal(1, GameObject.Find("MangAn").GetComponent<Trough>().currentFood.Value);
        Assert.True(GameHost.RunUntil(() => AnimalAI.AllAnimals.Any(a => a != null && a.IsSpawned && a.chuThaTen.Value == name), 2f), "the chicken is back");
        Assert.True(GameHost.RunUntil(() => FarmWorkerNPC.AllWorkers.Any(w => w != null && w.IsSpawned && w.OwnerCharname.Value == name), 2f), "the worker is back");
        p = game.Login(user: user);
        WalkTo(p, "Land");
        Assert.True(Group("Dat1").isRented.Value && Group("Dat1").tenantUsername.Value == user, "the rental is back");
        // The rented plot loads as Raw, not Locked.
        Assert.Equal(FarmPlot.PlotState.Raw, Group("Dat1").farmPlots[0].currentState.Value);
    }

    /// <summary>
    /// A worker whose saved backpack already has ten full slots of other items is restarted, and it
    /// leaves a ripe crop of a new kind on its plot.
    /// </summary>
    [Fact]
    public void AWorkerReadBackWithAFullBackpackLeavesARipeCropOfANewKindAlone()
    {
        var p = game.Login(row: Items((Hat, 1)) + ", diamonds = 4, is_admin = 1");
        string user = p.accountUsername, name = p.playerName.Value;
        FarmWorkerManager.Instance.HireWorkerServerRpc(1, 2, true);
        Assert.True(GameHost.RunUntil(() => FarmWorkerNPC.AllWorkers.Any(w => w != null && w.OwnerCharname.Value == name), 2f), "worker hired");
        // Ba lô của thợ đã đủ 10 ô, toàn món khác củ cải.
        string[] mon = { "Bí Ngô", "Bắp Cải", "Bắp Ngô", "Cà Rốt", "Cà Tím", "Dâu Tây", "Dưa Hấu", "Dưa Leo", "Khoai Lang", "Khoai Tây" };
        // The active contract's backpack is rewritten in the database, and the restart below makes
        // the worker load it.
        TestGame.Sql("UPDATE farm_workers SET backpack_json = '{\"slots\":[" + string.Join(",", mon.Select(m => "{\"itemName\":\"" + m + "\",\"count\":5}")) +
            "]}' WHERE owner_username = @u AND is_active = 1", user);

        game.Dispose();
        game = new TestGame();
        FarmWorkerNPC worker = null;
        Assert.True(GameHost.RunUntil(() => (worker = FarmWorkerNPC.AllWorkers.FirstOrDefault(w => w != null && w.IsSpawned && w.OwnerCharname.Value == name)) != null, 2f), "the worker is back");
        p = game.Login(user: user);
        PlantAt(p, Plot(2));
        p.CmdAdminTimeSpace(1, "");
        Assert.True(GameHost.RunUntil(() => Plot(2).currentStage.Value == 2, 2f), "ripe");

        // Thợ không còn chỗ cho củ cải: để ô chín lại cho chủ, không thu rồi đánh rơi.
        Assert.False(GameHost.RunUntil(() => Plot(2).currentState.Value != FarmPlot.PlotState.Planted, 15f), "harvested into a full backpack: " + worker.SyncBackpackJson.Value);
        Assert.True(worker.IsBackpackFull.Value);
    }

    /// <summary>
    /// Counts the named effect sprites in every loaded scene. All clients run in one process, so
    /// each client showing the effect adds one.
    /// </summary>
    static int Effects(string name) => UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Count(r => r.name == name);

    /// <summary>
    /// A tool effect on a plot is shown to watchers close enough: b at about 27 units sees no hoe,
    /// and b at 3 units sees the watering can.
    /// </summary>
    [Fact]
    public void PlayersWatchingTheMapSeeAPlotsToolEffectWhenTheyStandNear()
    {
        var a = game.Login();
        var b = game.Login(newClient: true);
        Use(b);
        GameHost.Frame(3);   // b's client asks for the map's plots
        var plot = Plot(0);
        var fi = plot.GetComponent<FarmInteraction>();

        // b đứng xa (ngoài 22 m): chỉ a thấy nhát cuốc; b lại gần: cả hai thấy bình tưới.
        Place(b, plot.transform.position + new Vector3(20f, 18f));
        Use(a);
        Place(a, plot.transform.position);
        fi.TillPlotServerRpc();
        Assert.True(GameHost.RunUntil(() => plot.currentState.Value == FarmPlot.PlotState.Tilled), "tilled");
        Assert.True(GameHost.RunUntil(() => Effects("Effect_Tool_Hoe") > 0), "a sees the hoe");
        GameHost.Frame(5);   // b's would have arrived too (the effect lasts 0.4 s)
        // Only a's hoe is shown, so the count is 1.
        Assert.Equal(1, Effects("Effect_Tool_Hoe"));
        // Three units away, inside the range.
        Place(b, plot.transform.position + new Vector3(3f, 0f));
        fi.WaterPlotServerRpc();
        Assert.True(GameHost.RunUntil(() => Effects("Effect_Tool_WateringCan") == 2), "both see the watering can: " + Effects("Effect_Tool_WateringCan"));
        // After 20 frames both effects are gone.
        GameHost.Frame(20);
        Assert.Equal(0, Effects("Effect_Tool_WateringCan"));
    }

    /// <summary>
    /// Finds the named child under a grid row and gets its component.
    /// </summary>
    static T In<T>(Transform slot, string child) where T : Component => slot.Find(child).GetComponent<T>();
    const string Ngoc = "Ngọc Lục Bảo Cấp 1";

    /// <summary>
    /// A gem in socket 0 unlocks the steel recipe. Two batches are crafted and claimed, and the gem
    /// is taken back, with the chip count saved.
    /// </summary>
    [Fact]
    public void SocketAGemCraftSteelAtTheRefineryClaimItAndTakeTheGemBack()
    {
        // The saved machine is already repaired with 300 chips; five ore cover the two batches'
        // four.
        var p = game.Login(row: Items((Ngoc, 1), ("Quặng Sắt", 5)) + ", huong_dan = 1000, mining_data = '{\"contributedChips\":300,\"isRepaired\":true}'");
        var ui = RefineryUIManager.Instance;
        var machine = p.GetComponent<PlayerRefineryMachine>();
        ClickRefinery(p);
        GameHost.Frame(2);
        Assert.True(ui.panelMainMachine.activeSelf, "repaired: the machine panel");
        // With no gem socketed the recipe grid is empty.
        Assert.Equal(0, ui.gridRecipes.childCount);

        // Ô 2 còn khoá (chưa có ngọc lam); ô 0: chọn ngọc lục bảo trong bảng chọn → công thức Thỏi Thép hiện ra.
        machine.CmdSocketGem(2, Ngoc);
        Assert.True(GameHost.RunUntil(() => Shown("Ô khảm này đang bị khóa!"), 2f), string.Join("|", Notices()));
        ui.btnSockets[0].onClick.Invoke();
        Assert.True(ui.panelGemSelection.activeSelf, "the gem picker opens");
        // The gem is picked from the first cell of the picker grid.
        ui.gridGems.GetChild(0).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => machine.gemSockets[0] == Ngoc, 2f), "socketed");
        Assert.Equal(0, p.ServerCountItem(Ngoc));
        GameHost.Frame(2);
        var recipe = ui.gridRecipes.GetChild(0);
        Assert.Equal("Thỏi Thép", In<TMPro.TextMeshProUGUI>(recipe, "txtOutputName").text);

        // Hai mẻ (4 Quặng Sắt, 2 chip), 10 s mỗi mẻ; xong thì nằm chờ nhận.
        In<UnityEngine.UI.Button>(recipe, "btnPlus").onClick.Invoke();
        // Plus raises the batches to two: 5 ore held against 2 × 2 = 4 needed.
        Assert.Equal("5 / 4", In<TMPro.TextMeshProUGUI>(recipe, "txtInputAmount").text);
        In<UnityEngine.UI.Button>(recipe, "btnCraft").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => machine.craftingQueue.Count == 1, 2f), "crafting");
        // 5 − 4 = 1 ore left, and the chips go from 300 to 298.
        Assert.Equal(1, p.ServerCountItem("Quặng Sắt"));
        Assert.Equal(298, machine.contributedChips.Value);
        // After 300 frames nothing is ready yet; the polled wait below allows 12 s more.
        GameHost.Frame(300);
        Assert.Empty(machine.pendingOutputs);
        Assert.True(GameHost.RunUntil(() => machine.pendingOutputs.Count == 1, 12f), "done");
        GameHost.Frame(2);
        // The two batches come out as one pending row of x2.
        Assert.Equal("x2", In<TMPro.TextMeshProUGUI>(ui.gridPendingOutputs.GetChild(0), "txtCount").text);
        In<UnityEngine.UI.Button>(ui.gridPendingOutputs.GetChild(0), "btnClaim").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem("Thỏi Thép") == 2, 2f), "claimed");
        Assert.Empty(machine.pendingOutputs);

        // Bấm lại ô đã khảm: ngọc về ba lô.
        ui.btnSockets[0].onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem(Ngoc) == 1, 2f), "unsocketed");
        // The emptied socket holds "".
        Assert.Equal("", machine.gemSockets[0]);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mining_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("\"contributedChips\":298"), 6f), "mining_data saved");
    }

    /// <summary>
    /// Offline crafting is capped at a day: with 30 hours away, the first job has finished and is
    /// waiting, and the second has run for 24 hours.
    /// </summary>
    [Fact]
    public void TheRefineryCraftsWhileItsOwnerIsAwayForAtMostADay()
    {
        long away = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 30 * 3600;   // vắng 30 giờ, chỉ tính bù 24 giờ
        // The queue holds a 3600 s job and a 90000 s job, with a 24-hour-capped absence.
        var p = game.Login(row: "mining_data = '{\"contributedChips\":100,\"isRepaired\":true,\"lastActiveUnixTime\":" + away + ",\"gemSockets\":[\"" + Ngoc +
            "\",\"\",\"\",\"\",\"\"],\"craftingQueue\":[{\"recipeName\":\"Thỏi Thép\",\"amount\":1,\"remainingTime\":3600,\"maxTime\":3600},{\"recipeName\":\"Thỏi Thép\",\"amount\":2,\"remainingTime\":90000,\"maxTime\":90000}]}'");
        var machine = p.GetComponent<PlayerRefineryMachine>();
        Assert.Equal("Thỏi Thép", machine.pendingOutputs.Single().itemName);
        Assert.Equal(1, machine.pendingOutputs.Single().amount);
        // 3500–3700 is around 90000 − 86400 = 3600, so the second job lost the full 24 h, not 24 h
        // less the first job's 3600 s.
        Assert.InRange(machine.craftingQueue.Single().remainingTime, 3500f, 3700f);
    }

    /// <summary>
    /// The barn board lists the village's animals, adds a row for a released chicken, and closes or
    /// refuses to open when the player is too far.
    /// </summary>
    [Fact]
    public void TheBarnBoardListsTheVillagesAnimalsAndClosesWhenThePlayerWalksAway()
    {
        var p = game.Login(row: Items(("Gà Trắng", 1)) + ", huong_dan = 1000");
        var sign = GameObject.Find("BangChuongTrai");
        var board = BangThongTinChuongTraiUI.Instance;
        ClickOn(p, sign);
        Assert.True(board.panel.activeSelf, "the barn board opens");
        // The header counts 0 animals before the release.
        Assert.StartsWith("Chuồng Trại Làng  |  0", board.tieuDe.text);
        Assert.Equal("Chuồng đang trống.", board.chuTrong.text);

        // Thả một con gà: bảng thêm dòng của nó (của mình); thả lần nữa khi hết gà thì bị từ chối.
        BarnManager.Instance.ReleaseAnimalServerRpc(Resources.Load<ItemData>("Items/Gà Trắng"));
        Assert.True(GameHost.RunUntil(() => board.noiDung.GetComponentsInChildren<BangChuongTraiHang>().Length == 1, 3f), "a row for the chicken (the board refreshes each second): " + string.Join("|", Notices()));
        var row = board.noiDung.GetComponentsInChildren<BangChuongTraiHang>().Single();
        Assert.Equal("Gà Trắng", row.ten.text);
        // The row marks the viewer's own animal.
        Assert.Equal("<color=#7CFC8A>Chủ: BẠN</color>", row.chu.text);
        Assert.StartsWith("Chuồng Trại Làng  |  1", board.tieuDe.text);
        // The one chicken is gone from the bag, so a second release is refused.
        BarnManager.Instance.ReleaseAnimalServerRpc(Resources.Load<ItemData>("Items/Gà Trắng"));
        Assert.True(GameHost.RunUntil(() => Shown("Bạn không có Gà Trắng trong balo!"), 2f), string.Join("|", Notices()));

        Place(p, sign.transform.position + new Vector3(10f, 0f));
        // Ten units away closes the open board within a second.
        Assert.True(GameHost.RunUntil(() => !board.panel.activeSelf, 1f), "closes when the player walks away");
        ClickOn(p, sign);
        // Six units away is too far to open it; the notice is read once, without polling.
        Place(p, sign.transform.position + new Vector3(6f, 0f));
        PlayerLoopStandIn.SendMessage(sign, "OnMouseDown");
        Assert.True(Shown("Lại gần bảng thông tin hơn để xem."), string.Join("|", Notices()));
    }

    [Fact]
    public void TheOrchardGuardPatrolsAroundHisPostAndSeesOnlyWithinHisRange()
    {
        var p = game.Login();
        WalkTo(p, "VuonCay");
        // Single: the orchard scene holds one guard.
        var guard = UnityEngine.Object.FindObjectsByType<GuardNPC>(FindObjectsSortMode.None).Single(g => g.gameObject.scene == p.gameObject.scene);
        Vector2 first = guard.transform.position;
        var anims = new System.Collections.Generic.HashSet<string>();
        // Animation names are gathered until the guard is more than a unit from where he was first
        // seen, within 20 s.
        Assert.True(GameHost.RunUntil(() => { anims.Add(guard.CurrentAnim.Value); return Vector2.Distance(guard.transform.position, first) > 1f; }, 20f), "patrolling");
        Assert.Contains(anims, a => a.StartsWith("Walk_"));
        // 600 more frames are sampled so a stop at a patrol point is seen.
        for (int i = 0; i < 600; i++) { GameHost.Frame(); anims.Add(guard.CurrentAnim.Value); }
        Assert.Contains(anims, a => a.StartsWith("Idle_"));   // dừng ở mỗi điểm tuần tra
        // The bound allows for the first and the later positions lying on opposite sides of his
        // post.
        Assert.InRange(Vector2.Distance(guard.transform.position, first), 0f, 2f * guard.patrolRadius);

        // One unit inside the view radius is seen, and one unit outside is not.
        Assert.True(guard.CanSeeTarget(guard.transform.position + new Vector3(guard.viewRadius - 1f, 0f)));
        Assert.False(guard.CanSeeTarget(guard.transform.position + new Vector3(guard.viewRadius + 1f, 0f)));
    }

    [Fact]
    public void TheTutorialsBarnStepLetsAPracticeChickenLooseInTheVillageBarn()
    {
        // The row resumes the tutorial at its barn step; other tests use 1000 to be past it.
        var p = game.Login(row: "huong_dan = 5");   // hướng dẫn tân thủ tiếp tục ở phần chuồng trại
        TestGame.Act(p);
        Assert.True(GameHost.RunUntil(() => HuongDanUI.DangChay, 10f), "tutorial running");
        var barn = GameObject.Find("KhuChuongTrai");
        Place(p, barn.transform.position);   // đi vào giữa chuồng theo mũi tên
        var tutorial = GameObject.Find("[HuongDanUI]");
        UnityEngine.UI.Button release = null;
        // The release button is found by its label, within 5 s of reaching the barn.
        Assert.True(GameHost.RunUntil(() => (release = tutorial.GetComponentsInChildren<UnityEngine.UI.Button>().FirstOrDefault(b =>
            b.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text == "Thả gà!")) != null, 5f), "the release button");
        release.onClick.Invoke();
        HuongDanGaTap hen = null;
        Assert.True(GameHost.RunUntil(() => (hen = UnityEngine.Object.FindFirstObjectByType<HuongDanGaTap>()) != null, 2f), "the practice chicken");
        // The practice chicken has no AnimalAI and no NetworkObject, and no networked animal
        // spawns.
        Assert.Null(hen.GetComponent<AnimalAI>());
        Assert.Null(hen.GetComponent<FishNet.Object.NetworkObject>());
        Assert.Empty(AnimalAI.AllAnimals.Where(a => a != null && a.IsSpawned));
        // It appears within 2 units of the barn's center.
        Assert.True(Vector2.Distance(hen.transform.position, barn.transform.position) < 2f);
    }
}
