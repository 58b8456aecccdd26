/*
 * Builds and drives an in-game mod menu overlay as a Unity component. It toggles with a configured
 * key and, on the first frame anything must be shown, builds a draggable, resizable, scrollable
 * panel of collapsible categories with one card per module, plus a modal warning and a short-lived
 * toast. Each frame, Update handles keys and ticks the early modules, passing whether UI currently
 * holds input. It then refreshes the visible cards and blocks game controls while the menu or a
 * fresh warning is up. LateUpdate ticks the remaining modules and frees the cursor. Static state
 * (Instance, warning text, toast text) lets other code post messages before the panel exists, and
 * panel position and size persist through plugin config entries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorraRo
{
    /// <summary>
    /// Awake stores the component in Instance, so with more than one of these the last to wake is
    /// the one the static members address.
    /// </summary>
    public class YuMenu : MonoBehaviour
    {
        /// <summary>
        /// Null until a component wakes; IsBlocking then returns false and CloseMenu does nothing.
        /// </summary>
        internal static YuMenu Instance;

        /// <summary>
        /// Changed only through SetOpen, so the cursor state is saved on open and restored on close
        /// in pairs.
        /// </summary>
        private bool _open;
        private RectTransform _panel;
        private RectTransform _content;
        private RectTransform _viewport;
        private TextMeshProUGUI _roleText;
        /// <summary>
        /// Set once Build gets past YuUi.Ensure; until then _panel and the other built references
        /// are null and Update skips every step that touches them.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Mouse position at the start of a drag, shared by the header drag and the resize handle.
        /// </summary>
        private Vector2 _dragStart;
        private Vector2 _panelStart;
        /// <summary>
        /// Configured width and max height at the start of a resize; the handle adds the scaled
        /// mouse delta to these.
        /// </summary>
        private Vector2 _sizeStart;
        private const float HeaderH = 58f;
        private const float FooterH = 22f;
        /// <summary>
        /// Cursor state captured when the menu opens and restored when it closes, since LateUpdate
        /// overrides the cursor every frame while the menu is open.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;
        /// <summary>
        /// ConflictGuard.Run is attempted at most twice: first at 2 s of unscaled time, then 10 s
        /// after the first attempt.
        /// </summary>
        private int _guardRuns;
        private float _guardAt = 2f;

        /// <summary>
        /// Static so ShowWarning works before the panel is built; a non-null title is what makes a
        /// warning count as open.
        /// </summary>
        private static string _warnTitle;
        private static string _warnBody;
        /// <summary>
        /// Time the warning was posted; game controls are blocked only during its first 8 seconds.
        /// </summary>
        private static float _warnShownAt;
        private RectTransform _warn;
        private TextMeshProUGUI _warnTitleText;
        private TextMeshProUGUI _warnBodyText;

        /// <summary>
        /// Passed to DisableControlsExcept while a text field has focus, so no game key stays
        /// enabled while typing.
        /// </summary>
        private static readonly List<InputKey> NoKeys = new List<InputKey>();
        /// <summary>
        /// Keys left live while the menu is open and nothing is being typed, so the player can
        /// still move, chat and talk.
        /// </summary>
        private static readonly List<InputKey> MenuAllowed = new List<InputKey>
        {
            InputKey.Movement, InputKey.Jump, InputKey.Sprint, InputKey.Crouch, InputKey.Tumble,
            InputKey.Map, InputKey.Chat, InputKey.PushToTalk, InputKey.Menu,
        };

        /// <summary>
        /// Static so Toast works without an instance; UpdateToast shows the text until _toastUntil
        /// in unscaled time.
        /// </summary>
        private static string _toast;
        private static float _toastUntil;
        private TextMeshProUGUI _toastText;

        /// <summary>
        /// Tags already reported by LogOnce, each made of the tag plus the exception message.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        private TextMeshProUGUI _langText;
        private RectTransform _langPopup;
        /// <summary>
        /// Globe icon built once by the Globe property and shared by every instance.
        /// </summary>
        private static Sprite _globe;

        /// <summary>
        /// One card per module in build order; RefreshCategories counts these per category, and
        /// RefreshMenu updates them.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>();
        private readonly Dictionary<YuCategory, RectTransform> _catBody = new Dictionary<YuCategory, RectTransform>();
        private readonly Dictionary<YuCategory, TextMeshProUGUI> _catTitle = new Dictionary<YuCategory, TextMeshProUGUI>();
        private readonly Dictionary<YuCategory, RectTransform> _catArrow = new Dictionary<YuCategory, RectTransform>();
        private readonly Dictionary<YuCategory, TextMeshProUGUI> _catEmpty = new Dictionary<YuCategory, TextMeshProUGUI>();
        private readonly Dictionary<YuCategory, string> _catName = new Dictionary<YuCategory, string>();
        /// <summary>
        /// Config entries holding each category's open state, bound in BuildCategory, so sections
        /// keep their state between sessions.
        /// </summary>
        private readonly Dictionary<YuCategory, ConfigEntry<bool>> _catOpen = new Dictionary<YuCategory, ConfigEntry<bool>>();

        /// <summary>
        /// UI references for one module's card, kept so RefreshMenu can update them each frame
        /// without searching the hierarchy.
        /// </summary>
        private class Card
        {
            public YuModule m;
            public RectTransform body;
            public Image check;
            public TextMeshProUGUI title;
            public TextMeshProUGUI onOff;
            public TextMeshProUGUI status;
            public RectTransform arrow;
            public YuSettings settings;
            /// <summary>
            /// Whether the card's detail body is shown; it is not saved, so every card starts
            /// collapsed.
            /// </summary>
            public bool expanded;
        }

        /// <summary>
        /// Adds one border strip. On an axis where both anchors are equal, the pivot sits at that
        /// anchor so the strip grows inward. For example, the top edge (0,1)-(1,1) gets pivot (0.5,
        /// 1) and size (0, 2), a 2-unit bar spanning the full width along the top.
        /// </summary>
        private static void Strip(RectTransform parent, Color color, Vector2 aMin, Vector2 aMax, Vector2 size)
        {
            RectTransform rt = YuUi.Box("Border", parent, color).rectTransform;
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = new Vector2(aMin.x == aMax.x ? aMin.x : 0.5f, aMin.y == aMax.y ? aMin.y : 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// The panel is anchored top-left, so anchoredPosition.y is zero or negative; MenuY stores
        /// the positive distance from the top, and Build negates it back. Width and max height are
        /// written to config during the resize drag itself.
        /// </summary>
        private void SaveLayout()
        {
            Plugin.MenuX.Value = Mathf.RoundToInt(_panel.anchoredPosition.x);
            Plugin.MenuY.Value = Mathf.RoundToInt(-_panel.anchoredPosition.y);
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// True when menu UI should take input from the game. Any open warning counts; the open
        /// menu counts only when YuUi.Blocking also holds.
        /// </summary>
        internal static bool IsBlocking
        {
            get
            {
                if (Instance == null) return false;
                if (WarningOpen) return true;
                return Instance._open && YuUi.Blocking;
            }
        }

        /// <summary>
        /// Reads a key press for this frame through the Input System keyboard when the key has a
        /// mapping, otherwise through the legacy Input manager. Either API can throw when its input
        /// backend is disabled in player settings, so a failure falls through to the next path and
        /// finally to false.
        /// </summary>
        internal static bool KeyPressed(KeyCode key)
        {
            try
            {
                Keyboard keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    Key mapped = Map(key);
                    // Key.None means the key has no mapping, so the legacy API is tried instead of
                    // reporting false.
                    if (mapped != Key.None)
                        return keyboard[mapped].wasPressedThisFrame;
                }
            }
            catch { }

            try
            {
                return Input.GetKeyDown(key);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts legacy KeyCodes to Input System Keys by offsetting within contiguous ranges;
        /// for example, KeyCode.F5 is F1 + 4, giving Key.F1 + 4. Alpha0 is matched alone, and the
        /// digit range starts at Alpha1, so offsets are taken only from 1 to 9. Any key not listed
        /// returns Key.None.
        /// </summary>
        private static Key Map(KeyCode key)
        {
            if (key >= KeyCode.F1 && key <= KeyCode.F12)
                return Key.F1 + (key - KeyCode.F1);
            if (key >= KeyCode.A && key <= KeyCode.Z)
                return Key.A + (key - KeyCode.A);
            if (key == KeyCode.Alpha0)
                return Key.Digit0;
            if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9)
                return Key.Digit1 + (key - KeyCode.Alpha1);

            switch (key)
            {
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.BackQuote: return Key.Backquote;
                default: return Key.None;
            }
        }

        /// <summary>
        /// A later call replaces the current toast and restarts its timer; the text goes through
        /// YuLang.T when it is shown.
        /// </summary>
        public static void Toast(string text, float seconds = 3f)
        {
            _toast = text;
            _toastUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Creates the toast box at the top centre of the UI root the first time something must be
        /// shown. The toast fades over its last half second: alpha is the remaining time divided by
        /// 0.5, clamped to 0..1, so 0.25 s left gives 0.5.
        /// </summary>
        private void UpdateToast()
        {
            bool show = _toast != null && Time.unscaledTime < _toastUntil;
            // Nothing to show and nothing built yet: returns without forcing the UI root into
            // existence through Ensure.
            if (!show && _toastText == null) return;
            if (!YuUi.Ensure()) return;

            if (_toastText == null)
            {
                RectTransform box = YuUi.Box("LorraRo.Toast", YuUi.Root, new Color(0.06f, 0.06f, 0.08f, 0.8f)).rectTransform;
                box.anchorMin = box.anchorMax = new Vector2(0.5f, 1f);
                box.pivot = new Vector2(0.5f, 1f);
                box.anchoredPosition = new Vector2(0f, -70f);
                box.sizeDelta = new Vector2(760f, 46f);
                _toastText = YuUi.Text(box, "", 22f, YuUi.TextCol, TextAlignmentOptions.Center);
                _toastText.enableWordWrapping = false;
                YuUi.Stretch(_toastText.rectTransform, 12f, 12f, 0f, 0f);
            }

            // The text's parent is the box, so toggling the parent shows or hides the whole toast.
            GameObject go = _toastText.transform.parent.gameObject;
            if (go.activeSelf != show) go.SetActive(show);
            if (show)
            {
                // Compared before assigning, so the text mesh is rebuilt only when the translated
                // text changes.
                if (_toastText.text != YuLang.T(_toast)) _toastText.text = YuLang.T(_toast);
                // Moved to the end of the root's children each frame so it draws above the menu
                // and the warning.
                go.transform.SetAsLastSibling();
                _toastText.alpha = Mathf.Clamp01((_toastUntil - Time.unscaledTime) / 0.5f);
            }
        }

        /// <summary>
        /// The overlay appears on the next Update, which builds the UI first if needed; a null
        /// title leaves the warning closed.
        /// </summary>
        public static void ShowWarning(string title, string body)
        {
            _warnShownAt = Time.unscaledTime;
            _warnTitle = title;
            _warnBody = body;
        }

        private static bool WarningOpen => _warnTitle != null;

        /// <summary>
        /// Runs in this order each frame: conflict check, open and close keys, early modules, build
        /// on first need, panel and input, then game-control blocking. The flag passed to several
        /// Tick calls is true while the menu, a warning or a text field holds input.
        /// </summary>
        private void Update()
        {
            // Runs at unscaled time 2 s and again 10 s later, then never; an attempt that throws
            // still counts as one of the two runs.
            if (_guardRuns < 2 && Time.unscaledTime >= _guardAt)
            {
                _guardRuns++;
                _guardAt = Time.unscaledTime + 10f;
                try { ConflictGuard.Run(); }
                catch (Exception e) { Plugin.Log.LogWarning("Conflict guard: " + e.Message); }
            }

            bool typing = YuUi.Focused != null;
            // The toggle key is ignored while a text field has focus, so typing its letter does
            // not close the menu.
            if (!typing && KeyPressed(Plugin.MenuKey.Value))
                SetOpen(!_open);

            // Escape closes the warning first; only when no warning is open does it close the
            // menu, so one press never closes both.
            if (WarningOpen && KeyPressed(KeyCode.Escape))
                CloseWarning();
            else if (_open && !typing && KeyPressed(KeyCode.Escape))
                SetOpen(false);

            // These modules tick every frame whether or not the menu is open; each failure is
            // caught so one module cannot stop the rest.
            try { NightVisionModule.Tick(_open || WarningOpen || typing); }
            catch (Exception e) { Plugin.Log.LogDebug("NightVision: " + e.Message); }
            try { ExtraSlotsModule.Tick(_open || WarningOpen || typing); }
            catch (Exception e) { Plugin.Log.LogDebug("ExtraSlots: " + e.Message); }
            try { FpsBoostModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("FpsBoost: " + e.Message); }
            try { DoubleJumpModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("DoubleJump: " + e.Message); }
            try { SelfChargeModule.Tick(_open || WarningOpen || typing); }
            catch (Exception e) { Plugin.Log.LogDebug("SelfCharge: " + e.Message); }
            try { FreeCamModule.Tick(this, _open || WarningOpen || typing); }
            catch (Exception e) { Plugin.Log.LogDebug("FreeCam: " + e.Message); }
            try { MonsterControlModule.Tick(_open || WarningOpen || typing); }
            catch (Exception e) { Plugin.Log.LogDebug("MonsterControl: " + e.Message); }

            bool visible = _open || WarningOpen;
            // Build can return without setting _built when no font is ready yet; it is retried on
            // each later visible frame.
            if (visible && !_built) Build();

            if (_built)
            {
                // The panel follows _open, while the warning overlay has its own state and can
                // show with the panel hidden.
                if (_panel.gameObject.activeSelf != _open) _panel.gameObject.SetActive(_open);
                UpdateWarning();
                if (_open)
                {
                    try { RefreshMenu(); }
                    catch (Exception e) { LogOnce("refresh", e); }
                }
                // Called on every built frame, with visible telling YuUi whether the menu or the
                // warning is on screen.
                try { YuUi.ProcessInput(visible); }
                catch (Exception e) { LogOnce("input", e); }
                if (_open)
                {
                    // DragPanel sizes and clamps the panel after RefreshMenu has updated the
                    // content, and Scroll then works within the clamped range.
                    DragPanel();
                    Scroll();
                }
            }

            // && binds tighter than ||, so controls are blocked whenever the menu is open, or
            // while a warning is less than 8 s old. The 0.15 s durations are renewed every frame,
            // so the block lapses shortly after the condition ends.
            if (_open || WarningOpen && Time.unscaledTime - _warnShownAt < 8f)
            {
                try
                {
                    InputManager.instance.DisableAiming(0.15f);
                    // With a focused text field no game key is allowed and movement is disabled as
                    // well; otherwise the MenuAllowed keys stay live.
                    InputManager.instance.DisableControlsExcept(0.15f, YuUi.Focused != null ? NoKeys : MenuAllowed);
                    if (YuUi.Focused != null) InputManager.instance.DisableMovement(0.15f);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs after the Update pass; each module and the toast fail on their own without stopping
        /// the others.
        /// </summary>
        private void LateUpdate()
        {
            try { UpdateToast(); }
            catch (Exception e) { LogOnce("toast", e); }
            // Some of these modules swallow failures silently, while others log at debug level.
            try { InfiniteStaminaModule.Tick(); } catch { }
            try { InfiniteHeadModule.Tick(); } catch { }
            try { SelfReviveModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("SelfRevive: " + e.Message); }
            try { PlotArmorModule.Tick(); } catch { }
            try { MovementModule.Tick(); } catch { }
            try { GrabTweaksModule.Tick(); } catch { }
            try { FullMapModule.Tick(); } catch { }
            try { MonsterTagsModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("MonsterTags: " + e.Message); }
            try { DeadPlayersModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("DeadPlayers: " + e.Message); }
            try { ValuableInfoModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("ValuableInfo: " + e.Message); }
            try { LevelTimerModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("LevelTimer: " + e.Message); }
            try { LaserSightModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("LaserSight: " + e.Message); }
            try { SoundRadarModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("SoundRadar: " + e.Message); }
            try { DeathRecapModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("DeathRecap: " + e.Message); }
            try { KillFeedModule.Tick(); }
            catch (Exception e) { Plugin.Log.LogDebug("KillFeed: " + e.Message); }
            try { CompassModule.UpdateLetters(); }
            catch (Exception e) { Plugin.Log.LogDebug("Compass: " + e.Message); }

            // Reapplied every frame so the cursor stays free while the menu or warning is open,
            // even if something re-locks it; SetOpen restores the saved state when the menu
            // closes.
            if (_open || WarningOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// OnGUI can run several times per frame, once per GUI event, so the compass draw is called
        /// on each.
        /// </summary>
        private void OnGUI()
        {
            try { CompassModule.Draw(); }
            catch (Exception e) { Plugin.Log.LogDebug("Compass: " + e.Message); }
        }

        /// <summary>
        /// Logs an exception once per tag and message pair. The same error repeating every frame
        /// appears once, while a new message under the same tag is logged again.
        /// </summary>
        private static void LogOnce(string what, Exception e)
        {
            if (Logged.Add(what + e.Message))
                Plugin.Log.LogError($"LorraRo UI ({what}): {e}");
        }

        /// <summary>
        /// Lets other code close the menu without an instance reference; it does nothing before
        /// Awake.
        /// </summary>
        internal static void CloseMenu()
        {
            if (Instance != null) Instance.SetOpen(false);
        }

        /// <summary>
        /// Opening needs YuUi.Ensure to succeed; if no font is ready it logs and the menu stays
        /// closed. Opening saves the cursor state, and closing restores it and saves the config.
        /// </summary>
        private void SetOpen(bool open)
        {
            if (open == _open) return;
            if (open && !YuUi.Ensure())
            {
                Plugin.Log.LogWarning("LorraRo menu: no game font found yet, try again in a second.");
                return;
            }

            _open = open;
            if (open)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                return;
            }

            Cursor.lockState = _prevLock;
            Cursor.visible = _prevVisible;
            // Saves all config, including category open states and module toggles changed while
            // the menu was open.
            Plugin.Cfg.Save();
        }

        /// <summary>
        /// Draws a 64x64 line globe once: a ring 2.2 wide on each side at radius 29 around centre
        /// 31.5, and inside it an equator, a central meridian, two curved meridians and two
        /// latitude lines. Pixels off the lines are transparent white, so the Image colour tints
        /// the lines.
        /// </summary>
        private static Sprite Globe
        {
            get
            {
                if (_globe != null) return _globe;

                float center = 31.5f;
                float radius = 29f;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = x - center;
                        float dy = y - center;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        bool on = Mathf.Abs(dist - radius) < 2.2f;
                        if (dist < radius)
                        {
                            on |= Mathf.Abs(dy) < 1.6f || Mathf.Abs(dx) < 1.6f;
                            // The curved meridians follow half the circle's width at each row, x =
                            // 0.5·r·sqrt(1 − dy²/r²). At the equator (dy 0) they sit 14.5 px
                            // either side of centre and close in toward the poles.
                            float meridian = radius * 0.5f * Mathf.Sqrt(Mathf.Max(0f, 1f - dy * dy / (radius * radius)));
                            on |= Mathf.Abs(Mathf.Abs(dx) - meridian) < 1.6f;
                            // Latitude lines at dy = ±14.5, half the radius.
                            on |= Mathf.Abs(Mathf.Abs(dy) - radius * 0.5f) < 1.4f;
                        }
                        tex.SetPixel(x, y, on ? Color.white : new Color(1f, 1f, 1f, 0f));
                    }
                }
                tex.Apply();
                _globe = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                // HideAndDontSave keeps the sprite alive across scene loads and out of scene
                // saving, so the static cache stays usable.
                _globe.hideFlags = HideFlags.HideAndDontSave;
                return _globe;
            }
        }

        /// <summary>
        /// Creates the whole UI tree once. Later children draw over earlier ones, so the order of
        /// creation sets layering. Cards are made here for the modules already in Plugin.Modules;
        /// modules added afterwards arrive through OnModuleAdded.
        /// </summary>
        private void Build()
        {
            if (!YuUi.Ensure()) return;
            _built = true;

            RectTransform root = YuUi.Root;
            _panel = YuUi.Box("LorraRo.Menu", root, YuUi.Panel).rectTransform;
            // A top-left anchor and pivot make anchoredPosition the offset of the panel's top-left
            // corner from the root's top-left, which SaveLayout and DragPanel rely on.
            _panel.anchorMin = _panel.anchorMax = new Vector2(0f, 1f);
            _panel.pivot = new Vector2(0f, 1f);
            _panel.anchoredPosition = new Vector2(Plugin.MenuX.Value, -Plugin.MenuY.Value);
            // The initial height of 600 is replaced by DragPanel on the first open frame.
            _panel.sizeDelta = new Vector2(Plugin.MenuWidth.Value, 600f);
            YuUi.Blockers.Add(_panel);

            Color border = new Color(1f, 0.55f, 0.1f, 0.9f);
            Strip(_panel, border, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 2f));
            Strip(_panel, border, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 2f));
            Strip(_panel, border, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(2f, 0f));
            Strip(_panel, border, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(2f, 0f));

            RectTransform inner = YuUi.Rect("Inner", _panel);
            YuUi.Stretch(inner, 2f, 2f, 2f, 2f);

            RectTransform header = YuUi.Rect("Header", inner);
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, HeaderH);
            header.anchoredPosition = Vector2.zero;

            TextMeshProUGUI title = YuUi.Text(header, "<color=#ff8c1a>Meltafen</color>Mods  <size=60%><color=#999999>v1.1.0 b30</color></size>", 28f, YuUi.TextCol, TextAlignmentOptions.TopLeft);
            title.enableWordWrapping = false;
            YuUi.Stretch(title.rectTransform, 12f, 50f, 6f, 0f);

            _roleText = YuUi.Text(header, "", 14f, YuUi.Dim, TextAlignmentOptions.BottomLeft);
            _roleText.enableWordWrapping = false;
            YuUi.Stretch(_roleText.rectTransform, 12f, 12f, 0f, 4f);

            // Header drag. Press records the mouse and panel start, each move sets the position
            // from the mouse delta divided by YuUi.Scale, and release saves the layout. With Scale
            // 2, a 200 px mouse move shifts the panel by 100 units.
            YuUi.Register(header, null, Color.clear, Color.clear,
                () =>
                {
                    _dragStart = YuUi.MousePos();
                    _panelStart = _panel.anchoredPosition;
                },
                p => _panel.anchoredPosition = _panelStart + (p - _dragStart) / YuUi.Scale,
                SaveLayout);

            Image close = YuUi.Button(header, "X", 32f, 32f, () => SetOpen(false), 18f);
            close.rectTransform.anchorMin = close.rectTransform.anchorMax = new Vector2(1f, 1f);
            close.rectTransform.pivot = new Vector2(1f, 1f);
            close.rectTransform.anchoredPosition = new Vector2(-8f, -8f);
            close.rectTransform.sizeDelta = new Vector2(32f, 32f);

            // The language button toggles the popup; _langPopup is still null at this point and is
            // assigned later in Build, hence the check.
            Image lang = YuUi.Button(header, "", 140f, 32f, () =>
            {
                if (_langPopup != null)
                    _langPopup.gameObject.SetActive(!_langPopup.gameObject.activeSelf);
            }, 17f);
            lang.rectTransform.anchorMin = lang.rectTransform.anchorMax = new Vector2(1f, 1f);
            lang.rectTransform.pivot = new Vector2(1f, 1f);
            lang.rectTransform.anchoredPosition = new Vector2(-46f, -8f);
            lang.rectTransform.sizeDelta = new Vector2(140f, 32f);

            Image globe = YuUi.Box("Globe", lang.transform, YuUi.TextCol);
            globe.sprite = Globe;
            globe.rectTransform.anchorMin = globe.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            globe.rectTransform.pivot = new Vector2(0f, 0.5f);
            globe.rectTransform.sizeDelta = new Vector2(22f, 22f);
            globe.rectTransform.anchoredPosition = new Vector2(8f, 0f);

            // The button's own label shows the language name, shifted right by 30 to clear the
            // globe icon.
            _langText = lang.GetComponentInChildren<TextMeshProUGUI>();
            _langText.rectTransform.offsetMin = new Vector2(30f, 0f);
            _langText.text = YuLang.CurrentName;
            YuLang.Track(_langText, null);

            // The insets leave room for the header above and the footer below; RectMask2D clips
            // cards that are scrolled outside the viewport.
            _viewport = YuUi.Rect("Viewport", inner);
            YuUi.Stretch(_viewport, 8f, 8f, 62f, FooterH);
            _viewport.gameObject.AddComponent<RectMask2D>();

            // Content hangs from the viewport's top and grows downward. Fit sizes its height to
            // the layout, and scrolling raises anchoredPosition.y from 0.
            _content = YuUi.Rect("Content", _viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;
            YuUi.VLayout(_content.gameObject, 0, 6f);
            YuUi.Fit(_content.gameObject);

            // Categories must exist before any card, since BuildCard parents each card under its
            // category body.
            BuildCategory(YuCategory.Small, "SMALL MODS", "Quick features built into LorraRo.");
            BuildCategory(YuCategory.Medium, "MEDIUM MODS", "Content packs (100 MB - 1 GB): new monsters, items, sound packs...");
            BuildCategory(YuCategory.Big, "BIG MODS", "Big content packs (up to 3 GB): new maps, game modes with their own world...");

            foreach (YuModule module in Plugin.Modules)
                _cards.Add(BuildCard(module));

            TextMeshProUGUI footer = YuUi.Text(inner, "<color=#777777>by Meltafen</color>", 13f, YuUi.Dim, TextAlignmentOptions.MidlineLeft);
            footer.rectTransform.anchorMin = new Vector2(0f, 0f);
            footer.rectTransform.anchorMax = new Vector2(1f, 0f);
            footer.rectTransform.pivot = new Vector2(0.5f, 0f);
            footer.rectTransform.sizeDelta = new Vector2(-24f, FooterH);
            footer.rectTransform.anchoredPosition = new Vector2(0f, 0f);

            // The list drops down over the content, so it is built after the cards and the footer
            // as the last child of Inner (whose top-right corner is the header's): it is drawn above
            // them, and its options, registered later, take the click rather than a bar or card
            // beneath.
            _langPopup = YuUi.Box("Languages", inner, new Color(0.08f, 0.08f, 0.1f, 0.97f)).rectTransform;
            // Placed just under the language button, sharing its right edge at 46 from the corner.
            _langPopup.anchorMin = _langPopup.anchorMax = new Vector2(1f, 1f);
            _langPopup.pivot = new Vector2(1f, 1f);
            _langPopup.anchoredPosition = new Vector2(-46f, -42f);
            // The height fits every option: 4 of padding top and bottom plus 34 per option (a 30
            // button and a 4 gap). Three languages give 8 + 102 = 110.
            _langPopup.sizeDelta = new Vector2(140f, 8 + 34 * YuLang.Codes.Length);
            for (int i = 0; i < YuLang.Codes.Length; i++)
            {
                // Copied into a local so each click handler captures its own code rather than the
                // shared loop counter.
                string code = YuLang.Codes[i];
                Image option = YuUi.Button(_langPopup, YuLang.Names[i], 132f, 30f, () =>
                {
                    YuLang.Set(code);
                    if (_langText != null) _langText.text = YuLang.CurrentName;
                    _langPopup.gameObject.SetActive(false);
                }, 17f);
                option.rectTransform.anchorMin = option.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                option.rectTransform.pivot = new Vector2(0.5f, 1f);
                option.rectTransform.anchoredPosition = new Vector2(0f, -4 - 34 * i);
                // The list has no layout group to read the button's LayoutElement, so it gets its
                // size here, as X and OK do.
                option.rectTransform.sizeDelta = new Vector2(132f, 30f);
                YuLang.Track(option.GetComponentInChildren<TextMeshProUGUI>(), null);
            }
            // Hidden until the language button is clicked.
            _langPopup.gameObject.SetActive(false);

            // Resize handle on the panel's bottom-right corner, an arrow rotated 45 degrees.
            Image resize = YuUi.Box("Resize", _panel, new Color(1f, 0.55f, 0.1f, 0.9f));
            resize.sprite = YuUi.Arrow;
            resize.rectTransform.anchorMin = resize.rectTransform.anchorMax = new Vector2(1f, 0f);
            resize.rectTransform.pivot = new Vector2(1f, 0f);
            resize.rectTransform.sizeDelta = new Vector2(18f, 18f);
            resize.rectTransform.anchoredPosition = new Vector2(-3f, 3f);
            resize.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            YuUi.Register(resize.rectTransform, resize, new Color(1f, 0.55f, 0.1f, 0.7f), Color.white,
                () =>
                {
                    _dragStart = YuUi.MousePos();
                    // Starts from the configured max height, not the panel's current height, so
                    // the drag moves the limit the panel is clamped to.
                    _sizeStart = new Vector2(Plugin.MenuWidth.Value, Plugin.MenuMaxHeight.Value);
                },
                p =>
                {
                    Vector2 delta = (p - _dragStart) / YuUi.Scale;
                    // Dragging right widens the panel. With mouse y growing upward, dragging down
                    // gives a negative delta.y and so raises the max height. Width is kept within
                    // 340..900 and max height within 200..1060.
                    Plugin.MenuWidth.Value = Mathf.Clamp(Mathf.RoundToInt(_sizeStart.x + delta.x), 340, 900);
                    Plugin.MenuMaxHeight.Value = Mathf.Clamp(Mathf.RoundToInt(_sizeStart.y - delta.y), 200, 1060);
                },
                SaveLayout);

            // The warning overlay is built together with the menu, even when only a warning caused
            // the build.
            BuildWarning();

            Plugin.Log.LogInfo(string.Format("LorraRo menu built (build {0}, font: {1}, content width {2}, viewport {3}).",
                "b30", YuUi.Font?.name, _content.rect.width, _viewport.rect.width));
        }

        /// <summary>
        /// Builds one category: a clickable bar with title and arrow, then a body holding the
        /// empty-section hint and later the cards. The open state is a config entry that defaults
        /// to open only for Small. Both the bar and its arrow button flip it, and RefreshCategories
        /// applies it.
        /// </summary>
        private void BuildCategory(YuCategory cat, string name, string hint)
        {
            _catName[cat] = name;

            Image bar = YuUi.Box("Cat." + cat, _content, new Color(1f, 0.55f, 0.1f, 0.16f));
            YuUi.HLayout(bar.gameObject, 8, 8f);
            YuUi.Size(bar, -1f, 40f, -1f);

            TextMeshProUGUI title = YuUi.Text(bar.transform, name, 20f, YuUi.Orange, TextAlignmentOptions.MidlineLeft);
            title.fontStyle = FontStyles.Bold;
            title.enableWordWrapping = false;
            YuUi.Size(title, 60f, 30f, 1f);

            Image open = YuUi.Box("Open", bar.transform, YuUi.Control);
            YuUi.Size(open, 28f, 26f, -1f);
            Image arrow = YuUi.Box("Arrow", open.transform, YuUi.Orange);
            arrow.sprite = YuUi.Arrow;
            YuUi.Stretch(arrow.rectTransform, 5f, 5f, 4f, 4f);

            _catTitle[cat] = title;
            _catArrow[cat] = arrow.rectTransform;

            // The body is added to Content right after its bar, so hiding it collapses the section
            // in the vertical layout.
            RectTransform body = YuUi.Rect("CatBody." + cat, _content);
            YuUi.VLayout(body.gameObject, 0, 6f);
            _catBody[cat] = body;

            TextMeshProUGUI empty = YuUi.Text(body, "<color=#888888>" + hint + "\nNothing installed here yet - coming soon.</color>", 14f, YuUi.Dim, TextAlignmentOptions.MidlineLeft);
            _catEmpty[cat] = empty;

            // Bind returns the existing entry when the same section and key are already bound, so
            // the saved value is kept.
            ConfigEntry<bool> key = Plugin.Cfg.Bind("Menu", "Open_" + cat, cat == YuCategory.Small, "Is this menu section open?");
            Action toggle = () => key.Value = !key.Value;
            YuUi.Register(bar.rectTransform, bar, new Color(1f, 0.55f, 0.1f, 0.16f), new Color(1f, 0.55f, 0.1f, 0.3f), toggle, null, null);
            YuUi.Register(open.rectTransform, open, YuUi.Control, YuUi.ControlHover, toggle, null, null);
            _catOpen[cat] = key;
        }

        /// <summary>
        /// For each category, shows or hides its body, writes the enabled count into the title,
        /// turns the arrow and shows the hint only when the category has no cards. Five Small cards
        /// with two enabled give "SMALL MODS  2/5 on"; no cards give "soon".
        /// </summary>
        private void RefreshCategories()
        {
            foreach (KeyValuePair<YuCategory, RectTransform> pair in _catBody)
            {
                YuCategory cat = pair.Key;
                bool open = _catOpen[cat].Value;
                if (pair.Value.gameObject.activeSelf != open) pair.Value.gameObject.SetActive(open);

                int total = 0;
                int on = 0;
                foreach (Card card in _cards)
                {
                    if (card.m.Category != cat) continue;
                    total++;
                    if (card.m.Enabled.Value) on++;
                }

                string text = _catName[cat] + "  <size=70%><color=#bbbbbb>" + (total == 0 ? "soon" : on + "/" + total + " on") + "</color></size>";
                // The whole formatted string goes through YuLang.T and is compared first, so the
                // title is not rebuilt every frame.
                if (_catTitle[cat].text != YuLang.T(text)) _catTitle[cat].text = YuLang.T(text);

                // The arrow is rotated 180 degrees while the section is open.
                Quaternion rot = Quaternion.Euler(0f, 0f, open ? 180f : 0f);
                if (_catArrow[cat].localRotation != rot) _catArrow[cat].localRotation = rot;

                bool empty = total == 0;
                if (_catEmpty[cat].gameObject.activeSelf != empty) _catEmpty[cat].gameObject.SetActive(empty);
            }
        }

        /// <summary>
        /// Adds a card for a module that arrives after Build; before Build it does nothing, since
        /// Build makes cards for every module present then. A failure is logged once per module id.
        /// </summary>
        internal void OnModuleAdded(YuModule m)
        {
            if (!_built) return;
            try
            {
                _cards.Add(BuildCard(m));
            }
            catch (Exception e)
            {
                LogOnce("add " + m.Id, e);
            }
        }

        /// <summary>
        /// Builds one module card under its category body: a head row, a status line and a
        /// collapsed body with the description and the module's own settings. Clicking the icon,
        /// the arrow or the title toggles expanded. The checkbox flips Enabled and saves config at
        /// once.
        /// </summary>
        private Card BuildCard(YuModule m)
        {
            var c = new Card { m = m };

            Image box = YuUi.Box("Card." + m.Id, _catBody[m.Category], YuUi.Card);
            YuUi.VLayout(box.gameObject, 8, 4f);

            RectTransform head = YuUi.Rect("Head", box.transform);
            YuUi.HLayout(head.gameObject, 0, 8f);
            YuUi.Size(head, -1f, 30f, -1f);

            c.check = YuUi.Box("Check", head, YuUi.Control);
            YuUi.Size(c.check, 22f, 22f, -1f);
            // The mark is the checkbox's first child; RefreshMenu reaches it through GetChild(0),
            // so nothing may be added to the check before it.
            YuUi.Stretch(YuUi.Box("Mark", c.check.transform, YuUi.Orange).rectTransform, 4f, 4f, 4f, 4f);
            YuUi.Register(c.check.rectTransform, c.check, YuUi.Control, YuUi.ControlHover, () =>
            {
                m.Enabled.Value = !m.Enabled.Value;
                Plugin.Cfg.Save();
            }, null, null);

            Sprite icon = YuIcons.Get(m.Id);
            if (icon != null)
            {
                Image img = YuUi.Box("Icon", head, Color.white);
                img.sprite = icon;
                img.preserveAspect = true;
                YuUi.Size(img, 28f, 28f, -1f);
                YuUi.Register(img.rectTransform, null, Color.clear, Color.clear, () => c.expanded = !c.expanded, null, null);
            }

            c.title = YuUi.Text(head, m.Title, 20f, YuUi.TextCol, TextAlignmentOptions.MidlineLeft);
            c.title.enableWordWrapping = false;
            c.title.overflowMode = TextOverflowModes.Ellipsis;
            YuUi.Size(c.title, 60f, 30f, 1f);

            TextMeshProUGUI scope = YuUi.Text(head, m.HostOnly ? "<b><color=#ff9a1f>HOST ONLY</color></b>" : "<b><color=#5dff7a>ANY LOBBY</color></b>", 12f, YuUi.TextCol, TextAlignmentOptions.MidlineRight);
            scope.enableWordWrapping = false;
            YuUi.Size(scope, 76f, 30f, -1f);

            c.onOff = YuUi.Text(head, "", 15f, YuUi.TextCol, TextAlignmentOptions.MidlineRight);
            c.onOff.enableWordWrapping = false;
            YuUi.Size(c.onOff, 34f, 30f, -1f);

            Image open = YuUi.Box("Open", head, YuUi.Control);
            YuUi.Size(open, 28f, 26f, -1f);
            Image arrow = YuUi.Box("Arrow", open.transform, YuUi.TextCol);
            arrow.sprite = YuUi.Arrow;
            YuUi.Stretch(arrow.rectTransform, 5f, 5f, 4f, 4f);
            c.arrow = arrow.rectTransform;
            YuUi.Register(open.rectTransform, open, YuUi.Control, YuUi.ControlHover, () => c.expanded = !c.expanded, null, null);
            // Registered with the card's background image, so hovering the title highlights the
            // whole card.
            YuUi.Register(c.title.rectTransform, box, YuUi.Card, YuUi.CardHover, () => c.expanded = !c.expanded, null, null);

            c.status = YuUi.Text(box.transform, "", 14f, new Color(0.6f, 0.75f, 0.95f, 1f), TextAlignmentOptions.MidlineLeft);

            c.body = YuUi.Rect("Body", box.transform);
            YuUi.VLayout(c.body.gameObject, 2, 5f);
            YuUi.Text(c.body, "<b>" + m.Summary + "</b>", 17f, YuUi.TextCol, TextAlignmentOptions.MidlineLeft);
            foreach (string detail in m.Details)
                YuUi.Text(c.body, "<color=#ff9a1f>-</color> " + detail, 15f, YuUi.Dim, TextAlignmentOptions.MidlineLeft);
            YuUi.Text(c.body, m.HostOnly ? "<color=#ff9a1f>Works only when YOU are the host.</color>" : "<color=#5dff7a>Works everywhere, even in someone else's lobby.</color>", 15f, YuUi.TextCol, TextAlignmentOptions.MidlineLeft);
            YuUi.Size(YuUi.Box("Line", c.body, new Color(1f, 1f, 1f, 0.12f)), -1f, 1f, -1f);
            YuUi.Text(c.body, "<color=#999999>SETTINGS</color>", 13f, YuUi.Dim, TextAlignmentOptions.MidlineLeft);

            // The note's text is null while the module is enabled and the warning text while it is
            // off.
            c.settings = new YuSettings(c.body) { Interactable = () => true };
            c.settings.Note(() => m.Enabled.Value ? null : "<color=#ff9a1f><b>This module is OFF</b> - tick the box on the left to turn it on.</color>", 15f);
            // A module whose settings throw still gets its card, keeping whatever settings were
            // added before the exception.
            try
            {
                m.BuildSettings(c.settings);
            }
            catch (Exception e)
            {
                LogOnce("settings " + m.Id, e);
            }

            // Cards start collapsed; RefreshMenu shows the body once expanded becomes true.
            c.body.gameObject.SetActive(false);
            return c;
        }

        /// <summary>
        /// Syncs the open menu with current state each frame: the role line, the categories, then
        /// the cards, but only in open categories, so collapsed sections cost nothing. Each
        /// assignment is compared first to avoid rebuilding text meshes.
        /// </summary>
        private void RefreshMenu()
        {
            string role = (!Host.InGame ? "Main menu / singleplayer" : Host.IsHost ? "<color=#7CFC00>You are the HOST</color>" : "<color=#ffb347>You are a CLIENT</color>")
                + "   |   " + Plugin.MenuKey.Value + " to close";
            if (_roleText.text != YuLang.T(role)) _roleText.text = YuLang.T(role);

            RefreshCategories();

            foreach (Card card in _cards)
            {
                if (!_catOpen[card.m.Category].Value) continue;

                bool on = card.m.Enabled.Value;
                GameObject mark = card.check.transform.GetChild(0).gameObject;
                if (mark.activeSelf != on) mark.SetActive(on);

                Quaternion rot = Quaternion.Euler(0f, 0f, card.expanded ? 180f : 0f);
                if (card.arrow.localRotation != rot) card.arrow.localRotation = rot;

                string onOff = on ? "<color=#7CFC00>" + YuLang.T("ON") + "</color>" : "<color=#ff5555>" + YuLang.T("OFF") + "</color>";
                if (card.onOff.text != onOff) card.onOff.text = onOff;

                string status = null;
                // A Status getter that throws is treated as no status, which hides the line.
                try { status = card.m.Status; } catch { }
                bool hasStatus = !string.IsNullOrEmpty(status);
                if (card.status.gameObject.activeSelf != hasStatus) card.status.gameObject.SetActive(hasStatus);
                if (hasStatus && card.status.text != YuLang.T(status)) card.status.text = YuLang.T(status);

                if (card.body.gameObject.activeSelf != card.expanded) card.body.gameObject.SetActive(card.expanded);
                // Settings are refreshed only for expanded cards.
                if (card.expanded) card.settings.Refresh();
            }
        }

        /// <summary>
        /// Sizes the panel each frame as well as clamping it. Width is MenuWidth capped at the root
        /// width less 10. Height is the content plus 62 of top inset, the footer and 6 of padding,
        /// capped by MenuMaxHeight and the root height less 10, with a floor of 140. With 500 of
        /// content that is 62 + 500 + 22 + 6 = 590, cut to 450 if MenuMaxHeight is 450.
        /// </summary>
        private void DragPanel()
        {
            float rootW = YuUi.Root.rect.width;
            float rootH = YuUi.Root.rect.height;
            float width = Mathf.Min(Plugin.MenuWidth.Value, rootW - 10f);
            float wanted = 62f + _content.rect.height + FooterH + 6f;
            float height = Mathf.Min(wanted, Plugin.MenuMaxHeight.Value, rootH - 10f);
            height = Mathf.Max(height, 140f);

            Vector2 size = new Vector2(width, height);
            if (_panel.sizeDelta != size) _panel.sizeDelta = size;

            Vector2 pos = _panel.anchoredPosition;
            // Max(0, …) keeps each clamp range valid when the panel is larger than the root,
            // pinning it to the top-left.
            pos.x = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, rootW - width));
            pos.y = Mathf.Clamp(pos.y, -Mathf.Max(0f, rootH - height), 0f);
            if (_panel.anchoredPosition != pos) _panel.anchoredPosition = pos;

            // Without this, shrinking content, such as collapsing a section, would leave the view
            // scrolled past its end.
            float maxScroll = Mathf.Max(0f, _content.rect.height - _viewport.rect.height);
            if (_content.anchoredPosition.y > maxScroll)
                _content.anchoredPosition = new Vector2(0f, maxScroll);
        }

        /// <summary>
        /// Scrolls only while the mouse is over the viewport, moving 60 units per frame with any
        /// wheel input in the wheel's direction, whatever its size. A positive wheel value moves
        /// toward the top, and the offset stays within 0 to content height minus viewport height.
        /// </summary>
        private void Scroll()
        {
            if (!YuUi.Over(_viewport, YuUi.MousePos())) return;
            float wheel = YuUi.Wheel();
            if (Mathf.Abs(wheel) < 0.01f) return;

            float maxScroll = Mathf.Max(0f, _content.rect.height - _viewport.rect.height);
            Vector2 pos = _content.anchoredPosition;
            pos.y = Mathf.Clamp(pos.y - Mathf.Sign(wheel) * 60f, 0f, maxScroll);
            _content.anchoredPosition = pos;
        }

        /// <summary>
        /// Builds the full-screen modal: a dim shade stretched over the root and added to the
        /// blockers, registered with no callbacks. On it sits a red-bordered 900x620 box with
        /// title, body and an OK button. It starts hidden until UpdateWarning shows it.
        /// </summary>
        private void BuildWarning()
        {
            Image shade = YuUi.Box("LorraRo.Warning", YuUi.Root, new Color(0f, 0f, 0f, 0.55f));
            _warn = shade.rectTransform;
            YuUi.Stretch(_warn, 0f, 0f, 0f, 0f);
            YuUi.Blockers.Add(_warn);
            YuUi.Register(_warn, null, Color.clear, Color.clear, null, null, null);

            Image border = YuUi.Box("Border", _warn, new Color(0.9f, 0.15f, 0.15f, 1f));
            border.rectTransform.sizeDelta = new Vector2(900f, 620f);

            Image box = YuUi.Box("Box", border.transform, YuUi.Panel);
            YuUi.Stretch(box.rectTransform, 3f, 3f, 3f, 3f);
            box.color = new Color(0.12f, 0.12f, 0.14f, 0.97f);

            _warnTitleText = YuUi.Text(box.transform, "", 38f, new Color(1f, 0.25f, 0.25f), TextAlignmentOptions.Center);
            _warnTitleText.fontStyle = FontStyles.Bold;
            // The bottom inset of 494 leaves the title a 100-unit band at the top of the box: 620
            // − 6 of border − 20 − 494.
            YuUi.Stretch(_warnTitleText.rectTransform, 30f, 30f, 20f, 494f);

            _warnBodyText = YuUi.Text(box.transform, "", 23f, new Color(1f, 0.5f, 0.5f), TextAlignmentOptions.TopLeft);
            _warnBodyText.overflowMode = TextOverflowModes.Overflow;
            YuUi.Stretch(_warnBodyText.rectTransform, 40f, 40f, 130f, 100f);

            Image ok = YuUi.Button(box.transform, "OK", 220f, 64f, CloseWarning, 32f);
            ok.rectTransform.anchorMin = ok.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            ok.rectTransform.pivot = new Vector2(0.5f, 0f);
            ok.rectTransform.anchoredPosition = new Vector2(0f, 24f);
            ok.rectTransform.sizeDelta = new Vector2(220f, 64f);

            _warn.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the overlay when a warning is posted, moving it last among the root's children so
        /// it draws above the menu, and keeps the title and body in the current language.
        /// </summary>
        private void UpdateWarning()
        {
            if (_warn == null) return;

            bool open = WarningOpen;
            if (_warn.gameObject.activeSelf != open)
            {
                _warn.gameObject.SetActive(open);
                _warn.SetAsLastSibling();
            }

            if (open)
            {
                if (_warnTitleText.text != YuLang.T(_warnTitle)) _warnTitleText.text = YuLang.T(_warnTitle);
                if (_warnBodyText.text != YuLang.T(_warnBody)) _warnBodyText.text = YuLang.T(_warnBody);
            }
        }

        /// <summary>
        /// Clearing the text is all it takes; the overlay hides on the next UpdateWarning. Static,
        /// so both Update and the OK button can call it.
        /// </summary>
        private static void CloseWarning()
        {
            _warnTitle = null;
            _warnBody = null;
        }
    }
}
