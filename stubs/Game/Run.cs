// Stand-in for the game's run, level and network managers (GameDirector, GameManager, NetworkConnect,
// RunManager, Level, LevelGenerator, RoundDirector, ExtractionPoint, StatsManager, the map, the truck and
// SemiFunc's helpers). Each method does the plain thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Level, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() { instance = this; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 = singleplayer, 1 = multiplayer.</summary>
    public int gameMode;
    public int maxPlayers = 6;
    /// <summary>The room size the game asks Photon for; SetMaxPlayers stays within it.</summary>
    public int maxPlayersPhoton = 6;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { if (instance == null) instance = this; }

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxPlayers(int _target) { maxPlayers = Mathf.Clamp(_target, 1, maxPlayersPhoton); }
}

/// <summary>Photon's callbacks: once connected, the host creates its room.</summary>
public class NetworkConnect : MonoBehaviour
{
    public string roomName = "Lobby";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConnectedToMaster()
    {
        GameManager gm = GameManager.instance;
        PhotonNetwork.CreateRoom(roomName, gm != null ? gm.maxPlayers : 6);
        if (gm != null) gm.gameMode = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCreateRoomFailed(short returnCode, string message) { Debug.LogWarning("Create room failed: " + message); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinRoomFailed(short returnCode, string message) { Debug.LogWarning("Join room failed: " + message); }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public int lobbySize;
    private void Awake() { instance = this; }

    /// <summary>Opens a Steam lobby sized for the game's player cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostLobby() { lobbySize = GameManager.instance != null ? GameManager.instance.maxPlayers : 6; }
}

public class LevelMusicAsset : ScriptableObject { }
public class LevelValuables : ScriptableObject { }

public class Level : ScriptableObject
{
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public PrefabRef ConnectObject, BlockObject;
    public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>(), ModulesExtraction2 = new List<PrefabRef>(), ModulesExtraction3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>(), ModulesDeadEnd2 = new List<PrefabRef>(), ModulesDeadEnd3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage1 = new List<PrefabRef>(), ModulesPassage2 = new List<PrefabRef>(), ModulesPassage3 = new List<PrefabRef>();
    public LevelMusicAsset MusicPreset, ConstantMusicPreset;
    public List<LevelAmbience> AmbiencePresets = new List<LevelAmbience>();
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent, levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena;
    private void Awake() { instance = this; }

    /// <summary>Picks the next level at random from the run's levels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        if (levels.Count > 0) levelCurrent = levels[Random.Range(0, levels.Count)];
    }
}

public class LevelPoint : MonoBehaviour { }

/// <summary>Builds the picked level from its parts; a level without start rooms can't be built.</summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public LevelPoint LevelPathTruck;
    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        Generated = level != null && level.StartRooms != null && level.StartRooms.Count > 0;
        if (!Generated) Debug.LogError("Level generation failed: no start rooms in " + (level != null ? level.name : "no level"));
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Main, Warning, Success, Extracting, Complete, Finished, Closed }
    public State currentState = State.Idle;
    public int extractionHaul;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public ExtractionPoint extractionPointCurrent;
    public bool allExtractionPointsCompleted;
    private void Awake() { instance = this; }

    /// <summary>The current point is done: its haul is paid into the run, and the round ends with the last point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompleted()
    {
        ExtractionPoint ep = extractionPointCurrent;
        if (ep == null) return;
        ep.currentState = ExtractionPoint.State.Complete;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + ep.extractionHaul);
        SemiFunc.StatSetRunTotalHaul(SemiFunc.StatGetRunTotalHaul() + ep.extractionHaul);
        allExtractionPointsCompleted = Object.FindObjectsOfType<ExtractionPoint>().All(p => p.currentState == ExtractionPoint.State.Complete);
        extractionPointCurrent = null;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new Dictionary<string, int> { { "currency", 0 }, { "totalHaul", 0 } };
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    private void Awake() { instance = this; }
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public TMPro.TextMeshProUGUI Text;
    private void Awake() { instance = this; }

    /// <summary>Shows the run's money, in thousands.</summary>
    public void FetchCurrency() { if (Text != null) Text.text = "$" + SemiFunc.StatGetRunCurrency() + "K"; }
}

public class MapModule : MonoBehaviour
{
    /// <summary>True once the room's cover on the map is hidden, so the room shows.</summary>
    public bool coverHidden;
    public void Hide() { coverHidden = true; }
}

public class RoomVolume : MonoBehaviour
{
    public MapModule MapModule;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    /// <summary>One entry per dot the map draws.</summary>
    public List<ValuableObject> valuableDots = new List<ValuableObject>();
    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddValuable(ValuableObject _valuable) { valuableDots.Add(_valuable); }
}

public class TruckDoor : MonoBehaviour { }

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    private void Awake() { instance = this; }
}

public static class SemiFunc
{
    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    private static bool Is(Level special) => special != null && Current == special;

    public static bool MenuLevel() => RunManager.instance == null || Is(RunManager.instance.levelMainMenu) || Is(RunManager.instance.levelLobbyMenu);
    public static bool RunIsLobby() => RunManager.instance != null && Is(RunManager.instance.levelLobby);
    public static bool RunIsShop() => RunManager.instance != null && Is(RunManager.instance.levelShop);
    public static bool RunIsArena() => RunManager.instance != null && Is(RunManager.instance.levelArena);
    public static bool RunIsLevel() => Current != null && !MenuLevel() && !RunIsLobby() && !RunIsShop() && !RunIsArena();

    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static bool NoTextInputsActive() => ChatManager.instance == null || !ChatManager.instance.chatActive;
    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;

    public static Enemy EnemyGetFromIndex(int index)
    {
        List<EnemyParent> list = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        return list != null && index >= 0 && index < list.Count && list[index] != null ? list[index].Enemy : null;
    }

    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");

    /// <summary>A world point on the HUD canvas, relative to its centre, through the main camera.</summary>
    public static Vector3 UIWorldToCanvasPosition(Vector3 world)
    {
        Camera cam = Camera.main;
        if (cam == null) return Vector3.zero;
        Vector3 s = cam.WorldToScreenPoint(world);
        Rect canvas = HUDCanvas.instance != null ? ((RectTransform)HUDCanvas.instance.transform).rect : new Rect(0f, 0f, Screen.width, Screen.height);
        return new Vector3((s.x / Screen.width - 0.5f) * canvas.width, (s.y / Screen.height - 0.5f) * canvas.height, s.z);
    }

    private static int Stat(string key) => StatsManager.instance != null && StatsManager.instance.runStats.TryGetValue(key, out int v) ? v : 0;
    private static void Stat(string key, int v) { if (StatsManager.instance != null) StatsManager.instance.runStats[key] = v; }
    public static int StatGetRunCurrency() => Stat("currency");
    public static void StatSetRunCurrency(int value) => Stat("currency", value);
    public static int StatGetRunTotalHaul() => Stat("totalHaul");
    public static void StatSetRunTotalHaul(int value) => Stat("totalHaul", value);
}
