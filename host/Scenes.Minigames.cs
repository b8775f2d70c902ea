// The minigames area's scene content, as the scene files would hold them: the village pond, fishing screen and turtle board in the hub;
// the prison's manager, warden and game tables in "NhaTu"; the orchard's guard in "VuonCay"; the treasure ground and gate in
// "KhuVucRung"; the arena's NPCs and HUD in "Arena".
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

    static void Minigames(string scene)
    {
        if (scene == First)
        {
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
            new GameObject("TurtleLeaderboardManager").AddComponent<TurtleLeaderboardManager>();
        }
        else if (scene == "KhuVucRung")
        {
            var go = new GameObject("TreasureManager", typeof(NetworkObject));
            var treasure = go.AddComponent<TreasureManager>();
            var area = new GameObject("VungKhoBau");
            area.transform.position = Center(MapIndex(scene)) + BaiKhoBau;
            treasure.spawnArea = area.AddComponent<BoxCollider2D>();
            treasure.spawnArea.isTrigger = true;
            treasure.spawnArea.size = new Vector2(4f, 2f);
            treasure.maxChestsOnMap = 1;
            treasure.chestPrefabs = new System.Collections.Generic.List<GameObject> { ChestPrefab() };
            var gate = new GameObject("CongKhoBau");
            gate.transform.position = Center(MapIndex(scene)) + CongKhoBau;
            var gateBox = gate.AddComponent<BoxCollider2D>();
            gateBox.isTrigger = true;
            gateBox.size = new Vector2(1.5f, 3f);
            var portal = gate.AddComponent<TreasurePortal>();
            portal.destinationPoint = Child(area, "DiemDen").transform;
            portal.destinationPoint.localPosition = new Vector3(-3f, 0f, 0f);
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
            RulesButton(Wire(Canvas("CardGameCanvas").AddComponent<CardGameManager>(), null, 5));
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
    static void RulesButton(MonoBehaviour game)
    {
        if (!(game is IHuongDanTheBai)) return;
        var button = Button(game.gameObject, "BtnHuongDan");
        var rules = button.gameObject.AddComponent<HuongDanTheBaiUI>();
        rules.nguon = game;
        rules.bang = Panel(game.gameObject, "BangHuongDan");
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
