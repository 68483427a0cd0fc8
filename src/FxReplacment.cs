/*
 * Swaps the effect prefabs on the add-on's building pieces, doors and drawbridges for the scene's
 * own prefabs of the same name, and keeps a sorted record of the names it could not match. Prepare
 * must run before any Replace call: it rebuilds the name cache from the scene's prefab list and
 * empties the record. Each Replace method picks out the effect lists of one kind of component and
 * hands them to Rebind, which changes their entries in place. FlushMissingEffectSummary reports
 * the record and empties it; InvalidateCache drops both the cache and the record.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    /// <summary>
    /// Points the effect lists of the add-on's prefabs at the scene's live prefabs of the same
    /// name. A name the scene lacks keeps its prefab and is reported once per flush.
    /// </summary>
    internal sealed class FxReplacment
    {
        private readonly PrefabLookupCache _scenePrefabs = new PrefabLookupCache();
        /// <summary>
        /// Ordinal and sorted, so a name missed many times is held once and the report lists names
        /// in the same order on every run.
        /// </summary>
        private readonly SortedSet<string> _missing = new SortedSet<string>(System.StringComparer.Ordinal);

        internal void Prepare(ZNetScene scene)
        {
            _scenePrefabs.Rebuild(scene != null ? scene.m_prefabs : null);
            // Names missed before this Prepare are dropped without being reported.
            _missing.Clear();
        }

        internal void ReplaceFxOnPiece(GameObject gameObject, ZNetScene scene)
        {
            Piece piece = gameObject != null ? gameObject.GetComponent<Piece>() : null;
            // Only a Piece's place effect and a WearNTear's destroyed and hit effects are rebound;
            // an object with neither is left as it is.
            if (piece != null) Rebind(piece.m_placeEffect, scene);
            WearNTear wear = gameObject != null ? gameObject.GetComponent<WearNTear>() : null;
            if (wear != null)
            {
                Rebind(wear.m_destroyedEffect, scene);
                Rebind(wear.m_hitEffect, scene);
            }
        }

        internal void ReplaceOnObject(GameObject gameObject, ZNetScene scene)
        {
            Door door = gameObject != null ? gameObject.GetComponent<Door>() : null;
            if (door == null) return;
            Rebind(door.m_openEffects, scene);
            Rebind(door.m_closeEffects, scene);
        }

        internal void ReplaceOnConstructionCustom(GameObject gameObject, ZNetScene scene)
        {
            BrivovelDrawBridge bridge = gameObject != null ? gameObject.GetComponent<BrivovelDrawBridge>() : null;
            if (bridge == null) return;
            Rebind(bridge.m_openStartEffects, scene);
            Rebind(bridge.m_closeStartEffects, scene);
        }

        internal void FlushMissingEffectSummary()
        {
            // Nothing is logged or written when every name was found.
            if (_missing.Count == 0) return;
            ModLog.Warning("Effect prefabs missing from the scene (" + _missing.Count + "), left as shipped: " + string.Join(", ", _missing) + ".");
            DiagnosticsWriter.WriteList("MissingEffects.txt", _missing);
            // Cleared after writing, so the next flush reports only the names missed since this
            // one.
            _missing.Clear();
        }

        internal void InvalidateCache()
        {
            _scenePrefabs.Clear();
            _missing.Clear();
        }

        private void Rebind(EffectList effects, ZNetScene scene)
        {
            // Null lists and empty entries are skipped and never counted as missing.
            if (effects == null || effects.m_effectPrefabs == null) return;
            for (int i = 0; i < effects.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData effect = effects.m_effectPrefabs[i];
                if (effect == null || effect.m_prefab == null) continue;
                GameObject live = _scenePrefabs.Find(effect.m_prefab.name, scene != null ? scene.m_prefabs : null);
                // The entry is changed in place, so every component sharing this EffectList sees
                // the scene's prefab.
                if (live != null) effect.m_prefab = live;
                else _missing.Add(effect.m_prefab.name);
            }
        }
    }
}
