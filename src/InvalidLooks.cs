/*
 * Decides which item prefabs may not serve as illusion looks, and caches a reason per prefab name.
 * Those caches, and the sets of crafted items and creature gear behind them, are rebuilt when the
 * object database, the scene, the visual revision or their counts change. The same file rewrites
 * the item icon lookup in several inventory UI methods so that it calls ItemIcons.Display. A
 * postfix swaps the upgrade recipe icon in the same way. ItemIcons keeps one donor icon per item
 * data object in a weak table and queues icons that are not rendered yet, for Tick to render one
 * per call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JallaFen
{
    internal static class InvalidLooks
    {
        /// <summary>
        /// Names that are refused before any other check. This runs even ahead of mob looks and
        /// free appearances.
        /// </summary>
        private static readonly HashSet<string> Left = new HashSet<string>(StringComparer.Ordinal) { "GrapplingHook" };
        /// <summary>
        /// Cached answer per prefab name, where a null value means allowed and is cached like any
        /// reason. Refresh clears it whenever the snapshot below goes stale.
        /// </summary>
        private static readonly Dictionary<string, string> reasons = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of items that any non-player Humanoid prefab can spawn with or pick at random.
        /// </summary>
        private static readonly HashSet<string> creatureGear = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of items made by an enabled recipe. Enemy never treats these as enemy gear.
        /// </summary>
        private static readonly HashSet<string> crafted = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Snapshot that Refresh compares against the live game objects to decide whether the
        /// caches are stale. A value of -1 stands for "never filled" or for a missing database or
        /// list.
        /// </summary>
        private static ObjectDB database;
        private static ZNetScene scene;
        private static int revision = -1;
        private static int recipes = -1;
        private static int scenePrefabs = -1;

        internal static bool Excluded(GameObject prefab) => Reason(prefab) != null;

        internal static string Reason(GameObject prefab)
        {
            if (!prefab)
                return null;
            string prefabName = prefab.name;
            if (Left.Contains(prefabName))
                return "Left out of illusions";
            // Mob looks and free appearances return before Refresh. Their answers are therefore
            // never cached and cost no rebuild.
            if (MobLooks.TryGet(prefabName, out _) || AppearanceCollection.IsFree(prefabName))
                return null;

            // Refresh must run before the cache read, so that a changed database, scene or
            // revision cannot hand back an answer built from older data.
            Refresh();
            if (reasons.TryGetValue(prefabName, out string known))
                return known;

            // The model check comes first. An enemy item that also has no model therefore reports
            // "No real model when worn".
            string computed = !HasModel(prefab) ? "No real model when worn" : Enemy(prefab) ? "Enemy gear, not a monster look" : null;
            reasons[prefabName] = computed;
            return computed;
        }

        private static void Refresh()
        {
            ObjectDB currentDb = ObjectDB.instance;
            ZNetScene currentScene = ZNetScene.instance;
            // Counts are compared along with the references. Recipes or prefabs added to the same
            // lists still trigger a rebuild.
            int recipeCount = currentDb != null && currentDb.m_recipes != null ? currentDb.m_recipes.Count : -1;
            int prefabCount = currentScene != null && currentScene.m_prefabs != null ? currentScene.m_prefabs.Count : -1;
            if (ReferenceEquals(currentDb, database) && ReferenceEquals(currentScene, scene)
                && revision == Plugin.VisualRevision && recipes == recipeCount && scenePrefabs == prefabCount)
                return;

            database = currentDb;
            scene = currentScene;
            revision = Plugin.VisualRevision;
            recipes = recipeCount;
            scenePrefabs = prefabCount;
            reasons.Clear();
            crafted.Clear();
            creatureGear.Clear();

            // Crafted items are collected even when the scene is missing. In that case the early
            // return below leaves creatureGear empty, and Enemy then rests on the icon test alone.
            if (currentDb != null && currentDb.m_recipes != null)
                foreach (Recipe recipe in currentDb.m_recipes)
                    if (recipe && recipe.m_enabled && recipe.m_item)
                        crafted.Add(recipe.m_item.name);

            if (currentScene == null || currentScene.m_prefabs == null)
                return;
            foreach (GameObject candidate in currentScene.m_prefabs)
            {
                Humanoid monster = candidate ? candidate.GetComponent<Humanoid>() : null;
                // Player prefabs are skipped, so the player's starting items are not marked as
                // creature gear.
                if (!monster || monster is Player)
                    continue;
                AddAll(monster.m_defaultItems);
                AddAll(monster.m_randomWeapon);
                AddAll(monster.m_randomArmor);
                AddAll(monster.m_randomShield);
                if (monster.m_randomSets != null)
                    foreach (Humanoid.ItemSet set in monster.m_randomSets)
                        if (set != null)
                            AddAll(set.m_items);
                // Each RandomItem holds a single prefab, so its name is added directly rather than
                // through AddAll.
                if (monster.m_randomItems != null)
                    foreach (Humanoid.RandomItem randomItem in monster.m_randomItems)
                        if (randomItem != null && randomItem.m_prefab)
                            creatureGear.Add(randomItem.m_prefab.name);
            }
        }

        private static void AddAll(GameObject[] items)
        {
            if (items == null)
                return;
            foreach (GameObject item in items)
                if (item)
                    creatureGear.Add(item.name);
        }

        /// <summary>
        /// An item counts as enemy gear when a creature carries it or it has no icon at all. It
        /// must also have no enabled recipe, and be neither known to AppearanceProgression nor
        /// reported obtainable. For example, a creature weapon with an icon but no recipe, unknown
        /// to both checks, is enemy gear. Adding a recipe for it clears that.
        /// </summary>
        private static bool Enemy(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
            return (creatureGear.Contains(prefab.name) || icons == null || icons.Length == 0)
                && !crafted.Contains(prefab.name)
                && !AppearanceProgression.Known(prefab.name)
                && !Obtainable.Item(prefab.name);
        }

        /// <summary>
        /// The item has a model in three cases, checked in this order: it has an armor material, as
        /// skin-style armor does; a registered equipped model draws a mesh; or an attach or
        /// attach_* child draws one. The attach_back child is ignored.
        /// </summary>
        private static bool HasModel(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop?.m_itemData?.m_shared?.m_armorMaterial)
                return true;
            GameObject registered = VisualCapabilities.Registered(prefab, prefab, ModelPurpose.Equipped, out _);
            if (registered && Drawn(registered.transform, registered.transform))
                return true;
            foreach (Transform child in prefab.transform)
                if ((child.name == "attach" || child.name.StartsWith("attach_", StringComparison.Ordinal)) && child.name != "attach_back" && Drawn(child, child))
                    return true;
            return false;
        }

        /// <summary>
        /// True when the node or one of its children draws a visible mesh. An inactive node counts
        /// only when it is the model root or the model's `equiped` child.
        /// </summary>
        internal static bool Drawn(Transform node, Transform model)
        {
            if (!(node == model || node.gameObject.activeSelf || (node.name == "equiped" && node.parent == model)))
                return false;
            MeshRenderer mesh = node.gameObject.GetComponent<MeshRenderer>();
            MeshFilter filter = node.gameObject.GetComponent<MeshFilter>();
            if (mesh && mesh.enabled && filter && filter.sharedMesh && Surface(mesh.sharedMaterials))
                return true;
            SkinnedMeshRenderer skinned = node.gameObject.GetComponent<SkinnedMeshRenderer>();
            if (skinned && skinned.enabled && skinned.sharedMesh && Surface(skinned.sharedMaterials))
                return true;
            // Children get the same model root. The equiped exemption therefore applies only to
            // direct children of the root, and an inactive node with any other name stops the
            // whole subtree.
            foreach (Transform child in node)
                if (Drawn(child, model))
                    return true;
            return false;
        }

        /// <summary>
        /// A material set counts when at least one material has a shader that is neither
        /// particle-like, matched case-insensitively, nor Unity's internal error shader. Null
        /// materials and shaders are passed over.
        /// </summary>
        private static bool Surface(Material[] materials)
        {
            if (materials == null)
                return false;
            foreach (Material material in materials)
            {
                string shader = material && material.shader ? material.shader.name : null;
                if (shader != null && shader.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0
                    && shader != "Hidden/InternalErrorShader")
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Item icon lookups in the inventory, hotbar, dragged item, upgrade and split views show the
    /// worn look's icon, falling back to the item's own icon.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class ItemIconCallSites
    {
        /// <summary>
        /// Throws when any transpiler target cannot be found. It also looks up GetIcon and
        /// UpdateRecipe, the methods that the transpiler and the upgrade postfix rely on.
        /// </summary>
        internal static void CheckContracts()
        {
            foreach (MethodBase target in TargetMethods())
                if (target == null)
                    throw new MissingMethodException("Item icon drawing method");
            Native.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon));
            Native.Method(typeof(InventoryGui), "UpdateRecipe", typeof(Player), typeof(float));
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Native.Method(typeof(InventoryGrid), "UpdateGui",
                typeof(Player), typeof(ItemDrop.ItemData));
            yield return Native.Method(typeof(HotkeyBar), "UpdateIcons", typeof(Player));
            yield return Native.Method(typeof(InventoryGui), "UpdateItemDrag");
            yield return Native.Method(typeof(InventoryGui), "SetupUpgradeItem",
                typeof(Recipe), typeof(ItemDrop.ItemData));
            yield return Native.Method(typeof(InventoryGui), "ShowSplitDialog",
                typeof(ItemDrop.ItemData), typeof(Inventory));
        }

        // Runs last, and after Epic Loot when it is present.
        [HarmonyLib.HarmonyTranspiler]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [HarmonyLib.HarmonyAfter("randyknapp.mods.epicloot")]
        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            IEnumerable<HarmonyLib.CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Each call to GetIcon becomes a static call to Display. The item reference already on
            // the stack becomes Display's argument. The opcode is set to Call because the original
            // may be a callvirt.
            MethodInfo engineIcon = Native.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon));
            MethodInfo donorIcon = HarmonyLib.AccessTools.Method(typeof(ItemIcons), nameof(ItemIcons.Display));
            int replaced = 0;
            List<HarmonyLib.CodeInstruction> transpiled = new List<HarmonyLib.CodeInstruction>();
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                if (HarmonyLib.CodeInstructionExtensions.Calls(instruction, engineIcon))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = donorIcon;
                    replaced++;
                }
                transpiled.Add(instruction);
            }
            // Exactly one replacement is required. Zero or several means the method body differs
            // from what this patch expects, so it throws instead of returning a partly rewritten
            // body.
            if (replaced != 1)
                throw new InvalidOperationException("Expected one item icon lookup in " + __originalMethod.Name + "; found " + replaced + ".");
            return transpiled;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) })]
    internal static class UpgradePreviewIconPatch
    {
        // Null when the getter could not be built. The postfix then does nothing.
        private static readonly Func<InventoryGui, ItemDrop.ItemData> SelectedItem = Getter();

        private static Func<InventoryGui, ItemDrop.ItemData> Getter()
        {
            try
            {
                System.Reflection.FieldInfo holder = HarmonyLib.AccessTools.Field(
                    typeof(InventoryGui), "m_selectedRecipe");
                System.Reflection.MethodInfo read = holder == null ? null
                    : HarmonyLib.AccessTools.PropertyGetter(holder.FieldType, "ItemData");
                if (read == null || read.ReturnType != typeof(ItemDrop.ItemData))
                    return null;
                // The method is owned by InventoryGui and skips visibility checks, so it can read
                // the non-public field. The field's address is loaded so that the ItemData getter
                // runs on the stored value in place.
                System.Reflection.Emit.DynamicMethod method = new System.Reflection.Emit.DynamicMethod(
                    "JallaFen selected recipe item", typeof(ItemDrop.ItemData),
                    new[] { typeof(InventoryGui) }, typeof(InventoryGui), true);
                System.Reflection.Emit.ILGenerator code = method.GetILGenerator();
                code.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                code.Emit(System.Reflection.Emit.OpCodes.Ldflda, holder);
                code.Emit(System.Reflection.Emit.OpCodes.Call, read);
                code.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (Func<InventoryGui, ItemDrop.ItemData>)method.CreateDelegate(typeof(Func<InventoryGui, ItemDrop.ItemData>));
            }
            catch (Exception error) { Plugin.WarnOnce("Illusion upgrade icon", error); return null; }
        }

        // Runs last, and after Epic Loot when it is present.
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [HarmonyLib.HarmonyAfter("randyknapp.mods.epicloot")]
        private static void Postfix(InventoryGui __instance)
        {
            // Leaves the recipe icon alone when icons are off, donor icons are unwanted, the
            // getter is missing, or the icon image is absent or hidden.
            if (!Features.Has(Feature.Icons) || !UiPreferences.UseDonorIcons || SelectedItem == null || !__instance.m_recipeIcon || !__instance.m_recipeIcon.enabled)
                return;
            try
            {
                Sprite icon = ItemIcons.Donor(SelectedItem(__instance));
                if (icon)
                    __instance.m_recipeIcon.sprite = icon;
            }
            catch (Exception error) { Plugin.WarnOnce("Illusion upgrade icon", error); }
        }
    }

    internal static class ItemIcons
    {
        /// <summary>
        /// Keyed weakly by item data object, so cache entries do not keep items alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Cache> Icons =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Cache>();
        private static int generation;
        private static readonly Queue<Wanted> pending = new Queue<Wanted>();
        /// <summary>
        /// Mirrors pending so that the same donor and layout are queued only once. Tick removes an
        /// entry before rendering it.
        /// </summary>
        private static readonly HashSet<Wanted> queued = new HashSet<Wanted>();
        private struct Wanted : IEquatable<Wanted>
        {
            internal readonly GameObject Donor;
            internal readonly IconLayout Layout;
            internal Wanted(GameObject donor, IconLayout layout) { Donor = donor; Layout = layout; }
            public bool Equals(Wanted other) => ReferenceEquals(Donor, other.Donor) && Layout == other.Layout;
            public override bool Equals(object other) => other is Wanted wanted && Equals(wanted);
            public override int GetHashCode() => (ReferenceEquals(Donor, null) ? 0 : Donor.GetHashCode()) * 31 + (int)Layout;
        }

        private sealed class Cache
        {
            internal int Revision = -1;
            internal string Raw;
            internal int ItemVariant;
            internal int Generation;
            internal GameObject Prefab;
            internal Sprite Icon;
            internal string Waiting;
            internal Wanted WaitingFor;
        }

        internal static Sprite Donor(ItemDrop.ItemData item)
        {
            if (!Features.Has(Feature.Icons) || !UiPreferences.UseDonorIcons)
                return null;
            if (item?.m_dropPrefab == null) return null;
            string raw = Illusions.Raw(item);
            if (raw.Length == 0) return null;
            Cache cache = Icons.GetOrCreateValue(item);
            // Recomputes when the stored illusion, revision, prefab, variant or generation
            // differs. It also recomputes while waiting if the mob look icon is now ready or the
            // request has left the queue. For example, once Tick dequeues a request, the next call
            // sees it missing from queued and builds the icon again. If the icon is still not
            // ready, that call queues it anew.
            if (cache.Raw != raw || cache.Revision != Plugin.VisualRevision
                || !ReferenceEquals(cache.Prefab, item.m_dropPrefab) || cache.ItemVariant != item.m_variant || cache.Generation != generation
                || (cache.Waiting != null && (MobLookIcons.Ready(cache.Waiting, cache.WaitingFor.Layout) || !queued.Contains(cache.WaitingFor))))
            {
                cache.Raw = raw;
                cache.Revision = Plugin.VisualRevision;
                cache.Prefab = item.m_dropPrefab;
                cache.ItemVariant = item.m_variant;
                cache.Generation = generation;
                cache.Icon = null;
                cache.Waiting = null;
                // A donor icon is only sought when the illusion resolves, is not hidden, and
                // changes the donor or the variant. Otherwise Icon stays null and Display falls
                // back to the item's own icon.
                if (Illusions.TryResolve(raw, item.m_dropPrefab.name.GetStableHashCode(), out Appearance requested, out GameObject donor)
                    && !requested.Hidden && (requested.Donor != requested.Original || requested.Variant != item.m_variant))
                {
                    if (MobLooks.TryGet(requested.Donor, out MobLook look))
                    {
                        // Trophy looks use the donor's variant 0 icon, and recolor looks get no
                        // donor icon. Other mob looks use a rendered icon framed for the item's
                        // kind, and are queued when that icon is not ready yet.
                        if (look.Trophy)
                            cache.Icon = VisualCapabilities.Icon(donor, 0);
                        else if (!look.Recolor)
                        {
                            IconLayout layout = IconFraming.Layout(look, Classification.Of(item).Kind);
                            if (MobLookIcons.Ready(look.Prefab, layout))
                                cache.Icon = MobLookIcons.Get(donor, layout);
                            else
                            {
                                Wanted wanted = new Wanted(donor, layout);
                                cache.Waiting = look.Prefab;
                                cache.WaitingFor = wanted;
                                if (queued.Add(wanted))
                                    pending.Enqueue(wanted);
                            }
                        }
                    }
                    else
                        cache.Icon = VisualCapabilities.Icon(donor, requested.Variant);
                }
            }
            return cache.Icon;
        }

        /// <summary>Renders one queued donor icon per call.</summary>
        internal static void Tick()
        {
            if (pending.Count == 0)
                return;
            // Rendering one icon per call spreads the cost over many calls. The request is removed
            // from queued before rendering, so a failing render is not retried forever. Waiting
            // caches then recompute on their next lookup.
            Wanted wanted = pending.Dequeue();
            queued.Remove(wanted);
            try { if (wanted.Donor) MobLookIcons.Get(wanted.Donor, wanted.Layout); }
            catch (Exception error) { Plugin.WarnOnce("Illusion icon", error); }
        }

        internal static void Forget()
        {
            // Makes every cache entry's Generation stale, so each item recomputes its icon on its
            // next lookup.
            generation++;
        }

        /// <summary>
        /// The transpiler substitutes this for GetIcon. An exception or a null donor icon falls
        /// back to the item's own icon.
        /// </summary>
        internal static Sprite Display(ItemDrop.ItemData item)
        {
            try
            {
                Sprite donorIcon = Donor(item);
                if (donorIcon) return donorIcon;
            }
            catch (Exception error) { Plugin.WarnOnce("Illusion icon", error); }
            return item?.GetIcon();
        }
    }
}
