/*
 * Rewrites the crafting station, build category and material list of a fixed set of build-piece
 * prefabs. SetupBuildPieces rebuilds the prefab lookup caches and the station tables, then walks
 * the configured piece names. For each prefab it finds, EditBuildPiece copies the current
 * requirements into a shared buffer, applies the recipe for that name through ResetResources and
 * AddResources, and writes the buffer back to Piece.m_resources. Every material name goes through
 * createReq, which tries the canonical id, then the raw id, then compatibility candidates, backed
 * by per-run caches of found and missing ItemDrops. The buffer and its owner field are shared
 * instance state, so one piece must be started and committed before the next one begins.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRio
{
    /// <summary>
    /// Holds per-run caches and one reusable requirement buffer, so a single instance edits pieces
    /// one at a time. Calling AddResources or ResetResources with a second piece while a first is
    /// still pending restarts the buffer from the second piece's serialized recipe and throws away
    /// the first piece's pending entries.
    /// </summary>
    public class BuildPieceBuilder
    {
        /// <summary>
        /// Lookup over the full prefab list passed to SetupBuildPieces. FindPrefab consults it
        /// after ContentResolver whenever it searches _allPrefabs. It is rebuilt at the start of
        /// every setup run, so it reflects the latest list.
        /// </summary>
        readonly PrefabLookupCache _allPrefabCache = new PrefabLookupCache();
        /// <summary>
        /// Lookup over the build-piece prefabs. In this class it is read only by the name loop in
        /// SetupBuildPieces, which uses it to locate each prefab listed in piecesNames.
        /// </summary>
        readonly PrefabLookupCache _buildPrefabCache = new PrefabLookupCache();
        /// <summary>
        /// Positive cache from trimmed item id to ItemDrop, using ordinal, case-sensitive keys. An
        /// entry whose Unity object has since been destroyed compares equal to null and is evicted
        /// the next time it is looked up.
        /// </summary>
        readonly Dictionary<string, ItemDrop> _itemDropCache = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        /// <summary>
        /// Negative cache of ids that had no prefab or whose prefab had no ItemDrop. Such ids
        /// return null without a new search until SetupBuildPieces clears the set, so items
        /// registered later are picked up on the next run.
        /// </summary>
        readonly HashSet<string> _missingItemDrops = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of the form "requested-&gt;fallback" that createReq has already logged. Many pieces
        /// share the same material, and this set lets each substitution be reported once per setup
        /// run instead of once per piece.
        /// </summary>
        readonly HashSet<string> _loggedRequirementFallbacks = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Working copy of the requirements for the piece being edited. It is reused across pieces
        /// and copied out by CommitResources, so it has to be emptied between pieces. The initial
        /// capacity of 8 covers the longest recipes below without growing.
        /// </summary>
        readonly List<Piece.Requirement> _resourceBuffer = new List<Piece.Requirement>(8);
        /// <summary>
        /// Names of the prefabs to edit, taken from BuildPieceList when the builder is constructed.
        /// The setup loop visits them in array order.
        /// </summary>
        readonly string[] piecesNames = BuildPieceList.buildPieces;
        /// <summary>
        /// Piece that currently owns _resourceBuffer. The buffer helpers compare against it by
        /// reference and restart the buffer when a different piece arrives. It is null after a
        /// commit.
        /// </summary>
        Piece _resourceBufferPiece;
        /// <summary>
        /// False while the buffer still holds the piece's serialized recipe. The first successful
        /// AddResources, or any ResetResources, sets it to true and clears that snapshot.
        /// </summary>
        bool _resourceOverrideStarted;
        /// <summary>
        /// Set by SetupBuildPieces and null before that. While it is null, FindPrefab returns null
        /// for default lookups, so item resolution finds nothing.
        /// </summary>
        List<GameObject> _allPrefabs;
        /// <summary>
        /// Prefabs whose names are matched against piecesNames. It is the same list object as
        /// _allPrefabs when the caller passes no separate list.
        /// </summary>
        List<GameObject> _ownedBuildPrefabs;

        /// <summary>
        /// Entry point for one configuration pass, and it can be run again. The caches, the
        /// missing-item set and the logged-fallback set are reset first, so a second call resolves
        /// items from scratch. A null allPrefabs returns at once and leaves every field and cache
        /// from the previous run untouched.
        /// </summary>
        public void SetupBuildPieces(List<GameObject> allPrefabs, List<GameObject> ownedBuildPrefabs = null)
        {
            if (allPrefabs == null) return;

            _allPrefabs = allPrefabs;
            // With no owned list, pieces are searched among all prefabs, so both lookup caches are
            // built from the same list.
            _ownedBuildPrefabs = ownedBuildPrefabs ?? allPrefabs;
            // The caches are rebuilt before any lookup in this run, because both FindPrefab and
            // the piece loop read them.
            _allPrefabCache.Rebuild(_allPrefabs);
            _buildPrefabCache.Rebuild(_ownedBuildPrefabs);
            // Clearing these three lets a rerun find items that were missing last time and report
            // fallbacks again.
            _itemDropCache.Clear();
            _missingItemDrops.Clear();
            _loggedRequirementFallbacks.Clear();
            // setupTables is given the full prefab list before any piece is edited, because
            // EditBuildPiece reads TableMapper's station fields for every piece it changes.
            TableMapper.setupTables(_allPrefabs);

            int configured = 0;
            int failed = 0;

            // Names that are not in the owned list are skipped without a log entry and count as
            // neither configured nor failed.
            foreach (string name in piecesNames)
            {
                GameObject pieceObj = _buildPrefabCache.Find(name, _ownedBuildPrefabs);
                if (pieceObj == null) continue;

                // Each piece is isolated, so an exception in one recipe is logged with the prefab
                // name and the loop moves on. A prefab with no Piece component makes
                // EditBuildPiece return early without throwing, so it still counts as configured.
                try
                {
                    EditBuildPiece(pieceObj);
                    configured++;
                }
                catch (Exception ex)
                {
                    // A throw inside the switch skips CommitResources, so that piece's m_resources
                    // stays as it was, although its station or category may already have been
                    // changed. The buffer is restarted by BeginResources for the next piece.
                    failed++;
                    ModLog.Error("Build-piece setup failed for '" + name + "': " + ex);
                }
                finally
                {
                    // Runs for every prefab that was found, whether its edit succeeded, threw or
                    // returned early. When the prefab has no Piece, Apply receives null.
                    PieceMetadataCompat.Apply(pieceObj.GetComponent<Piece>(), pieceObj.name);
                }
            }

            ModLog.Info("Build-piece configuration finished: configured=" + configured + ", failed=" + failed + ".");
            // The audit and the diagnostics cover the whole owned list, not just the names in
            // piecesNames, and run after every edit has been committed.
            PieceMetadataCompat.Audit(_ownedBuildPrefabs);
            WriteRequirementDiagnostics(_ownedBuildPrefabs);
        }

        /// <summary>
        /// Writes one row per prefab that has a Piece, in the form "name =&gt; [Wood:2, Tar:1]",
        /// sorted ordinally, to BuildPiece_Requirements.txt through DiagnosticsWriter. It does
        /// nothing unless full diagnostics are enabled or the list is null.
        /// </summary>
        static void WriteRequirementDiagnostics(IEnumerable<GameObject> buildPrefabs)
        {
            if (!ConstructionConfig.FullDiagnosticsEnabled || buildPrefabs == null) return;
            List<string> rows = new List<string>();

            foreach (GameObject prefab in buildPrefabs)
            {
                if (prefab == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                // A new set is made for each piece, so duplicates are flagged within one recipe
                // only. For example, resources Stone:3 then Stone:2 print as "Stone:3, Stone:2
                // [DUPLICATE ITEM]".
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                string text = string.Empty;
                if (piece.m_resources != null)
                {
                    for (int i = 0; i < piece.m_resources.Length; i++)
                    {
                        Piece.Requirement req = piece.m_resources[i];
                        if (req == null) continue;
                        // A requirement with no item prints as "<missing>". Two such entries in
                        // one piece are also flagged as duplicates of each other, because they
                        // share that name.
                        string name = req.m_resItem != null ? req.m_resItem.name : "<missing>";
                        if (text.Length > 0) text += ", ";
                        text += name + ":" + req.m_amount;
                        if (!seen.Add(name)) text += " [DUPLICATE ITEM]";
                    }
                }
                // A piece with a null or empty resource array still gets a row, shown with empty
                // brackets.
                rows.Add(prefab.name + " => [" + text + "]");
            }

            // The ordinal sort keeps the file order stable between runs whatever order the prefab
            // list has. Names starting with an uppercase letter sort before lowercase ones.
            rows.Sort(StringComparer.Ordinal);
            DiagnosticsWriter.WriteList("BuildPiece_Requirements.txt", rows);
        }

        /// <summary>
        /// Applies the hard-coded recipe for one prefab, chosen by exact, case-sensitive prefab
        /// name. The order is fixed: BeginResources takes a snapshot of the serialized
        /// requirements, the case body overrides them, and CommitResources writes the buffer back
        /// as a new array.
        /// </summary>
        void EditBuildPiece(GameObject gameObject)
        {
            if (gameObject == null) return;

            Piece piece = gameObject.GetComponent<Piece>();

            if (piece == null)
            {
                ModLog.Error("Build prefab has no Piece component: " + gameObject.name);
                return;
            }

            // The snapshot comes first for two reasons. Cases that add nothing keep the serialized
            // recipe, and AddResources and ResetResources find this piece already owning the
            // buffer.
            BeginResources(piece);
            // Default station for every name. It covers the default branch and cases with no
            // SetStation of their own, such as stone_1x1_enforced_bal, woodwall_curved_bal and
            // wood_roof_45_lukarna_bal. A SetStation inside a case overwrites it.
            SetStation(piece, TableMapper.stoneCutter);

            // Cases follow two patterns. With ResetResources, a recipe whose items all fail to
            // resolve ends up empty. Without it, the first AddResources that resolves still
            // replaces the snapshot, but if none resolve the serialized recipe stays. Example: a
            // prefab serialized as Wood:10 that adds Wood 4 ends as Wood:4 either way, while an
            // item that cannot be resolved leaves [] with the reset and Wood:10 without it.
            switch (gameObject.name)
            {
                // Both spiral stair directions share one recipe of four Wood at the heavy
                // workbench, replacing whatever the prefab carried.
                case "wood_spiralstair_bal":
                case "wood_spiralstair_right_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The inner-corner ashwood roofs cost one Blackwood and one Grausten, half the
                // Blackwood of the straight ashwood roof group that follows.
                case "ashwood_roof_icorner_left45_bal":
                case "ashwood_roof_icorner_right45_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Blackwood", 1);
                    AddResources(piece, "Grausten", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The straight and outer-corner ashwood roof parts cost 2 Blackwood plus 1
                // Grausten. Because of the reset, they end with no requirements if neither name
                // resolves.
                case "ashwood_roof26_bal":
                case "ashwood_roof45_bal":
                case "ashwood_roof_icorner_45_bal":
                case "ashwood_roof_ocorner_45_bal":
                case "ashwood_roof_top45_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Blackwood", 2);
                    AddResources(piece, "Grausten", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // FineWood pieces scale with size: one for 1x1 parts, three for the frame and the
                // 4m pole, and two for the larger medium group further down.
                case "finewood_beam_bal":
                case "finewood_floor1x1_bal":
                case "finewood_pole_bal":
                case "finewood_wall_1x1_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "finewood_frame_bal":
                case "finewood_pole4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The 64-degree cross wall is a case of its own, but it costs the same two
                // FineWood as the 26 and 45-degree cross walls in the next group.
                case "finewood_wall_cross_64_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "finewood_arch_bottom_bal":
                case "finewood_arch_top_bal":
                case "finewood_beam2_bal":
                case "finewood_beam4_bal":
                case "finewood_beam_26_bal":
                case "finewood_beam_45_bal":
                case "finewood_beam_64_bal":
                case "finewood_floor2x2_bal":
                case "finewood_pole2_bal":
                case "finewood_stair_bal":
                case "finewood_wall_1x2_bal":
                case "finewood_wall_2x1_bal":
                case "finewood_wall_2x2_bal":
                case "finewood_wall_arch_bal":
                case "finewood_wall_cross_26_bal":
                case "finewood_wall_cross_45_bal":
                case "fineood_wall_roof_26_bal":
                case "finewood_wall_roof_26_upsidedown_bal":
                case "finewood_wall_roof_45_bal":
                case "finewood_wall_roof_45_upsidedown_bal":
                case "finewood_wall_roof_64_upsidedown_bal":
                case "finewood_wall_roof_64_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Yggdrasil blocks and pillars take two requirements. The buffer keeps insertion
                // order, so the committed array lists YggdrasilWood before Eitr.
                case "Yggdrasil_wood_block_bal":
                case "Yggdrasil_wood_pillar_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "YggdrasilWood", 5);
                    AddResources(piece, "Eitr", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Bone floors differ only in amount: 10 BoneFragments for the first variant and 20
                // for the second.
                case "BoneFragmentsFloorl1_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "BoneFragments", 10);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "BoneFragmentsFloorl2_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "BoneFragments", 20);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The 64-degree wood beam and the 64-degree roof walls below it all cost two Wood
                // at the heavy workbench.
                case "wood_beam_64_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_wall_roof_64_bal":
                case "wood_wall_roof_upsidedown_64_bal":
                case "wood_wall_cross_64_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The WoodNails_bal entry carries a FineWood alternate. If the nails do not
                // resolve and the compatibility candidates produce FineWood, the second
                // requirement becomes FineWood x1 instead of x4. Any candidate other than the
                // named alternate keeps the amount 4.
                case "wood_ledge_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "WoodNails_bal", 4, "FineWood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // In the large gates, 20 Wood comes with 16 nails or 3 FineWood. The corewood gate
                // swaps to 16 RoundLog with nails falling back to 3 Wood, and the hidden gate is
                // smaller at 8 Wood and 8 nails or 2 FineWood.
                case "wood_gate_large_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 20);
                    AddResources(piece, "WoodNails_bal", 16, "FineWood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "corewood_gate_large_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "RoundLog", 16);
                    AddResources(piece, "WoodNails_bal", 12, "Wood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_hidden_gate_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 8);
                    AddResources(piece, "WoodNails_bal", 8, "FineWood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The two carved wood pieces are filed under Furniture, unlike the building
                // categories used around them. The dark dragon adds one Tar to the raven's five
                // FineWood.
                case "wood_raven_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 5);
                    piece.m_category = Piece.PieceCategory.Furniture;
                    break;
                case "wood_dragon_dark_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 5);
                    AddResources(piece, "Tar", 1);
                    piece.m_category = Piece.PieceCategory.Furniture;
                    break;
                // Built at the forge but filed under the stonecutter category. The requirement
                // order is spring, then copper, then nails or their fallback.
                case "copper_dropgate_large_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "MechanicalSpring", 1);
                    AddResources(piece, "Copper", 10);
                    AddResources(piece, "WoodNails_bal", 16, "FineWood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Same wood and nail base as wood_gate_large_bal, plus 44 IronNails and the forge
                // instead of the heavy workbench.
                case "wood_iron_gate_large_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 20);
                    AddResources(piece, "WoodNails_bal", 16, "FineWood", 3);
                    AddResources(piece, "IronNails", 44);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Sets stoneCutter again, which repeats the default from the top of the method, so
                // the result is the same as leaving the line out.
                case "stone_circle_arch_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 20);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Darkwood trim and roof parts use the ordinary workbench and a one Wood, one Tar
                // recipe. The full walls and roof caps two groups down double the Wood to two.
                case "darkwood_roof64_bal":
                case "darkwood_beam_26_deco_bal":
                case "darkwood_beam_45_deco_bal":
                case "darkwood_beam_64_bal":
                case "darkwood_beam_deco_bal":
                case "darkwood_pole_deco_bal":
                case "darkwood_roof_quarter_45_bal":
                case "darkwood_roof_quarter_26_bal":
                case "darkwood_roof_top_half_45_bal":
                case "darkwood_roof_top_half_bal":
                    SetStation(piece, TableMapper.workbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "Tar", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The one-meter darkwood wall is a case of its own with the same one Wood and one
                // Tar as the trim group above.
                case "darkwoodwall1m_bal":
                    SetStation(piece, TableMapper.workbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "Tar", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "darkwoodwall_bal":
                case "darkwood_roof_top_cap_bal":
                case "darkwood_roof_top_cap2_bal":
                case "darkwood_roof_top_center_bal":
                    SetStation(piece, TableMapper.workbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "Tar", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The large darkwood gate moves to the forge and needs Iron, so it has three
                // requirements: 30 Wood, 8 Iron, 4 Tar.
                case "darkwood_gate_large_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 30);
                    AddResources(piece, "Iron", 8);
                    AddResources(piece, "Tar", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // None of the Grausten cases below call ResetResources. The first Grausten
                // requirement that resolves still replaces the snapshot. If Grausten cannot be
                // resolved at all, the prefab keeps its serialized materials while its station and
                // category still change.
                case "grausten_round_column_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "piece_grausten_roof_45_top_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The 4x6 reinforced wall is the largest Grausten piece here at 24, compared with
                // 9 for the pillar and arch group and 5 for small parts.
                case "piece_grausten_reinforced_wall_4x6_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 24);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "piece_grausten_pillarbase_twisted_reversed_bal":
                case "piece_grausten_pillar4_tip2_bal":
                case "piece_grausten_pillar4_tip3_bal":
                case "piece_grausten_pillar4_tip_bal":
                case "piece_grausten_pillarbase_twisted_bal":
                case "piece_grausten_roof_arch_big_bal":
                case "piece_grausten_roof_beam_small_bal":
                case "piece_grausten_stair_curved_bal":
                case "piece_grausten_twist_arch_bal":
                case "piece_grausten_twisted_pillarbase_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 9);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "piece_grausten_twisted_pillar_small_bal":
                case "piece_grausten_twisted_pillartop_small_bal":
                case "piece_grausten_twisted_pillarbase_small_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "grausten_gate":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 12);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Grausten stair corners and turns cost 8, between the 5 of the small pillars and
                // the 9 of the large group.
                case "grausten_stair_corner_bal":
                case "grausten_stair_corner_left_bal":
                case "grausten_stair_inner_bal":
                case "grausten_stair_outer_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Grausten", 8);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Three requirements at the plain workbench. WoodNails_bal may fall back to one
                // Wood, so the list can end up as BoneFragments:5, Wood:1, LeatherScraps:1.
                case "bone_fence_bal":
                    SetStation(piece, TableMapper.workbench);
                    ResetResources(piece);
                    AddResources(piece, "BoneFragments", 5);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    AddResources(piece, "LeatherScraps", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The 4m wall variants pair 5 Wood with 8 nails. If the nails fall back to
                // FineWood, the amount drops to the alternate's 1.
                case "woodwall4m_bal":
                case "woodwall4m_clean_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 5);
                    AddResources(piece, "WoodNails_bal", 8, "FineWood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "woodwall_clean_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Quarter, half, reverse-half and 1m clean walls all cost a single Wood, while the
                // full clean wall above costs two.
                case "wood_wall_half_reverse_bal":
                case "woodwall_quarter_clean_bal":
                case "woodwall_half_clean_bal":
                case "woodwall1m_clean_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Hearth sizes scale in steps of two Stone: 9 for 1x3, 11 for 2x2 and 13 for 2x3.
                case "Hearth_1x3_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 9);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "Hearth_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 11);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "Hearth_2x3_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 13);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The dverger gate uses the stonecutter. The giant metal gate further down has the
                // same three requirements but uses the forge.
                case "dverger_gate_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 6);
                    AddResources(piece, "Iron", 6);
                    AddResources(piece, "MechanicalSpring", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Stone pieces with a wood part. The ceiling needs 6 Stone and 2 Wood, and the
                // window needs 10 Stone and 1 Wood.
                case "stone_celling_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 6);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_window_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 10);
                    AddResources(piece, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The secret doors each need a MechanicalSpring. The plain one uses 20 Stone and
                // the dvergr one 13 BlackMarble.
                case "stone_secretdoor_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 20);
                    AddResources(piece, "MechanicalSpring", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "dvergr_secretdoor_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 13);
                    AddResources(piece, "MechanicalSpring", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "giant_metal_gate_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 6);
                    AddResources(piece, "Iron", 6);
                    AddResources(piece, "MechanicalSpring", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Gabro_bal carries a Flint alternate at twice its amount, here 1 Gabro_bal or 2
                // Flint, followed by ElderBark as a separate requirement. Because of the reset, a
                // recipe whose lookups all fail ends empty.
                case "gabro_barkwood_pole_bal":
                case "gabro_barkwood_beam_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 1, "Flint", 2);
                    AddResources(piece, "ElderBark", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The longer and angled gabro poles and beams add one Stone to the base pole
                // recipe, giving three requirements in all.
                case "gabro_barkwood_beam2_bal":
                case "gabro_barkwood_pole2_bal":
                case "gabro_barkwood_pole_26_bal":
                case "gabro_barkwood_pole_45_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 1, "Flint", 2);
                    AddResources(piece, "Stone", 1);
                    AddResources(piece, "ElderBark", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Hollow pillars and counters double every amount of the group above: 2 Gabro_bal
                // or 4 Flint, 2 Stone, 2 ElderBark.
                case "gabro_bark_pillar_empty2m_reverse_bal":
                case "gabro_bark_pillar_empty2m_side_bal":
                case "gabro_bark_pillar_empty2m_bal":
                case "gabro_counter1x1_bal":
                case "gabro_counter_corner_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 2, "Flint", 4);
                    AddResources(piece, "Stone", 2);
                    AddResources(piece, "ElderBark", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The 4m arch keeps the 2:1 Flint ratio at 8 Gabro_bal or 16 Flint, plus 4 Stone,
                // and has no ElderBark.
                case "gabro_arch4m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 8, "Flint", 16);
                    AddResources(piece, "Stone", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_floor1x1_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 2, "Flint", 4);
                    AddResources(piece, "Stone", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Gabro windows add Crystal. The 1m and plain 2m windows also take one Iron, and
                // the decorated 2m windows in the next case group take Wood instead.
                case "gabro_window1m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 2, "Flint", 4);
                    AddResources(piece, "Stone", 1);
                    AddResources(piece, "Crystal", 1);
                    AddResources(piece, "Iron", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_window2m_bal":
                case "gabro_window_large2m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 4, "Flint", 8);
                    AddResources(piece, "Stone", 2);
                    AddResources(piece, "Crystal", 1);
                    AddResources(piece, "Iron", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_window_round2m_bal":
                case "gabro_window_triangle2m_bal":
                case "gabro_window_deco2m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 4, "Flint", 8);
                    AddResources(piece, "Stone", 2);
                    AddResources(piece, "Crystal", 1);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The larger glazed pieces scale every part: the 3m window is 6/12 plus 3 Stone, 2
                // Crystal and 3 Wood, and the 4m oriel is 10/20 plus 6 Stone, 3 Crystal and 8
                // Wood.
                case "gabro_window_glass_3m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 6, "Flint", 12);
                    AddResources(piece, "Stone", 3);
                    AddResources(piece, "Crystal", 2);
                    AddResources(piece, "Wood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_oriel4m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 10, "Flint", 20);
                    AddResources(piece, "Stone", 6);
                    AddResources(piece, "Crystal", 3);
                    AddResources(piece, "Wood", 8);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Gabro blocks scale the Gabro_bal/Flint pair with size: this 2x2-scale group
                // takes 4/8, the 4x4 group 8/16 and the 2x4 group 6/12. Each takes Stone at half
                // the Gabro amount.
                case "gabro_clolumnbase_bal":
                case "gabro_columntop_bal":
                case "gabro_wall2x2_bal":
                case "gabro_pole4_bal":
                case "gabro_beam4_bal":
                case "gabro_stair_bal":
                case "gabro_floor2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 4, "Flint", 8);
                    AddResources(piece, "Stone", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_wall4x4_bal":
                case "gabro_floor4x4_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 8, "Flint", 16);
                    AddResources(piece, "Stone", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_column_bal":
                case "gabro_pass_1x3_bal":
                case "gabro_wall2x4_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 6, "Flint", 12);
                    AddResources(piece, "Stone", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The thin 1x1 wall matches gabro_floor1x1_bal at 2/4 and one Stone.
                case "gabro_wall_1x1_thin_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 2, "Flint", 4);
                    AddResources(piece, "Stone", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The 2x1 wall and both floor slopes share 3 Gabro_bal or 6 Flint, with two Stone
                // each.
                case "gabro_wall2x1_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 3, "Flint", 6);
                    AddResources(piece, "Stone", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_floor_slope26_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 3, "Flint", 6);
                    AddResources(piece, "Stone", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "gabro_floor_slope45_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Gabro_bal", 3, "Flint", 6);
                    AddResources(piece, "Stone", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The BlackMarble amounts in this run of cases go from 2 for beams, poles and
                // slopes up to 20 for the gate and the 4m platform.
                case "blackmarble_columnbase_bal":
                case "blackmarble_columntop_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // A wood window built at the forge because of its IronNails, though it is filed
                // under BuildingWorkbench.
                case "wood_windowiron_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "IronNails", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "blackmarble_beam_bal":
                case "blackmarble_pole_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_gate_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 20);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Both spiked copper gate halves share one forge recipe of 20 Copper.
                case "spiked_copper_gate_left_bal":
                case "spiked_copper_gate_right_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Copper", 20);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_floor4m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 12);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Besides the recipe, this case points the piece's Fireplace fuel at Wisp. The
                // fuel change goes straight to the component and does not depend on the buffer.
                case "blackmarble_lantern_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 12);
                    AddResources(piece, "Crystal", 4);
                    AddResources(piece, "Wisp", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    // If no prefab named Wisp is found, FindItem substitutes the Wood prefab as
                    // fuel and logs a one-time warning.
                    setFireplaceFuelItem(piece, "Wisp");
                    break;
                case "blackmarble_roof27_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_stone_ladder_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_stair_inner_bal":
                case "blackmarble_stair_outer_bal":
                case "blackmarble_2x2x1_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_long_stair_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 16);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_Wall_Window_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_platform4m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 20);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_stair_corner_bal":
                case "blackmarble_stair_corner_left_bal":
                case "blackmarble_head_big01_bal":
                case "blackmarble_head_big02_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 8);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_creep_slope_inverted_2x2x1_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_slope1x2_inverted_bal":
                case "blackmarble_slope1x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The reinforced blocks pair BlackMarble with metal: the 1x1 adds one CopperScrap,
                // and the 2x2 adds two Copper to eight BlackMarble.
                case "blackmarble_1x1_enforced_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 2);
                    AddResources(piece, "CopperScrap", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "blackmarble_2x2_enforced_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 8);
                    AddResources(piece, "Copper", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Copper-marble pieces cost one BlackMarble and one Bronze. The metal bar below
                // swaps Bronze for two Copper.
                case "coppermarble_1x1_enforced_bal":
                case "coppermarble_head1_bal":
                case "coppermarble_head2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 1);
                    AddResources(piece, "Bronze", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "metalbar_1x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "BlackMarble", 1);
                    AddResources(piece, "Copper", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // There is no SetStation here, so this piece keeps the stoneCutter default set
                // before the switch.
                case "stone_1x1_enforced_bal":
                    ResetResources(piece);
                    AddResources(piece, "Stone", 3);
                    AddResources(piece, "CopperScrap", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The 64-degree log costs two RoundLog at the heavy workbench, compared with two
                // Wood for wood_beam_64_bal.
                case "wood_log_64_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "RoundLog", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Crystal and obsidian tiles and walls each take three of their material at the
                // stonecutter.
                case "crystal_tile_floor_2x2_bal":
                case "crystal_wall_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Crystal", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "obsidian_tile_floor_2x2_bal":
                case "obsidian_wall_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Obsidian", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // There is no SetStation here either, so the piece stays on the stonecutter while
                // its category is BuildingWorkbench. WoodNails_bal has no alternate, so if it and
                // its compatibility candidates all fail to resolve, the recipe is three Wood only.
                case "woodwall_curved_bal":
                    ResetResources(piece);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    AddResources(piece, "Wood", 3);
                    AddResources(piece, "WoodNails_bal", 7);
                    break;
                // No station is set, so the stonecutter default stays. Without WoodNails_bal the
                // recipe is 3 Wood plus 1 FineWood; with it, 3 Wood, 16 WoodNails_bal and 3
                // Straw_bal.
                case "wood_roof_45_lukarna_bal":
                    ResetResources(piece);
                    AddResources(piece, "Wood", 3);
                    // itemExists looks for any prefab under the canonical or raw name and does not
                    // require an ItemDrop. This branch can therefore choose the nails recipe while
                    // createReq still drops a nail requirement whose prefab has no ItemDrop.
                    if (!itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "FineWood", 1);
                    }
                    else
                    {
                        AddResources(piece, "WoodNails_bal", 16);
                        AddResources(piece, "Straw_bal", 3);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Emberwood pillars keep a 2:1 RoundLog to Flint ratio: 2 and 1 for the 2m pillar,
                // doubled to 4 and 2 for the 4m pillar.
                case "emberwood_pillar2_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "RoundLog", 2);
                    AddResources(piece, "Flint", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "emberwood_pillar4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "RoundLog", 4);
                    AddResources(piece, "Flint", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The Coal requirement and the Coal fuel are separate. The requirement goes
                // through createReq, and the fuel goes through FindItem, which falls back to Wood.
                case "piece_braziercolumn_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 8);
                    AddResources(piece, "Iron", 2);
                    AddResources(piece, "Coal", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    setFireplaceFuelItem(piece, "Coal");
                    break;
                case "plate_gate_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "FineWood", 4);
                    AddResources(piece, "Iron", 2);
                    AddResources(piece, "BlackMetal", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "wood_floor2x2_curved_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    AddResources(piece, "Wood", 3);
                    break;
                // With HardWood_bal the recipe is 1 Wood, 1 HardWood_bal, 1 Tar and 1 FineWood.
                // Without it, the hardwood is replaced by an extra Wood and an extra FineWood,
                // giving 2 Wood, 1 Tar and 2 FineWood.
                case "tiledwood_floor_2x2_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    if (itemExists("HardWood_bal"))
                    {
                        AddResources(piece, "Wood", 1);
                        AddResources(piece, "HardWood_bal", 1);
                        AddResources(piece, "Tar", 1);
                        AddResources(piece, "FineWood", 1);
                    }
                    else
                    {
                        AddResources(piece, "Wood", 2);
                        AddResources(piece, "Tar", 1);
                        AddResources(piece, "FineWood", 2);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // No reset. The nails may fall back to one RoundLog, and if every lookup fails the
                // serialized recipe stays.
                case "wood_arch_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "WoodNails_bal", 4, "RoundLog", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The plain fence uses the ordinary workbench, where 12 nails can fall back to one
                // FineWood.
                case "wood_fence_bal":
                    SetStation(piece, TableMapper.workbench);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "WoodNails_bal", 12, "FineWood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Two alternate pairs in one recipe. StrawThread_bal can become one RoundLog, so
                // the result always has three requirements when each lookup resolves somewhere.
                case "woven_fence_bal":
                    SetStation(piece, TableMapper.workbench);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "WoodNails_bal", 12, "FineWood", 1);
                    AddResources(piece, "StrawThread_bal", 1, "RoundLog", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The 4x4 floor costs 10 Wood and 16 nails. A FineWood fallback costs 4 instead of
                // 16.
                case "wood_floor4x4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 10);
                    AddResources(piece, "WoodNails_bal", 16, "FineWood", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_plot_1m_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_plot_3m_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The plot gate's nails fall back to BronzeNails at 2, instead of the FineWood or
                // Wood alternates used elsewhere.
                case "wood_plot_gate_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "WoodNails_bal", 4, "BronzeNails", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "rune_floor_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 8);
                    AddResources(piece, "Crystal", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Plain stone floors and stairs scale by area or length: 12 for the 4m floor, 3
                // for triangles and 16 for the long stair.
                case "stone_floor4m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 12);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_floor_trianlge_1x2m_bal":
                case "stone_floor_trianlge_1x2m_reverse_bal":
                case "stone_floor_triangle_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_long_stair_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 16);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_beam_bal":
                case "stone_pole_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_pole2_bal":
                case "stone_beam2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_railing_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_roof27_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Bronze gates are forged from 20 Bronze and, like the other metal gates, filed
                // under BuildingStonecutter.
                case "bronze_gate_left_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Bronze", 20);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Iron beams and poles cost one Iron for the short variants and two for the
                // full-length and angled ones.
                case "iron_beam1_bal":
                case "iron_pole1_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Iron", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "iron_beam_64_bal":
                case "iron_beam_bal":
                case "iron_beam_26_bal":
                case "iron_beam_45_bal":
                case "iron_pole_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Iron", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Iron trims are priced in IronNails, two for the short trims and four for the
                // full ones. Stone and wood trims further down follow the same one-to-two step.
                case "iron_trim_1_90_bal":
                case "iron_trim1_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "IronNails", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "iron_trim_bal":
                case "iron_trim_26_bal":
                case "iron_trim_45_bal":
                case "iron_trim_90_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "IronNails", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_trim1_90_bal":
                case "stone_trim1_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_trim_26_bal":
                case "stone_trim_45_bal":
                case "stone_trim_90_bal":
                case "stone_trim_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The wood trims' nails fall back to a single Wood regardless of the nail amount,
                // so both the 2-nail and 4-nail variants become Wood:1.
                case "wood_trim1_bal":
                case "wood_trim1_90_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "WoodNails_bal", 2, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_trim_bal":
                case "wood_trim_64_bal":
                case "wood_trim_90_bal":
                case "wood_trim_26_bal":
                case "wood_trim_45_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Stone wall costs vary by shape. The 2x2 window is 5, the solid wall 6 and the
                // arch gate 4; the 2x4 versions are 7, 8 and 6, and the thick 2x4 window is 14.
                case "stone_Wall_Window_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_Wall_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_Wall_Archgate_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_Wall_Window_2x4_thick_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 14);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_Wall_Window_2x4_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 7);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_Wall_2x4_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 8);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_Wall_Archgate_2x4_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Both 4m pillars and the four 6m pillar parts share one cost of ten Stone.
                case "bigstonepillar4m_bal":
                case "bigstonepillar4m_reverse_bal":
                case "stone_pillar6m1_bal":
                case "stone_pillar6m2_bal":
                case "stone_pillar6m3_bal":
                case "stone_pillar6m4_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 10);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The stone frame adds two Copper to eight Stone, matching the Copper of the 2x2
                // reinforced marble block.
                case "stone_frame_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 8);
                    AddResources(piece, "Copper", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Hexwood floors are built at the forge, and the half floor costs exactly half of
                // the full one: 3 YggdrasilWood and 1 Copper against 6 and 2.
                case "hexwood_floor_4m_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "YggdrasilWood", 6);
                    AddResources(piece, "Copper", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "hexwood_floor_half_4m_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "YggdrasilWood", 3);
                    AddResources(piece, "Copper", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Stone stair corners and turns cost 8, the center railing 10 and the side
                // railings 9.
                case "stone_stair_corner_bal":
                case "stone_stair_corner_left_bal":
                case "stone_stair_outer_bal":
                case "stone_stair_inner_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 8);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_stair_railing_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 10);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_stair_railing_right_bal":
                case "stone_stair_railing_left_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 9);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // No reset here. The first resolving Stone entry replaces the serialized arch
                // recipe, and a failed lookup keeps it.
                case "stone_arch4m_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Stone", 7);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_stepladder_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Moss_bal is a plain requirement with no alternate, so if it cannot resolve the
                // tile costs six Stone only.
                case "stonemoss_tile_floor_2x2_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 6);
                    AddResources(piece, "Moss_bal", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "stone_platform_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 10);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Coal appears here only as a requirement; unlike the brazier column, no fuel item
                // is changed.
                case "vigvisir_floor_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    ResetResources(piece);
                    AddResources(piece, "Stone", 10);
                    AddResources(piece, "Coal", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The hardwood cases call Reset and Add before SetStation. The station write does
                // not touch the buffer, so the order makes no difference.
                case "piece_hardwood_floor2x2_bal":
                case "piece_hardwoodwall2m_bal":
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 2, "FineWood", 3);
                    SetStation(piece, TableMapper.heavyWorkbench);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // HardWood_bal falls back to FineWood at a higher count, for example 3
                // HardWood_bal or 4 FineWood for the large arch and 1 or 2 for the small one.
                case "Piece_hardwood_pillar_arch_bal":
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 3, "FineWood", 4);
                    SetStation(piece, TableMapper.heavyWorkbench);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "Piece_hardwood_pillar_arch_small_bal":
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 1, "FineWood", 2);
                    SetStation(piece, TableMapper.heavyWorkbench);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "Piece_hardwood_pillarbase_tapered_bal":
                case "Piece_hardwood_pillarbase_tapered_inverted_bal":
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 3, "FineWood", 4);
                    SetStation(piece, TableMapper.heavyWorkbench);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "Piece_hardwood_pillarbeam_medium_bal":
                case "Piece_hardwood_pillarbase_medium_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 2, "FineWood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "Piece_hardwood_pillarbeam_small_bal":
                case "Piece_hardwood_pillarbase_small_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 1, "FineWood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Hardwood roofs carry three alternate pairs, so the committed recipe can mix
                // hardwood, Wood and Flint depending on which names resolve.
                case "piece_hardwood_roof_45_bal":
                case "piece_hardwood_roof_45_arch_bal":
                case "piece_hardwood_roof_45_arch_corner_bal":
                case "piece_hardwood_roof_45_arch_corner2_bal":
                case "piece_hardwood_roof_45_corner_bal":
                case "piece_hardwood_roof_45_corner2_bal":
                case "piece_hardwood_roof_45_top_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 2, "FineWood", 3);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    AddResources(piece, "ClayBrick_bal", 2, "Flint", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The bridge pieces have no reset. If every lookup fails, the prefab keeps its own
                // materials while the station and category still change.
                case "bridge_end_bal":
                case "bridge_floor_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    AddResources(piece, "FineWood", 2);
                    AddResources(piece, "BronzeNails", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_hatchdoor_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 5);
                    AddResources(piece, "WoodNails_bal", 4, "FineWood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The door's WoodNails_bal falls back to IronNails at 12 instead of 20. It also
                // needs one Iron alongside hardwood or FineWood.
                case "hardwood_door_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "HardWood_bal", 3, "FineWood", 5);
                    AddResources(piece, "Iron", 1);
                    AddResources(piece, "WoodNails_bal", 20, "IronNails", 12);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The stake wall is filed under Misc at the plain workbench, with up to three
                // requirements: RoundLog, Wood, and nails or FineWood.
                case "bg_stake_wall_bal":
                    SetStation(piece, TableMapper.workbench);
                    AddResources(piece, "RoundLog", 8);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "WoodNails_bal", 16, "FineWood", 3);
                    piece.m_category = Piece.PieceCategory.Misc;
                    break;
                case "wood_windiron_bal":
                    SetStation(piece, TableMapper.forge);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 3);
                    AddResources(piece, "IronNails", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Six Wood plus either six WoodNails_bal or one FineWood, depending on whether a
                // nails prefab exists.
                case "wood_window2m_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    ResetResources(piece);
                    AddResources(piece, "Wood", 6);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "WoodNails_bal", 6);
                    }
                    else
                    {
                        AddResources(piece, "FineWood", 1);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // With a Straw_bal prefab the recipe is 1 Straw_bal and 1 Wood; without one it is
                // 2 Wood. There is no reset, so the first resolving entry replaces the serialized
                // roof recipe.
                case "wood_roof64_icorner_bottom_bal":
                case "wood_roof64_corner_top_bal":
                case "wood_roof64_corner_bottom_bal":
                case "wood_roof_quad_top64_bal":
                case "wood_roof_quad_peak64_bal":
                case "wood_roof64_bal":
                case "wood_roof_top_64_bal":
                case "wood_roof_top_quarter_45_bal":
                case "wood_roof_top_quarter_bal":
                case "wood_roof_top_half_bal":
                case "wood_roof_top_half_45_bal":
                case "wood_roof_flat_quarter_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    if (itemExists("Straw_bal"))
                    {
                        AddResources(piece, "Straw_bal", 1);
                        AddResources(piece, "Wood", 1);
                    }
                    else AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Three Wood in every case. One Straw_bal is added when a WoodNails_bal prefab
                // exists, and that Straw_bal still goes through createReq, which drops it if
                // nothing resolves.
                case "wood_roof_top_center_45_bal":
                case "wood_roof_top_cap_45_bal":
                case "wood_roof_top_cap2_45_bal":
                case "wood_roof_top_cap_bal":
                case "wood_roof_top_cap2_bal":
                case "wood_roof_top_center_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 3);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "Straw_bal", 1);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // m_enabled follows whether a Cheese_bal prefab exists. With it, the piece is
                // enabled at the cauldron and costs 2 Cheese_bal. Without it, the piece stays
                // disabled and its requirement becomes SwordCheat x1.
                case "CheeseBlock_bal":
                    SetStation(piece, TableMapper.cauldron);
                    piece.m_enabled = false;
                    if (itemExists("Cheese_bal"))
                    {
                        piece.m_enabled = true;
                        AddResources(piece, "Cheese_bal", 2);
                    }
                    else
                    {
                        AddResources(piece, "SwordCheat", 1);
                    }

                    piece.m_category = Piece.PieceCategory.Meads;
                    break;
                // Bush roofs take 1 Wood plus either 4 WoodNails_bal and 1 Moss_bal, or 1
                // Dandelion when no nails prefab exists.
                case "bush_roof_bal":
                case "bush_roof_icorner_bal":
                case "bush_roof_ocorner_bal":
                case "bush_roof_top_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "WoodNails_bal", 4);
                        AddResources(piece, "Moss_bal", 1);
                    }
                    else AddResources(piece, "Dandelion", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // DarksteelNails_bal falls back to IronNails at the same count, 8 for the full
                // fence and 4 for the small one. There is no reset, so if both fail the serialized
                // recipe stays.
                case "piece_iron_fence_bal":
                    SetStation(piece, TableMapper.forge);
                    AddResources(piece, "DarksteelNails_bal", 8, "IronNails", 8);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "piece_iron_fence_small_bal":
                    SetStation(piece, TableMapper.forge);
                    AddResources(piece, "DarksteelNails_bal", 4, "IronNails", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "wood_railing_bal":
                case "wood_ramp_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "WoodNails_bal", 4, "FineWood", 1);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The double roof wall costs a flat four Wood with no reset, so an unresolved Wood
                // keeps the serialized recipe.
                case "wood_double_wall_roof_26_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_long_stair_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "WoodNails_bal", 16, "FineWood", 2);
                    AddResources(piece, "Wood", 5);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The copper wall spikes are filed under Misc at the forge, with 15 Copper and 18
                // BronzeNails.
                case "Copper_Wall_Spikes_bal":
                    SetStation(piece, TableMapper.forge);
                    AddResources(piece, "Copper", 15);
                    AddResources(piece, "BronzeNails", 18);
                    piece.m_category = Piece.PieceCategory.Misc;
                    break;
                // The largest nail amount in this file: 34 WoodNails_bal, which drops to 4
                // FineWood when that alternate is used.
                case "piece_sharpstakes_big_bal":
                    SetStation(piece, TableMapper.workbench);
                    AddResources(piece, "WoodNails_bal", 34, "FineWood", 4);
                    AddResources(piece, "Wood", 5);
                    AddResources(piece, "RoundLog", 10);
                    piece.m_category = Piece.PieceCategory.Misc;
                    break;
                // The core-wood roof and stair pair RoundLog with nails that fall back to Wood.
                // The stair's fallback is 4 Wood instead of 1.
                case "core_wood_roof26_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    AddResources(piece, "RoundLog", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "core_wood_stair_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "WoodNails_bal", 16, "Wood", 4);
                    AddResources(piece, "RoundLog", 10);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The log wall and pole cost a single RoundLog at the heavy workbench.
                case "wood_wall_log1m_bal":
                case "wood_pole_log1m_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "RoundLog", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "core_wood_wall_corner_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "RoundLog", 4);
                    AddResources(piece, "WoodNails_bal", 6, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "core_wood_wall_deco2_bal":
                case "core_wood_wall_2_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "RoundLog", 2);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "core_wood_wall_deco4_bal":
                case "core_wood_wall_4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    AddResources(piece, "RoundLog", 4);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Wood-and-iron log parts stay at the heavy workbench despite their Iron, unlike
                // woodiron_beam_64_bal further down, which uses the forge.
                case "wood_iron_log_beam4_bal":
                case "wood_iron_log_pole4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "RoundLog", 2);
                    AddResources(piece, "Iron", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "leather_roof_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "WoodNails_bal", 4, "FineWood", 1);
                    AddResources(piece, "LeatherScraps", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The stone slab wall uses the heavy workbench but is filed as
                // BuildingStonecutter, as are the clay pieces after it.
                case "stone_slab_wall4x4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Stone", 20);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Clay_bal carries Flint alternates at ratios that vary by piece: 16 or 10 here, 4
                // or 4 for the ceiling, 2 or 2 for beams, poles and arches, and 3 or 4 for the
                // cube, full wall, floor and stair.
                case "clay_slab_wall4x4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 16, "Flint", 10);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "clay_celling_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 4, "Flint", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "ClayBeam_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 2, "Flint", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "ClayCube_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 3, "Flint", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "ClayPole_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 2, "Flint", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "Clay_arch45_bal":
                case "clayr_arch_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 2, "Flint", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The clay walls add Wood: one for the quarter and half walls, two for the full
                // wall. Their Clay_bal/Flint pairs are 1/2, 2/3 and 3/4.
                case "ClayWall_quarter_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "Clay_bal", 1, "Flint", 2);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "ClayWall_half_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "Clay_bal", 2, "Flint", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "ClayWall_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "Clay_bal", 3, "Flint", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "clay_floor_2x2_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "Clay_bal", 3, "Flint", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "clay_stair_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Clay_bal", 3, "Flint", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The cage gate costs 10 Wood and 4 WoodNails_bal when a nails prefab exists,
                // otherwise 12 Wood.
                case "wood_gate_cage_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "Wood", 10);
                        AddResources(piece, "WoodNails_bal", 4);
                    }
                    else
                    {
                        AddResources(piece, "Wood", 12);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "woodiron_beam_64_bal":
                    SetStation(piece, TableMapper.forge);
                    AddResources(piece, "Wood", 2);
                    AddResources(piece, "Iron", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The ashwood beam and divider use the plain workbench and cost two Blackwood
                // each.
                case "ashwood_wall_beam_64_bal":
                case "ashwood_decowall_divider_bal":
                    SetStation(piece, TableMapper.workbench);
                    AddResources(piece, "Blackwood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "woodwall_deco_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "Wood", 2);
                        AddResources(piece, "WoodNails_bal", 4);
                    }
                    else
                    {
                        AddResources(piece, "Wood", 3);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // Wood frames and the roof gap walls are priced by size in single Wood units from
                // one to three.
                case "wood_frame_decorative_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_frame_window_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_frame_window_half_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "woodwall_1m_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_wall_roof_26to45gap3_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 3);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_wall_roof_26to45gap2_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_wall_roof_26to45_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // With a nails prefab the beam costs 4 Wood and 4 WoodNails_bal; without one, 2
                // FineWood and 2 Wood. The 4m pillar below repeats this.
                case "wood_beam4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "Wood", 4);
                        AddResources(piece, "WoodNails_bal", 4);
                    }
                    else
                    {
                        AddResources(piece, "FineWood", 2);
                        AddResources(piece, "Wood", 2);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "wood_pillar4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "Wood", 4);
                        AddResources(piece, "WoodNails_bal", 4);
                    }
                    else
                    {
                        AddResources(piece, "FineWood", 2);
                        AddResources(piece, "Wood", 2);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "chitin_wall_spikes_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "Wood", 1);
                    AddResources(piece, "Chitin", 2);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                case "decr_wall_half_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "FineWood", 1);
                    AddResources(piece, "WoodNails_bal", 4, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // StrawThread_bal falls back to one Wood here instead of the RoundLog used by
                // woven_fence_bal.
                case "decowall_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    AddResources(piece, "FineWood", 1);
                    AddResources(piece, "StrawThread_bal", 2, "Wood", 1);
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The 4m pole costs 3 Wood and 2 nails, or 1 FineWood and 2 Wood without a nails
                // prefab.
                case "wood_pole4_bal":
                    SetStation(piece, TableMapper.heavyWorkbench);
                    if (itemExists("WoodNails_bal"))
                    {
                        AddResources(piece, "Wood", 3);
                        AddResources(piece, "WoodNails_bal", 2);
                    }
                    else
                    {
                        AddResources(piece, "FineWood", 1);
                        AddResources(piece, "Wood", 2);
                    }

                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    break;
                // The stone floor slopes have no reset and cost three Stone.
                case "stone_floor_slope45_bal":
                case "stone_floor_slope_bal":
                    SetStation(piece, TableMapper.stoneCutter);
                    AddResources(piece, "Stone", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Flametal hooks are built at the blackforge and pair FlametalNew with one
                // Grausten. The chain beams and poles below drop the Grausten.
                case "flametalchain_hook_bal":
                case "flametalchain_hook_top_bal":
                case "flametalchain_hook_wall_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "FlametalNew", 1);
                    AddResources(piece, "Grausten", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "flametalchain_beam2_26_bal":
                case "flametalchain_beam2_45_bal":
                case "flametalchain_beam2_bal":
                case "flametalchain_pole2_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "FlametalNew", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // WhiteMarble_bal falls back to Grausten at a slightly higher count, for example 2
                // or 3 on the 1x1 floor and 16 or 18 on the 4m floor and the gate.
                case "bluebasalt_floor1x1_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 2, "Grausten", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_floor2x2_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 5, "Grausten", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_floor4m_bal":
                case "bluebasalt_gate_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 16, "Grausten", 18);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_column_bal":
                case "bluebasalt_column_reverse_bal":
                case "bluebasalt_pillar_bal":
                case "bluebasalt_pillar_reverse_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 5, "Grausten", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_pillar_crown_bal":
                case "bluebasalt_pillar_crown_reverse_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 3, "Grausten", 4);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_pillar_top_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 2, "Grausten", 3);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_Pillar_base_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 4, "Grausten", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_wall2x2_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 4, "Grausten", 5);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_wall_2x3_bal":
                case "bluebasalt_Wall_Window_2x4_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 6, "Grausten", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                case "bluebasalt_stair_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 6, "Grausten", 6);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // The blue basalt spiral stairs add one FlametalNew to the 4/5 marble-or-Grausten
                // pair.
                case "bluebasalt_spiralstair_bal":
                case "bluebasalt_spiralstair_right_bal":
                    SetStation(piece, TableMapper.blackforge);
                    AddResources(piece, "WhiteMarble_bal", 4, "Grausten", 5);
                    AddResources(piece, "FlametalNew", 1);
                    piece.m_category = Piece.PieceCategory.BuildingStonecutter;
                    break;
                // Unlisted names keep their serialized requirements, but the commit still rebuilds
                // the array without null entries, and the station has already been set to
                // stoneCutter above.
                default:
                    ModLog.DebugOnce("no-recipe:" + piece.name, "BuildPiece", "No explicit recipe override for: " + piece.name + ". Serialized/default recipe retained.");
                    break;
            }
            // Reached by every case, including the default, so m_resources is replaced with a new
            // array built from the buffer.
            CommitResources(piece);
        }

        /// <summary>
        /// A null station is written as it is, which clears the piece's crafting station. Only a
        /// null piece is skipped.
        /// </summary>
        private void SetStation(Piece piece, CraftingStation station)
        {
            if (piece != null) piece.m_craftingStation = station;
        }

        /// <summary>
        /// Claims the buffer for this piece and loads its current non-null requirements, so a
        /// recipe left untouched survives the commit. It is called at the start of EditBuildPiece,
        /// and by the other helpers whenever they see a different piece, which throws away anything
        /// pending for the previous owner.
        /// </summary>
        void BeginResources(Piece piece)
        {
            _resourceBufferPiece = piece;
            _resourceOverrideStarted = false;
            _resourceBuffer.Clear();
            // A null resource array leaves the buffer empty, so the commit writes a zero-length
            // array instead of null.
            if (piece == null || piece.m_resources == null) return;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement req = piece.m_resources[i];
                if (req != null) _resourceBuffer.Add(req);
            }
        }

        /// <summary>
        /// Marks the recipe as overridden and empties it, so even if every following AddResources
        /// fails, the commit writes an empty list.
        /// </summary>
        void ResetResources(Piece piece)
        {
            // Claims the buffer here if the caller has not begun this piece.
            if (!ReferenceEquals(_resourceBufferPiece, piece)) BeginResources(piece);
            _resourceBuffer.Clear();
            _resourceOverrideStarted = true;
        }

        /// <summary>
        /// Writes the buffer only if this piece still owns it; a null or different piece is ignored
        /// and its array is left alone. ToArray copies the list, so clearing the buffer afterwards
        /// does not affect the array just written.
        /// </summary>
        void CommitResources(Piece piece)
        {
            if (piece == null || !ReferenceEquals(_resourceBufferPiece, piece)) return;
            piece.m_resources = _resourceBuffer.ToArray();
            _resourceBufferPiece = null;
            _resourceOverrideStarted = false;
            _resourceBuffer.Clear();
        }

        /// <summary>
        /// Appends one requirement built by createReq. A failed lookup returns before touching the
        /// buffer, so it neither adds an entry nor clears the snapshot. The first successful add
        /// clears the snapshot, so additions replace the serialized recipe instead of extending it.
        /// Example: serialized [Stone:5] plus an added Stone 3 gives [Stone:3], not [Stone:5,
        /// Stone:3].
        /// </summary>
        private void AddResources(Piece piece, string itemName, int amount, string altItem = "", int altAmount = 0)
        {
            if (piece == null) return;

            Piece.Requirement req = createReq(itemName, amount, altItem, altAmount);
            if (req == null || req.m_resItem == null) return;

            if (!ReferenceEquals(_resourceBufferPiece, piece)) BeginResources(piece);
            // After the override has started, later adds only append. Adding the same item twice
            // gives two entries, which the diagnostics file marks as duplicates.
            if (!_resourceOverrideStarted)
            {
                _resourceBuffer.Clear();
                _resourceOverrideStarted = true;
            }
            _resourceBuffer.Add(req);
        }

        /// <summary>
        /// Resolves a material name in stages: the canonical id, then the raw id if it differs,
        /// then compatibility candidates from PrefabIdCompatibilityService. A blank name or an
        /// amount of zero or less returns null with an error, and AddResources then skips the
        /// entry.
        /// </summary>
        private Piece.Requirement createReq(string name, int amount, string altItem = "", int altAmount = 0)
        {
            if (string.IsNullOrWhiteSpace(name) || amount <= 0)
            {
                ModLog.Error("Invalid build requirement: item='" + name + "', amount=" + amount);
                return null;
            }

            // The name is trimmed before lookup. Every comparison below is ordinal and
            // case-sensitive.
            string requested = name.Trim();
            string canonical = PrefabIdCompatibilityService.GetCanonicalId(requested);

            ItemDrop item = FindItemDrop(canonical);
            if (item != null)
            {
                // An alias that resolved is logged at debug level, keyed by the requested id.
                if (!string.Equals(requested, canonical, StringComparison.Ordinal))
                    ModLog.DebugOnce("id-alias:" + requested, "Compatibility", "Requirement alias resolved: " + requested + " -> " + canonical + ".");
                return CreateRequirement(item, amount);
            }

            // The raw id is tried second, so an item registered under its original id still
            // resolves when the canonical one is absent. The step is skipped when both ids are
            // equal.
            if (!string.Equals(requested, canonical, StringComparison.Ordinal))
            {
                item = FindItemDrop(requested);
                if (item != null) return CreateRequirement(item, amount);
            }

            string fallbackName = null;
            int fallbackAmount = amount;

            // Candidates equal to an id already tried are skipped. The first candidate that yields
            // an ItemDrop is used, so the candidate order decides the fallback.
            foreach (string candidate in PrefabIdCompatibilityService.EnumerateCandidates(requested, altItem))
            {
                if (string.Equals(candidate, canonical, StringComparison.Ordinal) ||
                    string.Equals(candidate, requested, StringComparison.Ordinal)) continue;

                ItemDrop candidateItem = FindItemDrop(candidate);
                if (candidateItem == null) continue;

                fallbackName = candidate;
                // The alternate amount is used only when altItem is non-blank, altAmount is
                // positive, and the chosen candidate equals the trimmed altItem or its canonical
                // id; otherwise the original amount carries over. Example: ("Clay_bal", 16,
                // "Flint", 10) resolving to Flint gives Flint x10, while resolving to any other
                // candidate gives that item x16.
                fallbackAmount = string.IsNullOrWhiteSpace(altItem) ||
                                  (!string.Equals(candidate, altItem.Trim(), StringComparison.Ordinal) &&
                                   !string.Equals(candidate, PrefabIdCompatibilityService.GetCanonicalId(altItem), StringComparison.Ordinal)) ||
                                  altAmount <= 0 ? amount : altAmount;
                item = candidateItem;
                break;
            }

            // No candidate resolved, so the method logs and returns null, and the caller drops the
            // requirement.
            if (item == null)
            {
                ModLog.Error("Requirement item '" + requested + "' is missing and no valid canonical/standalone fallback was found.");
                return null;
            }

            // A fallback is logged once per requested and fallback pair per run. It is a warning
            // when BaoCompatibilityService reports IsPresent and a debug line otherwise.
            string fallbackKey = requested + "->" + fallbackName;
            if (_loggedRequirementFallbacks.Add(fallbackKey))
            {
                if (BaoCompatibilityService.IsPresent)
                    ModLog.Warning("Requirement item '" + requested + "' unavailable while BAO is present. Using '" + fallbackName + "' compatibility fallback.");
                else
                    ModLog.Debug("Compatibility", "Requirement '" + requested + "' resolved to standalone fallback '" + fallbackName + "'.");
            }

            return CreateRequirement(item, fallbackAmount);
        }

        /// <summary>
        /// Every requirement gets the same flags, m_recover true and m_amountPerLevel 0, so no case
        /// can set recovery or per-level cost differently. The amount is passed through unchanged.
        /// </summary>
        private static Piece.Requirement CreateRequirement(ItemDrop item, int amount)
        {
            return new Piece.Requirement
            {
                m_recover = true,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_resItem = item
            };
        }

        /// <summary>
        /// Looks for a prefab under the canonical id, then under the raw name if it differs,
        /// through FindPrefab's _allPrefabs path. Unlike createReq, it ignores compatibility
        /// candidates and does not check for an ItemDrop, so a name can exist here yet fail as a
        /// requirement, or the reverse.
        /// </summary>
        private bool itemExists(string name)
        {
            string canonical = PrefabIdCompatibilityService.GetCanonicalId(name);
            return FindPrefab(canonical, null) != null || (!string.Equals(canonical, name, StringComparison.Ordinal) && FindPrefab(name, null) != null);
        }

        /// <summary>
        /// Returns the named prefab, or the Wood prefab as a substitute with a warning keyed by the
        /// name. It returns null with an error when Wood is missing too. In this class it serves
        /// fireplace fuel lookups.
        /// </summary>
        GameObject FindItem(List<GameObject> list, string name)
        {
            GameObject item = FindPrefab(name, list);
            if (item != null) return item;

            GameObject fallback = FindPrefab("Wood", list);

            if (fallback == null)
                ModLog.Error("Item '" + name + "' not found and Wood fallback is also unavailable.");
            else
                ModLog.WarningOnce("item-fallback:" + name, "Item '" + name + "' not found. Using Wood fallback.");

            return fallback;
        }

        /// <summary>
        /// Sets a Fireplace's fuel item. The -1 defaults mean the prefab's value is kept, and the
        /// calls in this class pass none of them, so only the fuel item changes. Pieces without a
        /// Fireplace are skipped with a debug note.
        /// </summary>
        void setFireplaceFuelItem(
            Piece piece,
            string name,
            int startFuel = -1,
            int maxFuel = -1,
            float secPerFuel = -1f)
        {
            if (piece == null) return;

            Fireplace fp = piece.GetComponent<Fireplace>();
            if (fp == null)
            {
                ModLog.DebugOnce("fireplace-component:" + piece.name, "BuildPiece", "Piece '" + piece.name + "' has no Fireplace component; fuel override skipped.");
                return;
            }

            GameObject fuelPrefab = FindItem(_allPrefabs, name);
            // A prefab without an ItemDrop, including a Wood substitute without one, ends in the
            // error below and leaves the old fuel item in place.
            ItemDrop fuelItem = fuelPrefab != null ? fuelPrefab.GetComponent<ItemDrop>() : null;

            if (fuelItem == null)
            {
                ModLog.Error("Could not assign fireplace fuel item '" + name + "'.");
                return;
            }

            fp.m_fuelItem = fuelItem;

            // Because -1 is the marker for keeping a value, this method cannot set startFuel or
            // maxFuel to -1, or secPerFuel to -1.
            if (startFuel != -1) fp.m_startFuel = startFuel;
            if (maxFuel != -1) fp.m_maxFuel = maxFuel;
            if (secPerFuel != -1f) fp.m_secPerFuel = secPerFuel;
        }

        /// <summary>
        /// Cached ItemDrop lookup in this order: positive cache, missing set,
        /// ContentResolver.FindItemPrefab, then FindPrefab over _allPrefabs. Both kinds of miss are
        /// remembered until the next SetupBuildPieces.
        /// </summary>
        ItemDrop FindItemDrop(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = name.Trim();
            ItemDrop cached;
            if (_itemDropCache.TryGetValue(key, out cached))
            {
                // Unity's overloaded null check treats destroyed objects as null, so a stale entry
                // is removed and the id is searched again.
                if (cached != null) return cached;
                _itemDropCache.Remove(key);
            }
            if (_missingItemDrops.Contains(key)) return null;

            GameObject prefab = ContentResolver.FindItemPrefab(key);
            if (prefab == null) prefab = FindPrefab(key);
            // A missing prefab is recorded without a log entry here; createReq reports its own
            // error if no fallback is found either.
            if (prefab == null) { _missingItemDrops.Add(key); return null; }
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item == null)
            {
                _missingItemDrops.Add(key);
                // A prefab found without an ItemDrop is also recorded as missing and warned about
                // once per id.
                ModLog.WarningOnce("requirement-not-item:" + key, "Requirement prefab '" + key + "' has no ItemDrop component.");
                return null;
            }
            _itemDropCache[key] = item;
            return item;
        }

        /// <summary>
        /// With no source, or with the _allPrefabs list itself, ContentResolver is asked first and
        /// the rebuilt cache second. Any other list is scanned in order for an exact,
        /// case-sensitive name match, skipping null entries. Before SetupBuildPieces has run,
        /// default lookups return null.
        /// </summary>
        GameObject FindPrefab(string name, List<GameObject> source = null)
        {
            List<GameObject> list = source ?? _allPrefabs;
            if (list == null) return null;
            // This is a reference check, not a content check: a different list with the same items
            // takes the linear scan.
            if (ReferenceEquals(list, _allPrefabs))
            {
                GameObject resolved = ContentResolver.FindPrefab(name);
                if (resolved != null) return resolved;
                return _allPrefabCache.Find(name, list);
            }
            return list.Find(x => x != null && x.name == name);
        }
    }
}
