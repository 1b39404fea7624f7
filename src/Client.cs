/*
 * Tracks two roles for the local player: a fallen ally waiting to be revived (`fallen`) and a
 * helper channeling a revival (`ritual`). On death, the prefix records a `Fallen`. `Created` tags
 * the grave's ZDO with its key, `Delay` stretches the vanilla respawn, and the finalizer creates a
 * temporary grave when needed. `Tick` sends `Open` until an `Available` reply matches. A `Return`
 * packet starts `Respawn(true)`, which steers `FindSpawnPoint` to the grave and lets `Spawned`
 * restore health, skills and gear. As helper, hover and interact send `Start`, and a `Channel`
 * packet begins the ritual. `Tick` then either sends `Finish` or `Cancel`s it, and `Draw` renders
 * whichever state is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RevivalStone;

[HarmonyPatch]
internal sealed class Client : IDisposable
{
  /// <summary>
  /// `Mark` holds the fallen's key on the grave ZDO. `HasStone` is a flag on the player's ZDO,
  /// rewritten by `Tick` when carrying changes.
  /// </summary>
  internal const string Mark = "TorleLix_RS_death", HasStone = "TorleLix_RS_carried";
  /// <summary>
  /// `Pay` stores receipts under this prefix plus the world UID, and reads the unsuffixed key only
  /// as a fallback.
  /// </summary>
  private const string LastCharge = "TorleLix_RS_paid";
  private static Player Me => Player.m_localPlayer;
  /// <summary>
  /// Maps a fallen key to its grave and expiry time; entries are pruned in `Tick` and rechecked
  /// before any use.
  /// </summary>
  private readonly Dictionary<long, (ZDOID Grave, double Until)> offers = [];
  private readonly RescuePanel panel = new();
  private Fallen fallen;
  private Ritual ritual;
  /// <summary>
  /// True only between the OnDeath prefix and its finalizer, so grave setup and respawn requests
  /// made during death are tied to the current `fallen`.
  /// </summary>
  private bool dying;
  private double poll;
  private double noticeUntil;
  private string notice;
  private double nextHoverLog;
  private bool reportedObstruction;
  private bool hoverFilterFailed;
  private double nextPromptLog;

  /// <summary>
  /// `RegistrationLimit` is 10 s after death and `Deadline` is death plus the configured wait.
  /// `Accepted` becomes true only if a matching `Available` reply arrives before
  /// `RegistrationLimit`.
  /// </summary>
  private sealed class Fallen
  {
    internal long Profile;
    internal long Attempt;
    internal ZDOID Grave;
    internal Vector3 Point;
    internal ZPackage Skills;
    internal double Deadline;
    internal double Retry;
    internal double SpawnLimit;
    internal double RegistrationLimit;
    internal bool Delayed;
    internal bool Accepted;
    internal bool Returning;
    internal bool Placed;
    internal bool EmptyAtDeath;
    internal bool SawSetup;
    internal bool Temporary;
    internal long Key = Plugin.Nonce();
    internal readonly RespawnShortcut Shortcut = new();
  }

  /// <summary>
  /// `Health` is re-baselined every tick, so a drop means new damage. `Submitted` marks that
  /// `Finish` has been sent.
  /// </summary>
  private sealed class Ritual
  {
    internal long Key;
    internal long Attempt;
    internal ZDOID Grave;
    internal Vector3 Origin;
    internal float Health;
    internal float Duration;
    internal double Start;
    internal bool Hurt;
    internal bool Submitted;
  }

  private void Tell(string message)
  {
    // `Draw` shows the notice for 4 seconds.
    noticeUntil = Plugin.Now + 4;
    notice = message;
    Plugin.Trace(message);
  }

  [HarmonyPatch(typeof(Player), nameof(Player.OnDeath)), HarmonyPrefix]
  private static void BeforeDeath(Player __instance)
  {
    var client = Plugin.Local;
    // On a server with no ready peers nobody could help, so death is left to vanilla.
    if (client == null || __instance != Me || !Plugin.Configs.Enabled.Value ||
      (ZNet.instance.IsServer() && !ZNet.instance.GetPeers().Any(x => x.IsReady()))) return;
    try
    {
      // Dying ends any ritual this player was channeling, and the server is told via `Cancel`.
      client.Abort();
      var fallen = new Fallen
      {
        Profile = Me.GetPlayerID(),
        RegistrationLimit = Plugin.Now + 10,
        Deadline = Plugin.Now + Plugin.Configs.Seconds.Value
      };
      fallen.EmptyAtDeath = Me.GetInventory().NrOfItems() == 0;
      // With an empty inventory, vanilla may leave no grave, so the body's point is kept for a
      // temporary grave; otherwise `Point` later comes from the `Return` packet.
      if (fallen.EmptyAtDeath) fallen.Point = Me.GetCenterPoint();
      // Saved in the prefix, before the original OnDeath body runs; `Spawned` reloads this
      // snapshot.
      if (Plugin.Configs.Skills.Value) { fallen.Skills = new(); Me.GetSkills().Save(fallen.Skills); }
      client.fallen = fallen;
      client.dying = true;
    }
    catch (Exception exception) { Plugin.Error(exception); }
  }

  [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup)), HarmonyPostfix]
  private static void Created(TombStone __instance, long __1)
  {
    var client = Plugin.Local;
    // `__1` is the owner ID passed to Setup, so only the dying player's own grave is tagged.
    if (client == null || !client.dying || client.fallen?.Profile != __1) return;
    client.fallen.SawSetup = true;
    var netView = __instance.GetComponent<ZNetView>();
    // `SawSetup` is recorded even when this client cannot write the ZDO, so the finalizer knows a
    // grave exists.
    if (!netView || !netView.IsValid() || !netView.IsOwner()) return;
    var zdo = netView.GetZDO();
    zdo.Set(Mark, client.fallen.Key);
    client.fallen.Grave = zdo.m_uid;
  }

  [HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn)), HarmonyPrefix]
  private static void Delay(ref float __0, bool __1)
  {
    var client = Plugin.Local;
    if (client == null || !__1 || client.fallen == null) return;
    if (client.dying)
    {
      client.fallen.Delayed = true;
      // The vanilla respawn is pushed 2 s past the wait (e.g. 30 s becomes 32 s), so `Tick`'s
      // deadline handling runs first.
      __0 = Plugin.Configs.Seconds.Value + 2;
      return;
    }
    // A respawn requested outside death that is not a revival abandons the offer.
    if (!client.fallen.Returning) client.Withdraw();
  }

  /// <summary>
  /// A finalizer runs even if OnDeath throws, so `dying` is always cleared here.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.OnDeath)), HarmonyFinalizer]
  private static void AfterDeath(Player __instance)
  {
    var client = Plugin.Local;
    if (client == null || __instance != Me || !client.dying || client.fallen == null) return;
    client.dying = false;
    var fallen = client.fallen;
    // If no respawn request came during death, there is nothing to delay and the record is
    // dropped.
    if (!fallen.Delayed) { client.fallen = null; return; }
    if (GraveRules.NeedsMarker(fallen.EmptyAtDeath, fallen.SawSetup, fallen.Grave))
    {
      try
      {
        fallen.Grave = TemporaryGrave.Create(__instance, fallen.Point, fallen.Profile,
          fallen.Key, fallen.Deadline);
        fallen.Temporary = fallen.Grave != ZDOID.None;
      }
      catch (Exception exception) { Plugin.Error(exception); }
    }
    // Without any grave no helper can act, so a normal respawn is requested 10 s later.
    if (fallen.Grave == ZDOID.None) client.Respawn(false, 10);
  }

  private void Withdraw()
  {
    var fallen = this.fallen;
    // Cleared before the request, so re-entry through the `Delay` patch finds nothing left to
    // withdraw.
    this.fallen = null;
    if (fallen == null) return;
    if (fallen.Temporary) TemporaryGrave.Retire(fallen.Grave, fallen.Key);
    Plugin.Request(new(Op.Withdraw, fallen.Key, 0, default, default, 0));
  }

  /// <summary>
  /// A revival sets `Returning` and a 30 s window for spawning. Otherwise the offer is withdrawn.
  /// </summary>
  private void Respawn(bool revive, float delay = 0)
  {
    if (fallen == null || fallen.Returning) return;
    if (revive)
    {
      fallen.Returning = true;
      fallen.SpawnLimit = Plugin.Now + 30;
    }
    else Withdraw();
    // The delayed respawn queued during death is cancelled before a new one is requested with the
    // given delay.
    Game.instance.CancelInvoke("_RequestRespawn");
    Game.instance.RequestRespawn(delay, true);
  }

  [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture"), HarmonyPostfix]
  private static void ShowCursor()
  {
    var fallen = Plugin.Local?.fallen;
    if (fallen != null && !fallen.Returning)
    {
      // While waiting, the cursor is freed so the panel's respawn button can be clicked.
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
    }
  }

  [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint)), HarmonyPrefix]
  private static bool ChooseSpawn(ref Vector3 __0, ref bool __1, ref bool __result)
  {
    var client = Plugin.Local;
    var fallen = client?.fallen;
    if (fallen == null || !fallen.Returning) return true;
    fallen.Placed = false;
    // An expired window or a different profile falls back to vanilla spawn selection.
    if (Plugin.Now >= fallen.SpawnLimit || Game.instance.GetPlayerProfile().GetPlayerID() != fallen.Profile)
    {
      client.Withdraw();
      return true;
    }
    // Setting the reference position makes the grave area load. Until it is ready, the method
    // returns false with `__result` false, so the spawn search fails and is retried.
    ZNet.instance.SetReferencePosition(fallen.Point);
    __result = false;
    __1 = false;
    if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(fallen.Point)) return false;
    if (Placement.TryFind(fallen.Point, Floor, Clear, out var target))
    {
      __0 = target;
      // Returning false skips the original method, and `Placed` lets `Spawned` confirm the spot
      // came from here.
      fallen.Placed = __result = true;
      return false;
    }
    client.Withdraw();
    client.Tell("No room near the grave. Respawning normally.");
    return true;
  }

  private static float? Floor(Vector3 point)
  {
    // Null when the zone system is missing or no floor is found.
    return ZoneSystem.instance && ZoneSystem.instance.FindFloor(point, out var floor) ? floor : null;
  }

  private static bool Clear(Vector3 point)
  {
    // A 0.35 m capsule from 0.4 m to 1.45 m above the point, ignoring triggers, must hit nothing.
    return ZNetScene.instance.IsAreaReady(point) &&
      !Physics.CheckCapsule(point + Vector3.up * 0.4f, point + Vector3.up * 1.45f, 0.35f,
        Physics.DefaultRaycastLayers,
        QueryTriggerInteraction.Ignore);
  }

  [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer)), HarmonyPostfix]
  private static void Spawned(Player __result)
  {
    var client = Plugin.Local;
    var fallen = client?.fallen;
    if (fallen == null || !__result) return;
    // Any mismatch, including landing more than 5 m from the grave point, abandons the revival.
    if (!fallen.Placed || !fallen.Returning || Plugin.Now >= fallen.SpawnLimit ||
      fallen.Profile != __result.GetPlayerID() ||
      Vector3.Distance(fallen.Point, __result.transform.position) > 5)
    {
      client.Withdraw();
      return;
    }
    // `fallen` is cleared before `Arrived` is sent, so later respawn hooks ignore this player.
    client.fallen = null;
    Plugin.Request(new(Op.Arrived, fallen.Key, fallen.Attempt));
    if (fallen.Temporary) TemporaryGrave.Retire(fallen.Grave, fallen.Key);
    try
    {
      __result.SetHealth(Rules.Health(__result.GetMaxHealth(), Plugin.Configs.Percent.Value));
      if (fallen.Skills != null && Plugin.Configs.Skills.Value)
      {
        fallen.Skills.SetPos(0);
        __result.GetSkills().Load(fallen.Skills);
      }
      client.Tell("The flame has called you back.");
      // Gear is taken only from a real grave that still carries this key and owner and is not in
      // use; otherwise the player is told to collect it.
      if (fallen.Temporary || !Plugin.Configs.Loot.Value) return;
      var grave = ZNetScene.instance.FindInstance(fallen.Grave);
      var container = grave ? grave.GetComponent<Container>() : null;
      var zdo = ZDOMan.instance.GetZDO(fallen.Grave);
      if (!container || zdo == null || zdo.GetLong(Mark, 0) != fallen.Key ||
        zdo.GetLong(ZDOVars.s_owner, 0) != fallen.Profile || container.IsInUse() ||
        !container.TakeAll(__result)) client.Tell("Revived. Gather your gear at the grave.");
    }
    catch (Exception exception) { Plugin.Error(exception); client.Tell("Revived. Check your grave for gear."); }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.OnDamaged)), HarmonyPostfix]
  private static void Damaged(Player __instance)
  {
    // Any damage during a ritual flags it for `Rules.Interrupted`.
    if (__instance == Me && Plugin.Local?.ritual != null) Plugin.Local.ritual.Hurt = true;
  }

  private void Abort()
  {
    if (ritual == null) return;
    Plugin.Request(new(Op.Cancel, ritual.Key, ritual.Attempt));
    ritual = null;
    Tell("Ritual interrupted. The flame fades.");
  }

  internal void Receive(Packet p)
  {
    switch (p.Op)
    {
      case Op.Available:
        // The expiry is capped at 7 s: `Time` 20 gives now+7, while `Time` 3 gives now+3.
        offers[p.Key] = (p.Grave, Plugin.Now + Math.Min(7, p.Time));
        if (fallen?.Key == p.Key && fallen.Grave == p.Grave && Plugin.Now < fallen.RegistrationLimit) fallen.Accepted = true;
        break;
      case Op.Channel:
        // The helper refuses with `Cancel` if dead, already channeling or without a stone.
        if (!Me || Me.IsDead() || ritual != null || Stone.Find(Me) == null)
        {
          Plugin.Request(new(Op.Cancel, p.Key, p.Attempt));
          break;
        }
        // Clears any notice so the progress bar shows.
        noticeUntil = 0;
        ritual = new()
        {
          Key = p.Key,
          Grave = p.Grave,
          Attempt = p.Attempt,
          Start = Plugin.Now,
          Duration = p.Time,
          Origin = Me.transform.position,
          Health = Me.GetHealth()
        };
        break;
      case Op.Stop:
        // A non-zero attempt must match the running ritual. Attempt 0 reports failure only when no
        // ritual is running.
        if (p.Attempt != 0)
        {
          if (ritual?.Key != p.Key || ritual.Attempt != p.Attempt) break;
          ritual = null;
        }
        else if (ritual != null) break;
        Tell("Ritual failed. Check range, time, stone or another helper.");
        break;
      case Op.Return:
        // The request is ignored unless it matches this death, the wait is still valid and the
        // player is still dead.
        if (fallen?.Key != p.Key || fallen.Grave != p.Grave || fallen.Returning ||
          !Rules.CanReturn(Plugin.Now, fallen.Deadline, fallen.RegistrationLimit, fallen.Accepted) ||
          !Me || !Me.IsDead() || !Plugin.Configs.Enabled.Value) break;
        fallen.Attempt = p.Attempt;
        // The server's point replaces the death point as the spawn target.
        fallen.Point = p.Point;
        Respawn(true, 0);
        break;
      case Op.Charge:
        // For `Charge`, the `Attempt` field carries the player ID being charged.
        if (Me && Me.GetPlayerID() == p.Attempt) Pay(p.Key);
        break;
      case Op.Closed:
      case Op.Celebrate:
        offers.Remove(p.Key);
        TemporaryGrave.Retire(p.Grave, p.Key);
        // A closed offer sends a still-waiting ally to a normal respawn.
        if (fallen?.Key == p.Key && !fallen.Returning) Respawn(false, 0);
        if (ritual?.Key == p.Key)
        {
          ritual = null;
          Tell(p.Op == Op.Celebrate ? "Your ally has returned." : "The chance to revive has passed.");
        }
        if (p.Op == Op.Celebrate) Effects.Play(p.Point);
        break;
    }
  }

  private void Pay(long id)
  {
    if (!Me || Me.IsDead()) return;
    string worldReceipt = LastCharge + "_" + ZNet.instance.GetWorldUID();
    string raw;
    // A receipt saved under the per-world key takes precedence over the legacy key.
    if (!Me.m_customData.TryGetValue(worldReceipt, out raw)) Me.m_customData.TryGetValue(LastCharge, out raw);
    long paid;
    if (!Payment.ReadReceipt(raw, out paid))
    {
      Tell("Damaged revival receipt. Check your character backup.");
      return;
    }
    // `Settle` takes a callback that removes one stone and another that stores the new receipt;
    // `Paid` is sent only on success.
    if (Payment.Settle(id, paid,
      () =>
      {
        var item = Stone.Find(Me);
        return item != null && Me.GetInventory().RemoveItem(item, 1);
      },
      v => Me.m_customData[worldReceipt] = v.ToString())) Plugin.Request(new(Op.Paid, id));
    else Tell("Carry 1 Revival Stone to settle your last revival.");
  }

  internal void Tick()
  {
    if (Plugin.Now >= poll)
    {
      // Stone checks and offer pruning run at most every 0.3 s.
      poll = Plugin.Now + 0.3;
      if (Me && !Me.IsDead())
      {
        var zdo = Me.GetComponent<ZNetView>()?.GetZDO();
        bool carried = Plugin.Configs.Enabled.Value && Stone.Find(Me) != null;
        // Written only on change, to avoid needless ZDO updates.
        if (zdo != null && zdo.GetBool(HasStone, false) != carried) zdo.Set(HasStone, carried);
      }
      // `ToArray` snapshots the keys so removal does not disturb enumeration.
      foreach (long key in offers.Where(x => x.Value.Until <= Plugin.Now).Select(x => x.Key).ToArray())
        offers.Remove(key);
    }

    var fallen = this.fallen;
    if (fallen != null && !fallen.Returning && !dying)
    {
      // Being alive again while still waiting means the player came back another way, so the offer
      // is withdrawn.
      if (Me && !Me.IsDead()) Withdraw();
      else if (!Plugin.Configs.Enabled.Value || Plugin.Now >= fallen.Deadline ||
        (!fallen.Accepted && Plugin.Now >= fallen.RegistrationLimit) ||
        (fallen.Shortcut.Pressed(RespawnInput.Typing(), ZInput.GetButton("Use"),
          ZInput.GetButtonDown("Use")))) Respawn(false);
      else if (!fallen.Accepted && Plugin.Now >= fallen.Retry)
      {
        // `Open` is resent every 0.65 s with the seconds left until `Deadline`, until `Accepted`.
        fallen.Retry = Plugin.Now + 0.65;
        Plugin.Request(new(Op.Open, fallen.Key, 0, fallen.Grave, default,
          (float)(fallen.Deadline - Plugin.Now)));
      }
    }

    var ritual = this.ritual;
    if (ritual == null) return;
    // A ritual is dropped 48 s after its expected end, whether or not the server answered.
    if (Plugin.Now > ritual.Start + ritual.Duration + 48)
    {
      this.ritual = null;
      return;
    }
    if (ritual.Submitted) return;
    var grave = ZDOMan.instance.GetZDO(ritual.Grave);
    // Each tick checks stone, range to the grave and the configured movement and damage limits;
    // any failure aborts and sends `Cancel`.
    if (!Me || Me.IsDead() || grave == null || Stone.Find(Me) == null ||
      Vector3.Distance(Me.transform.position, grave.GetPosition()) > Plugin.Configs.Range.Value ||
      Rules.Interrupted(Plugin.Configs.Motion.Value, Plugin.Configs.Damage.Value,
        Vector3.Distance(Me.transform.position, ritual.Origin), ritual.Hurt || Me.GetHealth() < ritual.Health))
    {
      Abort();
      return;
    }
    // Re-baselining means the next tick compares only against health lost since this one.
    ritual.Health = Me.GetHealth();
    if (Plugin.Now >= ritual.Start + ritual.Duration)
    {
      ritual.Submitted = true;
      Plugin.Request(new(Op.Finish, ritual.Key, ritual.Attempt));
    }
  }

  public void Dispose()
  {
    panel.Dispose();
  }

  internal void Draw()
  {
    if (fallen != null && !fallen.Returning)
    {
      panel.Wait(fallen.Deadline - Plugin.Now, Plugin.Configs.ShowTime, RespawnNormally);
      return;
    }
    if (ritual != null)
    {
      // Progress is elapsed over duration, e.g. 3 s of 6 s gives 0.5, clamped to 0–1.
      panel.Channel(Mathf.Clamp01((float)(Plugin.Now - ritual.Start) / ritual.Duration), ritual.Submitted);
      return;
    }
    if (Plugin.Now < noticeUntil) panel.Notify(notice);
    else panel.Hide();
  }

  private void RespawnNormally()
  {
    if (Plugin.Local == this && fallen is { Returning: false }) Respawn(false);
  }

  /// <summary>
  /// Requires exactly one int-returning `Physics.RaycastNonAlloc` call, searches backwards from it
  /// for the array load, and checks that load is `this.m_raycastHoverHits`. After the call, the
  /// count left on the stack goes to `FilterHits` with the array and `this`, and the returned count
  /// replaces it.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject)), HarmonyTranspiler]
  internal static IEnumerable<CodeInstruction> FilterHoverRay(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var ray = code.FindAll(i => i.opcode == System.Reflection.Emit.OpCodes.Call &&
      i.operand is System.Reflection.MethodInfo { DeclaringType: var type, Name: var name,
        ReturnType: var result } && type == typeof(Physics) &&
      name == nameof(Physics.RaycastNonAlloc) && result == typeof(int));
    int rayIndex = ray.Count == 1 ? code.IndexOf(ray[0]) : -1;
    int hits = rayIndex < 0 ? -1 : code.FindLastIndex(rayIndex, i =>
      i.opcode == System.Reflection.Emit.OpCodes.Ldfld &&
      i.operand is System.Reflection.FieldInfo { FieldType: var type } &&
      type == typeof(RaycastHit[]));
    // `hits < 1` also keeps `hits - 1` a valid index.
    if (hits < 1 || code[hits - 1].opcode != System.Reflection.Emit.OpCodes.Ldarg_0 ||
      code[hits].operand is not System.Reflection.FieldInfo { DeclaringType: var owner,
        Name: "m_raycastHoverHits" } || owner != typeof(Player))
    {
      Plugin.Warn("Unrecognized FindHoverObject. Leaving the original grave hover ray unchanged.");
      return code;
    }
    code.InsertRange(rayIndex + 1,
    [
      new(System.Reflection.Emit.OpCodes.Ldarg_0),
      new(System.Reflection.Emit.OpCodes.Ldfld, code[hits].operand),
      new(System.Reflection.Emit.OpCodes.Ldarg_0),
      new(System.Reflection.Emit.OpCodes.Call, typeof(Client).GetMethod(nameof(FilterHits),
        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
    ]);
    return code;
  }

  // Remove only a dead tombstone owner nearer than the targeted grave. This runs every hover
  // frame, so avoid logging and globally searching characters on the fast path.
  private static int FilterHits(int count, RaycastHit[] hits, Player viewer)
  {
    // Without offers, or with bad inputs, the count passes through unchanged.
    var client = Plugin.Local;
    if (client == null || client.hoverFilterFailed || client.offers.Count == 0 ||
      !viewer || viewer != Me || !Plugin.Configs.Enabled.Value || hits == null ||
      count < 0 || count > hits.Length || viewer.IsDead()) return count;
    double now = Plugin.Now;
    // Debug tracing is throttled to once per second.
    bool trace = Plugin.Configs.Debug.Value && now >= client.nextHoverLog;
    if (trace)
    {
      client.nextHoverLog = now + 1;
      Plugin.Trace("Grave hover hits: " + string.Join(", ", hits.Take(count).Select(
        h => h.collider ? $"{h.collider.name} {h.distance:F2}m" : "missing")));
    }
    int visible = count;
    try { client.RemoveObstructions(hits, ref visible, now); }
    catch (Exception exception)
    {
      // After one exception, filtering stops for the session and the count reached so far is
      // returned.
      client.hoverFilterFailed = true;
      Plugin.Warn("Disabling the grave hover filter for this session. " + exception);
      return visible;
    }
    if (visible < count && !client.reportedObstruction)
    {
      client.reportedObstruction = true;
      Plugin.LogInfo("Grave hover detected the dead owner in front of their grave and ignored the body.");
    }
    if (trace) Plugin.Trace($"Grave hover ignored {count - visible} matching body hits.");
    return visible;
  }

  /// <summary>
  /// For each hit on a marked grave with a live offer, every nearer hit on that grave owner's
  /// waiting body is removed, and the array is compacted. Example: [body 1 m, grave 2 m], i=1. The
  /// body is removed, the grave shifts to index 0, and `i` steps back so the loop ends with count
  /// 1.
  /// </summary>
  internal void RemoveObstructions(RaycastHit[] hits, ref int count, double now)
  {
    for (int i = 0; i < count; i++)
    {
      var collider = hits[i].collider;
      var stone = collider ? collider.GetComponentInParent<TombStone>() : null;
      if (!stone) continue;
      var netView = stone.GetComponent<ZNetView>();
      if (!netView || !netView.IsValid()) continue;
      var zdo = netView.GetZDO();
      long key = zdo.GetLong(Mark, 0);
      if (key == 0 || !offers.TryGetValue(key, out var offer) ||
        offer.Grave != zdo.m_uid || now >= offer.Until) continue;
      long owner = zdo.GetLong(ZDOVars.s_owner, 0);
      if (owner == 0) continue;
      float limit = hits[i].distance;
      for (int j = count - 1; j >= 0; j--)
      {
        if (hits[j].distance >= limit || !IsWaitingBody(hits[j].collider, owner)) continue;
        count--;
        Array.Copy(hits, j + 1, hits, j, count - j);
        hits[count] = default;
        // A removal before `i` shifts the current hit down one slot.
        if (j < i) i--;
      }
    }
  }

  /// <summary>
  /// A body is the owner's `Player` or the ragdoll that owner's player currently has. The local
  /// player is excluded, and death is read from `IsDead` or the ZDO dead flag.
  /// </summary>
  private static bool IsWaitingBody(Collider collider, long owner)
  {
    if (!collider) return false;
    var player = collider.GetComponentInParent<Player>();
    if (!player)
    {
      var remains = collider.GetComponentInParent<Ragdoll>();
      if (!remains) return false;
      player = Player.GetPlayer(owner);
      if (!player || player.GetRagdoll() != remains) return false;
    }
    if (player == Me || player.GetPlayerID() != owner) return false;
    if (player.IsDead()) return true;
    var netView = player.GetComponent<ZNetView>();
    return netView && netView.IsValid() && netView.GetZDO().GetBool(ZDOVars.s_dead, false);
  }

  private static string ReviveHint(TombStone stone)
  {
    string owner = stone.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_ownerName, "");
    string hint = Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace</b></color> + " +
      "<color=yellow><b>$KEY_Use</b></color>] $rs_revive");
    if (!string.IsNullOrWhiteSpace(owner))
      hint += " <color=#FFA13C>" + owner.Replace("<", "").Replace(">", "") + "</color>";
    return hint + Localization.instance.Localize(" <color=#D9B989>" +
      "($rs_stone ×1)</color>");
  }

  /// <summary>
  /// Returns the key only for a live offer on this exact grave while the local player can act and
  /// carries a stone. `grave` is set whenever the ZDO is valid.
  /// </summary>
  private static long Offer(TombStone stone, out ZDOID grave)
  {
    grave = default;
    var client = Plugin.Local;
    if (client == null || !Plugin.Configs.Enabled.Value ||
      !Me || Me.IsDead() || client.ritual != null) return 0;
    var netView = stone.GetComponent<ZNetView>();
    if (!netView || !netView.IsValid()) return 0;
    var zdo = netView.GetZDO();
    long key = zdo.GetLong(Mark, 0);
    grave = zdo.m_uid;
    return key != 0 && client.offers.TryGetValue(key, out var offer) && offer.Grave == grave &&
      Plugin.Now < offer.Until && Stone.Find(Me) != null ? key : 0;
  }

  [HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText)), HarmonyPostfix]
  private static void Hover(TombStone __instance, ref string __result)
  {
    bool vanilla = !string.IsNullOrWhiteSpace(__result);
    bool temporaryGrave = __instance.GetComponent<TemporaryGrave>();
    bool offered = (temporaryGrave || vanilla) && Offer(__instance, out _) != 0;
    // Temporary graves show only the revive hint or nothing. Vanilla graves get the hint appended
    // only when they already have text.
    if (temporaryGrave) __result = offered ? ReviveHint(__instance) : "";
    else if (offered) __result += "\n" + ReviveHint(__instance);
    var client = Plugin.Local;
    if (client != null && Plugin.Configs.Debug.Value && Plugin.Now >= client.nextPromptLog)
    {
      client.nextPromptLog = Plugin.Now + 1;
      Plugin.Trace($"Grave hover text: vanilla={vanilla}, revive={offered}, " +
        $"channeling={client.ritual != null}");
    }
  }

  [HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact)), HarmonyPrefix]
  private static bool Interact(TombStone __instance, Humanoid __0, bool __1, bool __2,
    ref bool __result)
  {
    ZDOID grave = default;
    // Only the local player's interaction with `__2` set and `__1` clear can start a revival.
    long key = __2 && !__1 && __0 == Me ? Offer(__instance, out grave) : 0;
    if (key == 0)
    {
      // Temporary graves swallow all other interactions. Vanilla graves keep their normal
      // behaviour.
      if (!__instance.GetComponent<TemporaryGrave>()) return true;
      __result = false;
      return false;
    }
    __result = true;
    // Range is checked here, and `Tick` rechecks it while channeling.
    if (Vector3.Distance(Me.transform.position, __instance.transform.position) >
      Plugin.Configs.Range.Value) Plugin.Local.Tell("Step closer to the grave.");
    else
    {
      Plugin.Local.Tell("Kindling the rune…");
      Plugin.Request(new(Op.Start, key, 0, grave));
    }
    return false;
  }
}
