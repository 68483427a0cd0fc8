using System.Collections.Generic;
using UnityEngine;

namespace ZalraRio
{
    /// <summary>
    /// The crafting stations the build pieces are bound to, found by exact prefab name. The heavy
    /// workbench belongs to the overhaul add-on; without it, pieces that ask for it use the
    /// workbench (standalone mode).
    /// </summary>
    internal static class TableMapper
    {
        internal static CraftingStation workbench;
        internal static CraftingStation heavyWorkbench;
        internal static CraftingStation forge;
        internal static CraftingStation blackforge;
        internal static CraftingStation stoneCutter;
        internal static CraftingStation cauldron;

        /// <summary>
        /// A station not found in the list keeps what it had.
        /// </summary>
        internal static void setupTables(List<GameObject> prefabs)
        {
            if (prefabs == null) return;
            workbench = FindStation(prefabs, "piece_workbench") ?? workbench;
            forge = FindStation(prefabs, "forge") ?? forge;
            blackforge = FindStation(prefabs, "blackforge") ?? blackforge;
            stoneCutter = FindStation(prefabs, "piece_stonecutter") ?? stoneCutter;
            cauldron = FindStation(prefabs, "piece_cauldron") ?? cauldron;
            heavyWorkbench = FindStation(prefabs, "piece_heavy_workbench_bal") ?? (heavyWorkbench != null ? heavyWorkbench : workbench);
        }

        /// <summary>
        /// Reads the stations from the pieces of the Hammer's PieceTable in this ObjectDB.
        /// </summary>
        internal static void InitializeFromObjectDb(ObjectDB db)
        {
            PieceTable table = BuildPieceTableService.GetPieceTable(db != null ? db.GetItemPrefab("Hammer") : null);
            if (table != null) setupTables(table.m_pieces);
        }

        internal static void Reset()
        {
            workbench = heavyWorkbench = forge = blackforge = stoneCutter = cauldron = null;
        }

        /// <summary>
        /// Returns null rather than a destroyed station, so the callers' ?? keeps the old one.
        /// </summary>
        private static CraftingStation FindStation(List<GameObject> prefabs, string name)
        {
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null || prefab.name != name) continue;
                CraftingStation station = prefab.GetComponent<CraftingStation>();
                if (station != null) return station;
            }
            return null;
        }
    }
}
