/*
 * Tests the rules and failure paths behind the jobs: refused registrations on name or stable-hash
 * clashes, the order and amounts of recipe fallbacks, kept usage tags, shader candidate order and
 * cutout repair, audio routing by group name, partial translation loading and drawbridge refusals.
 * Each case uses a fresh TestGame. Where a rule needs assets changed after loading but before the
 * world starts, the test calls Load, edits the AssetRegistry objects, then World.Start. Recipes
 * are compared as text through JobTests.Costs, and the bridge is moved with JobTests.Advance.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Xunit;

namespace ZalraRio.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Registration_RefusesNameAndHashClashesWithoutRenaming()
        {
            using (TestGame game = new TestGame())
            {
                GameObject gameFence = game.AddScenePrefab("wood_fence_bal");
                // "fx_eyfh2jq" has the same stable hash as "stone_pole_bal".
                GameObject hashTwin = game.AddScenePrefab("fx_eyfh2jq");
                game.Started();

                Assert.Same(gameFence, game.Prefab("wood_fence_bal"));
                Assert.Contains("[Warning:ZalraRio] Prefab ID conflict for 'wood_fence_bal'.", game.Log);
                // A hash collision is logged as an error and names both prefabs, the refused one
                // and the one that already owns the hash.
                Assert.Contains("[Error:ZalraRio] SAVE-SAFETY: stable hash collision prevents registration of 'stone_pole_bal' because hash is already owned by 'fx_eyfh2jq'.", game.Log);
                Assert.DoesNotContain(AssetRegistry.RegisteredBuildPieces, p => p.name == "wood_fence_bal" || p.name == "stone_pole_bal");
                Assert.DoesNotContain(game.World.HammerTable.m_pieces, p => p.name == "stone_pole_bal");
                // Exactly the two clashing pieces are left out; every other listed piece still
                // registers.
                Assert.Equal(BuildPieceList.buildPieces.Length - 2, AssetRegistry.RegisteredBuildPieces.Count);
                // The refused pieces are not renamed to get around the clash: every loaded piece
                // still has a name from the list.
                Assert.All(AssetRegistry.BuildPieces, p => Assert.Contains(p.name, BuildPieceList.buildPieces));

                // A fresh index shows the hash rule on its own. The first prefab to claim a hash
                // wins, and the second is refused and leaves no entry under its own name.
                PrefabRuntimeIndex index = new PrefabRuntimeIndex();
                Assert.True(index.Register(hashTwin));
                Assert.False(index.Register(AssetRegistry.BuildPieces.Find(p => p.name == "stone_pole_bal")));
                Assert.Null(index.Find("stone_pole_bal"));
            }
        }

        [Fact]
        public void Recipes_ResolveThroughAliasAlternateAndFallbacksWithWoodLast()
        {
            // With no second argument, BellMetal_bal expands to Brass_bal first, then itself, then
            // Bronze, and always ends with Wood.
            Assert.Equal(new[] { "Brass_bal", "BellMetal_bal", "Bronze", "Wood" }, PrefabIdCompatibilityService.EnumerateCandidates("BellMetal_bal", null));
            // A blank name gives only the Wood fallback.
            Assert.Equal(new[] { "Wood" }, PrefabIdCompatibilityService.EnumerateCandidates(" ", null));

            using (TestGame game = new TestGame())
            {
                game.Started();

                // Clay_bal is missing: the named alternate comes with its own amount.
                Assert.Equal("Flint:10", JobTests.Costs(PieceOf(game, "clay_slab_wall4x4_bal")));
                // This piece resolves to two Wood.
                Assert.Equal("Wood:2", JobTests.Costs(PieceOf(game, "ashwood_decowall_divider_bal")));
            }
            using (TestGame game = new TestGame())
            {
                // Flint, Wood and Grausten are removed from both the item list and the scene. This
                // takes away the alternate, the last fallback and the column's item, so only Stone
                // stays available.
                foreach (string item in new[] { "Flint", "Wood", "Grausten" })
                {
                    game.World.Items.RemoveAll(p => p.name == item);
                    game.World.ScenePrefabs.RemoveAll(p => p.name == item);
                }
                game.Load();
                Piece column = AssetRegistry.BuildPieces.Find(p => p.name == "grausten_round_column_bal").GetComponent<Piece>();
                column.m_resources = new[] { new Piece.Requirement { m_resItem = game.World.Db.m_items.Find(p => p.name == "Stone").GetComponent<ItemDrop>(), m_amount = 3 } };
                game.World.Start("English");

                // Without the alternate, Clay_bal's standalone fallback takes the primary amount.
                Assert.Equal("Stone:16", JobTests.Costs(PieceOf(game, "clay_slab_wall4x4_bal")));
                // Nothing resolves, not even Wood: the serialized recipe stays.
                Assert.Equal("Stone:3", JobTests.Costs(column));
                // The failure is logged as an error naming the unresolved item, and configuration
                // goes on.
                Assert.Contains("[Error:ZalraRio] Requirement item 'Grausten' is missing and no valid canonical/standalone fallback was found.", game.Log);
            }
        }

        [Fact]
        public void UsageTags_SetTagsAreKept()
        {
            using (TestGame game = new TestGame())
            {
                game.Load();
                // A tag set on the loaded piece before start must survive configuration.
                AssetRegistry.BuildPieces.Find(p => p.name == "stone_stair_railing_bal").GetComponent<Piece>().m_usage = Piece.UsageTagFlags.Decoration;
                game.World.Start("English");

                Assert.Equal(Piece.UsageTagFlags.Decoration, PieceOf(game, "stone_stair_railing_bal").m_usage);
                // The left railing, left untouched, gets the default Building, Stair and Support
                // tags.
                Assert.Equal(Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Stair | Piece.UsageTagFlags.Support, PieceOf(game, "stone_stair_railing_left_bal").m_usage);
            }
        }

        [Fact]
        public void Shaders_CandidateOrderCutoutRepairAndUnresolvedDummies()
        {
            using (TestGame game = new TestGame())
            {
                game.Started();
                Shader unlit2 = new Shader("Particles/Standard Unlit2");
                Shader unlit = new Shader("Particles/Standard Unlit");
                Material particles = new Material(new Shader("Brivovel/Particles/Standard Unlit")) { name = "sparks" };
                Shader dummyVegetation = new Shader("Brivovel/Vegetation");
                // The placeholder declares _Cutoff and _Cull, so the stub material keeps the
                // values set below until its shader is swapped.
                dummyVegetation.AddProperty("_Cutoff", ShaderPropertyType.Range, default(Vector4));
                dummyVegetation.AddProperty("_Cull", ShaderPropertyType.Float, default(Vector4));
                Material leaves = new Material(dummyVegetation) { name = "leaves" };
                leaves.SetFloat("_Cutoff", 1.3f);
                leaves.SetFloat("_Cull", 2f);
                Material unknown = new Material(new Shader("Brivovel/Nothing")) { name = "nothing" };
                GameObject prefab = new GameObject("test_prefab");
                prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { particles, leaves, unknown };
                // Replace only collects the prefab's materials; the forced refresh is the step
                // that swaps shaders, so the two run in this order.
                ShaderReplacment.Replace(prefab);
                ShaderReplacment.ForceRefreshAndRunMaterialFix();

                Assert.Same(unlit2, particles.shader);
                Assert.Same(game.World.VegetationShader, leaves.shader);
                Assert.Equal(1f, leaves.GetFloat("_Cutoff"));
                // Render state is the target's own, not the placeholder's.
                Assert.Equal(0f, leaves.GetFloat("_Cull"));
                Assert.Equal("Brivovel/Nothing", unknown.shader.name);
                Assert.Contains("FINAL unresolved shader mapping: dummy='Brivovel/Nothing', checked=[Custom/Nothing], affectedMaterials=[nothing]", game.Log);

                UnityEngine.Object.Destroy(unlit2);
                // A second forced refresh looks the candidates up again instead of keeping the
                // first result, so the destroyed Unlit2 is passed over.
                ShaderReplacment.ForceRefreshAndRunMaterialFix();
                Assert.Same(unlit, particles.shader);
            }
        }

        [Fact]
        public void Audio_LiveGroupsKeptAndOthersRoutedByName()
        {
            using (TestGame game = new TestGame())
            {
                game.Load();
                // The world's live ambient group. It is set on the door before start to show that
                // a live group is left alone.
                AudioMixerGroup liveAmbient = game.World.Audio.m_ambientMixer;
                AudioMixer editorMixer = new AudioMixer("EditorMixer");
                AudioSource door = AssetRegistry.Other[0].GetComponent<AudioSource>();
                door.outputAudioMixerGroup = liveAmbient;
                // These groups belong to a separate mixer and are routed by group name: Ambient to
                // the live ambient group, MusicLoop to the music group, and any other name, such
                // as Master, to Sfx.
                AudioSource wind = AddSource("woodwall_clean_bal", new AudioMixerGroup(editorMixer, "Ambient"));
                AudioSource song = AddSource("wood_raven_bal", new AudioMixerGroup(editorMixer, "MusicLoop"));
                AudioSource hammer = AddSource("stone_pole_bal", new AudioMixerGroup(editorMixer, "Master"));
                game.World.Start("English");

                Assert.Same(liveAmbient, door.outputAudioMixerGroup);
                Assert.Same(liveAmbient, wind.outputAudioMixerGroup);
                Assert.Same(game.World.Audio.m_musicMixer, song.outputAudioMixerGroup);
                Assert.Same(game.World.Sfx, hammer.outputAudioMixerGroup);
            }
        }

        [Fact]
        public void Translations_AMalformedFileLeavesTheOthersLoaded()
        {
            using (TestGame game = new TestGame())
            {
                // Truncated JSON. It must fail on its own, logging the full file path, while the
                // other two files still load.
                game.WriteTranslation("Broken", "{ \"KEY_Use\": ");
                game.WriteTranslation("English", "{\"KEY_Use\": \"E\", \"empty\": null}");
                game.WriteTranslation("German", "{\"KEY_Use\": \"Benutzen\"}");
                game.Started();

                Assert.Contains("[Error:ZalraRio] Failed to load translation file '" + Path.Combine(game.ConfigFolder, "ZalraRio-translation", "Broken.json") + "'", game.Log);
                Assert.Null(BrivovelTranslator.getLanguage("Broken"));
                Assert.Equal("E", BrivovelTranslator.getLanguage("English")["KEY_Use"]);
                Assert.Equal(string.Empty, BrivovelTranslator.getLanguage("English")["empty"]);
                Assert.Equal("Benutzen", BrivovelTranslator.getLanguage("German")["KEY_Use"]);
                // Started is given no language here, and $KEY_Use localises to the English value.
                Assert.Equal("E", Localization.instance.Localize("$KEY_Use"));
            }
        }

        [Fact]
        public void Drawbridge_RefusesWhileMovingAndInsideADenyingWard()
        {
            using (TestGame game = new TestGame())
            {
                game.Started();
                // The bridge stands at x=50 and the ward's stone at x=45, five units away.
                BrivovelDrawBridge bridge = game.PlaceBridge(new Vector3(50f, 0f, 0f));
                GameObject placed = bridge.gameObject;
                Player player = new GameObject("Player").AddComponent<Player>();
                GameObject wardObject = new GameObject("guard_stone");
                wardObject.transform.position = new Vector3(45f, 0f, 0f);
                PrivateArea ward = wardObject.AddComponent<PrivateArea>();

                // Before the ward permits the player, Interact still returns true but the bridge
                // stays Closed.
                Assert.True(bridge.Interact(player, false, false));
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Closed, bridge.GetState());
                ward.m_localPlayerPermitted = true;
                // With the permit set, a call with the second flag true is refused.
                Assert.False(bridge.Interact(player, true, false));
                Assert.True(bridge.Interact(player, false, false));
                JobTests.Advance(game, placed, 1.0);
                // A second Interact while the bridge is moving returns true, but only shows the
                // moving message: the state stays Opening.
                Assert.True(bridge.Interact(player, false, false));

                Assert.Contains("[Center] Bridge is moving", game.Log);
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Opening, bridge.GetState());
                // Two more seconds make three in all, the full opening time seen in JobTests.
                JobTests.Advance(game, placed, 2.0);
                Assert.Equal(BrivovelDrawBridge.DrawBridgeState.Open, bridge.GetState());
            }
        }

        private static Piece PieceOf(TestGame game, string name)
        {
            // Looks up the prefab the scene now holds under the name, so for a name the plug-in
            // was refused this is the game's own object.
            return game.Prefab(name).GetComponent<Piece>();
        }

        private static AudioSource AddSource(string pieceName, AudioMixerGroup group)
        {
            // Added to the registry's loaded piece, not the scene's copy, so the test must call
            // this after Load and before World.Start for routing to see the source.
            AudioSource source = AssetRegistry.BuildPieces.Find(p => p.name == pieceName).AddComponent<AudioSource>();
            source.outputAudioMixerGroup = group;
            return source;
        }
    }
}
