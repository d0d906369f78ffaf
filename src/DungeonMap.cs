/*
 * Builds a top-down map of an interior from raycasts and shows it in place of the small minimap
 * while the player is indoors. While the feature is enabled, Tick scans every 0.1 s: level rays
 * from above the player's feet mark 0.5 m cells as floor along their path and as wall just past
 * whatever they hit. The cells are stored in a dictionary keyed by packed cell coordinates. Every
 * 0.15 s Draw paints the 128×128 cells around the player into a texture, and Tick sets a UV window
 * on a RawImage laid over the small map so the shown width follows the map zoom. Leaving the
 * interior or turning the feature off hides the image and re-enables the small map.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MapHeim
{
    /// <summary>
    /// A picture of the interior, built by walking it: rays from the player
    /// mark floor and walls, and the picture replaces the small map while
    /// the player is indoors.
    /// </summary>
    internal static class DungeonMap
    {
        /// <summary>
        /// Pixels times CellSize must equal PictureMeters (128 × 0.5 = 64) for the UV maths in Tick
        /// to turn metres into texture fractions.
        /// </summary>
        private const float CellSize = 0.5f;    // metres per pixel
        private const int Pixels = 128;         // 64 m a side
        private const float PictureMeters = 64f;
        /// <summary>
        /// Ordered so that a higher value outranks a lower one in Mark; a missing key reads as 0,
        /// which Draw paints as Unknown.
        /// </summary>
        private const byte Floor = 1;
        private const byte Wall = 2;

        // 0: never seen, 1: walkable, 2: solid.
        private static readonly Dictionary<long, byte> Cells = new Dictionary<long, byte>();
        private static readonly Color32 Unknown = new Color32(14, 11, 9, 235);
        private static readonly Color32 FloorColor = new Color32(98, 82, 60, 255);
        private static readonly Color32 WallColor = new Color32(232, 214, 168, 255);

        private static RawImage _image;
        private static Texture2D _texture;
        private static Color32[] _buffer;
        private static float _nextScan;
        private static float _nextDraw;
        /// <summary>
        /// Layer mask for the rays, built on the first indoor Tick; 0 means it is not built yet.
        /// </summary>
        private static int _mask;

        public static bool Showing { get; private set; }

        public static float MetersAcross
        {
            // The configured width divided by the zoom level, never below 8 m; for example, 100 m
            // at zoom 2 shows 50 m.
            get { return Mathf.Max(8f, MapHeimPlugin.ShownMeters.Value / MapZoom.Level); }
        }

        private static long Key(int x, int z)
        {
            // Puts x in the high 32 bits and z, read as unsigned, in the low 32 bits, so a
            // negative z cannot sign-extend over x and each (x, z) pair gets its own key.
            return ((long)x << 32) ^ (uint)z;
        }

        private static bool InDungeon(Player player)
        {
            return player.InInterior();
        }

        public static void Hide()
        {
            // Unlike RestoreMap, this leaves the small map image as it is.
            Showing = false;
            if (_image != null) _image.gameObject.SetActive(false);
        }

        public static void Tick(Player player, Minimap map)
        {
            if (!MapHeimPlugin.DungeonEnabled.Value || !InDungeon(player) || map.m_mapImageSmall == null)
            {
                // Restores only when this class has taken over, so otherwise the small map's own
                // enabled state is left alone.
                if (Showing) RestoreMap(map);
                return;
            }

            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }

            // Must run before Draw, which writes into the texture and buffer made here.
            EnsureImage(map);

            if (Time.time >= _nextScan)
            {
                // Scanning, at 47 rays, runs more often than drawing, so cells build up between
                // redraws.
                _nextScan = Time.time + 0.1f;
                Scan(player);
            }

            if (Time.time >= _nextDraw)
            {
                _nextDraw = Time.time + 0.15f;
                Draw(player.transform.position);
            }

            Showing = true;
            _image.gameObject.SetActive(true);
            // Turned off on every indoor tick; only RestoreMap turns it back on.
            map.m_mapImageSmall.enabled = false;

            // The fraction of the 64 m picture to show; 32 m across gives 0.5, so half the texture
            // fills the frame.
            float size = Mathf.Clamp(MetersAcross / PictureMeters, 0.05f, 1f);
            Vector3 p = player.transform.position;
            Vector2 centre = CellCentre(p);
            // Draw centres the picture on the player's cell, so this shifts the window by where
            // the player stands inside that cell; 0.2 m east of the cell centre gives 0.2 / 64 ≈
            // 0.003.
            Vector2 off = new Vector2(p.x - centre.x, p.z - centre.y) / PictureMeters;
            _image.uvRect = new Rect(0.5f + off.x - size / 2f, 0.5f + off.y - size / 2f, size, size);
        }

        private static void RestoreMap(Minimap map)
        {
            Showing = false;
            if (_image != null) _image.gameObject.SetActive(false);
            if (map.m_mapImageSmall != null) map.m_mapImageSmall.enabled = true;
        }

        private static Vector2 CellCentre(Vector3 position)
        {
            return new Vector2((Mathf.Floor(position.x / CellSize) + 0.5f) * CellSize,
                               (Mathf.Floor(position.z / CellSize) + 0.5f) * CellSize);
        }

        private static void EnsureImage(Minimap map)
        {
            // Rebuild whenever the small map sits under a different parent.
            if (_image != null && _image.transform.parent == map.m_mapImageSmall.transform.parent) return;
            if (_image != null) Object.Destroy(_image.gameObject);

            RectTransform frame = map.m_mapImageSmall.rectTransform;
            GameObject go = new GameObject("MapHeimDungeon",
                                           typeof(RectTransform), typeof(RawImage));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(frame.parent, false);
            rt.anchorMin = frame.anchorMin;
            rt.anchorMax = frame.anchorMax;
            rt.pivot = frame.pivot;
            rt.anchoredPosition = frame.anchoredPosition;
            rt.sizeDelta = frame.sizeDelta;
            // Placed right after the small map among its siblings so it draws on top of it.
            rt.SetSiblingIndex(frame.GetSiblingIndex() + 1);

            // The texture and buffer are made once and reused whenever the image is rebuilt;
            // DontUnloadUnusedAsset keeps the texture from being unloaded as an unused asset.
            if (_texture == null)
            {
                _texture = new Texture2D(Pixels, Pixels, TextureFormat.RGBA32, false)
                {
                    name = "MapHeimDungeon",
                    filterMode = FilterMode.Point,      // blocks stay square, no smear
                    wrapMode = TextureWrapMode.Clamp,
                };
                _texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                _buffer = new Color32[Pixels * Pixels];
            }

            _image = go.GetComponent<RawImage>();
            _image.texture = _texture;
            // With raycastTarget off, the overlay does not take pointer input from the UI beneath
            // it.
            _image.raycastTarget = false;
        }

        private static void Scan(Player player)
        {
            Vector3 eye = player.transform.position + Vector3.up * 1.1f;
            Vector3 forward = player.GetLookDir();
            forward.y = 0;
            // A view pointing almost straight up or down leaves almost no horizontal part, so the
            // body's forward direction is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = player.transform.forward;
            forward.Normalize();

            // ViewFeet is in feet; multiplying by 0.3048 gives metres.
            float reach = MapHeimPlugin.ViewFeet.Value * 0.3048f;

            // A short ring all around first.
            for (int i = 0; i < 16; i++)
            {
                // Sixteen rays 22.5° apart cover the full circle out to 1.6 m, filling in the
                // cells close to the player whichever way they face.
                Cast(eye, Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward, 1.6f);
            }

            // Then a sweep where you are looking.
            const int rays = 31;
            for (int i = 0; i < rays; i++)
            {
                // Thirty-one rays spread over 130° around the look direction, one every 130 / 30 ≈
                // 4.3°.
                float angle = Mathf.Lerp(-65f, 65f, i / (float)(rays - 1));
                Cast(eye, Quaternion.Euler(0, angle, 0) * forward, reach);
            }
        }

        private static void Cast(Vector3 origin, Vector3 direction, float reach)
        {
            float distance = reach;
            bool struck = false;
            if (Physics.Raycast(origin, direction, out RaycastHit hit, reach, _mask, QueryTriggerInteraction.Ignore))
            {
                distance = hit.distance;
                struck = true;
            }

            // Everything up to the hit is floor.
            for (float d = 0f; d < distance - 0.05f; d += CellSize * 0.8f)
            {
                // Samples are 0.4 m apart, which is less than one cell, and stop 0.05 m short of
                // the hit point.
                Vector3 p = origin + direction * d;
                Mark(p.x, p.z, Floor);
            }

            if (struck)
            {
                // The wall mark goes 0.1 m beyond the hit, past the surface and into the solid.
                Vector3 p = origin + direction * (distance + 0.1f);
                Mark(p.x, p.z, Wall);
            }
        }

        // A wall seen once stays a wall.
        private static void Mark(float x, float z, byte kind)
        {
            long key = Key(Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize));
            // Keeps the higher value, so floor never overwrites wall, but wall can overwrite
            // floor.
            if (Cells.TryGetValue(key, out byte existing) && existing >= kind) return;
            Cells[key] = kind;
        }

        private static void Draw(Vector3 position)
        {
            // These offsets put the player's cell at pixel (64, 64), with columns following x and
            // rows following z.
            int ox = Mathf.FloorToInt(position.x / CellSize) - Pixels / 2;
            int oz = Mathf.FloorToInt(position.z / CellSize) - Pixels / 2;

            for (int row = 0; row < Pixels; row++)
            {
                for (int col = 0; col < Pixels; col++)
                {
                    Cells.TryGetValue(Key(ox + col, oz + row), out byte kind);
                    _buffer[row * Pixels + col] = kind == Wall ? WallColor : kind == Floor ? FloorColor : Unknown;
                }
            }

            _texture.SetPixelData(_buffer, 0);
            // Applies without mipmaps and keeps the texture readable, so the next draw can rewrite
            // it.
            _texture.Apply(false, false);
        }
    }
}
