/*
 * Lowers rendering cost on this client only. Each call to Tick pulls the main camera's far clip
 * plane in to where the fog ends, caps the QualitySettings shadow distance and per-pixel light
 * count at the configured values, and turns off shadows for non-directional lights that are beyond
 * a set range from the camera. Before changing a value for the first time, it stores the game's
 * own value in a static field. RestoreAll writes those stored values back when the module is
 * toggled off. Tick also keeps a smoothed FPS reading for Status, and it does this even while the
 * module is disabled.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LorraRo;

public class FpsBoostModule : YuModule
{
    public override string Id => "FpsBoost";
    public override string Title => "FPS Boost";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;
    public override string Description =>
        "More FPS with almost no visible change: stop drawing what the fog hides, no shadows from far lights, fewer heavy lights.";
    public override string Summary => "More FPS, the game looks the same.";

    public override string[] Details { get; } =
    {
        "Cut at the fog: the game draws everything up to far away, even behind the fog where you can't see it. This stops at the fog.",
        "Far light shadows off: lamps far from you stop casting shadows (you can't see those shadows anyway).",
        "Shadow distance and max lights: lower = more FPS.",
        "Only your screen changes, so it works in any lobby.",
        "Graphics mods (like REPO Fidelity on Ultra) can eat the FPS back - set them lower.",
    };

    /// <summary>
    /// Set in Setup. The static Tick reads every setting through it and stops after the FPS meter
    /// while it is null.
    /// </summary>
    internal static FpsBoostModule I;
    internal ConfigEntry<bool> CutAtFog;
    internal ConfigEntry<bool> FarShadowsOff;
    internal ConfigEntry<float> ShadowDistance;
    internal ConfigEntry<float> LightShadowRange;
    internal ConfigEntry<int> PixelLights;

    protected override void Setup()
    {
        I = this;
        CutAtFog = Config.Bind(Id, "CutAtFog", true, "Don't draw what the fog hides.");
        FarShadowsOff = Config.Bind(Id, "FarLightShadowsOff", true, "Lights far from you don't cast shadows.");
        LightShadowRange = Config.Bind(Id, "LightShadowRange", 14f,
            new ConfigDescription("Lights further than this (m) cast no shadows.",
                new AcceptableValueRange<float>(5f, 40f)));
        ShadowDistance = Config.Bind(Id, "ShadowDistance", 25f,
            new ConfigDescription("How far shadows are drawn (m).", new AcceptableValueRange<float>(10f, 80f)));
        PixelLights = Config.Bind(Id, "PixelLights", 4,
            new ConfigDescription("Max per-pixel lights per object.", new AcceptableValueRange<int>(1, 8)));
    }

    public override void BuildSettings(YuSettings s)
    {
        s.Toggle("Cut the view at the fog", CutAtFog);
        s.Toggle("No shadows from far lights", FarShadowsOff);
        s.Slider("Light shadows up to", () => LightShadowRange.Value, v => LightShadowRange.Value = v, 5f, 40f, 1f,
            v => v.ToString("0") + " m");
        s.Slider("Shadow distance", () => ShadowDistance.Value, v => ShadowDistance.Value = v, 10f, 80f, 5f,
            v => v.ToString("0") + " m");
        // The slider works in floats, so the value is rounded to the nearest whole number before
        // it is stored. For example, 3.6 becomes 4.
        s.Slider("Max lights per object", () => PixelLights.Value, v => PixelLights.Value = Mathf.RoundToInt(v), 1f, 8f, 1f,
            v => Mathf.RoundToInt(v).ToString());
    }

    public override string Status => "FPS: " + Mathf.RoundToInt(_fps);

    protected override void OnToggled(bool on)
    {
        // Only switching off needs work here. After switching on, the next Tick records the
        // original values and applies the limits.
        if (!on) RestoreAll();
    }

    // ---------- our own state (we restore on toggle off) ----------
    static Camera _cam;
    /// <summary>
    /// A value of -1 means the original has not been recorded yet. RestoreAll writes back only
    /// recorded values and then resets them to -1, so the next enable records fresh originals.
    /// </summary>
    static float _origFar = -1f;
    static float _origShadowDist = -1f;
    static int _origPixel = -1;
    /// <summary>
    /// Holds the lights whose shadows this module turned off, mapped to the shadow mode each had
    /// before. A light is in here only while its shadows are off because of this module.
    /// </summary>
    static readonly Dictionary<Light, LightShadows> _shadowOff = new Dictionary<Light, LightShadows>();
    /// <summary>
    /// Filled by the periodic scan. It can still hold lights destroyed since then, which is why the
    /// loop checks for null.
    /// </summary>
    static Light[] _lights = new Light[0];
    static float _nextScan;
    static float _nextLights;
    static float _fps = 60f;

    static void RestoreAll()
    {
        if (_cam != null && _origFar > 0f) _cam.farClipPlane = _origFar;
        _cam = null;
        _origFar = -1f;
        if (_origShadowDist > 0f) QualitySettings.shadowDistance = _origShadowDist;
        if (_origPixel >= 0) QualitySettings.pixelLightCount = _origPixel;
        _origShadowDist = -1f;
        _origPixel = -1;
        foreach (var kv in _shadowOff)
            if (kv.Key != null) kv.Key.shadows = kv.Value;
        _shadowOff.Clear();
    }

    internal static void Tick()
    {
        // FPS meter runs even when our toggle is off (useful to see the cost)
        float dt = Time.unscaledDeltaTime;
        // Exponential moving average that moves 5% toward the current frame's FPS. Example: at 60
        // with a 1/30 s frame, 60 + 0.05 × (30 − 60) = 58.5. The dt > 0 check avoids dividing by
        // zero.
        if (dt > 0f) _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);

        if (I == null || !I.Enabled.Value) return;

        // --- 1. cut the view at the fog ---
        var cam = Camera.main;
        // When Camera.main changes, for example on a scene load, the old camera gets its far plane
        // back. The new camera's current far plane is then recorded as the original, or -1 if
        // there is no camera.
        if (cam != _cam)
        {
            if (_cam != null && _origFar > 0f) _cam.farClipPlane = _origFar;
            _cam = cam;
            _origFar = cam != null ? cam.farClipPlane : -1f;
        }
        if (cam != null)
        {
            float want = _origFar;
            if (I.CutAtFog.Value && RenderSettings.fog)
            {
                // Linear fog has an explicit end distance. For the exponential modes, 3/density is
                // used as the end; for Exponential fog that is where about 5% of the view is left.
                // The 0.001 floor avoids dividing by zero.
                float fogEnd = RenderSettings.fogMode == FogMode.Linear
                    ? RenderSettings.fogEndDistance
                    : 3f / Mathf.Max(0.001f, RenderSettings.fogDensity);
                // Example: density 0.05 gives 60 m, plus 8 m margin is 68 m. The upper bound is
                // the camera's original far plane, so the view is only ever shortened.
                want = Mathf.Clamp(fogEnd + 8f, 20f, _origFar);
            }
            // While the free camera is overriding the pose, the full original far plane is used.
            if (FreeCamModule.Overriding) want = _origFar; // a moved camera likes a wide view
            // Writes only on a real change, so the property is not set again every frame.
            if (!Mathf.Approximately(cam.farClipPlane, want)) cam.farClipPlane = want;
        }

        // --- 2. shadow distance ---
        if (_origShadowDist < 0f) _origShadowDist = QualitySettings.shadowDistance;
        // The configured distance can only lower the game's own value. Config 25 with game 40
        // gives 25; with game 15 it stays 15.
        float shd = Mathf.Min(I.ShadowDistance.Value, _origShadowDist);
        if (!Mathf.Approximately(QualitySettings.shadowDistance, shd))
            QualitySettings.shadowDistance = shd;

        // --- 3. max per-pixel lights ---
        if (_origPixel < 0) _origPixel = QualitySettings.pixelLightCount;
        // The game's count is floored at 1 before taking the smaller of the two. Game 0 with
        // setting 4 gives 1; game 6 with setting 4 gives 4.
        int lightCount = Mathf.Min(I.PixelLights.Value, Mathf.Max(1, _origPixel));
        if (QualitySettings.pixelLightCount != lightCount) QualitySettings.pixelLightCount = lightCount;

        // --- 4. far light shadows off ---
        float now = Time.unscaledTime;
        // Two timers run here. The scene-wide light search runs every 2 s, and the distance check
        // runs every 0.4 s.
        if (now >= _nextScan)
        {
            _nextScan = now + 2f;
            _lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        }
        if (now < _nextLights || cam == null) return;
        _nextLights = now + 0.4f;
        var p = cam.transform.position;
        float rng = I.LightShadowRange.Value;
        foreach (var l in _lights)
        {
            if (l == null) continue;
            if (l.type == LightType.Directional) continue; // sun/moon stays
            // Squared distances are compared to avoid a square root; a 14 m range compares against
            // 196. When FarShadowsOff is false, far stays false, so each light this module changed
            // gets its shadows back when it is next visited.
            bool far = I.FarShadowsOff.Value && (l.transform.position - p).sqrMagnitude > rng * rng;
            if (far)
            {
                // Lights that already had no shadows are never recorded or touched. The
                // ContainsKey check keeps the first stored original.
                if (l.shadows != LightShadows.None && !_shadowOff.ContainsKey(l))
                {
                    _shadowOff[l] = l.shadows;
                    l.shadows = LightShadows.None;
                }
            }
            else if (_shadowOff.TryGetValue(l, out var orig))
            {
                l.shadows = orig; // back in range
                _shadowOff.Remove(l);
            }
        }
    }
}
