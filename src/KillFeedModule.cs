/*
 * Builds a shooter-style event feed from game RPCs. Harmony prefix/postfix pairs around player
 * death, revive and enemy death, plus a postfix on the grab RPC, turn state changes into rich-text
 * lines and pass them to Add. Add appends to a shared static Entries list capped at six lines. On
 * each call, Tick lazily creates one TextMeshPro label on the HUD canvas, drops expired lines and
 * redraws the rest with a fade. Setup must run first, because it sets the static instance, binds
 * the config entries the patches read and applies the patches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorraRo;

/// <summary>
/// Top-right kill feed like in shooters: "Huntsman killed Petya", "Petya died", "Huntsman destroyed".
/// </summary>
public class KillFeedModule : YuModule
{
    /// <summary>
    /// Set in Setup. Add, Tick and OnGrab return early while it is null or the module is disabled.
    /// </summary>
    internal static KillFeedModule? I;

    public override string Id => "KillFeed";
    public override string Title => "Kill Feed";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;

    public override string Description =>
        "Top-right feed like in shooters: which monster killed which player, and which monsters died.";

    public override string Summary => "Kill feed like in shooters.";

    public override string[] Details =>
    [
        "Top-right lines like \"Huntsman killed Petya\".",
        "Also: \"X was revived\" and \"X picked up Vase ($5 200)\" for expensive valuables (both can be turned off).",
        "Also shows players who died to other things, and monsters that get destroyed.",
        "Lines fade out after \"Stays on screen\" seconds."
    ];

    internal static ConfigEntry<bool> ShowMonsterDeaths = null!;
    internal static ConfigEntry<bool> ShowRevives = null!;
    internal static ConfigEntry<bool> ShowBigPickups = null!;
    internal static ConfigEntry<int> PickupMin = null!;
    internal static ConfigEntry<float> Duration = null!;
    internal static ConfigEntry<float> TextSize = null!;

    protected override void Setup()
    {
        I = this;
        ShowMonsterDeaths = Config.Bind(Id, "ShowMonsterDeaths", true, "Also show when a monster dies.");
        ShowRevives = Config.Bind(Id, "ShowRevives", true, "Show when someone gets revived.");
        ShowBigPickups = Config.Bind(Id, "ShowBigPickups", true, "Show when someone picks up an expensive valuable.");
        // AcceptableValueRange makes BepInEx clamp stored values, so PickupMin always stays within
        // 500–50000.
        PickupMin = Config.Bind(Id, "PickupMinValue", 5000, new ConfigDescription(
            "Only valuables worth at least this much are announced.", new AcceptableValueRange<int>(500, 50000)));
        Duration = Config.Bind(Id, "Duration", 8f, new ConfigDescription(
            "Seconds each line stays.", new AcceptableValueRange<float>(3f, 30f)));
        TextSize = Config.Bind(Id, "TextSize", 22f, new ConfigDescription(
            "Text size.", new AcceptableValueRange<float>(14f, 36f)));
        // Patches are applied here once, so they run even while the module is off. Lines are still
        // suppressed then, because Add and OnGrab check Enabled themselves.
        Plugin.Harmony.PatchAll(typeof(Patches));
    }

    protected override void OnToggled(bool on)
    {
        if (!on)
        {
            // Clearing stops stale lines from reappearing when the module is switched back on. The
            // label is hidden here because Tick stops updating it while the module is disabled.
            Entries.Clear();
            if (_label != null) _label.gameObject.SetActive(false);
        }
    }

    public override void BuildSettings(YuSettings s)
    {
        s.Toggle("Show monster deaths", ShowMonsterDeaths);
        s.Toggle("Show revives (\"X was revived\")", ShowRevives);
        s.Toggle("Show big pickups (\"X picked up a $5k valuable\")", ShowBigPickups);
        // The slider works in floats, so the value is rounded to an int for the config entry. With
        // comma group separators, the label turns 5000 into "$5 000".
        s.Slider("Big pickup = worth at least", () => PickupMin.Value, v => PickupMin.Value = Mathf.RoundToInt(v),
            500f, 50000f, 500f, v => "$" + Mathf.RoundToInt(v).ToString("N0").Replace(",", " "));
        s.Slider("Stays on screen", () => Duration.Value, v => Duration.Value = v,
            3f, 30f, 1f, v => Mathf.RoundToInt(v) + " s");
        s.Slider("Text size", () => TextSize.Value, v => TextSize.Value = v,
            14f, 36f, 1f, v => Mathf.RoundToInt(v).ToString());
        // Goes through the normal Add path, so the sample line appears only while the module is
        // enabled.
        s.Button("Test line", () => Add(Monster("Huntsman") + "  <color=#cccccc>killed</color>  " + Player("Test player")), 160f);
    }

    // --- display ---

    private static string Esc(string s) => "<noparse>" + (s ?? "?").Replace("</noparse>", "") + "</noparse>";
    /// <summary>
    /// Names pass through Esc, which wraps them in noparse and strips any closing noparse tag from
    /// the name. Tags inside a name therefore show as text instead of styling the feed, and a null
    /// name becomes "?".
    /// </summary>
    internal static string Player(string n) => "<color=#5ab0ff>" + Esc(n) + "</color>";
    internal static string Monster(string n) => "<color=#ff5050>" + Esc(n) + "</color>";

    /// <summary>
    /// Oldest entries come first. Each time is Time.unscaledTime at Add, so pausing or time scaling
    /// does not change how long a line lasts.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    private struct Entry { public string text; public float time; }
    /// <summary>
    /// Add trims from the front past this count, so a seventh line pushes out the oldest one.
    /// </summary>
    private const int MaxEntries = 6;

    internal static void Add(string line)
    {
        if (I == null || !I.Enabled.Value) return;
        Entries.Add(new Entry { text = line, time = Time.unscaledTime });
        while (Entries.Count > MaxEntries) Entries.RemoveAt(0);
    }

    /// <summary>
    /// Compared with Unity's null check, so if the canvas and its children are destroyed, the next
    /// Tick builds a new label.
    /// </summary>
    private static TextMeshProUGUI? _label;

    internal static void Tick()
    {
        if (I == null || !I.Enabled.Value) return;
        var canvas = HUDCanvas.instance;
        // With no HUD canvas nothing is drawn, but entries are kept until a later Tick expires
        // them.
        if (canvas == null) return;

        if (_label == null)
        {
            var go = new GameObject("LorraRo.KillFeed", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            _label = go.AddComponent<TextMeshProUGUI>();
            // Borrows the first non-null font from any existing TextMeshPro text under the canvas,
            // inactive ones included, so the feed matches the HUD. If none is found, TextMeshPro's
            // default font stays.
            var existing = canvas.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.font).FirstOrDefault(f => f != null);
            if (existing != null) _label.font = existing;
            _label.richText = true;
            _label.enableWordWrapping = false;
            _label.alignment = TextAlignmentOptions.TopRight;
            // Keeps the label from intercepting UI pointer events.
            _label.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            // Anchor and pivot both sit at the top-right corner, so the 600×400 box hangs 16 units
            // left of and 70 units below the canvas corner.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-16f, -70f);   // below the money counter
            rt.sizeDelta = new Vector2(600f, 400f);
        }

        float dur = Duration.Value;
        // A line expires once it is older than Duration, measured against the same unscaled clock
        // used in Add.
        Entries.RemoveAll(e => Time.unscaledTime - e.time > dur);
        var sb = new StringBuilder();
        foreach (var e in Entries)
        {
            // fade out during the last 1.5s
            int alpha = Mathf.RoundToInt(Mathf.Clamp01((dur - (Time.unscaledTime - e.time)) / 1.5f) * 255f);
            sb.Append("<alpha=#").Append(alpha.ToString("X2")).Append(">").Append(e.text).Append("\n");
        }
        // Removes the trailing newline so the box has no blank last row.
        var text = sb.ToString().TrimEnd('\n');
        _label.fontSize = TextSize.Value;
        _label.gameObject.SetActive(text.Length > 0);
        // Assigning only on change avoids TextMeshPro re-layout on frames where nothing differs.
        // During fades the alpha tags change, so the text is reassigned then.
        if (_label.text != text) _label.text = text;
    }

    // --- valuable pickups ---

    private static readonly AccessTools.FieldRef<ValuableObject, float> _valCur =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    /// <summary>
    /// Keyed by GetInstanceID, so one valuable is announced at most once per 60 seconds, whoever
    /// grabs it.
    /// </summary>
    private static readonly Dictionary<int, float> _announced = new();   // instanceId -> time

    /// <summary>
    /// Reads the valuable's current dollar value through the field accessor and skips anything
    /// below PickupMin. It then resolves the grabbing player from the PhotonView ID. For example,
    /// "Valuable_Vase(Clone)" worth 5200 becomes "Vase ($5 200)". Any exception stops the line
    /// silently.
    /// </summary>
    private static void OnGrab(PhysGrabObject obj, int grabberViewId)
    {
        if (I == null || !I.Enabled.Value || !ShowBigPickups.Value || obj == null) return;
        try
        {
            var val = obj.GetComponent<ValuableObject>();
            if (val == null) return;
            float value = _valCur(val);
            if (value < PickupMin.Value) return;

            int id = obj.GetInstanceID();
            if (_announced.TryGetValue(id, out float at) && Time.unscaledTime - at < 60f) return;   // don't spam for the same object
            _announced[id] = Time.unscaledTime;

            // If the view, grabber or avatar cannot be resolved, the line says "Someone" instead
            // of a player name.
            var pv = PhotonView.Find(grabberViewId);
            var grabber = pv != null ? pv.GetComponent<PhysGrabber>() : null;
            var avatar = grabber != null ? grabber.playerAvatar : null;
            string item = obj.name.Replace("(Clone)", "");
            item = Regex.Replace(item, @"^Valuable[ _-]*", "").Trim();
            Add((avatar != null ? Player(G.Name(avatar)) : "Someone") +
                "  <color=#cccccc>picked up</color>  <color=#ffd23f>" + Esc(item) + " ($" + Mathf.RoundToInt(value).ToString("N0").Replace(",", " ") + ")</color>");
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Each prefix stores a value in Harmony's __state before the RPC body runs, and the matching
    /// postfix compares it with the value after. A line is added only when that value actually
    /// changed across the call.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
        [HarmonyPrefix]
        private static void BeforePlayerDeath(PlayerAvatar __instance, out bool __state)
            => __state = G.DeadSet(__instance);

        [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
        [HarmonyPostfix]
        private static void AfterPlayerDeath(PlayerAvatar __instance, int enemyIndex, bool __state)
        {
            // Continues only if G.DeadSet was false before the RPC and is true after it.
            if (__state || !G.DeadSet(__instance)) return;   // wasn't a new death
            try
            {
                string who = Player(G.Name(__instance));
                // A negative enemyIndex, or an enemy with no parent, produces the plain "died"
                // line instead of naming a killer.
                Enemy? e = enemyIndex >= 0 ? SemiFunc.EnemyGetFromIndex(enemyIndex) : null;
                var parent = e != null ? G.Parent(e) : null;
                if (parent != null)
                    Add(Monster(MonsterTagsModule.NameOf(parent)) + "  <color=#cccccc>killed</color>  " + who);
                else
                    Add(who + "  <color=#cccccc>died</color>");
            }
            catch (System.Exception ex) { Plugin.Log.LogDebug("KillFeed: " + ex.Message); }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
        [HarmonyPrefix]
        private static void BeforeRevive(PlayerAvatar __instance, out bool __state)
            => __state = G.Dead(__instance);

        [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
        [HarmonyPostfix]
        private static void AfterRevive(PlayerAvatar __instance, bool __state)
        {
            // Reports only when G.Dead was true before the RPC and false after, and revives are
            // enabled.
            if (!__state || G.Dead(__instance) || !ShowRevives.Value) return;
            try { Add(Player(G.Name(__instance)) + "  <color=#5dff7a>was revived</color>"); }
            catch { /* ignore */ }
        }

        [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
        [HarmonyPostfix]
        private static void AfterGrabAdd(PhysGrabObject __instance, int photonViewID)
            => OnGrab(__instance, photonViewID);

        [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
        [HarmonyPrefix]
        private static void BeforeEnemyDeath(EnemyHealth __instance, out bool __state)
            => __state = G.DeadImpulse(__instance);

        [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
        [HarmonyPostfix]
        private static void AfterEnemyDeath(EnemyHealth __instance, bool __state)
        {
            // Requires G.DeadImpulse to go from false to true across the RPC, with monster deaths
            // enabled.
            if (__state || !G.DeadImpulse(__instance) || !ShowMonsterDeaths.Value) return;
            try
            {
                var e = G.Enemy(__instance);
                var parent = e != null ? G.Parent(e) : null;
                // An enemy with no parent adds no line at all.
                if (parent != null)
                    Add(Monster(MonsterTagsModule.NameOf(parent)) + "  <color=#cccccc>was destroyed</color>");
            }
            catch (System.Exception ex) { Plugin.Log.LogDebug("KillFeed: " + ex.Message); }
        }
    }
}
