/*
 * Lengthens the local player's grab reach and keeps the grab beam from overcharging. Tick must run
 * repeatedly while the module is on. Each call stores the grabber's base range values and writes
 * base times multiplier. It compares the live values against what it last wrote, so changes the
 * game makes (such as upgrades) become the new base instead of being multiplied twice. Turning the
 * module off restores the stored base values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo;

// Two grab conveniences from one module, both on the local PhysGrabber/PlayerController.
//
//   * Long Arms (grab range): PhysGrabber.grabRange and maxDistanceFromPlayer are
//     multiplied on top of their current values. Grab STRENGTH is not touched.
//   * No overcharge: PlayerController.DebugDisableOvercharge is set and the local
//     physGrabBeamOverChargeFloat is zeroed every tick.

public class GrabTweaksModule : YuModule
{
    internal static GrabTweaksModule I;
    internal ConfigEntry<float> Range;
    internal ConfigEntry<bool> NoOvercharge;

    public override string Id => "GrabTweaks";
    public override string Title => "Long Arms";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;

    public override string Description =>
        "Grab things from further away, hold them further out, and never overcharge your grab beam. Only affects you.";

    public override string Summary =>
        "Longer grab range, no beam overcharge.";

    public override string[] Details => new[]
    {
        "Grab range: how far you can reach and hold things (on top of your Range upgrades).",
        "No Overcharge: your grab beam never overheats on later levels.",
        "Grab STRENGTH is decided by the host, so heavy stuff stays heavy.",
        "Works in any lobby.",
    };

    private static PhysGrabber _owner;
    private static float _rangeBase;
    private static float _maxBase;

    protected override void Setup()
    {
        I = this;
        Range = Config.Bind(Id, "GrabRange", 1.50f,
            new ConfigDescription("Grab range multiplier.", new AcceptableValueRange<float>(1.0f, 4.00f)));
        NoOvercharge = Config.Bind(Id, "NoOvercharge", true, "Grab beam never overcharges.");
    }

    public override void BuildSettings(YuSettings s)
    {
        // The slider covers the same 1 to 4 range as the config entry, in 0.1 steps.
        s.Slider("Grab range", () => Range.Value, v => { Range.Value = v; }, 1f, 4f, 0.1f, v => v.ToString("0.0") + "x");
        s.Toggle("No Overcharge", NoOvercharge);
    }

    protected override void OnToggled(bool on)
    {
        if (on) return;
        PhysGrabber g = PhysGrabber.instance;
        // Base values are restored only on the same grabber instance the module changed, and only
        // if Tick has written a value to it.
        if (g != null && g == _owner && !float.IsNaN(_rangeSet))
        {
            g.grabRange = _rangeBase;
            g.maxDistanceFromPlayer = _maxBase;
        }
        // Resetting to NaN makes the next Tick treat the grabber's current values as fresh base
        // values.
        _rangeSet = _maxSet = float.NaN;
        PlayerController pc = PlayerController.instance;
        if (pc != null) pc.DebugDisableOvercharge = false;
    }

    internal static void Tick()
    {
        if (I == null || !I.Enabled.Value) return;
        PhysGrabber g = PhysGrabber.instance;
        PlayerController pc = PlayerController.instance;
        // The overcharge flag is synced before the grabber null check, so it follows the setting
        // even when there is no grabber.
        if (pc != null) pc.DebugDisableOvercharge = I.NoOvercharge.Value;
        if (g == null) return;

        if (I.NoOvercharge.Value)
        {
            try { _over(g) = 0f; } catch { }
        }

        bool roll = g != _owner;
        _owner = g;
        // With base 4 and multiplier 1.5, Tick writes 6; next tick the range still reads 6, so the
        // base stays 4. If an upgrade raises it to 5, 5 becomes the base and 7.5 is written.
        if (roll || float.IsNaN(_rangeSet) || !Mathf.Approximately(g.grabRange, _rangeSet))
            _rangeBase = g.grabRange;
        if (roll || float.IsNaN(_maxSet) || !Mathf.Approximately(g.maxDistanceFromPlayer, _maxSet))
            _maxBase = g.maxDistanceFromPlayer;

        g.grabRange = _rangeSet = _rangeBase * I.Range.Value;
        g.maxDistanceFromPlayer = _maxSet = _maxBase * I.Range.Value;
    }

    private static readonly AccessTools.FieldRef<PhysGrabber, float> _over =
        AccessTools.FieldRefAccess<PhysGrabber, float>("physGrabBeamOverChargeFloat");

    /// <summary>
    /// NaN means nothing has been written yet, so the first Tick takes the current values as the
    /// base.
    /// </summary>
    private static float _rangeSet = float.NaN;
    private static float _maxSet = float.NaN;
}
