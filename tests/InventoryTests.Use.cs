// The bag's Use on items that have their own server call (InventorySlot.DungLenhRieng): a festival item, a mount, a mount's candy and a
// collectible each reach their own call instead of the potion's heal; a stack asks how many first (the shared quantity box).
using System.Linq;
using UnityEngine;
using Xunit;

public partial class InventoryTests
{
    /// <summary>
    /// Goes through the bag window as a player would: the slot's action menu is opened first, then
    /// its Use button is pressed, so the bag itself picks the item's own call.
    /// </summary>
    static void Use(int i)
    {
        Inv.ShowActionMenu(Slot(i));
        Inv.btnUse.onClick.Invoke();
    }

    [Fact]
    public void AFestivalItemUsedFromTheBagOpensItsMapEntryEffect()
    {
        var p = game.Login(Bag(("VEVM_may_bay", 1)));
        Assert.True(GameHost.RunUntil(() => Shows("VEVM_may_bayx1")), Shown(0));
        Use(0);
        // Shows() with no arguments needs slot 0 empty, so the single item must be spent by the
        // time the notice and the map value of 1 have arrived.
        Assert.True(GameHost.RunUntil(() => Noticed("Đã mở hiệu ứng vào map Máy Bay Thả!") && p.vaoMapId.Value == 1 && Shows()), Shown(0));
        // The saved row can lag behind the window, hence the five-second wait for an empty row and
        // the saved flag at 1.
        Assert.True(GameHost.RunUntil(() => Row(p) == "" && Saved(p).vaoMapBat == 1, 5f), Row(p));
    }

    [Fact]
    public void AMountUsedFromTheBagIsChosenAndRidden()
    {
        var p = game.Login(Bag(("Ngựa Trắng", 1)));
        Assert.True(GameHost.RunUntil(() => Shows("Ngựa Trắngx1")), Shown(0));
        Use(0);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã chọn Ngựa Trắng!") && p.thuCuoiId.Value == "Ngựa Trắng" && p.dangCuoi.Value), p.thuCuoiId.Value);
        // The saved choice must equal the mount id stored on item 0 and must not be empty, so an
        // empty value on both sides cannot pass.
        Assert.True(GameHost.RunUntil(() => Saved(p).thuCuoiChon == Saved(p).items[0].maThuCuoi && Saved(p).thuCuoiChon != "", 5f), Saved(p).thuCuoiChon);
    }

    [Fact]
    public void AMountCandyUsedFromTheBagFeedsTheChosenMount()
    {
        var p = game.Login(Bag(("Ngựa Trắng", 1), ("Kẹo Ngũ Sắc", 1)));
        Assert.True(GameHost.RunUntil(() => Shows("Ngựa Trắngx1", "Kẹo Ngũ Sắcx1")), Shown(0));
        Use(0);
        // The mount is chosen first, because the candy acts on the chosen mount.
        Assert.True(GameHost.RunUntil(() => p.thuCuoiId.Value == "Ngựa Trắng"), "the mount chosen");
        Use(1);
        // Only the candy is spent: slot 0 still shows the mount and slot 1 is empty.
        Assert.True(GameHost.RunUntil(() => Noticed("Ngựa Trắng mở thêm dòng ") && Shows("Ngựa Trắngx1")), Shown(1));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Ngựa Trắngx1", 5f), Row(p));
    }

    [Fact]
    public void ACollectibleStackUsedFromTheBagIsLearntForTheChosenCount()
    {
        var p = game.Login(Bag(("Dấu Chân Hoa", 6)));
        Assert.True(GameHost.RunUntil(() => Shows("Dấu Chân Hoax6")), Shown(0));
        Use(0);
        var hop = GameObject.Find("BangAnKeo");   // the quantity box: 1 / Tất cả; 1 taken
        Assert.Equal("Dùng bao nhiêu Dấu Chân Hoa? (đang có 6)", hop.GetComponentsInChildren<TMPro.TextMeshProUGUI>().First(t => t.name == "Hoi").text);
        hop.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Nut0").onClick.Invoke();
        // One taken from six leaves 5, first in the window and then in the saved row.
        Assert.True(GameHost.RunUntil(() => Noticed("Đã học Dấu Chân Hoa!") && Shows("Dấu Chân Hoax5")), Shown(0));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Dấu Chân Hoax5" && Saved(p).dauChanBat == 1, 5f), Row(p));
    }
}
