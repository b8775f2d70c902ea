// The social area's scene content: the hub's chat, friends (with its Teencode button), bug-report and player-info panels, the friends,
// couple and bug-report HUD buttons, the fam leaderboard; Ông Tơ and the couples' board in the Đất Kỷ Niệm plaza; a zone of the fam farm; a pitch of the
// football tournament with its HUD; on the player prefab, the name line and the fam nameplate.
using UnityEngine;

public static partial class Scenes
{
    // Where Ông Tơ stands in the Đất Kỷ Niệm plaza, beside the couples' board at its centre (the board's viewing spot is the centre).
    public static Vector3 OngTo => DatKyNiemConfig.TamRaldavexTruong + new Vector3(-2f, 0f, 0f);

    static void Social(string scene)
    {
        if (scene == "DatKyNiem")
        {
            new GameObject("NPC_OngTo") { transform = { position = OngTo } }.AddComponent<NPC_OngTo>();
            // The plaza's board of the longest couples, beside Ông Tơ.
            var bang = new GameObject("BangDuyen") { transform = { position = DatKyNiemConfig.TamRaldavexTruong + new Vector3(0f, 1.6f, 0f) } }.AddComponent<BangDuyenRaldavexTruong>();
            bang.chu = bang.gameObject.AddComponent<TMPro.TextMeshPro>();
        }
        if (scene == "NongTraiFam") FamFarmZoneAt(0, Center(MapIndex(scene)));
        if (scene == "SanBong")
        {
            FootballPitchAt(0, Center(MapIndex(scene)));
            Canvas("FootballHudCanvas").AddComponent<FootballHudUI>();   // the score board and the shot button
        }
        if (scene != First) return;
        // The fam barn's own item-to-animal table: the village BarnManager stays behind in the hub when the farm's scene is loaded.
        var famFarm = new GameObject("FamFarmManager").AddComponent<FamFarmManager>();
        famFarm.animalMappings.Add(new AnimalMapping { animalItem = Resources.Load<ItemData>("Items/Gà Trắng"), animalPrefab = ChickenPrefab() });
        Hud("ChatCanvas").AddComponent<ChatUIManager>();
        var social = Canvas("SocialCanvas").AddComponent<SocialUIManager>();
        social.socialPanel = Panel(social.gameObject, "SocialPanel");
        social.friendsText = Text(social.socialPanel, "FriendsText");
        social.pendingText = Text(social.socialPanel, "PendingText");
        social.chatText = Text(social.socialPanel, "ChatText");
        social.inputTen = Input(social.socialPanel, "InputTen");
        social.inputTinNhan = Input(social.socialPanel, "InputTinNhan");
        social.btnKetBan = Button(social.socialPanel, "BtnKetBan");
        social.btnDongY = Button(social.socialPanel, "BtnDongY");
        social.btnHuyBan = Button(social.socialPanel, "BtnHuyBan");
        social.btnNhanRieng = Button(social.socialPanel, "BtnNhanRieng");
        Button(social.socialPanel, "NutTeencode").onClick.AddListener(TeencodeUI.Mo);   // Bạn Bè ▸ Teencode
        social.socialPanel.SetActive(false);
        // The HUD's friends button (the tutorial's "HudSocialBtn") and the couple's "Kết Duyên" button.
        Button(Hud("SocialHUDCanvas"), "HudSocialBtn").onClick.AddListener(social.TogglePanel);
        Button(Hud("KetDuyenHUDCanvas"), "NutKetDuyen").onClick.AddListener(KetDuyenUI.Mo);
        var bug = Canvas("BugReportCanvas").AddComponent<BugReportUI>();
        Button(Hud("BugReportHUDCanvas"), "NutBaoLoi").onClick.AddListener(bug.TogglePanel);
        new GameObject("PlayerInfoManager").AddComponent<PlayerInfoManager>();
        Canvas("PlayerInfoCanvas").AddComponent<PlayerInfoPanelUI>();
        // The fam leaderboard in the main house.
        var board = new GameObject("FamLeaderboardBoard") { transform = { position = FamBoard } };
        board.AddComponent<BoxCollider2D>();
        board.AddComponent<FamLeaderboardBoard>();
        var auth = Object.FindFirstObjectByType<AuthManager>();
        SocialPrefab(auth.playerPrefab);
        SocialPrefab(auth.femalePlayerPrefab);
    }

    // A fam's farm zone: two rows of five plots (the top row first), the barn beside them and the stake that opens rows. Built inactive,
    // as a scene is loaded: the zone reads its rows, and the plots their zone, as they wake.
    public static FamFarmZone FamFarmZoneAt(int index, Vector2 at)
    {
        var go = new GameObject("KhuFam_" + index) { transform = { position = at } };
        go.SetActive(false);
        var zone = go.AddComponent<FamFarmZone>();
        zone.zoneIndex = index;
        for (int row = 0; row < 2; row++)
            for (int i = 0; i < 5; i++) FarmPlotAt(go, "ODat_" + row + "_" + i, at + new Vector2(-2f + i, 2f - 2f * row));
        zone.spawnAnchor = Child(go, "ChoVao").transform;
        zone.spawnAnchor.position = at + new Vector2(0f, -2f);
        var barn = Child(go, "Chuong");
        barn.transform.position = at + new Vector2(6f, 0f);
        zone.barnArea = barn.AddComponent<BoxCollider2D>();
        zone.barnArea.size = new Vector2(4f, 4f);
        var stake = Child(go, "Coc");
        stake.transform.position = at + new Vector2(-4f, -2f);
        stake.AddComponent<BoxCollider2D>();
        zone.stake = (FamFarmStake)AddByName(stake, "FamFarmStake");
        go.SetActive(true);
        return zone;
    }

    // A football pitch of the fam tournament: its ball on the centre spot, the two teams' spawns, the touch lines and a goal at each
    // end (team 1 defends the left one). Built inactive: the pitch hands its index to the ball as it wakes.
    public static FootballPitch FootballPitchAt(int index, Vector2 at)
    {
        var go = new GameObject("SanBong_" + index) { transform = { position = at } };
        go.SetActive(false);
        var pitch = (FootballPitch)AddByName(go, "FootballPitch");
        pitch.pitchIndex = index;
        var ball = new GameObject("Bong");
        ball.transform.SetParent(go.transform, false);
        pitch.ball = (FootballBall)AddByName(ball, "FootballBall");
        pitch.tamSan = PitchPoint(go, "TamSan", at);
        pitch.spawnDoi1 = PitchPoint(go, "Doi1", at + new Vector2(-6f, 0f));
        pitch.spawnDoi2 = PitchPoint(go, "Doi2", at + new Vector2(6f, 0f));
        pitch.bienSan = PitchArea(go, "BienSan", at, new Vector2(24f, 12f));
        pitch.khungThanh1 = PitchArea(go, "KhungThanh1", at + new Vector2(-11.5f, 0f), new Vector2(1f, 4f));
        pitch.khungThanh2 = PitchArea(go, "KhungThanh2", at + new Vector2(11.5f, 0f), new Vector2(1f, 4f));
        go.SetActive(true);
        return pitch;
    }
    static Transform PitchPoint(GameObject parent, string name, Vector2 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent.transform, false);
        t.position = at;
        return t;
    }
    static BoxCollider2D PitchArea(GameObject parent, string name, Vector2 at, Vector2 size)
    {
        var box = PitchPoint(parent, name, at).gameObject.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        box.size = size;
        return box;
    }

    // Where the fam leaderboard stands in the hub.
    public static Vector3 FamBoard => Center(0) + new Vector2(4f, 6f);

    // The player's name line over the head and the fam's line above it (FamNameplateUI).
    static void SocialPrefab(GameObject player)
    {
        if (player == null || player.GetComponent<FamNameplateUI>() != null) return;
        var names = Child(player, "NameCanvas");
        names.AddComponent<Canvas>();
        player.GetComponent<PlayerNameUI>().nameText = Text(names, "NameText");
        AddByName(player, "FamNameplateUI");
    }
}
