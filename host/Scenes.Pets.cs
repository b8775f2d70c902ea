// The pets area's scene content (pets, pet dungeon, digging and pet cards, world boss, mounts): its NPCs and managers, as the scene
// files would hold them.
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    // Where the area's NPCs stand in the hub (the tests walk the player there before clicking them).
    public static readonly Vector2 PetHamNguc = new Vector2(-10f, -11f), PetThoDao = new Vector2(-5f, -11f), PetCanhBoss = new Vector2(0f, -11f),
        PetDauTruong = new Vector2(-15f, -11f), PetChuyenGia = new Vector2(-14f, -2f);

    static void Pets(string scene)
    {
        if (scene != First) return;
        // Người Gác Hầm (pet dungeon): its panel HamNgucUI builds itself when opened.
        var gac = new GameObject("NPC_HamNguc");
        gac.transform.position = PetHamNguc;
        gac.AddComponent<NPC_HamNguc>();

        // Thợ Đào (digging and pet cards): the NPC and its panel, which builds itself under the UI canvas.
        var thoDao = new GameObject("NPC_Digger");
        thoDao.transform.position = PetThoDao;
        thoDao.AddComponent<BoxCollider2D>();
        thoDao.AddComponent<NPC_Digger>();
        Canvas("DiggerCanvas").AddComponent<DiggerNpcUI>();
        // The dig quest's HUD (list of points, the dig's countdown; builds itself), the guide lines to the points and the card show-off.
        Canvas("DigQuestCanvas").AddComponent<DigQuestUI>();
        new GameObject("DigPathRenderer").AddComponent<DigPathRenderer>();
        new GameObject("PetCardShowoff").AddComponent<PetCardShowoff>();

        // World boss (server side): its data, effects, the spawn point on the square, the pet avatar and drop prefabs; its keeper NPC.
        var bossGo = new GameObject("WorldBossManager", typeof(NetworkObject));
        var boss = bossGo.AddComponent<WorldBossManager>();
        boss.bossData = Resources.Load<WorldBossBaseData>("WorldBoss/RongLua");
        boss.effectManager = bossGo.AddComponent<WorldBossEffectManager>();
        var diemBoss = new GameObject("BossSpawnPoint");
        diemBoss.transform.position = PetCanhBoss + new Vector2(0f, -6f);
        boss.bossSpawnPoint = diemBoss.transform;
        // The boss's HP bar and name over its spawn point (a world-space canvas).
        var thanhMau = Child(diemBoss, "BossHpCanvas");
        thanhMau.AddComponent<Canvas>();
        var bossUi = thanhMau.AddComponent<WorldBossFloatingUI>();
        bossUi.hpSlider = Child(thanhMau, "HpSlider").AddComponent<Slider>();
        bossUi.txtName = Text(thanhMau, "TxtName");
        var avatar = PlayerLoopStandIn.CreatePrefab("WorldBossPetAvatar");
        avatar.AddComponent<NetworkObject>();
        boss.petAvatarPrefab = avatar.AddComponent<WorldBossPetAvatar>();
        var roi = PlayerLoopStandIn.CreatePrefab("DroppedItem");
        roi.AddComponent<NetworkObject>();
        roi.AddComponent<BoxCollider2D>().isTrigger = true;
        boss.droppedItemPrefab = roi.AddComponent<DroppedItem>();
        var canh = new GameObject("WorldBossNPC", typeof(NetworkObject));
        canh.transform.position = PetCanhBoss;
        canh.AddComponent<BoxCollider2D>();
        canh.AddComponent<WorldBossNPC>();

        // Pet duels: the server's combat manager, the challenge prompt with its two buttons.
        new GameObject("PetCombatManager", typeof(NetworkObject)).AddComponent<PetCombatManager>();
        var thachDau = Canvas("ChallengeCanvas");
        var hoi = thachDau.AddComponent<ChallengeRequestUI>();
        hoi.panel = Panel(thachDau, "ChallengePanel");
        hoi.messageText = Text(hoi.panel, "TxtMessage");
        Button(hoi.panel, "BtnAccept").onClick.AddListener(hoi.OnAcceptClicked);
        Button(hoi.panel, "BtnDecline").onClick.AddListener(hoi.OnDeclineClicked);
        hoi.panel.SetActive(false);
        // The fight's player, with the HP and skill-charge bars it puts over each pet.
        var thanhDau = PlayerLoopStandIn.CreatePrefab("PetCombatUI");
        thanhDau.AddComponent<Canvas>();
        var dauUi = thanhDau.AddComponent<PetCombatUI>();
        dauUi.hpSlider = Child(thanhDau, "HpSlider").AddComponent<Slider>();
        dauUi.skillChargeSlider = Child(thanhDau, "SkillChargeSlider").AddComponent<Slider>();
        new GameObject("PetCombatVisualizer").AddComponent<PetCombatVisualizer>().petCombatUIPrefab = thanhDau;

        // Monthly pet arena: the server's schedule, its NPC and its four-tab screen.
        new GameObject("PetArenaManager", typeof(NetworkObject)).AddComponent<PetArenaManager>();
        var dauTruong = new GameObject("NPC_DauTruong");
        dauTruong.transform.position = PetDauTruong;
        dauTruong.AddComponent<BoxCollider2D>();
        dauTruong.AddComponent<NPCArenaInteraction>();
        var arenaCanvas = Canvas("ArenaCanvas");
        var arena = arenaCanvas.AddComponent<ArenaUIManager>();
        var bang = arena.arenaPanel = Panel(arenaCanvas, "ArenaPanel");
        arena.btnClose = Button(bang, "BtnClose");
        arena.btnTabRegister = Button(bang, "BtnTabRegister");
        arena.btnTabSchedule = Button(bang, "BtnTabSchedule");
        arena.btnTabStandings = Button(bang, "BtnTabStandings");
        arena.btnTabReward = Button(bang, "BtnTabReward");
        arena.tabRegisterContent = Child(bang, "TabRegister");
        arena.tabScheduleContent = Child(bang, "TabSchedule");
        arena.tabStandingsContent = Child(bang, "TabStandings");
        arena.tabRewardContent = Child(bang, "TabReward");
        arena.txtRegistrationStatus = Text(arena.tabRegisterContent, "TxtStatus");
        arena.txtMyPetInfo = Text(arena.tabRegisterContent, "TxtMyPet");
        arena.txtRegistrationFee = Text(arena.tabRegisterContent, "TxtFee");
        arena.txtAlreadyRegistered = Text(arena.tabRegisterContent, "TxtAlreadyRegistered");
        arena.btnRegister = Button(arena.tabRegisterContent, "BtnRegister");
        arena.txtCurrentRoundLabel = Text(arena.tabScheduleContent, "TxtRound");
        arena.matchListParent = Child(arena.tabScheduleContent, "MatchList").transform;
        arena.standingsListParent = Child(arena.tabStandingsContent, "StandingsList").transform;
        arena.txtRewardStatus = Text(arena.tabRewardContent, "TxtRewardStatus");
        arena.txtMyRankResult = Text(arena.tabRewardContent, "TxtMyRank");
        arena.txtMyRewardDetail = Text(arena.tabRewardContent, "TxtMyReward");
        arena.btnClaimReward = Button(arena.tabRewardContent, "BtnClaim");

        // Chuyên Gia Thú Cưng (pet upgrade NPC) and its screen: the list of bag pets (a row prefab: icon, name, level), the three tabs.
        var chuyenGia = new GameObject("NPC_ChuyenGiaThuCung", typeof(NetworkObject));
        chuyenGia.transform.position = PetChuyenGia;
        chuyenGia.AddComponent<BoxCollider2D>();
        chuyenGia.AddComponent<NPCPetUpgradeInteraction>();
        var nangCanvas = Canvas("PetUpgradeCanvas");
        var man = Panel(nangCanvas, "MainPanel");
        var nang = man.AddComponent<PetUpgradeUIManager>();   // on its window: Start hides it and wires the window's X ("CloseButton")
        nang.mainPanel = man;
        Button(man, "CloseButton");
        var ds = Child(man, "PetList");
        nang.petListContainer = ds.transform;
        var dong = nang.petListItemPrefab = Panel(ds, "PetRow");
        dong.AddComponent<Button>();
        Child(dong, "Icon").AddComponent<Image>();
        Text(dong, "NameText");
        Text(dong, "LevelText");
        nang.selectedPetName = Text(man, "TxtName");
        nang.selectedPetLevel = Text(man, "TxtLevel");
        nang.selectedPetStar = Text(man, "TxtStar");
        nang.actionMessage = Text(man, "TxtMessage");
        nang.tabUpgradeButton = Button(man, "TabUpgrade");
        nang.tabSalvageButton = Button(man, "TabSalvage");
        nang.tabThanhTayButton = Button(man, "TabThanhTay");
        nang.upgradePanel = Panel(man, "UpgradePanel");
        nang.upgradeCoinButton = Button(nang.upgradePanel, "BtnUpgradeCoin");
        nang.upgradeDiamondButton = Button(nang.upgradePanel, "BtnUpgradeDiamond");
        nang.upgradeFragmentCostText = Text(nang.upgradePanel, "TxtFragmentCost");
        nang.salvagePanel = Panel(man, "SalvagePanel");
        nang.salvageButton = Button(nang.salvagePanel, "BtnSalvage");
        nang.salvageRewardText = Text(nang.salvagePanel, "TxtSalvageReward");
        nang.thanhTayPanel = Panel(man, "ThanhTayPanel");
        nang.thanhTayCoinButton = Button(nang.thanhTayPanel, "BtnThanhTayCoin");
        nang.thanhTayDiamondButton = Button(nang.thanhTayPanel, "BtnThanhTayDiamond");
        nang.thanhTayInfoText = Text(nang.thanhTayPanel, "TxtThanhTayInfo");

        // The active pet's stats panel on the HUD, with its button and its "Thu hồi" (recall) button.
        var petHud = Canvas("PetCanvas");
        var bangPet = petHud.AddComponent<PetUIManager>();
        bangPet.btnOpenPetPanel = Button(Hud("PetHUDCanvas"), "BtnPet");
        bangPet.petPanel = Panel(petHud, "PetPanel");
        bangPet.noPetTextObj = Text(bangPet.petPanel, "TxtNoPet").gameObject;
        bangPet.petInfoContainer = Child(bangPet.petPanel, "PetInfo");
        bangPet.btnRecallPet = Button(bangPet.petInfoContainer, "BtnRecall", "Thu hồi");
        bangPet.txtPetName = Text(bangPet.petInfoContainer, "TxtName");
        bangPet.txtPetLevel = Text(bangPet.petInfoContainer, "TxtLevel");
        bangPet.txtPetStar = Text(bangPet.petInfoContainer, "TxtStar");
        bangPet.txtPetHp = Text(bangPet.petInfoContainer, "TxtHp");
        bangPet.txtPetAtk = Text(bangPet.petInfoContainer, "TxtAtk");
        bangPet.txtPetDef = Text(bangPet.petInfoContainer, "TxtDef");

        // The Digger's monthly leaderboard and its card exchange (one recipe set in the Inspector: two cards for five pet shards).
        new GameObject("DigLeaderboardManager").AddComponent<DigLeaderboardManager>();
        var doi = new GameObject("PetCardExchangeManager").AddComponent<PetCardExchangeManager>();
        var congThuc = new PetCardExchangeManager.CongThuc { ten = "Đổi thẻ lấy mảnh", vatPhamNhan = Resources.Load<ItemData>("Items/Mảnh Thú Cưng"), soLuongNhan = 5 };
        congThuc.nguyenLieu.Add(new PetCardExchangeManager.NguyenLieu { vatPham = Resources.Load<ItemData>("Items/TheMeoTamThe"), soLuong = 2 });
        doi.congThuc.Add(congThuc);
    }
}
