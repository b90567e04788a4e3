// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: HarmonyX's Harmony.UnpatchSelf, which NuGet's Lib.Harmony lacks. Not BepInEx's code.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
