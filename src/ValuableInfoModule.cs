/*
 * Draws one HUD line below the screen center that shows the held valuable's current worth, its
 * original worth and any loss, colored by how much value remains. Setup binds two config entries
 * and stores the instance in a static field so the static Tick can reach it. Tick has to be called
 * repeatedly from outside, and it creates the label on the first call where the HUD canvas exists.
 * Private game fields are read through Harmony field references. OnToggled hides the label on
 * disable, because Tick then returns before touching it.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LorraRo
{
    /// Shows the value of the valuable the player is currently holding, and how
    /// much of it has already been lost.
    public class ValuableInfoModule : YuModule
    {
        internal static ValuableInfoModule I;
        internal static ConfigEntry<float> TextSize;
        internal static ConfigEntry<int> OffsetY;

        /// <summary>
        /// Each field reference is built once, when the type initializes, and reads the named
        /// private field of the instance passed to it.
        /// </summary>
        static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> _grabbedObj =
            AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject"); // attached object
        static readonly AccessTools.FieldRef<ValuableObject, float> _orig =
            AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
        static readonly AccessTools.FieldRef<ValuableObject, float> _cur =
            AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        static readonly AccessTools.FieldRef<ValuableObject, bool> _set =
            AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

        /// <summary>
        /// Created on demand by Tick and then reused by every later call.
        /// </summary>
        static TextMeshProUGUI _label;

        public override string Id => "ValuableInfo";
        public override string Title => "Valuable Info";
        public override bool HostOnly => false;           // client-side display only
        protected override bool EnabledByDefault => false; // NOT enabled unless the player turns it on

        public override string Description =>
            "Shows the value of the valuable you're holding and how much it already lost.";
        public override string Summary =>
            "See what the thing you hold is worth.";
        public override string[] Details => new[]
        {
            "While you hold a valuable, a line under your crosshair shows its value now and what it was worth.",
            "Lost value is shown in red (money and %), so you know if it's still worth carrying carefully.",
            "Color: green = fine, yellow = damaged, red = badly damaged.",
        };

        protected override void Setup()
        {
            I = this;
            TextSize = Config.Bind(Id, "TextSize", 24f,
                new ConfigDescription("Text size.", new AcceptableValueRange<float>(14f, 40f)));
            OffsetY = Config.Bind(Id, "OffsetBelowCrosshair", 70,
                new ConfigDescription("How far below the screen center the line sits.",
                    new AcceptableValueRange<int>(20, 400)));
        }

        protected override void OnToggled(bool on)
        {
            // Without this, a disabled Tick returns early and the last text would stay on screen.
            if (!on && _label != null) _label.gameObject.SetActive(false);
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Text size", () => TextSize.Value, v => TextSize.Value = v,
                14f, 40f, 1f, v => Mathf.RoundToInt(v).ToString());
            // The slider works in floats, so the value is rounded before it is stored in the int
            // entry; for example, 72.6 is stored as 73.
            s.Slider("Distance below crosshair", () => OffsetY.Value, v => OffsetY.Value = Mathf.RoundToInt(v),
                20f, 400f, 5f, v => Mathf.RoundToInt(v) + " px");
        }

        /// <summary>
        /// Rounds the value, groups thousands, and swaps commas for spaces; for example, 12345.6
        /// becomes "$12 346" when the culture groups with commas.
        /// </summary>
        static string Money(float v) => "$" + Mathf.RoundToInt(v).ToString("N0").Replace(",", " ");

        internal static void Tick()
        {
            // Checked on every call, so turning the module on or off takes effect at once.
            if (I == null || !I.Enabled.Value) return;

            // Parent the label to the HUD canvas.
            var canvas = HUDCanvas.instance;
            // Until the HUD canvas exists, there is nothing to parent the label to, so the label
            // is not created yet.
            if (canvas == null) return;

            if (_label == null)
            {
                var go = new GameObject("LorraRo.ValuableInfo", typeof(RectTransform));
                // Passing false keeps local layout values instead of preserving the world
                // position.
                go.transform.SetParent(canvas.transform, false);
                _label = go.AddComponent<TextMeshProUGUI>();
                // Borrow the game's TMP font asset from the HUD.
                var font = canvas.GetComponentsInChildren<TextMeshProUGUI>(true)
                    .Select(t => t.font).FirstOrDefault(f => f != null);
                // If no HUD text has a font, the label keeps TMP's default font.
                if (font != null) _label.font = font;
                _label.richText = true;
                _label.enableWordWrapping = false;
                _label.alignment = TextAlignmentOptions.Center;
                _label.raycastTarget = false;
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // Anchors sit at the center and the pivot at top-center, so an anchoredPosition y
                // of -OffsetY puts the label's top edge that far below the center.
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(700f, 80f);
            }

            // Show only while holding a valuable.
            string text = null;
            var grabber = PhysGrabber.instance;
            if (grabber != null && grabber.grabbed)
            {
                var held = _grabbedObj(grabber);
                var val = held != null ? held.GetComponent<ValuableObject>() : null;
                // Values are only read once the game has marked them as set.
                if (val != null && _set(val))
                {
                    float orig = _orig(val), now = _cur(val);
                    float lost = Mathf.Max(0f, orig - now);
                    // An original of 0 counts as undamaged, which avoids dividing by zero.
                    // Example: orig 1000 and now 700 give frac 0.7, which is yellow, with a loss
                    // of 300 shown as "-$300 (-30%)".
                    float frac = orig > 0f ? now / orig : 1f;
                    string color = frac > 0.8f ? "#7CFC00" : frac > 0.5f ? "#ffd23f" : "#ff4040";
                    text = $"<color={color}>{Money(now)}</color>  " +
                           $"<color=#aaaaaa><size=70%>of {Money(orig)}</size></color>";
                    // Losses under one dollar are left out, so "-$0" never appears.
                    if (lost >= 1f)
                        text += $"   <color=#ff5050><size=80%>" +
                                $"-{Money(lost)} (-{Mathf.RoundToInt((1f - frac) * 100f)}%)</size></color>";
                }
            }

            bool show = text != null;
            // SetActive is called only when the state actually changes.
            if (_label.gameObject.activeSelf != show) _label.gameObject.SetActive(show);
            if (!show) return;

            _label.fontSize = TextSize.Value;
            ((RectTransform)_label.transform).anchoredPosition = new Vector2(0f, -OffsetY.Value);
            // Skips reassigning text that is already identical, since this runs every call.
            if (_label.text != text) _label.text = text;
        }
    }
}
