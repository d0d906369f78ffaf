using System.Collections.Generic;
using UnityEngine;

namespace MapHeim
{
    /// <summary>
    /// Guides the player to a chosen map pin: an arrow at the top of the
    /// screen turns towards it, with distance and an arrival estimate from
    /// recent speed, until the player arrives.
    /// </summary>
    internal static class Gps
    {
        // How far back to look when judging how fast you are going. An average
        // over the last walk / ride / run rather than over the whole session.
        private const float WindowSeconds = 20f;

        /// <summary>
        /// One sample every 0.5 s over 20 s keeps about 41 entries.
        /// </summary>
        private static readonly List<(float time, Vector3 position)> Samples = new List<(float, Vector3)>();

        private static bool _active;
        private static Vector3 _target;
        private static string _name = "";
        private static float _nextSample;

        private static GUIStyle _style;
        private static Texture2D _arrow;

        public static bool Active { get { return _active; } }

        public static void Clear()
        {
            _active = false;
        }

        public static void Set(Vector3 position, string name)
        {
            _active = true;
            _target = position;
            // Blank or whitespace names are shown as "Marker".
            _name = string.IsNullOrWhiteSpace(name) ? "Marker" : name;

            Player player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.TopLeft, "GPS set: " + _name);
        }

        public static void Tick(Player player, Minimap map)
        {
            float now = Time.time;
            if (now >= _nextSample)
            {
                _nextSample = now + 0.5f;
                // Samples older than the window are dropped oldest first; the list stays short
                // enough for RemoveAt(0).
                Samples.Add((now, player.transform.position));
                while (Samples.Count > 0 && now - Samples[0].time > WindowSeconds) Samples.RemoveAt(0);
            }

            // The GPS key over a map pin sets it; over empty ground it clears it.
            if (Minimap.IsOpen() && Input.GetKeyDown(MapHeimPlugin.GpsKey.Value))
            {
                Vector3 world = map.ScreenToWorldPoint(ZInput.pointerPosition);
                // Finds a pin within the interaction radius of the cursor's world point.
                Minimap.PinData hit = map.GetClosestPin(world, map.PinInteractRadius, true);
                if (hit != null)
                {
                    // Picking the one already set turns it off.
                    if (_active && (hit.m_pos - _target).sqrMagnitude < 2f * 2f)
                    {
                        _active = false;
                        player.Message(MessageHud.MessageType.TopLeft, "GPS off");
                    }
                    else
                    {
                        Set(hit.m_pos, hit.m_name);
                    }
                }
                else if (_active)
                {
                    _active = false;
                    player.Message(MessageHud.MessageType.TopLeft, "GPS off");
                }
            }

            // Arrival uses ground distance and switches guidance off by itself.
            if (_active && Distance(player.transform.position) < MapHeimPlugin.GpsArriveMeters.Value)
            {
                _active = false;
                player.Message(MessageHud.MessageType.Center, "Arrived: " + _name);
            }
        }

        private static float Distance(Vector3 from)
        {
            // Height is ignored, so standing above or below the target still counts as there.
            Vector3 flat = _target - from;
            flat.y = 0;
            return flat.magnitude;
        }

        // Average actual speed over the window, stop time included, which is
        // exactly right when the question is when you will get there.
        private static float Speed()
        {
            // Speed needs at least two samples.
            if (Samples.Count < 2) return 0f;
            float meters = 0f;
            for (int i = 1; i < Samples.Count; i++)
            {
                Vector3 delta = Samples[i].position - Samples[i - 1].position;
                delta.y = 0;
                meters += delta.magnitude;
            }
            float seconds = Samples[Samples.Count - 1].time - Samples[0].time;
            // Less than a second of samples gives 0, which shows the ETA as "--".
            return seconds > 1f ? meters / seconds : 0f;
        }

        // ---------------------------------------------------------------
        // On screen.
        // ---------------------------------------------------------------

        // An arrow near the top centre of the screen turns towards the target
        // relative to the camera heading; name, distance and ETA follow it.
        private const float Height = 46f;   // at 1080p; scaled with the rest

        public static void Draw()
        {
            Player player = Player.m_localPlayer;
            if (!_active || player == null || !MapHeimPlugin.GpsEnabled.Value) return;
            if (Hud.instance == null || !Hud.instance.m_rootObject.activeSelf) return;

            // Scales from 1080p, clamped: 1440p gives 1.33, 720p is held at 0.8.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);

            float distance = Distance(player.transform.position);
            float speed = Speed();
            // Below 0.4 m/s no ETA is shown, which avoids huge times while standing still.
            string time = speed > 0.4f ? Format(distance / speed) : "--";
            // 1234 m gives "1.2 km"; 999.6 m rounds and shows as "1000 m".
            string meters = distance >= 1000f ? (distance / 1000f).ToString("0.0") + " km"
                                              : Mathf.RoundToInt(distance) + " m";

            Vector3 toTarget = _target - player.transform.position;
            Transform view = GameCamera.instance != null ? GameCamera.instance.transform : null;
            float heading = view != null ? view.eulerAngles.y : player.transform.eulerAngles.y;
            // Atan2(x, z) gives a bearing with 0 along +z, turning clockwise like Unity's yaw.
            // Subtracting the camera yaw makes 0 mean straight ahead.
            float angle = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg - heading;

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                    richText = true,
                };
            }
            _style.fontSize = Mathf.RoundToInt(20f * scale); // 20 at 1080p

            float height = Height * scale;
            // Starts a block of 460 scaled pixels so it sits roughly centred near the top.
            Rect box = new Rect((Screen.width - 460f * scale) / 2f, 12f * scale, height, height);

            // RotateAroundPivot changes GUI.matrix; it is restored so the label is not rotated.
            Matrix4x4 saved = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, box.center);
            GUI.color = new Color(1f, 0.85f, 0.3f);
            GUI.DrawTexture(box, Arrow());
            // Colour is reset so later GUI drawing is not tinted.
            GUI.color = Color.white;
            GUI.matrix = saved;

            GUI.Label(new Rect(box.xMax + 10f * scale, box.y, 420f * scale, height),
                      "<color=#ffd966>" + _name + "</color>   " + meters + "   ETA " + time, _style);
        }

        private static string Format(float seconds)
        {
            // Capped at 99:59:59, that is 359999 s.
            int total = Mathf.RoundToInt(Mathf.Min(seconds, 99 * 3600 + 59 * 60 + 59));
            // Under an hour it reads m:ss, as in 125 s giving "2:05"; otherwise h:mm:ss, as in
            // 3725 s giving "1:02:05".
            if (total < 3600) return (total / 60) + ":" + (total % 60).ToString("00");
            return (total / 3600) + ":" + (total % 3600 / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        // Drawn white and tinted at draw time. Filtered, because it is drawn
        // rotated.
        private static Texture2D Arrow()
        {
            // Built once and reused.
            if (_arrow != null) return _arrow;

            const int n = 64;
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float fx = (x + 0.5f) / n;
                    float fy = (y + 0.5f) / n;

                    // A wedge narrowing along the height, with a notch cut
                    // into its wide end.
                    float half = Mathf.Lerp(0f, 0.34f, 1f - Mathf.Clamp01((fy - 0.12f) / 0.8f));
                    // Half-width 0.34 at fy 0.12, narrowing to 0 at fy 0.92.
                    bool needle = fy > 0.12f && fy < 0.92f && Mathf.Abs(fx - 0.5f) < half;
                    // A triangle cut below fy 0.34, widest at the bottom edge.
                    bool notch = fy < 0.34f && Mathf.Abs(fx - 0.5f) < (0.34f - fy) * 0.6f;
                    pixels[y * n + x] = needle && !notch ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            }

            _arrow = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                name = "MapHeimArrow",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            _arrow.SetPixelData(pixels, 0);
            // No mipmaps; true drops the CPU copy since the pixels never change.
            _arrow.Apply(false, true);
            _arrow.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return _arrow;
        }
    }
}
