/*
 * Drives each job of the plug-in end to end on a fresh TestGame, always inside a using block so
 * the game is disposed even when an assertion throws. Most tests call Started to load and start
 * the world in one step. The tests that must change the scene or loaded assets first call Load,
 * change things, and then start the scene and object database themselves. Assertions read the
 * game's captured log, the plug-in's static registries, Harmony's patch owners and the components
 * on scene prefabs. Costs and Advance are shared with RuleTests, which compares recipes through
 * Costs and moves the drawbridge through Advance.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZalraRio.Example;

namespace ZalraRio.Tests
{
    /// <summary>One test for each job of the plug-in, started as the example starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Resolved once by name and kept static, so the start and shutdown tests ask Harmony about
        /// the same MethodInfo when they check whether the plug-in still owns a patch on it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SceneAwake = AccessTools.Method(typeof(ZNetScene), "Awake");

        [Fact]
        public void Start_LoadsEveryPieceAndPatchesTheGame()
        {
            using (TestGame game = new TestGame())
            {
                // Only Load is called. The checks below need the assets loaded and the patches
                // applied, not a running scene.
                game.Load();

                // The expected other count of 1 is the single extra asset. The scene test finds it
                // as AssetRegistry.Other[0], sfx_queendoor_open1.
                Assert.Contains("[Info:ZalraRio] Assets loaded: buildPieces=" + BuildPieceList.buildPieces.Length + ", other=1.", game.Log);
                // The start line is checked in two pieces, the version prefix and the "
                // initialized." ending, so the text the plug-in writes between them is not pinned.
                Assert.Contains("[Info:ZalraRio] ZalraRio 1.5.3 | ", game.Log);
                Assert.Contains(" initialized.", game.Log);
                // Any error-level line fails the test, so a start that logs an error but otherwise
                // finishes still counts as broken.
                Assert.DoesNotContain("[Error", game.Log);
                Assert.Equal(4, ShaderReplacment.materialsInPrefabs.Count);
                Assert.Contains(Launch.PluginGUID, Harmony.GetPatchInfo(SceneAwake).Owners);
                Assert.Contains(Launch.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Localization), "SetupLanguage")).Owners);
            }
        }

        [Fact]
        public void SceneRegistration_AddsOwnedPrefabsToTheScene()
        {
            using (TestGame game = new TestGame())
            {
                // Counted before Started, so this is the test world's own prefab count, before
                // anything is registered.
                int gamePrefabs = game.World.ScenePrefabs.Count;
                game.Started();

                // With a build-piece list of length L, the scene grows from gamePrefabs to
                // gamePrefabs + L + 1: every listed piece plus the one other asset, and nothing
                // counted twice.
                Assert.Equal(gamePrefabs + BuildPieceList.buildPieces.Length + 1, game.World.Scene.m_prefabs.Count);
                // Assert.Same rather than Equal: the scene must hold the very object the registry
                // loaded, not a copy or a game prefab of the same name.
                Assert.Same(AssetRegistry.BuildPieces.Find(p => p.name == "bridge_end_bal"), game.Prefab("bridge_end_bal"));
                Assert.Same(AssetRegistry.Other[0], game.Prefab("sfx_queendoor_open1"));
                // Every listed piece is registered here because nothing in the default world
                // clashes. RuleTests shows the count dropping by two when names or hashes clash.
                Assert.Equal(BuildPieceList.buildPieces.Length, AssetRegistry.RegisteredBuildPieces.Count);
            }
        }

        [Fact]
        public void HammerMenu_OffersThePiecesOnEveryHammerWithRavens()
        {
            using (TestGame game = new TestGame())
            {
                GameObject ironHammer = game.AddScenePrefab("HammerIron");
                ironHammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new GameObject("_IronTable").AddComponent<PieceTable>();
                game.World.Items.Add(ironHammer);
                game.Started();

                foreach (GameObject piece in AssetRegistry.RegisteredBuildPieces) Assert.Contains(piece, game.World.HammerTable.m_pieces);
                // The table must hold exactly the world's station entries plus one per listed
                // piece. With two hammers in play, this shows no piece was added twice.
                Assert.Equal(GameWorld.StationNames.Length + BuildPieceList.buildPieces.Length, game.World.HammerTable.m_pieces.Count);
                Assert.Same(game.World.HammerTable, ironHammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
                // The piece's GuidePoint child must point at the scene's Ravens prefab, not at a
                // bundled copy.
                GuidePoint guide = game.Prefab("wood_raven_bal").transform.Find("GuidePoint").GetComponent<GuidePoint>();
                Assert.Same(game.Prefab("Ravens"), guide.m_ravenPrefab);
            }
        }

        [Fact]
        public void Recipes_SetWhenObjectDbIsReadyAfterTheScene()
        {
            using (TestGame game = new TestGame())
            {
                game.Load();
                // SetupLanguage is called directly, so the patched language setup runs before the
                // scene is activated.
                Localization.instance.SetupLanguage("English");
                game.World.Scene.gameObject.SetActive(true);
                Assert.Empty(game.Prefab("ashwood_roof26_bal").GetComponent<Piece>().m_resources);
                // Activating the database is what fills in the recipes checked below.
                game.World.Db.gameObject.SetActive(true);

                Piece roof = game.Prefab("ashwood_roof26_bal").GetComponent<Piece>();
                Assert.Same(game.Prefab("piece_workbench").GetComponent<CraftingStation>(), roof.m_craftingStation);
                Assert.Equal(Piece.PieceCategory.BuildingWorkbench, roof.m_category);
                Assert.Equal(Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Roof, roof.m_usage);
                // Costs writes each requirement as name:amount in recipe order, so this pins both
                // the items and their order: two Wood, then one Grausten.
                Assert.Equal("Wood:2 Grausten:1", Costs(roof));
                Piece stair = game.Prefab("stone_stair_railing_bal").GetComponent<Piece>();
                Assert.Same(game.Prefab("piece_stonecutter").GetComponent<CraftingStation>(), stair.m_craftingStation);
                Assert.Equal(Piece.PieceCategory.BuildingStonecutter, stair.m_category);
                Piece cheese = game.Prefab("CheeseBlock_bal").GetComponent<Piece>();
                Assert.Equal(Piece.PieceCategory.Meads, cheese.m_category);
                Assert.Equal(Piece.UsageTagFlags.FoodBuff | Piece.UsageTagFlags.MeadBuff, cheese.m_usage);
                // configured must equal the full list length and failed must be 0. A single piece
                // left unconfigured changes this line.
                Assert.Contains("Build-piece configuration finished: configured=" + BuildPieceList.buildPieces.Length + ", failed=0.", game.Log);
            }
        }

        [Fact]
        public void Effects_ReboundToTheScenesPrefabsAndMissingOnesSummarisedOnce()
        {
            using (TestGame game = new TestGame())
            {
                // The destroyed-metal effect is removed from the scene before start, so that
                // effect has no scene prefab to be rebound to.
                game.World.ScenePrefabs.RemoveAll(p => p.name == "vfx_destroyed_metal");
                game.Started();

                // Both place-effect entries must point at objects from the scene's prefab list
                // after rebinding.
                EffectList.EffectData[] place = game.Prefab("woodwall_clean_bal").GetComponent<Piece>().m_placeEffect.m_effectPrefabs;
                Assert.Contains(place[0].m_prefab, game.World.ScenePrefabs);
                Assert.Contains(place[1].m_prefab, game.World.ScenePrefabs);
                EffectList.EffectData destroyed = AssetRegistry.BuildPieces.Find(p => p.name == "wood_iron_gate_large_bal").GetComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs[0];
                Assert.Equal("vfx_destroyed_metal", destroyed.m_prefab.name);
                Assert.DoesNotContain(destroyed.m_prefab, game.World.ScenePrefabs);
                // Exactly one warning line: missing effects are gathered into one summary with a
                // count of 1 and the name, not one warning per effect.
                Assert.Single(game.Log.Split('\n'), line => line.StartsWith("[Warning:ZalraRio] Effect prefabs missing from the scene (1)", StringComparison.Ordinal) && line.Contains("vfx_destroyed_metal"));
            }
        }

        [Fact]
        public void Audio_OwnedSourcesPlayThroughTheLiveSfxGroup()
        {
            using (TestGame game = new TestGame())
            {
                game.Started();

                // Same, not Equal: the door sound must use the world's live Sfx group object.
                Assert.Same(game.World.Sfx, game.Prefab("sfx_queendoor_open1").GetComponent<AudioSource>().outputAudioMixerGroup);
            }
        }

        [Fact]
        public void Shaders_PlaceholderMaterialsMoveToTheGamesShaders()
        {
            using (TestGame game = new TestGame())
            {
                game.Started();

                // The stub Material keeps a value across a shader swap only for properties the new
                // shader also declares. So the colour and cutoff checks here also show that the
                // game's piece and vegetation shaders declare _Color and _Cutoff.
                Material wood = game.Prefab("woodwall_clean_bal").GetComponent<MeshRenderer>().sharedMaterials[0];
                Assert.Same(game.World.PieceShader, wood.shader);
                Assert.Equal(new Color(0.55f, 0.4f, 0.25f, 1f), wood.GetColor("_Color"));
                Material moss = game.Prefab("bush_roof_bal").GetComponent<MeshRenderer>().sharedMaterials[0];
                Assert.Same(game.World.VegetationShader, moss.shader);
                Assert.Equal(0.5f, moss.GetFloat("_Cutoff"));
                // The name lookup must return the world's shader object itself, the one the wood
                // material was moved to.
                Assert.Same(game.World.PieceShader, ShaderReplacment.GetShaderByName("Custom/Piece"));
            }
        }

        [Fact]
        public void Translations_ReachTheSelectedLanguage()
        {
            using (TestGame game = new TestGame())
            {
                // English is written too, so the check below shows the selected German file wins
                // over English for a key both define.
                game.WriteTranslation("English", "{\"KEY_Use\": \"E\"}");
                game.WriteTranslation("German", "{\"KEY_Use\": \"Benutzen\", \"piece_bridge\": \"Zugbrücke\"}");
                game.Started("German");

                // The lookup is asked for lowercase "german" while the file is named German, so
                // language names must match regardless of case.
                Assert.Equal("Benutzen", BrivovelTranslator.getLanguage("german")["KEY_Use"]);
                // Both $ tokens are replaced from the German file in one Localize call.
                Assert.Equal("Zugbrücke: Benutzen", Localization.instance.Localize("$piece_bridge: $KEY_Use"));
            }
        }

        [Fact]
        public void Drawbridge_OpensAndClosesOverItsAnimationTime()
        {
            using (TestGame game = new TestGame())
            {
                game.Started();
                BrivovelDrawBridge bridge = game.PlaceBridge(Vector3.zero);
                GameObject placed = bridge.gameObject;
                Player player = new GameObject("Player").AddComponent<Player>();
                // Before the first toggle the hover text offers Open, with the key still in
                // $KEY_Use form.
                Assert.Contains("$KEY_Use</b></color>] Open", bridge.GetHoverText());

                Assert.True(bridge.Interact(player, false, false));
                // 1.5 s is three half-second ticks. The bridge is still Opening at about 35
                // degrees, half of the 70 reached at 3 s, so opening runs at a steady 70/3, about
                // 23.3 degrees a second.
                Advance(game, placed, 1.5);
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Opening, bridge.GetState());
                Assert.Equal(35f, Quaternion.Angle(Quaternion.identity, bridge.m_leftPivot.localRotation), 1);
                Assert.Equal(35f, Quaternion.Angle(Quaternion.identity, bridge.m_rightPivot.localRotation), 1);
                Assert.Contains("Moving", bridge.GetHoverText());
                Advance(game, placed, 1.5);
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Open, bridge.GetState());
                Assert.Equal(70f, Quaternion.Angle(Quaternion.identity, bridge.m_leftPivot.localRotation), 1);

                bridge.Interact(player, false, false);
                // Closing starts on the same call, without any time passing.
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Closing, bridge.GetState());
                // Closing takes the same 3 s, back to 0 degrees.
                Advance(game, placed, 3.0);
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Closed, bridge.GetState());
                Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, bridge.m_leftPivot.localRotation), 1);
                // Each toggle created its start effect (the gate sound) at the bridge.
                Assert.Equal(2, Array.FindAll(Resources.FindObjectsOfTypeAll<ZSFX>(), s => s.gameObject.name == "sfx_queendoor_open1(Clone)").Length);
            }
        }

        [Fact]
        public void Diagnostics_WhenEnabledWriteTheReports()
        {
            using (TestGame game = new TestGame(diagnostics: true))
            {
                game.Started();

                // Reports are written to a ZalraRio-diagnostics folder under the config folder.
                string reports = Path.Combine(game.ConfigFolder, "ZalraRio-diagnostics");
                foreach (string report in new[] { "ZalraRio_RuntimeIdentity.txt", "BuildPiece_Requirements.txt", "AudioRouting.txt", "MossRoof_Materials.txt" })
                    Assert.True(File.Exists(Path.Combine(reports, report)), report);
                string summary = File.ReadAllText(Path.Combine(reports, "CompatibilitySummary.txt"));
                // Each station is matched with its trailing newline, so a value that only starts
                // with the expected one fails. heavyWorkbench maps to piece_workbench here because
                // the default world has no heavy workbench.
                foreach (string station in new[] { "workbench=piece_workbench", "heavyWorkbench=piece_workbench", "forge=forge", "blackforge=blackforge", "stoneCutter=piece_stonecutter" })
                    Assert.Contains("Station." + station + "\n", summary);
                Assert.Contains("UnresolvedShaderFamilies=0", File.ReadAllText(Path.Combine(reports, "ZalraRio_ShaderReplacement.txt")));
                Assert.Contains("[Debug:ZalraRio] [PrefabRegistry] Registered construction-owned build pieces=", game.Log);
            }
            using (TestGame game = new TestGame())
            {
                game.Started();

                // With diagnostics off, the folder must not be created at all.
                Assert.False(Directory.Exists(Path.Combine(game.ConfigFolder, "ZalraRio-diagnostics")));
                Assert.DoesNotContain("[Debug:", game.Log);
                // The setting is written to the plug-in's .cfg file even when left at its default
                // of false.
                Assert.Contains("Enable detailed diagnostics = false", File.ReadAllText(Path.Combine(game.ConfigFolder, Launch.PluginGUID + ".cfg")));
            }
        }

        [Fact]
        public void OverhaulAddOn_PresentIsReportedUsedAndFallbacksWarn()
        {
            using (TestGame game = new TestGame(diagnostics: true))
            {
                // The add-on is made to look installed by placing a PluginInfo under its GUID in
                // the Chainloader's table before start.
                Chainloader.PluginInfos[BaoCompatibilityService.BaoGuid] = new PluginInfo { Metadata = new BepInPlugin(BaoCompatibilityService.BaoGuid, "Overhaul", "2.1.0") };
                GameObject heavy = game.AddScenePrefab("piece_heavy_workbench_bal");
                heavy.AddComponent<CraftingStation>();
                game.Started();

                Assert.Contains("BAO=present 2.1.0", File.ReadAllText(Path.Combine(game.ConfigFolder, "ZalraRio-diagnostics", "CompatibilitySummary.txt")));
                // With the add-on present, a missing Blackwood falls back to Wood, and this is
                // warned about rather than passed over silently.
                Assert.Contains("[Warning:ZalraRio] Requirement item 'Blackwood' unavailable while BAO is present. Using 'Wood' compatibility fallback.", game.Log);
                Assert.Same(heavy.GetComponent<CraftingStation>(), game.Prefab("ashwood_roof26_bal").GetComponent<Piece>().m_craftingStation);
            }
        }

        [Fact]
        public void Shutdown_UndoesEverythingAndASecondStartWorks()
        {
            using (TestGame game = new TestGame())
            {
                game.Started();
                // Unloading the plug-ins inside the same game is what the checks below measure.
                game.World.UnloadPlugins();

                // GetPatchInfo returns null once no patch at all is left on the method, so a null
                // counts as a pass, as does a patch list without this plug-in among its owners.
                Assert.True(Harmony.GetPatchInfo(SceneAwake) == null || !Harmony.GetPatchInfo(SceneAwake).Owners.Contains(Launch.PluginGUID));
                Assert.Empty(AssetRegistry.RegisteredBuildPieces);
                Assert.Empty(ShaderReplacment.materialsInPrefabs);
                Assert.Equal(0, RuntimeRegistry.Prefabs.Count);
                Assert.Null(TableMapper.workbench);
            }
            // A second game in the same process must configure every piece and repair shaders
            // again. This shows the static state cleared above does not block a restart.
            using (TestGame game = new TestGame())
            {
                game.Started();

                Assert.Contains("Build-piece configuration finished: configured=" + BuildPieceList.buildPieces.Length + ", failed=0.", game.Log);
                Assert.Same(game.World.PieceShader, game.Prefab("woodwall_clean_bal").GetComponent<MeshRenderer>().sharedMaterials[0].shader);
            }
        }

        /// <summary>
        /// Joins the requirements as "Name:Amount" in m_resources order, separated by single
        /// spaces; an empty recipe gives an empty string. Example: Wood×2 then Grausten×1 gives
        /// "Wood:2 Grausten:1".
        /// </summary>
        internal static string Costs(Piece piece)
        {
            return string.Join(" ", Array.ConvertAll(piece.m_resources, r => r.m_resItem.name + ":" + r.m_amount));
        }

        internal static void Advance(TestGame game, GameObject placed, double seconds)
        {
            // Time moves in whole half-second ticks, so a request that is not a multiple rounds
            // up: 1.2 s runs at elapsed 0, 0.5 and 1.0, three ticks or 1.5 s. The 0.001 margin
            // lets a value just above a multiple, such as 1.0005, count as that multiple: two
            // ticks, not three.
            for (double elapsed = 0; elapsed < seconds - 0.001; elapsed += 0.5)
            {
                // Network time is advanced before Update is sent, so each Update sees the new
                // time. SendMessage drives the component with no player loop running.
                game.World.Net.m_netTime += 0.5;
                placed.SendMessage("Update");
            }
        }
    }
}
