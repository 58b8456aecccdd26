// Stand-in for the game's player classes (avatar, controller, health, tumble, death head, spectate camera,
// voice). Each method does the plain thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public RoomVolumeCheck RoomVolumeCheck;
    public string steamID;
    public string playerName;
    public bool isLocal, isDisabled, deadSet, isTumbling;
    public PlayerDeathHead playerDeathHead;
    public PlayerTumble tumble;
    public PlayerVoiceChat voiceChat;

    /// <summary>A fatal hit: the death is sent to everyone.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        if (GameManager.Multiplayer() && photonView != null) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex);
    }

    /// <summary>The avatar goes, the death head takes its place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up;
            playerDeathHead.gameObject.SetActive(true);
        }
        if (isLocal && SpectateCamera.instance != null) SpectateCamera.instance.headEnergy = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool _revivedByTruck)
    {
        deadSet = false;
        isDisabled = false;
        if (playerHealth != null) playerHealth.health = Mathf.Max(playerHealth.health, 1);
        if (playerDeathHead != null)
        {
            playerDeathHead.inExtractionPoint = false;
            playerDeathHead.gameObject.SetActive(false);
        }
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headUpTransform, headSideTransform;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float MoveSpeed = 2f, SprintSpeed = 5f, CrouchSpeed = 1f, CustomGravity = 30f, JumpForce = 17f;
    public bool DebugNoTumble, DebugDisableOvercharge;
    /// <summary>Stamina: sprinting drains it.</summary>
    public float EnergyStart = 40f, EnergyCurrent = 40f, EnergySprintDrain = 5f;
    public bool sprinting;
    public int JumpExtra;
    public float playerOriginalMoveSpeed, playerOriginalSprintSpeed, playerOriginalCrouchSpeed, playerOriginalCustomGravity;
    public float overrideSpeedTimer, overrideTimeScaleTimer, overrideSpeedMultiplier = 1f;

    private void Awake()
    {
        if (instance == null) instance = this;
        playerOriginalMoveSpeed = MoveSpeed;
        playerOriginalSprintSpeed = SprintSpeed;
        playerOriginalCrouchSpeed = CrouchSpeed;
        playerOriginalCustomGravity = CustomGravity;
    }

    /// <summary>Slows the player down (a monster does) for some seconds.</summary>
    public void OverrideSpeed(float multiplier, float time)
    {
        overrideSpeedMultiplier = multiplier;
        overrideSpeedTimer = time;
    }

    /// <summary>The local player's step: while a speed override runs its speeds are the originals slowed down,
    /// and when it runs out they go back to their originals; sprinting drains stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (this != instance) return;
        float dt = Time.fixedDeltaTime;
        if (overrideTimeScaleTimer > 0f) overrideTimeScaleTimer -= dt;
        if (overrideSpeedTimer > 0f)
        {
            overrideSpeedTimer -= dt;
            float mult = overrideSpeedTimer > 0f ? overrideSpeedMultiplier : 1f;
            MoveSpeed = playerOriginalMoveSpeed * mult;
            SprintSpeed = playerOriginalSprintSpeed * mult;
            CrouchSpeed = playerOriginalCrouchSpeed * mult;
        }
        if (sprinting && EnergyCurrent > 0f) EnergyCurrent = Mathf.Max(0f, EnergyCurrent - EnergySprintDrain * dt);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100, maxHealth = 100;

    /// <summary>Lowers health; a hit that takes the last of it kills the avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtEffect = true)
    {
        if (damage <= 0 || health <= 0 || (playerAvatar != null && playerAvatar.deadSet)) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0 && playerAvatar != null) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (health <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling, isPlayerInputTriggered, tumbleOverride;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
        isPlayerInputTriggered = _isTumbling && _playerInput;
        if (playerAvatar != null) playerAvatar.isTumbling = _isTumbling;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool inExtractionPoint;
}

public class PlayerVoiceChat : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

/// <summary>The camera of a dead player: it follows the head, which moves on energy that runs down.</summary>
public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    public float headEnergyDrain = 0.1f;
    public float headEnergy = 1f;
    public bool headEnergyEnough = true;

    private void Awake() { instance = this; }

    private void Update()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (me == null || !me.isDisabled) return;
        headEnergy = Mathf.Max(0f, headEnergy - headEnergyDrain * Time.deltaTime);
        headEnergyEnough = headEnergy > 0.2f;
    }
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    public float aimSensitivity = 50f;
    public bool aimInvertVertical;
    private void Awake() { instance = this; }
}

public enum InputKey
{
    Jump, Movement, Move, MoveUp, MoveDown, MoveLeft, MoveRight, Forward, Backward, Left, Right, Crouch, Duck, Sprint,
    Tumble, Map, Chat, PushToTalk, Voice, Menu, Escape, Capture, Grab, Rotate, Interact, Inventory1, Inventory2, Inventory3,
}

/// <summary>Holds game controls: each Disable call blocks them for some seconds (the list lets some through).</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disableAimingTimer, disableMovementTimer, disableControlsTimer;
    public List<InputKey> controlsAllowed = new List<InputKey>();

    private void Awake() { instance = this; }

    private void Update()
    {
        disableAimingTimer = Mathf.Max(0f, disableAimingTimer - Time.deltaTime);
        disableMovementTimer = Mathf.Max(0f, disableMovementTimer - Time.deltaTime);
        disableControlsTimer = Mathf.Max(0f, disableControlsTimer - Time.deltaTime);
    }

    public void DisableAiming(float time) => disableAimingTimer = Mathf.Max(disableAimingTimer, time);
    public void DisableMovement(float time) => disableMovementTimer = Mathf.Max(disableMovementTimer, time);
    public void DisableControlsExcept(float time, List<InputKey> except)
    {
        disableControlsTimer = Mathf.Max(disableControlsTimer, time);
        controlsAllowed = new List<InputKey>(except);
    }

    /// <summary>Whether the game would act on this control now.</summary>
    public bool Allowed(InputKey key) => disableControlsTimer <= 0f || controlsAllowed.Contains(key);
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    private void Awake() { instance = this; }
}
