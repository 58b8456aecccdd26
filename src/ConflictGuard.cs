using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo
{
    /// <summary>
    /// Stops other installed mods from fighting ours over the same thing:
    /// the player limit (only Bigger Lobby's is used),
    /// and the dead-player list (only ours touches peoples screens).
    /// </summary>
    internal static class ConflictGuard
    {
        /// <summary>Mods that only raise the player limit — we take their patches off.</summary>
        static readonly string[] LimitOnlyMods =
        {
            "modder1.moreplayers",        // More Players
            "modder2.MorePlayers",        // MorePlayers
            "modder3.MorePlayersSimple",  // More Players Simple Edition
        };

        /// <summary>Mods that do more but have a switch for their own limit — we switch their limit off so we don't fight over it.</summary>
        static readonly string[][] LimitSwitches =
        {
            new[] { "modder4.repo.latejoinplus", "Players", "MaxPlayersEnabled" }, // Late join Plus
        };

        internal static void Run()
        {
            // The dead-player takeover runs regardless of whether Bigger Lobby is on.
            RunDeadPlayers();
            if (BiggerLobbyModule.I == null || !BiggerLobbyModule.I.Enabled.Value) return;
            foreach (string guid in LimitOnlyMods)
            {
                // Stripped stops a repeat Run from unpatching the same mod again.
                if (Stripped.Contains(guid)) continue;
                // Skips mods that are not installed or have no loaded instance.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null) continue;
                int count = UnpatchAssembly(info.Instance.GetType().Assembly);
                Stripped.Add(guid);
                Note(info.Metadata.Name + " (" + count + " patches off)");
            }
            foreach (string[] sw in LimitSwitches)
            {
                // Switch mods are checked on every run. A value is only changed, and only noted,
                // while it is still true.
                if (!Chainloader.PluginInfos.TryGetValue(sw[0], out PluginInfo info) || info.Instance == null) continue;
                try
                {
                    ConfigEntry<bool> entry;
                    if (info.Instance.Config.TryGetEntry(new ConfigDefinition(sw[1], sw[2]), out entry) && entry.Value)
                    {
                        entry.Value = false;
                        Note(info.Metadata.Name + " (its Max Players switched off)");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not switch off " + sw[0] + " player limit: " + ex.Message); }
            }
            // Applied only after the other limits are removed or switched off.
            BiggerLobbyModule.Apply();
        }

        // ---- dead players list ----------------------------------
        static void RunDeadPlayers()
        {
            if (DeadPlayersModule.I == null || !DeadPlayersModule.I.Enabled.Value) return;
            if (Stripped.Contains("modder5.ListDeadPlayers")) return;
            if (!Chainloader.PluginInfos.TryGetValue("modder5.ListDeadPlayers", out PluginInfo info) || info.Instance == null) return;
            int count = UnpatchAssembly(info.Instance.GetType().Assembly);
            try
            {
                // Reads a private field by name. A missing field yields null, and any exception is
                // swallowed so the takeover is still recorded.
                GameObject label = AccessTools.Field(info.Instance.GetType(), "screenLabel")?.GetValue(info.Instance) as GameObject;
                if (label != null) label.SetActive(false); // don't leave its clone of the screen on peoples HUD
            }
            catch { }
            Stripped.Add("modder5.ListDeadPlayers");
            Plugin.Log.LogInfo("Dead Players List took over from " + info.Metadata.Name + " (" + count + " patches off).");
        }

        // Run can be called more than once — keep each note once
        internal static readonly List<string> TakenOver = new List<string>();
        static readonly HashSet<string> Stripped = new HashSet<string>();

        static void Note(string what)
        {
            // Run can repeat, so each note is added only once. The log line is written every time.
            if (!TakenOver.Contains(what)) TakenOver.Add(what);
            Plugin.Log.LogInfo("Bigger Lobby took over the player limit from: " + what);
        }

        static int UnpatchAssembly(Assembly asm)
        {
            int n = 0;
            // Snapshotted with ToList because unpatching changes the set of patched methods while
            // looping. The set covers patches from every Harmony instance.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches p = Harmony.GetPatchInfo(m);
                if (p == null) continue;
                foreach (Patch patch in p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers).ToList())
                {
                    // Only patch methods declared in the target assembly are removed. Null-safe
                    // for patches without a method or type.
                    if (patch.PatchMethod?.DeclaringType?.Assembly != asm) continue;
                    // Removes that patch by its method even though another mod's Harmony instance
                    // applied it.
                    Plugin.Harmony.Unpatch(m, patch.PatchMethod);
                    n++;
                }
            }
            return n;
        }
    }
}
