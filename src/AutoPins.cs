/*
 * Every two seconds, while enabled, scans placed world locations and network objects within
 * configured horizontal radii of the player and adds minimap pins for them, and a Harmony postfix
 * on MineRock5.Damage pins a rock that the local player hits. Locations are sorted into runestone,
 * dungeon or other structure by substrings of their prefab name, and each group has its own toggle
 * and pin type. An object becomes a deposit pin only when its prefab has a rock or destructible
 * component and its name holds an ore keyword. That result is cached per prefab hash until the
 * keyword setting changes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MapHeim
{
    /// <summary>
    /// Pins runestones, dungeons and other structures near the player, and
    /// deposits whose prefab name holds one of the configured ore keywords.
    /// </summary>
    internal static class AutoPins
    {
        /// <summary>
        /// Chooses both the setting that switches a location's pins on or off and the pin type it
        /// gets.
        /// </summary>
        private enum Category { Runestone, Dungeon, Structure }

        // Deposit names by prefab hash; null when the prefab is not a deposit.
        private static readonly Dictionary<int, string> DepositNames = new Dictionary<int, string>();
        // The OreKeywords value that DepositNames was filled under.
        private static string _depositKeywords;

        /// <summary>
        /// Time.time at which Tick may next scan; it starts at 0, so the first Tick scans.
        /// </summary>
        private static float _nextScan;

        private static Category Classify(string prefab)
        {
            // Lowercased so the substring tests ignore case; the runestone test comes first, so a
            // name holding both "runestone" and "cave" counts as a runestone.
            string key = prefab.ToLowerInvariant();

            if (key.Contains("runestone") || key.Contains("vegvisir")) return Category.Runestone;

            if (key.Contains("crypt") || key.Contains("cave") || key.Contains("dungeon") ||
                key.Contains("burialchamber") || key.Contains("grave") || (key.Contains("forge") && key.Contains("cave")))
            {
                return Category.Dungeon;
            }

            return Category.Structure;
        }

        // "TrollCave02" -> "Troll Cave"
        private static string PrettyName(string prefab)
        {
            // Strips a trailing run of digits and underscores, then splits camel case and turns
            // the remaining underscores into spaces, e.g. "Runestone_Boars" becomes "Runestone
            // Boars".
            string trimmed = Regex.Replace(prefab, "[0-9_]+$", "");
            return Regex.Replace(trimmed, "(?<=[a-z])(?=[A-Z])", " ").Replace('_', ' ').Trim();
        }

        public static void Tick(Player player, Minimap map)
        {
            if (!MapHeimPlugin.AutoPinsEnabled.Value) return;
            // Throttles both scans to once per two seconds, since each one walks every location or
            // every network object.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 2.0f;

            Vector3 origin = player.transform.position;
            ScanLocations(origin, map);
            ScanDeposits(origin, map);
        }

        private static void ScanLocations(Vector3 origin, Minimap map)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;

            float radius = MapHeimPlugin.LocationRadius.Value;
            // Distances are compared squared so no square root is needed; a radius of 300 gives
            // 90000.
            float radius2 = radius * radius;

            foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
            {
                if (!instance.m_placed) continue;

                Vector3 delta = instance.m_position - origin;
                // Height is dropped, so the radius is a horizontal circle rather than a sphere.
                delta.y = 0;
                if (delta.sqrMagnitude > radius2) continue;

                string prefab = instance.m_location.m_prefabName;
                Category category = Classify(prefab);

                if (category == Category.Runestone && !MapHeimPlugin.PinRunestones.Value) continue;
                if (category == Category.Dungeon && !MapHeimPlugin.PinDungeons.Value) continue;
                if (category == Category.Structure && !MapHeimPlugin.PinStructures.Value) continue;

                Minimap.PinType type = category == Category.Dungeon ? Minimap.PinType.Icon4 :
                                       category == Category.Runestone ? Minimap.PinType.Icon3 : Minimap.PinType.Icon1;

                // The 30 m spacing stops a location that is already pinned from being pinned again
                // on every scan.
                Add(map, instance.m_position, type, PrettyName(prefab), 30f);
            }
        }

        private static void ScanDeposits(Vector3 origin, Minimap map)
        {
            if (!MapHeimPlugin.PinOre.Value) return;
            if (ZDOMan.instance == null) return;

            float radius = MapHeimPlugin.DepositRadius.Value;
            float radius2 = radius * radius;
            // Split on commas without trimming; DepositName trims each entry and skips empty ones,
            // so "copper, tin,," yields copper and tin.
            string[] keywords = MapHeimPlugin.OreKeywords.Value.ToLowerInvariant().Split(',');
            // Names cached under other keywords no longer hold.
            if (_depositKeywords != MapHeimPlugin.OreKeywords.Value)
            {
                DepositNames.Clear();
                // The raw setting string is the cache key, so any edit, even one that only changes
                // case or spacing, empties the cache.
                _depositKeywords = MapHeimPlugin.OreKeywords.Value;
            }

            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                Vector3 position = zdo.GetPosition();
                float dx = position.x - origin.x;
                float dz = position.z - origin.z;
                if (dx * dx + dz * dz > radius2) continue;

                string name = DepositName(zdo.GetPrefab(), keywords);
                // Deposits use a tighter 12 m spacing than locations, so rocks a little apart each
                // get their own pin.
                if (name != null) Add(map, position, Minimap.PinType.Icon2, name, 12f);
            }
        }

        // Only mineable or destructible prefabs whose name holds an ore
        // keyword count as deposits.
        private static string DepositName(int prefabHash, string[] keywords)
        {
            // Non-deposits are cached as null too, so each prefab hash is resolved only once per
            // keyword setting.
            if (DepositNames.TryGetValue(prefabHash, out string known)) return known;

            string named = null;
            // Without a ZNetScene no prefab can be looked up, and the hash is stored as a
            // non-deposit.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab != null &&
                (prefab.GetComponent<MineRock5>() != null ||
                 prefab.GetComponent<MineRock>() != null ||
                 prefab.GetComponent<Destructible>() != null))
            {
                // Keywords are tried in setting order, and the first one found in the lowercased
                // prefab name wins; with "copper,tin" and a name holding "copper" the result is
                // "Copper deposit".
                string lower = prefab.name.ToLowerInvariant();
                foreach (string keyword in keywords)
                {
                    string key = keyword.Trim();
                    if (key.Length == 0 || !lower.Contains(key)) continue;
                    named = char.ToUpperInvariant(key[0]) + key.Substring(1) + " deposit";
                    break;
                }
            }

            // Stored even when null, so later calls with this hash return at the TryGetValue
            // above.
            DepositNames[prefabHash] = named;
            return named;
        }

        private static void Add(Minimap map, Vector3 position, Minimap.PinType type, string name, float spacing)
        {
            // Same kind of thing already marked nearby: nothing to add.
            foreach (Minimap.PinData pin in map.m_pins)
            {
                Vector3 delta = pin.m_pos - position;
                delta.y = 0;
                if (delta.sqrMagnitude >= spacing * spacing) continue;
                // A nearby pin blocks the new one if its type or its name matches, so a pin of
                // another type but the same name also counts.
                if (pin.m_type == type || pin.m_name == name) return;
            }

            map.AddPin(position, type, name, true, false, 0L, default);

            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.Message(MessageHud.MessageType.TopLeft, "Map: " + name);
        }
    }

    /// <summary>
    /// Pins a deposit when the local player hits a rock whose name holds one
    /// of the ore keywords.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    internal static class HitDepositPatch
    {
        private static void Postfix(MineRock5 __instance, HitData hit)
        {
            // Runs after each MineRock5.Damage call and checks the same two settings as the
            // deposit scan.
            if (!MapHeimPlugin.AutoPinsEnabled.Value) return;
            if (!MapHeimPlugin.PinOre.Value) return;
            if (Minimap.instance == null) return;
            // Only hits whose attacker is the local player add a pin.
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            AutoPinsHit.Pin(__instance.gameObject, __instance.transform.position);
        }
    }

    internal static class AutoPinsHit
    {
        public static void Pin(GameObject go, Vector3 position)
        {
            // Unlike DepositName, this has no component check, because the caller is already a
            // MineRock5, and it reads the keywords fresh instead of using the cache.
            string name = Utils.GetPrefabName(go).ToLowerInvariant();
            foreach (string keyword in MapHeimPlugin.OreKeywords.Value.ToLowerInvariant().Split(','))
            {
                string key = keyword.Trim();
                if (key.Length == 0 || !name.Contains(key)) continue;

                foreach (Minimap.PinData pin in Minimap.instance.m_pins)
                {
                    Vector3 delta = pin.m_pos - position;
                    delta.y = 0;
                    // Any Icon2 pin within 12 m blocks the new pin, whatever its name, which
                    // matches the spacing the scan uses for deposits.
                    if (delta.sqrMagnitude < 12f * 12f && pin.m_type == Minimap.PinType.Icon2) return;
                }

                Minimap.instance.AddPin(position, Minimap.PinType.Icon2,
                                        char.ToUpperInvariant(key[0]) + key.Substring(1) + " deposit", true, false, 0L, default);
                // Only the first matching keyword is used, and no message is shown, unlike in Add.
                return;
            }
        }
    }
}
