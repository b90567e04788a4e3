/*
 * Two Harmony patches route projectile visuals through ProjectileLooks. One rewrites the IL of
 * Projectile.OnHit through ProjectileLooks.HookHitEffects. The other runs after
 * ZNetScene.CreateObject(ZDO) and passes the network record and the spawned object to
 * ProjectileLooks.Created.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace JallaFen
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    internal static class MonsterExplosionHitPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ProjectileLooks.HookHitEffects(instructions);
        }
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject), new[] { typeof(ZDO) })]
    internal static class MonsterExplosionCreatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO zdo, GameObject __result)
        {
            // The catch keeps a failure in Created from escaping CreateObject, and WarnOnce
            // reports it. The finally closes the NetworkObjects timing span that Begin opened, on
            // both the normal and the failing path.
            long begin = DebugLog.Begin();
            try { ProjectileLooks.Created(zdo, __result); }
            catch (System.Exception error) { Plugin.WarnOnce("Monster explosion", error); }
            finally { DebugLog.End(DebugLog.Hook.NetworkObjects, begin); }
        }
    }
}
