// What each scene of the build holds, as Unity's scene files would: the first scene (SampleScene, the hub with the network, database,
// login and loading objects), the maps that the code loads by name, and the additive UIScene; plus the player prefabs.
using System;
using FishNet.Component.Transforming;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting.Tugboat;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class Scenes
{
    public const string First = "SampleScene";

    // Build order: the first scene, then every scene the code loads by name. Each map is laid out at its own place in the world
    // (the server holds several at once); `walk` maps have a portal to and from the hub.
    static readonly (string name, bool walk)[] Maps =
    {
        ("SampleScene", false), ("City", true), ("KhuVucRung", true), ("Land", true), ("VuonCay", true), ("NhaTu", false), ("Arena", true),
        ("SanBanDem", false), ("NongTraiFam", false), ("WorldBossScene", false), ("DatKyNiem", false), ("SinhTon", false), ("SanBong", false),
    };
    public const string UIScene = "UIScene";
    const float MapSpacing = 200f, MapHalfWidth = 20f, MapHalfHeight = 12f;

    // The scene managers that the login and travel jobs reach through `Instance` or FindObjectOfType and whose fields keep their defaults.
    // By name: a type the game does not (yet) define is reported and skipped. A NetworkBehaviour gets its NetworkObject.
    public static readonly string[] WorldManagers = { "DigQuestManager", "WorldSaveManager", "FamManager", "CloneManager", "FootballManager", "GemUpgradeManager" };

    // The components that src/ gets from the player object (a gameObject's GetComponent on PlayerStats and its siblings), by name for the same reason.
    public static readonly string[] PlayerComponents =
    {
        "PlayerStats", "PlayerController", "PlayerTeleport", "PlayerVisibility", "CrimeSystem", "SkillManager", "PlayerChat", "PlayerChest",
        "PlayerMailbox", "PlayerPetManager", "PlayerCookingManager", "PlayerFriendManager", "PlayerQuestManager", "PlayerFam", "PlayerDigging",
        "PlayerClone", "PlayerLoginReward", "PlayerSurvival", "PlayerRefineryMachine", "PlayerMiningManager", "PlayerNightHunter", "PlayerArenaShooter",
        "PlayerLuckyWheel", "PlayerWinterEvent", "PlayerSummerEvent", "PlayerAutumnEvent", "PlayerSpringEvent", "PlayerBlackMarket",
        "PlayerGiftcodeManager", "PlayerTrapPlacer", "PlayerWanderer", "PlayerFootball", "PlayerFishing", "BugReportManager", "PlayerNameUI",
        "OutfitVisualController", "WingVisualController", "AuraVisualController", "SpecialOrbitController", "EquipSetAuraController",
    };

    static GameObject s_Male, s_Female;

    public static void Register()
    {
        for (int i = 0; i < Maps.Length; i++)
        {
            int index = i;
            SceneBuilders.Register(Maps[i].name, scene => BuildMap(scene, index));
        }
        SceneBuilders.Register(UIScene, BuildUIScene);
    }

    static Vector2 Center(int mapIndex) => new Vector2(mapIndex * MapSpacing, 0f);

    static void BuildMap(Scene scene, int index)
    {
        string name = Maps[index].name;
        if (name == First) BuildHub();
        var c = Center(index);
        var bounds = new GameObject("Map_Bounds").AddComponent<MapBounds>();
        bounds.minCameraPos = c - new Vector2(MapHalfWidth, MapHalfHeight);
        bounds.maxCameraPos = c + new Vector2(MapHalfWidth, MapHalfHeight);
        if (name == First)
        {
            for (int i = 0; i < Maps.Length; i++)
                if (Maps[i].walk) Portal(c + new Vector2(MapHalfWidth - 2f, 4f * i - 10f), Maps[i].name, Arrival(i));
        }
        else if (Maps[index].walk) Portal(c + new Vector2(-MapHalfWidth + 2f, 0f), First, Center(0) + new Vector2(MapHalfWidth - 6f, 4f * index - 10f));
        // What each area of the game puts in this map (host/Scenes.<Area>.cs), one line an area.
        Social(name);
        Economy(name);
        Farming(name);
        Inventory(name);
        Quests(name);
        Events(name);
        Start(name);
        Pets(name);
        Minigames(name);
        MemorialLand(name);
    }

    // Where a portal into the map sets the player down: beside the map's portal back, not on it.
    public static Vector3 Arrival(int mapIndex) => Center(mapIndex) + new Vector2(-MapHalfWidth + 6f, 0f);
    public static int MapIndex(string sceneName) => Array.FindIndex(Maps, m => m.name == sceneName);

    static void Portal(Vector2 at, string target, Vector3 spawn)
    {
        var go = new GameObject("Cong_" + target);
        go.transform.position = at;
        var portal = go.AddComponent<MapPortal>();
        portal.targetSceneName = target;
        portal.spawnPosition = spawn;
        go.GetComponent<BoxCollider2D>().size = new Vector2(1.5f, 3f);
    }

    // The hub: network, database, login, loading, camera and the world managers.
    static void BuildHub()
    {
        var net = new GameObject("NetworkManager");
        net.AddComponent<Tugboat>();
        net.AddComponent<NetworkManager>();
        // Kept loaded on the server: the maps that the game's code says must be listed here (the prison for VaoGame, the night hunt,
        // the survival arena and the football pitch), the fam farm (FamFarmManager hands out its zones before anyone enters) and the city
        // (ServerSceneLoader's own example).
        net.AddComponent<ServerSceneLoader>().scenesToLoadOnServer = new[] { "NhaTu", "City", "SanBanDem", "SinhTon", "SanBong", "NongTraiFam" };
        net.AddComponent<ServerConsoleManager>();

        var menu = Canvas("MenuCanvas");
        var mainMenu = Panel(menu, "MainMenuPanel");
        var connect = menu.AddComponent<NetworkConnectUI>();
        Serialized.Set(connect, "hostButton", Button(mainMenu, "HostButton"));
        Serialized.Set(connect, "clientButton", Button(mainMenu, "ClientButton"));
        Serialized.Set(connect, "ipInputField", Input(mainMenu, "IpInputField"));
        Serialized.Set(connect, "mainMenuPanel", mainMenu);
        Serialized.Set(connect, "serverAddress", "127.0.0.1");

        new GameObject("DatabaseManager").AddComponent<DatabaseManager>();
        var auth = new GameObject("AuthManager", typeof(NetworkObject)).AddComponent<AuthManager>();
        if (s_Male == null) s_Male = PlayerPrefab("Player");
        if (s_Female == null) s_Female = PlayerPrefab("PlayerNu");
        auth.playerPrefab = s_Male;
        auth.femalePlayerPrefab = s_Female;
        new GameObject("TimeManager", typeof(NetworkObject)).AddComponent<global::TimeManager>();

        BuildLogin();
        BuildLoading();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>().orthographicSize = MapBounds.CO_NHIN_GOC;
        cam.AddComponent<CameraFollow>();
        foreach (string name in WorldManagers) AddByName(new GameObject(name), name);
    }

    static void BuildLogin()
    {
        var canvas = Canvas("AuthCanvas");
        var ui = canvas.AddComponent<AuthUIManager>();
        var login = ui.panelLogin = Panel(canvas, "PanelLogin");
        // The screen's labels, as the scene holds them (the language tables Resources/NgonNgu/<en|zh|ja> translate them).
        ui.inputLoginUser = Input(login, "InputUser", "Tên đăng nhập");
        ui.inputLoginPass = Input(login, "InputPass", "Mật khẩu");
        ui.btnLogin = Button(login, "BtnLogin", "Đăng Nhập");
        ui.btnSwitchToRegister = Button(login, "BtnToRegister", "Đăng Ký");
        ui.btnSwitchToChangePassword = Button(login, "BtnToChangePassword", "Đổi Mật Khẩu");
        var remember = Child(login, "ToggleRemember");
        Text(remember, "Label").text = "Nhớ tài khoản";
        ui.toggleRememberMe = remember.AddComponent<Toggle>();

        var reg = ui.panelRegister = Panel(canvas, "PanelRegister");
        ui.inputRegUser = Input(reg, "InputUser", "Tên đăng nhập");
        ui.inputRegPass = Input(reg, "InputPass", "Mật khẩu");
        ui.inputRegConfirmPass = Input(reg, "InputConfirmPass", "Nhập lại mật khẩu");
        ui.inputCharName = Input(reg, "InputCharName");
        ui.dropdownGender = Child(reg, "DropdownGender").AddComponent<TMP_Dropdown>();
        ui.dropdownGender.options.Add(new TMP_Dropdown.OptionData("Nam"));
        ui.dropdownGender.options.Add(new TMP_Dropdown.OptionData("Nữ"));
        ui.btnRegister = Button(reg, "BtnRegister", "Đăng Ký");
        ui.btnSwitchToLogin = Button(reg, "BtnToLogin", "Quay lại Đăng Nhập");

        var change = ui.panelChangePassword = Panel(canvas, "PanelChangePassword");
        ui.inputChangeUser = Input(change, "InputUser", "Tên đăng nhập");
        ui.inputChangeOldPass = Input(change, "InputOldPass", "Mật khẩu cũ");
        ui.inputChangeNewPass = Input(change, "InputNewPass", "Mật khẩu mới");
        ui.inputChangeConfirmPass = Input(change, "InputConfirmPass", "Nhập lại mật khẩu mới");
        ui.btnSubmitChangePassword = Button(change, "BtnSubmit", "Xác Nhận");
        ui.btnCancelChangePassword = Button(change, "BtnCancel", "Hủy");
        ui.txtChangePasswordStatus = Text(change, "TxtStatus");

        ui.txtStatus = Text(canvas, "TxtStatus");
        var note = ui.panelNotification = Panel(canvas, "PanelNotification");
        ui.txtNotificationMsg = Text(note, "TxtMessage");
        ui.btnCloseNotification = Button(note, "BtnClose", "Đóng");
    }

    static void BuildLoading()
    {
        var go = new GameObject("LoadingManager");
        var loading = go.AddComponent<LoadingManager>();
        var panel = Child(go, "LoadingPanel");
        panel.AddComponent<Canvas>();
        loading.loadingPanel = panel.AddComponent<CanvasGroup>();
        loading.anhNen = Child(panel, "Image").AddComponent<Image>();
        loading.txtChu = Text(panel, "Text (TMP)");
        loading.anhNgauNhien = new[] { Resources.Load<Sprite>("Loading/AnhCho1"), Resources.Load<Sprite>("Loading/AnhCho2") };
    }

    // The HUD scene that UISceneLoader adds to every scene: the HUD canvas (with the hub's HUD pieces), the settings panel, the fam panels,
    // the arrival banner, photo mode and the on-screen controls.
    static void BuildUIScene(Scene scene)
    {
        var canvas = HudCanvas();
        SceneManager.MoveGameObjectToScene(canvas, scene);
        var settings = canvas.AddComponent<SettingsUIManager>();
        var panel = settings.panelSettings = Panel(canvas, "Panel_Settings");
        panel.SetActive(false);
        settings.btnOpenSettings = Button(canvas, "BtnSettings");
        settings.btnCloseSettings = Button(panel, "BtnClose");
        settings.btnLogout = Button(panel, "BtnLogout");
        settings.sliderCameraZoom = Child(panel, "SliderZoom").AddComponent<Slider>();
        settings.btnModeDefault = Button(panel, "BtnModeDefault");
        settings.btnModeTouch = Button(panel, "BtnModeTouch");
        settings.btnModeFourButton = Button(panel, "BtnModeFourButton");
        settings.btnModeAnalog = Button(panel, "BtnModeAnalog");
        settings.toggleEffects = Child(panel, "ToggleEffects").AddComponent<Toggle>();

        // The fam panels and the HUD's fam button, which FamPanelUI builds on the canvas at its Awake.
        canvas.AddComponent<FamPanelUI>();

        var banner = Child(canvas, "MapArrivalBanner");
        var b = banner.AddComponent<MapArrivalBanner>();
        Serialized.Set(b, "khung", Child(banner, "Khung").GetComponent<RectTransform>());
        Serialized.Set(b, "nhom", banner.AddComponent<CanvasGroup>());
        Serialized.Set(b, "txtTen", Text(banner, "TxtTen"));
        Serialized.Set(b, "txtNguoi", Text(banner, "TxtNguoi"));
        Serialized.Set(b, "vach", Child(banner, "Vach").AddComponent<Image>());

        // The HUD's photo-mode button ("Ẩn UI"), which fades the canvas's other children (the HUD's pieces): the mounts' quick bar
        // (ThuCuoiUI, built by itself) lines its buttons up beside it.
        Child(canvas, "PhotoMode").AddComponent<PhotoModeManager>();
        // The on-screen controls that PlayerInput finds at its Start and shows by the control mode: the four-button pad (each button
        // tells the pad above it) and the analog stick (on its background, dragging its handle).
        var pad = Child(canvas, "OnScreenDpad").AddComponent<OnScreenDpad>();
        foreach (var (name, dir) in new[] { ("BtnUp", Vector2.up), ("BtnDown", Vector2.down), ("BtnLeft", Vector2.left), ("BtnRight", Vector2.right) })
            Panel(pad.gameObject, name).AddComponent<DpadButton>().direction = dir;
        var stick = Panel(canvas, "OnScreenJoystick").AddComponent<OnScreenJoystick>();
        stick.handle = Panel(stick.gameObject, "Handle").GetComponent<RectTransform>();
    }

    // The player prefab: NetworkObject, its network transform and body, and every component that src/ gets from the player object.
    public static GameObject PlayerPrefab(string name)
    {
        var go = PlayerLoopStandIn.CreatePrefab(name);
        go.tag = "Player";
        var bubble = new GameObject("ChatBubble");
        bubble.transform.SetParent(go.transform, false);
        var wing = new GameObject("Wing");
        wing.transform.SetParent(go.transform, false);
        var body = go.AddComponent<SpriteRenderer>();
        go.AddComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Art/" + name);   // the body (ThanhTuuConfig's hinhNam/hinhNu)
        go.AddComponent<Rigidbody2D>().gravityScale = 0f;
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.9f);
        go.AddComponent<NetworkObject>();
        go.AddComponent<NetworkTransform>();
        foreach (string c in PlayerComponents) AddByName(go, c);

        var chat = bubble.AddComponent<PlayerChatBubble>();
        chat.bubblePanel = Child(bubble, "BubblePanel");
        chat.bubbleText = Text(chat.bubblePanel, "BubbleText");
        chat.bubblePanel.SetActive(false);
        var wings = go.GetComponent<WingVisualController>();
        if (wings != null) { wings.wingRenderer = wing.AddComponent<SpriteRenderer>(); wings.wingAnimator = wing.AddComponent<Animator>(); }
        var visibility = go.GetComponent<PlayerVisibility>();
        if (visibility != null) visibility.playerSprite = body;
        FarmingPrefab(go);
        return go;
    }

    public static Component AddByName(GameObject go, string typeName)
    {
        var type = typeof(AuthManager).Assembly.GetType(typeName);
        if (type == null || !typeof(Component).IsAssignableFrom(type)) { Debug.LogWarning("[Host] The game has no component '" + typeName + "': left out of " + go.name + "."); return null; }
        if (typeof(NetworkBehaviour).IsAssignableFrom(type) && go.GetComponent<NetworkObject>() == null) go.AddComponent<NetworkObject>();
        return go.GetComponent(type) ?? go.AddComponent(type);
    }

    // ---- UI pieces: they keep their state and draw nothing ----
    static GameObject Canvas(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.AddComponent<Canvas>();
        go.AddComponent<CanvasGroup>();
        return go;
    }
    // The HUD canvas where photo mode sits. The hub is built before UIScene at the start: the first to ask makes it, and UIScene takes it in.
    static GameObject HudCanvas() => GameObject.Find("HUDCanvas") ?? Canvas("HUDCanvas");
    // A piece of the HUD (a button or bar with its own canvas) under the HUD canvas, so that photo mode hides it with the rest. A hub built
    // again (the first scene loaded anew after a logout on another map) puts its pieces in place of the last hub's.
    static GameObject Hud(string name)
    {
        var canvas = HudCanvas();
        var old = canvas.transform.Find(name);
        if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
        var go = Canvas(name);
        go.transform.SetParent(canvas.transform, false);
        return go;
    }
    // A trigger area of the world at `at`: the player stands in it, or a spawner reads its bounds.
    static BoxCollider2D Area(string name, Vector2 at, Vector2 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider2D>();
        box.transform.position = at;
        box.isTrigger = true;
        box.size = size;
        return box;
    }
    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<RectTransform>();
        return go;
    }
    static GameObject Panel(GameObject parent, string name)
    {
        var go = Child(parent, name);
        go.AddComponent<Image>();
        return go;
    }
    static Button Button(GameObject parent, string name, string label = "")
    {
        var go = Child(parent, name);
        go.AddComponent<Image>();
        Text(go, "Text (TMP)").text = label;
        return go.AddComponent<Button>();
    }
    static TextMeshProUGUI Text(GameObject parent, string name) => Child(parent, name).AddComponent<TextMeshProUGUI>();
    static TMP_InputField Input(GameObject parent, string name, string hint = "")
    {
        var go = Child(parent, name);
        var field = go.AddComponent<TMP_InputField>();
        field.textComponent = Text(go, "Text");
        var placeholder = Text(go, "Placeholder");
        placeholder.text = hint;
        field.placeholder = placeholder;
        return field;
    }
}
