using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo
{
    /// <summary>
    /// Double jump (and more): while in the air, you can jump again — the number you pick in settings,
    /// on top of any Extra Jump upgrades you have.
    /// The jumps are done by your own game (the same way vanilla Extra Jump works), so the host doesn't need LorraRo.
    /// Client-side, works in any lobby.
    /// </summary>
    public class DoubleJumpModule : YuModule
    {
        internal static DoubleJumpModule I;
        internal ConfigEntry<int> Extra;
        /// <summary>
        /// The game's extra-jump counter, which this module overwrites.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerController, int> _jumpExtra =
            AccessTools.FieldRefAccess<PlayerController, int>("JumpExtra");

        public override string Id => "DoubleJump";
        public override string Title => "Double Jump";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;

        public override string Description => "Jump again while in the air (on top of any Extra Jump upgrades you bought). Works in any lobby.";
        public override string Summary => "Jump again in the air.";
        public override string[] Details => new[]
        {
            "Your jumps are done by your own game (the same way the Extra Jump upgrade works), so the host doesn't have to have the mod.",
            "Works in any lobby."
        };

        protected override void Setup()
        {
            I = this;
            // 1..5 of your own jumps, added on top of the Extra Jump upgrades you bought
            Extra = Config.Bind(Id, "ExtraJumps", 1, new ConfigDescription("Extra jumps in the air.", new AcceptableValueRange<int>(1, 5)));
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Extra jumps in the air", () => Extra.Value, v => Extra.Value = Mathf.RoundToInt(v), 1f, 5f, 1f, v => Mathf.RoundToInt(v).ToString());
        }

        public override string Status
        {
            get
            {
                var pc = PlayerController.instance;
                return pc == null ? null : "Extra jumps: " + _jumpExtra(pc);
            }
        }

        protected override void OnToggled(bool on)
        {
            // Turning the module off puts back the value bought with upgrades alone.
            if (!on) Apply(false);
        }

        /// <summary>
        /// Purchased Extra Jump upgrades for this player, looked up by Steam id. A missing entry or
        /// any failure counts as 0.
        /// </summary>
        static int Upgrades(PlayerController pc)
        {
            try
            {
                string steamId = SemiFunc.PlayerGetSteamID(pc.playerAvatarScript);
                var ups = StatsManager.instance.playerUpgradeExtraJump;
                return ups != null && steamId != null && ups.TryGetValue(steamId, out int n) ? n : 0;
            }
            catch { return 0; }
        }

        static void Apply(bool on)
        {
            var pc = PlayerController.instance;
            if (pc == null || StatsManager.instance == null) return;
            // Example: 2 upgrades with Extra 1 gives 3. When off, only the 2 upgrades count.
            int n = Upgrades(pc) + (on && I != null ? I.Extra.Value : 0);
            // The field is written only when it differs.
            if (_jumpExtra(pc) != n) _jumpExtra(pc) = n;
        }

        /// <summary>
        /// Runs every frame once the level is generated, so upgrades bought mid-run are picked up.
        /// </summary>
        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value) return;
            try { if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return; }
            catch { return; }
            Apply(true);
        }
    }
}
