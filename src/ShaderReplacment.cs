/*
 * Replaces placeholder shaders on prefab materials with real loaded shaders while keeping each
 * material's look. Prefabs are walked and their materials registered, with a property snapshot for
 * any material whose shader name starts with Brivovel/. A later repair run maps each placeholder
 * name to candidate target names and picks among same-named loaded shaders by scoring external
 * usage. It then assigns the winner, resets render state to the target's defaults and copies
 * compatible properties back. All state is static and shared; version counters and an unresolved
 * flag let repeat runs return early, and nothing runs on a dedicated server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalraRio;

public static class ShaderReplacment
{
    /// <summary>
    /// Used both to decide whether a float or colour channel counts as non-zero and whether two
    /// cutoff values differ; a cutoff of 0.50005 against 0.5 is left alone.
    /// </summary>
    const float MeaningfulFloatEpsilon = 0.0001f;

    /// <summary>
    /// Bumped whenever a newly registered material could change repair work; RunMaterialFix
    /// compares it with LastCompletedRegistrationVersion to skip runs that would do nothing new.
    /// </summary>
    static int MaterialRegistrationVersion;
    /// <summary>
    /// True only while a RunMaterialFix call that asked for warnings is running; the resolve
    /// helpers read it to decide whether to log missing targets and missing candidates.
    /// </summary>
    static bool ReportMissingShaderWarnings;
    /// <summary>
    /// Evidence gathered by the latest RefreshShaderCache; set to null by the clear and
    /// force-refresh paths.
    /// </summary>
    static ShaderEvidenceSnapshot CurrentEvidenceSnapshot;
    /// <summary>
    /// Accumulated Stopwatch ticks spent collecting materials in Replace, converted to milliseconds
    /// by GetRegistrationTimingMilliseconds.
    /// </summary>
    static long MaterialCollectionStopwatchTicks;

    /// <summary>
    /// Each prefab passed to Replace, in call order, at most once per instance ID.
    /// </summary>
    public static readonly List<GameObject> prefabsToReplaceShader = new List<GameObject>();
    /// <summary>
    /// Every distinct registered material, whether or not it uses a placeholder shader; this is the
    /// repair list when candidate optimisation is off.
    /// </summary>
    public static readonly List<Material> materialsInPrefabs = new List<Material>();
    /// <summary>
    /// Distinct resolved or override shaders, deduplicated by reference in AddPublicShaderReference
    /// and emptied at the start of each RefreshShaderCache.
    /// </summary>
    public static readonly List<Shader> shaders = new List<Shader>();

    /// <summary>
    /// Turns on the diagnostic report file, extra logging and warnings about rejected shaders.
    /// </summary>
    public static bool debug = false;
    /// <summary>
    /// When set, TryApplyTargetShader logs how each placeholder/target pair's properties line up,
    /// once per pair.
    /// </summary>
    public static bool debugShaderDifferences = false;
    /// <summary>
    /// Adds a log line for each property that only the target shader has, within the per-pair log
    /// cap.
    /// </summary>
    public static bool debugTargetOnlyProperties = false;
    /// <summary>
    /// Logs the candidate list whenever more than one loaded shader instance shares a target name.
    /// </summary>
    public static bool debugShaderCollisions = false;
    /// <summary>
    /// Cap on difference log lines per analysed shader pair; zero or below turns them off.
    /// </summary>
    public static int maxDifferenceLogsPerShaderPair = 20;
    /// <summary>
    /// When true, RunMaterialFix revisits only materials that were on a placeholder shader, and
    /// registering any other material does not force a rerun.
    /// </summary>
    public static bool optimizeRepairCandidateTracking = true;
    /// <summary>
    /// Cutoff used for strict cutout targets when the original snapshot has no usable _Cutoff;
    /// clamped to 0..1 before use.
    /// </summary>
    public static float fallbackCutoff = 0.5f;

    /// <summary>
    /// Resolved shader per trimmed target name; rebuilt on each refresh and also filled lazily by
    /// GetShaderByName on misses.
    /// </summary>
    static readonly Dictionary<string, Shader> ShaderCache =
        new Dictionary<string, Shader>(StringComparer.Ordinal);

    /// <summary>
    /// Explicit name-to-shader overrides from RegisterTrustedShader; they win over evidence-based
    /// resolution and are copied back into the cache on every refresh.
    /// </summary>
    static readonly Dictionary<string, Shader> TrustedShaderOverrides =
        new Dictionary<string, Shader>(StringComparer.Ordinal);

    /// <summary>
    /// For each name, the candidates as last scored by ResolveShaderByEvidence, sorted best first.
    /// </summary>
    static readonly Dictionary<string, List<ShaderEvidence>> LastShaderEvidence =
        new Dictionary<string, List<ShaderEvidence>>(StringComparer.Ordinal);

    /// <summary>
    /// Identity set of every material ever registered; it prevents double registration and keeps
    /// these materials out of the usage evidence.
    /// </summary>
    static readonly HashSet<Material> RegisteredMaterials =
        new HashSet<Material>(MaterialReferenceComparer.Instance);

    /// <summary>
    /// Only the registered materials that were on a placeholder shader when first seen, in
    /// registration order.
    /// </summary>
    static readonly List<Material> RepairCandidateMaterials = new List<Material>();

    /// <summary>
    /// Instance IDs of prefabs already handed to Replace, so repeated calls for the same object do
    /// nothing.
    /// </summary>
    static readonly HashSet<int> RegisteredPrefabInstanceIds = new HashSet<int>();

    /// <summary>
    /// Original placeholder name and property snapshot per material, captured before any swap so
    /// later runs can still find the target after the material's shader has changed.
    /// </summary>
    static readonly Dictionary<Material, MaterialRegistration> MaterialRegistrations =
        new Dictionary<Material, MaterialRegistration>(MaterialReferenceComparer.Instance);

    /// <summary>
    /// Materials that ended a run on their resolved target; entries are removed when resolution or
    /// assignment fails.
    /// </summary>
    static readonly HashSet<Material> SuccessfullyProcessedMaterials =
        new HashSet<Material>(MaterialReferenceComparer.Instance);

    /// <summary>
    /// Keys of the form "old -&gt; target" already analysed, so difference logging happens once per
    /// pair until the set is cleared.
    /// </summary>
    static readonly HashSet<string> AnalysedShaderPairs =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// -1 never equals a real version, so setting it makes the next RunMaterialFix do work.
    /// </summary>
    static int LastCompletedRegistrationVersion = -1;
    /// <summary>
    /// Starts true so the first RunMaterialFix always runs; afterwards true while any material
    /// lacked a target or had been destroyed.
    /// </summary>
    static bool HasUnresolvedRegisteredMaterials = true;

    /// <summary>
    /// Target shaders whose materials get the cutoff and render-queue repair in
    /// RepairStrictCutoutState.
    /// </summary>
    static readonly HashSet<string> StrictCutoutShaderNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Custom/Grass",
            "Custom/Vegetation"
        };

    /// <summary>
    /// Float properties for blending, depth and culling; they are reset to the target's defaults
    /// and never copied from the placeholder snapshot.
    /// </summary>
    static readonly HashSet<string> ProtectedRenderStateProperties =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "_Mode",
            "_Surface",
            "_Blend",
            "_BlendOp",
            "_SrcBlend",
            "_DstBlend",
            "_ZWrite",
            "_ZTest",
            "_ZClip",
            "_Cull",
            "_CullMode",
            "_AlphaClip",
            "_AlphaClipThreshold",
            "_AlphaToMask",
            "_QueueOffset",
            "_QueueControl"
        };

    /// <summary>
    /// Surface keywords set on or off to match the target shader's freshly created default
    /// material.
    /// </summary>
    static readonly string[] ProtectedSurfaceKeywords = new string[]
    {
        "_ALPHATEST_ON",
        "_ALPHABLEND_ON",
        "_ALPHAPREMULTIPLY_ON",
        "_SURFACE_TYPE_TRANSPARENT",
        "_ALPHAMODULATE_ON"
    };

    /// <summary>
    /// Per-shader defaults captured once by building a throwaway material; keyed by shader
    /// identity.
    /// </summary>
    static readonly Dictionary<Shader, RenderStateDefaults> RenderStateDefaultsCache =
        new Dictionary<Shader, RenderStateDefaults>(ShaderReferenceComparer.Instance);

    /// <summary>
    /// Registers a prefab's materials for a later repair run; no shader is changed here. Repeated
    /// instance IDs are ignored.
    /// </summary>
    public static void Replace(GameObject gameObject)
    {
        if (IsDedicatedServer() || gameObject == null) return;

        int instanceId = gameObject.GetInstanceID();
        if (!RegisteredPrefabInstanceIds.Add(instanceId))
            return;

        prefabsToReplaceShader.Add(gameObject);
        // Raw Stopwatch timestamp; the finally block adds the elapsed ticks even if collection
        // throws.
        long start = System.Diagnostics.Stopwatch.GetTimestamp();

        try
        {
            CollectMaterialsFromPrefab(gameObject);
        }
        finally
        {
            MaterialCollectionStopwatchTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>
    /// Starts a new timing window; callers read the total back with
    /// GetRegistrationTimingMilliseconds.
    /// </summary>
    internal static void ResetRegistrationTiming()
    {
        MaterialCollectionStopwatchTicks = 0L;
    }

    internal static long GetRegistrationTimingMilliseconds()
    {
        if (MaterialCollectionStopwatchTicks <= 0L)
            return 0L;

        // Ticks become milliseconds through double arithmetic and are truncated: 5,000,000 ticks
        // at a frequency of 10,000,000 per second gives 500.
        return (long)(MaterialCollectionStopwatchTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
    }

    /// <summary>
    /// Switching between the placeholder-only list and the full list changes which materials a run
    /// visits, so the version bump and reset flags make the next RunMaterialFix run in full.
    /// </summary>
    internal static void SetRepairCandidateOptimization(bool enabled)
    {
        if (optimizeRepairCandidateTracking == enabled)
            return;

        optimizeRepairCandidateTracking = enabled;
        MaterialRegistrationVersion++;
        LastCompletedRegistrationVersion = -1;
        HasUnresolvedRegisteredMaterials = true;
    }

    /// <summary>
    /// Collects and registers materials without Replace's duplicate-prefab check, prefab list
    /// update or timing.
    /// </summary>
    public static void GetMaterialsInPrefab(GameObject gameObject)
    {
        CollectMaterialsFromPrefab(gameObject);
    }

    /// <summary>
    /// Instancing is enabled inside material registration, so this only collects; the materials are
    /// also registered for repair.
    /// </summary>
    public static void ForceEnableGpuInstancing(GameObject gameObject)
    {
        CollectMaterialsFromPrefab(gameObject);
    }

    /// <summary>
    /// Builds the resolved-shader cache from current evidence; it loads nothing itself.
    /// </summary>
    public static void LoadShadersFromBundles()
    {
        RefreshShaderCache();
    }

    /// <summary>
    /// Alias of LoadShadersFromBundles.
    /// </summary>
    public static void getMeShaders()
    {
        LoadShadersFromBundles();
    }

    /// <summary>
    /// Rebuilds the cache from scratch: overrides go in first, then every candidate name derived
    /// from registered placeholder names is resolved by evidence. Names with an override skip
    /// evidence so the override is kept; names with no usable candidate stay out of the cache.
    /// </summary>
    public static void RefreshShaderCache()
    {
        ShaderCache.Clear();
        shaders.Clear();
        LastShaderEvidence.Clear();

        foreach (KeyValuePair<string, Shader> trustedOverride in TrustedShaderOverrides)
        {
            if (trustedOverride.Value == null)
                continue;

            ShaderCache[trustedOverride.Key] = trustedOverride.Value;
            AddPublicShaderReference(trustedOverride.Value);
        }

        // One snapshot covers all candidate names, so the loaded-object scans run once per refresh
        // rather than once per name.
        HashSet<string> targetShaderNames = CollectRegisteredTargetShaderNames();
        CurrentEvidenceSnapshot = BuildEvidenceSnapshot(targetShaderNames);

        foreach (string shaderName in targetShaderNames)
        {
            if (TrustedShaderOverrides.ContainsKey(shaderName))
                continue;

            Shader selectedShader = ResolveShaderByEvidence(
                shaderName,
                CurrentEvidenceSnapshot,
                forceDiagnosticLog: false);

            if (selectedShader == null)
                continue;

            ShaderCache[shaderName] = selectedShader;
            AddPublicShaderReference(selectedShader);
        }
    }

    /// <summary>
    /// Uses the shader's own name as the key; null or unnamed shaders are ignored.
    /// </summary>
    public static void RegisterTrustedShader(Shader shader)
    {
        if (shader == null || string.IsNullOrWhiteSpace(shader.name))
            return;

        RegisterTrustedShader(shader.name, shader);
    }


    /// <summary>
    /// Stores an override under the trimmed name and puts it straight into the cache so lookups see
    /// it before the next refresh. Registering the same name again replaces the earlier shader.
    /// </summary>
    public static void RegisterTrustedShader(string shaderName, Shader shader)
    {
        if (shader == null || string.IsNullOrWhiteSpace(shaderName))
            return;

        string normalizedName = shaderName.Trim();

        TrustedShaderOverrides[normalizedName] = shader;
        ShaderCache[normalizedName] = shader;
        AddPublicShaderReference(shader);

        if (debug)
        {
            ModLog.Debug(
                "Shader",
                $"Explicit trusted shader '{normalizedName}', instanceID={SafeGetInstanceId(shader)}, passes={SafeGetPassCount(shader)}, properties={SafeGetPropertyCount(shader)}");
        }
    }

    /// <summary>
    /// Removes the override and its cache entry, so the name is resolved by evidence on the next
    /// lookup or refresh.
    /// </summary>
    public static void RemoveTrustedShader(string shaderName)
    {
        if (string.IsNullOrWhiteSpace(shaderName))
            return;

        string normalizedName = shaderName.Trim();

        TrustedShaderOverrides.Remove(normalizedName);
        ShaderCache.Remove(normalizedName);
    }

    /// <summary>
    /// Checks overrides, then the cache. On a miss it builds a one-name evidence snapshot, which
    /// scans all loaded materials, renderers and shaders. Only non-null results are cached, so a
    /// name with no candidate repeats that scan on every call.
    /// </summary>
    public static Shader GetShaderByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        string normalizedName = name.Trim();

        if (TrustedShaderOverrides.TryGetValue(normalizedName, out Shader trustedShader) && trustedShader != null)
        {
            return trustedShader;
        }

        if (ShaderCache.TryGetValue(normalizedName, out Shader cachedShader) && cachedShader != null)
        {
            return cachedShader;
        }

        HashSet<string> targetShaderNames = new HashSet<string>(StringComparer.Ordinal)
        {
            normalizedName
        };

        ShaderEvidenceSnapshot snapshot = BuildEvidenceSnapshot(targetShaderNames);
        Shader resolvedShader = ResolveShaderByEvidence(
            normalizedName,
            snapshot,
            forceDiagnosticLog: false);

        if (resolvedShader != null)
        {
            ShaderCache[normalizedName] = resolvedShader;
            AddPublicShaderReference(resolvedShader);
        }

        return resolvedShader;
    }

    /// <summary>
    /// Alias of GetShaderByName.
    /// </summary>
    public static Shader findShader(string name)
    {
        return GetShaderByName(name);
    }

    public static void RunMaterialFix()
    {
        // Runs without final unresolved warnings.
        RunMaterialFix(false);
    }

    /// <summary>
    /// Repairs the chosen material list. Each material gets instancing, a registration and a
    /// resolved target, and then either a state reset if it is already on the target or a full
    /// shader swap. The counters set the unresolved flag and feed the optional final warnings and
    /// the debug report.
    /// </summary>
    public static void RunMaterialFix(bool reportUnresolvedWarnings)
    {
        if (IsDedicatedServer())
            return;

        // Skips the whole run when no relevant material was registered since the last fully
        // resolved run.
        if (LastCompletedRegistrationVersion == MaterialRegistrationVersion && !HasUnresolvedRegisteredMaterials)
            return;

        ReportMissingShaderWarnings = reportUnresolvedWarnings;
        // Refreshed before the loop so TryResolveTargetShader's lookups hit the cache instead of
        // scanning once per candidate.
        RefreshShaderCache();

        IList<Material> repairMaterials = optimizeRepairCandidateTracking
            ? RepairCandidateMaterials
            : materialsInPrefabs;
        // Count is read once, so materials registered during the loop are not visited in this run.
        int materialCount = repairMaterials.Count;
        int replacedCount = 0;
        int alreadyExactCount = 0;
        int missingShaderCount = 0;
        int unmanagedCount = 0;
        int destroyedCount = 0;
        int cutoutRepairCount = 0;

        for (int i = 0; i < materialCount; i++)
        {
            Material material = repairMaterials[i];

            // The engine's == treats destroyed objects as null, so destroyed materials are counted
            // here and keep the run marked unresolved.
            if (material == null)
            {
                destroyedCount++;
                continue;
            }

            material.enableInstancing = true;

            // Materials that were never on a placeholder shader have no registration and are
            // counted as unmanaged rather than repaired.
            if (!TryGetOrCreateMaterialRegistration(
                    material,
                    out MaterialRegistration registration))
            {
                unmanagedCount++;
                continue;
            }

            // Resolution uses the original placeholder name, not the current shader, so a material
            // swapped on an earlier run still maps to the same target.
            if (!TryResolveTargetShader(
                    registration.OriginalDummyShaderName,
                    out Shader targetShader,
                    out string selectedTargetName))
            {
                SuccessfullyProcessedMaterials.Remove(material);
                missingShaderCount++;
                continue;
            }

            // Already on the exact target instance: the shader is not reassigned, but render state
            // and cutout are reset again in case they changed.
            if (ReferenceEquals(material.shader, targetShader))
            {
                ResetProtectedRenderStateToShaderDefaults(material, targetShader);

                if (RepairStrictCutoutState(material, registration.OriginalSnapshot, targetShader))
                    cutoutRepairCount++;

                material.enableInstancing = true;
                SuccessfullyProcessedMaterials.Add(material);
                alreadyExactCount++;
                continue;
            }

            if (TryApplyTargetShader(
                    material,
                    registration,
                    targetShader,
                    selectedTargetName,
                    out bool materialNeededCutoutRepair))
            {
                if (materialNeededCutoutRepair)
                    cutoutRepairCount++;

                SuccessfullyProcessedMaterials.Add(material);
                replacedCount++;
            }
            else
            {
                SuccessfullyProcessedMaterials.Remove(material);
                missingShaderCount++;
            }
        }


        // Unmanaged materials do not count as unresolved; only missing targets and destroyed
        // materials stop later runs from returning early.
        HasUnresolvedRegisteredMaterials =
            missingShaderCount > 0 ||
            destroyedCount > 0;

        if (!HasUnresolvedRegisteredMaterials)
            LastCompletedRegistrationVersion = MaterialRegistrationVersion;

        if (reportUnresolvedWarnings && missingShaderCount > 0)
            ReportFinalUnresolvedShaders(repairMaterials);

        if (debug)
        {
            WriteDiagnosticReport(
                repairMaterials,
                materialCount,
                replacedCount,
                alreadyExactCount,
                cutoutRepairCount,
                missingShaderCount,
                unmanagedCount,
                destroyedCount,
                reportUnresolvedWarnings);
        }

        // Cleared so lookups made outside a run never emit missing-shader warnings.
        ReportMissingShaderWarnings = false;
    }

    /// <summary>
    /// Logs one warning per unresolved placeholder name, with the candidates checked and the sorted
    /// affected material names; WarningOnce is keyed on the placeholder name, so repeats are
    /// suppressed.
    /// </summary>
    static void ReportFinalUnresolvedShaders(IList<Material> repairMaterials)
    {
        Dictionary<string, List<string>> unresolved = BuildUnresolvedShaderMap(repairMaterials);

        foreach (KeyValuePair<string, List<string>> item in unresolved)
        {
            List<string> checkedCandidates = GetTargetShaderCandidates(item.Key);
            item.Value.Sort(StringComparer.Ordinal);

            ModLog.WarningOnce(
                "shader-final-unresolved:" + item.Key,
                "[BrivovelShaderReplacement] FINAL unresolved shader mapping: " +
                "dummy='" + item.Key + "', " +
                "checked=[" + string.Join(", ", checkedCandidates.ToArray()) + "], " +
                "affectedMaterials=[" + string.Join(", ", item.Value.ToArray()) + "]. " +
                "This is a real unresolved runtime shader mapping and requires an explicit target/fix; no guessed shader was applied.");
        }
    }

    /// <summary>
    /// Groups materials whose placeholder name still has no usable target, keyed by that name with
    /// distinct material names. Warnings are muted while it re-resolves and restored in finally, so
    /// this pass does not log the same misses again.
    /// </summary>
    static Dictionary<string, List<string>> BuildUnresolvedShaderMap(IList<Material> repairMaterials)
    {
        Dictionary<string, List<string>> unresolved =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        bool previousWarningState = ReportMissingShaderWarnings;
        ReportMissingShaderWarnings = false;

        try
        {
            if (repairMaterials == null)
                return unresolved;

            for (int i = 0; i < repairMaterials.Count; i++)
            {
                Material material = repairMaterials[i];

                if (material == null)
                    continue;

                if (!MaterialRegistrations.TryGetValue(material, out MaterialRegistration registration) ||
                    registration == null ||
                    string.IsNullOrEmpty(registration.OriginalDummyShaderName))
                {
                    continue;
                }

                if (TryResolveTargetShader(
                        registration.OriginalDummyShaderName,
                        out _,
                        out _))
                {
                    continue;
                }

                if (!unresolved.TryGetValue(registration.OriginalDummyShaderName, out List<string> materialNames))
                {
                    materialNames = new List<string>();
                    unresolved.Add(registration.OriginalDummyShaderName, materialNames);
                }

                if (!materialNames.Contains(material.name))
                    materialNames.Add(material.name);
            }
        }
        finally
        {
            ReportMissingShaderWarnings = previousWarningState;
        }

        return unresolved;
    }

    /// <summary>
    /// Writes a plain-text summary of the run's counters and unresolved families to a report path,
    /// replacing any earlier file; any failure becomes a single warning.
    /// </summary>
    static void WriteDiagnosticReport(
        IList<Material> repairMaterials,
        int repairWork,
        int replaced,
        int alreadyExact,
        int cutoutRepairs,
        int missingShader,
        int unmanaged,
        int invalid,
        bool finalStrictPass)
    {
        try
        {
            Dictionary<string, List<string>> unresolved = BuildUnresolvedShaderMap(repairMaterials);
            HashSet<string> targetNames = CollectRegisteredTargetShaderNames();

            StringBuilder builder = new StringBuilder(8192);
            builder.AppendLine("ZalraRio - Shader Replacement");
            builder.AppendLine("GeneratedUtc=" + DateTime.UtcNow.ToString("O"));
            builder.AppendLine(RuntimeBuildIdentity.Describe());
            builder.AppendLine();

            builder.AppendLine("FinalStrictPass=" + finalStrictPass.ToString());
            builder.AppendLine("TrackedMaterials=" + materialsInPrefabs.Count.ToString());
            builder.AppendLine("RepairWork=" + repairWork.ToString());
            builder.AppendLine("TargetShaderFamilies=" + targetNames.Count.ToString());
            builder.AppendLine("ResolvedTargetShaders=" + ShaderCache.Count.ToString());
            builder.AppendLine("TrustedOverrides=" + TrustedShaderOverrides.Count.ToString());
            builder.AppendLine("Replaced=" + replaced.ToString());
            builder.AppendLine("AlreadyExact=" + alreadyExact.ToString());
            builder.AppendLine("CutoutRepairs=" + cutoutRepairs.ToString());
            builder.AppendLine("MissingShaderMaterials=" + missingShader.ToString());
            builder.AppendLine("Unmanaged=" + unmanaged.ToString());
            builder.AppendLine("Invalid=" + invalid.ToString());
            builder.AppendLine("UnresolvedShaderFamilies=" + unresolved.Count.ToString());

            builder.AppendLine();
            builder.AppendLine("=== UNRESOLVED SHADER FAMILIES ===");

            if (unresolved.Count == 0)
            {
                builder.AppendLine("NONE");
            }
            else
            {
                // Keys and material names are sorted ordinally so the report's order does not
                // depend on dictionary order.
                List<string> sortedKeys = new List<string>(unresolved.Keys);
                sortedKeys.Sort(StringComparer.Ordinal);

                for (int i = 0; i < sortedKeys.Count; i++)
                {
                    string dummyName = sortedKeys[i];
                    List<string> affectedMaterials = unresolved[dummyName];
                    affectedMaterials.Sort(StringComparer.Ordinal);

                    List<string> checkedTargets = GetTargetShaderCandidates(dummyName);

                    builder.AppendLine();
                    builder.AppendLine("Dummy=" + dummyName);
                    builder.AppendLine("CheckedTargets=" + string.Join(", ", checkedTargets.ToArray()));
                    builder.AppendLine("AffectedMaterialCount=" + affectedMaterials.Count.ToString());
                    builder.AppendLine("AffectedMaterials=" + string.Join(", ", affectedMaterials.ToArray()));
                }
            }

            DiagnosticReportPaths.EnsureDirectory();
            File.WriteAllText(DiagnosticReportPaths.GetPath("ZalraRio_ShaderReplacement.txt"), builder.ToString(), Encoding.UTF8);
        }
        catch (Exception exception)
        {
            ModLog.WarningOnce(
                "shader-diagnostic-report-write",
                "[BrivovelShaderReplacement] Failed to write ZalraRio_ShaderReplacement.txt: " +
                exception.Message);
        }
    }

    public static void runMaterialFix()
    {
        // Alias of RunMaterialFix without warnings.
        RunMaterialFix();
    }

    /// <summary>
    /// Drops per-run results and the cache, then forces a run with final warnings on. Registrations
    /// and snapshots are kept, so the original placeholder names still drive resolution.
    /// </summary>
    public static void ForceRefreshAndRunMaterialFix()
    {
        SuccessfullyProcessedMaterials.Clear();
        AnalysedShaderPairs.Clear();
        ShaderCache.Clear();
        CurrentEvidenceSnapshot = null;

        LastCompletedRegistrationVersion = -1;
        HasUnresolvedRegisteredMaterials = true;
        RunMaterialFix(reportUnresolvedWarnings: true);
    }

    public static void RepairAllRegisteredMaterials()
    {
        // Alias of ForceRefreshAndRunMaterialFix.
        ForceRefreshAndRunMaterialFix();
    }

    /// <summary>
    /// Applies the cutoff repair again to Custom/Vegetation materials on four named roof pieces.
    /// Each material is repaired once even when pieces share it, using its original snapshot when
    /// one exists and the fallback cutoff otherwise.
    /// </summary>
    internal static void RepairMossRoofVegetationCutouts(IEnumerable<GameObject> pieces)
    {
        if (IsDedicatedServer() || pieces == null) return;
        string[] names = new[] { "bush_roof_bal", "bush_roof_icorner_bal", "bush_roof_ocorner_bal", "bush_roof_top_bal" };
        HashSet<Material> seen = new HashSet<Material>(MaterialReferenceComparer.Instance);
        List<Material> materials = new List<Material>(16);
        List<string> diagnostics = new List<string>();
        int vegetationMaterials = 0, repairs = 0;
        foreach (GameObject piece in pieces)
        {
            // Only pieces whose name exactly matches one of the four listed names are inspected.
            if (piece == null || Array.IndexOf(names, piece.name) < 0) continue;
            materials.Clear();
            Renderer[] renderers = piece.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                Material[] items = renderer.sharedMaterials;
                if (items != null) materials.AddRange(items);
            }
            // InstanceRenderer materials are gathered alongside the regular renderer materials.
            InstanceRenderer[] instances = piece.GetComponentsInChildren<InstanceRenderer>(true);
            foreach (InstanceRenderer instance in instances)
            {
                if (instance != null) materials.Add(instance.m_material);
            }
            for (int i = 0; i < materials.Count; i++)
            {
                Material material = materials[i];
                if (material == null) continue;
                Shader shader = material.shader;
                // Diagnostic lines are taken before the duplicate check, so a shared material is
                // listed once for each piece that uses it.
                if (ConstructionConfig.FullDiagnosticsEnabled)
                {
                    string cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff").ToString("R") : "<not exposed>";
                    diagnostics.Add(piece.name + " / " + material.name + " | shader=" + (shader != null ? shader.name : "<missing>") + " | cutoff_before=" + cutoff);
                }
                // seen.Add runs first, so a material counts as seen even when its shader is not
                // the vegetation shader.
                if (!seen.Add(material) || shader == null || !string.Equals(shader.name, "Custom/Vegetation", StringComparison.Ordinal)) continue;
                vegetationMaterials++;
                MaterialRegistrations.TryGetValue(material, out MaterialRegistration registration);
                if (RepairStrictCutoutState(material, registration != null ? registration.OriginalSnapshot : null, shader))
                {
                    repairs++;
                    if (material.HasProperty("_Cutoff"))
                        ModLog.Debug("Shader",
                        $"Moss roof vegetation cutoff restored: {piece.name}/{material.name}, cutoff={material.GetFloat("_Cutoff")}.");
                }
            }
        }
        ModLog.Debug("Shader",
        $"Moss roof vegetation materials={vegetationMaterials}, cutoff repairs={repairs}.");
        // The list is passed to the writer even when diagnostics were off and it is empty.
        DiagnosticsWriter.WriteList("MossRoof_Materials.txt", diagnostics);
    }

    /// <summary>
    /// Forgets all registrations, results and caches so the next Replace and RunMaterialFix start
    /// over; override entries and the public shader list are kept.
    /// </summary>
    public static void ClearRegisteredMaterials()
    {
        prefabsToReplaceShader.Clear();
        materialsInPrefabs.Clear();
        RepairCandidateMaterials.Clear();
        RegisteredPrefabInstanceIds.Clear();
        RegisteredMaterials.Clear();
        MaterialRegistrations.Clear();
        SuccessfullyProcessedMaterials.Clear();
        ShaderCache.Clear();
        RenderStateDefaultsCache.Clear();
        LastShaderEvidence.Clear();
        AnalysedShaderPairs.Clear();
        CurrentEvidenceSnapshot = null;

        // Version 0 with a last-completed value of -1 guarantees the next run does not return
        // early.
        MaterialRegistrationVersion = 0;
        MaterialCollectionStopwatchTicks = 0L;
        LastCompletedRegistrationVersion = -1;
        HasUnresolvedRegisteredMaterials = true;
    }

    /// <summary>
    /// Makes the next run revisit everything while keeping registrations, snapshots and the shader
    /// cache.
    /// </summary>
    public static void ResetProcessedMaterials()
    {
        SuccessfullyProcessedMaterials.Clear();
        AnalysedShaderPairs.Clear();
        LastCompletedRegistrationVersion = -1;
        HasUnresolvedRegisteredMaterials = true;
    }

    /// <summary>
    /// Logs the scored candidate list for every registered target name whatever the collision flags
    /// say; the cache is not updated.
    /// </summary>
    public static void DiagnoseRegisteredShaderCollisions()
    {
        HashSet<string> targetShaderNames = CollectRegisteredTargetShaderNames();
        ShaderEvidenceSnapshot snapshot = BuildEvidenceSnapshot(targetShaderNames);

        foreach (string shaderName in targetShaderNames)
        {
            ResolveShaderByEvidence(shaderName, snapshot, forceDiagnosticLog: true);
        }
    }

    /// <summary>
    /// Registers the shared materials of every renderer, inactive children included, plus the
    /// single material of each InstanceRenderer. Shared materials are used, so later changes to
    /// them show on every object that uses them.
    /// </summary>
    static void CollectMaterialsFromPrefab(GameObject gameObject)
    {
        if (gameObject == null)
            return;

        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);

        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];

                if (renderer == null)
                    continue;

                Material[] materials = renderer.sharedMaterials;

                if (materials == null)
                    continue;

                for (int j = 0; j < materials.Length; j++)
                {
                    RegisterMaterial(materials[j]);
                }
            }
        }

        InstanceRenderer[] instanceRenderers =
            gameObject.GetComponentsInChildren<InstanceRenderer>(true);

        if (instanceRenderers != null)
        {
            for (int i = 0; i < instanceRenderers.Length; i++)
            {
                InstanceRenderer instanceRenderer = instanceRenderers[i];

                if (instanceRenderer == null)
                    continue;

                RegisterMaterial(instanceRenderer.m_material);
            }
        }
    }

    /// <summary>
    /// Enables instancing and makes sure a registration exists even for materials already seen.
    /// Only new materials are added to the lists and can bump the version.
    /// </summary>
    static void RegisterMaterial(Material material)
    {
        if (material == null)
            return;

        material.enableInstancing = true;

        bool newMaterial = RegisteredMaterials.Add(material);
        // Called before the newness check, so a seen material that has since moved onto a
        // placeholder shader gets a registration, though it is not added to the repair list.
        bool dummyMaterial = TryGetOrCreateMaterialRegistration(
            material,
            out _);

        if (!newMaterial)
            return;


        materialsInPrefabs.Add(material);
        if (dummyMaterial)
            RepairCandidateMaterials.Add(material);

        // With optimisation on, a new material that is not on a placeholder cannot change repair
        // work, so the version stays and a completed run stays valid.
        if (!optimizeRepairCandidateTracking || dummyMaterial)
        {
            MaterialRegistrationVersion++;
            LastCompletedRegistrationVersion = -1;
        }
    }

    /// <summary>
    /// Returns an existing registration, or creates one only when the material's current shader is
    /// a placeholder; the snapshot is taken at that moment, so it holds the placeholder's values.
    /// Other materials return false and nothing is stored.
    /// </summary>
    static bool TryGetOrCreateMaterialRegistration(
        Material material,
        out MaterialRegistration registration)
    {
        registration = null;

        if (material == null)
            return false;

        if (MaterialRegistrations.TryGetValue(material, out registration) &&
            registration != null &&
            !string.IsNullOrEmpty(registration.OriginalDummyShaderName))
        {
            return true;
        }

        Shader currentShader = material.shader;

        if (currentShader == null || !IsDummyShader(currentShader.name))
            return false;

        registration = new MaterialRegistration
        {
            OriginalDummyShaderName = currentShader.name,
            OriginalSnapshot = CaptureMaterial(material)
        };

        MaterialRegistrations[material] = registration;
        return true;
    }

    /// <summary>
    /// Any name beginning with Brivovel/ counts, except the exact name Brivovel/ScrollingTex.
    /// Comparison is case-sensitive.
    /// </summary>
    static bool IsDummyShader(string shaderName)
    {
        if (string.IsNullOrEmpty(shaderName))
            return false;

        if (string.Equals(
                shaderName,
                "Brivovel/ScrollingTex",
                StringComparison.Ordinal))
        {
            return false;
        }

        return shaderName.StartsWith(
            "Brivovel/",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds an ordered, duplicate-free list of target names from a placeholder name by dropping
    /// the Brivovel/ prefix and matching fragments case-insensitively. Earlier candidates win in
    /// TryResolveTargetShader, and the Custom/ form of the suffix always comes last. Example:
    /// Brivovel/Particles/Standard Surface2 yields Particles/Standard Surface, Particles/Standard
    /// Surface2 and Custom/Particles/Standard Surface2.
    /// </summary>
    static List<string> GetTargetShaderCandidates(string oldShaderName)
    {
        List<string> candidates = new List<string>();

        if (string.IsNullOrEmpty(oldShaderName))
            return candidates;

        string suffix = oldShaderName;

        if (suffix.StartsWith("Brivovel/", StringComparison.Ordinal))
            suffix = suffix.Substring("Brivovel/".Length);

        // Used for the family-specific forms; the Custom/ form keeps the inner Particles/ prefix.
        string suffixWithoutInnerParticlesPrefix =
            RemovePrefix(suffix, "Particles/");

        // A Tess Bumped name also contains Bumped, so both blocks run, and AddCandidate drops the
        // repeated family-prefixed suffix.
        if (ContainsOrdinalIgnoreCase(suffix, "Tess Bumped"))
        {
            // The spaced and unspaced spellings of the family prefix are both tried, spaced first.
            AddCandidate(candidates, "Lux Lit Particles/ Tess Bumped");
            AddCandidate(candidates, "Lux Lit Particles/Tess Bumped");
            AddCandidate(candidates, "Lux Lit Particles/" + suffixWithoutInnerParticlesPrefix);
        }

        if (ContainsOrdinalIgnoreCase(suffix, "Bumped"))
        {
            AddCandidate(candidates, "Lux Lit Particles/ Bumped");
            AddCandidate(candidates, "Lux Lit Particles/Bumped");
            AddCandidate(candidates, "Lux Lit Particles/" + suffixWithoutInnerParticlesPrefix);
        }

        if (ContainsOrdinalIgnoreCase(suffix, "Standard Surface"))
        {
            AddCandidate(candidates, "Particles/Standard Surface");
            AddCandidate(candidates, "Particles/Standard Surface2");

            string surfaceSuffix = suffixWithoutInnerParticlesPrefix;

            // Surface names move toward the unnumbered variant: Standard Surface2 becomes Standard
            // Surface, which then duplicates the earlier candidate.
            if (ContainsOrdinalIgnoreCase(surfaceSuffix, "Standard Surface2"))
            {
                surfaceSuffix = ReplaceOrdinalIgnoreCase(
                    surfaceSuffix,
                    "Standard Surface2",
                    "Standard Surface");
            }

            AddCandidate(candidates, "Particles/" + surfaceSuffix);
        }

        if (ContainsOrdinalIgnoreCase(suffix, "Standard Unlit"))
        {
            AddCandidate(candidates, "Particles/Standard Unlit2");
            AddCandidate(candidates, "Particles/Standard Unlit");

            string unlitSuffix = suffixWithoutInnerParticlesPrefix;

            // Unlit names move toward the numbered variant: Brivovel/Standard Unlit gives
            // Particles/Standard Unlit2, Particles/Standard Unlit and Custom/Standard Unlit,
            // because the rewritten form repeats the first entry.
            if (!ContainsOrdinalIgnoreCase(unlitSuffix, "Standard Unlit2"))
            {
                unlitSuffix = ReplaceOrdinalIgnoreCase(
                    unlitSuffix,
                    "Standard Unlit",
                    "Standard Unlit2");
            }

            AddCandidate(candidates, "Particles/" + unlitSuffix);
        }

        AddCandidate(candidates, "Custom/" + suffix);

        return candidates;
    }

    /// <summary>
    /// Trims the name and skips blank or already-present names; Contains is a linear,
    /// case-sensitive scan over the short list.
    /// </summary>
    static void AddCandidate(List<string> candidates, string shaderName)
    {
        if (string.IsNullOrWhiteSpace(shaderName))
            return;

        string normalized = shaderName.Trim();

        if (!candidates.Contains(normalized))
            candidates.Add(normalized);
    }

    /// <summary>
    /// Walks the candidates in order and returns the first whose looked-up shader passes
    /// IsUsableTargetShader; each lookup may start evidence scans on a cache miss.
    /// </summary>
    static bool TryResolveTargetShader(
        string oldShaderName,
        out Shader targetShader,
        out string selectedTargetName)
    {
        targetShader = null;
        selectedTargetName = null;

        List<string> candidates =
            GetTargetShaderCandidates(oldShaderName);

        for (int i = 0; i < candidates.Count; i++)
        {
            string candidate = candidates[i];
            Shader shader = GetShaderByName(candidate);

            if (!IsUsableTargetShader(shader, candidate))
                continue;

            targetShader = shader;
            selectedTargetName = candidate;
            return true;
        }

        // Logged only with debug on during a run that asked for warnings.
        if (debug && ReportMissingShaderWarnings)
        {
            ModLog.WarningOnce(
                "shader-target-missing:" + oldShaderName,
                "[BrivovelShaderReplacement] No target shader for dummy '" +
                oldShaderName + "'. Checked: " +
                string.Join(", ", candidates));
        }

        return false;
    }

    /// <summary>
    /// Rejects null, a name that is not exactly the requested one, unsupported shaders and shaders
    /// reporting no passes; the last two are logged once per name when debug is on.
    /// </summary>
    static bool IsUsableTargetShader(Shader shader, string expectedName)
    {
        if (shader == null)
            return false;

        if (!string.Equals(shader.name, expectedName, StringComparison.Ordinal))
        {
            return false;
        }

        if (!SafeGetIsSupported(shader))
        {
            if (debug)
            {
                ModLog.WarningOnce(
                    "shader-unsupported:" + expectedName,
                    "[BrivovelShaderReplacement] Rejected unsupported shader '" + expectedName + "', instanceID=" + SafeGetInstanceId(shader));
            }

            return false;
        }

        if (SafeGetPassCount(shader) <= 0)
        {
            if (debug)
            {
                ModLog.WarningOnce(
                    "shader-zero-pass:" + expectedName,
                    "[BrivovelShaderReplacement] Rejected zero-pass shader '" + expectedName + "', instanceID=" + SafeGetInstanceId(shader));
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Union of candidate names over all registrations, used as the set of names worth scanning
    /// for.
    /// </summary>
    static HashSet<string> CollectRegisteredTargetShaderNames()
    {
        HashSet<string> shaderNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (KeyValuePair<Material, MaterialRegistration> item in MaterialRegistrations)
        {
            MaterialRegistration registration = item.Value;

            if (registration == null || string.IsNullOrEmpty(registration.OriginalDummyShaderName))
                continue;

            List<string> candidates = GetTargetShaderCandidates(registration.OriginalDummyShaderName);

            for (int i = 0; i < candidates.Count; i++)
                shaderNames.Add(candidates[i]);
        }

        return shaderNames;
    }

    /// <summary>
    /// Collects every loaded shader instance that carries one of the target names, with counts of
    /// how often each is used. Registered materials are left out of both counts so repaired
    /// materials do not vote for the shader they were just given.
    /// </summary>
    static ShaderEvidenceSnapshot BuildEvidenceSnapshot(HashSet<string> targetNames)
    {
        ShaderEvidenceSnapshot snapshot = new ShaderEvidenceSnapshot();

        if (targetNames == null || targetNames.Count == 0)
            return snapshot;

        // Includes assets outside any scene; each matching material adds one material reference.
        Material[] loadedMaterials = Resources.FindObjectsOfTypeAll<Material>();

        if (loadedMaterials != null)
        {
            for (int i = 0; i < loadedMaterials.Length; i++)
            {
                Material material = loadedMaterials[i];

                if (material == null || RegisteredMaterials.Contains(material) || material.shader == null)
                    continue;

                Shader shader = material.shader;
                string shaderName = shader.name;

                if (string.IsNullOrEmpty(shaderName) || !targetNames.Contains(shaderName))
                    continue;

                ShaderEvidence evidence = snapshot.GetOrCreate(shaderName, shader);

                if (evidence != null)
                    evidence.MaterialReferenceCount++;
            }
        }

        Renderer[] renderers = Resources.FindObjectsOfTypeAll<Renderer>();

        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];

                // Only renderers in a valid, loaded scene count as live, so prefab assets and
                // unloaded scenes are skipped.
                if (renderer == null || renderer.gameObject == null || !renderer.gameObject.scene.IsValid() || !renderer.gameObject.scene.isLoaded)
                    continue;

                Material[] materials = renderer.sharedMaterials;

                if (materials == null)
                    continue;

                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];

                    if (material == null || RegisteredMaterials.Contains(material) || material.shader == null)
                        continue;

                    Shader shader = material.shader;
                    string shaderName = shader.name;

                    if (string.IsNullOrEmpty(shaderName) || !targetNames.Contains(shaderName))
                        continue;

                    ShaderEvidence evidence = snapshot.GetOrCreate(shaderName, shader);

                    if (evidence != null)
                        evidence.LiveRendererReferenceCount++;
                }
            }
        }

        // Shaders that nothing references still become candidates with zero counts, ranked only by
        // their support, pass and property metadata.
        Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();

        if (loadedShaders != null)
        {
            for (int i = 0; i < loadedShaders.Length; i++)
            {
                Shader shader = loadedShaders[i];

                if (shader == null || string.IsNullOrEmpty(shader.name))
                    continue;

                if (!targetNames.Contains(shader.name))
                    continue;

                snapshot.GetOrCreate(shader.name, shader);
            }
        }

        // Shader.Find's result counts only if its name matches exactly, and it adds just the
        // lowest tiebreak point to the score.
        foreach (string targetName in targetNames)
        {
            Shader resolvedShader = null;

            try
            {
                resolvedShader = Shader.Find(targetName);
            }
            catch (Exception exception)
            {
                if (debug)
                {
                    ModLog.Warning(
                        "[BrivovelShaderReplacement] Shader.Find failed for '" +
                        targetName + "': " + exception.Message);
                }
            }

            if (resolvedShader == null || !string.Equals(resolvedShader.name, targetName, StringComparison.Ordinal))
                continue;

            ShaderEvidence evidence =
                snapshot.GetOrCreate(targetName, resolvedShader);

            if (evidence != null)
                evidence.ReturnedByShaderFind = true;
        }

        return snapshot;
    }

    /// <summary>
    /// Picks one shader instance among those sharing a name. An override wins outright. Otherwise
    /// unsupported and passless candidates are dropped, and if any remaining candidate is used by
    /// an external material or renderer, unused ones are excluded before taking the highest score.
    /// </summary>
    static Shader ResolveShaderByEvidence(
        string shaderName,
        ShaderEvidenceSnapshot snapshot,
        bool forceDiagnosticLog)
    {
        if (string.IsNullOrWhiteSpace(shaderName))
            return null;

        string trimmedName = shaderName.Trim();

        if (TrustedShaderOverrides.TryGetValue(trimmedName, out Shader trustedShader) && trustedShader != null)
            return trustedShader;

        // No entry means no loaded shader carried the name when the snapshot was built.
        if (snapshot == null || !snapshot.ByName.TryGetValue(trimmedName, out Dictionary<Shader, ShaderEvidence> candidateMap))
        {
            if (debug && ReportMissingShaderWarnings)
            {
                ModLog.WarningOnce(
                    "shader-candidates-missing:" + trimmedName,
                    "[BrivovelShaderReplacement] No loaded shader candidates for '" +
                    trimmedName + "'.");
            }

            return null;
        }

        bool useOnlyRuntimeEvidence = false;

        // This first pass only decides the mode, stopping at the first usable candidate with usage
        // evidence.
        foreach (ShaderEvidence evidence in candidateMap.Values)
        {
            if (evidence == null ||
                evidence.Shader == null ||
                !evidence.IsSupported ||
                evidence.PassCount <= 0)
            {
                continue;
            }

            if (evidence.HasRuntimeEvidence)
            {
                useOnlyRuntimeEvidence = true;
                break;
            }
        }

        ShaderEvidence selected = null;

        foreach (ShaderEvidence evidence in candidateMap.Values)
        {
            if (evidence == null ||
                evidence.Shader == null ||
                !evidence.IsSupported ||
                evidence.PassCount <= 0)
            {
                continue;
            }

            if (useOnlyRuntimeEvidence && !evidence.HasRuntimeEvidence)
                continue;

            // Strict greater-than keeps the earlier-enumerated candidate on ties.
            if (selected == null || evidence.Score > selected.Score)
                selected = evidence;
        }

        // The sorted list also holds rejected candidates, so the stored and logged lists show
        // everything that was considered.
        List<ShaderEvidence> sortedCandidates =
            new List<ShaderEvidence>(candidateMap.Values);

        // Sorts by score, highest first, with null entries last.
        sortedCandidates.Sort(
            delegate (ShaderEvidence left, ShaderEvidence right)
            {
                if (ReferenceEquals(left, right))
                    return 0;

                if (left == null)
                    return 1;

                if (right == null)
                    return -1;

                return right.Score.CompareTo(left.Score);
            });

        LastShaderEvidence[trimmedName] = sortedCandidates;

        // More than one distinct instance under the same name.
        bool collisionDetected = sortedCandidates.Count > 1;

        // forceDiagnosticLog lets DiagnoseRegisteredShaderCollisions log names with a single
        // candidate too.
        if (forceDiagnosticLog || (debugShaderCollisions && collisionDetected))
        {
            ModLog.Warning(
                "[BrivovelShaderReplacement] Shader candidates for '" + trimmedName + "': " +
                "count=" + sortedCandidates.Count + ", " +
                "runtimeEvidenceMode=" + useOnlyRuntimeEvidence + ", " +
                "selected=" + (selected != null ? SafeGetInstanceId(selected.Shader).ToString() : "<none>"));

            for (int i = 0; i < sortedCandidates.Count; i++)
            {
                ShaderEvidence evidence = sortedCandidates[i];

                if (evidence == null)
                    continue;

                bool isSelected = selected != null && ReferenceEquals(evidence.Shader, selected.Shader);

                ModLog.Warning(
                    "[BrivovelShaderReplacement]   " +
                    (isSelected ? "[SELECTED] " : string.Empty) +
                    "instanceID=" + SafeGetInstanceId(evidence.Shader) + ", " +
                    "supported=" + evidence.IsSupported + ", " +
                    "passes=" + evidence.PassCount + ", " +
                    "properties=" + evidence.PropertyCount + ", " +
                    "externalMaterialRefs=" + evidence.MaterialReferenceCount + ", " +
                    "externalLiveRendererRefs=" + evidence.LiveRendererReferenceCount + ", " +
                    "Shader.Find=" + evidence.ReturnedByShaderFind + ", " +
                    "score=" + evidence.Score);
            }
        }

        return selected != null ? selected.Shader : null;
    }

    /// <summary>
    /// Swaps the shader and rebuilds the material's state from the placeholder snapshot. Order
    /// matters: the shader is set first so property checks see the target's properties, protected
    /// state is reset to target defaults, compatible properties are copied back, and the cutout
    /// repair runs last so its cutoff and queue win. Any exception is logged with the names
    /// involved and reported as failure.
    /// </summary>
    static bool TryApplyTargetShader(
        Material material,
        MaterialRegistration registration,
        Shader targetShader,
        string selectedTargetName,
        out bool cutoutRepaired)
    {
        cutoutRepaired = false;

        if (material == null ||
            registration == null ||
            targetShader == null)
        {
            return false;
        }

        Shader currentShader = material.shader;

        string currentShaderName =
            currentShader != null ? currentShader.name : "<null>";

        // Without a stored snapshot the current state is captured, which for a material already
        // moved off its placeholder holds the current shader's values.
        MaterialSnapshot snapshot =
            registration.OriginalSnapshot ??
            CaptureMaterial(material);

        if (debugShaderDifferences)
        {
            AnalyseShaderDifferences(
                material,
                snapshot,
                targetShader,
                registration.OriginalDummyShaderName,
                selectedTargetName);
        }

        try
        {
            material.shader = targetShader;
            ResetProtectedRenderStateToShaderDefaults(material, targetShader);
            RestoreCompatibleProperties(material, snapshot);

            // -1 makes the material use the target shader's own render queue.
            material.renderQueue = -1;

            if (snapshot != null)
            {
                // Restored from the snapshot so the lightmapping settings match those of the
                // placeholder material.
                material.globalIlluminationFlags =
                    snapshot.GlobalIlluminationFlags;

                material.doubleSidedGI =
                    snapshot.DoubleSidedGI;
            }

            material.enableInstancing = true;
            cutoutRepaired = RepairStrictCutoutState(material, snapshot, targetShader);

            return true;
        }
        catch (Exception exception)
        {
            ModLog.Error(
                "[BrivovelShaderReplacement] Failed replacing shader on material '" +
                material.name + "'. dummy='" +
                registration.OriginalDummyShaderName + "', current='" +
                currentShaderName + "', target='" +
                targetShader.name + "'. " +
                exception);

            return false;
        }
    }

    /// <summary>
    /// Writes the target's default for each protected float the material has, sets every protected
    /// keyword on or off to match the target's default, then clears any custom render queue.
    /// Defaults are cached per shader instance.
    /// </summary>
    static void ResetProtectedRenderStateToShaderDefaults(
        Material material,
        Shader targetShader)
    {
        if (material == null || targetShader == null)
            return;

        RenderStateDefaults defaults;

        if (!RenderStateDefaultsCache.TryGetValue(targetShader, out defaults) ||
            defaults == null)
        {
            defaults = CaptureRenderStateDefaults(targetShader);
            RenderStateDefaultsCache[targetShader] = defaults;
        }

        foreach (KeyValuePair<string, float> propertyDefault in defaults.FloatProperties)
        {
            // HasProperty is checked on the material, which now uses the target shader, so
            // defaults are written only for properties it declares.
            if (material.HasProperty(propertyDefault.Key))
                material.SetFloat(propertyDefault.Key, propertyDefault.Value);
        }

        // Every protected keyword is set explicitly, so keywords left over from the placeholder
        // material are turned off unless the target enables them by default.
        for (int i = 0; i < ProtectedSurfaceKeywords.Length; i++)
        {
            string keyword = ProtectedSurfaceKeywords[i];

            if (defaults.EnabledSurfaceKeywords.Contains(keyword))
                material.EnableKeyword(keyword);
            else
                material.DisableKeyword(keyword);
        }

        material.renderQueue = -1;
    }

    /// <summary>
    /// Reads defaults from a temporary material built on the shader. If creating or reading it
    /// throws, whatever was gathered so far, possibly nothing, is returned and cached. The
    /// temporary material is destroyed in finally.
    /// </summary>
    static RenderStateDefaults CaptureRenderStateDefaults(Shader shader)
    {
        RenderStateDefaults defaults = new RenderStateDefaults();

        if (shader == null)
            return defaults;

        Material temporaryMaterial = null;

        try
        {
            temporaryMaterial = new Material(shader);

            foreach (string propertyName in ProtectedRenderStateProperties)
            {
                if (temporaryMaterial.HasProperty(propertyName))
                    defaults.FloatProperties[propertyName] = temporaryMaterial.GetFloat(propertyName);
            }

            for (int i = 0; i < ProtectedSurfaceKeywords.Length; i++)
            {
                string keyword = ProtectedSurfaceKeywords[i];

                if (temporaryMaterial.IsKeywordEnabled(keyword))
                    defaults.EnabledSurfaceKeywords.Add(keyword);
            }
        }
        catch (Exception exception)
        {
            if (debug)
            {
                ModLog.WarningOnce(
                    "shader-render-defaults:" + shader.name,
                    "[BrivovelShaderReplacement] Could not capture target render-state defaults for '" +
                    shader.name + "': " + exception.Message);
            }
        }
        finally
        {
            if (temporaryMaterial != null)
                UnityEngine.Object.Destroy(temporaryMaterial);
        }

        return defaults;
    }

    /// <summary>
    /// Matches on the exact name, so any instance named Custom/Grass or Custom/Vegetation
    /// qualifies.
    /// </summary>
    static bool IsStrictCutoutTarget(Shader shader)
    {
        return shader != null && StrictCutoutShaderNames.Contains(shader.name);
    }

    /// <summary>
    /// For strict cutout targets, restores a non-zero cutoff and clears a custom render queue,
    /// returning whether anything changed. The original cutoff is used when above the epsilon,
    /// otherwise fallbackCutoff, both clamped to 0..1. Example: original 0 and current 0.2 give 0.5
    /// with the default fallback; original 1.3 gives 1.
    /// </summary>
    static bool RepairStrictCutoutState(
        Material material,
        MaterialSnapshot originalSnapshot,
        Shader targetShader)
    {
        if (material == null || targetShader == null || !IsStrictCutoutTarget(targetShader))
            return false;

        bool repaired = false;

        if (material.HasProperty("_Cutoff"))
        {
            float currentCutoff = material.GetFloat("_Cutoff");
            float originalCutoff = GetSnapshotFloat(
                originalSnapshot,
                "_Cutoff",
                float.NaN);

            float restoredCutoff;

            if (!float.IsNaN(originalCutoff) && originalCutoff > MeaningfulFloatEpsilon)
            {
                restoredCutoff = Mathf.Clamp01(originalCutoff);
            }
            else
            {
                restoredCutoff = Mathf.Clamp01(fallbackCutoff);
            }

            // Skipped when the restored value is effectively zero, so a fallback of 0 turns the
            // repair off, or when it is already within epsilon of the current value.
            if (restoredCutoff > MeaningfulFloatEpsilon && Mathf.Abs(currentCutoff - restoredCutoff) > MeaningfulFloatEpsilon)
            {
                material.SetFloat("_Cutoff", restoredCutoff);
                repaired = true;
            }
        }

        // A custom queue counts as a repair on its own, even when the cutoff was fine.
        if (material.renderQueue != -1)
        {
            material.renderQueue = -1;
            repaired = true;
        }

        return repaired;
    }

    /// <summary>
    /// Records the material's name, queue, GI settings and keywords, plus every float, range,
    /// colour, vector and texture property its current shader declares. A property that throws is
    /// skipped by itself, so a snapshot may be partial.
    /// </summary>
    static MaterialSnapshot CaptureMaterial(Material material)
    {
        MaterialSnapshot snapshot = new MaterialSnapshot();

        if (material == null)
            return snapshot;

        Shader shader = material.shader;

        snapshot.MaterialName = material.name;
        snapshot.ShaderName = shader != null ? shader.name : string.Empty;

        snapshot.RenderQueue = material.renderQueue;
        // True when the material's queue differs from its shader's default queue.
        snapshot.HadCustomRenderQueue =
            shader != null &&
            material.renderQueue != shader.renderQueue;

        snapshot.GlobalIlluminationFlags =
            material.globalIlluminationFlags;

        snapshot.DoubleSidedGI = material.doubleSidedGI;

        try
        {
            // Cloned so later keyword changes on the material do not alter the snapshot; a throw
            // leaves an empty array.
            string[] originalKeywords = material.shaderKeywords;

            snapshot.DiagnosticOriginalKeywords =
                originalKeywords != null
                    ? (string[])originalKeywords.Clone()
                    : new string[0];
        }
        catch
        {
            snapshot.DiagnosticOriginalKeywords = new string[0];
        }

        if (shader == null)
            return snapshot;

        int propertyCount = SafeGetPropertyCount(shader);


        for (int i = 0; i < propertyCount; i++)
        {
            string propertyName;
            ShaderPropertyType propertyType;

            try
            {
                propertyName = shader.GetPropertyName(i);
                propertyType = shader.GetPropertyType(i);
            }
            catch (Exception exception)
            {
                if (debug)
                {
                    ModLog.Warning(
                        "[BrivovelShaderReplacement] Could not read shader property metadata from '" +
                        shader.name + "': " + exception.Message);
                }

                continue;
            }

            // Properties the shader declares but the material does not report are skipped.
            if (string.IsNullOrEmpty(propertyName) || !material.HasProperty(propertyName))
                continue;

            PropertySnapshot property = new PropertySnapshot
            {
                Name = propertyName,
                Type = propertyType
            };

            try
            {
                switch (propertyType)
                {
                    case ShaderPropertyType.Texture:
                        property.TextureValue =
                            material.GetTexture(propertyName);

                        property.TextureScale =
                            material.GetTextureScale(propertyName);

                        property.TextureOffset =
                            material.GetTextureOffset(propertyName);

                        break;

                    case ShaderPropertyType.Color:
                        property.ColorValue =
                            material.GetColor(propertyName);

                        break;

                    case ShaderPropertyType.Vector:
                        property.VectorValue =
                            material.GetVector(propertyName);

                        break;

                    case ShaderPropertyType.Range:
                    case ShaderPropertyType.Float:
                        property.FloatValue =
                            material.GetFloat(propertyName);

                        break;

                    default:
                        // Other property types are not stored.
                        continue;
                }

                snapshot.Properties[propertyName] = property;
            }
            catch (Exception exception)
            {
                if (debug)
                {
                    ModLog.Warning(
                        "[BrivovelShaderReplacement] Could not capture property '" +
                        propertyName + "' from material '" +
                        material.name + "': " + exception.Message);
                }
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Copies snapshot values onto the material for every non-protected property that the new
    /// shader declares with a compatible type, returning how many were written. A property that
    /// fails is logged under debug and skipped.
    /// </summary>
    static int RestoreCompatibleProperties(
        Material material,
        MaterialSnapshot snapshot)
    {
        if (material == null ||
            material.shader == null ||
            snapshot == null)
        {
            return 0;
        }

        // Read from material.shader, so this must run after the shader swap.
        Dictionary<string, ShaderPropertyType> targetProperties =
            GetShaderPropertyTypes(material.shader);

        int restoredCount = 0;

        foreach (KeyValuePair<string, PropertySnapshot> item in snapshot.Properties)
        {
            string propertyName = item.Key;
            PropertySnapshot sourceProperty = item.Value;

            // Keep the target shader's own cutoff value and authored render settings.
            if (ProtectedRenderStateProperties.Contains(propertyName))
                continue;

            if (!targetProperties.TryGetValue(
                    propertyName,
                    out ShaderPropertyType targetType))
            {
                continue;
            }

            if (!ArePropertyTypesCompatible(
                    sourceProperty.Type,
                    targetType))
            {
                continue;
            }

            // Checked again on the material itself before writing.
            if (!material.HasProperty(propertyName))
                continue;

            try
            {
                switch (targetType)
                {
                    case ShaderPropertyType.Texture:
                        material.SetTexture(
                            propertyName,
                            sourceProperty.TextureValue);

                        material.SetTextureScale(
                            propertyName,
                            sourceProperty.TextureScale);

                        material.SetTextureOffset(
                            propertyName,
                            sourceProperty.TextureOffset);

                        break;

                    case ShaderPropertyType.Color:
                        material.SetColor(
                            propertyName,
                            sourceProperty.ColorValue);

                        break;

                    case ShaderPropertyType.Vector:
                        material.SetVector(
                            propertyName,
                            sourceProperty.VectorValue);

                        break;

                    case ShaderPropertyType.Range:
                    case ShaderPropertyType.Float:
                        material.SetFloat(
                            propertyName,
                            sourceProperty.FloatValue);

                        break;

                    default:
                        continue;
                }

                restoredCount++;
            }
            catch (Exception exception)
            {
                if (debug)
                {
                    ModLog.Warning(
                        "[BrivovelShaderReplacement] Could not restore property '" +
                        propertyName + "' on material '" +
                        material.name + "': " + exception.Message);
                }
            }
        }

        return restoredCount;
    }

    /// <summary>
    /// Maps each of a shader's property names to its type; on duplicate names the later index wins,
    /// and unreadable entries are skipped.
    /// </summary>
    static Dictionary<string, ShaderPropertyType>
        GetShaderPropertyTypes(Shader shader)
    {
        Dictionary<string, ShaderPropertyType> result =
            new Dictionary<string, ShaderPropertyType>(StringComparer.Ordinal);

        if (shader == null)
            return result;

        int propertyCount = SafeGetPropertyCount(shader);

        for (int i = 0; i < propertyCount; i++)
        {
            try
            {
                string propertyName = shader.GetPropertyName(i);
                ShaderPropertyType propertyType = shader.GetPropertyType(i);

                if (!string.IsNullOrEmpty(propertyName))
                    result[propertyName] = propertyType;
            }
            catch
            {
                // Ignore broken shader property metadata.
            }
        }

        return result;
    }

    /// <summary>
    /// Float and Range are interchangeable because both are read and written through GetFloat and
    /// SetFloat; any other pairing must match exactly, so a Color never goes into a Vector.
    /// </summary>
    static bool ArePropertyTypesCompatible(
        ShaderPropertyType sourceType,
        ShaderPropertyType targetType)
    {
        if (sourceType == targetType)
            return true;

        bool sourceIsScalar =
            sourceType == ShaderPropertyType.Float ||
            sourceType == ShaderPropertyType.Range;

        bool targetIsScalar =
            targetType == ShaderPropertyType.Float ||
            targetType == ShaderPropertyType.Range;

        return sourceIsScalar && targetIsScalar;
    }

    /// <summary>
    /// Returns the stored scalar only for Float or Range entries; a missing snapshot, a missing
    /// name or another type gives the fallback, which RepairStrictCutoutState passes as NaN.
    /// </summary>
    static float GetSnapshotFloat(
        MaterialSnapshot snapshot,
        string propertyName,
        float fallback)
    {
        if (snapshot == null ||
            string.IsNullOrEmpty(propertyName) ||
            !snapshot.Properties.TryGetValue(
                propertyName,
                out PropertySnapshot property))
        {
            return fallback;
        }

        if (property.Type != ShaderPropertyType.Float &&
            property.Type != ShaderPropertyType.Range)
        {
            return fallback;
        }

        return property.FloatValue;
    }

    /// <summary>
    /// Logs once per placeholder/target pair how the snapshot's properties map onto the target:
    /// missing ones that held a meaningful value, type mismatches and target-only ones. All three
    /// share one log budget, so a pair with many missing properties may log no target-only lines.
    /// </summary>
    static void AnalyseShaderDifferences(
        Material material,
        MaterialSnapshot sourceSnapshot,
        Shader targetShader,
        string oldShaderName,
        string targetShaderName)
    {
        if (sourceSnapshot == null || targetShader == null)
            return;

        string pairKey =
            oldShaderName + " -> " + targetShaderName;

        // Add returns false for a pair already analysed, so each pair is examined once until the
        // set is cleared.
        if (!AnalysedShaderPairs.Add(pairKey))
            return;

        Dictionary<string, ShaderPropertyType> targetProperties =
            GetShaderPropertyTypes(targetShader);

        int compatibleCount = 0;
        int missingMeaningfulCount = 0;
        int typeMismatchCount = 0;
        int targetOnlyCount = 0;
        int logs = 0;

        foreach (KeyValuePair<string, PropertySnapshot> item in sourceSnapshot.Properties)
        {
            string propertyName = item.Key;
            PropertySnapshot sourceProperty = item.Value;

            if (!targetProperties.TryGetValue(
                    propertyName,
                    out ShaderPropertyType targetType))
            {
                if (!IsMeaningfulValue(sourceProperty))
                    continue;

                missingMeaningfulCount++;

                if (CanLogAnotherDifference(ref logs))
                {
                    ModLog.Warning(
                        "[BrivovelShaderReplacement] Target '" +
                        targetShaderName +
                        "' is missing source property '" +
                        propertyName + "' (" +
                        sourceProperty.Type +
                        ") from material '" +
                        material.name + "', value=" +
                        FormatPropertyValue(sourceProperty));
                }

                continue;
            }

            if (!ArePropertyTypesCompatible(
                    sourceProperty.Type,
                    targetType))
            {
                typeMismatchCount++;

                if (CanLogAnotherDifference(ref logs))
                {
                    ModLog.Warning(
                        "[BrivovelShaderReplacement] Property type mismatch for '" +
                        pairKey + "', property='" +
                        propertyName + "', dummy=" +
                        sourceProperty.Type +
                        ", target=" +
                        targetType);
                }

                continue;
            }

            compatibleCount++;
        }

        // Target-only properties are always counted but logged only with
        // debugTargetOnlyProperties.
        foreach (string targetPropertyName in targetProperties.Keys)
        {
            if (sourceSnapshot.Properties.ContainsKey(targetPropertyName))
                continue;

            targetOnlyCount++;

            if (debugTargetOnlyProperties &&
                CanLogAnotherDifference(ref logs))
            {
                ModLog.Debug(
                    "Shader",
                    "Target-only property for '" + pairKey + "': '" + targetPropertyName + "'."
                );
            }
        }

        ModLog.Debug(
            "Shader",
            "Shader analysis '" + pairKey + "': dummyProperties=" + sourceSnapshot.Properties.Count + ", targetProperties=" + targetProperties.Count + ", compatible=" + compatibleCount + ", meaningfulMissing=" + missingMeaningfulCount + ", typeMismatch=" + typeMismatchCount + ", targetOnly=" + targetOnlyCount
        );
    }

    /// <summary>
    /// A property is worth warning about when it holds a texture, a float beyond the epsilon, any
    /// colour channel beyond it, or a vector whose squared length exceeds 1e-8, that is a length
    /// beyond 0.0001.
    /// </summary>
    static bool IsMeaningfulValue(PropertySnapshot property)
    {
        if (property == null)
            return false;

        switch (property.Type)
        {
            case ShaderPropertyType.Texture:
                return property.TextureValue != null;

            case ShaderPropertyType.Float:
            case ShaderPropertyType.Range:
                return Mathf.Abs(property.FloatValue) > MeaningfulFloatEpsilon;

            case ShaderPropertyType.Color:

                return
                    Mathf.Abs(property.ColorValue.r) > MeaningfulFloatEpsilon ||
                    Mathf.Abs(property.ColorValue.g) > MeaningfulFloatEpsilon ||
                    Mathf.Abs(property.ColorValue.b) > MeaningfulFloatEpsilon ||
                    Mathf.Abs(property.ColorValue.a) > MeaningfulFloatEpsilon;

            case ShaderPropertyType.Vector:
                return property.VectorValue.sqrMagnitude > 0.00000001f;

            default:
                return false;
        }
    }

    static string FormatPropertyValue(PropertySnapshot property)
    {
        if (property == null)
            return "null";

        switch (property.Type)
        {
            case ShaderPropertyType.Texture:
                return
                    property.TextureValue != null
                        ? property.TextureValue.name
                        : "null";

            case ShaderPropertyType.Float:
            case ShaderPropertyType.Range:
                // At most four decimals: 0.123456 prints as 0.1235.
                return
                    property.FloatValue.ToString("0.####");

            case ShaderPropertyType.Color:
                return property.ColorValue.ToString();

            case ShaderPropertyType.Vector:
                return property.VectorValue.ToString();

            default:
                return "unsupported";
        }
    }

    /// <summary>
    /// Increments the shared counter and allows the log while under the cap; with the default cap
    /// of 20, the twenty-first request is refused.
    /// </summary>
    static bool CanLogAnotherDifference(ref int currentCount)
    {
        if (maxDifferenceLogsPerShaderPair <= 0 ||
            currentCount >= maxDifferenceLogsPerShaderPair)
        {
            return false;
        }

        currentCount++;
        return true;
    }


    /// <summary>
    /// A linear reference scan keeps duplicate instances out, while two distinct shaders with the
    /// same name can both be listed.
    /// </summary>
    static void AddPublicShaderReference(Shader shader)
    {
        if (shader == null)
            return;

        for (int i = 0; i < shaders.Count; i++)
        {
            if (ReferenceEquals(shaders[i], shader))
                return;
        }

        shaders.Add(shader);
    }

    /// <summary>
    /// Wraps the engine call so a failing shader reports zero properties instead of throwing.
    /// </summary>
    static int SafeGetPropertyCount(Shader shader)
    {
        if (shader == null)
            return 0;

        try
        {
            return shader.GetPropertyCount();
        }
        catch (Exception exception)
        {
            if (debug)
            {
                ModLog.Warning(
                    "[BrivovelShaderReplacement] GetPropertyCount failed for '" +
                    shader.name + "': " + exception.Message);
            }

            return 0;
        }
    }

    /// <summary>
    /// A failure reads as zero passes, which makes the shader unusable as a target.
    /// </summary>
    static int SafeGetPassCount(Shader shader)
    {
        if (shader == null)
            return 0;

        try
        {
            return shader.passCount;
        }
        catch (Exception exception)
        {
            if (debug)
            {
                ModLog.Warning(
                    "[BrivovelShaderReplacement] passCount failed for '" +
                    shader.name + "': " + exception.Message);
            }

            return 0;
        }
    }

    /// <summary>
    /// A failure reads as unsupported, which also rejects the shader.
    /// </summary>
    static bool SafeGetIsSupported(Shader shader)
    {
        if (shader == null)
            return false;

        try
        {
            return shader.isSupported;
        }
        catch (Exception exception)
        {
            if (debug)
            {
                ModLog.Warning(
                    "[BrivovelShaderReplacement] isSupported failed for '" +
                    shader.name + "': " + exception.Message);
            }

            return false;
        }
    }

    /// <summary>
    /// Returns 0 for null or unreadable objects so log lines never throw.
    /// </summary>
    static int SafeGetInstanceId(UnityEngine.Object unityObject)
    {
        if (unityObject == null)
            return 0;

        try
        {
            return unityObject.GetInstanceID();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Any exception, or no network instance yet, counts as not dedicated, so repairs go ahead.
    /// </summary>
    static bool IsDedicatedServer()
    {
        try
        {
            return ZNet.instance != null && ZNet.instance.IsDedicated();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix removal; null or empty input is returned unchanged.
    /// </summary>
    static string RemovePrefix(string value, string prefix)
    {
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(prefix))
        {
            return value;
        }

        return value.StartsWith(prefix, StringComparison.Ordinal)
            ? value.Substring(prefix.Length)
            : value;
    }

    /// <summary>
    /// False for null or empty input instead of throwing.
    /// </summary>
    static bool ContainsOrdinalIgnoreCase(string value, string fragment)
    {
        return !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(fragment) && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Replaces only the first case-insensitive match: replacing Unlit in "Unlit Unlit" gives the
    /// new value followed by " Unlit".
    /// </summary>
    static string ReplaceOrdinalIgnoreCase(string source, string oldValue, string newValue)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue))
        {
            return source;
        }

        int index = source.IndexOf(
            oldValue,
            StringComparison.OrdinalIgnoreCase);

        if (index < 0)
            return source;

        return source.Substring(0, index) + newValue + source.Substring(index + oldValue.Length);
    }

    /// <summary>
    /// Ties a material to the placeholder shader it was first seen on and to its property values at
    /// that moment.
    /// </summary>
    sealed class MaterialRegistration
    {
        public string OriginalDummyShaderName;
        public MaterialSnapshot OriginalSnapshot;
    }

    /// <summary>
    /// Material state captured before a shader swap; properties are keyed by name with ordinal
    /// comparison.
    /// </summary>
    sealed class MaterialSnapshot
    {
        public string MaterialName;
        public string ShaderName;
        public int RenderQueue;
        public bool HadCustomRenderQueue;
        public MaterialGlobalIlluminationFlags GlobalIlluminationFlags;
        public bool DoubleSidedGI;
        public string[] DiagnosticOriginalKeywords;

        public readonly Dictionary<string, PropertySnapshot>
            Properties = new Dictionary<string, PropertySnapshot>(StringComparer.Ordinal);
    }

    /// <summary>
    /// One property's value; only the fields that match Type are filled.
    /// </summary>
    sealed class PropertySnapshot
    {
        public string Name;
        public ShaderPropertyType Type;

        public Texture TextureValue;
        public Vector2 TextureScale;
        public Vector2 TextureOffset;

        public float FloatValue;
        public Color ColorValue;
        public Vector4 VectorValue;
    }

    /// <summary>
    /// Target shader defaults for protected floats and the keywords its default material enables.
    /// </summary>
    sealed class RenderStateDefaults
    {
        public readonly Dictionary<string, float> FloatProperties =
            new Dictionary<string, float>(StringComparer.Ordinal);

        public readonly HashSet<string> EnabledSurfaceKeywords =
            new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// One shader instance's usage counts and metadata, read when it is first seen in a snapshot.
    /// </summary>
    sealed class ShaderEvidence
    {
        public Shader Shader;
        public int MaterialReferenceCount;
        public int LiveRendererReferenceCount;
        public bool ReturnedByShaderFind;
        public bool IsSupported;
        public int PassCount;
        public int PropertyCount;

        /// <summary>
        /// True when an external material or live renderer uses this instance; Shader.Find alone
        /// does not count.
        /// </summary>
        public bool HasRuntimeEvidence
        {
            get
            {
                return
                    MaterialReferenceCount > 0 ||
                    LiveRendererReferenceCount > 0;
            }
        }

        /// <summary>
        /// Weights rank live renderer use first, then material use, property count, passes and
        /// Shader.Find. Example: 2 live uses, 3 material uses, 40 properties, 2 passes and a Find
        /// hit give 2,000,000,000 + 3,000,000 + 4,000 + 20 + 1 = 2,003,004,021. A shader with
        /// 10,000 properties would equal one material use.
        /// </summary>
        public long Score
        {
            get
            {
                long score = 0;

                // The long multiplier makes the product 64-bit, so large counts do not overflow
                // int.
                score += LiveRendererReferenceCount * 1000000000L;
                score += MaterialReferenceCount * 1000000L;
                score += PropertyCount * 100L;
                score += PassCount * 10L;

                if (ReturnedByShaderFind)
                    score += 1L;

                return score;
            }
        }
    }

    /// <summary>
    /// Groups evidence first by shader name, then by shader identity, so several instances sharing
    /// a name stay separate.
    /// </summary>
    sealed class ShaderEvidenceSnapshot
    {
        public readonly Dictionary<string, Dictionary<Shader, ShaderEvidence>>
            ByName = new Dictionary<string, Dictionary<Shader, ShaderEvidence>>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the existing entry or creates one, reading support, pass and property metadata
        /// once; a null shader or empty name gives null, which callers check.
        /// </summary>
        public ShaderEvidence GetOrCreate(
            string shaderName,
            Shader shader)
        {
            if (shader == null || string.IsNullOrEmpty(shaderName))
                return null;

            if (!ByName.TryGetValue(shaderName, out Dictionary<Shader, ShaderEvidence> map))
            {
                map = new Dictionary<Shader, ShaderEvidence>(ShaderReferenceComparer.Instance);
                ByName.Add(shaderName, map);
            }

            if (!map.TryGetValue(shader, out ShaderEvidence evidence))
            {
                evidence = new ShaderEvidence
                {
                    Shader = shader,
                    IsSupported =
                        SafeGetIsSupported(shader),
                    PassCount =
                        SafeGetPassCount(shader),
                    PropertyCount =
                        SafeGetPropertyCount(shader)
                };

                map.Add(shader, evidence);
            }

            return evidence;
        }
    }

    /// <summary>
    /// Compares by managed identity and hashes with RuntimeHelpers, bypassing the engine object's
    /// own equality, so a destroyed material stays a distinct, stable key.
    /// </summary>
    sealed class MaterialReferenceComparer : IEqualityComparer<Material>
    {
        public static readonly MaterialReferenceComparer Instance =
            new MaterialReferenceComparer();

        public bool Equals(Material x, Material y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(Material obj)
        {
            return obj == null
                ? 0
                : RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// The same identity rules for shader keys in the defaults cache and the evidence maps.
    /// </summary>
    sealed class ShaderReferenceComparer : IEqualityComparer<Shader>
    {
        public static readonly ShaderReferenceComparer Instance =
            new ShaderReferenceComparer();

        public bool Equals(Shader x, Shader y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(Shader obj)
        {
            return obj == null
                ? 0
                : RuntimeHelpers.GetHashCode(obj);
        }
    }
}
