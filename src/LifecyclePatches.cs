using System.Collections.Generic;
using HarmonyLib;

namespace ZalraRio
{
    // The game hooks that drive LifecycleCoordinator. Launch applies every patch class of this
    // assembly; a class marked [OptionalHarmonyPatch] only warns when its target is missing.

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        private static void Prefix(ZNetScene __instance) { LifecycleCoordinator.OnZNetSceneAwakePrefix(__instance); }
        private static void Postfix(ZNetScene __instance) { LifecycleCoordinator.OnZNetSceneAwakePostfix(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDbAwakePatch
    {
        private static void Postfix(ObjectDB __instance) { LifecycleCoordinator.OnObjectDbReady(__instance); }
    }

    [OptionalHarmonyPatch]
    [HarmonyPatch(typeof(AudioMan), "Awake")]
    internal static class AudioManAwakePatch
    {
        private static void Postfix(AudioMan __instance) { LifecycleCoordinator.OnAudioManAwake(__instance); }
    }

    /// <summary>
    /// Adds the loaded translation of the selected language to the game's words.
    /// </summary>
    [OptionalHarmonyPatch]
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class LocalizationSetupLanguagePatch
    {
        private static void Postfix(Localization __instance, string language)
        {
            Dictionary<string, string> words = BrivovelTranslator.getLanguage(language);
            if (words == null) return;
            foreach (KeyValuePair<string, string> word in words) __instance.AddWord(word.Key, word.Value);
        }
    }
}
