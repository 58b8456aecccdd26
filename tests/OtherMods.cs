using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo.Tests;

// Other mods a player may have installed beside LorraRo, as plain BepInEx plugins with their own
// Harmony patches and settings.

[BepInPlugin("modder1.moreplayers", "More Players", "1.0.0")]
public class MorePlayersMod : BaseUnityPlugin
{
    private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(TenPlayers));
}

[BepInPlugin("modder2.MorePlayers", "MorePlayers", "1.0.0")]
public class MorePlayers2Mod : BaseUnityPlugin
{
    private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(TenPlayers));
}

[BepInPlugin("modder3.MorePlayersSimple", "More Players Simple Edition", "1.0.0")]
public class MorePlayersSimpleMod : BaseUnityPlugin
{
    private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(TenPlayers));
}

/// <summary>What the more-players mods do: every player limit becomes 10.</summary>
[HarmonyPatch(typeof(GameManager), nameof(GameManager.SetMaxPlayers))]
public static class TenPlayers
{
    private static void Prefix(ref int _target) => _target = 10;
}

[BepInPlugin("modder4.repo.latejoinplus", "Late join Plus", "1.0.0")]
public class LateJoinPlusMod : BaseUnityPlugin
{
    internal static ConfigEntry<bool> Limit;
    private void Awake() => Limit = Config.Bind("Players", "MaxPlayersEnabled", true, "Raise the player limit.");
}
