// The memorial land's admin panel (DatKyNiemHUD.MoAdmin), opened from the admin toolkit: lock building on a plot, reset its bricks.
using UnityEngine;
using Xunit;

public partial class MemorialLandTests
{
    [Fact]
    public void AdminLocksBuildingThenResetsThePlotsBricksFromItsPanel()
    {
        var admin = game.Login(row: "is_admin = 1, huong_dan = 1000");   // the chat screen speaks for the first local player
        // The owner gets a second client so that the admin stays the first local player, whom the
        // chat screen speaks for.
        var p = Owner(out int id, newClient: true);
        StandOn(p, id, Cell);
        Type("OLop", "1");
        Type("OGach", "1");
        Tool("Xay", id, Cell);
        var m = DatKyNiemServer.ManhCua(p.accountUsername);
        Assert.True(GameHost.RunUntil(() => m.Gach(1, Cell) == 1, 2f), "laid");

        // Not an admin (the toolkit never opens for him), with the panel opened anyway: the server refuses both.
        DatKyNiemHUD.MoAdmin();
        var bang = GameObject.Find("BangAdminDatKyNiem").transform;
        // The panel takes the plot number shown on its sign, one more than the id.
        AdminTests.Type(bang, "OManh", (id + 1).ToString());
        AdminTests.Type(bang, "ONgay", "3");
        AdminTests.Click(bang, "KhoaXay");
        AdminTests.Click(bang, "DatLai");
        GameHost.Frame(5);
        // A khoaXayToi of 0 means no lock was set; the bricks at 1 show that the reset was refused
        // too.
        Assert.Equal(0, m.khoaXayToi);
        Assert.Equal(1, m.Gach(1, Cell));

        // The admin: toolkit ▸ Boss & Sự kiện ▸ Đất Kỷ Niệm; the plot as its sign numbers it, locked for 3 days.
        AdminTests.Click(AdminTests.Toolkit(admin, 4), "B12");
        GameHost.Frame();
        bang = GameObject.Find("BangAdminDatKyNiem").transform;
        AdminTests.Type(bang, "OManh", (id + 1).ToString());
        AdminTests.Type(bang, "ONgay", "3");
        AdminTests.Click(bang, "KhoaXay");
        Assert.True(Shown($"[Admin] Đã khoá xây mảnh {id + 1} trong 3 ngày."), string.Join("|", Notices()));
        Use(p);
        Type("OLop", "1");
        Type("OGach", "1");
        // A fresh cell, so a refused lay leaves it at 0 and cannot be confused with the brick laid
        // before the lock.
        Tool("Xay", id, Cell + 1);
        Assert.True(Shown("Mảnh đất này đang bị khoá xây do vi phạm!"), string.Join("|", Notices()));
        Assert.Equal(0, m.Gach(1, Cell + 1));

        // 0 days unlocks; the reset clears the bricks.
        Use(admin);
        AdminTests.Type(bang, "ONgay", "0");
        AdminTests.Click(bang, "KhoaXay");
        AdminTests.Click(bang, "DatLai");
        Assert.True(Shown($"[Admin] Đã đặt lại gạch mảnh {id + 1} của {p.playerName.Value}"), string.Join("|", Notices()));
        Assert.Equal(0, m.Gach(1, Cell));
        Assert.Equal(0, m.khoaXayToi);
    }
}
