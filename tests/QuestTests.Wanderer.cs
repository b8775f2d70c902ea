// Ông Lão Lang Thang's quests (NV15, NV26) through the "Nhiệm vụ" button under him and his dialog (issue 25).
using UnityEngine;
using Xunit;

public partial class QuestTests
{
    // The button under the NPC the player stands by ("Nhiệm vụ", or `chao`) opens their dialog, paged on ("Tiếp") to the button saying `nut`, pressed.
    static void Dialog(string nut, string chao = "Nhiệm vụ")
    {
        Assert.True(GameHost.RunUntil(() => ButtonSaying(chao) != null, 10f), "quest button");
        ButtonSaying(chao).onClick.Invoke();
        GameHost.Frame();
        for (int i = 0; i < 8 && ButtonSaying(nut) == null; i++) { ButtonSaying("Tiếp")?.onClick.Invoke(); GameHost.Frame(); }
        Assert.NotNull(ButtonSaying(nut));
        ButtonSaying(nut).onClick.Invoke();
        GameHost.Frame();
    }

    // NV26's board, opened from Ông Lão's "Ra bến đò": each trip's animals tapped aboard, then rowed across.
    static void Ferry(int[] trips)
    {
        Dialog("Ra bến đò");
        foreach (int trip in trips)
        {
            for (int i = 0; i < NhiemVu26DuLieu.THU.Length; i++)
                if ((trip & (1 << i)) != 0) { ButtonNamed(GameObject.Find("BangQuaSong"), "Thu" + i).onClick.Invoke(); GameHost.Frame(); }
            ButtonNamed(GameObject.Find("BangQuaSong"), "Cheo").onClick.Invoke();
            GameHost.Frame();
        }
    }
}
