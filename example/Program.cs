// The example host: does the loader's and the engine's part for MapHeim, since neither can run here.
// It sets the scene (stubs/Scene.cs), loads the plug-in as the loader does, then plays the game's
// frames from a script, one command a line (see the README). Usage: Example [SCRIPT] (else stdin).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MapHeim;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Reads the script into lines, builds the scene, adds the plug-in, then runs each line through
/// Run; a line that fails with one of the four caught exception kinds is reported and the script
/// goes on, while any other exception ends the run.
/// </summary>
internal static class Program
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rocks made by the rock command, under the name given there, so that hit can find them again;
    /// a second rock of the same name takes over the entry while the first stays in the scene.
    /// </summary>
    private static readonly Dictionary<string, MineRock5> Rocks = new Dictionary<string, MineRock5>();
    private static MapHeimPlugin _plugin;

    private static int Main(string[] args)
    {
        // Lines from stdin are split on '\n' alone; a trailing '\r' from Windows line ends is
        // removed by the Trim below.
        var script = args.Length > 0 ? File.ReadAllLines(args[0]) : System.Console.In.ReadToEnd().Split('\n');
        // Build comes first because AddComponent runs the plug-in's Awake at once, so the
        // singletons that Build sets are in place when that Awake runs.
        Scene.Build();
        _plugin = new GameObject("BepInEx_Manager").AddComponent<MapHeimPlugin>();

        for (var n = 0; n < script.Length; n++)
        {
            var line = script[n].Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            // Splitting on null splits on any whitespace and drops empty pieces, so "walk  10 20
            // 3" gives walk, 10, 20, 3; a missing argument throws IndexOutOfRangeException from
            // w[n], which is caught below.
            try { Run(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidCastException)
            {
                System.Console.WriteLine("line " + (n + 1) + ": can't do '" + line + "': " + e.Message);
            }
        }

        // Destroying the plug-in's object sends OnDestroy to its behaviours; the exit code is 0
        // even when lines failed.
        UnityEngine.Object.Destroy(_plugin.gameObject);
        return 0;
    }

    /// <summary>
    /// Invariant culture, so "1.5" reads the same on every machine; bad text throws
    /// FormatException, which Main reports.
    /// </summary>
    private static float F(string text) { return float.Parse(text, Invariant); }
    private static bool On(string text)
    {
        if (text == "on" || text == "open") return true;
        if (text == "off" || text == "close") return false;
        throw new FormatException("say on or off (open or close for the map)");
    }

    /// <summary>
    /// w[0] names the command and the rest are its positional arguments; only walk, wait, key and
    /// scroll play frames, and every other command changes the scene without playing one.
    /// </summary>
    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "server": ZNet.instance.m_isServer = true; break;
            case "player": Scene.Player.transform.position = new Vector3(F(w[1]), 0f, F(w[2])); break;
            case "walk": Scene.Walk(F(w[1]), F(w[2]), F(w[3])); break;
            case "wait": Scene.Wait(F(w[1])); break;
            case "look": Scene.Player.m_lookDir = new Vector3(F(w[1]), 0f, F(w[2])); break;
            case "indoors": Scene.Player.m_interior = On(w[1]); break;
            case "wall": Scene.Wall(F(w[1]), F(w[2]), F(w[3]), F(w[4])); break;
            case "location": Scene.Location(w[1], F(w[2]), F(w[3])); break;
            case "rock": Rocks[w[1]] = Scene.Rock(w[1], F(w[2]), F(w[3])); break;
            case "hit":
                if (!Rocks.TryGetValue(w[1], out var rock)) throw new ArgumentException("no rock " + w[1]);
                rock.Damage(new HitData { m_attacker = Scene.Player });
                break;
            case "pin": Scene.Map.AddPin(new Vector3(F(w[2]), 0f, F(w[3])), Minimap.PinType.Icon0, w[1], true, false); break;
            case "table": Scene.Table(F(w[1]), F(w[2]), int.Parse(w[3], Invariant)); break;
            case "key": Scene.Press(Key(w[1])); break;
            // A held key stays down in every later frame until "hold ... off"; key names parse
            // ignoring case, so "hold w on" holds W.
            case "hold": if (On(w[2])) Input.Held.Add(Key(w[1])); else Input.Held.Remove(Key(w[1])); break;
            // The scroll counts for the one frame played here, since Frame resets mouseScrollDelta
            // afterwards.
            case "scroll": Input.mouseScrollDelta = new Vector2(0f, F(w[1])); Scene.Frame(); break;
            case "map": Scene.Map.m_mapImageLarge.gameObject.SetActive(On(w[1])); break;
            case "cursor": Scene.PointAt(F(w[1]), F(w[2])); break;
            case "typing": Console.m_visible = On(w[1]); break;
            case "set": Set(w[1], w[2], string.Join(" ", w, 3, w.Length - 3)); break;
            case "show": Show(); break;
            default: throw new ArgumentException("unknown command");
        }
    }

    private static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

    private static void Set(string section, string key, string value)
    {
        var entry = _plugin.Config[section, key];
        if (entry == null) throw new ArgumentException("no setting " + section + " " + key);
        // Enum settings parse by name, ignoring case; others go through Convert.ChangeType, so
        // "0.5" becomes a float. The printed value is the one left after the entry's setter has
        // clamped it.
        entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value, true) : Convert.ChangeType(value, entry.SettingType, Invariant);
        System.Console.WriteLine("  " + section + "." + key + " = " + entry.BoxedValue);
    }

    private static void Show()
    {
        var map = Scene.Map;
        var player = Scene.Player.transform.position;
        System.Console.WriteLine("  player at " + player + (Scene.Player.m_interior ? ", indoors" : ""));
        System.Console.WriteLine("  zoom: " + ((float)_plugin.Config["Zoom", "Zoom"].BoxedValue).ToString("0.###", Invariant) + "x; the game's small-map zoom now " + map.m_smallZoom.ToString("0.#####", Invariant));
        foreach (var pin in map.m_pins) System.Console.WriteLine("  pin: " + pin.m_name + " at " + pin.m_pos + " (" + pin.m_type + ")");

        foreach (var image in new[] { map.m_mapImageSmall, map.m_mapImageLarge })
        {
            var segments = Scene.Segments(image);
            var where = new List<string>();
            foreach (var segment in segments) where.Add(segment.rectTransform.anchoredPosition.ToString());
            System.Console.WriteLine("  trail on the " + (image == map.m_mapImageSmall ? "small" : "big") + " map: " + segments.Count + " segments, at " + string.Join(" ", where));
        }

        // GUI.Drawn holds the last played frame's OnGUI output; Show plays no frame of its own.
        foreach (var drawn in GUI.Drawn) System.Console.WriteLine("  on screen: " + drawn);

        var dungeon = Scene.Child(map.m_mapImageSmall.transform.parent, "MapHeimDungeon");
        // The picture counts as shown only while its child is active and the small map image is
        // disabled.
        var showing = dungeon != null && dungeon.gameObject.activeSelf && !map.m_mapImageSmall.enabled;
        System.Console.WriteLine("  dungeon picture replaces the small map: " + (showing ? "yes" : "no"));
        if (!showing) return;
        // The picture's middle pixel is the player's cell; rows are printed north (higher z) first.
        var pixels = ((Texture2D)dungeon.gameObject.GetComponent<RawImage>().texture).GetPixels32();
        // A 41-by-21 window around the picture's centre cell (64, 64), read with a row width of
        // 128: rows 74 down to 54, columns 44 to 84, with column 44 at text[0].
        for (var row = 64 + 10; row >= 64 - 10; row--)
        {
            var text = new char[41];
            for (var col = 64 - 20; col <= 64 + 20; col++)
            {
                var r = pixels[row * 128 + col].r;
                // Red of 200 and up prints '#', 50 to 199 prints '.', and below 50 a space; the
                // centre cell prints '@' whatever its colour.
                text[col - 44] = row == 64 && col == 64 ? '@' : r >= 200 ? '#' : r >= 50 ? '.' : ' ';
            }
            System.Console.WriteLine("  |" + new string(text) + "|");
        }
    }
}
