/*
 * Gives the rest of the mod plain static reads of non-public game fields, each backed by a Harmony
 * field reference built once by field name and cached in a static readonly field. The
 * public-facing methods only forward to those references, so callers never touch reflection
 * themselves. The string names must match the game's field names exactly. Most accessors return a
 * copy of the value; HealthCurrent is the exception and hands back a writable reference.
 */
using HarmonyLib;

namespace LorraRo;

// Reads of non-public game fields.
internal static class G
{
    internal static float AimSensitivity(GameplayManager g) => _aimSens(g);

    internal static bool AimInvert(GameplayManager g) => _aimInvert(g);

    internal static bool Spawned(EnemyParent p) => _spawned(p);

    /// <summary>
    /// Two Enemy overloads exist, one reaching the enemy from its EnemyParent and one from its
    /// EnemyHealth.
    /// </summary>
    internal static Enemy Enemy(EnemyParent p) => _enemy(p);

    /// <summary>
    /// Checks HasHealth first and returns null without reading the Health field when it is false,
    /// so callers must handle null.
    /// </summary>
    internal static EnemyHealth Health(Enemy e) => _hasHealth(e) ? _health(e) : null;

    internal static EnemyParent Parent(Enemy e) => _parent(e);

    /// <summary>
    /// Returns by ref, so a caller can change the enemy's current health in place; for example,
    /// G.HealthCurrent(h) -= 10 takes 100 down to 90 on the game object itself.
    /// </summary>
    internal static ref int HealthCurrent(EnemyHealth h) => ref _hpCur(h);

    internal static Enemy Enemy(EnemyHealth h) => _hEnemy(h);

    internal static bool DeadImpulse(EnemyHealth h) => _deadImpulse(h);

    internal static float Resistance(EnemyHealth h) => _resist(h);

    internal static string Name(PlayerAvatar p) => _name(p);

    internal static PlayerDeathHead Head(PlayerAvatar p) => _head(p);

    /// <summary>
    /// Dead is read from isDisabled; DeadSet reads the separate deadSet flag, and the two are not
    /// interchangeable.
    /// </summary>
    internal static bool Dead(PlayerAvatar p) => _disabled(p);

    internal static bool Local(PlayerAvatar p) => _local(p);

    internal static bool DeadSet(PlayerAvatar p) => _deadSet(p);

    internal static ExtractionPoint.State State(ExtractionPoint e) => _exState(e);

    /// <summary>
    /// These references are declared after the methods that use them, which is fine because all
    /// static initializers run before any static member of the class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyParent, bool> _spawned =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> _enemy =
        AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");

    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> _health =
        AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");

    private static readonly AccessTools.FieldRef<Enemy, bool> _hasHealth =
        AccessTools.FieldRefAccess<Enemy, bool>("HasHealth");

    private static readonly AccessTools.FieldRef<Enemy, EnemyParent> _parent =
        AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");

    private static readonly AccessTools.FieldRef<EnemyHealth, int> _hpCur =
        AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");

    private static readonly AccessTools.FieldRef<EnemyHealth, Enemy> _hEnemy =
        AccessTools.FieldRefAccess<EnemyHealth, Enemy>("enemy");

    private static readonly AccessTools.FieldRef<EnemyHealth, bool> _deadImpulse =
        AccessTools.FieldRefAccess<EnemyHealth, bool>("deadImpulse");

    private static readonly AccessTools.FieldRef<EnemyHealth, float> _resist =
        AccessTools.FieldRefAccess<EnemyHealth, float>("damageResistance");

    private static readonly AccessTools.FieldRef<PlayerAvatar, string> _name =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");

    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> _head =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> _disabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> _local =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> _deadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

    private static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> _exState =
        AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");

    private static readonly AccessTools.FieldRef<GameplayManager, float> _aimSens =
        AccessTools.FieldRefAccess<GameplayManager, float>("aimSensitivity");

    private static readonly AccessTools.FieldRef<GameplayManager, bool> _aimInvert =
        AccessTools.FieldRefAccess<GameplayManager, bool>("aimInvertVertical");
}
