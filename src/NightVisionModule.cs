/*
 * Runs night-vision goggles that the local player toggles with a key, and draws matching goggle
 * models on other players who have them on. Tick is the per-frame entry point: it reads the key,
 * flips the state through SetOn, reapplies the lighting and HUD look through Apply while the
 * goggles are on, and then calls UpdateGoggles. SetOn saves the scene's ambient and fog settings
 * when the goggles go on and restores them when they come off, and it publishes the state as a
 * Photon player custom property. UpdateGoggles reads that property for every remote avatar and
 * shows or hides a primitive-built goggles model parented to that avatar's head.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace LorraRo
{
    /// <summary>Military night-vision goggles: N toggles them on your head (other mod users see the
    /// goggles mesh on your head too) and the screen gets a green low-light look — darkness stops
    /// mattering. Local effect + a cosmetic that rides on your head.</summary>
    public class NightVisionModule : YuModule
    {
        public override string Id => "NightVision";
        public override string Title => "Night Vision Goggles";
        public override bool HostOnly => false;
        public override YuCategory Category => YuCategory.Medium;
        protected override bool EnabledByDefault => false;
        public override string Description => "Press N to put on military night-vision goggles: green view, darkness doesn't matter. Other LorraRo players see them on your head.";
        public override string Summary => "Night-vision goggles on a key.";
        public override string[] Details => new[]
        {
            "Press N (change below in the config) to put the goggles on or take them off.",
            "Goggles on: the screen goes green and dark rooms become visible.",
            "Other players who also have LorraRo see military goggles on your head, with a strap at the back. Goggles off = no trace of them.",
            "Players without the mod don't see the goggles (the game can't show them a model they don't have).",
        };

        /// <summary>
        /// Set to the module instance in Setup; the static Tick checks it before it reads any
        /// config, so Tick does nothing but cleanup until Setup has run.
        /// </summary>
        internal static NightVisionModule I;
        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<float> Brightness;
        internal static ConfigEntry<float> Tint;
        /// <summary>
        /// The local goggle state, changed only through SetOn so that the saved render settings and
        /// the broadcast property stay in step with it.
        /// </summary>
        internal static bool On;
        /// <summary>
        /// Photon custom-property key that carries the bool goggle state between players;
        /// UpdateGoggles reads it under the same name.
        /// </summary>
        private const string Prop = "yu.nv";

        protected override void Setup()
        {
            I = this;
            Key = Config.Bind(Id, "ToggleKey", KeyCode.N, "Key that puts the goggles on / takes them off.");
            // The AcceptableValueRange keeps values edited in the config file within 0.3–2.5, the
            // same range as the settings slider.
            Brightness = Config.Bind(Id, "Brightness", 1.0f, new ConfigDescription("How much the goggles light up the dark.", new AcceptableValueRange<float>(0.3f, 2.5f)));
            Tint = Config.Bind(Id, "GreenTint", 0.35f, new ConfigDescription("How green the screen gets.", new AcceptableValueRange<float>(0f, 0.8f)));
        }

        protected override void OnToggled(bool on)
        {
            // Only switching off needs handling here: it takes the goggles off and restores the
            // scene. Switching on waits for a key press.
            if (!on) SetOn(false);
        }

        /// <summary>
        /// Null while the module is disabled; otherwise it shows either the key hint or the green
        /// ON label.
        /// </summary>
        public override string Status => !Enabled.Value ? null : (!On ? "Press " + Key.Value + " in game" : "<color=#5dff7a>GOGGLES ON</color>");

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Brightness in the dark", () => Brightness.Value, v => Brightness.Value = v, 0.3f, 2.5f, 0.1f, v => v.ToString("0.0") + "x");
            s.Slider("Green tint", () => Tint.Value, v => Tint.Value = v, 0f, 0.8f, 0.05f, v => Mathf.RoundToInt(v * 100) + "%");
            s.Note(() => "Key: " + Key.Value + " (change in yu.lorraro.cfg)", 14f);
        }

        private static bool InGame()
        {
            // Any exception while a level is loading or being torn down counts as not in game, so
            // the goggles can neither be put on nor stay on.
            try { return GameDirector.instance != null && Camera.main != null && !SemiFunc.MenuLevel(); }
            catch { return false; }
        }

        // ---------- look (runs every frame, also while a menu is open) ----------

        internal static void Tick(bool menuOpen)
        {
            if (I == null || !I.Enabled.Value)
            {
                // Disabling the module takes the goggles off, but UpdateGoggles still runs below,
                // so other players' goggles keep appearing.
                if (On) SetOn(false);
                UpdateGoggles();
                return;
            }
            bool typing = false;
            // The key is ignored while a text field has focus. If the check throws, typing stays
            // false and the key still works.
            try { typing = !SemiFunc.NoTextInputsActive(); } catch { }
            if (!menuOpen && !typing && YuMenu.KeyPressed(Key.Value) && InGame()) SetOn(!On);
            if (On && !InGame()) SetOn(false);     // took the goggles off by itself when you leave the level
            // Apply runs every frame, not once, because the game or a scene load can overwrite
            // RenderSettings, and the light has to follow the camera.
            if (On) Apply();
            UpdateGoggles();
        }

        private static Light _light;
        private static Image _overlay, _vignette;
        private static Color _savedAmbient;
        private static float _savedAmbientIntensity;
        private static UnityEngine.Rendering.AmbientMode _savedMode;
        private static bool _savedFog;
        private static float _savedFogDensity, _savedFogEnd;
        /// <summary>
        /// True once a snapshot exists. It stops SetOn(false) from writing default values into
        /// RenderSettings if the goggles were never put on.
        /// </summary>
        private static bool _saved;

        private static void SetOn(bool on)
        {
            // The early return keeps the snapshot from being taken again while the goggles are
            // already on; a second snapshot would capture the green settings and make them
            // permanent.
            if (on == On) return;
            On = on;
            if (on)
            {
                _savedAmbient = RenderSettings.ambientLight;
                _savedAmbientIntensity = RenderSettings.ambientIntensity;
                _savedMode = RenderSettings.ambientMode;
                _savedFog = RenderSettings.fog;
                _savedFogDensity = RenderSettings.fogDensity;
                _savedFogEnd = RenderSettings.fogEndDistance;
                // The fog values saved here also serve as the base that Apply scales each frame,
                // so fog never gets thinner with every frame.
                _saved = true;
            }
            else
            {
                if (_saved)
                {
                    RenderSettings.ambientMode = _savedMode;
                    RenderSettings.ambientLight = _savedAmbient;
                    RenderSettings.ambientIntensity = _savedAmbientIntensity;
                    RenderSettings.fog = _savedFog;
                    RenderSettings.fogDensity = _savedFogDensity;
                    RenderSettings.fogEndDistance = _savedFogEnd;
                }
                // The light and HUD images are hidden, not destroyed, so the next SetOn(true) and
                // Apply can reuse them.
                if (_light != null) _light.enabled = false;
                if (_overlay != null) _overlay.gameObject.SetActive(false);
                if (_vignette != null) _vignette.gameObject.SetActive(false);
            }
            // Outside a room there is nobody to tell. Photon shares the property with the room,
            // and UpdateGoggles on other clients reads it. Network errors are swallowed so that
            // the toggle still works locally.
            try { if (PhotonNetwork.InRoom) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Prop, on } }); } catch { }
            YuMenu.Toast(on ? "<color=#5dff7a>Night vision ON</color>" : "Night vision off", 1.5f);
        }

        private static void Apply()
        {
            float b = Brightness.Value;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // Flat ambient lights every surface evenly. At Brightness 1 the ambient colour is
            // (0.35, 0.55, 0.35); at 2 it is (0.7, 1.1, 0.7).
            RenderSettings.ambientLight = new Color(0.35f, 0.55f, 0.35f) * b;
            RenderSettings.ambientIntensity = 1f;
            if (RenderSettings.fog)
            {
                // Scaled from the saved values, not the current ones. Example: a saved fog end of
                // 10 gives 25, and a saved end of 0.5 is raised to 1 first and gives 2.5. Density
                // drops to 40% of the saved value.
                RenderSettings.fogDensity = _savedFogDensity * 0.4f;
                RenderSettings.fogEndDistance = Mathf.Max(_savedFogEnd, 1f) * 2.5f;
            }
            // a light that follows you: dark rooms get a greenish glow
            Camera cam = Camera.main;
            if (_light == null)
            {
                GameObject go = new GameObject("LorraRo.NightVisionLight");
                // The light survives scene loads, so it is created only once per session and then
                // only moved and re-enabled.
                Object.DontDestroyOnLoad(go);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.shadows = LightShadows.None;
                _light.color = new Color(0.75f, 1f, 0.75f);
            }
            _light.enabled = true;
            // Range and intensity grow with Brightness: at 1 the range is 18 and the intensity
            // 1.2, at 2.5 they are 45 and 3.
            _light.range = 18f * b;
            _light.intensity = 1.2f * b;
            // Placed on the camera, so it lights whatever the player is looking at from their own
            // position.
            _light.transform.position = cam.transform.position;
            // green scope + edge shadows on the HUD
            if (!YuUi.Ensure()) return;
            if (_overlay == null)
            {
                _overlay = YuUi.Box("LorraRo.NV", YuUi.Root, Color.green);
                YuUi.Stretch(_overlay.rectTransform, 0, 0, 0, 0);
                // The green tint goes first in the UI root and the vignette at index 1, so both
                // are drawn behind the rest of the HUD and the vignette sits over the tint.
                _overlay.transform.SetAsFirstSibling();
                _vignette = YuUi.Box("LorraRo.NVVignette", YuUi.Root, Color.black);
                _vignette.sprite = Vignette();
                YuUi.Stretch(_vignette.rectTransform, 0, 0, 0, 0);
                _vignette.transform.SetSiblingIndex(1);
            }
            _overlay.gameObject.SetActive(true);
            _vignette.gameObject.SetActive(true);
            // A 37 rad/s sine moves alpha by ±2%. At the default tint of 0.35 the base alpha is
            // 0.175, so it wavers by about ±0.0035. Unscaled time keeps it moving while the game
            // is paused.
            float shimmer = 1f + Mathf.Sin(Time.unscaledTime * 37f) * 0.02f;      // the faint shimmer of the tubes
            _overlay.color = new Color(0.1f, 1f, 0.2f, Tint.Value * 0.5f * shimmer);
            // The sprite's own alpha shapes the mask, and this colour darkens it to near-black
            // green at 85% opacity.
            _vignette.color = new Color(0f, 0.05f, 0f, 0.85f);
        }

        private static Sprite _vig;
        private static Sprite Vignette()
        {
            // The texture is built once and cached for the rest of the session; HideAndDontSave
            // keeps it from being unloaded with scenes.
            if (_vig != null) return _vig;
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float u = x / 128f, v = y / 128f;      // sees only the middle (two circles), everything else goes black
                // x is doubled so that the square texture covers two side-by-side eye circles at
                // u·2 = 0.62 and 1.38. Each pixel takes its distance to the nearer centre.
                // Example: pixel (0,0) maps to (0,0), which is about 0.80 from (0.62,0.5).
                float dist = Mathf.Min(Vector2.Distance(new Vector2(u * 2f, v), new Vector2(0.62f, 0.5f)), Vector2.Distance(new Vector2(u * 2f, v), new Vector2(1.38f, 0.5f)));
                // Alpha is 0 inside radius 0.38 and rises linearly to 1 at radius 0.58. The (0,0)
                // example gives (0.80−0.38)·5 ≈ 2.1, clamped to fully opaque.
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((dist - 0.38f) * 5f)));
            }
            t.Apply();
            _vig = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            _vig.hideFlags = HideFlags.HideAndDontSave;
            return _vig;
        }

        // ---------- the goggles on other mod users' heads ----------

        private static readonly Dictionary<PlayerAvatar, GameObject> Goggles = new Dictionary<PlayerAvatar, GameObject>();
        private static float _scanAt;

        private static void UpdateGoggles()
        {
            // The scan runs at most every 0.25 s of unscaled time, so the player-list walk and
            // property reads don't happen every frame.
            if (Time.unscaledTime < _scanAt) return;
            _scanAt = Time.unscaledTime + 0.25f;
            List<PlayerAvatar> dead = new List<PlayerAvatar>();
            foreach (KeyValuePair<PlayerAvatar, GameObject> kv in Goggles)
                if (kv.Key == null || kv.Value == null) dead.Add(kv.Key);
            foreach (PlayerAvatar p in dead) { if (Goggles.TryGetValue(p, out GameObject go) && go != null) Object.Destroy(go); Goggles.Remove(p); }
            if (GameDirector.instance == null || !PhotonNetwork.InRoom) return;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || G.Local(p)) continue;
                bool show = false;
                try
                {
                    Player pl = p.photonView != null ? p.photonView.Owner : null;
                    // Only a bool value under the key counts. A missing property, another type or
                    // an exception leaves the goggles hidden.
                    if (pl != null && pl.CustomProperties.TryGetValue(Prop, out object v) && v is bool b) show = b;
                }
                catch { }
                show &= !G.Dead(p);
                Goggles.TryGetValue(p, out GameObject go);
                // The model is built the first time it has to be shown. A null build (no visuals
                // yet) is not stored, so the next scan tries again.
                if (show && go == null) { go = BuildGoggles(p); if (go != null) Goggles[p] = go; }
                // Taking the goggles off hides the model instead of destroying it, so putting them
                // back on only reactivates it.
                if (go != null && go.activeSelf != show) go.SetActive(show);
            }
        }

        private static Material _dark, _lens;
        private static Material MakeMat(Renderer from, Color c)
        {
            Material m = null;
            // Copying the avatar's own material keeps its shader for the goggles. The Standard
            // shader is only the fallback when there is no source material.
            if (from != null && from.sharedMaterial != null) m = new Material(from.sharedMaterial);
            else { Shader sh = Shader.Find("Standard"); if (sh != null) m = new Material(sh); }
            if (m == null) return null;
            m.hideFlags = HideFlags.HideAndDontSave;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            // Both colour property names are set, so whichever one the shader uses gets the
            // colour.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);   // plain color, no part of the robot tex on it
            // Emission at 60% of the colour keeps the goggles visible in dark rooms.
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 0.6f); }
            return m;
        }

        private static GameObject Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 euler, Vector3 scale, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // The collider is removed so the cosmetic can't collide with anything.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The material is shared rather than copied, so every goggles part and every player
            // uses the same two materials.
            if (mat != null) r.sharedMaterial = mat;
            return go;
        }

        /// <summary>The goggles cosmetic hanging on the player's head (same line as the hat and the cowboy hat).</summary>
        private static GameObject BuildGoggles(PlayerAvatar p)
        {
            PlayerAvatarVisuals vis = p.playerAvatarVisuals;
            if (vis == null) return null;
            // The head-up transform is tried first, then the head-side one, then the visuals root,
            // so a model is still built on avatars missing a head transform.
            Transform parent = vis.headUpTransform != null ? vis.headUpTransform : (vis.headSideTransform != null ? vis.headSideTransform : vis.transform);
            if (_dark == null)
            {
                Renderer src = vis.GetComponentInChildren<Renderer>();
                // Both materials are made once from the first avatar whose goggles get built, and
                // reused for every later avatar.
                _dark = MakeMat(src, new Color(0.12f, 0.13f, 0.12f));
                _lens = MakeMat(src, new Color(0.2f, 1f, 0.35f));
            }
            GameObject root = new GameObject("LorraRo.NVGoggles");
            root.transform.SetParent(parent, false);
            // All parts below are placed in this root's local space, so this offset moves the
            // whole model against the head.
            root.transform.localPosition = new Vector3(0f, 0.08f, 0.17f);   // right in front of the eyes
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            // visor block
            Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 0.02f, -0.02f), Vector3.zero, new Vector3(0.16f, 0.05f, 0.06f), _dark);
            foreach (float s in new[] { -0.045f, 0.045f })
            {
                // Rotated 90° on X so each cylinder's axis points forward. The lens disk sits just
                // ahead of its housing, one for each eye at x = ±0.045.
                Part(PrimitiveType.Cylinder, root.transform, new Vector3(s, 0f, 0.04f), new Vector3(90f, 0f, 0f), new Vector3(0.05f, 0.045f, 0.05f), _dark);   // objective housing
                Part(PrimitiveType.Cylinder, root.transform, new Vector3(s, 0f, 0.086f), new Vector3(90f, 0f, 0f), new Vector3(0.042f, 0.004f, 0.042f), _lens);  // green lens
            }
            // strap around the back of the head (centered on your head)
            Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 0.07f, -0.06f), new Vector3(-25f, 0f, 0f), new Vector3(0.03f, 0.08f, 0.02f), _dark);
            // The two side pieces are yawed ±12° and reach back 0.26 units, and the back piece
            // joins them at z = −0.28, closing the strap behind the head.
            Part(PrimitiveType.Cube, root.transform, new Vector3(-0.13f, 0.04f, -0.14f), new Vector3(0f, -12f, 0f), new Vector3(0.012f, 0.025f, 0.26f), _dark);
            Part(PrimitiveType.Cube, root.transform, new Vector3(0.13f, 0.04f, -0.14f), new Vector3(0f, 12f, 0f), new Vector3(0.012f, 0.025f, 0.26f), _dark);
            Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 0.04f, -0.28f), Vector3.zero, new Vector3(0.24f, 0.025f, 0.012f), _dark);
            return root;
        }
    }
}
