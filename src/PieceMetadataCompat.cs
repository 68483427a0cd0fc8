/*
 * Fills in usage tags for build pieces that have none, and audits a prefab list for metadata
 * problems. Apply infers tags from the piece's classic category plus keyword matches on the
 * lowercased prefab name. It writes them only when the piece's usage is None and the result is not
 * None. Audit counts missing Piece components, disabled pieces, empty usage, out-of-range
 * categories and missing icons, then logs the totals. It writes up to MaxAuditNames offending
 * names to a diagnostics file. It raises a warning only for structural issues.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ZalraRio;

internal static class PieceMetadataCompat
{
    /// <summary>
    /// Caps only the sampled name list; the counters in Audit keep counting past this limit.
    /// </summary>
    private const int MaxAuditNames = 24;

    /// <summary>
    /// A usage that is already set is never overwritten, so calling this again on the same piece
    /// changes nothing.
    /// </summary>
    public static void Apply(Piece piece, string prefabName)
    {
        if (piece == null || piece.m_usage != Piece.UsageTagFlags.None)
            return;

        Piece.UsageTagFlags inferred = InferUsageTags(
            piece,
            prefabName);
        if (inferred != Piece.UsageTagFlags.None)
        {
            piece.m_usage = inferred;
        }
    }

    /// <summary>
    /// Null entries are skipped and not counted in total; a piece with several problems raises each
    /// matching counter but is listed by name once.
    /// </summary>
    public static void Audit(IList<GameObject> prefabs)
    {
        if (prefabs == null) return;

        int total = 0;
        int noPiece = 0;
        int disabled = 0;
        int zeroUsage = 0;
        int invalidCategory = 0;
        int missingIcon = 0;
        List<string> badNames = new List<string>();

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject prefab = prefabs[i];
            if (prefab == null) continue;
            total++;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                noPiece++;
                // The suffix marks prefabs that lack a Piece, keeping them apart from pieces that
                // only have bad fields.
                RememberBadName(badNames, prefab.name + "[no Piece]");
                continue;
            }

            bool bad = false;
            if (!piece.m_enabled)
            {
                disabled++;
                bad = true;
            }
            if (piece.m_usage == Piece.UsageTagFlags.None)
            {
                zeroUsage++;
                bad = true;
            }
            if (!IsValidCategory(piece.m_category))
            {
                invalidCategory++;
                bad = true;
            }
            if (piece.m_icon == null)
            {
                missingIcon++;
                bad = true;
            }
            if (bad) RememberBadName(badNames, prefab.name);
        }

        ModLog.Debug(
            "PieceMetadata",
            "Audit: total=" + total
            + ", noPiece=" + noPiece
            + ", disabled=" + disabled
            + ", zeroUsage=" + zeroUsage
            + ", invalidCategory=" + invalidCategory
            + ", missingIcon=" + missingIcon + ".");

        if (badNames.Count > 0)
        {
            DiagnosticsWriter.WriteList("BuildPieceMetadataIssues.txt", badNames);
            // Disabled and missing-icon counts are left out, so a list holding only those problems
            // still writes the file but logs at debug level instead of warning.
            int structural = noPiece + zeroUsage + invalidCategory;
            if (structural > 0)
            {
                ModLog.Warning(
                    "Build-piece metadata has " + structural
                    + " structural issue(s). Enable detailed diagnostics for the sampled list.");
            }
            else
            {
                ModLog.Debug(
                    "PieceMetadata",
                    "Non-critical metadata differences found for " + badNames.Count
                    + " sampled prefab(s).");
            }
        }
    }

    /// <summary>
    /// Groups are combined with OR and matched by substring, so one name can hit several:
    /// "stone_wall_roof" yields Building, Wall and Roof plus whatever tag its category gives.
    /// </summary>
    private static Piece.UsageTagFlags InferUsageTags(Piece piece, string prefabName)
    {
        Piece.UsageTagFlags usage = UsageFromClassicCategory(piece.m_category);
        // The passed prefab name wins over piece.name; if both are null the empty string matches
        // no keyword, leaving only the category tag. Lowercasing is required because ContainsAny
        // compares ordinally against lowercase keywords.
        string lower = (prefabName ?? piece.name ?? string.Empty).ToLowerInvariant();

        if (ContainsAny(lower, "floor", "platform", "celling", "ceiling"))
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Floor;
        if (ContainsAny(lower, "wall", "window"))
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Wall;
        if (ContainsAny(lower, "roof"))
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Roof;
        if (ContainsAny(lower, "stair", "ladder", "ramp", "step"))
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Stair;
        if (ContainsAny(lower, "door", "gate", "hatch"))
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Door;
        if (ContainsAny(
            lower,
            "beam",
            "pole",
            "pillar",
            "column",
            "arch",
            "frame",
            "trim",
            "railing",
            "ledge",
            "counter",
            "oriel",
            "slab"))
        {
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Support;
        }
        if (ContainsAny(lower, "bridge"))
            usage |= Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Support
                | Piece.UsageTagFlags.Bridge;
        if (ContainsAny(
            lower,
            "stake",
            "spike",
            "fence",
            "palisade",
            "barricade",
            "defense",
            "ballista",
            "trap"))
        {
            usage |= Piece.UsageTagFlags.Defence;
        }
        if (ContainsAny(lower, "chair", "bench", "table", "bed", "throne", "stool"))
            usage |= Piece.UsageTagFlags.Furniture;
        if (ContainsAny(lower, "torch", "light", "lantern", "brazier", "candle", "fire"))
            usage |= Piece.UsageTagFlags.Light;
        if (ContainsAny(lower, "chest", "storage", "shelf", "rack"))
            usage |= Piece.UsageTagFlags.Storage;
        if (ContainsAny(lower, "deco", "decor", "raven", "dragon", "head_", "head1", "head2", "vigvisir", "rune"))
            usage |= Piece.UsageTagFlags.Decoration;
        if (ContainsAny(lower, "workbench", "forge", "cauldron", "craft", "smelter", "kiln", "oven", "windmill", "spinning"))
            usage |= Piece.UsageTagFlags.CraftingStation;
        if (ContainsAny(lower, "food", "cheese"))
            usage |= Piece.UsageTagFlags.FoodBuff;
        if (ContainsAny(lower, "mead"))
            usage |= Piece.UsageTagFlags.MeadBuff;
        if (ContainsAny(lower, "feast"))
            usage |= Piece.UsageTagFlags.FeastBuff;
        if (ContainsAny(lower, "stack", "pile"))
            usage |= Piece.UsageTagFlags.ArmorStand;
        if (ContainsAny(lower, "seasonal", "yule", "midsummer"))
            usage |= Piece.UsageTagFlags.Seasonal;

        return usage;
    }

    /// <summary>
    /// Categories not listed here give None, which leaves the result to the name keywords alone.
    /// </summary>
    private static Piece.UsageTagFlags UsageFromClassicCategory(
        Piece.PieceCategory category)
    {
        switch (category)
        {
            case Piece.PieceCategory.Crafting:
                return Piece.UsageTagFlags.CraftingStation;
            case Piece.PieceCategory.BuildingWorkbench:
            case Piece.PieceCategory.BuildingStonecutter:
                return Piece.UsageTagFlags.Building;
            case Piece.PieceCategory.Furniture:
                return Piece.UsageTagFlags.Furniture;
            case Piece.PieceCategory.Feasts:
                return Piece.UsageTagFlags.FeastBuff;
            case Piece.PieceCategory.Food:
                return Piece.UsageTagFlags.FoodBuff;
            case Piece.PieceCategory.Meads:
                return Piece.UsageTagFlags.MeadBuff;
            case Piece.PieceCategory.Misc:
                return Piece.UsageTagFlags.Misc;
            default:
                return Piece.UsageTagFlags.None;
        }
    }

    /// <summary>
    /// Accepts 0 through 8 and exactly 100; any other value, such as 9 or -1, counts as invalid in
    /// Audit.
    /// </summary>
    private static bool IsValidCategory(Piece.PieceCategory category)
    {
        int value = (int)category;
        return value == 100 || (value >= 0 && value < 9);
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        // An empty value or a null needle array never matches.
        if (string.IsNullOrEmpty(value) || needles == null) return false;
        for (int i = 0; i < needles.Length; i++)
        {
            // Empty needles are skipped because IndexOf with an empty string returns 0 and would
            // match every value.
            if (!string.IsNullOrEmpty(needles[i])
                && value.IndexOf(needles[i], System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Drops names once the cap is reached, and ignores null or empty names.
    /// </summary>
    private static void RememberBadName(List<string> names, string name)
    {
        if (names.Count >= MaxAuditNames) return;
        if (!string.IsNullOrEmpty(name)) names.Add(name);
    }
}
