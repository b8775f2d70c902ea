// The farming area's scene content: in the hub the common farm plots with the farm panel, the stove, the barn (trough, barn manager, barn board),
// the farm-worker manager and shop, the refinery machine; in Land the rented plot groups, their manager, landlord and board;
// in the forest the ore slots, the beehive, the wild-animal area and the rock-paper-scissors board; in VuonCay the orchard.
// Also the player prefab's loot and trap.
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static void Farming(string scene)
    {
        var c = Center(MapIndex(scene));
        if (scene == First)
        {
            // Ruộng chung của làng: một hàng ô đất ở góc dưới bên trái của hub.
            var farm = new GameObject("NongTraiChung");
            for (int i = 0; i < 4; i++) FarmPlotAt(farm, "ODat_" + i, c + new Vector2(-12f + i, -8f));
            FarmUI();
            Cooking(c + CookingStationAt);
            Barn(c + new Vector2(10f, -8f));
            Workers(c);
            Refinery(c + new Vector2(-2f, -10f));
        }
        else if (scene == "Land") Land(c);
        else if (scene == "KhuVucRung") Mine(c);
        else if (scene == "VuonCay") Orchard(c);
    }

    // Vườn Cây: ba điểm mọc cây (tối đa hai cây cùng lúc); cây ăn quả lớn theo giờ game qua ba ảnh, ảnh cuối rụng Táo Đỏ.
    static GameObject s_Tree;
    static void Orchard(Vector2 c)
    {
        for (int i = 0; i < 3; i++)
        {
            var point = new GameObject("DiemMocCay_" + i);
            point.transform.position = c + new Vector2(-8f + 4f * i, 6f);
            point.AddComponent<OrchardSpawnPoint>();
        }
        if (s_Tree == null)
        {
            s_Tree = PlayerLoopStandIn.CreatePrefab("CayTao");
            s_Tree.AddComponent<NetworkObject>();
            var tree = s_Tree.AddComponent<OrchardTree>();
            tree.treeRenderer = s_Tree.AddComponent<SpriteRenderer>();
            tree.stageSprites = new[] { Resources.Load<Sprite>("Orchard/CayTao_0"), Resources.Load<Sprite>("Orchard/CayTao_1"), Resources.Load<Sprite>("Orchard/CayTao_2") };
            tree.hoursToGrowStage = new[] { 2, 2, 4 };
            tree.fruitLifeHours = 2;
            tree.dropItemPrefab = DroppedItemPrefab().gameObject;
            tree.possibleFruits = new[] { Resources.Load<ItemData>("Items/Táo Đỏ") };
        }
        var manager = new GameObject("OrchardManager").AddComponent<OrchardManager>();
        manager.orchardTreePrefabs = new[] { s_Tree };
        manager.maxActiveTrees = 2;
    }

    // Trên prefab người chơi: bảng rơi quặng của PlayerMiningManager.
    static void FarmingPrefab(GameObject player)
    {
        var mining = player.GetComponent<PlayerMiningManager>();
        if (mining != null) mining.dropTable.Add(new MiningLoot { item = Resources.Load<ItemData>("Items/Iteam_chiphong"), dropWeight = 1f });
        var traps = player.GetComponent<PlayerTrapPlacer>();
        if (traps != null) traps.normalTrapPrefab = TrapPrefab();
    }

    // Cửa hầm mỏ trong rừng (góc xa lối vào map) và lòng hầm (lệch so với tâm map).
    public static readonly Vector2 CuaHamMo = new Vector2(16f, -10f), LongHamMo = new Vector2(0f, -30f);

    // Cổng trong cùng map (TeleportPortal): đứng vào thì tới `toi`, camera trong khung (khungMin, khungMax).
    static void CongTrongMap(string name, Vector2 at, Vector2 toi, bool vaoMo, Vector2 khungMin, Vector2 khungMax)
    {
        var cong = Area(name, at, new Vector2(1.5f, 2f)).gameObject.AddComponent<TeleportPortal>();
        cong.isEnteringMine = vaoMo;
        cong.destination = new GameObject(name + "_DiemDen").transform;
        cong.destination.position = toi;
        cong.newMinCameraPos = khungMin;
        cong.newMaxCameraPos = khungMax;
    }

    static GameObject s_Trap;
    // Bẫy thú thường: bắt Thỏ Rừng, đôi khi một thú cưng hoang (Mèo Tam Thể, Mèo Mướp).
    static GameObject TrapPrefab()
    {
        if (s_Trap != null) return s_Trap;
        s_Trap = PlayerLoopStandIn.CreatePrefab("BayThu");
        s_Trap.AddComponent<NetworkObject>();
        s_Trap.AddComponent<BoxCollider2D>().isTrigger = true;
        var trap = s_Trap.AddComponent<AnimalTrap>();
        trap.spriteRenderer = s_Trap.AddComponent<SpriteRenderer>();
        trap.catchableAnimals.Add(Resources.Load<ItemData>("Items/Thỏ Rừng"));
        trap.catchablePetItems.Add(Resources.Load<ItemData>("Items/Mèo Tam Thể"));
        trap.catchablePetItems.Add(Resources.Load<ItemData>("Items/Mèo Mướp"));
        return s_Trap;
    }

    // Bãi mỏ trong rừng: ô mỏ 1–3 (mỗi ô một vùng đứng gần) và hiệu ứng đào.
    static void Mine(Vector2 c)
    {
        for (int i = 1; i <= 3; i++)
        {
            var node = Area("MoDa_" + i, c + new Vector2(-12f + 3f * i, 6f), new Vector2(2f, 2f)).gameObject;
            node.AddComponent<SpriteRenderer>();
            node.AddComponent<MiningNode>().slotIndex = i;
        }
        new GameObject("MiningEffectManager").AddComponent<MiningEffectManager>();
        // Cửa hầm mỏ (cổng trong map: vào thì người ngoài không thấy mình) và lối ra của hầm, nằm ngoài khung của rừng.
        var khungMo = new Vector2(8f, 5f);
        CongTrongMap("CuaHamMo", c + CuaHamMo, c + LongHamMo, true, c + LongHamMo - khungMo, c + LongHamMo + khungMo);
        CongTrongMap("LoiRaHamMo", c + LongHamMo + new Vector2(-4f, 0f), c + CuaHamMo + new Vector2(2f, 0f), false,
            c - new Vector2(MapHalfWidth, MapHalfHeight), c + new Vector2(MapHalfWidth, MapHalfHeight));

        // Vùng thú hoang (nơi được đặt bẫy) và bảng Oẳn tù tì.
        var wildArea = Area("VungThuHoang", c + new Vector2(6f, 4f), new Vector2(8f, 4f));
        wildArea.gameObject.AddComponent<WildAnimalSpawner>().spawnArea = wildArea;
        var canvas = Canvas("RPSCanvas");
        canvas.SetActive(false);   // Awake đọc các nút: gán trước khi bật
        var rps = canvas.AddComponent<RPSManager>();
        rps.rpsPanel = Panel(canvas, "RPSPanel");
        rps.txtStatus = Text(rps.rpsPanel, "TxtStatus");
        rps.txtPlayerChoice = Text(rps.rpsPanel, "TxtPlayerChoice");
        rps.txtMonsterChoice = Text(rps.rpsPanel, "TxtMonsterChoice");
        rps.btnRock = Button(rps.rpsPanel, "BtnRock");
        rps.btnPaper = Button(rps.rpsPanel, "BtnPaper");
        rps.btnScissors = Button(rps.rpsPanel, "BtnScissors");
        rps.btnClose = Button(rps.rpsPanel, "BtnClose");
        canvas.SetActive(true);

        // Tổ ong rừng với bầy ong lượn quanh.
        var hive = new GameObject("ToOng", typeof(NetworkObject));
        hive.transform.position = c + new Vector2(6f, -6f);
        hive.AddComponent<BoxCollider2D>();
        var bees = hive.AddComponent<BeehiveAI>();
        bees.spriteRenderer = hive.AddComponent<SpriteRenderer>();
        bees.honeyItem = Resources.Load<ItemData>("Items/Iteam_matongu");
        var swarm = new GameObject("BeeSwarm");
        swarm.transform.SetParent(hive.transform, false);
        swarm.AddComponent<BeeSwarm>();
    }

    // Khu đất cho thuê: hai mảnh (mỗi mảnh hai ô), quản lý thuê đất, ông chủ đất cạnh cổng vào và bảng thuê đất.
    static void Land(Vector2 c)
    {
        for (int g = 0; g < 2; g++)
        {
            var group = new GameObject("ManhDat_" + (g + 1)).AddComponent<NetworkObject>().gameObject.AddComponent<LandPlotGroup>();
            group.plotGroupId = "Dat" + (g + 1);
            for (int i = 0; i < 2; i++) FarmPlotAt(group.gameObject, "ODat_" + i, c + new Vector2(-10f + i, -3f - 3f * g));
            group.farmPlots.AddRange(group.GetComponentsInChildren<FarmPlot>(true));
            // Biển gỗ cạnh mảnh đất: tên chủ đất và số ngày còn lại.
            var sign = new GameObject("BienChuDat");
            sign.transform.SetParent(group.transform, false);
            sign.transform.position = c + new Vector2(-12f, -3f - 3f * g);
            var board = sign.AddComponent<LandSignBoard>();
            board.plotGroup = group;
            board.txtOwnerName = Text(sign, "TxtOwnerName");
            board.txtDaysLeft = Text(sign, "TxtDaysLeft");
        }
        new GameObject("LandRentalManager").AddComponent<NetworkObject>().gameObject.AddComponent<LandRentalManager>();

        var npc = new GameObject("NPC_LandLord");
        npc.transform.position = c + new Vector2(-12f, 2f);
        npc.AddComponent<BoxCollider2D>();
        var landlord = npc.AddComponent<NPC_LandLord>();
        landlord.chatBubble = Child(npc, "ChatBubble");
        landlord.txtChat = Text(landlord.chatBubble, "TxtChat");

        var canvas = Canvas("LandRentalCanvas");
        var ui = canvas.AddComponent<LandRentalUI>();
        ui.mainPanel = Panel(canvas, "MainPanel");
        ui.slotContainer = Child(ui.mainPanel, "Slots").transform;
        ui.btnClose = Button(ui.mainPanel, "BtnClose");
        ui.resultPanel = Panel(canvas, "ResultPanel");
        ui.txtResultMessage = Text(ui.resultPanel, "TxtResult");
        var slot = PlayerLoopStandIn.CreatePrefab("LandRentalSlot");
        var s = slot.AddComponent<LandRentalSlotUI>();
        s.txtPlotName = Text(slot, "TxtPlotName");
        s.txtOwnerName = Text(slot, "TxtOwnerName");
        s.txtDeadline = Text(slot, "TxtDeadline");
        s.txtPrice = Text(slot, "TxtPrice");
        s.btnRentCoins = Button(slot, "BtnRentCoins");
        s.btnRentDiamonds = Button(slot, "BtnRentDiamonds");
        s.btnRenewCoins = Button(slot, "BtnRenewCoins");
        s.btnRenewDiamonds = Button(slot, "BtnRenewDiamonds");
        ui.slotPrefab = slot;
    }

    // Một ô đất như trong scene: FarmPlot, FarmInteraction, ClickablePlot và vùng bấm.
    public static FarmPlot FarmPlotAt(GameObject parent, string name, Vector2 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>();
        var plot = go.AddComponent<FarmPlot>();
        plot.soilRenderer = go.AddComponent<SpriteRenderer>();
        plot.cropRenderer = new GameObject("Crop").AddComponent<SpriteRenderer>();
        plot.cropRenderer.transform.SetParent(go.transform, false);
        go.AddComponent<FarmInteraction>();
        go.AddComponent<ClickablePlot>();
        return plot;
    }

    // Bếp lò của làng (vùng đứng gần là trigger) và bảng nấu ăn với 5 ô nồi.
    public static readonly Vector2 CookingStationAt = new Vector2(-8f, -6f);
    static void Cooking(Vector2 at)
    {
        Area("BepLo", at, new Vector2(3f, 3f)).gameObject.AddComponent<CookingStation>();

        var canvas = Canvas("CookingCanvas");
        // CookingUI sits on its panel: hiding the panel (the bag's X) gives the pot back (OnDisable); its Start hides the panel.
        var ui = Panel(canvas, "CookingPanel").AddComponent<CookingUI>();
        ui.cookingPanel = ui.gameObject;
        for (int i = 0; i < ui.potSlots.Length; i++) ui.potSlots[i] = Slot(ui.cookingPanel, "PotSlot_" + i);
        ui.btnCook = Button(ui.cookingPanel, "BtnCook");
        ui.potCenterTransform = Child(ui.cookingPanel, "PotCenter").transform;
        ui.outcomePanel = Panel(canvas, "OutcomePanel");
        ui.outcomeIcon = Child(ui.outcomePanel, "Icon").AddComponent<Image>();
        ui.outcomeText = Text(ui.outcomePanel, "TxtOutcome");
        ui.btnCloseOutcome = Button(ui.outcomePanel, "BtnClose");

        // Sổ công thức: nút trên bảng nấu ăn mở sổ (lưới 9 ô mỗi trang, ô công thức là prefab) và bảng chi tiết nguyên liệu.
        var bc = Canvas("CookbookCanvas");
        var book = bc.AddComponent<CookbookUI>();
        book.cookbookPanel = Panel(bc, "CookbookPanel");
        book.gridTransform = Child(book.cookbookPanel, "Grid").transform;
        book.btnCloseCookbook = Button(book.cookbookPanel, "BtnClose");
        book.btnPrevPage = Button(book.cookbookPanel, "BtnPrev");
        book.btnNextPage = Button(book.cookbookPanel, "BtnNext");
        book.txtPageInfo = Text(book.cookbookPanel, "TxtPage");
        var entry = PlayerLoopStandIn.CreatePrefab("RecipeEntry");
        entry.AddComponent<RectTransform>();
        Child(entry, "Icon").AddComponent<Image>();
        Text(entry, "TxtName");
        entry.AddComponent<Button>();
        book.recipeEntryPrefab = entry;
        book.detailPopupPanel = Panel(bc, "DetailPopup");
        book.detailLargeIcon = Child(book.detailPopupPanel, "Icon").AddComponent<Image>();
        book.detailTitleText = Text(book.detailPopupPanel, "TxtTitle");
        book.detailDescText = Text(book.detailPopupPanel, "TxtDesc");
        book.detailIngredientsGrid = Child(book.detailPopupPanel, "Ingredients").transform;
        book.mauNguyenLieu = Child(book.detailIngredientsGrid.gameObject, "MauNguyenLieu");
        Child(book.mauNguyenLieu, "Icon").AddComponent<Image>();
        Text(book.mauNguyenLieu, "TxtCount");
        book.btnCloseDetail = Button(book.detailPopupPanel, "BtnClose");
        Button(ui.cookingPanel, "BtnSoCongThuc").onClick.AddListener(book.OpenCookbookUI);
    }

    // Chuồng trại của làng: khu chuồng (KhuChuongTrai), một máng ăn; gà thả vào chuồng hết lượt thu thì rơi thịt xuống đất (DroppedItem).
    static void Barn(Vector2 at)
    {
        Area("KhuChuongTrai", at, new Vector2(6f, 4f));

        var trough = new GameObject("MangAn", typeof(NetworkObject));
        trough.transform.position = at + new Vector2(-2f, 0f);
        trough.AddComponent<BoxCollider2D>();
        trough.AddComponent<Trough>().spriteRenderer = trough.AddComponent<SpriteRenderer>();

        // Vật nuôi của chuồng là những con người chơi thả vào ("Gà Trắng" trong ba lô thành một con gà) và được BarnManager
        // dựng lại từ bản lưu mỗi khi máy chủ khởi động; cạnh chuồng là tấm biển thông tin.
        var barnManager = new GameObject("BarnManager", typeof(NetworkObject)).AddComponent<BarnManager>();
        barnManager.animalMappings.Add(new AnimalMapping { animalItem = Resources.Load<ItemData>("Items/Gà Trắng"), animalPrefab = ChickenPrefab() });
        BarnBoard(at + new Vector2(-4f, 2f));
    }

    static GameObject s_Chicken;
    // Gà Trắng: đẻ Trứng Gà (Trứng Gà Lép khi không được chăm), lớn sau 2 ngày, 2 lượt thu rồi rơi Thịt Gà.
    static GameObject ChickenPrefab()
    {
        if (s_Chicken != null) return s_Chicken;
        s_Chicken = PlayerLoopStandIn.CreatePrefab("GaTrang");
        s_Chicken.AddComponent<NetworkObject>();
        s_Chicken.AddComponent<BoxCollider2D>();
        var ai = s_Chicken.AddComponent<AnimalAI>();
        ai.spriteRenderer = s_Chicken.AddComponent<SpriteRenderer>();
        ai.goodHarvestItem = Resources.Load<ItemData>("Items/Trứng Gà");
        ai.poorHarvestItem = Resources.Load<ItemData>("Items/Trứng Gà Lép");
        ai.finalDropItem = Resources.Load<ItemData>("Items/Iteam_thitga");
        ai.maxHarvests = 2;
        ai.daysToAdult = 2;
        ai.droppedItemPrefab = DroppedItemPrefab();
        return s_Chicken;
    }

    // Biển thông tin chuồng trại (bấm khi đứng gần) và bảng của nó: lọc Tất cả / Của tôi, một dòng mỗi con.
    static void BarnBoard(Vector2 at)
    {
        var sign = new GameObject("BangChuongTrai");
        sign.transform.position = at;
        sign.AddComponent<BoxCollider2D>();
        sign.AddComponent<BangThongTinChuongTrai>();

        var canvas = Canvas("BangChuongTraiCanvas");
        canvas.SetActive(false);   // Awake đọc các nút: gán trước khi bật
        var ui = canvas.AddComponent<BangThongTinChuongTraiUI>();
        ui.panel = Panel(canvas, "Panel");
        ui.tieuDe = Text(ui.panel, "TieuDe");
        ui.chuThich = Text(ui.panel, "ChuThich");
        ui.chuTrong = Text(ui.panel, "ChuTrong");
        ui.noiDung = Child(ui.panel, "NoiDung").GetComponent<RectTransform>();
        ui.nutDong = Button(ui.panel, "NutDong");
        ui.nutTatCa = Button(ui.panel, "NutTatCa");
        ui.nutCuaToi = Button(ui.panel, "NutCuaToi");
        var row = Panel(ui.noiDung.gameObject, "HangMau").AddComponent<BangChuongTraiHang>();
        row.nen = row.GetComponent<Image>();
        row.anhCon = Child(row.gameObject, "AnhCon").AddComponent<Image>();
        row.ten = Text(row.gameObject, "Ten");
        row.chu = Text(row.gameObject, "Chu");
        row.chamSoc = Text(row.gameObject, "ChamSoc");
        row.tieuDeDuDoan = Text(row.gameObject, "TieuDeDuDoan");
        row.khungTot = Child(row.gameObject, "KhungTot");
        row.iconTot = Child(row.khungTot, "Icon").AddComponent<Image>();
        row.chuTot = Text(row.khungTot, "Chu");
        row.khungCui = Child(row.gameObject, "KhungCui");
        row.iconCui = Child(row.khungCui, "Icon").AddComponent<Image>();
        row.chuCui = Text(row.khungCui, "Chu");
        row.tinhTrang = Text(row.gameObject, "TinhTrang");
        ui.hangMau = row;
        canvas.SetActive(true);
    }

    // Người giúp việc: quản lý (thợ kim cương làm ruộng chung của hub, thợ xu làm mảnh đất thuê), quầy thuê, bảng thuê và ba lô của thợ.
    static GameObject s_Worker;
    static void Workers(Vector2 c)
    {
        if (s_Worker == null)
        {
            s_Worker = PlayerLoopStandIn.CreatePrefab("FarmWorker");
            s_Worker.AddComponent<NetworkObject>();
            s_Worker.AddComponent<SpriteRenderer>();
            var npc = s_Worker.AddComponent<FarmWorkerNPC>();
            npc.animator = s_Worker.AddComponent<Animator>();
            npc.clickCollider = s_Worker.AddComponent<BoxCollider2D>();
        }
        var manager = new GameObject("FarmWorkerManager").AddComponent<NetworkObject>().gameObject.AddComponent<FarmWorkerManager>();
        manager.farmWorkerPrefab = s_Worker;
        manager.customSpawnPos_KimCuong = c + new Vector2(-11f, -6f);
        manager.customSpawnPos_Xu = Center(MapIndex("Land")) + new Vector2(-10f, -1f);

        var shop = new GameObject("NPC_FarmWorkerShop");
        shop.transform.position = (Vector3)c + FarmWorkerAt;   // chỗ đứng của người quản lý nhân công mà các nhiệm vụ cũng dùng
        shop.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1.5f);
        var s = shop.AddComponent<NPC_FarmWorkerShop>();
        s.chatBubble = Child(shop, "ChatBubble");
        s.txtChat = Text(s.chatBubble, "TxtChat");

        var canvas = Canvas("FarmWorkerCanvas");
        var hire = canvas.AddComponent<FarmWorkerHireUI>();
        hire.mainPanel = Panel(canvas, "HirePanel");
        hire.daySlider = Child(hire.mainPanel, "DaySlider").AddComponent<Slider>();
        hire.txtDaysSelected = Text(hire.mainPanel, "TxtDays");
        hire.txtPriceCoins = Text(hire.mainPanel, "TxtPriceCoins");
        hire.txtPriceDiamonds = Text(hire.mainPanel, "TxtPriceDiamonds");
        hire.txtPriceInfo = Text(hire.mainPanel, "TxtPriceInfo");
        hire.btnHireCoins = Button(hire.mainPanel, "BtnHireCoins");
        hire.btnHireDiamonds = Button(hire.mainPanel, "BtnHireDiamonds");
        hire.btnClose = Button(hire.mainPanel, "BtnClose");
        hire.resultPanel = Panel(canvas, "ResultPanel");
        hire.txtResult = Text(hire.resultPanel, "TxtResult");

        var bag = canvas.AddComponent<FarmWorkerBackpackUI>();
        bag.mainPanel = Panel(canvas, "BackpackPanel");
        bag.txtWorkerName = Text(bag.mainPanel, "TxtWorkerName");
        bag.txtExpiry = Text(bag.mainPanel, "TxtExpiry");
        bag.txtStatus = Text(bag.mainPanel, "TxtStatus");
        bag.slotContainer = Child(bag.mainPanel, "Slots").transform;
        bag.btnClose = Button(bag.mainPanel, "BtnClose");
        var slot = PlayerLoopStandIn.CreatePrefab("WorkerSlot");
        var ui = slot.AddComponent<FarmWorkerBackpackSlotUI>();
        ui.iconImage = Child(slot, "Icon").AddComponent<Image>();
        ui.txtCount = Text(slot, "TxtCount");
        ui.btnTake = Button(slot, "BtnTake");
        ui.txtEmpty = Text(slot, "TxtEmpty");
        bag.slotPrefab = slot;
    }

    // Máy tinh luyện của người chơi (hình trong hub) và bảng Luyện Kim.
    static void Refinery(Vector2 at)
    {
        var machine = new GameObject("MayTinhLuyen");
        machine.transform.position = at;
        machine.AddComponent<BoxCollider2D>();
        machine.AddComponent<MachineStateUpdater>().machineRenderer = machine.AddComponent<SpriteRenderer>();

        var canvas = Canvas("RefineryCanvas");
        var ui = canvas.AddComponent<RefineryUIManager>();
        ui.panelRefinery = Panel(canvas, "PanelRefinery");
        ui.btnClose = Button(ui.panelRefinery, "BtnClose");
        ui.panelRepair = Panel(ui.panelRefinery, "PanelRepair");
        ui.sliderRepairProgress = Child(ui.panelRepair, "SliderRepair").AddComponent<Slider>();
        ui.txtRepairProgress = Text(ui.panelRepair, "TxtRepair");
        ui.btnContribute1 = Button(ui.panelRepair, "BtnContribute1");
        ui.btnContribute10 = Button(ui.panelRepair, "BtnContribute10");
        ui.btnContributeAll = Button(ui.panelRepair, "BtnContributeAll");
        ui.panelMainMachine = Panel(ui.panelRefinery, "PanelMainMachine");
        for (int i = 0; i < ui.btnSockets.Length; i++)
        {
            ui.btnSockets[i] = Button(ui.panelMainMachine, "BtnSocket_" + i);
            ui.imgSocketIcons[i] = Child(ui.btnSockets[i].gameObject, "Icon").AddComponent<Image>();
            ui.objSocketLockedIndicators[i] = Child(ui.btnSockets[i].gameObject, "Locked");
        }
        ui.panelGemSelection = Panel(canvas, "PanelGemSelection");
        ui.gridGems = Child(ui.panelGemSelection, "GridGems").transform;
        ui.btnCloseGemSelection = Button(ui.panelGemSelection, "BtnClose");
        ui.gridRecipes = Child(ui.panelMainMachine, "GridRecipes").transform;
        ui.gridCraftingTasks = Child(ui.panelMainMachine, "GridTasks").transform;
        ui.gridPendingOutputs = Child(ui.panelMainMachine, "GridPending").transform;

        // Các ô mẫu của bảng: ô chọn ngọc, ô công thức, ô việc đang chế, ô thành phẩm chờ nhận (tìm con theo tên).
        ui.prefabGemSelectSlot = RefinerySlot("GemSelectSlot", true, "imgIcon", "txtName", "txtLevel", "txtCount");
        ui.prefabRecipeSlot = RefinerySlot("RecipeSlot", false, "imgInput", "txtInputName", "txtInputAmount", "imgOutput", "txtOutputName",
            "txtOutputAmount", "txtTime", "txtQuantity", "btnMinus", "btnPlus", "btnCraft");
        ui.prefabCraftingTaskSlot = RefinerySlot("CraftingTaskSlot", false, "txtName", "sliderProgress", "txtTimer");
        ui.prefabPendingSlot = RefinerySlot("PendingSlot", false, "imgIcon", "txtName", "txtCount", "btnClaim");
    }

    // Ô mẫu: con "img*" là Image, "txt*" là chữ, "btn*" là nút, "slider*" là thanh trượt; `button`: cả ô là một nút.
    static GameObject RefinerySlot(string name, bool button, params string[] children)
    {
        var slot = PlayerLoopStandIn.CreatePrefab(name);
        slot.AddComponent<RectTransform>();
        if (button) slot.AddComponent<Button>();
        foreach (string n in children)
        {
            if (n.StartsWith("img")) Child(slot, n).AddComponent<Image>();
            else if (n.StartsWith("txt")) Text(slot, n);
            else if (n.StartsWith("btn")) Button(slot, n);
            else Child(slot, n).AddComponent<Slider>();
        }
        return slot;
    }

    static DroppedItem s_Drop;
    // Vật phẩm rơi trên đất (prefab trong danh sách prefab của FishNet).
    public static DroppedItem DroppedItemPrefab()
    {
        if (s_Drop != null) return s_Drop;
        var go = PlayerLoopStandIn.CreatePrefab("DroppedItem");
        go.AddComponent<NetworkObject>();
        go.AddComponent<BoxCollider2D>();
        var drop = go.AddComponent<DroppedItem>();
        drop.sr = go.AddComponent<SpriteRenderer>();
        return s_Drop = drop;
    }

    static void FarmUI()
    {
        var canvas = Canvas("FarmCanvas");
        var ui = canvas.AddComponent<FarmUIManager>();
        ui.actionMenuPanel = Panel(canvas, "ActionMenuPanel");
        ui.cropInfoPanel = Panel(canvas, "CropInfoPanel");
        ui.txtCropName = Text(ui.cropInfoPanel, "TxtCropName");
        ui.txtOwnerName = Text(ui.cropInfoPanel, "TxtOwnerName");
        ui.txtStage = Text(ui.cropInfoPanel, "TxtStage");
        ui.txtRemainingTime = Text(ui.cropInfoPanel, "TxtRemainingTime");
        ui.btnTill = Button(ui.actionMenuPanel, "BtnTill");
        ui.btnPlant = Button(ui.actionMenuPanel, "BtnPlant");
        ui.btnWater = Button(ui.actionMenuPanel, "BtnWater");
        ui.btnFertilize = Button(ui.actionMenuPanel, "BtnFertilize");
        ui.btnDestroy = Button(ui.actionMenuPanel, "BtnDestroy");

        // Hiệu ứng công cụ / hạt / thu hoạch trên ô đất (ảnh công cụ là ảnh trống).
        var vfx = new GameObject("VisualEffectManager").AddComponent<VisualEffectManager>();
        vfx.hoeSprite = Resources.Load<Sprite>("Tools/Hoe");
        vfx.wateringCanSprite = Resources.Load<Sprite>("Tools/WateringCan");
        vfx.fertilizerSprite = Resources.Load<Sprite>("Tools/Fertilizer");
        vfx.shovelSprite = Resources.Load<Sprite>("Tools/Shovel");
        vfx.defaultSeedSprite = Resources.Load<Sprite>("Tools/Seed");
    }
}
