/*
 * The start: does the host's part (BepInEx's and the game's) through the stand-ins in stubs/, so the
 * plug-in can be played from a console. It sets BepInEx's config folder, creates Plugin as BepInEx
 * does, builds a world of the stand-in game with its own prefabs, raises Jotunn's events in the order
 * a game start does, and runs a listen session: the local player "Tester" and a remote player "Ally"
 * on a connected peer. It then reads one command a line from standard input and prints what each
 * did and what a player would see change: the plug-in's panel, dead or alive, and each packet on
 * the plug-in's channel to or from the remote peer. The plug-in is reached only through the host's
 * calls: Awake, Update, the patched game methods and the peer's RPC channel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using RevivalStone;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

internal sealed class Program
{
    private const float Frame = 0.1f;
    private const string Usage = "usage: wait SECONDS | set SECTION KEY VALUE | show | die | press Use|AltUse | click | chat on|off | " +
        "give ITEM COUNT | hit AMOUNT | goto X Z | aim X Z | skill NAME LEVEL | ally die|open|withdraw|start|finish|cancel|return|pay | " +
        "ally goto X Z | ally stone on|off";
    /// <summary>The plug-in's RPC channel, as Plugin registers it on each peer.</summary>
    internal const string Channel = "TorleLix_RS_v1";
    private const long HostSession = 1001, AllySession = 2002, TesterID = 101, AllyID = 202;
    private readonly Plugin plugin;
    private readonly ZNetPeer ally;
    /// <summary>What the last command left on screen, by line name, and the packets already printed.</summary>
    private readonly Dictionary<string, string> seen = new();
    private int printed, played;
    private readonly HashSet<ParticleSystem> shown = new();
    /// <summary>The remote player's current death: the key and grave it sent, and its deadline.</summary>
    private long allyKey;
    private ZDOID allyGrave;
    private float allyDeadline;
    /// <summary>The death key, attempt and grave of the last packet Ally sent or received, and the last Return and Charge it got.</summary>
    private (long Key, long Attempt, ZDOID Grave) last;
    private Packet returned, charge;

    private Program(Plugin plugin, ZNetPeer ally) { this.plugin = plugin; this.ally = ally; }

    private static void Main(string[] args)
    {
        Program world = Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        int patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        BepInPlugin info = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<BepInPlugin>(typeof(Plugin));
        System.Console.WriteLine($"loaded {info.Name} {info.Version}: enabled {world.plugin.enabled}, {patched} methods patched, settings {world.plugin.Config.ConfigFilePath}");
        for (string line; (line = System.Console.ReadLine()) != null;) System.Console.WriteLine($"> {line}\n{world.Run(line)}");
    }

    /// <summary>
    /// BepInEx loads the plug-in before the game builds its world, so Plugin's hooks are in place
    /// when Jotunn raises its events.
    /// </summary>
    internal static Program Start(string config)
    {
        Paths.ConfigPath = Path.GetFullPath(config);
        Plugin plugin = new GameObject("BepInEx_Manager", typeof(Plugin)).GetComponent<Plugin>();
        new ZDOMan(HostSession);
        GameObject main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Game), typeof(ZoneSystem),
            typeof(Chat));
        Camera.main = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera)).GetComponent<Camera>();
        main.GetComponent<ZNet>().m_worldUID = 42;
        GameObject[] items = [Item("SurtlingCore", typeof(MeshFilter), typeof(MeshRenderer)), Item("Stone"), Item("Wood")];
        GameObject[] stations = new[] { "piece_workbench", "forge", "blackforge", "piece_artisanstation", "piece_magetable" }
            .Select(name => GameObject.Prefab(name, typeof(CraftingStation), typeof(ZNetView))).ToArray();
        GameObject[] prefabs =
        [
            GameObject.Prefab("player", typeof(Player), typeof(ZNetView), typeof(Collider)),
            GameObject.Prefab("Player_tombstone", typeof(TombStone), typeof(Container), typeof(ZNetView), typeof(Collider)), .. items, .. stations
        ];
        // A body's sphere is round its centre point; a grave's, a little smaller, is round the grave.
        prefabs[0].GetComponent<Collider>().center = Vector3.up;
        prefabs[1].GetComponent<Collider>().radius = 0.4f;
        ZNetScene scene = main.GetComponent<ZNetScene>();
        foreach (GameObject prefab in prefabs)
        {
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        main.GetComponent<ObjectDB>().m_items.AddRange(items);
        main.GetComponent<ObjectDB>().UpdateRegisters();
        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ItemManager.RaiseItemsRegistered();
        PrefabManager.RaisePrefabsRegistered();
        Game game = main.GetComponent<Game>();
        game.m_playerProfile = new PlayerProfile(TesterID, "Tester");
        game.SpawnPlayer(Vector3.zero);
        // The remote player's body is a ZDO of its peer's session; the scene shows it as an object.
        ZNetPeer ally = new ZNetPeer { m_uid = AllySession, m_characterID = AllyBody(new Vector3(3, 0, 0)) };
        main.GetComponent<ZNet>().OnNewConnection(ally);
        Program world = new Program(plugin, ally);
        Time.Step(Frame);
        world.Changes();
        return world;
    }

    /// <summary>A living body of the remote player, a ZDO of its peer's session at the point.</summary>
    private static ZDOID AllyBody(Vector3 point)
    {
        ZDO body = ZDOMan.instance.CreateNewZDO(point, "player".GetStableHashCode(), AllySession);
        body.Set(ZDOVars.s_playerID, AllyID); body.Set(ZDOVars.s_playerName, "Ally"); body.Set(ZDOVars.s_health, 100f);
        return body.m_uid;
    }

    private static GameObject Item(string name, params Type[] model)
    {
        GameObject item = GameObject.Prefab(name, [typeof(ItemDrop), typeof(ZNetView), .. model]);
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = item;
        data.m_shared.m_name = name;
        return item;
    }

    /// <summary>A stack of a game item, as a player carries it.</summary>
    private static ItemDrop.ItemData Carried(GameObject item, int count)
    {
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = count;
        return data;
    }

    /// <summary>Runs one command line and says what it did, or the usage line, then what changed on screen.</summary>
    internal string Run(string line)
    {
        string said = Act(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        string changed = Changes();
        return changed.Length == 0 ? said : said + "\n" + changed;
    }

    /// <summary>A player's action takes effect in the frame that follows it.</summary>
    private static string Then(string said)
    {
        Time.Step(Frame);
        return said;
    }

    private string Act(string[] words)
    {
        Player me = Player.m_localPlayer;
        switch (words)
        {
            case ["wait", var text] when Number(text) is float seconds && seconds >= 0:
                int frames = (int)Math.Round(seconds / Frame);
                for (int i = 0; i < frames; i++) Time.Step(Frame);
                return $"waited {frames} frames, now {Time.realtimeSinceStartup:0.0} s";
            // As a configuration manager does: the text is converted to the setting's type and the
            // entry's value set, which clamps it to the setting's range.
            case ["set", var section, var key, var text] when plugin.Config[section, key] is ConfigEntryBase entry &&
                TypeDescriptor.GetConverter(entry.BoxedValue.GetType()).IsValid(text):
                entry.BoxedValue = TypeDescriptor.GetConverter(entry.BoxedValue.GetType()).ConvertFromInvariantString(text);
                return $"[{section}] {key} = {entry.BoxedValue}";
            case ["show"]:
                return Show();
            case ["die"] when !me.IsDead():
                me.OnDeath();
                return Then("Tester died");
            case ["press", "Use" or "AltUse"]:
                if (words[1] == "AltUse") ZInput.Press("AltPlace");
                ZInput.Press("Use");
                return Then("pressed " + words[1]);
            case ["hit", var text] when Number(text) is float amount && amount > 0:
                me.OnDamaged(amount);
                return Then($"Tester took {amount} damage");
            case ["goto", var x, var z] when Point(x, z) is Vector3 point:
                me.transform.position = point;
                return Then($"Tester went to {point}");
            // A body's or grave's centre is 1 m above the ground.
            case ["aim", var x, var z] when Point(x, z) is Vector3 point:
                me.m_lookDir = (point + Vector3.up - me.GetEyePoint()).normalized;
                return Then($"Tester looks at {point + Vector3.up}");
            case ["skill", var name, var text] when Number(text) is float level:
                me.GetSkills().SetSkillLevel(name, level);
                return Then($"Tester's {name} is {level}");
            case ["click"]:
                Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy);
                if (!button) return "no button shown";
                button.onClick.Invoke();
                return Then("clicked the respawn button");
            case ["chat", "on" or "off"]:
                Chat.instance.m_focus = words[1] == "on";
                return Then($"chat box {(Chat.instance.m_focus ? "focused" : "left")}");
            case ["give", var name, var text] when ObjectDB.instance.GetItemPrefab(name) is GameObject item && int.TryParse(text, out int count) && count > 0:
                me.GetInventory().AddItem(Carried(item, count));
                return Then($"gave Tester {name} x{count}");
            case ["ally", "die"]:
                // As the game and the plug-in on the remote machine do: the body turns dead, a grave
                // of that session takes the remote player's items and the death key, and Open goes out.
                ZDO body = ZDOMan.instance.GetZDO(ally.m_characterID);
                body.Set(ZDOVars.s_dead, true); body.Set(ZDOVars.s_health, 0f);
                ZDO grave = ZDOMan.instance.CreateNewZDO(body.GetPosition() + Vector3.up, "Player_tombstone".GetStableHashCode(), AllySession);
                grave.Set(ZDOVars.s_ownerName, "Ally"); grave.Set(ZDOVars.s_owner, AllyID);
                allyKey = Plugin.Nonce(); allyGrave = grave.m_uid;
                allyDeadline = Time.realtimeSinceStartup + Plugin.Configs.Seconds.Value;
                grave.Set(Client.Mark, allyKey);
                ZNetScene.instance.CreateObject(grave).GetComponent<Container>().GetInventory().AddItem(Carried(ObjectDB.instance.GetItemPrefab("Wood"), 10));
                return Then("Ally died\n" + AllyOpens());
            case ["ally", "open"] when allyKey != 0:
                return Then(AllyOpens());
            case ["ally", "withdraw"] when allyKey != 0:
                return Then(FromAlly(new Packet(Op.Withdraw, allyKey)));
            case ["ally", "goto", var x, var z] when Point(x, z) is Vector3 point:
                ZDOMan.instance.GetZDO(ally.m_characterID).SetPosition(point);
                return Then($"Ally went to {point}");
            // As Ally's plug-in flags its body while it carries a Revival Stone.
            case ["ally", "stone", "on" or "off"]:
                ZDOMan.instance.GetZDO(ally.m_characterID).Set(Client.HasStone, words[2] == "on");
                return Then($"Ally {(words[2] == "on" ? "carries" : "carries no")} Revival Stone");
            case ["ally", "start"] when last.Key != 0:
                return Then(FromAlly(new Packet(Op.Start, last.Key, 0, last.Grave)));
            case ["ally", "finish" or "cancel"] when last.Key != 0:
                return Then(FromAlly(new Packet(words[1] == "finish" ? Op.Finish : Op.Cancel, last.Key, last.Attempt)));
            // As the game on Ally's machine does: the dead body goes, a living one appears at the
            // returned point, and its plug-in tells the host it arrived.
            case ["ally", "return"] when returned.Key != 0:
                ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(ally.m_characterID));
                ally.m_characterID = AllyBody(returned.Point);
                return Then($"Ally came back at {returned.Point}\n" + FromAlly(new Packet(Op.Arrived, returned.Key, returned.Attempt)));
            case ["ally", "pay"] when charge.Key != 0:
                return Then(FromAlly(new Packet(Op.Paid, charge.Key)));
            default:
                return Usage;
        }
    }

    /// <summary>Hands a packet to the host as received from the remote peer.</summary>
    private string FromAlly(Packet packet)
    {
        Remember(packet);
        ally.m_rpc.Deliver(Channel, new ZPackage(packet.Encode().GetArray()));
        return "Ally -> host: " + Describe(packet);
    }

    /// <summary>Keeps what Ally's plug-in would keep of a packet it sent or received; Charge's attempt is the player charged.</summary>
    private void Remember(Packet p)
    {
        if (p.Op == Op.Charge) { charge = p; return; }
        if (p.Op == Op.Return) returned = p;
        if (p.Key != last.Key) last = (p.Key, 0, ZDOID.None);
        if (p.Attempt != 0) last.Attempt = p.Attempt;
        if (p.Grave != ZDOID.None) last.Grave = p.Grave;
    }

    private static float? Number(string text) =>
        float.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : null;

    private static Vector3? Point(string x, string z) => Number(x) is float a && Number(z) is float b ? new Vector3(a, 0, b) : null;

    /// <summary>A text as shown, without its rich-text tags.</summary>
    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");

    /// <summary>Open for the remote player's death, with the seconds left until its deadline, as its plug-in sends it.</summary>
    private string AllyOpens() => FromAlly(new Packet(Op.Open, allyKey, 0, allyGrave, default, allyDeadline - Time.realtimeSinceStartup));

    private static string Describe(Packet p) => $"{p.Op} key {p.Key} attempt {p.Attempt} grave {p.Grave} point {p.Point} time {p.Time:0.0}";

    /// <summary>
    /// What a player would see change since the last command: the panel, what Tester aims at, dead
    /// or alive, health, embers and sounds, and the packets sent to Ally.
    /// </summary>
    private string Changes()
    {
        Player me = Player.m_localPlayer;
        Transform front = GUIManager.CustomGUIFront.transform;
        GameObject panel = Enumerable.Range(0, front.childCount).Select(i => front.GetChild(i).gameObject).FirstOrDefault(g => g.name == "Revival Stone");
        string view = "hidden";
        if (panel && panel.activeSelf)
        {
            view = string.Join(" | ", panel.GetComponentsInChildren<Text>().Where(t => t.transform.parent == panel.transform)
                .Select(t => Plain(t.text)));
            if (panel.GetComponentInChildren<Button>() is Button button) view += $" | button \"{button.GetComponentInChildren<Text>().text}\"";
            if (panel.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "Progress") is Image fill) view += $" | bar {fill.rectTransform.anchorMax.x:P0}";
        }
        me.FindHoverObject(out GameObject hover, out _);
        string aimed = hover && hover.GetComponent<Hoverable>() is Hoverable target
            ? Plain(target.GetHoverText()).Replace("\n", " | ") : "nothing";
        List<string> lines = [];
        foreach (var (name, value) in new[] { ("panel", view), ("hover", aimed), ("Tester", me.IsDead() ? "dead" : "alive"),
            ("health", $"{me.GetHealth():0.#}/{me.GetMaxHealth():0.#}") })
            if (!seen.TryGetValue(name, out string before) || before != value) lines.Add($"{name}: {seen[name] = value}");
        foreach (ParticleSystem particles in UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.emitted > 0 && shown.Add(p)))
            lines.Add($"particles: {particles.emitted} {particles.name} at {particles.transform.position}");
        foreach (var (clip, point, volume) in AudioSource.Played.Skip(played)) lines.Add($"sound: {clip.name} at {point}, volume {volume}");
        played = AudioSource.Played.Count;
        foreach (var (_, package) in ally.m_rpc.Sent.Skip(printed))
        {
            Packet packet = Packet.Decode(new ZPackage(package.GetArray()));
            Remember(packet);
            lines.Add("host -> Ally: " + Describe(packet));
        }
        printed = ally.m_rpc.Sent.Count;
        return string.Join("\n", lines);
    }

    private static string Items(Inventory inventory) =>
        inventory.NrOfItems() == 0 ? "nothing" : string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));

    /// <summary>
    /// The local player and the graves in the world, the Revival Stone as a player and the game's
    /// tables see it, and the ledger files.
    /// </summary>
    private static string Show()
    {
        Player me = Player.m_localPlayer;
        string world = string.Join("\n", [
            $"Tester: {(me.IsDead() ? "dead" : "alive")} at {me.transform.position}, health {me.GetHealth():0.#}/{me.GetMaxHealth():0.#}, carries {Items(me.GetInventory())}",
            $"skills: {string.Join(", ", new[] { "Run", "Swords" }.Select(s => $"{s} {me.GetSkills().GetSkillLevel(s):0.##}"))}, " +
                $"Revival Stones: {me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == ItemNames.Id).Sum(i => i.m_stack)}",
            .. UnityEngine.Object.FindObjectsOfType<TombStone>().Select(t => (t, z: t.GetComponent<ZNetView>().GetZDO())).Where(g => g.z != null).Select(g =>
                $"grave {g.z.m_uid} {ZNetScene.instance.GetPrefab(g.z.GetPrefab()).name} of {g.z.GetString(ZDOVars.s_ownerName, "nobody")} at {g.z.GetPosition()}: " +
                Items(g.t.GetComponent<Container>().GetInventory()))]);
        GameObject item = ObjectDB.instance.GetItemPrefab(ItemNames.Id);
        string ledger = Path.Combine(Paths.ConfigPath, nameof(RevivalStone));
        string[] files = Directory.Exists(ledger) ? Directory.GetFiles(ledger, "*", SearchOption.AllDirectories) : [];
        string ledgers = "ledger files: " + (files.Length == 0 ? "none" : string.Join(", ", files.Select(f => Path.GetRelativePath(Paths.ConfigPath, f))));
        if (!item) return world + "\nno Revival Stone in ObjectDB\n" + ledgers;
        ItemDrop drop = item.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item == drop);
        MeshFilter model = item.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.name == "RevivalStoneVisual");
        int legacy = "TorleLix_RevivalStone".GetStableHashCode();
        return string.Join("\n", world,
            $"item: {Localization.instance.Localize(shared.m_name)}: {Localization.instance.Localize(shared.m_description)}",
            $"icon: {string.Join(", ", shared.m_icons.Select(i => $"{i.texture.width}x{i.texture.height}"))}",
            "model: " + (model ? $"{model.name}, {model.sharedMesh.vertices.Length} vertices, textured {model.GetComponent<MeshRenderer>().sharedMaterial.name}" : "the base item's"),
            $"legacy alias: ObjectDB {ObjectDB.instance.GetItemPrefab(legacy) == item}, ZNetScene {ZNetScene.instance.GetPrefab(legacy) == item}",
            recipe == null ? "recipe: none" : $"recipe: station {(recipe.m_craftingStation ? recipe.m_craftingStation.name : "none")} level {recipe.m_minStationLevel}, " +
                string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}")) + $", enabled {recipe.m_enabled}",
            $"stack size: {shared.m_maxStackSize}",
            ledgers);
    }
}
