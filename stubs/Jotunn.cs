/*
 * Stand-in for the Jotunn modding library (Jotunn, Jotunn.Utils, Jotunn.Managers, Jotunn.Entities,
 * Jotunn.Configs): translations, cloned and added prefabs, custom items with their recipes, the GUI
 * factories and the events a game start raises. The start raises those events (the Raise methods)
 * in the order the library does: vanilla prefabs available, items registered, prefabs registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
    {
        public string Item { get; } = item;
        public int Amount { get; } = amount;
        public int AmountPerLevel { get; } = amountPerLevel;
        public bool Recover { get; } = recover;
    }

    public sealed class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public Sprite[] Icons;
        public int StackSize = 1, Amount = 1, MinStationLevel = 1;
        public float Weight = 1;
        public RequirementConfig[] Requirements = [];
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> languages = new();
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!languages.TryGetValue(language, out var known)) languages[language] = known = new();
            foreach (var (token, text) in translations) known[token] = text;
        }
        /// <summary>The text for a token in a language, or null.</summary>
        public string TryTranslate(string language, string token) =>
            languages.TryGetValue(language, out var known) && known.TryGetValue(token, out string text) ? text : null;
    }

    public sealed class CustomRecipe(Recipe recipe)
    {
        public Recipe Recipe { get; } = recipe;
    }

    /// <summary>An item cloned from a game item, with the config's texts, icons and recipe.</summary>
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name; shared.m_description = config.Description; shared.m_icons = config.Icons ?? [];
            shared.m_maxStackSize = config.StackSize; shared.m_weight = config.Weight;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Recipe = new CustomRecipe(new Recipe
            {
                name = "Recipe_" + name, m_item = ItemDrop, m_amount = config.Amount, m_minStationLevel = config.MinStationLevel,
                m_craftingStation = Managers.PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>(),
                m_resources = config.Requirements.Select(r => new Recipe.Requirement
                {
                    m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
                }).ToArray()
            });
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly CustomLocalization localization = new();
        public CustomLocalization GetLocalization() => localization;
    }

    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable, OnPrefabsRegistered;
        readonly Dictionary<string, GameObject> added = new();

        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Puts the added prefabs into ZNetScene, then tells the listeners.</summary>
        public static void RaisePrefabsRegistered()
        {
            foreach (GameObject prefab in Instance.added.Values)
                if (ZNetScene.instance.m_namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
            OnPrefabsRegistered?.Invoke();
        }

        /// <summary>A prefab copy of a game prefab under a new name, or null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (!original) return null;
            GameObject clone = GameObject.Copy(original, true);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => added.TryAdd(prefab.name, prefab);

        public GameObject GetPrefab(string name)
        {
            if (name == null) return null;
            if (added.TryGetValue(name, out GameObject prefab)) return prefab;
            return (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
                ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        /// <summary>
        /// This stub never raises OnItemsRegisteredFejd, unlike Jotunn, which raises it once the
        /// custom items are added to the main menu's ObjectDB; only OnItemsRegistered fires here,
        /// from RaiseItemsRegistered.
        /// </summary>
        public static event Action OnItemsRegisteredFejd, OnItemsRegistered;
        readonly List<CustomItem> items = new();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return true;
        }

        /// <summary>Puts the items and their recipes into ObjectDB, rebuilds its tables, then tells the listeners.</summary>
        public static void RaiseItemsRegistered()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (CustomItem item in Instance.items.Where(i => !db.m_items.Contains(i.ItemPrefab)))
            {
                db.m_items.Add(item.ItemPrefab);
                db.m_recipes.Add(item.Recipe.Recipe);
            }
            db.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        /// <summary>The front canvas; the start makes it.</summary>
        public static GameObject CustomGUIFront { get; set; }
        public static bool Headless { get; set; }
        public static bool IsHeadless() => Headless;
        public Font NorseBold { get; set; }
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange { get; } = new Color(1, 0.631f, 0.235f);
        public Color ValheimBeige { get; } = new Color(0.85f, 0.73f, 0.53f);

        static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] types)
        {
            GameObject element = new GameObject(name, [typeof(RectTransform), .. types]);
            RectTransform rect = (RectTransform)element.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
            return element;
        }

        /// <summary>
        /// This stub ignores outline, outlineColor and addContentSizeFitter and sets only text,
        /// font, size and colour, unlike Jotunn, which adds an outline component when outline is
        /// true and a content size fitter when addContentSizeFitter is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject element = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text label = element.GetComponent<Text>();
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return element;
        }

        /// <summary>
        /// This stub ignores draggable and gives a bare Image with no wood-panel sprite, unlike
        /// Jotunn, which styles the panel and makes it draggable when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, button.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, ValheimBeige, false, Color.black, width, height, false);
            return button;
        }
    }
}
