using UnityEngine;

namespace LorraRo;

// Stamina that never runs out, for the local player only.
public class InfiniteStaminaModule : YuModule
{
    internal static InfiniteStaminaModule I;

    public override string Id => "InfiniteStamina";
    public override string Title => "Infinite Stamina";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;
    public override string Description => "Your stamina never runs out: sprint and slide as much as you want. Only affects you.";
    public override string Summary => "Your stamina never runs out.";
    public override string[] Details => new[]
    {
        "Sprint, slide and tumble-climb as much as you want.",
        "Works in any lobby.",
    };

    protected override void Setup() { I = this; }

    public override string Status
    {
        get
        {
            PlayerController pc = PlayerController.instance;
            return Enabled.Value && pc != null ? "Stamina: " + Mathf.RoundToInt(pc.EnergyCurrent) + " (no stamina drain)" : null;
        }
    }

    /// <summary>
    /// Runs after the game's own Update, so whatever it drained this frame is filled again.
    /// </summary>
    internal static void Tick()
    {
        if (I == null || !I.Enabled.Value) return;
        PlayerController pc = PlayerController.instance;
        if (pc != null && pc.EnergyCurrent < pc.EnergyStart) pc.EnergyCurrent = pc.EnergyStart;
    }
}
