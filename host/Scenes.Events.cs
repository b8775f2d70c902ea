// The seasonal events' part of the hub (SampleScene), as the scene file would hold it: the calendar events' managers (spring, autumn, the winter boss),
// their NPCs with the config the server reads from them (shop stock, rewards) and their panels; and the floor of the hub and the City
// that the festivals put their visitors on.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

public static partial class Scenes
{
    static void Events(string scene)
    {
        // The festivals' ground in the hub and the City: the floor tilemap their visitors are put on (snow piles, flag guests, the crab).
        if (scene == First || scene == "City") Floor(scene);
        if (scene != First) return;
        var canvas = Canvas("EventCanvas");

        // Spring: the manager (phase announcements), the NPC with the shop stock (each festival host stands at its own place), the panel with its shop-row prefab.
        // Each event panel: a plain holder, up from the start (its Start hooks the popup's X), its window hidden until opened; the popup beside it,
        // since the NPCs' notices show it with no window open and closing the window hides the holder.
        new GameObject("SpringEventManager", typeof(NetworkObject)).AddComponent<SpringEventManager>();
        var springNpc = new GameObject("NPC_SpringEvent").AddComponent<NPCSpringEventInteraction>();
        springNpc.transform.position = new Vector3(-8f, 4f, 0f);
        springNpc.allShopItems = new List<SpringShopItem>
        {
            new SpringShopItem { itemData = Resources.Load<ItemData>("Items/HatCaRot"), pricePoints = 100, quantity = 15 },
            new SpringShopItem { itemData = Resources.Load<ItemData>("Items/HatBi"), pricePoints = 200, quantity = 10 },
        };
        var spring = Child(canvas, "SpringEventPanel").AddComponent<SpringEventUIManager>();
        spring.mainPanel = Panel(spring.gameObject, "MainPanel");
        spring.collectPanel = Panel(spring.mainPanel, "CollectPanel");
        spring.collectInfoText = Text(spring.collectPanel, "TxtInfo");
        spring.submitFlowersButton = Button(spring.collectPanel, "BtnSubmit");
        spring.shopPanel = Panel(spring.mainPanel, "ShopPanel");
        spring.currentPointsText = Text(spring.shopPanel, "TxtPoints");
        spring.shopContent = Child(spring.shopPanel, "Content").transform;
        var springRow = PlayerLoopStandIn.CreatePrefab("SpringShopItem");
        springRow.AddComponent<RectTransform>();
        var row = springRow.AddComponent<SpringShopItemUI>();
        row.itemIcon = Child(springRow, "Icon").AddComponent<Image>();
        row.itemNameText = Text(springRow, "TxtName");
        row.priceText = Text(springRow, "TxtPrice");
        row.buyButton = Button(springRow, "BtnBuy");
        spring.shopItemPrefab = springRow;
        spring.popupPanel = Panel(canvas, "Popup");
        spring.popupTitleText = Text(spring.popupPanel, "TxtTitle");
        spring.popupMessageText = Text(spring.popupPanel, "TxtMessage");
        spring.closePopupButton = Button(spring.popupPanel, "BtnClose");
        spring.closeMainButton = Button(spring.mainPanel, "BtnClose");
        spring.mainPanel.SetActive(false);
        spring.popupPanel.SetActive(false);

        // Summer: the NPC with the top-cook reward table, the panel (top 10, hand-in, reward) with its top-row prefab.
        var summerNpc = new GameObject("NPC_SummerEvent").AddComponent<NPCSummerEventInteraction>();
        summerNpc.transform.position = new Vector3(-4f, 4f, 0f);
        summerNpc.topRewards = new List<SummerTopReward>
        {
            new SummerTopReward { topFrom = 1, topTo = 1, xuReward = 1000, diamondReward = 5, itemReward = Resources.Load<ItemData>("Items/HatCaRot"), itemQuantity = 5, minFoods = 2 },
            new SummerTopReward { topFrom = 2, topTo = 10, xuReward = 300, diamondReward = 1, minFoods = 5 },
        };
        var summer = Child(canvas, "SummerEventPanel").AddComponent<SummerEventUIManager>();
        summer.mainPanel = Panel(summer.gameObject, "MainPanel");
        summer.topPanel = Panel(summer.mainPanel, "TopPanel");
        summer.topContent = Child(summer.topPanel, "Content").transform;
        var summerRow = PlayerLoopStandIn.CreatePrefab("SummerTopItem");
        summerRow.AddComponent<RectTransform>();
        Text(summerRow, "TxtName");
        Text(summerRow, "TxtCount");
        summer.topItemPrefab = summerRow;
        summer.myRankText = Text(summer.topPanel, "TxtMyRank");
        summer.submitPanel = Panel(summer.mainPanel, "SubmitPanel");
        summer.submitInfoText = Text(summer.submitPanel, "TxtInfo");
        summer.submitFoodButton = Button(summer.submitPanel, "BtnSubmit");
        summer.rewardPanel = Panel(summer.mainPanel, "RewardPanel");
        summer.rewardInfoText = Text(summer.rewardPanel, "TxtInfo");
        summer.claimRewardButton = Button(summer.rewardPanel, "BtnClaim");
        summer.navTopButton = Button(summer.mainPanel, "BtnTop");
        summer.navSubmitButton = Button(summer.mainPanel, "BtnSubmitTab");
        summer.closeMainButton = Button(summer.mainPanel, "BtnClose");
        summer.popupPanel = Panel(canvas, "Popup");
        summer.popupTitleText = Text(summer.popupPanel, "TxtTitle");
        summer.popupMessageText = Text(summer.popupPanel, "TxtMessage");
        summer.closePopupButton = Button(summer.popupPanel, "BtnClose");
        summer.mainPanel.SetActive(false);
        summer.popupPanel.SetActive(false);

        // Autumn: the manager (phase announcements), the NPC with the trap prices and the top rewards, the panel.
        new GameObject("AutumnEventManager", typeof(NetworkObject)).AddComponent<AutumnEventManager>();
        var autumnNpc = new GameObject("NPC_AutumnEvent").AddComponent<NPC_AutumnEvent>();
        autumnNpc.transform.position = new Vector3(12f, 3f, 0f);
        autumnNpc.normalTrapItem = Resources.Load<ItemData>("Items/BayCa");
        autumnNpc.normalTrapPriceXu = 50;
        autumnNpc.vipTrapItem = Resources.Load<ItemData>("Items/BayCaVIP");
        autumnNpc.vipTrapPriceDiamond = 2;
        autumnNpc.topRewards = new List<AutumnRewardConfig>
        {
            new AutumnRewardConfig { rank = 1, rankTo = 1, xuReward = 2000, diamondReward = 10, itemsReward = new List<ItemData> { Resources.Load<ItemData>("Items/BayCaVIP") }, soLuongMoiMon = 3, minPoints = 30 },
            new AutumnRewardConfig { rank = 2, rankTo = 2, xuReward = 1000, diamondReward = 5, minPoints = 100 },
        };
        var autumn = Child(canvas, "AutumnEventPanel").AddComponent<AutumnEventUIManager>();
        autumn.mainPanel = Panel(autumn.gameObject, "MainPanel");
        autumn.shopPanel = Panel(autumn.mainPanel, "ShopPanel");
        autumn.shopNormalTrapText = Text(autumn.shopPanel, "TxtNormal");
        autumn.shopVipTrapText = Text(autumn.shopPanel, "TxtVip");
        autumn.buyNormalTrapBtn = Button(autumn.shopPanel, "BtnNormal1");
        autumn.buyNormal10Btn = Button(autumn.shopPanel, "BtnNormal10");
        autumn.buyNormal100Btn = Button(autumn.shopPanel, "BtnNormal100");
        autumn.buyVipTrapBtn = Button(autumn.shopPanel, "BtnVip1");
        autumn.buyVip10Btn = Button(autumn.shopPanel, "BtnVip10");
        autumn.buyVip100Btn = Button(autumn.shopPanel, "BtnVip100");
        autumn.submitPanel = Panel(autumn.mainPanel, "SubmitPanel");
        autumn.submitInfoText = Text(autumn.submitPanel, "TxtInfo");
        autumn.submitAllFishBtn = Button(autumn.submitPanel, "BtnSubmit");
        autumn.rewardPanel = Panel(autumn.mainPanel, "RewardPanel");
        autumn.topContent = Child(autumn.rewardPanel, "Content").transform;
        var autumnRow = PlayerLoopStandIn.CreatePrefab("AutumnTopItem");
        autumnRow.AddComponent<RectTransform>();
        Text(autumnRow, "TxtRow");
        autumn.topItemPrefab = autumnRow;
        autumn.myRankText = Text(autumn.rewardPanel, "TxtMyRank");
        autumn.rewardInfoText = Text(autumn.rewardPanel, "TxtReward");
        autumn.claimRewardBtn = Button(autumn.rewardPanel, "BtnClaim");
        autumn.closeMainBtn = Button(autumn.mainPanel, "BtnClose");
        autumn.popupPanel = Panel(canvas, "Popup");
        autumn.popupTitleText = Text(autumn.popupPanel, "TxtTitle");
        autumn.popupMessageText = Text(autumn.popupPanel, "TxtMessage");
        autumn.closePopupBtn = Button(autumn.popupPanel, "BtnClose");
        autumn.mainPanel.SetActive(false);
        autumn.popupPanel.SetActive(false);

        // Winter: the NPC with the shop stock and the gift box it takes, the shop panel with its row prefab.
        var winterNpc = new GameObject("NPC_WinterEvent").AddComponent<NPC_WinterEvent>();
        winterNpc.transform.position = new Vector3(3f, 2f, 0f);
        winterNpc.hopDuocNop = Resources.Load<ItemData>("Items/HopQuaNoel");
        winterNpc.shopItems = new[]
        {
            new WinterShopItem { item = Resources.Load<ItemData>("Items/HatCaRot"), pointCost = 100 },
            new WinterShopItem { item = Resources.Load<ItemData>("Items/HatBi"), pointCost = 5000 },
        };
        var winter = Child(canvas, "WinterShop").AddComponent<WinterShopUIManager>();
        winter.shopPanel = Panel(winter.gameObject, "ShopPanel");
        winter.itemsContainer = Child(winter.shopPanel, "Items").transform;
        winter.myPointsText = Text(winter.shopPanel, "TxtPoints");
        winter.closeButton = Button(winter.shopPanel, "BtnClose");
        var winterRow = PlayerLoopStandIn.CreatePrefab("WinterShopItem");
        winterRow.AddComponent<RectTransform>();
        Child(winterRow, "Icon").AddComponent<Image>();
        Text(winterRow, "CostText");
        Text(winterRow, "NameText");
        Button(winterRow, "BuyBtn");
        winter.shopItemPrefab = winterRow;

        // The winter boss: its manager (daily schedule, admin summon), the boss prefab and a place it appears at.
        var boss = PlayerLoopStandIn.CreatePrefab("WinterBoss");
        boss.AddComponent<SpriteRenderer>();
        boss.AddComponent<Animator>();
        boss.AddComponent<NetworkObject>();
        var bossAi = boss.AddComponent<WinterBossAI>();
        var orb = PlayerLoopStandIn.CreatePrefab("WinterBossOrb");
        orb.AddComponent<SpriteRenderer>();
        orb.AddComponent<Animator>();
        orb.AddComponent<NetworkObject>();
        orb.AddComponent<WinterBossOrb>();
        bossAi.quaCauPrefab = orb;
        var giftBox = PlayerLoopStandIn.CreatePrefab("DroppedGiftBox");
        giftBox.AddComponent<SpriteRenderer>();
        giftBox.AddComponent<NetworkObject>();
        giftBox.AddComponent<DroppedItem>();
        bossAi.dropItemPrefab = giftBox;
        bossAi.giftBoxItemData = Resources.Load<ItemData>("Items/HopQuaNoel");
        new GameObject("WinterBossManager", typeof(NetworkObject)).AddComponent<WinterBossManager>().bossPrefab = boss;
        new GameObject("WinterBossSpawnArea").AddComponent<WinterBossSpawnArea>().transform.position = new Vector3(8f, 6f, 0f);
    }

    // The map's floor ("Tilemap_NenDat*", which TraoCoViTri reads), covering the map but a margin at its edges.
    static void Floor(string scene)
    {
        var c = Center(MapIndex(scene));
        var grid = new GameObject("Grid_SuKien", typeof(Grid));
        var floor = new GameObject("Tilemap_NenDat_SuKien", typeof(Tilemap)).GetComponent<Tilemap>();
        floor.transform.SetParent(grid.transform, false);
        var tile = ScriptableObject.CreateInstance<Tile>();
        for (int x = (int)(c.x - MapHalfWidth) + 2; x < c.x + MapHalfWidth - 2; x++)
            for (int y = (int)(c.y - MapHalfHeight) + 2; y < c.y + MapHalfHeight - 2; y++)
                floor.SetTile(new Vector3Int(x, y, 0), tile);
    }
}
