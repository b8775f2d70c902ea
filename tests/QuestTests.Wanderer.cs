// The quests' people through the button under them ("Nhiệm vụ", "Hỏi chuyện"...) and their dialog; Ông Lão Lang Thang's NV26 board.
using UnityEngine;
using Xunit;

public partial class QuestTests
{
    // The button under the NPC the player stands by, saying `world`, opens their dialog (the one still open is closed with its X first).
    static GameObject Open(string world)
    {
        var open = GameObject.Find("HoiThoaiNhiemVu");
        // Closing it first stops the lookup below from returning the dialog that was already open.
        if (open != null) ButtonNamed(open, "NutDong").onClick.Invoke();
        GameHost.Frame();   // the button follows the player on the next frame
        // Waits up to 10 s for the button to appear over the NPC.
        Assert.True(GameHost.RunUntil(() => ButtonSaying(world) != null, 10f), "\"" + world + "\" button");
        ButtonSaying(world).onClick.Invoke();
        GameHost.Frame();
        return GameObject.Find("HoiThoaiNhiemVu");
    }

    // ... and its pages, turned on ("Tiếp") to the button saying `nut`, pressed.
    static void Dialog(string nut, string world = "Nhiệm vụ")
    {
        Open(world);
        // Turns at most 8 pages; if the button still has not appeared, the assertion below fails.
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
            // "Cheo" rows the loaded boat to the other bank.
            ButtonNamed(GameObject.Find("BangQuaSong"), "Cheo").onClick.Invoke();
            GameHost.Frame();
        }
    }
}
