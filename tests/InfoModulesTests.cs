/*
 * Drives the game's information modules through a simulated level and checks what each one draws:
 * world-space tags, GUI dots, HUD labels, a recap panel, radar arrows and laser lines. Each test
 * builds a scene, adds enemies, players, valuables or extraction points, and enables one module
 * through its card checkbox or its Enabled setting. It then advances frames or engine time and
 * reads the drawn output back. Shared helpers find HUD labels, toggle modules through the menu,
 * and compare colors or positions within a tolerance. One test loads a second plugin that stands
 * in for another dead-players mod, to check that the module switches it off.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LorraRo.Tests;

/// <summary>Another dead-players list a player may have installed: a screen label of its own, kept up by a patch.</summary>
[BepInPlugin("modder5.ListDeadPlayers", "ListDeadPlayers", "1.0.0")]
public class ListDeadPlayersMod : BaseUnityPlugin
{
    /// <summary>
    /// Counts how often the patched death RPC reached this plugin's postfix; if it stays at zero,
    /// the patch was removed.
    /// </summary>
    internal static int DeathsSeen;
    /// <summary>
    /// Created in Awake and kept across scene loads, so a module that takes over can be seen
    /// switching it off through Label.
    /// </summary>
    private GameObject screenLabel;
    internal GameObject Label => screenLabel;

    private void Awake()
    {
        screenLabel = new GameObject("ListDeadPlayers.Label");
        DontDestroyOnLoad(screenLabel);
        // The patch is registered under the plugin's own GUID, so this plugin's patches can be
        // found and removed by that id.
        new Harmony(Info.Metadata.GUID).PatchAll(typeof(ListDeadPlayersPatch));
    }
}

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
public static class ListDeadPlayersPatch
{
    /// <summary>
    /// Runs after every death RPC while the patch is applied.
    /// </summary>
    private static void Postfix() => ListDeadPlayersMod.DeathsSeen++;
}

/// <summary>Monster Name Tags, Compass Radar, Dead Players List, Death Recap, Kill Feed, Level Timer, Valuable Info,
/// Sound Radar and Laser Sight.</summary>
public class InfoModulesTests
{
    /// <summary>A HUD label of that name while it shows, else null.</summary>
    private static TextMeshProUGUI Hud(string name)
    {
        // Only a child of the HUD root with exactly this name is considered. An inactive label
        // counts as absent, so tests can check hidden and missing alike with Assert.Null.
        Transform t = World.Scene.Hud.Find(name);
        return t != null && t.gameObject.activeInHierarchy ? t.GetComponent<TextMeshProUGUI>() : null;
    }

    /// <summary>Ticks the module's box on its card and closes the menu (an open menu makes frames slow).</summary>
    private static void On(YuModule m)
    {
        // The checkbox flips the current state, so this helper assumes the module starts disabled;
        // the assertion catches a second call.
        Ui.Click(Ui.OpenCard(m).transform.Find("Head/Check"));
        Assert.True(m.Enabled.Value);
        // The menu is closed before any time is advanced because frames run slower while it is
        // open.
        Ui.Close();
    }

    private static void Off(YuModule m)
    {
        // Same click as On, expecting the module to end disabled; tests call it last so the shared
        // setting is left off.
        Ui.Click(Ui.OpenCard(m).transform.Find("Head/Check"));
        Assert.False(m.Enabled.Value);
        Ui.Close();
    }

    /// <summary>
    /// Compares every channel, alpha included, so a color that differs only in opacity still fails;
    /// the message prints both values.
    /// </summary>
    private static void Near(Color expected, Color actual, float tolerance = 0.01f) =>
        Assert.True(Mathf.Abs(expected.r - actual.r) < tolerance && Mathf.Abs(expected.g - actual.g) < tolerance
            && Mathf.Abs(expected.b - actual.b) < tolerance && Mathf.Abs(expected.a - actual.a) < tolerance, $"{expected} != {actual}");

    /// <summary>
    /// Uses Euclidean distance under 0.01 units, which also suits anchored UI positions passed as
    /// Vector3.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{expected} != {actual}");

    [Fact]
    public void MonsterTagsShowNameDistanceHealthAndStateFadingWithDistance()
    {
        // Four enemies straight ahead at 5, 16, 25 and 40 m, one in each band of the fade rule
        // checked below.
        LevelScene s = World.NewScene();
        EnemyParent hunter = s.AddEnemy("Hunter", new Vector3(0f, 0f, 5f));
        // The localized name replaces the object name, so the tag reads Huntsman rather than
        // Hunter.
        hunter.enemyNameLocalized = new UnityEngine.Localization.LocalizedString("Huntsman");
        EnemyParent headman = s.AddEnemy("Headman", new Vector3(0f, 0f, 16f));
        EnemyParent clown = s.AddEnemy("Clown", new Vector3(0f, 0f, 25f));
        EnemyParent robe = s.AddEnemy("Robe", new Vector3(0f, 0f, 40f));
        // Chase shows as HUNTING and a running stun timer as STUNNED on the tag's second line.
        hunter.Enemy.CurrentState = EnemyState.Chase;
        headman.Enemy.stunTimer = 30f;
        var m = World.Module<MonsterTagsModule>();
        On(m);
        // Sixty frames give the module time to scan and build one tag per enemy.
        World.Frames(60);

        // Each tag records its target enemy, so Single fails if an enemy has no tag or two.
        MonsterTag Tag(EnemyParent e) => s.WorldUi.GetComponentsInChildren<MonsterTag>().Single(t => t.Target == e);
        TextMeshProUGUI Text(EnemyParent e) => Tag(e).GetComponentInChildren<TextMeshProUGUI>();
        void Alphas(EnemyParent e, float text, float dot)
        {
            Assert.Equal(text, Text(e).color.a, 2);
            Assert.Equal(dot, Tag(e).GetComponentInChildren<Image>().color.a, 2);
        }
        Assert.Equal("Tagged monsters: 4", m.Status);
        // Full health is drawn green; GetParsedText strips the color tags, while text keeps them.
        Assert.Equal("Huntsman 5m\n100/100 HP  HUNTING", Text(hunter).GetParsedText());
        Assert.Contains("<color=#7CFC00>100/100 HP", Text(hunter).text);
        Assert.Equal("Headman 16m\n100/100 HP  STUNNED", Text(headman).GetParsedText());
        // Full up to 12 m, fading to nothing at 20 m, a red dot beyond up to 30 m.
        Alphas(hunter, 0.9f, 0f);
        // At 16 m the text alpha is 0.9 × (20 − 16) / 8 = 0.45. The dot rises 0.4 per 8 m from 12
        // m and is capped at 0.4: 16 m gives 0.2, 25 m gives the cap, and 40 m is past 30 m, so
        // nothing shows.
        Alphas(headman, 0.45f, 0.2f);
        Alphas(clown, 0f, 0.4f);
        Alphas(robe, 0f, 0f);

        // Half the health is gone, leaving 50/100, drawn yellow.
        hunter.Enemy.Health.HurtRPC(50, Vector3.forward);
        World.Frames(2);
        Assert.Contains("<color=#ffd23f>50/100 HP", Text(hunter).text);
        // A client is never told of health: it mirrors the hits it sees, less the resistance.
        LevelScene.Multiplayer(host: false);
        // With resistance 0.25 the 40-point hit counts as 30, so the mirrored health goes from 50
        // to 20. The tilde marks it as an estimate, and 20/100 is drawn red.
        hunter.Enemy.Health.damageResistance = 0.25f;
        hunter.Enemy.Health.HurtRPC(40, Vector3.forward);
        World.Frames(2);
        Assert.Contains("<color=#ff4040>~20/100 HP", Text(hunter).text);

        // Turning the setting off removes every tag within one frame rather than hiding them.
        m.Enabled.Value = false;
        World.Frames(1);
        Assert.Empty(s.WorldUi.GetComponentsInChildren<MonsterTag>());
        m.Enabled.Value = true;
        Engine.Run(1.1f);                       // the next scan
        // Re-enabling rebuilds all four tags, but only on that scan.
        Assert.Equal(4, s.WorldUi.GetComponentsInChildren<MonsterTag>().Length);
        // A menu scene has no enemies, so the status read from the card drops to zero.
        World.NewScene("Level - Main Menu");
        World.Frames(2);
        Assert.Equal("Tagged monsters: 0", Ui.Text("Tagged monsters", Ui.OpenCard(m).transform).GetParsedText());
        Off(m);
    }

    [Fact]
    public void CompassDrawsWhatIsInFrontWithLettersAndFloorArrows()
    {
        // The player stands at the origin facing +z. Two enemies are ahead and one behind, a
        // living and a dead teammate are ahead to either side, and four extraction points are in
        // different states.
        LevelScene s = World.NewScene();
        s.AddEnemy("Near", new Vector3(0f, 0f, 20f));
        s.AddEnemy("Far", new Vector3(0f, 0f, 100f));
        s.AddEnemy("Behind", new Vector3(0f, 0f, -10f));
        s.AddPlayer("Bob", new Vector3(10f, 0f, 10f));
        s.AddPlayer("Dan", new Vector3(-10f, 0f, 10f)).PlayerDeathRPC(-1);
        s.AddExtractionPoint(new Vector3(20f, 0f, 20f), ExtractionPoint.State.Active);
        s.AddExtractionPoint(new Vector3(-20f, 0f, 20f), ExtractionPoint.State.Extracting);
        s.AddExtractionPoint(new Vector3(0f, 0f, 30f), ExtractionPoint.State.Complete);
        // This point is 5 m up, so it also gets a floor-arrow mark. Its horizontal distance of 10
        // m alone places its dot.
        s.AddExtractionPoint(new Vector3(0f, 5f, 10f), ExtractionPoint.State.Active);
        var m = World.Module<CompassModule>();
        m.Enabled.Value = true;
        World.Frames(2);

        // 1920x1080: the dome is 460x90 with its flat edge at y 944; a dot sits at frac = dist/40 of it toward its angle.
        GUI.Drawing[] dots = GUI.Drawn.Where(d => d.texture.width == 32).ToArray();
        // A dot is matched by a center within half a pixel and by its width, so markers sharing a
        // spot stay apart by size.
        GUI.Drawing Dot(float x, float y, float size) => dots.Single(d => Vector2.Distance(d.rect.center, new Vector2(x, y)) < 0.5f && Mathf.Abs(d.rect.width - size) < 0.01f);
        // A ring texture is hollow: its center pixel is fully transparent, while a filled dot's is
        // not.
        bool Ring(GUI.Drawing d) => ((Texture2D)d.texture).GetPixel(16, 16).a == 0f;
        // The first drawing is the dome: 460 × 90, centered on x 960, with its bottom edge at 854
        // + 90 = 944.
        Assert.Equal(new Rect(730f, 854f, 460f, 90f), GUI.Drawn[0].rect);
        // Nine dots: you, two monsters, two teammates and four extraction points. The enemy behind
        // and the truck add none.
        Assert.Equal(9, dots.Length);
        Assert.All(dots, d => Assert.True(d.rect.center.y <= 944f));   // nothing behind: the monster and the truck
        // Your own dot sits just above the flat edge rather than on it.
        Near(Color.white, Dot(960f, 941f, 11f).color);                                // you
        // The dome's radius works out to about 223.1 px across and 85.5 px up. The monster 20 m
        // ahead has frac 20/40 = 0.5, so y = 944 − 0.5 × 85.5 = 901.25.
        Near(new Color(1f, 0.25f, 0.25f), Dot(960f, 901.25f, 13.2f).color);             // monster 20 m ahead
        // At 100 m frac would be 2.5; it is clamped to 1, giving y = 944 − 85.5 = 858.5, with a
        // smaller dot at 0.6 alpha.
        Near(new Color(1f, 0.25f, 0.25f, 0.6f), Dot(960f, 858.5f, 8.8f).color);         // monster past Range, on the rim
        // The teammate at (10, 0, 10) is 14.14 m away (frac 0.354) at 45°. So x = 960 + 0.354 ×
        // 0.707 × 223.1 = 1015.775 and y = 944 − 0.25 × 85.5 = 922.625.
        Near(new Color(0.3f, 0.65f, 1f), Dot(1015.775f, 922.625f, 12f).color);          // teammate ahead-right
        GUI.Drawing head = Dot(904.225f, 922.625f, 12f);                               // dead teammate's head ahead-left
        Near(new Color(0.72f, 0.72f, 0.72f, 0.95f), head.color);
        // Points 28.28 m away on the diagonals give frac 0.707, offsets of ±111.55 across and
        // 42.75 up. The completed point 30 m straight ahead gives frac 0.75, so y = 879.875.
        GUI.Drawing closed = Dot(1071.55f, 901.25f, 13.8f), opened = Dot(848.45f, 901.25f, 13.8f), done = Dot(960f, 879.875f, 13.8f);
        // An active point is a filled dot; extracting and completed points are rings.
        Assert.Equal((false, true, true), (Ring(closed), Ring(opened), Ring(done)));
        Near(new Color(0.3f, 1f, 0.42f), closed.color);
        // The extracting ring's alpha varies over time, so only a range is checked.
        Assert.InRange(opened.color.a, 0.25f, 1f);
        Near(new Color(0.2f, 0.55f, 0.28f, 0.45f), done.color);
        // The raised point 10 m ahead is a filled dot, like the other active one.
        Assert.False(Ring(Dot(960f, 922.625f, 13.8f)));
        string[] marks = { "N", "E", "S", "W", "^", "v" };
        TextMeshProUGUI[] Marks() => Ui.Canvas.GetComponentsInChildren<TextMeshProUGUI>().Where(t => marks.Contains(t.text)).ToArray();
        // Facing north, only the N letter and the green up-arrow for the raised point are in the
        // front half. Ordinal sorting puts N before ^.
        Assert.Equal(new[] { "N", "^" }, Marks().Select(t => t.text).OrderBy(t => t, System.StringComparer.Ordinal));
        Near(new Color(0.3f, 1f, 0.42f), Marks().Single(t => t.text == "^").color);

        // Turning to face south swaps the front and back halves of the world.
        s.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        World.Frames(2);
        Assert.Contains("S", Marks().Select(t => t.text));
        Assert.DoesNotContain("N", Marks().Select(t => t.text));
        // After the turn, the truck that was behind draws at the 20 m spot (frac 0.5): a large
        // ring and a small filled dot on one center.
        GUI.Drawing[] truck = GUI.Drawn.Where(d => d.texture.width == 32 && Vector2.Distance(d.rect.center, new Vector2(960f, 901.25f)) < 0.5f).ToArray();
        // Widths are rounded to two decimals so float error cannot fail the comparison.
        Assert.Equal(new[] { (true, 16.8f), (false, 7.56f) }, truck.Select(d => (Ring(d), Mathf.Round(d.rect.width * 100f) / 100f)));
        // Only RGB is compared; each of the two parts may have its own alpha.
        Assert.All(truck, d => Near(new Color(0.3f, 1f, 0.42f, d.color.a), d.color));

        m.Enabled.Value = false;
        World.Frames(2);
        // Disabling clears both the GUI drawings and the letter labels.
        Assert.Empty(GUI.Drawn);
        Assert.Empty(Marks());
        m.Enabled.Value = true;
        // In the lobby scene the compass draws nothing, even while enabled.
        World.NewScene("Level - Lobby");
        World.Frames(2);
        Assert.Empty(GUI.Drawn);
        Assert.Empty(Marks());
        m.Enabled.Value = false;
    }

    [Fact]
    public void DeadPlayersListsTheDeadNoticesLeaversAndTakesOverListDeadPlayers()
    {
        LevelScene s = World.NewScene();
        var other = (ListDeadPlayersMod)Chainloader.Load(typeof(ListDeadPlayersMod)).Instance;
        LevelScene.Multiplayer(host: true);
        // Each joined player gets a remote network player, so removing that network player later
        // models leaving.
        PlayerAvatar Join(string name) => s.AddPlayer(name, Vector3.zero, false, PhotonNetwork.AddRemotePlayer(name));
        // The names include markup and a blank name, to check how the list shows them.
        PlayerAvatar[] dead = { Join("Bob"), Join("<b>Mal</noparse><color=red>"), Join(" "), Join("Eve") };
        var m = World.Module<DeadPlayersModule>();
        On(m);
        // The message reports that one patch of the other plugin was removed.
        string took = "Dead Players List took over from ListDeadPlayers (1 patches off).";
        Assert.Contains(took, World.Log());
        // Its label is deactivated, leaving only this module's list on screen.
        Assert.False(other.Label.activeSelf);

        foreach (PlayerAvatar p in dead) p.PlayerDeathRPC(-1);
        // The other plugin's postfix never ran, which shows its patch is really gone.
        Assert.Equal(0, ListDeadPlayersMod.DeathsSeen);
        World.Frames(20);
        // Five players count: the local one plus four joined. The markup name is shown literally,
        // minus the closing noparse tag, so it cannot break out of the list. The blank name shows
        // as a question mark.
        Assert.Equal("Dead: 4/5\nBob\n<b>Mal<color=red>\n?\nEve", Hud("LorraRo.DeadPlayers").GetParsedText());
        Assert.Equal("Alive: 1/5", m.Status);

        // Removing the network owner of the last dead player makes that player leave.
        PhotonNetwork.RemovePlayer(dead[3].photonView.Owner);
        World.Frames(20);
        // A leave notice goes on top, and both counts drop by one because the leaver is neither
        // dead nor present any more.
        Assert.Equal("Eve left the lobby\nDead: 3/4\nBob\n<b>Mal<color=red>\n?", Hud("LorraRo.DeadPlayers").GetParsedText());
        // After 7 s the notice is gone, and the list starts with the count again.
        Engine.Run(7f);
        Assert.StartsWith("Dead: 3/4", Hud("LorraRo.DeadPlayers").GetParsedText());
        Image card = Ui.OpenCard(m);
        // The card button shows a sample notice without anyone leaving.
        Ui.Click(Ui.Button(card, "Test notice"));
        Assert.StartsWith("Test player left the lobby\n", Hud("LorraRo.DeadPlayers").GetParsedText());

        World.NewScene("Level - Main Menu");
        World.Frames(20);
        // Outside a level the HUD label is hidden.
        Assert.Null(Hud("LorraRo.DeadPlayers"));
        // Toggling off and on again does not repeat the take-over: the log still holds that
        // message once.
        Ui.Click(card.transform.Find("Head/Check"));
        Ui.Click(card.transform.Find("Head/Check"));
        Assert.Single(World.Log(), took);
        Off(m);
    }

    /// <summary>
    /// Builds a damage source under the given parent, so a hit is credited to that parent: an
    /// enemy, a valuable or a named trap.
    /// </summary>
    private static HurtCollider Hurter(Transform parent, int damage)
    {
        var go = new GameObject("Hurt Collider");
        go.transform.SetParent(parent, false);
        HurtCollider h = go.AddComponent<HurtCollider>();
        h.playerDamage = damage;
        return h;
    }

    [Fact]
    public void DeathRecapShowsWhoKilledYouAndTheLastHits()
    {
        LevelScene s = World.NewScene();
        s.AddEnemy("Huntsman", new Vector3(0f, 0f, 5f));
        HurtCollider bite = Hurter(s.AddEnemy("Headman", new Vector3(3f, 0f, 5f)).Enemy.transform, 5);
        // A valuable thrown at the player is reported by its short name, Vase.
        HurtCollider thrown = Hurter(s.AddValuable("Valuable_Vase(Clone)", new Vector3(1f, 0f, 1f), 1000f).transform, 5);
        // The trap is named from its object name, with the underscore shown as a space.
        HurtCollider trap = Hurter(new GameObject("Spike_Trap").transform, 5);
        var m = World.Module<DeathRecapModule>();
        On(m);
        PlayerHealth hp = s.Player.playerHealth;

        hp.Hurt(5, false);            // more than 20 s before death
        // Running 21 s pushes that first hit outside the 20 s window, so it appears neither in the
        // rows nor in the total.
        Engine.Run(21f);
        for (int i = 0; i < 2; i++)
        {
            // A hit with enemy index 0 is credited to the first enemy, Huntsman. A plain Hurt with
            // no source shows as fall / impact.
            hp.Hurt(5, false, 0);
            bite.PlayerHurt(s.Player);
            thrown.PlayerHurt(s.Player);
            trap.PlayerHurt(s.Player);
            hp.Hurt(5, false);
            Engine.Run(0.5f);
        }
        // HP is 45 by now, so the 60-point blow is listed as −45; it kills and decides who is
        // named as the killer.
        hp.Hurt(60, false, 0);
        World.Frames(2);
        Transform panel = Ui.Canvas.Find("LorraRo.DeathRecap");
        Assert.True(panel == null || !panel.gameObject.activeSelf);   // a beat first
        // After 0.3 s more the panel is shown.
        Engine.Run(0.3f);
        panel = Ui.Canvas.Find("LorraRo.DeathRecap");
        Assert.True(panel.gameObject.activeSelf);
        // Each iteration takes 25 HP: 100 → 95 before the window, then down through 90, 85 … 45,
        // and a final −45 to 0. The rows hold only the ten latest hits, so the first in-window hit
        // (to 90) has no row but still counts in the 95 total. Times are seconds before death: 1.0
        // s for the first loop, 0.5 s for the second.
        string[] recap =
        {
            "KILLED BY HUNTSMAN",
            "dmg   from                     before death   HP",
            "-5    Headman   1.0s   85",
            "-5    Vase   1.0s   80",
            "-5    Spike Trap   1.0s   75",
            "-5    fall / impact   1.0s   70",
            "-5    Huntsman   0.5s   65",
            "-5    Headman   0.5s   60",
            "-5    Vase   0.5s   55",
            "-5    Spike Trap   0.5s   50",
            "-5    fall / impact   0.5s   45",
            "-45   Huntsman   0.0s   0",
            "",
            "95 damage in 1.0s",
        };
        Assert.Equal(recap, panel.GetComponentInChildren<TextMeshProUGUI>().GetParsedText().Split('\n'));

        Engine.Run(15.1f);                     // Stays on screen: 15 s
        Assert.False(panel.gameObject.activeSelf);
        Image card = Ui.OpenCard(m);
        // The card can reopen the last recap and close it on demand.
        Ui.Click(Ui.Button(card, "Show last recap again"));
        Assert.True(panel.gameObject.activeSelf);
        Ui.Click(Ui.Button(card, "Close recap"));
        Assert.False(panel.gameObject.activeSelf);
        Ui.Click(Ui.Button(card, "Show last recap again"));
        Ui.Close();
        // After a revive, a heal and a small non-lethal hit, the reopened recap is still up 1.5 s
        // later and gone one second after that.
        s.Player.ReviveRPC(false);
        hp.Heal(50);
        hp.Hurt(5, false);
        Engine.Run(1.5f);
        Assert.True(panel.gameObject.activeSelf);
        Engine.Run(1f);
        Assert.False(panel.gameObject.activeSelf);
        Off(m);
    }

    [Fact]
    public void KillFeedShowsDeathsRevivesKillsAndBigPickups()
    {
        LevelScene s = World.NewScene();
        LevelScene.Multiplayer(host: true);
        EnemyParent hunter = s.AddEnemy("Huntsman", new Vector3(0f, 0f, 10f));
        EnemyParent robe = s.AddEnemy("Robe", new Vector3(5f, 0f, 10f));
        // Two teammates stand to the sides. Valuables worth $6 200, $4 999 and $9 000 test the
        // pickup threshold.
        PlayerAvatar bob = s.AddPlayer("Bob", new Vector3(2f, 0f, 0f)), eve = s.AddPlayer("Eve", new Vector3(-2f, 0f, 0f));
        PhysGrabObject vase = s.AddValuable("Valuable_Vase", new Vector3(1f, 0f, 1f), 6200f).GetComponent<PhysGrabObject>();
        PhysGrabObject cup = s.AddValuable("Valuable_Cup", new Vector3(1f, 0f, 2f), 4999f).GetComponent<PhysGrabObject>();
        PhysGrabObject piano = s.AddValuable("Valuable_Piano", new Vector3(1f, 0f, 3f), 9000f).GetComponent<PhysGrabObject>();
        var m = World.Module<KillFeedModule>();
        On(m);
        string[] Feed() => Hud("LorraRo.KillFeed").GetParsedText().Split('\n');
        HurtCollider bite = Hurter(hunter.Enemy.transform, 100);
        // Setting enemyHost lets the feed name the monster as the killer.
        bite.enemyHost = hunter.Enemy;

        bite.PlayerHurt(bob);
        // A death with no source shows as a plain died line.
        eve.playerHealth.Hurt(100, false);
        bob.ReviveRPC(false);
        hunter.Enemy.Health.HurtRPC(100, Vector3.forward);
        s.Grabber.Grab(vase);
        s.Grabber.Release();
        s.Grabber.Grab(vase);                  // once per object per minute
        s.Grabber.Release();
        s.Grabber.Grab(cup);                   // below $5 000
        s.Grabber.Release();
        World.Frames(2);
        // Records when the lines were added, so the fade below can be timed from it.
        float added = Time.unscaledTime;
        string[] lines = { "Huntsman  killed  Bob", "Eve  died", "Bob  was revived", "Huntsman  was destroyed", "You  picked up  Vase ($6 200)" };
        Assert.Equal(lines, Feed());
        // The monster killed by health damage is no longer spawned.
        Assert.False(hunter.Spawned);

        Image card = Ui.OpenCard(m);
        string[] toggles = { "Show monster deaths", "Show revives", "Show big pickups" };
        // One click on each of the three toggles turns off monster deaths, revives and big
        // pickups, so the events below must add nothing.
        foreach (string t in toggles) Ui.Click(Ui.Button(card, t));
        eve.ReviveRPC(false);
        robe.Enemy.Health.HurtRPC(100, Vector3.forward);
        s.Grabber.Grab(piano);
        s.Grabber.Release();
        World.Frames(2);
        Assert.Equal(lines, Feed());
        // A second click on each turns them back on.
        foreach (string t in toggles) Ui.Click(Ui.Button(card, t));

        for (int i = 0; i < 2; i++) Ui.Click(Ui.Button(card, "Test line"));
        // The feed holds at most six lines: adding two test lines to five drops only the oldest.
        Assert.Equal(lines.Skip(1).Append("Huntsman  killed  Test player").Append("Huntsman  killed  Test player"), Feed());
        // Every line carries an alpha tag, and a fresh line is fully opaque.
        Assert.StartsWith("<alpha=#FF>", Hud("LorraRo.KillFeed").text);
        Ui.Close();
        Engine.Run(added + 7.25f - Time.unscaledTime);   // the lines fade in their last 1.5 s of 8
        // Characters 8 and 9 are the two hex digits after the alpha prefix of the first line. At
        // 7.25 s that line is halfway through its 1.5 s fade, so about 0x80.
        int alpha = System.Convert.ToInt32(Hud("LorraRo.KillFeed").text.Substring(8, 2), 16);
        Assert.InRange(alpha, 0x78, 0x88);
        Engine.Run(1.5f);
        // After 1.5 s more every line has expired and the label is hidden.
        Assert.Null(Hud("LorraRo.KillFeed"));
        Off(m);
    }

    [Fact]
    public void LevelTimerRunsUntilTheExtractionsAreDoneAndKeepsTheBestTime()
    {
        var m = World.Module<LevelTimerModule>();
        On(m);
        // Holds the label from the last visit so the layout buttons can be checked on it.
        TextMeshProUGUI label = null;
        // Scaled time is a float that grows over the whole test run, so the saved best is read as a number.
        float Best() => float.Parse(System.Text.RegularExpressions.Regex.Match(World.CfgText, @"Level___Manor = ([0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Plays one level: builds a scene with an extraction point and runs the given time plus
        // half a second. It then completes the extraction and lets 5 s pass to show that the timer
        // has stopped.
        string Visit(float seconds)
        {
            LevelScene s = World.NewScene();
            ExtractionPoint ep = s.AddExtractionPoint(new Vector3(5f, 0f, 5f));
            // The 0.25 s step keeps the elapsed time on a known grid for the best-time check.
            Engine.Run(seconds + 0.5f, 0.25f);
            RoundDirector.instance.extractionPointCurrent = ep;
            RoundDirector.instance.ExtractionCompleted();
            Engine.Run(5f, 0.25f);             // stopped
            label = Hud("LorraRo.LevelTimer");
            return label.text;
        }

        // The default scene is the one whose best time is stored under Level___Manor.
        World.NewScene();
        Engine.Run(5.5f, 0.25f);
        // With no finished run yet, Best shows dashes; the running time of 5.5 s is shown as 0:05.
        Assert.Equal("0:05  Best --:--", Hud("LorraRo.LevelTimer").GetParsedText());
        // The first finish is green, with no NEW BEST. Its saved best is 20.75 s while the label
        // shows 0:20, so the label drops the fraction.
        Assert.Equal("<color=#7CFC00>0:20</color>  <size=70%><color=#aaaaaa>Best 0:20</color></size>", Visit(20f));
        Assert.Contains("[LevelTimer.Best]\n", World.CfgText.Replace("\r", ""));
        Assert.Equal(20.75f, Best(), 2);
        // A slower run keeps the old best.
        Assert.Equal("<color=#7CFC00>0:30</color>  <size=70%><color=#aaaaaa>Best 0:20</color></size>", Visit(30f));
        Assert.Equal(20.75f, Best(), 2);
        // A faster run replaces the best and is drawn yellow with NEW BEST!.
        Assert.Equal("<color=#ffd23f>0:10</color>  <size=70%><color=#aaaaaa>Best 0:10</color>  <color=#ffd23f>NEW BEST!</color></size>", Visit(10f));
        Assert.Equal(10.75f, Best(), 2);

        var rt = (RectTransform)label.transform;
        Image card = Ui.OpenCard(m);
        Ui.Click(Ui.Button(card, "Top-center"));
        // Each preset sets the anchor and the offset; top-center sits 12 px below the top edge.
        Assert.Equal((new Vector2(0.5f, 1f), new Vector2(0f, -12f)), (rt.anchorMin, rt.anchoredPosition));
        Ui.Click(Ui.Button(card, "Bottom-left"));
        Assert.Equal((new Vector2(0f, 0f), new Vector2(16f, 120f)), (rt.anchorMin, rt.anchoredPosition));
        Ui.Click(Ui.Button(card, "Top-left"));
        Assert.Equal((new Vector2(0f, 1f), new Vector2(16f, -110f)), (rt.anchorMin, rt.anchoredPosition));
        // Resetting removes the stored times, and the label falls back to dashes.
        Ui.Click(Ui.Button(card, "Reset best times"));
        Assert.DoesNotMatch(@"Level___Manor = [0-9]", World.CfgText);
        Assert.Contains("Best --:--", label.GetParsedText());
        Off(m);
    }

    [Fact]
    public void ValuableInfoShowsTheHeldValuablesWorthAndLoss()
    {
        LevelScene s = World.NewScene();
        ValuableObject vase = s.AddValuable("Valuable_Vase", new Vector3(1f, 0f, 1f), 1000f);
        ValuableObject box = s.AddValuable("Valuable_Box", new Vector3(1f, 0f, 2f), 500f);
        // The box's value is marked as not set, so holding it must show nothing.
        box.dollarValueSet = false;
        var m = World.Module<ValuableInfoModule>();
        m.Enabled.Value = true;
        World.Frames(2);
        // Nothing is held, so there is no label.
        Assert.Null(Hud("LorraRo.ValuableInfo"));

        s.Grabber.Grab(vase.GetComponent<PhysGrabObject>());
        (string, string) Shown(float now)
        {
            vase.dollarValueCurrent = now;
            World.Frames(1);
            TextMeshProUGUI t = Hud("LorraRo.ValuableInfo");
            // The first 15 characters are the opening color tag: the color prefix, six hex digits
            // and a closing bracket.
            return (t.GetParsedText(), t.text.Substring(0, 15));
        }
        // $999.5 rounds to $1 000 and shows no loss, in green.
        Assert.Equal(("$1 000  of $1 000", "<color=#7CFC00>"), Shown(999.5f));
        // A 30% loss is drawn yellow and a 60% loss red.
        Assert.Equal(("$700  of $1 000   -$300 (-30%)", "<color=#ffd23f>"), Shown(700f));
        Assert.Equal(("$400  of $1 000   -$600 (-60%)", "<color=#ff4040>"), Shown(400f));
        s.Grabber.Release();
        World.Frames(1);
        // Releasing hides the label within a frame.
        Assert.Null(Hud("LorraRo.ValuableInfo"));
        s.Grabber.Grab(box.GetComponent<PhysGrabObject>());
        World.Frames(1);
        Assert.Null(Hud("LorraRo.ValuableInfo"));
        s.Grabber.Release();
        m.Enabled.Value = false;
    }

    [Fact]
    public void SoundRadarPointsAtSoundsAndSaysWhatMadeThem()
    {
        LevelScene s = World.NewScene();
        s.AddEnemy("Huntsman", new Vector3(0f, 0f, 10f));
        s.AddPlayer("Bob", new Vector3(-8f, 0f, 0f));
        var m = World.Module<SoundRadarModule>();
        On(m);
        // Plays a sound of the given type, volume and spatial blend at a world point; a blend of 0
        // makes it 2D.
        void Play(AudioManager.AudioType type, float x, float y, float z, float volume = 0.5f, float blend = 1f) =>
            new Sound { Type = type, Volume = volume, SpatialBlend = blend }.Play(new Vector3(x, y, z));

        // The player is at the origin facing +z. A sound beside an enemy is named after it, and
        // the repeat half a metre away refreshes that entry instead of adding one.
        Play(AudioManager.AudioType.Default, 0f, 1f, 10f);
        Play(AudioManager.AudioType.Default, 0.5f, 1f, 10.5f);        // the same, refreshed
        // An Attack sound beside the same enemy gets its own entry, marked ATTACK!.
        Play(AudioManager.AudioType.Attack, 0f, 1f, 11f);
        // A footstep at the teammate's position is named after that teammate.
        Play(AudioManager.AudioType.Footstep, -8f, 1f, 0f);
        // A footstep well above the listener stays unnamed and is marked with an up-arrow.
        Play(AudioManager.AudioType.Footstep, 8f, 5f, 8f);
        // An impact behind the player shows as crash.
        Play(AudioManager.AudioType.MaterialImpact, 0f, 0f, -10f);
        Play(AudioManager.AudioType.MaterialImpact, 5f, 0f, -10f, 0.05f);   // too quiet
        // The ambience sound to the right has no known source and shows as ???.
        AmbienceBreakers.instance.PlaySoundRPC(new Vector3(10f, 1.6f, 0f), "Ambience Manor", 0);
        Play(AudioManager.AudioType.Default, 0f, 1.6f, 1f);            // within 1.6 m: your own
        Play(AudioManager.AudioType.Default, 0f, 1f, 40f);             // past Range
        Play(AudioManager.AudioType.Default, 0f, 1f, -5f, blend: 0f);  // 2D
        // Cutscene sounds are ignored.
        Play(AudioManager.AudioType.Cutscene, 5f, 1f, 5f);
        float played = Time.unscaledTime;
        World.Frames(1);
        var root = (RectTransform)Ui.Canvas.Find("LorraRo.SoundRadar");
        TextMeshProUGUI[] Labels() => root.GetComponentsInChildren<TextMeshProUGUI>();
        TextMeshProUGUI Label(string text) => Labels().Single(l => l.text == text);
        // Each label follows its arrow among the root's children, so the arrow is the previous
        // sibling.
        RectTransform Arrow(string text) => (RectTransform)root.GetChild(Label(text).transform.GetSiblingIndex() - 1);
        // Twelve plays leave six entries, kept in the order they arrived.
        Assert.Equal(new[] { "Huntsman", "Huntsman ATTACK!", "Bob steps", "steps ^", "crash", "???" }, Labels().Select(l => l.text));
        Assert.Equal(6, root.GetComponentsInChildren<Image>().Length);
        // Arrows lie on a 230 px circle around the center: ahead is up, left is left, behind is
        // down, right is right.
        Near(new Vector3(0f, 230f, 0f), Arrow("Huntsman ATTACK!").anchoredPosition);
        Near(new Vector3(-230f, 0f, 0f), Arrow("Bob steps").anchoredPosition);
        Near(new Vector3(0f, -230f, 0f), Arrow("crash").anchoredPosition);
        Near(new Vector3(230f, 0f, 0f), Arrow("???").anchoredPosition);
        // Monsters are red, teammates blue and unknown sources purple. Label alpha carries the
        // fade, so only RGB is compared.
        Near(new Color(1f, 0.3f, 0.3f, Label("Huntsman").color.a), Label("Huntsman").color);
        Near(new Color(0.35f, 0.65f, 1f, Label("Bob steps").color.a), Arrow("Bob steps").GetComponent<Image>().color);
        Near(new Color(0.75f, 0.45f, 1f, Label("???").color.a), Label("???").color);

        Image card = Ui.OpenCard(m);
        // With Footsteps off, a footstep does not register, and turning the option back on does
        // not bring it back.
        Ui.Click(Ui.Button(card, "Footsteps"));
        Play(AudioManager.AudioType.Footstep, -8f, 1f, -8f);
        Ui.Click(Ui.Button(card, "Footsteps"));
        Ui.Close();
        Engine.Run(played + 1f - Time.unscaledTime);   // half of "Arrow stays for"
        Assert.Equal(6, Labels().Length);
        // Halfway through its 2 s lifetime, an entry's alpha is about 0.5.
        Assert.InRange(Label("crash").color.a, 0.47f, 0.53f);
        Engine.Run(1.1f);
        // After 2.1 s every entry is gone.
        Assert.Empty(Labels());
        Off(m);
    }

    private static ItemGun Gun(Vector3 at, float yaw, float spread)
    {
        // Builds a gun that can be grabbed, facing yaw degrees, with the given spread in degrees
        // and its muzzle 0.5 m ahead of its origin.
        var go = new GameObject("Item Gun", typeof(PhysGrabObject), typeof(ItemGun));
        go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
        ItemGun g = go.GetComponent<ItemGun>();
        g.gunRandomSpread = spread;
        g.gunMuzzle = new GameObject("Muzzle").transform;
        g.gunMuzzle.SetParent(go.transform, false);
        g.gunMuzzle.localPosition = new Vector3(0f, 0f, 0.5f);
        return g;
    }

    [Fact]
    public void LaserSightBeamsFromHeldGunsToWhatTheyAimAtWithASpreadRing()
    {
        LevelScene s = World.NewScene();
        // A wall 10 × 3 × 1 is centered 10 m ahead at gun height, so its near face is at z 9.5.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.center = new Vector3(0f, 1.5f, 10f);
        wall.size = new Vector3(10f, 3f, 1f);
        // The player's gun aims along +z with 10° of spread; the teammate's aims along −x with
        // 30°.
        ItemGun mine = Gun(new Vector3(0f, 1.5f, 0f), 0f, 10f), bobs = Gun(new Vector3(-3f, 1.5f, 0f), -90f, 30f);
        PlayerAvatar bob = s.AddPlayer("Bob", new Vector3(-3f, 0f, 0f));
        var m = World.Module<LaserSightModule>();
        On(m);
        Image card = Ui.OpenCard(m);
        s.Grabber.Grab(mine.GetComponent<PhysGrabObject>());
        bob.GetComponent<PhysGrabber>().Grab(bobs.GetComponent<PhysGrabObject>());
        World.Frames(2);

        // A gun's beam and ring share a parent, so a line is matched to its gun through the
        // sibling Beam whose start is that muzzle.
        LineRenderer Line(ItemGun gun, string name) => Resources.FindObjectsOfTypeAll<LineRenderer>()
            .Single(l => l.name == name && l.transform.parent.Find("Beam").GetComponent<LineRenderer>().GetPosition(0) == gun.gunMuzzle.position);
        bool Shown(ItemGun gun) => Line(gun, "Beam").gameObject.activeInHierarchy;
        LineRenderer beam = Line(mine, "Beam"), ring = Line(mine, "Ring");
        // The beam runs from the muzzle at z 0.5 to the wall's face.
        Near(new Vector3(0f, 1.5f, 9.5f), beam.GetPosition(1));       // the wall's face
        // The beam widens toward its end, and its alpha goes from 0.28 at the muzzle to 0.35 at
        // the end.
        Assert.Equal((0.006f, 0.012f), (beam.startWidth, beam.endWidth));
        Near(new Color(1f, 42f / 255f, 42f / 255f, 0.35f), beam.endColor);
        Assert.Equal(0.28f, beam.startColor.a, 3);
        Vector3 center = new Vector3(0f, 1.5f, 9.49f);
        // The ring is a 32-point circle placed 0.01 m in front of the hit, so it does not sink
        // into the wall.
        Assert.Equal(32, ring.positionCount);
        for (int i = 0; i < 32; i++)
        {
            Assert.Equal(9.49f, ring.GetPosition(i).z, 3);                                   // lying on the wall
            // The radius is distance × tan(half the spread): 9 m from muzzle to wall × tan 5° ≈
            // 0.787 m.
            Assert.Equal(9f * Mathf.Tan(5f * Mathf.Deg2Rad), Vector3.Distance(center, ring.GetPosition(i)), 3);
        }
        // With no hit the beam runs its full 50 m: −3.5 − 50 = −53.5.
        Near(new Vector3(-53.5f, 1.5f, 0f), Line(bobs, "Beam").GetPosition(1));   // nothing hit: full range
        // That ring's radius is 50 × tan 15° ≈ 13.4 m.
        Assert.Equal(50f * Mathf.Tan(15f * Mathf.Deg2Rad), Vector3.Distance(new Vector3(-53.49f, 1.5f, 0f), Line(bobs, "Ring").GetPosition(0)), 2);

        // Color presets change only RGB; the opacity stays at 0.35.
        Ui.Click(Ui.Button(card, "Green"));
        Near(new Color(0x39 / 255f, 1f, 0x5A / 255f, 0.35f), beam.endColor);
        // The visibility slider is the sibling right after its label.
        RectTransform slider = (RectTransform)Ui.Text("Visibility", card.transform).transform.parent
            .GetChild(Ui.Text("Visibility", card.transform).transform.GetSiblingIndex() + 1);
        Ui.Show(slider);
        // A click near the slider's right end sets the opacity to full.
        Ui.ClickAt(slider.TransformPoint(new Vector2(slider.rect.xMax - 2f, slider.rect.center.y)));
        Near(new Color(0x39 / 255f, 1f, 0x5A / 255f, 1f), beam.endColor);
        Ui.Click(Ui.Button(card, "Red"));
        // Color and opacity are shared settings, so both are set back to what the test started
        // with.
        LaserSightModule.Opacity.Value = 0.35f;

        // With teammates' guns switched off, only your own beam shows.
        Ui.Click(Ui.Button(card, "Lasers on teammates' guns too"));
        Assert.Equal((true, false), (Shown(mine), Shown(bobs)));
        Ui.Click(Ui.Button(card, "Lasers on teammates' guns too"));
        Assert.True(Shown(bobs));
        s.Grabber.Release();
        World.Frames(1);
        // Releasing the gun hides its beam.
        Assert.False(Shown(mine));

        Off(m);
        World.Frames(1);
        // Disabling destroys every laser object rather than hiding them.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<LineRenderer>(), l => l.transform.parent != null && l.transform.parent.name == "LorraRo.Laser");
    }
}
