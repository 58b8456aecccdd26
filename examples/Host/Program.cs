// The host's part: a BepInEx folder in a temporary directory with LorraRo.dll in its plugins, the
// chainloader, the game's level scene, and frames with the menu key pressed. Prints the log as it
// goes, then the menu's texts.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

string root = Path.Combine(Path.GetTempPath(), "lorraro-host-" + Environment.ProcessId);
Paths.SetRoot(root);
Directory.CreateDirectory(Paths.PluginPath);
File.Copy(Path.Combine(AppContext.BaseDirectory, "LorraRo.dll"), Path.Combine(Paths.PluginPath, "LorraRo.dll"), true);

Chainloader.Start();
LevelScene.Build();
Engine.Run(1f);
InputState.Tap(Key.Insert);
Engine.Run(0.5f);

GameObject canvas = GameObject.Find("LorraRo.Canvas");
Console.WriteLine();
Console.WriteLine("--- menu (texts on screen) ---");
if (canvas == null) Console.WriteLine("(the menu did not open)");
else
    foreach (TextMeshProUGUI t in canvas.GetComponentsInChildren<TextMeshProUGUI>())
    {
        string text = t.GetParsedText().Replace("\n", " / ").Trim();
        if (text.Length > 0) Console.WriteLine(text);
    }
Console.WriteLine();
Console.WriteLine("BepInEx folder: " + root);
string cfg = Path.Combine(Paths.ConfigPath, "yu.lorraro.cfg");
Console.WriteLine("Config: " + cfg + " (" + File.ReadAllLines(cfg).Count(l => l.StartsWith("Enabled = ")) + " module switches)");
