/*
 * Routes game lifecycle events into the mod's registration, effect, recipe, audio and shader
 * services. The events are audio manager startup, ObjectDB readiness, and ZNetScene Awake before
 * and after. Owned prefabs are registered before the scene wakes. Afterwards the runtime index is
 * refreshed, effects are rebound on every registered piece and other prefab, and build tables and
 * recipes are set up. Each entry point catches its own exceptions and logs them.
 * _shaderRepairedScene limits material repair to once per scene instance.
 */
using UnityEngine;

namespace ZalraRio
{
    internal static class LifecycleCoordinator
    {
        /// <summary>
        /// Remembers the scene whose materials were already repaired; Reset clears it.
        /// </summary>
        private static ZNetScene _shaderRepairedScene;

        internal static void OnAudioManAwake(AudioMan audioMan)
        {
            try { AudioPrefabService.Apply(audioMan); }
            catch (System.Exception exception) { ModLog.WarningOnce("audio-routing", "Audio prefab routing failed: " + exception.Message); }
        }

        internal static void OnObjectDbReady(ObjectDB db)
        {
            if (db == null) return;
            try
            {
                ContentResolver.PrepareObjectDb(db, true);
                // Piece table and build piece setup need the registered prefabs, so they run only
                // after scene registration has finished. Before that, only ObjectDB preparation
                // and station mapping happen here.
                if (PrefabRegistrationService.SceneRegistrationCompleted)
                {
                    BuildPieceTableService.SetupObjectDb(db, AssetRegistry.RegisteredBuildPieces);
                    ZNetScene scene = ZNetScene.instance;
                    if (scene != null && scene.m_prefabs != null) Launch.BuildPieceBuilder.SetupBuildPieces(scene.m_prefabs, AssetRegistry.RegisteredBuildPieces);
                }
                TableMapper.InitializeFromObjectDb(db);
            }
            catch (System.Exception exception) { ModLog.Error("ObjectDB synchronization failed: " + exception); }
        }

        internal static void OnZNetSceneAwakePrefix(ZNetScene scene)
        {
            try { PrefabRegistrationService.RegisterOwnedPrefabs(scene); }
            catch (System.Exception exception) { ModLog.Error("ZNetScene prefab registration failed: " + exception); }
        }

        internal static void OnZNetSceneAwakePostfix(ZNetScene scene)
        {
            // Without a prefab list there is nothing to rebind, so the whole finalization is
            // skipped.
            if (scene == null || scene.m_prefabs == null) return;
            try
            {
                PrefabRegistrationService.RefreshRuntimeIndex(scene);

                Launch.FxReplacment.Prepare(scene);
                for (int i = 0; i < AssetRegistry.RegisteredBuildPieces.Count; i++)
                {
                    GameObject piece = AssetRegistry.RegisteredBuildPieces[i];
                    Launch.FxReplacment.ReplaceFxOnPiece(piece, scene);
                    Launch.FxReplacment.ReplaceOnObject(piece, scene);
                    Launch.FxReplacment.ReplaceOnConstructionCustom(piece, scene);
                }
                for (int i = 0; i < AssetRegistry.Other.Count; i++) Launch.FxReplacment.ReplaceOnObject(AssetRegistry.Other[i], scene);

                // The missing-effect summary is flushed once, after all pieces and other prefabs
                // have been processed.
                Launch.FxReplacment.FlushMissingEffectSummary();
                BuildPieceTableService.SetupScene(scene, AssetRegistry.RegisteredBuildPieces);
                // If ObjectDB already exists, recipes are synchronized now. Otherwise the deferral
                // is only logged, and recipes wait for a later OnObjectDbReady call.
                if (ObjectDB.instance != null) OnObjectDbReady(ObjectDB.instance);
                else ModLog.Debug("Lifecycle", "Build recipes deferred until ObjectDB is ready.");
                AudioPrefabService.ApplyAfterFxRebinding();

                // Repair is skipped on a dedicated server and for a scene already repaired, so a
                // second postfix on the same scene does nothing here. A new scene instance
                // triggers the repair again.
                if (_shaderRepairedScene != scene && !IsDedicatedServer())
                {
                    // Materials of every registered piece are collected first. The processed set
                    // is then cleared so all of them are fixed anew, and then the general fix and
                    // the moss roof cutout repair run.
                    for (int i = 0; i < AssetRegistry.RegisteredBuildPieces.Count; i++) ShaderReplacment.GetMaterialsInPrefab(AssetRegistry.RegisteredBuildPieces[i]);
                    ShaderReplacment.ResetProcessedMaterials();
                    ShaderReplacment.RunMaterialFix(true);
                    ShaderReplacment.RepairMossRoofVegetationCutouts(AssetRegistry.RegisteredBuildPieces);
                    _shaderRepairedScene = scene;
                }

                CompatibilityDiagnosticService.WriteRuntimeSummary();
            }
            catch (System.Exception exception) { ModLog.Error("ZNetScene finalization failed: " + exception); }
        }

        internal static void Reset()
        {
            // Clearing the scene lets the next scene repair its materials again; the effect cache
            // and audio state are dropped at the same time.
            _shaderRepairedScene = null;
            Launch.FxReplacment.InvalidateCache();
            AudioPrefabService.Reset();
        }

        private static bool IsDedicatedServer()
        {
            // Any exception while querying ZNet counts as not dedicated, which lets shader repair
            // run.
            try { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch { return false; }
        }
    }
}
