/*
 * Swaps the look of a player's worn gear for another prefab by patching the game's
 * equipment-visual methods with Harmony. Each patched slot setter gets a prefix and a finalizer.
 * The prefix resolves a cached RenderContext for that slot and publishes it in the thread-static
 * Current. The finalizer restores the previous value, so nested calls unwind correctly. While a
 * context is active, the transpiled prefab lookups return the donor, the attach prefix uses the
 * appearance's variant, and a finisher injected before each return places the models and rebuilds
 * their particles. Re-entrant calls that build the real item only for its effects raise
 * BuildingParticles, which switches the lookup and variant substitution off while they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JallaFen
{
    internal static class Visuals
    {
        /// <summary>
        /// Per-VisEquipment slot caches. An entry goes away together with its VisEquipment, so
        /// nothing ever has to remove it.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, VisualState> States = new ConditionalWeakTable<VisEquipment, VisualState>();
        /// <summary>
        /// Names of the stored per-slot hashes. This order is also the index order of CachedHashes
        /// and VisualState.Slots, so a GearSlot cast to int must land on its matching field.
        /// </summary>
        private static readonly string[] HashFields = {"m_currentRightItemHash", "m_currentLeftItemHash", "m_currentRightBackItemHash", "m_currentLeftBackItemHash", "m_currentChestItemHash", "m_currentLegItemHash", "m_currentHelmetItemHash", "m_currentShoulderItemHash"};
        /// <summary>
        /// Install fills this from HashFields. Resolve writes int.MinValue through these fields so
        /// the stored hash no longer equals the item hash.
        /// </summary>
        private static readonly FieldInfo[] CachedHashes = new FieldInfo[8];
        /// <summary>
        /// Maps each patched slot setter to its prefix. The parameter list for each overload is
        /// chosen by name in both CheckContracts and Install, so adding a slot means updating both
        /// places.
        /// </summary>
        private static readonly Dictionary<string, string> SlotPrefixes = new Dictionary<string, string>{{"SetRightHandEquipped", "BeginRight"}, {"SetLeftHandEquipped", "BeginLeft"}, {"SetChestEquipped", "BeginChest"}, {"SetLegEquipped", "BeginLegs"}, {"SetHelmetEquipped", "BeginHelmet"}, {"SetShoulderEquipped", "BeginCape"}};
        /// <summary>
        /// Context of the slot currently being rebuilt on this thread, or null when no override
        /// applies. The lookup, attach and particle hooks all read it.
        /// </summary>
        [ThreadStatic]
        internal static RenderContext Current;
        /// <summary>
        /// Depth of nested calls that build the real item only for its particles or swing trail.
        /// While it is above zero, Resolve returns null, lookups and variants are not substituted,
        /// and the finishers stop after placing the models.
        /// </summary>
        [ThreadStatic]
        internal static int BuildingParticles;
        /// <summary>
        /// The AttachItem or AttachArmor call in progress. The finisher reads its arguments from
        /// here and can rerun the call with them.
        /// </summary>
        [ThreadStatic]
        private static AttachCall attaching;
        /// <summary>
        /// Lazily built empty donor that hidden appearances use; see NoLookPrefab.
        /// </summary>
        private static GameObject noLook;
        /// <summary>
        /// Throws when any game member that the patches rely on is missing or has a different
        /// shape.
        /// </summary>
        internal static void CheckContracts()
        {
            if (Native.Equipment.AttachItem == null || Native.Equipment.AttachArmor == null || Native.Equipment.SetupVis == null) throw new MissingMethodException("Equipment attachment methods are unavailable.");
            foreach (string field in HashFields) if (AccessTools.Field(typeof(VisEquipment), field) == null) throw new MissingFieldException(field);
            // EndHelmet receives this field by name as a GameObject, so its type is checked as
            // well as its presence.
            if (AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance")?.FieldType != typeof(GameObject)) throw new MissingFieldException("The worn helmet instance is unavailable.");
            foreach (string method in SlotPrefixes.Keys)
            {
                // Right hand and helmet take two ints, left hand and shoulder take three, and
                // chest and legs take one. This mapping must match the one in Install.
                Type[] args = method == "SetRightHandEquipped" || method == "SetHelmetEquipped" ? new[] {typeof(int), typeof(int)} : method == "SetLeftHandEquipped" || method == "SetShoulderEquipped" ? new[] {typeof(int), typeof(int), typeof(int)} : new[] {typeof(int)};
                // The returned method is discarded; the lookup itself is the check.
                Native.Method(typeof(VisEquipment), method, args);
            }
            Native.Method(typeof(VisEquipment), "SetBackEquipped", typeof(int), typeof(int), typeof(int), typeof(int), typeof(int));
            Native.Method(typeof(VisEquipment), "AttachBackItem", typeof(int), typeof(int), typeof(bool), typeof(int));
            Native.Method(typeof(VisEquipment), "HelmetHides", typeof(int), typeof(ItemDrop.ItemData.HelmetHairType).MakeByRefType(), typeof(ItemDrop.ItemData.HelmetHairType).MakeByRefType());
        }
        internal static void Install(Harmony harmony)
        {
            // The hash fields are cached first, because Resolve writes through them as soon as any
            // patched setter runs.
            for (int i = 0; i < CachedHashes.Length; i++) CachedHashes[i] = AccessTools.Field(typeof(VisEquipment), HashFields[i]) ?? throw new MissingFieldException(HashFields[i]);
            foreach (KeyValuePair<string, string> slot in SlotPrefixes)
            {
                string target = slot.Key;
                Type[] args = target == "SetRightHandEquipped" || target == "SetHelmetEquipped" ? new[] {typeof(int), typeof(int)} : target == "SetLeftHandEquipped" || target == "SetShoulderEquipped" ? new[] {typeof(int), typeof(int), typeof(int)} : new[] {typeof(int)};
                // The helmet uses EndHelmet so trophy head visibility is updated before Current is
                // restored. Every other slot only restores Current.
                harmony.Patch(Native.Method(typeof(VisEquipment), target, args), H(slot.Value), null, null, H(target == "SetHelmetEquipped" ? "EndHelmet" : "EndSlot"));
            }
            // Prefix only. It refreshes both back slot caches with invalidation and sets no
            // Current, so it needs no finalizer.
            harmony.Patch(Native.Method(typeof(VisEquipment), "SetBackEquipped", typeof(int), typeof(int), typeof(int), typeof(int), typeof(int)), H("BeginBack"));
            harmony.Patch(Native.Method(typeof(VisEquipment), "AttachBackItem", typeof(int), typeof(int), typeof(bool), typeof(int)), H("BeginBackAttachment"), null, null, H("EndSlot"));
            // Chest and legs each contain exactly one prefab lookup, which is redirected to the
            // donor.
            foreach (string method in new[] {"SetChestEquipped", "SetLegEquipped"})
                harmony.Patch(Native.Method(typeof(VisEquipment), method, typeof(int)), transpiler: H("ReplaceVisualLookups"));
            // HelmetHides gets the same lookup redirection, plus a postfix that lets trophy looks
            // adjust hair and beard hiding.
            harmony.Patch(Native.Method(typeof(VisEquipment), "HelmetHides", typeof(int), typeof(ItemDrop.ItemData.HelmetHairType).MakeByRefType(), typeof(ItemDrop.ItemData.HelmetHairType).MakeByRefType()), null, H("TrophyHides"), H("ReplaceVisualLookups"));
            // The prefix records the call. The transpiler redirects lookups and child enumeration
            // and inserts the finisher before each return. The finalizer restores the outer attach
            // record.
            harmony.Patch(Native.Equipment.AttachItem, H("BeginItem"), null, H("AttachItemIL"), H("EndAttachment"));
            harmony.Patch(Native.Equipment.AttachArmor, H("BeginArmor"), null, H("AttachArmorIL"), H("EndAttachment"));
        }
        private static HarmonyMethod H(string name) { return new HarmonyMethod(typeof(Visuals), name, null); }
        /// <summary>
        /// Returns the cached override context for one slot. It recomputes the context only when
        /// the synced appearance text, the item hash, the definitions revision or the trophy fit
        /// revision changes, or when the donor object was destroyed. With invalidate set, a change
        /// in whether an override is shown overwrites the slot's stored hash with int.MinValue.
        /// </summary>
        private static RenderContext Resolve(VisEquipment visual, GearSlot slot, int hash, bool invalidate)
        {
            // Non-player visuals, nested real-item builds and an unready feature never get an
            // override.
            if (!visual.m_isPlayer || BuildingParticles > 0 || !Features.EquipmentReady) return null;
            // GetOrCreateValue builds a VisualState with all eight slots on first use.
            CachedSlot cached = States.GetOrCreateValue(visual).Slots[(int)slot];
            // Empty slots (hash 0) read no network data, so their raw text is always the empty
            // string.
            string raw = hash == 0 ? "" : EquipmentNetwork.Read(visual, slot);
            int trophyRevision = TrophyFits.Revision(cached.TrophyPrefab);
            // The last test catches a donor that Unity has destroyed. Appearance and Donor are
            // always set together, so an Appearance without a live Donor means the object is gone.
            if (cached.Raw != raw || cached.Hash != hash || cached.Revision != Plugin.VisualRevision || cached.TrophyRevision != trophyRevision || (cached.Appearance != null && !cached.Donor))
            {
                // Remembers whether an override was shown, so that losing one also invalidates the
                // slot.
                bool wasVisible = cached.Donor;
                cached.Raw = raw;
                cached.Hash = hash;
                cached.Revision = Plugin.VisualRevision;
                cached.Appearance = null;
                cached.Donor = null;
                cached.TrophyPrefab = null;
                if (Illusions.TryResolve(raw, hash, out Appearance appearance, out GameObject directDonor))
                {
                    // TrophyPrefab is tracked for any visible helmet trophy, even if the
                    // capability check below rejects the donor.
                    if (slot == GearSlot.Helmet && !appearance.Hidden && MobLooks.IsTrophy(directDonor.name)) cached.TrophyPrefab = directDonor.name;
                    // Hidden appearances skip the capability check and use the empty no-look
                    // donor, so lookups still get a prefab, with default hair settings.
                    if (appearance.Hidden || VisualCapabilities.Equipment(directDonor, Classification.Of(directDonor).Kind))
                    {
                        cached.Appearance = appearance;
                        cached.Donor = appearance.Hidden ? NoLookPrefab : directDonor;
                    }
                }
                // Read again because TrophyPrefab may have just changed, so later calls compare
                // against the current prefab's revision.
                cached.TrophyRevision = TrophyFits.Revision(cached.TrophyPrefab);
                // A context exists only when a donor is set; without one the slot renders
                // normally.
                cached.Context = cached.Donor ? new RenderContext {Visual = visual, OriginalHash = hash, Appearance = cached.Appearance, Donor = cached.Donor} : null;
                // Example: removing an illusion from a sword gives wasVisible true and a null
                // Donor, so the stored hash is overwritten. A plain item with no illusion before
                // or after is left alone.
                if (invalidate && (wasVisible || cached.Donor)) CachedHashes[(int)slot].SetValue(visual, int.MinValue);
            }
            // This is true for anything except a trophy helmet override. A trophy helmet needs its
            // monster helmet model, and if it replaces the head, the head must also be ready.
            bool headReady = cached.Context == null || slot != GearSlot.Helmet || !MobLooks.IsTrophy(cached.Donor.name) || ((!TrophyFits.ReplacesHead(cached.Donor.name) || TrophyHeads.Ready(visual)) && MonsterHelmets.Model(cached.Donor));
            // A change in readiness also invalidates the slot, so a trophy helmet that was held
            // back renders once its head is ready.
            if (cached.HeadReady != headReady)
            {
                cached.HeadReady = headReady;
                if (invalidate) CachedHashes[(int)slot].SetValue(visual, int.MinValue);
            }
            // While the trophy helmet is not ready, the slot gets no override and the original
            // helmet shows.
            if (!headReady) return null;
            return cached.Context;
        }
        /// <summary>
        /// Each slot setter has one prefix here, and each forwards to BeginSlot with its own slot.
        /// </summary>
        private static void BeginRight(VisEquipment __instance, int hash, out RenderContext __state) { BeginSlot(__instance, GearSlot.Right, hash, out __state); }
        private static void BeginLeft(VisEquipment __instance, int hash, out RenderContext __state) { BeginSlot(__instance, GearSlot.Left, hash, out __state); }
        private static void BeginChest(VisEquipment __instance, int hash, out RenderContext __state) { BeginSlot(__instance, GearSlot.Chest, hash, out __state); }
        private static void BeginLegs(VisEquipment __instance, int hash, out RenderContext __state) { BeginSlot(__instance, GearSlot.Legs, hash, out __state); }
        private static void BeginHelmet(VisEquipment __instance, int hash, out RenderContext __state) { BeginSlot(__instance, GearSlot.Helmet, hash, out __state); }
        private static void BeginCape(VisEquipment __instance, int hash, out RenderContext __state) { BeginSlot(__instance, GearSlot.Cape, hash, out __state); }
        /// <summary>
        /// Saves the outer Current in Harmony's state for the finalizer, then publishes this slot's
        /// context. On failure it falls back to no override and warns once, and the game's setter
        /// still runs.
        /// </summary>
        private static void BeginSlot(VisEquipment visual, GearSlot slot, int hash, out RenderContext state)
        {
            state = Current;
            try { Current = Resolve(visual, slot, hash, true); }
            catch (Exception error) { Current = null; Plugin.WarnOnce("Equipment appearance", error); }
        }
        /// <summary>
        /// Finalizer: restores the outer context and passes any exception on unchanged.
        /// </summary>
        private static Exception EndSlot(Exception __exception, RenderContext __state) { Current = __state; return __exception; }
        /// <summary>
        /// Shows the trophy head only when four things hold: the setter succeeded, it ran outside a
        /// nested build, the active context belongs to this visual, and its donor replaces the
        /// head. In every other case the head is reset.
        /// </summary>
        private static Exception EndHelmet(VisEquipment __instance, GameObject ___m_helmetItemInstance, Exception __exception, RenderContext __state)
        {
            try { TrophyHeads.Set(__instance, ___m_helmetItemInstance, __exception == null && BuildingParticles == 0 && Current != null && Current.Visual == __instance && Current.Donor && TrophyFits.ReplacesHead(Current.Donor.name)); }
            catch (Exception error) { TrophyHeads.Set(__instance, null, false); Plugin.WarnOnce("Trophy head visibility", error); }
            finally { Current = __state; }
            return __exception;
        }
        private static void BeginBack(VisEquipment __instance, int leftItem, int rightItem)
        {
            // Both back slots are resolved here with invalidation, so the per-item back attachment
            // below only reads the cache.
            try { Resolve(__instance, GearSlot.LeftBack, leftItem, true); Resolve(__instance, GearSlot.RightBack, rightItem, true); }
            catch (Exception error) { Plugin.WarnOnce("Back appearance", error); }
        }
        /// <summary>
        /// The hand flag picks the back slot. Resolve runs without invalidation here, because
        /// BeginBack already handles that.
        /// </summary>
        private static void BeginBackAttachment(VisEquipment __instance, int hash, bool rightHand, out RenderContext __state)
        {
            __state = Current;
            try { Current = Resolve(__instance, rightHand ? GearSlot.RightBack : GearSlot.LeftBack, hash, false); }
            catch (Exception error) { Current = null; Plugin.WarnOnce("Back attachment appearance", error); }
        }
        /// <summary>
        /// The object is inactive, survives scene loads, and is rebuilt if Unity has destroyed it.
        /// Its ItemDrop gives helmet code default hair and beard hiding.
        /// </summary>
        private static GameObject NoLookPrefab
        {
            get
            {
                if (noLook) return noLook;
                noLook = new GameObject("JallaFen no look");
                noLook.SetActive(false);
                Object.DontDestroyOnLoad(noLook);
                noLook.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData {m_shared = new ItemDrop.ItemData.SharedData {m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Default, m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default}};
                return noLook;
            }
        }
        /// <summary>
        /// Stands in for ObjectDB.GetItemPrefab at the patched call sites; taking the database
        /// first matches the instance call's stack layout. It returns the donor only for the hash
        /// being rebuilt, that is, the one equal to Current.OriginalHash. Any other hash, or a call
        /// inside a nested build, gets the real prefab.
        /// </summary>
        private static GameObject GetVisualPrefab(ObjectDB database, int hash)
        {
            return BuildingParticles == 0 && Current != null && Current.OriginalHash == hash && Current.Donor ? Current.Donor : database.GetItemPrefab(hash);
        }
        /// <summary>
        /// Postfix on HelmetHides. A failure here only warns, and the game's own result stands.
        /// </summary>
        private static void TrophyHides(int itemHash, ref ItemDrop.ItemData.HelmetHairType hideHair, ref ItemDrop.ItemData.HelmetHairType hideBeard)
        {
            try { EquipmentModels.TrophyHides(itemHash, ref hideHair, ref hideBeard); }
            catch (Exception error) { Plugin.WarnOnce("Trophy hair and beard", error); }
        }
        /// <summary>
        /// Turns the one GetItemPrefab call into a static call to GetVisualPrefab. It throws unless
        /// exactly one call is found, so a changed game method fails at patch time rather than
        /// rendering wrongly.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceVisualLookups(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getItemPrefab = Native.Method(typeof(ObjectDB), "GetItemPrefab", typeof(int));
            MethodInfo replacement = AccessTools.Method(typeof(Visuals), nameof(GetVisualPrefab));
            int replaced = 0;
            var output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(getItemPrefab)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; replaced++; }
                output.Add(instruction);
            }
            if (replaced != 1) throw new InvalidOperationException($"Expected one visual prefab lookup; found {replaced}.");
            return output;
        }
        /// <summary>
        /// The order matters: lookups and child calls are rewritten first, and only then is the
        /// finisher inserted before each return.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttachItemIL(IEnumerable<CodeInstruction> instructions) { return FinishReturns(RegisteredChildren(ReplaceVisualLookups(instructions)), "FinishItem"); }
        private static IEnumerable<CodeInstruction> AttachArmorIL(IEnumerable<CodeInstruction> instructions) { return FinishReturns(RegisteredChildren(ReplaceVisualLookups(instructions)), "FinishArmor"); }
        /// <summary>
        /// Routes the attach method's child enumeration and name reads to EquipmentModels as static
        /// calls, which must take the same receiver and arguments. It needs exactly one childCount,
        /// exactly one GetChild and at least one name read.
        /// </summary>
        private static IEnumerable<CodeInstruction> RegisteredChildren(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo childCount = Native.Method(typeof(Transform), "get_childCount");
            MethodInfo child = Native.Method(typeof(Transform), "GetChild", typeof(int));
            MethodInfo name = Native.Method(typeof(Object), "get_name");
            int childCounts = 0, children = 0, names = 0;
            var output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                string normalized = null;
                if (instruction.Calls(childCount)) { normalized = "ChildCount"; childCounts++; }
                else if (instruction.Calls(child)) { normalized = "Child"; children++; }
                else if (instruction.Calls(name)) { normalized = "ModelName"; names++; }
                if (normalized != null) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EquipmentModels), normalized); }
                output.Add(instruction);
            }
            if (childCounts != 1 || children != 1 || names == 0) throw new InvalidOperationException("Equipment child enumeration changed.");
            return output;
        }
        /// <summary>
        /// Inserts a call to the finisher before each ret. The finisher takes the return value from
        /// the stack and returns it, so the stack shape does not change.
        /// </summary>
        private static IEnumerable<CodeInstruction> FinishReturns(IEnumerable<CodeInstruction> instructions, string finisher)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ret)
                {
                    var placed = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Visuals), finisher));
                    // Labels and exception blocks move to the inserted call, so branches that jump
                    // to the return also pass through the finisher.
                    placed.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    placed.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    yield return placed;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Records the attach arguments and saves any outer record for the finalizer. The variant
        /// is switched to the appearance's own only for the item being rebuilt.
        /// </summary>
        private static void BeginItem(VisEquipment __instance, int itemHash, ref int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality, out AttachCall __state)
        {
            __state = attaching;
            attaching = new AttachCall {Visual = __instance, Hash = itemHash, Variant = variant, Joint = joint, EquipEffects = enableEquipEffects, Back = backAttach, Quality = quality};
            if (BuildingParticles == 0 && Current != null && itemHash == Current.OriginalHash) variant = Current.Appearance.Variant;
        }
        /// <summary>
        /// Armor counterpart of BeginItem; armor has no joint, effects flag or back flag.
        /// </summary>
        private static void BeginArmor(VisEquipment __instance, int itemHash, ref int variant, int quality, out AttachCall __state)
        {
            __state = attaching;
            attaching = new AttachCall {Visual = __instance, Hash = itemHash, Variant = variant, Quality = quality};
            if (BuildingParticles == 0 && Current != null && itemHash == Current.OriginalHash) variant = Current.Appearance.Variant;
        }
        /// <summary>
        /// Finalizer that restores the outer attach record, so a nested rebuild leaves it intact
        /// for the outer finisher.
        /// </summary>
        private static Exception EndAttachment(Exception __exception, AttachCall __state) { attaching = __state; return __exception; }
        /// <summary>
        /// Returns the particle key for an item. With no override for that hash, it uses the item's
        /// own prefab. Otherwise the particle mode decides: None gives null, and any mode not
        /// listed uses the original prefab.
        /// </summary>
        internal static string ParticleEffectKey(int itemHash)
        {
            RenderContext context = Current;
            if (context == null || context.OriginalHash != itemHash || context.Appearance == null)
            {
                GameObject own = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
                return own ? EffectKey(own.name) : null;
            }
            switch (context.Appearance.ParticleMode)
            {
                case ItemParticleMode.Donor: return EffectKey(context.Donor ? context.Donor.name : context.Appearance.Donor);
                case ItemParticleMode.Selected: return EffectKey(context.Appearance.ParticleDonor);
                case ItemParticleMode.None: return null;
                default: return EffectKey(context.Appearance.Original);
            }
        }
        /// <summary>
        /// Prefers a curated key and falls back to the prefab name.
        /// </summary>
        private static string EffectKey(string prefab) { if (prefab == null) return null; return ParticleEffects.CuratedKey(prefab) ?? prefab; }
        /// <summary>
        /// Times the finisher for the debug log, except during nested builds.
        /// </summary>
        private static GameObject FinishItem(GameObject result)
        {
            long tick = DebugLog.On && BuildingParticles == 0 ? DebugLog.Begin() : 0;
            try { return FinishItemCore(result); }
            finally { DebugLog.End(DebugLog.Hook.Equipment, tick); }
        }
        /// <summary>
        /// Acts only when the attach is for the item that the active context overrides. After
        /// placing the model it keeps the original swing trail, then handles particles by mode:
        /// Donor keeps the donor's effects, None strips the ambient effects, and Selected attaches
        /// the chosen look. Any other mode tries the item's own effects first, and failing that
        /// builds the real item nested to take its ambient effects.
        /// </summary>
        private static GameObject FinishItemCore(GameObject result)
        {
            if (!result || Current == null || attaching == null || attaching.Hash != Current.OriginalHash) return result;
            if (DebugLog.On && BuildingParticles == 0) DebugLog.Write("equipment", (attaching.Visual && attaching.Visual.gameObject == (Player.m_localPlayer ? Player.m_localPlayer.gameObject : null) ? "you" : attaching.Visual ? attaching.Visual.name : "?") + ": " + Current.Appearance.Original + " shows " + Current.Appearance.Donor + (attaching.Back ? " on the back" : attaching.Joint ? " at " + attaching.Joint.name : "") + ", particles " + Current.Appearance.ParticleMode + (Current.Appearance.ParticleMode == ItemParticleMode.Selected ? " (" + ParticleEffects.Name(Current.Appearance.ParticleLook) + ", from " + Current.Appearance.ParticleDonor + ")" : ""));
            EquipmentModels.Place(result);
            // Skipped in nested builds, so the trail copy does not copy a trail of its own.
            if (BuildingParticles == 0) KeepOriginalSwingTrail(result, attaching);
            if (BuildingParticles > 0 || Current.Appearance.ParticleMode == ItemParticleMode.Donor) return result;
            AttachCall call = attaching;
            ParticleLayers.HideAmbientEffects(result);
            if (Current.Appearance.ParticleMode == ItemParticleMode.None) return result;
            if (Current.Appearance.ParticleMode == ItemParticleMode.Selected)
                ParticleVisuals.Attach(result.transform, Current.Appearance, call.EquipEffects, true);
            else if (!ParticleVisuals.AttachOwn(result.transform, Current.Appearance, call.Variant, call.EquipEffects, true))
            {
                try
                {
                    BuildingParticles++;
                    GameObject originalParticles = (GameObject)Native.Equipment.AttachItem.Invoke(call.Visual, new object[] {call.Hash, call.Variant, call.Joint, call.EquipEffects, call.Back, 0});
                    if (originalParticles) { ParticleLayers.AmbientEffectsOnly(originalParticles); originalParticles.name = "JallaFen original particles"; originalParticles.transform.SetParent(result.transform, true); }
                }
                catch (Exception error) { Plugin.WarnOnce("Original item particles", error); }
                finally { BuildingParticles--; }
            }
            return result;
        }
        /// <summary>
        /// Applies only to hand-held weapon looks. The donor's trails are removed. If the real item
        /// has a trail, a nested real build is cut down to just that trail and parented to the
        /// shown model.
        /// </summary>
        private static void KeepOriginalSwingTrail(GameObject result, AttachCall call)
        {
            if (call.Back || !call.Visual || (call.Joint != call.Visual.m_rightHand && call.Joint != call.Visual.m_leftHand) ||
                !Current.Donor || !MobLooks.IsWeaponLook(Current.Donor.name)) return;
            foreach (MeleeWeaponTrail donorTrail in result.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                // Disabled first because Destroy only takes effect at the end of the frame.
                donorTrail.enabled = false;
                Object.Destroy(donorTrail);
            }
            GameObject own = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(call.Hash) : null;
            if (!own || own.GetComponentsInChildren<MeleeWeaponTrail>(true).Length == 0) return;
            try
            {
                BuildingParticles++;
                GameObject originalTrail = (GameObject)Native.Equipment.AttachItem.Invoke(call.Visual, new object[] {call.Hash, call.Variant, call.Joint, call.EquipEffects, call.Back, call.Quality});
                if (originalTrail) { ParticleLayers.SwingTrailOnly(originalTrail); originalTrail.name = ParticleLayers.SwingTrailName; originalTrail.transform.SetParent(result.transform, true); }
            }
            catch (Exception error) { Plugin.WarnOnce("Original swing trail", error); }
            finally { BuildingParticles--; }
        }
        /// <summary>
        /// Armor counterpart of FinishItemCore; any extra objects are appended to the returned list
        /// next to the armor models.
        /// </summary>
        private static List<GameObject> FinishArmor(List<GameObject> result)
        {
            if (result == null || Current == null || attaching == null || attaching.Hash != Current.OriginalHash) return result;
            foreach (GameObject model in result) EquipmentModels.Place(model);
            if (BuildingParticles > 0 || Current.Appearance.ParticleMode == ItemParticleMode.Donor) return result;
            AttachCall call = attaching;
            foreach (GameObject model in result) if (model) ParticleLayers.HideAmbientEffects(model);
            if (Current.Appearance.ParticleMode == ItemParticleMode.None) return result;
            if (Current.Appearance.ParticleMode == ItemParticleMode.Selected)
            {
                // Selected effects go on the body model's root bone when there is one, and on the
                // visual's transform otherwise.
                GameObject curated = ParticleVisuals.Attach(call.Visual.m_bodyModel && call.Visual.m_bodyModel.rootBone ? call.Visual.m_bodyModel.rootBone : call.Visual.transform, Current.Appearance, true, false);
                if (curated) result.Add(curated);
                return result;
            }
            try
            {
                BuildingParticles++;
                // Rebuilds the real armor nested, at quality 0, and keeps only the ambient effects
                // of each model.
                List<GameObject> original = (List<GameObject>)Native.Equipment.AttachArmor.Invoke(call.Visual, new object[] {call.Hash, call.Variant, 0});
                if (original != null) foreach (GameObject model in original) if (model) { ParticleLayers.AmbientEffectsOnly(model); model.name = "JallaFen original armor particles"; result.Add(model); }
            }
            catch (Exception error) { Plugin.WarnOnce("Original armor particles", error); }
            finally { BuildingParticles--; }
            return result;
        }
        /// <summary>
        /// Cache of one slot's last resolution, compared field by field in Resolve.
        /// </summary>
        private sealed class CachedSlot
        {
            /// <summary>
            /// Synced appearance text the context was built from.
            /// </summary>
            internal string Raw;
            /// <summary>
            /// Name of a visible trophy donor, used to look up its fit revision.
            /// </summary>
            internal string TrophyPrefab;
            internal int Hash;
            /// <summary>
            /// Starts at -1, so the first check differs from any non-negative plugin revision.
            /// </summary>
            internal int Revision = -1;
            internal int TrophyRevision;
            internal Appearance Appearance;
            internal GameObject Donor;
            internal RenderContext Context;
            /// <summary>
            /// Starts true, the value every non-trophy slot computes, so first use causes no
            /// invalidation.
            /// </summary>
            internal bool HeadReady = true;
        }
        private sealed class VisualState
        {
            /// <summary>
            /// One entry per name in HashFields, indexed the same way.
            /// </summary>
            internal readonly CachedSlot[] Slots = new CachedSlot[8];
            public VisualState() { for (int i = 0; i < Slots.Length; i++) Slots[i] = new CachedSlot(); }
        }
        /// <summary>
        /// Arguments of an attach call, kept so the call can be rerun for the real item.
        /// </summary>
        private sealed class AttachCall
        {
            internal VisEquipment Visual;
            internal int Hash, Variant, Quality;
            internal Transform Joint;
            internal bool EquipEffects, Back;
        }
        /// <summary>
        /// Published through Current. OriginalHash is the real item hash that the override applies
        /// to.
        /// </summary>
        internal sealed class RenderContext
        {
            internal VisEquipment Visual;
            internal int OriginalHash;
            internal Appearance Appearance;
            internal GameObject Donor;
        }
    }
    /// <summary>
    /// Bumps the definitions revision each time the item registry is rebuilt, so every cached slot
    /// re-resolves on its next lookup.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class RefreshDefinitionsPatch
    { [HarmonyPostfix] private static void Postfix() { Plugin.VisualRevision++; } }
}
