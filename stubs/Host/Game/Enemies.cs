// Stand-in for the game's enemy framework: Enemy and its parts (spawn, health and investigate
// events, nav-mesh agent, rigidbody, parent, on-screen data), level points, the rotation spring,
// the hurt collider and Sound. What the game decides (stun, force-leave, who sees the enemy, its
// own state) is a field its host sets.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyState
{
    None,
    Spawn,
    Roam,
    Despawn
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public bool stunned;
    public bool forceLeave;

    public EnemyParent EnemyParent;
    public EnemyStateSpawn StateSpawn;
    public EnemyHealth Health;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyOnScreen OnScreen;

    public bool HasStateSpawn => StateSpawn != null;
    public bool HasHealth => Health != null;
    public bool HasStateInvestigate => StateInvestigate != null;
    public bool HasRigidbody => Rigidbody != null;
    public bool HasOnScreen => OnScreen != null;

    public bool IsStunned() => stunned;

    // The parts sit on the enemy's own object and the parent above it.
    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        StateSpawn = GetComponent<EnemyStateSpawn>();
        Health = GetComponent<EnemyHealth>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Rigidbody = GetComponent<EnemyRigidbody>();
        OnScreen = GetComponent<EnemyOnScreen>();
    }
}

public class EnemyParent : MonoBehaviour
{
    // Stand-in radius within which a living player counts as close to the enemy.
    public float playerCloseDistance = 20f;

    public bool playerClose
    {
        get
        {
            Enemy enemy = GetComponentInChildren<Enemy>(true);
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!player.isDisabled && Vector3.Distance(player.transform.position, enemy.transform.position) < playerCloseDistance)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Takes the enemy out of the level: its state becomes Despawn and its object goes inactive.</summary>
    public void Despawn()
    {
        Enemy enemy = GetComponentInChildren<Enemy>(true);
        enemy.CurrentState = EnemyState.Despawn;
        enemy.gameObject.SetActive(false);
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyOnScreen : MonoBehaviour
{
    // Keyed by the player's view id: whether that player has the enemy on screen.
    public Dictionary<int, bool> OnScreenPlayer = new Dictionary<int, bool>();

    public bool OnScreenAny => OnScreenPlayer.ContainsValue(true);

    public bool GetOnScreen(PlayerAvatar player) =>
        player.photonView != null && OnScreenPlayer.TryGetValue(player.photonView.ViewID, out bool seen) && seen;
}

/// <summary>Measures the body's velocity each frame, how long it has stood still and how long since a stun.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public float notMovingTimer;
    public float timeSinceStun;
    public Vector3 velocity;

    private Vector3 lastPosition;
    private bool measured;

    private void Update()
    {
        float dt = Mathf.Max(Time.deltaTime, 1e-5f);
        velocity = measured ? (transform.position - lastPosition) / dt : Vector3.zero;
        lastPosition = transform.position;
        measured = true;
        notMovingTimer = velocity.magnitude < 0.1f ? notMovingTimer + Time.deltaTime : 0f;
        timeSinceStun = GetComponent<Enemy>().IsStunned() ? 0f : timeSinceStun + Time.deltaTime;
    }
}

/// <summary>Walks the body straight toward its destination at its speed each frame.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float speed = 3.5f;
    public float acceleration = 8f;

    private Vector3 destination;
    private bool hasPath;

    public Vector3 AgentVelocity => Agent.velocity;

    private void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
    }

    public void UpdateAgent(float speed, float acceleration)
    {
        this.speed = speed;
        this.acceleration = acceleration;
    }

    public void SetDestination(Vector3 position)
    {
        destination = position;
        hasPath = true;
    }

    public bool HasPath() => hasPath;

    public void ResetPath()
    {
        hasPath = false;
        Agent.velocity = Vector3.zero;
        Agent.desiredVelocity = Vector3.zero;
    }

    public void Warp(Vector3 position, bool keepVelocity)
    {
        transform.position = position;
        if (!keepVelocity)
        {
            Agent.velocity = Vector3.zero;
        }
    }

    private void Update()
    {
        if (!hasPath)
        {
            return;
        }
        Vector3 to = destination - transform.position;
        to.y = 0f;
        float step = speed * Time.deltaTime;
        if (to.magnitude <= step)
        {
            transform.position = new Vector3(destination.x, transform.position.y, destination.z);
            ResetPath();
            return;
        }
        Agent.desiredVelocity = to.normalized * speed;
        Agent.velocity = Agent.desiredVelocity;
        transform.position += Agent.velocity * Time.deltaTime;
    }
}

public class LevelPoint : MonoBehaviour
{
}

public class HurtCollider : MonoBehaviour
{
}

/// <summary>A turn that closes speed × deltaTime of the gap to its target each frame.</summary>
[Serializable]
public class SpringQuaternion
{
    public float speed = 10f;
    // Kept for the enemies that set it; this spring does not overshoot, so nothing damps.
    public float damping = 0.5f;
    internal Quaternion current;
    internal bool started;
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f;

    /// <summary>Plays a random clip from a new 3D source at the position.</summary>
    public AudioSource Play(Vector3 position)
    {
        var go = new GameObject("Sound");
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = Sounds.Length > 0 ? Sounds[UnityEngine.Random.Range(0, Sounds.Length)] : null;
        source.volume = Volume;
        source.spatialBlend = 1f;
        source.Play();
        return source;
    }
}
