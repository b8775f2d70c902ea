// The pets area's scene content (pets, pet dungeon, digging and pet cards, world boss, mounts): its NPCs and managers, as the scene
// files would hold them.
using FishNet.Object;
using UnityEngine;

public static partial class Scenes
{
    // Where the area's NPCs stand in the hub (the tests walk the player there before clicking them).
    public static readonly Vector2 PetHamNguc = new Vector2(-10f, -11f), PetThoDao = new Vector2(-5f, -11f), PetCanhBoss = new Vector2(0f, -11f),
        PetDauTruong = new Vector2(-15f, -11f);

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

        // World boss (server side): its data, effects, the spawn point on the square, the pet avatar and drop prefabs; its keeper NPC.
        var bossGo = new GameObject("WorldBossManager", typeof(NetworkObject));
        var boss = bossGo.AddComponent<WorldBossManager>();
        boss.bossData = Resources.Load<WorldBossBaseData>("WorldBoss/RongLua");
        boss.effectManager = bossGo.AddComponent<WorldBossEffectManager>();
        var diemBoss = new GameObject("BossSpawnPoint");
        diemBoss.transform.position = PetCanhBoss + new Vector2(0f, -6f);
        boss.bossSpawnPoint = diemBoss.transform;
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

        // Pet duels: the server's combat manager, the challenge prompt with its two buttons, the fight's player.
        new GameObject("PetCombatManager", typeof(NetworkObject)).AddComponent<PetCombatManager>();
        var thachDau = Canvas("ChallengeCanvas");
        var hoi = thachDau.AddComponent<ChallengeRequestUI>();
        hoi.panel = Panel(thachDau, "ChallengePanel");
        hoi.messageText = Text(hoi.panel, "TxtMessage");
        Button(hoi.panel, "BtnAccept").onClick.AddListener(hoi.OnAcceptClicked);
        Button(hoi.panel, "BtnDecline").onClick.AddListener(hoi.OnDeclineClicked);
        hoi.panel.SetActive(false);
        new GameObject("PetCombatVisualizer").AddComponent<PetCombatVisualizer>();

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
        arena.txtRewardStatus = Text(arena.tabRewardContent, "TxtRewardStatus");
        arena.txtMyRankResult = Text(arena.tabRewardContent, "TxtMyRank");
        arena.txtMyRewardDetail = Text(arena.tabRewardContent, "TxtMyReward");
        arena.btnClaimReward = Button(arena.tabRewardContent, "BtnClaim");
    }
}
