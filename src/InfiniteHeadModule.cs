using HarmonyLib;

namespace LorraRo;

// A dead player's head that never runs out of energy, for the local player only.
public class InfiniteHeadModule : YuModule
{
    internal static InfiniteHeadModule I;
    private static readonly AccessTools.FieldRef<SpectateCamera, float> _energy =
        AccessTools.FieldRefAccess<SpectateCamera, float>("headEnergy");
    private static readonly AccessTools.FieldRef<SpectateCamera, bool> _enough =
        AccessTools.FieldRefAccess<SpectateCamera, bool>("headEnergyEnough");
    private static bool _holding;

    public override string Id => "InfiniteHead";
    public override string Title => "Infinite Dead Head";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;
    public override string Description => "When you die, your head's energy never runs out: move and hop around as much as you want while spectating. Only affects you.";
    public override string Summary => "Your dead head never runs out of energy.";
    public override string[] Details => new[]
    {
        "Only does something while you are dead and controlling your head.",
        "Safe version of the InfiniteDeadHead mod (that one spams errors and lags some lobbies) - you can remove that mod.",
        "Works in any lobby.",
    };

    protected override void Setup() { I = this; }

    public override string Status => Enabled.Value && _holding ? "Head energy: full" : null;

    /// <summary>
    /// Holds the energy full and the enough-energy flag on, as SelfReviveModule does, only while
    /// the local player is dead.
    /// </summary>
    internal static void Tick()
    {
        _holding = false;
        if (I == null || !I.Enabled.Value) return;
        PlayerAvatar me = PlayerAvatar.instance;
        SpectateCamera spec = SpectateCamera.instance;
        if (me == null || !G.Dead(me) || spec == null) return;
        _energy(spec) = 1f;
        _enough(spec) = true;
        _holding = true;
    }
}
