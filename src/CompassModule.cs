/*
 * Draws a half-compass radar at the bottom of the screen, covering monsters, other players, dead
 * players' heads, extraction points and the truck that lie ahead of the camera. Scan refreshes
 * cached scene lookups at most every half second, and Collect turns them into Blips. Draw, which
 * only acts on IMGUI repaint events, projects those Blips onto the dome. Draw also records where
 * above/below hints belong in _arrowPos/_arrowCol. UpdateLetters positions pooled TextMeshPro
 * labels for N/E/S/W and those hints, so the hints follow whatever the last Draw left behind.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;

namespace LorraRo
{
    /// <summary>Half-compass at the bottom of the screen showing what's in front of you: monsters, teammates, dead teammates' heads and extraction points.</summary>
    public class CompassModule : YuModule
    {
        /// <summary>
        /// Assigned in Setup; ShouldShow reads its Enabled entry, so nothing draws before Setup has
        /// run.
        /// </summary>
        internal static CompassModule I;

        /// <summary>
        /// Range is in metres, Size is a multiplier and Lift is in pixels at a 1080-line screen;
        /// Geometry turns them into screen units.
        /// </summary>
        internal static ConfigEntry<int> Range;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<int> Lift;
        internal static ConfigEntry<bool> ShowEnemies, ShowAllies, ShowDeadHeads, ShowExtractions, ShowTruck;

        /// <summary>
        /// Id also serves as the config section for every entry bound in Setup.
        /// </summary>
        public override string Id { get { return "Compass"; } }
        public override string Title { get { return "Compass Radar"; } }
        public override bool HostOnly { get { return false; } }
        protected override bool EnabledByDefault { get { return false; } }
        public override string Description { get { return "Half-compass at the bottom of the screen showing what's in front of you: monsters (red), teammates (blue), dead teammates' heads (grey), extraction points (green), truck (blinking green)."; } }
        public override string Summary { get { return "A mini radar of what's in front of you."; } }
        public override string[] Details
        {
            get
            {
                return new string[] {
                    "Half-compass at the bottom of the screen, like holding a compass in your hand.",
                    "Red = monsters, blue = teammates, grey = dead teammates' heads, blinking green ring + dot = the truck.",
                    "Extraction points: solid green = not opened yet, blinking green ring = opened, dim ring = finished.",
                    "^ / v next to a dot = it's on a floor above / below you.",
                    "Things further than \"Range\" sit on the rim.",
                };
            }
        }

        protected override void Setup()
        {
            I = this;
            // The 10–150 bounds match the settings slider in BuildSettings.
            Range = Config.Bind(Id, "Range", 40, new ConfigDescription(
                "How far the compass sees (meters). Things further away sit on the rim.",
                new AcceptableValueRange<int>(10, 150)));
            Lift = Config.Bind(Id, "HeightFromBottom", 130, new ConfigDescription(
                "How high above the bottom of the screen the compass sits (so it doesn't cover your inventory).",
                new AcceptableValueRange<int>(0, 700)));
            Size = Config.Bind(Id, "Size", 1f, new ConfigDescription(
                "Compass size multiplier.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            ShowEnemies = Config.Bind(Id, "ShowMonsters", true, "Show monsters (red).");
            ShowAllies = Config.Bind(Id, "ShowTeammates", true, "Show teammates (blue).");
            ShowDeadHeads = Config.Bind(Id, "ShowDeadHeads", true, "Show dead teammates' heads (grey), so you can find and revive them.");
            ShowExtractions = Config.Bind(Id, "ShowExtractionPoints", true, "Show extraction points (green).");
            ShowTruck = Config.Bind(Id, "ShowTruck", true, "Show the truck (blinking green).");
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Toggle("<color=#ff4a4a>Monsters</color>", ShowEnemies);
            s.Toggle("<color=#4aa8ff>Teammates</color>", ShowAllies);
            s.Toggle("<color=#b0b0b0>Dead teammates' heads</color>", ShowDeadHeads);
            s.Toggle("<color=#4aff6a>Extraction points</color>", ShowExtractions);
            s.Toggle("<color=#4aff6a>Truck (blinking)</color>", ShowTruck);
            // Range and Lift are integer entries, so the float slider value is rounded before it
            // is stored.
            s.Slider("Range", () => Range.Value, v => Range.Value = Mathf.RoundToInt(v), 10, 150, 5, v => Mathf.RoundToInt(v) + " m");
            s.Slider("Size", () => Size.Value, v => Size.Value = v, 0.5f, 2f, 0.1f, v => v.ToString("0.0") + "x");
            s.Slider("Height from bottom", () => Lift.Value, v => Lift.Value = Mathf.RoundToInt(v), 0, 700, 10, v => Mathf.RoundToInt(v).ToString());
        }

        /// <summary>
        /// Gate shared by Draw and UpdateLetters. It returns false when the module is off, the game
        /// or camera is missing, or the player is in a menu or lobby level.
        /// </summary>
        static bool ShouldShow()
        {
            if (I == null || !I.Enabled.Value) return false;
            if (GameManager.instance == null || Camera.main == null) return false;
            try
            {
                // If either level query throws, the compass stays hidden instead of letting the
                // exception escape.
                if (SemiFunc.MenuLevel() || SemiFunc.RunIsLobby()) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// These caches are filled by Scan and can hold objects destroyed since then, which is why
        /// Collect null-checks every entry.
        /// </summary>
        static readonly List<EnemyParent> Enemies = new List<EnemyParent>();
        static readonly List<ExtractionPoint> Extractions = new List<ExtractionPoint>();
        static Transform _truck;
        static float _scanAt;

        /// <summary>
        /// Throttled by _scanAt, so the scene-wide FindObjectsOfType searches run at most twice per
        /// second of unscaled time, even while the game is paused.
        /// </summary>
        static void Scan()
        {
            if (Time.unscaledTime < _scanAt) return;
            _scanAt = Time.unscaledTime + 0.5f;

            Enemies.Clear();
            Enemies.AddRange(Object.FindObjectsOfType<EnemyParent>());
            Extractions.Clear();
            Extractions.AddRange(Object.FindObjectsOfType<ExtractionPoint>());
            _truck = null;
            TruckDoor door = Object.FindObjectOfType<TruckDoor>();
            // The truck door's transform is preferred; the level generator's truck path is only
            // used when no TruckDoor exists.
            if (door != null) _truck = door.transform;
            else if (LevelGenerator.Instance != null && LevelGenerator.Instance.LevelPathTruck != null) _truck = LevelGenerator.Instance.LevelPathTruck.transform;
        }

        enum Kind { Enemy, Ally, DeadHead, Extraction, Truck }
        /// <summary>
        /// One marker per thing to draw. It is rebuilt on every Collect, so it only holds a world
        /// position and display flags.
        /// </summary>
        struct Blip
        {
            public Kind kind;
            public Vector3 pos;
            /// <summary>
            /// Only extraction Blips set done or active. active means neither finished nor in the
            /// Active/Main states, and it makes the marker blink.
            /// </summary>
            public bool done, active;
        }
        static readonly List<Blip> Blips = new List<Blip>();
        static readonly Color Red = new Color(1f, 0.25f, 0.25f);
        static readonly Color Blue = new Color(0.30f, 0.65f, 1f);
        static readonly Color Green = new Color(0.30f, 1f, 0.42f);

        /// <summary>
        /// Rebuilds Blips from the cached lists and the live player list on every repaint,
        /// honouring each Show toggle. Positions are read fresh here, so markers move smoothly even
        /// though Scan only runs every 0.5 s.
        /// </summary>
        static void Collect()
        {
            Blips.Clear();
            if (ShowEnemies.Value)
            {
                foreach (EnemyParent ep in Enemies)
                {
                    // Skips enemies whose enable object is inactive or that G.Spawned rejects.
                    if (ep == null || ep.EnableObject == null || !ep.EnableObject.activeInHierarchy || !G.Spawned(ep)) continue;
                    Enemy e = G.Enemy(ep);
                    if (e == null) continue;
                    // Falls back to the root transform when the enemy has no CenterTransform.
                    Transform c = e.CenterTransform != null ? e.CenterTransform : e.transform;
                    Blips.Add(new Blip { kind = Kind.Enemy, pos = c.position });
                }
            }
            if (ShowAllies.Value && GameDirector.instance != null)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    // The local player and dead players are excluded here; dead ones are handled
                    // by the head pass below.
                    if (p == null || G.Local(p) || G.Dead(p)) continue;
                    Blips.Add(new Blip { kind = Kind.Ally, pos = p.transform.position });
                }
            }
            if (ShowDeadHeads.Value && GameDirector.instance != null)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    // Only dead players whose head object exists and is active get a grey marker.
                    if (p == null || G.Local(p) || !G.Dead(p)) continue;
                    PlayerDeathHead h = G.Head(p);
                    if (h == null || !h.gameObject.activeInHierarchy) continue;
                    Blips.Add(new Blip { kind = Kind.DeadHead, pos = h.transform.position });
                }
            }
            if (ShowExtractions.Value)
            {
                foreach (ExtractionPoint x in Extractions)
                {
                    if (x == null || !x.isActiveAndEnabled) continue;
                    ExtractionPoint.State st = G.State(x);
                    // Complete, Success and Finished count as done (dim ring); Active and Main
                    // count as not opened (solid green); any other state blinks.
                    bool done = st == ExtractionPoint.State.Complete || st == ExtractionPoint.State.Success || st == ExtractionPoint.State.Finished;
                    bool notOpened = st == ExtractionPoint.State.Active || st == ExtractionPoint.State.Main;
                    Blips.Add(new Blip { kind = Kind.Extraction, pos = x.transform.position, done = done, active = !done && !notOpened });
                }
            }
            if (ShowTruck.Value && _truck != null) Blips.Add(new Blip { kind = Kind.Truck, pos = _truck.position });
        }

        /// <summary>Texture the dome is stretched over — a dark half disk with an orange rim and marks.</summary>
        static Texture2D MakeDisk(int w, int h)
        {
            // HideAndDontSave keeps the generated texture out of scene saves and unloads.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            // The dome's centre is the middle of the bottom row, so distances are normalised to
            // half the width across and the full height up.
            float cx = w / 2f, cy = h;
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x + 0.5f - cx) / cx;          // -1..1
                    float dy = (y + 0.5f) / cy;               // 0..1 from the flat edge up to the top of the dome
                    float r = Mathf.Sqrt(dx * dx + dy * dy);  // 1 = the curved rim, 0 = the middle
                    Color c = new Color(0, 0, 0, 0);
                    if (r <= 1f)
                    {
                        // Alpha grows with distance from the centre: 0.22 at the middle and the
                        // full 0.55 from r = 0.6 outward.
                        c = new Color(0.05f, 0.05f, 0.08f, 0.55f * Mathf.Clamp01(0.4f + r));
                        if (Mathf.Abs(r - 0.5f) < 0.006f) c = new Color(1f, 0.55f, 0.1f, 0.35f);                  // inner ring mark
                        float ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                        if (Mathf.Abs(Mathf.Abs(ang) - 45f) < 0.4f && r > 0.08f) c = new Color(1f, 0.55f, 0.1f, 0.20f); // dome rib marks
                        // Checked last, so the rim colour wins over the ring and rib marks near
                        // the edge.
                        if (r > 0.975f) c = new Color(1f, 0.55f, 0.1f, 0.95f);                                    // rim
                    }
                    px[y * w + x] = c;
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>A round dot (fading to the edge) or a round ring, for the dots on the dome.</summary>
        static Texture2D MakeDot(int s, bool ring)
        {
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            float c = s / 2f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c)) / c; // 0 middle, 1 edge
                    // A ring is fully opaque for d in 0.6–1. A dot is opaque up to d = 0.75 and
                    // then fades linearly, for example to 0.5 alpha at d = 0.875 and to 0 at the
                    // edge.
                    float a = ring ? (d <= 1f && d >= 0.6f ? 1f : 0f) : Mathf.Clamp01((1f - d) * 4f);
                    Color col = Color.white;
                    // The outer band of a dot is black, so after GUI.color tinting it stays a dark
                    // outline while the centre takes the tint.
                    if (!ring && d > 0.75f && d <= 1f) col = new Color(0, 0, 0, 1f); // black ring around a dot
                    t.SetPixel(x, y, new Color(col.r, col.g, col.b, a));
                }
            t.Apply();
            return t;
        }

        static void Geometry(out float scale, out float a, out float b, out float cx, out float by)
        {
            // Example at 1920x1080 with Size 1 and Lift 130: scale = 1, a = 230, b = 90, cx = 960
            // and by = 1080 − 136 = 944, so the dome spans x 730–1190 and y 854–944.
            scale = Screen.height / 1080f * Size.Value;
            a = 230f * scale;
            b = 90f * scale;
            cx = Screen.width / 2f;
            by = Screen.height - (6f + Lift.Value) * (Screen.height / 1080f);
        }

        // the N/E/S/W letters and the above/below arrows are real TextMeshPro text
        internal static void UpdateLetters()
        {
            if (!ShouldShow())
            {
                if (_letters != null) foreach (TextMeshProUGUI t in _letters) if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
                foreach (TextMeshProUGUI t in _arrows) if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
                return;
            }
            if (!YuUi.Ensure()) return;

            // The labels are recreated if the array was never built or the first label has been
            // destroyed.
            if (_letters == null || _letters[0] == null)
            {
                _letters = new TextMeshProUGUI[4];
                string[] n = { "N", "E", "S", "W" };
                for (int i = 0; i < 4; i++)
                {
                    TextMeshProUGUI t = YuUi.Text(YuUi.Root, n[i], 22f, i == 0 ? YuUi.Orange : new Color(1, 1, 1, 0.8f), TextAlignmentOptions.Center);
                    t.fontStyle = FontStyles.Bold;
                    t.rectTransform.sizeDelta = new Vector2(40f, 30f);
                    // Moving each label to the first sibling draws it beneath the other children
                    // of YuUi.Root.
                    t.transform.SetAsFirstSibling();
                    _letters[i] = t;
                }
            }

            float scale, a, b, cx, by;
            Geometry(out scale, out a, out b, out cx, out by);
            float h = Camera.main.transform.eulerAngles.y;
            for (int i = 0; i < 4; i++)
            {
                // Each letter's signed angle from the camera yaw; only letters within ±85° are
                // shown. For example, with yaw 30, N is at −30 (left) and E at 60 (right), while S
                // and W are hidden.
                float diff = Mathf.DeltaAngle(h, i * 90f);
                bool vis = Mathf.Abs(diff) <= 85f;
                TextMeshProUGUI t = _letters[i];
                if (t.gameObject.activeSelf != vis) t.gameObject.SetActive(vis);
                if (!vis) continue;
                float rad = diff * Mathf.Deg2Rad;
                // The 1.07 and 1.15 factors push the letters just outside the dome's rim, since a
                // and b are the rim's half-width and height.
                float x = cx + Mathf.Sin(rad) * a * 1.07f;
                float y = by - Mathf.Cos(rad) * b * 1.15f;
                t.rectTransform.position = new Vector3(x, Screen.height - y, 0); // rect uses bottom-left origin, so flip
                t.fontSize = 22f * Size.Value;
            }

            // above/below arrows next to the dots that are on another floor (filled from the OnGUI pass)
            while (_arrows.Count < _arrowPos.Count)
            {
                TextMeshProUGUI t = YuUi.Text(YuUi.Root, "", 16f, Color.white, TextAlignmentOptions.Center);
                t.rectTransform.sizeDelta = new Vector2(24f, 24f);
                t.transform.SetAsFirstSibling();
                _arrows.Add(t);
            }
            // Labels are pooled and never destroyed; labels beyond the current hint count are
            // hidden.
            for (int i = 0; i < _arrows.Count; i++)
            {
                bool on = i < _arrowPos.Count;
                if (_arrows[i].gameObject.activeSelf != on) _arrows[i].gameObject.SetActive(on);
                if (!on) continue;
                Vector3 p = _arrowPos[i];
                // Draw stores the hint's direction in z, +1 for above and −1 for below, instead of
                // a depth.
                _arrows[i].text = p.z > 0 ? "^" : "v";
                _arrows[i].color = _arrowCol[i];
                _arrows[i].fontSize = 16f * Size.Value;
                _arrows[i].rectTransform.position = new Vector3(p.x, Screen.height - p.y, 0);
            }
        }

        internal static void Draw()
        {
            if (!ShouldShow()) return;
            // OnGUI can run several times per frame for different events; acting only on Repaint
            // means scanning and drawing happen once per frame.
            if (Event.current.type != EventType.Repaint) return;
            Scan();
            Collect();
            // The textures are built once, on first use, and then reused.
            if (_disk == null) { _disk = MakeDisk(512, 200); _dot = MakeDot(32, false); _ring = MakeDot(32, true); }

            float scale, a, b, cx, by;
            Geometry(out scale, out a, out b, out cx, out by);

            // the glass dome
            GUI.DrawTexture(new Rect(cx - a, by - b, a * 2, b), _disk);

            // the needle: points from the centre to the top of the dome
            Transform cam = Camera.main.transform;
            float head = cam.eulerAngles.y;
            // Rotating by the negative yaw turns a world offset into camera-relative axes, where
            // +z is straight ahead and +x is to the right.
            Quaternion toLocal = Quaternion.Euler(0, -head, 0);
            Vector3 me = cam.position;

            Color old = GUI.color;
            GUI.color = new Color(1f, 0.55f, 0.1f, 0.85f);
            // The needle is 3 px wide at scale 1 and runs from the dome's centre up to 90% of its
            // height.
            GUI.DrawTexture(new Rect(cx - 1.5f * scale, by - b * 0.9f, 3f * scale, b * 0.9f), Texture2D.whiteTexture);
            GUI.color = old;

            // "you" in the middle: a small white dot
            DrawDot(new Vector2(cx, by - 3f * scale), 11f * scale, Color.white, _dot);

            // Refilled below for UpdateLetters to read.
            _arrowPos.Clear();
            _arrowCol.Clear();

            float range = Range.Value;
            // The truck's alpha swings between 0.3 and 1, repeating about every 0.79 s (|sin| has
            // period π, divided by 4).
            float pulse = 0.30f + 0.70f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f));

            foreach (Blip bl in Blips)
            {
                // Height is dropped, so only the horizontal distance and bearing place the marker;
                // height is used only for the floor hint.
                Vector3 rel = toLocal * (bl.pos - me);
                rel.y = 0f;
                if (rel.z < -0.5f) continue; // behind you

                float dist = rel.magnitude;
                // Example with range 40 and an offset of x 10, z 10: dist ≈ 14.1, frac ≈ 0.354 and
                // the angle is 45°, so at scale 1 the marker sits about 55.8 px right of and 21.4
                // px above the centre.
                float frac = Mathf.Min(dist / range, 1f);
                float ang = Mathf.Atan2(rel.x, rel.z);  // 0 straight ahead, +right, -left
                Vector2 p = new Vector2(cx + Mathf.Sin(ang) * frac * a * 0.97f, by - Mathf.Cos(ang) * frac * b * 0.95f);

                // Anything beyond range is clamped to the rim by frac, then drawn smaller here and
                // fainter below.
                float size = (dist > range ? 8f : 12f) * scale;
                Color col;
                switch (bl.kind)
                {
                    case Kind.Enemy:
                        col = Red;
                        size *= 1.10f;
                        break;
                    case Kind.Ally:
                        col = Blue;
                        break;
                    case Kind.DeadHead:
                        col = new Color(0.72f, 0.72f, 0.72f, 0.95f);
                        break;
                    case Kind.Truck:
                        col = new Color(Green.r, Green.g, Green.b, pulse);
                        size *= 1.40f;
                        break;
                    default: // extraction point
                        if (bl.done) col = new Color(0.20f, 0.55f, 0.28f, 0.45f);
                        else if (bl.active) col = new Color(Green.r, Green.g, Green.b, 0.25f + 0.75f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f)));
                        else col = Green;
                        size *= 1.15f;
                        break;
                }
                if (dist > range) col.a *= 0.6f;

                // Done and blinking extractions and the truck use the ring texture; extractions
                // that are not opened stay solid.
                bool hollow = bl.kind == Kind.Extraction && bl.done || bl.kind == Kind.Extraction && bl.active || bl.kind == Kind.Truck;
                if (bl.kind == Kind.Extraction && !bl.done && !bl.active) hollow = false;
                DrawDot(p, size, col, hollow ? _ring : _dot);
                if (bl.kind == Kind.Truck) // green ring + a green dot in the middle
                    DrawDot(p, size * 0.45f, col, _dot);

                // above / below floor hint: a little ^ or v next to the dot, like the in-game map
                float dy = bl.pos.y - me.y;
                // A hint appears when the height difference exceeds 2.5 m, capped at 24 per
                // repaint. It is placed to the upper right of the marker, since GUI y grows
                // downward.
                if (Mathf.Abs(dy) > 2.5f && _arrowPos.Count < 24)
                {
                    _arrowPos.Add(new Vector3(p.x + size * 0.7f, p.y - size * 0.5f, dy > 0 ? 1 : -1));
                    _arrowCol.Add(col);
                }
            }
        }

        /// <summary>
        /// _arrowPos and _arrowCol are parallel lists filled by Draw; _arrows is the label pool
        /// that UpdateLetters grows to match them.
        /// </summary>
        static TextMeshProUGUI[] _letters;
        static readonly List<TextMeshProUGUI> _arrows = new List<TextMeshProUGUI>();
        static readonly List<Vector3> _arrowPos = new List<Vector3>();
        static readonly List<Color> _arrowCol = new List<Color>();

        static Texture2D _disk, _dot, _ring;

        /// <summary>
        /// Tints the white texture with GUI.color and restores the previous colour, so later GUI
        /// draws are unaffected.
        /// </summary>
        static void DrawDot(Vector2 p, float size, Color c, Texture2D tex)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(p.x - size / 2, p.y - size / 2, size, size), tex);
            GUI.color = old;
        }
    }
}
