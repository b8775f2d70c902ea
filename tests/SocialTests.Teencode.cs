// The Teencode board's jobs from its screen (TeencodeUI), opened from Bạn Bè ▸ Teencode: each control is found by its name on the
// board and pressed or typed in; what comes back is read on the board, in the notices and in the tc_* rows.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class SocialTests
{
    // One process holds every client: the screens' own player (PlayerStats.Instance) follows the acting one.
    static void Use(PlayerStats p) { TestGame.Act(p); PlayerStats.Instance = p; }

    // A level-10 player past the newcomers' tutorial (which closes every open panel as it starts).
    PlayerStats Member(string row = null, bool newClient = false) => game.Login(row: "level = 10, huong_dan = 1000" + (row == null ? "" : ", " + row), newClient: newClient);

    // Bạn Bè (the HUD's friends button) ▸ Teencode, pressed by `p` once the board has loaded.
    static void OpenBoard(PlayerStats p)
    {
        Use(p);
        Assert.True(GameHost.RunUntil(() => TeencodeServer.DaNap), "the board has loaded");
        if (!SocialUIManager.Instance.socialPanel.activeSelf) GameObject.Find("HudSocialBtn").GetComponent<Button>().onClick.Invoke();
        GameObject.Find("NutTeencode").GetComponent<Button>().onClick.Invoke();
    }

    // A control of the board by its path of names ("Bai12/Tim"), the newest drawn; null while it is not on the board.
    static Transform Tc(string path)
    {
        Transform t = GameObject.Find("[TeencodeUI]")?.transform;
        foreach (string ten in path.Split('/'))
            t = t == null ? null : t.GetComponentsInChildren<Transform>().LastOrDefault(c => c.name == ten);
        return t;
    }
    static Transform Wait(string path) { Transform t = null; Assert.True(GameHost.RunUntil(() => (t = Tc(path)) != null), path); return t; }
    static void Press(string path) => Wait(path).GetComponent<Button>().onClick.Invoke();
    static void Type(string path, string text) => Wait(path).GetComponent<TMP_InputField>().text = text;
    static string Shows(string path) => Tc(path) == null ? "" : string.Join(" ", Tc(path).GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
    static bool Showing(string path, string part) => GameHost.RunUntil(() => Shows(path).Contains(part));

    // Viết bài: the kind (0 post, 1 riddle), the icons picked from the palette, a riddle's answer, then Đăng.
    static void Write(byte kind, byte[] icons, string answer = "")
    {
        Press("The5");
        Press("Loai" + kind);
        foreach (byte i in icons) Press("Chon" + i);
        if (kind == 1) Type("ODapAn", answer);
        Press("Dang");
    }
    // A post written by `p`; returns its id once saved.
    static long Post(PlayerStats p, byte kind, byte[] icons, string answer = "")
    {
        long before = TestGame.Scalar("SELECT COALESCE(MAX(id), 0) FROM tc_bai WHERE tk = @u", p.accountUsername), id = 0;
        Write(kind, icons, answer);
        Assert.True(GameHost.RunUntil(() => (id = TestGame.Scalar("SELECT COALESCE(MAX(id), 0) FROM tc_bai WHERE tk = @u", p.accountUsername)) > before), "post saved");
        return id;
    }

    [Fact]
    public void TeencodeBoardPostLikeRepostExchangeBoostAndDelete()
    {
        var a = Member("diamonds = 20, coins = 600000");
        var b = Member(newClient: true);
        // Bạn Bè ▸ Teencode: the wallet; a post in three icons lands on top of the Mới feed; a second within 30 s is refused.
        OpenBoard(a);
        Assert.True(Showing("Vi", "Ruby: <b>0</b>"), Shows("Vi"));
        long id = Post(a, 0, new byte[] { 3, 7, 9 });
        Assert.NotNull(Wait($"Bai{id}/Icon/Icon9"));
        Write(0, new byte[] { 1 });
        Assert.True(GameHost.RunUntil(() => Said("giây nữa mới đăng tiếp được!")));

        // b likes it (a earns a Ruby) and reposts it: b's own profile holds the repost naming a.
        OpenBoard(b);
        Press($"Bai{id}/Tim");
        Assert.True(Showing($"Bai{id}/Tim", "Đã thích 1"), Shows($"Bai{id}/Tim"));
        Assert.True(GameHost.RunUntil(() => a.rubyTc.Value == 1));
        Press($"Bai{id}/DangLai");
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM tc_bai WHERE goc = {id}") == 1), "repost saved");
        Press("The9");
        Assert.True(Showing("DanhSach", "đăng lại bài của " + a.playerName.Value), Shows("DanhSach"));

        // a: coins → Ruby up to the day's 50 (500,000 coins), then refused; 10 KC → 30 Ruby; boosting takes 30; deleting marks the post gone.
        OpenBoard(a);
        Press("The6");
        Type("OSoDoi", "60");
        Press("DoiXu");
        Assert.True(GameHost.RunUntil(() => Said("Đã đổi 500,000 xu lấy 50 Ruby.")));
        Assert.Equal(100000, a.coins.Value);
        Type("OSoDoi", "10");
        Press("DoiXu");
        Assert.True(GameHost.RunUntil(() => Said("Hôm nay đã đổi đủ Ruby từ xu")));
        Type("OSoDoi", "10");
        Press("DoiKc");
        Assert.True(Showing("Vi", "Ruby: <b>81</b>"), Shows("Vi"));
        Assert.Equal(10, a.diamonds.Value);
        Press("The0");
        Press($"Bai{id}/Day");
        Assert.True(Showing($"Bai{id}/MoTa", "đang được đẩy"), Shows($"Bai{id}/MoTa"));
        Assert.True(Showing("Vi", "Ruby: <b>51</b>"), Shows("Vi"));
        Press($"Bai{id}/Xoa");
        Assert.True(Showing($"Bai{id}/MoTa", "đã ẩn"), Shows($"Bai{id}/MoTa"));
    }

    [Fact]
    public void TeencodeBoardRiddleGuessCommentProfileFollowAndReport()
    {
        var a = Member();
        var b = Member(newClient: true);
        OpenBoard(a);
        long id = Post(a, 1, new byte[] { 4, 2 }, "Con Gà");

        // b on the Câu đố tab: a wrong guess, then the right one (accents and case don't count): b earns 2 Ruby, a 1.
        OpenBoard(b);
        Press("The3");
        Type($"Bai{id}/ODoan", "con vit");
        Press($"Bai{id}/Doan");
        Assert.True(Showing($"Bai{id}/MoTa", "còn 4 lượt đoán"), Shows($"Bai{id}/MoTa"));
        Type($"Bai{id}/ODoan", "CON GA");
        Press($"Bai{id}/Doan");
        Assert.True(Showing($"Bai{id}/MoTa", b.playerName.Value + " đã giải: Con Gà"), Shows($"Bai{id}/MoTa"));
        Assert.True(GameHost.RunUntil(() => b.rubyTc.Value == 2 && a.rubyTc.Value == 1));

        // A comment in icons comes back in the post's thread.
        Press($"Bai{id}/BinhLuan");
        Press("Chon7");
        Press("Gui");
        Assert.True(Showing("DanhSachBinhLuan", b.playerName.Value), Shows("DanhSachBinhLuan"));
        Assert.NotNull(Tc("DanhSachBinhLuan/Icon7"));
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM tc_binhluan WHERE bai_id = {id}"));

        // a's profile from the post's name; following shows on it.
        Press("QuayLai");
        Press($"Bai{id}/Ten");
        Assert.True(Showing("HoSo", "· 1 bài"), Shows("HoSo"));
        Press("TheoDoi");
        Assert.True(Showing("HoSo", "· 1 người theo dõi"), Shows("HoSo"));
        Assert.Contains("Bỏ theo dõi", Shows("TheoDoi"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM tc_theodoi WHERE tk = @u", b.accountUsername) == 1));

        // A report counts once per player.
        Press($"Bai{id}/BaoCao");
        Press($"Bai{id}/BaoCao");
        Assert.True(GameHost.RunUntil(() => Said("Bạn đã báo cáo bài này rồi.")));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM tc_baocao WHERE bai_id = {id}") == 1));
    }

    [Fact]
    public void TeencodeBoardShopStorageAndProfileThemes()
    {
        var a = Member("diamonds = 100");
        OpenBoard(a);
        Press("The6");
        // The chair at a price that rises with the server's sales; no Ruby, no sale; after 100 KC → 300 Ruby it lands in storage.
        Assert.True(Showing("Shop1", "Ghế Gỗ"), Shows("Shop1"));
        int gia = int.Parse(Regex.Match(Shows("Shop1"), @"(\d+) Ruby").Groups[1].Value);
        Press("Shop1/Mua");
        Assert.True(GameHost.RunUntil(() => Said($"Không đủ Ruby! Cần {gia} Ruby.")));
        Type("OSoDoi", "100");
        Press("DoiKc");
        Assert.True(Showing("Vi", "Ruby: <b>300</b>"), Shows("Vi"));
        Press("Shop1/Mua");
        Assert.True(Showing("Kho", "Ghế Gỗ ×1"), Shows("Kho"));
        Assert.True(Showing("Vi", $"Ruby: <b>{300 - gia}</b>"), Shows("Vi"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT so FROM tc_kho WHERE tk = @u AND do_id = 1", a.accountUsername) == 1));

        // A cover bought is worn at once; taken off, it stays owned.
        Press("GiaoDien1/Chon");
        Assert.True(Showing("GiaoDien1", "đang dùng"), Shows("GiaoDien1"));
        Assert.True(Showing("Vi", $"Ruby: <b>{300 - gia - 150}</b>"), Shows("Vi"));
        Press("GiaoDien1/Chon");
        Assert.True(Showing("GiaoDien1", "đã có"), Shows("GiaoDien1"));
        Assert.True(GameHost.RunUntil(() => TestGame.Text("SELECT CONCAT(da_co, '/', bia) FROM tc_giao_dien WHERE tk = @u", a.accountUsername) == "1/0"));
    }

    [Fact]
    public void TeencodeBoardRiddleDuelAndWeeklyRanking()
    {
        // The duel draws five solved riddles: five players post one each, a solves them on the Câu đố tab.
        var a = Member();
        for (int i = 0; i < 5; i++)
        {
            var poster = Member(newClient: true);
            OpenBoard(poster);
            long id = Post(poster, 1, Guid.NewGuid().ToByteArray().Take(6).ToArray(), "dap an " + i);
            OpenBoard(a);
            Press("The3");
            Type($"Bai{id}/ODoan", "dap an " + i);
            Press($"Bai{id}/Doan");
            Assert.True(Showing($"Bai{id}/MoTa", "đã giải"), Shows($"Bai{id}/MoTa"));
        }
        var b = Member(newClient: true);

        // a queues and leaves the queue; then both queue: a answers each question shown (its answer read from the riddle's row).
        OpenBoard(a);
        Press("The7");
        Press("PkVao");
        Assert.True(Showing("TrangThaiPk", "Đang chờ đối thủ"), Shows("TrangThaiPk"));
        Press("PkRoi");
        Assert.True(Showing("TrangThaiPk", "PK câu đố:"), Shows("TrangThaiPk"));
        Press("PkVao");
        OpenBoard(b);
        Press("The7");
        Press("PkVao");
        Use(a);
        for (int q = 0; q < 5; q++)
        {
            Assert.True(GameHost.RunUntil(() => Shows("TrangThaiPk").Contains($"câu {q + 1}/5") && !Shows("TrangThaiPk").Contains("\n")), "question " + q + ": " + Shows("TrangThaiPk"));
            byte[] icon = Tc("CauPk").Cast<Transform>().Select(c => byte.Parse(c.name.Substring(4))).ToArray();
            Type("OTraLoi", TestGame.Text($"SELECT dap_an FROM tc_bai WHERE HEX(icon) = '{Convert.ToHexString(icon)}' LIMIT 1"));
            Press("TraLoi");
        }
        Assert.True(Showing("TrangThaiPk", "Kết thúc"), Shows("TrangThaiPk"));
        Assert.True(GameHost.RunUntil(() => a.rubyTc.Value == 10 + 5));   // 5 riddles solved (2 each), then the win
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT diem FROM tc_pk WHERE tk = @u", a.accountUsername) == 3));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT thua FROM tc_pk WHERE tk = @u", b.accountUsername) == 1));

        // The week's ranking, best first.
        long tuan = TestGame.Scalar("SELECT tuan FROM tc_pk WHERE tk = @u", a.accountUsername);
        Press("XemBxh");
        Assert.True(Showing("Bxh/Hang0", $"· {TestGame.Scalar($"SELECT MAX(diem) FROM tc_pk WHERE tuan = {tuan}")} điểm"), Shows("Bxh"));
    }

    [Fact]
    public void TeencodeBoardAdminHidesAPostAndBansThePoster()
    {
        var a = Member();
        var admin = Member("is_admin = 1", newClient: true);
        OpenBoard(a);
        long id = Post(a, 0, new byte[] { 9, 9 });
        // A player's board has no admin controls: no reports tab, no hide on the post.
        Assert.NotNull(Wait($"Bai{id}/Tim"));
        Assert.Null(Tc($"Bai{id}/An"));
        Assert.Null(Tc("The8"));

        // The admin hides the post from its row (a's profile counts no post), then bans a from a's profile for 3 days.
        OpenBoard(admin);
        Assert.NotNull(Wait("The8"));
        Press($"Bai{id}/An");
        Assert.True(Showing($"Bai{id}/MoTa", "đã ẩn"), Shows($"Bai{id}/MoTa"));
        Press($"Bai{id}/Ten");
        Assert.True(Showing("HoSo", "· 0 bài"), Shows("HoSo"));
        Type("ONgayCam", "3");
        Press("Cam");
        Assert.True(GameHost.RunUntil(() => Said($"[Admin] Đã cấm {a.playerName.Value} đăng bài 3 ngày.")));

        // a's wallet says so, and a post is refused.
        OpenBoard(a);
        Assert.True(Showing("Vi", "Bạn đang bị cấm đăng bài"), Shows("Vi"));
        Write(0, new byte[] { 1 });
        Assert.True(GameHost.RunUntil(() => Said("Bạn đang bị cấm đăng bài!")));
    }
}
