/*
 * Gives the host a settings page for three pranks in a running level. It can play one of the
 * level's ambience-breaker sounds for everyone, spawn a Huntsman below the floor near a chosen
 * player and fire its shoot RPC into the ground, or spawn a chosen monster far below and briefly
 * move it behind that player. The buttons store indices into the static Players, Monsters and
 * Sounds lists, which Refresh rebuilds or caches. Monster pranks start through Run and Guard,
 * which check host and level state and use _busy to block a second prank coroutine. Each spawned
 * enemy goes through SpawnEnemy, WaitReady, ShowAt, Despawn and then Remove.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LorraRo
{
    /// <summary>
    /// Prank friends from a normal lobby, as the host.
    ///
    ///  1. SOUNDS  - lets you play any of the game's own level sounds (the creepy ambience
    ///     noises). The sound is played with the host's AmbienceBreakers RPC, so EVERYONE
    ///     hears it as a sound in the level - friends don't need the mod.
    ///  2. PLAYERS - pick one player and prank only them:
    ///       Huntsman shot: briefly summons a real Huntsman gunshot 2 meters from that player
    ///       (he is placed under the floor and shoots down into it).
    ///       Monster flash: pops a monster you pick behind that player for a fraction of a
    ///       second and then puts it away.
    ///
    /// Only works in levels (not in the lobby / shop).
    /// </summary>
    public class HostPrankModule : YuModule
    {
        /// <summary>
        /// Set in Setup; AutoOn reads it to switch the module on from static code.
        /// </summary>
        internal static HostPrankModule I;
        /// <summary>
        /// Static so the static prank coroutines and PlaySound can read the current values without
        /// an instance.
        /// </summary>
        internal static ConfigEntry<float> FlashTime, FlashDistance;
        internal static ConfigEntry<bool> SoundAtPlayer, TestMode;

        public override string Id => "HostPrank";
        public override string Title => "Host Prank";
        public override bool HostOnly => true;
        protected override bool EnabledByDefault => false;
        public override string Description => "Prank your friends as the host: play creepy game sounds, fire a Huntsman shot next to someone, or flash a monster behind them.";
        public override string Summary => "Prank your friends (you must be the host).";
        public override string[] Details => new[]
        {
            "SOUNDS: pick one of the game's own creepy sounds and play it - everyone hears it as a real sound in the level.",
            "PLAYERS: pick a player, then prank only them:",
            "Huntsman shot - a real Huntsman gunshot 2 m from them (hidden under the floor, aims away - nobody gets hurt).",
            "Monster flash - the monster you pick pops up behind them for a split second, then vanishes.",
            "Friends don't need the mod. Works in levels only."
        };

        /// <summary>
        /// The ranges bound here (0.2–3 s, 1–8 m) are the same bounds the sliders in BuildSettings
        /// use.
        /// </summary>
        protected override void Setup()
        {
            I = this;
            FlashTime = Config.Bind(Id, "FlashTime", 0.6f, new ConfigDescription("How long the flashed monster stays visible (seconds).", new AcceptableValueRange<float>(0.2f, 3f)));
            FlashDistance = Config.Bind(Id, "FlashDistance", 2.5f, new ConfigDescription("How far behind the player the monster appears (meters).", new AcceptableValueRange<float>(1f, 8f)));
            SoundAtPlayer = Config.Bind(Id, "SoundNearSelectedPlayer", true, "Play SOUNDS next to the selected player (off = next to you).");
            TestMode = Config.Bind(Id, "TestOnlyMe", false, "Test mode: sounds play only for you, so you can find the right one first.");
        }

        // ------------------------------------------------------------- settings

        public override void BuildSettings(YuSettings s)
        {
            // live host/level indicator at the top
            s.Note(() => { string why; return CanPrank(out why) ? null : "<color=#ff9a1f>" + why + "</color>"; }, 15f);

            s.Header("1. SOUNDS - everyone hears them in the level");
            s.Toggle("Test mode: only I hear it (to find a good one)", TestMode);
            s.Toggle("Play next to the picked player (off = next to you)", SoundAtPlayer);
            // The labels come from the cached Sounds list, so a clicked index i maps straight into
            // Sounds; a click both selects the sound and plays it at once.
            s.DynamicButtons(
                () => { Refresh(); return Sounds.Select(x => x.label).ToList(); },
                i => { _sound = i; PlaySound(i); },
                i => i == _sound, 150, 60);

            s.Header("2. PLAYERS - click one to prank them");
            // Clicking the already selected player sets _player back to -1 and clears the
            // selection; a destroyed avatar or a missing name shows as "?".
            s.DynamicButtons(
                () => { Refresh(); return Players.Select(p => p ? (G.Name(p) ?? "?") : "?").ToList(); },
                i => _player = _player == i ? -1 : i,
                i => i == _player, 150, 24);

            // The sub-section depends on SelectedPlayer, so it vanishes as soon as the selection
            // is cleared or the index falls out of range.
            var sub = s.Sub(() => SelectedPlayer() != null);
            sub.Note(() => SelectedPlayer() != null ? "<b>Pranks for <color=#ffb347>" + G.Name(SelectedPlayer()) + "</color>:</b>" : null, 17f);
            sub.Button("Huntsman shot 2 m away", () => Run(HuntsmanShot(SelectedPlayer())), 260);
            sub.Button("Play the picked sound next to them", () =>
            {
                if (_sound < 0) { Say("Pick a sound in SOUNDS first."); return; }
                // SoundAtPlayer is forced to true for this one call so that PlaySound aims at the
                // selected player, then the user's setting is put back; PlaySound runs
                // synchronously, so the restore happens after the sound is sent.
                bool was = SoundAtPlayer.Value; SoundAtPlayer.Value = true; PlaySound(_sound); SoundAtPlayer.Value = was;
            }, 260);
            sub.Header("Monster flash - pick a monster, then press the button");
            sub.DynamicButtons(
                () => { Refresh(); return Monsters.Select(MonsterName).ToList(); },
                i => _monster = i,
                i => i == _monster, 130, 60);
            sub.Button("Flash the monster behind them", () =>
            {
                if (_monster < 0) { Say("Pick a monster first."); return; }
                // _monster indexes the same Monsters list that supplied the button labels above.
                Run(MonsterFlash(SelectedPlayer(), Monsters[_monster]));
            }, 260);
            sub.Slider("Flash visible for", () => FlashTime.Value, v => FlashTime.Value = v, 0.2f, 3f, 0.1f, v => v.ToString("0.0") + " s");
            sub.Slider("Flash distance behind them", () => FlashDistance.Value, v => FlashDistance.Value = v, 1f, 8f, 0.5f, v => v.ToString("0.0") + " m");

            // Visible only during the 4 seconds after the last Say call.
            sub.Note(() => Time.unscaledTime < _statusUntil ? "<color=#5dff7a>" + _status + "</color>" : null, 15f);
        }

        /// <summary>
        /// Shows the same timed message as the settings note, and only while the module is enabled.
        /// </summary>
        public override string Status => Enabled.Value && Time.unscaledTime < _statusUntil ? _status : null;

        // ------------------------------------------------------------- checks / run

        static int _player = -1, _monster = -1, _sound = -1;
        static string _status;
        static float _statusUntil;
        static bool _busy;
        /// <summary>
        /// The unscaled time before which Refresh skips rebuilding Players.
        /// </summary>
        static float _cacheAt;
        static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
        static readonly List<EnemySetup> Monsters = new List<EnemySetup>();
        /// <summary>
        /// Each entry holds the ambience name and the breaker's index inside that ambience, which
        /// are the two values PlaySoundRPC takes, plus a display label.
        /// </summary>
        static readonly List<(string amb, int idx, string label)> Sounds = new List<(string, int, string)>();
        /// <summary>
        /// These are reflection accessors for EnemyParent members. SpawnEnemy sets both flags and
        /// ShowAt invokes Spawn.
        /// </summary>
        static readonly AccessTools.FieldRef<EnemyParent, bool> _setupDone = AccessTools.FieldRefAccess<EnemyParent, bool>("SetupDone");
        static readonly AccessTools.FieldRef<EnemyParent, bool> _firstSpawnUsed = AccessTools.FieldRefAccess<EnemyParent, bool>("firstSpawnPointUsed");
        static readonly MethodInfo SpawnMethod = AccessTools.Method(typeof(EnemyParent), "Spawn");

        static void Say(string msg)
        {
            // The status lasts 4 seconds in the menu, while the toast lasts 3.
            _status = msg; _statusUntil = Time.unscaledTime + 4f;
            Plugin.Log.LogInfo("[Host Prank] " + msg);
            YuMenu.Toast("<color=#ff9a1f>Host Prank:</color> " + msg, 3f);
        }

        /// <summary>
        /// The host check runs first, so a non-host always sees the host message. Any exception
        /// while reading the level state counts as being outside a level.
        /// </summary>
        static bool CanPrank(out string why)
        {
            why = null;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { why = "You are not the host - pranks only work when you host."; return false; }
            bool inLevel = false;
            try { inLevel = SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated; } catch { }
            if (!inLevel) { why = "Pranks work inside a level (not in the lobby, shop or menu)."; return false; }
            return true;
        }

        static PlayerAvatar SelectedPlayer()
        {
            // The bounds check is needed because Refresh can shrink Players after _player was
            // chosen.
            return _player < 0 || _player >= Players.Count ? null : Players[_player];
        }

        internal static string MonsterName(EnemySetup s)
        {
            // Removes a leading "Enemy " or "Enemy - ", so "Enemy - Hunter" becomes "Hunter".
            return s == null ? "?" : Regex.Replace(s.name, "^Enemy (- )?", "");
        }

        /// <summary>Players are refreshed once a second; enemy types and level sounds are collected once.</summary>
        static void Refresh()
        {
            // Throttles the Players rebuild to once per second of unscaled time, although the UI
            // calls Refresh on every label request.
            if (Time.unscaledTime < _cacheAt) return;
            _cacheAt = Time.unscaledTime + 1f;
            PlayerAvatar keep = SelectedPlayer();
            Players.Clear();
            if (GameDirector.instance != null) Players.AddRange(GameDirector.instance.PlayerList.Where(p => p != null));
            // The selection is kept by avatar, not by index. If the selected player sat at index 2
            // and the player at index 0 left, _player becomes 1. If the selected player is gone,
            // IndexOf gives -1.
            _player = keep ? Players.IndexOf(keep) : -1;

            // Built only once, the first time EnemyDirector exists. It takes setups from all three
            // difficulty lists that have spawn objects, drops later ones whose display name is
            // already present, and sorts case-insensitively.
            if (Monsters.Count == 0 && EnemyDirector.instance != null)
            {
                foreach (EnemySetup e in EnemyDirector.instance.enemiesDifficulty1.Concat(EnemyDirector.instance.enemiesDifficulty2).Concat(EnemyDirector.instance.enemiesDifficulty3).Where(x => x != null && x.spawnObjects != null && x.spawnObjects.Count > 0))
                    if (!Monsters.Any(m => MonsterName(m) == MonsterName(e))) Monsters.Add(e);
                Monsters.Sort((a, b) => string.Compare(MonsterName(a), MonsterName(b), StringComparison.OrdinalIgnoreCase));
            }

            // level sounds: every ambience breaker sound in the level's ambience packs
            if (Sounds.Count == 0 && AudioManager.instance != null && AudioManager.instance.levelAmbiences != null)
            {
                HashSet<string> seen = new HashSet<string>();
                foreach (LevelAmbience amb in AudioManager.instance.levelAmbiences)
                {
                    if (amb == null || amb.breakers == null) continue;
                    for (int i = 0; i < amb.breakers.Count; i++)
                    {
                        LevelAmbienceBreaker br = amb.breakers[i];
                        if (br == null || br.sound == null) continue;
                        if (!seen.Add(br.sound.name)) continue;
                        Sounds.Add((amb.name, i, Pretty(br.sound.name)));
                    }
                }
            }
        }

        /// <summary>Strips ambience/sfx/breaker prefixes and underscores from a clip name.</summary>
        static string Pretty(string clip)
        {
            // The prefixes are removed anywhere in the name, not only at the start. "sfxDoor2"
            // becomes "Door2", then "Door 2" after the next step. "amb_creak_01" becomes "creak
            // 01". If nothing is left, the raw clip name is returned.
            string s = Regex.Replace(clip, @"(amb(ience)?|sfx|breaker)[ _-]*", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"([a-z])([0-9])", "$1 $2");
            s = s.Replace('_', ' ').Trim();
            return s.Length > 0 ? s : clip;
        }

        static void AutoOn()
        {
            // Pressing any prank button turns the module on and saves the config, so the module
            // does not have to be enabled first.
            if (I != null && !I.Enabled.Value) { I.Enabled.Value = true; Plugin.Cfg.Save(); }
        }

        static void Run(IEnumerator job)
        {
            // The order is enable, then check host and level, then check busy. If YuMenu.Instance
            // is null, nothing starts and no message is shown.
            AutoOn();
            if (!CanPrank(out string why)) { Say(why); return; }
            if (_busy) { Say("Wait a second, the last prank is still running."); return; }
            if (YuMenu.Instance != null) YuMenu.Instance.StartCoroutine(Guard(job));
        }

        /// <summary>
        /// Steps the job by hand because C# cannot yield inside a try that has a catch. An
        /// exception thrown by the job's own code ends the prank with a message, and _busy is
        /// cleared after either a normal end or a failure.
        /// </summary>
        static IEnumerator Guard(IEnumerator job)
        {
            _busy = true;
            while (true)
            {
                object cur;
                try { if (!job.MoveNext()) break; cur = job.Current; }
                catch (Exception e) { Say("Prank failed: " + e.Message); Plugin.Log.LogError(e); break; }
                yield return cur;
            }
            _busy = false;
        }

        // ------------------------------------------------------------- the level-sound trick

        /// <summary>Play one of the level's own ambience sounds next to the selected player (or
        /// you). The host sends AmbienceBreakers.PlaySoundRPC to everyone, so all players hear it
        /// in the level.</summary>
        static void PlaySound(int i)
        {
            AutoOn();
            // Test mode skips the host and level check because it only plays the sound locally.
            if (!TestMode.Value && !CanPrank(out string why)) { Say(why); return; }
            if (i < 0 || i >= Sounds.Count) return;
            AmbienceBreakers ab = AmbienceBreakers.instance;
            if (ab == null) { Say("No level sound player here."); return; }

            PlayerAvatar target = SoundAtPlayer.Value ? SelectedPlayer() : null;
            // With a target, the sound is placed 2 m away in a random direction plus 1 m up.
            // Otherwise it plays at the camera, or at the world origin if there is no camera.
            Vector3 pos = target != null
                ? target.transform.position + UnityEngine.Random.insideUnitSphere.normalized * 2f + Vector3.up
                : (Camera.main != null ? Camera.main.transform.position : Vector3.zero);
            var snd = Sounds[i];
            if (TestMode.Value)
            {
                // play it only on this machine, right in front of the camera
                ab.PlaySoundRPC(Camera.main != null ? Camera.main.transform.position + Camera.main.transform.forward * 2f : pos, snd.amb, snd.idx, default(PhotonMessageInfo));
                Say("TEST (only you): \"" + snd.label + "\"");
                return;
            }
            // In multiplayer the RPC goes to every client including the host; in single player the
            // method is called directly.
            if (GameManager.Multiplayer()) PhotonView.Get(ab).RPC("PlaySoundRPC", RpcTarget.All, pos, snd.amb, snd.idx);
            else ab.PlaySoundRPC(pos, snd.amb, snd.idx, default(PhotonMessageInfo));
            Say("Played \"" + snd.label + "\"" + (target != null ? " next to " + G.Name(target) : " next to you"));
        }

        /// <summary>
        /// Instantiates every prefab of the setup. In gameMode 0 it uses a local Instantiate;
        /// otherwise it creates a Photon room object. Both private flags are set before returning,
        /// and only the first EnemyParent found is returned.
        /// </summary>
        static EnemyParent SpawnEnemy(EnemySetup setup, Vector3 pos)
        {
            EnemyParent first = null;
            foreach (PrefabRef prefab in setup.spawnObjects)
            {
                GameObject go = GameManager.instance.gameMode == 0
                    ? UnityEngine.Object.Instantiate(prefab.Prefab, pos, Quaternion.identity)
                    : PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, pos, Quaternion.identity, 0);
                EnemyParent ep = go.GetComponent<EnemyParent>();
                if (ep)
                {
                    _setupDone(ep) = true;
                    _firstSpawnUsed(ep) = true;
                    var enemy = go.GetComponentInChildren<Enemy>();
                    if (enemy != null) enemy.EnemyTeleported(pos);
                    if (first == null) first = ep;
                }
            }
            return first;
        }

        static void Remove(EnemyParent ep)
        {
            if (ep == null) return;
            // Errors while removing from the director list are ignored. Destroy is then done the
            // same way the object was created, through Photon or locally, depending on gameMode.
            try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { }
            if (GameManager.instance.gameMode != 0) PhotonNetwork.Destroy(ep.gameObject);
            else UnityEngine.Object.Destroy(ep.gameObject);
        }

        /// <summary>
        /// Polls each frame until the enemy has an Enemy and the director lists it, giving up after
        /// 3 unscaled seconds or if it was destroyed. It then always waits another 0.3 s.
        /// </summary>
        static IEnumerator WaitReady(EnemyParent ep)
        {
            float t = 0f;
            while (ep != null && t < 3f && (G.Enemy(ep) == null || !EnemyDirector.instance.enemiesSpawned.Contains(ep)))
            { t += Time.unscaledDeltaTime; yield return null; }
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Teleports first and then calls Spawn. For up to three frames afterward, it teleports
        /// again if the enemy drifted more than 0.5 m from pos.
        /// </summary>
        static IEnumerator ShowAt(EnemyParent ep, Vector3 pos)
        {
            Enemy enemy = G.Enemy(ep);
            enemy.EnemyTeleported(pos);
            SpawnMethod.Invoke(ep, null);
            for (int i = 0; i < 3 && ep != null; i++) { yield return null; if (Vector3.Distance(enemy.transform.position, pos) > 0.5f) enemy.EnemyTeleported(pos); }
        }

        static Vector3 Floor(Vector3 p)
        {
            // The ray starts 1.5 m above the point and reaches 6 m down, so floors between 1.5 m
            // above and 4.5 m below are found. Otherwise the point is returned unchanged.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 6f, ~0, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }

        /// <summary>
        /// Works from 1 m above the feet along the flattened backward direction, falling back to
        /// world back if the player faces straight up or down. A wall closer than dist pulls the
        /// monster in: with dist 2.5 and a wall at 1.6 m, d is 1.1; with a wall at 1.0 m, d is
        /// clamped to 0.8.
        /// </summary>
        static Vector3 BehindOf(PlayerAvatar p, float dist)
        {
            Vector3 origin = p.transform.position + Vector3.up * 1.0f;
            Vector3 back = -p.transform.forward; back.y = 0; back.Normalize();
            if (back == Vector3.zero) back = Vector3.back;
            float d = dist;
            // a wall behind the player? put the monster just in front of it
            if (Physics.Raycast(origin, back, out RaycastHit h, dist, ~0, QueryTriggerInteraction.Ignore))
                d = Mathf.Max(0.8f, h.distance - 0.5f);
            return Floor(origin + back * d);
        }

        static IEnumerator MonsterFlash(PlayerAvatar target, EnemySetup setup)
        {
            if (target == null) { Say("Pick a player first."); yield break; }
            // The monster spawns 60 m below its display spot, so it sets up out of sight.
            Vector3 under = BehindOf(target, FlashDistance.Value) + Vector3.down * 60f;
            EnemyParent ep = SpawnEnemy(setup, under);
            if (ep == null) { Say("Couldn't spawn that monster."); yield break; }
            yield return WaitReady(ep);
            if (ep == null) yield break;
            // Without its Enemy, or once the player has left, the monster is taken away unseen.
            if (G.Enemy(ep) == null || target == null) { Remove(ep); Say(target == null ? "The player left." : "Couldn't spawn that monster."); yield break; }
            // The spot is recomputed after the wait because the player may have moved or turned.
            yield return ShowAt(ep, BehindOf(target, FlashDistance.Value));
            Say(MonsterName(setup) + " flashed behind " + G.Name(target) + "!");
            yield return new WaitForSecondsRealtime(FlashTime.Value);
            // Despawn runs first, and the 0.6 s pause comes before the network or local destroy in
            // Remove.
            if (ep != null) ep.Despawn();
            yield return new WaitForSecondsRealtime(0.6f);
            Remove(ep);
        }

        static IEnumerator HuntsmanShot(PlayerAvatar target)
        {
            if (target == null) { Say("Pick a player first."); yield break; }
            // Matches "hunter" or "huntsman" in the display name. The retry after Refresh can only
            // find a setup when Monsters was still empty.
            EnemySetup hunter = Monsters.FirstOrDefault(m => MonsterName(m).ToLower().Contains("hunter") || MonsterName(m).ToLower().Contains("huntsman"));
            if (hunter == null)
            {
                Refresh();
                hunter = Monsters.FirstOrDefault(m => MonsterName(m).ToLower().Contains("hunter"));
            }
            if (hunter == null) { Say("Huntsman not found in this game version."); yield break; }

            // Spawned 60 m under the target so it sets up unseen.
            EnemyParent ep = SpawnEnemy(hunter, target.transform.position + Vector3.down * 60f);
            if (ep == null) { Say("Couldn't spawn the Huntsman."); yield break; }
            yield return WaitReady(ep);
            if (ep == null) yield break;
            if (G.Enemy(ep) == null || target == null) { Remove(ep); Say(target == null ? "The player left." : "Couldn't spawn the Huntsman."); yield break; }

            // place him 2 m from the player, hidden under the floor, and fire the game's own
            // gunshot RPC at a point below him.
            Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 2f;
            Vector3 hidden = Floor(target.transform.position + d) + Vector3.down * 2.5f;
            yield return ShowAt(ep, hidden);
            yield return new WaitForSecondsRealtime(0.1f);

            // The search also includes inactive children.
            EnemyHunter gun = ep.GetComponentInChildren<EnemyHunter>(true);
            if (gun != null)
            {
                // The aim point is 10 m straight below the hidden Huntsman.
                Vector3 shootAt = hidden + Vector3.down * 10f; // into the floor, away from people
                // In single player, ShootRPC is invoked through reflection with an empty
                // PhotonMessageInfo as its second argument, matching the RPC's parameter list.
                if (GameManager.Multiplayer()) PhotonView.Get(gun).RPC("ShootRPC", RpcTarget.All, shootAt);
                else AccessTools.Method(typeof(EnemyHunter), "ShootRPC").Invoke(gun, new object[] { shootAt, default(PhotonMessageInfo) });
                Say("BANG! Huntsman shot next to " + G.Name(target));
            }
            else Say("Huntsman shot failed (no gun found).");

            // A 0.4 s pause lets the shot play before the Huntsman is despawned and removed, the
            // same teardown MonsterFlash uses.
            yield return new WaitForSecondsRealtime(0.4f);
            if (ep != null) ep.Despawn();
            yield return new WaitForSecondsRealtime(0.6f);
            Remove(ep);
        }
    }
}
