/*
 * Jobs 5, 6 and 7 through the plug-in as the start joins it: the ritual at the grave, the return
 * beside it and the helper's payment, played in both directions.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RevivalStone.Tests;

public sealed class RitualTests : World
{
    /// <summary>Tester stands 2 m from Ally's grave, carrying stones, and aims at it past Ally's dead body.</summary>
    private Example.Program AtAllysGrave(int stones, out string hover)
    {
        Example.Program world = Start();
        world.Run("ally die");
        world.Run($"give RevivalStone {stones}");
        world.Run("goto 1 0");
        // The hover text from aiming is handed back so that a test can check the prompt the grave
        // shows.
        hover = world.Run("aim 3 0");
        return world;
    }

    /// <summary>Tester dies with gear and a raised skill, and Ally, carrying a stone, performs the ritual at the grave.</summary>
    private Example.Program RevivedByAlly(out string returned)
    {
        Example.Program world = Start();
        world.Run("skill Run 50");
        world.Run("give Wood 5");
        world.Run("die");
        returned = AllyRevivesTester(world);
        return world;
    }

    [Fact]
    public void AltUseOnGraveStartsRitualThatMovingCancelsAndHostGrants()
    {
        Example.Program world = AtAllysGrave(1, out string hover);
        Assert.Contains("[Left Shift + E] Revive ally Ally", hover);
        world.Run("press AltUse");
        Assert.Contains("bar 16 %", world.Run("wait 1"));
        // Moving after one second of ritual, with the bar at 16 %, cancels it; the second press
        // then runs to completion.
        Assert.Contains("Ritual interrupted", world.Run("goto 1.5 0"));
        world.Run("press AltUse");
        world.Run("wait 5.5");
        // The host's grant is the last packet sent to Ally, and it carries the key of the first
        // packet, so both belong to the same grave.
        Assert.Equal((Op.Return, ToAlly()[0].Key), (ToAlly().Last().Op, ToAlly().Last().Key));
    }

    [Fact]
    public void FallenReturnsBesideGraveWithHealthShareSkillsAndGearAndAllSeeEmbers()
    {
        RevivedByAlly(out string returned);
        Player me = Player.m_localPlayer;
        Assert.False(me.IsDead());
        Assert.True(Vector3.Distance(new Vector3(-1.15f, 0.25f, 0), me.transform.position) < 0.01f);
        // Run is still at the 50 set before dying, so returning cost no skill level.
        Assert.Equal((25f, 50f), (me.GetHealth(), me.GetSkills().GetSkillLevel("Run")));
        // The five Wood given before dying come back as one stack.
        Assert.Equal(5, me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Wood").m_stack);
        Assert.Contains("particles: 96 Revival embers at (0.00, 1.00, 0.00)", returned);
        Assert.Contains("sound: Return", returned);
        Assert.Contains(ToAlly(), p => p.Op == Op.Celebrate);
    }

    [Fact]
    public void HelperPaysOneStoneKeepsReceiptAndHostAcknowledges()
    {
        Example.Program world = AtAllysGrave(2, out _);
        world.Run("press AltUse");
        world.Run("wait 5.5");
        // The helper started with two stones and pays one, and after Ally returns nothing is left
        // owing on disk.
        world.Run("ally return");
        world.Run("wait 0.5");
        string shown = world.Run("show");
        Assert.Contains("Revival Stones: 1", shown);
        Assert.Contains("ledger files: none", shown);
        // The receipt kept in the player's custom data is the Attempt number of the Return that
        // the host sent.
        Assert.Contains(ToAlly().Single(p => p.Op == Op.Return).Attempt.ToString(), Player.m_localPlayer.m_customData.Values);
    }

    [Fact]
    public void UnpaidHelperIsChargedAgainAndRefusedUntilPaid()
    {
        Example.Program world = RevivedByAlly(out _);
        // The revival leaves Ally unpaid, so a due file exists under the save folder until Ally
        // pays.
        string due = Path.Combine(Folder, nameof(RevivalStone), "42", "202.due");
        Assert.True(File.Exists(due));
        world.Run("wait 3");
        // Within three seconds the host charges Ally a second time.
        Assert.Equal(2, ToAlly().Count(p => p.Op == Op.Charge));
        world.Run("die");
        world.Run("wait 0.5");
        world.Run("ally start");
        // While the debt stands, Ally's start is answered with Stop.
        Assert.Equal(Op.Stop, ToAlly().Last().Op);
        world.Run("ally pay");
        // Paying removes the due file.
        Assert.False(File.Exists(due));
    }
}
