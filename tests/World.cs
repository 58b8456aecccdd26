using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LorraRo;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraRo.Tests;

/// <summary>
/// The one game this test process runs: BepInEx in a temporary folder loads the other installed mods and
/// LorraRo, the menu key is pressed before the game has any UI, then the level loads and 25 s pass.
/// What happened during that start is kept for the tests that check it.
/// </summary>
internal static class World
{
    internal static LevelScene Scene;
    internal static string Root;
    internal static bool OpenedWithoutFont, WarningBeforeMenu;
    /// <summary>Unscaled times at which Late join Plus's player limit was found switched off (and put back on).</summary>
    internal static readonly List<float> LimitSwitchedOffAt = new List<float>();

    private static bool _started;

    internal static void Start()
    {
        if (_started) return;
        _started = true;
        Root = Path.Combine(Path.GetTempPath(), "lorraro-tests-" + Environment.ProcessId);
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Paths.SetRoot(Root);
        foreach (Type mod in new[] { typeof(MorePlayersMod), typeof(MorePlayers2Mod), typeof(MorePlayersSimpleMod), typeof(LateJoinPlusMod) })
            Chainloader.Load(mod);
        Chainloader.LoadAssembly(typeof(Plugin).Assembly);

        InputState.Tap(Key.Insert);
        Engine.Frame();
        Engine.Frame();
        OpenedWithoutFont = YuUi.Canvas != null;

        Scene = LevelScene.Build();
        YuMenu.ShowWarning("Start warning", "Raised before the menu was ever opened.");
        Engine.Frame();
        WarningBeforeMenu = GameObject.Find("LorraRo.Warning") != null && Ui.Canvas.Find("LorraRo.Menu") is Transform panel && !panel.gameObject.activeSelf;
        InputState.Tap(Key.Escape);
        Engine.Frame();
        Engine.Frame();
        ConfigEntry<bool> limit = LateJoinPlusMod.Limit;
        while (Time.unscaledTime < 25f)
        {
            Engine.Frame();
            if (limit.Value) continue;
            LimitSwitchedOffAt.Add(Time.unscaledTime);
            limit.Value = true;
        }
    }

    /// <summary>Leaves the room and loads a fresh level scene (the Manor unless named).</summary>
    internal static LevelScene NewScene(string level = "Level - Manor")
    {
        Start();
        LevelScene.Singleplayer();
        Engine.UnloadScene();
        Scene = LevelScene.Build(level);
        return Scene;
    }

    internal static void Frames(int n = 1) { for (int i = 0; i < n; i++) Engine.Frame(); }

    internal static string CfgText => File.ReadAllText(Path.Combine(Paths.ConfigPath, "yu.lorraro.cfg"));

    internal static IEnumerable<string> Log(string source = "LorraRo") =>
        BepInEx.Logging.Logger.Records.Where(r => r.Source == source).Select(r => r.Message);

    internal static T Module<T>() where T : YuModule => Plugin.Modules.OfType<T>().Single();
}
