/*
 * The plug-in's RPC channel as the start joins it: the client side on a machine that is not the
 * host, and the host's checks of who created what a peer sends, and its request throttle.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RevivalStone.Tests;

public sealed class ChannelTests : World
{
    [Fact]
    public void ClientSendsRequestsOverServerRpcAndHandlesItsPackets()
    {
        Example.Program world = Start();
        ZNet.instance.m_server = false;
        world.Run("die");
        world.Run("wait 0.5");
        Packet open = ToAlly().First();
        Assert.Equal(Op.Open, open.Op);
        Assert.True(Player.m_localPlayer.IsDead());
        FromAlly(new Packet(Op.Closed, open.Key));
        world.Run("wait 0.2");
        Assert.False(Player.m_localPlayer.IsDead());
    }

    [Fact]
    public void HostRefusesOpenForAGraveAnotherSessionCreated()
    {
        Example.Program world = Start();
        ZDO body = ZDOMan.instance.GetZDO(ZNet.instance.GetPeers().Single().m_characterID);
        body.Set(ZDOVars.s_dead, true);
        ZDO grave = ZDOMan.instance.CreateNewZDO(body.GetPosition() + Vector3.up, GraveRules.Normal.GetStableHashCode(), ZDOMan.GetSessionID());
        grave.Set(ZDOVars.s_owner, 202L);
        grave.Set(Client.Mark, 7L);
        FromAlly(new Packet(Op.Open, 7, 0, grave.m_uid, default, 60));
        world.Run("wait 0.5");
        Assert.Empty(ToAlly());
    }

    [Fact]
    public void HostRefusesForeignCreatorsAndThrottlesStarts()
    {
        Example.Program world = Start();
        world.Run("ally die");
        world.Run("wait 0.3");
        Packet advert = ToAlly().Single();
        FromAlly(new Packet(Op.Start, advert.Key, 0, new ZDOID(ZDOMan.GetSessionID(), advert.Grave.ID)));
        FromAlly(new Packet(Op.Withdraw, advert.Key, 0, advert.Grave));
        Assert.Single(ToAlly());
        // Ally can't revive itself, so each Start the host takes is answered by Stop.
        world.Run("ally start");
        world.Run("ally start");
        Assert.Equal(Op.Stop, ToAlly().Single(p => p.Op != Op.Available).Op);
        world.Run("wait 0.3");
        world.Run("ally start");
        Assert.Equal(2, ToAlly().Count(p => p.Op == Op.Stop));
    }
}
