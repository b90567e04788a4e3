using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace JallaFen
{
    // CreateItemTooltip builds the item's title when a tooltip is opened.
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip", new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) })]
    static class TooltipTitlePatch
    {
        // The heading rebuilds per tooltip open; none of it changes while the
        // title reads the same.
        static readonly NameCache Cache = new NameCache();

        // Last priority, and after the named mod, so this matches the name read that is left once
        // other transpilers have run.
        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var name = NameReads.Name;
            var title = AccessTools.Method(typeof(TooltipTitlePatch), nameof(Title));
            int found = 0;
            var output = new List<CodeInstruction>();

            foreach (var instruction in instructions)
            {
                // The name read stays in place. Title then takes the name from the stack together
                // with the item, and leaves its own string where the name was.
                output.Add(instruction);
                if (instruction.LoadsField(name))
                {
                    // In this instance method, argument 1 is the ItemData parameter. Argument 0
                    // would be the grid.
                    output.Add(new CodeInstruction(OpCodes.Ldarg_1));
                    output.Add(new CodeInstruction(OpCodes.Call, title));
                    found++;
                }
            }

            // Any count other than one throws. None would leave the title untouched, and several
            // would run Title on reads that may not be the title.
            if (found != 1)
                throw new InvalidOperationException(
                    "Expected one item name read in CreateItemTooltip; found " + found + ".");
            return output;
        }

        // Title is the name the tooltip opens with.
        static string Title(string name, ItemDrop.ItemData item)
        {
            var hookStart = DebugLog.Begin();
            try
            {
                // Plain items skip the cache and keep the game's name exactly.
                if (NameCache.Plain(item))
                    return name;

                if (Cache.Hit(name, item, out var shown))
                    return shown;
                return Cache.Store(name, item, Presentation.Title(item, name));
            }
            finally { DebugLog.End(DebugLog.Hook.Tooltips, hookStart); }
        }
    }

    // GetTooltip assembles the full tooltip text. The real name goes in at the
    // top, and an illusion summary goes at the end. Nothing runs while the text
    // is being appended to an existing tooltip.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
    {
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool),
    })]
    static class TooltipDetailsPatch
    {
        // One tooltip rebuilds per item per hover; the real-name line and the
        // illusion summary against the collection behind it change rarely.
        static readonly NameCache Cache = new NameCache();

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("randyknapp.mods.epicloot", "lansaza.GooCombatOverhaul")]
        static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            var hookStart = DebugLog.Begin();
            try { Details(item, appending, ref __result); }
            finally { DebugLog.End(DebugLog.Hook.Tooltips, hookStart); }
        }

        static void Details(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            if (!Features.Has(Feature.Names) || appending || NameCache.Plain(item))
                return;

            // The key is the text as the game built it. That is why source keeps it before any
            // edit: the next hover with the same text and item hits.
            if (Cache.Hit(__result, item, out var shown))
            {
                __result = shown;
                return;
            }

            var source = __result;
            string result = __result;

            // The real-name line goes above everything else in the tooltip.
            if (Plugin.ShowRealNames.Value && ItemNames.Differs(item))
                result = Presentation.RealLine(item, true) + "\n" + result;

            var prefab = item.m_dropPrefab;
            Appearance appearance;
            UnityEngine.GameObject donor;
            // A missing or destroyed drop prefab skips the illusion summary. The real-name line is
            // still kept.
            if (prefab
                && Illusions.TryResolve(
                    Illusions.Raw(item), StringExtensionMethods.GetStableHashCode(prefab.name),
                    out appearance, out donor))
            {
                if (appearance.Hidden)
                {
                    result += "\n\n" + Presentation.ColorName("Illusion: Model hidden");
                }
                else
                {
                    string name = AppearanceCollection.Name(new CollectedAppearance(
                        appearance.Donor, appearance.Variant, appearance.Quality));
                    // When the donor is the original item, the headline drops the name.
                    string headline = appearance.Donor == appearance.Original
                        ? "Illusion" : "Illusion: " + name;
                    // Selected shows the effect's name only when a template exists, and "None"
                    // otherwise. Any mode not listed reads "Appearance".
                    string particles = appearance.ParticleMode == ItemParticleMode.None
                        ? "None"
                        : appearance.ParticleMode == ItemParticleMode.Original
                            ? "Original"
                            : appearance.ParticleMode == ItemParticleMode.Selected
                                ? ParticleSources.SelectedTemplate(appearance) != null
                                    ? ParticleEffects.Name(appearance.ParticleLook) : "None"
                                : "Appearance";
                    result += "\n\n" + Presentation.ColorName(headline)
                        + "\nParticles: " + particles;
                }
            }

            __result = Cache.Store(source, item, result);
        }
    }

    // The name in the yellow bar at the top of the screen.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    static class HoverTextPatch
    {
        // One result per viewed drop and setting: Valheim rebuilds the text
        // every frame while the drop sits on screen, and the title line
        // against the collection behind it never changes.
        static readonly NameCache TitleCache = new NameCache();
        // The real-name line inserted into each result: the head is the cached
        // title, so the line keys on the title instead of the collection.
        static readonly NameCache LineCache = new NameCache();

        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return NameReads.Replace(
                instructions,
                AccessTools.Method(typeof(HoverTextPatch), nameof(Title)),
                1, "ItemDrop.GetHoverText");
        }

        static string Title(ItemDrop.ItemData item)
        {
            // A null item or shared data gives an empty name rather than throwing.
            string name = item?.m_shared?.m_name ?? "";
            if (NameCache.Plain(item))
                return name;
            if (TitleCache.Hit(name, item, out var shown))
                return shown;
            return TitleCache.Store(name, item, Presentation.Title(item, name));
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            var hookStart = DebugLog.Begin();
            try { Line(__instance, ref __result); }
            finally { DebugLog.End(DebugLog.Hook.GroundNames, hookStart); }
        }

        static void Line(ItemDrop __instance, ref string __result)
        {
            var item = __instance.m_itemData;
            // Empty text is left empty; no real-name line is added to nothing.
            if (string.IsNullOrEmpty(__result) || NameCache.Plain(item))
                return;

            if (LineCache.Hit(__result, item, out var shown))
            {
                __result = shown;
                return;
            }

            string result = __result;
            if (Plugin.ShowRealNames.Value && ItemNames.Differs(item))
            {
                var line = Presentation.RealLine(item, false);
                // The line goes right after the first line, the title. For example, "Sword\n[E]
                // Pick up" becomes "Sword\n<line>\n[E] Pick up". Substring(newline) keeps the
                // '\n'. One-line text gets the line appended.
                int newline = result.IndexOf('\n');
                result = newline < 0
                    ? result + "\n" + line
                    : result.Substring(0, newline) + "\n" + line + result.Substring(newline);
            }

            __result = LineCache.Store(__result, item, result);
        }
    }

    // The hover name alone, apart from the hover text.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
    static class HoverNamePatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            var item = __instance.m_itemData;
            // The name is replaced only while the result is still exactly the raw shared name,
            // compared ordinally. Text that another patch already changed is left alone.
            if (item?.m_shared == null || !string.Equals(__result, item.m_shared.m_name, StringComparison.Ordinal))
                return;

            string shown = ItemNames.Shown(item);
            // A null from Shown keeps the game's name.
            if (shown != null)
                __result = shown;
        }
    }

    // The name that follows the cursor while an item is dragged.
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    static class DragNamePatch
    {
        // The color and real-name lines change the name's text every frame;
        // this cache hands back one instance while the name and the item's
        // state stay put.
        static readonly NameCache Cache = new NameCache();

        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var name = NameReads.Name;
            var title = AccessTools.Method(typeof(DragNamePatch), nameof(Title));
            int found = 0;
            var output = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                output.Add(instruction);
                if (instruction.LoadsField(name))
                {
                    // UpdateItemDrag is an instance method, so argument 0 is the InventoryGui.
                    // Title finds the dragged item from it.
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    output.Add(new CodeInstruction(OpCodes.Call, title));
                    found++;
                }
            }
            if (found != 1)
                throw new InvalidOperationException(
                    "Expected one item name read in UpdateItemDrag; found " + found + ".");
            return output;
        }

        static string Title(string name, InventoryGui gui)
        {
            var item = Native.DragItem(gui);
            if (NameCache.Plain(item))
                return name;

            if (Cache.Hit(name, item, out var shown))
                return shown;
            // The name is localized before it is styled. Without a Localization instance, the raw
            // name is used.
            var text = Localization.instance != null ? Localization.instance.Localize(name) : name;
            return Cache.Store(name, item, Presentation.Title(item, text));
        }
    }
}
