using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorraRo.Tests;

/// <summary>A user's hands and eyes on the LorraRo menu: what is on screen, and mouse clicks on it.</summary>
internal static class Ui
{
    internal static RectTransform Canvas => YuUi.Root;

    /// <summary>Texts shown on the menu's canvas (active only), as parsed.</summary>
    internal static string[] Texts(Transform under = null) =>
        (under ?? Canvas).GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.GetParsedText()).ToArray();

    /// <summary>The first active text on the canvas that contains the given words.</summary>
    internal static TextMeshProUGUI Text(string contains, Transform under = null) =>
        (under ?? Canvas).GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(t => t.GetParsedText().Contains(contains));

    internal static Vector2 Center(RectTransform rt) => rt.TransformPoint(rt.rect.center);

    /// <summary>Scrolls the widget into view, clicks at its middle and lets two frames pass.</summary>
    internal static void Click(Component c)
    {
        if (c.transform.IsChildOf(Canvas.Find("LorraRo.Menu"))) Show(c);
        ClickAt(Center((RectTransform)c.transform));
    }

    internal static void ClickAt(Vector2 screen)
    {
        InputState.Click(screen);
        World.Frames(2);
    }

    internal static bool IsOpen => YuMenu.Instance != null && Canvas != null && Canvas.Find("LorraRo.Menu") != null
        && Canvas.Find("LorraRo.Menu").gameObject.activeSelf;

    internal static void Open() { if (!IsOpen) Key(UnityEngine.InputSystem.Key.Insert); }
    /// <summary>Folds the section OpenCard opened, then closes the menu.</summary>
    internal static void Close()
    {
        if (_openedBar != null) { Open(); Click(_openedBar); _openedBar = null; }
        if (IsOpen) Key(UnityEngine.InputSystem.Key.Insert);
    }

    private static Image _openedBar;

    /// <summary>Taps a key and lets two frames pass.</summary>
    internal static void Key(Key k)
    {
        InputState.Tap(k);
        World.Frames(2);
    }

    internal static RectTransform Viewport => (RectTransform)Canvas.Find("LorraRo.Menu/Inner/Viewport");

    /// <summary>Turns the mouse wheel over the menu until the widget's middle is inside the viewport.</summary>
    internal static void Show(Component c)
    {
        var rt = (RectTransform)c.transform;
        for (int i = 0; i < 200; i++)
        {
            Vector2 p = Center(rt);
            Rect view = Viewport.rect;
            Vector2 local = Viewport.InverseTransformPoint(p);
            if (local.y > view.yMax - 4f) InputState.Scroll(1f);
            else if (local.y < view.yMin + 4f) InputState.Scroll(-1f);
            else return;
            InputState.MoveMouse(Center(Viewport));
            World.Frames(1);
        }
    }

    /// <summary>A module's card: its box, found by the module's id.</summary>
    internal static Image Card(YuModule m) =>
        Canvas.GetComponentsInChildren<Image>(true).First(i => i.name == "Card." + m.Id);

    /// <summary>Opens the menu, the module's section if folded, and its card (by a click on its title).</summary>
    internal static Image OpenCard(YuModule m)
    {
        Open();
        Transform content = Viewport.Find("Content");
        if (!content.Find("CatBody." + m.Category).gameObject.activeSelf)
        {
            _openedBar = content.Find("Cat." + m.Category).GetComponent<Image>();
            Click(_openedBar);
        }
        Image card = Card(m);
        Transform body = card.transform.Find("Body");
        if (!body.gameObject.activeSelf) Click(Text(m.Title, card.transform));
        return card;
    }

    /// <summary>The button (a widget box) whose label contains the words, inside a card.</summary>
    internal static Image Button(Image card, string label) =>
        card.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.GetParsedText().Contains(label))
            .Select(t => t.transform.parent.GetComponent<Image>()).First(i => i != null);
}
