/*
 * Tracks each pending revival on the host, keyed by a death key, and advances it from peer packets
 * and a periodic tick. Receive filters and rate-limits requests, then moves a record's Window
 * through Begin, Grant and Complete. Valid and Waiting re-read the victim, helper and grave ZDOs
 * at each step instead of keeping client-reported positions. Tick runs every 0.15 s to expire,
 * interrupt, close or re-advertise records, and every 3 s retries ledger writes and re-sends
 * outstanding charges to living players. The active map and the throttle times are shared between
 * these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RevivalStone;

// State lives on the server and is never trusted from other peers. Clients
// receive compact advertisements of still-valid graves.
internal sealed class Server
{
    /// <summary>
    /// Open records by death key. Tick walks a copy of the values because Close removes entries
    /// during that loop.
    /// </summary>
    private readonly Dictionary<long, Death> active = new Dictionary<long, Death>();
    private readonly Dictionary<long, ZDOID> lastBody = new Dictionary<long, ZDOID>();
    /// <summary>
    /// Earliest time each peer may send another Start or Open. A request at 10.0 blocks the next
    /// until 10.25, and the limit is set even when the request later fails, so failed retries are
    /// throttled too.
    /// </summary>
    private readonly Dictionary<long, double> nextRequest = new Dictionary<long, double>();
    /// <summary>
    /// The path joins the config folder, the plugin name and the world UID, so each world keeps
    /// separate records.
    /// </summary>
    private readonly Ledger ledger = new Ledger(Path.Combine(BepInEx.Paths.ConfigPath, nameof(RevivalStone), ZNet.instance.GetWorldUID().ToString()), Plugin.Error);
    /// <summary>
    /// Throttle times for Tick's 0.15 s check loop and its 3 s collection pass. RecordReturn zeroes
    /// nextCollection so the new charge goes out later in the same Tick.
    /// </summary>
    private double nextCheck, nextCollection;

    /// <summary>
    /// One revival in progress. Payer, Assistant and Origin are set when a helper starts, Health
    /// and Point are refreshed on each successful helper check, and Advertise holds the next advert
    /// time.
    /// </summary>
    private sealed class Death
    {
        internal long Key, Owner, Payer;
        internal ZDOID Grave, Body, Assistant;
        internal UnityEngine.Vector3 Origin, Point;
        internal float Health;
        internal bool Arrived, Temporary;
        internal double Advertise;
        internal Window State;
    }

    /// <summary>
    /// For the host, this is the local player's ZDO. For others, it is the peer's character ZDO, or
    /// null while the peer isn't ready.
    /// </summary>
    private static ZDO Body(long peer)
    {
        if (peer == Plugin.Host) return Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO() : null;
        ZNetPeer value = ZNet.instance.GetPeer(peer);
        return value != null && value.IsReady() ? ZDOMan.instance.GetZDO(value.m_characterID) : null;
    }

    private static long Profile(ZDO body) => body?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
    /// <summary>
    /// The missing-health default is 1, so a ZDO without the key counts as alive unless the dead
    /// flag is set.
    /// </summary>
    private static bool Dead(ZDO body) => body.GetBool(ZDOVars.s_dead, false) || body.GetFloat(ZDOVars.s_health, 1f) <= 0f;
    /// <summary>
    /// Requires the peer to be the current ZDO owner and the body to carry a player ID, so a peer
    /// can't act through another character.
    /// </summary>
    private static bool Owns(long peer, ZDO body) => body != null && body.GetOwner() == peer && Profile(body) != 0L;
    private static bool Near(UnityEngine.Vector3 a, UnityEngine.Vector3 b, float distance) => UnityEngine.Vector3.Distance(a, b) <= distance;

    /// <summary>
    /// Also requires the grave to carry this record's death key and to belong to the dead player.
    /// The point is zero when the grave is gone.
    /// </summary>
    private static bool GraveValid(Death d, out UnityEngine.Vector3 point)
    {
        ZDO grave = ZDOMan.instance.GetZDO(d.Grave);
        point = grave?.GetPosition() ?? default;
        return grave != null && GraveRules.Allowed(grave.GetPrefab()) && grave.GetLong(Client.Mark, 0L) == d.Key
            && grave.GetLong(ZDOVars.s_owner, 0L) == d.Owner;
    }

    /// <summary>
    /// The victim still waits only while their recorded, still-dead body lies within 15 m of a
    /// valid grave.
    /// </summary>
    private static bool Waiting(Death d)
    {
        ZDO body = Body(d.State.Victim);
        return Owns(d.State.Victim, body) && body.m_uid == d.Body && Profile(body) == d.Owner && Dead(body)
            && GraveValid(d, out UnityEngine.Vector3 point) && Near(point, body.GetPosition(), 15f);
    }

    /// <summary>
    /// Yields the host first when it also plays (not dedicated), then each ready remote peer.
    /// </summary>
    private static IEnumerable<long> Peers()
    {
        if (!ZNet.instance.IsDedicated()) yield return Plugin.Host;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady()) yield return peer.m_uid;
    }

    private static void Broadcast(Packet p)
    {
        foreach (long peer in Peers()) Plugin.Send(peer, p);
    }

    /// <summary>
    /// Helper rules shared by starting and continuing: the helper owns a body, isn't the victim,
    /// has no pending ledger entry, and the victim is still waiting. When starting, the helper must
    /// also not already be the payer of another helped record. ReadHelper runs last because it
    /// writes into the record.
    /// </summary>
    private bool Valid(Death d, long peer, bool starting)
    {
        ZDO helper;
        return Owns(peer, helper = Body(peer)) && Profile(helper) != d.Owner && !ledger.Pending(Profile(helper))
            && Waiting(d) && GraveValid(d, out UnityEngine.Vector3 grave)
            && (!starting || !active.Values.Any(other => other.State.Helper != 0L && other.Payer == Profile(helper)))
            && ReadHelper(d, helper, grave, starting);
    }

    /// <summary>
    /// On start, snapshots the helper's position, ZDO and profile. Later calls reject a different
    /// helper or ZDO, or whatever Rules.Interrupted reports from the distance to Origin and a
    /// health drop.
    /// </summary>
    private bool ReadHelper(Death d, ZDO helper, UnityEngine.Vector3 grave, bool starting)
    {
        UnityEngine.Vector3 point = helper.GetPosition();
        float health = helper.GetFloat(ZDOVars.s_health, 1f);
        if (!Rules.Eligible(d.State.Victim, helper.GetOwner(), !Dead(helper), helper.GetBool(Client.HasStone, false),
                UnityEngine.Vector3.Distance(point, grave), Plugin.Configs.Range.Value)) return false;
        if (starting)
        {
            d.Origin = point; d.Assistant = helper.m_uid; d.Payer = Profile(helper);
        }
        else if (helper.m_uid != d.Assistant || Profile(helper) != d.Payer
            || Rules.Interrupted(Plugin.Configs.Motion.Value, Plugin.Configs.Damage.Value,
                UnityEngine.Vector3.Distance(point, d.Origin), health < d.Health)) return false;
        // Health is stored on each pass, so a drop between consecutive checks counts. For example,
        // readings of 80 then 75 pass true as the damage flag.
        d.Health = health; d.Point = grave;
        return true;
    }

    // The ZNet thread sets the sender before routing the message. Only origins
    // able to create a new record may claim the impossible zero owner here.
    internal void ReceiveFromPeer(long peer, ZPackage package)
    {
        // Creator checks per operation: Open must be created by the sender, Start must match the
        // creator of the recorded grave, and the other listed operations must carry the empty
        // ZDOID user. Anything else is refused.
        Packet p = Packet.Decode(package, (op, key, creator) =>
            op == Op.Open ? creator == peer
            : op == Op.Start ? active.TryGetValue(key, out Death record) && record.Grave.UserID == creator
            : op == Op.Withdraw || op == Op.Cancel || op == Op.Finish || op == Op.Arrived || op == Op.Paid ? creator == ZDOID.None.UserID
            : false);
        if (p.Key != 0L) Receive(peer, p);
    }

    internal void Receive(long peer, Packet p)
    {
        // Zero is used as the absent marker, for example Helper == 0 means no helper, so neither
        // value may be zero.
        if (p.Key == 0L || peer == 0L)
            return;
        // Handled before the Enabled check, so acknowledgements are still accepted after the
        // feature is switched off.
        if (p.Op == Op.Paid)
        {
            ZDO body = Body(peer);
            if (Owns(peer, body)) ledger.Ack(Profile(body), p.Key);
            return;
        }
        // With the feature disabled, only Arrived and Withdraw still reach an existing record.
        if (!Plugin.Configs.Enabled.Value && p.Op != Op.Arrived && p.Op != Op.Withdraw) return;
        if ((p.Op == Op.Start || p.Op == Op.Open) && nextRequest.TryGetValue(peer, out double limit) && Plugin.Now < limit) return;
        if (p.Op == Op.Start || p.Op == Op.Open) nextRequest[peer] = Plugin.Now + .25;
        if (p.Op == Op.Open) { Open(peer, p); return; }
        // For an unknown key, a Start gets an explicit Stop reply. Other operations are ignored.
        if (!active.TryGetValue(p.Key, out Death d)) { if (p.Op == Op.Start) Plugin.Send(peer, new Packet(Op.Stop, p.Key)); return; }
        Window window = d.State;
        switch (p.Op)
        {
            // Only the victim may withdraw, and not after arrival has been reported.
            case Op.Withdraw: if (peer == window.Victim && !d.Arrived) Close(d); break;
            case Op.Start:
                // Start fails if the grave differs, a helper is already bound, this peer is
                // helping another record, or Begin refuses. Valid is evaluated only when the
                // earlier checks pass, and it is passed as Begin's last argument.
                if (p.Grave != d.Grave || window.Helper != 0L || active.Values.Any(other => other.State.Helper == peer)
                    || !window.Begin(peer, Plugin.Nonce(), Plugin.Now, Plugin.Configs.Duration, Valid(d, peer, true)))
                {
                    Plugin.Send(peer, new Packet(Op.Stop, p.Key));
                }
                else Plugin.Send(peer, new Packet(Op.Channel, p.Key, window.Attempt, d.Grave, default, Plugin.Configs.Duration));
                break;
            case Op.Cancel: if (window.Cancel(peer, p.Attempt)) Plugin.Send(peer, new Packet(Op.Stop, p.Key, p.Attempt)); break;
            case Op.Finish:
                // Finish is honoured once per current attempt. It is accepted up to 8 s after
                // window.Finish, and a later or invalid Finish interrupts the attempt.
                if (peer == window.Helper && p.Attempt == window.Attempt && !window.Granted)
                {
                    if (Plugin.Now > window.Finish + Window.Latitude || !Valid(d, peer, false)) { Interrupt(d); break; }
                    if (window.Grant(peer, p.Attempt, Plugin.Now, true))
                    {
                        // The victim is sent the grave position that ReadHelper last stored in
                        // d.Point.
                        Plugin.Send(window.Victim, new Packet(Op.Return, d.Key, window.Attempt, d.Grave, d.Point));
                        Plugin.Trace("Authorised return " + d.Key);
                    }
                }
                break;
            // Arrived only sets a flag. RecordReturn confirms the body before success.
            case Op.Arrived: if (peer == window.Victim && window.Granted && p.Attempt == window.Attempt) d.Arrived = true; break;
        }
    }

    /// <summary>
    /// Opens a record for a waiting victim. A repeat for an active key from the same victim and
    /// grave only re-advertises it. A new record needs the peer's own dead body, time left, no
    /// other record for the victim and a body other than the last one opened for this peer.
    /// </summary>
    private void Open(long peer, Packet p)
    {
        if (active.TryGetValue(p.Key, out Death known))
        {
            if (known.State.Victim == peer && known.Grave == p.Grave) known.Advertise = 0;
            return;
        }
        ZDO body = Body(peer);
        if (!Owns(peer, body) || !Dead(body) || p.Time <= 0f || active.Values.Any(other => other.State.Victim == peer)
            || (lastBody.TryGetValue(peer, out ZDOID last) && last == body.m_uid)) return;
        Death d = new Death
        {
            Key = p.Key, Owner = Profile(body), Body = body.m_uid, Grave = p.Grave,
            Temporary = ZDOMan.instance.GetZDO(p.Grave)?.GetPrefab() == GraveRules.Temporary.GetStableHashCode(),
            State = new Window(peer, Plugin.Now + Math.Min(p.Time, Plugin.Configs.Seconds.Value))
        };
        if (!Waiting(d)) return;
        active.Add(d.Key, d); lastBody[peer] = body.m_uid;
        Plugin.Trace("Opened revival " + d.Key);
    }

    /// <summary>
    /// Stops and cancels the helper's attempt but leaves the record in active, so it keeps being
    /// checked and advertised.
    /// </summary>
    private static void Interrupt(Death d)
    {
        Window w = d.State;
        Plugin.Send(w.Helper, new Packet(Op.Stop, d.Key, w.Attempt));
        w.Cancel(w.Helper, w.Attempt);
    }

    /// <summary>
    /// Removes the record, retires a temporary grave, then broadcasts Celebrate on success or Closed
    /// otherwise. The grave ID is sent only for temporary graves.
    /// </summary>
    private void Close(Death d, bool success = false)
    {
        active.Remove(d.Key); d.State.Close();
        if (d.Temporary) TemporaryGrave.Retire(d.Grave, d.Key);
        Broadcast(new Packet(success ? Op.Celebrate : Op.Closed, d.Key, 0L, d.Temporary ? d.Grave : default, d.Point));
    }

    internal void Tick()
    {
        if (Plugin.Now < nextCheck) return;
        nextCheck = Plugin.Now + .15;
        foreach (Death d in active.Values.ToArray())
        {
            Window w = d.State;
            // Order matters. Expiry wins, a granted record only waits for RecordReturn, and the
            // Enabled and Waiting checks apply only before grant, because the returned body is no
            // longer dead.
            if (w.Expired(Plugin.Now)) { Close(d); continue; }
            if (w.Granted) { if (RecordReturn(d)) Close(d, true); continue; }
            if (!Plugin.Configs.Enabled.Value || !Waiting(d)) { Close(d); continue; }
            // The same 8 s grace as Finish applies to a helper who never sends one.
            if (w.Helper != 0L && (Plugin.Now > w.Finish + Window.Latitude || !Valid(d, w.Helper, false))) Interrupt(d);
            // Adverts repeat every 3 s with the seconds left. For example, Deadline 130 at Now 100
            // sends 30.
            if (Plugin.Now >= d.Advertise) { d.Advertise = Plugin.Now + 3; Broadcast(new Packet(Op.Available, d.Key, 0L, d.Grave, default, (float)(w.Deadline - Plugin.Now))); }
        }
        if (Plugin.Now < nextCollection) return;
        nextCollection = Plugin.Now + 3;
        ledger.RetryWrites();
        // Each pass re-sends a charge, with the ledger attempt and the profile, to every living
        // player whose profile ledger.TryGet finds.
        foreach (long peer in Peers())
        {
            ZDO body = Body(peer);
            if (Owns(peer, body) && !Dead(body) && ledger.TryGet(Profile(body), out long attempt))
                Plugin.Send(peer, new Packet(Op.Charge, attempt, Profile(body)));
        }
    }

    // A carried-away body is unavailable, so the first recoverable state after
    // arrival marks success without attaching to a particular ZDO identifier.
    private bool RecordReturn(Death d)
    {
        ZDO body = Body(d.State.Victim);
        // Success needs arrival, a living body of the victim's profile that is a different ZDO
        // from the dead one, within 8 m of the grave point, and Complete accepting. Only then is
        // the payer recorded.
        if (!d.Arrived || !Owns(d.State.Victim, body) || Profile(body) != d.Owner || body.m_uid == d.Body || Dead(body)
            || !Near(body.GetPosition(), d.Point, 8f) || !d.State.Complete(d.State.Victim, Plugin.Now, true)) return false;
        ledger.Record(d.Payer, d.State.Attempt); nextCollection = 0;
        return true;
    }
}
