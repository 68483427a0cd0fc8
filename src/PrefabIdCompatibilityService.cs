/*
 * Resolves prefab IDs. One ordinal table rewrites legacy IDs to current ones, and a second gives
 * an ID to use when a mod item is unavailable. EnumerateCandidates combines both into an ordered
 * list of IDs to try, with no duplicates and Wood at the end.
 */
using System;
using System.Collections.Generic;

namespace ZalraRio
{
    // Aliases map older prefab IDs to their current names and provide standalone material
    // fallbacks when a requested prefab is unavailable.
    internal static class PrefabIdCompatibilityService
    {
        /// <summary>
        /// Lookups are ordinal and case-sensitive; GetCanonicalId trims IDs before looking them up.
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalIds = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "BellMetal_bal", "Brass_bal" },
            { "BellMetalScrap_bal", "BrassScrap_bal" },
            { "BellMetalChain_bal", "BrassChain_bal" },
            { "BlueBasalt_bal", "WhiteMarble_bal" }
        };

        /// <summary>
        /// Keyed by canonical ID, so legacy names reach these entries only after alias resolution
        /// in GetStandaloneFallback.
        /// </summary>
        private static readonly Dictionary<string, string> StandaloneFallbacks = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Material approximations.
            { "Brass_bal", "Bronze" },
            { "BrassScrap_bal", "CopperScrap" },
            { "BrassChain_bal", "Chain" },
            { "WhiteMarble_bal", "Grausten" },
            { "DarksteelNails_bal", "IronNails" },
            { "WoodNails_bal", "Wood" },
            { "HardWood_bal", "FineWood" },
            { "Clay_bal", "Stone" },
            { "ClayBrick_bal", "Stone" },
            { "Gabro_bal", "Stone" },
            { "StrawThread_bal", "LinenThread" },
            { "Straw_bal", "Wood" },
            { "Moss_bal", "Dandelion" },
            { "Cheese_bal", "CookedMeat" }
        };

        internal static string GetCanonicalId(string id)
        {
            // Null, empty or whitespace input is returned unchanged, without trimming; any other
            // input comes back trimmed even when no alias matches.
            if (string.IsNullOrWhiteSpace(id)) return id;
            id = id.Trim();
            string canonical;
            return CanonicalIds.TryGetValue(id, out canonical) ? canonical : id;
        }

        internal static string GetStandaloneFallback(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            // Example: BellMetal_bal resolves to Brass_bal, which maps to Bronze.
            string canonical = GetCanonicalId(id);
            string fallback;
            return StandaloneFallbacks.TryGetValue(canonical, out fallback) ? fallback : null;
        }

        /// <summary>
        /// Lazy iterator whose emitted set drops repeats. For BellMetal_bal with no explicit
        /// fallback, it yields Brass_bal, BellMetal_bal, Bronze, then Wood. For Wood, it yields
        /// Wood only once.
        /// </summary>
        internal static IEnumerable<string> EnumerateCandidates(string requestedId, string explicitFallback)
        {
            HashSet<string> emitted = new HashSet<string>(StringComparer.Ordinal);

            string canonical = GetCanonicalId(requestedId);
            if (!string.IsNullOrWhiteSpace(canonical) && emitted.Add(canonical)) yield return canonical;

            if (!string.IsNullOrWhiteSpace(requestedId))
            {
                string original = requestedId.Trim();
                if (emitted.Add(original)) yield return original;
            }

            if (!string.IsNullOrWhiteSpace(explicitFallback))
            {
                // The explicit fallback is tried in canonical form and then as given, after both
                // forms of the requested ID.
                string explicitId = GetCanonicalId(explicitFallback);
                if (emitted.Add(explicitId)) yield return explicitId;

                string originalExplicit = explicitFallback.Trim();
                if (emitted.Add(originalExplicit)) yield return originalExplicit;
            }

            // The standalone fallback is derived from the requested ID only, never from the
            // explicit fallback.
            string standalone = GetStandaloneFallback(canonical);
            if (!string.IsNullOrWhiteSpace(standalone) && emitted.Add(standalone)) yield return standalone;

            // Wood is the last resort and appears at most once.
            if (emitted.Add("Wood")) yield return "Wood";
        }
    }
}
