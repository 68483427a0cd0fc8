/*
 * Opens an AssetBundle that is embedded in the assembly as a manifest resource, indexes the
 * bundle's prefab paths, and fills the static lists in AssetRegistry with prefabs matched by
 * declared ID. LoadAll runs the sequence: it clears the registry, opens the bundle, builds the
 * path index, then loads build-piece IDs by canonical path under BuildPieceAssetRoot and support
 * IDs by bare file name. A prefab is registered only when it loads and its GameObject name equals
 * the declared ID exactly. IDs that cannot be resolved are summarised in a warning and written to
 * a diagnostics list. _bundle and the two index dictionaries are shared static state, so
 * BuildAssetIndex must run before either resolver is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ZalraRio
{
    internal static class AssetLoader
    {
        /// <summary>
        /// Matched in LoadEmbedded as a case-insensitive suffix of the manifest resource names, not
        /// as a full resource name.
        /// </summary>
        internal const string BundleName = "zalrario";

        /// <summary>
        /// The ID and ".prefab" are appended to form the lookup key, e.g. "Gate_A" gives
        /// "assets/custom/zalrario/pieces/Gate_A.prefab", which matches a bundle path that differs
        /// only in case because ExactPrefabPaths ignores case.
        /// </summary>
        internal const string BuildPieceAssetRoot = "assets/custom/zalrario/pieces/";

        /// <summary>
        /// Set by LoadAll and left null if the embedded resource cannot be opened; the loading
        /// steps check it before use.
        /// </summary>
        private static AssetBundle _bundle;

        private static readonly string[] OtherPrefabNames = new string[]
        {
            "sfx_queendoor_open1"
        };

        /// <summary>
        /// Maps a normalized bundle path to the path exactly as GetAllAssetNames returned it; when
        /// two paths normalize alike, the first one seen is kept.
        /// </summary>
        private static readonly Dictionary<string, string> ExactPrefabPaths =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a support ID, meaning a prefab file name without extension, to its bundle path; it
        /// only keeps IDs found at a single normalized path.
        /// </summary>
        private static readonly Dictionary<string, string> SupportPrefabPaths =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false only when the bundle cannot be opened; missing or misnamed prefabs still
        /// return true with a partly filled registry.
        /// </summary>
        internal static bool LoadAll()
        {
            // Clearing first stops a repeated call from appending a second copy of every prefab to
            // the registry lists.
            AssetRegistry.Reset();
            _bundle = LoadEmbedded(BundleName);
            if (_bundle == null) return false;

            BuildAssetIndex();

            LoadPrefabCollection(
                BuildPieceList.buildPieces,
                AssetRegistry.BuildPieces,
                "build piece",
                ResolveBuildPiecePath,
                BuildPieceAssetRoot);

            // A null requiredRoot makes missing entries record the bare ID and leaves the path
            // hint out of the warning.
            LoadPrefabCollection(
                OtherPrefabNames,
                AssetRegistry.Other,
                "support prefab",
                ResolveSupportPrefabPath,
                null);

            ModLog.Info("Assets loaded: buildPieces=" + AssetRegistry.BuildPieces.Count +
                ", other=" + AssetRegistry.Other.Count + ".");
            return true;
        }

        /// <summary>
        /// Lazily yields build pieces first and support prefabs second, skipping null slots; it
        /// reads the live lists by index on each step.
        /// </summary>
        internal static IEnumerable<GameObject> EnumerateOwnedPrefabs()
        {
            for (int i = 0; i < AssetRegistry.BuildPieces.Count; i++)
                if (AssetRegistry.BuildPieces[i] != null) yield return AssetRegistry.BuildPieces[i];
            for (int i = 0; i < AssetRegistry.Other.Count; i++)
                if (AssetRegistry.Other[i] != null) yield return AssetRegistry.Other[i];
        }

        private static void LoadPrefabCollection(
            string[] names,
            List<GameObject> destination,
            string kind,
            Func<string, string> resolveAssetPath,
            string requiredRoot)
        {
            if (names == null || destination == null || _bundle == null || resolveAssetPath == null) return;

            HashSet<string> declared = new HashSet<string>(StringComparer.Ordinal);
            List<string> missing = new List<string>();

            for (int i = 0; i < names.Length; i++)
            {
                string id = names[i];
                if (string.IsNullOrWhiteSpace(id)) continue;
                // The duplicate check is case-sensitive while the path lookups are not, so "Gate"
                // and "gate" can both resolve to one asset; the name check below keeps at most the
                // one whose case matches the GameObject name.
                if (!declared.Add(id))
                {
                    ModLog.DebugOnce("duplicate-declared:" + id, "Assets",
                        "Duplicate declared " + kind + " ID ignored: " + id);
                    continue;
                }

                string assetPath = resolveAssetPath(id);
                // For build pieces a missing entry is the ID, a tab, then the expected path, e.g.
                // "Gate_A\tassets/custom/zalrario/pieces/Gate_A.prefab".
                if (string.IsNullOrEmpty(assetPath))
                {
                    // Only the resolved path is accepted; copies of the prefab
                    // elsewhere in the bundle are not registered.
                    missing.Add(string.IsNullOrEmpty(requiredRoot) ? id : id + "\t" + requiredRoot + id + ".prefab");
                    continue;
                }
                GameObject loaded = null;
                // A load exception is logged and then handled like a null result, so the ID also
                // lands in the missing list.
                try { loaded = _bundle.LoadAsset<GameObject>(assetPath); }
                catch (Exception ex) { ModLog.Error("Failed to load " + kind + " '" + id + "' from '" + assetPath + "': " + ex.Message); }

                if (loaded == null)
                {
                    missing.Add(string.IsNullOrEmpty(requiredRoot) ? id : id + "\t" + requiredRoot + id + ".prefab");
                    continue;
                }
                // A name mismatch, including a difference only in case, skips the asset without
                // counting it as missing.
                if (!string.Equals(loaded.name, id, StringComparison.Ordinal))
                {
                    ModLog.Error("SAVE-SAFETY: bundle asset path for '" + id + "' produced GameObject name '" + loaded.name + "'. Asset skipped; runtime rename is intentionally forbidden.");
                    continue;
                }

                // Shaders are replaced before the prefab is added to the registry, so every
                // registered prefab has already been through this step.
                ShaderReplacment.Replace(loaded);
                destination.Add(loaded);
            }

            if (missing.Count > 0)
            {
                string layout = string.IsNullOrEmpty(requiredRoot) ? "" : " under required path 'Assets/Custom/ZalraRio/Pieces/'";
                ModLog.Warning("AssetBundle missing " + missing.Count + " declared " + kind + " prefab(s)" + layout + ". Detailed list is available when diagnostics are enabled.");
                // The file name comes from kind with spaces turned to underscores, e.g.
                // "MissingAssets_build_piece.txt".
                DiagnosticsWriter.WriteList("MissingAssets_" + kind.Replace(' ', '_') + ".txt", missing);
            }
        }

        private static string ResolveBuildPiecePath(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;

            // Build pieces are identified by their canonical path under
            // BuildPieceAssetRoot, not by the order of GetAllAssetNames().
            string canonicalPath = NormalizeAssetPath(BuildPieceAssetRoot + id + ".prefab");
            string assetPath;
            return ExactPrefabPaths.TryGetValue(canonicalPath, out assetPath) ? assetPath : null;
        }

        private static string ResolveSupportPrefabPath(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string assetPath;
            return SupportPrefabPaths.TryGetValue(id, out assetPath) ? assetPath : null;
        }

        private static void BuildAssetIndex()
        {
            ExactPrefabPaths.Clear();
            SupportPrefabPaths.Clear();

            string[] names = _bundle != null ? _bundle.GetAllAssetNames() : null;
            // Both dictionaries have already been cleared, so an unreadable bundle leaves every ID
            // unresolved.
            if (names == null) return;

            // Lets support prefabs be indexed by file name alone, whatever folder they sit in,
            // with case ignored.
            HashSet<string> supportIds = new HashSet<string>(OtherPrefabNames, StringComparer.OrdinalIgnoreCase);
            HashSet<string> ambiguousSupport = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < names.Length; i++)
            {
                string assetPath = names[i];
                if (string.IsNullOrEmpty(assetPath) ||
                    !assetPath.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                    continue;

                string normalized = NormalizeAssetPath(assetPath);
                // Keeps the first original path when several bundle names normalize to the same
                // key.
                if (!ExactPrefabPaths.ContainsKey(normalized))
                    ExactPrefabPaths.Add(normalized, assetPath);

                string fileName = Path.GetFileNameWithoutExtension(normalized);
                if (string.IsNullOrEmpty(fileName) || !supportIds.Contains(fileName))
                    continue;

                string existing;
                // A second path for an already indexed support ID marks it ambiguous unless both
                // normalize to the same path.
                if (!SupportPrefabPaths.TryGetValue(fileName, out existing))
                {
                    SupportPrefabPaths.Add(fileName, assetPath);
                }
                else if (!string.Equals(NormalizeAssetPath(existing), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    ambiguousSupport.Add(fileName);
                }
            }

            // Ambiguous IDs are removed only after the scan, so their resolver returns null and
            // they are reported as missing.
            foreach (string ambiguous in ambiguousSupport)
            {
                SupportPrefabPaths.Remove(ambiguous);
                ModLog.DebugOnce("ambiguous-support-prefab:" + ambiguous, "Assets",
                    "Support prefab ID '" + ambiguous + "' exists at multiple bundle paths and was left unresolved.");
            }

            ModLog.Debug("Assets", "AssetBundle prefab paths=" + ExactPrefabPaths.Count +
                ", canonical build root='" + BuildPieceAssetRoot + "', support entries=" + SupportPrefabPaths.Count + ".");
        }

        /// <summary>
        /// Turns backslashes into forward slashes and strips leading slashes, e.g.
        /// "\assets\x.prefab" becomes "assets/x.prefab"; null or empty input gives an empty string.
        /// </summary>
        private static string NormalizeAssetPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return path.Replace('\\', '/').TrimStart('/');
        }

        private static AssetBundle LoadEmbedded(string filename)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string chosen = null;
            string[] resourceNames = asm.GetManifestResourceNames();

            for (int i = 0; i < resourceNames.Length; i++)
            {
                // The first resource name that ends with the bundle name wins, so the order of
                // GetManifestResourceNames decides between several matches.
                if (resourceNames[i].EndsWith(filename, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = resourceNames[i];
                    break;
                }
            }

            if (string.IsNullOrEmpty(chosen))
            {
                ModLog.Error("Embedded AssetBundle resource not found: " + filename);
                return null;
            }

            Stream s = asm.GetManifestResourceStream(chosen);
            if (s == null)
            {
                ModLog.Error("Could not open embedded AssetBundle resource: " + chosen);
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromStream(s);
            if (bundle == null)
            {
                ModLog.Error("AssetBundle.LoadFromStream returned null for: " + chosen);
                // The stream is disposed only on this failure path.
                s.Dispose();
                return null;
            }
            // The bundle reads its assets from this stream, so it is left open for the bundle.
            return bundle;
        }
    }

    /// <summary>
    /// Reset clears all three lists, including RegisteredBuildPieces, which LoadAll itself never
    /// fills.
    /// </summary>
    internal static class AssetRegistry
    {
        internal static void Reset()
        {
            BuildPieces.Clear();
            Other.Clear();
            RegisteredBuildPieces.Clear();
        }

        internal static readonly List<GameObject> BuildPieces = new List<GameObject>();
        internal static readonly List<GameObject> Other = new List<GameObject>();
        internal static readonly List<GameObject> RegisteredBuildPieces = new List<GameObject>();
    }
}
