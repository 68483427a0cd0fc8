/*
 * Keeps prefab templates in two tables, one keyed by exact ordinal name and one by a stable hash
 * of that name, shared through a static instance. Rebuild clears both and registers the list in
 * order, so the first prefab with a given name wins. Find reads only the name table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    /// <summary>Owns lookup tables for registered prefab templates, by name and by stable hash.</summary>
    internal sealed class PrefabRuntimeIndex
    {
        private readonly Dictionary<string, GameObject> _byName =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly Dictionary<int, GameObject> _byHash = new Dictionary<int, GameObject>();

        internal int Count { get { return _byName.Count; } }

        internal void Clear() { _byName.Clear(); _byHash.Clear(); }

        internal void Rebuild(IList<GameObject> prefabs)
        {
            Clear();
            if (prefabs == null) return;
            for (int i = 0; i < prefabs.Count; i++) Register(prefabs[i]);
        }

        internal bool Register(GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.name)) return false;
            GameObject existing;
            // Re-registering the same object reports success, but a different object with a taken
            // name is rejected.
            if (_byName.TryGetValue(prefab.name, out existing)) return (object)existing == (object)prefab;
            int hash = BrivovelHashCompat.StableHash(prefab.name);
            GameObject other;
            // A destroyed Unity object compares equal to null, so its stale hash entry is
            // overwritten rather than treated as a collision.
            if (_byHash.TryGetValue(hash, out other) && other != null && !string.Equals(other.name, prefab.name, StringComparison.Ordinal))
            {
                ModLog.ErrorOnce("stable-hash:" + hash, "Stable-hash collision: '" + other.name + "' vs '" + prefab.name + "'. Existing registration is preserved; no prefab ID is renamed.");
                return false;
            }
            _byName.Add(prefab.name, prefab); _byHash[hash] = prefab; return true;
        }

        internal GameObject Find(string name)
        {
            GameObject prefab; return !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out prefab) ? prefab : null;
        }
    }

    internal static class RuntimeRegistry
    {
        /// <summary>
        /// Reset empties this shared index; callers must call Rebuild or Register again before Find
        /// returns anything.
        /// </summary>
        internal static readonly PrefabRuntimeIndex Prefabs = new PrefabRuntimeIndex();
        internal static void Reset() { Prefabs.Clear(); }
    }
}
