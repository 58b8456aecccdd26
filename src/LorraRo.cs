/*
 * Adds two toggleable modules: monster name tags drawn on the world-space UI canvas, and movement
 * multipliers for the local player. MonsterTagsModule.Tick rescans at most once per second of
 * unscaled time and gives each EnemyParent a MonsterTag cloned from the player-name prefab. Each
 * tag then places, fills and fades itself in its own Update. A Harmony postfix on
 * EnemyHealth.HurtRPC lowers a non-host client's copy of monster health, so the HP shown in tags
 * follows the hits that client sees. MovementModule re-applies its multipliers in a prefix to
 * PlayerController.FixedUpdate, scaling the controller's own original values so they never
 * compound, and its Tick forces a get-up from unwanted tumbles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorraRo
{
// ===================================================================
//  MONSTERTAGS
// ===================================================================
    /// <summary>Names above monsters so you can track them through walls.</summary>
    public class MonsterTagsModule : YuModule
    {
        public override string Id { get { return "MonsterTags"; } }
        public override string Title { get { return "Monster Name Tags"; } }
        public override bool HostOnly { get { return false; } }
        protected override bool EnabledByDefault { get { return false; } }
        public override string Description { get { return "Puts the monster's name above its head, visible through walls, with its health and what it's doing."; } }
        public override string Summary { get { return "See monsters through walls."; } }
        public override string[] Details { get { return new[] { "Shows the monster's name above it, even behind walls.",
            "Up to 60% of \"Name visible up to\" (12 m by default) the name is fully visible, then it fades and is gone at that distance (20 m).",
            "Past that, a faint red dot still shows where the monster is, up to \"Red dot up to\" (30 m).",
            "Optional: distance, health (exact as host, estimated as client) and what it's doing: HUNTING, STUNNED, searching." }; } }

        /// <summary>
        /// Set in Setup; the static Tick and tag code read Enabled through it and return early
        /// while it is still null.
        /// </summary>
        internal static MonsterTagsModule I;
        internal static ConfigEntry<bool> ShowDistance;
        internal static ConfigEntry<int> NameDistance;
        internal static ConfigEntry<int> DotDistance;
        internal static ConfigEntry<float> TextSize;
        internal static ConfigEntry<bool> ShowHealth;
        internal static ConfigEntry<bool> ShowState;
        /// <summary>
        /// One tag per enemy. A destroyed EnemyParent key compares equal to null, and Tick uses
        /// that to purge stale entries.
        /// </summary>
        private static readonly Dictionary<EnemyParent, MonsterTag> Tags = new Dictionary<EnemyParent, MonsterTag>();
        /// <summary>
        /// Unscaled time at which the next rescan may run, so pausing or a changed timeScale does
        /// not stall tagging.
        /// </summary>
        private static float _scanAt;

        protected override void Setup()
        {
            I = this;
            ShowDistance = Config.Bind(Id, "ShowDistance", true, "Show the distance to the monster next to its name.");
            NameDistance = Config.Bind(Id, "NameDistance", 20, new ConfigDescription(
                "Name tags fade out as the monster gets further and are gone at this distance (meters).",
                new AcceptableValueRange<int>(5, 150)));
            DotDistance = Config.Bind(Id, "DotDistance", 30, new ConfigDescription(
                "Past the name distance, a faint red dot still shows where the monster is, up to this distance (meters). Set it to the name distance to turn the dot off.",
                new AcceptableValueRange<int>(5, 200)));
            TextSize = Config.Bind(Id, "TextSize", 1f, new ConfigDescription(
                "Tag text size multiplier.", new AcceptableValueRange<float>(0.5f, 2f)));
            ShowHealth = Config.Bind(Id, "ShowHealth", true, "Show the monster's health under its name.");
            ShowState = Config.Bind(Id, "ShowState", true, "Show what the monster is doing (HUNTING, STUNNED, searching).");
            // The health patch is installed once and does not check Enabled, so clients keep
            // mirroring hits even while tags are off.
            Plugin.Harmony.PatchAll(typeof(HealthPatches));
        }

        /// <summary>
        /// Turning off destroys every tag object; turning on creates nothing here, and the next
        /// Tick scan adds the tags within about a second.
        /// </summary>
        protected override void OnToggled(bool on) { if (!on) Clear(); }
        public override string Status { get { return Enabled.Value ? "Tagged monsters: " + Tags.Count : null; } }

        public override void BuildSettings(YuSettings s)
        {
            s.Toggle("Show distance", ShowDistance);
            s.Toggle("Show health", ShowHealth);
            s.Toggle("Show what it's doing (HUNTING, STUNNED...)", ShowState);
            s.Slider("Name visible up to", () => NameDistance.Value, v => NameDistance.Value = Mathf.RoundToInt(v), 5f, 150f, 5f, v => Mathf.RoundToInt(v) + " m");
            // Shows "off" when the dot distance is not above the name distance, because Update
            // then never draws the dot.
            s.Slider("Red dot up to", () => DotDistance.Value, v => DotDistance.Value = Mathf.RoundToInt(v), 5f, 200f, 5f, v => v <= NameDistance.Value ? "off" : Mathf.RoundToInt(v) + " m");
            s.Slider("Text size", () => TextSize.Value, v => TextSize.Value = v, 0.5f, 2f, 0.1f, v => v.ToString("0.0") + "x");
            // The note returns null, and so is hidden, unless health is shown and this player is a
            // client in a room.
            s.Note(() => ShowHealth.Value && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                ? "Not host: health is tracked from hits you see, heals aren't (~)."
                : null, 14f);
        }

        /// <summary>
        /// Entries whose tag object is already gone are skipped, then the dictionary is emptied.
        /// </summary>
        internal static void Clear()
        {
            foreach (var tag in Tags.Values)
                if (tag != null) UnityEngine.Object.Destroy(tag.gameObject);
            Tags.Clear();
        }

        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value) return;
            WorldSpaceUIParent ui = WorldSpaceUIParent.instance;
            // With no UI parent or prefab, or in a menu level, all tags are dropped so none
            // outlive the level they were made in.
            if (ui == null || ui.playerNamePrefab == null || SemiFunc.MenuLevel())
            {
                if (Tags.Count > 0) Clear();
                return;
            }
            if (Time.unscaledTime < _scanAt) return;
            _scanAt = Time.unscaledTime + 1f;

            // Stale keys are collected first, because removing entries while enumerating a
            // Dictionary throws.
            var dead = new List<EnemyParent>();
            foreach (KeyValuePair<EnemyParent, MonsterTag> kv in Tags)
                if (kv.Key == null || kv.Value == null) dead.Add(kv.Key);
            foreach (EnemyParent ep in dead)
            {
                MonsterTag tag;
                // The key may be gone while its tag object still lives, so the tag is destroyed
                // before the entry is removed.
                if (Tags.TryGetValue(ep, out tag) && tag != null) UnityEngine.Object.Destroy(tag.gameObject);
                Tags.Remove(ep);
            }
            // Only enemies without a tag are handled, so each scan adds just the newcomers.
            foreach (EnemyParent ep in UnityEngine.Object.FindObjectsOfType<EnemyParent>())
            {
                if (Tags.ContainsKey(ep)) continue;
                MonsterTag tag = MonsterTag.Create(ui, ep);
                // A null result leaves the enemy untagged, and the next scan tries again.
                if (tag != null) Tags[ep] = tag;
            }
        }

        /// <summary>
        /// Uses the localized name, falling back to enemyName when the localized string is null,
        /// empty or throws.
        /// </summary>
        internal static string NameOf(EnemyParent ep)
        {
            string name = null;
            try { name = ep.enemyNameLocalized != null ? ep.enemyNameLocalized.GetLocalizedString() : null; }
            catch { }
            return string.IsNullOrEmpty(name) ? ep.enemyName : name;
        }

        // clients never receive health changes, so mirror each hit they see
        [HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
        internal static class HealthPatches
        {
            [HarmonyPostfix]
            private static void AfterHurt(EnemyHealth __instance, int _damage)
            {
                // The host already holds the real health values, so only clients adjust theirs.
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Damage is cut by resistance capped at 1 and truncated, e.g. 50 damage at 0.3
                // resistance gives 35, and resistance of 1 or more gives 0.
                int dmg = (int)(_damage * (1f - Mathf.Min(G.Resistance(__instance), 1f)));
                // The ref local lets the subtraction write straight back into the value it
                // returns, clamped at 0.
                ref int hp = ref G.HealthCurrent(__instance);
                hp = Mathf.Max(0, hp - dmg);
            }
        }
    }

    /// <summary>
    /// One tag per enemy, cloned from the player-name prefab; it follows its Target and destroys
    /// itself once the target is gone.
    /// </summary>
    public class MonsterTag : MonoBehaviour
    {
        internal EnemyParent Target;
        private TextMeshProUGUI _text;
        private string _name;
        /// <summary>
        /// _boundsAt is the next time the head height is remeasured; _alpha and _dotAlpha are the
        /// smoothed opacities eased toward each frame's target.
        /// </summary>
        private float _boundsAt, _alpha, _dotAlpha;
        /// <summary>
        /// Used until MeasureHeight finds an enabled renderer.
        /// </summary>
        private float _headOffset = 1.2f;
        private Image _dot;
        private static readonly Color TagColor = new Color(1f, 0.35f, 0.3f, 1f);
        /// <summary>
        /// Built once and shared by every tag's dot.
        /// </summary>
        private static Sprite _dotSprite;
        /// <summary>
        /// Kept between frames, so a tag fading out stays at the last point it tracked.
        /// </summary>
        private Vector3 worldPosition;

        private static Sprite DotSprite()
        {
            if (_dotSprite != null) return _dotSprite;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int x = 0; x < 32; x++)
                for (int y = 0; y < 32; y++)
                {
                    // Alpha is clamp01((1 − d/16)·3) with d the distance from the centre: solid
                    // within about 10.7 px, then fading to 0 at the 16 px edge.
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - dist) * 3f)));
                }
            tex.Apply();
            _dotSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            _dotSprite.hideFlags = HideFlags.HideAndDontSave;
            return _dotSprite;
        }

        /// <summary>
        /// Returns null, and destroys the clone, when the prefab has no TextMeshProUGUI to write
        /// into.
        /// </summary>
        internal static MonsterTag Create(WorldSpaceUIParent ui, EnemyParent ep)
        {
            GameObject go = UnityEngine.Object.Instantiate(ui.playerNamePrefab, ui.transform.position, ui.transform.rotation, ui.transform);
            go.name = "LorraRo.MonsterTag";
            WorldSpaceUIPlayerName player = go.GetComponent<WorldSpaceUIPlayerName>();
            // The player-name behaviour is removed right away rather than at frame end, so only
            // MonsterTag drives this clone.
            if (player != null) UnityEngine.Object.DestroyImmediate(player);
            TextMeshProUGUI tmp = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            MonsterTag tag = go.AddComponent<MonsterTag>();
            tag.Target = ep;
            tag._text = tmp;
            tag._name = MonsterTagsModule.NameOf(ep);
            tmp.richText = true;
            tmp.enableWordWrapping = false;
            // Starts fully transparent so Update fades the tag in.
            tmp.color = new Color(TagColor.r, TagColor.g, TagColor.b, 0f);
            return tag;
        }

        /// <summary>
        /// Line one is the name plus the optional distance at 70% size; line two, at 65%, joins HP
        /// and state with two spaces and is left out when both are empty.
        /// </summary>
        private string BuildText(float dist)
        {
            var sb = new StringBuilder(_name);
            if (MonsterTagsModule.ShowDistance.Value)
                sb.Append(" <size=70%>").Append(Mathf.RoundToInt(dist)).Append("m</size>");

            string line = "";
            Enemy enemy = G.Enemy(Target);
            EnemyHealth hp = enemy != null ? G.Health(enemy) : null;
            // The hp.health > 0 check keeps the division below from using a zero maximum.
            if (MonsterTagsModule.ShowHealth.Value && hp != null && hp.health > 0)
            {
                int cur = Mathf.Max(0, G.HealthCurrent(hp));
                int max = hp.health;
                float frac = (float)cur / max;
                // Green above 60%, yellow above 30%, otherwise red, e.g. 90/200 = 0.45 is yellow.
                string col = frac > 0.6f ? "#7CFC00" : frac > 0.3f ? "#ffd23f" : "#ff4040";
                // The "~" marks a client's estimate, since heals never reach this copy of health.
                string est = PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient ? "~" : "";
                line += string.Format("<color={0}>{1}{2}/{3} HP</color>", col, est, cur, max);
            }
            if (MonsterTagsModule.ShowState.Value)
            {
                string state = enemy != null ? StateText(enemy) : null;
                if (state != null) line += (line.Length > 0 ? "  " : "") + state;
            }
            if (line.Length > 0) sb.Append("\n<size=65%>").Append(line).Append("</size>");
            return sb.ToString();
        }

        private static string StateText(Enemy e)
        {
            // Stun is checked before the state switch, so a stunned chaser shows STUNNED, not
            // HUNTING.
            if (e.IsStunned()) return "<color=#ffd23f>STUNNED</color>";
            switch (e.CurrentState)
            {
                case EnemyState.ChaseBegin:
                case EnemyState.Chase:
                case EnemyState.ChaseSlow:
                    return "<color=#ff2020><b>HUNTING</b></color>";
                case EnemyState.Investigate:
                case EnemyState.LookUnder:
                    return "<color=#ff9a1f>searching</color>";
                case EnemyState.Sneak: return "<color=#c080ff>sneaking</color>";
                case EnemyState.Leave: return "<color=#999999>leaving</color>";
            }
            // Any other state adds nothing to the tag.
            return null;
        }

        /// <summary>
        /// Takes the highest top among enabled, non-particle renderers, e.g. top 2.5 with the
        /// centre at 1.0 gives an offset of 1.8, clamped to 0.3–6.
        /// </summary>
        private void MeasureHeight(Transform center)
        {
            float top = float.MinValue;
            foreach (Renderer r in Target.EnableObject.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r.GetType().Name == "ParticleSystemRenderer") continue;
                if (r.bounds.max.y > top) top = r.bounds.max.y;
            }
            // With no usable renderer the previous offset is kept.
            if (top > float.MinValue)
                _headOffset = Mathf.Clamp(top - center.position.y + 0.3f, 0.3f, 6f);
        }

        private void Update()
        {
            // Destroys itself once the enemy is gone; Tick removes the dictionary entry on its
            // next scan.
            if (Target == null) { Destroy(gameObject); return; }
            // The dot is made on the first Update and sits at the tag's centre.
            if (_dot == null)
            {
                var dotGo = new GameObject("Dot", typeof(RectTransform));
                dotGo.transform.SetParent(transform, false);
                _dot = dotGo.AddComponent<Image>();
                _dot.sprite = DotSprite();
                _dot.raycastTarget = false;
                ((RectTransform)dotGo.transform).sizeDelta = new Vector2(12f, 12f);
            }
            Enemy enemy = G.Enemy(Target);
            // Despawned or inactive enemies leave both target opacities at 0, so the tag fades out
            // instead of vanishing.
            bool spawned = Target.EnableObject != null && Target.EnableObject.activeInHierarchy
                && enemy != null && G.Spawned(Target);

            float vis = 0f, dotVis = 0f;
            Camera cam = Camera.main;
            if (spawned)
            {
                Transform center = enemy.CenterTransform != null ? enemy.CenterTransform : enemy.transform;
                // Height is remeasured at most once per second, since walking every renderer each
                // frame adds up.
                if (Time.unscaledTime >= _boundsAt)
                {
                    _boundsAt = Time.unscaledTime + 1f;
                    MeasureHeight(center);
                }
                // Without a main camera the distance counts as 0, so the name shows at full
                // strength.
                float dist = cam != null ? Vector3.Distance(center.position, cam.transform.position) : 0f;
                float nameDist = MonsterTagsModule.NameDistance.Value;
                float dotDist = MonsterTagsModule.DotDistance.Value;
                // Name opacity holds at 0.9 up to 60% of the name distance, then fades, e.g. name
                // distance 20 gives hold 12, and at 16 m the name is 0.45 and the dot 0.2.
                float hold = nameDist * 0.6f;
                if (dist <= nameDist)
                {
                    vis = 0.9f * (1f - Mathf.InverseLerp(hold, nameDist, dist));
                    worldPosition = center.position + Vector3.up * _headOffset;
                    _text.text = BuildText(dist);
                    _text.fontSize = Mathf.Clamp(22f - dist * 0.35f, 11f, 22f) * MonsterTagsModule.TextSize.Value;
                    if (dotDist > nameDist)
                        dotVis = 0.4f * Mathf.InverseLerp(hold, nameDist, dist); // fades in as the name starts to fade out
                }
                else if (dist <= dotDist)
                {
                    worldPosition = center.position;
                    // Beyond the name range the dot stays at 0.4 until the last quarter of the
                    // gap, e.g. names 20 and dots 30 start fading at 27.5 m and reach 0.2 at 28.75
                    // m.
                    dotVis = 0.4f * (1f - Mathf.InverseLerp(dotDist - (dotDist - nameDist) * 0.25f, dotDist, dist));
                }
            }
            // Eases by deltaTime·10 each frame, about a sixth of the gap at 60 fps, so visibility
            // changes blend over a few frames.
            _alpha = Mathf.Lerp(_alpha, vis, Time.deltaTime * 10f);
            _dotAlpha = Mathf.Lerp(_dotAlpha, dotVis, Time.deltaTime * 10f);
            _text.color = new Color(TagColor.r, TagColor.g, TagColor.b, _alpha);
            _dot.color = new Color(1f, 0.15f, 0.15f, _dotAlpha);
            _dot.rectTransform.anchoredPosition = Vector2.zero; // hug the text, only fades
            ((RectTransform)transform).anchoredPosition = FreeCamModule.Overriding
                ? FreeCamModule.WorldToCanvas(worldPosition) : SemiFunc.UIWorldToCanvasPosition(worldPosition);
        }
    }
// ===================================================================
//  MOVEMENTTWEAKS
// ===================================================================
    /// <summary>Speed, jump and gravity multipliers for yourself. A mod can't change a game rule for other hosts,
    /// so this stays local and works in any lobby.</summary>
    public class MovementModule : YuModule
    {
        public override string Id { get { return "Movement"; } }
        public override string Title { get { return "Movement Tweaks"; } }
        public override bool HostOnly { get { return false; } }
        protected override bool EnabledByDefault { get { return false; } }
        public override string Description { get { return "Walk/sprint/crouch speed, jump height, gravity and no-tumble for yourself. Only affects you."; } }
        public override string Summary { get { return "Faster running, higher jumps, low gravity, no tumbling."; } }
        public override string[] Details { get { return new[] { "Speeds and jump are multipliers on top of your upgrades (1.0x = normal).",
            "Low gravity = floaty jumps and slow falls.",
            "No Tumble: you get back up right away when something knocks you over (your own tumble key still works).",
            "Your movement runs on your own game, so this works in any lobby, not only yours.",
            "Game slow-down effects (like some monsters) still win while they last." }; } }

        /// <summary>
        /// Set in Setup; the FixedUpdate prefix and Tick read the config through it.
        /// </summary>
        internal static MovementModule I;
        internal ConfigEntry<float> Walk, Sprint, Crouch, Jump, Gravity;
        internal ConfigEntry<bool> NoTumble;

        /// <summary>
        /// Field refs to the controller's private originals; scaling always starts from these, so
        /// the multipliers never stack frame after frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, float> _oMove = AccessTools.FieldRefAccess<PlayerController, float>("playerOriginalMoveSpeed");
        private static readonly AccessTools.FieldRef<PlayerController, float> _oSprint = AccessTools.FieldRefAccess<PlayerController, float>("playerOriginalSprintSpeed");
        private static readonly AccessTools.FieldRef<PlayerController, float> _oCrouch = AccessTools.FieldRefAccess<PlayerController, float>("playerOriginalCrouchSpeed");
        private static readonly AccessTools.FieldRef<PlayerController, float> _oGrav = AccessTools.FieldRefAccess<PlayerController, float>("playerOriginalCustomGravity");
        /// <summary>
        /// Game override timers; while either one is above 0 the module leaves speeds and gravity
        /// to the game.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, float> _tSpeed = AccessTools.FieldRefAccess<PlayerController, float>("overrideSpeedTimer");
        private static readonly AccessTools.FieldRef<PlayerController, float> _tTime = AccessTools.FieldRefAccess<PlayerController, float>("overrideTimeScaleTimer");
        private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> _tumble = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
        private static readonly AccessTools.FieldRef<PlayerTumble, bool> _isTumbling = AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");
        private static readonly AccessTools.FieldRef<PlayerTumble, bool> _byInput = AccessTools.FieldRefAccess<PlayerTumble, bool>("isPlayerInputTriggered");
        private static readonly AccessTools.FieldRef<PlayerTumble, bool> _override = AccessTools.FieldRefAccess<PlayerTumble, bool>("tumbleOverride");
        /// <summary>
        /// JumpForce has no original field here, so the module keeps its own base and the last
        /// value it wrote; NaN means nothing has been written yet.
        /// </summary>
        private static PlayerController _jumpOwner;
        private static float _jumpBase = 0f, _jumpLastSet = float.NaN, _lastUnTumble = 0f, _tumbleSince = -1f;
        // True while the speeds and gravity hold values this module scaled.
        private static bool _scaled;

        protected override void Setup()
        {
            I = this;
            Walk = Config.Bind(Id, "WalkSpeed", 1f, new ConfigDescription("Walk speed multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
            Sprint = Config.Bind(Id, "SprintSpeed", 1.3f, new ConfigDescription("Sprint speed multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
            Crouch = Config.Bind(Id, "CrouchSpeed", 1f, new ConfigDescription("Crouch speed multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
            Jump = Config.Bind(Id, "Jump", 1f, new ConfigDescription("Jump force multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
            Gravity = Config.Bind(Id, "Gravity", 1f, new ConfigDescription("Gravity multiplier (low = floaty).", new AcceptableValueRange<float>(0.1f, 2f)));
            NoTumble = Config.Bind(Id, "NoTumble", false, "Get back up instantly when knocked over.");
            Plugin.Harmony.PatchAll(typeof(Patches));
        }

        public override void BuildSettings(YuSettings s)
        {
            Func<float, string> mult = v => v.ToString("0.0#") + "x";
            s.Slider("Walk speed", () => Walk.Value, v => Walk.Value = v, 0.5f, 3f, 0.05f, mult);
            s.Slider("Sprint speed", () => Sprint.Value, v => Sprint.Value = v, 0.5f, 3f, 0.05f, mult);
            s.Slider("Crouch speed", () => Crouch.Value, v => Crouch.Value = v, 0.5f, 3f, 0.05f, mult);
            s.Slider("Jump", () => Jump.Value, v => Jump.Value = v, 0.5f, 3f, 0.05f, mult);
            s.Slider("Gravity", () => Gravity.Value, v => Gravity.Value = v, 0.1f, 2f, 0.05f, mult);
            s.Toggle("No Tumble (get up instantly)", NoTumble);
            // Reset puts all five multipliers at 1 but leaves NoTumble as it is; Apply then
            // restores the originals once.
            s.Button("Reset to normal", () => { Walk.Value = Sprint.Value = Crouch.Value = Jump.Value = Gravity.Value = 1f; }, 160f);
        }

        /// <summary>
        /// Turning off puts the player's values back at once instead of waiting for a FixedUpdate.
        /// </summary>
        protected override void OnToggled(bool on) { if (!on) Restore(PlayerController.instance); }

        // put the player's own values back when the tweak goes off
        private static void Restore(PlayerController pc)
        {
            if (pc == null) return;
            try
            {
                // Speeds are put back only when no game override runs and the originals look set,
                // so a running slow-down is not cut short.
                if (_tSpeed(pc) <= 0f && _tTime(pc) <= 0f && OriginalsValid(pc))
                {
                    pc.MoveSpeed = _oMove(pc);
                    pc.SprintSpeed = _oSprint(pc);
                    pc.CrouchSpeed = _oCrouch(pc);
                    pc.CustomGravity = _oGrav(pc);
                }
                // Jump is reset only when this module wrote it, and _jumpLastSet is cleared
                // afterwards so the next Apply takes a fresh base.
                if (_jumpOwner == pc && !float.IsNaN(_jumpLastSet)) pc.JumpForce = _jumpBase;
                pc.DebugNoTumble = false;
            }
            catch { }
            _jumpLastSet = float.NaN;
        }

        // PlayerController.FixedUpdate puts MoveSpeed back to the original every frame for the local player, so patch it to re-assert ours before it runs
        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        internal static class Patches
        {
            [HarmonyPrefix]
            private static void Prefix(PlayerController __instance)
            {
                // Errors are swallowed so the mod can never break the game's FixedUpdate.
                try { Apply(__instance); } catch { }
            }
        }

        private static void Apply(PlayerController pc)
        {
            if (I == null || !I.Enabled.Value || pc == null || pc != PlayerController.instance) return; // never touch anyone else's player
            // Near-zero originals mean the controller has not set them up yet, and scaling them
            // would freeze the player.
            if (!OriginalsValid(pc)) return;
            // All multipliers at 1 means speeds are no longer scaled: those this module scaled go
            // back to the originals once (a running game slow-down still wins), and NoTumble still
            // applies.
            bool wantSpeed = !Mathf.Approximately(I.Walk.Value, 1f) || !Mathf.Approximately(I.Sprint.Value, 1f)
                || !Mathf.Approximately(I.Crouch.Value, 1f) || !Mathf.Approximately(I.Jump.Value, 1f)
                || !Mathf.Approximately(I.Gravity.Value, 1f);
            if (!wantSpeed)
            {
                if (_scaled && _tSpeed(pc) <= 0f && _tTime(pc) <= 0f)
                {
                    pc.MoveSpeed = _oMove(pc);
                    pc.SprintSpeed = _oSprint(pc);
                    pc.CrouchSpeed = _oCrouch(pc);
                    pc.CustomGravity = _oGrav(pc);
                    _scaled = false;
                }
                if (_jumpOwner == pc && !float.IsNaN(_jumpLastSet))
                {
                    // The stored base goes back only when JumpForce still holds this module's
                    // value; if the game has changed it since, the game's value stays.
                    if (Mathf.Approximately(pc.JumpForce, _jumpLastSet)) pc.JumpForce = _jumpBase;
                    _jumpLastSet = float.NaN;
                }
                pc.DebugNoTumble = I.NoTumble.Value;
                return;
            }
            // During a game override, speed and gravity scaling is skipped so the slow-down wins,
            // but jump is still applied.
            bool slowed = _tSpeed(pc) > 0f || _tTime(pc) > 0f;
            if (!slowed)
            {
                pc.MoveSpeed = _oMove(pc) * I.Walk.Value;
                pc.SprintSpeed = _oSprint(pc) * I.Sprint.Value;
                pc.CrouchSpeed = _oCrouch(pc) * I.Crouch.Value;
                pc.CustomGravity = _oGrav(pc) * I.Gravity.Value;
                _scaled = true;
            }
            // Rebases when the player changed, nothing was written yet, or the game replaced the
            // value, e.g. base 10 at 1.5x writes 15, which is then matched and kept; if the game
            // sets 12, the new base is 12 and the write becomes 18.
            if (_jumpOwner != pc || float.IsNaN(_jumpLastSet) || !Mathf.Approximately(pc.JumpForce, _jumpLastSet))
            {
                _jumpOwner = pc;
                _jumpBase = pc.JumpForce;
            }
            pc.JumpForce = _jumpLastSet = _jumpBase * I.Jump.Value;
            pc.DebugNoTumble = I.NoTumble.Value;
        }

        private static bool OriginalsValid(PlayerController pc)
        {
            // Unreadable fields count as invalid, so Apply and Restore both stand down.
            try { return _oMove(pc) > 0.1f && _oSprint(pc) > 0.1f && _oCrouch(pc) > 0.05f; }
            catch { return false; }
        }

        // force a get-up while the player is tumbling without meaning to
        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value || !I.NoTumble.Value) return;
            PlayerController pc = PlayerController.instance;
            PlayerAvatar avatar = pc != null ? pc.playerAvatarScript : null;
            PlayerTumble tb = avatar != null ? _tumble(avatar) : null;
            if (tb == null) return;
            // Player-triggered tumbles, game overrides and standing all reset the timer, so your
            // own tumble key still works.
            if (!_isTumbling(tb) || _byInput(tb) || _override(tb)) { _tumbleSince = -1f; return; }
            if (_tumbleSince < 0f) _tumbleSince = Time.time; // short grace window before forcing a get-up
            // Waits 0.15 s into a tumble and at least 0.6 s after the last forced get-up, so
            // requests are not sent every frame.
            if (Time.time - _tumbleSince > 0.15f && Time.time - _lastUnTumble > 0.6f)
            {
                _lastUnTumble = Time.time;
                // The flag is cleared only around the request and then put back, so the value
                // Apply set still holds afterwards.
                bool wasNo = pc.DebugNoTumble;
                pc.DebugNoTumble = false;
                try { tb.TumbleRequest(false, false); }
                catch { }
                pc.DebugNoTumble = wasNo;
            }
        }
    }
}
