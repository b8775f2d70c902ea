// The minigames area's scene content, as the scene files would hold them: the village pond, fishing screen and turtle board in the hub,
// with the night hunt's gate, Watchman and managers, the clone and survival managers and their screens; the prison's manager, warden
// and game tables in "NhaTu"; the orchard's guard in "VuonCay"; the treasure ground, gate and guardian in "KhuVucRung"; the arena's
// NPCs, HUD and monster in "Arena"; the survival registrar and a clone work spot in "City"; the hunt's exit, haunt, nest point and HUD in "SanBanDem";
// the match's HUD, bag and chests in "SinhTon".
using System;
using System.Reflection;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    // Where the warden stands: beside the prison's spawn point (CrimeSystem.prisonSpawnPosition, the prefab's default).
    public static readonly Vector2 QuanGiao = new Vector2(1.5f, 0f);
    // The village pond (WaterArea), where fish traps are dropped.
    public static readonly Vector2 AoCa = new Vector2(-17f, -11f);
    // The arena: the sign-up NPC (where turtles are delivered) and, a few steps away, the turtle keeper (offsets from the map's centre).
    public static readonly Vector2 DangKyRua = new Vector2(0f, 0f), NhaRua = new Vector2(5f, 0f);
    // The forest's treasure ground (offset from the map's centre), where chests appear from 20:00.
    public static readonly Vector2 BaiKhoBau = new Vector2(10f, 8f), CongKhoBau = new Vector2(14f, -6f);
    // Where the forest's treasure guardian and the arena's monster prowl (offsets from the map's centre), away from the paths.
    public static readonly Vector2 HangQuaiRung = new Vector2(-5f, -9f), HangQuaiArena = new Vector2(-10f, 9f);

    // The night hunt: the gate into it and the Night Watchman in the hub; in "SanBanDem" the way out and the ghosts' haunt (offsets from the centre).
    public static readonly Vector2 CongBanDem = new Vector2(-17f, 3f), GacDem = new Vector2(-12f, 3f), CongRaBanDem = new Vector2(-10f, 0f), ToMa = new Vector2(3f, 0f),
        OMa = new Vector2(2f, 3f);

    // Where a clone sent to pick up drops turns up in the city (offset from the centre).
    public static readonly Vector2 MocPhanThan = new Vector2(0f, -9f);
    // Where the Keeper of the Forgetting Mist (survival sign-up) stands in the city (offset from the centre).
    public static readonly Vector2 GacSuongQuen = new Vector2(8f, 6f);

    static void Minigames(string scene)
    {
        if (scene == First)
        {
            var night = new GameObject("NightHunterManager").AddComponent<NightHunterManager>();
            night.wispPrefab = GhostPrefab();
            night.nestPrefab = NestPrefab();
            // The weekly board's prize: the top ten get 5,000 gold and the Night Owl title for 7 game days.
            new GameObject("NightHunterLeaderboard").AddComponent<NightHunterLeaderboard>().bangThuong.Add(new MocThuongThoSan { hangTu = 1, hangDen = 10, xu = 5000, danhHieu = Resources.Load<ItemData>("Items/DH_Cudem"), soNgayDanhHieu = 7 });
            NightGate(CongBanDem, NightPortalGate.GateMode.EnterHuntMap).huntMapSpawnPosition = Center(MapIndex("SanBanDem"));
            var watchman = new GameObject("NightHunterNPC", typeof(NetworkObject));
            watchman.transform.position = GacDem;
            watchman.AddComponent<BoxCollider2D>();
            watchman.AddComponent<NightHunterNPC>();
            Canvas("NightHunterShopCanvas").AddComponent<NightHunterShopUI>();
            UnityEngine.Object.FindFirstObjectByType<CloneManager>().phanThanPrefab = PuppetPrefab();
            ClonePanel();
            var survival = new GameObject("SurvivalMatchManager").AddComponent<SurvivalMatchManager>();
            survival.nhanVatPrefab = NetworkPrefab("SurvivalNhanVat", typeof(SurvivalFighter));
            survival.quaiPrefab = survival.trumPrefab = NetworkPrefab("SurvivalQuai", typeof(SurvivalMonster));
            // The time-limited auras of the day's top three (the ranking prizes ItemData names).
            survival.hqHangNhat = Resources.Load<ItemData>("Items/Hq_Nguyetque");
            survival.hqHangNhi = Resources.Load<ItemData>("Items/Hq_Songnuoc");
            survival.hqHangBa = Resources.Load<ItemData>("Items/Hq_Nuocmatho");
            new GameObject("SurvivalLeaderboard").AddComponent<SurvivalLeaderboard>();
            SurvivalScreens();
            new GameObject("AoCa") { tag = "WaterArea" }.transform.position = Center(0) + AoCa;
            var fishing = Canvas("FishingCanvas").AddComponent<UI_FishingMinigame>();
            fishing.minigamePanel = Panel(fishing.gameObject, "ArrowPanel");
            fishing.arrowImages = new Image[5];
            for (int i = 0; i < 5; i++) fishing.arrowImages[i] = Child(fishing.minigamePanel, "Arrow" + i).AddComponent<Image>();
            fishing.timeSlider = Child(fishing.gameObject, "TimeSlider").AddComponent<Slider>();
            fishing.tensionPanel = Panel(fishing.gameObject, "TensionPanel");
            fishing.tensionFishingArea = Child(fishing.tensionPanel, "FishingArea").GetComponent<RectTransform>();
            fishing.tensionCatchArea = Child(fishing.tensionFishingArea.gameObject, "CatchArea").GetComponent<RectTransform>();
            fishing.tensionFishIcon = Child(fishing.tensionFishingArea.gameObject, "FishIcon").GetComponent<RectTransform>();
            fishing.tensionProgressSlider = Child(fishing.tensionPanel, "Progress").AddComponent<Slider>();
            fishing.normalTrapDrops = new System.Collections.Generic.List<FishDrop> { new FishDrop { fishItem = Resources.Load<ItemData>("Items/CaChepThu"), dropRate = 100f } };
            fishing.vipTrapDrops = new System.Collections.Generic.List<FishDrop> { new FishDrop { fishItem = Resources.Load<ItemData>("Items/CaRoThu"), dropRate = 100f } };
            // The fish species (items named "Cá …"): in both traps' tables, the cheaper the more often in the normal trap.
            foreach (var ca in Resources.LoadAll<ItemData>("Items"))
                if (ca.itemName.StartsWith("Cá "))
                {
                    fishing.normalTrapDrops.Add(new FishDrop { fishItem = ca, dropRate = 1000f / ca.sellPrice });
                    fishing.vipTrapDrops.Add(new FishDrop { fishItem = ca, dropRate = 10f });
                }
            // The turtle board's period prize: the top ten get 3,000 gold by mail.
            new GameObject("TurtleLeaderboardManager").AddComponent<TurtleLeaderboardManager>().bangThuong.Add(new MocThuongRua { hangTu = 1, hangDen = 10, xu = 3000 });
        }
        else if (scene == "City")
        {
            var spot = new GameObject("MocPhanThan_NhatDo").AddComponent<CloneWorkSpot>();
            spot.transform.position = Center(MapIndex(scene)) + MocPhanThan;
            spot.nghe = new[] { CloneJob.NhatDoRoi };
            var guard = new GameObject("NPC_NguoiGacSuongQuen");   // the survival match's registrar
            guard.transform.position = Center(MapIndex(scene)) + GacSuongQuen;
            guard.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1.5f);
            guard.AddComponent<SurvivalRegisterNPC>();
        }
        else if (scene == "SanBanDem")
        {
            var c = Center(MapIndex(scene));
            NightGate(c + CongRaBanDem, NightPortalGate.GateMode.LeaveHuntMap);
            var haunt = new GameObject("NightHuntZone");
            haunt.transform.position = c + ToMa;
            var zone = haunt.AddComponent<NightHuntZone>();
            zone.radius = 1.5f;
            zone.ghostWanderRadius = 1.5f;
            zone.maxGhosts = 1;
            new GameObject("DiemOMa").AddComponent<NightNestPoint>().transform.position = c + OMa;
            Canvas("NightHunterCanvas").AddComponent<NightHunterHUD>();   // builds its bars and buttons at Awake
        }
        else if (scene == "SinhTon")
        {
            SurvivalHud();
            new GameObject("SurvivalWorldView").AddComponent<SurvivalWorldView>();   // the map's chests, laid out from the match's seed
        }
        else if (scene == "KhuVucRung")
        {
            var go = new GameObject("TreasureManager", typeof(NetworkObject));
            var treasure = go.AddComponent<TreasureManager>();
            treasure.spawnArea = Area("VungKhoBau", Center(MapIndex(scene)) + BaiKhoBau, new Vector2(4f, 2f));
            var area = treasure.spawnArea.gameObject;
            treasure.maxChestsOnMap = 1;
            treasure.chestPrefabs = new System.Collections.Generic.List<GameObject> { ChestPrefab() };
            var portal = Area("CongKhoBau", Center(MapIndex(scene)) + CongKhoBau, new Vector2(1.5f, 3f)).gameObject.AddComponent<TreasurePortal>();
            portal.destinationPoint = Child(area, "DiemDen").transform;
            portal.destinationPoint.localPosition = new Vector3(-3f, 0f, 0f);
            Monster(Center(MapIndex(scene)) + HangQuaiRung);
        }
        else if (scene == "Arena")
        {
            var c = Center(MapIndex(scene));
            var reg = new GameObject("ArenaRegistrationNPC", typeof(NetworkObject));
            reg.transform.position = c + DangKyRua;
            reg.AddComponent<BoxCollider2D>();
            var regNpc = reg.AddComponent<ArenaRegistrationNPC>();
            regNpc.chatBubble = Child(reg, "ChatBubble");
            regNpc.txtChat = Text(regNpc.chatBubble, "TxtChat");
            var keeper = new GameObject("ArenaTurtleSpawnerNPC", typeof(NetworkObject));
            keeper.transform.position = c + NhaRua;
            keeper.AddComponent<BoxCollider2D>();
            var spawner = keeper.AddComponent<ArenaTurtleSpawnerNPC>();
            spawner.chatBubble = Child(keeper, "ChatBubble");
            spawner.txtChat = Text(spawner.chatBubble, "TxtChat");
            spawner.turtlePrefab = TurtlePrefab();
            new GameObject("ArenaHudUI").AddComponent<ArenaHudUI>();
            Monster(c + HangQuaiArena);
            var spot = new GameObject("MocPhanThan_DatRua").AddComponent<CloneWorkSpot>();   // where a clone sent to escort turtles turns up
            spot.transform.position = c + NhaRua + new Vector2(0f, -3f);
            spot.nghe = new[] { CloneJob.DatRua };
        }
        else if (scene == "NhaTu")
        {
            new GameObject("PrisonManager").AddComponent<PrisonManager>();
            var warden = new GameObject("PrisonWarden", typeof(NetworkObject));
            warden.transform.position = QuanGiao;
            warden.AddComponent<BoxCollider2D>();
            var npc = warden.AddComponent<PrisonWardenNPC>();
            npc.chatBubble = Child(warden, "ChatBubble");
            npc.txtChat = Text(npc.chatBubble, "TxtChat");

            var menu = Canvas("WardenCanvas").AddComponent<WardenInteractionUI>();
            Wire(menu, menu.gameObject, 6);
            var cards = (CardGameManager)Wire(Canvas("CardGameCanvas").AddComponent<CardGameManager>(), null, 5);
            foreach (var slot in cards.npcHandSlots) slot.gameObject.AddComponent<Image>();   // the warden's hand: card backs
            RulesButton(cards);
            RulesButton(Wire(Canvas("BombGameCanvas").AddComponent<BombGameManager>(), null, 3));
            RulesButton(Wire(Canvas("DiceGameCanvas").AddComponent<DiceGameManager>(), null, 6));
            RulesButton(Wire(Canvas("ElementalGameCanvas").AddComponent<ElementalGameManager>(), null, 5));
            RulesButton(Wire(Canvas("GridGameCanvas").AddComponent<GridGameManager>(), null, 16));
            RulesButton(Wire(Canvas("BlackMarketGameCanvas").AddComponent<BlackMarketGameManager>(), null, 3));
        }
        else if (scene == "VuonCay")
        {
            new GameObject("CrimeManager").AddComponent<CrimeManager>();
            var guard = new GameObject("GuardNPC", typeof(NetworkObject));
            guard.transform.position = Center(MapIndex(scene)) + new Vector2(4f, 0f);
            guard.AddComponent<SpriteRenderer>();
            var g = guard.AddComponent<GuardNPC>();
            g.animator = guard.AddComponent<Animator>();
            g.alertIndicator = Child(guard, "Alert");
            g.viewAngle = 360f;   // the orchard's guard looks all around him (his patrol turns him every few seconds)
        }
    }

    // A biting monster (TreasureMonsterAI, a scene network object) that notices prey within 3 units of its den.
    static void Monster(Vector2 at)
    {
        var go = new GameObject("QuaiCanGac", typeof(NetworkObject));
        go.transform.position = at;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<Animator>();
        go.AddComponent<TreasureMonsterAI>().detectRadius = 3f;
    }

    // The clone panel (ClonePanelUI in CloneCanvas): its fields are set before it wakes, as the scene file holds them.
    static void ClonePanel()
    {
        var canvas = Canvas("CloneCanvas");
        var go = Child(canvas, "CloneUIPanel");
        go.SetActive(false);
        var ui = go.AddComponent<ClonePanelUI>();
        var root = Panel(go, "Root");
        GameObject Row(GameObject parent, string name, string label)
        {
            var row = Child(parent, name);
            row.AddComponent<Image>();
            row.AddComponent<Button>();
            Child(row, "Icon").AddComponent<Image>();
            Text(row, label);
            return row;
        }
        var kho = Child(root, "KhoContent");
        var nghe = Child(root, "NgheContent");
        var nap = Panel(root, "KhungNapDo");
        var napContent = Child(nap, "NapContent");
        var set = new (string, object)[]
        {
            ("root", root), ("btnDong", Button(root, "BtnDong")), ("txtTen", Text(root, "TxtTen")), ("txtMau", Text(root, "TxtMau")),
            ("thanhMau", Child(root, "ThanhMau").AddComponent<Image>()), ("txtNgheHienTai", Text(root, "TxtNghe")), ("txtKho", Text(root, "TxtKho")),
            ("khoContent", kho.transform), ("mauODo", Row(kho, "MauODo", "TxtCount")), ("ngheContent", nghe.transform), ("mauDongNghe", Row(nghe, "MauDongNghe", "Label")),
            ("btnThuHoach", Button(root, "BtnThuHoach")), ("btnNghiViec", Button(root, "BtnNghiViec")), ("btnMuaMau", Button(root, "BtnMuaMau")),
            ("btnCapNhatNgoaiHinh", Button(root, "BtnNgoaiHinh")), ("btnTheoChu", Button(root, "BtnTheoChu")), ("oSoKimCuong", Input(root, "OSoKimCuong")),
            ("khungNapDo", nap), ("btnMoNapDo", Button(root, "BtnMoNapDo")), ("napContent", napContent.transform), ("mauONap", Row(napContent.gameObject, "MauONap", "TxtCount")),
            ("oNapKimCuong", Input(root, "ONapKimCuong")), ("btnNapKimCuong", Button(root, "BtnNapKimCuong")),
            ("oGioiHanRua", Input(root, "OGioiHanRua")), ("btnDatGioiHanRua", Button(root, "BtnDatGioiHanRua")),
            ("oNhipPhut", Input(root, "ONhipPhut")), ("btnDatNhip", Button(root, "BtnDatNhip")),
        };
        foreach (var (name, value) in set) Serialized.Set(ui, name, value);
        go.SetActive(true);
    }

    // A screen as its scene holds it: `name` under the canvas with T on it, asleep until the fields (made on its "Root") are set.
    static void ScreenPanel<T>(GameObject canvas, string name, Func<GameObject, (string, object)[]> fields) where T : MonoBehaviour
    {
        var go = Child(canvas, name);
        go.SetActive(false);
        var ui = go.AddComponent<T>();
        foreach (var (field, value) in fields(Panel(go, "Root"))) Serialized.Set(ui, field, value);
        go.SetActive(true);
    }

    // The survival NPC's panel (SurvivalNpcUI) and the result/board panel (SurvivalResultUI), named as SurvivalUIHider keeps them in sight
    // during a match.
    static void SurvivalScreens()
    {
        var canvas = Canvas("SurvivalCanvas");
        ScreenPanel<SurvivalNpcUI>(canvas, "SurvivalNpcPanel", root =>
        {
            var dangKy = Button(root, "BtnDangKy");
            return new (string, object)[] { ("root", root), ("btnDong", Button(root, "BtnDong")), ("txtTrangThai", Text(root, "TxtTrangThai")),
                ("txtLuat", Text(root, "TxtLuat")), ("btnDangKy", dangKy), ("txtNutDangKy", dangKy.GetComponentInChildren<TextMeshProUGUI>(true)), ("btnBangNgay", Button(root, "BtnBangNgay")) };
        });
        ScreenPanel<SurvivalResultUI>(canvas, "SurvivalResultPanel", root => new (string, object)[] { ("root", root), ("btnDong", Button(root, "BtnDong")),
            ("txtTieuDe", Text(root, "TxtTieuDe")), ("txtBang", Text(root, "TxtBang")), ("txtCuaBan", Text(root, "TxtCuaBan")) });
    }

    // The match's HUD (SurvivalHUD; the ultimate's button and cards build themselves in its frame) and bag (SurvivalBagUI), under the names
    // SurvivalUIHider keeps. Slots hold "Icon", "TxtSo" and "Vien"; skill buttons their "Icon" and cooldown cover.
    static void SurvivalHud()
    {
        var canvas = Canvas("SurvivalHUDCanvas");
        GameObject O(GameObject parent, string name)
        {
            var o = Panel(parent, name);
            Child(o, "Icon").AddComponent<Image>();
            Text(o, "TxtSo");
            Child(o, "Vien").AddComponent<Image>();
            return o;
        }
        Image Icon(Component c, string name = "Icon") => Child(c.gameObject, name).AddComponent<Image>();
        ScreenPanel<SurvivalHUD>(canvas, "SurvivalHUD", root =>
        {
            var can = Child(root, "CanDiChuyen").AddComponent<SVCanDiChuyen>();
            can.num = Child(can.gameObject, "Num").GetComponent<RectTransform>();
            var danh = Panel(root, "NutDanh").AddComponent<SVNutNham>();
            Icon(danh);
            Button kn1 = Button(root, "BtnKyNang1"), kn2 = Button(root, "BtnKyNang2"), nhat = Button(root, "BtnNhat"), bom = Button(Panel(root, "KhungHon"), "BtnDatBom");
            Icon(kn1);
            Icon(kn2);
            var mau = O(Child(root, "LuoiONhanh"), "MauONhanh");
            mau.AddComponent<Button>();
            return new (string, object)[] { ("root", root), ("txtDongHo", Text(root, "TxtDongHo")), ("txtConSong", Text(root, "TxtConSong")),
                ("txtDiem", Text(root, "TxtDiem")), ("txtBaoSuong", Text(root, "TxtBaoSuong")), ("thanhMau", Icon(root.transform, "ThanhMau")),
                ("thanhNoi", Icon(root.transform, "ThanhNoi")), ("txtMau", Text(root, "TxtMau")), ("can", can), ("nutDanh", danh), ("btnKyNang1", kn1), ("btnKyNang2", kn2),
                ("moKyNang1", Icon(kn1, "MoKyNang1")), ("moKyNang2", Icon(kn2, "MoKyNang2")), ("txtTenVuKhi", Text(root, "TxtTenVuKhi")),
                ("luoiONhanh", mau.transform.parent), ("mauONhanh", mau), ("btnBaLo", Button(root, "BtnBaLo")), ("btnNhat", nhat), ("btnMoRuong", Button(root, "BtnMoRuong")),
                ("btnDoiVuKhi", Button(root, "BtnDoiVuKhi")), ("txtNhat", nhat.GetComponentInChildren<TextMeshProUGUI>(true)), ("khungHon", bom.transform.parent.gameObject),
                ("btnDatBom", bom), ("moBom", Icon(bom, "MoHoi")) };
        });
        ScreenPanel<SurvivalBagUI>(canvas, "SurvivalBagPanel", root =>
        {
            var dung = Button(root, "BtnDung");
            var trangBi = new Transform[7];
            for (int i = 0; i < trangBi.Length; i++) trangBi[i] = O(root, "OTrangBi" + i).transform;
            return new (string, object)[] { ("root", root), ("btnDong", Button(root, "BtnDong")), ("luoiBaLo", Child(root, "LuoiBaLo").transform),
                ("mauO", O(root, "MauO")), ("oTrangBi", trangBi), ("txtTen", Text(root, "TxtTen")), ("txtMoTa", Text(root, "TxtMoTa")), ("btnVut", Button(root, "BtnVut")),
                ("btnThao", Button(root, "BtnThao")), ("btnDung", dung), ("txtNutDung", dung.GetComponentInChildren<TextMeshProUGUI>(true)),
                ("luoiOCam", Child(root, "LuoiOCam").transform), ("anhKeo", Icon(root.transform, "AnhKeo")) };
        });
    }

    // A network prefab made of a body (sprite, animator, collider) and the given component (the survival fighter and monster).
    static GameObject NetworkPrefab(string name, Type component)
    {
        var go = PlayerLoopStandIn.CreatePrefab(name);
        go.AddComponent<NetworkObject>();
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<Animator>();
        go.AddComponent<BoxCollider2D>();
        go.AddComponent(component);
        return go;
    }

    static GameObject s_Puppet;
    // The clone's body (a network prefab): sprite, click collider, its name tag and the job runner.
    static GameObject PuppetPrefab()
    {
        if (s_Puppet != null) return s_Puppet;
        s_Puppet = PlayerLoopStandIn.CreatePrefab("PhanThan");
        s_Puppet.AddComponent<NetworkObject>();
        s_Puppet.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.9f);
        var puppet = s_Puppet.AddComponent<ClonePuppet>();
        puppet.anhThan = s_Puppet.AddComponent<SpriteRenderer>();
        puppet.chuTen = Child(s_Puppet, "ChuTen").AddComponent<TextMeshPro>();
        s_Puppet.AddComponent<CloneJobRunner>();
        return s_Puppet;
    }

    static NightPortalGate NightGate(Vector2 at, NightPortalGate.GateMode mode)
    {
        var go = new GameObject("CongBanDem");
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = new Vector2(1.5f, 3f);
        var gate = go.AddComponent<NightPortalGate>();
        gate.mode = mode;
        return gate;
    }

    static GameObject s_Ghost;
    // The wisp (a network prefab): body, click collider, animator and HP bar.
    static GameObject GhostPrefab()
    {
        if (s_Ghost != null) return s_Ghost;
        s_Ghost = PlayerLoopStandIn.CreatePrefab("MaTroi");
        s_Ghost.AddComponent<NetworkObject>();
        s_Ghost.AddComponent<CircleCollider2D>();
        var ghost = s_Ghost.AddComponent<NightGhostAI>();
        ghost.spriteRenderer = s_Ghost.AddComponent<SpriteRenderer>();
        ghost.animator = s_Ghost.AddComponent<Animator>();
        ghost.hpSlider = Child(s_Ghost, "HpBar").AddComponent<Slider>();
        return s_Ghost;
    }

    static GameObject s_Nest;
    // A ghost nest (a network prefab), small enough for three lanterns to break in a few seconds; its rare prize is a treasure map.
    static GameObject NestPrefab()
    {
        if (s_Nest != null) return s_Nest;
        s_Nest = PlayerLoopStandIn.CreatePrefab("OMa");
        s_Nest.AddComponent<NetworkObject>();
        s_Nest.AddComponent<CircleCollider2D>();
        var nest = s_Nest.AddComponent<NightNestAI>();
        nest.spriteRenderer = s_Nest.AddComponent<SpriteRenderer>();
        nest.hpSlider = Child(s_Nest, "HpBar").AddComponent<Slider>();
        nest.maxHp = 300;
        nest.rareReward = Resources.Load<ItemData>("Items/BanDoKhoBau");
        return s_Nest;
    }

    static GameObject s_Chest;
    // A treasure chest (a network prefab): trigger area, animator, its loot table and the drop it throws on the ground.
    static GameObject ChestPrefab()
    {
        if (s_Chest != null) return s_Chest;
        s_Chest = PlayerLoopStandIn.CreatePrefab("RuongKhoBau");
        s_Chest.AddComponent<NetworkObject>();
        var box = s_Chest.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        box.size = new Vector2(2f, 2f);
        s_Chest.AddComponent<SpriteRenderer>();
        var chest = s_Chest.AddComponent<TreasureChest>();
        chest.anim = s_Chest.AddComponent<Animator>();
        chest.possibleRewards = new System.Collections.Generic.List<ItemData> { Resources.Load<ItemData>("Items/BanDoKhoBau") };
        chest.dropItemPrefab = DroppedItemPrefab().gameObject;
        return s_Chest;
    }

    static GameObject s_Turtle;
    // The arena turtle (a network prefab): body, trigger collider, animator and its HP bar.
    static GameObject TurtlePrefab()
    {
        if (s_Turtle != null) return s_Turtle;
        s_Turtle = PlayerLoopStandIn.CreatePrefab("ArenaTurtle");
        s_Turtle.AddComponent<NetworkObject>();
        s_Turtle.AddComponent<BoxCollider2D>();
        var turtle = s_Turtle.AddComponent<ArenaTurtle>();
        turtle.spriteRenderer = s_Turtle.AddComponent<SpriteRenderer>();
        turtle.animator = s_Turtle.AddComponent<Animator>();
        turtle.hpSlider = Child(s_Turtle, "HpBar").AddComponent<Slider>();
        return s_Turtle;
    }

    // A screen's panel and controls as its prefab holds them: every UI field left empty gets its own child (arrays get `count` each).
    static MonoBehaviour Wire(MonoBehaviour ui, GameObject panel, int count)
    {
        foreach (var f in ui.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            Type t = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType;
            if (t != typeof(GameObject) && t != typeof(Button) && t != typeof(TextMeshProUGUI) && t != typeof(Image) && t != typeof(Slider) && t != typeof(RectTransform) && t != typeof(Animator)) continue;
            if (panel == null && t == typeof(GameObject) && !f.FieldType.IsArray) { f.SetValue(ui, panel = Panel(ui.gameObject, f.Name)); continue; }
            var parent = panel ?? ui.gameObject;
            Func<string, object> make = n => t == typeof(GameObject) ? Panel(parent, n) : t == typeof(Button) ? Button(parent, n) : t == typeof(TextMeshProUGUI) ? Text(parent, n)
                : t == typeof(Image) ? Child(parent, n).AddComponent<Image>() : t == typeof(Slider) ? Child(parent, n).AddComponent<Slider>()
                : t == typeof(Animator) ? Child(parent, n).AddComponent<Animator>() : (object)Child(parent, n).GetComponent<RectTransform>();
            if (!f.FieldType.IsArray) { if (f.GetValue(ui) as UnityEngine.Object == null) f.SetValue(ui, make(f.Name)); continue; }
            var arr = f.GetValue(ui) as Array;
            if (arr == null || arr.Length == 0) arr = Array.CreateInstance(t, count);
            for (int i = 0; i < arr.Length; i++) if (arr.GetValue(i) as UnityEngine.Object == null) arr.SetValue(make(f.Name + i), i);
            f.SetValue(ui, arr);
        }
        return ui;
    }

    // A warden game's "how to play" button on its table (HuongDanTheBaiUI reading the game manager), with its rules panel and row template.
    // The table is the game's first GameObject field (the panel Wire made, shown when the game opens and hidden when it closes).
    static void RulesButton(MonoBehaviour game)
    {
        if (!(game is IHuongDanTheBai)) return;
        var table = (GameObject)Array.Find(game.GetType().GetFields(), f => f.FieldType == typeof(GameObject)).GetValue(game);
        var button = Button(table, "BtnHuongDan");
        var rules = button.gameObject.AddComponent<HuongDanTheBaiUI>();
        rules.nguon = game;
        rules.bang = Panel(table, "BangHuongDan");
        rules.txtTieuDe = Text(rules.bang, "TxtTieuDe");
        rules.txtLuat = Text(rules.bang, "TxtLuat");
        rules.noiDung = Child(rules.bang, "NoiDung").transform;
        rules.dongMau = Child(rules.noiDung.gameObject, "DongMau");
        Child(rules.dongMau, "Anh").AddComponent<Image>();
        Text(rules.dongMau, "Ten");
        Text(rules.dongMau, "MoTa");
        rules.btnDong = Button(rules.bang, "BtnDong");
    }
}
