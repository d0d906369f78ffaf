/*
 * Tests the plug-in end to end against a scene rebuilt for each test. Loaded builds it, clears the
 * captured log lines, adds the plug-in and runs one frame before the local player exists. Scene
 * then drives frames, key presses, walks and waits. The asserts read pins, on-screen messages, log
 * lines, zoom values, table data, trail segments, dungeon-picture pixels and GPS text. The last
 * test patches with its own Harmony instance, using the two patch classes at the end.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using MapHeim;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// src/ keeps its state in statics, as a plug-in may: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapHeim.Tests
{
    // A new world, and the plug-in loaded into it as the loader does.
    internal sealed class Loaded : IDisposable
    {
        /// <summary>
        /// Kept so tests can read the plug-in's settings, change them, or destroy its object to
        /// unload it.
        /// </summary>
        public readonly MapHeimPlugin Plugin;

        public Loaded()
        {
            Scene.Build();
            // Lines is static, so without this a test would see log output left by the one before
            // it.
            ManualLogSource.Lines.Clear();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<MapHeimPlugin>();
            // The plug-in loads before the player spawns, as in the game: its first frame has no player.
            Player.m_localPlayer = null;
            Scene.Frame();
            // Restored only after the first frame, so every later frame runs with a player.
            Player.m_localPlayer = Scene.Player;
        }

        /// <summary>
        /// Writes through BoxedValue while the game runs, so a test sees the plug-in react to a
        /// changed setting on a later frame or scan.
        /// </summary>
        public void Set(string section, string key, object value) { Plugin.Config[section, key].BoxedValue = value; }

        /// <summary>
        /// Destroying the object is what unloads the plug-in, as the first test shows. The
        /// activeSelf guard skips the call when the object is no longer active.
        /// </summary>
        public void Dispose() { if (Plugin.gameObject.activeSelf) Object.Destroy(Plugin.gameObject); }
    }

    public class JobTests
    {
        /// <summary>
        /// The attacker is the local player; AHitByAnotherAttackerPinsNothing shows a hit from
        /// anyone else adds no pin.
        /// </summary>
        private static void StrikeAsPlayer(MineRock5 rock) { rock.Damage(new HitData { m_attacker = Scene.Player }); }

        [Fact]
        public void LoadBindsEverySettingPatchesTheOreHitAndUnloadRemovesThePatch()
        {
            using (var game = new Loaded())
            {
                // Boxed values are compared with Equals, so each expected value needs the
                // setting's exact type: 1f and 1 are not equal.
                var defaults = new (string, string, object)[]
                {
                    ("Zoom", "ZoomInKey", KeyCode.RightBracket), ("Zoom", "ZoomOutKey", KeyCode.LeftBracket), ("Zoom", "CtrlScrollZoom", true), ("Zoom", "Zoom", 1f),
                    ("Trail", "ShowTrail", true), ("Trail", "Seconds", 90f), ("Trail", "Color", new Color(1f, 0.82f, 0.25f)), ("Trail", "Width", 2f),
                    ("Dungeon", "DungeonMap", true), ("Dungeon", "ViewFeet", 10f), ("Dungeon", "ShownMeters", 40f),
                    ("GPS", "ShowGps", true), ("GPS", "GpsKey", KeyCode.G), ("GPS", "ArriveMeters", 8f),
                    ("AutoPins", "Enabled", true), ("AutoPins", "Runestones", true), ("AutoPins", "Dungeons", true), ("AutoPins", "Structures", true),
                    ("AutoPins", "OreDeposits", true), ("AutoPins", "LocationRadius", 40f), ("AutoPins", "DepositRadius", 6f),
                    ("AutoPins", "OreKeywords", "copper,tin,silver,obsidian,meteorite"),
                };
                foreach (var (section, key, value) in defaults) Assert.Equal(value, game.Plugin.Config[section, key].BoxedValue);
                Assert.Contains("[Info: MapHeim] MapHeim 0.3.2 loaded", ManualLogSource.Lines);

                StrikeAsPlayer(Scene.Rock("rock4_copper", 50f, 50f));
                // The player's hit on a copper rock adds exactly one pin.
                Assert.Equal("Copper deposit", Assert.Single(Scene.Map.m_pins).m_name);

                Object.Destroy(game.Plugin.gameObject);
                StrikeAsPlayer(Scene.Rock("rock4_copper", 500f, 500f));
                // The pin count stays at 1 because the patch went away with the plug-in.
                Assert.Single(Scene.Map.m_pins);
            }
        }

        [Fact]
        public void ZoomKeyStepsTheSmallMapButNotWhileTypingAndStopsAtSix()
        {
            using (new Loaded())
            {
                Scene.Press(KeyCode.RightBracket);
                Assert.Contains("[TopLeft] Map zoom 1.25x", Scene.Player.m_messages);
                // The small map's zoom is 0.01 divided by the zoom factor: 0.01 / 1.25 = 0.008.
                Assert.Equal(0.01f / 1.25f, Scene.Map.m_smallZoom, 5);

                Console.m_visible = true;
                Scene.Press(KeyCode.RightBracket);
                Console.m_visible = false;
                TextInput.m_visible = true;
                Scene.Press(KeyCode.RightBracket);
                TextInput.m_visible = false;
                // Presses made while the console or a text input is visible are ignored, so the
                // factor stays at 1.25.
                Assert.Equal(1.25f, MapHeimPlugin.Zoom.Value);

                for (var i = 0; i < 12; i++) Scene.Press(KeyCode.RightBracket);
                // The factor stops at exactly 6 instead of going past it, leaving the small map at
                // 0.01 / 6 ≈ 0.00167.
                Assert.Equal(6f, MapHeimPlugin.Zoom.Value);
                Assert.Equal(0.01f / 6f, Scene.Map.m_smallZoom, 5);
            }
        }

        [Fact]
        public void OnlyAServerEmptiesTablesOf400KbOrMoreAfter20Seconds()
        {
            using (new Loaded())
            {
                // 409600 bytes is 400 × 1024, the limit itself; the second table is one byte under
                // it.
                var big = Scene.Table(10f, 10f, 409600);
                var small = Scene.Table(20f, 10f, 409599);
                Scene.Wait(21f);
                // As a client, 21 seconds change nothing.
                Assert.Equal(409600, big.GetByteArray(ZDOVars.s_data).Length);

                ZNet.instance.m_isServer = true;
                Scene.Wait(19.5f);
                // The 21 seconds spent as a client don't count: 19.5 seconds after becoming
                // server, the table is still full.
                Assert.Equal(409600, big.GetByteArray(ZDOVars.s_data).Length);
                Scene.Wait(1f);
                Assert.Empty(big.GetByteArray(ZDOVars.s_data));
                // Emptying a table also makes this session its owner.
                Assert.Equal(ZDOMan.GetSessionID(), big.GetOwner());
                Assert.Equal(409599, small.GetByteArray(ZDOVars.s_data).Length);
                // The log counts only the table at or over the limit.
                Assert.Contains("[Info: MapHeim] Emptied 1 oversized cartographer's table(s).", ManualLogSource.Lines);
            }
        }

        [Fact]
        public void TrailFollowsAWalkOnTheSmallMapAndHidesWhenTurnedOff()
        {
            using (var game = new Loaded())
            {
                Scene.Walk(0f, 20f, 4f);
                var segments = Scene.Segments(Scene.Map.m_mapImageSmall);
                // Only a range of segment counts is asserted, not an exact number.
                Assert.InRange(segments.Count, 6, 8);
                // Behind the player, who walked north (up the map).
                Assert.All(segments, s => Assert.InRange(s.rectTransform.anchoredPosition.y, -25f, 0f));

                game.Set("Trail", "ShowTrail", false);
                Scene.Frame();
                // A single frame after the setting is turned off removes every segment.
                Assert.Empty(Scene.Segments(Scene.Map.m_mapImageSmall));
            }
        }

        [Fact]
        public void DungeonPictureDrawsWallAndFloorIndoorsAndGivesTheMapBackOutdoors()
        {
            using (new Loaded())
            {
                Scene.Player.transform.position = new Vector3(3000f, 0f, 3000f);
                Scene.Player.m_interior = true;
                Scene.Wall(2997f, 3002f, 3003f, 3003f);
                // Half a second is enough for the picture to appear.
                Scene.Wait(0.5f);

                // Indoors, the normal small map image is switched off while the picture shows.
                Assert.False(Scene.Map.m_mapImageSmall.enabled);
                var picture = Scene.Child(Scene.Map.m_mapImageSmall.transform.parent, "MapHeimDungeon").gameObject;
                Assert.True(picture.activeSelf);
                // Pixels are read row by row from the bottom, 128 to a row. Row 64 + n is
                // therefore n cells, or n × 0.5 m, north of the player.
                var pixels = ((Texture2D)picture.GetComponent<RawImage>().texture).GetPixels32();
                // The player's 0.5 m cell is pixel (64, 64); the wall's face is 2 m north, 4 cells up.
                Assert.Equal(232, pixels[(64 + 4) * 128 + 64].r);
                // Two cells up is 1 m north, between the player and the wall, where the floor
                // value 98 is expected.
                Assert.Equal(98, pixels[(64 + 2) * 128 + 64].r);
                // Ten cells up is 5 m north, past the wall.
                Assert.Equal(14, pixels[(64 + 10) * 128 + 64].r);

                Scene.Player.m_interior = false;
                Scene.Frame();
                Assert.True(Scene.Map.m_mapImageSmall.enabled);
                // One frame outdoors brings the map back and hides the picture.
                Assert.False(picture.activeSelf);
            }
        }

        [Fact]
        public void GpsKeyOverAPinGuidesThereUntilArrivalAndOverEmptyGroundClears()
        {
            using (new Loaded())
            {
                Scene.Map.AddPin(new Vector3(0f, 0f, 60f), Minimap.PinType.Icon0, "Camp", true, false);
                var bigMap = Scene.Map.m_mapImageLarge.gameObject;
                Scene.Frame();
                bigMap.SetActive(true);
                Scene.PointAt(0f, 60f);
                Scene.Press(KeyCode.G);
                // Pressing G with the pointer over the pin's spot sets the GPS to that pin's name.
                Assert.Contains("[TopLeft] GPS set: Camp", Scene.Player.m_messages);
                Scene.PointAt(300f, 300f);
                Scene.Press(KeyCode.G);
                // Pressing G over empty ground clears the target.
                Assert.Equal("[TopLeft] GPS off", Scene.Player.m_messages.Last());
                Assert.False(Gps.Active);

                Scene.PointAt(0f, 60f);
                Scene.Press(KeyCode.G);
                bigMap.SetActive(false);
                Scene.Walk(0f, 20f, 4f);
                // After walking to z 20, the pin at z 60 is 60 − 20 = 40 m away, as the drawn text
                // shows.
                Assert.Contains(GUI.Drawn, line => line.Contains("Camp") && line.Contains("   40 m   ETA "));
                Scene.Walk(0f, 55f, 4f);
                // At z 55 the pin is 5 m away, inside the default ArriveMeters of 8, so the GPS
                // announces arrival and stops drawing.
                Assert.Contains("[Center] Arrived: Camp", Scene.Player.m_messages);
                Assert.Empty(GUI.Drawn);
            }
        }

        [Fact]
        public void AutoPinsMarkWhatIsInRangeOnceAndSkipAKindTurnedOff()
        {
            using (var game = new Loaded())
            {
                // With Structures off, the tower ruin 30 m away is skipped even though it lies
                // inside LocationRadius 40.
                game.Set("AutoPins", "Structures", false);
                Scene.Location("Runestone_Meadows", 20f, 0f);
                Scene.Location("StoneTowerRuins03", 0f, 30f);
                // The crypt, 100 m off, lies beyond LocationRadius 40.
                Scene.Location("Crypt2", 100f, 0f);
                Scene.Rock("rock4_copper", 3f, 0f);
                Scene.Wait(2.5f);
                // A second scan over the same ground adds no duplicate pins.
                Scene.Wait(2.5f);

                // The runestone 20 m away and the rock 3 m away (within DepositRadius 6) are
                // pinned, in that order.
                Assert.Equal(new[] { "Runestone Meadows", "Copper deposit" }, Scene.Map.m_pins.Select(p => p.m_name));
                Assert.Contains("[TopLeft] Map: Copper deposit", Scene.Player.m_messages);

                // Keywords changed in play: copper, already scanned, no longer counts; tin now does.
                game.Set("AutoPins", "OreKeywords", "tin");
                Scene.Rock("rock4_copper", 500f, 0f);
                Scene.Rock("MineRock_Tin", 503f, 0f);
                Scene.Player.transform.position = new Vector3(500f, 0f, 0f);
                Scene.Wait(2.5f);
                // Only the tin rock 3 m away is added.
                Assert.Equal(new[] { "Runestone Meadows", "Copper deposit", "Tin deposit" }, Scene.Map.m_pins.Select(p => p.m_name));
            }
        }

        [Fact]
        public void AHitByAnotherAttackerPinsNothing()
        {
            using (new Loaded())
            {
                var troll = new GameObject("Troll").AddComponent<Character>();
                Scene.Rock("rock4_copper", 50f, 50f).Damage(new HitData { m_attacker = troll });
                Assert.Empty(Scene.Map.m_pins);
            }
        }

        [Fact]
        public void APatchThatFailsIsLoggedAndTheOthersStillApply()
        {
            // Its own Harmony id lets the finally block remove just these patches.
            var harmony = new Harmony("MapHeim.Tests");
            // Patches this test assembly, which holds BrokenPatch and CountingPatch.
            SafePatch.All(harmony, typeof(JobTests).Assembly, new ManualLogSource("Test"));
            try
            {
                Assert.Contains(ManualLogSource.Lines, line => line.StartsWith("[Error: Test] Couldn't apply the patch BrokenPatch; the rest are fine."));
                // Hits is static, so it is reset before counting.
                CountingPatch.Hits = 0;
                new GameObject("rock", typeof(MineRock5)).GetComponent<MineRock5>().Damage(new HitData());
                // The one hit is counted, so CountingPatch applied even though BrokenPatch failed.
                Assert.Equal(1, CountingPatch.Hits);
            }
            finally { harmony.UnpatchSelf(); }
        }
    }

    /// <summary>
    /// Targets a method Minimap lacks, so applying it fails.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "NoSuchMethod")]
    internal static class BrokenPatch
    {
        private static void Postfix() { }
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    internal static class CountingPatch
    {
        /// <summary>
        /// Counts each MineRock5.Damage call while the patch is applied.
        /// </summary>
        public static int Hits;

        private static void Postfix() { Hits++; }
    }
}
