/*
 * BepInEx entry point for the plugin. Awake binds logging and config first, because diagnostics
 * checks and the identity stamp depend on them. It then loads JSON data and the embedded asset
 * bundle and applies the Harmony patch classes in the assembly. A failure anywhere in that
 * sequence runs SafeShutdown and rethrows, so partial setup is undone. OnDestroy runs the same
 * teardown, which resets the shared static services that the rest of the mod fills.
 */
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System;
using BepInEx.Bootstrap;
using System.Reflection;

namespace ZalraRio
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(BaoCompatibilityService.BaoGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.ZalraRio";
        public const string PluginName = "ZalraRio";
        public const string PluginVersion = "1.5.3";

        /// <summary>
        /// Single shared instances that LifecycleCoordinator uses during scene and ObjectDB setup.
        /// </summary>
        internal static readonly BuildPieceBuilder BuildPieceBuilder = new BuildPieceBuilder();
        internal static readonly FxReplacment FxReplacment = new FxReplacment();
        internal static readonly JsonLoader JsonLoader = new JsonLoader();

        private Harmony _harmony;

        private void Awake()
        {
            ModLog.Initialize(Logger);
            ConstructionConfig.Bind(Config);
            // The value is copied once at startup, so changing the config entry later does not
            // affect shader debugging in this session.
            ShaderReplacment.debug = ConstructionConfig.FullDiagnosticsEnabled;
            RuntimeBuildIdentity.WriteDiagnosticStamp();

            try
            {
                JsonLoader.loadJson();
                // A failed bundle load becomes an exception, so it takes the same
                // shutdown-and-rethrow path as any other startup error.
                if (!AssetLoader.LoadAll())
                    throw new System.InvalidOperationException("Required embedded AssetBundle could not be loaded.");

                _harmony = new Harmony(PluginGUID);
                PatchHarmonyTypesSafely();

                ModLog.Info($"{RuntimeBuildIdentity.Describe()} initialized. Build-piece prefab IDs are preserved exactly; BAO integration is soft/optional.");
            }
            catch (Exception exception)
            {
                ModLog.Error("Initialization failed: " + exception);
                SafeShutdown();
                // Rethrowing keeps the original error propagating out of Awake after state has
                // been cleared.
                throw;
            }
        }

        private void PatchHarmonyTypesSafely()
        {
            // Types are patched one at a time, so each failing class is judged on its own. Classes
            // marked OptionalHarmonyPatch are skipped with a one-time warning; any other failure
            // aborts startup.
            Type[] patchTypes = AccessTools.GetTypesFromAssembly(typeof(Launch).Assembly);
            int processed = 0;
            int optionalDisabled = 0;

            for (int i = 0; i < patchTypes.Length; i++)
            {
                Type type = patchTypes[i];
                if (type == null) continue;

                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                    processed++;
                }
                catch (Exception exception)
                {
                    // Only an attribute declared directly on the class counts, because inherit is
                    // false.
                    bool optionalPatch = Attribute.IsDefined(type, typeof(OptionalHarmonyPatchAttribute), false);
                    if (optionalPatch)
                    {
                        optionalDisabled++;
                        ModLog.WarningOnce("optional-patch:" + type.FullName, "Optional Harmony patch disabled because its target is unavailable/incompatible: " + type.FullName + " :: " + exception.GetBaseException().Message);
                        continue;
                    }

                    ModLog.Error("Required Harmony patch failed: " + type.FullName + "\n" + exception);
                    throw new System.InvalidOperationException("Harmony patch failed: " + type.FullName, exception);
                }
            }

            ModLog.Debug("Harmony", "Patch types processed=" + processed + ", optionalDisabled=" + optionalDisabled + ".");
        }

        private void OnDestroy()
        {
            SafeShutdown();
        }

        private void SafeShutdown()
        {
            // The null-conditional call lets teardown run when Awake failed before the Harmony
            // instance existed, and lets it run a second time from OnDestroy.
            try { _harmony?.UnpatchSelf(); }
            catch (Exception exception) { ModLog.Warning("Harmony shutdown failed: " + exception.Message); }
            _harmony = null;
            // The resets run after unpatching. ModLog is reset last, so any step above can still
            // log through the BepInEx logger.
            LifecycleCoordinator.Reset();
            ShaderReplacment.ClearRegisteredMaterials();
            RuntimeRegistry.Reset();
            PrefabRegistrationService.Reset();
            ContentResolver.Reset();
            TableMapper.Reset();
            ModLog.Reset();
        }
    }
}
