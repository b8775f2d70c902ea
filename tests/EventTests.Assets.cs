// The festivals' jobs that stood for want of an item asset: the Tết bánh dày wrapped and given to Ông Đồ and a counter row traded,
// a gold bouquet wrapped from the flowers of the festivals' prize lists.
using System;
using Xunit;

public partial class EventTests
{
    [Fact]
    public void TetBanhDayIsWrappedGivenToOngDoAndItsPointsTradedForTheGoldFrame()
    {
        var admin = StartTet();
        // The bag and coins hold exactly nine cakes' worth: 18 gạo nếp, 9 lá chuối, 9 đậu xanh and
        // 90000 coins. So the coins reaching 0 shows the full price was taken.
        var p = game.Login("coins = 90000, " + Bag(("TET_gao_nep", 18), ("TET_la_chuoi", 9), ("TET_dau_xanh", 9)), newClient: true);
        TestGame.Act(p);
        p.CmdSkGoi(1, 9);
        Notice("Đã gói 9 TET_banh_day!");
        Saved(p, "TET_banh_day", 9);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 0, 5), "coins paid");
        Wait();
        p.CmdSkGop(1, 9);
        // Nine cakes give 54 points, 6 for each.
        Notice("Đã góp 9 TET_banh_day: +54 điểm (đang có 54).");
        Saved(p, "TET_banh_day", 0);
        Wait();
        p.CmdSkDoi(4, 1);   // the counter's 5th row: ST_khung_vang, 50 points
        // 54 points less the frame's 50 leaves the 4 that the festival's row must hold.
        Notice("Đã đổi 1 ST_khung_vang (-50 điểm, còn 4).");
        Saved(p, "ST_khung_vang", 1);
        RowIs("tet", "diem", p, 4);
        UseFromBag(p, "ST_khung_vang");   // a chat frame, learnt from the bag and switched on
        Notice("Đã học ST_khung_vang!");
        Assert.True(GameHost.RunUntil(() => p.khungChatId.Value == 2), "the frame on");
        Saved(p, "ST_khung_vang", 0);
        CancelTet(admin);
    }

    [Fact]
    public void FlowerDayGoldBouquetIsWrappedFromTheFestivalsFlowersForDiamonds()
    {
        Action<PlayerStats, int, int> lenh = (a, l, n) => a.CmdHoaAdmin(l, 1, n);   // the 8/3 day
        var admin = Start(lenh, "Quốc Tế Phụ Nữ 8/3");
        // The two diamonds and the five flowers all go into the one bouquet, so the bag's flowers
        // and the account's diamonds both end at 0.
        var p = game.Login("diamonds = 2, " + Bag(("Hoa_Sen", 3), ("Hoa_Nhai", 2)), newClient: true);
        TestGame.Act(p);
        p.CmdHoaGoi(1, 1);
        // Only the opening is matched, as the notice goes on after "dùng ".
        Notice("Đã gói 1 BOHOA_vang (dùng ");
        Saved(p, "BOHOA_vang", 1);
        Assert.Equal(0, Count(p, "Hoa_Sen") + Count(p, "Hoa_Nhai"));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 0, 5), "diamonds paid");
        End(admin, lenh, "Hoa.");
    }
}
