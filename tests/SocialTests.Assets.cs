// Ông Tơ's jade ring, which stood for want of its item asset.
using Xunit;

public partial class SocialTests
{
    [Fact]
    public void JadeRingIsBoughtFromOngToForDiamonds()
    {
        var a = Online(row: "diamonds = 200");
        ToOngTo(a, 1f);
        a.CmdKdMuaNhan(1);
        Assert.True(GameHost.RunUntil(() => Said("Đã mua Nhẫn Ngọc!")), "bought");
        Assert.Equal(1, a.ServerCountItem("Nhẫn Ngọc"));
        // The row starts with 200 diamonds and one is left, so the ring cost 199.
        Assert.Equal(1, a.diamonds.Value);
        Assert.Equal("Nhẫn Ngọc", KetDuyenServer.TenNhan(1));
    }
}
