/*
 * Reroutes the mixer output of AudioSources reachable from the prefabs returned by
 * AssetLoader.EnumerateOwnedPrefabs onto groups of the running game's mixer. Apply stores the
 * AudioMan, reads its mixer groups by reflection to build a picture of the live mixer, then walks
 * each prefab. Sources in a prefab's hierarchy are routed directly. Serialized fields of its
 * MonoBehaviours are scanned for EffectLists, audio-named GameObject or Component references and
 * nested data, and these pull further prefabs into the same walk. All state is static and shared
 * between calls, and routing does nothing until an SFX group has been found; per-pass counters
 * feed a debug line, a warning and an optional diagnostics file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace ZalraRio
{
    internal static class AudioPrefabService
    {
        /// <summary>
        /// AudioMan stored by Apply; ApplyAfterFxRebinding reuses it to rebuild the mixer picture,
        /// and Reset clears it.
        /// </summary>
        private static AudioMan _audioMan;
        /// <summary>
        /// Any group whose audioMixer is this same object counts as already valid in IsLiveGroup.
        /// </summary>
        private static AudioMixer _liveMixer;
        private static AudioMixerGroup _master;
        /// <summary>
        /// Fallback routing target in RouteSource; while it is null, RouteOwnedPrefabs returns
        /// without touching any source.
        /// </summary>
        private static AudioMixerGroup _sfx;
        private static AudioMixerGroup _ambient;
        private static AudioMixerGroup _music;
        /// <summary>
        /// Per-pass counters, zeroed at the start of RouteOwnedPrefabs. Each RouteSource call on a
        /// non-null source adds one to _sources and one to exactly one of _changed, _alreadyValid
        /// or _unrouted, so a source reached twice is counted twice.
        /// </summary>
        private static int _changed;
        private static int _alreadyValid;
        private static int _sources;
        private static int _unrouted;
        /// <summary>
        /// Cap on the number of visited prefabs; once reached, InspectPrefab,
        /// InspectSerializedObject and InspectValue all stop descending.
        /// </summary>
        private const int MaxReferencedObjects = 8192;
        /// <summary>
        /// One nested plain object costs two levels, one for the field read and one for the object
        /// itself, so about six nested levels are scanned below each behaviour; each newly reached
        /// prefab restarts at depth 0.
        /// </summary>
        private const int MaxFieldDepth = 12;
        /// <summary>
        /// Case-insensitive name index of live groups where the first group added under a name
        /// wins; it is filled from AudioMan fields, from mixer enumeration, and lazily by
        /// FindGroup.
        /// </summary>
        private static readonly Dictionary<string, AudioMixerGroup> LiveGroups = new Dictionary<string, AudioMixerGroup>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, FieldInfo[]> SerializedFields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Prefabs already walked in the current pass, compared by reference; WriteAudioDiagnostics
        /// also lists sources from this set.
        /// </summary>
        private static readonly HashSet<GameObject> Visited = new HashSet<GameObject>(ReferenceComparer<GameObject>.Instance);
        /// <summary>
        /// Reference objects already scanned this pass, compared by identity so that cycles end and
        /// objects with an overridden Equals stay distinct.
        /// </summary>
        private static readonly HashSet<object> ManagedVisited = new HashSet<object>(ReferenceComparer<object>.Instance);

        /// <summary>
        /// The mixer is always rebuilt before routing because RouteSource depends on _sfx,
        /// _liveMixer and the name index; a null AudioMan is ignored.
        /// </summary>
        internal static void Apply(AudioMan audioMan)
        {
            if (audioMan == null) return; _audioMan = audioMan; RebuildLiveMixer(audioMan); RouteOwnedPrefabs();
        }
        /// <summary>
        /// Rebuilds only when no SFX group was found before, then routes only if one exists now; it
        /// does nothing before Apply has stored an AudioMan.
        /// </summary>
        internal static void ApplyAfterFxRebinding() { if (_audioMan == null) return; if (_sfx == null) RebuildLiveMixer(_audioMan); if (_sfx != null) RouteOwnedPrefabs(); }
        /// <summary>
        /// Counters are not zeroed here because RouteOwnedPrefabs zeroes them at its start; the
        /// field cache is emptied too, so types are reflected again afterwards.
        /// </summary>
        internal static void Reset() { _audioMan = null; _liveMixer = null; _music = null; _ambient = null; _sfx = null; _master = null; LiveGroups.Clear(); Visited.Clear(); ManagedVisited.Clear(); SerializedFields.Clear(); }

        /// <summary>
        /// Each AudioMan field may hold an AudioSource, whose output group is then used, or a group
        /// itself. The mixer comes from m_masterMixer if that field holds an AudioMixer, otherwise
        /// from the first of the master, ambient and music groups that has one.
        /// </summary>
        private static void RebuildLiveMixer(AudioMan audioMan)
        {
            LiveGroups.Clear();
            _master = ReadGroup(audioMan, "m_masterMixer");
            _ambient = ReadGroup(audioMan, "m_ambientMixer");
            _music = ReadGroup(audioMan, "m_musicMixer");
            _liveMixer = ReadMixer(audioMan, "m_masterMixer") ?? MixerOf(_master) ?? MixerOf(_ambient) ?? MixerOf(_music);
            AddGroup(_master); AddGroup(_ambient); AddGroup(_music);
            if (_liveMixer != null)
            {
                // Every group returned is added to the index; if enumeration throws, a one-time
                // warning is logged and the index keeps only the AudioMan groups.
                try { AudioMixerGroup[] groups = _liveMixer.FindMatchingGroups(string.Empty); if (groups != null) for (int i = 0; i < groups.Length; i++) AddGroup(groups[i]); }
                catch (Exception e) { ModLog.WarningOnce("audio-groups", "Cannot enumerate live mixer groups: " + e.Message); }
            }
            _master = _master ?? FindGroup("Master");
            // The names are tried in order and the first hit wins, so a mixer with both "SFX" and
            // "Effects" routes to "SFX".
            _sfx = FindGroup("SFX") ?? FindGroup("Effects") ?? FindGroup("Sound Effects");
            if (_sfx == null) ModLog.WarningOnce("audio-sfx-missing", "No runtime SFX group found; leaving audio routes intact instead of incorrectly assigning Master.");
        }

        private static void RouteOwnedPrefabs()
        {
            if (_sfx == null) return;
            // Both visited sets are cleared so each pass walks the prefab graph again from
            // scratch.
            Visited.Clear(); ManagedVisited.Clear(); _changed = _alreadyValid = _sources = _unrouted = 0;
            // Prefabs reached from one root go into Visited, so a prefab reachable from two roots
            // is walked only once.
            foreach (GameObject prefab in AssetLoader.EnumerateOwnedPrefabs()) InspectPrefab(prefab);
            ModLog.Debug("Audio", "sources=" + _sources + ", rerouted=" + _changed + ", preservedRuntime=" + _alreadyValid + ", unrouted=" + _unrouted + ", prefabGraph=" + Visited.Count + ".");
            if (_unrouted != 0) ModLog.WarningOnce("audio-unrouted", "Audio source routing remains incomplete for " + _unrouted + " referenced AudioSource(s). Enable detailed diagnostics and inspect the audio warnings.");
            WriteAudioDiagnostics();
        }

        private static void WriteAudioDiagnostics()
        {
            // Lists every AudioSource in the hierarchy of each visited prefab, inactive ones
            // included, as it stands after routing.
            if (!ConstructionConfig.FullDiagnosticsEnabled) return;
            List<string> lines = new List<string>();
            foreach (GameObject prefab in Visited)
            {
                if (prefab == null) continue;
                AudioSource[] sources = prefab.GetComponentsInChildren<AudioSource>(true);
                for (int s = 0; s < sources.Length; s++)
                {
                    AudioSource source = sources[s]; if (source == null) continue; AudioMixerGroup group = source.outputAudioMixerGroup;
                    lines.Add(prefab.name + " / " + source.gameObject.name + " | clip=" + (source.clip != null ? source.clip.name : "<runtime>") + " | group=" + (group != null ? group.name : "<none>") + " | live=" + IsLiveGroup(group));
                }
            }
            // Sorted ordinally so the file order does not depend on hash-set order; the header is
            // inserted after sorting so it stays first.
            lines.Sort(StringComparer.Ordinal);
            lines.Insert(0, "Sources=" + _sources + ", changed=" + _changed + ", alreadyValid=" + _alreadyValid + ", unrouted=" + _unrouted + ", visitedPrefabs=" + Visited.Count);
            DiagnosticsWriter.WriteList("AudioRouting.txt", lines);
        }
        private static void InspectPrefab(GameObject prefab)
        {
            // The prefab is marked visited before it is walked, so a prefab that refers back to
            // itself stops the recursion.
            if (prefab == null || Visited.Count >= MaxReferencedObjects || !Visited.Add(prefab)) return;
            try
            {
                AudioSource[] sources = prefab.GetComponentsInChildren<AudioSource>(true);
                // Sources in the hierarchy are routed first, then behaviours are scanned from
                // depth 0; ZSFX behaviours are skipped. Any exception ends the walk of this prefab
                // only, with one warning per instance ID.
                for (int i = 0; i < sources.Length; i++) RouteSource(sources[i]);
                MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++) { MonoBehaviour behaviour = behaviours[i]; if (behaviour == null || behaviour is ZSFX) continue; InspectSerializedObject(behaviour, 0); }
            }
            catch (Exception e) { ModLog.WarningOnce("audio-prefab:" + prefab.GetInstanceID(), "Could not inspect prefab audio graph '" + prefab.name + "': " + e.Message); }
        }
        /// <summary>
        /// A source whose group is already live only counts as valid. Otherwise its group name is
        /// looked up in the live index unless it is a master name; failing that, a name containing
        /// "ambient" or "music" picks that group. Example: a foreign "Music_Loud" group not found
        /// by name goes to _music, while a foreign "Master" or a null group goes to _sfx.
        /// </summary>
        private static void RouteSource(AudioSource source)
        {
            if (source == null) return; _sources++;
            AudioMixerGroup current = source.outputAudioMixerGroup;
            if (IsLiveGroup(current)) { _alreadyValid++; return; }
            AudioMixerGroup target = null; string currentName = current != null ? current.name : string.Empty;
            if (current != null && !string.IsNullOrEmpty(currentName) && !IsMasterName(currentName)) target = FindGroup(currentName);
            if (target == null && current != null && currentName != null)
            {
                if (currentName.IndexOf("ambient", StringComparison.OrdinalIgnoreCase) >= 0) target = _ambient;
                else if (currentName.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0) target = _music;
            }
            // Also covers _ambient or _music being null after a name match, so the target is never
            // null while _sfx is set.
            if (target == null) target = _sfx;
            if (ReferenceEquals(current, target)) { _alreadyValid++; return; }
            try
            {
                source.outputAudioMixerGroup = target;
                // The property is read back after assignment, and the source counts as changed
                // only if the result is live; otherwise it counts as unrouted with a one-time
                // warning per source.
                if (IsLiveGroup(source.outputAudioMixerGroup)) _changed++; else
                {
                    _unrouted++;
                    ModLog.WarningOnce("audio-source-unrouted:" + source.GetInstanceID(), "AudioSource mixer group remained invalid after assignment on '" + source.gameObject.name + "'.");
                }
            }
            catch (Exception e) { _unrouted++; ModLog.WarningOnce("audio-source:" + source.GetInstanceID(), "AudioSource mixer rebinding failed for '" + source.gameObject.name + "': " + e.Message); }
        }
        private static void InspectSerializedObject(object data, int depth)
        {
            if (data == null || depth > MaxFieldDepth || Visited.Count >= MaxReferencedObjects) return;
            // Reference-type objects are scanned once per pass; value types cannot be tracked by
            // identity and are scanned again each time they are met, bounded by depth.
            Type type = data.GetType(); if (!type.IsValueType && !ManagedVisited.Add(data)) return;
            FieldInfo[] fields = GetSerializedFields(type);
            for (int i = 0; i < fields.Length; i++)
            {
                // A field whose read throws is skipped. The field name is passed down so
                // InspectValue can judge whether GameObject or Component references are audio
                // links.
                object value; try { value = fields[i].GetValue(data); } catch { continue; }
                InspectValue(value, depth + 1, fields[i].Name);
            }
        }

        private static void InspectValue(object value, int depth, string originField)
        {
            if (value == null || depth > MaxFieldDepth || Visited.Count >= MaxReferencedObjects) return;

            // The order of checks matters. Each EffectList entry's m_prefab is walked whatever the
            // field is named.
            EffectList effectList = value as EffectList;
            if (effectList != null) { EffectList.EffectData[] effects = effectList.m_effectPrefabs; if (effects != null) for (int i = 0; i < effects.Length; i++) if (effects[i] != null) InspectPrefab(effects[i].m_prefab); return; }

            GameObject gameObject = value as GameObject;
            if (gameObject != null) { if (IsAudioLink(originField)) InspectPrefab(gameObject); return; }

            Component component = value as Component;
            if (component != null)
            {
                // An AudioSource is routed whatever the field is named; any other component leads
                // to its GameObject only under an audio-like field name.
                if (component is AudioSource source) RouteSource(source);
                else if (IsAudioLink(originField)) InspectPrefab(component.gameObject);
                return;
            }

            // Strings must stop here because they are IEnumerable and would otherwise be scanned
            // character by character.
            if (value is Object || value is string) return;
            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                int count = 0;
                // Items keep the field name of their collection; the count is checked after each
                // item, so a list of 1000 has its first 512 items scanned.
                foreach (object item in enumerable) { InspectValue(item, depth + 1, originField); if (++count >= 512) break; }
                return;
            }

            Type type = value.GetType();
            // Types in the System namespace and types not marked serializable are not scanned
            // further.
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type.Namespace == "System" || !type.IsSerializable) return;
            InspectSerializedObject(value, depth + 1);
        }
        /// <summary>
        /// Case-insensitive substring test; for example "m_hitEffects" matches through "effect",
        /// while "m_model" and empty or null names do not.
        /// </summary>
        private static bool IsAudioLink(string name) { return !string.IsNullOrEmpty(name) && (name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("sound", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("sfx", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0); }

        /// <summary>
        /// Walks the type and its base types, stopping at MonoBehaviour, Behaviour, Component or
        /// UnityEngine.Object so engine base fields are left out. It keeps instance fields that are
        /// public or carry SerializeField, minus NonSerialized and const fields, and caches the
        /// result per type, including empty arrays.
        /// </summary>
        private static FieldInfo[] GetSerializedFields(Type type)
        {
            FieldInfo[] fields; if (SerializedFields.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> collected = new List<FieldInfo>();
            for (Type current = type; current != null && current != typeof(MonoBehaviour) && current != typeof(Behaviour) && current != typeof(Component) && current != typeof(Object); current = current.BaseType)
            {
                FieldInfo[] declared = current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < declared.Length; i++)
                {
                    FieldInfo field = declared[i];
                    if (field.IsStatic || field.IsNotSerialized || field.IsLiteral) continue;
                    if (field.IsPublic || Attribute.IsDefined(field, typeof(SerializeField))) collected.Add(field);
                }
            }
            fields = collected.ToArray(); SerializedFields[type] = fields; return fields;
        }

        /// <summary>
        /// Reads an instance field of AudioMan by name, public or not; a missing field, any other
        /// value type or an exception yields null.
        /// </summary>
        private static AudioMixerGroup ReadGroup(AudioMan audioMan, string name) { try { FieldInfo field = typeof(AudioMan).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); object value = field != null ? field.GetValue(audioMan) : null; AudioSource source = value as AudioSource; return source != null ? source.outputAudioMixerGroup : value as AudioMixerGroup; } catch { return null; } }
        private static AudioMixer ReadMixer(AudioMan audioMan, string name) { try { FieldInfo field = typeof(AudioMan).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); return field != null ? field.GetValue(audioMan) as AudioMixer : null; } catch { return null; } }
        private static AudioMixer MixerOf(AudioMixerGroup group) { try { return group != null ? group.audioMixer : null; } catch { return null; } }
        /// <summary>
        /// A group is live if it belongs to _liveMixer or is one of the four stored groups, even
        /// when those come from another mixer; null is never live.
        /// </summary>
        private static bool IsLiveGroup(AudioMixerGroup group)
        {
            if (group == null) return false; if (_liveMixer != null && ReferenceEquals(MixerOf(group), _liveMixer)) return true;
            return ReferenceEquals(group, _master) || ReferenceEquals(group, _sfx) || ReferenceEquals(group, _ambient) || ReferenceEquals(group, _music);
        }
        private static AudioMixerGroup FindGroup(string name)
        {
            // The index is checked first. On a miss, every group returned by FindMatchingGroups is
            // cached and the first whose name equals the query ignoring case is returned; no match
            // or an exception yields null.
            if (string.IsNullOrEmpty(name)) return null; AudioMixerGroup known; if (LiveGroups.TryGetValue(name, out known)) return known; if (_liveMixer == null) return null;
            try { AudioMixerGroup[] groups = _liveMixer.FindMatchingGroups(name); if (groups != null) for (int i = 0; i < groups.Length; i++) { AddGroup(groups[i]); if (groups[i] != null && string.Equals(groups[i].name, name, StringComparison.OrdinalIgnoreCase)) return groups[i]; } }
            catch { } return null;
        }
        private static void AddGroup(AudioMixerGroup group) { if (group != null && !string.IsNullOrEmpty(group.name) && !LiveGroups.ContainsKey(group.name)) LiveGroups.Add(group.name, group); }
        /// <summary>
        /// Only whole names match, ignoring case, so "Master2" is not treated as a master name.
        /// </summary>
        private static bool IsMasterName(string name) { return string.Equals(name, "Master", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "MasterAudio", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Master Mixer", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Identity comparer using RuntimeHelpers.GetHashCode, so overridden Equals, GetHashCode
        /// and Unity's == do not merge or drop keys.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class { internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>(); public bool Equals(T x, T y) { return ReferenceEquals(x, y); } public int GetHashCode(T value) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value); } }
    }
}
