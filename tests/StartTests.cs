/*
 * Jobs 1 to 3 through the plug-in as the start joins it: Load, the Revival Stone item and live
 * settings.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using Xunit;

namespace RevivalStone.Tests;

/// <summary>
/// Each fact starts a fresh world through the base class, which unpatches and tears down
/// afterwards.
/// </summary>
public sealed class StartTests : World
{
    /// <summary>
    /// Counts only the methods whose patch owners include the plug-in's own id.
    /// </summary>
    private static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    [Fact]
    public void LoadWritesEverySettingAndPatches()
    {
        Start();
        string[] keys = File.ReadAllLines(Path.Combine(Folder, Plugin.Guid + ".cfg")).Where(l => l.Contains(" = ")).ToArray();
        // Every setting is written to the config file as a key = value line, 22 in all.
        Assert.Equal(22, keys.Length);
        Assert.Equal(14, Patched());
        Assert.True(Plugin.Instance.enabled);
    }

    private static void Fail() => throw new InvalidOperationException("no translations");

    /// <summary>
    /// The breaker makes adding translations throw, so Load fails partway through after some
    /// patches may already be in place.
    /// </summary>
    [Fact]
    public void FailingLoadUnpatchesAndDisables()
    {
        Harmony breaker = new Harmony("tests.breaker");
        breaker.Patch(AccessTools.Method(typeof(CustomLocalization), nameof(CustomLocalization.AddTranslation)),
            prefix: new HarmonyMethod(typeof(StartTests), nameof(Fail)));
        try
        {
            Start();
            // The failed Load must leave no patch of its own behind and disable the plug-in.
            Assert.Equal(0, Patched());
            Assert.False(Plugin.Instance.enabled);
        }
        finally
        {
            // Removes the breaker so that later tests can load translations.
            breaker.UnpatchAll(breaker.Id);
        }
    }

    [Fact]
    public void ItemIsRegisteredWithIconRecipeAndAlias()
    {
        Start();
        GameObject item = ObjectDB.instance.GetItemPrefab("RevivalStone");
        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("Revival Stone", Localization.instance.Localize(shared.m_name));
        Assert.Equal(64, shared.m_icons.Single().texture.width);
        Assert.Contains(item.GetComponentsInChildren<MeshFilter>(true), m => m.name == "RevivalStoneVisual" && m.sharedMesh.vertices.Length > 0);
        // Every renderer except the stone's own visual is switched off, so only the stone mesh
        // shows.
        Assert.All(item.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name != "RevivalStoneVisual"), r => Assert.False(r.enabled));
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject == item);
        Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
        Assert.Equal(new[] { "SurtlingCore x5", "Stone x10" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
        Assert.Equal(10, shared.m_maxStackSize);
        // The legacy hash resolves to the same prefab in both lookups, so old saved items still
        // load.
        int legacy = "TorleLix_RevivalStone".GetStableHashCode();
        Assert.Same(item, ObjectDB.instance.GetItemPrefab(legacy));
        Assert.Same(item, ZNetScene.instance.GetPrefab(legacy));
    }

    [Fact]
    public void ChangedSettingRefreshesRecipeOnNextFrame()
    {
        Example.Program world = Start();
        world.Run("set Crafting SurtlingCores 7");
        world.Run("set Crafting Station Forge");
        world.Run("set Crafting StackSize 500");
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "RevivalStone");
        // The new setting is not applied immediately; the recipe changes only after a frame has
        // passed.
        Assert.Equal(5, recipe.m_resources[0].m_amount);
        world.Run("wait 0.1");
        Assert.Equal(7, recipe.m_resources[0].m_amount);
        Assert.Equal("forge", recipe.m_craftingStation.name);
        // A stack size of 500 is held to 100.
        Assert.Equal(100, recipe.m_item.m_itemData.m_shared.m_maxStackSize);
        world.Run("set General Enabled false");
        world.Run("wait 0.1");
        // Turning the plug-in off disables the recipe rather than removing it.
        Assert.False(recipe.m_enabled);
    }
}
