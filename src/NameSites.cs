/*
 * Harmony transpilers that send item-name reads in several game methods through name helpers via
 * NameReads.Replace. The patched places are recipe list rows and recipe details, pickup, drop,
 * repair and equip-queue messages, the radial item element, and the upgrade item in crafting. Each
 * transpiler runs at last priority and states how many reads it expects, so an unexpected body
 * makes the patch throw. The helpers catch exceptions, warn once under "Item names", and fall back
 * to the item's raw m_name or the caller's own name.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace JallaFen;

internal static class NameSites
{
    internal static string Plain(ItemDrop.ItemData item)
    {
        // On failure it falls back to the raw m_name, or an empty string when there is no item.
        try { return ItemNames.ShownOrToken(item); }
        catch (Exception e)
        {
            Plugin.WarnOnce("Item names", e);
            return item?.m_shared?.m_name ?? "";
        }
    }

    // Returns null on failure so the caller keeps its own name.
    internal static string Shown(ItemDrop.ItemData item)
    {
        try { return ItemNames.Shown(item); }
        catch (Exception e)
        {
            Plugin.WarnOnce("Item names", e);
            return null;
        }
    }
}

/// <summary>
/// Argument 3 of this instance method is the ItemData parameter, after this, Player and Recipe;
/// Ldarg_3 pushes it after the item whose name was being read.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList", new[]
    { typeof(Player), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(bool) })]
internal static class RecipeRowNamePatch
{
    [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return NameReads.Replace(instructions,
            AccessTools.Method(typeof(RecipeRowNamePatch), nameof(Row)), 1,
            "InventoryGui.AddRecipeToList", new CodeInstruction(OpCodes.Ldarg_3));
    }

    // recipe is the item whose name the original code read; it is the fallback when the ItemData
    // argument is null or Shown fails.
    private static string Row(ItemDrop.ItemData recipe, ItemDrop.ItemData item)
    {
        string fallback = recipe?.m_shared?.m_name ?? "";
        return item != null ? NameSites.Shown(item) ?? fallback : fallback;
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new[]
    { typeof(Player), typeof(float) })]
internal static class RecipeLineNamePatch
{
    [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // UpdateRecipe must contain exactly two reads, and both are replaced.
        return NameReads.Replace(instructions,
            AccessTools.Method(typeof(NameSites), nameof(NameSites.Plain)), 2,
            "InventoryGui.UpdateRecipe");
    }
}

[HarmonyPatch]
internal static class NameMessagePatch
{
    /// <summary>
    /// Each target gets the same transpiler and must contain exactly one name read; Native.Method
    /// throws if a target is missing.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Native.Method(typeof(Character), "ShowPickupMessage", typeof(ItemDrop.ItemData), typeof(int));
        yield return Native.Method(typeof(Humanoid), "DropItem", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int));
        yield return Native.Method(typeof(InventoryGui), "RepairOneItem");
        yield return Native.Method(typeof(Player), "QueueEquipAction", typeof(ItemDrop.ItemData));
        yield return Native.Method(typeof(Player), "QueueUnequipAction", typeof(ItemDrop.ItemData));
        yield return Native.Method(typeof(Player), "QueueReloadAction");
    }

    [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        // The error label is built from the target, for example "Player.QueueReloadAction".
        return NameReads.Replace(instructions,
            AccessTools.Method(typeof(NameSites), nameof(NameSites.Plain)), 1,
            __originalMethod.DeclaringType.Name + "." + __originalMethod.Name);
    }
}

[HarmonyPatch(typeof(Valheim.UI.ItemElement), "Init",
    typeof(ItemDrop.ItemData))]
internal static class RadialNamePatch
{
    [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return NameReads.Replace(instructions,
            AccessTools.Method(typeof(RadialNamePatch), nameof(Title)), 1,
            "ItemElement.Init");
    }

    private static string Title(ItemDrop.ItemData item)
    {
        // Presentation.Title gets the raw name as well and falls back to it when it throws.
        string name = item?.m_shared?.m_name ?? "";
        try { return Presentation.Title(item, name); }
        catch (Exception e) { Plugin.WarnOnce("Item names", e); return name; }
    }
}

// Only the name reads of the item being upgraded are replaced in DoCrafting.
[HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
internal static class UpgraderNamePatch
{
    [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo upgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem")
            ?? throw new MissingFieldException("InventoryGui", "m_craftUpgradeItem");
        // Only pairs directly preceded by a load of m_craftUpgradeItem are rewritten, and
        // DoCrafting must contain exactly six of them.
        return NameReads.Replace(instructions, (body, read) =>
            read > 0 && body[read - 1].LoadsField(upgrade),
            AccessTools.Method(typeof(NameSites), nameof(NameSites.Plain)), 6,
            "InventoryGui.DoCrafting");
    }
}
