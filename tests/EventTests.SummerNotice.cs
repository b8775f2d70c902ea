// The summer NPC outside its months: its notice shows.
using Xunit;

public partial class EventTests
{
    [Fact]
    public void SummerNpcOutsideMaysAndJunesShowsItsNotice()
    {
        // August is outside May and June, so the NPC answers with the notice and leaves the main
        // panel shut.
        Date(10, 8, year);
        game.Login();
        SummerNpc.Interact();
        Assert.True(Summer.popupPanel.activeInHierarchy, "notice shown");
        Assert.Equal("Sự kiện Lễ Hội Ẩm Thực diễn ra vào Mùa Hè (Tháng 5 và Tháng 6). Hẹn gặp lại nhé!", Summer.popupMessageText.text);
        Assert.False(Summer.mainPanel.activeInHierarchy);
        Summer.closePopupButton.onClick.Invoke();
        Assert.False(Summer.popupPanel.activeInHierarchy, "notice closed by its X");

        // The window opened in May and closed by its X: the notice still shows.
        Date(10, 5, year);
        SummerNpc.Interact();
        // The main window is shut by its own X here, so the later August visit starts from that
        // state.
        Summer.closeMainButton.onClick.Invoke();
        Date(10, 8, year);
        SummerNpc.Interact();
        Assert.True(Summer.popupPanel.activeInHierarchy, "notice shown after the window was closed");
    }
}
