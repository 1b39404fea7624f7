/*
 * Registers the craftable stone item with Jotunn once vanilla prefabs are available, adds its
 * English text and keeps its recipe in step with configuration. Install must run first, because it
 * hooks Register, the temporary-grave registration, alias insertion and Refresh onto manager
 * events. Alias insertion reaches ObjectDB's and ZNetScene's internal hash tables through
 * reflection, and a Harmony postfix repeats it after ObjectDB.UpdateRegisters. Find locates a
 * stone in a player's inventory by prefab name.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RevivalStone;

// Item registration, recipe refresh and legacy name aliases.
[HarmonyPatch]
internal static class Stone
{
    /// <summary>
    /// Null until Register runs. Alias and refresh steps return early while it is null.
    /// </summary>
    private static CustomItem item;

    internal static void Install()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        string language = "English";
        localization.AddTranslation(ref language, new Dictionary<string, string>
        {
            { "rs_stone", "Revival Stone" }, { "rs_lore", "Surtling fire sleeps beneath the rune. Its warmth calls the fallen home." },
            { "rs_revive", "Revive ally" }
        });
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        PrefabManager.OnVanillaPrefabsAvailable += TemporaryGrave.Register;
        // Hooked to both item-registration events, so the alias is added in whichever ObjectDB
        // they populate.
        ItemManager.OnItemsRegisteredFejd += AddInventoryAlias;
        ItemManager.OnItemsRegistered += AddInventoryAlias;
        PrefabManager.OnPrefabsRegistered += () => AddAlias(ZNetScene.instance, "m_namedPrefabs");
        ItemManager.OnItemsRegistered += Refresh;
    }

    private static void AddInventoryAlias() => AddAlias(ObjectDB.instance, "m_itemByHash");

    /// <summary>
    /// Runs after every UpdateRegisters, so the alias is re-added to the rebuilt table.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters)), HarmonyPostfix]
    private static void Reindex(ObjectDB __instance) => AddAlias(__instance, "m_itemByHash");

    private static void AddAlias(UnityEngine.Component database, string field)
    {
        if (!database || item == null) return;
        // A missing or differently typed field is reported rather than thrown, so startup
        // continues without the alias.
        if (!(AccessTools.Field(database.GetType(), field)?.GetValue(database) is Dictionary<int, GameObject> values))
        {
            Plugin.Error(new MissingFieldException(database.GetType().Name, field));
            return;
        }
        // Preserve inventories saved before the official identifier alias.
        ItemNames.AddLegacyAlias(values, item.ItemPrefab);
    }

    /// <summary>
    /// Reads the embedded resource by namespace-prefixed name and decodes it. LoadImage resizes the
    /// 2×2 placeholder to the image size, and a decode failure throws.
    /// </summary>
    private static Texture2D LoadTexture(string file)
    {
        using Stream input = typeof(Stone).Assembly.GetManifestResourceStream("RevivalStone." + file);
        using MemoryStream bytes = new MemoryStream();
        input.CopyTo(bytes);
        Texture2D texture = new Texture2D(2, 2);
        return ImageConversion.LoadImage(texture, bytes.ToArray()) ? texture : throw new InvalidDataException("Invalid " + file);
    }

    private static void Register()
    {
        // Guards against the vanilla-prefab event firing more than once.
        if (item != null) return;
        Settings settings = Plugin.Configs;
        Texture2D icon = LoadTexture("stone.png");
        icon.filterMode = FilterMode.Point;
        // The sprite has a centred pivot and 800 pixels per unit.
        Sprite sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f), 800);
        item = new CustomItem(ItemNames.Id, "SurtlingCore", new ItemConfig
        {
            Name = "$rs_stone", Description = "$rs_lore", Icons = new[] { sprite }, StackSize = settings.Stack.Value, Amount = 1, Weight = 1,
            CraftingStation = Rules.Prefab(settings.Bench.Value), MinStationLevel = settings.Level.Value,
            Requirements = new[]
            {
                new RequirementConfig("SurtlingCore", settings.Cores.Value, 0, true),
                new RequirementConfig("Stone", settings.Stones.Value, 0, true)
            }
        });
        // The world-model texture is skipped when headless, where nothing is drawn.
        if (!GUIManager.IsHeadless()) StoneVisual.Replace(item.ItemPrefab, LoadTexture("world-stone.png"));
        if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Revival Stone registration failed");
    }

    internal static void Refresh()
    {
        // Edits the registered recipe in place. It relies on Register's requirement order, with
        // cores at index 0 and stone at 1.
        if (item?.Recipe?.Recipe == null) return;
        Settings settings = Plugin.Configs;
        Recipe recipe = item.Recipe.Recipe;
        item.ItemDrop.m_itemData.m_shared.m_maxStackSize = settings.Stack.Value;
        recipe.m_minStationLevel = settings.Level.Value;
        recipe.m_resources[0].m_amount = settings.Cores.Value;
        recipe.m_resources[1].m_amount = settings.Stones.Value;
        GameObject station = PrefabManager.Instance.GetPrefab(Rules.Prefab(settings.Bench.Value));
        // An unknown station or one without a CraftingStation leaves the recipe disabled instead
        // of failing.
        recipe.m_enabled = settings.Enabled.Value && station && station.GetComponent<CraftingStation>();
        if (recipe.m_enabled) recipe.m_craftingStation = station.GetComponent<CraftingStation>();
    }

    /// <summary>
    /// Returns the first non-empty stack whose drop prefab is named RevivalStone, or null.
    /// </summary>
    internal static ItemDrop.ItemData Find(Player p) => p.GetInventory().GetAllItems()
        .FirstOrDefault(i => i.m_stack > 0 && i.m_dropPrefab && i.m_dropPrefab.name == ItemNames.Id);
}
