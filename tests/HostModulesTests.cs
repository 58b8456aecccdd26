/*
 * Drives five host-side modules through a simulated world and menu. Each test builds a fresh scene
 * with World.NewScene, fetches the module, opens its settings card with Ui.OpenCard and clicks
 * buttons, sliders and the card's check box. It then asserts on config values, game fields, log
 * lines and the Photon RPCs that were sent. The helpers find a button by its exact label, read a
 * label by its opening text, click a slider at a fraction of its width, and fold the card and
 * close the menu at the end. Static settings a test changes are put back before Done, so the next
 * test starts from the same values. The Host Prank tests share one set of monster prefabs, built
 * on first use.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LorraRo.Tests;

/// <summary>Another inventory-slots mod a player may have installed.</summary>
[BepInPlugin("modder6.ExtraSlots", "Extra Slots", "1.0.0")]
public class OtherSlotsMod : BaseUnityPlugin { }

/// <summary>Bigger Lobby, Yu Levels, Tax Evasion, Host Prank and Extra Slots.</summary>
public class HostModulesTests
{
    /// <summary>The button whose label is exactly that text.</summary>
    private static Image Btn(Image card, string label) =>
        card.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.GetParsedText() == label).transform.parent.GetComponent<Image>();

    /// <summary>
    /// Ui.Text is called with the start of the wanted label and the card as root, and the parsed
    /// text of the label it finds is returned. The ?. makes a missing label yield null, so the
    /// assertion fails on a comparison instead of throwing.
    /// </summary>
    private static string Shown(Image card, string start) => Ui.Text(start, card.transform)?.GetParsedText();

    /// <summary>Clicks the card's n-th slider at a fraction of its width.</summary>
    private static void Slide(Image card, int n, float at)
    {
        // n counts only transforms named SliderRow, in hierarchy order, so 0 is the card's first
        // slider. ElementAt throws if the card has fewer sliders.
        RectTransform row = card.GetComponentsInChildren<RectTransform>().Where(r => r.name == "SliderRow").ElementAt(n);
        Ui.Show(row);
        Rect r = row.rect;
        // The x position is lerped between one unit inside each edge, so at = 0 and at = 1 still
        // land on the row. For example, a rect from -100 to 100 clicked at 0.5 gives local x = 0.
        // TransformPoint then turns that local point into the world point that is clicked.
        Ui.ClickAt(row.TransformPoint(new Vector2(Mathf.Lerp(r.xMin + 1f, r.xMax - 1f, at), r.center.y)));
    }

    /// <summary>
    /// Tests call this once to switch a module on and again to switch it off, as the later
    /// assertions show.
    /// </summary>
    private static void Check(Image card) => Ui.Click(card.transform.Find("Head/Check"));

    /// <summary>Folds the card back and closes the menu.</summary>
    private static void Done(YuModule m, Image card)
    {
        Ui.Open();
        // The menu is opened first so the title can be clicked. The title is clicked only while
        // Body is active, so a card that is already folded stays folded.
        if (card.transform.Find("Body").gameObject.activeSelf) Ui.Click(Ui.Text(m.Title, card.transform));
        Ui.Close();
    }

    [Fact]
    public void BiggerLobbyTakesOverSetsTheCapAndKeepsItWithinTheServerLimit()
    {
        World.NewScene();
        var m = World.Module<BiggerLobbyModule>();
        GameManager gm = GameManager.instance;
        // MaxPlayers is a static config entry, so its value is saved here and restored at the end.
        int saved = BiggerLobbyModule.MaxPlayers.Value;

        // At the start the guard took the other mods' limits over.
        Assert.Equal(new[] { "More Players", "MorePlayers", "More Players Simple Edition", "Late join Plus" },
            ConflictGuard.TakenOver.Select(t => t.Substring(0, t.IndexOf(" ("))));
        // Only the fourth entry carries the extra note in brackets. The Substring above needs
        // every entry to contain " (", because IndexOf would return -1 and Substring(0, -1)
        // throws.
        Assert.Equal("Late join Plus (its Max Players switched off)", ConflictGuard.TakenOver[3]);
        MethodInfo set = AccessTools.Method(typeof(GameManager), nameof(GameManager.SetMaxPlayers));
        // Every prefix left on SetMaxPlayers must belong to the owner "yu.lorraro", so no other
        // mod's prefix remains on that method.
        Assert.All(Harmony.GetPatchInfo(set).Prefixes, p => Assert.Equal("yu.lorraro", p.owner));
        Assert.NotEmpty(World.LimitSwitchedOffAt);
        // Applied when the GameManager woke: 20 players, the game's room cap raised with it.
        Assert.Equal((20, 20), (gm.maxPlayers, gm.maxPlayersPhoton));

        Image card = Ui.OpenCard(m);
        Assert.Equal("Took over from: " + string.Join(", ", ConflictGuard.TakenOver), Shown(card, "Took over from"));
        Assert.Equal("Set: 20   Active: 20", Shown(card, "Set:"));

        // 20 - 10 = 10, and the game's maxPlayers follows the config value at once.
        Ui.Click(Btn(card, "-10"));
        Assert.Equal((10, 10), (BiggerLobbyModule.MaxPlayers.Value, gm.maxPlayers));
        // The slider is pushed to its left edge first; one -1 step after that must end at 1.
        Slide(card, 0, 0f);
        Ui.Click(Btn(card, "-1"));
        Assert.Equal((1, 1), (BiggerLobbyModule.MaxPlayers.Value, gm.maxPlayers));
        Ui.Click(Btn(card, "50"));
        // Config keeps 50, but both game fields stay at 20, so the active cap is held at the limit
        // while the setting is remembered.
        Assert.Equal((50, 20, 20), (BiggerLobbyModule.MaxPlayers.Value, gm.maxPlayers, gm.maxPlayersPhoton));
        Assert.NotNull(Ui.Text("MORE THAN 20 PLAYERS WON'T WORK (YET)"));
        // Escape dismisses the warning shown by the step to 50.
        Ui.Key(Key.Escape);
        Ui.Click(Btn(card, "+10"));
        Assert.Equal(60, BiggerLobbyModule.MaxPlayers.Value);
        Assert.Null(Ui.Text("MORE THAN 20 PLAYERS"));           // still above: no second warning
        Assert.StartsWith("Capped at 20 by ", Shown(card, "Capped at"));

        // The game puts its own 6 back; the cap is applied again just before the room is created.
        Ui.Click(Btn(card, "12"));
        // This puts the vanilla value back in, as the game would. The module must then raise it
        // again in the master-connect callback; Frames(2) lets that run before the label is read.
        gm.maxPlayers = BiggerLobbyModule.Vanilla;
        gm.GetComponent<NetworkConnect>().OnConnectedToMaster();
        World.Frames(2);
        // "Room: 1/12" is one player in a room created with room for 12.
        Assert.Equal("Set: 12   Active: 12   Room: 1/12", Shown(card, "Set:"));

        // Off: the vanilla 6 reaches the game; on again: Late join Plus's limit goes off again.
        Check(card);
        // With the module off, the game gets Vanilla, which is 6.
        Assert.Equal(6, gm.maxPlayers);
        LateJoinPlusMod.Limit.Value = true;
        int notes = ConflictGuard.TakenOver.Count;
        // Switching the module on again switches Late join Plus's limit off again. The count check
        // that follows shows no second TakenOver entry is added.
        Check(card);
        Assert.False(LateJoinPlusMod.Limit.Value);
        Assert.Equal(notes, ConflictGuard.TakenOver.Count);      // each noted once
        LateJoinPlusMod.Limit.Value = true;

        // A refused room: the game's lower cap becomes the limit.
        gm.maxPlayersPhoton = 16;
        // The failed create with maxPlayersPhoton at 16 makes 16 the new limit. The log line must
        // say so, and the warning threshold follows that limit.
        gm.GetComponent<NetworkConnect>().OnCreateRoomFailed(32765, "Game full");
        Assert.Contains(World.Log(), l => l == "Photon server limits rooms to 16 players. LorraRo will cap at that.");
        Ui.Click(Btn(card, "20"));
        // A request for 20 is clamped to the learned 16 in both game fields.
        Assert.Equal((16, 16), (gm.maxPlayers, gm.maxPlayersPhoton));
        Assert.NotNull(Ui.Text("MORE THAN 16 PLAYERS"));
        Ui.Key(Key.Escape);

        // PhotonLimit is static, so the learned 16 is cleared here. Otherwise later tests would
        // start with that cap.
        BiggerLobbyModule.PhotonLimit = -1;
        BiggerLobbyModule.MaxPlayers.Value = saved;
        Done(m, card);
    }

    [Fact]
    public void YuLevelsFillsAMapsMissingPartsAndForcesIt()
    {
        World.NewScene();
        var m = World.Module<CustomLevelsModule>();
        RunManager run = RunManager.instance;
        Image card = Ui.OpenCard(m);
        // At first no level in RunManager counts as a Yu map.
        Assert.Equal("No Yu maps installed", Shown(card, "Yu map"));

        // A map pack's level: its own start room and music, nothing else.
        var yu = ScriptableObject.CreateInstance<Level>();
        yu.name = "Level - Yu Japan";
        var room = new PrefabRef { ResourcePath = "Yu Japan/Start" };
        yu.StartRooms.Add(room);
        yu.MusicPreset = ScriptableObject.CreateInstance<LevelMusicAsset>();
        LevelMusicAsset music = yu.MusicPreset;
        run.levels.Add(yu);
        // Two frames let the module see the new level and update its count.
        World.Frames(2);
        Assert.Equal("1 Yu map(s) installed", Shown(card, "Yu map"));

        Ui.Click(Ui.Text("Force Yu map on", card.transform));
        // With Force on, SetRunLevel must pick the Yu level and log the choice.
        run.SetRunLevel();
        Assert.Same(yu, run.levelCurrent);
        Assert.Contains("Forced Yu level: Level - Yu Japan", World.Log());

        // The picked level loads: its generator starts.
        var gen = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        World.Frames(1);
        Assert.True(gen.Generated);
        Level manor = World.Scene.Manor;
        // The level's own start room and music stay the same objects.
        Assert.Equal((room, music), (yu.StartRooms.Single(), yu.MusicPreset));
        // The missing parts are the very same references the Manor level holds, so they are
        // shared, not rebuilt.
        Assert.Equal((manor.ConnectObject, manor.ModulesExtraction1, manor.ModulesPassage3, manor.AmbiencePresets),
            (yu.ConnectObject, yu.ModulesExtraction1, yu.ModulesPassage3, yu.AmbiencePresets));
        Assert.Contains("Yu level 'Level - Yu Japan' completed with parts from 'Level - Manor'", World.Log());

        // A client keeps the level it was given.
        LevelScene.Multiplayer(host: false);
        int forced = World.Log().Count(l => l.StartsWith("Forced Yu level"));
        // As a client, SetRunLevel adds no new "Forced Yu level" line, so the level sent by the
        // host is kept.
        run.SetRunLevel();
        Assert.Equal(forced, World.Log().Count(l => l.StartsWith("Forced Yu level")));

        Ui.Click(Ui.Text("Force Yu map on", card.transform));
        // The second click turns Force off again, leaving config as the test found it.
        Assert.False(m.Force.Value);
        Done(m, card);
    }

    [Fact]
    public void TaxEvasionPaysTheBonusOnTheHostsExtractionsOnly()
    {
        World.NewScene();
        var m = World.Module<TaxEvasionModule>();
        // Percent is a static config entry, so its value is saved and restored before Done.
        int saved = TaxEvasionModule.Percent.Value;
        Image card = Ui.OpenCard(m);
        Check(card);
        Ui.Click(Btn(card, "+50%"));
        Assert.Equal("Bonus: +50% (x1.5)", Shown(card, "Bonus:"));

        // Each call adds an extraction point in the Extracting state with the given haul and makes
        // it current. It then completes it, waits a frame for the payout and returns how much run
        // currency changed.
        int Extract(int haul)
        {
            int before = SemiFunc.StatGetRunCurrency();
            ExtractionPoint ep = World.Scene.AddExtractionPoint(Vector3.zero, ExtractionPoint.State.Extracting);
            ep.extractionHaul = haul;
            RoundDirector.instance.extractionPointCurrent = ep;
            RoundDirector.instance.ExtractionCompleted();
            World.Frames(1);
            return SemiFunc.StatGetRunCurrency() - before;
        }

        int haul0 = SemiFunc.StatGetRunTotalHaul();
        // A haul of 7 at 50% gives a bonus of ceil(3.5) = 4, so 11 in all.
        Assert.Equal(7 + 4, Extract(7));                     // ceil(7 x 50%) = 4
        // The bonus is counted into the run's total haul as well.
        Assert.Equal(haul0 + 11, SemiFunc.StatGetRunTotalHaul());
        // The currency label shows the total minus the 7 haul, so it already includes the 4 bonus
        // but not the haul itself.
        Assert.Equal("$" + (SemiFunc.StatGetRunCurrency() - 7) + "K", CurrencyUI.instance.Text.text);   // refreshed before the haul is paid
        Assert.NotNull(Ui.Text("Tax Evasion: +$4k the taxman will never know"));
        // A zero haul gets no bonus, so no bonus notice is raised for nothing.
        Assert.Equal(0, Extract(0));

        LevelScene.Multiplayer(host: false);
        // As a client the haul is paid with no bonus.
        Assert.Equal(10, Extract(10));
        World.NewScene("Level - Shop");
        // In the shop scene the haul is also paid with no bonus, even after going back to host
        // play.
        Assert.Equal(10, Extract(10));

        Slide(card, 0, 1f);
        // The slider's right edge is 1000%, which is x11.0 (1 + 10).
        Assert.Equal("Bonus: +1000% (x11.0)", Shown(card, "Bonus:"));
        Check(card);
        TaxEvasionModule.Percent.Value = saved;
        Done(m, card);
    }

    // ---------------- Host Prank ----------------

    private static EnemySetup[] _setups;

    /// <summary>The level's monster setups (a Huntsman with its gun, a Duck) and a second ambience pack.</summary>
    private static void PrankLevel()
    {
        // The prefabs are built once and kept in a static field. Their parent is inactive, so they
        // never run, and DontDestroyOnLoad keeps them across the NewScene calls that each test
        // makes.
        if (_setups == null)
        {
            var prefabs = new GameObject("Monster Prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            _setups = new[] { "Huntsman", "Duck" }.Select(name =>
            {
                // Each root carries an EnemyParent and a PhotonView. The body sits under an
                // inactive EnableObject, so a spawned monster stays hidden until that object is
                // switched on.
                var root = new GameObject("Enemy - " + name, typeof(EnemyParent), typeof(PhotonView));
                root.transform.SetParent(prefabs.transform, false);
                EnemyParent p = root.GetComponent<EnemyParent>();
                p.enemyName = name;
                p.EnableObject = new GameObject("Enable");
                p.EnableObject.SetActive(false);
                p.EnableObject.transform.SetParent(root.transform, false);
                var body = new GameObject("Body", typeof(Enemy));
                body.transform.SetParent(p.EnableObject.transform, false);
                p.Enemy = body.GetComponent<Enemy>();
                p.Enemy.EnemyParent = p;
                // Only the Huntsman body gets the gun component and its own PhotonView, so it can
                // send its shot over the network.
                if (name == "Huntsman") { body.AddComponent<EnemyHunter>(); body.AddComponent<PhotonView>(); }
                var setup = ScriptableObject.CreateInstance<EnemySetup>();
                setup.name = "Enemy - " + name;
                setup.spawnObjects.Add(new PrefabRef { Prefab = root, ResourcePath = "Enemies/Enemy - " + name });
                // The prefab is registered under the same path as its ResourcePath, so a spawn by
                // path finds this object.
                PhotonNetwork.Prefabs["Enemies/Enemy - " + name] = root;
                return setup;
            }).ToArray();
        }
        // The setups are added again on every call, because each new scene brings a fresh
        // EnemyDirector.
        EnemyDirector.instance.enemiesDifficulty2.AddRange(_setups);
        var amb = ScriptableObject.CreateInstance<LevelAmbience>();
        amb.name = "Ambience Arctic";
        // These two clips make a second ambience pack next to the scene's own, so the prank's
        // sound list must span both packs.
        foreach (string clip in new[] { "sfx_whisper_01", "amb_howl" })
            amb.breakers.Add(new LevelAmbienceBreaker { sound = new AudioClip { name = clip } });
        AudioManager.instance.levelAmbiences.Add(amb);
    }

    [Fact]
    public void HostPrankPlaysLevelSoundsFiresTheHuntsmanAndFlashesAMonster()
    {
        World.NewScene();
        PrankLevel();
        var m = World.Module<HostPrankModule>();
        AmbienceBreakers ab = AmbienceBreakers.instance;
        Image card = Ui.OpenCard(m);
        // The button labels come from the clip names, e.g. sfx_whisper_01 becomes "whisper 01" and
        // amb_howl becomes "howl".
        Assert.Equal(new[] { "creak 2", "whisper 01", "knock 3", "howl" },
            card.transform.GetComponentsInChildren<Transform>().First(t => t.name == "DynButtons").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.GetParsedText()));

        // Alone: played directly at the camera, and the module turns on.
        int rpcs = PhotonNetwork.SentRpcs.Count;
        Ui.Click(Btn(card, "knock 3"));
        Assert.True(m.Enabled.Value);
        Assert.Equal(("breaker_knock3", Camera.main.transform.position), (ab.sound.lastClip.name, ab.sound.lastPosition));
        // Played alone, the sound sends no RPC.
        Assert.Equal(rpcs, PhotonNetwork.SentRpcs.Count);
        Assert.Equal("Played \"knock 3\" next to you", Shown(card, "Played"));

        // Hosting: the picked player hears it 2 m away, through the RPC to everyone.
        LevelScene.Multiplayer(host: true);
        // Bob stands at (6, 0, 4); later positions are checked against that point.
        PlayerAvatar bob = World.Scene.AddPlayer("Bob", new Vector3(6f, 0f, 4f), false, PhotonNetwork.AddRemotePlayer("Bob"));
        Ui.Close();
        Engine.Run(1.1f);                                    // the player list is read once a second
        Ui.Open();
        Ui.Click(Btn(card, "Bob"));
        Ui.Click(Btn(card, "whisper 01"));
        var rpc = PhotonNetwork.SentRpcs.Last();
        Assert.Equal(("PlaySoundRPC", RpcTarget.All, "Ambience Manor", 1), (rpc.method, rpc.target, (string)rpc.args[1], (int)rpc.args[2]));
        // The sound lands exactly 2 m from the point 1 m above Bob, to three decimal places.
        Assert.Equal(2f, Vector3.Distance(ab.sound.lastPosition, bob.transform.position + Vector3.up), 3);
        Assert.Equal("sfx_whisper_01", ab.sound.lastClip.name);

        // Test mode: only here, in front of the camera.
        Ui.Click(Ui.Text("Test mode", card.transform));
        Ui.Click(Btn(card, "howl"));
        Transform cam = Camera.main.transform;
        Assert.Equal(cam.position + cam.forward * 2f, ab.sound.lastPosition);
        Assert.Equal("TEST (only you): \"howl\"", Shown(card, "TEST"));
        // Test mode plays 2 m in front of the camera and sends no new RPC, so the last one is
        // still the whisper.
        Assert.Equal(rpc, PhotonNetwork.SentRpcs.Last());
        Ui.Click(Ui.Text("Test mode", card.transform));

        // The Huntsman: spawned 60 m under, then hidden under the floor 2 m away, shooting into it.
        Ui.Click(Btn(card, "Huntsman shot 2 m away"));
        EnemyParent hunter = Object.FindObjectsOfType<EnemyParent>().Single(p => p.name.StartsWith("Enemy - Huntsman"));
        // The Huntsman first appears 60 m below the origin, out of sight.
        Assert.Equal(-60f, hunter.transform.position.y);
        Ui.Click(Btn(card, "Flash the monster behind them"));
        Assert.Equal("Pick a monster first.", Shown(card, "Pick"));
        Ui.Click(Btn(card, "Duck"));
        Ui.Click(Btn(card, "Flash the monster behind them"));
        // The Duck is refused while the Huntsman prank is still running.
        Assert.Equal("Wait a second, the last prank is still running.", Shown(card, "Wait"));
        Ui.Close();
        EnemyHunter gun = hunter.GetComponentInChildren<EnemyHunter>(true);
        // Up to 600 frames are allowed for the first shot, so a stuck prank fails the test instead
        // of hanging it.
        for (int i = 0; i < 600 && gun.shotsFired == 0; i++) World.Frames(1);
        Vector3 at = gun.transform.position;
        Assert.True(hunter.EnableObject.activeSelf);
        // The gun ends 2 m from Bob across the ground, at y = -2.5, under the floor.
        Assert.Equal((2f, -2.5f), ((float)System.Math.Round(Vector2.Distance(new Vector2(at.x, at.z), new Vector2(6f, 4f)), 3), at.y));
        // Exactly one shot, aimed 10 m straight down from the gun.
        Assert.Equal((1, at + Vector3.down * 10f), (gun.shotsFired, gun.lastShotPosition));
        Assert.Equal(("ShootRPC", RpcTarget.All), (PhotonNetwork.SentRpcs.Last().method, PhotonNetwork.SentRpcs.Last().target));
        Assert.Equal("BANG! Huntsman shot next to Bob", m.Status);
        Engine.Run(1.2f);
        // Unity's == makes a destroyed object equal null, so this checks the Huntsman was removed
        // within 1.2 s.
        Assert.True(hunter == null);

        // A monster whose Enemy never comes up is taken away, and the next prank still runs.
        EnemyParent duckPrefab = _setups[1].spawnObjects[0].Prefab.GetComponent<EnemyParent>();
        Enemy duckBody = duckPrefab.Enemy;
        // With no Enemy on the prefab, the spawned Duck never gets one. The body is put back once
        // the failure has been seen.
        duckPrefab.Enemy = null;
        Ui.Open();
        Ui.Click(Btn(card, "Flash the monster behind them"));
        Ui.Close();
        // 3.5 s gives the module time to give up on the broken spawn.
        Engine.Run(3.5f);
        duckPrefab.Enemy = duckBody;
        Assert.Equal("Couldn't spawn that monster.", m.Status);
        // The failed Duck must not be left behind in the scene.
        Assert.DoesNotContain(Object.FindObjectsOfType<EnemyParent>(), p => p.name.StartsWith("Enemy - Duck"));

        // The flash: the Duck shows behind Bob for the flash time, then goes.
        Ui.Open();
        Ui.Click(Btn(card, "Flash the monster behind them"));
        Ui.Close();
        EnemyParent duck = Object.FindObjectsOfType<EnemyParent>().Single(p => p.name.StartsWith("Enemy - Duck"));
        for (int i = 0; i < 600 && !duck.EnableObject.activeSelf; i++) World.Frames(1);
        // The Duck stands 2.5 m from Bob along -z, at ground level.
        Assert.Equal(new Vector3(6f, 0f, 1.5f), duck.Enemy.transform.position);
        World.Frames(3);
        Assert.Equal("Duck flashed behind Bob!", m.Status);
        Engine.Run(0.55f);
        // The Duck is still shown at 0.55 s and hidden by 0.65 s.
        Assert.True(duck.EnableObject.activeSelf);
        Engine.Run(0.1f);
        Assert.False(duck.EnableObject.activeSelf);
        Engine.Run(0.7f);
        Assert.True(duck == null);
        // The destroyed Duck is also gone from the director's spawned list.
        Assert.DoesNotContain(duck, EnemyDirector.instance.enemiesSpawned);
        m.Enabled.Value = false;
        Done(m, card);
    }

    [Fact]
    public void HostPrankRefusesAClientAndOutsideALevel()
    {
        World.NewScene();
        PrankLevel();
        var m = World.Module<HostPrankModule>();
        LevelScene.Multiplayer(host: false);
        Image card = Ui.OpenCard(m);
        int rpcs = PhotonNetwork.SentRpcs.Count;
        Ui.Click(Btn(card, "knock 3"));
        // As a client nothing is played; the status explains why.
        Assert.Equal("You are not the host - pranks only work when you host.", m.Status);
        World.NewScene("Level - Shop");
        Ui.Click(Btn(card, "knock 3"));
        // Outside a level the prank is refused, and neither refusal sends an RPC.
        Assert.Equal("Pranks work inside a level (not in the lobby, shop or menu).", m.Status);
        Assert.Equal(rpcs, PhotonNetwork.SentRpcs.Count);
        Check(card);
        Done(m, card);
    }

    // ---------------- Extra Slots ----------------

    [Fact]
    public void ExtraSlotsAddsSlotsFourAndFiveWithTheirKeys()
    {
        World.NewScene();
        var m = World.Module<ExtraSlotsModule>();
        Image card = Ui.OpenCard(m);
        Check(card);
        // Switching the module on raises the slot count to 5.
        Assert.Equal("Slots: 5", Shown(card, "Slots:"));
        Ui.Close();

        InventorySpot[] spots = InventoryUI.instance.GetComponentsInChildren<InventorySpot>().OrderBy(s => s.inventorySpotIndex).ToArray();
        // The five spots sit 60 apart, centred on x = 0.
        Assert.Equal(new[] { -120f, -60f, 0f, 60f, 120f }, spots.Select(s => s.transform.localPosition.x));
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, spots.Select(s => s.transform.Find("Key").GetComponent<TextMeshProUGUI>().text));
        // Inventory holds the same spot objects, in index order.
        Assert.Equal(spots, Inventory.instance.inventorySpots);

        Ui.Key(Key.Digit4);
        Ui.Key(Key.Digit5);
        Ui.Key(Key.Digit5);
        // Slot 4 was used once and slot 5 twice, so each key reaches its own slot.
        Assert.Equal((1, 2), (spots[3].timesUsed, spots[4].timesUsed));
        ChatManager.instance.chatActive = true;              // typing in the chat
        Ui.Key(Key.Digit4);
        ChatManager.instance.chatActive = false;
        Ui.Open();
        Ui.Key(Key.Digit4);
        // Neither key press was counted: one came while the chat was active, the other while the
        // menu was open.
        Assert.Equal(1, spots[3].timesUsed);
        LevelScene.Multiplayer(host: false);
        World.Frames(1);
        // As a client the card adds a note to the slot count.
        Assert.Equal("Slots: 5  (slots 4+ need the host to run Extra Slots too)", Shown(card, "Slots:"));
        Ui.Close();

        // Another slots mod installed: the inventory is left alone, with a warning.
        FieldInfo cache = typeof(ExtraSlotsModule).GetField("_otherMod", BindingFlags.Static | BindingFlags.NonPublic);
        object was = cache.GetValue(null);
        // The private static cache is read by reflection, set to -1 for this part and restored
        // afterwards.
        cache.SetValue(null, -1);
        // Loading OtherSlotsMod registers it with the chainloader, as an installed mod would be.
        PluginInfo other = Chainloader.Load(typeof(OtherSlotsMod));
        World.NewScene();
        World.Frames(2);
        // The inventory keeps its 3 vanilla spots, and the log carries the warning.
        Assert.Equal(3, InventoryUI.instance.GetComponentsInChildren<InventorySpot>().Length);
        Assert.Contains("Extra Slots: another slots mod (Extra Slots) is installed - LorraRo slots are off. Remove that mod to use these.", World.Log());
        // The plugin is unregistered and destroyed, so later tests don't find another slots mod.
        Chainloader.PluginInfos.Remove(other.Metadata.GUID);
        Object.Destroy(other.Instance);
        cache.SetValue(null, was);
        m.Enabled.Value = false;
        Done(m, card);
    }
}
