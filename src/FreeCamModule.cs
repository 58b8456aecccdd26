/*
 * Flies a camera pose that only exists in static fields. Tick, called each frame with the menu
 * state, reads keys, mouse and wheel and moves target angles; the real angles and velocity chase
 * those targets and integrate into _pos. The game's camera object keeps its own pose during game
 * logic: BeforeRender copies the flown pose, or a pose set from outside through External, onto
 * Camera.main just before rendering, and RestoreLoop puts the saved pose back at the end of the
 * frame. Other code reads Overriding and WorldToCanvas. The body option keeps the local player's
 * rigidbody kinematic and under the camera, both from Tick and from a FixedUpdate postfix.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorraRo;

/// <summary>
/// Free camera: the toggle key starts and stops it, WASD moves, mouse looks,
/// Space/E up, Ctrl/Q down, Shift fast, wheel changes speed.
/// While active the camera pose is swapped in before rendering and put back at the end of the frame,
/// input is locked except a few allowed controls, and the voice is positioned at the camera.
/// Works alive or dead in any lobby. Own flashlight.
/// </summary>
public class FreeCamModule : YuModule
{
    public override string Id => "FreeCam";
    public override string Title => "Free Cam";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;
    public override string Description =>
        "Press the key (F) to fly a free camera around the map, alive or dead." +
        " Press it again to go back. WASD move, Space/E up, Ctrl/Q down, Shift fast, scroll = speed.";
    public override string Summary => "Fly around the map with a free camera.";

    public override string[] Details { get; } =
    {
        "Press F (alive or dead) to start flying, press F again to go back to your body / spectating.",
        "WASD = move, Space/E = up, Ctrl/Q = down, Shift = fast, mouse wheel = speed.",
        "Your character stays where it is while you fly.",
        "Has its own flashlight (can be turned off below).",
        "While flying press G to take your BODY with you (others see you fly, walls don't stop you). G again = drop the body where you are.",
        "Body flying works in any lobby: your position is sent by your own game.",
        "Voice from camera (setting): your voice moves with the camera; friends with LorraRo hear it there.",
    };

    /// <summary>
    /// Set in Setup. Tick stops any flight and returns while it is null or the module is disabled.
    /// </summary>
    internal static FreeCamModule I;

    // ---------- settings ----------
    internal static ConfigEntry<KeyCode> ToggleKey;
    internal static ConfigEntry<float> Speed;
    internal static ConfigEntry<float> Sensitivity;
    internal static ConfigEntry<float> Smoothing;
    internal static ConfigEntry<bool> Flashlight;
    internal static ConfigEntry<float> FlashlightPower;
    internal static ConfigEntry<KeyCode> BodyKey;
    internal static ConfigEntry<bool> VoiceAtCamera;
    /// <summary>
    /// True only after SetBody(true) has passed its checks. It is cleared by SetBody(false), which
    /// Stop and MoveBody both call.
    /// </summary>
    internal static bool Body;
    /// <summary>
    /// Vertical gap between the camera and the player root, measured at pickup. The body is kept
    /// this far below the flown position.
    /// </summary>
    static Vector3 _bodyOffset;
    /// <summary>
    /// Records that this module set isKinematic, so dropping the body undoes only this module's
    /// change and not one made by the game.
    /// </summary>
    static bool _madeKinematic;

    // ---------- state ----------
    internal static bool Active;
    /// <summary>
    /// A pose supplied from outside. While External is true, that pose is used for rendering and
    /// WorldToCanvas, and Overriding is true even when not flying.
    /// </summary>
    internal static bool External;
    internal static Vector3 ExtPos;
    internal static Quaternion ExtRot = Quaternion.identity;
    /// <summary>
    /// Position and velocity of the flown camera. _yaw/_pitch are the shown angles; _yawT/_pitchT
    /// are the mouse-driven targets they ease toward.
    /// </summary>
    static Vector3 _pos;
    static Vector3 _vel;
    static float _yaw;
    static float _pitch;
    static float _yawT;
    static float _pitchT;
    static Light _light;
    static Camera _cam;
    /// <summary>
    /// The camera's own pose before the swap. _swapped stays true from the swap until the
    /// end-of-frame restore, which stops a second swap in the same frame from saving the
    /// already-swapped pose.
    /// </summary>
    static Vector3 _savedPos;
    static Quaternion _savedRot;
    static bool _swapped;
    /// <summary>
    /// The restore coroutine is started once and loops forever; this handle stops a second one from
    /// being started.
    /// </summary>
    static Coroutine _restorer;

    internal static bool Overriding => Active || External;
    static Vector3 PosNow => External ? ExtPos : _pos;
    static Quaternion RotNow => External ? ExtRot : Quaternion.Euler(_pitch, _yaw, 0f);

    protected override void Setup()
    {
        I = this;
        ToggleKey = Config.Bind(Id, "ToggleKey", KeyCode.F, "Key that turns the free camera on/off (while the module is enabled).");
        Speed = Config.Bind(Id, "Speed", 8f,
            new ConfigDescription("Fly speed (m/s). Shift = x3.", new AcceptableValueRange<float>(1f, 40f)));
        Sensitivity = Config.Bind(Id, "MouseSensitivity", 1f,
            new ConfigDescription("Mouse look multiplier on top of your in-game sensitivity (1 = same as the game).",
                new AcceptableValueRange<float>(0.2f, 3f)));
        Smoothing = Config.Bind(Id, "Smoothing", 0.5f,
            new ConfigDescription("How smooth the camera moves and turns (0 = instant, 1 = very smooth).",
                new AcceptableValueRange<float>(0f, 1f)));
        Flashlight = Config.Bind(Id, "Flashlight", true, "Give the free camera its own flashlight.");
        FlashlightPower = Config.Bind(Id, "FlashlightPower", 1f,
            new ConfigDescription("Flashlight brightness.", new AcceptableValueRange<float>(0.2f, 3f)));
        BodyKey = Config.Bind(Id, "BodyKey", KeyCode.G, "While flying: take your body with you / drop it.");
        VoiceAtCamera = Config.Bind(Id, "VoiceAtCamera", true,
            "While flying, your voice comes from the camera (on) or stays at your body (off).");

        // Subscribed once in Setup, so BeforeRender runs on every render even while the module is
        // disabled, and exits early unless Overriding.
        Application.onBeforeRender += BeforeRender;
        Plugin.Harmony.PatchAll(typeof(BodyPatch));
    }

    protected override void OnToggled(bool on)
    {
        // Stop returns at once when not flying.
        if (!on) Stop();
    }

    public override string Status =>
        !Enabled.Value ? null
        : !Active ? "Ready - press " + ToggleKey.Value + " in game"
        : Body ? "<color=#ffb347>FLYING WITH BODY</color> - " + BodyKey.Value + " = drop body"
        : "<color=#5dff7a>FLYING</color> - " + BodyKey.Value + " = take body, " + ToggleKey.Value + " = back";

    public override void BuildSettings(YuSettings s)
    {
        s.Slider("Speed", () => Speed.Value, v => Speed.Value = v, 1f, 40f, 1f, v => v.ToString("0") + " m/s");
        s.Slider("Mouse sensitivity (x game)", () => Sensitivity.Value, v => Sensitivity.Value = v, 0.2f, 3f, 0.1f, v => v.ToString("0.0") + "x");
        s.Slider("Smoothness", () => Smoothing.Value, v => Smoothing.Value = v, 0f, 1f, 0.05f, v => Mathf.RoundToInt(v * 100f) + "%");
        s.Toggle("Flashlight while flying", Flashlight);
        s.Toggle("Voice from camera (off = from your body)", VoiceAtCamera);
        s.Note(() => VoiceAtCamera.Value
            ? "Your voice moves with the camera. Friends with LorraRo hear you there; players without it still hear you from your body."
            : "Your voice stays at your character, wherever the camera flies.");
        s.Slider("Flashlight brightness", () => FlashlightPower.Value, v => FlashlightPower.Value = v, 0.2f, 3f, 0.1f, v => v.ToString("0.0") + "x");
        s.Note(() => "Body key: " + BodyKey.Value + " (while flying) - fly around with your character.");
        s.Note(() => "Key: " + ToggleKey.Value + " (change in yu.lorraro.cfg). WASD move, Space/E up, Ctrl/Q down, Shift fast, wheel = speed.");
    }

    // ---------- when we are allowed to fly ----------
    static bool InLevel()
    {
        try
        {
            // Any exception from the game singletons counts as "not in a level", so flight is
            // simply refused.
            return GameDirector.instance != null
                && GameDirector.instance.currentState >= GameDirector.gameState.Level
                && !SemiFunc.MenuLevel();
        }
        catch { return false; }
    }

    // ---------- update ----------
    internal static void Tick(YuMenu host, bool menuOpen)
    {
        // module off -> make sure everything is back
        if (I == null || !I.Enabled.Value) { if (Active) Stop(); return; }

        // Leaving the level or losing the main camera ends the flight.
        if (Active && (!InLevel() || Camera.main == null)) { Stop(); return; }

        bool typing = false;
        try { typing = !SemiFunc.NoTextInputsActive(); } catch { }

        // The key is ignored while the menu is open or a text field has focus. Starting, and also
        // stopping, requires InLevel.
        if (!menuOpen && !typing && YuMenu.KeyPressed(ToggleKey.Value) && InLevel())
        {
            if (Active) Stop(); else Start();
        }

        if (!Active)
        {
            // While not flying, the voice is told every frame to stay at the body.
            try { FreeCamVoice.Apply(false, Vector3.zero); } catch { }
            return;
        }

        if (!menuOpen && !typing && YuMenu.KeyPressed(BodyKey.Value)) SetBody(!Body);

        // keep movement and weapon away while flying
        try
        {
            // Each block lasts 0.2 s and is renewed on every flying Tick, so the blocks lapse
            // shortly after flight stops without needing an explicit unlock.
            InputManager.instance.DisableMovement(0.2f);
            InputManager.instance.DisableAiming(0.2f);
            InputManager.instance.DisableControlsExcept(0.2f, Allowed);
        }
        catch { }

        float dt = Time.unscaledDeltaTime;
        float smooth = Smoothing.Value;
        // Frame-rate independent easing, 1 − e^(−dt·k), with k going from 40 at smoothing 0 to 4
        // at smoothing 1. At 0.5, k is 22; at 60 FPS that gives 1 − e^(−0.367) ≈ 0.31 of the
        // remaining angle per frame.
        float look = smooth <= 0.001f ? 1f : 1f - Mathf.Exp(-dt * Mathf.Lerp(40f, 4f, smooth));

        var kb = Keyboard.current;
        var mouse = Mouse.current;

        var move = Vector3.zero;
        float spd = Speed.Value;

        if (!menuOpen && !typing)
        {
            if (mouse != null)
            {
                // If the game's settings cannot be read, these defaults give the middle
                // sensitivity with no inversion.
                float gameSens = 50f;
                bool gameInvert = false;
                try { gameSens = G.AimSensitivity(GameplayManager.instance); gameInvert = G.AimInvert(GameplayManager.instance); } catch { }
                // Maps the game's 0–100 sensitivity onto a 0.2–4 multiplier. For example, 50 gives
                // 2.1.
                float sensMul = Mathf.Lerp(0.2f, 4f, gameSens / 100f);
                var lookDelta = mouse.delta.ReadValue() * 0.05f * sensMul * Sensitivity.Value;
                if (gameInvert) lookDelta.y = -lookDelta.y;
                _yawT += lookDelta.x;
                // Pitch is clamped to ±89° so the view never flips over straight up or down.
                _pitchT = Mathf.Clamp(_pitchT - lookDelta.y, -89f, 89f);
                float wheel = mouse.scroll.ReadValue().y;
                // 0.8695652 is about 1/1.15, so one step up followed by one step down returns
                // roughly the starting speed. The result is clamped to the same 1–40 range as the
                // setting.
                if (Mathf.Abs(wheel) > 0.01f)
                    Speed.Value = Mathf.Clamp(Speed.Value * (wheel > 0f ? 1.15f : 0.8695652f), 1f, 40f);
            }

            if (kb != null)
            {
                // Movement uses the target orientation, so it follows the mouse at once even while
                // the view is still easing. Forward includes pitch, so looking down and pressing W
                // descends; Space/E and Ctrl/Q move straight along world up.
                var f = Quaternion.Euler(_pitchT, _yawT, 0f);
                if (kb.wKey.isPressed) move += f * Vector3.forward;
                if (kb.sKey.isPressed) move -= f * Vector3.forward;
                if (kb.dKey.isPressed) move += f * Vector3.right;
                if (kb.aKey.isPressed) move -= f * Vector3.right;
                if (kb.spaceKey.isPressed || kb.eKey.isPressed) move += Vector3.up;
                if (kb.leftCtrlKey.isPressed || kb.qKey.isPressed) move -= Vector3.up;
                if (kb.leftShiftKey.isPressed) spd *= 3f;
            }
        }

        // smooth turn + glide
        _yaw = Mathf.LerpAngle(_yaw, _yawT, look);
        _pitch = Mathf.Lerp(_pitch, _pitchT, look);
        // The input is normalized so diagonal movement is not faster. Velocity eases toward it
        // with the same exponential form, k going from 30 to 5, so with no keys pressed the camera
        // glides to a stop.
        _vel = Vector3.Lerp(_vel, move.normalized * spd, smooth <= 0.001f ? 1f : 1f - Mathf.Exp(-dt * Mathf.Lerp(30f, 5f, smooth)));
        _pos += _vel * dt;

        // The FixedUpdate postfix also places the body, so it follows during physics steps as
        // well.
        if (Body) MoveBody();

        UpdateLight();

        try { FreeCamVoice.Apply(true, _pos); } catch { }
    }

    static void UpdateLight()
    {
        // When the setting is off, the light is only hidden and is kept for reuse.
        if (!Flashlight.Value)
        {
            if (_light != null && _light.gameObject.activeSelf) _light.gameObject.SetActive(false);
            return;
        }
        if (_light == null)
        {
            // Created on first use and kept across scene loads, so one light is built and then
            // reused.
            var go = new GameObject("LorraRo.FreeCamLight");
            Object.DontDestroyOnLoad(go);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Spot;
            _light.spotAngle = 70f;
            _light.innerSpotAngle = 35f;
            _light.range = 30f;
            _light.color = new Color(1f, 0.96f, 0.88f);
            _light.shadows = LightShadows.Soft;
        }
        if (!_light.gameObject.activeSelf) _light.gameObject.SetActive(true);
        _light.intensity = 2.5f * FlashlightPower.Value;
        // Uses the smoothed pose, which matches what is rendered.
        _light.transform.SetPositionAndRotation(_pos, Quaternion.Euler(_pitch, _yaw, 0f));
    }

    // ---------- world -> canvas with the FREE CAM as "main camera" ----------
    internal static Vector3 WorldToCanvas(Vector3 world)
    {
        // The game's projection helper reads the main camera, so the flown or external pose is put
        // on the camera for the call. The finally block restores the camera's pose even if the
        // helper throws. With no camera, the helper is called unchanged.
        var cam = Camera.main;
        if (cam == null) return SemiFunc.UIWorldToCanvasPosition(world);
        var t = cam.transform;
        var p0 = t.position;
        var r0 = t.rotation;
        t.SetPositionAndRotation(PosNow, RotNow);
        try { return SemiFunc.UIWorldToCanvasPosition(world); }
        finally { t.SetPositionAndRotation(p0, r0); }
    }

    static void Start()
    {
        var cam = Camera.main;
        if (cam == null) return;
        _pos = cam.transform.position;
        var e = cam.transform.eulerAngles;
        _yaw = _yawT = e.y;
        // eulerAngles.x runs from 0 to 360; values above 180 are moved to negative so they fit the
        // ±89 clamp. For example, 350 becomes −10.
        float px = e.x > 180f ? e.x - 360f : e.x;
        _pitchT = px;
        _pitch = px;
        // Velocity is reset so a new flight does not drift with the old momentum.
        _vel = Vector3.zero;
        Active = true;
        Plugin.Log.LogInfo("Free cam ON");
    }

    static void SetBody(bool on)
    {
        var pc = PlayerController.instance;
        var avatar = pc != null ? pc.playerAvatarScript : null;
        if (on)
        {
            if (pc == null || avatar == null || G.Dead(avatar))
            {
                YuMenu.Toast("You're dead - only the camera can fly", 3f);
                return;
            }
            // The tumbling state is read from a private field of the avatar; carrying is refused
            // while it is true.
            if (_tumbling(avatar)) { YuMenu.Toast("Get up first", 3f); return; }
            var cam = Camera.main;
            // Example: with the camera 1.7 m above the player root, the body is held 1.7 m below
            // the flown position. The gap is clamped to 0.5–2 m, and 1.5 m is used when there is
            // no camera.
            _bodyOffset = cam != null
                ? new Vector3(0f, Mathf.Clamp(cam.transform.position.y - pc.transform.position.y, 0.5f, 2f), 0f)
                : Vector3.up * 1.5f;
            Body = true;
            MoveBody();
            YuMenu.Toast("Flying with your body", 3f);
        }
        else if (Body)
        {
            Body = false;
            // Velocity is zeroed so the body falls from rest where it was dropped.
            if (pc != null && _madeKinematic)
            {
                pc.rb.isKinematic = false;
                pc.rb.linearVelocity = Vector3.zero;
            }
            _madeKinematic = false;
            YuMenu.Toast("Body dropped here", 3f);
        }
    }

    // carry the body under the camera (kinematic, so it goes through walls)
    static void MoveBody()
    {
        var pc = PlayerController.instance;
        var avatar = pc != null ? pc.playerAvatarScript : null;
        // Death, tumbling or a missing player ends carrying, going through SetBody(false) so
        // physics is restored.
        if (pc == null || avatar == null || G.Dead(avatar) || _tumbling(avatar))
        {
            SetBody(false);
            return;
        }
        // Velocity is zeroed before switching to kinematic. The switch happens only once per
        // carry, and only if the body was not already kinematic.
        if (!pc.rb.isKinematic)
        {
            pc.rb.linearVelocity = Vector3.zero;
            pc.rb.isKinematic = true; // flies through walls like the spectate cam
            _madeKinematic = true;
        }
        var target = _pos - _bodyOffset;
        // Both the rigidbody and the transform are set, so the new position holds before and after
        // the next physics step.
        pc.rb.position = target;
        pc.transform.position = target;
    }

    static void Stop()
    {
        if (!Active) return;
        // Drops the body first, restoring physics, before flight is marked as ended.
        SetBody(false);
        Active = false;
        if (_light != null) _light.gameObject.SetActive(false);
        Plugin.Log.LogInfo("Free cam OFF");
    }

    // While a moved camera is wanted, put our pose on the main camera before rendering and
    // give the camera its own pose back at the end of the frame.
    static void BeforeRender()
    {
        // The voice position is also applied right before each render.
        try { FreeCamVoice.Apply(Active, _pos); } catch { }
        // Skipped when nothing overrides the camera, or when this frame's swap has already been
        // done.
        if (!Overriding || _swapped) return;
        _cam = Camera.main;
        if (_cam == null) return;
        var t = _cam.transform;
        _savedPos = t.position;
        _savedRot = t.rotation;
        t.SetPositionAndRotation(PosNow, RotNow);
        _swapped = true;
        // The loop runs on the menu's MonoBehaviour, because a static class cannot start a
        // coroutine.
        if (_restorer == null && YuMenu.Instance != null)
            _restorer = YuMenu.Instance.StartCoroutine(RestoreLoop());
    }

    static IEnumerator RestoreLoop()
    {
        var eof = new WaitForEndOfFrame();
        while (true)
        {
            // Waits until rendering has finished, then puts the camera's own pose back so the next
            // frame's game code sees its unchanged pose.
            yield return eof;
            if (_swapped)
            {
                if (_cam != null) _cam.transform.SetPositionAndRotation(_savedPos, _savedRot);
                _swapped = false;
            }
        }
    }

    // While flying only let these controls through.
    static readonly List<InputKey> Allowed = new List<InputKey>
    {
        InputKey.Move,
        InputKey.MoveUp,
        InputKey.MoveDown,
        InputKey.MoveLeft,
        InputKey.MoveRight,
        InputKey.Sprint,
        InputKey.Voice,
        InputKey.Escape,
    };

    // ---------- G: move the real body, not just the camera ----------
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> _tumbling =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");

    /// <summary>
    /// Runs after the local player's FixedUpdate so that the physics step does not leave the
    /// carried body off its place under the camera. Exceptions are swallowed so they do not escape
    /// the patched FixedUpdate.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class BodyPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerController __instance)
        {
            if (Body && Active && __instance == PlayerController.instance)
            {
                try { MoveBody(); } catch { }
            }
        }
    }
}
