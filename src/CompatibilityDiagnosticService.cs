/*
 * Builds a snapshot of runtime state when full diagnostics are on. It lists BAO presence, counts
 * from the asset and runtime registries, the crafting stations resolved by TableMapper, and how
 * two legacy prefab IDs resolve through the alias table. The lines go to CompatibilitySummary.txt
 * through DiagnosticsWriter, which adds its own header.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    internal static class CompatibilityDiagnosticService
    {
        internal static void WriteRuntimeSummary()
        {
            // Returning early skips building the list and looking up stations when diagnostics are
            // off; DiagnosticsWriter checks the same flag again.
            if (!ConstructionConfig.FullDiagnosticsEnabled) return;

            List<string> lines = new List<string>
            {
                "BAO=" + BaoCompatibilityService.Describe(),
                "LoadedBuildPieces=" + AssetRegistry.BuildPieces.Count,
                "RegisteredBuildPieces=" + AssetRegistry.RegisteredBuildPieces.Count,
                "LoadedOtherPrefabs=" + AssetRegistry.Other.Count,
                "RuntimePrefabIndex=" + RuntimeRegistry.Prefabs.Count,
                "Station.workbench=" + Describe(TableMapper.workbench),
                "Station.heavyWorkbench=" + Describe(TableMapper.heavyWorkbench),
                "Station.forge=" + Describe(TableMapper.forge),
                "Station.blackforge=" + Describe(TableMapper.blackforge),
                "Station.stoneCutter=" + Describe(TableMapper.stoneCutter),
                "Alias.BellMetal_bal=" + PrefabIdCompatibilityService.GetCanonicalId("BellMetal_bal"),
                "Alias.BlueBasalt_bal=" + PrefabIdCompatibilityService.GetCanonicalId("BlueBasalt_bal")
            };
            DiagnosticsWriter.WriteList("CompatibilitySummary.txt", lines);
        }

        /// <summary>
        /// An unresolved station prints as &lt;missing&gt;, so the report still lists every station
        /// key.
        /// </summary>
        private static string Describe(CraftingStation station)
        {
            return station != null ? station.name : "<missing>";
        }
    }
}
