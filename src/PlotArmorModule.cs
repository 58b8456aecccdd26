/*
 * Cuts damage to the local player only, can keep them at 1 HP, and regenerates their HP. Harmony
 * patches, installed in Setup, do the damage work. A prefix on HurtCollider.PlayerHurt marks
 * whether a monster's collider is causing the hit, and a finalizer clears the mark again. A prefix
 * on PlayerHealth.Hurt then scales or cancels the damage from that mark or from enemyIndex. Tick
 * turns the per-second regen rate into whole-HP Heal calls, and private health fields are read
 * through Harmony field references.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo
{
    /// <summary>"Main character" energy for your own character: monster hits and everything else
    /// hurt less, you can refuse to die, and HP regenerates. Affects only the local player.</summary>
    public class PlotArmorModule : YuModule
    {
        public override string Id => "PlotArmor";
        public override string Title => "Plot Armor";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;
        public override string Description => "Main character energy: weaker monster hits, less other damage, refuse to die, regenerate HP. Only affects you.";
        public override string Summary => "Weaker monster hits, no dying, HP regen. Only affects you.";
        public override string[] Details => new[]
        {
            "Monster hit strength: 100% = normal, 50% = a 100 dmg hit (like the Huntsman's shot) does 50.",
            "Other damage: falls, explosions, thrown items, traps. 0% = none.",
            "Never Die: hits can't drop you below 1 HP.",
            "Regen + Heal Full, optionally only while you're in the truck (looks like a host mod).",
            "Your HP is handled by your own game, so this works in any lobby, not only yours.",
            "Doesn't stop scripted deaths (losing the level, arena).",
        };

        internal static PlotArmorModule I;
        internal ConfigEntry<float> MonsterDmg, OtherDmg, Regen;
        internal ConfigEntry<bool> NeverDie, TruckOnly;

        protected override void Setup()
        {
            I = this;
            MonsterDmg = Config.Bind(Id, "MonsterHitStrength", 50f, new ConfigDescription("Percent of normal damage monster hits do to you (100 = normal, 0 = none).", new AcceptableValueRange<float>(0f, 100f)));
            OtherDmg = Config.Bind(Id, "OtherDamage", 100f, new ConfigDescription("Percent of normal damage from everything else: falls, explosions, items, traps.", new AcceptableValueRange<float>(0f, 100f)));
            NeverDie = Config.Bind(Id, "NeverDie", false, "Damage can't take you below 1 HP.");
            Regen = Config.Bind(Id, "RegenPerSecond", 0f, new ConfigDescription("HP regenerated per second (0 = off).", new AcceptableValueRange<float>(0f, 20f)));
            TruckOnly = Config.Bind(Id, "HealOnlyInTruck", false, "Regen and Heal Full only work while you're inside the truck.");
            // Patches are applied only once the config entries exist, because the prefixes read
            // them through the instance.
            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        private static PlayerHealth Mine()
        {
            PlayerController pc = PlayerController.instance;
            // Null outside a level. Status, Tick, the Heal Full button and the Hurt prefix all use
            // this to find the local player's health.
            return pc != null && pc.playerAvatarScript != null ? pc.playerAvatarScript.playerHealth : null;
        }

        public override string Status
        {
            get
            {
                PlayerHealth h = Mine();
                return h != null ? "HP: " + _hp(h) + "/" + _hpMax(h) : null;
            }
        }

        private static bool InTruck()
        {
            PlayerController pc = PlayerController.instance;
            RoomVolumeCheck rvc = pc != null && pc.playerAvatarScript != null ? pc.playerAvatarScript.RoomVolumeCheck : null;
            return rvc != null && _inTruck(rvc);
        }

        /// <summary>
        /// With HealOnlyInTruck off this is always true; with it on, it depends on the truck flag
        /// read from RoomVolumeCheck.
        /// </summary>
        private static bool CanHeal() { return !I.TruckOnly.Value || InTruck(); }

        public override void BuildSettings(YuSettings s)
        {
            s.Header("Damage");
            s.Slider("Monster hit strength", () => MonsterDmg.Value, v => MonsterDmg.Value = v, 0f, 100f, 5f, v => v <= 0f ? "0% (immune)" : v.ToString("0") + "%");
            s.Slider("Other damage (falls, explosions, items)", () => OtherDmg.Value, v => OtherDmg.Value = v, 0f, 100f, 5f, v => v <= 0f ? "0% (immune)" : v.ToString("0") + "%");
            s.Toggle("Never Die (stay at 1 HP)", NeverDie);
            s.Header("Healing");
            s.Slider("Regen", () => Regen.Value, v => Regen.Value = v, 0f, 20f, 0.5f, v => v <= 0f ? "OFF" : v.ToString("0.#") + " HP/s");
            s.Toggle("Heal only inside the truck", TruckOnly);
            s.Button("Heal Full", () =>
            {
                PlayerHealth h = Mine();
                if (h == null) { YuMenu.Toast("Not in a level", 3f); return; }
                // Turns the module on first, so the heal is not refused just because the module is
                // still off.
                if (!Enabled.Value) Enabled.Value = true;       // healing via the mod needs the mod on
                if (!CanHeal()) { YuMenu.Toast("Get in the truck first", 3f); return; }
                h.Heal(_hpMax(h), true);
                YuMenu.Toast("Healed to full", 3f);
            }, 160f);
        }

        private static readonly AccessTools.FieldRef<PlayerHealth, int> _hp = AccessTools.FieldRefAccess<PlayerHealth, int>("health");
        private static readonly AccessTools.FieldRef<PlayerHealth, int> _hpMax = AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");
        /// <summary>
        /// These read private fields by name, so renaming health, maxHealth or inTruck in
        /// PlayerHealth or RoomVolumeCheck makes creating these static references throw.
        /// </summary>
        private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> _inTruck = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inTruck");
        private float _regenAcc;
        /// <summary>
        /// It is static because the Hurt prefix, which runs inside the PlayerHurt call, reads it.
        /// </summary>
        private static bool _enemyHit;     // set while a hurt collider that belongs to a monster is hurting the player

        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value || I.Regen.Value <= 0f) return;
            PlayerHealth h = Mine();
            // The fractional carry is dropped when healing can't happen, so no stored HP is handed
            // out later in one burst.
            if (h == null || _hp(h) <= 0 || _hp(h) >= _hpMax(h) || !CanHeal()) { I._regenAcc = 0f; return; }
            I._regenAcc += I.Regen.Value * Time.deltaTime;
            if (I._regenAcc >= 1f)
            {
                // Regen is built up in fractions and healed in whole points. Example: at 0.5 HP/s
                // the carry reaches 1 after about 2 s, heals 1 and keeps the remainder.
                int whole = Mathf.FloorToInt(I._regenAcc);
                I._regenAcc -= whole;
                h.Heal(whole, false);
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
            [HarmonyPrefix]
            private static void HurtColliderPre(HurtCollider __instance)
            {
                // A hit counts as a monster hit if the collider has an enemy host or sits under an
                // EnemyParent or Enemy component.
                _enemyHit = __instance.enemyHost != null || __instance.GetComponentInParent<EnemyParent>() != null || __instance.GetComponentInParent<Enemy>() != null;
            }

            [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
            [HarmonyFinalizer]
            private static void HurtColliderPost() { _enemyHit = false; }

            [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
            [HarmonyPrefix]
            private static bool HurtPre(PlayerHealth __instance, ref int damage, int enemyIndex)
            {
                // Returning true lets the game's Hurt run unchanged. Other players' health objects
                // pass through as well.
                if (I == null || !I.Enabled.Value || damage <= 0) return true;
                if (__instance != Mine()) return true;
                // Monster damage is chosen by a non-negative enemyIndex or the collider flag.
                // Example: a 100-damage monster hit at 50% gives a multiplier of 0.5.
                float mult = Mathf.Clamp01((enemyIndex >= 0 || _enemyHit ? I.MonsterDmg.Value : I.OtherDmg.Value) / 100f);
                // Returning false skips the original Hurt entirely, so the hit does nothing.
                if (mult <= 0.001f) return false;       // immune to that source
                // Any scaled hit still does at least 1. Example: 1 damage at 30% rounds to 0 and
                // is raised to 1.
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * mult));
                if (I.NeverDie.Value && _hp(__instance) - damage <= 0)
                {
                    if (_hp(__instance) <= 1) return false;     // already at 1: nothing more can happen
                    // Example: at 30 HP a 50-damage hit is cut to 29, leaving the player at 1.
                    damage = _hp(__instance) - 1;               // this hit takes you to 1
                }
                return true;
            }
        }
    }
}
