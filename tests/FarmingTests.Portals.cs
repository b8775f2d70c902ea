// Portals the scenes hold: the hub's portal to the turtle arena, the forest mine's entrance and its way out (portals within a map).
using System.Linq;
using UnityEngine;
using Xunit;

public partial class FarmingTests
{
    [Fact]
    public void TheHubsPortalToTheArenaTakesThePlayerThere()
    {
        var p = game.Login(row: "huong_dan = 1000");
        WalkTo(p, "Arena");
        Assert.Equal(p.gameObject.scene, ArenaRegistrationNPC.Instance.gameObject.scene);
    }

    // In the forest, the mine's entrance takes the player into the mine, where the others no longer see them (isInMine); the mine's
    // way out, a portal within the map, brings them back beside the entrance, seen again.
    [Fact]
    public void TheMinesEntranceHidesThePlayerInsideAndItsWayOutBringsThemBack()
    {
        var p = game.Login(row: "huong_dan = 1000");
        WalkTo(p, "KhuVucRung");
        var seen = p.GetComponent<PlayerVisibility>();
        foreach (var (cong, trongMo) in new[] { ("CuaHamMo", true), ("LoiRaHamMo", false) })
        {
            var portal = UnityEngine.Object.FindObjectsByType<TeleportPortal>(FindObjectsSortMode.None).Single(t => t.name == cong);
            Place(p, portal.transform.position + new Vector3(-3f, 0f));
            GameHost.Frame(10);
            Place(p, portal.transform.position);
            Assert.True(GameHost.RunUntil(() => seen.isInMine.Value == trongMo && Vector2.Distance(p.transform.position, portal.destination.position) < 1f, 3f), cong);
            GameHost.Frame(10);
            Assert.True(Vector2.Distance(p.transform.position, portal.destination.position) < 1f, cong + ": the server keeps the player there");
        }
    }
}
