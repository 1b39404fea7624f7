/*
 * The start: does the host's part (BepInEx's and the game's) through the stand-ins in stubs/, so the
 * plug-in can be played from a console. It sets BepInEx's config folder, creates Plugin as BepInEx
 * does, builds a world of the stand-in game with its own prefabs, raises Jotunn's events in the order
 * a game start does, then reads one command a line from standard input and prints what each did.
 * The plug-in is reached only through the host's calls: Awake, Update and the patched game methods.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using RevivalStone;
using UnityEngine;

namespace Example;

internal sealed class Program
{
    private const float Frame = 0.1f;
    private const string Usage = "usage: wait SECONDS | set SECTION KEY VALUE | show";
    private readonly Plugin plugin;

    private Program(Plugin plugin) => this.plugin = plugin;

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
        new ZDOMan(1001);
        GameObject main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Game), typeof(ZoneSystem));
        main.GetComponent<ZNet>().m_worldUID = 42;
        GameObject[] items = [Item("SurtlingCore", typeof(MeshFilter), typeof(MeshRenderer)), Item("Stone")];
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
        return new Program(plugin);
    }

    private static GameObject Item(string name, params Type[] model)
    {
        GameObject item = GameObject.Prefab(name, [typeof(ItemDrop), typeof(ZNetView), .. model]);
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = item;
        data.m_shared.m_name = name;
        return item;
    }

    /// <summary>Runs one command line and says what it did, or the usage line.</summary>
    internal string Run(string line)
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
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
            default:
                return Usage;
        }
    }

    /// <summary>The Revival Stone as a player and the game's tables see it, and the ledger files.</summary>
    private static string Show()
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(ItemNames.Id);
        string ledger = Path.Combine(Paths.ConfigPath, nameof(RevivalStone));
        string[] files = Directory.Exists(ledger) ? Directory.GetFiles(ledger, "*", SearchOption.AllDirectories) : [];
        string ledgers = "ledger files: " + (files.Length == 0 ? "none" : string.Join(", ", files.Select(f => Path.GetRelativePath(Paths.ConfigPath, f))));
        if (!item) return "no Revival Stone in ObjectDB\n" + ledgers;
        ItemDrop drop = item.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item == drop);
        MeshFilter model = item.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.name == "RevivalStoneVisual");
        int legacy = "TorleLix_RevivalStone".GetStableHashCode();
        return string.Join("\n",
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
