/*
 * Records damage the local player takes and, after their death, shows a timed on-screen recap of
 * the hits from the 20 seconds before it. Harmony patches feed it. A prefix on the collider hurt
 * call notes the hit's source, a prefix/postfix pair around PlayerHealth.Hurt turns the HP drop
 * into a Hit, and the death RPC postfix stores the killer and schedules the panel. Tick, called
 * from outside, runs the schedule: it builds the panel 0.3 s after death, hides it after ShowFor
 * seconds, and closes it early on revival. Hit and death times use scaled Time.time, while show
 * and hide times use Time.unscaledTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorraRo
{
    /// <summary>
    /// After you die, show what killed you: each hit taken in the last 20 seconds (source + damage + when), then a summary.
    /// Client-side, works in any lobby.
    /// </summary>
    public class DeathRecapModule : YuModule
    {
        /// <summary>
        /// Set in Setup; each patch and Tick checks it for null before doing anything.
        /// </summary>
        internal static DeathRecapModule I;
        /// <summary>
        /// ShowFor is seconds on screen (3–60), TextSize is font size (14–32). Both are bound in
        /// Setup and edited by the sliders.
        /// </summary>
        internal static ConfigEntry<float> ShowFor, TextSize;

        /// <summary>
        /// One logged hit: scaled time it landed, HP lost, display name of what caused it, and HP
        /// left afterwards.
        /// </summary>
        struct Hit { public float time; public int dmg; public string source; public int hpAfter; }
        /// <summary>
        /// Filled by AfterHurt, pruned to the last 20 scaled seconds on each add, and emptied once
        /// Build has used it.
        /// </summary>
        static readonly List<Hit> Hits = new List<Hit>();
        /// <summary>
        /// Unscaled times. A value of -1 means nothing is scheduled; Tick only acts on values above
        /// 0.
        /// </summary>
        static float _showAt = -1f, _hideAt = -1f, _shownAt = -1f;
        /// <summary>Scaled Time.time of the death that scheduled the recap.</summary>
        static float _deathAt;
        /// <summary>
        /// Set by the HurtCollider prefix and cleared by its postfix, so only damage taken during
        /// that collider call picks it up.
        /// </summary>
        static string _pendingSource;             // enemy/collider source caught just before PlayerHealth.Hurt
        /// <summary>
        /// Reset on each new death, so a killer from an earlier death never carries over.
        /// </summary>
        static string _killer;                    // who killed you (the enemy named in the death call)
        static RectTransform _panel;
        static TextMeshProUGUI _text;

        // patches access the game's own fields
        static readonly AccessTools.FieldRef<PlayerHealth, int> _hp = AccessTools.FieldRefAccess<PlayerHealth, int>("health");
        /// <summary>
        /// Lets AfterHurt check that the hurt health belongs to the local avatar.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerHealth, PlayerAvatar> _avatar = AccessTools.FieldRefAccess<PlayerHealth, PlayerAvatar>("playerAvatar");

        public override string Id => "DeathRecap";
        public override string Title => "Death Recap";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;

        public override string Description => "After you die, a panel shows what killed you, every hit before it and how fast it went.";
        public override string Summary => "Find out what killed you.";
        public override string[] Details => new[]
        {
            "When you die, a panel on the left shows: KILLED BY ..., then every hit you took in the last 20 seconds.",
            "Each line: damage, what hit you (monster name, item, fall...), how long before death, and your HP after it.",
            "At the bottom: total damage and how many seconds it took.",
            "Closes by itself after a while, when you're revived, or with the button in this menu."
        };

        protected override void Setup()
        {
            I = this;
            // The range bounds the value read from the config file; the slider uses the same
            // limits.
            ShowFor = Config.Bind(Id, "ShowFor", 15f, new ConfigDescription("How long the recap stays on screen (seconds).", new AcceptableValueRange<float>(3f, 60f)));
            TextSize = Config.Bind(Id, "TextSize", 20f, new ConfigDescription("Text size.", new AcceptableValueRange<float>(14f, 32f)));
            // Applies every patch method in the nested Patches class.
            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        protected override void OnToggled(bool on)
        {
            // Turning the module off hides any open panel; recorded hits stay.
            if (!on) Hide();
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Stays on screen", () => ShowFor.Value, v => ShowFor.Value = v, 3f, 60f, 1f, v => Mathf.RoundToInt(v) + " s");
            s.Slider("Text size", () => TextSize.Value, v => TextSize.Value = v, 14f, 32f, 1f, v => Mathf.RoundToInt(v).ToString());
            s.Button("Show last recap again", () =>
            {
                // Re-shows the last built text. It does nothing before the first death, because
                // the panel is created lazily in Build.
                if (_panel != null && _text != null && _text.text.Length > 0)
                {
                    _panel.gameObject.SetActive(true);
                    _shownAt = Time.unscaledTime;
                    _hideAt = Time.unscaledTime + ShowFor.Value;
                }
            }, 160f);
            s.Button("Close recap", Hide, 160f);
        }

        static void Hide()
        {
            // Clearing _showAt as well cancels a recap still waiting on its 0.3 s delay.
            _hideAt = -1f; _showAt = -1f;
            if (_panel != null) _panel.gameObject.SetActive(false);
        }

        /// <summary>Readable name out of a Unity object / collider name.</summary>
        static string Pretty(string n)
        {
            // Example: "Enemy_Duck(Clone)" loses "(Clone)", then the regex strips "Enemy_", giving
            // "Duck". A name that ends up empty becomes "?".
            if (string.IsNullOrEmpty(n)) return "?";
            n = n.Replace("(Clone)", "");
            n = Regex.Replace(n, @"^(Valuable|Item|Enemy)[ _-]*", "", RegexOptions.IgnoreCase);
            n = n.Replace('_', ' ').Trim();
            return n.Length > 0 ? n : "?";
        }

        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value) return;
            var a = PlayerAvatar.instance;
            // revived - close
            if (_panel != null && _panel.gameObject.activeSelf && Time.unscaledTime - _shownAt > 2f)
                if (a != null && !G.Dead(a) && !G.DeadSet(a) && Hits.Count > 0) Hide();
            // Build runs first, and the hide timer is counted from the moment the panel appears.
            if (_showAt > 0f && Time.unscaledTime >= _showAt) { _showAt = -1f; Build(); _hideAt = Time.unscaledTime + ShowFor.Value; _shownAt = Time.unscaledTime; }
            if (_hideAt > 0f && Time.unscaledTime >= _hideAt) Hide();
        }

        /// <summary>
        /// Values under 0.05 print as 0.0s, including negative gaps from hits logged after the
        /// death time.
        /// </summary>
        static string Fmt(float s) => s < 0.05f ? "0.0s" : s.ToString("0.0") + "s";

        static void Build()
        {
            // Nothing is built if the shared UI root is not available; the scheduled show is
            // already cleared.
            if (!YuUi.Ensure()) return;
            if (_panel == null)
            {
                // Built once and reused: a dark box anchored to the middle of the left screen
                // edge, shifted 24 px right and 40 px up.
                _panel = YuUi.Box("LorraRo.DeathRecap", YuUi.Root, new Color(0.06f, 0.06f, 0.08f, 0.78f)).rectTransform;
                _panel.anchorMin = _panel.anchorMax = new Vector2(0f, 0.5f);
                _panel.pivot = new Vector2(0f, 0.5f);
                _panel.anchoredPosition = new Vector2(24f, 40f);
                // A 4 px red strip stretched over the full height of the panel's left edge.
                var edge = YuUi.Box("Edge", _panel, new Color(1f, 0.25f, 0.25f, 0.9f));
                edge.rectTransform.anchorMin = new Vector2(0f, 0f); edge.rectTransform.anchorMax = new Vector2(0f, 1f);
                edge.rectTransform.pivot = new Vector2(0f, 0.5f); edge.rectTransform.sizeDelta = new Vector2(4f, 0f);
                _text = YuUi.Text(_panel, "", 20f, YuUi.TextCol, TextAlignmentOptions.TopLeft);
                _text.enableWordWrapping = false;
                YuUi.Stretch(_text.rectTransform, 18f, 14f, 12f, 12f);
                // Drawn first among the root's children, so later UI draws over it.
                _panel.SetAsFirstSibling();
            }

            // The 20 s window and the timings are measured back from the death. A hit logged just
            // after it shows as 0.0s.
            float death = _deathAt;
            var list = Hits.Where(h => death - h.time <= 20f).ToList();
            // The enemy from the death RPC wins. Otherwise the latest hit's source is used, then
            // "something".
            string killer = _killer ?? (list.Count > 0 ? list[list.Count - 1].source : "something");

            var sb = new StringBuilder();
            sb.Append("<size=130%><b><color=#ff4040>KILLED BY " + Esc((killer ?? "?").ToUpperInvariant()) + "</color></b></size>\n");
            if (list.Count == 0)
            {
                sb.Append("<color=#aaaaaa>No hits recorded.</color>\n");
            }
            else
            {
                sb.Append("<color=#888888>dmg   from                     before death   HP</color>\n");
                // Only the last 10 hits get a line, but total and span below still count every hit
                // in the window.
                foreach (var h in list.Skip(Mathf.Max(0, list.Count - 10)))
                {
                    sb.Append("<color=#ff6060>-" + h.dmg.ToString().PadRight(4) + "</color> " + Esc(h.source) + "   <color=#aaaaaa>" + Fmt(death - h.time) + "</color>   "
                        + (h.hpAfter <= 0 ? "<color=#ff4040>0</color>" : "<color=#7CFC00>" + h.hpAfter + "</color>") + "\n");
                }
                int total = list.Sum(h => h.dmg);
                // Measured from the oldest kept hit, e.g. hits at death−6.2 s and death−0.4 s give
                // "... in 6.2s".
                float span = death - list[0].time;
                sb.Append("\n<color=#ffb347>" + total + " damage in " + Fmt(span) + "</color>");
            }
            _text.fontSize = TextSize.Value;
            _text.text = sb.ToString();
            // Example with two hits: title, column header, two hit lines, a blank line and the
            // summary split into 6 lines.
            int lines = _text.text.Split('\n').Length;
            // Width scales from 520 px at size 20. Height example for 6 lines at size 20: (6 +
            // 1.5) × 20 × 1.35 + 24 = 226.5.
            _panel.sizeDelta = new Vector2(520f * TextSize.Value / 20f, (lines + 1.5f) * TextSize.Value * 1.35f + 24f);
            _panel.gameObject.SetActive(true);
            // Cleared so the next death starts fresh; the built text stays for "Show last recap
            // again".
            Hits.Clear();
        }

        /// <summary>
        /// Removing any closing noparse tag inside the name keeps the whole name literal, so it
        /// cannot end the block early.
        /// </summary>
        static string Esc(string s) => "<noparse>" + (s ?? "?").Replace("</noparse>", "") + "</noparse>";

        [HarmonyPatch]
        internal static class Patches
        {
            // catch the source of the hit, right before the game processes it
            [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")] [HarmonyPrefix]
            static void BeforeColliderHurt(HurtCollider __instance, PlayerAvatar _player)
            {
                // Only hits on the local player matter; others' hurt calls are ignored.
                if (I == null || !I.Enabled.Value || _player == null || !G.Local(_player)) return;
                try
                {
                    var parent = __instance.GetComponentInParent<EnemyParent>();
                    // Source priority: owning enemy, then a grabbed physics object, then the
                    // collider's root object name.
                    if (parent != null) { _pendingSource = MonsterTagsModule.NameOf(parent); return; }
                    var grabbed = __instance.GetComponentInParent<PhysGrabObject>();
                    if (grabbed != null) { _pendingSource = Pretty(grabbed.name); return; }
                    _pendingSource = Pretty(__instance.transform.root.name);
                }
                catch { }
            }
            [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")] [HarmonyPostfix]
            static void AfterColliderHurt() => _pendingSource = null;

            // PlayerHealth.Hurt: remember HP, then when it changes - log the hit
            [HarmonyPatch(typeof(PlayerHealth), "Hurt")] [HarmonyPrefix]
            static void BeforeHurt(PlayerHealth __instance, out int __state) => __state = _hp(__instance);
            [HarmonyPatch(typeof(PlayerHealth), "Hurt")] [HarmonyPostfix]
            static void AfterHurt(PlayerHealth __instance, int enemyIndex, int __state)
            {
                if (I == null || !I.Enabled.Value) return;
                try
                {
                    var avatar = _avatar(__instance);
                    if (avatar == null || !G.Local(avatar)) return;
                    int after = _hp(__instance);
                    // __state holds the HP from just before Hurt; a zero or negative difference
                    // (no loss) is not logged.
                    int dmg = __state - after;
                    if (dmg <= 0) return;
                    string source = null;
                    if (enemyIndex >= 0)
                    {
                        var enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
                        var parent = enemy != null ? G.Parent(enemy) : null;
                        if (parent != null) source = MonsterTagsModule.NameOf(parent);
                    }
                    // Without an enemy index or collider source, the hit is labelled "fall /
                    // impact".
                    if (source == null) source = _pendingSource ?? "fall / impact";
                    Hits.Add(new Hit { time = Time.time, dmg = dmg, source = source, hpAfter = after });
                    // Keeps the list bounded to the same 20 s window that Build shows.
                    Hits.RemoveAll(h => Time.time - h.time > 20f);
                }
                catch { }
            }

            // who killed you
            [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")] [HarmonyPrefix]
            static void BeforeDeath(PlayerAvatar __instance, out bool __state) => __state = G.DeadSet(__instance);
            [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")] [HarmonyPostfix]
            static void AfterDeath(PlayerAvatar __instance, int enemyIndex, bool __state)
            {
                // Acts only when this RPC flips the local avatar from not-dead to dead, so
                // repeated death calls don't reschedule the recap.
                if (I == null || !I.Enabled.Value || __state || !G.DeadSet(__instance) || !G.Local(__instance)) return;
                try
                {
                    _killer = null;
                    var enemy = enemyIndex >= 0 ? SemiFunc.EnemyGetFromIndex(enemyIndex) : null;
                    var parent = enemy != null ? G.Parent(enemy) : null;
                    if (parent != null) _killer = MonsterTagsModule.NameOf(parent);
                    _deathAt = Time.time;
                    _showAt = Time.unscaledTime + 0.3f;   // a beat, so the fatal hit is in there
                }
                catch { }
            }
        }
    }
}
