// Stand-in for the game's monster classes (parent, enemy, health, nav agent, Huntsman, director, setups).
// Each method does the plain thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace UnityEngine.Localization
{
    /// <summary>Stand-in for Unity Localization's LocalizedString: the text in the current locale.</summary>
    public class LocalizedString
    {
        public string text;
        public LocalizedString(string text) { this.text = text; }
        public string GetLocalizedString() => text;
    }
}

public enum EnemyState
{
    None, Spawn, Roaming, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Investigate, LookUnder, Sneak, Leave, Stunned, Despawn,
}

/// <summary>The root of a monster: spawning shows its EnableObject, despawning hides it.</summary>
public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public UnityEngine.Localization.LocalizedString enemyNameLocalized;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned = true, SetupDone, firstSpawnPointUsed;

    /// <summary>Once set up, the director lists the monster.</summary>
    private void Start()
    {
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        Spawned = true;
        if (EnableObject != null) EnableObject.SetActive(true);
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        if (EnableObject != null) EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyParent EnemyParent;
    public bool HasHealth, HasNavMeshAgent;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyState CurrentState = EnemyState.Roaming;
    public float stunTimer;

    private void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }

    public bool IsStunned() => stunTimer > 0f;

    /// <summary>Moves the monster to a point at once.</summary>
    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (NavMeshAgent != null) NavMeshAgent.transform.position = position;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public Enemy enemy;
    public bool deadImpulse, dead;
    public float damageResistance;

    /// <summary>On the host (or alone) the hit lowers health; a client is never told of the change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || dead) return;
        healthCurrent -= (int)(_damage * (1f - Mathf.Min(damageResistance, 1f)));
        if (healthCurrent <= 0)
        {
            healthCurrent = 0;
            if (GameManager.Multiplayer()) PhotonView.Get(this).RPC("DeathRPC", RpcTarget.All);
            else DeathRPC();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC()
    {
        deadImpulse = true;
        dead = true;
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }
}

/// <summary>Walks the monster: it keeps the destination it is given and moves toward it.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f, DefaultAcceleration = 5f;
    public float speed = 2f, acceleration = 5f, overrideTimer;
    public Vector3 destination;
    public bool hasPath, stopped;

    private void Update()
    {
        if (overrideTimer > 0f && (overrideTimer -= Time.deltaTime) <= 0f) { speed = DefaultSpeed; acceleration = DefaultAcceleration; }
        if (!hasPath || stopped) return;
        Transform body = transform.parent != null ? transform.parent : transform;
        Vector3 to = destination - body.position;
        to.y = 0f;
        float step = speed * Time.deltaTime;
        body.position += to.magnitude <= step ? to : to.normalized * step;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position)
    {
        destination = position;
        hasPath = true;
        stopped = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPath() { hasPath = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop(float time) { stopped = true; hasPath = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideAgent(float _speed, float _acceleration, float _time)
    {
        speed = _speed;
        acceleration = _acceleration;
        overrideTimer = _time;
    }
}

/// <summary>The Huntsman: it shoots at a point.</summary>
public class EnemyHunter : MonoBehaviour
{
    public int shotsFired;
    public Vector3 lastShotPosition;

    private void ShootRPC(Vector3 _hitPosition, PhotonMessageInfo _info = default)
    {
        shotsFired++;
        lastShotPosition = _hitPosition;
    }
}

public class PrefabRef
{
    public GameObject Prefab;
    public string ResourcePath;
    public bool IsValid() => Prefab != null || !string.IsNullOrEmpty(ResourcePath);
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private void Awake() { instance = this; }
}

/// <summary>A part that hurts what it touches: a monster's attack, a trap, a thrown object.</summary>
public class HurtCollider : MonoBehaviour
{
    public Enemy enemyHost;
    public int playerDamage = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        // A monster's part hurts with its host's index, the one SemiFunc.EnemyGetFromIndex resolves.
        int index = enemyHost != null && EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemyHost.EnemyParent) : -1;
        if (_player != null && _player.playerHealth != null) _player.playerHealth.Hurt(playerDamage, false, index);
    }
}
