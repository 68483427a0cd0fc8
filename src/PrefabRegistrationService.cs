/*
 * Adds the mod's prefabs from AssetRegistry to a ZNetScene's prefab list without replacing prefabs
 * already there. RegisterOwnedPrefabs rebuilds the RuntimeRegistry name cache from the scene and
 * records which name owns each stable hash. It then registers AssetRegistry.Other and then
 * BuildPieces, collecting the build pieces it owns in RegisteredBuildPieces. The completion flag
 * is cleared at the start and set only after both groups finish, so an exception partway leaves it
 * false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    internal static class PrefabRegistrationService
    {
        private static bool _sceneRegistrationCompleted;
        internal static bool SceneRegistrationCompleted { get { return _sceneRegistrationCompleted; } }

        internal static void RegisterOwnedPrefabs(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            _sceneRegistrationCompleted = false;
            RuntimeRegistry.Prefabs.Rebuild(scene.m_prefabs);
            HashOwners.Clear();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject existing = scene.m_prefabs[i];
                if (existing == null || string.IsNullOrEmpty(existing.name)) continue;
                int hash = BrivovelHashCompat.StableHash(existing.name);
                // If two existing scene prefabs share a hash, the first name keeps ownership.
                if (!HashOwners.ContainsKey(hash)) HashOwners.Add(hash, existing.name);
            }
            AssetRegistry.RegisteredBuildPieces.Clear();
            RegisterGroup(scene, AssetRegistry.Other, null);
            RegisterGroup(scene, AssetRegistry.BuildPieces, AssetRegistry.RegisteredBuildPieces);
            _sceneRegistrationCompleted = true;
            ModLog.Debug("PrefabRegistry", "Registered construction-owned build pieces=" + AssetRegistry.RegisteredBuildPieces.Count + ".");
        }
        internal static void RefreshRuntimeIndex(ZNetScene scene) { if (scene != null && scene.m_prefabs != null) RuntimeRegistry.Prefabs.Rebuild(scene.m_prefabs); }

        private static readonly Dictionary<int, string> HashOwners = new Dictionary<int, string>();

        private static void RegisterGroup(ZNetScene scene, List<GameObject> group, List<GameObject> ownedRegistered)
        {
            if (group == null) return;
            for (int i = 0; i < group.Count; i++)
            {
                GameObject prefab = group[i];
                if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
                GameObject existing = RuntimeRegistry.Prefabs.Find(prefab.name);
                // A name already present under the same object still counts as owned; a different
                // object is kept as it is, gets a one-time warning and is not treated as owned.
                if (existing != null)
                {
                    if (ReferenceEquals(existing, prefab)) { if (ownedRegistered != null) ownedRegistered.Add(prefab); }
                    else ModLog.WarningOnce("prefab-name-conflict:" + prefab.name, "Prefab ID conflict for '" + prefab.name + "'. Existing game/mod prefab is preserved; Constructions will not edit it as owned content.");
                    continue;
                }
                int hash = BrivovelHashCompat.StableHash(prefab.name);
                string owner;
                // A prefab whose stable hash already belongs to another name is refused with an
                // error; for example, if "A" is in the scene and "B" hashes the same, "B" is
                // skipped.
                if (HashOwners.TryGetValue(hash, out owner) && !string.Equals(owner, prefab.name, StringComparison.Ordinal))
                {
                    ModLog.Error("SAVE-SAFETY: stable hash collision prevents registration of '" + prefab.name + "' because hash is already owned by '" + owner + "'. No ID/hash mutation attempted.");
                    continue;
                }
                // The scene list, the registry cache and the hash table are all updated, so later
                // entries in this pass see the new prefab.
                scene.m_prefabs.Add(prefab);
                RuntimeRegistry.Prefabs.Register(prefab);
                HashOwners[hash] = prefab.name;
                if (ownedRegistered != null) ownedRegistered.Add(prefab);
            }
        }
        internal static void Reset() { _sceneRegistrationCompleted = false; HashOwners.Clear(); AssetRegistry.RegisteredBuildPieces.Clear(); }
    }
}
