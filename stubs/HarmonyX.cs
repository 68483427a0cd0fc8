// Stand-in for HarmonyX, the Harmony that BepInEx ships, on top of the Lib.Harmony package: it adds
// UnpatchSelf, and HarmonyX's rule that a class without a class-level Harmony attribute is not
// processed (Lib.Harmony would run any method named Prepare or Cleanup on it as a patch hook).
// BaseUnityPlugin applies the rule before the first plug-in loads.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }

    internal static class HarmonyXRules
    {
        private static bool s_applied;

        internal static void Apply()
        {
            if (s_applied) return;
            s_applied = true;
            new Harmony("BepInEx.HarmonyX").CreateClassProcessor(typeof(SkipUnannotatedClasses)).Patch();
        }

        [HarmonyPatch(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch))]
        private static class SkipUnannotatedClasses
        {
            private static bool Prefix(Type ___containerType, ref List<MethodInfo> __result)
            {
                if (HarmonyMethodExtensions.GetFromType(___containerType).Count > 0) return true;
                __result = null;
                return false;
            }
        }
    }
}
