/*
 * For each held ItemGun, draws a LineRenderer beam from the muzzle to the first raycast hit, plus
 * an optional ring sized by the gun's spread. Tick rescans the scene for guns at most once a
 * second into a shared list and prunes entries for destroyed guns. Every call then updates each
 * gun's visuals. A root object holding beam and ring lines is created the first time a gun is
 * shown and toggled when its held state changes. Lasers owns those roots, and Clear destroys them
 * when the module is turned off. All lines share one lazily created material.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorraRo;

/// <summary>
/// Thin see-through lasers and a spread ring on held guns, using aim raycasts from the muzzle.
/// </summary>
public class LaserSightModule : YuModule
{
    internal static LaserSightModule? I;

    public override string Id => "LaserSight";
    public override string Title => "Laser Sight";
    public override bool HostOnly => false;
    public override YuCategory Category => YuCategory.Medium;
    protected override bool EnabledByDefault => false;

    public override string Description =>
        "A see-through laser on guns that shows where the shot goes, with a ring for the bullet spread.";

    public override string Summary => "See where your gun will shoot.";

    public override string[] Details =>
    [
        "Every held gun gets a thin, see-through laser from the barrel to where the bullet will land.",
        "The ring at the end shows the spread: bullets land somewhere inside it. Shotguns get a big ring, precise guns a tiny one.",
        "Works on your gun and on guns your teammates hold (you see them, they don't need the mod)."
    ];

    internal static ConfigEntry<float> Opacity = null!;
    internal static ConfigEntry<bool> OthersGuns = null!;
    internal static ConfigEntry<bool> ShowRing = null!;
    /// <summary>
    /// Parsed on every Tick by LaserColor. A string that does not parse as a colour falls back to
    /// red.
    /// </summary>
    internal static ConfigEntry<string> ColorHex = null!;

    protected override void Setup()
    {
        I = this;
        Opacity = Config.Bind(Id, "Opacity", 0.35f, new ConfigDescription("How visible the laser is (low = very see-through).",
            new AcceptableValueRange<float>(0.05f, 1f)));
        OthersGuns = Config.Bind(Id, "TeammatesGuns", true, "Also show lasers on guns your teammates are holding.");
        ShowRing = Config.Bind(Id, "SpreadRing", true, "Show the spread ring at the end of the laser.");
        ColorHex = Config.Bind(Id, "Color", "FF2A2A", "Laser color (hex RRGGBB).");
    }

    protected override void OnToggled(bool on)
    {
        if (!on) Clear();
    }

    public override void BuildSettings(YuSettings s)
    {
        s.Slider("Visibility", () => Opacity.Value, v => Opacity.Value = v,
            0.05f, 1f, 0.05f, v => Mathf.RoundToInt(v * 100f) + "%");
        s.Toggle("Spread ring at the end", ShowRing);
        s.Toggle("Lasers on teammates' guns too", OthersGuns);
        // Each button index picks the hex string at the same position in the preset array.
        s.Buttons(new[] { "Red", "Green", "Blue", "Purple", "White" },
            i => ColorHex.Value = new[] { "FF2A2A", "39FF5A", "3AA0FF", "C04BFF", "FFFFFF" }[i], 72f);
    }

    private static Color LaserColor()
    {
        Color c;
        if (!ColorUtility.TryParseHtmlString("#" + ColorHex.Value, out c)) c = Color.red;
        // Alpha comes from Opacity, so the default 0.35 draws the beam at 35% opacity.
        c.a = Opacity.Value;
        return c;
    }

    // --- visuals, one per gun ---

    private static readonly Dictionary<ItemGun, Laser> Lasers = new();

    /// <summary>
    /// Beam and ring are children of one root, and the code reaches that root through the beam's
    /// parent. Beam must therefore be set on every stored entry.
    /// </summary>
    private class Laser
    {
        public LineRenderer? beam;
        public LineRenderer? ring;
        public GameObject? dot;
    }

    private static Material? _mat;

    /// <summary>
    /// The result is cached after the first success. Shader names are tried in order, then the
    /// material of any LineRenderer in the scene is copied. If both fail the result is null, and
    /// MakeLine then leaves the renderer's own material.
    /// </summary>
    private static Material Mat()
    {
        if (_mat != null) return _mat;
        // pick the first of these shaders that exists
        string[] shaders =
            { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Unlit/Transparent", "UI/Default" };
        foreach (var sn in shaders)
        {
            var sh = Shader.Find(sn);
            if (sh != null) { _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave }; Plugin.Log.LogInfo("Laser Sight shader: " + sn); break; }
        }
        if (_mat == null)
        {
            // last resort: copy the material of any existing line renderer
            var anyLine = Object.FindAnyObjectByType<LineRenderer>();
            if (anyLine != null && anyLine.sharedMaterial != null)
                _mat = new Material(anyLine.sharedMaterial) { hideFlags = HideFlags.HideAndDontSave };
        }
        return _mat!;
    }

    private static LineRenderer MakeLine(string name, Transform parent, int points, bool loop)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = points;
        lr.loop = loop;
        // World-space points let Tick write muzzle and hit positions directly, with no conversion
        // into the root's local space.
        lr.useWorldSpace = true;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        // Cap vertices round the ends of the thin lines.
        lr.numCapVertices = 2;
        var m = Mat();
        if (m != null) lr.sharedMaterial = m;
        return lr;
    }

    /// <summary>
    /// Destroys each root through the beam's parent, then empties the map so later Ticks rebuild
    /// lazily.
    /// </summary>
    private static void Clear()
    {
        foreach (var l in Lasers.Values)
            if (l.beam != null) Object.Destroy(l.beam.transform.parent.gameObject);
        Lasers.Clear();
    }

    /// <summary>
    /// The unscaled time at which the next scene-wide gun search may run.
    /// </summary>
    private static float _scanAt;
    private static readonly List<ItemGun> Guns = new();
    private const int RingPoints = 32;

    internal static void Tick()
    {
        if (I == null || !I.Enabled.Value) return;

        // The scan runs about once a second, so a newly spawned gun gets its laser at the next
        // scan.
        if (Time.unscaledTime >= _scanAt)
        {
            _scanAt = Time.unscaledTime + 1f;
            Guns.Clear();
            Guns.AddRange(Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None));
            var gone = new List<ItemGun>();
            // Destroyed guns compare equal to null under Unity's operator. They are collected
            // first and removed after the loop, because changing the dictionary while iterating
            // its keys would throw.
            foreach (var k in Lasers.Keys)
                if (k == null) gone.Add(k);
            foreach (var k in gone)
            {
                if (Lasers[k].beam != null) Object.Destroy(Lasers[k].beam.transform.parent.gameObject);
                Lasers.Remove(k);
            }
        }

        var color = LaserColor();
        var me = PhysGrabber.instance;
        foreach (var gun in Guns)
        {
            if (gun == null || gun.gunMuzzle == null) continue;
            var grab = gun.GetComponent<PhysGrabObject>();
            bool held = grab != null && grab.grabbed;
            // A gun counts as "mine" only if the local PhysGrabber is among its grabbers. Other
            // held guns show only when OthersGuns is on.
            bool mine = held && me != null && grab!.playerGrabbing.Contains(me);
            bool show = held && (mine || OthersGuns.Value);

            if (!Lasers.TryGetValue(gun, out var l))
            {
                // Guns that are not shown get no objects until they are first held.
                if (!show) continue;
                var root = new GameObject("LorraRo.Laser");
                l = new Laser { beam = MakeLine("Beam", root.transform, 2, false), ring = MakeLine("Ring", root.transform, RingPoints, true) };
                Lasers[gun] = l;
            }

            var rootGo = l.beam!.transform.parent.gameObject;
            // Calls SetActive only when the visible state actually changes.
            if (rootGo.activeSelf != show) rootGo.SetActive(show);
            if (!show) continue;

            Vector3 origin = gun.gunMuzzle.position;
            Vector3 dir = gun.gunMuzzle.forward;
            float range = gun.gunRange;
            Vector3 hitPoint = origin + dir * range;
            Vector3 hitNormal = -dir;
            // The two layer masks are summed, so the ray stops at vision-obstructing layers or
            // enemies and ignores triggers. On a miss, the end point is range along the muzzle's
            // forward, with a normal facing back at the gun.
            int mask = SemiFunc.LayerMaskGetVisionObstruct() + LayerMask.GetMask("Enemy");
            if (Physics.Raycast(origin, dir, out var hit, range, mask, QueryTriggerInteraction.Ignore))
            {
                hitPoint = hit.point;
                hitNormal = hit.normal;
            }

            float dist = Vector3.Distance(origin, hitPoint);

            // the beam
            l.beam!.SetPosition(0, origin);
            l.beam.SetPosition(1, hitPoint);
            l.beam.startWidth = 0.006f;
            l.beam.endWidth = 0.012f;
            l.beam.startColor = new Color(color.r, color.g, color.b, color.a * 0.8f);
            l.beam.endColor = color;

            // the bullet spread: the ring where shots can land
            float spread = gun.gunRandomSpread * 0.5f;                  // cone half-angle in degrees
            bool showRing = ShowRing.Value;
            l.ring!.enabled = showRing;
            if (showRing)
            {
                // The radius is dist·tan(half-angle), with a 3 cm floor. For example,
                // gunRandomSpread 10 at 5 m gives 5·tan 5° ≈ 0.44 m.
                float radius = Mathf.Max(0.03f, dist * Mathf.Tan(spread * Mathf.Deg2Rad));
                // The hit normal is used only when it faces the gun by more than 0.2. At grazing
                // angles the ring faces the gun instead, so it does not collapse into a line.
                Vector3 n = Vector3.Dot(hitNormal, -dir) > 0.2f ? hitNormal : -dir;   // ring lies on the surface
                Vector3 tangent = Vector3.Cross(n, Vector3.up);
                // When n is almost vertical, its cross product with up is near zero, so right is
                // used to build the ring's axes.
                if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.Cross(n, Vector3.right);
                tangent.Normalize();
                Vector3 bitangent = Vector3.Cross(n, tangent);
                // The ring is lifted 1 cm along n so it does not sink into the surface it lies on.
                Vector3 center = hitPoint + n * 0.01f;
                for (int i = 0; i < RingPoints; i++)
                {
                    float a = i / (float)RingPoints * Mathf.PI * 2f;
                    l.ring.SetPosition(i, center + (tangent * Mathf.Cos(a) + bitangent * Mathf.Sin(a)) * radius);
                }
                // Line width is 6% of the radius, kept between 6 mm and 3 cm. A 0.44 m ring gets
                // about 0.026.
                float w = Mathf.Clamp(radius * 0.06f, 0.006f, 0.03f);
                l.ring.startWidth = l.ring.endWidth = w;
                l.ring.startColor = l.ring.endColor = color;
            }
        }
    }
}
