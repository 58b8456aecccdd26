/*
 * Treats every level whose name starts with Prefix as a custom map and, as a host-only module,
 * prepares it for generation. Setup stores the instance in I, binds the Force setting and applies
 * the nested Harmony patches. When forcing is on, the postfix on RunManager.SetRunLevel replaces
 * the chosen level with a random custom one, and only the master client or a singleplayer game
 * does this. The prefix on LevelGenerator.Start then calls Complete on levelCurrent. Complete
 * fills each empty room list, object and preset from a donor level picked by Donor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo;

// Custom level support. Parts the map doesn't ship (truck room, level doors,
// extractions, etc.) are borrowed from a normal level, so a map only has to
// contain its own stuff.
public class CustomLevelsModule : YuModule
{
    /// <summary>
    /// Static handle assigned in Setup. Both patches return early while it is still null.
    /// </summary>
    internal static CustomLevelsModule I;
    internal ConfigEntry<bool> Force;

    public override string Id => "CustomLevels";
    public override string Title => "Yu Levels";
    public override bool HostOnly => true;
    public override YuCategory Category => YuCategory.Big;
    protected override bool EnabledByDefault => true;
    public override string Description => "Support for LorraRo custom maps (like the Japan test level). Host can force the next level to be a Yu map.";
    public override string Summary => "Custom LorraRo maps + force them for testing.";
    public override string[] Details => new[]
    {
        "Needs a Yu map pack installed (everyone in the lobby needs it too).",
        "Force Yu map: every new level will be a Yu map instead of a random one.",
        "Missing parts (truck room, doors, extraction rooms, music) are taken from a normal level."
    };

    // Level names always start with this
    internal const string Prefix = "Level - Yu";

    protected override void Setup()
    {
        I = this;
        Force = Config.Bind(Id, "ForceYuLevel", false, "Host: every new level is a Yu map.");
        // Registers the prefix and postfix declared inside the nested Patches class.
        Plugin.Harmony.PatchAll(typeof(Patches));
    }

    public override string Status
    {
        get
        {
            var run = RunManager.instance;
            // Returns null when there is no run or level list yet, so no status is shown.
            if (run == null || run.levels == null) return null;
            var n = run.levels.Count(l => l != null && l.name.StartsWith(Prefix));
            return n > 0 ? n + " Yu map(s) installed" : "No Yu maps installed";
        }
    }

    public override void BuildSettings(YuSettings s) => s.Toggle("Force Yu map on every new level (host)", Force);

    // Is this a Yu level?
    internal static bool IsYu(Level l) => l != null && l.name.StartsWith(Prefix);

    // Which level to borrow missing parts from
    private static Level Donor(Level self)
    {
        var all = RunManager.instance.levels;
        // The first level whose name contains "Manor" is tried first. This search does not exclude
        // self or custom levels. If it finds nothing, or the match has no start rooms, the
        // fallback below needs a level that is not self, not custom, and has both start rooms and
        // first-tier extraction modules. The result is null when no level qualifies.
        var donor = all.FirstOrDefault(l => l != null && l.name.Contains("Manor"));
        if (donor == null || donor.StartRooms == null || donor.StartRooms.Count == 0)
            donor = all.FirstOrDefault(l => l != null && l != self && !IsYu(l) && l.StartRooms != null && l.StartRooms.Count > 0
                   && l.ModulesExtraction1 != null && l.ModulesExtraction1.Count > 0);
        return donor;
    }

    /// <summary>
    /// A null list counts the same as an empty one, so a map can leave any list unset.
    /// </summary>
    private static bool Empty<T>(List<T> l) => l == null || l.Count == 0;

    // Fill in whatever this map didn't ship, from a normal level
    internal static void Complete(Level l)
    {
        if (!IsYu(l)) return;
        var vanilla = Donor(l);
        if (vanilla == null)
        {
            Plugin.Log.LogWarning("Yu level: no vanilla level to borrow from");
            return;
        }
        // Each field is replaced only when missing. Assigning a list hands over the donor's list
        // object itself, so both levels then refer to the same list.
        if (Empty(l.StartRooms)) l.StartRooms = vanilla.StartRooms;
        // The connect and block objects are also replaced when set but failing their own IsValid
        // check.
        if (l.ConnectObject == null || !l.ConnectObject.IsValid()) l.ConnectObject = vanilla.ConnectObject;
        if (l.BlockObject == null || !l.BlockObject.IsValid()) l.BlockObject = vanilla.BlockObject;
        if (Empty(l.ModulesExtraction1)) l.ModulesExtraction1 = vanilla.ModulesExtraction1;
        if (Empty(l.ModulesExtraction2)) l.ModulesExtraction2 = vanilla.ModulesExtraction2;
        if (Empty(l.ModulesExtraction3)) l.ModulesExtraction3 = vanilla.ModulesExtraction3;
        if (Empty(l.ModulesDeadEnd1)) l.ModulesDeadEnd1 = vanilla.ModulesDeadEnd1;
        if (Empty(l.ModulesDeadEnd2)) l.ModulesDeadEnd2 = vanilla.ModulesDeadEnd2;
        if (Empty(l.ModulesDeadEnd3)) l.ModulesDeadEnd3 = vanilla.ModulesDeadEnd3;
        if (Empty(l.ModulesPassage1)) l.ModulesPassage1 = vanilla.ModulesPassage1;
        if (Empty(l.ModulesPassage2)) l.ModulesPassage2 = vanilla.ModulesPassage2;
        if (Empty(l.ModulesPassage3)) l.ModulesPassage3 = vanilla.ModulesPassage3;
        if (l.MusicPreset == null) l.MusicPreset = vanilla.MusicPreset;
        if (l.ConstantMusicPreset == null) l.ConstantMusicPreset = vanilla.ConstantMusicPreset;
        if (Empty(l.AmbiencePresets)) l.AmbiencePresets = vanilla.AmbiencePresets;
        if (Empty(l.ValuablePresets)) l.ValuablePresets = vanilla.ValuablePresets;
        Plugin.Log.LogInfo("Yu level '" + l.name + "' completed with parts from '" + vanilla.name + "'");
    }

    // Harmony patches for this module.
    [HarmonyPatch]
    internal static class Patches
    {
        // Fill in missing parts on the picked level before generation starts
        [HarmonyPatch(typeof(LevelGenerator), "Start")]
        [HarmonyPrefix]
        private static void BeforeGenerate()
        {
            // The module's Enabled setting gates this patch as well as the UI.
            if (I == null || !I.Enabled.Value) return;
            // Any exception is caught and logged as a warning, so level generation still starts.
            try { if (RunManager.instance != null) Complete(RunManager.instance.levelCurrent); }
            catch (Exception e) { Plugin.Log.LogWarning("Yu level setup: " + e.Message); }
        }

        // After a new level is picked, switch to a Yu map if forcing is on
        [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
        [HarmonyPostfix]
        private static void AfterPick(RunManager __instance)
        {
            if (I == null || !I.Enabled.Value || !I.Force.Value) return;
            // Clients return here, so only the host or a singleplayer game overrides the pick.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var maps = __instance.levels.Where(IsYu).ToList();
            if (maps.Count == 0) return;
            // The integer overload of Random.Range excludes its upper bound. With 3 custom maps it
            // returns 0, 1 or 2.
            __instance.levelCurrent = maps[UnityEngine.Random.Range(0, maps.Count)];
            Plugin.Log.LogInfo("Forced Yu level: " + __instance.levelCurrent.name);
        }
    }
}
