/*
 * While the local player is dead in a level, Tick keeps the spectate camera's head energy at least
 * 1 and marks it as enough. It then builds a guidance message: either that the death head is
 * inside an extraction point, or the direction, horizontal distance and floor hint to the best
 * unfinished extraction point. Extraction points are rescanned at most once per second. The
 * message goes into a single, lazily created, centred TextMeshPro label under YuUi.Root. The label
 * is hidden when the module is off, the player is alive, or the run is in a menu, lobby or shop.
 * Status returns the last state text that Tick set.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LorraRo
{
    /// <summary>Dead -> stay as head, it never runs out of energy, arrow shows which extraction is open. Walk the head in, the game revives you when that extraction is done.</summary>
    public class SelfReviveModule : YuModule
    {
        /// <summary>
        /// Singleton set in Setup; Tick only hides the label until it exists and the module is
        /// enabled.
        /// </summary>
        internal static SelfReviveModule I;
        /// <summary>
        /// Field refs to the spectate camera's private head energy value and enough flag, and to
        /// the death head's in-extraction flag.
        /// </summary>
        static readonly AccessTools.FieldRef<SpectateCamera, float> _energy =
            AccessTools.FieldRefAccess<SpectateCamera, float>("headEnergy");
        static readonly AccessTools.FieldRef<SpectateCamera, bool> _enough =
            AccessTools.FieldRefAccess<SpectateCamera, bool>("headEnergyEnough");
        static readonly AccessTools.FieldRef<PlayerDeathHead, bool> _inEx =
            AccessTools.FieldRefAccess<PlayerDeathHead, bool>("inExtractionPoint");

        /// <summary>
        /// Created once in Tick and reused; Hide only deactivates it.
        /// </summary>
        static TextMeshProUGUI _label;
        /// <summary>
        /// Starts empty, so the search loop is harmless before the first scan.
        /// </summary>
        static ExtractionPoint[] _points = new ExtractionPoint[0];
        /// <summary>
        /// Unscaled time after which the point list is refreshed.
        /// </summary>
        static float _scanAt;
        static string _status = "You're alive - nothing to do.";

        public override string Id { get { return "SelfRevive"; } }
        public override string Title { get { return "Self Revive Guide"; } }
        public override bool HostOnly { get { return false; } }
        protected override bool EnabledByDefault { get { return false; } }
        public override string Description
        {
            get
            {
                return "When you die: your head never runs out of energy and an arrow shows the way to " +
                       "the nearest extraction point. Walk your head inside - when the team finishes " +
                       "that extraction, the game revives you. Works in any lobby, host doesn't need " +
                       "the mod.";
            }
        }
        public override string Summary { get { return "Walk your dead head to an extraction to get revived."; } }

        public override string[] Details
        {
            get
            {
                return new[]
                {
                    "Dead? Spectate your own head and hold Jump to hop / walk it.",
                    "The arrow at the top points to the nearest unfinished extraction point, with distance and floor (up/down).",
                    "When your head is inside, it says so. You get revived when that extraction is completed (team deposits the money).",
                    "This is the game's own revive rule, so it works with a normal host.",
                    "Can't revive you if every extraction is already finished or nobody alive is left to complete one."
                };
            }
        }

        protected override void Setup() { I = this; }

        public override string Status { get { return _status; } }

        static void Hide()
        {
            // SetActive is called only when the label is actually showing.
            if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
        }

        internal static void Tick()
        {
            if (I == null || !I.Enabled.Value) { Hide(); return; }
            var me = PlayerAvatar.instance;
            if (me == null || !G.Dead(me) || GameManager.instance == null)
            {
                _status = "You're alive - nothing to do.";
                Hide();
                return;
            }
            try
            {
                // If these checks throw, the label is hidden as well.
                if (SemiFunc.MenuLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop()) { Hide(); return; }
            }
            catch { Hide(); return; }

            // never too dim to walk
            var spec = SpectateCamera.instance;
            if (spec != null)
            {
                // Runs every frame and only raises energy below 1; higher values are left
                // unchanged.
                if (_energy(spec) < 1f) _energy(spec) = 1f;
                _enough(spec) = true;
            }

            var head = G.Head(me);
            if (head == null || !head.gameObject.activeInHierarchy)
            {
                _status = "Waiting for your head...";
                Hide();
                return;
            }
            // FindObjectsOfType is expensive, so it runs once per second; points destroyed in
            // between become null and are skipped.
            if (Time.unscaledTime > _scanAt)
            {
                _scanAt = Time.unscaledTime + 1f;
                _points = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>();
            }

            string msg;
            // Being inside takes priority over any direction hint.
            if (_inEx(head))
            {
                msg = "<color=#4aff6a>Your head is in the extraction point!</color>\n<size=70%>You'll be revived when it's completed. Stay inside.</size>";
                _status = "Head inside an extraction point - waiting for it to complete.";
            }
            else
            {
                ExtractionPoint best = null;
                float bestD = float.MaxValue;
                bool anyOpen = false;
                var headPos = head.transform.position;
                foreach (var p in _points)
                {
                    if (p == null || !p.isActiveAndEnabled) continue;
                    var st = G.State(p);
                    if (st == ExtractionPoint.State.Complete || st == ExtractionPoint.State.Extracting || st == ExtractionPoint.State.Finished) continue;
                    // Any remaining state other than Active or Idle counts as busy, and its
                    // distance is scaled by 0.6. A busy point at 30 m scores 18 and beats an idle
                    // one at 20 m, and anyOpen records whether the chosen point was busy, which
                    // adds "(open)".
                    bool busy = st != ExtractionPoint.State.Active && st != ExtractionPoint.State.Idle;
                    float d = Vector3.Distance(headPos, p.transform.position);
                    if (busy) d *= 0.6f; // prefer one already being worked on
                    if (d < bestD) { bestD = d; best = p; anyOpen = busy; }
                }
                if (best == null)
                {
                    msg = "<color=#ff6a4a>No unfinished extraction points left.</color>\n<size=70%>Can't revive this level - you'll be back next level.</size>";
                    _status = "No unfinished extraction points.";
                }
                else
                {
                    var to = best.transform.position - headPos;
                    // Horizontal distance only; height is reported separately by the floor hint.
                    float dist = new Vector2(to.x, to.z).magnitude;
                    var cam = Camera.main != null ? Camera.main.transform : head.transform;
                    // Signed angle from the camera's yaw to the target's bearing, with Atan2(x, z)
                    // measured clockwise from +z. A target straight to the right (x > 0, z = 0)
                    // with a camera yaw of 0 gives 90, which is RIGHT.
                    float ang = Mathf.DeltaAngle(cam.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
                    // Bands: under 20 degrees is ahead, over 150 is behind, 20 to 70 is
                    // ahead-right or ahead-left, and 70 to 150 is right or left.
                    string dir = Mathf.Abs(ang) < 20f ? "^  AHEAD  ^" : Mathf.Abs(ang) > 150f ? "v  BEHIND YOU  v"
                        : ang > 0 ? (ang < 70f ? "AHEAD-RIGHT  >" : "RIGHT  >>>") : (ang > -70f ? "<  AHEAD-LEFT" : "<<<  LEFT");
                    // More than 2.5 m above or below the head counts as another floor.
                    string up = to.y > 2.5f ? "  (upstairs)" : to.y < -2.5f ? "  (downstairs)" : "";
                    msg = "<size=130%>" + dir + "</size>\n<color=#4aff6a>Extraction" + (anyOpen ? " (open)" : "")
                        + "</color>  " + Mathf.RoundToInt(dist) + " m" + up
                        + "\n<size=70%>Walk your head inside to get revived (hold Jump to hop)</size>";
                    _status = "Nearest extraction: " + Mathf.RoundToInt(dist) + " m";
                }
            }

            // If the UI cannot be set up, nothing is shown this frame, but the status is already
            // updated.
            if (!YuUi.Ensure()) return;
            if (_label == null)
            {
                _label = YuUi.Text(YuUi.Root, "", 24f, Color.white, TextAlignmentOptions.Center);
                _label.fontStyle = FontStyles.Bold;
                _label.rectTransform.sizeDelta = new Vector2(700f, 160f);
                // Being the first sibling makes it draw behind the other children of the root.
                _label.transform.SetAsFirstSibling();
            }
            if (!_label.gameObject.activeSelf) _label.gameObject.SetActive(true);
            _label.text = YuLang.T(msg);
            // Scales with screen height against 1080: at 2160 px the font is 48 and the label sits
            // 240 px below the top.
            float s = Screen.height / 1080f;
            _label.fontSize = 24f * s;
            _label.rectTransform.position = new Vector3(Screen.width / 2f, Screen.height - 120f * s, 0f);
        }
    }
}
