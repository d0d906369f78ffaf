/*
 * Binds the plugin's settings, applies its Harmony patches and then, once per frame, drives
 * several minimap helpers in a fixed order. Update runs the server-side table sweep before
 * anything else. When there is no local player or minimap it clears the trail and hides the
 * dungeon map. Otherwise it ticks zoom, dungeon map, trail, GPS and auto-pins, each reading the
 * static config entries directly. MapZoom rescales the small map's zoom from a baseline it caches
 * once, the trail keeps a timed list of positions and draws them as rotated UI images, and
 * SafePatch applies each patch class on its own so that one failure is logged instead of stopping
 * the rest.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MapHeim
{
    [BepInPlugin(Guid, Name, Version)]
    public class MapHeimPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid is also the Harmony id given in Awake, so UnpatchSelf in OnDestroy removes the
        /// patches made under this id.
        /// </summary>
        public const string Guid = "syvatra.MapHeim";
        public const string Name = "MapHeim";
        public const string Version = "0.3.2";

        /// <summary>
        /// Set at the start of Awake and static so the helper classes can log through it; it is
        /// null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<KeyCode> ZoomInKey, ZoomOutKey;
        internal static ConfigEntry<bool> ScrollZoom;
        /// <summary>
        /// MapZoom writes back to this entry when a zoom key or the wheel is used, so the chosen
        /// level is kept in the config rather than in a field.
        /// </summary>
        internal static ConfigEntry<float> Zoom;

        internal static ConfigEntry<bool> TrailEnabled;
        internal static ConfigEntry<float> TrailSeconds;
        internal static ConfigEntry<Color> TrailColor;
        internal static ConfigEntry<float> TrailWidth;

        internal static ConfigEntry<bool> DungeonEnabled;
        internal static ConfigEntry<float> ViewFeet;
        internal static ConfigEntry<float> ShownMeters;

        internal static ConfigEntry<bool> GpsEnabled;
        internal static ConfigEntry<KeyCode> GpsKey;
        internal static ConfigEntry<float> GpsArriveMeters;

        internal static ConfigEntry<bool> AutoPinsEnabled;
        internal static ConfigEntry<bool> PinRunestones, PinDungeons, PinStructures, PinOre;
        internal static ConfigEntry<float> LocationRadius, DepositRadius;
        internal static ConfigEntry<string> OreKeywords;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            ZoomInKey = Config.Bind("Zoom", "ZoomInKey", KeyCode.RightBracket, "Zooms the minimap in.");
            ZoomOutKey = Config.Bind("Zoom", "ZoomOutKey", KeyCode.LeftBracket, "Zooms the minimap out.");
            ScrollZoom = Config.Bind("Zoom", "CtrlScrollZoom", true, "Hold Ctrl and use the mouse wheel to zoom the minimap.");
            // The 0.4 to 6 range here is the same range MapZoom clamps to, both when reading Level
            // and when storing a new value.
            Zoom = Config.Bind("Zoom", "Zoom", 1f, new ConfigDescription(
                "The minimap's zoom, 1 = the game's own. Bigger shows less, closer up. (Set by the keys; saved.)",
                new AcceptableValueRange<float>(0.4f, 6f)));

            TrailEnabled = Config.Bind("Trail", "ShowTrail", true, "Show a trail of dots behind you on the minimap, where you've just been.");
            TrailSeconds = Config.Bind("Trail", "Seconds", 90f, new ConfigDescription("How long the trail lasts.", new AcceptableValueRange<float>(10f, 600f)));
            TrailColor = Config.Bind("Trail", "Color", new Color(1f, 0.82f, 0.25f), "The trail's colour (the oldest dots fade away).");
            TrailWidth = Config.Bind("Trail", "Width", 2f, new ConfigDescription("How thick the trail line is, in pixels.", new AcceptableValueRange<float>(1f, 8f)));

            DungeonEnabled = Config.Bind("Dungeon", "DungeonMap", true, "Inside a dungeon, the minimap draws a plan of the walls you've seen instead of the world map.");
            ViewFeet = Config.Bind("Dungeon", "ViewFeet", 10f, new ConfigDescription("How far ahead of you the dungeon map reveals, in feet.", new AcceptableValueRange<float>(5f, 40f)));
            ShownMeters = Config.Bind("Dungeon", "ShownMeters", 40f, new ConfigDescription("How many metres across the dungeon map shows at zoom 1.", new AcceptableValueRange<float>(15f, 64f)));

            GpsEnabled = Config.Bind("GPS", "ShowGps", true, "Show the GPS readout (name, distance, arrow and arrival time) for the pin you've chosen.");
            GpsKey = Config.Bind("GPS", "GpsKey", KeyCode.G, "On the big map, hover a pin and press this to make it the GPS target (press it again to clear it).");
            GpsArriveMeters = Config.Bind("GPS", "ArriveMeters", 8f, new ConfigDescription("The GPS switches off when you're this close.", new AcceptableValueRange<float>(2f, 50f)));

            AutoPinsEnabled = Config.Bind("AutoPins", "Enabled", true, "Put things on the map as you find them.");
            PinRunestones = Config.Bind("AutoPins", "Runestones", true, "Rune stones and Vegvisirs, when you get close.");
            PinDungeons = Config.Bind("AutoPins", "Dungeons", true, "Dungeon entrances (crypts, caves and the like), when you get close.");
            PinStructures = Config.Bind("AutoPins", "Structures", true, "Other large structures (ruins, camps, towers...), when you get close.");
            PinOre = Config.Bind("AutoPins", "OreDeposits", true, "Ore deposits, when you hit one or stand close to it.");
            LocationRadius = Config.Bind("AutoPins", "LocationRadius", 40f, new ConfigDescription("How close you must get to a rune stone, dungeon or structure, in metres.", new AcceptableValueRange<float>(10f, 150f)));
            DepositRadius = Config.Bind("AutoPins", "DepositRadius", 6f, new ConfigDescription("How close you must get to an ore deposit, in metres (hitting one always counts).", new AcceptableValueRange<float>(2f, 40f)));
            OreKeywords = Config.Bind("AutoPins", "OreKeywords", "copper,tin,silver,obsidian,meteorite", "Deposits whose name contains one of these are pinned (comma separated).");

            _harmony = new Harmony(Guid);
            // This goes through SafePatch rather than one PatchAll over the whole assembly, so a
            // class that fails to patch does not stop the others.
            SafePatch.All(_harmony, typeof(MapHeimPlugin).Assembly, Log);

            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            // This runs before the player check, so the sweep still happens when no local player
            // exists; TableRepair makes its own server check.
            TableRepair.Tick();

            var player = Player.m_localPlayer;
            var map = Minimap.instance;
            if (player == null || map == null)
            {
                Trail.Clear();
                DungeonMap.Hide();
                return;
            }

            // Trail.Tick reads DungeonMap.Showing, so it sees whatever state DungeonMap.Tick left
            // on the line above.
            MapZoom.Tick(map);
            DungeonMap.Tick(player, map);
            Trail.Tick(player, map);
            Gps.Tick(player, map);
            AutoPins.Tick(player, map);
        }

        private void OnGUI()
        {
            // Immediate-mode GUI calls are only valid inside OnGUI, which Unity may call more than
            // once per frame.
            Gps.Draw();
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake never reached the point of creating the
            // Harmony instance.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    // The minimap's zoom: the small map's own zoom, divided by our level.
    internal static class MapZoom
    {
        /// <summary>
        /// Zoom changes are multiplicative: from level 1, one press in gives 1.25, a second gives
        /// 1.5625, and one press out from 2 gives 1.6.
        /// </summary>
        private const float Step = 1.25f; // what the ] and [ keys give, and what one tick of the wheel is worth
        /// <summary>
        /// Holds the game's own small zoom, read on the first tick only; every later write divides
        /// this baseline, so repeated ticks don't compound the scaling.
        /// </summary>
        private static float? _vanilla;

        public static float Level
        {
            // The value is clamped again on read, so Level stays in range even if the stored entry
            // somehow falls outside it.
            get { return Mathf.Clamp(MapHeimPlugin.Zoom.Value, 0.4f, 6f); }
        }

        public static void Tick(Minimap map)
        {
            if (_vanilla == null) _vanilla = map.m_smallZoom;

            if (CanZoom())
            {
                var step = 0;
                if (Input.GetKeyDown(MapHeimPlugin.ZoomInKey.Value)) step++;
                if (Input.GetKeyDown(MapHeimPlugin.ZoomOutKey.Value)) step--;

                // The wheel counts only while Ctrl is held, and gives one step per frame whatever
                // the size of the delta; a key and the wheel in opposite directions in the same
                // frame cancel to zero.
                if (MapHeimPlugin.ScrollZoom.Value && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                {
                    var y = Input.mouseScrollDelta.y;
                    if (y > 0f) step++;
                    else if (y < 0f) step--;
                }

                if (step != 0)
                {
                    // For example, level 5.5 zoomed in gives 6.875, which is clamped to 6.
                    MapHeimPlugin.Zoom.Value = Mathf.Clamp(Level * Mathf.Pow(Step, step), 0.4f, 6f);
                    // Level is read again here, so the message shows the clamped value that was
                    // stored.
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Map zoom " + Level.ToString("0.##") + "x");
                }
            }

            // While the big map is open the small zoom is left alone; otherwise, with a baseline
            // of 0.1 and level 2, it becomes 0.05.
            if (!Minimap.IsOpen()) map.m_smallZoom = _vanilla.Value / Level;
        }

        private static bool CanZoom()
        {
            // Zooming is blocked while the big map, console, chat, menu or a text box is in use,
            // so typing the bracket keys there doesn't change the zoom.
            if (Minimap.IsOpen() || Console.IsVisible()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Menu.instance != null && Menu.IsVisible()) return false;
            return !TextInput.IsVisible();
        }
    }

    // The server sweeps for cartographer's tables holding too much map data to send to
    // players and empties them. Only the server holds the data and may clear it.
    internal static class TableRepair
    {
        /// <summary>
        /// The limit is 409600 bytes, and a table holding exactly that much is emptied too, because
        /// only lengths below it are skipped.
        /// </summary>
        private const int TooBig = 400 * 1024;
        /// <summary>
        /// This is compared against each object's prefab hash to find the tables.
        /// </summary>
        private static readonly int TablePrefab = "piece_cartographytable".GetStableHashCode();
        /// <summary>
        /// Zero means no sweep is scheduled; it is reset whenever this isn't a running server, so
        /// the next time it becomes one the sweep waits 20 seconds again.
        /// </summary>
        private static float _next;

        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                _next = 0f;
                return;
            }

            // The first sweep comes 20 seconds after the server is ready, and every later one
            // comes 300 seconds after the previous one.
            if (_next == 0f) _next = Time.time + 20f; // let the world finish loading
            if (Time.time < _next) return;
            _next = Time.time + 300f;

            var fixedCount = 0;
            // Every object the server knows of is scanned, not just those near a player.
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo == null || zdo.GetPrefab() != TablePrefab) continue;
                var data = zdo.GetByteArray(ZDOVars.s_data, null);
                if (data == null || data.Length < TooBig) continue;

                var p = zdo.GetPosition();
                MapHeimPlugin.Log.LogWarning("A cartographer's table at (" + p.x.ToString("0") + ", " + p.y.ToString("0") + ", " + p.z.ToString("0") + ") held " + (data.Length / 1024) + " KB of map data, too much to send to players. Emptying it.");
                // The server takes ownership with its own session id before writing, then asks
                // ZDOMan to send the emptied record out straight away.
                zdo.SetOwner(ZDOMan.GetSessionID());
                // An empty array, not null, is stored, so later sweeps pass it over at the length
                // check.
                zdo.Set(ZDOVars.s_data, new byte[0]);
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                fixedCount++;
            }

            if (fixedCount > 0) MapHeimPlugin.Log.LogInfo("Emptied " + fixedCount + " oversized cartographer's table(s).");
        }
    }

    // The breadcrumb trail, drawn as UI segments over the map image; the same components under
    // the small map and the big one. The points are the player's recent positions.
    internal static class Trail
    {
        /// <summary>
        /// The points are kept oldest first: new ones are appended at the end and expired ones are
        /// removed from the front.
        /// </summary>
        private static readonly List<Point> Points = new List<Point>();
        private static readonly Layer Small = new Layer();
        private static readonly Layer Large = new Layer();
        /// <summary>
        /// A sample is taken at most every half second, and only when the player has moved more
        /// than 0.75 m; standing still adds nothing, so the trail expires and disappears.
        /// </summary>
        private const float SampleSeconds = 0.5f;
        private const float MinMove = 0.75f;
        private static float _nextSample;
        /// <summary>
        /// These are reused buffers whose indices line up with Points: the drawn position and the
        /// alpha of each point.
        /// </summary>
        private static readonly List<Vector2> Local = new List<Vector2>();
        private static readonly List<float> Alpha = new List<float>();

        public static void Clear()
        {
            Points.Clear();
            Small.Hide();
            Large.Hide();
        }

        public static void Tick(Player player, Minimap map)
        {
            if (!MapHeimPlugin.TrailEnabled.Value)
            {
                Clear();
                return;
            }

            var now = Time.time;
            if (now >= _nextSample)
            {
                _nextSample = now + SampleSeconds;
                var here = player.transform.position;
                // The squared distance is compared with 0.5625 (0.75 squared), which avoids a
                // square root.
                if (Points.Count == 0 || (Points[Points.Count - 1].Position - here).sqrMagnitude > MinMove * MinMove)
                    Points.Add(new Point { Position = here, Time = now });
            }

            var lifetime = MapHeimPlugin.TrailSeconds.Value;
            while (Points.Count > 0 && now - Points[0].Time > lifetime) Points.RemoveAt(0);

            var width = MapHeimPlugin.TrailWidth.Value;
            var color = MapHeimPlugin.TrailColor.Value;

            // When the big map is open it takes precedence, and the small-map layer is hidden so
            // only one trail shows.
            if (Minimap.IsOpen() && map.m_mapImageLarge != null)
            {
                Small.Hide();
                Large.Attach(map.m_mapImageLarge.rectTransform);
                DrawLarge(map, now, lifetime, width, color);
                return;
            }

            if (map.m_mapImageSmall != null)
            {
                Large.Hide();
                Small.Attach(map.m_mapImageSmall.rectTransform);
                DrawSmall(map, player, now, lifetime, width, color);
            }
        }

        private static void Fill(float now, float lifetime)
        {
            Alpha.Clear();
            // The newest point gets 0.9 and fades linearly to 0: with a 90 s lifetime, a point 45
            // s old gets (1 - 0.5) * 0.9 = 0.45.
            foreach (var p in Points) Alpha.Add(Mathf.Clamp01(1f - (now - p.Time) / lifetime) * 0.9f);
        }

        private static void DrawSmall(Minimap map, Player player, float now, float lifetime, float width, Color color)
        {
            var parent = Small.Parent;
            // This is the number of metres the small map spans: the dungeon map's own width when
            // it is showing, otherwise the visible UV width times the texture size times the
            // metres per pixel.
            var size = DungeonMap.Showing
                ? DungeonMap.MetersAcross
                : map.m_mapImageSmall.uvRect.width * map.m_textureSize * map.m_pixelSize;
            // This gives pixels per metre, and the Max guards against dividing by zero.
            var scale = parent.rect.width / Mathf.Max(0.01f, size);
            var here = player.transform.position;
            Local.Clear();
            foreach (var p in Points)
            {
                // Points are placed as offsets from the player around the holder, which sits at
                // the image's centre; world x and z become UI x and y, and height is dropped.
                var d = (p.Position - here) * scale;
                Local.Add(new Vector2(d.x, d.z));
            }
            Fill(now, lifetime);
            Small.Draw(Local, Alpha, width, color);
        }

        private static void DrawLarge(Minimap map, float now, float lifetime, float width, Color color)
        {
            var parent = Large.Parent;
            // Passing a null camera is how Unity converts positions on a screen-space overlay
            // canvas.
            var screenCenter = RectTransformUtility.WorldToScreenPoint(null, parent.position);
            var centre = map.ScreenToWorldPoint(new Vector3(screenCenter.x, screenCenter.y, 0f));
            // The code probes 100 pixels right and 100 up to measure metres per screen pixel along
            // x and z; if right.x is 250 past centre.x, that is 2.5 m per pixel.
            var right = map.ScreenToWorldPoint(new Vector3(screenCenter.x + 100f, screenCenter.y, 0f));
            var up = map.ScreenToWorldPoint(new Vector3(screenCenter.x, screenCenter.y + 100f, 0f));
            var xPerPixel = (right.x - centre.x) / 100f;
            var zPerPixel = (up.z - centre.z) / 100f;
            // A near-zero scale would mean dividing by zero below, so the layer is hidden for that
            // frame instead.
            if (Mathf.Abs(xPerPixel) < 0.00001f || Mathf.Abs(zPerPixel) < 0.00001f) { Large.Hide(); return; }
            Local.Clear();
            foreach (var p in Points)
            {
                var d = p.Position - centre;
                // This inverts the measured scale to turn a world offset into a screen point, and
                // then into the parent's local coordinates.
                var screen = new Vector2(screenCenter.x + d.x / xPerPixel, screenCenter.y + d.z / zPerPixel);
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, null, out local);
                Local.Add(local);
            }
            Fill(now, lifetime);
            Large.Draw(Local, Alpha, width, color);
        }

        private struct Point { public Vector3 Position; public float Time; }

        // One set of segments, one parent the game's image owns; rebuilt when the parent changes.
        private class Layer
        {
            /// <summary>
            /// This is a pool of segments that grows but never shrinks; the extras are deactivated
            /// rather than destroyed.
            /// </summary>
            public readonly List<Image> Segments = new List<Image>();
            public RectTransform Parent;
            public RectTransform Holder;

            public void Attach(RectTransform parent)
            {
                // Nothing happens for the same parent while the holder still exists; Unity's null
                // check is also true once the holder is destroyed, which forces a rebuild.
                if (Parent == parent && Holder != null) return;
                foreach (var image in Segments) if (image != null) Object.Destroy(image.gameObject);
                Segments.Clear();
                if (Holder != null) Object.Destroy(Holder.gameObject);
                Parent = parent;
                var go = new GameObject("MapHeimTrail", typeof(RectTransform));
                Holder = (RectTransform)go.transform;
                Holder.SetParent(parent, false);
                // The anchors sit at the parent's centre with zero size, so each segment's
                // anchoredPosition is an offset from that centre.
                Holder.anchorMin = Holder.anchorMax = new Vector2(0.5f, 0.5f);
                Holder.sizeDelta = Vector2.zero;
            }

            public void Hide()
            {
                foreach (var image in Segments)
                    if (image != null && image.gameObject.activeSelf) image.gameObject.SetActive(false);
            }

            public void Draw(List<Vector2> points, List<float> alphas, float width, Color color)
            {
                // With n points there are n - 1 segments, so zero or one point draws nothing.
                var segments = Mathf.Max(0, points.Count - 1);
                while (Segments.Count < segments) Segments.Add(MakeSegment());
                for (var i = 0; i < Segments.Count; i++)
                {
                    var image = Segments[i];
                    if (image == null) continue;
                    if (i >= segments)
                    {
                        if (image.gameObject.activeSelf) image.gameObject.SetActive(false);
                        continue;
                    }
                    // Segment i joins point i to point i + 1 and takes the alpha of the newer end.
                    var a = points[i];
                    var b = points[i + 1];
                    var delta = b - a;
                    var length = delta.magnitude;
                    // A segment shorter than 0.01 has no usable direction, so it is hidden.
                    if (length < 0.01f) { image.gameObject.SetActive(false); continue; }
                    image.gameObject.SetActive(true);
                    var rt = image.rectTransform;
                    rt.anchoredPosition = (a + b) * 0.5f;
                    // Adding 0.6 to the length makes neighbouring segments overlap, which closes
                    // the gaps at the joints.
                    rt.sizeDelta = new Vector2(length + 0.6f, width);
                    // The segment is turned to the direction of delta; for example, (1, 1) gives
                    // 45 degrees.
                    rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
                    image.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(alphas[i + 1]));
                }
            }

            private Image MakeSegment()
            {
                var go = new GameObject("Segment", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(Holder, false);
                var image = go.GetComponent<Image>();
                // With raycasting off, the trail doesn't catch clicks meant for the map underneath
                // it.
                image.raycastTarget = false;
                return image;
            }
        }
    }

    // One bad patch shouldn't take the others down with it; log it and run the rest.
    internal static class SafePatch
    {
        public static void All(Harmony harmony, System.Reflection.Assembly assembly, ManualLogSource log)
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only types that carry a HarmonyPatch attribute, including one inherited from a
                // base class, are treated as patch classes.
                var attributes = type.GetCustomAttributes(typeof(HarmonyPatch), true);
                if (attributes.Length == 0) continue;
                // Each class is patched separately; on an exception only its message is logged and
                // the loop moves on to the next type.
                try { harmony.PatchAll(type); }
                catch (System.Exception e) { log.LogError("Couldn't apply the patch " + type.Name + "; the rest are fine. " + e.Message); }
            }
        }
    }
}
