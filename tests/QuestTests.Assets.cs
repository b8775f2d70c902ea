// Quest jobs that stood for want of a data asset: the tutorial's final packs, NV44's fish lines (the "Cá …" species, banded by price),
// and NV32's charms (Resources/NhiemVuChinh/Nv32/BoBua) on the hub's decoration tiles.
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

public partial class QuestTests
{
    /// <summary>
    /// The tutorial is one step from its end here, and the test reports the last step itself. Coins
    /// start at 0, so the balance below is exactly what the end pays.
    /// </summary>
    [Fact]
    public void TutorialEndPaysItsFinalPacks()
    {
        var p = game.Login(row: "huong_dan = 6, coins = 0");
        TestGame.Act(p);
        p.CmdHdBuoc(HuongDanConfig.MOC_XONG);   // the tutorial's last page reports its end
        Eventually(() => Col("huong_dan", p.accountUsername) == HuongDanConfig.MOC_XONG, "tutorial done");
        // Counted in the server's copy of the bag: three seed packs and two food packs.
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem("HOP_HatGiong") == 3 && p.ServerCountItem("HOP_MonAn") == 2), "the final packs");
        Assert.Equal(2000, p.coins.Value);
        // The seed pack is handed over as a gift box, not as seeds.
        Assert.True(ItemData.FindItem("HOP_HatGiong").isGiftBox);
    }

    [Fact]
    public void FishLinesOfTheBigCatchQuestTakeTheSpeciesOfTheirPriceBand()
    {
        // The cheapest species counts in the common band's line, the dearest in the rare band's.
        var p = Accept(44, "inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Cá Bống\",\"amount\":5},{\"itemName\":\"Cá Rồng Vàng\",\"amount\":2}]}'");
        // The common band's item list must hold the cheapest species, so the bands really follow
        // price.
        Assert.Contains(NhiemVuThuGom.MonCua("#ca_thuong"), it => it.itemName == "Cá Bống");
        p.CmdNvThuGomNop();
        // One count per band, common to very rare: 5 Cá Bống fall in the first, 2 Cá Rồng Vàng in
        // the fourth, and the middle two stay 0.
        Eventually(() => Saved(p.accountUsername).tgDa.SequenceEqual(new[] { 5, 0, 0, 2 }), "fish counted by band");
        Assert.Equal("Cá Bống", Saved(p.accountUsername).tgLoai[0]);
        Assert.Equal("Cá Rồng Vàng", Saved(p.accountUsername).tgLoai[3]);
        Assert.Equal(0, p.ServerCountItem("Cá Bống"));
    }

    [Fact]
    public void CharmsLaidOnTheHubsDecorationsAreLiftedUpCloseAndTheFortuneTellerIsTold()
    {
        var p = Accept(32);
        var td = Saved(p.accountUsername);
        // The saved list holds one charm per slot the config asks for.
        Assert.Equal(NhiemVuChinhConfig.Lay().soChoNv32, td.ybVat.Count);
        var bo = BoBuaNv32.Lay();
        var decor = GameObject.Find("Tilemap_TrangTri").GetComponent<Tilemap>();
        // The tap's call for the object under the finger (NhiemVuChinhUI.ThuChamBua), from where the player stands: too far, nothing.
        p.transform.position = bo.LayVat(td.ybVat[0]).tam + new Vector2(30f, 0f);
        // Thirty units from the charm's centre. After the wait below, an empty list means the tap
        // was refused.
        p.CmdNvGiaiBua(td.ybVat[0]);
        GameHost.Frame(Wait(0.6f));
        Assert.Empty(Saved(p.accountUsername).ybXong);
        foreach (int v in td.ybVat)
        {
            var vat = bo.LayVat(v);
            // The test fails if any charm's first cell has no decoration tile on the hub's map.
            Assert.True(decor.HasTile(new Vector3Int(vat.o[0].x, vat.o[0].y, 0)), "a decoration under charm " + v);
            p.transform.position = vat.tam + new Vector2(1f, 0f);
            p.CmdNvGiaiBua(v);
            Eventually(() => Saved(p.accountUsername).ybXong.Contains(v), "charm " + v + " lifted");
            // Taps are spaced 0.6 s apart (23 frames through Wait), the same as after the far tap.
            GameHost.Frame(Wait(0.6f));
        }
        Eventually(() => Saved(p.accountUsername).buoc == 2, "every charm lifted");
        Near(p, "NPCLuckyWheelInteraction");
        p.CmdNvBaoBua();
        GameHost.Frame(3);
        Finished(p, 32, "Làng Bị Yểm Bùa");
    }
}
