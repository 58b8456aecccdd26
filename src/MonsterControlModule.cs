/*
 * Lets any player pick a spawned enemy from a list sorted by distance and watch it through an
 * orbiting camera, and lets the host steer it. Take stores the chosen EnemyParent in Target and
 * hands the camera over through FreeCamModule.External. It turns on drive mode only for the host,
 * and only on enemies with a nav agent. Each frame, Tick holds the player's own movement and aim,
 * reads mouse and WASD input, feeds Drive and Shoot, and moves the camera through UpdateCam;
 * Release undoes all of this. While driving, Harmony prefixes skip the enemy's own nav-agent
 * calls, and the _ours flag lets this module's calls through.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorraRo
{
    // Monster list + third-person monster view. The host can also walk the monster around and fire
    // the Huntsman's shot; other players just watch. Everyone gets a list of every spawned monster.
    public class MonsterControlModule : YuModule
    {
        /// <summary>
        /// Set in Setup; the static helpers read config through it.
        /// </summary>
        internal static MonsterControlModule I;

        internal ConfigEntry<KeyCode> ExitKey;
        internal ConfigEntry<KeyCode> NextKey;
        internal ConfigEntry<bool> ShowAway;

        /// <summary>
        /// Null when nothing is selected; Tick returns at once while it is null and releases it
        /// once the enemy is no longer spawned.
        /// </summary>
        internal static EnemyParent Target;
        /// <summary>
        /// True only for the host on an enemy with a nav agent. It gates movement, shooting and the
        /// nav patches.
        /// </summary>
        static bool _drive;
        /// <summary>
        /// Orbit state in degrees and metres: yaw follows the mouse freely, pitch is held to
        /// -30..80, and distance to 1.5..15. Distance carries over between targets, while Take
        /// resets yaw and pitch.
        /// </summary>
        static float _yaw, _pitch = 15f, _dist = 5f;
        /// <summary>
        /// Seconds until another shot is allowed, counted down in Tick using unscaled time.
        /// </summary>
        static float _shootCd;
        /// <summary>
        /// Raised around this module's own nav calls so the prefixes in Patches let them run.
        /// </summary>
        static bool _ours;

        /// <summary>
        /// Reflected accessors for non-public fields on the enemy and its nav agent.
        /// </summary>
        static readonly AccessTools.FieldRef<Enemy, bool> _hasNav = AccessTools.FieldRefAccess<Enemy, bool>("HasNavMeshAgent");
        static readonly AccessTools.FieldRef<Enemy, EnemyNavMeshAgent> _nav = AccessTools.FieldRefAccess<Enemy, EnemyNavMeshAgent>("NavMeshAgent");
        static readonly AccessTools.FieldRef<EnemyNavMeshAgent, float> _navSpeed = AccessTools.FieldRefAccess<EnemyNavMeshAgent, float>("DefaultSpeed");
        static readonly AccessTools.FieldRef<EnemyNavMeshAgent, float> _navAccel = AccessTools.FieldRefAccess<EnemyNavMeshAgent, float>("DefaultAcceleration");
        /// <summary>
        /// Needs both the flag and a non-null agent; it gates driving and the ResetPath on release.
        /// </summary>
        static bool HasNav(Enemy e) => e != null && _hasNav(e) && _nav(e) != null;
        static EnemyNavMeshAgent Nav(Enemy e) => _nav(e);

        /// <summary>
        /// Parallel lists: _labels[i] describes _list[i], which is how a clicked button index maps
        /// back to an enemy.
        /// </summary>
        static readonly List<EnemyParent> _list = new List<EnemyParent>();
        static readonly List<string> _labels = new List<string>();
        /// <summary>
        /// Unscaled time after which the list may be rebuilt again.
        /// </summary>
        static float _listAt;

        /// <summary>
        /// Inputs left working while the player's own movement and aim are locked during viewing.
        /// </summary>
        static readonly List<InputKey> Allowed = new List<InputKey>
        {
            InputKey.Left, InputKey.Right, InputKey.Forward, InputKey.Backward,
            InputKey.Duck, InputKey.Jump, InputKey.Chat, InputKey.Capture,
        };

        public override string Id => "MonsterControl";
        public override string Title => "Monster Control";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;
        public override string Description =>
            "List of every monster on the map (with distance and HP). Click one to watch it in third person. " +
            "If you're the HOST you drive it: walk it around and the Huntsman shoots where you aim.";
        public override string Summary => "Monster list + watch any monster. Host: drive it.";
        public override string[] Details => new[]
        {
            "Any lobby: see every monster on the map and watch it from behind.",
            "Host: WASD walks the monster, Shift = run. Its own brain still attacks players you walk it into.",
            "Host + Huntsman: left click fires where you aim.",
            "Mouse = look around, wheel = zoom, C = next monster, X = let go.",
            "New monsters that spawn later show up in the list automatically.",
            "Flying monsters can't be walked around, only watched.",
        };

        protected override void Setup()
        {
            I = this;
            ExitKey = Config.Bind(Id, "ExitKey", KeyCode.X, "Stop watching/controlling the monster.");
            NextKey = Config.Bind(Id, "NextKey", KeyCode.C, "Jump to the next monster.");
            ShowAway = Config.Bind(Id, "ShowAwayMonsters", false, "Also list monsters that are currently despawned (away).");
            // Patches are applied once at setup and stay in place; they only act while driving.
            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        /// <summary>
        /// Turning the module off drops the target without a toast and gives the camera back.
        /// </summary>
        protected override void OnToggled(bool on) { if (!on) Release(null); }

        public override string Status
        {
            get
            {
                if (Target != null)
                    return (_drive ? "<color=#ffb347>CONTROLLING</color> " : "<color=#5dff7a>WATCHING</color> ") + MonsterTagsModule.NameOf(Target)
                        + " - " + ExitKey.Value + " = let go";
                // Reading the status refreshes the list at most once per second, so the count can
                // lag by up to that long.
                Rebuild(false);
                return _list.Count != 0 ? _list.Count + " monster(s) on the map" : "No monsters found yet";
            }
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Note(() => Host.IsHost ? "<color=#ffb347>You're the host: click a monster to CONTROL it.</color>" : "<color=#5dff7a>Not host: click a monster to WATCH it.</color>", 15f);
            // Clicks check the index again because the list may be rebuilt between drawing and
            // clicking; the highlight marks the current target.
            s.DynamicButtons(Labels, i => { if (i >= 0 && i < _list.Count) Take(_list[i]); },
                i => i < _list.Count && _list[i] == Target, 260f, 30);
            s.Toggle("Also list monsters that are away (despawned)", ShowAway);
            s.Note(() => "WASD move (host), Shift run, mouse look, wheel zoom, LMB = Huntsman shot, "
                + NextKey.Value + " = next, "
                + ExitKey.Value + " = let go.", 14f);
        }

        /// <summary>
        /// Any exception from G.Spawned counts as not spawned.
        /// </summary>
        static bool Spawned(EnemyParent ep) { try { return ep != null && G.Spawned(ep); } catch { return false; } }

        /// <summary>
        /// Uses the enemy's center transform when present, else one metre above the enemy, else the
        /// EnemyParent's own position.
        /// </summary>
        static Vector3 Center(EnemyParent ep)
        {
            Enemy e = G.Enemy(ep);
            if (e != null && e.CenterTransform != null) return e.CenterTransform.position;
            return e != null ? e.transform.position + Vector3.up : ep.transform.position;
        }

        static void Rebuild(bool force)
        {
            // Unless forced, rebuilds wait one second of unscaled time after the last rebuild.
            if (!force && Time.unscaledTime < _listAt) return;
            _listAt = Time.unscaledTime + 1f;
            _list.Clear(); _labels.Clear();

            // Prefers the director's spawned list; when it is missing or empty, every EnemyParent
            // in the scene is searched instead.
            IList<EnemyParent> src = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (src == null || src.Count == 0)
            {
                // Fallback: grab every EnemyParent in the scene
                src = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
            }

            // Distances are measured from the local player when present, else from the main
            // camera, else from the origin.
            var me = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            var local = PlayerController.instance;
            if (local != null) me = local.transform.position;

            for (int i = 0; i < src.Count; i++)
            {
                var ep = src[i];
                if (ep == null || G.Enemy(ep) == null) continue;
                // Despawned enemies are kept only when ShowAway is on.
                if (!Spawned(ep) && !I.ShowAway.Value) continue;
                _list.Add(ep);
            }

            // Nearest first; squared distance gives the same order without square roots.
            _list.Sort((a, b) => Vector3.SqrMagnitude(Center(a) - me).CompareTo(Vector3.SqrMagnitude(Center(b) - me)));

            foreach (var ep in _list)
            {
                string hp = "";
                // If the health lookup fails, the HP part is left blank.
                try
                {
                    var h = G.Health(G.Enemy(ep));
                    if (h != null) hp = "  " + G.HealthCurrent(h) + " HP";
                }
                catch { }
                bool away = !Spawned(ep);
                // Away entries are greyed and show no distance; the others read as name, distance
                // rounded to whole metres, and HP when known.
                _labels.Add(away ? "<color=#888888>" + MonsterTagsModule.NameOf(ep) + "  (away)</color>"
                                 : string.Format("{0}  {1:0} m{2}", MonsterTagsModule.NameOf(ep),
                                     Vector3.Distance(Center(ep), me), hp));
            }
        }

        static IList<string> Labels()
        {
            Rebuild(false);
            return _labels;
        }

        static void Take(EnemyParent ep)
        {
            if (!I.Enabled.Value) I.Enabled.Value = true;  // clicking a monster turns the module on
            // Refuses despawned enemies, since Tick would release them at once.
            if (!Spawned(ep)) { YuMenu.Toast("That monster is away right now"); return; }
            // The two cannot run together; Tick also releases the target when the free camera
            // turns on.
            if (FreeCamModule.Active) { YuMenu.Toast("Turn off Free Cam first (F)"); return; }
            // Releases any earlier target first, so a driven enemy's path is cleared before
            // switching.
            Release(null);
            Target = ep;
            var e = G.Enemy(ep);
            // Non-hosts and enemies without a nav agent are only watched.
            _drive = Host.IsHost && e != null && HasNav(e);
            _yaw = e != null ? e.transform.eulerAngles.y : 0f;
            _pitch = 15f;
            FreeCamModule.External = true;
            // A step of 1 makes UpdateCam jump straight to its goal instead of easing in.
            UpdateCam(1f);
            YuMenu.CloseMenu();
            string label = _drive ? "Controlling " : "Watching ";
            if (Host.IsHost && !_drive) label = "Watching (can't walk this one) ";
            YuMenu.Toast(label + MonsterTagsModule.NameOf(ep) + " - " + I.ExitKey.Value + " to let go");
        }

        internal static void Release(string why)
        {
            // Only a driven enemy gets ResetPath, with _ours raised so the prefix lets it run,
            // which leaves it without a path.
            if (Target != null && _drive)
            {
                var e = G.Enemy(Target);
                if (e != null && HasNav(e))
                {
                    try { _ours = true; Nav(e).ResetPath(); } catch { } finally { _ours = false; }
                }
            }
            bool had = Target != null;
            Target = null; _drive = false;
            FreeCamModule.External = false;
            // Shows a toast only when a target was actually dropped and a reason was given.
            if (had && why != null) YuMenu.Toast(why);
        }

        internal static void Tick(bool menuOpen)
        {
            // Checks run in order: nothing selected, module off, target despawned, free cam on;
            // every case after the first releases the target.
            if (Target == null) return;
            if (I == null || !I.Enabled.Value) { Release(null); return; }
            if (!Spawned(Target)) { Release("Monster is gone"); return; }
            if (FreeCamModule.Active) { Release(null); return; }

            // Lock the player in place (controls still OK).
            try
            {
                // Each lock lasts 0.2 s and is renewed every frame, so the locks lapse shortly
                // after Tick stops calling them.
                InputManager.instance.DisableMovement(0.2f);
                InputManager.instance.DisableAiming(0.2f);
                InputManager.instance.DisableControlsExcept(0.2f, Allowed);
            }
            catch { }

            var kb = Keyboard.current;
            var mouse = Mouse.current;
            float dt = Time.unscaledDeltaTime;
            Vector3 input = Vector3.zero;
            bool run = false;
            bool allow = true;
            // Input is ignored while the menu is open or a text field is active; if the check
            // fails, input is allowed.
            try { allow = SemiFunc.NoTextInputsActive(); } catch { }
            if (!menuOpen && allow)
            {
                // Returns at once because Release or Take changes Target, so the rest of this
                // frame is skipped.
                if (YuMenu.KeyPressed(I.ExitKey.Value)) { Release("Let go"); return; }
                if (YuMenu.KeyPressed(I.NextKey.Value)) { Next(); return; }

                if (mouse != null)
                {
                    float sens = 50f; bool inv = false;
                    try { sens = G.AimSensitivity(GameplayManager.instance); inv = G.AimInvert(GameplayManager.instance); } catch { }
                    // Sensitivity 0..100 maps to a multiplier of 0.2..4. With the fallback 50 it
                    // is 2.1, so a 20-pixel mouse move turns 20 × 0.05 × 2.1 = 2.1 degrees.
                    Vector2 d = mouse.delta.ReadValue() * 0.05f * Mathf.Lerp(0.2f, 4f, sens / 100f);
                    if (inv) d.y = -d.y;
                    _yaw += d.x;
                    // Higher pitch lifts the camera above the target and looks down on it.
                    _pitch = Mathf.Clamp(_pitch - d.y, -30f, 80f);
                    float sc = mouse.scroll.ReadValue().y;
                    // Each scroll step scales distance by 1.15; scrolling up zooms in and down
                    // zooms out, so 5 becomes about 4.35 or 5.75.
                    if (Mathf.Abs(sc) > 0.01f) _dist = Mathf.Clamp(_dist * (sc > 0 ? 1f / 1.15f : 1.15f), 1.5f, 15f);

                    if (_drive && mouse.leftButton.wasPressedThisFrame) Shoot();
                }

                if (kb != null)
                {
                    // Local input has z for forward and back and x for right and left; Drive turns
                    // it by the camera yaw.
                    if (kb.wKey.isPressed) input.z += 1;
                    if (kb.sKey.isPressed) input.z -= 1;
                    if (kb.dKey.isPressed) input.x += 1;
                    if (kb.aKey.isPressed) input.x -= 1;
                    run = kb.leftShiftKey.isPressed;
                }
            }

            // The cooldown counts down even while input is ignored.
            if (_shootCd > 0) _shootCd -= dt;

            // Drive mode movement (host)
            if (_drive) Drive(input, run);

            // Uses unscaled delta time, so the camera keeps moving at the same pace whatever the
            // game's time scale.
            UpdateCam(dt);
        }

        static void Next()
        {
            // Forced rebuild, so the nearest-first order is current; Next steps outward and wraps.
            // If Target is not in the list, IndexOf gives -1 and the nearest enemy is taken.
            Rebuild(true);
            var alive = _list.FindAll(Spawned);
            if (alive.Count == 0) return;
            int i = alive.IndexOf(Target);
            Take(alive[(i + 1) % alive.Count]);
        }

        // ---------------------------------------------------------------
        // Drive a monster by the host
        static void Drive(Vector3 input, bool run)
        {
            var e = G.Enemy(Target);
            if (e == null || !HasNav(e)) return;
            EnemyNavMeshAgent nav = Nav(e);
            _ours = true;
            try
            {
                // Input sets a destination 3 m ahead in the camera's facing, renewed every frame
                // while a key is held; with no input, the path is cleared.
                if (input.sqrMagnitude > 0.01f)
                {
                    Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * input.normalized;
                    nav.SetDestination(e.transform.position + dir * 3f);
                    // Running sets speed to 2.2 times the agent's default and acceleration to
                    // twice its default, each floored at 1 first; a default speed of 3 gives 6.6.
                    if (run) nav.OverrideAgent(Mathf.Max(_navSpeed(nav), 1f) * 2.2f, Mathf.Max(_navAccel(nav), 1f) * 2f, 0.25f);
                }
                else
                {
                    nav.ResetPath();
                }
            }
            catch { }
            finally { _ours = false; }
        }

        static void Shoot()
        {
            // Clicks during the cooldown do nothing.
            if (_shootCd > 0f) return;
            var hunter = Target.GetComponentInChildren<EnemyHunter>(true);
            // Enemies that are not hunters get a toast and a one-second cooldown, so repeated
            // clicks do not flood the screen with toasts.
            if (hunter == null) { YuMenu.Toast("Only the Huntsman can shoot"); _shootCd = 1f; return; }
            // Shoot where you're aiming: build a ray from the free cam
            Vector3 a = FreeCamModule.ExtPos;
            // Aims along the orbit camera's forward direction, not from the enemy.
            Vector3 d = FreeCamModule.ExtRot * Vector3.forward;
            // Aim point when no surface is hit: 40 m along the view.
            Vector3 fire = a + d * 40f;
            var hits = Physics.RaycastAll(a, d, 60f, -1, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            foreach (var h in hits)
            {
                // Hits on the controlled enemy itself are skipped; the closest other hit within 60
                // m becomes the aim point.
                if (h.collider.GetComponentInParent<EnemyParent>() == Target) continue;
                if (h.distance < best) { best = h.distance; fire = h.point; }
            }
            // A hunter shot starts a 1.2 s cooldown.
            _shootCd = 1.2f;
            try
            {
                // In multiplayer the shot is sent as a Photon RPC to all clients; offline the same
                // method is invoked locally by reflection with an empty message info.
                if (GameManager.Multiplayer()) PhotonView.Get(hunter).RPC("ShootRPC", RpcTarget.All, fire);
                else AccessTools.Method(typeof(EnemyHunter), "ShootRPC").Invoke(hunter, new object[] { fire, default(PhotonMessageInfo) });
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Hunter shot: " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // Follow camera: orbit the monster, pull in if a wall is in the way
        static readonly int CamMask = ~0;
        static void UpdateCam(float dt)
        {
            // Orbits a point 0.6 m above the enemy's center.
            Vector3 center = Center(Target) + Vector3.up * 0.6f;
            Vector3 back = Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.back;
            float d = _dist;
            // A 0.25 m sphere cast toward the wanted camera spot cuts the distance to the first
            // blocking hit, skipping enemies, players and hits at the start point.
            foreach (var h in Physics.SphereCastAll(center, 0.25f, back, _dist, CamMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.GetComponentInParent<EnemyParent>() != null) continue;
                if (h.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (h.distance <= 0.01f) continue;
                d = Mathf.Min(d, h.distance);
            }
            // Stays 0.1 m in front of the obstacle and no closer than 0.8 m to the center.
            Vector3 goal = center + back * Mathf.Max(0.8f, d - 0.1f);
            // Smoothing that does not depend on frame rate: k = 1 − e^(−18·dt), about 0.26 at 60
            // fps. A dt of 1 or more jumps straight to the goal.
            float k = dt >= 1f ? 1f : 1f - Mathf.Exp(-dt * 18f);
            FreeCamModule.ExtPos = Vector3.Lerp(FreeCamModule.ExtPos, goal, k);
            // Looks at the orbit center from wherever the smoothed position ended up.
            FreeCamModule.ExtRot = Quaternion.LookRotation(center - FreeCamModule.ExtPos);
        }

        // ---------------------------------------------------------------
        // Block the monster's own nav writes while the host drives it; our own calls pass through.
        [HarmonyPatch(typeof(EnemyNavMeshAgent))]
        internal static class Patches
        {
            /// <summary>
            /// Blocks only calls on the driven enemy's own agent, only while driving, and never
            /// while _ours is set.
            /// </summary>
            static bool Blocked(EnemyNavMeshAgent a)
            {
                if (_ours || !_drive || Target == null) return false;
                var e = G.Enemy(Target);
                return e != null && HasNav(e) && Nav(e) == a;
            }

            [HarmonyPatch("SetDestination")][HarmonyPrefix]
            static bool SetDest(EnemyNavMeshAgent __instance) => !Blocked(__instance);
            [HarmonyPatch("ResetPath")][HarmonyPrefix]
            static bool Reset(EnemyNavMeshAgent __instance) => !Blocked(__instance);
            [HarmonyPatch("Stop")][HarmonyPrefix]
            static bool Stop(EnemyNavMeshAgent __instance) => !Blocked(__instance);
            /// <summary>
            /// OverrideAgent is blocked too, so while driving only this module's run boost changes
            /// the agent's speed.
            /// </summary>
            [HarmonyPatch("OverrideAgent")][HarmonyPrefix]
            static bool Override(EnemyNavMeshAgent __instance) => !Blocked(__instance);
        }
    }
}
