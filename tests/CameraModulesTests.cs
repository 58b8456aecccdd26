using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace LorraRo.Tests;

/// <summary>The camera and view modules: Free Cam (with its voice and world UI), Monster Control, Night Vision
/// Goggles, FPS Boost and Full Map.</summary>
public class CameraModulesTests
{
    // What the main camera showed in the last render: a handler that runs after the plugin's own.
    private static Vector3 _seenPos;
    private static Quaternion _seenRot;
    /// <summary>
    /// Returns early when there is no main camera, so the last recorded pose is left as it was and
    /// can be stale.
    /// </summary>
    private static void Spy()
    {
        Camera c = Camera.main;
        if (c == null) return;
        Transform t = c.transform;
        _seenPos = t.position;
        _seenRot = t.rotation;
    }

    /// <summary>
    /// Compares by straight-line distance, so the tolerance (0.05 unless given) bounds the whole 3D
    /// gap rather than each axis. The failure message prints both vectors.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got, float tol = 0.05f) =>
        Assert.True(Vector3.Distance(want, got) < tol, "want " + want + ", got " + got);

    /// <summary>
    /// Builds a player name label the game's way, from the world-space UI's prefab under the
    /// scene's world UI, bound to the given avatar. The tests read its anchoredPosition, where x
    /// near 0 means the canvas's horizontal middle.
    /// </summary>
    private static RectTransform Label(PlayerAvatar who, LevelScene s)
    {
        GameObject go = Object.Instantiate(WorldSpaceUIParent.instance.playerNamePrefab, s.WorldUi);
        go.GetComponent<WorldSpaceUIPlayerName>().playerAvatar = who;
        return (RectTransform)go.transform;
    }

    /// <summary>
    /// Walks one whole Free Cam session in a fixed order, from start, flight and labels through
    /// mouse and wheel, climbing, stopping and carrying the body, to the refusals and the ways it
    /// ends. Each step relies on the state the previous one left, such as the flown x read before
    /// placing the label's avatar.
    /// </summary>
    [Fact]
    public void FreeCamFliesFromTheCameraAndLendsItsPoseToEachRender()
    {
        LevelScene s = World.NewScene();
        FreeCamModule m = World.Module<FreeCamModule>();
        MonsterTagsModule tags = World.Module<MonsterTagsModule>();
        m.Enabled.Value = true;
        Application.onBeforeRender += Spy;
        try
        {
            Transform cam = s.Camera.transform;
            // The camera's pose before flying: the flown camera must start here, and the real
            // transform must still read this between renders.
            Vector3 own = cam.position;
            Ui.Key(Key.F);
            Assert.True(FreeCamModule.Active);
            Near(own, _seenPos);

            // D glides right at Speed 8 (smoothed): rendered from there, the camera's own pose back between frames.
            InputState.Press(Key.D);
            // With D held for one second at Speed 8 the camera can travel at most 8 along x. The
            // lower bound of 6.5 leaves room for the smoothing's ramp up.
            Engine.Run(1f);
            Assert.InRange(_seenPos.x, 6.5f, 8f);
            // The real camera transform is unchanged between renders, so the flown pose is only
            // lent for each render.
            Near(own, cam.position, 1E-4f);
            InputState.Release(Key.D);
            Engine.Run(0.5f);
            // Half a second after release, free-cam input still blocks grabbing but lets voice
            // through, and the game's movement-disable timer is still running.
            Assert.False(InputManager.instance.Allowed(InputKey.Grab));
            Assert.True(InputManager.instance.Allowed(InputKey.Voice) && InputManager.instance.disableMovementTimer > 0f);

            // World labels and monster tags straight ahead of the flown camera sit in the canvas's middle.
            float x = _seenPos.x;
            RectTransform label = Label(s.AddPlayer("Bob", new Vector3(x, 0f, 20f)), s);
            tags.Enabled.Value = true;
            s.AddEnemy("Duck", new Vector3(x, 0f, 15f));
            // The 1.5 s run lets the label and the monster tag update before their positions are
            // read.
            Engine.Run(1.5f);
            Transform tag = s.WorldUi.Find("LorraRo.MonsterTag");
            Assert.Equal(0f, label.anchoredPosition.x, 1f);
            Assert.Equal(0f, ((RectTransform)tag).anchoredPosition.x, 1f);

            // The mouse turns by the game's sensitivity (100: x4) and invert; the wheel speeds up; Space climbs.
            GameplayManager.instance.aimSensitivity = 100f;
            GameplayManager.instance.aimInvertVertical = true;
            InputState.MoveDelta(new Vector2(100f, 100f));
            Engine.Run(1f);
            Near(new Vector3(20f, 20f, 0f), _seenRot.eulerAngles, 0.1f);
            // One wheel notch up, after one frame, takes Speed from 8 to 9.2.
            InputState.Scroll(1f);
            World.Frames(1);
            Assert.Equal(9.2f, FreeCamModule.Speed.Value, 3);
            // Half a second with Space held must lift the rendered camera by more than 2.
            float y = _seenPos.y;
            InputState.Press(Key.Space);
            Engine.Run(0.5f);
            InputState.Release(Key.Space);
            Assert.True(_seenPos.y > y + 2f);
            // The free-cam light follows the rendered pose to within 1E-3.
            Near(_seenPos, GameObject.Find("LorraRo.FreeCamLight").transform.position, 1E-3f);

            // F again stops it (labels go back to the body's camera); so do leaving the level and turning the module off.
            Ui.Key(Key.F);
            Assert.False(FreeCamModule.Active);
            // With flying stopped, the label is projected by the body's camera again. From there,
            // the avatar at the flown x lies well right of centre, with anchoredPosition.x above
            // 100.
            Assert.True(label.anchoredPosition.x > 100f);
            // Starts flying again for the carrying steps below.
            Ui.Key(Key.F);

            // G takes the body along under the camera and drops it again; not while tumbling or dead.
            Ui.Key(Key.G);
            InputState.Press(Key.W);
            Engine.Run(0.5f);
            InputState.Release(Key.W);
            // While the body rides along, its rigidbody is kinematic. Half a second of W takes the
            // rendered camera past z 2, and the body sits 1.6 below the rendered pose.
            Assert.True(s.Controller.rb.isKinematic);
            Assert.True(_seenPos.z > 2f);
            Near(_seenPos - new Vector3(0f, 1.6f, 0f), s.Player.transform.position);
            // A second G drops the body, so the rigidbody is no longer kinematic and Body is
            // false.
            Ui.Key(Key.G);
            Assert.False(s.Controller.rb.isKinematic || FreeCamModule.Body);
            // Each refusal is checked both by its on-screen message and by Body staying false.
            s.Player.isTumbling = true;
            Ui.Key(Key.G);
            Assert.NotNull(Ui.Text("Get up first"));
            s.Player.isTumbling = false;
            s.Player.isDisabled = true;
            Ui.Key(Key.G);
            Assert.NotNull(Ui.Text("You're dead"));
            Assert.False(FreeCamModule.Body);
            // Switching the current level to the main menu ends flying within one frame. The level
            // is then put back so F can start it again.
            RunManager.instance.levelCurrent = RunManager.instance.levelMainMenu;
            World.Frames(1);
            Assert.False(FreeCamModule.Active);
            RunManager.instance.levelCurrent = s.Manor;
            Ui.Key(Key.F);
            Assert.True(FreeCamModule.Active);
            // Turning the module off ends flying and destroys the free-cam light, so the search by
            // name finds nothing.
            m.Enabled.Value = false;
            World.Frames(1);
            Assert.False(FreeCamModule.Active);
            Assert.Null(GameObject.Find("LorraRo.FreeCamLight"));
        }
        finally
        {
            Application.onBeforeRender -= Spy;
            // Speed is static and kept across tests, so it goes back to 8, the value the flight
            // bounds above assume.
            FreeCamModule.Speed.Value = 8f;
            tags.Enabled.Value = false;
            m.Enabled.Value = false;
        }
    }

    /// <summary>
    /// Runs in a multiplayer room with one remote player. It checks the events with code 187 that
    /// the local free cam sends and how received ones move the sender's voice transform.
    /// </summary>
    [Fact]
    public void FreeCamVoiceFollowsTheCameraAndMovesOthersVoices()
    {
        LevelScene s = World.NewScene();
        LevelScene.Multiplayer(true);
        Player bob = PhotonNetwork.AddRemotePlayer("Bob");
        PlayerAvatar bobAvatar = s.AddPlayer("Bob", new Vector3(5f, 0f, 5f), false, bob);
        Transform bobVoice = bobAvatar.voiceChat.transform, myVoice = s.Player.voiceChat.transform;
        FreeCamModule m = World.Module<FreeCamModule>();
        m.Enabled.Value = true;
        Application.onBeforeRender += Spy;
        try
        {
            Ui.Key(Key.F);
            // Only events sent after this count belong to the flight below.
            int sent = PhotonNetwork.SentEvents.Count;
            InputState.Press(Key.D);
            Engine.Run(1f);
            InputState.Release(Key.D);
            // While flying, the local voice transform sits at the rendered camera pose.
            Near(_seenPos, myVoice.position, 1E-3f);
            // One second of flying right must send 8 to 10 updates, each to the other players only
            // and unreliable. The last carries the local view ID, true, and a position past x 5.
            var ons = PhotonNetwork.SentEvents.Skip(sent).Where(e => e.code == 187).ToList();
            Assert.InRange(ons.Count, 8, 10);
            object[] last = (object[])ons.Last().content;
            Assert.Equal(new object[] { s.Player.photonView.ViewID, true }, last.Take(2));
            Assert.True(((Vector3)last[2]).x > 5f);
            Assert.All(ons, e => Assert.True(e.options.Receivers == ReceiverGroup.Others && !e.send.Reliability));

            // Landing sends one reliable "false" and the voice goes back to the body.
            sent = PhotonNetwork.SentEvents.Count;
            Ui.Key(Key.F);
            // Exactly one event 187 follows the landing: false in its second slot, sent reliably,
            // and the local voice is back at the body.
            var off = Assert.Single(PhotonNetwork.SentEvents.Skip(sent), e => e.code == 187);
            Assert.Equal(false, ((object[])off.content)[1]);
            Assert.True(off.send.Reliability);
            Near(s.Player.transform.position, myVoice.position, 1E-3f);

            // Bob flies: his voice goes where he says, back to his body on "false" or when he goes quiet for 1.5 s.
            var there = new Vector3(9f, 9f, 9f);
            PhotonNetwork.ReceiveEvent(187, new object[] { bobAvatar.photonView.ViewID, true, there }, bob);
            World.Frames(1);
            Near(there, bobVoice.position, 1E-3f);
            PhotonNetwork.ReceiveEvent(187, new object[] { bobAvatar.photonView.ViewID, false, Vector3.zero }, bob);
            World.Frames(1);
            Near(bobAvatar.transform.position, bobVoice.position, 1E-3f);
            // True is sent again with nothing after it. The voice must still be at the point after
            // 1.4 s and back at the body after 1.6 s, which brackets the 1.5 s quiet limit.
            PhotonNetwork.ReceiveEvent(187, new object[] { bobAvatar.photonView.ViewID, true, there }, bob);
            Engine.Run(1.4f);
            Near(there, bobVoice.position, 1E-3f);
            Engine.Run(0.2f);
            Near(bobAvatar.transform.position, bobVoice.position, 1E-3f);
        }
        finally
        {
            Application.onBeforeRender -= Spy;
            m.Enabled.Value = false;
        }
    }

    /// <summary>Opens Monster Control's card, lets its list refresh and clicks the monster's button.</summary>
    private static Image TakeMonster(string name)
    {
        Image card = Ui.OpenCard(World.Module<MonsterControlModule>());
        Engine.Run(1.1f);
        Ui.Click(Ui.Button(card, name));
        return card;
    }

    /// <summary>
    /// Covers listing, refusing an away monster, the orbit camera, walking, shooting, cycling with
    /// C and letting go with X, in that order. Each step starts from the camera pose and target the
    /// previous one left.
    /// </summary>
    [Fact]
    public void MonsterControlListsMonstersAndTheHostDrivesTheOneItWatches()
    {
        LevelScene s = World.NewScene();
        MonsterControlModule m = World.Module<MonsterControlModule>();
        m.Enabled.Value = true;
        Application.onBeforeRender += Spy;
        try
        {
            Image card = Ui.OpenCard(m);
            // Each list refresh is awaited with a 1.1 s run before the card is read.
            Engine.Run(1.1f);
            Assert.NotNull(Ui.Text("No monsters found yet", card.transform));
            // Three monsters are added: the Duck at 6 m, the Huntsman at 12 m with 300 HP and a
            // gun component, and a Banger despawned at once. The list then shows only the two
            // present ones with distance and HP, and the count reads 2.
            EnemyParent duck = s.AddEnemy("Duck", new Vector3(0f, 0f, 6f));
            EnemyParent hunts = s.AddEnemy("Huntsman", new Vector3(0f, 0f, 12f), 300);
            EnemyHunter gun = hunts.Enemy.gameObject.AddComponent<EnemyHunter>();
            s.AddEnemy("Banger", new Vector3(0f, 0f, 3f)).Despawn();
            Engine.Run(1.1f);
            Transform list = card.GetComponentsInChildren<Transform>().First(t => t.name == "DynButtons");
            Assert.Equal(new[] { "Duck  6 m  100 HP", "Huntsman  12 m  300 HP" }, Ui.Texts(list));
            Assert.NotNull(Ui.Text("2 monster(s) on the map", card.transform));
            // With ShowAway on, the despawned Banger is listed first and marked away, and picking
            // it only gives a message.
            m.ShowAway.Value = true;
            Engine.Run(1.1f);
            Assert.Equal("Banger  (away)", Ui.Texts(list)[0]);
            Ui.Click(Ui.Button(card, "Banger"));
            Assert.NotNull(Ui.Text("That monster is away right now"));
            m.ShowAway.Value = false;

            // Watching: the camera renders from 5 m behind (less 0.1), looking at the monster's centre.
            Ui.Click(Ui.Button(card, "Huntsman"));
            Assert.False(Ui.IsOpen);
            Assert.NotNull(Ui.Text("Controlling Huntsman - X to let go"));
            // The watched point is 0.6 above the monster's centre transform. The rendered camera
            // must be 4.9 from it, on the near side (z below 12), and aimed at it within half a
            // degree.
            Vector3 center = hunts.Enemy.CenterTransform.position + Vector3.up * 0.6f;
            World.Frames(1);
            Assert.Equal(4.9f, Vector3.Distance(center, _seenPos), 2);
            Assert.True(_seenPos.z < 12f && Vector3.Angle(_seenRot * Vector3.forward, center - _seenPos) < 0.5f);

            // The mouse orbits, the wheel zooms out to 15 m at most, a wall pulls the arm in.
            InputState.MoveDelta(new Vector2(100f, 0f));
            for (int i = 0; i < 12; i++) { InputState.Scroll(-1f); World.Frames(1); }
            Engine.Run(1f);
            Assert.True(_seenPos.x < -1f);
            Assert.Equal(14.9f, Vector3.Distance(center, _seenPos), 2);
            // A 40 by 40 wall at z 8 stands between the monster at z 12 and the camera, so the arm
            // must shorten to between 3 and 4.2.
            BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(40f, 40f, 0.2f);
            wall.transform.position = new Vector3(0f, 0f, 8f);
            Engine.Run(1f);
            Assert.InRange(Vector3.Distance(center, _seenPos), 3f, 4.2f);
            // The wall is removed so the walking and shooting steps have a clear view.
            Object.Destroy(wall.gameObject);

            // WASD walks it 3 m ahead the way the camera looks, Shift runs, no key stops; its own nav calls are blocked.
            EnemyNavMeshAgent nav = hunts.Enemy.NavMeshAgent;
            InputState.Press(Key.W);
            InputState.Press(Key.LeftShift);
            Engine.Run(0.3f);
            // The destination lies 2.8 to 3 ahead of the monster along yaw 10.5 degrees, the
            // heading the orbit left the camera at. Shift gives a speed of 4.4.
            Vector3 step = nav.destination - hunts.Enemy.transform.position;
            Assert.InRange(step.magnitude, 2.8f, 3f);
            Assert.True(Vector3.Angle(Quaternion.Euler(0f, 10.5f, 0f) * Vector3.forward, step) < 0.5f);
            Assert.Equal(4.4f, nav.speed, 3);
            // A destination set from outside is ignored while the monster is controlled; the same
            // call is accepted after letting go, at the end.
            nav.SetDestination(new Vector3(50f, 0f, 50f));
            Assert.NotEqual(50f, nav.destination.x);
            InputState.Release(Key.W);
            InputState.Release(Key.LeftShift);
            // Two frames after the keys are released, the monster has no path.
            World.Frames(2);
            Assert.False(nav.hasPath);

            // Left click: the Huntsman fires where the camera aims (past itself, at the floor), then cools down.
            Engine.Run(1f);
            // The expected hit is where the camera's forward ray meets the floor plane y = 0. The
            // ray parameter -y / aim.y solves y + t * aim.y = 0.
            Vector3 aim = _seenRot * Vector3.forward;
            Vector3 hit = _seenPos + aim * (-_seenPos.y / aim.y);
            // Two clicks at (960, 540) in a row fire one shot only, because the second falls in
            // the cooldown.
            Ui.ClickAt(new Vector2(960f, 540f));
            Ui.ClickAt(new Vector2(960f, 540f));
            Assert.Equal(1, gun.shotsFired);
            Near(hit, gun.lastShotPosition);

            // C takes the next one, which can't shoot; the card tells who is controlled; X lets go.
            Ui.Key(Key.C);
            Assert.Same(duck, MonsterControlModule.Target);
            // 1.3 s later, a click with the Duck controlled gives the message instead of a shot.
            Engine.Run(1.3f);
            Ui.ClickAt(new Vector2(960f, 540f));
            Assert.NotNull(Ui.Text("Only the Huntsman can shoot"));
            card = Ui.OpenCard(m);
            Assert.NotNull(Ui.Text("CONTROLLING Duck - X = let go", card.transform));
            Ui.Close();
            // X clears the target, and the render goes back to the body's camera pose.
            Ui.Key(Key.X);
            Assert.Null(MonsterControlModule.Target);
            Assert.NotNull(Ui.Text("Let go"));
            Near(s.Camera.transform.position, _seenPos, 1E-4f);
            nav.SetDestination(new Vector3(50f, 0f, 50f));
            Assert.Equal(50f, nav.destination.x);
        }
        finally
        {
            Application.onBeforeRender -= Spy;
            m.ShowAway.Value = false;
            m.Enabled.Value = false;
            Ui.Close();
        }
    }

    /// <summary>
    /// Checks when control is refused or dropped. A client only watches, and despawning, starting
    /// Free Cam, flying and switching the module off each end or block control.
    /// </summary>
    [Fact]
    public void MonsterControlLetsGoOrRefusesAsTheRulesSay()
    {
        LevelScene s = World.NewScene();
        MonsterControlModule m = World.Module<MonsterControlModule>();
        FreeCamModule cam = World.Module<FreeCamModule>();
        m.Enabled.Value = cam.Enabled.Value = true;
        try
        {
            // A client only watches: WASD doesn't walk the monster.
            EnemyParent duck = s.AddEnemy("Duck", new Vector3(0f, 0f, 6f));
            EnemyParent banger = s.AddEnemy("Banger", new Vector3(0f, 0f, 9f));
            // In the room set up by Multiplayer(false), W held for three frames must not give the
            // watched Duck a path. Singleplayer then puts back the case where control drives the
            // monster.
            LevelScene.Multiplayer(false);
            TakeMonster("Duck");
            Assert.NotNull(Ui.Text("Watching Duck - X to let go"));
            InputState.Press(Key.W);
            World.Frames(3);
            InputState.Release(Key.W);
            Assert.False(duck.Enemy.NavMeshAgent.hasPath);
            LevelScene.Singleplayer();

            // Let go when the monster despawns, when Free Cam starts, when the module goes off.
            duck.Despawn();
            World.Frames(1);
            Assert.Null(MonsterControlModule.Target);
            Assert.NotNull(Ui.Text("Monster is gone"));
            // Taking the Banger and then starting Free Cam with F drops it.
            TakeMonster("Banger");
            Ui.Key(Key.F);
            Assert.True(FreeCamModule.Active);
            Assert.Null(MonsterControlModule.Target);

            // Refused while Free Cam flies.
            TakeMonster("Banger");
            Assert.Null(MonsterControlModule.Target);
            Assert.NotNull(Ui.Text("Turn off Free Cam first (F)"));
            // The card is closed before F, and F stops flying so the Banger can be taken.
            Ui.Close();
            Ui.Key(Key.F);
            TakeMonster("Banger");
            Assert.Same(banger, MonsterControlModule.Target);
            // Switching the module off clears the target at once, with no frame run, and
            // Overriding must then be false.
            m.Enabled.Value = false;
            Assert.Null(MonsterControlModule.Target);
            Assert.False(FreeCamModule.Overriding);
        }
        finally
        {
            m.Enabled.Value = cam.Enabled.Value = false;
            Ui.Close();
        }
    }

    [Fact]
    public void NightVisionGogglesLightTheDarkAndPutTheLevelsLookBack()
    {
        LevelScene s = World.NewScene();
        NightVisionModule m = World.Module<NightVisionModule>();
        m.Enabled.Value = true;
        // Holds the level's own ambient and fog settings so each restore can be compared by exact
        // tuple equality with Now().
        var saved = (RenderSettings.ambientMode, RenderSettings.ambientLight, RenderSettings.ambientIntensity, RenderSettings.fog,
            RenderSettings.fogDensity, RenderSettings.fogEndDistance);
        (AmbientMode, Color, float, bool, float, float) Now() => (RenderSettings.ambientMode, RenderSettings.ambientLight,
            RenderSettings.ambientIntensity, RenderSettings.fog, RenderSettings.fogDensity, RenderSettings.fogEndDistance);
        try
        {
            // The card's hint is checked before and after N to see it change to the on state.
            Image card = Ui.OpenCard(m);
            Assert.NotNull(Ui.Text("Press N in game", card.transform));
            Ui.Close();
            Ui.Key(Key.N);
            Ui.OpenCard(m);
            Assert.NotNull(Ui.Text("GOGGLES ON", card.transform));
            Ui.Close();
            // Goggles on set flat ambient light in the given green at intensity 1, and fog at
            // density 0.012 ending at 100.
            Assert.Equal((AmbientMode.Flat, new Color(0.35f, 0.55f, 0.35f), 1f, true, 0.012f, 100f), Now());
            // A point light of range 18 sits at the camera; the screen tint has alpha between 0.17
            // and 0.18, and the vignette is shown.
            Light light = GameObject.Find("LorraRo.NightVisionLight").GetComponent<Light>();
            Assert.True(light.enabled && light.type == LightType.Point && light.range == 18f);
            Near(s.Camera.transform.position, light.transform.position, 1E-4f);
            Image tint = Ui.Canvas.Find("LorraRo.NV").GetComponent<Image>();
            Assert.InRange(tint.color.a, 0.17f, 0.18f);
            Assert.True(Ui.Canvas.Find("LorraRo.NVVignette").gameObject.activeSelf);
            // Brightness 2 doubles the ambient colour after one frame.
            NightVisionModule.Brightness.Value = 2f;
            World.Frames(1);
            Assert.Equal(new Color(0.35f, 0.55f, 0.35f) * 2f, RenderSettings.ambientLight);

            // Again, leaving the level or the module going off: the level's own look comes back exactly.
            Ui.Key(Key.N);
            Assert.Equal(saved, Now());
            Assert.False(light.enabled || tint.gameObject.activeSelf);
            Ui.Key(Key.N);
            // With goggles on again, switching to the main menu level restores the settings within
            // a frame; the level is then put back.
            RunManager.instance.levelCurrent = RunManager.instance.levelMainMenu;
            World.Frames(1);
            Assert.Equal(saved, Now());
            RunManager.instance.levelCurrent = s.Manor;

            // In a room: our goggles are told to the others; Bob's show on his head while his are on and he lives.
            LevelScene.Multiplayer(true);
            Player bob = PhotonNetwork.AddRemotePlayer("Bob");
            PlayerAvatar bobAvatar = s.AddPlayer("Bob", new Vector3(3f, 0f, 3f), false, bob);
            // N in a room publishes true in the local player's custom properties.
            Ui.Key(Key.N);
            Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties["yu.nv"]);
            // Each change to the remote player's property is given 0.3 s before the goggles under
            // his head transform are checked.
            bob.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "yu.nv", true } });
            Engine.Run(0.3f);
            Transform goggles = bobAvatar.playerAvatarVisuals.headUpTransform.Find("LorraRo.NVGoggles");
            Assert.True(goggles.gameObject.activeSelf);
            bob.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "yu.nv", false } });
            Engine.Run(0.3f);
            Assert.False(goggles.gameObject.activeSelf);
            // With the property true again but the avatar disabled, the goggles stay hidden.
            bob.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "yu.nv", true } });
            bobAvatar.isDisabled = true;
            Engine.Run(0.3f);
            Assert.False(goggles.gameObject.activeSelf);
            // Turning the module off while the goggles are on restores the look and publishes
            // false.
            m.Enabled.Value = false;
            Assert.Equal(saved, Now());
            Assert.Equal(false, PhotonNetwork.LocalPlayer.CustomProperties["yu.nv"]);
        }
        finally
        {
            NightVisionModule.Brightness.Value = 1f;
            m.Enabled.Value = false;
            Ui.Close();
        }
    }

    [Fact]
    public void FpsBoostCutsTheViewAtTheFogAndPutsEverythingBack()
    {
        LevelScene s = World.NewScene();
        FpsBoostModule m = World.Module<FpsBoostModule>();
        FreeCamModule fly = World.Module<FreeCamModule>();
        // Keeps the quality and fog values this test changes so finally can put them back.
        var found = (QualitySettings.shadowDistance, QualitySettings.pixelLightCount, RenderSettings.fogMode, RenderSettings.fogEndDistance);
        Light lamp = Object.FindObjectsOfType<Light>().First(l => l.name == "Lamp");
        Camera cam = s.Camera, cam2 = null;
        try
        {
            // With the module off, the card still shows the frame rate, 60 here.
            Assert.NotNull(Ui.Text("FPS: 60", Ui.OpenCard(m).transform));
            Ui.Close();
            // Both values start above the module's caps, so both the capping and the putting back
            // can be seen.
            QualitySettings.shadowDistance = 150f;
            QualitySettings.pixelLightCount = 8;
            m.Enabled.Value = true;
            Engine.Run(2.5f);
            // Linear fog ends at 40 m: the view ends 8 m further. Shadows and lights are capped; the lamp 30 m off loses its shadows.
            Assert.Equal((48f, 25f, 4, LightShadows.None), (cam.farClipPlane, QualitySettings.shadowDistance, QualitySettings.pixelLightCount, lamp.shadows));
            // Exponential fog moves the plane to 108 after a frame. Linear fog ending at 5 gives
            // 20, not 5 + 8 = 13. Fog end then goes back to 40 for the rest.
            RenderSettings.fogMode = FogMode.Exponential;
            World.Frames(1);
            Assert.Equal(108f, cam.farClipPlane, 3);
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogEndDistance = 5f;
            World.Frames(1);
            Assert.Equal(20f, cam.farClipPlane);
            RenderSettings.fogEndDistance = 40f;

            // Whole while Free Cam flies.
            fly.Enabled.Value = true;
            Ui.Key(Key.F);
            // While flying, the camera keeps its own plane of 1000; landing caps it at 48 again.
            Assert.Equal(1000f, cam.farClipPlane);
            Ui.Key(Key.F);
            Assert.Equal(48f, cam.farClipPlane);

            // The lamp gets its shadows back near and loses them far again.
            lamp.transform.position = new Vector3(0f, 3f, 5f);
            Engine.Run(0.5f);
            Assert.Equal(LightShadows.Soft, lamp.shadows);
            lamp.transform.position = new Vector3(0f, 3f, 30f);
            Engine.Run(0.5f);
            Assert.Equal(LightShadows.None, lamp.shadows);

            // A new main camera: the old one gets its plane back first. Off puts everything back.
            cam.enabled = false;
            cam2 = new GameObject("Camera 2", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>();
            cam2.farClipPlane = 500f;
            World.Frames(1);
            Assert.Equal((1000f, 48f), (cam.farClipPlane, cam2.farClipPlane));
            m.Enabled.Value = false;
            Assert.Equal((500f, 150f, 8, LightShadows.Soft), (cam2.farClipPlane, QualitySettings.shadowDistance, QualitySettings.pixelLightCount, lamp.shadows));
        }
        finally
        {
            m.Enabled.Value = fly.Enabled.Value = false;
            (QualitySettings.shadowDistance, QualitySettings.pixelLightCount, RenderSettings.fogMode, RenderSettings.fogEndDistance) = found;
            // The extra camera is destroyed and the first one enabled again, so no second main
            // camera is left behind.
            if (cam2 != null) Object.Destroy(cam2.gameObject);
            cam.enabled = true;
            Ui.Close();
        }
    }

    /// <summary>
    /// Covers the room reveal and valuable dots, both in a level where the module must do nothing
    /// and in a run level, and then the de-duplication of the game's own calls.
    /// </summary>
    [Fact]
    public void FullMapRevealsRoomsAndPutsUnfoundValuablesOnTheMapOnce()
    {
        LevelScene s = World.NewScene("Level - Shop");
        FullMapModule m = World.Module<FullMapModule>();
        m.Enabled.Value = true;
        try
        {
            // Not a run level: nothing is added.
            s.AddValuable("Vase", new Vector3(2f, 0f, 2f), 100f);
            World.Frames(2);
            // valuableDots records every valuable handed to the map, duplicates included, so it
            // shows exactly what was added.
            Assert.Empty(Map.Instance.valuableDots);

            s = World.NewScene();
            // A room with its own map module. Within 2.1 s the module hides the room's cover and
            // adds a dot for the undiscovered vase only, while the discovered clock gets none.
            MapModule room = new GameObject("Room", typeof(RoomVolume)).GetComponent<RoomVolume>().MapModule =
                new GameObject("Room Map Module").AddComponent<MapModule>();
            ValuableObject vase = s.AddValuable("Vase", new Vector3(2f, 0f, 2f), 100f);
            ValuableObject found = s.AddValuable("Clock", new Vector3(4f, 0f, 2f), 300f);
            found.discovered = true;
            Engine.Run(2.1f);
            Assert.True(room.coverHidden);
            Assert.Equal(new[] { vase }, Map.Instance.valuableDots);
            Assert.NotNull(Ui.Text("Valuables marked: 2", Ui.OpenCard(m).transform));
            Ui.Close();

            // New ones within 2 s; the game's own later call for one already on the map is skipped, and goes through when off.
            ValuableObject urn = s.AddValuable("Urn", new Vector3(6f, 0f, 2f), 200f);
            Engine.Run(2.1f);
            // The vase is passed again as the game would; the dots must stay vase then urn, with
            // no second vase.
            Map.Instance.AddValuable(vase);
            Assert.Equal(new[] { vase, urn }, Map.Instance.valuableDots);
            m.Enabled.Value = false;
            Map.Instance.AddValuable(vase);
            Assert.Equal(new[] { vase, urn, vase }, Map.Instance.valuableDots);
        }
        finally
        {
            m.Enabled.Value = false;
            Ui.Close();
        }
    }
}
