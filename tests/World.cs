/*
 * A world of the stand-in game started as the start (example/) starts it, in its own config folder.
 * Disposing it unpatches what the plug-in patched and destroys the world's objects, so the next
 * test starts afresh.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RevivalStone.Tests;

public abstract class World : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("revivalstone").FullName;

    internal Example.Program Start() => Example.Program.Start(Folder);

    /// <summary>The packets the host sent to the remote player, in order.</summary>
    internal static Packet[] ToAlly() => ZNet.instance.GetPeers().Single().m_rpc.Sent.Select(s => Packet.Decode(new ZPackage(s.Package.GetArray()))).ToArray();

    /// <summary>Hands a packet to the plug-in as received over the remote peer's connection.</summary>
    internal static void FromAlly(Packet p) => ZNet.instance.GetPeers().Single().m_rpc.Deliver(Example.Program.Channel, new ZPackage(p.Encode().GetArray()));

    /// <summary>Ally, carrying a stone, performs the ritual at dead Tester's grave; returns what the return printed.</summary>
    internal static string AllyRevivesTester(Example.Program world)
    {
        foreach (string line in new[] { "ally stone on", "ally goto 1 0", "ally start", "wait 5", "ally finish" }) world.Run(line);
        return world.Run("wait 0.5");
    }

    public void Dispose()
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) UnityEngine.Object.Destroy(t.gameObject);
        Directory.Delete(Folder, true);
    }
}
