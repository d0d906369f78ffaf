using System.Collections.Generic;
using UnityEngine;

namespace MapHeim;

/// <summary>
/// While you stand near a cartographer's table, this copies its map
/// into yours and shares yours back, so they all converge.
/// </summary>
internal static class TableSync
{
    /// <summary>
    /// Keyed by Unity instance ID, so a table that is unloaded and reloaded gets a fresh entry;
    /// entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, float> LastSync = new();
    private static float _nextCheck;

    public static void Tick(Player player, Minimap map)
    {
        if (!MapHeimPlugin.TableSyncEnabled.Value || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 3f; // only worth checking every few seconds

        var range = MapHeimPlugin.TableRange.Value;
        foreach (var table in Object.FindObjectsOfType<MapTable>())
        {
            if (table.m_nview == null || !table.m_nview.IsValid()) continue;
            if (Vector3.Distance(table.transform.position, player.transform.position) > range) continue;

            var id = table.GetInstanceID();
            // Per-table cooldown of TableSeconds, separate from the shared three-second check
            // above.
            if (LastSync.TryGetValue(id, out var last) && Time.time - last < MapHeimPlugin.TableSeconds.Value)
                continue;
            // Stamped before syncing, so a table whose sync throws still waits out its full
            // interval.
            LastSync[id] = Time.time;

            try { Sync(table, map); player.Message(MessageHud.MessageType.TopLeft, "Cartographer's table: map updated"); }
            catch (System.Exception e) { MapHeimPlugin.Log.LogWarning($"Couldn't sync with a cartographer's table: {e.Message}"); }
        }
    }

    private static void Sync(MapTable table, Minimap map)
    {
        // Fold the table's map into ours...
        var theirs = table.m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        // Merge first so the data written back holds both maps; a null or empty table map is
        // skipped.
        if (theirs != null && theirs.Length > 0) map.AddSharedMapData(theirs);

        // ...and replace the table's with ours.
        var ours = map.GetSharedMapData(theirs);
        table.m_nview.InvokeRPC("MapData", new ZPackage(ours));
    }
}
