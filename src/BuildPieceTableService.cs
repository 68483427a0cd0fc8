/*
 * Adds a set of build-piece prefabs to the Hammer's PieceTable at two points, when a ZNetScene is
 * finalized and when an ObjectDB is prepared. Both paths find the Hammer prefab and read the
 * PieceTable from its ItemDrop shared data. They point the listed hammer variants at that same
 * table and append only pieces whose names are not already in it. The scene path also links each
 * added piece's GuidePoint to a raven prefab. The ObjectDB path nulls ObjectDB's m_buildPieces
 * field by reflection and then calls TableMapper.InitializeFromObjectDb.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ZalraRio;

internal static class BuildPieceTableService
{
  /// <summary>
  /// Returns silently if the scene or its prefab list is null; a missing Hammer table is only
  /// logged once, and the log text says the ObjectDB path will retry.
  /// </summary>
  internal static void SetupScene(
    ZNetScene scene,
    IEnumerable<GameObject> buildPieces)
  {
    if (scene == null || scene.m_prefabs == null) return;
    GameObject hammer = FindScenePrefab(scene, "Hammer");
    PieceTable table = GetPieceTable(hammer);
    if (table == null || table.m_pieces == null)
    {
      ModLog.WarningOnce(
        "hammer-table-scene-missing",
        "Hammer PieceTable unavailable during ZNetScene finalization; "
        + "ObjectDB synchronization will retry later.");
      return;
    }

    // Starts at index 0, so "Hammer" is reassigned its own table; every variant found then shares
    // this one table instance, so pieces added below show up on all of them.
    for (int i = 0; i < HammerNames.Length; i++)
      AssignPieceTable(FindScenePrefab(scene, HammerNames[i]), table);
    AddRange(
      table.m_pieces,
      buildPieces,
      FindRavenPrefab(scene));
  }

  /// <summary>
  /// Returns true only when the Hammer's table was found and synchronized, and false when the
  /// ObjectDB, its item list or the Hammer's table is missing.
  /// </summary>
  internal static bool SetupObjectDb(
    ObjectDB db,
    IEnumerable<GameObject> buildPieces)
  {
    if (db == null || db.m_items == null) return false;
    ContentResolver.PrepareObjectDb(db, true);
    GameObject hammer = db.GetItemPrefab("Hammer");
    PieceTable table = GetPieceTable(hammer);
    if (table == null || table.m_pieces == null) return false;

    AddRange(table.m_pieces, buildPieces, null);
    // Starts at 1 because index 0 is "Hammer", the table's own source; variants absent from the
    // ObjectDB are skipped.
    for (int i = 1; i < HammerNames.Length; i++)
    {
      GameObject variant = db.GetItemPrefab(HammerNames[i]);
      if (variant != null) AssignPieceTable(variant, table);
    }
    // The cached build-piece field is cleared after the table changes and before TableMapper reads
    // the ObjectDB.
    InvalidateObjectDbBuildPieceCache(db);
    TableMapper.InitializeFromObjectDb(db);
    return true;
  }

  /// <summary>
  /// De-duplicates by exact, case-sensitive name, seeded with the table's current entries: if the
  /// table holds "piece_a" and the source yields "piece_a", "piece_b", "piece_b", only one
  /// "piece_b" is added and added=1.
  /// </summary>
  private static void AddRange(
    List<GameObject> target,
    IEnumerable<GameObject> source,
    GameObject raven)
  {
    if (target == null || source == null) return;
    HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
    for (int i = 0; i < target.Count; i++)
    {
      GameObject existing = target[i];
      if (existing != null && !string.IsNullOrEmpty(existing.name))
        names.Add(existing.name);
    }

    int added = 0;
    foreach (GameObject prefab in source)
    {
      if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
      // Raven linking happens before the duplicate check, so pieces already in the table still get
      // their GuidePoint updated.
      if (raven != null) AssignRaven(prefab, raven);
      if (!names.Add(prefab.name)) continue;
      target.Add(prefab);
      added++;
    }
    ModLog.Debug(
      "PieceTable",
      "Hammer table synchronized; added=" + added
      + ", total=" + target.Count + ".");
  }

  private static void InvalidateObjectDbBuildPieceCache(ObjectDB db)
  {
    // A null FieldInfo, meaning ObjectDB has no such field, turns this into a no-op; a failing
    // SetValue is logged once at debug level and otherwise ignored.
    if (db == null || ObjectDbBuildPiecesField == null) return;
    try { ObjectDbBuildPiecesField.SetValue(db, null); }
    catch (Exception ex)
    {
      ModLog.DebugOnce(
        "objectdb-build-cache",
        "PieceTable",
        "Could not invalidate ObjectDB.m_buildPieces cache: " + ex.Message);
    }
  }

  private static void AssignPieceTable(GameObject tool, PieceTable table)
  {
    if (tool == null || table == null) return;
    ItemDrop item = tool.GetComponent<ItemDrop>();
    if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
      item.m_itemData.m_shared.m_buildPieces = table;
  }

  /// <summary>
  /// Returns null instead of throwing when the tool, ItemDrop, item data or shared data is missing;
  /// both setup methods treat null as "no table".
  /// </summary>
  internal static PieceTable GetPieceTable(GameObject tool)
  {
    ItemDrop item = tool != null ? tool.GetComponent<ItemDrop>() : null;
    return item != null && item.m_itemData != null && item.m_itemData.m_shared != null
      ? item.m_itemData.m_shared.m_buildPieces
      : null;
  }

  /// <summary>
  /// Prefers a scene prefab named "Ravens"; otherwise it takes the raven referenced by the
  /// workbench's GuidePoint child, and returns null if neither exists, in which case AddRange links
  /// no ravens.
  /// </summary>
  private static GameObject FindRavenPrefab(ZNetScene scene)
  {
    GameObject raven = FindScenePrefab(scene, "Ravens");
    if (raven != null) return raven;
    GameObject workbench = FindScenePrefab(scene, "piece_workbench");
    Transform marker = workbench != null
      ? workbench.transform.Find("GuidePoint")
      : null;
    GuidePoint guide = marker != null
      ? marker.GetComponent<GuidePoint>()
      : null;
    return guide != null ? guide.m_ravenPrefab : null;
  }

  private static void AssignRaven(GameObject prefab, GameObject raven)
  {
    Transform marker = prefab != null ? prefab.transform.Find("GuidePoint") : null;
    GuidePoint guide = marker != null ? marker.GetComponent<GuidePoint>() : null;
    if (guide != null) guide.m_ravenPrefab = raven;
  }

  /// <summary>
  /// Lookup order is RuntimeRegistry.Prefabs, then m_namedPrefabs keyed by
  /// BrivovelHashCompat.StableHash(name), then a linear scan of m_prefabs by exact name; a null
  /// entry in the hash map falls through to the scan.
  /// </summary>
  private static GameObject FindScenePrefab(ZNetScene scene, string name)
  {
    if (scene == null || string.IsNullOrEmpty(name)) return null;
    GameObject prefab = RuntimeRegistry.Prefabs.Find(name);
    if (prefab != null) return prefab;
    if (scene.m_namedPrefabs != null
        && scene.m_namedPrefabs.TryGetValue(
          BrivovelHashCompat.StableHash(name),
          out prefab)
        && prefab != null)
    {
      return prefab;
    }
    if (scene.m_prefabs == null) return null;
    for (int i = 0; i < scene.m_prefabs.Count; i++)
    {
      prefab = scene.m_prefabs[i];
      if (prefab != null && prefab.name == name) return prefab;
    }
    return null;
  }

  /// <summary>
  /// Index 0 must stay "Hammer" because SetupObjectDb skips it by starting its loop at 1.
  /// </summary>
  private static readonly string[] HammerNames = new string[]
  {
    "Hammer",
    "HammerIron_bal",
    "HammerDverger_bal",
    "HammerBlackmetal_bal",
    "HammerIron",
    "HammerDverger",
    "HammerBlackmetal",
  };

  /// <summary>
  /// Resolved once, when the class is first used, and null if ObjectDB has no instance field of
  /// that name.
  /// </summary>
  private static readonly FieldInfo ObjectDbBuildPiecesField =
    typeof(ObjectDB).GetField(
      "m_buildPieces",
      BindingFlags.Instance
      | BindingFlags.Public
      | BindingFlags.NonPublic);
}
