// Stand-in for the game's own classes that the plug-in builds on (global namespace): the prefab
// scene, the item database, build pieces and their tables, crafting stations, effects and the
// parts of pieces the plug-in edits. The game can't be had here; these hold the fields the
// plug-in reads and writes, and the little behaviour it depends on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>The scene's prefab list; Awake indexes it by stable hash.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
        {
            int hash = prefab ? prefab.name.GetStableHashCode() : 0;
            if (prefab && !m_namedPrefabs.ContainsKey(hash)) m_namedPrefabs.Add(hash, prefab);
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
    }
}

/// <summary>The item database.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items) if (item && item.name == name) return item;
        return null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            /// <summary>Set on a building tool: the pieces it offers.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Building = 1 << 0,
        Floor = 1 << 1,
        Wall = 1 << 2,
        Roof = 1 << 3,
        Stair = 1 << 4,
        Door = 1 << 5,
        Support = 1 << 6,
        Bridge = 1 << 7,
        Defence = 1 << 8,
        Furniture = 1 << 9,
        Light = 1 << 10,
        Storage = 1 << 11,
        Decoration = 1 << 12,
        CraftingStation = 1 << 13,
        FoodBuff = 1 << 14,
        MeadBuff = 1 << 15,
        FeastBuff = 1 << 16,
        ArmorStand = 1 << 17,
        Seasonal = 1 << 18,
        Misc = 1 << 19
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

/// <summary>Where the tutorial raven lands next to a piece.</summary>
public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_startFuel;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

public class Door : MonoBehaviour
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}

public class InstanceRenderer : MonoBehaviour
{
    public Material m_material;
}

/// <summary>The game's sound effect player on an effect prefab.</summary>
public class ZSFX : MonoBehaviour
{
}

/// <summary>The game's audio manager: the live mixer and its ambient and music groups.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_musicMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Places a copy of each enabled effect prefab.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect != null && effect.m_enabled && effect.m_prefab) created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return created.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}
