// The festivals' items: the teleport ticket used from the bag and a flower bouquet given; the crab's top prize mailed to a player who left
// before the end, and the festivals' admin panels opened from the admin toolkit's "Boss & Sự kiện" tab.
using System.Linq;
using FishNet;
using UnityEngine;
using Xunit;

public partial class EventTests
{
    // The player's own bag on screen (PlayerStats.Instance follows the acting client): the slot holding `item` chosen, Use pressed.
    internal static void UseFromBag(PlayerStats p, string item)
    {
        TestGame.Act(p);
        PlayerStats.Instance = p;
        var inv = InventoryManager.Instance;
        // The bag may fill a few frames after login, so this waits up to 2 s before choosing a
        // slot. Without it, First below would throw.
        Assert.True(GameHost.RunUntil(() => inv.allBackpackSlots.Any(g => g.GetComponent<InventorySlot>().currentItem?.itemName == item), 2f), item + " in the bag");
        inv.ShowActionMenu(inv.allBackpackSlots.Select(g => g.GetComponent<InventorySlot>()).First(s => s.currentItem?.itemName == item));
        inv.btnUse.onClick.Invoke();
    }

    [Fact]
    public void TeleportTicketFromTheBagFliesToTheNextMapButNotWhileLeadingARabbit()
    {
        // With two tickets, one is left after the first flight. The refused use must keep that
        // one.
        var p = game.Login("is_admin = 1, " + Bag(("VE_dich_chuyen", 2), ("TT_banh_trung_thu", 2)));
        p.CmdTtAdmin(3, 0);
        Wait();
        p.CmdTtAdmin(1, 3);
        Notice("Đã BẬT sự kiện Trung Thu 3 ngày.");
        // The ticket's flight is measured from the first scene; the next map is "City".
        Assert.Equal(Scenes.First, p.gameObject.scene.name);
        UseFromBag(p, "VE_dich_chuyen");
        Assert.True(GameHost.RunUntil(() => p.gameObject.scene.name == "City"), p.gameObject.scene.name);
        Saved(p, "VE_dich_chuyen", 1);

        // Leading a rabbit, the player must walk: the ticket is kept.
        Wait();
        p.CmdTtAdmin(4, 3);
        Notice("Đã thả ");
        var rabbit = TrungThu.DanhSachHoang[0];
        Go(p, rabbit.map, rabbit.p);
        Wait();
        p.CmdTtDat(rabbit.id);
        Assert.True(GameHost.RunUntil(() => p.ttTho.Value != 0), "the rabbit led");
        // Without these frames, the second use would hit the throttle rather than the rabbit rule,
        // and the refusal notice checked below would not come.
        GameHost.Frame(70);   // the ticket's own throttle (2 s)
        UseFromBag(p, "VE_dich_chuyen");
        Notice("Đang dắt Thỏ Ngọc thì phải tự đi bộ — không dùng Vé Dịch Chuyển được.");
        Assert.Equal(rabbit.map, p.gameObject.scene.name);
        Saved(p, "VE_dich_chuyen", 1);
    }

    [Fact]
    public void FlowerBouquetIsGivenToTheGirlNearbyNotToABoy()
    {
        var admin = game.Login("is_admin = 1");
        admin.CmdHoaAdmin(3, 0, 0);
        Wait();
        admin.CmdHoaAdmin(1, 1, 3);
        Notice("Đã BẬT sự kiện Quốc Tế Phụ Nữ 8/3 3 ngày.");
        // A girl: a player registered as one (the female prefab's body).
        var girl = game.Login("gender = 1, " + Bag(), newClient: true);
        // The boy stands 1 unit from the girl and 11 from the admin. Both are near enough that
        // only gender can be the reason for the refusal.
        girl.transform.position = admin.transform.position + new Vector3(10f, 0f, 0f);
        var boy = game.Login(Bag(("BOHOA_hong", 2)), newClient: true);
        TestGame.Act(boy);
        boy.transform.position = girl.transform.position + new Vector3(1f, 0f, 0f);

        // The client's own server call (the guide's "tap a girl → Tặng quà" menu is not in the game). To a boy: refused.
        boy.CmdGiftItem(0, 1, admin.playerName.Value, "BOHOA_hong");
        Notice("Bó hoa chỉ tặng được cho bạn nữ thôi!");
        Saved(boy, "BOHOA_hong", 2);
        Wait();
        boy.CmdGiftItem(0, 1, girl.playerName.Value, "BOHOA_hong");
        Notice("Đã tặng BOHOA_hong cho " + girl.playerName.Value + "! Bạn nhận được ");
        Notice(boy.playerName.Value + " tặng bạn BOHOA_hong! Bạn nhận được ");
        Saved(boy, "BOHOA_hong", 1);
        // One bouquet given counts as one in the festival's total.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT tong_loc FROM su_kien WHERE ma = 'hoa'") == 1, 10), "the bouquets given");
    }

    [Fact]
    public void CuaKenhTopPrizeIsMailedToAContributorWhoLeftTheCityBeforeTheEnd()
    {
        var admin = SummonCrab();
        var gone = game.Login(Bag(("HE_kem_que", 5)), newClient: true);
        var stays = game.Login(Bag(("HE_kem_que", 5)), newClient: true);
        foreach (var p in new[] { gone, stays })
        {
            TestGame.Act(p);
            ToCity(p, CuaKenh.ViTri);
            Wait();
            p.CmdCkChoAn();
            RowIs("cuakenh", "loc", p, 2);
        }

        // One leaves from the City: the other stays where he is, in the City. (One process holds every client and Unity's active scene is
        // the process's: the host's own player, the admin, comes back to the hub last, so that the leaving client's own return to the hub
        // on its disconnect, NetworkConnectUI's LoadScene, stays its own as in its own process.)
        Go(admin, "City", CuaKenh.ViTri + new Vector2(3f, 0f));
        Go(admin, Scenes.First, Scenes.Arrival(Scenes.MapIndex(Scenes.First)));
        // Read before the disconnect, because the player object goes away and the mail is then
        // checked by username in the database.
        string user = gone.accountUsername;
        InstanceFinder.ClientManager.StopConnection(gone.Owner);
        Assert.True(GameHost.RunUntil(() => TestGame.Player(user) == null), "logged out");
        Wait();
        Assert.True(stays != null && stays.IsSpawned, "the other player still in the game");
        Assert.Equal("City", stays.gameObject.scene.name);
        Assert.True(Vector2.Distance(stays.transform.position, CuaKenh.ViTri) < 0.1f, stays.transform.position.ToString());

        EndCuaKenh(admin);
        // mail_data may be null for an account with no mail yet.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", user) ?? "").Contains("Quà Top · Cua Kềnh Say Nắng"), 5), "the offline player's mail");
    }

    // Each festival's admin panel opened from the toolkit ("adminchill" in the chat, then the "Boss & Sự kiện" tab's button): its state
    // asked at once, started, the end asked to be confirmed, then ended.
    [Fact]
    public void FestivalAdminPanelsFromTheToolkitStartAndEndTheirFestivals()
    {
        var admin = game.Login("is_admin = 1");
        PlayerStats.Instance = admin;
        var chat = ChatUIManager.Instance;
        chat.chatInputField.text = "adminchill";
        chat.sendBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => GameObject.Find("BangAdminToolkit") != null), "the toolkit");
        var toolkit = GameObject.Find("BangAdminToolkit");
        Press(toolkit, "The4");
        GameHost.Frame();
        foreach (var (nut, bang, ma) in new[] { ("B3", "BangAdminHoa", "hoa"), ("B4", "BangAdminGioTo", "gioto"), ("B5", "BangAdminTraoCo", "traoco"),
            ("B6", "BangAdminCuaKenh", "cuakenh"), ("B7", "BangAdminTrungThu", "trungthu"), ("B8", "BangAdminHalloween", "halloween"), ("B9", "BangAdminGiangSinh", "giangsinh") })
        {
            Press(toolkit, nut);
            var panel = GameObject.Find(bang);
            Assert.True(panel != null, bang);
            var status = panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).First(t => t.name == "TrangThai");
            // Opening a panel asks the server for its festival's state, so the status only shows
            // "đang TẮT" after the reply.
            Assert.True(GameHost.RunUntil(() => status.text.Contains("đang TẮT")), bang + ": " + status.text);

            Wait();
            Press(panel, "Bat");
            Assert.True(GameHost.RunUntil(() => status.text.Contains("Đã BẬT sự kiện")), bang + ": " + status.text);
            Assert.Equal(1, Running(ma));
            Wait();
            Press(panel, "KetThuc");   // the first press asks to confirm
            // Checked at once with no waiting: the confirm prompt appears on the first press, and
            // the festival is still running.
            Assert.StartsWith("Bấm lần nữa trong 5 giây để KẾT THÚC", status.text);
            Assert.Equal(1, Running(ma));
            Wait();
            // This second press must land within the 5 seconds the prompt gives, so the Wait
            // before it has to stay shorter than that.
            Press(panel, "KetThuc");
            Assert.True(GameHost.RunUntil(() => status.text.Contains("Đã KẾT THÚC")), bang + ": " + status.text);
            Assert.Equal(0, Running(ma));
            Wait();
        }
    }
    /// <summary>
    /// Inactive buttons are searched as well. A missing name makes First throw, which fails the
    /// test.
    /// </summary>
    static void Press(GameObject panel, string name) =>
        panel.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == name).onClick.Invoke();
}
