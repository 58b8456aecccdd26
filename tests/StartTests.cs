/*
 * Starts the plugin through the chainloader and checks the menu it builds. The first test checks
 * that every module class in the plugin assembly is registered and has an Enabled key in the
 * config, that the open menu shows each module's title, and that a module registered later gets a
 * card under the Medium category. The second checks that starting without a game font logs a
 * notice and opens nothing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Xunit;

namespace LorraRo.Tests;

/// <summary>A content pack's module, as a pack would hand it to LorraRo.</summary>
public class PackModule : YuModule
{
    public override string Id => "TestPack";
    public override string Title => "Test Pack";
    public override bool HostOnly => false;
    /// <summary>
    /// The Medium category sets which category body the card must land under further down.
    /// </summary>
    public override YuCategory Category => YuCategory.Medium;
    protected override bool EnabledByDefault => false;
    public override string Description => "A content pack.";
    public override string Summary => "New monsters.";
    public override string[] Details => new[] { "Adds monsters." };
}

public class StartTests
{
    [Fact]
    public void TheChainloaderLoadsThePluginAndTheMenuKeyShowsACardPerModule()
    {
        World.Start();
        Assert.IsType<Plugin>(Chainloader.PluginInfos["yu.lorraro"].Instance);
        // Only classes from the plugin's own assembly are compared, so modules registered from
        // elsewhere, such as PackModule, cannot break the equality.
        var classes = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(YuModule))).Select(t => t.Name).OrderBy(n => n);
        Assert.Equal(classes, Plugin.Modules.Where(m => m.GetType().Assembly == typeof(Plugin).Assembly).Select(m => m.GetType().Name).OrderBy(n => n));
        string cfg = World.CfgText;
        Assert.Contains("[Menu]", cfg);
        // The pattern needs an Enabled line after each module's section header, with no other
        // section header between them.
        foreach (YuModule m in Plugin.Modules)
            Assert.Matches(new Regex(@"\[" + m.Id + @"\][^\[]*\nEnabled = (true|false)"), cfg);

        Ui.Open();
        Assert.True(Ui.IsOpen);
        foreach (YuModule m in Plugin.Modules)
            Assert.Contains(Ui.Card(m).GetComponentsInChildren<TMPro.TextMeshProUGUI>(true), t => t.GetParsedText() == m.Title);

        var pack = new PackModule();
        Plugin.Register(pack);
        // The card's position is checked only after two frames have run.
        World.Frames(2);
        Assert.True(Ui.Card(pack).transform.IsChildOf(Ui.Canvas.Find("LorraRo.Menu/Inner/Viewport/Content/CatBody.Medium")));
        Ui.Close();
    }

    [Fact]
    public void BeforeTheGameHasAFontTheMenuKeyLogsAndOpensNothing()
    {
        World.Start();
        Assert.False(World.OpenedWithoutFont);
        Assert.Contains(World.Log(), l => l.Contains("no game font found yet"));
    }
}
