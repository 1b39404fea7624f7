/*
 * Job 9 through the plug-in as the start joins it: the countdown, embers and chime follow the
 * server's Presentation values while LockConfiguration is on, and the player's Local values otherwise.
 */
using Xunit;

namespace RevivalStone.Tests;

public sealed class PresentationTests : World
{
    [Fact]
    public void LockedUsesServerValuesAndUnlockedThePlayersOwn()
    {
        Example.Program world = Start();
        world.Run("set Presentation Countdown false");
        world.Run("set Presentation Particles false");
        world.Run("set Local Sounds false");
        Assert.Contains("An ally can revive you at your grave", world.Run("die"));
        world.Run("set General LockConfiguration false");
        Assert.Contains("Time left for revival", world.Run("wait 0.2"));
        string returned = AllyRevivesTester(world);
        Assert.Contains("particles: 96 Revival embers", returned);
        Assert.DoesNotContain("sound:", returned);
    }
}
