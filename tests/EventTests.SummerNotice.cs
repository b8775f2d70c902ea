// The summer NPC outside its months (issue 24): its notice shows.
using Xunit;

public partial class EventTests
{
    [Fact]
    public void SummerNpcOutsideMaysAndJunesShowsItsNotice()
    {
        Date(10, 8, year);
        game.Login();
        SummerNpc.Interact();
        Assert.True(Summer.popupPanel.activeInHierarchy, "notice shown");
        Assert.Equal("Sự kiện Lễ Hội Ẩm Thực diễn ra vào Mùa Hè (Tháng 5 và Tháng 6). Hẹn gặp lại nhé!", Summer.popupMessageText.text);
        Assert.False(Summer.mainPanel.activeInHierarchy);
    }
}
