/*
 * Answers whether an item prefab can be obtained in normal play. Looks, free items,
 * progression-known items and companion items are settled first; anything else is looked up in a
 * name set that Refresh builds from recipes, the player template and scene prefabs. The set lives
 * in static fields and is rebuilt only when the ObjectDB or ZNetScene instance,
 * Plugin.VisualRevision, or the recipe or prefab count differs from the last build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JallaFen;

internal static class Obtainable
{
    /// <summary>
    /// Prefab names from every source found, compared ordinally.
    /// </summary>
    static readonly HashSet<string> sources = new HashSet<string>(StringComparer.Ordinal);
    static ObjectDB database;
    static ZNetScene scene;
    /// <summary>
    /// -1 marks nothing built yet; in the counts it also stands for a missing ObjectDB or scene.
    /// </summary>
    static int revision = -1;
    static int recipes = -1;
    static int prefabs = -1;

    // Could any player currently obtain this item? Recipes, the player's
    // starting and seasonal items, traders, creature drops, containers,
    // destructibles, loot spawners and pickables all count.
    internal static bool Item(string prefab)
    {
        if (prefab == null) return false;
        // Looks are decided only by CommandOnly, never by the source set.
        if (MobLooks.TryGet(prefab, out MobLook look)) return !look.CommandOnly;
        if (AppearanceCollection.IsFree(prefab) || AppearanceProgression.Known(prefab)) return true;
        string original = AppearanceCollection.CompanionSource(prefab);
        // A companion item counts as obtainable when its source item does, checked recursively.
        if (original != null) return Item(original);
        Refresh();
        return sources.Contains(prefab);
    }

    static void Refresh()
    {
        var currentDatabase = ObjectDB.instance;
        var currentScene = ZNetScene.instance;
        int recipeCount = currentDatabase && currentDatabase.m_recipes != null ? currentDatabase.m_recipes.Count : -1;
        int prefabCount = currentScene && currentScene.m_prefabs != null ? currentScene.m_prefabs.Count : -1;
        // Comparing counts catches prefabs or recipes added to the same instances, which instance
        // checks alone would miss.
        if (ReferenceEquals(currentDatabase, database) && ReferenceEquals(currentScene, scene) &&
            revision == Plugin.VisualRevision && recipes == recipeCount && prefabs == prefabCount) return;
        database = currentDatabase;
        scene = currentScene;
        revision = Plugin.VisualRevision;
        recipes = recipeCount;
        prefabs = prefabCount;
        // Cleared before refilling; without a scene the early return below leaves only recipe and
        // player-template items.
        sources.Clear();
        if (currentDatabase && currentDatabase.m_recipes != null)
            foreach (Recipe recipe in currentDatabase.m_recipes)
                if (recipe && recipe.m_enabled && recipe.m_item) sources.Add(recipe.m_item.name);
        var player = Game.instance ? Game.instance.m_playerPrefab : null;
        var template = player ? player.GetComponent<Player>() : null;
        if (template)
        {
            AddAll(template.m_defaultItems);
            // The player's seasonal item groups and their recipes.
            if (SeasonalGroups?.GetValue(template) is List<SeasonalItemGroup> groups)
                foreach (SeasonalItemGroup group in groups)
                    if (group && group.Recipes != null)
                        foreach (Recipe recipe in group.Recipes)
                            if (recipe && recipe.m_item) sources.Add(recipe.m_item.name);
        }
        if (!currentScene || currentScene.m_prefabs == null) return;
        foreach (GameObject prefab in currentScene.m_prefabs)
        {
            if (!prefab) continue;
            var trader = prefab.GetComponent<Trader>();
            if (trader && trader.m_items != null)
                foreach (Trader.TradeItem item in trader.m_items)
                    if (item != null && item.m_prefab) sources.Add(item.m_prefab.name);
            var drop = prefab.GetComponent<CharacterDrop>();
            if (drop && drop.m_drops != null)
                foreach (CharacterDrop.Drop one in drop.m_drops)
                    if (one != null && one.m_prefab) sources.Add(one.m_prefab.name);
            var container = prefab.GetComponent<Container>();
            if (container) AddAll(container.m_defaultItems);
            var destroyed = prefab.GetComponent<DropOnDestroyed>();
            if (destroyed) AddAll(destroyed.m_dropWhenDestroyed);
            var spawner = prefab.GetComponent<LootSpawner>();
            if (spawner) AddAll(spawner.m_items);
            var pickable = prefab.GetComponent<Pickable>();
            if (pickable)
            {
                if (pickable.m_itemPrefab) sources.Add(pickable.m_itemPrefab.name);
                AddAll(pickable.m_extraDrops);
            }
            // Player components on scene prefabs add their default items too.
            var character = prefab.GetComponent<Player>();
            if (character) AddAll(character.m_defaultItems);
        }
    }

    static void AddAll(DropTable table)
    {
        if (table?.m_drops == null) return;
        foreach (DropTable.DropData drop in table.m_drops)
            if (drop.m_item) sources.Add(drop.m_item.name);
    }

    static void AddAll(GameObject[] items)
    {
        if (items == null) return;
        foreach (GameObject item in items)
            if (item) sources.Add(item.name);
    }

    /// <summary>
    /// Looked up by name; when the field is absent, the seasonal groups are skipped and their
    /// recipes do not count.
    /// </summary>
    private static readonly System.Reflection.FieldInfo SeasonalGroups =
        HarmonyLib.AccessTools.Field(typeof(Player), "m_seasonalItemGroups");
}
