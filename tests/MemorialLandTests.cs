// Đất Kỷ Niệm (memorial land): the jobs run from the land's board and, inside the land, from its tool bar and taps on the ground
// (DatKyNiemHUD), against the shared dat_manh table (one plot per account: every test buys with a fresh account).
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public partial class MemorialLandTests : IDisposable
{
    readonly TestGame game = new TestGame();
    public void Dispose() => game.Dispose();

    static string[] Notices()
    {
        var go = GameObject.Find("[GameNotice]");
        // With no notice root an empty list comes back, so Shown keeps polling until it times out
        // rather than failing at once.
        return go == null ? new string[0] : go.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToArray();
    }
    /// <summary>
    /// Matches any notice that contains the text, polling for up to 3 s.
    /// </summary>
    static bool Shown(string part) => GameHost.RunUntil(() => Notices().Any(n => n.Contains(part)), 3f);
    /// <summary>
    /// Switches both the acting client and PlayerStats.Instance, so the bar, board and bag calls
    /// that follow act for this player.
    /// </summary>
    static void Use(PlayerStats p) { TestGame.Act(p); PlayerStats.Instance = p; }

    // The overview the client holds after CmdDkTongQuan.
    static DkTongQuan Overview(PlayerStats p)
    {
        // Cleared first, so the wait below only ends on the reply to this request, not on an older
        // overview.
        PlayerStats.DkTongQuanGanNhat = null;
        // The overview is only asked for once the server has loaded the sold plots.
        Assert.True(GameHost.RunUntil(() => DatKyNiemServer.DaNap, 5f), "plots loaded");
        p.CmdDkTongQuan();
        Assert.True(GameHost.RunUntil(() => PlayerStats.DkTongQuanGanNhat != null, 2f), "overview");
        return PlayerStats.DkTongQuanGanNhat;
    }

    // A free plot (not the plaza, not sold), picked at random so parallel runs don't collide.
    static int FreePlot(DkTongQuan tq)
    {
        var rnd = new System.Random();
        while (true)
        {
            // Ids run from 0 to SO_MANH_CANH² − 1; MaHopLe drops those that cannot be bought, such
            // as the plaza.
            int id = rnd.Next(DatKyNiemConfig.SO_MANH_CANH * DatKyNiemConfig.SO_MANH_CANH);
            // The overview shows plots sold as this client saw them, and the table also catches a
            // plot another run bought since then.
            if (DatKyNiemConfig.MaHopLe(id) && Array.IndexOf(tq.ids, id) < 0
                && TestGame.Scalar("SELECT COUNT(*) FROM dat_manh WHERE manh_id = " + id) == 0) return id;
        }
    }

    // A level-50 account with the coins, its plot bought through CmdDkMuaManh; returns the plot id.
    PlayerStats Owner(out int id, string row = "level = 50, coins = 200000000", bool newClient = false, string user = null)
    {
        var p = game.Login(row: row, newClient: newClient, user: user);
        Use(p);
        id = FreePlot(Overview(p));
        p.CmdDkMuaManh(id, false);
        // A lambda cannot capture an out parameter, so the id is copied into a local before the
        // wait below.
        int want = id;
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM dat_manh WHERE manh_id = " + want + " AND chu_tk = @u", p.accountUsername) == 1, 5f), "plot saved");
        return p;
    }

    [Fact]
    public void BuyAPlotThenEnterItAndLeaveBackToTheVillage()
    {
        var p = Owner(out int id);
        Assert.True(Shown($"Bạn đã sở hữu mảnh đất số {id + 1}"), string.Join("|", Notices()));
        Assert.True(GameHost.RunUntil(() => PlayerStats.DkTongQuanGanNhat != null && PlayerStats.DkTongQuanGanNhat.manhCuaToi == id, 2f), "overview names my plot");
        Assert.Contains(id, PlayerStats.DkTongQuanGanNhat.ids);
        // daBan already counts this sale, so the price paid is the one at daBan − 1: with 5 sold,
        // GiaManhXu(4).
        Assert.Equal(200_000_000 - DatKyNiemConfig.GiaManhXu(PlayerStats.DkTongQuanGanNhat.daBan - 1), p.coins.Value);   // the price before this sale
        long now = p.coins.Value;
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == now, 5f), "coins saved");

        // Kết Duyên's "Đến Vườn Uyên Ương" takes the player to the plaza; "enter" inside the land walks him to his own plot.
        p.CmdKdDenRaldavexTruong();
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "DatKyNiem", 3f), "entered: " + p.gameObject.scene.name);
        Assert.True(Vector2.Distance(p.transform.position, DatKyNiemConfig.TamRaldavexTruong) < 2f, "at the plaza " + p.transform.position);
        GameHost.Frame(31);
        // −1 asks for the player's own plot, not a numbered one.
        p.CmdDkVao(-1);
        Assert.True(GameHost.RunUntil(() => Vector2.Distance(p.transform.position, DatKyNiemConfig.DiemDungManh(id)) < 0.1f, 2f), "at my plot " + p.transform.position);
        p.CmdDkVe();
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "SampleScene", 3f), "back: " + p.gameObject.scene.name);
        p.CmdDkVao(id);
        Assert.True(Shown("Đợi một chút rồi thử lại!"), string.Join("|", Notices()));   // the portal's 3 s cooldown
        // Waits out the portal's cooldown, so the same request now succeeds.
        GameHost.Frame(91);
        p.CmdDkVao(id);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "DatKyNiem", 3f), "entered: " + p.gameObject.scene.name);

        // The plot as saved: its blob holds the opened centre piece.
        var luu = new DatKyNiemManh();
        using (var conn = new MySql.Data.MySqlClient.MySqlConnection(TestGame.Db))
        {
            conn.Open();
            using var cmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT du_lieu FROM dat_manh WHERE manh_id = " + id, conn);
            luu.NapNhiPhan((byte[])cmd.ExecuteScalar());
        }
        // A freshly bought plot has only its centre piece open.
        Assert.Equal(1, luu.SoMieng());
        Assert.True(luu.ODaMo(Cell));
    }

    // The land's board from its HUD button: the sold plots and the price; "Mua (xu)" buys the first free plot, "Vào đất" enters it.
    [Fact]
    public void TheHudBoardBuysAPlotAndEntersTheLand()
    {
        var p = game.Login(row: "level = 50, coins = 200000000");
        Use(p);
        Assert.True(GameHost.RunUntil(() => DatKyNiemServer.DaNap, 5f), "plots loaded");
        Transform Nut(string ten) => GameObject.Find("DatKyNiemHUD")?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == ten);
        // Waits up to 2 s for the button to appear, then invokes its click as a tap would.
        void Bam(string ten) { Transform t = null; Assert.True(GameHost.RunUntil(() => (t = Nut(ten)) != null, 2f), ten); t.GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); }

        GameObject.Find("NutDatKyNiem").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Bam("MuaXu");
        Assert.True(Shown("Bạn đã sở hữu mảnh đất số"), string.Join("|", Notices()));
        Assert.Equal(1, TestGame.Scalar("SELECT COUNT(*) FROM dat_manh WHERE chu_tk = @u", p.accountUsername));

        GameObject.Find("NutDatKyNiem").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Nut("Dau")?.GetComponent<TMPro.TextMeshProUGUI>().text.StartsWith("Đã bán") == true, 2f), "the board");
        GameHost.Frame(2);
        // Two frames earlier the board had been refreshed, and after this purchase it must no
        // longer offer a buy.
        Assert.Null(Nut("MuaXu"));   // an owner is not offered another
        Bam("Vao");
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "DatKyNiem", 3f), "entered: " + p.gameObject.scene.name);
        GameHost.Frame(2);
        Assert.Null(GameObject.Find("DatKyNiemHUD"));
    }

    [Fact]
    public void BuyingIsRefusedBelowLevelFiftyWhenPoorAndForASecondPlot()
    {
        var low = game.Login(row: "level = 49, coins = 20000000");
        Use(low);
        // A prisoner cannot travel, so the land is refused before the level check is even reached.
        low.isImprisoned.Value = true;
        low.CmdDkVao(-1);
        Assert.True(Shown("Bạn đang thụ án, không đi đâu được!"), string.Join("|", Notices()));
        Assert.Equal("SampleScene", low.gameObject.scene.name);
        int id = FreePlot(Overview(low));
        low.CmdDkMuaManh(id, false);
        Assert.True(Shown("Cần đạt cấp 50 mới mua được đất!"), string.Join("|", Notices()));
        // Released so that StandOn can enter the land.
        low.isImprisoned.Value = false;
        StandOn(low, id, Cell);                                             // on the free plot, filling a trough
        Press("ChoAn");
        // Without a plot of his own, the trough refuses him even while he stands on a free plot.
        Assert.True(Shown("Bạn chưa có mảnh đất nào ở Đất Kỷ Niệm!"), string.Join("|", Notices()));

        var poor = game.Login(row: "level = 50, coins = 100, diamonds = 10", newClient: true);
        Use(poor);
        // The diamond price is derived from the coin price in the overview.
        int kc = DatKyNiemConfig.QuyKimCuong(Overview(poor).giaXu);
        // true pays in diamonds; the poor account has 10, fewer than the price.
        poor.CmdDkMuaManh(id, true);
        Assert.True(Shown($"Không đủ kim cương! Mua mảnh đất cần {kc} kim cương."), string.Join("|", Notices()));
        Assert.Equal(0, TestGame.Scalar("SELECT COUNT(*) FROM dat_manh WHERE chu_tk = @u", poor.accountUsername));

        var p = Owner(out int mine, newClient: true);
        p.CmdDkMuaManh(FreePlot(Overview(p)), false);
        Assert.True(Shown("Mỗi tài khoản chỉ được một mảnh đất!"), string.Join("|", Notices()));
        Assert.Equal(1, TestGame.Scalar("SELECT COUNT(*) FROM dat_manh WHERE chu_tk = @u", p.accountUsername));
    }

    // The plot's cell in the centre piece (44) and the player standing on it, inside the land.
    const int Cell = 22 + 22 * 50;
    static void StandOn(PlayerStats p, int id, int o)
    {
        p.CmdDkVao(id);
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "DatKyNiem", 3f), "entered: " + p.gameObject.scene.name);
        GameHost.Frame(5);   // the client's own snap to the entry spot (TargetFinishTeleport) lands before the player steps onto the cell
        // OCuaMa turns the plot id and a cell index inside it into a map cell, and TamO gives that
        // cell's centre in the world.
        p.transform.position = DatKyNiemConfig.TamO(DatKyNiemConfig.OCuaMa(id, o));
        GameHost.Frame();
        // Tools are only used once the client holds the plot's data.
        Assert.True(GameHost.RunUntil(() => DatKyNiemCanh.Instance.LayManh(id)?.coDuLieu == true, 2f), "the plot loaded");
    }

    // The land's tool bar (DatKyNiemHUD, shown inside the land): its buttons and fields, a tap on the ground (what the renderer reads
    // from a click) at a world point, and a tool taken from the bar (pressing it again would put it down) then used on cells.
    static Transform Bar(string ten)
    {
        Transform t = null;
        // Polls for up to 2 s, since the bar is built after entering the land.
        Assert.True(GameHost.RunUntil(() => (t = GameObject.Find("DatKyNiemCongCu")?.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == ten)) != null, 2f), ten);
        return t;
    }
    static void Press(string ten) => Bar(ten).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
    static void Type(string ten, string chu) => Bar(ten).GetComponent<TMPro.TMP_InputField>().text = chu;
    /// <summary>
    /// Goes through the main camera to a screen point, as a real click would.
    /// </summary>
    static void Tap(Vector3 world) => DatKyNiemHUD.Cham(Camera.main.WorldToScreenPoint(world));
    Transform bar; string held;
    void Tool(string tool, int id, params int[] cells)
    {
        // A different parent means a new bar on a new client, which holds no tool yet.
        if (Bar(tool).parent != bar) { bar = Bar(tool).parent; held = null; }
        // Pressed only when the tool changes, because pressing the held tool again would put it
        // down.
        if (held != tool) { Press(tool); held = tool; }
        foreach (int o in cells) Tap(DatKyNiemConfig.TamO(DatKyNiemConfig.OCuaMa(id, o)));
    }
    // An account's bag at login (the client's bag shows it), e.g. Bag(("Phân Bón", 1)).
    static string Bag(params (string ten, int so)[] mon) => ", inventory_data = '{\"unlockedSlots\":30,\"items\":["
        + string.Join(",", mon.Select(m => $"{{\"itemName\":\"{m.ten}\",\"amount\":{m.so}}}")) + "]}'";
    // The bag's slot holding the item, selected as a tap on it does.
    static void Pick(string item)
    {
        var inv = InventoryManager.Instance;
        InventorySlot s = null;
        // Slots already emptied are skipped, so the first slot still holding the item is chosen.
        Assert.True(GameHost.RunUntil(() => (s = inv.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).FirstOrDefault(x => x.currentItem?.itemName == item && x.amount > 0)) != null, 2f), item);
        inv.ShowActionMenu(s);
    }

    [Fact]
    public void OpenAPieceLayBricksThenHoeSowWaterFertiliseAndHarvestACell()
    {
        // Bag appends to the row with its own leading comma.
        var p = Owner(out int id, row: "level = 50, coins = 200000000, diamonds = 5" + Bag(("Hạt Giống Củ Cải Trắng", 1), ("Phân Bón", 1)));

        // Inside, the map's renderer asks for the plots around the player and draws them; a change is pushed to it.
        StandOn(p, id, Cell);
        var canh = DatKyNiemCanh.Instance;
        Assert.True(GameHost.RunUntil(() => canh.LayManh(id)?.d != null, 2f), "my plot loaded around me");
        Assert.True(canh.LayManh(id).laChu);
        Assert.Equal(p.playerName.Value, canh.LayManh(id).chuTen);
        // The neighbour must have the same k / SO_MANH_CANH as id, so that id ± 1 cannot wrap onto
        // the end of another row.
        int ke = new[] { id + 1, id - 1 }.First(k => k / DatKyNiemConfig.SO_MANH_CANH == id / DatKyNiemConfig.SO_MANH_CANH && DatKyNiemConfig.MaHopLe(k));
        Assert.NotNull(canh.LayManh(ke));                                  // the 3×3 around (a neighbour on the island, not the plaza)
        long coins = p.coins.Value;
        // The same cell is tapped twice: the first tap shows the piece, the second opens it.
        Tool("MoMieng", id, Cell + 5, Cell + 5);                            // the first tap shows piece 45, the second opens it
        Assert.True(Shown("Mảnh của bạn giờ có 2/100 miếng"), string.Join("|", Notices()));
        // The second piece costs GiaMiengXu(1).
        Assert.Equal(coins - DatKyNiemConfig.GiaMiengXu(1), p.coins.Value);
        Tool("MoMieng", id, 47 + 47 * 50, 47 + 47 * 50);                    // piece 99
        Assert.True(Shown("Chỉ mở được miếng nằm sát miếng đã có!"), string.Join("|", Notices()));
        // Cell + 5 is five cells from where the player stands, too far to hoe.
        Tool("Cuoc", id, Cell + 5);                                         // five cells away
        Assert.True(Shown("Hãy lại gần ô đất hơn!"), string.Join("|", Notices()));
        coins = p.coins.Value;
        Type("OLop", "1");
        Type("OGach", "1");
        Tool("Xay", id, Cell - 2, Cell - 1);
        Assert.True(GameHost.RunUntil(() => canh.LayManh(id).d.Gach(1, Cell - 1) == 1, 2f), "the change reaches the watcher");
        Assert.Equal(coins - 100, p.coins.Value);
        // Brick type 7 is refused.
        Type("OGach", "7");
        Tool("Xay", id, Cell - 3);
        Assert.True(Shown("Viên gạch không hợp lệ!"), string.Join("|", Notices()));

        var m = DatKyNiemServer.ManhCua(p.accountUsername);
        Tool("Cuoc", id, Cell, Cell + 1);
        Assert.True(GameHost.RunUntil(() => m.cay.ContainsKey(Cell) && m.cay.ContainsKey(Cell + 1), 2f), "hoed");
        Pick("Hạt Giống Củ Cải Trắng");
        // Only one seed is in the bag, so the server refuses the second cell even though the
        // client still shows the seed.
        Tool("Gieo", id, Cell, Cell + 1);                                   // the second tap before the bag shows the seed gone
        Assert.True(Shown("Bạn không có hạt giống này!"), string.Join("|", Notices()));
        Assert.True(GameHost.RunUntil(() => m.cay[Cell].trangThai == 2, 2f), "sown");
        Assert.Equal(0, p.ServerCountItem("Hạt Giống Củ Cải Trắng"));
        Tool("Tuoi", id, Cell);
        Assert.True(GameHost.RunUntil(() => m.cay[Cell].tuoi, 2f), "watered");

        Tool("Bon", id, Cell);
        Assert.True(Shown("Đã dùng 1 Phân Bón"), string.Join("|", Notices()));
        Tool("Bon", id, Cell);
        // With no Phân Bón left, the five diamonds in the row pay for this one, leaving 0.
        Assert.True(Shown("Không có Phân Bón, đã dùng 5 kim cương để bón."), string.Join("|", Notices()));
        Assert.Equal(0, p.diamonds.Value);
        Tool("Thu", id, Cell);
        Assert.True(GameHost.RunUntil(() => m.cay[Cell].trangThai == 1, 2f), "harvested");
        Assert.True(p.ServerCountItem("Củ Cải Trắng") >= 3, "yield " + p.ServerCountItem("Củ Cải Trắng"));
        // Cell indexes are per plot, so the same index lands on the neighbour's ground, leaving
        // this plot's crop alone.
        Tool("BoO", ke, Cell);                                              // the same cell of the plot next door, not mine: mine stays
        // A fixed wait, since a refused clear changes nothing that could be waited for.
        GameHost.Frame(3);
        Assert.True(m.cay.ContainsKey(Cell));
        Tool("BoO", id, Cell);
        Assert.True(GameHost.RunUntil(() => !m.cay.ContainsKey(Cell), 2f), "cleared");
    }

    // Two sown cells (two pieces open), quick-watered and fertilised until ripe.
    DatKyNiemManh TwoRipeCells(PlayerStats a, int id)
    {
        StandOn(a, id, Cell);
        Tool("MoMieng", id, Cell + 5, Cell + 5);
        var m = DatKyNiemServer.ManhCua(a.accountUsername);
        Tool("Cuoc", id, Cell, Cell + 1);
        Assert.True(GameHost.RunUntil(() => m.cay.Count == 2, 2f), "hoed");
        Tool("Cuoc", id, Cell + 2);
        // With two pieces open the cell limit is reached, so a third is refused.
        Assert.True(Shown("Đã đủ 2 ô trồng!"), string.Join("|", Notices()));
        Pick("Hạt Giống Củ Cải Trắng");
        Press("GieoNhanh");
        Assert.True(Shown("Đã gieo 2 ô Hạt Giống Củ Cải Trắng."), string.Join("|", Notices()));
        // Five seeds in the bag, two sown: 5 − 2 = 3 left.
        Assert.Equal(3, a.ServerCountItem("Hạt Giống Củ Cải Trắng"));
        Press("TuoiNhanh");
        Assert.True(Shown("Đã tưới 2 cây."), string.Join("|", Notices()));
        // Two rounds on both cells use the four Phân Bón in the bag: 2 × 2 = 4.
        for (int i = 0; i < 2; i++) Tool("Bon", id, Cell, Cell + 1);
        Assert.True(GameHost.RunUntil(() => DatKyNiemManh.CayChin(m.cay[Cell]) && DatKyNiemManh.CayChin(m.cay[Cell + 1]), 2f), "ripe");
        return m;
    }

    [Fact]
    public void QuickSowWaterThenAStrangerStealsAndAHelperQuickHarvests()
    {
        var a = Owner(out int id, row: "level = 50, coins = 200000000" + Bag(("Hạt Giống Củ Cải Trắng", 5), ("Phân Bón", 4)));
        var m = TwoRipeCells(a, id);

        var b = game.Login(newClient: true);
        Use(b);
        StandOn(b, id, Cell);
        Press("ThuNhanh");
        // Quick harvest only works on your own plot, even for a ripe crop.
        Assert.True(Shown("Thu nhanh chỉ dùng trên đất của bạn"), string.Join("|", Notices()));
        Tool("Tuoi", id, Cell);
        Assert.True(Shown("Chỉ chủ đất và người được chủ cho phép mới tưới được!"), string.Join("|", Notices()));
        Tool("Thu", id, Cell);
        // The theft works where watering did not, and it costs the thief 20 crime points.
        Assert.True(Shown($"Bạn vừa thu trộm trên đất của {a.playerName.Value}! +20 điểm tội ác."), string.Join("|", Notices()));
        Assert.True(Shown($"{b.playerName.Value} vừa thu trộm Củ Cải Trắng trên Đất Kỷ Niệm của bạn!"), string.Join("|", Notices()));
        Assert.Equal(20, b.crimePoints.Value);
        Assert.True(b.ServerCountItem("Củ Cải Trắng") >= 2);
        Assert.Contains(m.nhatKy, l => l.Contains(b.playerName.Value + " thu trộm Củ Cải Trắng"));

        Use(a);
        Type("OTen", b.playerName.Value);
        Press("ChoPhep");
        Assert.True(Shown($"{b.playerName.Value} giờ được thu hoạch và tưới trên đất của bạn."), string.Join("|", Notices()));
        Use(b);
        int truoc = b.ServerCountItem("Củ Cải Trắng");
        Press("ThuNhanh");
        Assert.True(Shown("Đã thu 1 ô, được"), string.Join("|", Notices()));
        Assert.True(b.ServerCountItem("Củ Cải Trắng") >= truoc + 2);
        // A harvest by a helper the owner allowed adds no crime points; the count stays at the 20
        // from the theft.
        Assert.Equal(20, b.crimePoints.Value);

        Use(a);
        Press("ThuHoi");
        Assert.True(GameHost.RunUntil(() => !m.choPhep.Contains(b.playerName.Value), 2f), "revoked");
    }

    [Fact]
    public void PlaceADecorationFromTeencodeStorageThenRemoveItBackToStorage()
    {
        var p = Owner(out int id);
        Assert.True(GameHost.RunUntil(() => TeencodeServer.DaNap, 5f), "Teencode storage loaded");
        // Puts one chair (do_id 1) into the account's decoration storage.
        Assert.True(TeencodeServer.KhoDoi(p.accountUsername, 1, 1));   // one chair bought in the Teencode shop
        StandOn(p, id, Cell);
        var m = DatKyNiemServer.ManhCua(p.accountUsername);

        Type("ODo", "1");
        Tool("DatDo", id, Cell);
        Assert.True(GameHost.RunUntil(() => m.doVat.Count == 1, 2f), "placed");
        Assert.True(GameHost.RunUntil(() => PlayerStats.TcKhoIds.Length == 0, 2f), "storage sent");
        // COALESCE makes an empty storage count as 0 rather than null.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COALESCE(SUM(so),0) FROM tc_kho WHERE tk = @u", p.accountUsername) == 0, 5f), "storage saved");
        Tool("Cuoc", id, Cell);
        // A cell with a decoration on it cannot be hoed.
        Assert.True(Shown("Ô này đang có vật cản hoặc đồ trang trí!"), string.Join("|", Notices()));
        Tool("DatDo", id, Cell + 1);
        Assert.True(Shown("Bạn không còn Ghế Gỗ trong kho trang trí!"), string.Join("|", Notices()));

        Tool("GoDo", id, Cell);
        Assert.True(GameHost.RunUntil(() => m.doVat.Count == 0 && PlayerStats.TcKhoIds.Length == 1 && PlayerStats.TcKhoSo[0] == 1, 2f), "back in storage");
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT so FROM tc_kho WHERE tk = @u AND do_id = 1", p.accountUsername) == 1, 5f), "storage saved");
    }

    [Fact]
    public void ReleaseAChickenFillTheTroughPetItAndCollectItsDailyProducts()
    {
        var p = Owner(out int id, row: "level = 50, coins = 200000000" + Bag(("Gà Trắng", 1), ("Thức ăn gia súc", 3)));
        var m = DatKyNiemServer.ManhCua(p.accountUsername);
        StandOn(p, id, Cell);
        Pick("Gà Trắng");
        Press("ThaThu");
        // The server refuses the second release; the client has not yet removed the chicken from
        // the bag.
        Press("ThaThu");                        // again, before the bag shows the chicken gone
        Assert.True(Shown("Đã thả Gà Trắng lên đất của bạn!"), string.Join("|", Notices()));
        Assert.True(Shown("Bạn không có Gà Trắng trong ba lô!"), string.Join("|", Notices()));
        Assert.Single(m.vat);
        Assert.Equal(0, p.ServerCountItem("Gà Trắng"));
        Type("OChoAn", "3");
        Press("ChoAn");
        Assert.True(Shown("Đã bỏ 3 Thức ăn gia súc vào máng. Máng còn 2 phần."), string.Join("|", Notices()));
        Assert.Equal(0, p.ServerCountItem("Thức ăn gia súc"));

        var ga = m.vat[0];
        var tm = global::TimeManager.Instance;
        // Three frames let the new day's changes reach the chicken before it is checked.
        void Day() { tm.AdminAdvanceToNextDay(); GameHost.Frame(3); }
        void TapTheChicken()                    // where its picture is now, on the client
        {
            VatNuoiNheHinh hinh = null;
            Assert.True(GameHost.RunUntil(() => (hinh = VatNuoiNheHinh.TatCa.FirstOrDefault(h => h != null && h.idManh == id && h.idVat == ga.id)) != null, 2f), "the chicken shown");
            Tap(hinh.transform.position);
        }
        TapTheChicken();
        Assert.True(GameHost.RunUntil(() => ga.vuotVe, 2f), "petted");
        Day();                                  // grown up, fed from the trough
        Assert.True(ga.lon && ga.an && !ga.vuotVe && !ga.coSanPham);
        TapTheChicken();
        Assert.True(GameHost.RunUntil(() => ga.vuotVe, 2f), "petted");
        Day();                                  // fed and petted: a good egg
        Assert.True(ga.coSanPham && !ga.cui);
        TapTheChicken();
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem("Trứng Gà") == 1, 2f), "egg");
        Day();                                  // not petted: a poor egg, its last: the chicken leaves its meat
        Assert.True(ga.coSanPham && ga.cui);
        TapTheChicken();
        Assert.True(Shown("Gà Trắng đã hết tuổi thọ."), string.Join("|", Notices()));
        Assert.Equal(1, p.ServerCountItem("Trứng Gà Lép"));
        Assert.Equal(1, p.ServerCountItem("Thịt Gà"));
        Assert.Empty(m.vat);
    }

    [Fact]
    public void APartnerDecoratesTheTổẤmAndTheBreakUpReturnsTheDecoration()
    {
        // a and b are a couple of 40 days (the thread as Kết Duyên saves it), read at their login.
        string ua = "t" + TestGame.NewId(), ub = "t" + TestGame.NewId(), hn = KetDuyenConfig.HomNay();
        TestGame.Sql($"INSERT INTO ket_duyen (tk_a, tk_b, ten_a, ten_b, loai, ngay_ket, ngay_ben_nhau, ngay_vao_a, ngay_vao_b, ngay_tinh, trang_thai) " +
                     $"VALUES ('{ua}', '{ub}', 'Tn{ua.Substring(1)}', 'Tn{ub.Substring(1)}', 1, NOW(), 40, '{hn}', '{hn}', '{hn}', 1)");
        // Logging in as ua means the couple row above applies to this owner.
        var a = Owner(out int id, user: ua);
        StandOn(a, id, Cell);
        var b = game.Login(user: ub, newClient: true);
        Use(b);
        Assert.True(GameHost.RunUntil(() => TeencodeServer.DaNap, 5f), "Teencode storage loaded");
        Assert.True(TeencodeServer.KhoDoi(ub, 1, 1));

        b.CmdKdDichChuyen();                     // to the partner, standing in her plot
        Assert.True(GameHost.RunUntil(() => b.gameObject.scene.name == "DatKyNiem", 3f), "went to the partner: " + string.Join("|", Notices()));
        Type("ODo", "1");
        Tool("DatDo", id, Cell + 1);
        var m = DatKyNiemServer.ManhCua(ua);
        Assert.True(GameHost.RunUntil(() => m.doVat.Count == 1, 2f), "placed: " + string.Join("|", Notices()));
        Assert.Equal(0, TeencodeServer.KhoSo(ub, 1));
        // to_am_do records who placed the chair, so the break-up can return it to b.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM to_am_do WHERE manh = {id} AND tk = @u", ub) == 1, 5f), "who placed it, saved");

        Use(a);
        a.CmdKdChiaTay(0);                       // both agree to part: the chair goes back to b's storage
        Use(b);
        b.CmdKdChiaTay(3);
        Assert.True(GameHost.RunUntil(() => m.doVat.Count == 0 && TeencodeServer.KhoSo(ub, 1) == 1, 2f), "returned: " + string.Join("|", Notices()));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM to_am_do WHERE manh = {id}") == 0, 5f), "to_am_do cleared");
    }

    [Fact]
    public void LoggingInAgainUpdatesTheOwnersLastSeenInTheNextBatchSave()
    {
        var p = Owner(out int id, newClient: true);
        string user = p.accountUsername;
        var m = DatKyNiemServer.ManhCua(user);
        // Both the memory copy and the row are set to 1, so a later login shows as a larger value
        // in each.
        m.lanCuoi = 1;                                   // last seen long ago
        TestGame.Sql("UPDATE dat_manh SET lan_cuoi = 1 WHERE chu_tk = @u", user);
        // Disconnecting the client is what logging out means here.
        FishNet.InstanceFinder.ClientManager.StopConnection(p.Owner);
        GameHost.Frame(10);

        // Taken before the login, so the last-seen time that login sets must be at or after it.
        long truoc = (long)DatKyNiemConfig.GioUnix();
        var back = game.Login(newClient: true, user: user);
        Assert.True(m.lanCuoi >= truoc, "last seen " + m.lanCuoi);
        // Up to 60 s, because the row only changes when the batch save comes round.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT lan_cuoi FROM dat_manh WHERE chu_tk = @u", user) >= truoc, 60f), "saved in the batch");
        Use(back);
        Assert.Equal(id, Overview(back).manhCuaToi);
    }
    // Changed plots are saved when the server quits (before the 20 s batch comes round), and the next server loads every sold plot when
    // its first player logs in: the program started again, a dedicated host whose bot logs in.
    [Fact]
    public void APlotChangedJustBeforeQuitIsSavedAndTheNextServerLoadsEveryPlot()
    {
        var p = Owner(out int id);
        // HEX turns the blob into text that can be compared.
        string Blob() => TestGame.Text("SELECT HEX(du_lieu) FROM dat_manh WHERE manh_id = " + id);
        string truoc = Blob();
        StandOn(p, id, Cell);
        Type("OLop", "1");
        Type("OGach", "1");
        Tool("Xay", id, Cell - 1);
        Assert.True(GameHost.RunUntil(() => DatKyNiemServer.ManhCua(p.accountUsername).Gach(1, Cell - 1) == 1, 2f), "laid");
        // Quitting must write the change before the batch does, so the blob differs from the one
        // read before the brick was laid.
        Application.Quit();
        Assert.True(GameHost.RunUntil(() => Blob() != truoc, 5f), "saved on quit");

        // Only rows with an owner count as sold, and the next server must report loading exactly
        // that many.
        long ban = TestGame.Scalar("SELECT COUNT(*) FROM dat_manh WHERE chu_tk <> ''");
        // Blocks until the new server prints its plot-loading line.
        string console = LoginTests.RunServer($"-dbconn \"{TestGame.Db}\" -bot -bottk bot{TestGame.NewId()} -botmk {TestGame.Pass}", "mảnh đã bán.");
        Assert.Contains($"[Đất Kỷ Niệm] Đã nạp {ban} mảnh đã bán.", console);
    }

    // A player who logs out stops being sent the plots they watched.
    [Fact]
    public void LoggingOutDropsThePlayerFromThePlotsWatchers()
    {
        var p = Owner(out int id, newClient: true);
        StandOn(p, id, Cell);
        // The watchers map is private and static, so it is read through reflection.
        var nguoiXem = (System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<PlayerStats>>)typeof(DatKyNiemServer)
            .GetField("nguoiXem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        Assert.True(GameHost.RunUntil(() => nguoiXem.TryGetValue(id, out var s) && s.Contains(p), 2f), "watching");
        FishNet.InstanceFinder.ClientManager.StopConnection(p.Owner);
        // Every watcher set is checked, so the player must be gone from all the plots he watched,
        // not just this one.
        Assert.True(GameHost.RunUntil(() => !nguoiXem.Values.Any(s => s.Contains(p)), 2f), "dropped");
    }
}
