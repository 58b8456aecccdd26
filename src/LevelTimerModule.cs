/*
 * Runs a small on-screen level timer from a per-frame Tick call. Tick checks that a level is in
 * its main state and restarts the clock when the current level object changes. It stops the clock
 * once the round director reports all extraction points completed. The finish time is compared
 * with a per-level best stored as a float config entry in the "LevelTimer.Best" section, keyed by
 * the cleaned-up level name, and saved when it improves. One TextMeshPro label is created under
 * the HUD canvas on demand, placed from the Corner setting and coloured for running, finished and
 * new-best states. Setup must run first, because Tick and BestEntry read the instance and config
 * entries it fills.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LorraRo
{
    // Tiny level timer. Shows how long you've been on the level, and your best time to finish all
    // extractions on that level (saved under its name). Fully passive: never changes gameplay.
    public class LevelTimerModule : YuModule
    {
        /// <summary>
        /// Set in Setup; BestEntry reaches the config through it, and Tick returns early while it
        /// is null.
        /// </summary>
        internal static LevelTimerModule I;

        /// <summary>
        /// Reflected accessor for a non-public RoundDirector flag, which Tick reads to detect that
        /// every extraction point is done.
        /// </summary>
        static readonly AccessTools.FieldRef<RoundDirector, bool> _allDone =
            AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");

        internal static ConfigEntry<float> TextSize;
        internal static ConfigEntry<int> Corner; // 0 = top-left, 1 = top-center, 2 = bottom-left

        /// <summary>
        /// Both use -1 as unset: _start below zero forces a restart on the next level tick, and
        /// _finish below zero means the level is still running. _finish holds elapsed seconds, not
        /// a timestamp.
        /// </summary>
        static float _start = -1f, _finish = -1f;
        static TextMeshProUGUI _label;
        /// <summary>
        /// The level object seen last; it is compared by reference with the current level, so a
        /// level change is caught even while the clock is running.
        /// </summary>
        static UnityEngine.Object _levelKey;
        /// <summary>
        /// True only when a finish beat an earlier best; a first finish stores a best without
        /// counting as new.
        /// </summary>
        static bool _newBest;
        static string _levelName;

        public override string Id => "LevelTimer";
        public override string Title => "Level Timer";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;
        public override string Description =>
            "Small timer: time on this level and your best time to finish all extractions on it.";
        public override string Summary => "Time yourself on every level.";
        public override string[] Details => new[]
        {
            "Starts when the level starts, stops when all extraction points are done.",
            "Your best time for each level map is saved and shown next to it (\"Best\").",
            "Turns green when you finish, gold when you beat your best.",
        };

        protected override void Setup()
        {
            I = this;
            TextSize = Config.Bind(Id, "TextSize", 22f, new ConfigDescription(
                "Text size.", new AcceptableValueRange<float>(14f, 40f)));
            Corner = Config.Bind(Id, "Corner", 0, new ConfigDescription(
                "0 = top-left, 1 = top-center, 2 = bottom-left.", new AcceptableValueRange<int>(0, 2)));
        }

        protected override void OnToggled(bool on)
        {
            // Only hides the label. Tick stops on its own while Enabled is false, and the timing
            // state is kept.
            if (!on && _label != null) _label.gameObject.SetActive(false);
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Text size", () => TextSize.Value, v => TextSize.Value = v, 14f, 40f, 1f,
                v => Mathf.RoundToInt(v).ToString());
            // Each button index is stored directly as the Corner value, in the same order as the
            // switch in Tick.
            s.Buttons(new[] { "Top-left", "Top-center", "Bottom-left" }, i => Corner.Value = i, 110f);
            // The clamp keeps the array index valid even if the stored value is out of range.
            s.Note(() => "Position: " + new[] { "top-left", "top-center", "bottom-left" }[Mathf.Clamp(Corner.Value, 0, 2)], 14f);
            s.Button("Reset best times", () =>
            {
                // ToList copies the matching keys first so entries can be removed while iterating;
                // BestEntry binds a removed key again with -1 on its next use.
                foreach (var d in Config.Keys.Where(k => k.Section == "LevelTimer.Best").ToList())
                    Config.Remove(d);
                Config.Save();
            }, 160f);
        }

        /// <summary>
        /// Truncates to whole seconds and shows minutes:seconds; negative values mean no time. For
        /// example, 125.9 floors to 125 and gives 2:05. Minutes do not roll into hours, so 3725
        /// gives 62:05.
        /// </summary>
        static string Fmt(float t)
        {
            if (t < 0) return "--:--";
            int total = Mathf.FloorToInt(t);
            int m = total / 60, s = total % 60;
            return m + ":" + s.ToString("00");
        }

        static ConfigEntry<float> BestEntry(string level)
        {
            // Any character other than a letter, digit or underscore becomes an underscore, so
            // "Level - A" becomes "Level___A"; a null name becomes "Unknown".
            string key = Regex.Replace(level ?? "Unknown", "[^A-Za-z0-9_]", "_");
            // Bind returns the existing entry once a key is bound, so calling this every tick is
            // only a lookup after the first call.
            return I.Config.Bind("LevelTimer.Best", key, -1f, "Best time (seconds) to finish all extractions on " + level);
        }

        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value) return;
            bool atLevel = false;
            // A failing game query counts as not being at a level instead of breaking the
            // per-frame call.
            try
            {
                atLevel = SemiFunc.RunIsLevel() && GameDirector.instance != null &&
                          GameDirector.instance.currentState >= GameDirector.gameState.Main;
            }
            catch { }

            HUDCanvas hud = HUDCanvas.instance;
            if (!atLevel || hud == null)
            {
                if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
                // Leaving the level clears the key and start, so the next level restarts the
                // clock; when only the HUD is missing, timing goes on.
                if (!atLevel) { _levelKey = null; _start = -1f; }
                return;
            }

            // New level: reset
            var curLevel = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (_start < 0 || curLevel != _levelKey)
            {
                _levelKey = curLevel;
                _levelName = curLevel != null ? curLevel.name : "Unknown";
                // Time.time is scaled game time, so the timer follows the game's time scale.
                _start = Time.time;
                _finish = -1f;
                _newBest = false;
            }

            // Finished: record
            if (_finish < 0 && RoundDirector.instance != null && _allDone(RoundDirector.instance))
            {
                // Runs once per level because _finish is set here. For example, a start at 100 s
                // and completion seen at 412.5 s stores 312.5.
                _finish = Time.time - _start;
                var best = BestEntry(_levelName);
                if (best.Value < 0 || _finish < best.Value)
                {
                    // Must be read before best.Value is overwritten.
                    _newBest = best.Value >= 0;
                    best.Value = _finish;
                    // Writes the config file right away instead of waiting for a later save.
                    I.Config.Save();
                }
            }

            // Build label
            if (_label == null || _label.transform.parent != hud.transform)
            {
                // Built when there is no label yet or when the label sits under a different HUD
                // canvas instance.
                var go = new GameObject("LorraRo.LevelTimer", typeof(RectTransform));
                go.transform.SetParent(hud.transform, false);
                _label = go.AddComponent<TextMeshProUGUI>();
                // Borrows the first font from any HUD text, including inactive ones; if none is
                // found, TextMeshPro's default font stays.
                var font = hud.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.font).FirstOrDefault(f => f != null);
                if (font != null) _label.font = font;
                _label.richText = true;
                _label.enableWordWrapping = false;
                // Not a raycast target, so it does not catch UI clicks.
                _label.raycastTarget = false;
                ((RectTransform)go.transform).sizeDelta = new Vector2(500f, 60f);
            }

            var rt = (RectTransform)_label.transform;
            // Layout is applied again every tick, so a Corner change shows at once.
            switch (Corner.Value)
            {
                case 1:
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
                    rt.anchoredPosition = new Vector2(0f, -12f);
                    _label.alignment = TextAlignmentOptions.Top;
                    break;
                case 2:
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0f);
                    rt.anchoredPosition = new Vector2(16f, 120f);
                    _label.alignment = TextAlignmentOptions.BottomLeft;
                    break;
                default:
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                    rt.anchoredPosition = new Vector2(16f, -110f);
                    _label.alignment = TextAlignmentOptions.TopLeft;
                    break;
            }

            // A finished level freezes at its finish time; otherwise the live elapsed time is
            // shown.
            float shown = _finish >= 0 ? _finish : Time.time - _start;
            float bestTime = BestEntry(_levelName).Value;
            // White while running, gold after a new best, and green for a finish that did not beat
            // the best.
            string timeCol = _finish < 0 ? "#ffffff" : (_newBest ? "#ffd23f" : "#7CFC00");
            string text = "<color=" + timeCol + ">" + Fmt(shown) + "</color>" +
                          "  <size=70%><color=#aaaaaa>Best " + Fmt(bestTime) + "</color>" +
                          (_finish >= 0 && _newBest ? "  <color=#ffd23f>NEW BEST!</color>" : "") + "</size>";

            if (!_label.gameObject.activeSelf) _label.gameObject.SetActive(true);
            _label.fontSize = TextSize.Value;
            // Assigns only on change, because each new text makes TextMeshPro rebuild the label.
            if (_label.text != text) _label.text = text;
        }
    }
}
