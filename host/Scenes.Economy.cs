// The economy area's scene content (shops, black market, lucky wheel, delivery board, wanderer, election, town projects): the town's
// NPCs, their managers and screens, laid out in the hub, as the scene files would hold them.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    // Where each NPC of the town stands in the hub (the tests walk the player there before clicking it).
    public static readonly Vector2 ChoDen = new Vector2(-12f, 8f), DoiDo = new Vector2(-8f, 8f), VongQuay = new Vector2(-4f, 8f),
        ThuongNhan = new Vector2(0f, 8f), BanHang = new Vector2(4f, 8f), ThuyHuu = new Vector2(8f, 8f), BauCu = new Vector2(12f, 8f),
        ThiTruong = new Vector2(16f, 8f), BangGiaoHang = new Vector2(-16f, 8f), KhuRuong2 = new Vector2(-16f, -11f);

    /// <summary>
    /// Looks up an ItemData asset under Resources "Items/" plus the name. Resources.Load returns
    /// null when nothing matches, so a misspelt name leaves a null item in the entry rather than
    /// failing here.
    /// </summary>
    static ItemData Item(string name) => Resources.Load<ItemData>("Items/" + name);

    static void Economy(string scene)
    {
        // Economy runs for each scene name but builds content only for the scene named by First;
        // every other scene returns before any object is made.
        if (scene != First) return;

        // Chợ đen: the exchange manager (kept across scenes), its NPC and its screen.
        new GameObject("BlackMarketManager").AddComponent<BlackMarketManager>();
        // The NPC stands at Center(0) plus ChoDen, so its position is relative to the hub's centre
        // rather than to the world origin.
        EconomyNpc<NPC_BlackMarket>("NPC_ChoDen", ChoDen);
        // Each screen field is filled with a child created under the panel, so the screen's script
        // finds its buttons, texts and input already assigned when its own methods run.
        var bmCanvas = Canvas("BlackMarketCanvas");
        var bm = bmCanvas.AddComponent<BlackMarketUI>();
        bm.mainPanel = Panel(bmCanvas, "MainPanel");
        bm.btnClose = Button(bm.mainPanel, "BtnClose");
        bm.txtExchangeInfo = Text(bm.mainPanel, "TxtExchangeInfo");
        bm.inputDiamond = Input(bm.mainPanel, "InputDiamond");
        bm.btnExchange = Button(bm.mainPanel, "BtnExchange");

        // The sell counter's NPC (the counter's screen, ShopUIManager, is the inventory area's).
        EconomyNpc<NPCShopInteraction>("NPC_BanHang", BanHang);

        // Diamond shop: catalogue set in the Inspector (a wing for rent and for good, a general item).
        var shopGo = new GameObject("EquipmentShopManager", typeof(NetworkObject));
        var shop = shopGo.AddComponent<EquipmentShopManager>();
        // The rental tier costs 20 diamonds for 7 days. The permanent tier below sets no
        // durationDays, so that field keeps its default value.
        shop.catalog.Add(new EquipmentShopManager.ShopEntry { item = Item("CanhThienThan"), bac = EquipmentShopManager.BacHang.Thue, priceDiamond = 20, durationDays = 7 });
        shop.catalog.Add(new EquipmentShopManager.ShopEntry { item = Item("CanhThienThan"), bac = EquipmentShopManager.BacHang.TalnetixVienThuong, priceDiamond = 100 });
        // A general-tab entry: 5 diamonds buys 3 healing potions at once.
        shop.generalCatalog.Add(new EquipmentShopManager.GeneralEntry { item = Item("ThuocHoiMau"), priceDiamond = 5, amount = 3 });
        EconomyNpc<NPC_EquipmentShop>("NPC_DoiDo", DoiDo);
        var eqCanvas = Canvas("EquipmentShopCanvas");
        var eq = eqCanvas.AddComponent<EquipmentShopUI>();
        eq.mainPanel = Panel(eqCanvas, "MainPanel");
        eq.btnClose = Button(eq.mainPanel, "BtnClose");
        eq.btnTabEquipment = Button(eq.mainPanel, "BtnTabEquipment");
        eq.btnTabGeneral = Button(eq.mainPanel, "BtnTabGeneral");
        eq.contentParent = Child(eq.mainPanel, "Content").transform;
        // A template row: its child icon, texts and buy button are added first, and only then is
        // it stored as shopSlotPrefab, so each copy of it carries the complete set of fields.
        var row = PlayerLoopStandIn.CreatePrefab("EquipmentShopSlot");
        row.AddComponent<RectTransform>();
        var slot = row.AddComponent<EquipmentShopSlotUI>();
        slot.imgIcon = Child(row, "Icon").AddComponent<Image>();
        slot.txtName = Text(row, "TxtName");
        slot.txtStats = Text(row, "TxtStats");
        slot.txtPrice = Text(row, "TxtPrice");
        slot.btnBuy = Button(row, "BtnBuy");
        eq.shopSlotPrefab = row;

        // Lucky wheel: its NPC and screen (the prize pools are on the player prefab's PlayerLuckyWheel).
        EconomyNpc<NPCLuckyWheelInteraction>("NPC_VongQuay", VongQuay);
        var wheelCanvas = Canvas("LuckyWheelCanvas");
        var wheel = wheelCanvas.AddComponent<LuckyWheelUI>();
        wheel.wheelPanel = Panel(wheelCanvas, "WheelPanel");
        wheel.wheelTransform = Child(wheel.wheelPanel, "Wheel").transform;
        wheel.pointerTransform = Child(wheel.wheelPanel, "Pointer").transform;
        wheel.powerSlider = Child(wheel.wheelPanel, "PowerSlider").AddComponent<Slider>();
        wheel.btnSpinCoin = Button(wheel.wheelPanel, "BtnSpinCoin");
        wheel.btnSpinDiamond = Button(wheel.wheelPanel, "BtnSpinDiamond");
        wheel.btnCloseWheel = Button(wheel.wheelPanel, "BtnClose");
        wheel.lichSuContainer = Child(wheel.wheelPanel, "ChoLichSu").GetComponent<RectTransform>();
        // Both player prefabs get the same setup, so the male and female characters share one
        // quest config and the same two prize pools.
        foreach (var prefab in new[] { s_Male, s_Female })
        {
            var orders = prefab.GetComponent<PlayerQuestManager>();
            // The quest config is set before the wheel check, so a prefab without a
            // PlayerLuckyWheel still gets its quest config before the continue skips it.
            if (orders != null) orders.questConfig = Resources.Load<QuestConfig>("QuestConfig");
            var pool = prefab.GetComponent<PlayerLuckyWheel>();
            if (pool == null) continue;
            // In each pool the weights are 100 to 1: carrot seeds weigh 100 times as much as the
            // charm in the coin pool, and the charm 100 times as much as the wing in the diamond
            // pool.
            pool.coinRewards = new List<WheelReward> { new WheelReward { item = Item("HatCaRot"), amount = 2, weight = 100 }, new WheelReward { item = Item("BuaMayMan"), amount = 1, weight = 1 } };
            pool.diamondRewards = new List<WheelReward> { new WheelReward { item = Item("BuaMayMan"), amount = 1, weight = 100 }, new WheelReward { item = Item("CanhThienThan"), amount = 1, weight = 1 } };
        }

        // Travelling merchant: manager on the NPC's own object, seasonal and mystery stock, the food counter (Resources/Cook) and a fixed row.
        var merchant = EconomyNpc<NPCMerchantInteraction>("NPC_ThuongNhan", ThuongNhan, typeof(NetworkObject)).gameObject.AddComponent<NPCMerchantManager>();
        merchant.springItems.Add(Item("HatCaRot"));
        merchant.summerItems.Add(Item("HatBi"));
        merchant.autumnItems.Add(Item("HatCaRot"));
        merchant.winterItems.Add(Item("HatBi"));
        // Each of the four seasonal mystery lists gets the same single charm, so the mystery stock
        // is identical in every season.
        foreach (var l in new[] { merchant.mysterySpringItems, merchant.mysterySummerItems, merchant.mysteryAutumnItems, merchant.mysteryWinterItems }) l.Add(Item("BuaMayMan"));
        // A fixed row: a healing potion priced 3, with traBangKimCuong set so it is paid in
        // diamonds.
        merchant.hangCoDinh.Add(new HangCoDinh { vatPham = Item("ThuocHoiMau"), gia = 3, traBangKimCuong = true });
        var mCanvas = Canvas("MerchantCanvas");
        var mui = mCanvas.AddComponent<MerchantUI>();
        mui.shopPanel = Panel(mCanvas, "ShopPanel");
        mui.btnCloseShop = Button(mui.shopPanel, "BtnClose");
        mui.normalSection = Child(mui.shopPanel, "NormalSection");
        mui.normalGrid = Child(mui.normalSection, "NormalGrid").transform;
        mui.mysterySection = Child(mui.shopPanel, "MysterySection");
        mui.mysteryGrid = Child(mui.mysterySection, "MysteryGrid").transform;
        mui.quanAnSection = Child(mui.shopPanel, "QuanAnSection");
        mui.quanAnGrid = Child(mui.quanAnSection, "QuanAnGrid").transform;
        mui.tabTheoMua = Button(mui.shopPanel, "TabTheoMua");
        mui.tabChoDen = Button(mui.shopPanel, "TabChoDen");
        mui.tabQuanAn = Button(mui.shopPanel, "TabQuanAn");
        var card = PlayerLoopStandIn.CreatePrefab("MerchantSlot");
        card.AddComponent<RectTransform>();
        var cardUi = card.AddComponent<MerchantSlotUI>();
        cardUi.iconImage = Child(card, "Icon").AddComponent<Image>();
        cardUi.txtName = Text(card, "TxtName");
        cardUi.txtPrice = Text(card, "TxtPrice");
        cardUi.txtStock = Text(card, "TxtStock");
        cardUi.btnBuy = Button(card, "BtnBuy");
        // The buy button's label is found with GetComponentInChildren; if the button has no
        // TextMeshProUGUI child, txtBuyButton stays null.
        cardUi.txtBuyButton = cardUi.btnBuy.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        // One card template serves the normal, mystery and food grids alike.
        mui.normalSlotPrefab = mui.mysterySlotPrefab = mui.quanAnSlotPrefab = card;

        // Delivery-order board: the trigger area the player walks into, the board and its row prefab (QuestUIElement).
        var board = new GameObject("DeliveryBoard");
        // The board sits at the hub's centre plus BangGiaoHang, which is the same offset scheme
        // the NPCs use.
        board.transform.position = Center(0) + BangGiaoHang;
        // As a trigger, the collider reports the player entering the area instead of blocking
        // movement.
        board.AddComponent<BoxCollider2D>().isTrigger = true;
        board.AddComponent<DeliveryBoardTrigger>().arrowIcon = Child(board, "Arrow");
        var dCanvas = Canvas("DeliveryCanvas");
        var delivery = dCanvas.AddComponent<DeliveryUIManager>();
        delivery.deliveryPanel = Panel(dCanvas, "DeliveryPanel");
        delivery.contentTransform = Child(delivery.deliveryPanel, "Content").transform;
        delivery.txtCooldown = Text(delivery.deliveryPanel, "TxtQuestCooldown");
        var quest = PlayerLoopStandIn.CreatePrefab("QuestRow");
        quest.AddComponent<RectTransform>();
        var questUi = quest.AddComponent<QuestUIElement>();
        questUi.txtItems = Text(quest, "TxtItems");
        questUi.txtReward = Text(quest, "TxtReward");
        questUi.btnSubmit = Button(quest, "BtnSubmit");
        questUi.btnCancel = Button(quest, "BtnCancel");
        delivery.questPrefab = quest;

        // The wandering old man: the quest manager (kept across scenes, fallback items, secret gifts), his NPC and his panel.
        var wanderer = new GameObject("WandererManager").AddComponent<WandererManager>();
        wanderer.fallbackItems.Add(Item("HatCaRot"));
        // A secret gift entry: one lucky charm with weight 10. It is the only gift in the list, so
        // its weight has nothing else to compete with.
        wanderer.secretGifts.Add(new WandererManager.SecretGiftEntry { item = Item("BuaMayMan"), amount = 1, weight = 10 });
        EconomyNpc<NPC_Wanderer>("NPC_OngLao", ThuyHuu);
        var wCanvas = Canvas("WandererCanvas");
        var wui = wCanvas.AddComponent<WandererUI>();
        wui.mainPanel = Panel(wCanvas, "MainPanel");
        wui.btnClose = Button(wui.mainPanel, "BtnClose");
        wui.questPanel = Child(wui.mainPanel, "QuestPanel");
        wui.txtQuestTitle = Text(wui.questPanel, "TxtQuestTitle");
        wui.txtQuestDetail = Text(wui.questPanel, "TxtQuestDetail");
        wui.txtQuestTimer = Text(wui.questPanel, "TxtQuestTimer");
        wui.btnAccept = Button(wui.questPanel, "BtnAccept");
        wui.rewardChoiceGroup = Child(wui.questPanel, "RewardChoice");
        wui.btnRewardCrime = Button(wui.rewardChoiceGroup, "BtnRewardCrime");
        wui.btnRewardGold = Button(wui.rewardChoiceGroup, "BtnRewardGold");
        wui.btnRewardGift = Button(wui.rewardChoiceGroup, "BtnRewardGift");

        // Mayor election: the manager (a network object), the election officer beside the board, and the board's screen.
        new GameObject("FarmElectionManager", typeof(NetworkObject)).AddComponent<FarmElectionManager>();
        // The election officer is built with its own NetworkObject, separate from the one on
        // FarmElectionManager.
        EconomyNpc<NPCElectionInteraction>("NPC_BauCu", BauCu, typeof(NetworkObject));
        var eCanvas = Canvas("ElectionCanvas");
        var eui = eCanvas.AddComponent<FarmElectionUIManager>();
        eui.uiPanel = Panel(eCanvas, "ElectionPanel");
        eui.statusText = Text(eui.uiPanel, "StatusText");
        eui.btnClose = Button(eui.uiPanel, "BtnClose");
        eui.phase1Panel = Child(eui.uiPanel, "Phase1Panel");
        eui.sliderDonateAmount = Child(eui.phase1Panel, "SliderDonate").AddComponent<Slider>();
        eui.txtDonateAmountDisplay = Text(eui.phase1Panel, "TxtDonateAmount");
        eui.btnDonate = Button(eui.phase1Panel, "BtnDonate");
        eui.phase2Panel = Child(eui.uiPanel, "Phase2Panel");
        // There are five candidate slots. The two arrays are sized 5 and filled in the loop, one
        // index per slot.
        eui.btnVoteCandidates = new Button[5];
        eui.txtVoteCandidateNames = new TMPro.TMP_Text[5];
        for (int i = 0; i < 5; i++)
        {
            // The buttons are named BtnVote0 through BtnVote4, and each button's name label is
            // taken from that button's children.
            eui.btnVoteCandidates[i] = Button(eui.phase2Panel, "BtnVote" + i);
            eui.txtVoteCandidateNames[i] = eui.btnVoteCandidates[i].GetComponentInChildren<TMPro.TextMeshProUGUI>();
        }
        // The chained assignment stores the panel in the field and also keeps it in a local for
        // the lines below.
        var citizen = eui.phase3CitizenPanel = Child(eui.uiPanel, "Phase3CitizenPanel");
        eui.mayorInfoText = Text(citizen, "MayorInfo");
        eui.budgetText = Text(citizen, "Budget");
        eui.taxRateText = Text(citizen, "TaxRate");
        eui.impeachProgressText = Text(citizen, "ImpeachProgress");
        eui.impeachProgressBar = Child(citizen, "ImpeachBar").AddComponent<Slider>();
        eui.btnImpeach = Button(citizen, "BtnImpeach");
        eui.btnClaimGiveaway = Button(citizen, "BtnClaimGiveaway");
        var mayor = eui.phase3MayorPanel = Child(eui.uiPanel, "Phase3MayorPanel");
        eui.mayorSummaryText = Text(mayor, "MayorSummary");
        eui.taxRateSlider = Child(mayor, "TaxSlider").AddComponent<Slider>();
        eui.taxRateSliderValueText = Text(mayor, "TaxSliderValue");
        eui.btnSetTax = Button(mayor, "BtnSetTax");
        eui.sliderMayorDonate = Child(mayor, "SliderMayorDonate").AddComponent<Slider>();
        eui.txtMayorDonateDisplay = Text(mayor, "TxtMayorDonate");
        eui.btnMayorDonate = Button(mayor, "BtnMayorDonate");
        eui.btnBuffMining = Button(mayor, "BtnBuffMining");
        eui.btnBuffBoss = Button(mayor, "BtnBuffBoss");
        eui.btnBuffPardon = Button(mayor, "BtnBuffPardon");
        eui.btnBuffGoldenHour = Button(mayor, "BtnBuffGoldenHour");
        eui.btnBuffExpDay = Button(mayor, "BtnBuffExpDay");
        eui.sliderGiveawayCount = Child(mayor, "SliderGiveaway").AddComponent<Slider>();
        eui.txtGiveawayCountDisplay = Text(mayor, "TxtGiveawayCount");
        eui.btnSetGiveaway = Button(mayor, "BtnSetGiveaway");

        // Town projects: the manager with its initial projects (set in the Inspector), the village head and the project board.
        var town = new GameObject("TownManager", typeof(NetworkObject)).AddComponent<TownManager>();
        // initialProjects is set by name through Serialized.Set rather than by member access. The
        // second project unlocks zoneID 2, the same zone given to the locked plots further down.
        Serialized.Set(town, "initialProjects", new List<TownProject>
        {
            new TownProject { projectName = "Mở Rộng Chuồng Trại", description = "Chuồng rộng thêm 5 chỗ cho vật nuôi.", targetCoins = 5000, projectType = ProjectType.ExpandBarn, bonusAnimalCapacity = 5 },
            new TownProject { projectName = "Khai Hoang Đất Mới", description = "Mở khu ruộng số 2.", targetCoins = 20000, projectType = ProjectType.UnlockArea, zoneIDToUnlock = 2 },
        });
        EconomyNpc<NPCMayorInteraction>("NPC_TruongLang", ThiTruong, typeof(NetworkObject));
        var tCanvas = Canvas("MayorCanvas");
        var tui = tCanvas.AddComponent<MayorUIManager>();
        tui.mayorUIPanel = Panel(tCanvas, "MayorPanel");
        tui.btnClose = Button(tui.mayorUIPanel, "BtnClose");
        tui.contentContainer = Child(tui.mayorUIPanel, "Content").transform;
        var projectRow = PlayerLoopStandIn.CreatePrefab("ProjectItem");
        projectRow.AddComponent<RectTransform>();
        var pui = projectRow.AddComponent<ProjectItemUI>();
        pui.txtName = Text(projectRow, "TxtName");
        pui.txtDescription = Text(projectRow, "TxtDescription");
        pui.txtProgress = Text(projectRow, "TxtProgress");
        pui.progressBar = Child(projectRow, "ProgressBar").AddComponent<Slider>();
        pui.inputAmount = Input(projectRow, "InputAmount");
        pui.btnDonate = Button(projectRow, "BtnDonate");
        // Here the ProjectItemUI component is stored as the prefab, not its GameObject as the
        // other screens do.
        tui.projectItemPrefab = pui;

        // Farm zone 2: two plots locked (zoneID 2, set in the Inspector) until the project "Khai Hoang Đất Mới" is done.
        var khu2 = new GameObject("KhuRuongSo2");
        khu2.SetActive(false);   // Awake reads initialPlotState: set before the zone is switched on
        // Two plots are placed at KhuRuong2 and one unit to its right, both under the inactive
        // zone.
        for (int i = 0; i < 2; i++)
        {
            var plot = FarmPlotAt(khu2, "ODat_" + i, Center(0) + KhuRuong2 + new Vector2(i, 0f));
            plot.initialPlotState = FarmPlot.PlotState.Locked;
            plot.zoneID = 2;
        }
        // Switching the zone on is what runs the plots' Awake, now with Locked state and zoneID 2
        // already set.
        khu2.SetActive(true);
    }

    // A town NPC: its collider (clicks), its chat bubble, at its place in the hub.
    static T EconomyNpc<T>(string name, Vector2 at, params System.Type[] extra) where T : MonoBehaviour
    {
        // The extra component types are added at creation; the merchant, election and mayor NPCs
        // pass NetworkObject this way.
        var go = new GameObject(name, extra);
        // Every NPC is positioned at the hub's centre plus its entry in the table of positions.
        go.transform.position = Center(0) + at;
        go.AddComponent<BoxCollider2D>();
        var npc = go.AddComponent<T>();
        var bubble = Child(go, "ChatBubble");
        var text = Text(bubble, "TxtChat");
        // The chat bubble and its text are wired by reflection, because T is only known to be a
        // MonoBehaviour and has no common field to assign through.
        foreach (var (f, v) in new (string, object)[] { ("chatBubble", bubble), ("txtChat", text) })
        {
            // With only a name, GetField finds public fields only. An NPC type that has no public
            // chatBubble or txtChat is simply left without them.
            var field = typeof(T).GetField(f);
            // The type check skips a field whose type cannot hold the value, so there is no
            // exception. For example, a field declared as a GameObject accepts the bubble but
            // would not accept the text.
            if (field != null && field.FieldType.IsInstanceOfType(v)) field.SetValue(npc, v);
        }
        // The component is returned so callers can reach its GameObject, as the merchant does when
        // it adds its manager.
        return npc;
    }
}
