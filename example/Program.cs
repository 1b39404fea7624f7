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
    private const string Usage = "usage: wait SECONDS | set SECTION KEY VALUE | show | die | press Use | click | chat on|off | " +
        "give ITEM COUNT | ally die|open|withdraw";
    /// <summary>The plug-in's RPC channel, as Plugin registers it on each peer.</summary>
    private const string Channel = "TorleLix_RS_v1";
    private const long HostSession = 1001, AllySession = 2002, TesterID = 101, AllyID = 202;
    private readonly Plugin plugin;
    private readonly ZNetPeer ally;
    /// <summary>What the last command left on screen, by line name, and the packets already printed.</summary>
    private readonly Dictionary<string, string> seen = new();
    private int printed;
    /// <summary>The remote player's current death: the key and grave it sent, and its deadline.</summary>
    private long allyKey;
    private ZDOID allyGrave;
    private float allyDeadline;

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
            typeof(Chat), typeof(GameCamera));
        main.GetComponent<ZNet>().m_worldUID = 42;
        GameObject[] items = [Item("SurtlingCore", typeof(MeshFilter), typeof(MeshRenderer)), Item("Stone"), Item("Wood")];
        GameObject[] stations = new[] { "piece_workbench", "forge", "blackforge", "piece_artisanstation", "piece_magetable" }
            .Select(name => GameObject.Prefab(name, typeof(CraftingStation), typeof(ZNetView))).ToArray();
        GameObject[] prefabs =
        [
            GameObject.Prefab("player", typeof(Player), typeof(ZNetView)),
            GameObject.Prefab("Player_tombstone", typeof(TombStone), typeof(Container), typeof(ZNetView)), .. items, .. stations
        ];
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
        ZDO body = ZDOMan.instance.CreateNewZDO(new Vector3(3, 0, 0), "player".GetStableHashCode(), AllySession);
        body.Set(ZDOVars.s_playerID, AllyID); body.Set(ZDOVars.s_playerName, "Ally"); body.Set(ZDOVars.s_health, 100f);
        ZNetPeer ally = new ZNetPeer { m_uid = AllySession, m_characterID = body.m_uid };
        main.GetComponent<ZNet>().OnNewConnection(ally);
        Program world = new Program(plugin, ally);
        Time.Step(Frame);
        world.Changes();
        return world;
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
            case ["wait", var text] when float.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out float seconds) && seconds >= 0:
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
            case ["press", "Use"]:
                ZInput.Press("Use");
                return Then("pressed Use");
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
                ZDO grave = ZDOMan.instance.CreateNewZDO(body.GetPosition(), "Player_tombstone".GetStableHashCode(), AllySession);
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
            default:
                return Usage;
        }
    }

    /// <summary>Hands a packet to the host as received from the remote peer.</summary>
    private string FromAlly(Packet packet)
    {
        ally.m_rpc.Deliver(Channel, new ZPackage(packet.Encode().GetArray()));
        return "Ally -> host: " + Describe(packet);
    }

    /// <summary>Open for the remote player's death, with the seconds left until its deadline, as its plug-in sends it.</summary>
    private string AllyOpens() => FromAlly(new Packet(Op.Open, allyKey, 0, allyGrave, default, allyDeadline - Time.realtimeSinceStartup));

    private static string Describe(Packet p) => $"{p.Op} key {p.Key} attempt {p.Attempt} grave {p.Grave} point {p.Point} time {p.Time:0.0}";

    /// <summary>What a player would see change since the last command: the panel, dead or alive, and the packets sent to Ally.</summary>
    private string Changes()
    {
        Player me = Player.m_localPlayer;
        Transform front = GUIManager.CustomGUIFront.transform;
        GameObject panel = Enumerable.Range(0, front.childCount).Select(i => front.GetChild(i).gameObject).FirstOrDefault(g => g.name == "Revival Stone");
        string view = "hidden";
        if (panel && panel.activeSelf)
        {
            view = string.Join(" | ", panel.GetComponentsInChildren<Text>().Where(t => t.transform.parent == panel.transform)
                .Select(t => System.Text.RegularExpressions.Regex.Replace(t.text, "<[^>]+>", "")));
            if (panel.GetComponentInChildren<Button>() is Button button) view += $" | button \"{button.GetComponentInChildren<Text>().text}\"";
            if (panel.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "Progress") is Image fill) view += $" | bar {fill.rectTransform.anchorMax.x:P0}";
        }
        List<string> lines = [];
        foreach (var (name, value) in new[] { ("panel", view), ("Tester", me.IsDead() ? "dead" : "alive") })
            if (!seen.TryGetValue(name, out string last) || last != value) lines.Add($"{name}: {seen[name] = value}");
        foreach (var (_, package) in ally.m_rpc.Sent.Skip(printed)) lines.Add("host -> Ally: " + Describe(Packet.Decode(new ZPackage(package.GetArray()))));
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
