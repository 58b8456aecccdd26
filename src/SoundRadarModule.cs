/*
 * Turns sounds played through the game's Sound.Play into short-lived pings and draws them as
 * arrows on a ring around the screen centre. A Harmony postfix on Sound.Play hands each sound to
 * OnSound. OnSound filters it by spatial blend, audio type, distance and loudness, and works out
 * its source from a once-per-second cached enemy list and the player list. It then merges the
 * sound into, or appends it to, the shared static _pings list. Tick is the drawing side: it prunes
 * expired pings, grows a pool of arrow/label pairs so pool entry i draws ping i, and places each
 * pair by its direction from the camera.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorraRo
{
    // Shows sounds that are happening around you as little arrows on a ring around
    // your crosshair - where the sound came from, what kind it was, the closer the
    // bigger/bolder. It listens to the game's own audio calls (the same ones the game
    // uses to make you hear gunshots and footsteps) and matches each sound to the
    // nearest monster or teammate to tell what made it.
    public class SoundRadarModule : YuModule
    {
        /// <summary>
        /// Set in Setup; the patch and Tick test it for null before touching the module's Enabled
        /// entry.
        /// </summary>
        internal static SoundRadarModule I;

        /// <summary>
        /// Bound to 5–80 m; OnSound drops sounds beyond it and Tick divides by it to get closeness,
        /// so it also sets how fast arrows shrink with distance.
        /// </summary>
        internal static ConfigEntry<int> Range;
        internal static ConfigEntry<float> RingSize;
        internal static ConfigEntry<bool> ShowTeam, ShowSteps, ShowImpacts, ShowLabels;
        /// <summary>
        /// Lifetime in seconds; Tick uses it both to delete old pings and as the divisor for the
        /// fade.
        /// </summary>
        internal static ConfigEntry<float> ShowTime;

        public override string Id => "SoundRadar";
        public override string Title => "Sound Radar";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;
        public override string Description =>
            "Shows sounds around you as arrows on a ring around your crosshair: where they came from and what made them.";
        public override string Summary => "See where sounds come from.";
        public override string[] Details => new[]
        {
            "Every sound near you shows up as an arrow on a ring around the crosshair, pointing where it came from.",
            "Red = monster (with its name), blue = teammate, yellow = crash / impact, purple = creepy level noise, grey = other.",
            "^ / v = the sound is above / below you. Arrows fade out after a moment; louder and closer = brighter.",
            "Your own sounds are ignored.",
        };

        protected override void Setup()
        {
            I = this;
            Range = Config.Bind(Id, "Range", 30, new ConfigDescription("Only show sounds closer than this (meters).",
                new AcceptableValueRange<int>(5, 80)));
            RingSize = Config.Bind(Id, "RingSize", 1f, new ConfigDescription("Size of the ring around the crosshair.",
                new AcceptableValueRange<float>(0.4f, 2f)));
            ShowTime = Config.Bind(Id, "ShowTime", 2.0f, new ConfigDescription("How long an arrow stays (seconds).",
                new AcceptableValueRange<float>(0.5f, 6f)));
            ShowTeam = Config.Bind(Id, "ShowTeammates", true, "Show sounds made by teammates (blue).");
            ShowSteps = Config.Bind(Id, "ShowFootsteps", true, "Show footsteps.");
            ShowImpacts = Config.Bind(Id, "ShowImpacts", true, "Show crashes / impacts (yellow).");
            ShowLabels = Config.Bind(Id, "ShowLabels", true, "Write what made the sound next to the arrow.");

            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        /// <summary>
        /// Turning off clears the pings so stale arrows don't reappear on re-enable; turning on
        /// does nothing here, because Tick reactivates the root itself.
        /// </summary>
        protected override void OnToggled(bool on)
        {
            if (!on)
            {
                _pings.Clear();
                if (_root != null) _root.gameObject.SetActive(false);
            }
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Toggle("<color=#4aa8ff>Teammates</color>", ShowTeam);
            s.Toggle("Footsteps", ShowSteps);
            s.Toggle("<color=#ffd23f>Crashes / impacts</color>", ShowImpacts);
            s.Toggle("Write what made the sound", ShowLabels);
            // Range is an int entry, so the float slider value is rounded before storing; e.g.
            // 30.6 becomes 31.
            s.Slider("Hear range", () => Range.Value, v => Range.Value = Mathf.RoundToInt(v), 5f, 80f, 1f,
                v => Mathf.RoundToInt(v) + " m");
            s.Slider("Arrow stays for", () => ShowTime.Value, v => ShowTime.Value = v, 0.5f, 6f, 0.5f,
                v => v.ToString("0.0") + " s");
            s.Slider("Ring size", () => RingSize.Value, v => RingSize.Value = v, 0.4f, 2f, 0.1f,
                v => v.ToString("0.0") + "x");
        }

        // ---- hooked up from the patch: one of the game's audio calls ----
        class Ping { public Kind kind; public string label; public Vector3 pos; public float time; public float loud; }

        /// <summary>
        /// Written by OnSound and read and pruned by Tick; entries are appended in order of first
        /// arrival, so index 0 is the earliest added and is the first evicted at the cap.
        /// </summary>
        static readonly List<Ping> _pings = new List<Ping>();
        /// <summary>
        /// Grows but never shrinks; spare entries are hidden rather than destroyed.
        /// </summary>
        static readonly List<(Image arrow, TextMeshProUGUI label)> _pool = new List<(Image, TextMeshProUGUI)>();
        /// <summary>
        /// Created lazily by Tick and hidden rather than destroyed when the overlay should not
        /// show.
        /// </summary>
        static RectTransform _root;
        /// <summary>
        /// Unscaled time before which ScanEnemies keeps the cached list.
        /// </summary>
        static float _enemyScanAt;
        static readonly List<EnemyParent> _enemies = new List<EnemyParent>();

        /// <summary>
        /// volMul is the multiplier passed to Sound.Play; loudness is Volume times volMul doubled,
        /// e.g. 0.3 × 1 gives 0.6, while 0.02 × 1 gives 0.04 and is dropped below 0.05.
        /// </summary>
        static void OnSound(Sound s, Vector3 pos, float volMul)
        {
            if (s == null) return;
            if (s.SpatialBlend < 0.5f) return; // 2d sounds aren't "around" anything
            switch (s.Type)
            {
                case AudioManager.AudioType.Cutscene:
                case AudioManager.AudioType.Global:
                case AudioManager.AudioType.Persistent:
                    return;
            }
            // Distance is measured from the main camera, not from the avatar.
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 center = cam.transform.position;
            float d = Vector3.Distance(pos, center);
            if (d < 1.6f) return; // your own steps
            if (d > Range.Value) return;
            float loud = Mathf.Clamp01(s.Volume * volMul * 2f);
            if (loud < 0.05f) return;

            Kind kind = Kind.Other;
            string label = "noise";
            // Refreshes the enemy cache at most once a second, so an enemy spawned since the last
            // scan is not matched yet.
            ScanEnemies();
            EnemyParent near = null;
            // Only an enemy centre within 4 m can claim a sound; the closest one wins.
            float best = 4f;
            foreach (var e in _enemies)
            {
                if (e == null || !G.Spawned(e)) continue;
                var en = G.Enemy(e);
                if (en == null) continue;
                float to = Vector3.Distance(en.CenterTransform != null ? en.CenterTransform.position : en.transform.position, pos);
                if (to < best) { best = to; near = e; }
            }

            // A nearby enemy takes precedence over every sound type, so enemy footsteps and
            // impacts skip the ShowSteps and ShowImpacts checks.
            if (near != null)
            {
                kind = s.Type == AudioManager.AudioType.Attack ? Kind.Attack : Kind.Monster;
                label = MonsterTagsModule.NameOf(near) + (kind == Kind.Attack ? " ATTACK!" : "");
            }
            else if (s.Type == AudioManager.AudioType.AmbienceBreaker)
            {
                kind = Kind.Creepy;
                label = "???";
            }
            else
            {
                // someone else
                PlayerAvatar who = null; float wd = 2.5f;
                // A teammate is matched within 2.5 m of a point 1 m above their transform; the
                // local player is skipped.
                if (GameDirector.instance != null)
                    foreach (var p in GameDirector.instance.PlayerList)
                    {
                        if (p == null || G.Local(p)) continue;
                        float dd = Vector3.Distance(p.transform.position + Vector3.up, pos);
                        if (dd < wd) { wd = dd; who = p; }
                    }
                // Footsteps with no teammate close by become the plain "steps" kind.
                if (s.Type == AudioManager.AudioType.Footstep)
                {
                    if (!ShowSteps.Value) return;
                    if (who != null) { if (!ShowTeam.Value) return; kind = Kind.Team; label = G.Name(who) + " steps"; }
                    else { kind = Kind.Steps; label = "steps"; }
                }
                else if (s.Type == AudioManager.AudioType.MaterialImpact)
                {
                    // Impacts need loud of at least 0.15, i.e. Volume × volMul of at least 0.075.
                    // Any other sound type with no teammate nearby stays Other, labelled "noise".
                    if (!ShowImpacts.Value || loud < 0.15f) return;
                    kind = Kind.Impact; label = "crash";
                }
                else if (who != null)
                {
                    if (!ShowTeam.Value) return;
                    kind = Kind.Team; label = G.Name(who);
                }
            }

            // same thing from the same spot a moment ago -> refresh it instead of piling up
            foreach (var p in _pings)
                if (p.kind == kind && Vector3.Distance(p.pos, pos) < 2.5f)
                {
                    // Only the first match of the same kind within 2.5 m is refreshed: it moves,
                    // restarts its timer and takes the new label. Loudness decays unless topped
                    // up, e.g. old 0.5 and new 0.3 give max(0.4, 0.3) = 0.4.
                    p.pos = pos; p.time = Time.unscaledTime; p.loud = Mathf.Max(p.loud * 0.8f, loud); p.label = label;
                    return;
                }
            // Caps the list at 24 by evicting the earliest-added ping.
            if (_pings.Count >= 24) _pings.RemoveAt(0);
            _pings.Add(new Ping { kind = kind, label = label, pos = pos, time = Time.unscaledTime, loud = loud });
        }

        /// <summary>
        /// FindObjectsOfType searches the whole scene, so it is throttled to once per second of
        /// unscaled time.
        /// </summary>
        static void ScanEnemies()
        {
            if (Time.unscaledTime < _enemyScanAt) return;
            _enemyScanAt = Time.unscaledTime + 1f;
            _enemies.Clear();
            _enemies.AddRange(UnityEngine.Object.FindObjectsOfType<EnemyParent>());
        }

        /// <summary>
        /// Only the RGB values come from here; Tick adds the alpha.
        /// </summary>
        static Color ColorOf(Kind k)
        {
            switch (k)
            {
                case Kind.Monster: return new Color(1f, 0.30f, 0.30f);
                case Kind.Attack:  return new Color(1f, 0.10f, 0.10f);
                case Kind.Team:    return new Color(0.35f, 0.65f, 1f);
                case Kind.Steps:   return new Color(1f, 0.60f, 0.25f);
                case Kind.Impact:  return new Color(1f, 0.85f, 0.25f);
                case Kind.Creepy:  return new Color(0.75f, 0.45f, 1f);
                default:           return new Color(0.75f, 0.75f, 0.78f);
            }
        }

        // ---- the overlay ----
        internal static void Tick()
        {
            // The overlay is hidden when the module is missing or off, there is no main camera, or
            // a menu level is active. SafeMenu treats an exception as being in a menu.
            if (I == null || !I.Enabled.Value || Camera.main == null || SafeMenu())
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            // If the UI root can't be ensured, nothing is drawn or hidden this call.
            if (!YuUi.Ensure()) return;

            if (_root == null)
            {
                // SetAsFirstSibling puts the ring first among YuUi.Root's children, so Unity UI
                // renders it beneath them.
                _root = YuUi.Rect("LorraRo.SoundRadar", YuUi.Root);
                _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
                _root.SetAsFirstSibling();
            }
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            float life = ShowTime.Value;
            // Pruning comes before the pool is sized, so the ping count reflects only live pings.
            _pings.RemoveAll(p => Time.unscaledTime - p.time > life);

            var cam = Camera.main.transform;
            // Ring radius in UI units, e.g. RingSize 0.5 gives 115.
            float r = 230f * RingSize.Value;
            while (_pool.Count < _pings.Count)
            {
                var a = YuUi.Box("Arrow", _root, Color.white);
                a.sprite = YuUi.Arrow;
                a.rectTransform.sizeDelta = new Vector2(30, 30);
                var l = YuUi.Text(_root, "", 15, Color.white, TextAlignmentOptions.Center);
                l.enableWordWrapping = false;
                l.rectTransform.sizeDelta = new Vector2(200, 24);
                _pool.Add((a, l));
            }
            for (int i = 0; i < _pool.Count; i++)
            {
                bool inUse = i < _pings.Count;
                var (arrow, label) = _pool[i];
                // Active state is toggled only when it differs, avoiding a SetActive call per
                // entry each tick.
                if (arrow.gameObject.activeSelf != inUse) { arrow.gameObject.SetActive(inUse); label.gameObject.SetActive(inUse); }
                if (!inUse) continue;
                var p = _pings[i];
                // where it is relative to where you're looking, on the flat
                Vector3 flat = cam.InverseTransformDirection(p.pos - cam.position);
                // Atan2(x, z) is the angle from the camera's forward, positive to the right. A
                // sound directly right gives 90° and the point (1, 0) on the right of the ring; a
                // sound behind gives 180° and the point (0, −1) at the bottom.
                float ang = Mathf.Atan2(flat.x, flat.z);
                Vector2 dir = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)); // 0 deg = ahead = up
                // 0 when fresh, reaching 1 at the end of the lifetime.
                float age = (Time.unscaledTime - p.time) / life;
                float dist = Vector3.Distance(p.pos, cam.position);
                // e.g. 15 m at a 30 m range gives 0.5.
                float near = 1f - Mathf.Clamp01(dist / Range.Value); // close = 1
                // Fades linearly with age from a base of 0.35–1 set by the larger of closeness and
                // loudness, e.g. 0.5 gives 0.675 when fresh and about 0.34 halfway through.
                float alpha = Mathf.Clamp01((1f - age) * (0.35f + 0.65f * Mathf.Max(near, p.loud)));
                var col = ColorOf(p.kind);
                // Size runs from 18 to 38 by the same factor; multiplying by the square root of
                // RingSize grows arrows slower than the ring, e.g. RingSize 2 gives ×1.41.
                float size = Mathf.Lerp(18f, 38f, Mathf.Max(near, p.loud)) * Mathf.Sqrt(RingSize.Value);
                arrow.rectTransform.sizeDelta = new Vector2(size, size);
                arrow.rectTransform.anchoredPosition = dir * r;
                arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, 180f - ang * Mathf.Rad2Deg); // point away from centre
                arrow.color = new Color(col.r, col.g, col.b, alpha);
                if (ShowLabels.Value)
                {
                    if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
                    float dy = p.pos.y - cam.position.y;
                    // Marks sounds more than 2.5 m above or below the camera.
                    string vert = dy > 2.5f ? " ^" : (dy < -2.5f ? " v" : "");
                    string txt = p.label + vert;
                    // Assigns only on change, so unchanged labels aren't rebuilt each tick.
                    if (label.text != txt) label.text = txt;
                    // The label sits just outside the arrow: ring radius plus half the arrow size
                    // plus 16.
                    label.rectTransform.anchoredPosition = dir * (r + size * 0.5f + 16f);
                    label.color = new Color(col.r, col.g, col.b, alpha);
                }
                else if (label.gameObject.activeSelf) label.gameObject.SetActive(false);
            }
        }

        static bool SafeMenu() { try { return SemiFunc.MenuLevel(); } catch { return true; } }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Targets the five-parameter overload; the postfix binds position and volumeMultiplier
            /// by parameter name.
            /// </summary>
            [HarmonyPatch(typeof(Sound), nameof(Sound.Play), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
            [HarmonyPostfix]
            static void AfterPlay(Sound __instance, Vector3 position, float volumeMultiplier)
            {
                if (I == null || !I.Enabled.Value) return;
                // Exceptions are swallowed so a failure in OnSound never reaches the game's caller
                // of Sound.Play.
                try { OnSound(__instance, position, volumeMultiplier); } catch { }
            }
        }

        /// <summary>
        /// Used both to choose the colour and as the key for merging repeated pings.
        /// </summary>
        enum Kind { Monster, Attack, Team, Steps, Impact, Creepy, Other }
    }
}
