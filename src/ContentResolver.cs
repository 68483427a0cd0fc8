/*
 * Resolves item and general prefabs by name from the ObjectDB, RuntimeRegistry and ZNetScene, and
 * keeps a name index of ObjectDB items. The index is rebuilt only when the database, its item list
 * or the list's count changes; FindItemPrefab prefers the live database and falls back to the
 * index. FindPrefab tries the registry, then items, then the scene's hash table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    internal static class ContentResolver
    {
        private static ObjectDB _db;
        private static List<GameObject> _items;
        private static int _itemCount = -1;
        private static readonly Dictionary<string, GameObject> ItemIndex =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        internal static void PrepareObjectDb(ObjectDB db, bool force = false)
        {
            if (db == null) return;
            // For example, an item appended to the same list changes the count and triggers a
            // rebuild, while an item replaced in place at the same count is picked up only with
            // force.
            bool changed = force || !ReferenceEquals(_db, db) || !ReferenceEquals(_items, db.m_items) || _itemCount != (db.m_items != null ? db.m_items.Count : 0);
            if (!changed) return;
            _db = db;
            _items = db.m_items;
            _itemCount = db.m_items != null ? db.m_items.Count : 0;
            ItemIndex.Clear();
            if (_items == null) return;
            for (int i = 0; i < _items.Count; i++)
            {
                GameObject item = _items[i];
                // For duplicate names the first item in the list wins.
                if (item != null && !string.IsNullOrEmpty(item.name) && !ItemIndex.ContainsKey(item.name))
                    ItemIndex.Add(item.name, item);
            }
        }
        internal static GameObject FindItemPrefab(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            ObjectDB db = _db ?? ObjectDB.instance;
            if (db != null)
            {
                PrepareObjectDb(db);
                GameObject prefab = db.GetItemPrefab(id);
                // A database hit also overwrites the index entry, so a later lookup made with no
                // database still finds it.
                if (prefab != null) { ItemIndex[id] = prefab; return prefab; }
            }
            GameObject cached;
            return ItemIndex.TryGetValue(id, out cached) ? cached : null;
        }
        internal static ItemDrop FindItemDrop(string id)
        {
            GameObject prefab = FindItemPrefab(id);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }
        internal static GameObject FindPrefab(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            GameObject prefab = RuntimeRegistry.Prefabs.Find(id);
            if (prefab != null) return prefab;
            prefab = FindItemPrefab(id);
            if (prefab != null) return prefab;
            ZNetScene scene = ZNetScene.instance;
            // Scene prefabs are keyed by BrivovelHashCompat.StableHash of the id, not by the name
            // itself.
            if (scene != null && scene.m_namedPrefabs != null && scene.m_namedPrefabs.TryGetValue(BrivovelHashCompat.StableHash(id), out prefab)) return prefab;
            return null;
        }
        internal static void Reset() { _db = null; _items = null; _itemCount = -1; ItemIndex.Clear(); }
    }
}
