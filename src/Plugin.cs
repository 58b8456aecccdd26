using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LorraRo;

/// <summary>
/// The BepInEx entry point: binds the menu settings, registers every module and creates the menu
/// object that ticks them.
/// </summary>
[BepInPlugin("yu.lorraro", "LorraRo", "1.1.0")]
public class Plugin : BaseUnityPlugin
{
    internal static Harmony Harmony;
    internal static ManualLogSource Log;
    /// <summary>
    /// BepInEx names the file after the GUID, so this is yu.lorraro.cfg.
    /// </summary>
    internal static ConfigFile Cfg;
    internal static ConfigEntry<KeyCode> MenuKey;
    internal static ConfigEntry<int> MenuX, MenuY, MenuWidth, MenuMaxHeight;
    internal static readonly List<YuModule> Modules = new List<YuModule>();

    private void Awake()
    {
        Cfg = Config;
        Log = Logger;
        MenuKey = Cfg.Bind("Menu", "MenuKey", KeyCode.Insert, "Key that opens and closes the LorraRo menu.");
        MenuX = Cfg.Bind("Menu", "MenuX", 40, "Menu distance from the left edge of the screen.");
        MenuY = Cfg.Bind("Menu", "MenuY", 40, "Menu distance from the top edge of the screen.");
        // YuMenu keeps the width within 340-900 and the height cap within 200-1060.
        MenuWidth = Cfg.Bind("Menu", "MenuWidth", 560, "Menu width.");
        MenuMaxHeight = Cfg.Bind("Menu", "MenuMaxHeight", 860, "Tallest the menu grows before its content scrolls.");
        YuLang.Bind(Cfg);
        Harmony = new Harmony(Info.Metadata.GUID);

        YuModule[] modules =
        {
            new MovementModule(), new DoubleJumpModule(), new GrabTweaksModule(), new PlotArmorModule(),
            new InfiniteStaminaModule(), new InfiniteHeadModule(), new SelfReviveModule(), new TeleportModule(),
            new SelfChargeModule(), new MonsterTagsModule(), new CompassModule(), new DeadPlayersModule(),
            new DeathRecapModule(), new KillFeedModule(), new LevelTimerModule(), new ValuableInfoModule(),
            new SoundRadarModule(), new LaserSightModule(), new BiggerLobbyModule(), new CustomLevelsModule(),
            new TaxEvasionModule(), new HostPrankModule(), new ExtraSlotsModule(), new FreeCamModule(),
            new MonsterControlModule(), new NightVisionModule(), new FpsBoostModule(), new FullMapModule(),
        };
        foreach (YuModule m in modules) Register(m);
        Harmony.PatchAll(typeof(FreeCamWorldUiPatch));

        var menu = new GameObject("LorraRo");
        DontDestroyOnLoad(menu);
        menu.AddComponent<YuMenu>();
        Log.LogInfo("LorraRo " + Info.Metadata.Version + " loaded, " + Modules.Count + " modules.");
    }

    /// <summary>
    /// Binds a module's settings, lists it and gives it a card in its section of the menu. Content
    /// packs call this to put their module into MEDIUM MODS or BIG MODS.
    /// </summary>
    public static void Register(YuModule module)
    {
        module.Bind(Cfg);
        Modules.Add(module);
        if (YuMenu.Instance != null) YuMenu.Instance.OnModuleAdded(module);
    }
}
