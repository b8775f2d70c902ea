// Pets, pet arena and duels, pet dungeon, world boss, digging and pet cards, mounts: each job started where its user starts it,
// with what the client was sent or shows and the rows in the database.
using System;
using System.Linq;
using GameSave;
using TMPro;
using UnityEngine;
using Xunit;

public partial class PetTests : IDisposable
{
    TestGame game = Fresh();   // replaced by a new boot where a test restarts the server

    // The world's saved clock and boss (server_state) outlive a run, as on a real server: these tests start a fresh world (day 1, no boss),
    // else a world left on day 15 would raise the boss at boot.
    static TestGame Fresh()
    {
        // This runs before TestGame boots, so the boot reads the nulled clock. time_data has no
        // catch here, so that column must already exist.
        TestGame.Sql("UPDATE server_state SET time_data = NULL");
        try { TestGame.Sql("UPDATE server_state SET boss_data = NULL"); } catch (MySql.Data.MySqlClient.MySqlException) { }   // a new database: the game adds the column at its first boot
        return new TestGame();
    }
    /// <summary>
    /// logMessageReceived is a static event: without this unhook, a later test's toasts would go to
    /// this instance's list.
    /// </summary>
    public void Dispose() { Application.logMessageReceived -= Log; game.Dispose(); }

    const string Meo = "Mèo Tam Thể";

    // A row SET list: a pet (record + its bag item, equipped in the special slot when `active`) plus extra bag items.
    static string PetRow(string guid, bool active, int star = 1, int level = 1, string extraItems = "", string more = "")
    {
        // One GUID is both the pet record's id and its bag item's instanceId; that shared value
        // links the record to the item.
        string pets = "{\"activePetId\":\"" + (active ? guid : "") + "\",\"pets\":[{\"id\":\"" + guid + "\",\"petId\":\"meo_tam_the\",\"starLevel\":" + star + ",\"currentLevel\":" + level + ",\"currentExp\":0}]}";
        // equippedItems has five slots, and index 4 is the special slot (CmdUnequipItem(4) empties
        // it). extraItems must start with a comma.
        string inv = "{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"" + Meo + "\",\"amount\":1,\"instanceId\":\"" + guid + "\"}" + extraItems + "],\"equippedItems\":[\"\",\"\",\"\",\"\",\"" + (active ? Meo : "") + "\"]}";
        // The result goes into SQL inside single quotes, so the GUIDs, names and extra items must
        // not contain a quote.
        return "pets_data = '" + pets + "', inventory_data = '" + inv + "'" + (more == "" ? "" : ", " + more);
    }

    // The toasts the client shows (GameNotice.Show logs each one, also where it draws nothing).
    readonly System.Collections.Generic.List<string> notices = new System.Collections.Generic.List<string>();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty toast list.
    /// </summary>
    public PetTests() => Application.logMessageReceived += Log;
    /// <summary>
    /// Only lines that start with "[GameNotice]" count. Shown matches a substring, so a test may
    /// give just the start of a toast.
    /// </summary>
    void Log(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]")) notices.Add(text); }
    string[] Notices() => notices.ToArray();
    bool Shown(string part) => notices.Any(n => n.Contains(part));
    // The result effect (HieuUngRenDo) shows its toast when its animation reveals the result: game frames, a few seconds.
    bool Shows(string part) => GameHost.RunUntil(() => Shown(part), 8);

    // Waits (game frames) until the debounced save has written `part` into the account's column.
    static void Saved(PlayerStats p, string column, string part) =>
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT " + column + " FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains(part), 6),
            column + " holds " + part + ": " + TestGame.Text("SELECT " + column + " FROM accounts WHERE username = @u", p.accountUsername));

    /// <summary>
    /// Reads the database, not the server's memory. Returns null when no record has this GUID.
    /// </summary>
    static PlayerPetData Record(string user, string guid) =>
        JsonUtility.FromJson<PlayerPetSystemSaveData>(TestGame.Text("SELECT pets_data FROM accounts WHERE username = @u", user)).pets.FirstOrDefault(p => p.id == guid);

    [Fact]
    public void ActivePetComesBackAtLoginFollowsAndIsRecalledAndSummoned()
    {
        string guid = Guid.NewGuid().ToString();
        // The second bag item's instanceId "khong-co" has no pet record, so using it has to be
        // refused.
        var p = game.Login(PetRow(guid, active: true, extraItems: ",{\"itemName\":\"" + Meo + "\",\"amount\":1,\"instanceId\":\"khong-co\"}"));
        var pm = p.GetComponent<PlayerPetManager>();

        // Restored at login, the list synced to the client, the follower shows.
        Assert.Equal("meo_tam_the", pm.networkActivePetId.Value);
        // activePetId holds the record's GUID, and networkActivePetId holds the species id.
        Assert.Equal(guid, pm.petSystemData.activePetId);
        Assert.NotNull(pm.currentVisualPet);
        Assert.NotNull(pm.currentVisualPet.GetComponent<PetFollower>());

        // Recall: the bag's Use on the following pet sends it home.
        UsePet(guid);
        Assert.True(GameHost.RunUntil(() => Shown("Thu công đã về nhà!")), "recalled");
        Assert.Equal("", pm.networkActivePetId.Value);
        // Unity's == counts a destroyed object as null; Assert.Null would not.
        Assert.True(pm.currentVisualPet == null);
        Saved(p, "pets_data", "\"activePetId\":\"\"");

        // Summoned again from the bag; a bag pet with no record is refused.
        UsePet(guid);
        Assert.True(GameHost.RunUntil(() => pm.networkActivePetId.Value == "meo_tam_the"), "summoned");
        Saved(p, "pets_data", "\"activePetId\":\"" + guid + "\"");
        UsePet("khong-co");
        Assert.True(GameHost.RunUntil(() => Shown("Không tìm thấy dữ liệu thu công này!")), "refused");
        // The refused use leaves the pet already following in place.
        Assert.Equal("meo_tam_the", pm.networkActivePetId.Value);
    }

    // The bag's action menu: Use on the pet item with this GUID.
    static void UsePet(string guid)
    {
        InventoryManager.Instance.ShowActionMenu(BagSlot(s => s.instanceId == guid));
        InventoryManager.Instance.btnUse.onClick.Invoke();
    }

    static string Item(string name, int n) => ",{\"itemName\":\"" + name + "\",\"amount\":" + n + "}";
    /// <summary>
    /// Adds up every stack with this name in the server's bag JSON. Gives 0 when that JSON is
    /// empty.
    /// </summary>
    static int Count(PlayerStats p, string name) => string.IsNullOrEmpty(p.serverInventoryJson) ? 0 :
        JsonUtility.FromJson<InventorySaveData>(p.serverInventoryJson).items.Where(i => i.itemName == name).Sum(i => i.amount);

    [Fact]
    public void FeedingLevelsThePetUpToItsStarCap()
    {
        string guid = Guid.NewGuid().ToString();
        var p = game.Login(PetRow(guid, active: true, extraItems: Item("Hạt Thú Cưng", 2)));
        var pm = p.GetComponent<PlayerPetManager>();

        // 250 EXP: level 1 -> 2 (100), 150 left toward level 3 (200).
        pm.CmdFeedPet(guid, "Hạt Thú Cưng");
        // A command and its effect on the server take effect within these three frames, so there
        // is no polling here.
        GameHost.Frame(3);
        Assert.Equal(1, Count(p, "Hạt Thú Cưng"));
        var mine = pm.petSystemData.pets.Single(x => x.id == guid);
        Assert.Equal((2, 150), (mine.currentLevel, mine.currentExp));
        Assert.True(Shown("Thú cưng đã thăng cấp lên 2!"));
        Saved(p, "pets_data", "\"currentLevel\":2,\"currentExp\":150");

        // At the cap of its stars (20 x 1) it eats nothing.
        string full = Guid.NewGuid().ToString();
        // newClient gives q its own client, and Act makes that client the one acting. Level 20 at
        // one star is already the cap.
        var q = game.Login(PetRow(full, active: true, level: 20, extraItems: Item("Hạt Thú Cưng", 1)), newClient: true);
        TestGame.Act(q);
        q.GetComponent<PlayerPetManager>().CmdFeedPet(full, "Hạt Thú Cưng");
        GameHost.Frame(3);
        Assert.True(Shown("Thú cưng đã đạt cấp tối đa 20 của 1 sao"));
        // The one seed is still there: nothing was eaten.
        Assert.Equal(1, Count(q, "Hạt Thú Cưng"));
    }

    [Fact]
    public void StarUpCostsShardsAndCoinsAndMayEvolveIntoAnotherForm()
    {
        string guid = Guid.NewGuid().ToString();
        // The pet is at level 20 so that a star-up is allowed. It has 25 shards and 100 000 coins.
        var p = game.Login(PetRow(guid, active: false, level: 20, extraItems: Item(PetConfig.TEN_ITEM_MANH, 25), more: "coins = 100000"));
        var pm = p.GetComponent<PlayerPetManager>();

        pm.CmdUpgradePet(guid, false, Meo);
        GameHost.Frame(3);
        // 100 000 - 60 000 = 40 000 coins, and 25 - 20 = 5 shards. Both are taken whether or not
        // the star roll succeeds.
        Assert.Equal(40000, p.coins.Value);
        Assert.Equal(5, Count(p, PetConfig.TEN_ITEM_MANH));
        var mine = pm.petSystemData.pets.Single(x => x.id == guid);
        // The star roll is random, so both outcomes are accepted.
        if (mine.starLevel == 2)
        {
            // Success: two stars and the other form of the family; the bag item follows it.
            Assert.Equal("meo_muop", mine.petId);
            Assert.Equal(1, Count(p, "Mèo Mướp"));
            Saved(p, "pets_data", "\"petId\":\"meo_muop\",\"starLevel\":2");
        }
        else Assert.Equal((1, "meo_tam_the"), (mine.starLevel, mine.petId));
        // The debounced save has to bring the database to 40 000 as well.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 40000, 6));

        // Not enough shards for the next try: refused before any coin is taken.
        pm.CmdUpgradePet(guid, false, Meo);
        GameHost.Frame(3);
        // After a success the next star needs level 40. After a failure the 5 shards left are
        // short of the 20 needed.
        Assert.True(Shown(mine.starLevel == 2 ? "Phải nuôi đủ cấp 40 mới tiến hóa được (đang cấp 20)" : "Không đủ Mảnh Thú Cưng!"));
        Assert.Equal(40000, p.coins.Value);
    }

    [Fact]
    public void SalvageAndPurifyTakeTheirPriceOrAreRefused()
    {
        string guid = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
        string second = ",{\"itemName\":\"" + Meo + "\",\"amount\":1,\"instanceId\":\"" + other + "\"}";
        var p = game.Login(PetRow(guid, active: false, extraItems: second + Item(PetConfig.TEN_ITEM_MANH, 10), more: "coins = 320000"));
        var pm = p.GetComponent<PlayerPetManager>();
        // The second record is added only in the server's memory; its bag item comes from the
        // login row.
        pm.petSystemData.pets.Add(new PlayerPetData { id = other, petId = "meo_tam_the" });

        // Purify for coins: 10 shards and 300 000 coins, a rolled grade and rolled stats.
        pm.CmdThanhTayPet(guid, false);
        GameHost.Frame(3);
        // 320 000 - 300 000 = 20 000 coins left.
        Assert.Equal(20000, p.coins.Value);
        Assert.Equal(0, Count(p, PetConfig.TEN_ITEM_MANH));
        var mine = pm.petSystemData.pets.Single(x => x.id == guid);
        // The rolled grade is always between 1 and 10.
        Assert.InRange(mine.thanhTayBac, 1, 10);
        Assert.True(mine.thanhTayHp > 0 && mine.thanhTayAtk > 0 && mine.thanhTayDef > 0);
        Assert.True(Shows("Thanh tẩy thành công"));

        // Salvage: 20 000 coins, the pet and its record go, 5 shards (rarity C) come.
        pm.CmdSalvagePet(guid, Meo);
        GameHost.Frame(3);
        // Salvage costs the 20 000 coins left over from purifying, so the player ends at zero.
        Assert.Equal(0, p.coins.Value);
        Assert.Equal(5, Count(p, PetConfig.TEN_ITEM_MANH));
        Assert.DoesNotContain(pm.petSystemData.pets, x => x.id == guid);
        Assert.True(Shows("Phân rã thành công, nhận được 5 Mảnh Thú Cưng!"));
        // The saved list now starts with the other pet, so the salvaged record is gone from the
        // database too.
        Saved(p, "pets_data", "\"pets\":[{\"id\":\"" + other + "\"");

        // Too poor for either now.
        pm.CmdSalvagePet(other, Meo);
        // Both commands are sent before waiting; each refusal shows its own toast.
        pm.CmdThanhTayPet(other, false);
        GameHost.Frame(3);
        // The coin amount is formatted with the culture's digit grouping, so either separator is
        // accepted.
        Assert.True(Shown("Cần 20,000 xu để phân rã thú cưng!") || Shown("Cần 20.000 xu để phân rã thú cưng!"));
        Assert.True(Shown("Cần 10 Mảnh Thú Cưng để thanh tẩy!"));
        // Refused on both counts, the second pet keeps its record.
        Assert.Contains(pm.petSystemData.pets, x => x.id == other);
    }

    // Walks the local player up to an NPC of the area and clicks it.
    static void Click(PlayerStats p, Vector2 at, Type npc)
    {
        // The NPC checks its distance from where the player stands, which is why the position is
        // set before the click (see the too-far case of the pet expert).
        p.transform.position = at;
        // FindObjectOfType takes the first NPC of the type, so the area is expected to hold one of
        // each.
        PlayerLoopStandIn.SendMessage(((Component)UnityEngine.Object.FindObjectOfType(npc)).gameObject, "OnMouseDown");
        GameHost.Frame(2);
    }
    /// <summary>
    /// Inactive children are searched as well. First throws when no button has the name.
    /// GameObject.Find finds the root only while it is active.
    /// </summary>
    static UnityEngine.UI.Button Btn(string root, string name) =>
        GameObject.Find(root).GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == name);
    static string Txt(string root, string name) =>
        GameObject.Find(root).GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.gameObject.name == name).text;

    [Fact]
    public void DungeonPanelBuysARunUsesMedalsAndEntersAFloor()
    {
        string guid = Guid.NewGuid().ToString();
        var p = game.Login(PetRow(guid, active: true, extraItems: Item("Huy Chương Hầm Ngục Công", 10), more: "diamonds = 7"));
        Click(p, Scenes.PetHamNguc, typeof(NPC_HamNguc));
        // A day starts with 3 runs.
        Assert.True(GameHost.RunUntil(() => Txt("HamNgucUI", "ThongTin").Contains("Lượt hôm nay: <b>3</b>"), 3), Txt("HamNgucUI", "ThongTin"));

        // Buy a run: 5 KC, one more run today, kept in the account's dungeon data; the second is too dear.
        Btn("HamNgucUI", "MuaLuot").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Txt("HamNgucUI", "ThongTin").Contains("Lượt hôm nay: <b>4</b>"), 3));
        // 7 - 5 = 2 diamonds.
        Assert.Equal(2, p.diamonds.Value);
        Assert.True(Shown("Đã mua thêm 1 lượt Hầm Ngục (-5 Kim Cương)."));
        Saved(p, "pet_dungeon_data", "\"luotMua\":1");
        // With only 2 diamonds left, the second purchase has to be refused and cost nothing.
        Btn("HamNgucUI", "MuaLuot").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Cần 5 Kim Cương để mua thêm lượt!"));
        Assert.Equal(2, p.diamonds.Value);

        // Pick the pet in the team list, then "+10 HC Công": ten medals become permanent attack on it.
        GameObject.Find("NoiDung").GetComponentsInChildren<UnityEngine.UI.Button>(true).First().onClick.Invoke();
        Btn("HamNgucUI", "HC1").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Mèo Tam Thể nhận vĩnh viễn +10 công!"));
        Assert.Equal(0, Count(p, "Huy Chương Hầm Ngục Công"));
        // Each medal gives +1 hnAtk: ten medals give 10.
        Assert.Equal(10, p.GetComponent<PlayerPetManager>().petSystemData.pets.Single().hnAtk);
        Saved(p, "pets_data", "\"hnAtk\":10");

        // Enter floor 1 with that team: a run is used and the battle starts on the client.
        Btn("HamNgucUI", "VaoAi").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(HamNgucTranDau.DangChoi);
        Saved(p, "pet_dungeon_data", "\"luotDaDung\":1");
    }

    static bool AnyText(Func<string, bool> f) =>
        UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).Any(t => t.text != null && f(t.text));

    [Fact]
    public void DungeonLeaderboardListsTheDeepestFloorFirst()
    {
        TestGame.Sql("UPDATE accounts SET pet_dungeon_floor = 0 WHERE pet_dungeon_floor = 50 AND pet_dungeon_time = 1");   // earlier runs of this test
        var p = game.Login("pet_dungeon_floor = 50, pet_dungeon_time = 1, pet_dungeon_pet = 'meo_tam_the'");
        Click(p, Scenes.PetHamNguc, typeof(NPC_HamNguc));
        Btn("HamNgucUI", "Bxh").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(BangTalnetixDanhUI.DangMo);
        Assert.True(AnyText(t => t.Contains(p.playerName.Value)), "my row on the board");
        Assert.True(AnyText(t => t.Contains("Tầng 50")));
        Assert.True(AnyText(t => t.Contains("Mèo Tam Thể")));
    }

    /// <summary>
    /// Gives "" when the account has no row, so Contains fails instead of throwing.
    /// </summary>
    static string DigRow(PlayerStats p) => TestGame.Text("SELECT data FROM dig_player WHERE username = @u", p.accountUsername) ?? "";
    static string DigState() => Serialized.Get<TextMeshProUGUI>(DiggerNpcUI.Instance, "txtTinhTrang").text;

    [Fact]
    public void DiggerSellsAMachineGivesAQuestAndADigPaysACard()
    {
        // A fresh user name makes this dig_player row the test's own. It is written before login,
        // which reads it.
        string user = "t" + TestGame.NewId();
        TestGame.Sql("REPLACE INTO dig_player (username, data) VALUES (@u, '{\"demKhongRaThe\":4}')", user);   // the pity counter: next card is sure
        var p = game.Login(row: "diamonds = 40, current_health = 100", user: user);
        var dig = p.GetComponent<PlayerDigging>();
        DigResultMsg? ketQua = null;
        Action<DigResultMsg> nghe = m => ketQua = m;
        // OnKetQua is static: the finally unhooks this handler so it does not outlive the test.
        PlayerDigging.OnKetQua += nghe;
        try
        {
            Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
            Assert.True(GameHost.RunUntil(() => DigState().Contains("Bạn chưa có máy đào."), 3), DigState());

            // No quest without a machine.
            Btn("DiggerCanvas", "BtnNhanNv").onClick.Invoke();
            GameHost.Frame(3);
            Assert.True(Shown("Bạn cần mua máy đào trước đã."));

            // Buy the machine (30 KC, 100 uses), then take a quest of 5 points.
            Btn("DiggerCanvas", "BtnMuaMay").onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => DigState().Contains("Máy đào còn <b>100/100</b> lần."), 3), DigState());
            // 40 - 30 = 10 diamonds.
            Assert.Equal(10, p.diamonds.Value);
            Assert.Equal(1, Count(p, "Máy Đào"));
            Btn("DiggerCanvas", "BtnNhanNv").onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => DigState().Contains("Đang có nhiệm vụ: còn <b>5</b> điểm."), 3), DigState());
            // The quest's first point, hub_1, has to reach the dig_player row.
            Assert.True(GameHost.RunUntil(() => DigRow(p).Contains("\"maMoc\":\"hub_1\""), 5), DigRow(p));

            // The bag's Máy Đào away from the points: refused. On one: a dig of 1-30 s on the server's clock, then the pity card.
            EventTests.UseFromBag(p, "Máy Đào");
            Assert.True(GameHost.RunUntil(() => Shown("Điểm này không thuộc nhiệm vụ của bạn."), 3), "refused");
            p.transform.position = new Vector3(6f, -9f, 0f);
            EventTests.UseFromBag(p, "Máy Đào");
            // 35 s covers the longest dig of 30 s.
            Assert.True(GameHost.RunUntil(() => ketQua != null, 35), "dig result");
            Assert.Equal(("Thẻ Mèo Tam Thể", "hub_1"), (ketQua.Value.tenVatPham, ketQua.Value.maMocVuaDao));
            Assert.Equal("Cuối cùng cũng có! (mốc an ủi)", ketQua.Value.ghiChu);
            Assert.Equal(1, Count(p, "Thẻ Mèo Tam Thể"));
            // One use spent: 100 down to 99.
            Assert.True(GameHost.RunUntil(() => DigRow(p).Contains("\"doBenConLai\":99"), 5), DigRow(p));
        }
        finally { PlayerDigging.OnKetQua -= nghe; }
    }

    [Fact]
    public void ChoosingAMountRidesItAndABalloonIsHeld()
    {
        // The horse is item 0 and the balloon item 1; the choose commands below use these indices.
        string inv = "{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Ngựa Trắng\",\"amount\":1},{\"itemName\":\"Bóng Bay Đỏ\",\"amount\":1}]}";
        var p = game.Login("inventory_data = '" + inv + "'");

        // Nothing chosen yet: no ride.
        p.CmdCuoiThu(true);
        GameHost.Frame(3);
        Assert.True(Shown("Bạn chưa chọn thú cưỡi"));
        Assert.False(p.dangCuoi.Value);

        // Choose the mount from the bag: chosen and ridden at once, its stats rolled and kept.
        GameHost.Frame(20);
        p.CmdChonThuCuoi(0, "Ngựa Trắng");
        GameHost.Frame(3);
        Assert.Equal(("Ngựa Trắng", true), (p.thuCuoiId.Value, p.dangCuoi.Value));
        Assert.True(Shown("Đã chọn Ngựa Trắng!"));
        // The id rolled for the horse's bag item (maThuCuoi) is what gets saved as thuCuoiChon.
        Saved(p, "inventory_data", "\"thuCuoiChon\":\"" + JsonUtility.FromJson<InventorySaveData>(p.serverInventoryJson).items[0].maThuCuoi + "\"");

        // The quick bar's mount button: dismount, ride again.
        GameHost.Frame(40);
        Tap("Btn_ThuCuoi");
        GameHost.Frame(3);
        Assert.False(p.dangCuoi.Value);
        GameHost.Frame(20);
        Tap("Btn_ThuCuoi");
        GameHost.Frame(3);
        Assert.True(p.dangCuoi.Value);

        // Held, the button shows the horse's rolled stats.
        var giu = (UnityEngine.EventSystems.IPointerDownHandler)UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .First(m => m.name == "Btn_ThuCuoi" && m is UnityEngine.EventSystems.IPointerDownHandler);
        giu.OnPointerDown(null);
        GameHost.Frame(20);
        Assert.StartsWith("<color=#FFD24A><b>Ngựa Trắng</b></color>", GameObject.Find("Bang_ThuCuoi").GetComponentInChildren<TextMeshProUGUI>().text);
        ((UnityEngine.EventSystems.IPointerUpHandler)giu).OnPointerUp(null);
        // A hold and its release do not switch the ride off.
        Assert.True(p.dangCuoi.Value);
        // GameObject.Find returns null once the panel is inactive or destroyed.
        Assert.True(GameHost.RunUntil(() => GameObject.Find("Bang_ThuCuoi") == null, 4), "the stats close 3 s after release");

        // The balloon: chosen is held; its button puts it away.
        p.CmdChonThuCuoi(1, "Bóng Bay Đỏ");
        GameHost.Frame(20);
        Assert.Equal(("Bóng Bay Đỏ", true), (p.bongBayId.Value, p.dangCamBong.Value));
        Tap("Btn_BongBay");
        GameHost.Frame(3);
        Assert.False(p.dangCamBong.Value);
    }

    // A tap (press and release) on a button of the mounts' quick bar or cabinet.
    static void Tap(string nut)
    {
        // Inactive objects are searched too, so a hidden button fails the assert with its name
        // instead of being clicked unseen.
        var go = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(r => r.name == nut).gameObject;
        Assert.True(go.activeInHierarchy, nut + " shown");
        var b = go.GetComponent<UnityEngine.UI.Button>();
        var giu = go.GetComponents<MonoBehaviour>().OfType<UnityEngine.EventSystems.IPointerUpHandler>().FirstOrDefault();
        // A button with a pointer-up handler is tapped through that handler's down and up, not
        // through onClick.
        if (giu == null) { b.onClick.Invoke(); return; }
        ((UnityEngine.EventSystems.IPointerDownHandler)giu).OnPointerDown(null);
        giu.OnPointerUp(null);
    }

    [Fact]
    public void WorldBossComesOnDay15AndAPetSentInWinsTheRewards()
    {
        var chat = new System.Collections.Generic.List<string>();
        FishNet.InstanceFinder.ClientManager.RegisterBroadcast<WorldChatBroadcastMsg>((m, ch) => chat.Add(m.message));
        string guid = Guid.NewGuid().ToString();
        var p = game.Login(PetRow(guid, active: true, level: 20, more: "coins = 0, diamonds = 0, current_health = 100"));
        var boss = WorldBossManager.Instance;
        var time = global::TimeManager.Instance;

        // The schedule: the warning at 23:00 on day 14, the boss on day 15.
        int nam = 100 + new System.Random().Next(1000000);   // a date the world's saved boss state has not seen
        time.AdminSetTime(14, -1, nam, 22, 0);
        // The clock is set to 22:00 first and then moved to 23:00, so the warning comes from
        // reaching that hour.
        time.AdminSetTime(-1, -1, -1, 23, 0);
        GameHost.Frame(2);
        Assert.Contains(chat, m => m.Contains("Rồng Lửa"));
        // The warning comes before the boss is up.
        Assert.False(boss.isBossActive.Value);
        time.AdminAdvanceToNextDay();
        GameHost.Frame(2);
        Assert.True(boss.isBossActive.Value);
        // A fresh boss starts at its full 5 000 000 HP.
        Assert.Equal(5000000, boss.currentHp.Value);
        Assert.Contains(chat, m => m.Contains("Rồng Lửa đã giáng thế"));

        // Send the active pet in from the keeper's panel: -5 health, the pet fights (its follower hidden).
        float mau = p.CurrentHealth;
        p.transform.position = Scenes.PetCanhBoss;
        var npc = UnityEngine.Object.FindFirstObjectByType<WorldBossNPC>();
        npc.OnClickAttack();
        GameHost.Frame(3);
        Assert.True(Shown("Đã đưa Pet vào trận chiến!"));
        // Sending the pet in costs the owner 5 health.
        Assert.Equal(mau - 5f, p.CurrentHealth);
        var pm = p.GetComponent<PlayerPetManager>();
        Assert.True(pm.isFightingWorldBoss.Value);
        // The follower is only hidden (activeSelf false): the object stays.
        Assert.False(pm.currentVisualPet.activeSelf);
        // A second send while the pet is fighting is refused.
        npc.OnClickAttack();
        GameHost.Frame(3);
        Assert.True(Shown("Pet này đang ở trong trận chiến rồi!"));

        // Near the end of the fight: the last hit and the MVP are both this player.
        boss.currentHp.Value = 1;
        Assert.True(GameHost.RunUntil(() => !boss.isBossActive.Value, 30), "boss killed");
        // Coins and diamonds started at 0, so 80 and 70 000 are the kill's and the MVP's rewards
        // together.
        Assert.Equal((80, 70000), (p.diamonds.Value, p.coins.Value));
        Assert.True(GameHost.RunUntil(() => Shown("Bạn đã tung đòn kết liễu Rồng Lửa!")));
        Assert.Contains(chat, m => m.Contains("Rồng Lửa đã bị đánh bại! Đòn kết liễu: " + p.playerName.Value));
        // The world keeps the boss's state: this year's spawn, no boss left standing. The save after the kill (a world save made during the
        // fight holds the boss still up) is made 3 s of game time later, then written by the database thread: both are waited for.
        Assert.True(GameHost.RunUntil(() => WorldSaveManager.Instance.cachedBossData == boss.GetBossStateJson(), 5), "the world saved the boss's end");
        DatabaseManager.Instance.ChoGhiXong();
        var luu = JsonUtility.FromJson<WorldBossSaveData>(TestGame.Text("SELECT boss_data FROM server_state LIMIT 1"));
        // The saved spawn is this test's year, day 15 and the clock's month.
        Assert.Equal((nam, 15, time.currentMonth.Value), (luu.lastSpawnYear, luu.lastSpawnDay, luu.lastSpawnMonth));
        Assert.True(luu.currentHp <= 0);
    }

    [Fact]
    public void SkippingThePetsReviveWaitCostsFiveDiamonds()
    {
        var p = game.Login("diamonds = 7");
        var boss = WorldBossManager.Instance;
        var npc = UnityEngine.Object.FindFirstObjectByType<WorldBossNPC>();
        // With no wait running, the skip is refused and nothing is charged: the one charge below
        // takes 7 down to 2.
        npc.OnClickSkipWait();
        GameHost.Frame(3);
        Assert.True(Shown("Thú cưng của bạn đã sẵn sàng rồi"));

        // Cooldowns are keyed by player name. This one ends 60 s after boss.GioMang().
        boss.deathCooldowns[p.playerName.Value] = (float)(boss.GioMang() + 60);
        npc.OnClickSkipWait();
        GameHost.Frame(3);
        Assert.Equal(0f, boss.GiayChoConLai(p.playerName.Value));
        // 7 - 5 = 2 diamonds.
        Assert.Equal(2, p.diamonds.Value);
        Assert.True(Shown("Đã dùng 5 Kim Cương để bỏ qua thời gian chờ!"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 2, 6));

        boss.deathCooldowns[p.playerName.Value] = (float)(boss.GioMang() + 60);
        npc.OnClickSkipWait();
        GameHost.Frame(3);
        // With 2 diamonds the skip is refused and the wait stays.
        Assert.True(boss.GiayChoConLai(p.playerName.Value) > 0);
        Assert.Equal(2, p.diamonds.Value);
    }

    // p's client acts, and its screens see p as their local player (each client is its own process in the game).
    static void AsClient(PlayerStats p) { TestGame.Act(p); PlayerStats.Instance = p; }

    [Fact]
    public void APetDuelIsOfferedAcceptedAndFoughtOrDeclined()
    {
        string ga = Guid.NewGuid().ToString(), gb = Guid.NewGuid().ToString();
        var a = game.Login(PetRow(ga, active: true, level: 20));
        var b = game.Login(PetRow(gb, active: true), newClient: true);
        // c logs in without a pet row, so he has no pet to challenge with.
        var c = game.Login(newClient: true);
        var ui = ChallengeRequestUI.Instance;

        // Without a pet of one's own: refused.
        AsClient(c);
        SocialTests.Tap(a, "ThachDau");
        Assert.True(GameHost.RunUntil(() => Shown("Bạn chưa trang bị Thú Cưng để thách đấu!")), "refused");
        Assert.False(ui.panel.activeSelf);

        // A (a level-20 pet) taps B (level 1), Thách Đấu: B's prompt shows; B accepts; the fight is simulated, both pets count the
        // match and the stronger pet's win counts toward A's "ThangTranPet" achievement.
        AsClient(a);
        SocialTests.Tap(b, "ThachDau");
        Assert.True(GameHost.RunUntil(() => ui.panel.activeSelf), "prompt");
        Assert.Contains(a.playerName.Value + "</color> muốn thách đấu Pet với bạn!", ui.messageText.text);
        AsClient(b);
        Btn("ChallengeCanvas", "BtnAccept").onClick.Invoke();
        GameHost.Frame(3);
        Assert.False(ui.panel.activeSelf);
        // Both pets count the match, the loser's too.
        Assert.Equal(1, a.GetComponent<PlayerPetManager>().petSystemData.pets.Single().totalMatches);
        Assert.Equal(1, b.GetComponent<PlayerPetManager>().petSystemData.pets.Single().totalMatches);
        // B's follower is set fighting by the accepted duel.
        Assert.True(b.GetComponent<PlayerPetManager>().currentVisualPet.GetComponent<PetFollower>().isFighting);
        Saved(b, "pets_data", "\"totalMatches\":1");
        Assert.Equal(1, Serialized.Get<ThanhTuuSaveData>(a, "thanhTuu").muc.Single(m => m.id == "ThangTranPet").dem);

        // Again, declined: A is told, nothing is fought.
        AsClient(a);
        SocialTests.Tap(b, "ThachDau");
        Assert.True(GameHost.RunUntil(() => ui.panel.activeSelf), "prompt again");
        AsClient(b);
        Btn("ChallengeCanvas", "BtnDecline").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown(b.playerName.Value + " đã từ chối lời thách đấu."));
        // The declined challenge adds no match.
        Assert.Equal(1, b.GetComponent<PlayerPetManager>().petSystemData.pets.Single().totalMatches);
    }

    [Fact]
    public void AnAdminSpawnedCardShowsInThePriceListAndSellsToTheDigger()
    {
        var q = game.Login();
        var p = game.Login("is_admin = 1, coins = 0", newClient: true);   // the newest client: the screens' local player

        // Not an admin: nothing is spawned.
        AsClient(q);
        q.CmdAdminSpawnItem("Thẻ Mèo Tam Thể", 1);
        GameHost.Frame(3);
        // A non-admin's spawn command gives nothing.
        Assert.Equal(0, Count(q, "Thẻ Mèo Tam Thể"));

        // The admin spawns two cards within the card quota.
        AsClient(p);
        // The ledger is shared by every run, so the check is on +2 from this starting sum rather
        // than on a total.
        long daPhat = TestGame.Scalar("SELECT IFNULL(SUM(issued), 0) FROM pet_card_state WHERE card_id = 'TheMeoTamThe'");
        p.CmdAdminSpawnItem("Thẻ Mèo Tam Thể", 2);
        GameHost.Frame(3);
        Assert.Equal(2, Count(p, "Thẻ Mèo Tam Thể"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT IFNULL(SUM(issued), 0) FROM pet_card_state WHERE card_id = 'TheMeoTamThe'") == daPhat + 2, 5));

        // The Digger's price tab lists it with what the player holds; "Bán 1" sells one at the listed price.
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        // The row may be keyed by the card's id or by its item name; both are accepted.
        var o = Serialized.Get<DiggerNpcUI.OThe[]>(DiggerNpcUI.Instance, "oThe").First(x => x.maThe == "TheMeoTamThe" || x.maThe == "Thẻ Mèo Tam Thể");
        Assert.Equal("Bán 1  (có 2)", o.lblBan.text);
        // The trailing 'v' and the commas are stripped from the price: "12,000v" gives 12000.
        int gia = int.Parse(o.txtGia.text.TrimEnd('v').Replace(",", ""));
        o.btnBan.onClick.Invoke();
        GameHost.Frame(3);
        Assert.Equal(1, Count(p, "Thẻ Mèo Tam Thể"));
        // Coins started at 0, so they now equal the price.
        Assert.Equal(gia, p.coins.Value);
        Assert.True(Shown("Đã bán 1 × Thẻ Mèo Tam Thể được " + gia.ToString("N0") + " vàng."));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == gia, 6));

        // More than held: refused.
        PlayerDigging.Local.CmdBanThe("TheMeoTamThe", 5);
        GameHost.Frame(3);
        Assert.True(Shown("Bạn chỉ có 1 thẻ này."));
        Assert.Equal(1, Count(p, "Thẻ Mèo Tam Thể"));
    }

    [Fact]
    public void APetItemGrantedGetsItsRecordAndOrphanRecordsGoAtLogin()
    {
        // A record whose item is no longer in the bag (dropped/sold before) is cleaned when the player logs in.
        string orphan = Guid.NewGuid().ToString();
        // activePetId points at the orphan too; both the record and the active id have to be
        // cleared.
        var p = game.Login("is_admin = 1, inventory_data = '{\"unlockedSlots\":30,\"items\":[]}', pets_data = '{\"activePetId\":\"" + orphan + "\",\"pets\":[{\"id\":\"" + orphan + "\",\"petId\":\"meo_tam_the\"}]}'");
        var pm = p.GetComponent<PlayerPetManager>();
        Assert.Empty(pm.petSystemData.pets);
        Assert.Equal("", pm.networkActivePetId.Value);
        Saved(p, "pets_data", "\"pets\":[]");

        // A pet item entering the bag registers a new pet (1 star, level 1) under the item's instance id; the client gets the list.
        p.CmdAdminSpawnItem(Meo, 1);
        GameHost.Frame(3);
        var item = JsonUtility.FromJson<InventorySaveData>(p.serverInventoryJson).items.Single(i => i.itemName == Meo);
        var rec = pm.petSystemData.pets.Single();
        // The new record's id is the item's instanceId.
        Assert.Equal((item.instanceId, "meo_tam_the", 1, 1), (rec.id, rec.petId, rec.starLevel, rec.currentLevel));
        Saved(p, "pets_data", "\"id\":\"" + item.instanceId + "\"");
    }

    [Fact]
    public void ArenaRegistrationThenTheMonthsRoundsAndTheRankReward()
    {
        var time = global::TimeManager.Instance;
        int nam = 100 + new System.Random().Next(1000000);   // a month of its own in the arena tables
        // Day 3 of month 1: registration is open and matches start on day 6.
        time.AdminSetTime(3, 1, nam, 8, 0);
        // B logs in first and A later on a new client; each acts from his own screen.
        var b = game.Login(PetRow(Guid.NewGuid().ToString(), active: true, level: 1, more: "diamonds = 50"));
        var a = game.Login(PetRow(Guid.NewGuid().ToString(), active: true, level: 20, more: "diamonds = 60, coins = 0"), newClient: true);
        var ui = ArenaUIManager.Instance;

        // B registers from its own screen.
        AsClient(b);
        ui.OpenArenaUI();
        GameHost.Frame(3);
        ui.btnRegister.onClick.Invoke();
        GameHost.Frame(3);
        // Registration takes B's 50 diamonds.
        Assert.Equal(0, b.diamonds.Value);

        // A opens the arena at its NPC: registration is open, the fee shown; registering takes 50 KC and records the pet.
        AsClient(a);
        Click(a, Scenes.PetDauTruong, typeof(NPCArenaInteraction));
        Assert.True(ui.arenaPanel.activeSelf);
        Assert.Contains("Đấu trường đã mở (Tháng 1/" + nam + ")", ui.txtRegistrationStatus.text);
        Assert.Equal("Phí đăng ký: 50 Kim Cương", ui.txtRegistrationFee.text);
        ui.btnRegister.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Đăng ký Đấu Trường thành công! Pet Mèo Tam Thể sẽ thi đấu từ ngày 6."));
        // 60 - 50 = 10 diamonds.
        Assert.Equal(10, a.diamonds.Value);
        // Both players are registered in this month of this year.
        Assert.Equal(2, TestGame.Scalar("SELECT COUNT(*) FROM pet_arena_registration WHERE month = 1 AND year = " + nam));
        // RefreshUI reloads this month's status, which shows A as already registered.
        ui.RefreshUI(1, nam);
        GameHost.Frame(3);
        Assert.True(ui.txtAlreadyRegistered.gameObject.activeSelf);
        ui.btnRegister.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Bạn đã đăng ký tháng này rồi!"));
        Assert.Equal(10, a.diamonds.Value);

        // Too early for rewards; the game's clock then runs the rounds from day 6 and closes the month on day 26.
        ui.btnClaimReward.onClick.Invoke();
        GameHost.Frame(3);
        // Before day 26 the claim is refused.
        Assert.True(Shown("Chưa tới giai đoạn nhận thưởng (ngày 26–30)."));
        time.AdminSetTime(26, -1, -1, -1, -1);
        GameHost.Frame(3);
        Assert.Equal(PetArenaManager.DA_KET_THUC, PetArenaManager.Instance.currentRound.Value);
        // 20 matches for two players means one per round, up to the "Vòng 20" the schedule lists.
        Assert.Equal(20, TestGame.Scalar("SELECT COUNT(*) FROM pet_arena_matches WHERE month = 1 AND year = " + nam));
        // The schedule tab lists the rounds with their results, the standings tab both players.
        ui.RefreshUI(1, nam);
        GameHost.Frame(3);
        var lich = ui.matchListParent.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text).ToArray();
        Assert.Contains("--- Vòng 20 ---", lich);
        Assert.Contains(lich, t => t.Contains(" thắng") || t.Contains("HÒA"));
        var bangDiem = ui.standingsListParent.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text).ToArray();
        Assert.Contains(bangDiem, t => t.Contains(a.playerName.Value));
        Assert.Contains(bangDiem, t => t.Contains(b.playerName.Value));

        // Each claims the reward of the rank the standings gave.
        int hangA = (int)TestGame.Scalar("SELECT final_rank FROM pet_arena_standings WHERE month = 1 AND year = " + nam + " AND owner_name = @u", a.playerName.Value);
        Assert.InRange(hangA, 1, 2);
        ui.btnClaimReward.onClick.Invoke();
        GameHost.Frame(3);
        // Rank 1 pays 500 KC and 500 000 coins, rank 2 pays 300 and 300 000. A held 10 diamonds
        // before the claim.
        int kc = hangA == 1 ? 500 : 300, xu = hangA == 1 ? 500000 : 300000;
        Assert.Equal((10 + kc, xu), (a.diamonds.Value, a.coins.Value));
        Assert.True(Shown("Nhận thưởng hạng #" + hangA + ": " + kc + " kim cương + " + xu.ToString("N0") + " xu!"));
        // A second claim in the same month is refused and pays nothing.
        ui.btnClaimReward.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Bạn đã nhận thưởng tháng này rồi!"));
        Assert.Equal(10 + kc, a.diamonds.Value);
    }

    [Fact]
    public void ATreasureMapGivesNewPointsADigStopsOnLeavingTheMapAndACardIsShownOff()
    {
        string user = "t" + TestGame.NewId();
        // The machine comes with 10 uses and no quest points, so a map is allowed.
        TestGame.Sql("REPLACE INTO dig_player (username, data) VALUES (@u, '{\"coMayDao\":true,\"doBenConLai\":10}')", user);
        string inv = "{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Bản Đồ Kho Báu\",\"amount\":2},{\"itemName\":\"Thẻ Mèo Tam Thể\",\"amount\":1}" + Item("Máy Đào", 1) + "]}";
        var p = game.Login("current_health = 100, inventory_data = '" + inv + "'", user: user);
        var dig = p.GetComponent<PlayerDigging>();

        // A map (from the Digger's panel): 1-2 new points, the map used up; another from the bag is refused and kept.
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        Btn("DiggerCanvas", "BtnBanDo").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Bản đồ chỉ ra "));
        // 2 maps - 1 used = 1.
        Assert.Equal(1, Count(p, "Bản Đồ Kho Báu"));
        Assert.InRange(dig.DuLieu.diem.Count, 1, 2);
        Assert.Contains("Đang có nhiệm vụ: còn <b>" + dig.DuLieu.diem.Count + "</b> điểm.", DigState());
        // While the quest still has points, a map from the bag is refused and kept (still 1 after
        // the wait).
        EventTests.UseFromBag(p, "Bản Đồ Kho Báu");
        Assert.True(GameHost.RunUntil(() => Shown("Làm xong nhiệm vụ đang có rồi hãy dùng bản đồ."), 2), "refused");
        GameHost.Frame(5);
        Assert.Equal(1, Count(p, "Bản Đồ Kho Báu"));

        // A dig under way is dropped when the player leaves the map; the machine keeps its use.
        var moc = DigMarkerRegistry.TimTheoMa(dig.DuLieu.diem[0].maMoc);
        // The dig starts on the first new point, at its marker's position.
        p.transform.position = moc.viTri;
        EventTests.UseFromBag(p, "Máy Đào");
        Assert.True(GameHost.RunUntil(() => DigQuestManager.Instance.DangDaoDo(dig), 2), "digging");
        p.GetComponent<PlayerTeleport>().ServerTeleportTo("City", Scenes.Arrival(Scenes.MapIndex("City")));
        GameHost.Frame(3);
        Assert.False(DigQuestManager.Instance.DangDaoDo(dig));
        // Leaving the map drops the dig, and the point stays undug.
        Assert.False(dig.DuLieu.diem[0].daDao);

        // The card used from the bag is shown off to everyone; again at once: wait 30 s.
        string khoe = null;
        // OnKhoeThe passes the card's id ("TheMeoTamThe"), not its item name.
        Action<PlayerDigging, string, int> nghe = (ai, the, bac) => khoe = the;
        PlayerDigging.OnKhoeThe += nghe;
        try
        {
            EventTests.UseFromBag(p, "Thẻ Mèo Tam Thể");
            Assert.True(GameHost.RunUntil(() => khoe == "TheMeoTamThe", 2), "shown off");
            // Cleared here, so Assert.Null below proves the second use showed nothing.
            khoe = null;
            EventTests.UseFromBag(p, "Thẻ Mèo Tam Thể");
            Assert.True(GameHost.RunUntil(() => Shown("Chờ 30 giây nữa mới khoe tiếp được."), 2), "wait");
            Assert.Null(khoe);
        }
        finally { PlayerDigging.OnKhoeThe -= nghe; }
    }

    [Fact]
    public void AdminForcesTheBossBackAndRescansTheCardLedger()
    {
        var q = game.Login();
        var p = game.Login("is_admin = 1", newClient: true);
        var boss = WorldBossManager.Instance;

        // Not an admin: nothing happens (a boss worn down to 123 stays so).
        boss.currentHp.Value = 123;
        AsClient(q);
        q.CmdAdminSummonBoss(1);
        GameHost.Frame(2);
        Assert.Equal(123, boss.currentHp.Value);

        // The admin calls the world boss: up at full health, announced.
        AsClient(p);
        p.CmdAdminSummonBoss(1);
        GameHost.Frame(2);
        Assert.True(Shown("[Admin] Đã gọi Boss Thế Giới ra quảng trường."));
        Assert.Equal((true, 5000000), (boss.isBossActive.Value, boss.currentHp.Value));

        // The ledger rescan saves online players first, then squares the card counts with every inventory: a count gone wrong is mended.
        p.CmdAdminQuetLaiSoThe();
        GameHost.Frame(3);
        Assert.True(Shown("[Admin] Đã ép 2 người online ghi kho."));
        DatabaseManager.Instance.ChoGhiXong();
        long giu = TestGame.Scalar("SELECT COALESCE(MAX(held), 0) FROM pet_card_state WHERE card_id = 'TheMeoTamThe'");
        // An offline account holds 3 cards the ledger never saw (its bag restored from a backup, say).
        string khac = "t" + TestGame.NewId();
        AuthManager.Instance.CmdRegister(khac, TestGame.Pass, "Tn" + khac.Substring(1), 0);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u", khac) == 1));
        TestGame.Sql("UPDATE accounts SET inventory_data = '{\"items\":[{\"itemName\":\"Thẻ Mèo Tam Thể\",\"amount\":3}]}' WHERE username = @u", khac);
        p.CmdAdminQuetLaiSoThe();
        GameHost.Frame(3);
        Assert.True(Shown("sửa 1 loại thẻ"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT held FROM pet_card_state WHERE card_id = 'TheMeoTamThe'") == giu + 3, 5));
    }

    [Fact]
    public void EmptyingTheSpecialSlotSendsThePetHome()
    {
        string guid = Guid.NewGuid().ToString();
        var p = game.Login(PetRow(guid, active: true, level: 3));
        var pm = p.GetComponent<PlayerPetManager>();
        Assert.Equal("meo_tam_the", pm.networkActivePetId.Value);

        // The bag screen's unequip of slot 4: the slot empties and the pet is recalled, its record kept.
        p.CmdUnequipItem(4);
        GameHost.Frame(3);
        Assert.Equal("", JsonUtility.FromJson<InventorySaveData>(p.serverInventoryJson).equippedItems[4]);
        Assert.Equal("", pm.networkActivePetId.Value);
        Assert.True(pm.currentVisualPet == null);
        Saved(p, "pets_data", "\"activePetId\":\"\"");
        Assert.Equal(3, Record(p.accountUsername, guid).currentLevel);
    }

    /// <summary>
    /// Polls for up to 2 s, since the backpack slots fill only after the bag is synced. The slot is
    /// kept by assigning s inside the lambda.
    /// </summary>
    static InventorySlot BagSlot(Func<InventorySlot, bool> f)
    {
        InventorySlot s = null;
        Assert.True(GameHost.RunUntil(() => (s = InventoryManager.Instance.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).FirstOrDefault(x => x.currentItem != null && f(x))) != null, 2f), "in the backpack");
        return s;
    }

    [Fact]
    public void TheUpgradeNpcListsTheBagsPetsAndItsScreenSalvagesOne()
    {
        string active = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
        string second = ",{\"itemName\":\"" + Meo + "\",\"amount\":1,\"instanceId\":\"" + other + "\"}";
        var p = game.Login(PetRow(active, active: true, extraItems: second, more: "coins = 20000"));
        var pm = p.GetComponent<PlayerPetManager>();
        // The second pet, at level 3, is the one the expert lists.
        pm.petSystemData.pets.Add(new PlayerPetData { id = other, petId = "meo_tam_the", starLevel = 1, currentLevel = 3 });
        var ui = PetUpgradeUIManager.Instance;

        // Too far from the pet expert: nothing opens.
        Click(p, Scenes.PetChuyenGia + new Vector2(6f, 0f), typeof(NPCPetUpgradeInteraction));
        Assert.False(ui.mainPanel.activeSelf);

        // At the NPC: the screen lists the bag's pets but the one following; pick it: level 3 of 20, too young to star up or to purify.
        Click(p, Scenes.PetChuyenGia, typeof(NPCPetUpgradeInteraction));
        Assert.True(ui.mainPanel.activeSelf);
        // The prefab template is left out of the rows. The pet that is following is not listed, so
        // the single row is the level-3 pet.
        var rows = ui.petListContainer.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.gameObject != ui.petListItemPrefab).ToArray();
        Assert.Equal("Lv.3 - 1 Sao", Assert.Single(rows).transform.Find("LevelText").GetComponent<TextMeshProUGUI>().text);
        rows[0].onClick.Invoke();
        Assert.Equal("Cấp độ: 3/20", ui.selectedPetLevel.text);
        // Star-up needs level 20, and this pet is at 3.
        Assert.False(ui.upgradeCoinButton.interactable);
        ui.tabThanhTayButton.onClick.Invoke();
        Assert.Equal("Chỉ thanh tẩy được thú cưng còn nguyên (cấp 1, chưa cho ăn)!", ui.actionMessage.text);
        Assert.False(ui.thanhTayCoinButton.interactable);

        // The salvage tab: 5 shards for 20 000 coins; its button salvages the chosen pet.
        ui.tabSalvageButton.onClick.Invoke();
        Assert.StartsWith("Nhận lại: 5 Mảnh Thú Cưng", ui.salvageRewardText.text);
        ui.salvageButton.onClick.Invoke();
        GameHost.Frame(3);
        // Salvage takes all 20 000 coins.
        Assert.Equal(0, p.coins.Value);
        Assert.Equal(5, Count(p, PetConfig.TEN_ITEM_MANH));
        // Only the following pet's record remains.
        Assert.Equal(active, pm.petSystemData.pets.Single().id);
        Saved(p, "pets_data", "\"pets\":[{\"id\":\"" + active + "\"");

        // The screen's X (the "CloseButton" the screen finds on itself) closes it.
        ui.transform.Find("CloseButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.False(ui.mainPanel.activeSelf);
    }

    [Fact]
    public void ThePetButtonShowsTheFollowingPetsStats()
    {
        string guid = Guid.NewGuid().ToString();
        var p = game.Login(PetRow(guid, active: true, level: 5));
        var pm = p.GetComponent<PlayerPetManager>();
        var ui = PetUIManager.Instance;

        ui.btnOpenPetPanel.onClick.Invoke();
        Assert.True(ui.IsPanelActive());
        Assert.Contains("Mèo Tam Thể", ui.txtPetName.text);
        Assert.Equal(("Cấp độ: 5/20", "Sao: 1"), (ui.txtPetLevel.text, ui.txtPetStar.text));
        // The numbers shown must match the ones PetConfig.TinhChiSo works out from the pet's base
        // data and its record.
        var cs = PetConfig.TinhChiSo(Resources.Load<PetBaseData>("Pets/meo_tam_the"), pm.petSystemData.pets.Single(), 0f);
        Assert.Equal((cs.hp.ToString(), cs.atk.ToString(), cs.def.ToString()), (ui.txtPetHp.text, ui.txtPetAtk.text, ui.txtPetDef.text));

        // The panel's "Thu hồi" sends the pet home: closed and opened again, the panel says there is none.
        ui.btnRecallPet.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => pm.networkActivePetId.Value == ""), "recalled");
        Saved(p, "pets_data", "\"activePetId\":\"\"");
        // The panel is still open, so this first tap closes it. The tap after the wait opens it
        // again.
        ui.btnOpenPetPanel.onClick.Invoke();
        Assert.False(ui.IsPanelActive());
        GameHost.Frame(4);
        ui.btnOpenPetPanel.onClick.Invoke();
        Assert.True(ui.noPetTextObj.activeSelf);
        Assert.False(ui.petInfoContainer.activeSelf);
    }

    [Fact]
    public void DroppingAPetFromTheBagReleasesItsRecord()
    {
        string guid = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
        string second = ",{\"itemName\":\"" + Meo + "\",\"amount\":1,\"instanceId\":\"" + other + "\"}";
        var p = game.Login(PetRow(guid, active: true, extraItems: second));
        var pm = p.GetComponent<PlayerPetManager>();
        pm.petSystemData.pets.Add(new PlayerPetData { id = other, petId = "meo_tam_the", starLevel = 1, currentLevel = 1 });

        // The bag's action menu drops the following pet: its item and record go, the follower is sent home; the other pet stays.
        var inv = InventoryManager.Instance;
        inv.ShowActionMenu(BagSlot(s => s.instanceId == guid));
        inv.btnDrop.onClick.Invoke();
        GameHost.Frame(3);
        // Of the two Mèo Tam Thể items, one is left.
        Assert.Equal(1, Count(p, Meo));
        Assert.Equal(other, pm.petSystemData.pets.Single().id);
        Assert.Equal("", pm.networkActivePetId.Value);
        Saved(p, "pets_data", "\"pets\":[{\"id\":\"" + other + "\"");
    }

    [Fact]
    public void ADungeonMedalUsedFromTheBagGoesToTheFollowingPet()
    {
        string guid = Guid.NewGuid().ToString();
        // active: false means no pet follows at login.
        var p = game.Login(PetRow(guid, active: false, extraItems: Item("Huy Chương Hầm Ngục Thủ", 2)));
        var inv = InventoryManager.Instance;

        // No pet following: refused, the medal kept.
        inv.ShowActionMenu(BagSlot(s => s.currentItem.itemName == "Huy Chương Hầm Ngục Thủ"));
        inv.btnUse.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Hãy cho một thú cưng đi theo rồi mới dùng huy chương!"));
        Assert.Equal(2, Count(p, "Huy Chương Hầm Ngục Thủ"));

        // With the pet summoned from the bag: one medal, +1 defence for good.
        UsePet(guid);
        Assert.True(GameHost.RunUntil(() => p.GetComponent<PlayerPetManager>().petSystemData.activePetId == guid), "summoned");
        inv.ShowActionMenu(BagSlot(s => s.currentItem.itemName == "Huy Chương Hầm Ngục Thủ"));
        inv.btnUse.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Mèo Tam Thể nhận vĩnh viễn +1 thủ!"));
        Assert.Equal(1, Count(p, "Huy Chương Hầm Ngục Thủ"));
        Assert.Equal(1, p.GetComponent<PlayerPetManager>().petSystemData.pets.Single().hnDef);
        Saved(p, "pets_data", "\"hnDef\":1");
    }

    /// <summary>
    /// Index of the first stack with that name in the server's bag; -1 when there is none.
    /// </summary>
    static int Index(PlayerStats p, string name) => JsonUtility.FromJson<InventorySaveData>(p.serverInventoryJson).items.FindIndex(i => i.itemName == name);

    [Fact]
    public void TheMountIsFedAndDyedAndACollectibleLearntToTheTopBringsTheSuperAura()
    {
        // Every other collectible (the festival counters' frames, name styles and footprints) already learnt to the top level.
        var loai = new[] { ItemData.LoaiSuuTam.DauChan, ItemData.LoaiSuuTam.KhungChat, ItemData.LoaiSuuTam.Ten };
        // Every code of the three kinds except "D1" is written as "code:50", joined by commas. The
        // 50 flowers below learn D1.
        string hoc = string.Join(",", loai.SelectMany(SuuTamBang.Ma).Where(m => m != "D1").Select(m => m + ":50"));
        string inv = "{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Kẹo Ngũ Sắc\",\"amount\":1},{\"itemName\":\"Thuốc Nhuộm Hồng\",\"amount\":1}," +
            "{\"itemName\":\"Ngựa Trắng\",\"amount\":1},{\"itemName\":\"Dấu Chân Hoa\",\"amount\":50}],\"suuTamDaHoc\":\"" + hoc + "\"}";
        var p = game.Login("inventory_data = '" + inv + "'");

        // Candy with no mount chosen: refused.
        p.CmdDungDoNuoiThu(Index(p, "Kẹo Ngũ Sắc"), "Kẹo Ngũ Sắc", 1);
        GameHost.Frame(20);
        Assert.True(Shown("Hãy chọn một thú cưỡi trước (ba lô → Dùng con thú)."));
        Assert.Equal(1, Count(p, "Kẹo Ngũ Sắc"));

        // The chosen horse: the five-colour candy opens a stat line, the dye colours it (all on the server's bag).
        p.CmdChonThuCuoi(Index(p, "Ngựa Trắng"), "Ngựa Trắng");
        GameHost.Frame(20);
        p.CmdDungDoNuoiThu(Index(p, "Kẹo Ngũ Sắc"), "Kẹo Ngũ Sắc", 1);
        GameHost.Frame(3);
        Assert.True(Shown("Ngựa Trắng mở thêm dòng "));
        Assert.Equal(0, Count(p, "Kẹo Ngũ Sắc"));
        p.CmdDungDoNuoiThu(Index(p, "Thuốc Nhuộm Hồng"), "Thuốc Nhuộm Hồng", 1);
        GameHost.Frame(3);
        Assert.True(Shown("Đã nhuộm Ngựa Trắng!"));
        Assert.Equal(1, p.thuCuoiMau.Value);
        Saved(p, "inventory_data", "\"mauNhuom\":1");

        // Fifty "Dấu Chân Hoa" learn the footprints to the top level: the last collectible, so the Siêu Cấp aura comes on.
        p.CmdHocSuuTam(Index(p, "Dấu Chân Hoa"), "Dấu Chân Hoa", 50);
        GameHost.Frame(20);
        Assert.True(Shown("Đã học Dấu Chân Hoa!"));
        Assert.Equal(0, Count(p, "Dấu Chân Hoa"));
        Assert.True(p.CoSieuCap);
        // D1 is added at the end, just before the closing quote of suuTamDaHoc.
        Saved(p, "inventory_data", ",D1:50\"");

        // Standing still, the aura plays for everyone; the quick bar's cabinet turns the footprints off ("Tắt"), then the aura.
        Assert.True(GameHost.RunUntil(() => p.GetComponent<SieuCapVisual>().dangDien, 15), "the Siêu Cấp show");
        GameHost.Frame(20);
        Tap("Btn_SuuTam");
        GameHost.Frame(2);
        // The footprints take cells O0_0 up to O0_(n-1), so with n footprint codes "Tắt" is O0_n.
        Tap("O0_" + SuuTamBang.Ma(ItemData.LoaiSuuTam.DauChan).Length);   // "Tắt", after the footprints
        GameHost.Frame(20);
        Assert.Equal(1000, p.suuTamCap.Value);
        Tap("NutSieuCap");
        GameHost.Frame(20);
        // NutSieuCap switches the aura off.
        Assert.False(p.CoSieuCap);
    }

    [Fact]
    public void ADugCardPutsTheDiggerFirstOnTheMonthsBoardAndTheMonthsEndPaysHim()
    {
        string user = "t" + TestGame.NewId();
        // The row holds the pity counter at 4 and one point, hub_1 in SampleScene, so the next dig
        // there is a sure card.
        TestGame.Sql("REPLACE INTO dig_player (username, data) VALUES (@u, '{\"coMayDao\":true,\"doBenConLai\":10,\"demKhongRaThe\":4," +
            "\"diem\":[{\"maMoc\":\"hub_1\",\"tenScene\":\"SampleScene\"}]}')", user);
        var p = game.Login("coins = 0, diamonds = 0, current_health = 100, inventory_data = '{\"items\":[{\"itemName\":\"Máy Đào\",\"amount\":1}]}'", user: user);
        var time = global::TimeManager.Instance;
        // Day 3 of month 2 in a random year gives the month's board to this test alone.
        time.AdminSetTime(3, 2, 100 + new System.Random().Next(1000000), 8, 0);
        GameHost.Frame(2);

        // The sure (pity) card, dug at the marker with the bag's Máy Đào (the point known from the Digger's panel), scores on the month's board.
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        Assert.True(GameHost.RunUntil(() => DigState().Contains("còn <b>1</b> điểm."), 3), DigState());
        p.transform.position = new Vector3(6f, -9f, 0f);
        EventTests.UseFromBag(p, "Máy Đào");
        Assert.True(GameHost.RunUntil(() => Count(p, "Thẻ Mèo Tam Thể") == 1, 35), "the card dug");

        // The Digger's "Xếp hạng" tab: first, with the prizes of the top five.
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        Btn("DiggerCanvas", "TabHang").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => BangTalnetixDanhUI.DangMo && AnyText(t => t.Contains("Hạng của bạn: <b>#1</b>")), 3),
            "my rank: " + Serialized.Get<TextMeshProUGUI>(DiggerNpcUI.Instance, "txtBXH").text);
        Assert.True(AnyText(t => t.Contains("Thưởng: #1 ") && t.Contains(" + 25 KC")), "the prizes");

        // The month ends on the game's clock: the first's prize waits for him and is paid when he opens the Digger again.
        time.AdminSetTime(1, 3, -1, -1, -1);
        GameHost.Frame(3);
        Assert.True(Shown("Bạn có phần thưởng BXH! Mở bảng Thợ Đào để nhận."));
        // The prize is only announced; the coins stay at 0 until the Digger is opened.
        Assert.Equal(0, p.coins.Value);
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        GameHost.Frame(3);
        // The first place pays 500 000 coins and 25 diamonds.
        Assert.Equal((500000, 25), (p.coins.Value, p.diamonds.Value));
        // His account's save comes 2.5 s of game time later: with the database thread's queue written out and closed, it is written at once.
        DatabaseManager.Instance.ChoGhiXong();
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", user) == 500000, 6));
    }

    [Fact]
    public void TheDiggerExchangesTwoCardsForShardsByItsRecipe()
    {
        var p = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Thẻ Mèo Tam Thể\",\"amount\":3}]}'");
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        Btn("DiggerCanvas", "TabDoi").onClick.Invoke();
        GameHost.Frame(3);
        var o = Serialized.Get<DiggerNpcUI.ODoi[]>(DiggerNpcUI.Instance, "oDoi")[0];
        // "3/2" reads as cards held / cards needed.
        Assert.Equal(("Đổi thẻ lấy mảnh", "3/2", "Đổi"), (o.txtTen.text, o.txtNguyenLieu[0].text, o.lblDoi.text));

        // "Đổi": two cards go, five shards come; the row now lacks cards.
        o.btnDoi.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(Shown("Đổi thành công! Nhận 5 × Mảnh Thú Cưng."));
        // 3 - 2 = 1 card left, and 0 + 5 shards.
        Assert.Equal((1, 5), (Count(p, "Thẻ Mèo Tam Thể"), Count(p, PetConfig.TEN_ITEM_MANH)));
        // One card is short of the two needed, so the row reads "Thiếu".
        Assert.True(GameHost.RunUntil(() => o.lblDoi.text == "Thiếu", 2), o.lblDoi.text);
        Saved(p, "inventory_data", "\"itemName\":\"Mảnh Thú Cưng\",\"amount\":5");

        // Again with one card: refused by the server.
        PlayerDigging.Local.CmdDoiThe(0);
        GameHost.Frame(3);
        Assert.True(Shown("Thiếu Thẻ Mèo Tam Thể: cần 2, bạn có 1."));
        Assert.Equal(1, Count(p, "Thẻ Mèo Tam Thể"));
    }

    [Fact]
    public void TheBossPanelSendsThePetInHalfHealthDropsLootAndTheKillIsMailedToAnOwnerGoneOffline()
    {
        var chat = new System.Collections.Generic.List<string>();
        FishNet.InstanceFinder.ClientManager.RegisterBroadcast<WorldChatBroadcastMsg>((m, ch) => chat.Add(m.message));
        var p = game.Login(PetRow(Guid.NewGuid().ToString(), active: true, level: 20, more: "coins = 0, diamonds = 0, current_health = 100"), newClient: true);
        var boss = WorldBossManager.Instance;

        // No boss about: the keeper's panel says so and offers no button.
        Click(p, Scenes.PetCanhBoss + new Vector2(1f, 0f), typeof(WorldBossNPC));
        Assert.True(WorldBossUI.DangMo);
        Assert.True(AnyText(t => t == "Boss chưa xuất hiện hoặc đã bị tiêu diệt!"));
        // NutTha is hidden while no boss is up, so inactive objects are searched too.
        var nutTha = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(b => b.name == "NutTha");
        Assert.False(nutTha.gameObject.activeSelf);

        // The boss forced back: the panel's button sends the following pet in.
        boss.ForceRespawn();
        GameHost.Frame(10);
        Assert.True(AnyText(t => t.Contains("Thú cưng đã sẵn sàng ra trận!")));
        nutTha.onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(p.GetComponent<PlayerPetManager>().isFightingWorldBoss.Value);

        // At half health the boss drops its first 8 items by the spawn point.
        boss.currentHp.Value = boss.bossData.hp / 2;
        Assert.True(GameHost.RunUntil(() => chat.Any(m => m.Contains("Rồng Lửa vừa rơi ra 8 vật phẩm quý giá!")), 5), string.Join("|", chat));
        // Only drops that exist, are spawned and hold "Hạt Thú Cưng" count.
        Assert.Equal(8, DroppedItem.TatCa.Count(d => d != null && d.IsSpawned && d.itemData.Value != null && d.itemData.Value.itemName == "Hạt Thú Cưng"));

        // The owner leaves; his pet fights on and lands the last hit: the kill's and the MVP's rewards go to his mailbox.
        string ten = p.playerName.Value, user = p.accountUsername;
        FishNet.InstanceFinder.ClientManager.StopConnection(p.Owner);
        GameHost.Frame(3);
        // With the owner gone, the pet still lands the last hit.
        boss.currentHp.Value = 1;
        Assert.True(GameHost.RunUntil(() => !boss.isBossActive.Value, 10), "boss killed");
        Assert.Contains(chat, m => m.Contains("Đòn kết liễu: " + ten + ". MVP: " + ten + "."));
        // The owner is offline, so his rewards come by mail.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", user) ?? "").Contains("Phần thưởng Rồng Lửa"), 5));
        string thu = TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", user);
        Assert.Contains("Bạn đã tung đòn kết liễu Rồng Lửa!", thu);
        Assert.Contains("Bạn đạt MVP", thu);
    }

    [Fact]
    public void AFloorWonTheFirstTimePaysItsMedalsIntoTheBagAndByMailWhenTheBagIsFull()
    {
        string guid = Guid.NewGuid().ToString();
        // The pet item fills one of the two slots and leaves one free.
        string row = PetRow(guid, active: true, level: 20, more: "coins = 0").Replace("\"unlockedSlots\":30", "\"unlockedSlots\":2")
            .Replace("\"currentExp\":0", "\"currentExp\":0,\"hnAtk\":5000,\"hnDef\":5000,\"hnHp\":500000");   // a pet far above floor 1
        var p = game.Login(row);
        Click(p, Scenes.PetHamNguc, typeof(NPC_HamNguc));
        Assert.True(GameHost.RunUntil(() => Txt("HamNgucUI", "ThongTin").Contains("Lượt hôm nay"), 3));
        GameObject.Find("NoiDung").GetComponentsInChildren<UnityEngine.UI.Button>(true).First().onClick.Invoke();
        Btn("HamNgucUI", "VaoAi").onClick.Invoke();
        GameHost.Frame(3);
        Assert.True(HamNgucTranDau.DangChoi);

        // The client plays the floor out on the game's clock; the server replays its log and pays: 2 500 coins, one medal of each kind.
        Assert.True(GameHost.RunUntil(() => !HamNgucTranDau.DangChoi, 430), "the run ends");
        Assert.True(Shown("Qua tầng 1 trong "), string.Join("|", Notices()));
        // Coins started at 0, so 2 500 is the floor's pay.
        Assert.Equal(2500, p.coins.Value);
        // One free slot: the first medal goes into the bag, the other two by mail.
        Assert.Equal(1, Count(p, "Huy Chương Hầm Ngục Công"));
        Saved(p, "pet_dungeon_data", "\"tangCaoNhat\":1");
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Huy Chương Hầm Ngục Máu"), 5));
        Assert.Contains("Huy Chương Hầm Ngục Thủ", TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername));
    }

    [Fact]
    public void ATrapThatCaughtAPetGivesItToTheWinnerOfTheRockPaperScissors()
    {
        var p = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[]}'");
        // Single expects exactly one portal from the first scene into KhuVucRung.
        var portal = MapPortal.TatCa.Single(c => c.gameObject.scene.name == Scenes.First && c.targetSceneName == "KhuVucRung");
        p.transform.position = portal.transform.position;
        // Both are set so the body's physics position matches the transform.
        p.GetComponent<Rigidbody2D>().position = portal.transform.position;
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "KhuVucRung", 5f), "in the forest");
        GameHost.Frame(30);
        var rps = RPSManager.Instance;
        var tm = global::TimeManager.Instance;

        // The forest's trap, a pet among its catches at every spring; played until the player wins.
        bool thang = false;
        string pet = null;
        for (int lan = 0; lan < 30 && !thang; lan++)
        {
            var bay = UnityEngine.Object.Instantiate(p.GetComponent<PlayerTrapPlacer>().normalTrapPrefab, p.transform.position, Quaternion.identity).GetComponent<AnimalTrap>();
            // petCatchChance 100 puts a pet among the catches at every spring.
            bay.petCatchChance = 100f;
            bay.debugFastSnap = true;
            // Moved into the player's scene before spawning, so the trap is spawned in the forest.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(bay.gameObject, p.gameObject.scene);
            FishNet.InstanceFinder.ServerManager.Spawn(bay.gameObject);
            bay.ownerId.Value = p.accountUsername;
            // Twenty one-minute steps. The minute wraps modulo 60 and the hour is passed back
            // unchanged: from 59 the next minute is 0 in the same hour.
            for (int i = 0; i < 20; i++) tm.AdminSetTime(0, 0, 0, tm.currentHour.Value, (tm.currentMinute.Value + 1) % 60);
            Assert.True(bay.isTriggered.Value && bay.trappedPetIndex.Value >= 0);
            pet = bay.catchablePetItems[bay.trappedPetIndex.Value].itemName;
            PlayerLoopStandIn.SendMessage(bay.gameObject, "OnMouseDown");
            Assert.True(GameHost.RunUntil(() => rps.rpsPanel.activeSelf && rps.txtStatus.text.StartsWith("Oẳn tù tì!"), 2f), "the RPS panel opens");
            rps.btnRock.onClick.Invoke();
            Assert.True(GameHost.RunUntil(() => rps.txtStatus.text.StartsWith("THẮNG! ") || rps.txtStatus.text.StartsWith("THUA! "), 2f), rps.txtStatus.text);
            thang = rps.txtStatus.text.StartsWith("THẮNG! ");
            Assert.True(GameHost.RunUntil(() => !bay.IsSpawned, 2f), "the trap is cleared");
            // Cleared so the next round's checks do not see this round's "THẮNG!" or "THUA!".
            rps.txtStatus.text = "";
        }
        Assert.True(thang, "won a round in 30");

        // Won: a new 1-star pet, its bag item under the record's id.
        Assert.True(Shown("Chúc mừng! Bạn đã bắt được Pet: " + pet));
        var rec = p.GetComponent<PlayerPetManager>().petSystemData.pets.Single();
        // The record's species is the petId of the caught item's pet data.
        Assert.Equal((Resources.Load<ItemData>("Items/" + pet).petReference.petId, 1), (rec.petId, rec.starLevel));
        // The bag item's instanceId is the record's id.
        Assert.Equal(rec.id, JsonUtility.FromJson<InventorySaveData>(p.serverInventoryJson).items.Single(i => i.itemName == pet).instanceId);
        Saved(p, "pets_data", "\"id\":\"" + rec.id + "\"");
    }
}
