// Stand-in only: builds the small level scene the game would load (managers, run levels, the local player
// with its camera, the HUD canvas with its world-space UI and inventory bar, the truck and a floor), and adds
// players, monsters, extraction points and valuables to it. Shared by the example host and the tests.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public class LevelScene
{
    /// <summary>The game's font: Latin letters only, so Russian needs a fallback.</summary>
    private static readonly TMP_FontAsset GameFont = new TMP_FontAsset
    {
        name = "Game Font SDF",
        characters = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~",
    };

    public GameObject Prefabs;
    public Camera Camera;
    public PlayerAvatar Player;
    public PlayerController Controller;
    public PhysGrabber Grabber;
    public RectTransform Hud, WorldUi;
    public Level Manor;

    private static int _players;

    /// <summary>Builds the scene on the level of that name (the Manor by default) and runs its first frame.</summary>
    public static LevelScene Build(string levelName = "Level - Manor")
    {
        var s = new LevelScene();
        s.Prefabs = new GameObject("Prefabs");
        s.Prefabs.SetActive(false);

        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogEndDistance = 40f;
        RenderSettings.fogDensity = 0.03f;
        RenderSettings.ambientLight = new Color(0.1f, 0.1f, 0.12f, 1f);

        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(400f, 1f, 400f);

        var managers = new GameObject("Game Managers");
        managers.SetActive(false);
        foreach (System.Type t in new[]
        {
            typeof(GameDirector), typeof(GameManager), typeof(GameplayManager), typeof(InputManager), typeof(ChatManager),
            typeof(StatsManager), typeof(RunManager), typeof(RoundDirector), typeof(EnemyDirector), typeof(AudioManager),
            typeof(AmbienceBreakers), typeof(NetworkConnect), typeof(SteamLobbyManager), typeof(Map), typeof(Inventory),
            typeof(SpectateCamera),
        }) managers.AddComponent(t);
        managers.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        s.Levels(managers.GetComponent<RunManager>(), levelName);
        var amb = ScriptableObject.CreateInstance<LevelAmbience>();
        amb.name = "Ambience Manor";
        foreach (string clip in new[] { "amb_breaker_creak2", "sfx_whisper_01", "breaker_knock3" })
            amb.breakers.Add(new LevelAmbienceBreaker { sound = new AudioClip { name = clip } });
        managers.GetComponent<AudioManager>().levelAmbiences.Add(amb);
        managers.SetActive(true);

        s.BuildHud();
        s.Player = s.AddPlayer("You", Vector3.zero, true);

        var truck = new GameObject("Truck", typeof(TruckDoor));
        truck.transform.position = new Vector3(0f, 0f, -20f);
        new GameObject("Truck Spawn", typeof(TruckSafetySpawnPoint)).transform.position = new Vector3(0f, 0f, -22f);
        var gen = new GameObject("Level Generator");
        gen.SetActive(false);
        gen.AddComponent<LevelGenerator>().LevelPathTruck = new GameObject("Truck Path", typeof(LevelPoint)).GetComponent<LevelPoint>();
        gen.GetComponent<LevelGenerator>().LevelPathTruck.transform.position = truck.transform.position;
        gen.SetActive(true);

        var light = new GameObject("Lamp").AddComponent<Light>();
        light.shadows = LightShadows.Soft;
        light.transform.position = new Vector3(0f, 3f, 30f);
        Engine.Frame();
        return s;
    }

    private void Levels(RunManager run, string current)
    {
        Level Make(string name, bool parts)
        {
            Level l = ScriptableObject.CreateInstance<Level>();
            l.name = name;
            if (parts)
            {
                var part = new PrefabRef { ResourcePath = name + "/Module" };
                l.StartRooms.Add(part);
                l.ConnectObject = l.BlockObject = part;
                foreach (List<PrefabRef> list in new[] { l.ModulesExtraction1, l.ModulesExtraction2, l.ModulesExtraction3, l.ModulesDeadEnd1,
                    l.ModulesDeadEnd2, l.ModulesDeadEnd3, l.ModulesPassage1, l.ModulesPassage2, l.ModulesPassage3 }) list.Add(part);
                l.MusicPreset = ScriptableObject.CreateInstance<LevelMusicAsset>();
                l.ConstantMusicPreset = ScriptableObject.CreateInstance<LevelMusicAsset>();
                l.AmbiencePresets.Add(ScriptableObject.CreateInstance<LevelAmbience>());
                l.ValuablePresets.Add(ScriptableObject.CreateInstance<LevelValuables>());
            }
            return l;
        }
        Manor = Make("Level - Manor", true);
        run.levels.Add(Manor);
        run.levels.Add(Make("Level - Arctic", true));
        run.levelMainMenu = Make("Level - Main Menu", false);
        run.levelLobbyMenu = Make("Level - Lobby Menu", false);
        run.levelLobby = Make("Level - Lobby", false);
        run.levelShop = Make("Level - Shop", false);
        run.levelArena = Make("Level - Arena", false);
        run.levelCurrent = run.levels.Find(l => l.name == current);
        foreach (Level l in new[] { run.levelMainMenu, run.levelLobbyMenu, run.levelLobby, run.levelShop, run.levelArena })
            if (l.name == current) run.levelCurrent = l;
        if (run.levelCurrent != null) return;
        // Any other name is a level a map pack brings, with none of the parts it leaves to the game.
        run.levelCurrent = Make(current, false);
        run.levels.Add(run.levelCurrent);
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.font = GameFont;
        t.fontSize = 24f;
        t.text = text;
        return t;
    }

    private void BuildHud()
    {
        var canvas = new GameObject("HUD Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var scaler = canvas.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;
        canvas.AddComponent<HUDCanvas>();
        Hud = (RectTransform)canvas.transform;

        CurrencyUI currency = Text(Hud, "Currency", "$0K").gameObject.AddComponent<CurrencyUI>();
        currency.Text = currency.GetComponent<TextMeshProUGUI>();

        var world = new GameObject("World Space UI", typeof(RectTransform));
        world.transform.SetParent(Hud, false);
        WorldUi = (RectTransform)world.transform;
        WorldUi.anchorMin = Vector2.zero;
        WorldUi.anchorMax = Vector2.one;
        WorldUi.sizeDelta = Vector2.zero;
        var prefab = new GameObject("Player Name", typeof(RectTransform));
        prefab.transform.SetParent(Prefabs.transform, false);
        prefab.AddComponent<WorldSpaceUIPlayerName>();
        Text(prefab.transform, "Name", "Player");
        world.AddComponent<WorldSpaceUIParent>().playerNamePrefab = prefab;

        var bar = new GameObject("Inventory", typeof(RectTransform));
        bar.transform.SetParent(Hud, false);
        ((RectTransform)bar.transform).anchoredPosition = new Vector2(0f, -480f);
        bar.AddComponent<InventoryUI>();
        for (int i = 0; i < 3; i++)
        {
            var spot = new GameObject("Inventory Spot " + (i + 1), typeof(RectTransform));
            spot.transform.SetParent(bar.transform, false);
            spot.transform.localPosition = new Vector3(-60f + 60f * i, 0f, 0f);
            InventorySpot s = spot.AddComponent<InventorySpot>();
            s.inventorySpotIndex = i;
            Text(spot.transform, "Key", (i + 1).ToString()).gameObject.AddComponent<InputGlyphText>().glyph = (i + 1).ToString();
            s.noItem = Text(spot.transform, "No Item", "");
        }
    }

    /// <summary>A player standing at a point; a room's player when in a room (the local one for the local avatar).</summary>
    public PlayerAvatar AddPlayer(string name, Vector3 position, bool local = false, Player owner = null)
    {
        var go = new GameObject("Player " + name);
        go.SetActive(false);
        go.transform.position = position;
        PlayerAvatar a = go.AddComponent<PlayerAvatar>();
        a.playerName = name;
        a.isLocal = local;
        a.steamID = "7656119" + (++_players).ToString("0000000000");
        a.photonView = go.AddComponent<PhotonView>();
        a.photonView.ViewID = PhotonNetwork.AllocateViewID();
        a.photonView.Owner = local ? PhotonNetwork.LocalPlayer : owner;
        a.playerHealth = go.AddComponent<PlayerHealth>();
        a.playerHealth.playerAvatar = a;
        a.tumble = go.AddComponent<PlayerTumble>();
        a.tumble.playerAvatar = a;
        a.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<BoxCollider>().center = new Vector3(0f, 0.9f, 0f);
        ((BoxCollider)go.GetComponent<Collider>()).size = new Vector3(0.6f, 1.8f, 0.6f);
        go.layer = LayerMask.NameToLayer("Player");
        PhysGrabber g = go.AddComponent<PhysGrabber>();
        g.playerAvatar = a;

        a.voiceChat = new GameObject("Voice", typeof(PlayerVoiceChat)).GetComponent<PlayerVoiceChat>();
        a.voiceChat.transform.SetParent(go.transform, false);
        a.voiceChat.transform.localPosition = Vector3.zero;
        var visuals = new GameObject("Visuals", typeof(PlayerAvatarVisuals), typeof(MeshRenderer));
        visuals.transform.SetParent(go.transform, false);
        a.playerAvatarVisuals = visuals.GetComponent<PlayerAvatarVisuals>();
        a.playerAvatarVisuals.headUpTransform = new GameObject("Head Up").transform;
        a.playerAvatarVisuals.headUpTransform.SetParent(visuals.transform, false);
        a.playerAvatarVisuals.headUpTransform.localPosition = new Vector3(0f, 1.6f, 0f);
        visuals.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var head = new GameObject("Death Head", typeof(PlayerDeathHead));
        head.SetActive(false);
        head.transform.SetParent(go.transform, false);
        a.playerDeathHead = head.GetComponent<PlayerDeathHead>();
        a.playerDeathHead.playerAvatar = a;

        if (local)
        {
            PlayerAvatar.instance = a;
            PhysGrabber.instance = g;
            Grabber = g;
            Controller = go.AddComponent<PlayerController>();
            PlayerController.instance = Controller;
            Controller.playerAvatarScript = a;
            Controller.rb = go.AddComponent<Rigidbody>();
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Camera = cam.GetComponent<Camera>();
        }
        go.SetActive(true);
        GameDirector.instance.PlayerList.Add(a);
        return a;
    }

    /// <summary>A spawned monster of that name with health, a nav agent and a body, listed by the director.</summary>
    public EnemyParent AddEnemy(string name, Vector3 position, int health = 100)
    {
        var root = new GameObject("Enemy - " + name);
        root.SetActive(false);
        EnemyParent p = root.AddComponent<EnemyParent>();
        p.enemyName = name;
        p.EnableObject = new GameObject("Enable");
        p.EnableObject.transform.SetParent(root.transform, false);
        var body = new GameObject("Body", typeof(Enemy), typeof(EnemyHealth), typeof(MeshRenderer), typeof(BoxCollider));
        body.transform.SetParent(p.EnableObject.transform, false);
        body.layer = LayerMask.NameToLayer("Enemy");
        var r = body.GetComponent<MeshRenderer>();
        r.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
        var c = body.GetComponent<BoxCollider>();
        c.center = new Vector3(0f, 1f, 0f);
        c.size = new Vector3(1f, 2f, 1f);
        Enemy e = body.GetComponent<Enemy>();
        e.EnemyParent = p;
        e.CenterTransform = new GameObject("Center").transform;
        e.CenterTransform.SetParent(body.transform, false);
        e.CenterTransform.localPosition = new Vector3(0f, 1f, 0f);
        e.HasHealth = true;
        e.Health = body.GetComponent<EnemyHealth>();
        e.Health.enemy = e;
        e.Health.health = e.Health.healthCurrent = health;
        var nav = new GameObject("Nav", typeof(EnemyNavMeshAgent));
        nav.transform.SetParent(body.transform, false);
        e.HasNavMeshAgent = true;
        e.NavMeshAgent = nav.GetComponent<EnemyNavMeshAgent>();
        p.Enemy = e;
        root.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        // The body has its own view, as the game's monsters do, so RPCs aimed at its parts run.
        body.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        root.transform.position = position;
        root.SetActive(true);
        EnemyDirector.instance.enemiesSpawned.Add(p);
        return p;
    }

    public ExtractionPoint AddExtractionPoint(Vector3 position, ExtractionPoint.State state = ExtractionPoint.State.Idle)
    {
        var go = new GameObject("Extraction Point", typeof(ExtractionPoint));
        go.transform.position = position;
        ExtractionPoint ep = go.GetComponent<ExtractionPoint>();
        ep.currentState = state;
        return ep;
    }

    /// <summary>A grabbable valuable worth the given dollars.</summary>
    public ValuableObject AddValuable(string name, Vector3 position, float value)
    {
        var go = new GameObject(name, typeof(PhysGrabObject), typeof(ValuableObject), typeof(BoxCollider));
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.transform.position = position;
        go.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        ValuableObject v = go.GetComponent<ValuableObject>();
        v.dollarValueOriginal = v.dollarValueCurrent = value;
        v.dollarValueSet = true;
        return v;
    }

    /// <summary>Joins a room of the given size as its host or as a client; the game turns multiplayer.</summary>
    public static Room Multiplayer(bool host, int maxPlayers = 6)
    {
        // In PUN 2, CreateRoom takes a name, room options, a lobby and expected users, and returns
        // a bool; joining finishes later, through callbacks. The call here instead takes a player
        // count and a host flag, and returns the Room itself.
        Room room = PhotonNetwork.CreateRoom("Test Lobby", maxPlayers, host);
        if (GameManager.instance != null) GameManager.instance.gameMode = 1;
        return room;
    }

    /// <summary>Leaves the room; the game is single player again.</summary>
    public static void Singleplayer()
    {
        PhotonNetwork.LeaveRoom();
        if (GameManager.instance != null) GameManager.instance.gameMode = 0;
    }
}
