/*
 * Caches name-to-prefab lookups over a list of GameObjects, matching the trimmed query by exact
 * ordinal name. Find uses the cache, drops stale entries, and falls back to a linear scan whose
 * hits are cached; passing a different list rebuilds the cache around it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    internal sealed class PrefabLookupCache
    {
        private readonly Dictionary<string, GameObject> _byName = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private List<GameObject> _source;

        public void Rebuild(List<GameObject> source)
        {
            _source = source; _byName.Clear(); if (source == null) return;
            for (int i = 0; i < source.Count; i++) Remember(source[i]);
        }
        public GameObject Find(string name, List<GameObject> source = null)
        {
            if (string.IsNullOrWhiteSpace(name)) return null; string normalizedName = name.Trim();
            List<GameObject> list = source ?? _source;
            // The new list replaces the stored one, so later calls without a list search it.
            if (source != null && !ReferenceEquals(source, _source)) { Rebuild(source); list = source; }
            GameObject cached;
            if (_byName.TryGetValue(normalizedName, out cached))
            {
                // A stale cache hit is repaired instead of returning a destroyed or renamed prefab.
                if (cached != null && cached.name == normalizedName) return cached; _byName.Remove(normalizedName);
            }
            if (list == null) return null;
            // For example, " Wood " is trimmed to "Wood", and a prefab named "wood" does not match
            // because the comparison is ordinal.
            GameObject result = list.Find(x => x != null && x.name == normalizedName);
            if (result != null) _byName[normalizedName] = result;
            return result;
        }
        /// <summary>
        /// An existing entry is never overwritten, so the first prefab with a given name wins.
        /// </summary>
        public void Remember(GameObject prefab) { if (prefab == null || string.IsNullOrEmpty(prefab.name)) return; if (!_byName.ContainsKey(prefab.name)) _byName.Add(prefab.name, prefab); }
        public void Clear() { _source = null; _byName.Clear(); }
    }
}
