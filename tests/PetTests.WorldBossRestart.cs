// The world boss across restarts of the server on one database.
using UnityEngine;
using Xunit;

public partial class PetTests
{
    // The program stopped the game's way (its quit-time saves written) and started again on the same database.
    void Restart()
    {
        Application.Quit();
        game.Dispose();
        // The field is replaced so that the class's Dispose ends this new boot, not the one
        // already disposed.
        game = new TestGame();
    }

    // A boss that is up comes back with its HP after a restart; one that left on day 30 stays gone after the next.
    [Fact]
    public void AWorldBossUpComesBackWithItsHpAfterARestartAndOneThatLeftStaysGone()
    {
        var time = global::TimeManager.Instance;
        time.AdminSetTime(14, -1, 100 + new System.Random().Next(1000000), 22, 0);
        time.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => WorldBossManager.Instance.isBossActive.Value), "boss up on day 15");
        WorldBossManager.Instance.currentHp.Value = 4000000;   // a fight under way

        Restart();
        Assert.True(GameHost.RunUntil(() => WorldBossManager.Instance.isBossActive.Value), "boss back");
        Assert.Equal(4000000, WorldBossManager.Instance.currentHp.Value);

        // The restart made a new TimeManager; the reference read before it belongs to the disposed
        // boot.
        time = global::TimeManager.Instance;
        time.AdminSetTime(29, -1, -1, 8, 0);
        time.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => !WorldBossManager.Instance.isBossActive.Value), "boss left on day 30");

        Restart();
        // RunUntil runs the whole 3 s here, and the boss must not come up at any point in that
        // time.
        Assert.False(GameHost.RunUntil(() => WorldBossManager.Instance.isBossActive.Value, 3), "boss stays gone");
        // Day 30 is still the day after the restart, so the clock was saved with the boss's
        // leaving.
        Assert.Equal(30, global::TimeManager.Instance.currentDay.Value);
    }
}
