using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo;

// Rooms and valuables the local player hasn't found yet normally stay off the map.
// This shows them all from the start, on the local Map.Instance only:
//   RoomVolume.MapModule.Hide()               for every room
//   Map.AddValuable(ValuableObject)           for every valuable not yet discovered;
//                                             a prefix then skips the game's own later
//                                             AddValuable for valuables already added.

public class FullMapModule : YuModule
{
    internal static FullMapModule I;
    internal ConfigEntry<bool> Rooms, Valuables;

    public override string Id => "FullMap";
    public override string Title => "Full Map";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;

    public override string Description =>
        "Your map (Tab) shows every room right away, plus every valuable even before you find it. " +
        "Only on your screen.";

    public override string Summary =>
        "Whole map revealed + all valuables on it.";

    public override string[] Details => new[]
    {
        "Every room is shown on your map from the start of the level.",
        "Valuables you haven't found yet show up as map dots too.",
        "Nothing changes for other players: the map is only drawn on your screen, so this works in any lobby.",
        "Turning it off mid-level doesn't hide rooms again (next level is normal)."
    };

    private static Map _map;
    private static float _next;
    private static bool _ours;

    protected override void Setup()
    {
        I = this;
        Rooms = Config.Bind(Id, "RevealRooms", true, "Show every room on the map.");
        Valuables = Config.Bind(Id, "ShowValuables", true, "Show undiscovered valuables on the map.");
        Plugin.Harmony.PatchAll(typeof(Patches));
    }

    public override void BuildSettings(YuSettings s)
    {
        s.Toggle("Reveal all rooms", Rooms);
        s.Toggle("Show all valuables", Valuables);
    }

    /// <summary>
    /// Returns null when there is no map. Otherwise it shows how many valuables this map has seen.
    /// </summary>
    public override string Status => Map.Instance == null ? null : $"Valuables marked: {_added.Count}";

    internal static void Tick()
    {
        if (I == null || !I.Enabled.Value) return;
        Map map = Map.Instance;
        if (map == null) return;
        // A new Map instance means the ids are cleared and a sweep runs at once, so valuables get
        // added to the new map.
        if (map != _map) { _map = map; _added.Clear(); _next = 0f; }
        if (Time.time < _next) return;
        // FindObjectsByType scans the whole scene, so a sweep runs at most every 2 seconds.
        // Valuables that appear later show up within that time.
        _next = Time.time + 2f;

        // Only during a run level.
        try { if (!SemiFunc.RunIsLevel()) return; }
        catch { return; }

        if (I.Rooms.Value)
        {
            foreach (RoomVolume rv in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            {
                // Repeated on every sweep for every room found, not only on the first one.
                try { if (rv.MapModule != null) rv.MapModule.Hide(); }
                catch { }
            }
        }

        if (I.Valuables.Value)
        {
            foreach (ValuableObject vo in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (vo == null) continue;
                // Instance ids make sure each valuable is handled once per Map.
                if (_added.Contains(vo.GetInstanceID())) continue;
                _added.Add(vo.GetInstanceID());

                // Already found by this player: AddValuable would just place it itself,
                // there's nothing for us to do.
                if (_discovered(vo)) continue;
                // _ours lets this call past the prefix. It is cleared after the catch, so a throw
                // can't leave it set.
                _ours = true;
                try { map.AddValuable(vo); }
                catch { }
                _ours = false;
            }
        }
    }

    private static readonly HashSet<int> _added = new();
    private static readonly AccessTools.FieldRef<ValuableObject, bool> _discovered =
        AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");

    // Let OUR calls through; skip the game's own AddValuable for a valuable we
    // already added while the module is on.
    [HarmonyPatch(typeof(Map), nameof(Map.AddValuable))]
    internal static class Patches
    {
        [HarmonyPrefix]
        private static bool Prefix(ValuableObject _valuable)
        {
            // Null valuables, and calls made by this module, always go through to the original.
            if (_ours || _valuable == null) return true;
            // With the module off, the game's calls go through even for ids still in _added.
            return !(I != null && I.Enabled.Value && _added.Contains(_valuable.GetInstanceID()));
        }
    }
}
