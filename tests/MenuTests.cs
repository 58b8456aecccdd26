/*
 * Tests the mod's settings menu by driving it with simulated mouse and keyboard input and then
 * checking the displayed text, the saved cfg file and the game's input and cursor state. MenuPack
 * declares one of every settings widget and is registered once through Pack, so its card can be
 * found beside the built-in modules. The UI is looked up by hierarchy names such as Cat.*,
 * CatBody.*, Head/Check and Body/TextBox, and texts are matched exactly by their parsed form. The
 * plugin, its config and the pack persist from one test to the next. For that reason each test
 * records the section fold states, module flags and cursor state it touches and restores them
 * before it ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LorraRo.Tests;

/// <summary>A content pack's module with one of every settings widget, as a pack would build its card.</summary>
public class MenuPack : YuModule
{
    /// <summary>
    /// The Id is also the config section that Setup binds both entries under, and it is the name of
    /// the icon file that Pack writes before registering.
    /// </summary>
    public override string Id => "MenuPack";
    public override string Title => "Menu Pack";
    /// <summary>
    /// HostOnly is what the card test checks through its HOST ONLY label and its "Works only when
    /// YOU are the host." line.
    /// </summary>
    public override bool HostOnly => true;
    /// <summary>
    /// The Medium category puts this card in the Medium section, so every test that uses it opens
    /// that section first.
    /// </summary>
    public override YuCategory Category => YuCategory.Medium;
    protected override bool EnabledByDefault => false;
    public override string Description => "Settings widgets of a content pack.";
    public override string Summary => "Every settings widget.";
    public override string[] Details => new[] { "Shows each widget." };

    internal ConfigEntry<bool> Flag;
    internal ConfigEntry<float> Amount;
    /// <summary>
    /// These counters and indices are written by the widget callbacks, so a test can tell which
    /// callback ran and how often. Pressed and Picked start at -1 so that a press of index 0 can be
    /// told apart from no press at all.
    /// </summary>
    internal int Writes, Pressed = -1, Picked = -1, Clicks, Entered;
    /// <summary>
    /// DynamicButtons reads this list through a lambda. Tests change it in place and wait one frame
    /// to see the buttons follow.
    /// </summary>
    internal List<string> Items = new List<string>();
    /// <summary>
    /// NoteText starts null, which the Note test treats as hidden. Typed starts empty, so the text
    /// box first shows its placeholder.
    /// </summary>
    internal string NoteText, Typed = "";

    /// <summary>
    /// Setup binds both entries in the module's own section. BuildSettings reads them through these
    /// fields, so they must already be bound by the time the settings are built.
    /// </summary>
    protected override void Setup()
    {
        Flag = Config.Bind(Id, "Flag", false, "A flag.");
        Amount = Config.Bind(Id, "Amount", 0f, "An amount.");
    }

    public override void BuildSettings(YuSettings s)
    {
        s.Header("Pack header");
        s.Toggle("Pack flag", Flag);
        // The Sub's condition re-reads Flag, and the widget test sees "Flag is set" appear and
        // disappear as the toggle flips the entry.
        s.Sub(() => Flag.Value).Note(() => "Flag is set");
        // The setter counts its writes, which lets the test show that a press landing on the same
        // snapped value writes nothing. The formatter gives labels such as "Pack amount:  4 u".
        s.Slider("Pack amount", () => Amount.Value, v => { Amount.Value = v; Writes++; }, 0f, 11f, 4f, v => v.ToString("0") + " u");
        // The callback receives the button's index, so clicking "Beta" stores 1 in Pressed.
        s.Buttons(new[] { "Alpha", "Beta", "Gamma" }, i => Pressed = i, 80f);
        // The list is re-read through the first lambda, and the third lambda marks the picked
        // index as selected. With four items the test sees only the first three buttons.
        s.DynamicButtons(() => Items, i => Picked = i, i => i == Picked, 120f, 3);
        // The text is read through the lambda, and the Note test asserts it stays hidden while the
        // text is null or empty.
        s.Note(() => NoteText);
        s.Button("Pack button", () => Clicks++);
        // In the test, input stops at five characters, Enter bumps Entered once, and "type here"
        // shows while Typed is empty.
        s.TextInput(() => Typed, v => Typed = v, 5, () => Entered++, "type here");
    }
}

/// <summary>
/// All tests share one plugin, one cfg file and one installed pack, so each test puts back the fold
/// states, module flags and cursor state it changes.
/// </summary>
public class MenuTests
{
    /// <summary>
    /// This field is set on the first call to Pack. Later calls return it without registering the
    /// module again.
    /// </summary>
    private static MenuPack _pack;

    /// <summary>Installs the pack once, with an icon beside the plugin as a user would drop it there.</summary>
    private static MenuPack Pack()
    {
        // Returning early keeps Plugin.Register from running a second time for the same module.
        if (_pack != null) return _pack;
        World.Start();
        Ui.Open();
        // The icons folder sits beside the assembly that holds Plugin, and the file is named after
        // the pack's Id.
        string icons = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "icons");
        Directory.CreateDirectory(icons);
        string png = Path.Combine(icons, "MenuPack.png");
        // The bytes are written exactly as listed. The file only has to exist while the pack
        // registers and for the next two frames.
        File.WriteAllBytes(png, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 32, 0, 0, 0, 32 });
        _pack = new MenuPack();
        Plugin.Register(_pack);
        World.Frames(2);
        // The file is removed after registration and two frames. The folder is removed only if
        // nothing else is in it, so a folder that already held icons is left in place.
        File.Delete(png);
        if (!Directory.EnumerateFileSystemEntries(icons).Any()) Directory.Delete(icons);
        return _pack;
    }

    /// <summary>
    /// This matches the parsed text, which has its tags stripped, so the label
    /// "&lt;b&gt;two&lt;/b&gt;" is found by "two". It returns null when nothing matches, which is
    /// how tests assert that a text is gone. Inactive children are skipped because
    /// GetComponentsInChildren is called without true, so a folded card's body is not searched.
    /// </summary>
    private static TextMeshProUGUI Exact(Component under, string text) =>
        under.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(t => t.GetParsedText() == text);

    private static RectTransform Menu => (RectTransform)Ui.Canvas.Find("LorraRo.Menu");
    private static RectTransform Header => (RectTransform)Menu.Find("Inner/Header");
    private static RectTransform Content => (RectTransform)Ui.Viewport.Find("Content");
    /// <summary>
    /// The section bar and body are found by the category's enum name: YuCategory.Small gives
    /// "Cat.Small" and "CatBody.Small".
    /// </summary>
    private static Image Bar(YuCategory c) => Content.Find("Cat." + c).GetComponent<Image>();
    private static GameObject Body(YuCategory c) => Content.Find("CatBody." + c).gameObject;

    /// <summary>
    /// The bar's label is clicked only when the body's active state differs from the one wanted.
    /// Calling this twice therefore leaves the section as asked instead of toggling it back, and
    /// tests use it both to open a section and to restore the state they recorded.
    /// </summary>
    private static void OpenSection(YuCategory c, bool open)
    {
        if (Body(c).activeSelf != open) Ui.Click(Bar(c).GetComponentInChildren<TextMeshProUGUI>());
    }

    /// <summary>
    /// A frame passes after each of press, move and release, so the drag handlers see them as
    /// separate updates.
    /// </summary>
    private static void Drag(Vector2 from, Vector2 to)
    {
        InputState.MoveMouse(from);
        InputState.MouseDown();
        World.Frames(1);
        InputState.MoveMouse(to);
        World.Frames(1);
        InputState.MouseUp();
        World.Frames(1);
    }

    /// <summary>
    /// This is true while any text field holds keyboard focus, so typed keys go to that field.
    /// </summary>
    private static bool Focused => YuUi.Focused != null;

    [Fact]
    public void MenuKeyEscapeAndXOpenAndCloseTheMenuWhichHoldsGameInputAndTheCursor()
    {
        World.NewScene();
        MenuPack pack = Pack();
        Ui.Close();
        // The cursor's current state is kept for the final restore. It is then locked and hidden
        // as it would be during play.
        var cursor = (Cursor.lockState, Cursor.visible);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        InputManager im = InputManager.instance;

        Ui.Key(Key.Insert);
        Assert.True(Ui.IsOpen);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Cursor.lockState = CursorLockMode.Locked; // the game locks it again behind the menu
        World.Frames(1);
        // One frame after the game re-locks the cursor, it is free again, so the open menu keeps
        // unlocking it rather than doing so only once.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // While the menu is open, the control and aiming timers are held above zero and only the
        // listed keys are allowed. Movement, chat and the menu key still work, but Grab does not.
        Assert.True(im.disableControlsTimer > 0f && im.disableAimingTimer > 0f);
        Assert.Equal(new[] { InputKey.Movement, InputKey.Jump, InputKey.Sprint, InputKey.Crouch, InputKey.Tumble, InputKey.Map, InputKey.Chat, InputKey.PushToTalk, InputKey.Menu }, im.controlsAllowed);
        Assert.False(im.Allowed(InputKey.Grab));
        // The status line names the session (singleplayer, host or client) and then the menu key
        // that closes the menu.
        Assert.Equal("Main menu / singleplayer   |   Insert to close", Ui.Text("to close").GetParsedText());
        LevelScene.Multiplayer(true);
        World.Frames(1);
        Assert.Equal("You are the HOST   |   Insert to close", Ui.Text("to close").GetParsedText());
        LevelScene.Singleplayer();
        LevelScene.Multiplayer(false);
        World.Frames(1);
        Assert.Equal("You are a CLIENT   |   Insert to close", Ui.Text("to close").GetParsedText());
        LevelScene.Singleplayer();

        // A focused text field lets no key through and holds movement; the menu key and Escape type instead.
        bool medium = Body(YuCategory.Medium).activeSelf;
        // Medium's fold state was recorded just before this so it can be put back once the
        // text-field checks are done.
        OpenSection(YuCategory.Medium, true);
        Image card = Ui.OpenCard(pack);
        Ui.Click(card.transform.Find("Body/TextBox"));
        Assert.True(Focused);
        // A focused field empties the allowed-key list and also holds movement, which the plain
        // open menu lets through.
        Assert.Empty(im.controlsAllowed);
        Assert.True(im.disableMovementTimer > 0f);
        // Insert while typing leaves both the menu and the focus in place. Escape then drops only
        // the focus and leaves the menu open.
        Ui.Key(Key.Insert);
        Assert.True(Ui.IsOpen && Focused);
        Ui.Key(Key.Escape);
        Assert.True(Ui.IsOpen);
        Assert.False(Focused);
        OpenSection(YuCategory.Medium, medium);

        // Escape closes an open warning first, then the menu; closing saves the cfg and gives the cursor back.
        YuMenu.ShowWarning("Careful", "Something happened.");
        // The first Escape only closes the warning, which shows that the warning takes Escape
        // before the menu does.
        World.Frames(1);
        Ui.Key(Key.Escape);
        Assert.Null(Ui.Text("Careful"));
        Assert.True(Ui.IsOpen);
        // The cfg is deleted before closing, so finding it afterwards proves that closing the menu
        // writes it out again.
        string cfg = Path.Combine(Paths.ConfigPath, "yu.lorraro.cfg");
        File.Delete(cfg);
        Ui.Key(Key.Escape);
        Assert.False(Ui.IsOpen);
        Assert.True(File.Exists(cfg));
        // Closing gives back the locked, hidden cursor that was set before the menu opened.
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        // Ten frames pass before Grab is checked because the input timers held while the menu was
        // open need to run down first.
        World.Frames(10);
        Assert.True(im.Allowed(InputKey.Grab));

        Ui.Open();
        // The header's "X" label closes the menu just as the key does.
        Ui.Click(Exact(Header, "X"));
        Assert.False(Ui.IsOpen);
        (Cursor.lockState, Cursor.visible) = cursor;
    }

    [Fact]
    public void ACardsBoxTurnsItsModuleOnAndOffAndItsArrowTitleOrIconShowItsDetailsAndSettings()
    {
        World.NewScene();
        MenuPack pack = Pack();
        DoubleJumpModule dj = World.Module<DoubleJumpModule>();
        // The module is forced off so the card shows OFF and its off hint. The recorded value is
        // put back at the end.
        bool was = dj.Enabled.Value;
        dj.Enabled.Value = false;
        Ui.Open();
        bool small = Body(YuCategory.Small).activeSelf, medium = Body(YuCategory.Medium).activeSelf;
        OpenSection(YuCategory.Small, true);
        Image card = Ui.Card(dj);
        GameObject body = card.transform.Find("Body").gameObject;
        Transform arrow = card.transform.Find("Head/Open/Arrow");
        // The card is folded first if an earlier test left it open, so the clicks below start from
        // a known state.
        if (body.activeSelf) Ui.Click(card.transform.Find("Head/Open"));
        Assert.False(body.activeSelf);
        Ui.Click(card.transform.Find("Head/Open"));
        Assert.True(body.activeSelf);
        // The arrow turns to 180 degrees when the card opens and back to 0 when it folds. Clicking
        // the title toggles the card just as the Open button does.
        Assert.Equal(180f, arrow.localEulerAngles.z, 0.01f);
        Ui.Click(Exact(card, dj.Title));
        Assert.False(body.activeSelf);
        Assert.Equal(0f, arrow.localEulerAngles.z, 0.01f);
        Ui.Click(Exact(card, dj.Title));
        // This is every text of the open, off card. The last entry reads the current Extra value,
        // so the assert holds whatever that entry was left at.
        Assert.Equal(new[] { "Double Jump", "ANY LOBBY", "OFF", "Extra jumps: 0", "Jump again in the air.",
            "- Your jumps are done by your own game (the same way the Extra Jump upgrade works), so the host doesn't have to have the mod.",
            "- Works in any lobby.", "Works everywhere, even in someone else's lobby.", "SETTINGS",
            "This module is OFF - tick the box on the left to turn it on.", "Extra jumps in the air:  " + dj.Extra.Value }, Ui.Texts(card.transform));

        // The box turns it on (saved; Double Jump's tick then adds its jumps); ON and the status follow.
        Ui.Click(card.transform.Find("Head/Check"));
        // The box changes the module's config entry, not just the card's look.
        Assert.True(dj.Enabled.Value);
        // The pattern requires "Enabled = true" under the [DoubleJump] header. The [^\[]* part
        // stops the match from running into a later section's header.
        Assert.Matches(@"\[DoubleJump\][^\[]*\nEnabled = true", World.CfgText);
        Assert.True(card.transform.Find("Head/Check/Mark").gameObject.activeSelf);
        Assert.NotNull(Exact(card, "ON"));
        Assert.NotNull(Exact(card, "Extra jumps: " + dj.Extra.Value));
        Assert.Null(Ui.Text("This module is OFF", card.transform));
        // Off again: its OnToggled puts the game's jumps back at once.
        Ui.Click(card.transform.Find("Head/Check"));
        Assert.False(dj.Enabled.Value);
        // Turning the module off puts the controller's JumpExtra back to 0 in the same click.
        Assert.Equal(0, World.Scene.Controller.JumpExtra);
        Assert.NotNull(Exact(card, "OFF"));
        Assert.NotNull(Ui.Text("This module is OFF", card.transform));
        // This time the module is switched on through its config entry rather than the box, with
        // JumpExtra set beforehand. After one frame the card shows ON and the current extra count,
        // so the card follows the entry and not only its own clicks.
        World.Scene.Controller.JumpExtra = 3;
        dj.Enabled.Value = true;
        World.Frames(1);
        Assert.NotNull(Exact(card, "ON"));
        Assert.NotNull(Exact(card, "Extra jumps: " + dj.Extra.Value));
        dj.Enabled.Value = false;
        // Clicking the title again folds the card, leaving it as this test found it.
        Ui.Click(Exact(card, dj.Title));

        // A pack's card with an icon: the icon opens it; a host-only module says so.
        OpenSection(YuCategory.Medium, true);
        Image packCard = Ui.Card(pack);
        Transform icon = packCard.transform.Find("Head/Icon");
        // The body's state is recorded so the two icon clicks can be checked to toggle it and then
        // restore it, whichever way it started.
        bool open = packCard.transform.Find("Body").gameObject.activeSelf;
        Ui.Click(icon);
        Assert.NotEqual(open, packCard.transform.Find("Body").gameObject.activeSelf);
        Ui.Click(icon);
        Assert.Equal(open, packCard.transform.Find("Body").gameObject.activeSelf);
        Assert.NotNull(Exact(packCard, "HOST ONLY"));
        // Inactive children are searched too (true) because the host-only line lives in the body,
        // which may be folded.
        Assert.Contains("Works only when YOU are the host.", Ui.Card(pack).GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.GetParsedText()));

        OpenSection(YuCategory.Medium, medium);
        OpenSection(YuCategory.Small, small);
        dj.Enabled.Value = was;
        Ui.Close();
    }

    /// <summary>
    /// This builds the expected bar label: the name, two spaces, then "soon" if the category has no
    /// modules, or else enabled/total "on". For example, one of three Small modules on gives "SMALL
    /// MODS  1/3 on".
    /// </summary>
    private static string Count(YuCategory c, string name)
    {
        List<YuModule> ms = Plugin.Modules.Where(m => m.Category == c).ToList();
        return name + "  " + (ms.Count == 0 ? "soon" : ms.Count(m => m.Enabled.Value) + "/" + ms.Count + " on");
    }

    [Fact]
    public void SectionBarsAndArrowsFoldSectionsSavedAndCountTheModulesOn()
    {
        World.NewScene();
        Pack();
        Ui.Open();
        // The fold state of all three sections is recorded here and put back by the loop at the
        // end.
        var was = new[] { YuCategory.Small, YuCategory.Medium, YuCategory.Big }.ToDictionary(c => c, c => Body(c).activeSelf);
        OpenSection(YuCategory.Small, true);
        Transform arrow = Bar(YuCategory.Small).transform.Find("Open/Arrow");
        Assert.Equal(180f, arrow.localEulerAngles.z, 0.01f);
        // Folding through the bar's label writes Open_Small = false to the cfg straight away, so
        // the fold state survives a restart.
        Ui.Click(Bar(YuCategory.Small).GetComponentInChildren<TextMeshProUGUI>());
        Assert.False(Body(YuCategory.Small).activeSelf);
        Assert.Contains("Open_Small = false", World.CfgText);
        Assert.Equal(0f, arrow.localEulerAngles.z, 0.01f);
        // The arrow's parent, the Open button, unfolds the section just as the label does.
        Ui.Click(arrow.parent);
        Assert.True(Body(YuCategory.Small).activeSelf);
        Assert.Contains("Open_Small = true", World.CfgText);

        DoubleJumpModule dj = World.Module<DoubleJumpModule>();
        // Double Jump is flipped so one count differs from what it was. Checking after a frame
        // shows that the bar labels follow module state.
        bool on = dj.Enabled.Value;
        dj.Enabled.Value = !on;
        World.Frames(1);
        foreach ((YuCategory c, string name) in new[] { (YuCategory.Small, "SMALL MODS"), (YuCategory.Medium, "MEDIUM MODS"), (YuCategory.Big, "BIG MODS") })
        {
            OpenSection(c, true);
            Assert.Equal(Count(c, name), Bar(c).GetComponentInChildren<TextMeshProUGUI>().GetParsedText());
            // A category with no modules shows a placeholder line in its body instead of cards.
            bool empty = !Plugin.Modules.Any(m => m.Category == c);
            Assert.Equal(empty, Ui.Text("Nothing installed here yet", Body(c).transform) != null);
        }
        dj.Enabled.Value = on;
        foreach (var kv in was) OpenSection(kv.Key, kv.Value);
        Ui.Close();
    }

    [Fact]
    public void SettingsWidgetsOfAPacksCardShowAndSetTheirValuesByMouseAndKeys()
    {
        World.NewScene();
        MenuPack p = Pack();
        Ui.Open();
        bool medium = Body(YuCategory.Medium).activeSelf;
        OpenSection(YuCategory.Medium, true);
        Transform body = Ui.OpenCard(p).transform.Find("Body");

        // Header, Toggle (anywhere on its row) and the Sub it shows.
        Assert.NotNull(Exact(body, "Pack header"));
        Assert.Null(Exact(body, "Flag is set"));
        Ui.Click(Exact(body, "Pack flag"));
        Assert.True(p.Flag.Value);
        Assert.NotNull(Exact(body, "Flag is set"));
        // The click lands 26 units in from the row's left edge, away from the label text, to show
        // that the whole row toggles the flag.
        var row = (RectTransform)Exact(body, "Pack flag").transform.parent;
        Ui.ClickAt(row.TransformPoint(new Vector2(row.rect.xMin + 26f, row.rect.center.y)));
        Assert.False(p.Flag.Value);
        Assert.Null(Exact(body, "Flag is set"));

        // Slider: a press sets the snapped value once; a drag past the end clamps it.
        var track = (RectTransform)body.Find("SliderRow/Track");
        Ui.Show(track);
        // This maps a fraction of the track's width to a screen point at the track's vertical
        // centre. Fractions above 1 land past its right end.
        Vector2 At(float t) => track.TransformPoint(new Vector2(track.rect.xMin + t * track.rect.width, track.rect.center.y));
        p.Amount.Value = 0f;
        int writes = p.Writes;
        // 0.35 of the 0-11 range is 3.85, which the slider stores as 4 with one write.
        Ui.ClickAt(At(0.35f));
        Assert.Equal((4f, writes + 1), (p.Amount.Value, p.Writes));
        Assert.NotNull(Exact(body, "Pack amount:  4 u"));
        // 0.4 of the range is 4.4, which snaps to the same 4, so the write count does not change.
        Ui.ClickAt(At(0.4f));
        Assert.Equal(writes + 1, p.Writes);
        // Dragging from the middle to 1.5 track widths clamps at the maximum of 11, and the whole
        // drag adds only one write.
        Drag(At(0.5f), At(1.5f));
        Assert.Equal((11f, writes + 2), (p.Amount.Value, p.Writes));
        Assert.NotNull(Exact(body, "Pack amount:  11 u"));

        // Buttons and Button.
        Ui.Click(Exact(body, "Beta"));
        // "Beta" is the second label, so its index is 1.
        Assert.Equal(1, p.Pressed);
        int clicks = p.Clicks;
        Ui.Click(Exact(body, "Pack button"));
        Assert.Equal(clicks + 1, p.Clicks);

        // DynamicButtons: pooled, relabelled, the picked one highlighted; a note while empty.
        Transform dyn = body.Find("DynButtons");
        Assert.NotNull(Exact(body, "(nothing here right now)"));
        p.Items.AddRange(new[] { "one", "two", "three", "four" });
        World.Frames(1);
        // Four items are present but only three buttons are shown, in list order.
        Assert.Equal(new[] { "one", "two", "three" }, Ui.Texts(dyn));
        Assert.Null(Exact(body, "(nothing here right now)"));
        Ui.Click(Exact(dyn, "two"));
        Assert.Equal(1, p.Picked);
        // The mouse is moved away before the colours are checked, so hovering cannot change the
        // button's tint.
        InputState.MoveMouse(Vector2.zero);
        World.Frames(1);
        // The picked button's label is bold and its background is orange, while the others keep
        // YuUi.Control.
        Assert.Equal("<b>two</b>", Exact(dyn, "two").text);
        Assert.Equal(new Color(1f, 0.55f, 0.1f, 0.95f), Exact(dyn, "two").transform.parent.GetComponent<Image>().color);
        Assert.Equal(YuUi.Control, Exact(dyn, "one").transform.parent.GetComponent<Image>().color);
        // RemoveRange(1, 3) leaves only "one", and a frame later only that label is left.
        p.Items.RemoveRange(1, 3);
        World.Frames(1);
        Assert.Equal(new[] { "one" }, Ui.Texts(dyn));
        // The list is emptied so later tests find the empty-state note again.
        p.Items.Clear();

        // Note: hidden while its text is null or empty.
        Assert.Null(Exact(body, ""));
        p.NoteText = "Pack note";
        World.Frames(1);
        Assert.NotNull(Exact(body, "Pack note"));
        // Setting the text back to empty hides the note again, just as the first null did.
        p.NoteText = "";
        World.Frames(1);
        Assert.Null(Exact(body, "Pack note"));

        // TextInput: placeholder, typing up to the maximum, Backspace, Enter, a click elsewhere.
        Image box = body.Find("TextBox").GetComponent<Image>();
        TextMeshProUGUI shown = box.GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("type here", shown.GetParsedText());
        Ui.Click(box);
        Assert.True(Focused);
        // The tab is dropped and input stops at five characters, so "ab\tcdefg" becomes "abcde".
        // If the tab were kept, the result would have been "ab\tcd".
        InputState.Type("ab\tcdefg");
        World.Frames(1);
        Assert.Equal("abcde", p.Typed);
        Ui.Key(Key.Backspace);
        Assert.Equal("abcd", p.Typed);
        // StartsWith leaves room for anything drawn after the text in the box.
        Assert.StartsWith("abcd", shown.GetParsedText());
        int entered = p.Entered;
        // Enter runs the callback once and drops the focus.
        Ui.Key(Key.Enter);
        Assert.Equal(entered + 1, p.Entered);
        Assert.False(Focused);
        Ui.Click(box);
        // Clicking another label in the body also drops the focus.
        Ui.Click(Exact(body, "Pack header"));
        Assert.False(Focused);
        p.Typed = "";

        OpenSection(YuCategory.Medium, medium);
        Ui.Close();
    }

    [Fact]
    public void ThePanelDragsResizesFitsItsContentAndScrollsByTheWheel()
    {
        World.NewScene();
        Ui.Open();
        RectTransform panel = Menu;
        var was = new[] { YuCategory.Small, YuCategory.Medium, YuCategory.Big }.ToDictionary(c => c, c => Body(c).activeSelf);
        (int w0, int h0) = (Plugin.MenuWidth.Value, Plugin.MenuMaxHeight.Value);

        // Dragging the header moves the panel (saved on release), kept inside the screen.
        Plugin.MenuMaxHeight.Value = 500;
        // The height cap is lowered first, which keeps the panel small enough that the first
        // 300-unit drag stays on screen unclamped.
        World.Frames(1);
        Vector2 start = panel.anchoredPosition;
        // The grab point is 100 units inside the header's left edge, at mid height, clear of the
        // header's labels.
        Vector2 Grab() => Header.TransformPoint(new Vector2(Header.rect.xMin + 100f, Header.rect.center.y));
        Drag(Grab(), Grab() + new Vector2(300f, -10f));
        Assert.Equal(start + new Vector2(300f, -10f), panel.anchoredPosition);
        // MenuY is saved as the negated anchored y. Dragging down by 10 lowers the anchored y by
        // 10 and raises MenuY by 10.
        Assert.Equal(((int)start.x + 300, -(int)start.y + 10), (Plugin.MenuX.Value, Plugin.MenuY.Value));
        Assert.Contains("MenuX = " + ((int)start.x + 300), World.CfgText);
        Drag(Grab(), Grab() + new Vector2(5000f, -5000f));
        // A drag far past the corner clamps the panel to the bottom right of a 1920 by 1080
        // screen. The anchored x becomes 1920 minus the width, and y becomes minus (1080 minus the
        // height).
        Assert.Equal(new Vector2(1920f - panel.rect.width, -(1080f - panel.rect.height)), panel.anchoredPosition);
        Assert.Equal(1920 - (int)panel.rect.width, Plugin.MenuX.Value);
        // Dragging by the offset back to the recorded point returns the panel to its starting
        // position.
        Drag(Grab(), Grab() + start - panel.anchoredPosition);
        Assert.Equal(start, panel.anchoredPosition);

        // The corner grip resizes within 340-900 wide and a 200-1060 height cap.
        var grip = (RectTransform)panel.Find("Resize");
        // Moving the grip 100 left and 100 up narrows the panel by 100 and lowers the height cap
        // from 500 to 400.
        Drag(Ui.Center(grip), Ui.Center(grip) + new Vector2(-100f, 100f));
        Assert.Equal((w0 - 100, 400), (Plugin.MenuWidth.Value, Plugin.MenuMaxHeight.Value));
        Assert.Equal(new Vector2(w0 - 100, 400f), panel.rect.size);
        Assert.Contains("MenuMaxHeight = 400", World.CfgText);
        Drag(Ui.Center(grip), Ui.Center(grip) + new Vector2(-5000f, 5000f));
        // Huge drags in either direction clamp to 340 by 200 at the small end and 900 by 1060 at
        // the large end.
        Assert.Equal((340, 200), (Plugin.MenuWidth.Value, Plugin.MenuMaxHeight.Value));
        Drag(Ui.Center(grip), Ui.Center(grip) + new Vector2(5000f, -5000f));
        Assert.Equal((900, 1060), (Plugin.MenuWidth.Value, Plugin.MenuMaxHeight.Value));

        // The height follows the content up to the cap.
        foreach (YuCategory c in was.Keys) OpenSection(c, false);
        World.Frames(1);
        // With every section folded, the panel's height is 62 plus the content's height plus 28,
        // which stays under the 1060 cap.
        Assert.Equal(62f + Content.rect.height + 28f, panel.rect.height, 0.01f);
        OpenSection(YuCategory.Small, true);
        World.Frames(1);
        // Opening Small makes the content taller than the cap, so the height stops at 1060.
        Assert.Equal(1060f, panel.rect.height);
        Plugin.MenuWidth.Value = w0;
        Plugin.MenuMaxHeight.Value = h0;
        World.Frames(1);
        // The width and cap are restored first, and then the panel is dragged back to its starting
        // point.
        Drag(Grab(), Grab() + start - panel.anchoredPosition);

        // The wheel over the viewport scrolls 60 a notch within range; elsewhere it does nothing.
        InputState.MoveMouse(Ui.Center(Ui.Viewport));
        // This scrolls by the given notch until a frame leaves the content's y unchanged, meaning
        // it has reached one end of the range.
        void Wheel(float notch)
        {
            float before;
            do { before = Content.anchoredPosition.y; InputState.Scroll(notch); World.Frames(1); }
            while (Content.anchoredPosition.y != before);
        }
        void Top() => Wheel(1f);
        Top();
        Assert.Equal(0f, Content.anchoredPosition.y);
        // The point (1800, 500) lies outside the viewport, so a wheel notch there leaves the
        // content where it was.
        InputState.MoveMouse(new Vector2(1800f, 500f));
        InputState.Scroll(-1f);
        World.Frames(1);
        Assert.Equal(0f, Content.anchoredPosition.y);
        InputState.MoveMouse(Ui.Center(Ui.Viewport));
        InputState.Scroll(-1f);
        World.Frames(1);
        // A single notch over the viewport moves the content by 60.
        Assert.Equal(60f, Content.anchoredPosition.y);
        Wheel(-3f);
        // Scrolling down stops at the content's height minus the viewport's height.
        Assert.Equal(Content.rect.height - Ui.Viewport.rect.height, Content.anchoredPosition.y, 0.01f);

        // A box scrolled out of the viewport takes no click.
        Top();
        // This is the screen y of the viewport's bottom edge. Any check box lower than this is
        // scrolled out of view.
        float bottom = Ui.Viewport.TransformPoint(Ui.Viewport.rect.min).y;
        float CheckY(YuModule m) => Ui.Center((RectTransform)Ui.Card(m).transform.Find("Head/Check")).y;
        // The test uses the first Small module whose box starts more than 2 units below the
        // viewport.
        YuModule hidden = Plugin.Modules.First(m => m.Category == YuCategory.Small && CheckY(m) < bottom - 2f);
        // Scrolled until its box is just under the viewport, still on the screen.
        while (CheckY(hidden) < bottom - 60f) { InputState.MoveMouse(Ui.Center(Ui.Viewport)); InputState.Scroll(-1f); World.Frames(1); }
        // The loop stops once the box is within 60 of the viewport's bottom. It is then hidden by
        // the viewport but still on the screen.
        bool on = hidden.Enabled.Value;
        Ui.ClickAt(Ui.Center((RectTransform)Ui.Card(hidden).transform.Find("Head/Check")));
        // The module's state is unchanged, so a click on a box outside the viewport reaches
        // nothing.
        Assert.Equal(on, hidden.Enabled.Value);

        foreach (var kv in was) OpenSection(kv.Key, kv.Value);
        Ui.Close();
    }

    [Fact]
    public void TheGlobeSwitchesEveryTrackedTextToRussianWithACyrillicFallbackAndBack()
    {
        World.NewScene();
        DoubleJumpModule dj = World.Module<DoubleJumpModule>();
        bool was = dj.Enabled.Value;
        dj.Enabled.Value = false;
        Ui.Open();
        bool small = Body(YuCategory.Small).activeSelf;
        OpenSection(YuCategory.Small, true);
        // The header label that names the current language is the control that opens the language
        // popup.
        TextMeshProUGUI lang = Exact(Header, "English");
        var popup = (RectTransform)Menu.Find("Inner/Languages");
        Ui.Click(lang);
        Assert.True(popup.gameObject.activeSelf);
        // Picking Russian closes the popup, saves Language = ru and relabels the header, the
        // status line and the section bars.
        Ui.Click(Exact(popup, "Русский"));
        Assert.False(popup.gameObject.activeSelf);
        Assert.Contains("Language = ru", World.CfgText);
        Assert.Equal("Русский", lang.GetParsedText());
        Assert.StartsWith("Главное меню / одиночная игра", Ui.Text("   |   ").GetParsedText());
        Assert.StartsWith("МАЛЕНЬКИЕ МОДЫ", Bar(YuCategory.Small).GetComponentInChildren<TextMeshProUGUI>().GetParsedText());
        // A folded card's text, which nothing redraws but the switch.
        Image card = Ui.Card(dj);
        Assert.Contains("Прыгай ещё раз в воздухе.", card.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.GetParsedText()));
        // The card's OFF / ON, inside its colour, follows its box.
        Assert.NotNull(Exact(card, "ВЫКЛ"));
        Ui.Click(card.transform.Find("Head/Check"));
        Assert.NotNull(Exact(card, "ВКЛ"));
        // The main font has no 'Ж' of its own but finds it through its fallbacks (the second
        // argument), so Cyrillic is drawn by a fallback font.
        Assert.False(YuUi.Font.HasCharacter('Ж'));
        Assert.True(YuUi.Font.HasCharacter('Ж', true, true));

        // Switching back to English restores every tracked text, including the folded card's and
        // its current ON label.
        Ui.Click(lang);
        Ui.Click(Exact(popup, "English"));
        Assert.Contains("Language = en", World.CfgText);
        Assert.Equal("English", lang.GetParsedText());
        Assert.StartsWith("Main menu / singleplayer", Ui.Text("   |   ").GetParsedText());
        Assert.Contains("Jump again in the air.", card.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.GetParsedText()));
        Assert.NotNull(Exact(card, "ON"));
        Ui.Click(card.transform.Find("Head/Check"));
        Assert.NotNull(Exact(card, "OFF"));
        dj.Enabled.Value = was;
        OpenSection(YuCategory.Small, small);
        Ui.Close();
    }

    [Fact]
    public void ToastsShowAtTheTopAndFadeAndWarningsShowAboveTheMenuHoldingGameInputEightSeconds()
    {
        World.NewScene();
        Ui.Close();
        // This toast is given a 3 second life, but it is replaced before that runs out.
        YuMenu.Toast("First toast", 3f);
        World.Frames(1);
        var toast = (RectTransform)Ui.Canvas.Find("LorraRo.Toast");
        TextMeshProUGUI toastText = toast.GetComponentInChildren<TextMeshProUGUI>();
        Assert.True(toast.gameObject.activeSelf);
        Assert.Equal(("First toast", 1f), (toastText.GetParsedText(), toastText.alpha));
        // The toast's top centre sits at (960, 1010): centred across a 1920 screen and 70 below
        // its top edge.
        Assert.Equal(new Vector2(960f, 1010f), (Vector2)toast.TransformPoint(new Vector2(toast.rect.center.x, toast.rect.yMax)));
        // A second toast replaces the first and reuses the same object. After 0.75 of its 1 second
        // its alpha is near 0.5.
        YuMenu.Toast("Second toast", 1f);
        Engine.Run(0.75f);
        Assert.Equal("Second toast", toastText.GetParsedText());
        Assert.InRange(toastText.alpha, 0.45f, 0.55f);
        // After another 0.3 seconds, the 1 second has passed and the toast object is inactive.
        Engine.Run(0.3f);
        Assert.False(toast.gameObject.activeSelf);

        // A warning with the menu closed (at start, never yet opened): shown, the cursor freed, game input held
        // for its first 8 s only.
        Assert.True(World.WarningBeforeMenu);
        var cursor = (Cursor.lockState, Cursor.visible);
        YuMenu.ShowWarning("Heads up", "Another mod is installed.");
        World.Frames(1);
        var warn = (RectTransform)Ui.Canvas.Find("LorraRo.Warning");
        Assert.True(warn.gameObject.activeSelf);
        Assert.False(Menu.gameObject.activeSelf);
        Assert.NotNull(Exact(warn, "Heads up"));
        Assert.NotNull(Exact(warn, "Another mod is installed."));
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        InputManager im = InputManager.instance;
        // At 7.8 seconds the controls are still held. By 8.3 seconds the controls timer is 0,
        // while the warning stays up until OK is clicked.
        Engine.Run(7.8f);
        Assert.True(im.disableControlsTimer > 0f);
        Engine.Run(0.5f);
        Assert.Equal(0f, im.disableControlsTimer);
        Assert.True(warn.gameObject.activeSelf);
        Ui.Click(Exact(warn, "OK"));
        Assert.False(warn.gameObject.activeSelf);

        // Above the open menu, swallowing clicks meant for it; Escape closes it and leaves the menu open.
        Ui.Open();
        bool small = Body(YuCategory.Small).activeSelf;
        YuMenu.ShowWarning("Heads up", "Again.");
        World.Frames(1);
        // The warning is a later sibling of the menu, so it is drawn above it and takes pointer
        // hits first.
        Assert.True(warn.GetSiblingIndex() > Menu.GetSiblingIndex());
        // A click on the Small bar through the warning leaves the section's fold state unchanged.
        Ui.ClickAt(Ui.Center(Bar(YuCategory.Small).rectTransform));
        Assert.Equal(small, Body(YuCategory.Small).activeSelf);
        Ui.Key(Key.Escape);
        Assert.False(warn.gameObject.activeSelf);
        Assert.True(Ui.IsOpen);
        Ui.Close();
        (Cursor.lockState, Cursor.visible) = cursor;
    }

    [Fact]
    public void TheConflictGuardRunsTwoSecondsAfterStartAndOnceMoreTenSecondsLater()
    {
        World.Start();
        // Exactly two switch-offs are recorded. The first comes about 2 seconds after start and
        // the second 10 seconds after that, each allowed up to 1.5 frames at 60 fps of lateness.
        Assert.Equal(2, World.LimitSwitchedOffAt.Count);
        Assert.InRange(World.LimitSwitchedOffAt[0], 2f, 2f + 1.5f / 60f);
        Assert.InRange(World.LimitSwitchedOffAt[1] - World.LimitSwitchedOffAt[0], 10f, 10f + 1.5f / 60f);
    }
}
