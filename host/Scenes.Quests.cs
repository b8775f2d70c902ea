// Quests area (host/Scenes.Quests.cs): the quest book panel, the quest givers that PlayerStats.NvDungCanh looks up by component name,
// the check-in board with its manager, the yearly honours manager, the in-game guide and NV6's butterflies, as Unity's scenes hold them.
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    // Where the hub's quest givers stand when no other area has placed them.
    public static readonly Vector3 MayorAt = new Vector3(6f, -4f, 0f), FarmWorkerAt = new Vector3(-6f, -8f, 0f), ElectionAt = new Vector3(-12f, 6f, 0f), DogAt = new Vector3(-4f, 10f, 0f);
    // The hub's decoration tiles (cells of Tilemap_TrangTri).
    public static readonly Vector3Int[] Decorations = { new Vector3Int(-17, -3, 0), new Vector3Int(-15, 3, 0), new Vector3Int(-9, -2, 0), new Vector3Int(-2, -7, 0), new Vector3Int(3, 5, 0), new Vector3Int(10, -9, 0) };

    static void Quests(string scene)
    {
        if (scene == "Land") { LandFloor(scene); Butterflies(scene); return; }
        if (scene != First) return;
        Butterflies(scene);
        // The quest book / NPC dialog / minigame panel: its Update asks for the state and drives the markers and panels.
        var questCanvas = Canvas("NhiemVuChinhCanvas");
        questCanvas.AddComponent<NhiemVuChinhUI>();
        // The HUD's scrolling button bar, where the quest book puts its button.
        var bar = Child(Hud("NhiemVuChinhHUDCanvas"), "ThanhNutCuonVong");
        var barButtons = Child(bar, "KhungNut");
        bar.AddComponent<ThanhNutCuonVong>().khungNut = (RectTransform)barButtons.transform;
        // The quest givers that PlayerStats.NvDungCanh finds by component name (unless another area placed them): the Mayor (NV1-3, NV40)...
        if (Object.FindObjectsByType<NPCMayorInteraction>(FindObjectsSortMode.None).Length == 0)
        {
            var mayor = new GameObject("NPC_TruongLang");
            mayor.transform.position = MayorAt;
            mayor.AddComponent<NPCMayorInteraction>();
        }
        // The farm-hands' manager: a villager NV1 greets, the NV2 witness of the hub, the NV4/NV5 giver (unless another area placed one).
        if (Object.FindObjectsByType<NPC_FarmWorkerShop>(FindObjectsSortMode.None).Length == 0)
        {
            var worker = new GameObject("NPC_FarmWorkerShop");
            worker.transform.position = FarmWorkerAt;
            worker.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1.5f);
            worker.AddComponent<NPC_FarmWorkerShop>();
        }
        // The election officer: giver of NV18 (petition) and NV30 (census).
        if (Object.FindObjectsByType<NPCElectionInteraction>(FindObjectsSortMode.None).Length == 0)
        {
            var officer = new GameObject("NPC_CanBoBauCu", typeof(NetworkObject));
            officer.transform.position = ElectionAt;
            officer.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1.5f);
            officer.AddComponent<NPCElectionInteraction>();
        }

        // The hub's decorations (trees, rocks, flower pots on their tilemap): NV32's charms (Resources/NhiemVuChinh/Nv32/BoBua) sit on them.
        var decorGrid = new GameObject("Grid_TrangTri", typeof(Grid));
        var decor = new GameObject("Tilemap_TrangTri", typeof(UnityEngine.Tilemaps.Tilemap)).GetComponent<UnityEngine.Tilemaps.Tilemap>();
        decor.transform.SetParent(decorGrid.transform, false);
        var decorTile = ScriptableObject.CreateInstance<UnityEngine.Tilemaps.Tile>();
        foreach (var cell in Decorations) decor.SetTile(cell, decorTile);

        // The other villagers the quests find by name in the player's map, once every area has laid out the hub.
        new GameObject("NguoiNhiemVuThem").AddComponent<QuestVillagers>();

        // A village dog (DogAI, NV4: one of them carried off the storehouse keys).
        if (Object.FindObjectsByType<DogAI>(FindObjectsSortMode.None).Length == 0)
        {
            var dog = new GameObject("Dog", typeof(NetworkObject));
            dog.transform.position = DogAt;
            dog.AddComponent<DogAI>();
        }

        // Check-in board (Điểm Danh): one manager (kept across loads) and the panel with its day template and the big day-7 slot.
        new GameObject("LoginRewardManager").AddComponent<LoginRewardManager>();
        var canvas = Canvas("DiemDanhCanvas");
        var root = Panel(canvas, "BangDiemDanh");
        var content = Child(root, "Content");
        var mau = Panel(content, "MauONgay");
        Child(mau, "Icon").AddComponent<Image>();
        Text(mau, "TxtNgay");
        Text(mau, "TxtMon");
        Text(mau, "TxtNut");
        mau.AddComponent<Button>();
        var o7 = Panel(root, "ONgay7");
        canvas.SetActive(false);
        var panel = canvas.AddComponent<LoginRewardPanelUI>();
        Serialized.Set(panel, "root", root);
        Serialized.Set(panel, "btnDong", Button(root, "BtnDong"));
        Serialized.Set(panel, "txtTieuDe", Text(root, "TxtTieuDe"));
        Serialized.Set(panel, "luoiContent", content.transform);
        Serialized.Set(panel, "mauONgay", mau);
        Serialized.Set(panel, "oNgay7", o7);
        Serialized.Set(panel, "icon7", Child(o7, "Icon").AddComponent<Image>());
        Serialized.Set(panel, "txtMon7", Text(o7, "TxtMon"));
        Serialized.Set(panel, "txtNut7", Text(o7, "TxtNut"));
        Serialized.Set(panel, "btnNhan7", Button(o7, "BtnNhan"));
        canvas.SetActive(true);
        Button(barButtons, "Btn_DiemDanh").onClick.AddListener(panel.Open);   // reopens the board from the HUD's button bar

        // Yearly honours: the server's manager with its top-5 rewards (Inspector), the client's board (a tab a season and the year, the claim,
        // the content its rows are drawn in), and its HUD button.
        var honor = new GameObject("YearlyHonorManager", typeof(NetworkObject)).AddComponent<YearlyHonorManager>();
        for (int rank = 1; rank <= 5; rank++)
            honor.rewardConfigs.Add(new YearlyRewardConfig { topRank = rank, xuReward = 60000 - rank * 10000, diamondReward = 60 - rank * 10, itemsReward = new List<ItemData>() });
        var board = Canvas("VinhDanhCanvas").AddComponent<YearlyHonorUIManager>();
        board.mainPanel = Panel(board.gameObject, "MainPanel");
        board.tabButtons = new[] { "TabXuan", "TabHa", "TabThu", "TabDong", "TabCaNam" }.Select(tab => Button(board.mainPanel, tab)).ToArray();
        board.claimButton = Button(board.mainPanel, "BtnNhanThuong");
        board.noiDung = Child(board.mainPanel, "NoiDung").transform;
        board.mainPanel.SetActive(false);
        Button(Hud("VinhDanhHUDCanvas"), "NutVinhDanh").onClick.AddListener(board.TogglePanel);

        // The in-game guide: its panel (hidden until opened; the manager sits on the canvas, so it fills the category buttons as the scene
        // starts and the first opening shows the first page), the page's title and text, a close button, and the HUD button that opens it.
        var guideCanvas = Canvas("HuongDanCanvas");
        var guidePanel = Panel(guideCanvas, "PanelHuongDan");
        guidePanel.SetActive(false);
        var guide = guideCanvas.AddComponent<GuideUIManager>();
        guide.panelGuide = guidePanel;
        guide.sidebarContent = Child(guidePanel, "DanhMuc").transform;
        guide.btnCategoryPrefab = Button(guideCanvas, "MauNutDanhMuc").gameObject;
        guide.btnCategoryPrefab.SetActive(false);
        guide.txtGuideTitle = Text(guidePanel, "TxtTieuDe");
        guide.txtGuideContent = Text(guidePanel, "TxtNoiDung");
        guide.btnCloseGuide = Button(guidePanel, "BtnDong");
        Button(Hud("HuongDanHUDCanvas"), "NutHuongDan").onClick.AddListener(guide.ShowGuide);

        // The HUD's countdown to the next online-time gift and its unclaimed-mail badge.
        var hud = Canvas("PlaytimeCanvas").AddComponent<PlaytimeUIManager>();
        hud.txtCountdown = Text(hud.gameObject, "TxtDemNguoc");
        hud.mailNotificationBadge = Child(hud.gameObject, "HuyHieuThu");
        hud.txtUnclaimedCount = Text(hud.mailNotificationBadge, "TxtSoThu");

        // The player prefab's online-time milestones (PlayerMailbox, Inspector): a mail each at 5, 30 and 60 minutes a day.
        foreach (var prefab in new[] { s_Male, s_Female })
        {
            var mailbox = prefab.GetComponent<PlayerMailbox>();
            if (mailbox == null) continue;
            mailbox.milestones = new List<PlayerMailbox.RewardMilestone>
            {
                new PlayerMailbox.RewardMilestone { minutes = 5, title = "Quà online 5 phút", content = "Cảm ơn bạn đã ghé làng hôm nay!", coins = 1000 },
                new PlayerMailbox.RewardMilestone { minutes = 30, title = "Quà online 30 phút", content = "Nửa giờ chăm chỉ, nhận chút quà nhé!", coins = 3000 },
                new PlayerMailbox.RewardMilestone { minutes = 60, title = "Quà online 60 phút", content = "Một giờ bên nông trại, tặng bạn kim cương!", diamonds = 5 },
            };
        }
    }
}

public static partial class Scenes
{
    // The butterflies of the hub and the Land (NV6's net): one of each species NhiemVu6DuLieu.BUOM names, the object named after its
    // species (NhiemVu6DuLieu.LoaiCua reads it), in a row a few steps apart across the map's middle.
    static void Butterflies(string scene)
    {
        var c = Center(MapIndex(scene));
        for (int i = 0; i < NhiemVu6DuLieu.BUOM.Length; i++)
        {
            var buom = new GameObject(NhiemVu6DuLieu.BUOM[i].ma);
            buom.transform.position = c + new Vector2(-15f + 5f * i, -1f);
            buom.AddComponent<SpriteRenderer>();
            buom.AddComponent<ButterflyAI>();
        }
    }

    // The Land's ground ("NenDat" tilemap): where NV12's silver jar is buried (NhiemVu12DuLieu.ChonDiem), a margin off the map's edges.
    static void LandFloor(string scene)
    {
        var c = Center(MapIndex(scene));
        var grid = new GameObject("Grid_DongDat", typeof(Grid));
        var floor = new GameObject("Tilemap_NenDat_DongDat", typeof(UnityEngine.Tilemaps.Tilemap)).GetComponent<UnityEngine.Tilemaps.Tilemap>();
        floor.transform.SetParent(grid.transform, false);
        var tile = ScriptableObject.CreateInstance<UnityEngine.Tilemaps.Tile>();
        for (int x = (int)(c.x - MapHalfWidth) + 2; x < c.x + MapHalfWidth - 2; x++)
            for (int y = (int)(c.y - MapHalfHeight) + 2; y < c.y + MapHalfHeight - 2; y++)
                floor.SetTile(new Vector3Int(x, y, 0), tile);
    }
}

// Quest givers and witnesses that PlayerStats.NvDungCanh finds by component name in the player's map (NV7, NV9, NV16, NV19, NV25...),
// put in the hub on its first frame for those that no area placed there.
public class QuestVillagers : MonoBehaviour
{
    public static readonly Vector3 SurvivalAt = new Vector3(-18f, -11f, 0f), NightHunterAt = new Vector3(-14f, -11f, 0f),
        GemAt = new Vector3(-10f, -11f, 0f), PetExpertAt = new Vector3(-6f, -11f, 0f);

    void Start()
    {
        Place<SurvivalRegisterNPC>("NPC_NguoiGacSuongQuen", SurvivalAt);
        Place<NightHunterNPC>("NPC_LaoGacDem", NightHunterAt, typeof(FishNet.Object.NetworkObject));
        Place<NPC_GemUpgrade>("NPC_ThoGhepNgoc", GemAt);
        Place<NPCPetUpgradeInteraction>("NPC_ChuyenGiaThuCung", PetExpertAt, typeof(FishNet.Object.NetworkObject));
    }

    void Place<T>(string name, Vector3 at, params System.Type[] extra) where T : MonoBehaviour
    {
        if (NhiemVuChinhDuLieu.TimNPCTrongScene(typeof(T).Name, gameObject.scene) != null) return;
        var go = new GameObject(name, extra);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1.5f);
        go.AddComponent<T>();
    }
}
