/*
 * Boots the add-on and drives it each frame: it loads settings and applies patches, and if that
 * fails it undoes them and disables itself. Update rebuilds the host-side Server and player-side
 * Client whenever the network session changes, then runs queued local messages before ticking
 * both. Messages travel over one named RPC channel. When the host is talking to itself, messages
 * skip the network and go through the local queue, so they are handled on a later Update, like
 * remote ones.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace RevivalStone {
    [BepInPlugin(Guid,"Revival Stone","1.0.5"),BepInDependency(Jotunn.Main.ModGuid,"2.30.3"),
     NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch),HarmonyPatch]
    public sealed class Plugin : BaseUnityPlugin {
        internal const string Guid="io.github.torlelix.revivalstone";
        const string Channel="TorleLix_RS_v1";
        internal static Settings Configs;internal static Plugin Instance;
        readonly Queue<Action> local=new Queue<Action>();ZNet session;Server server;Client client;bool dirty;
        internal static double Now => Time.realtimeSinceStartup;
        /// <summary>
        /// The OR with 1 makes the value odd and so never zero, which is the value Window.Begin and
        /// Ledger reject as an id.
        /// </summary>
        internal static long Nonce() => BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(),0)|1;
        internal static void Trace(string text) { if (Configs.Debug.Value) LogInfo(text); }
        internal static void Error(Exception e) => Instance.Logger.LogError(e);
        internal static void LogInfo(string text) => Instance.Logger.LogInfo(text);
        internal static void Warn(string text) => Instance.Logger.LogWarning(text);
        internal static Client Local => Instance?.client;
        internal static long Host => ZDOMan.GetSessionID();

        void Awake() {
            Instance=this;Configs=new Settings(Config);
            Config.SettingChanged += (_,_)=>dirty=true;
            Harmony harmony=new Harmony(Guid);
            try {
                harmony.PatchAll(typeof(Plugin).Assembly);
                Stone.Install();
            } catch (Exception e) {
                harmony.UnpatchAll(harmony.Id);
                Error(e);
                enabled=false;
            }
        }

        void Update() {
            ZNet now=ZNet.instance;
            // This also resets when the session object survives but the game has ended, disposing
            // the client and dropping messages queued for the old session.
            if (session!=now || ((bool)session && !Game.instance)) {
                local.Clear();session=now;server=null;client?.Dispose();client=null;
            }
            if (!now || !Game.instance || ZDOMan.instance==null) return;
            try {
                if (dirty && ZNetScene.instance) {
                    dirty=false;Stone.Refresh();
                }
                if (now.IsServer() && server==null) server=new Server();
                if (!now.IsDedicated() && client==null) client=new Client();
                // Counting first means actions queued while draining wait for the next frame
                // instead of extending this loop.
                int n=local.Count;
                while (n-->0) local.Dequeue()();
                client?.Tick();server?.Tick();client?.Draw();
            } catch (Exception e) {
                Error(e);
            }
        }

        void OnDestroy() => client?.Dispose();

        internal static void Request(Packet packet) {
            // On the host, the sender id is its own session id, which is the value Send compares
            // against to route replies back locally.
            if (ZNet.instance.IsServer()) {Instance.local.Enqueue(()=>Instance.server?.Receive(Host,packet));return;}
            ZNet.instance.GetServerRPC()?.Invoke(Channel,packet.Encode());
        }
        internal static void Send(long target,Packet packet) {
            if (target==Host) {Instance.local.Enqueue(()=>Local?.Receive(packet));return;}
            ZNet.instance.GetPeer(target)?.m_rpc.Invoke(Channel,packet.Encode());
        }

        [HarmonyPatch(typeof(ZNet),"OnNewConnection"),HarmonyPostfix]
        static void Connect(ZNetPeer __0) {
            __0.m_rpc.Register<ZPackage>(Channel,(rpc,data)=>{
                try {
                    ZNet now=ZNet.instance;
                    // Every valid message is exactly Packet.Size bytes, so anything else is
                    // dropped before decoding. The closed connection and unready peer cases are
                    // dropped the same way.
                    if (!now || !__0.IsReady() || !rpc.IsConnected() || data.Size()!=Packet.Size) return;
                    if (now.IsServer()) {
                        // A disconnected object can share the same uid; never mistake it for this peer.
                        if (now.GetPeer(__0.m_uid)==__0) Instance.server?.ReceiveFromPeer(__0.m_uid,data);
                    } else if (rpc==now.GetServerRPC()) Local?.Receive(Packet.Decode(data));
                } catch (Exception e) {
                    Error(e);
                }
            });
        }
    }
}
