// The quest book learns in the same session that the tutorial is over: the quest button's "!" shows and the Mayor gives the first quest.
using UnityEngine;
using Xunit;

public partial class QuestTests
{
    [Fact]
    public void TutorialSkippedInTheSessionShowsTheQuestMarkAndTheMayorGivesTheFirstQuest()
    {
        // At step 2 the tutorial is still running when the player logs in.
        var p = game.Login(row: "huong_dan = 2");
        TestGame.Act(p);
        Assert.True(GameHost.RunUntil(() => HuongDanUI.DangChay && Book != null, 10f), "tutorial running, quest state received");
        // While the tutorial runs, the book does not let the player take quests.
        Assert.False(Book.duocNhan);

        var tutorial = GameObject.Find("[HuongDanUI]");
        ButtonNamed(tutorial, "BoQua").onClick.Invoke();
        // "BoQua" asks to skip; "Co" confirms it.
        ButtonNamed(tutorial, "Co").onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Book.duocNhan), "the book learns the tutorial is over");
        // The "!" is the "Cham" child of the HUD's quest button.
        Assert.True(GameHost.RunUntil(() => GameObject.Find("Btn_NhiemVu")?.transform.Find("Cham").gameObject.activeSelf == true), "the quest button's \"!\"");
        AcceptTheMayorsQuest(p);
    }
}
