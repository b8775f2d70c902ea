// The social panels reached from their HUD buttons: the friends panel (requests, the list, private messages), the couple's own
// Kết Duyên panel; and a bug report deleted from its detail view.
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class SocialTests
{
    /// <summary>
    /// The HUD button is looked up by its object name, so a renamed button fails here with a null
    /// reference.
    /// </summary>
    static Button Hud(string name) => GameObject.Find(name).GetComponent<Button>();

    [Fact]
    public void FriendsThroughTheHudPanel()
    {
        var a = Online();
        var b = Online(newClient: true);
        string na = a.playerName.Value, nb = b.playerName.Value;
        var ui = SocialUIManager.Instance;
        // This is the online marker that the friends and chat lists put in front of a name.
        const string online = "<color=#7CFF9A>●</color> ";
        // p's screen: the HUD button (re)opens the panel for p; the name goes in the field and a button is pressed.
        void Mo(PlayerStats p) { TestGame.Act(p); PlayerStats.Instance = p; if (ui.socialPanel.activeSelf) Hud("HudSocialBtn").onClick.Invoke(); Hud("HudSocialBtn").onClick.Invoke(); }
        // The panel's buttons read the player name from inputTen, so it is filled before each
        // press.
        void Bam(Button nut, string ten) { ui.inputTen.text = ten; nut.onClick.Invoke(); }

        Mo(a);
        Assert.True(ui.socialPanel.activeSelf);
        // A fresh id makes sure no player has this name.
        Bam(ui.btnKetBan, "KhongCoAi" + TestGame.NewId());
        Assert.True(GameHost.RunUntil(() => Said("không tồn tại")), "no such player");
        Bam(ui.btnKetBan, nb);
        Assert.True(GameHost.RunUntil(() => b.GetComponent<PlayerFriendManager>().pendingList.Contains(na)), "request sent");

        // b's panel shows the request; he accepts it and sees a online.
        Mo(b);
        Assert.Equal(na, ui.pendingText.text);
        Bam(ui.btnDongY, na);
        // The requester a is stored as player1_name, and status 1 marks an accepted friendship.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM friendships WHERE status = 1 AND player1_name = '{na}'") == 1), "friends");
        // The panel is reopened so the list is drawn again with the new friend. Each name ends
        // with a newline.
        Mo(b);
        Assert.True(GameHost.RunUntil(() => ui.friendsText.text == online + na + "\n"), ui.friendsText.text);

        // A private message; at the next opening the people he talked with are listed, a online.
        ui.inputTinNhan.text = "chao ban";
        // The message comes from inputTinNhan and the recipient from the name field.
        Bam(ui.btnNhanRieng, na);
        // The last entry of a's chat with b must be this message.
        Assert.True(GameHost.RunUntil(() => a.GetComponent<PlayerFriendManager>().privateChats.TryGetValue(nb, out var tin) && tin[tin.Count - 1].message == "chao ban"), "whispered");
        Mo(b);
        Assert.True(GameHost.RunUntil(() => ui.chatText.text.Contains(online + na + "\n")), ui.chatText.text);

        Bam(ui.btnHuyBan, na);
        // The count has no status filter, so the row must be gone entirely.
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar($"SELECT COUNT(*) FROM friendships WHERE player1_name = '{na}'") == 0), "removed");
        Assert.DoesNotContain(nb, a.GetComponent<PlayerFriendManager>().friendsList);
    }

    [Fact]
    public void CouplesPanelFromItsHudButton()
    {
        game.Login();
        Hud("NutKetDuyen").onClick.Invoke();
        // The panel is read from its static field; tt stays null until the server answers.
        var ui = (KetDuyenUI)Static(typeof(KetDuyenUI), "may");
        Assert.True(F<GameObject>(ui, "bang").activeSelf);
        Assert.True(GameHost.RunUntil(() => F<KdThongTin>(ui, "tt") != null), "the server's answer");
        Assert.Contains("Bạn chưa kết duyên với ai.", Texts(ui));
    }

    [Fact]
    public void BugReportDeletedFromItsDetailOnceAnswered()
    {
        var a = game.Login();
        // The first report is answered (status 1, with a reply). The second takes the column
        // defaults.
        TestGame.Sql("INSERT INTO bug_reports (username, char_name, title, content, status, admin_reply) VALUES (@u, 'x', 'Da xong', 'c', 1, 'Da sua')", a.accountUsername);
        TestGame.Sql("INSERT INTO bug_reports (username, char_name, title, content) VALUES (@u, 'x', 'Dang cho', 'c')", a.accountUsername);
        long daTraLoi = TestGame.Scalar("SELECT id FROM bug_reports WHERE username = @u AND status = 1", a.accountUsername);
        // This relies on a new report defaulting to status 0.
        long dangCho = TestGame.Scalar("SELECT id FROM bug_reports WHERE username = @u AND status = 0", a.accountUsername);
        var ui = BugReportUI.Instance;
        var list = F<Transform>(ui, "listContainer");
        void XoaTuChiTiet(long id)
        {
            // The list fills in after the server replies. Each row is named ReportItem_ followed
            // by its id.
            Assert.True(GameHost.RunUntil(() => list.Find("ReportItem_" + id) != null), "listed");
            list.Find("ReportItem_" + id).GetComponentInChildren<Button>().onClick.Invoke();
            F<Button>(ui, "detailDeleteBtn").onClick.Invoke();
        }
        Hud("NutBaoLoi").onClick.Invoke();
        F<Button>(ui, "tabListBtn").onClick.Invoke();

        // A report still waiting for the admin stays; the answered one goes, and the list is drawn again without it.
        XoaTuChiTiet(dangCho);
        Assert.True(GameHost.RunUntil(() => F<TMPro.TextMeshProUGUI>(ui, "submitFeedbackText").text.Contains("Chỉ xoá được báo cáo ADMIN ĐÃ TRẢ LỜI")), "refused");
        XoaTuChiTiet(daTraLoi);
        Assert.True(GameHost.RunUntil(() => list.Find("ReportItem_" + daTraLoi) == null && list.Find("ReportItem_" + dangCho) != null), "list drawn again");
        Assert.Equal(0, TestGame.Scalar($"SELECT COUNT(*) FROM bug_reports WHERE id = {daTraLoi}"));
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM bug_reports WHERE id = {dangCho}"));
    }
}
