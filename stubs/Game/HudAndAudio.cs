// Stand-in for the game's HUD canvas, world-space labels and sound classes. Each method does the plain
// thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>Stand-in for UnityEngine.AudioClip: a named sound asset.</summary>
    public class AudioClip : Object { }
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    private void Awake() { instance = this; }
}

/// <summary>The HUD layer that holds labels for things in the world (player names, ...).</summary>
public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public GameObject playerNamePrefab;
    private void Awake() { instance = this; }
}

/// <summary>Places a world label on the HUD each frame.</summary>
public class WorldSpaceUIChild : MonoBehaviour
{
    public Vector3 worldPosition, positionOffset;
    public RectTransform myRect;

    protected virtual void Start() { if (myRect == null) myRect = (RectTransform)transform; }
    protected virtual void Update() => SetPosition();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosition()
    {
        if (myRect != null) myRect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(worldPosition) + positionOffset;
    }
}

/// <summary>A player's name above their head.</summary>
public class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
    public PlayerAvatar playerAvatar;
    protected override void Update()
    {
        if (playerAvatar != null) worldPosition = playerAvatar.transform.position + Vector3.up * 2f;
        base.Update();
    }
}

public class LevelAmbienceBreaker
{
    public AudioClip sound;
}

public class LevelAmbience : ScriptableObject
{
    public List<LevelAmbienceBreaker> breakers = new List<LevelAmbienceBreaker>();
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, Footstep, MaterialImpact, Attack, AmbienceBreaker, Cutscene, Global, Persistent }
    public static AudioManager instance;
    public List<LevelAmbience> levelAmbiences = new List<LevelAmbience>();
    private void Awake() { instance = this; }
}

/// <summary>A sound the game can play at a point.</summary>
public class Sound
{
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, SpatialBlend = 1f;
    public AudioClip[] Sounds = new AudioClip[0];
    /// <summary>Stand-in only: the clip and point it last played.</summary>
    public AudioClip lastClip;
    public Vector3 lastPosition;

    public void Play(Vector3 position) => Play(position, 1f, 1f, 1f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        lastClip = Sounds.Length > 0 ? Sounds[Random.Range(0, Sounds.Length)] : null;
        lastPosition = position;
    }
}

/// <summary>Plays the level's creepy ambience noises.</summary>
public class AmbienceBreakers : MonoBehaviour
{
    public static AmbienceBreakers instance;
    public Sound sound = new Sound { Type = AudioManager.AudioType.AmbienceBreaker, Volume = 0.6f };
    private void Awake() { instance = this; }

    /// <summary>Plays breaker number _index of the named ambience at a point.</summary>
    public void PlaySoundRPC(Vector3 _position, string _ambience, int _index, PhotonMessageInfo _info = default)
    {
        foreach (LevelAmbience amb in AudioManager.instance.levelAmbiences)
        {
            if (amb == null || amb.name != _ambience || _index < 0 || _index >= amb.breakers.Count) continue;
            sound.Sounds = new[] { amb.breakers[_index].sound };
            sound.Play(_position);
            return;
        }
    }
}
