// Stand-in for the two members of the loader's fork of Harmony that src/ calls and Lib.Harmony lacks:
// each hands on to the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyShim
    {
        // Applies the patches of one [HarmonyPatch] class.
        public static void PatchAll(this Harmony harmony, System.Type type) { harmony.CreateClassProcessor(type).Patch(); }

        // Removes every patch made under this Harmony's id.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
