using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    // A shot missile carries its look on its network view, as the illusion it
    // was fired with and the player who fired it. The flight shows what the
    // firer chose (for another player too, when See illusions on other players
    // is on), and so does the explosion it leaves.
    static class ProjectileLooks
    {
        // The item a shot was made with, and who made it.
        static readonly int ProjectileKey = "lansaza.JallaFen.projectile.v1".GetStableHashCode();
        // What a hit leaves; the projectile's object goes when it lands, so the
        // explosion keeps its own.
        static readonly int ExplosionKey = "lansaza.JallaFen.explosion.v1".GetStableHashCode();
        /// <summary>
        /// The same key is written on a projectile's ZDO and on its explosions' ZDOs.
        /// </summary>
        static readonly int ThrowerKey = "lansaza.JallaFen.thrower".GetStableHashCode();

        // UpdateVisual runs every frame for every in-flight missile, so anything
        // it needs is remembered per projectile rather than resolved again.
        // Private state lives in the ConditionalWeakTable. A destroyed projectile
        // leaves the table when it leaves memory.
        static readonly ConditionalWeakTable<Projectile, State> States = new ConditionalWeakTable<Projectile, State>();

        // Projectiles ZNetScene doesn't know, found by name on the attack of the
        // item that fires them; cleared when the visual revision changes.
        static readonly Dictionary<string, GameObject> fromAttacks
            = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        static int fromAttacksRevision = -1;

        // The ZDO revision, player, and resolved look are read once per instance
        // or changed setting and reused while the inputs are unchanged.
        sealed class State
        {
            public ZNetView View;
            public ZDO Zdo;
            public uint DataRevision;
            public long Thrower;
            public Player LocalPlayer;
            public string Raw;
            public bool SetUp;
            public VisualOverlay Overlay;
            /// <summary>
            /// Stored starts as "" rather than null, so it compares directly with the "" default of
            /// GetString.
            /// </summary>
            public string Stored = "";
            public int Revision = -1;
        }

        internal static void Publish(Projectile projectile, Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (projectile && Features.Has(Feature.MonsterProjectiles))
            {
                // This resets the remembered state every time Setup runs, even for shots that end
                // up untagged.
                var state = States.GetOrCreateValue(projectile);
                state.SetUp = true;
                // A null Zdo cannot equal the live one, so the next Refresh reads the network
                // again.
                state.Zdo = null; // A missile the pool reissued carries no look of its own.
            }

            if (Features.Has(Feature.MonsterProjectiles) && projectile && owner is Player player && item?.m_dropPrefab != null)
            {
                string raw = Illusions.Raw(item);
                // An item without an illusion returns here without a log line.
                if (raw.Length == 0) return;
                if (!Illusions.TryResolve(
                    raw, StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name),
                    out var appearance, out var original) || !original)
                {
                    if (DebugLog.On)
                        DebugLog.Write("projectiles", item.m_dropPrefab.name + " shot "
                            + Utils.GetPrefabName(projectile.gameObject)
                            + ", but its look didn't resolve: left as Valheim's");
                    return;
                }
                if (!MobLooks.ProjectileLook(original.name, appearance.Original, out var look))
                {
                    if (DebugLog.On && MobLooks.TryGet(original.name, out var donorLook)
                        && donorLook.Projectile != null)
                        DebugLog.Write("projectiles", appearance.Original + " wearing " + original.name
                            + ": its projectile is only for " + donorLook.ProjectileFor + ", so"
                            + " the shot stays Valheim's");
                    return;
                }

                // The shot must be the item's own projectile or its ammo's, not
                // one flung alongside it.
                var shared = item.m_shared;
                string fired = Utils.GetPrefabName(projectile.gameObject);
                string ammoProjectile = Name(ammo?.m_shared?.m_attack?.m_attackProjectile);
                if (!MobLooks.Fires(fired, ammoProjectile,
                        Name(shared?.m_attack?.m_attackProjectile),
                        Name(shared?.m_secondaryAttack?.m_attackProjectile)))
                {
                    if (DebugLog.On)
                        DebugLog.Write("projectiles", appearance.Original + " (" + original.name
                            + ") made " + fired + ", not the shot's own projectile ("
                            + (ammoProjectile ?? Name(shared?.m_attack?.m_attackProjectile) ?? "none") + "): left as Valheim's");
                    return;
                }

                // The network view must already exist and be this client's.
                var view = projectile.GetComponent<ZNetView>();
                // Only the owner writes to the ZDO. A shot whose view is missing or belongs to
                // another client stays untagged.
                if (!view || !view.IsValid() || !view.IsOwner())
                {
                    if (DebugLog.On)
                        DebugLog.Write("projectiles", fired + " from " + appearance.Original
                            + " has no network view this client owns yet: not tagged");
                    return;
                }
                // The raw illusion is stored, not the resolved look, so each client resolves it
                // against its own settings.
                view.GetZDO().Set(ProjectileKey, raw);
                // The firer goes with the look, so every client can tell whose
                // shot it is.
                view.GetZDO().Set(ThrowerKey, player.GetPlayerID());
                if (DebugLog.On)
                    DebugLog.Write("projectiles", appearance.Original + " wearing " + original.name
                        + " fired " + fired + ": tagged to look like " + look.Projectile
                        + (look.Explosion ? ", with its explosion" : ""));
                // This return skips the untagged-shot log below.
                return;
            }

            // A shot that isn't tagged: for this player's own shots, say why.
            if (DebugLog.On && projectile && owner == Player.m_localPlayer)
                DebugLog.Write("projectiles", "your shot " + Utils.GetPrefabName(projectile.gameObject)
                    + " came with " + (item?.m_dropPrefab ? "the item " + item.m_dropPrefab.name : "no item")
                    + (Features.Has(Feature.MonsterProjectiles) ? ""
                        : "; monster projectiles are unavailable (see the warnings above)"));
        }

        static string Name(GameObject prefab) => prefab ? prefab.name : null;

        // Runs for every missile, every client, every frame.
        internal static void Refresh(Projectile projectile)
        {
            if (!Features.Has(Feature.MonsterProjectiles) || !projectile) return;

            var state = States.GetOrCreateValue(projectile);
            if (!state.View) state.View = projectile.GetComponent<ZNetView>();
            if (!state.View || !state.View.IsValid()) return;
            var zdo = state.View.GetZDO();
            // The setup flag is kept or dropped by WorldVisualRules according to ownership; it
            // feeds the reread decision below.
            state.SetUp = WorldVisualRules.SetUpHolds(state.SetUp, zdo.IsOwner());

            // Only a replacement ZDO, a setup fact or a new data revision
            // reads the network again; otherwise the stored values are reused.
            bool change = WorldVisualRules.Rereads(
                ReferenceEquals(state.Zdo, zdo), state.SetUp, state.DataRevision != zdo.DataRevision);
            string read = change ? zdo.GetString(ProjectileKey, "") : state.Stored;
            long thrower = change ? zdo.GetLong(ThrowerKey, 0) : state.Thrower;
            // The ZDO and its revision are remembered whether or not they were read, so the next
            // frame compares against this one.
            state.Zdo = zdo;
            state.DataRevision = zdo.DataRevision;
            // State.Raw is null only before anything has been decided, so an untagged shot that
            // never drew costs just these reads.
            if (read.Length == 0 && state.Raw == null)
            {
                // Nothing to restore, and nothing on screen to strip.
                state.Stored = read;
                state.Thrower = thrower;
                return;
            }

            // The flight runs every frame, so a settled shot must be nothing
            // more than a few reads against the remembered state.
            bool current = state.Revision == Plugin.VisualRevision
                && ReferenceEquals(state.LocalPlayer, Player.m_localPlayer);
            if (read == state.Stored && thrower == state.Thrower && current) return;
            state.Stored = read;
            state.Thrower = thrower;
            state.LocalPlayer = Player.m_localPlayer;
            // A tag this client doesn't show becomes "", which strips any overlay drawn before.
            string raw = Shows(thrower) ? read : "";
            // Stored and Thrower are already updated, so a change that leaves the shown look the
            // same stops here.
            if (raw == state.Raw && state.Revision == Plugin.VisualRevision) return;

            if (DebugLog.On && read.Length > 0 && raw.Length == 0)
                DebugLog.Write("projectiles", Utils.GetPrefabName(projectile.gameObject)
                    + " left as Valheim's: " + (!Player.m_localPlayer ? "no local player"
                    : !Plugin.MonsterProjectiles.Value ? "Monster projectiles is off"
                    : "another player's shot and See illusions on other players is off"));

            // The old overlay is restored before anything new is drawn. An empty raw therefore
            // ends with the real projectile showing.
            if (state.Overlay != null) state.Overlay.Restore();
            try
            {
                // Raw and Revision are recorded before resolving, so a look that fails is not
                // retried every frame, only when the inputs or the revision change.
                state.Raw = raw;
                state.Revision = Plugin.VisualRevision;
                if (!Resolve(raw, out var look))
                {
                    if (DebugLog.On && raw.Length > 0)
                        DebugLog.Write("projectiles", Utils.GetPrefabName(projectile.gameObject)
                            + " is tagged, but its look didn't resolve on this client: left as Valheim's");
                    return;
                }
                var prefab = ProjectilePrefab(look.Projectile);
                if (!prefab)
                {
                    Plugin.WarnOnce("Monster projectile " + look.Projectile,
                        new InvalidOperationException("Its projectile is missing; the real one shows."));
                    return;
                }
                // Cloned, so the prefab itself is never touched.
                var body = VisualOverlay.CloneChildren(prefab, projectile.transform);
                // If nothing was cloned, the overlay keeps no new root and the restored projectile
                // shows.
                if (!body) return;
                (state.Overlay ?? (state.Overlay = new VisualOverlay())).Root = body;
                // With an explosion look the real projectile is hidden whole;
                // otherwise only its body goes and its element effects stay.
                var host = Prefab(Utils.GetPrefabName(projectile.gameObject));
                if (look.Explosion)
                    state.Overlay.Hide(projectile.gameObject, ItemParticleMode.Donor, host, false, projectile);
                else
                    state.Overlay.HideBody(projectile.gameObject, host, projectile);
                if (DebugLog.On)
                    DebugLog.Write("projectiles", "drew " + look.Projectile + " over "
                        + Utils.GetPrefabName(projectile.gameObject) + " ("
                        + (Player.m_localPlayer && state.Thrower == Player.m_localPlayer.GetPlayerID()
                            ? "your shot" : "another player's shot")
                        + (look.Explosion ? "; the real one hidden" : "; its element effects kept") + ")");
            }
            finally { state.Overlay?.Settle(); }
        }

        // A shot's look is drawn for this player's own shots, and for another
        // player's while those are being shown.
        static bool Shows(long thrower)
        {
            if (!Player.m_localPlayer || !Plugin.MonsterProjectiles.Value) return false;
            return thrower == Player.m_localPlayer.GetPlayerID() || Plugin.SeeOthers.Value;
        }

        // The projectile look a tagged illusion resolves to on this client.
        static bool Resolve(string raw, out MobLook look)
        {
            look = null;
            // The hash comes from the appearance's Original name, whereas Publish hashes the
            // item's drop prefab name.
            return raw.Length > 0
                && Appearance.TryParse(raw, out var appearance)
                && Illusions.TryResolve(
                    raw, StringExtensionMethods.GetStableHashCode(appearance.Original),
                    out _, out var original)
                && original
                && MobLooks.ProjectileLook(original.name, appearance.Original, out look);
        }

        static GameObject Prefab(string name) =>
            ZNetScene.instance && name != null ? ZNetScene.instance.GetPrefab(name) : null;

        // Some weapons fire projectiles ZNetScene never registers; they are
        // reachable only through the item that fires them. Find that item once
        // per name and keep the answer, so every flying missile after the first
        // is a map read rather than a pass over the item database.
        static GameObject ProjectilePrefab(string name)
        {
            var prefab = Prefab(name);
            // Prefabs that ZNetScene knows return at once. Without ObjectDB the result is null and
            // nothing is cached.
            if (prefab || name == null || !ObjectDB.instance) return prefab;

            if (fromAttacksRevision != Plugin.VisualRevision)
            {
                fromAttacks.Clear();
                fromAttacksRevision = Plugin.VisualRevision;
            }
            // Misses are cached as null as well, so an unknown name scans the item database once
            // per revision, not once per frame.
            if (fromAttacks.TryGetValue(name, out prefab)) return prefab;

            foreach (var candidate in ObjectDB.instance.m_items)
            {
                var shared = candidate ? candidate.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // The primary attack is checked before the secondary one; the first item whose
                // projectile matches wins.
                foreach (var attack in new[] { shared?.m_attack?.m_attackProjectile,
                    shared?.m_secondaryAttack?.m_attackProjectile })
                    if (attack && attack.name == name) { prefab = attack; break; }
                if (prefab) break;
            }
            fromAttacks[name] = prefab;
            if (DebugLog.On)
                DebugLog.Write("projectiles", name + (prefab
                    ? " is not in ZNetScene; taken from the attack item that fires it"
                    : " was found neither in ZNetScene nor on any attack item"));
            return prefab;
        }

        // Tags the clouds a tagged shot's hit created with its look and its
        // thrower, and dresses them.
        internal static void Exploded(GameObject[] created, Projectile projectile)
        {
            try
            {
                if (created == null || created.Length == 0 || !projectile
                    || !Features.Has(Feature.MonsterExplosions))
                    return;
                var view = projectile.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                var zdo = view.GetZDO();
                string raw = zdo.GetString(ProjectileKey, "");
                // Only looks with an explosion tag their clouds. A shot that is untagged or
                // doesn't resolve leaves them alone.
                if (raw.Length == 0 || !Resolve(raw, out var look) || !look.Explosion) return;
                long thrower = zdo.GetLong(ThrowerKey, 0);

                // Every created cloud this client owns is tagged, not only the first.
                foreach (var cloud in created)
                {
                    if (!cloud) continue;
                    var effect = cloud.GetComponent<ZNetView>();
                    // Clouds this client doesn't own are neither tagged nor dressed here; Created
                    // covers them on the clients that spawn them.
                    if (!effect || !effect.IsValid() || !effect.IsOwner()) continue;
                    effect.GetZDO().Set(ExplosionKey, raw);
                    effect.GetZDO().Set(ThrowerKey, thrower);
                    Dress(cloud, raw, thrower);
                }
            }
            catch (Exception failure) { Plugin.WarnOnce("Monster explosion", failure); }
        }

        // Every spawned explosion: one another client's hit created is a fresh
        // object here and reads its look from the ZDO.
        internal static void Created(ZDO zdo, GameObject instance)
        {
            if (!instance || zdo == null || !Features.Has(Feature.MonsterExplosions)
                || !Explosions().Contains(zdo.GetPrefab()))
                return;
            string raw = zdo.GetString(ExplosionKey, "");
            if (raw.Length > 0)
                Dress(instance, raw, zdo.GetLong(ThrowerKey, 0));
        }

        // The look is cloned as a child of the cloud, and the cloud's own
        // sounds are silenced.
        static void Dress(GameObject explosion, string raw, long thrower)
        {
            // Shows is evaluated on each client, so that client's settings decide whether the
            // cloud is dressed.
            if (!Shows(thrower) || !Resolve(raw, out var look) || !look.Explosion) return;
            var source = HitEffect(ProjectilePrefab(look.Projectile));
            if (!source) return;
            var body = VisualOverlay.CloneRenderers(source, explosion.transform, 0, 0,
                ItemParticleMode.Donor, false, false, true, true);
            if (!body) return;
            new VisualOverlay { Root = body }.Hide(explosion, ItemParticleMode.Donor,
                Prefab(Utils.GetPrefabName(explosion)), true);
            int silenced = 0;
            foreach (var sound in explosion.GetComponentsInChildren<ZSFX>(true))
                if (!sound.transform.IsChildOf(body.transform)) { sound.enabled = false; silenced++; }
            if (DebugLog.On)
                DebugLog.Write("projectiles", "dressed " + Utils.GetPrefabName(explosion) + " as "
                    + source.name + "; its own sound silenced (" + silenced + ")");
        }

        // What a hit bursts into: the first enabled networked hit effect of the
        // shot's projectile prefab.
        static GameObject HitEffect(GameObject projectile)
        {
            var hitEffects = projectile ? projectile.GetComponent<Projectile>()?.m_hitEffects : null;
            var list = hitEffects?.m_effectPrefabs;
            if (list == null) return null;
            foreach (var effect in list)
                if (effect != null && effect.m_enabled && effect.m_prefab
                    && effect.m_prefab.GetComponent<ZNetView>())
                    return effect.m_prefab;
            return null;
        }

        // The prefabs an explosion look can dress, so a spawn reads the ZDO
        // only for those.
        static readonly HashSet<int> explosions = new HashSet<int>();
        static int explosionsRevision = -1;

        static HashSet<int> Explosions()
        {
            // Without ObjectDB the revision is not stamped, so the set is built on a later call.
            if (explosionsRevision == Plugin.VisualRevision || !ObjectDB.instance)
                return explosions;
            // Rebuilt once per visual revision.
            explosionsRevision = Plugin.VisualRevision;
            explosions.Clear();
            foreach (var look in MobLooks.Catalog)
            {
                if (!look.Explosion || look.ProjectileFor == null) continue;
                var item = ObjectDB.instance.GetItemPrefab(look.ProjectileFor);
                var shared = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                foreach (var attack in new[] { shared?.m_attack?.m_attackProjectile,
                    shared?.m_secondaryAttack?.m_attackProjectile })
                {
                    var source = HitEffect(attack);
                    // A ZDO records its prefab as the stable hash of the prefab name, which is
                    // what Created compares against.
                    if (source) explosions.Add(source.name.GetStableHashCode());
                }
            }
            return explosions;
        }

        // The contract before the patch, so its failure names Valheim's change
        // rather than the one that surfaces far from it.
        internal static void CheckContracts()
        {
            // A missing method throws here, before patching, so the failure names what changed.
            if (AccessTools.Method(typeof(Projectile), "UpdateVisual")
                == null)
                throw new MissingMethodException(typeof(Projectile).FullName,
                    "UpdateVisual");
            if (AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup),
                new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) }) == null)
                throw new MissingMethodException(typeof(Projectile).FullName, nameof(Projectile.Setup));
        }

        internal static void CheckExplosionContracts()
        {
            // Private, which is why it is looked up rather than referenced.
            if (AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) })
                ?.ReturnType != typeof(GameObject))
                throw new MissingMethodException(typeof(ZNetScene).FullName, "CreateObject");
            if (AccessTools.Field(typeof(Projectile), "m_hitEffects")?.FieldType != typeof(EffectList))
                throw new MissingFieldException(typeof(Projectile).FullName, "m_hitEffects");
            if (AccessTools.Method(typeof(EffectList), nameof(EffectList.Create))?.ReturnType != typeof(GameObject[]))
                throw new MissingMethodException(typeof(EffectList).FullName, nameof(EffectList.Create));
        }

        // Hands the clouds Projectile.OnHit creates for its hit effects to
        // Exploded, in place of the pop that discarded them.
        internal static List<CodeInstruction> HookHitEffects(IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>(instructions);
            var field = AccessTools.Field(typeof(Projectile), "m_hitEffects");
            var create = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));

            int pop = -1, hooked = 0;
            for (int i = 0; i < output.Count; i++)
            {
                // A search starts at each load of m_hitEffects and ends at the next load of that
                // field.
                if (!output[i].LoadsField(field)) continue;
                for (int next = i + 1; next < output.Count; next++)
                {
                    if (output[next].LoadsField(field)) break;
                    if (!output[next].Calls(create)) continue;
                    // The search counts only a Create call whose result is popped immediately; a
                    // Create whose result is used is not hooked.
                    if (next + 1 >= output.Count || output[next + 1].opcode != OpCodes.Pop) break;
                    pop = next + 1; hooked++;
                    break;
                }
            }

            // Zero or several matches throw, so the patch fails whole rather than hooking some hit
            // effects and missing others.
            if (hooked != 1)
                throw new InvalidOperationException(
                    "Projectile.OnHit no longer creates its hit effects in one place (found " + hooked + ").");

            // The pop's labels and blocks move to the instruction that replaces it.
            var original = output[pop];
            // With GameObject[] already on the stack, ldarg.0 adds this, and the call to Exploded
            // consumes both. The stack then ends empty, just as the pop left it. Branches that
            // targeted the pop land on the new instruction.
            output[pop] = new CodeInstruction(OpCodes.Ldarg_0) { labels = original.labels, blocks = original.blocks };
            output.Insert(pop + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ProjectileLooks), nameof(Exploded))));
            return output;
        }
    }

    // Tags a shot with its look when it is fired.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup), new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) })]
    static class MonsterProjectileSetupPatch
    {
        [HarmonyPostfix]
        static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            var begin = DebugLog.Begin();
            // Failures are swallowed so Setup completes and the shot flies as Valheim's.
            try { ProjectileLooks.Publish(__instance, owner, item, ammo); }
            catch (Exception failure) { Plugin.WarnOnce("Monster projectile publication", failure); }
            finally { DebugLog.End(DebugLog.Hook.Projectiles, begin); }
        }
    }

    // Draws a shot's look while it flies.
    [HarmonyPatch(typeof(Projectile), "UpdateVisual")]
    static class MonsterProjectileVisualPatch
    {
        [HarmonyPostfix]
        static void Postfix(Projectile __instance)
        {
            var begin = DebugLog.Begin();
            // This runs every frame per missile; WarnOnce keeps a recurring failure from flooding
            // the log.
            try { ProjectileLooks.Refresh(__instance); }
            catch (Exception failure) { Plugin.WarnOnce("Monster projectile", failure); }
            finally { DebugLog.End(DebugLog.Hook.Projectiles, begin); }
        }
    }
}
