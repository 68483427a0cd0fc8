// The start: dotnet run --project example -- [game folder] [language]
// Plays BepInEx and the game around ZalraRio: loads the plug-in, runs the game's start-up, prints
// what a player would see, places the drawbridge and works it, then quits.
using System;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalraRio.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fixes number formatting, so the times and angles printed below always use a '.'
            // decimal point whatever the machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Both arguments are optional: with none, the game folder is "game" and the language
            // is "English"; any argument after the second is ignored.
            string gameFolder = args.Length > 0 ? args[0] : "game";
            string language = args.Length > 1 ? args[1] : "English";

            GameWorld world = new GameWorld(gameFolder);
            // The plug-in is loaded from the assembly that defines Launch, before Start, so it is
            // in place when the game's start-up runs with the chosen language.
            world.LoadPlugins(typeof(Launch).Assembly);
            world.Start(language);

            int owned = 0;
            // A piece counts as ZalraRio's when its prefab has a Piece component and its name ends
            // in "_bal" (ordinal, so case-sensitive); with 120 entries of which 40 match, the line
            // reads "120 pieces, 40 from ZalraRio".
            foreach (GameObject piece in world.HammerTable.m_pieces) if (piece.GetComponent<Piece>() != null && piece.name.EndsWith("_bal", StringComparison.Ordinal)) owned++;
            Console.WriteLine();
            Console.WriteLine("Hammer menu: " + world.HammerTable.m_pieces.Count + " pieces, " + owned + " from ZalraRio");
            // Each of these names must resolve to a prefab with a Piece component, because
            // PrintPiece reads it without a check.
            foreach (string name in new[] { "ashwood_roof26_bal", "stone_stair_railing_bal", "wood_gate_large_bal" }) PrintPiece(world.Scene.GetPrefab(name));

            GameObject wall = world.Scene.GetPrefab("woodwall_clean_bal");
            // Only the first shared material of the wall's MeshRenderer is shown.
            Material material = wall.GetComponent<MeshRenderer>().sharedMaterials[0];
            Console.WriteLine("Material " + material.name + " on " + wall.name + ": shader " + material.shader.name);
            // Takes the first entry of the wall's place effect; checking it against the scene's
            // prefab list tells whether it now points at the scene's own effect or still at the
            // object the bundle shipped.
            GameObject placeEffect = wall.GetComponent<Piece>().m_placeEffect.m_effectPrefabs[0].m_prefab;
            Console.WriteLine("Place effect of " + wall.name + ": " + placeEffect.name + (world.ScenePrefabs.Contains(placeEffect) ? " (the scene's prefab)" : " (the bundle's placeholder)"));
            AudioSource source = world.Scene.GetPrefab("sfx_queendoor_open1").GetComponent<AudioSource>();
            Console.WriteLine("sfx_queendoor_open1 plays through mixer group: " + (source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "<none>"));
            Console.WriteLine("Localization (" + language + "): $KEY_Use -> " + Localization.instance.Localize("$KEY_Use"));

            WorkDrawbridge(world);

            Console.WriteLine();
            world.UnloadPlugins();
            Console.WriteLine("Plug-in destroyed.");
        }

        private static void PrintPiece(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            string costs = string.Empty;
            // A ", " goes only before the second and later requirements: Wood 4 and Stone 2 give
            // "Wood x4, Stone x2", and a piece with no requirements gives an empty list.
            foreach (Piece.Requirement requirement in piece.m_resources) costs += (costs.Length > 0 ? ", " : string.Empty) + requirement.m_resItem.name + " x" + requirement.m_amount;
            Console.WriteLine("  " + prefab.name + ": station " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "<none>") + ", category " + piece.m_category + ", usage " + piece.m_usage + ", costs " + costs);
        }

        /// <summary>Places bridge_end_bal, opens it, tries it while it moves, and closes it again.</summary>
        private static void WorkDrawbridge(GameWorld world)
        {
            Console.WriteLine();
            // The clone is placed at (10, 0, 5) with no rotation; instantiating wakes it, so any
            // Awake of its components has run before the bridge is read.
            GameObject bridgeObject = Object.Instantiate(world.Scene.GetPrefab("bridge_end_bal"), new Vector3(10f, 0f, 5f), Quaternion.identity);
            BrivovelDrawBridge bridge = bridgeObject.GetComponent<BrivovelDrawBridge>();
            // A Player made on a fresh object is passed to every Interact call below.
            Player player = new GameObject("Player").AddComponent<Player>();
            // Newlines in the hover text become " | " so that it prints on one line.
            Console.WriteLine("Placed " + bridgeObject.name + ". Hover text: " + bridge.GetHoverText().Replace("\n", " | "));
            PrintBridge(world, bridge);

            // The first Interact starts the bridge moving, and the clock then runs for half the
            // animation, so the second Interact lands mid-motion and its effect shows in the lines
            // that follow.
            bridge.Interact(player, false, false);
            Tick(world, bridge, bridgeObject, bridge.m_animationSeconds / 2f);
            Console.WriteLine("Interact while moving:");
            bridge.Interact(player, false, false);
            // The other half plus 0.5 s lets the motion finish and shows a settled state; with
            // m_animationSeconds at 3, the two runs are 1.5 s and 2 s, which is 3 and 4 ticks.
            Tick(world, bridge, bridgeObject, bridge.m_animationSeconds / 2f + 0.5f);

            // A third Interact starts the motion back from rest; the full duration plus 0.5 s
            // covers all of it.
            bridge.Interact(player, false, false);
            Tick(world, bridge, bridgeObject, bridge.m_animationSeconds + 0.5f);
        }

        private static void Tick(GameWorld world, BrivovelDrawBridge bridge, GameObject bridgeObject, float seconds)
        {
            // Takes one 0.5 s step per pass for as long as the running total stays within seconds,
            // with 0.001 of slack for rounding: 1.5 gives 3 steps, 2.25 gives 4, and anything
            // under 0.5 gives none.
            for (float elapsed = 0.5f; elapsed <= seconds + 0.001f; elapsed += 0.5f)
            {
                // Only the network clock moves forward, by exactly one step, before Update is
                // sent; the message reaches the bridge object's own components, not its children.
                world.Net.m_netTime += 0.5;
                bridgeObject.SendMessage("Update");
                PrintBridge(world, bridge);
            }
        }

        private static void PrintBridge(GameWorld world, BrivovelDrawBridge bridge)
        {
            // The angle is how far the left pivot's local rotation has turned from identity, in
            // degrees; a pivot turned 90 degrees about any axis prints "90.0".
            Console.WriteLine("  t=" + world.Net.m_netTime.ToString("0.0") + "s  " + bridge.GetState() + ", left pivot " + Quaternion.Angle(Quaternion.identity, bridge.m_leftPivot.localRotation).ToString("0.0") + " degrees");
        }
    }
}
