/*
 * Jobs 4 and 8 through the plug-in as the start joins it: the fallen waits at the grave, for the
 * local and the remote player, and the temporary grave.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RevivalStone.Tests;

/// <summary>
/// Each fact starts a fresh world and reads what the host sent to the single remote peer.
/// </summary>
public sealed class WaitingTests : World
{
    [Fact]
    public void WaitingPlayerSeesPanelIsAdvertisedAndRespawnsOnUse()
    {
        Example.Program world = Start();
        world.Run("give Wood 5");
        world.Run("die");
        world.Run("wait 1");
        ZDO grave = ZDOMan.instance.GetZDO(ToAlly().Single(p => p.Op == Op.Available).Grave);
        // The grave's ZDO stores the advertised key under the mark field, which ties the grave to
        // the advert.
        Assert.Equal(ToAlly()[0].Key, grave.GetLong(Client.Mark));
        Text[] panel = Object.FindObjectsOfType<Text>().Where(t => t.gameObject.activeInHierarchy).ToArray();
        Assert.Contains(panel, t => t.text == "Waiting for an ally");
        // After the one-second wait the rounded-up countdown shows 119 s.
        Assert.Contains(panel, t => t.text.Contains("119 s"));
        Assert.Contains(Object.FindObjectsOfType<Button>(), b => b.gameObject.activeInHierarchy);
        // Use pressed while chat is open must not respawn the player, even after chat closes.
        world.Run("chat on");
        world.Run("press Use");
        world.Run("chat off");
        world.Run("wait 0.5");
        Assert.True(Player.m_localPlayer.IsDead());
        world.Run("press Use");
        world.Run("wait 0.2");
        Assert.False(Player.m_localPlayer.IsDead());
        // Respawning tells the ally that the revival is closed.
        Assert.Equal(Op.Closed, ToAlly().Last().Op);
    }

    [Fact]
    public void RemotePlayerRecordIsAdvertisedAndWithdrawn()
    {
        Example.Program world = Start();
        world.Run("ally die");
        world.Run("wait 0.2");
        Packet advert = ToAlly().Single();
        Assert.Equal(Op.Available, advert.Op);
        Assert.Equal(advert.Key, ZDOMan.instance.GetZDO(advert.Grave).GetLong(Client.Mark));
        world.Run("ally withdraw");
        // Withdrawing sends Closed with the same key as the advert.
        Assert.Equal((Op.Closed, advert.Key), (ToAlly().Last().Op, ToAlly().Last().Key));
    }

    [Fact]
    public void TemporaryGraveCannotBeOpenedAndDespawnsOnceRetired()
    {
        Example.Program world = Start();
        world.Run("die");
        world.Run("wait 1");
        TombStone grave = Object.FindObjectsOfType<TemporaryGrave>().Single().GetComponent<TombStone>();
        Player me = Player.m_localPlayer;
        // The temporary grave refuses both interaction and container access to its owner.
        Assert.False(grave.Interact(me, false, false));
        Assert.False(grave.GetComponent<Container>().CheckAccess(me.GetPlayerID()));
        world.Run("wait 5");
        // The grave still exists after five seconds; only the respawn below retires it.
        Assert.True(grave);
        world.Run("press Use");
        // Unity's overloaded null check shows that the grave has been destroyed.
        Assert.False(grave);
    }
}
