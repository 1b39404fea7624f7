/*
 * The rules the jobs rest on, each part on its own: ritual and return rules, the host's Window,
 * payment and the ledger file, placement beside a grave, the panel's layout and text, the stone
 * mesh, the legacy item name, the packet's wire form, grave rules, the respawn shortcut and the
 * settings' ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace RevivalStone.Tests;

/// <summary>
/// Each fact feeds one rule type plain values, with no world started; only the ledger and settings
/// facts touch the disk, each in its own temporary folder that it deletes at the end.
/// </summary>
public sealed class RulesTests
{
    [Fact]
    public void RulesCapTheRitualAndHealthAndRefuseIneligibleHelpers()
    {
        // The expected results show the ritual one second shorter than a 30 input, never below 1,
        // and held to 60 when the second argument is 90 even for an input of 900.
        Assert.Equal((29, 1, 60), (Rules.Duration(30, 90), Rules.Duration(1, 5), Rules.Duration(900, 90)));
        // Health is a percentage of the first value: 25 of 200 gives 50, 500 percent is held to
        // the full 200, and 1 percent of 0.5 is raised to the floor of 1.
        Assert.Equal((50f, 200f, 1f), (Rules.Health(200, 25), Rules.Health(200, 500), Rules.Health(0.5f, 1)));
        Assert.True(Rules.Eligible(1, 2, true, true, 3, 3));
        // Equal first and second arguments are refused, so a player cannot count as a helper for
        // themselves.
        Assert.False(Rules.Eligible(1, 1, true, true, 1, 3));
        Assert.False(Rules.Eligible(1, 2, false, true, 1, 3));
        Assert.False(Rules.Eligible(1, 2, true, false, 1, 3));
        // A distance of 3 against a limit of 3 passes, but 3.1 fails, so the limit is inclusive.
        Assert.False(Rules.Eligible(1, 2, true, true, 3.1f, 3));
        Assert.True(Rules.CanReturn(10, 20, 5, true));
        // The last flag gates the return outright, whatever the times.
        Assert.False(Rules.CanReturn(10, 20, 5, false));
        Assert.False(Rules.CanReturn(20, 20, 30, true));
        // Only the third value changes between these two calls, so the cut-off lies between 0.45
        // and 0.46: 0.45 still counts as standing still.
        Assert.True(Rules.Interrupted(true, false, 0.46f, true));
        Assert.False(Rules.Interrupted(true, false, 0.45f, true));
        Assert.False(Rules.Interrupted(false, true, 5, false));
        // The station's enum name differs from the game prefab name it maps to.
        Assert.Equal("piece_magetable", Rules.Prefab(Station.GaldrTable));
    }

    [Fact]
    public void WindowHoldsOneHelperUntilGrantAndClosesOnCompletion()
    {
        Window w = new Window(1, 130);
        // The window was made for 1, so that id cannot begin its own revival.
        Assert.False(w.Begin(1, 5, 100, 10, true));
        // Attempt 0 is refused, so a real attempt number is never 0.
        Assert.False(w.Begin(2, 0, 100, 10, true));
        Assert.False(w.Begin(2, 5, 100, 10, false));
        // Beginning at 120, ten seconds before the window closes at 130, is refused, while 100 is
        // accepted on the next line.
        Assert.False(w.Begin(2, 5, 120, 10, true));
        Assert.True(w.Begin(2, 5, 100, 10, true));
        // While helper 2 holds the window, any other helper is turned away.
        Assert.False(w.Begin(3, 6, 100, 10, true));
        // Cancelling needs the matching attempt; only the holder's own attempt 5 releases it.
        Assert.False(w.Cancel(2, 6));
        Assert.True(w.Cancel(2, 5));
        Assert.True(w.Begin(3, 6, 101, 10, true));
        // For a ritual begun at 101, a grant at 110 is too early and one at 119.5 too late; 112
        // falls between the two.
        Assert.False(w.Grant(3, 6, 110, true));
        Assert.False(w.Grant(3, 6, 119.5, true));
        // A grant with the wrong attempt is refused even inside the allowed time.
        Assert.False(w.Grant(3, 7, 112, true));
        Assert.True(w.Grant(3, 6, 112, true));
        Assert.Equal(157, w.ReceiptDeadline);
        // Once granted, the ritual can no longer be cancelled.
        Assert.False(w.Cancel(3, 6));
        // After the grant the window is not expired at 140, although it would have closed at 130.
        Assert.False(w.Expired(140));
        Assert.False(w.Complete(9, 140, true));
        Assert.False(w.Complete(1, 140, false));
        Assert.True(w.Complete(1, 140, true));
        // A completed window reads as expired at any time, even 0.
        Assert.True(w.Expired(0));
        // Expiry is inclusive: 129.9 is still open and 130 is already expired.
        Assert.False(new Window(1, 130).Expired(129.9));
        Assert.True(new Window(1, 130).Expired(130));
    }

    [Fact]
    public void PaymentSettlesOncePerGraveAgainstTheReceipt()
    {
        // A missing receipt reads as success with 0; text that is not a number and an explicit 0
        // are both rejected.
        Assert.True(Payment.ReadReceipt(null, out long none) && none == 0);
        Assert.False(Payment.ReadReceipt("x", out _));
        Assert.False(Payment.ReadReceipt("0", out _));
        Assert.True(Payment.ReadReceipt("7", out long seven) && seven == 7);
        // Collects every id the settle step hands to its keep callback.
        List<long> kept = new();
        // With 0 in the first place nothing is settled, even when payment would succeed, and
        // nothing is kept.
        Assert.False(Payment.Settle(0, 7, () => true, kept.Add));
        // Matching ids count as already paid: the payment callback must not run, and it would
        // throw if it did.
        Assert.True(Payment.Settle(7, 7, () => throw new InvalidOperationException("paid twice"), kept.Add));
        // A failed payment returns false and keeps nothing, so only the successful 8 appears
        // below.
        Assert.False(Payment.Settle(8, 7, () => false, kept.Add));
        Assert.True(Payment.Settle(8, 7, () => true, kept.Add));
        Assert.Equal(new long[] { 8 }, kept);
    }

    [Fact]
    public void LedgerKeepsDamagedFilesPendingAndDeletesOnlyTheAcknowledgedId()
    {
        string folder = Directory.CreateTempSubdirectory("ledger").FullName;
        File.WriteAllText(Path.Combine(folder, "5.due"), "damaged");
        File.WriteAllText(Path.Combine(folder, "6.due"), "42");
        List<Exception> reported = new();
        // The damaged file is passed to the report callback as an InvalidDataException instead of
        // failing construction.
        Ledger ledger = new Ledger(folder, reported.Add);
        Assert.IsType<InvalidDataException>(reported.Single());
        // A damaged entry stays pending, so its grave is not paid twice, but it yields no id.
        Assert.True(ledger.Pending(5));
        Assert.False(ledger.TryGet(5, out _));
        // Recording 99 for a grave that already holds 42 leaves 42 in place.
        ledger.Record(6, 99);
        Assert.True(ledger.TryGet(6, out long id) && id == 42);
        // Acknowledging the wrong id leaves the file on disk.
        ledger.Ack(6, 41);
        Assert.True(File.Exists(Path.Combine(folder, "6.due")));
        ledger.Ack(6, 42);
        Assert.False(ledger.Pending(6) || File.Exists(Path.Combine(folder, "6.due")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LedgerRetriesAFailedWriteAndWithholdsTheIdUntilSaved()
    {
        string folder = Directory.CreateTempSubdirectory("ledger").FullName;
        List<Exception> reported = new();
        Ledger ledger = new Ledger(folder, reported.Add);
        // A folder in the way of the temporary file makes the write fail.
        Directory.CreateDirectory(Path.Combine(folder, "7.due.tmp"));
        // The failed write is reported once, and the grave is pending while its id is withheld.
        ledger.Record(7, 9);
        Assert.Single(reported);
        Assert.True(ledger.Pending(7));
        Assert.False(ledger.TryGet(7, out _));
        // Acknowledging an unsaved entry does not clear it.
        ledger.Ack(7, 9);
        Assert.True(ledger.Pending(7));
        Directory.Delete(Path.Combine(folder, "7.due.tmp"));
        // With the obstruction gone, the retry saves the entry and only then releases the id.
        ledger.RetryWrites();
        Assert.True(ledger.TryGet(7, out long id) && id == 9);
        // A fresh ledger over the same folder reads 9 back, so the retry reached the disk.
        Assert.True(new Ledger(folder).TryGet(7, out long read) && read == 9);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PlacementTakesTheFirstClearSideOnNearbyGroundElseAboveTheGrave()
    {
        Vector3 grave = new Vector3(0, 10, 0);
        // Ground is flat at the grave's height and only sides with x at or below 0 are clear, so
        // the stone lands 1.15 to the negative-x side and 0.25 above the ground.
        Assert.True(Placement.TryFind(grave, p => 10f, p => p.x <= 0, out Vector3 side));
        Assert.Equal(new Vector3(-1.15f, 10.25f, 0), side);
        // With the ground two units above the grave, no side is used and the stone sits 0.6 above
        // the grave.
        Assert.True(Placement.TryFind(grave, p => 12f, p => true, out Vector3 above));
        Assert.Equal(new Vector3(0, 10.6f, 0), above);
        // With no ground and nothing clear, not even the spot above the grave, placement fails.
        Assert.False(Placement.TryFind(grave, p => null, p => false, out _));
    }

    [Fact]
    public void PanelScalesToTheScreenAndWordsTheCountdown()
    {
        // A full-HD screen keeps scale 1; a narrow screen and a short screen both shrink the panel
        // to 0.5.
        Assert.Equal(1f, PanelLayout.Scale(1920, 1080, PanelLayout.WaitingHeight));
        Assert.Equal(0.5f, PanelLayout.Scale(324, 1080, PanelLayout.WaitingHeight));
        Assert.Equal(0.5f, PanelLayout.Scale(1920, 200, PanelLayout.WaitingHeight));
        // 12.2 seconds left is shown as 13, rounding up, and a negative time is shown as 0.
        Assert.Contains(">13 s<", PanelLayout.WaitingText(12.2, true));
        Assert.Contains(">0 s<", PanelLayout.WaitingText(-3, true));
        // Without the countdown flag the text is a plain sentence with no seconds.
        Assert.Equal("An ally can revive you at your grave", PanelLayout.WaitingText(12.2, false));
    }

    [Fact]
    public void StoneMeshIsClosedWithEveryEdgeSharedByTwoFaces()
    {
        var vertices = StoneShape.Vertices();
        int[] triangles = StoneShape.Triangles();
        // 960 indices make 320 triangles over 162 vertices, and the first vertex is the top pole.
        Assert.Equal((162, 960), (vertices.Length, triangles.Length));
        Assert.Equal((0f, 0f, 1f), vertices[0]);
        // Lists each triangle's three directed edges, corner to next corner.
        var edges = Enumerable.Range(0, triangles.Length / 3)
            .SelectMany(t => new[] { 0, 1, 2 }.Select(k => (triangles[3 * t + k], triangles[3 * t + (k + 1) % 3]))).ToList();
        // No directed edge repeats, so the faces are wound consistently and none is doubled.
        Assert.Equal(edges.Count, edges.Distinct().Count());
        // Every edge also runs the other way in some face, so the mesh is closed.
        Assert.All(edges, e => Assert.Contains((e.Item2, e.Item1), edges));
        Assert.Equal((0.75f, 0.22f), StoneShape.UV(0, 0, true));
        // The flag picks between two different texture mappings for the same vertex.
        Assert.Equal((0.5f, 0.5f), StoneShape.UV(0, 0, false));
    }

    [Fact]
    public void LegacyNameIsAddedOnlyForTheRegisteredItemAndNeverOverwrites()
    {
        // The registered name and the legacy name are looked up by their stable hashes.
        int id = ItemNames.Id.GetStableHashCode(), legacy = "TorleLix_RevivalStone".GetStableHashCode();
        Dictionary<int, string> lookup = new() { [id] = "stone" };
        // The alias is added only when the registered entry holds the given value.
        ItemNames.AddLegacyAlias(lookup, "other");
        Assert.False(lookup.ContainsKey(legacy));
        ItemNames.AddLegacyAlias(lookup, "stone");
        Assert.Equal("stone", lookup[legacy]);
        lookup[legacy] = "older";
        // An existing legacy entry is never overwritten.
        ItemNames.AddLegacyAlias(lookup, "stone");
        Assert.Equal("older", lookup[legacy]);
    }

    [Fact]
    public void PacketIsFortyEightBytesInFieldOrderAndTheFilterDropsIt()
    {
        Packet sent = new Packet(Op.Charge, 11, 22, new ZDOID(33, 44), new Vector3(1, 2, 3), 5.5f);
        ZPackage wire = sent.Encode();
        // The wire form is 4 bytes of op plus 8 for the key, 8 for the attempt, 8 for the grave's
        // user and 4 for its id, which makes 32; the point's 12 bytes and the time's 4 bring it to
        // 48.
        Assert.Equal(Packet.Size, wire.Size());
        ZPackage read = new ZPackage(wire.GetArray());
        Assert.Equal(((int)Op.Charge, 11L, 22L, 33L, 44u), (read.ReadInt(), read.ReadLong(), read.ReadLong(), read.ReadLong(), read.ReadUInt()));
        // The filter sees the op, the key and the grave's user id before the packet is accepted.
        Packet got = Packet.Decode(new ZPackage(wire.GetArray()), (op, key, user) => op == Op.Charge && key == 11 && user == 33);
        Assert.Equal((sent.Op, sent.Key, sent.Attempt, sent.Grave, sent.Point, sent.Time), (got.Op, got.Key, got.Attempt, got.Grave, got.Point, got.Time));
        // A packet the filter rejects decodes with key 0.
        Assert.Equal(0, Packet.Decode(new ZPackage(wire.GetArray()), (_, _, _) => false).Key);
        // A grave whose id is 0 decodes as ZDOID.None, even though its user is 33.
        Assert.Equal(ZDOID.None, Packet.Decode(new ZPackage(new Packet(Op.Open, 1, 0, new ZDOID(33, 0)).Encode().GetArray())).Grave);
    }

    [Fact]
    public void GraveRulesAllowOnlyPlayerGravesAndRemoveRetiredOrExpiredOnes()
    {
        // Only the normal and temporary player graves are allowed; any other prefab hash is
        // refused.
        Assert.True(GraveRules.Allowed(GraveRules.Normal.GetStableHashCode()) && GraveRules.Allowed(GraveRules.Temporary.GetStableHashCode()));
        Assert.False(GraveRules.Allowed("Wood".GetStableHashCode()));
        // A marker is needed only when the second flag is false and no marker id is recorded yet.
        Assert.True(GraveRules.NeedsMarker(true, false, ZDOID.None));
        Assert.False(GraveRules.NeedsMarker(true, true, ZDOID.None));
        Assert.False(GraveRules.NeedsMarker(true, false, new ZDOID(1, 1)));
        // Removal is due once the flag is set, or once the first count reaches the second; 9
        // against 10 waits.
        Assert.True(GraveRules.ReadyToRemove(true, 0, 10) && GraveRules.ReadyToRemove(false, 10, 10));
        Assert.False(GraveRules.ReadyToRemove(false, 9, 10));
    }

    [Fact]
    public void RespawnShortcutWaitsForTheKeyToBeReleasedAfterTyping()
    {
        RespawnShortcut shortcut = new RespawnShortcut();
        // A press with nothing else going on is accepted.
        Assert.True(shortcut.Pressed(false, false, true));
        // While typing, a press is ignored, and presses stay ignored until calls with the last
        // flag false have been seen.
        Assert.False(shortcut.Pressed(true, false, true));
        Assert.False(shortcut.Pressed(false, true, true));
        Assert.False(shortcut.Pressed(false, true, false));
        Assert.False(shortcut.Pressed(false, false, false));
        Assert.True(shortcut.Pressed(false, false, true));
    }

    [Fact]
    public void SettingsClampToTheirRanges()
    {
        // The stored values 5000 and 0 lie outside their ranges and are pulled to 900 and 1 on
        // load.
        string folder = Directory.CreateTempSubdirectory("settings").FullName, path = Path.Combine(folder, "test.cfg");
        File.WriteAllText(path, "[Revival]\nWindowSeconds = 5000\nRitualSeconds = 0\n");
        Settings settings = new Settings(new ConfigFile(path));
        Assert.Equal((900, 1), (settings.Seconds.Value, settings.Ritual.Value));
        // Values set at run time are clamped as well: 0 becomes 1 and 50 becomes 10.
        settings.Percent.Value = 0;
        settings.Range.Value = 50;
        Assert.Equal((1, 10), (settings.Percent.Value, settings.Range.Value));
        Directory.Delete(folder, true);
    }
}
