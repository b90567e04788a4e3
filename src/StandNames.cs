/*
 * Replaces the item name shown in an item stand's hover text with a custom name stored on the hung
 * item. Each stand gets a cached State. Its name is recomputed from the stand's ZDO only when the
 * ZDO object or its data revision changes. The transpiler feeds each read of m_currentItemName in
 * GetHoverText through Name, which returns the cached name or the game's original text.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JallaFen
{
    internal static class StandNames
    {
        /// <summary>
        /// Per-stand cache. Zdo and DataRevision record what Name was last computed from. A null
        /// Name means keep the game's text. Saved is one reused ItemData that the stand's ZDO is
        /// loaded into.
        /// </summary>
        private sealed class State
        {
            internal ZNetView View;
            internal ZDO Zdo;
            internal uint DataRevision;
            internal string Name;
            internal readonly ItemDrop.ItemData Saved = new ItemDrop.ItemData();
        }
        /// <summary>
        /// A ConditionalWeakTable holds no strong reference to the ItemStand, so a State is dropped
        /// together with its stand.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemStand, State> States = new ConditionalWeakTable<ItemStand, State>();

        /// <summary>
        /// Looks up by name and signature the two game methods that Refresh calls, so a changed
        /// game build shows up at this check.
        /// </summary>
        internal static void CheckContracts()
        {
            Native.Method(typeof(ItemDrop), "LoadFromZDO", typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int));
            Native.Method(typeof(ItemStand), "GetAttachedItem");
        }

        internal static string Name(string current, ItemStand stand)
        {
            try
            {
                State state = States.GetValue(stand, _ => new State());
                if (!state.View) { state.View = stand.m_netViewOverride ? stand.m_netViewOverride : stand.GetComponent<ZNetView>(); }
                ZNetView view = state.View;
                if (!view || !view.IsValid()) { return current; }
                ZDO zdo = view.GetZDO();
                // Recomputing only when the ZDO instance changes or its DataRevision moves keeps
                // hover text from reloading item data every frame. Any write to the stand's ZDO
                // bumps the revision and triggers a refresh.
                if (zdo != state.Zdo || zdo.DataRevision != state.DataRevision) { Refresh(state, stand, zdo); }
                return state.Name ?? current;
            }
            catch (Exception error) { Plugin.WarnOnce("Item stand name", error); return current; }
        }

        private static void Refresh(State state, ItemStand stand, ZDO zdo)
        {
            state.Zdo = zdo;
            state.DataRevision = zdo.DataRevision;
            state.Name = null;
            // Saved is reused, so its custom data is cleared first. Otherwise keys from the
            // previously hung item would survive the load.
            state.Saved.m_customData.Clear();
            ItemDrop.LoadFromZDO(state.Saved, zdo, -1);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem()) : null;
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            // Unknown prefabs and stackable items (max stack above 1) keep the game's name, since
            // Name is left null.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize > 1) { return; }
            if (ItemNames.Choice(state.Saved, out string name, out _) == NameChoice.Text) { state.Name = name; }
        }
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
    internal static class StandNamePatch
    {
        [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo name = AccessTools.Field(typeof(ItemStand), "m_currentItemName") ?? throw new MissingFieldException("ItemStand", "m_currentItemName");
            MethodInfo replacement = AccessTools.Method(typeof(StandNames), nameof(StandNames.Name));
            int count = 0;
            List<CodeInstruction> result = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                result.Add(instruction);
                if (!instruction.LoadsField(name)) { continue; }
                // The field value is already on the stack. Pushing this and calling Name(current,
                // stand) replaces that value with the result, leaving the stack shape unchanged.
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                result.Add(new CodeInstruction(OpCodes.Call, replacement));
                count++;
            }
            // Exactly two reads are expected. Throwing makes Harmony reject the patch rather than
            // apply a partial rewrite.
            if (count != 2) { throw new InvalidOperationException("Expected two item name reads in ItemStand.GetHoverText; found " + count + "."); }
            return result;
        }
    }
}
