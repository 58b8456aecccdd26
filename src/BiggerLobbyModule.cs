/*
 * Lets the host choose a player cap from 1 to 250, stores it in a BepInEx config entry, and pushes
 * it into the game's GameManager when the setting changes, when the module is toggled, when the
 * manager wakes, when the client connects to master, and when a Steam lobby is hosted. Every push
 * goes through GameManager.SetMaxPlayers, and a Harmony prefix rewrites that call. The prefix
 * records the game's original Photon cap once, raises the manager's Photon cap to ServerCap and
 * clamps the requested count to it. ServerCap combines the known server ceiling, the recorded game
 * cap and any limit learned after a failed room creation or join. The settings UI sends every
 * slider, preset and step button through one clamping setter, which warns only when the value
 * first crosses the cap.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LorraRo
{
    /// <summary>
    /// Raises the maximum player count for lobbies you HOST.
    ///
    /// The cap is pushed into GameManager.maxPlayers, and every SetMaxPlayers call
    /// is rewritten so the game's own Photon cap is raised alongside it.
    /// Anything above the effective server cap is clamped.
    /// </summary>
    public class BiggerLobbyModule : YuModule
    {
        public override string Id => "BiggerLobby";
        public override string Title => "Bigger Lobby";
        public override bool HostOnly => true;
        public override string Description =>
            "Raises the max player count of lobbies you host (vanilla: 6). "
            + "Friends join without the mod.";
        public override string Summary => "More players in your lobby.";
        public override string[] Details => new[]
        {
            "Sets how many players can join lobbies you host (vanilla: 6).",
            "Friends don't need the mod - only the host.",
            "Real max right now is "
                + KnownServerCap
                + ": R.E.P.O.'s servers refuse bigger rooms. Above "
                + KnownServerCap
                + " you get a warning and it's capped.",
            "Changes apply instantly, even with the lobby open.",
            "Switches off other \"more players\" mods so they don't fight.",
        };

        public const int Vanilla = 6;
        public const int Max = 250;

        /// <summary>Highest cap known to work on R.E.P.O.'s servers.</summary>
        public const int KnownServerCap = 20;

        internal static BiggerLobbyModule I;
        internal static ConfigEntry<int> MaxPlayers;
        /// <summary>
        /// Starts at KnownServerCap and is replaced by the manager's own maxPlayersPhoton the first
        /// time either patch reads it. Because of the Math.Max in ServerCap, a lower game cap never
        /// pulls ServerCap under KnownServerCap.
        /// </summary>
        internal static int GameCap = KnownServerCap;
        /// <summary>
        /// -1 means no limit has been learned yet, and ServerCap ignores values of zero or below.
        /// Only ReadPhotonCap sets it, and nothing in this class clears it.
        /// </summary>
        internal static int PhotonLimit = -1;
        /// <summary>
        /// Guards the one-time read of the game's cap shared by the Awake and SetMaxPlayers
        /// prefixes, so a value already raised by the SetMaxPlayers prefix is never recorded as the
        /// original.
        /// </summary>
        static bool _gameCapRead;

        /// <summary>Highest cap that can actually work (<see cref="KnownServerCap"/>, updated by failures).</summary>
        internal static int ServerCap
        {
            get
            {
                // Example: with GameCap 10 and no learned limit, max(20, 10) = 20, then min(20,
                // 250) = 20; once a failure records PhotonLimit 16, the result becomes 16.
                int val = Math.Max(KnownServerCap, GameCap);
                if (PhotonLimit > 0) val = Math.Min(val, PhotonLimit);
                return Math.Min(val, Max);
            }
        }

        protected override void Setup()
        {
            I = this;
            // The default is KnownServerCap rather than Vanilla, and the acceptable range keeps
            // stored values within 1..Max.
            MaxPlayers = Config.Bind(Id, "MaxPlayers", KnownServerCap, new ConfigDescription(
                "Max players in lobbies you host. Above 20 is capped by R.E.P.O.'s Photon servers.",
                new AcceptableValueRange<int>(1, Max)));
            // Any write to the entry, including one from SetFromMenu, re-applies the cap
            // immediately.
            MaxPlayers.SettingChanged += (s, e) => Apply();
            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        protected override void OnToggled(bool on)
        {
            // ConflictGuard runs only when switching on, while Apply runs either way, so switching
            // off pushes Vanilla back through SetMaxPlayers.
            if (on) ConflictGuard.Run();
            Apply();
        }

        // ---- enforcement ----

        /// <summary>Cap currently in effect.</summary>
        internal static int Wanted => I != null && I.Enabled.Value ? MaxPlayers.Value : Vanilla;

        /// <summary>What actually gets sent to the servers.</summary>
        internal static int Effective => Math.Min(Wanted, ServerCap);

        /// <summary>Pushes the cap into the game's GameManager.</summary>
        internal static void Apply()
        {
            var gm = GameManager.instance;
            // Before the manager exists there is nothing to set; the Awake postfix applies the cap
            // later.
            if (gm == null) return;
            // Passes Wanted unclamped, because the SetMaxPlayers prefix clamps it to ServerCap
            // while the module is enabled.
            try { gm.SetMaxPlayers(Wanted); }
            catch (Exception e) { Plugin.Log.LogWarning("BiggerLobby apply failed: " + e.Message); }
        }

        public override string Status
        {
            get
            {
                var gm = GameManager.instance;
                // Shows the stored setting next to the value the manager actually holds, with '?'
                // while no manager exists.
                string s = "Set: " + MaxPlayers.Value
                    + "   Active: " + (gm != null ? gm.maxPlayers.ToString() : "?");
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                    s += $"   Room: {PhotonNetwork.CurrentRoom.PlayerCount}/{PhotonNetwork.CurrentRoom.MaxPlayers}";
                return s;
            }
        }

        private void SetFromMenu(int value)
        {
            // Clamping here keeps the step buttons in range: 5 with -10 becomes 1, and 245 with
            // +10 becomes 250.
            value = Mathf.Clamp(value, 1, Max);
            if (value == MaxPlayers.Value) return;
            // wasOver makes the warning fire only when the value crosses the cap: with ServerCap
            // 20, going from 20 to 25 warns, but going from 25 to 30 does not.
            bool wasOver = MaxPlayers.Value > ServerCap;
            MaxPlayers.Value = value;             // triggers Apply()
            if (value > ServerCap && !wasOver) ShowCapWarning();
        }

        /// <summary>Explains why more than ServerCap doesn't work.</summary>
        internal static void ShowCapWarning()
        {
            // Reads ServerCap once, so every line of the message quotes the same number.
            int cap = ServerCap;
            YuMenu.ShowWarning(
                $"MORE THAN {cap} PLAYERS WON'T WORK (YET)",
                $"R.E.P.O. multiplayer runs on Photon servers, and the game's Photon app only allows {cap} players per room. "
                + "That limit lives on Photon's servers, not in the game, so no mod can get around it.\n\n"
                + $"Your lobby will be capped at {cap} players.\n\n"
                + $"More than {cap} players can only work if:\n"
                + "  - semiwork (the R.E.P.O. devs) raise the room limit of the game's Photon app, or\n"
                + "  - the game adds support for your own / dedicated servers.\n\n"
                + $"Want bigger lobbies? Tell the devs! LorraRo already supports up to {Max} and will use it the moment they allow it.");
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Max players", () => MaxPlayers.Value, v => SetFromMenu(Mathf.RoundToInt(v)),
                1, Max, 1, v => Mathf.RoundToInt(v).ToString());
            // The button index i maps back into this array, so labels and values stay in the same
            // order.
            int[] presets = { Vanilla, 8, 10, 12, 16, KnownServerCap, 50, 100, Max };
            s.Buttons(Array.ConvertAll(presets, p => p.ToString()), i => SetFromMenu(presets[i]), 52f);
            // The index picks the matching delta from a parallel array, and SetFromMenu clamps the
            // sum.
            s.Buttons(new[] { "-10", "-1", "+1", "+10" }, i => SetFromMenu(MaxPlayers.Value + new[] { -10, -1, 1, 10 }[i]), 64f);
            s.Note(() =>
            {
                // Gives no text outside a room or for the master client, so only a non-master
                // client inside a room sees the reminder.
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return null;
                return "<color=#ffb347>You are not the host - only the host's setting counts.</color>";
            }, 16f);
            s.Note(() => MaxPlayers.Value <= ServerCap ? null
                : $"<color=#ff5555>Capped at {ServerCap} by R.E.P.O.'s Photon servers.</color>", 16f);
            s.Note(() => ConflictGuard.TakenOver.Count == 0 ? null
                : "<color=#99aadd>Took over from: " + string.Join(", ", ConflictGuard.TakenOver) + "</color>", 14f);
            s.Note(() => "Applies instantly, even in an open lobby.", 14f);
        }

        // ---- patches ----

        [HarmonyPatch]
        internal static class Patches
        {
            // 1) Every write of the cap is rewritten: the game's Photon cap is
            //    raised to ServerCap and the target is clamped to it.
            [HarmonyPatch(typeof(GameManager), nameof(GameManager.SetMaxPlayers))]
            [HarmonyPrefix]
            static void SetMaxPlayersPrefix(GameManager __instance, ref int _target)
            {
                // Records the manager's maxPlayersPhoton once, before the assignment below
                // overwrites it.
                if (!_gameCapRead)
                {
                    _gameCapRead = true;
                    GameCap = __instance.maxPlayersPhoton;
                }
                // When the module is disabled, the call runs with the game's own target, and the
                // Photon cap is left as it is.
                if (I == null || !I.Enabled.Value) return;
                int cap = ServerCap;
                __instance.maxPlayersPhoton = cap;             // raises the game's room cap too
                // Example: MaxPlayers 30 with ServerCap 20 sets both maxPlayersPhoton and the
                // target to 20.
                _target = Math.Min(MaxPlayers.Value, cap);
            }

            // 1b) Capture the game's own cap early.
            [HarmonyPatch(typeof(GameManager), "Awake")]
            [HarmonyPrefix]
            static void GameManagerAwakePre(GameManager __instance)
            {
                if (!_gameCapRead) { _gameCapRead = true; GameCap = __instance.maxPlayersPhoton; }
            }

            // 2) Entering the game / loading the level: (re)apply once the manager exists.
            [HarmonyPatch(typeof(GameManager), "Awake")]
            [HarmonyPostfix]
            static void GameManagerAwake(GameManager __instance)
            {
                // Applies only for the manager that GameManager.instance refers to, since Apply
                // works on that instance.
                if (GameManager.instance == __instance) Apply();
            }

            // 3) Host creates a lobby / auto-connect path: (re)apply just before creation.
            [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnConnectedToMaster))]
            [HarmonyPrefix]
            static void BeforeConnect() => Apply();

            [HarmonyPatch(typeof(SteamLobbyManager), nameof(SteamLobbyManager.HostLobby))]
            [HarmonyPrefix]
            static void BeforeHostLobby() => Apply();

            // 4) If the server says no, remember its real limit so the UI can say so.
            [HarmonyPatch(typeof(NetworkConnect), "OnCreateRoomFailed")]
            [HarmonyPostfix]
            static void CreateFailed() => ReadPhotonCap();

            [HarmonyPatch(typeof(NetworkConnect), "OnJoinRoomFailed")]
            [HarmonyPostfix]
            static void JoinFailed() => ReadPhotonCap();

            private static void ReadPhotonCap()
            {
                var gm = GameManager.instance;
                // A Photon cap on the manager lower than ServerCap is taken as the real limit;
                // from then on ServerCap stays at or below it.
                if (gm != null && gm.maxPlayersPhoton < ServerCap)
                {
                    PhotonLimit = gm.maxPlayersPhoton;
                    Plugin.Log.LogWarning($"Photon server limits rooms to {PhotonLimit} players. LorraRo will cap at that.");
                }
            }
        }
    }
}
