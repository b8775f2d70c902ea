// The yearly honour board from its HUD button: the rows (rank, name, score) of the tab shown at opening and of another tab, and last
// year's top-5 reward claimed in January, once, and refused in another month.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class QuestTests
{
    [Fact]
    public void YearlyHonourBoardFromItsHudButtonTabsAndClaim()
    {
        var p = game.Login(row: "coins = 0, diamonds = 0");
        // A year in 1000..8999, picked at random so rows from other runs are unlikely to share it.
        int nam = 1000 + new System.Random().Next(8000);   // a year of its own: nobody else played its spring or claimed the year before
        // 300 spring points in that year. This row is the whole spring tab checked below.
        TestGame.Sql($"INSERT INTO spring_event_points (username, points, last_year_participated) VALUES (@u, 300, {nam})", p.accountUsername);
        // Honour points enough to lead everyone so far (the honour tables are made on first use).
        DatabaseManager.Instance.GetYearlyTop10(nam);
        // 0 when nobody has honour points yet.
        long top = TestGame.Scalar("SELECT IFNULL(MAX(total_points), 0) FROM lifetime_honor_points");
        // The long is capped before the cast to int. At most int.MaxValue / 4 is added.
        DatabaseManager.Instance.AddLifetimeHonorPoints(p.accountUsername, (int)System.Math.Min(int.MaxValue / 4, top + 1000));
        Eventually(() => TestGame.Scalar("SELECT total_points FROM lifetime_honor_points WHERE username = @u", p.accountUsername) > top, "row written");
        // Arguments run day, month, year, hour, minute: 1 January of that year at 8:00.
        global::TimeManager.Instance.AdminSetTime(1, 1, nam, 8, 0);
        GameHost.Frame(2);
        var board = YearlyHonorUIManager.Instance;

        // Opened on its first tab (spring), its rows; the year's tab shows last year's top in January.
        string Rows() => string.Join("\n", board.noiDung.Cast<Transform>().Select(row => string.Join(" ", row.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text))));
        string name = p.playerName.Value;
        GameObject.Find("NutVinhDanh").GetComponent<Button>().onClick.Invoke();
        Assert.True(board.mainPanel.activeSelf);
        Eventually(() => Rows() == "#1 " + name + " 300 điểm", "spring rows");
        // Tab 4 is the year's tab. In January it shows the year before (nam - 1).
        board.tabButtons[4].onClick.Invoke();
        Eventually(() => board.displayedYear == nam - 1 && Rows().StartsWith("#1 " + name + " "), "year rows");

        // Top 1 of last year: the reward once, then refused.
        board.claimButton.onClick.Invoke();
        // Waits for both the notice and the first row's claimed flag.
        Eventually(() => Noticed("Chúc mừng bạn đã nhận thưởng Top 1 Talnetix Danh Cả Năm!") && board.yearlyTop[0].rewardClaimed, All);
        // Coins started at 0, so the top-1 reward is all of the 50000.
        Assert.Equal(50000, p.coins.Value);
        board.claimButton.onClick.Invoke();
        Eventually(() => Noticed("Bạn đã nhận phần thưởng Talnetix Danh này rồi!"), All);
        Assert.Equal(50000, p.coins.Value);

        // Outside January the claim is refused.
        global::TimeManager.Instance.AdminSetTime(10, 3, nam, 8, 0);
        GameHost.Frame(2);
        board.claimButton.onClick.Invoke();
        Eventually(() => Noticed("Chỉ có thể nhận phần thưởng Talnetix Danh vào Tháng 1 hàng năm!"), All);
    }
}
