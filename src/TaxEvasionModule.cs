/*
 * Adds a percentage bonus to the run currency and run total haul each time an extraction
 * completes, on the host or in singleplayer. A Harmony prefix on RoundDirector.ExtractionCompleted
 * reads the current extraction point and its haul through private-field accessors. Before the
 * original method runs, it writes the bonus through the game's stat setters, refreshes the
 * currency display and shows a toast. Percent is the only setting and is read by the prefix,
 * Status and the settings page.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo
{
    // A bonus on every extraction you complete - on top of what the game pays you.
    // Finishing an extraction pays the haul AND adds the bonus % to your cash.
    // This only works when you're the host: a client's run wallet is overwritten
    // by the host's stat sync, so the bonus would vanish there. We only add it to
    // the real wallet on the host, where it sticks.
    public class TaxEvasionModule : YuModule
    {
        internal static TaxEvasionModule I;
        /// <summary>
        /// Bound to 10–1000.
        /// </summary>
        internal static ConfigEntry<int> Percent;

        public override string Id => "TaxEvasion";
        public override string Title => "Tax Evasion";
        public override bool HostOnly => true;
        protected override bool EnabledByDefault => false;
        public override string Description =>
            "Every extraction you complete pays an extra % on top - for solo and small teams.";
        public override string Summary => "Get more money from every extraction.";
        public override string[] Details => new[]
        {
            "Each completed extraction point pays a bonus on top of its haul: +10% up to +1000%.",
            "Example at +100%: you extract $30k, you get $60k. At +1000% (x11): you get $330k.",
            "A message shows how much the taxman didn't get.",
            "Only works when you are the host (or solo). Doesn't change the quota you need to reach.",
        };

        protected override void Setup()
        {
            I = this;
            Percent = Config.Bind(Id, "BonusPercent", 100, new ConfigDescription(
                "Extra money per extraction, in % of its haul.", new AcceptableValueRange<int>(10, 1000)));
            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        /// <summary>
        /// e.g. 100 shows "+100% (x2.0)"; returns null when the module is off.
        /// </summary>
        public override string Status => Enabled.Value ? $"Bonus: +{Percent.Value}% (x{1f + Percent.Value / 100f:0.0})" : null;

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Bonus per extraction", () => Percent.Value, v => Percent.Value = Mathf.RoundToInt(v), 10f, 1000f, 10f,
                v => "+" + Mathf.RoundToInt(v) + "%  (x" + (1f + v / 100f).ToString("0.0") + ")");
            // Button index i maps to the preset at the same index.
            s.Buttons(new[] { "+20%", "+50%", "+100%", "+200%", "+500%", "+1000%" },
                i => Percent.Value = new[] { 20, 50, 100, 200, 500, 1000 }[i], 70f);
            // Recomputed on each draw, e.g. at 250% it shows $105k for the $30k example.
            s.Note(() => "$30k extracted -> you get <color=#7CFC00>$" + Mathf.RoundToInt(30f * (1f + Percent.Value / 100f)) + "k</color>", 15);
            // Returns null on the host, so the warning only appears for clients.
            s.Note(() => SemiFunc.IsMasterClientOrSingleplayer() ? null : "<color=#ff9a1f>You are not the host - only the host's bonus counts.</color>", 14);
        }

        /// <summary>
        /// Accessors to private fields resolved by name once, when the class initialises.
        /// </summary>
        static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint> _current =
            AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");
        static readonly AccessTools.FieldRef<ExtractionPoint, int> _haul = AccessTools.FieldRefAccess<ExtractionPoint, int>("extractionHaul");

        [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionCompleted))]
        internal static class Patches
        {
            [HarmonyPrefix]
            static void Prefix(RoundDirector __instance)
            {
                if (I == null || !I.Enabled.Value) return;
                try
                {
                    // Clients and shop levels are skipped; the game syncs the host's stats to
                    // clients.
                    if (!SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsShop()) return;
                    var ep = _current(__instance);
                    if (ep == null) return;
                    int haul = _haul(ep);
                    if (haul <= 0) return;
                    // Rounds up, e.g. a haul of 7 at 15% gives 1.05 and pays 2.
                    int bonus = Mathf.CeilToInt(haul * Percent.Value / 100f);
                    SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + bonus);
                    // Total haul is raised along with cash, so the run's totals include the bonus.
                    SemiFunc.StatSetRunTotalHaul(SemiFunc.StatGetRunTotalHaul() + bonus);
                    // A failed display refresh is ignored; the stats are already written.
                    try { CurrencyUI.instance.FetchCurrency(); } catch { }
                    Plugin.Log.LogInfo($"Tax Evasion: +${bonus}k bonus on a ${haul}k extraction.");
                    YuMenu.Toast($"<color=#7CFC00>Tax Evasion: +${bonus}k</color> the taxman will never know", 4f);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Tax Evasion: " + e.Message); }
            }
        }
    }
}
