// The host's part, for the example and the tests: makes the game's content, loads the plug-in as
// BepInEx does and runs the game's start-up. Stand-in work only; the plug-in's code runs for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ZalraRio.Example
{
    public sealed class GameWorld
    {
        /// <summary>Items the recipes name, Wood among them.</summary>
        public static readonly string[] ItemNames =
        {
            "Wood", "Stone", "FineWood", "RoundLog", "Flint", "Grausten", "BlackMarble", "Iron", "IronNails", "Copper", "Bronze", "Tar", "Crystal"
        };

        public static readonly string[] StationNames = { "piece_workbench", "forge", "piece_stonecutter", "blackforge", "piece_cauldron" };

        /// <summary>The game's effect prefabs that the bundle's pieces name.</summary>
        public static readonly string[] EffectNames =
        {
            "vfx_Place_wood", "sfx_build_hammer_wood", "vfx_destroyed_wood", "sfx_wood_destroyed",
            "vfx_Place_stone", "sfx_build_hammer_stone", "vfx_destroyed_stone", "sfx_rock_destroyed",
            "vfx_Place_metal", "sfx_build_hammer_metal", "vfx_destroyed_metal", "sfx_metal_destroyed"
        };

        public readonly List<GameObject> ScenePrefabs = new List<GameObject>();
        public readonly List<GameObject> Items = new List<GameObject>();
        public PieceTable HammerTable;
        public Shader PieceShader;
        public Shader VegetationShader;
        public AudioMixerGroup Sfx;
        public ZNetScene Scene;
        public ObjectDB Db;
        public AudioMan Audio;
        public ZNet Net;
        public GameObject PluginObject;

        private readonly Transform _prefabRoot;

        /// <summary>
        /// A fresh game: what an earlier world left is destroyed, the config path points into the
        /// game folder, and the content is made, not yet awake.
        /// </summary>
        public GameWorld(string gameFolder)
        {
            foreach (Object leftOver in Resources.FindObjectsOfTypeAll<Object>()) if (!(leftOver is Component)) Object.Destroy(leftOver);
            Chainloader.PluginInfos.Clear();
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");

            // The game's prefabs sit under an inactive root, so they don't wake; copies of them do.
            GameObject prefabRoot = new GameObject("_GamePrefabs");
            prefabRoot.SetActive(false);
            _prefabRoot = prefabRoot.transform;

            // The running game's shaders, in use on a scene renderer.
            PieceShader = new Shader("Custom/Piece");
            PieceShader.AddProperty("_MainTex", ShaderPropertyType.Texture, default(Vector4));
            PieceShader.AddProperty("_Color", ShaderPropertyType.Color, new Vector4(1f, 1f, 1f, 1f));
            PieceShader.AddProperty("_Glossiness", ShaderPropertyType.Range, new Vector4(0.5f, 0f, 0f, 0f));
            PieceShader.AddProperty("_BumpScale", ShaderPropertyType.Float, new Vector4(1f, 0f, 0f, 0f));
            PieceShader.AddProperty("_Cull", ShaderPropertyType.Float, new Vector4(2f, 0f, 0f, 0f));
            VegetationShader = new Shader("Custom/Vegetation") { renderQueue = 2450 };
            VegetationShader.AddProperty("_MainTex", ShaderPropertyType.Texture, default(Vector4));
            VegetationShader.AddProperty("_Color", ShaderPropertyType.Color, new Vector4(1f, 1f, 1f, 1f));
            VegetationShader.AddProperty("_Cutoff", ShaderPropertyType.Range, new Vector4(0.5f, 0f, 0f, 0f));
            VegetationShader.AddProperty("_Cull", ShaderPropertyType.Float, default(Vector4));
            new GameObject("Terrain").AddComponent<MeshRenderer>().sharedMaterials = new[]
            {
                new Material(PieceShader) { name = "terrain_rock" },
                new Material(VegetationShader) { name = "terrain_grass" }
            };

            // The live mixer.
            AudioMixer mixer = new AudioMixer("Master");
            new AudioMixerGroup(mixer, "Master");
            Sfx = new AudioMixerGroup(mixer, "SFX");
            AudioMixerGroup ambient = new AudioMixerGroup(mixer, "Ambient");
            AudioMixerGroup music = new AudioMixerGroup(mixer, "Music");

            HammerTable = NewPrefab("_HammerPieceTable").AddComponent<PieceTable>();
            GameObject hammer = NewItem("Hammer");
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = HammerTable;
            foreach (string item in ItemNames) NewItem(item);
            foreach (string stationName in StationNames)
            {
                GameObject station = NewPrefab(stationName);
                station.AddComponent<Piece>().m_name = "$" + stationName;
                station.AddComponent<CraftingStation>().m_name = "$" + stationName;
                HammerTable.m_pieces.Add(station);
                ScenePrefabs.Add(station);
            }
            ScenePrefabs.Add(NewPrefab("Ravens"));
            foreach (string effectName in EffectNames)
            {
                GameObject effect = NewPrefab(effectName);
                if (effectName.StartsWith("sfx_", StringComparison.Ordinal))
                {
                    effect.AddComponent<AudioSource>().outputAudioMixerGroup = Sfx;
                    effect.AddComponent<ZSFX>();
                }
                ScenePrefabs.Add(effect);
            }

            // The game's managers, woken later in the game's order.
            Audio = NewManager<AudioMan>("_AudioMan");
            Audio.m_masterMixer = mixer;
            Audio.m_ambientMixer = ambient;
            Audio.m_musicMixer = music;
            Scene = NewManager<ZNetScene>("_NetScene");
            Scene.m_prefabs = ScenePrefabs;
            Db = NewManager<ObjectDB>("_ObjectDB");
            Db.m_items = Items;
            Net = new GameObject("_ZNet").AddComponent<ZNet>();
        }

        /// <summary>As BepInEx's chainloader: each plug-in class gets its table entry and a component on the manager object.</summary>
        public void LoadPlugins(Assembly assembly)
        {
            PluginObject = PluginObject ?? new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                PluginInfo info = new PluginInfo { Metadata = metadata };
                Chainloader.PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)PluginObject.AddComponent(type);
            }
        }

        /// <summary>
        /// The game's start-up: the language is set, then AudioMan, ObjectDB and ZNetScene wake; the
        /// item database is ready before the scene, as when a world is entered from the menu.
        /// </summary>
        public void Start(string language)
        {
            Localization.instance.SetupLanguage(language);
            Audio.gameObject.SetActive(true);
            Db.gameObject.SetActive(true);
            Scene.gameObject.SetActive(true);
        }

        /// <summary>Quitting: the plug-in's object is destroyed.</summary>
        public void UnloadPlugins()
        {
            Object.Destroy(PluginObject);
            PluginObject = null;
            Chainloader.PluginInfos.Clear();
        }

        private GameObject NewPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(_prefabRoot);
            return prefab;
        }

        private GameObject NewItem(string name)
        {
            GameObject item = NewPrefab(name);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            Items.Add(item);
            ScenePrefabs.Add(item);
            return item;
        }

        private static T NewManager<T>(string name) where T : Component
        {
            GameObject manager = new GameObject(name);
            manager.SetActive(false);
            return manager.AddComponent<T>();
        }
    }
}
