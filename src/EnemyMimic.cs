/*
 * Drives a networked enemy as a state machine whose decisions run only on the master client or in
 * singleplayer, while animation, footstep sounds and disguise bobbing run on every client. Update
 * ticks the active State method; a state change goes through UpdateState, which sets stateImpulse
 * so the next tick of the new state runs its one-time setup, and then replicates the new state.
 * Corpse claims live in a static set shared by all instances, and TryFindCorpse skips any head in
 * it. Visible changes such as building the disguise, the jumpscare reveal, the kill collider and
 * voice requests are sent as RPCs that every client runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Photon.Pun;
using Random = UnityEngine.Random;

// The Mimic is a disguise-and-hunt enemy. Between disguises it roams until it finds a
// corpse (PlayerDeathHead), impersonates that player's equipped cosmetics, then hunts the
// nearest visible player and lands a jumpscare kill before going back to SeekCorpse.
// Throughout, it plays back captured player voice as a lure.

public class EnemyMimic : MonoBehaviour
{
    /// <summary>
    /// Behaviour states, sent as-is through UpdateStateRPC so every client holds the master's
    /// currentState; the per-client ticks read it to mute footsteps and freeze locomotion during
    /// Jumpscare.
    /// </summary>
    public enum State
    {
        Spawn,
        Idle,
        Roam,
        Stalk,
        SeekCorpse,
        Impersonate,
        Hunt,
        Jumpscare,
        Leave,
        Despawn,
        Stun
    }

    public bool debugSpawn = false;

    /// <summary>
    /// currentState is the state the master ticks in Update; on other clients it is set by
    /// UpdateStateRPC.
    /// </summary>
    [Space]
    public State currentState = State.Spawn;
    /// <summary>
    /// Set by UpdateState on every change, and each State method clears it inside its first-tick
    /// block so that setup runs once. StateLeave clears it only after finding a leave point, so a
    /// failed search repeats its setup next frame.
    /// </summary>
    private bool stateImpulse;
    /// <summary>
    /// Per-state countdown in seconds; UpdateState zeroes it and each state's first-tick block
    /// assigns its own value (Spawn 1s, Idle 4-8s, SeekCorpse 5s, Leave 5s and so on).
    /// </summary>
    internal float stateTimer;

    [Space]
    public Enemy enemy;

    /// <summary>
    /// Cached in Awake; used for every RPC and for the Mimic view ID passed to the voice-capture
    /// side.
    /// </summary>
    private PhotonView photonView;

    [Space]
    public SpringQuaternion horizontalRotationSpring;
    /// <summary>
    /// Heading the rotation spring eases toward on each master tick; it keeps its last value while
    /// the Mimic moves too slowly to pick a new facing.
    /// </summary>
    private Quaternion horizontalRotationTarget = Quaternion.identity;

    /// <summary>
    /// Countdown between pit raycasts in PitCheckLogic; states set it to 0.1s on entry so the first
    /// check comes shortly after movement starts.
    /// </summary>
    private float pitCheckTimer = 0f;

    [Header("Roam / Stalk")]
    public float roamSpeed = 3.5f;
    public float roamAcceleration = 8f;
    public float stalkSpeed = 2f;
    public float stalkAcceleration = 4f;
    /// <summary>
    /// Distance from the stalked player at which Stalk parks its navmesh destination while no
    /// player has the Mimic on screen.
    /// </summary>
    public float lureHoldDistance = 8.5f;
    public float stalkTimeoutMax = 20f;
    /// <summary>
    /// isolationWeight and proximityWeight balance a candidate's capped distance to its nearest
    /// teammate against its negated distance to the Mimic in SelectBestLureTarget;
    /// isolationDistanceCap caps the first term and, halved, is the threshold in IsIsolated.
    /// </summary>
    public float isolationWeight = 1.0f;
    public float proximityWeight = 0.6f;
    public float isolationDistanceCap = 30f;
    /// <summary>
    /// Pounce radius for an isolated player; a player with a teammate within half of
    /// isolationDistanceCap gets the smaller of this and groupedPounceRange.
    /// </summary>
    public float pounceRange = 7f;
    public float groupedPounceRange = 4.5f;
    /// <summary>
    /// Used both as the radius for choosing a stalk target and as the distance within which Stalk
    /// keeps refreshing its timeout.
    /// </summary>
    public float stalkDetectionRange = 22f;

    /// <summary>
    /// Sampled navmesh point picked in StateLeave's setup and re-targeted every tick until it is
    /// reached.
    /// </summary>
    private Vector3 leavePosition = Vector3.zero;
    /// <summary>
    /// Player being stalked; set before every switch to Stalk and read by VoiceLureTick while the
    /// state is Stalk.
    /// </summary>
    private PlayerAvatar stalkTargetPlayer = null;
    private Vector3 stalkPoint = Vector3.zero;
    /// <summary>
    /// Seconds left before Stalk gives up and roams; reset to stalkTimeoutMax whenever the
    /// once-per-second sample finds the target within stalkDetectionRange.
    /// </summary>
    private float stalkTimer;

    [Header("SeekCorpse / Impersonate")]
    public float corpseDetectionRadius = 20f;
    /// <summary>
    /// SeekCorpse switches to Impersonate once the root is this close to the claimed head.
    /// </summary>
    public float corpseReachDistance = 1.5f;
    public float impersonateDuration = 2f;

    public Transform mimicVisualsRoot;
    public Transform disguiseRigParent;
    public GameObject disguiseRigTemplate;
    /// <summary>
    /// Clone of a player visuals rig worn as the disguise; built by the first SetupDisguiseRig
    /// call, reused by later ones, and destroyed by ResetVisualsRPC.
    /// </summary>
    private GameObject disguiseRigInstance;
    private PlayerCosmetics disguiseCosmetics;
    /// <summary>
    /// Filled in Awake, inactive children included.
    /// </summary>
    private SkinnedMeshRenderer[] mimicRenderers;

    // Wall-clock time accumulated only while the disguise rig is live.
    private float disguiseSwayTime = 0f;
    // Full sway cycle in seconds.
    public float disguiseSwayCycle = 1.6f;
    public float disguiseSwayLeanDegrees = 3f;
    // Max vertical bob in meters (applied via local position)
    public float disguiseSwayBobMeters = 0.02f;

    /// <summary>
    /// Head this Mimic holds in ClaimedHeads; change it through ClaimCorpse and ReleaseCorpseClaim
    /// so the shared set matches.
    /// </summary>
    private PlayerDeathHead corpseTarget;

    // Corpses that just failed to be reached get a temporary blacklist so SeekCorpse doesn't
    // immediately re-pick the same unreachable head every cycle. Runtime-only.
    private readonly Dictionary<PlayerDeathHead, float> corpseBlacklist = new Dictionary<PlayerDeathHead, float>();

    [Header("Hunt")]
    public float huntSpeed = 4.5f;
    public float huntAcceleration = 10f;
    // How close (meters) the Mimic must get to its hunt target before the jumpscare triggers.
    public float huntProximityRevealDistance = 2.5f;

    /// <summary>
    /// Player the Hunt state chases; set by PounceCheck and VisibleHuntCheck, and replaced by the
    /// nearest live player whenever it is null or disabled.
    /// </summary>
    private PlayerAvatar huntTarget;
    /// <summary>
    /// Time.time until which pounces, sight-triggered hunts and new jumpscares are refused;
    /// StateJumpscare sets it 8s ahead on entry.
    /// </summary>
    private float jumpscareCooldownUntil;

    [Header("Voice Mimicry")]
    public float voiceLureMinInterval = 12f;
    public float voiceLureMaxInterval = 24f;
    /// <summary>
    /// Seconds until the next voice lure; it starts at zero, so the first master tick already
    /// attempts a lure. VoiceLureTick refills it between the min and max intervals, and Stalk entry
    /// shortens it to 2.5-4.5s.
    /// </summary>
    private float voiceLureTimer;

    [Header("Jumpscare")]
    public Transform jumpscareFaceTransform;
    public HurtCollider hurtCollider;
    /// <summary>
    /// Seconds the kill collider stays active; JumpscareKillRPC sets it and HurtColliderTimer
    /// deactivates the collider when it runs out, on whichever client set it.
    /// </summary>
    private float hurtColliderTimer;

    // Seconds the hurt collider stays live after the kill fires.
    public float jumpscareAnimDuration = 1.2f;

    // Seconds before the kill fires.
    public float jumpscareWindupDuration = 1f;

    /// <summary>
    /// Animator trigger used in the reveal; an empty value skips the whole animator block,
    /// including the forced play of the Jumpscare state.
    /// </summary>
    public string jumpscareAnimatorTrigger = "Jumpscare";

    public Sound soundJumpscareSting;

    public AudioClip[] footstepClips;
    public AudioClip[] heavyFootstepClips;
    // Mechanical servo layer, played quieter on top of each footstep.
    public AudioClip[] servoClips;
    /// <summary>
    /// Added lazily by EnsureFootstepSource on the first foot plant.
    /// </summary>
    private AudioSource footstepSource = null;
    private float footstepTimer = 0f;
    private bool footstepAltServo = false;

    // Horizontal move speed is measured off the root's own world position delta per frame.
    private Vector3 footLastPos = Vector3.zero;
    private bool footPosInit = false;

    // Cached lock position for the victim during the jumpscare window: set on the first
    // JumpscareVictimDriveCo tick, then held every subsequent frame.
    private Vector3 jumpscareLockPos = Vector3.zero;
    private bool jumpscareLockSet = false;

    // The point the Mimic is pinned to during Jumpscare.
    private Vector3 mimicJumpscareLockPos = Vector3.zero;

    /// <summary>
    /// Running victim-lock coroutine, kept so a repeated presentation can stop the old one before
    /// starting another.
    /// </summary>
    private Coroutine jumpscareVictimCo = null;

    private Transform footBoneL = null;
    private Transform footBoneR = null;
    // Previous-frame foot-bone world Y, for plant detection (a plant fires when a
    // descending foot starts rising).
    private float footPrevYL = 0f, footPrevYR = 0f;
    // Whether that foot has descended since the last plant fired.
    private bool footDescL = false, footDescR = false;
    // Per-foot cooldown so one rapid animation wobble can't double-fire.
    private float footCdL = 0f, footCdR = 0f;

    public Animator mimicAnimator;

    // Set per-cycle (which victim this lunge is committed to).
    private PlayerAvatar jumpscareTarget = null;

    // Set FALSE at the start of each Jumpscare window, flips TRUE once JumpscareKillRPC fires.
    private bool jumpscareKillDone = false;

    // Animator param discovery: list every parameter name/type once.
    private static bool loggedAnimParams;

    // Feeds the animator "Speed" float from the root's measured move speed.
    private Vector3 nativeLastPos = Vector3.zero;
    private bool nativeLastPosInit = false;

    /// <summary>
    /// Heads claimed by any Mimic instance; being static, it outlives instances and is emptied only
    /// through ClearRunStatics or the per-instance releases.
    /// </summary>
    private static readonly HashSet<PlayerDeathHead> ClaimedHeads = new HashSet<PlayerDeathHead>();

    /// <summary>
    /// Cached head_jnt bone; GetJumpscareAimPoint searches again on every call while it is still
    /// null.
    /// </summary>
    private Transform jumpscareHeadBone;
    private static bool loggedAimBone;

    // Debug-spawn bypass flag: lets a forced debug spawn survive the no-solo-spawn guard.
    public bool debugForceSpawn = false;


    /// <summary>
    /// Empties the shared claim set in one step, unlike ReleaseCorpseClaim, which removes only the
    /// caller's own head.
    /// </summary>
    public static void ClearRunStatics()
    {
        ClaimedHeads.Clear();
    }


    /// <summary>
    /// Caches the PhotonView and the native model's skinned renderers; event wiring and animator
    /// settings wait for Start.
    /// </summary>
    void Awake()
    {
        photonView = GetComponent<PhotonView>();

        // Cache any SkinnedMeshRenderers under MimicVisualsRoot.
        if (mimicVisualsRoot)
        {
            mimicRenderers = mimicVisualsRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        }
    }


    /// <summary>
    /// Finds the Enemy component if none is assigned, then subscribes to its spawn, death, hurt and
    /// investigate events; with no Enemy found it returns before any wiring or animator setup.
    /// </summary>
    void Start()
    {
        if (enemy == null)
        {
            enemy = GetComponent<Enemy>();
        }

        if (enemy == null)
        {
            return;
        }

        // Wire up event listeners
        if (enemy.HasStateSpawn && enemy.StateSpawn != null)
        {
            // Each event is null-checked before AddListener, so a missing sub-component or event
            // leaves just that handler unwired.
            if (enemy.StateSpawn.OnSpawn != null)
            {
                enemy.StateSpawn.OnSpawn.AddListener(OnSpawn);
            }
        }

        if (enemy.HasHealth && enemy.Health != null)
        {
            if (enemy.Health.onDeath != null)
            {
                enemy.Health.onDeath.AddListener(OnDeath);
            }

            if (enemy.Health.onHurt != null)
            {
                enemy.Health.onHurt.AddListener(OnHurt);
            }
        }

        if (enemy.HasStateInvestigate && enemy.StateInvestigate != null)
        {
            if (enemy.StateInvestigate.onInvestigateTriggered != null)
            {
                enemy.StateInvestigate.onInvestigateTriggered.AddListener(OnInvestigate);
            }
        }

        // Discovery log: the animator's param list.
        if (!loggedAnimParams && mimicAnimator && mimicAnimator.runtimeAnimatorController != null)
        {
            // The flag is static, so only the first Mimic to start in the process logs the
            // parameter list.
            loggedAnimParams = true;
            StringBuilder sb = new StringBuilder("[EnemyMimic][AnimParams] native mimicAnimator params: ");
            foreach (AnimatorControllerParameter p in mimicAnimator.parameters) sb.Append(p.name).Append('(').Append(p.type).Append(") ");
            Debug.Log(sb.ToString(), this);
        }

        if (mimicAnimator)
        {
            // Don't let distance-based culling strip these clips -- the Mimic must always animate.
            mimicAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // Replaces the inspector values at every start: a 3s windup before the kill and a 0.6s
        // live kill collider, which together also set how long the victim's camera and position
        // are held.
        jumpscareWindupDuration = 3f;
        jumpscareAnimDuration = 0.6f;
    }


    /// <summary>
    /// Per-client visuals run first on every peer; only the master continues to the stun and
    /// despawn overrides, rotation, voice lures and the state tick.
    /// </summary>
    void Update()
    {
        HurtColliderTimer();

        // Disguise sway runs every frame on every client, gated on disguiseRigInstance being live.
        DisguiseSwayLogic();

        // Locomotion/footsteps run on every client.
        NativeLocomotionTick();
        FootstepTick();

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // Stun handling -- matches every other enemy's pattern.
        if (enemy.IsStunned())
        {
            // Called every frame while stunned, but UpdateState ignores a request for the current
            // state, so nothing is re-armed.
            UpdateState(State.Stun);
        }

        // Despawn handling.
        if (enemy.CurrentState == EnemyState.Despawn && !enemy.IsStunned())
        {
            // Only when not stunned, so Stun takes priority if both apply.
            UpdateState(State.Despawn);
        }

        HorizontalRotationLogic();

        // Voice-mimicry runs regardless of the current state.
        VoiceLureTick();

        switch (currentState)
        {
            case State.Spawn:
                StateSpawn();
                break;

            case State.Idle:
                StateIdle();
                break;

            case State.Roam:
                StateRoam();
                break;

            case State.Stalk:
                StateStalk();
                break;

            case State.SeekCorpse:
                StateSeekCorpse();
                break;

            case State.Impersonate:
                StateImpersonate();
                break;

            case State.Hunt:
                StateHunt();
                break;

            case State.Jumpscare:
                StateJumpscare();
                break;

            case State.Leave:
                StateLeave();
                break;

            case State.Despawn:
                StateDespawn();
                break;

            case State.Stun:
                StateStun();
                break;
        }
    }


    // Spawn state
    void StateSpawn()
    {
        // Waits one second after spawning before entering Idle.
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1f;
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0f)
        {
            UpdateState(State.Idle);
        }
    }


    // Idle state: Wait, check for visible players, corpses and lure targets
    void StateIdle()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = Random.Range(4f, 8f);

            // Warps the agent onto the rigidbody's position and clears its path so it stops
            // wherever the body actually is.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position, false);
            enemy.NavMeshAgent.ResetPath();
        }

        // While the spawn pause is active Idle does nothing at all, the countdown included.
        if (SemiFunc.EnemySpawnIdlePause())
        {
            return;
        }

        // Hunt-on-sight: a visible player in range is hunted directly.
        if (VisibleHuntCheck())
        {
            return;
        }

        // Check for unclaimed corpses within detection range -- go disguise ourselves on one.
        PlayerDeathHead foundCorpse = TryFindCorpse(corpseDetectionRadius);
        // Checks run in priority order each tick: sight-hunt, corpse, pounce, stalk, then the roam
        // countdown; each one that switches state returns, so later checks run only when earlier
        // ones found nothing.
        if (foundCorpse != null)
        {
            ClaimCorpse(foundCorpse);
            UpdateState(State.SeekCorpse);
            return;
        }

        if (PounceCheck())
        {
            return;
        }

        // No corpse and no pounce -- pick an isolated living player and stalk them.
        PlayerAvatar lureTarget = DetectStalkTarget();
        if (lureTarget != null)
        {
            stalkTargetPlayer = lureTarget;
            UpdateState(State.Stalk);
            return;
        }

        // Reached only when nothing was found this tick, so any sighting or corpse preempts the
        // switch to Roam.
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            UpdateState(State.Roam);
        }

        // Check for forced leave conditions (matches every other enemy)
        if (SemiFunc.EnemyForceLeave(enemy))
        {
            // Checked after a possible switch to Roam in the same tick; UpdateState then simply
            // moves on to Leave.
            UpdateState(State.Leave);
        }
    }


    // Roam state: Wander the map following navmesh until a corpse is found
    void StateRoam()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            // Here stateTimer is a stuck-time budget: it only drains while the rigidbody has not
            // moved for over a second.
            stateTimer = 1f;

            bool destinationFound = false;

            // Pick a level point 8-40m away whose nearest-player distance is closest to 12m.
            // Fall back to any level point if none is valid.
            LevelPoint bestLevelPoint = null;
            float bestCompositeScore = float.MaxValue; // lower = better

            // Six random candidates, each scored by the absolute gap between 12m and its nearest
            // live player: a point 20m from the nearest player scores 8, one 10m away scores 2 and
            // wins. With no live players every score is 0 and the first candidate found is kept.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                LevelPoint candidatePoint = SemiFunc.LevelPointGet(transform.position, 8f, 40f);
                if (candidatePoint)
                {
                    float nearestPlayerDist = float.MaxValue;
                    foreach (PlayerAvatar pl in SemiFunc.PlayerGetList())
                    {
                        if (pl == null || pl.isDisabled) continue;
                        float d = Vector3.Distance(candidatePoint.transform.position, pl.transform.position);
                        if (d < nearestPlayerDist) nearestPlayerDist = d;
                    }
                    float score = (nearestPlayerDist == float.MaxValue) ? 0f : Mathf.Abs(nearestPlayerDist - 12f);
                    if (score < bestCompositeScore)
                    {
                        bestCompositeScore = score;
                        bestLevelPoint = candidatePoint;
                    }
                }
            }

            if (!bestLevelPoint)
            {
                // Any level point within 999m, used when all six draws came back empty.
                bestLevelPoint = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            }

            if (bestLevelPoint)
            {
                NavMeshHit roamHit;
                // Jitters the point by up to 3m, snaps it to the navmesh within 5m, then requires
                // Default-layer ground within 5m below before committing.
                if (NavMesh.SamplePosition(bestLevelPoint.transform.position + Random.insideUnitSphere * 3f, out roamHit, 5f, NavMesh.AllAreas)
                    && Physics.Raycast(roamHit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
                {
                    enemy.NavMeshAgent.UpdateAgent(roamSpeed, roamAcceleration);
                    enemy.NavMeshAgent.SetDestination(roamHit.position);

                    destinationFound = true;
                }
            }

            if (!destinationFound)
            {
                // stateImpulse is already cleared, so the next tick takes the other branch, finds
                // no path and goes back to Idle, which later tries Roam again.
                return;
            }

            pitCheckTimer = 0.1f;

            // Reset the notMovingTimer
            enemy.Rigidbody.notMovingTimer = 0f;
        }
        else
        {
            // Hunt-on-sight while wandering.
            if (VisibleHuntCheck())
            {
                return;
            }

            PlayerDeathHead foundCorpse = TryFindCorpse(corpseDetectionRadius);
            if (foundCorpse != null)
            {
                ClaimCorpse(foundCorpse);
                UpdateState(State.SeekCorpse);
                return;
            }

            if (PounceCheck())
            {
                return;
            }

            PlayerAvatar seekTarget = DetectStalkTarget();
            if (seekTarget != null)
            {
                stalkTargetPlayer = seekTarget;
                UpdateState(State.Stalk);
                return;
            }

            // Drains the 1s budget only while the body has been still for over a second, so
            // roughly two seconds stuck ends the roam.
            if (enemy.Rigidbody.notMovingTimer > 1f)
            {
                stateTimer -= Time.deltaTime;
            }

            // A pit ahead has already warped the agent back; clearing the path here makes the
            // restart check below send it to Idle this same tick.
            if (PitCheckLogic())
            {
                enemy.NavMeshAgent.ResetPath();
            }

            bool restart = (stateTimer <= 0f) || (!enemy.NavMeshAgent.HasPath());
            if (restart)
            {
                UpdateState(State.Idle);
            }
        }

        // Check for forced leave conditions
        if (SemiFunc.EnemyForceLeave(enemy))
        {
            UpdateState(State.Leave);
        }
    }


    // Stalk state: navmesh toward a holding point ~lureHoldDistance from the lured player
    // (not straight at them). Timeout fallback to Roam.
    void StateStalk()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1f;

            // Set stalk timer for timeout fallback
            stalkTimer = stalkTimeoutMax;

            // Set up navmesh with stalk speed (slower creep).
            enemy.NavMeshAgent.UpdateAgent(stalkSpeed, stalkAcceleration);

            pitCheckTimer = 0.1f;

            // Reset the notMovingTimer so the timer logic works correctly
            enemy.Rigidbody.notMovingTimer = 0f;

            // First voice-lure arms at a random 2.5-4.5s after we commit to pursuit.
            voiceLureTimer = Random.Range(2.5f, 4.5f);
        }

        // Sight-hunt and pounce come before the lost-target test, so they still fire when the
        // stalked player is gone.
        if (VisibleHuntCheck())
        {
            return;
        }

        if (PounceCheck())
        {
            return;
        }

        // Lost the lured player: go for a corpse if one is near, otherwise roam.
        if (!stalkTargetPlayer || stalkTargetPlayer.isDisabled)
        {
            PlayerDeathHead lostCorpse = TryFindCorpse(corpseDetectionRadius);
            if (lostCorpse != null)
            {
                ClaimCorpse(lostCorpse);
                UpdateState(State.SeekCorpse);
            }
            else
            {
                UpdateState(State.Roam);
            }
            return;
        }

        // A corpse within detection range preempts the stalk.
        PlayerDeathHead preemptCorpse = TryFindCorpse(corpseDetectionRadius);
        if (preemptCorpse != null)
        {
            ClaimCorpse(preemptCorpse);
            UpdateState(State.SeekCorpse);
            return;
        }

        stalkTimer -= Time.deltaTime;

        // Without refreshes the stalk ends after stalkTimeoutMax (20s by default) of every
        // per-second sample finding the target beyond stalkDetectionRange.
        if (stalkTimer <= 0f)
        {
            UpdateState(State.Roam);
            return;
        }

        // Re-anchor the holding destination once per second.
        if (SemiFunc.PerSecond(1f, this))
        {
            // If we are still close, refresh the patience window.
            float distSample = Vector3.Distance(transform.position, stalkTargetPlayer.transform.position);
            if (distSample <= stalkDetectionRange)
            {
                stalkTimer = stalkTimeoutMax;
            }

            Vector3 holdGoal;
            // While any player has the Mimic on screen it heads for a level point from
            // LevelPointGetPlayerDistance at 8-20m instead of holding near the target, and walks
            // straight to the target's position when none is returned.
            if (enemy.HasOnScreen && enemy.OnScreen.OnScreenAny)
            {
                LevelPoint visiblePoint = SemiFunc.LevelPointGetPlayerDistance(transform.position, 8f, 20f, false);
                holdGoal = visiblePoint ? visiblePoint.transform.position : stalkTargetPlayer.transform.position;
            }
            else
            {
                // Aim for a point ~lureHoldDistance away from the target along our current offset.
                Vector3 targetPos = stalkTargetPlayer.transform.position;
                // Example: target at (0,0,0) and Mimic at (3,0,4) give a flat offset normalized to
                // (0.6,0,0.8), so the goal is (5.1,0,6.8), 8.5m out on the Mimic's side.
                Vector3 awayDir = transform.position - targetPos;
                awayDir.y = 0f;
                // Standing almost on the target gives no usable direction, so the Mimic's own
                // forward is used.
                if (awayDir.sqrMagnitude < 0.01f)
                {
                    awayDir = transform.forward;
                }
                holdGoal = targetPos + (awayDir.normalized * lureHoldDistance);
            }

            enemy.NavMeshAgent.SetDestination(holdGoal);
        }

        if (enemy.Rigidbody.notMovingTimer > 1f)
        {
            stateTimer -= Time.deltaTime;
        }

        // The result is ignored because PitCheckLogic already warped back and cleared the path;
        // the next per-second re-anchor sets a fresh destination.
        PitCheckLogic();

        // Check for forced leave conditions
        if (SemiFunc.EnemyForceLeave(enemy))
        {
            UpdateState(State.Leave);
        }
    }


    // SeekCorpse state: Navmesh toward an unclaimed corpse.
    void StateSeekCorpse()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 5f;

            // A claim made before the switch is kept; otherwise one last search runs, and with
            // nothing found the state drops to Idle.
            if (corpseTarget == null)
            {
                PlayerDeathHead foundCorpse = TryFindCorpse(corpseDetectionRadius);
                if (foundCorpse != null)
                {
                    ClaimCorpse(foundCorpse);
                }
            }

            if (corpseTarget == null)
            {
                UpdateState(State.Idle);
                return;
            }

            // Approaches the head at hunt speed and acceleration.
            enemy.NavMeshAgent.UpdateAgent(huntSpeed, huntAcceleration);
            enemy.NavMeshAgent.SetDestination(corpseTarget.transform.position);

            pitCheckTimer = 0.1f;
            enemy.Rigidbody.notMovingTimer = 0f;
            // Returns so the first tick performs no validity, distance or timeout checks.
            return;
        }

        // A head that is no longer triggered or has been taken over for spectating ends the
        // approach; its claim is released and it is blacklisted for 12s.
        if (corpseTarget == null || !corpseTarget.triggered || corpseTarget.overrideSpectated)
        {
            // Blacklist a failed corpse so Roam/Idle won't instantly re-claim it.
            if (corpseTarget != null)
            {
                corpseBlacklist[corpseTarget] = Time.time + 12f;
            }
            ReleaseCorpseClaim();
            UpdateState(State.Idle);
            return;
        }

        // Periodically re-path toward the claimed corpse.
        if (SemiFunc.PerSecond(2f, this))
        {
            enemy.NavMeshAgent.SetDestination(corpseTarget.transform.position);
        }

        // The 5s budget only drains while the body is stuck, so steady walking never times out
        // however long the route is.
        if (enemy.Rigidbody.notMovingTimer > 1f)
        {
            stateTimer -= Time.deltaTime;
        }

        if (PitCheckLogic())
        {
            enemy.NavMeshAgent.ResetPath();
        }

        // Arrived at the corpse -> commit to the disguise.
        if (Vector3.Distance(transform.position, corpseTarget.transform.position) <= corpseReachDistance)
        {
            UpdateState(State.Impersonate);
            return;
        }

        // Example: stuck from the start, notMovingTimer passes 1s and then 5s more drain the
        // budget, so about six seconds without moving abandons this head.
        if (stateTimer <= 0f)
        {
            if (corpseTarget != null)
            {
                // Couldn't reach after several seconds -- blacklist so the Mimic doesn't
                // immediately re-pick the same unreachable head.
                corpseBlacklist[corpseTarget] = Time.time + 12f;
            }
            ReleaseCorpseClaim();
            UpdateState(State.Idle);
        }
    }


    // Impersonate state: Wear the corpse's equipped cosmetics, then hunt.
    void StateImpersonate()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = impersonateDuration;

            // Stops the agent where the body stands while the disguise goes on.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position, false);
            enemy.NavMeshAgent.ResetPath();

            // The head must still reference its player and that player's cosmetics, otherwise the
            // claim is released and the Mimic idles.
            if (corpseTarget == null || corpseTarget.playerAvatar == null || corpseTarget.playerCosmetics == null)
            {
                ReleaseCorpseClaim();
                UpdateState(State.Idle);
                return;
            }

            // Capture the mimicked player's currently-equipped cosmetic IDs + colors.
            List<int> equippedIds = corpseTarget.playerCosmetics.cosmeticEquippedRaw;
            int[] equippedColors = corpseTarget.playerCosmetics.colorsEquipped;
            // -1 = unknown (no photonView on the corpse avatar), harmless.
            int mimickedPlayerViewId = (corpseTarget.playerAvatar != null && corpseTarget.playerAvatar.photonView != null)
                ? corpseTarget.playerAvatar.photonView.ViewID : -1;

            // Sends plain arrays so every client, the master included, builds the rig from the
            // same IDs and colours; singleplayer calls the method directly with default message
            // info.
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("ImpersonateRPC", RpcTarget.All, equippedIds.ToArray(), equippedColors, mimickedPlayerViewId);
            }
            else
            {
                ImpersonateRPC(equippedIds.ToArray(), equippedColors, mimickedPlayerViewId);
            }
            return;
        }

        // The claim stays held through Impersonate and Hunt; it is released after the jumpscare,
        // on SeekCorpse failure, on despawn, death, respawn or a new claim.
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            UpdateState(State.Hunt);
        }
    }

    /// <summary>
    /// Runs on every client after SemiFunc.MasterOnlyRPC accepts the sender: hides the native
    /// model, then builds or refreshes the disguise from the received IDs.
    /// </summary>
    [PunRPC]
    void ImpersonateRPC(int[] cosmeticIds, int[] colorIds, int mimickedPlayerViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        if (mimicVisualsRoot)
        {
            mimicVisualsRoot.gameObject.SetActive(false);
        }

        SetupDisguiseRig(new List<int>(cosmeticIds), colorIds, mimickedPlayerViewId);
    }

    /// <summary>
    /// Chooses a parent (the assigned one, else the native root's parent, else this transform) and
    /// a template (the assigned one, else a live player's visuals rig). The first call clones and
    /// strips the template; later calls reuse the clone and only reapply cosmetics, colours and
    /// decorations. Any exception is logged and leaves whatever was already built.
    /// </summary>
    void SetupDisguiseRig(List<int> cosmeticIds, int[] colorIds, int mimickedPlayerViewId)
    {
        Transform rigParent = disguiseRigParent != null
            ? disguiseRigParent
            : (mimicVisualsRoot != null && mimicVisualsRoot.parent != null ? mimicVisualsRoot.parent : transform);

        GameObject template = disguiseRigTemplate;
        if (template == null)
        {
            template = FindLiveAvatarVisualsRig();
        }

        if (template == null || rigParent == null)
        {
            Debug.LogWarning("EnemyMimic: no disguise rig template and no live player rig to clone - Impersonate cannot build a disguise.", this);
            return;
        }

        try
        {
            // Only the first disguise builds the clone; disguiseRigParent is overwritten with the
            // chosen parent so later calls reuse it.
            if (!disguiseRigInstance)
            {
                // Instantiate under an inactive parent so the clone's Awake doesn't run in a live state.
                disguiseRigParent = rigParent;
                disguiseRigParent.gameObject.SetActive(false);
                disguiseRigInstance = Instantiate(template, disguiseRigParent);
                disguiseRigInstance.transform.localPosition = Vector3.zero;
                disguiseRigInstance.transform.localRotation = Quaternion.identity;

                foreach (PhotonView view in disguiseRigInstance.GetComponentsInChildren<PhotonView>(true))
                {
                    // Cloned PhotonViews would carry the source player's network identity, so they
                    // are destroyed at once, before the parent reactivates.
                    DestroyImmediate(view);
                }

                foreach (PlayerNameChecker nameChecker in disguiseRigInstance.GetComponentsInChildren<PlayerNameChecker>(true))
                {
                    if (nameChecker != null)
                    {
                        DestroyImmediate(nameChecker);
                    }
                }

                // Visuals scripts stay on the clone but are disabled and have their playerAvatar
                // link cleared, so the clone is not tied to any player.
                foreach (PlayerAvatarVisuals visuals in disguiseRigInstance.GetComponentsInChildren<PlayerAvatarVisuals>(true))
                {
                    if (visuals != null)
                    {
                        visuals.enabled = false;
                        visuals.playerAvatar = null;
                    }
                }

                disguiseCosmetics = disguiseRigInstance.GetComponentInChildren<PlayerCosmetics>(true);
                if (disguiseCosmetics != null)
                {
                    disguiseCosmetics.firstSetup = false;
                }

                disguiseRigParent.gameObject.SetActive(true);

                // Added after the parent is reactivated, and only once per rig.
                if (disguiseRigInstance.GetComponent<MimicDisguiseAnimDriver>() == null)
                {
                    disguiseRigInstance.AddComponent<MimicDisguiseAnimDriver>();
                }
            }

            // Also reached by every later disguise when the clone had no PlayerCosmetics, since
            // disguiseCosmetics stays null until the rig is destroyed.
            if (!disguiseCosmetics)
            {
                Debug.LogError("EnemyMimic: disguiseRigTemplate has no PlayerCosmetics component anywhere in its hierarchy - cannot apply corpse identity.", this);
                return;
            }

            if (disguiseCosmetics.cosmeticParents == null || disguiseCosmetics.cosmeticParents.Count == 0)
            {
                Debug.LogError("EnemyMimic: disguiseRigTemplate's PlayerCosmetics.cosmeticParents is empty - SetupCosmetics will NRE inside InstantiateCosmetic(). Wire cosmeticParents on the template prefab in the Editor before Impersonate can work.", this);
                return;
            }

            disguiseCosmetics.SetupCosmetics(false, true, cosmeticIds);
            disguiseCosmetics.SetupColors(false, colorIds);

            // Turns shadow casting and rendering on for every renderer in the clone, inactive ones
            // included.
            foreach (Renderer rend in disguiseRigInstance.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) continue;
                rend.shadowCastingMode = ShadowCastingMode.On;
                rend.forceRenderingOff = false;
            }

            if (disguiseRigInstance)
            {
                disguiseRigInstance.SetActive(true);
            }

            // A view ID of -1 for an unknown player makes the decoration copy return at once.
            ApplyMoreHeadDecorations(disguiseRigInstance, mimickedPlayerViewId);
        }
        catch (Exception e)
        {
            Debug.LogError("EnemyMimic: disguise rig setup threw (cloned-rig detached-state?) - disguise skipped this attempt: " + e);
        }
    }

    /// <summary>
    /// Returns the visuals object of the first PlayerAvatar whose PlayerCosmetics has cosmetic
    /// parents and a visuals reference, for use as the clone source; null when no player qualifies.
    /// </summary>
    GameObject FindLiveAvatarVisualsRig()
    {
        foreach (PlayerAvatar avatar in FindObjectsOfType<PlayerAvatar>())
        {
            if (avatar == null) continue;
            PlayerCosmetics cosmetics = avatar.GetComponentInChildren<PlayerCosmetics>(true);
            if (cosmetics != null && cosmetics.cosmeticParents != null && cosmetics.cosmeticParents.Count > 0 && cosmetics.playerAvatarVisuals != null)
            {
                return cosmetics.playerAvatarVisuals.gameObject;
            }
        }
        return null;
    }

    // Copies the mimicked player's MoreHead decorations onto the disguise rig (only when that plugin is loaded).
    void ApplyMoreHeadDecorations(GameObject disguiseRig, int mimickedPlayerViewId)
    {
        // Looks the plugin up by its GUID; without it loaded the method does nothing.
        if (!Chainloader.PluginInfos.ContainsKey("Mhz.REPOMoreHead"))
        {
            return;
        }

        // Non-positive view IDs, including the -1 used for an unknown player, are rejected.
        if (disguiseRig == null || mimickedPlayerViewId <= 0)
        {
            return;
        }

        try
        {
            PlayerAvatar mimicked = null;
            foreach (PlayerAvatar avatar in FindObjectsOfType<PlayerAvatar>())
            {
                if (avatar != null && avatar.photonView != null && avatar.photonView.ViewID == mimickedPlayerViewId)
                {
                    mimicked = avatar;
                    break;
                }
            }

            if (mimicked == null || mimicked.playerAvatarVisuals == null)
            {
                Debug.Log("[EnemyMimic][MoreHead] mimicked player (ViewID=" + mimickedPlayerViewId + ") not found or has no visuals - decoration copy skipped.");
                return;
            }

            Assembly moreHeadAssembly = null;
            // Everything below goes through reflection, so this class has no compile-time
            // reference to the plugin; a missing type or method simply returns.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name == "MoreHead")
                {
                    moreHeadAssembly = asm;
                    break;
                }
            }

            if (moreHeadAssembly == null)
            {
                Debug.LogWarning("[EnemyMimic][MoreHead] Chainloader shows MoreHead loaded but assembly 'MoreHead' not in AppDomain - skipping.");
                return;
            }

            Type utilsType = moreHeadAssembly.GetType("MoreHead.DecorationUtils");
            Type managerType = moreHeadAssembly.GetType("MoreHead.HeadDecorationManager");
            if (utilsType == null || managerType == null)
            {
                return;
            }

            MethodInfo getParentNodes = utilsType.GetMethod("GetDecorationParentNodes", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Transform) }, null);
            if (getParentNodes == null)
            {
                return;
            }

            // When the list is null, decorations already on the rig are still toggled but none are
            // created.
            IList decorations = managerType.GetProperty("Decorations", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as IList;
            Transform sourceVisuals = mimicked.playerAvatarVisuals.transform;
            Dictionary<string, Transform> parentNodes = getParentNodes.Invoke(null, new object[] { sourceVisuals }) as Dictionary<string, Transform>;
            if (parentNodes == null || parentNodes.Count == 0)
            {
                return;
            }

            int activeCount = 0;
            // Mirrors each source mount point's HeadDecorations children onto the node at the same
            // relative path in the rig; the "world" mount is skipped, as is any node missing on
            // either side.
            foreach (KeyValuePair<string, Transform> node in parentNodes)
            {
                if (node.Key == "world") continue;

                Transform sourceNode = node.Value;
                Transform sourceDecorations = sourceNode.Find("HeadDecorations");
                if (sourceDecorations == null) continue;

                string relativePath = GetTransformRelativePath(sourceVisuals, sourceNode);
                // An empty path means the mount is the source visuals root itself, which maps to
                // the rig root.
                Transform rigNode = string.IsNullOrEmpty(relativePath) ? disguiseRig.transform : disguiseRig.transform.Find(relativePath);
                if (rigNode == null) continue;

                Transform rigDecorations = rigNode.Find("HeadDecorations");
                // Created with an identity local transform so copied decorations sit where they
                // would on the source node.
                if (rigDecorations == null)
                {
                    GameObject decorationsRoot = new GameObject("HeadDecorations");
                    decorationsRoot.transform.SetParent(rigNode, false);
                    decorationsRoot.transform.localPosition = Vector3.zero;
                    decorationsRoot.transform.localRotation = Quaternion.identity;
                    decorationsRoot.transform.localScale = Vector3.one;
                    rigDecorations = decorationsRoot.transform;
                }

                for (int i = 0; i < sourceDecorations.childCount; i++)
                {
                    Transform sourceChild = sourceDecorations.GetChild(i);
                    if (sourceChild == null) continue;

                    string decorationName = sourceChild.name;
                    bool active = sourceChild.gameObject.activeSelf;
                    // An existing rig child with the same name only has its active state synced;
                    // inactive source decorations are never instantiated.
                    Transform existing = rigDecorations.Find(decorationName);
                    if (existing != null)
                    {
                        if (existing.gameObject.activeSelf != active)
                        {
                            existing.gameObject.SetActive(active);
                        }
                        if (active)
                        {
                            activeCount++;
                        }
                    }
                    else if (active && decorations != null)
                    {
                        foreach (object decoration in decorations)
                        {
                            if (decoration == null) continue;
                            Type decorationType = decoration.GetType();
                            // Names are compared ignoring case; a matching entry without a prefab
                            // ends the search for that decoration.
                            if (!string.Equals(decorationType.GetProperty("Name")?.GetValue(decoration) as string, decorationName, StringComparison.OrdinalIgnoreCase)) continue;

                            GameObject prefab = decorationType.GetProperty("Prefab")?.GetValue(decoration) as GameObject;
                            if (prefab == null) break;

                            GameObject copy = Instantiate(prefab, rigDecorations);
                            copy.name = decorationName;
                            copy.SetActive(true);
                            activeCount++;
                            break;
                        }
                    }
                }
            }

            Debug.Log("[EnemyMimic][MoreHead] decoration copy complete: " + activeCount + " decoration(s) active on disguise rig (mimicked ViewID=" + mimickedPlayerViewId + ")");
        }
        catch (Exception e)
        {
            Debug.LogWarning("[EnemyMimic][MoreHead] decoration copy threw (non-fatal): " + e.Message);
        }
    }

    /// <summary>
    /// Builds the slash path from root down to child: root Visuals and child Visuals/Hips/Head give
    /// "Hips/Head". A child outside root yields its full path up to the scene root.
    /// </summary>
    static string GetTransformRelativePath(Transform root, Transform child)
    {
        if (child == root)
        {
            return string.Empty;
        }

        List<string> names = new List<string>();
        for (Transform current = child; current != null && current != root; current = current.parent)
        {
            names.Insert(0, current.name);
        }
        return string.Join("/", names);
    }

    /// <summary>
    /// Debug helper that runs where it is called: counts the first locally owned capture's snippets
    /// and chat lines, injects a synthetic snippet when there are none, then requests playback of
    /// the local player's voice from this Mimic.
    /// </summary>
    public void DebugForceVoiceLure()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null || local.photonView == null)
        {
            Debug.LogError("[EnemyMimic] DebugForceVoiceLure: no local PlayerAvatar.");
            return;
        }

        int capturedCount = 0;
        foreach (MimicVoiceCapture capture in MimicVoiceCapture.All)
        {
            if (capture != null && capture.IsLocalOwned)
            {
                capturedCount = capture.SnippetCount + capture.ChatLineCount;
                break;
            }
        }

        Debug.Log($"[EnemyMimic] DebugForceVoiceLure: local='{local.name}' has {capturedCount} captured snippet(s)/chat-line(s). Requesting playback from Mimic view {photonView.ViewID}. If 0, talk into your mic (or send a TTS-chat line) first, then press again.");

        if (capturedCount == 0)
        {
            foreach (MimicVoiceCapture capture in MimicVoiceCapture.All)
            {
                if (capture != null && capture.IsLocalOwned)
                {
                    capture.InjectDebugSnippet();
                    break;
                }
            }
            Debug.Log("[EnemyMimic] DebugForceVoiceLure: no real captured voice -> injected a synthetic test snippet so the Mimic-body playback can be verified without a mic.");
        }

        int enemyViewId = photonView.ViewID;
        int playerViewId = local.photonView.ViewID;
        // Set on every lure path in this class just before the request goes out.
        MimicVoicePlayback.SoloFallbackMimic = gameObject;
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("VoiceLureRequestRPC", RpcTarget.All, playerViewId, enemyViewId);
        }
        else
        {
            VoiceLureRequestRPC(playerViewId, enemyViewId);
        }
    }

    /// <summary>
    /// Like DebugForceVoiceLure, but always injects a synthetic chat line first and skips the
    /// snippet count.
    /// </summary>
    public void DebugForceTTSLure()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null || local.photonView == null)
        {
            Debug.LogError("[EnemyMimic] DebugForceTTSLure: no local PlayerAvatar.");
            return;
        }

        foreach (MimicVoiceCapture capture in MimicVoiceCapture.All)
        {
            if (capture != null && capture.IsLocalOwned)
            {
                capture.InjectDebugChatLine();
                break;
            }
        }

        int enemyViewId = photonView.ViewID;
        int playerViewId = local.photonView.ViewID;
        MimicVoicePlayback.SoloFallbackMimic = gameObject;
        Debug.Log($"[EnemyMimic] DebugForceTTSLure: forcing a TTS-chat fallback lure from Mimic view {enemyViewId}.");
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("VoiceLureRequestRPC", RpcTarget.All, playerViewId, enemyViewId);
        }
        else
        {
            VoiceLureRequestRPC(playerViewId, enemyViewId);
        }
    }

    /// <summary>
    /// Builds the disguise locally from a live player's cosmetics with no corpse, claim or RPC,
    /// then sets currentState directly with its setup marked done, so Hunt follows after
    /// impersonateDuration and the change is not sent to other clients.
    /// </summary>
    public void DebugForceImpersonate(PlayerAvatar targetPlayer)
    {
        if (targetPlayer == null || targetPlayer.playerCosmetics == null)
        {
            Debug.LogError("EnemyMimic.DebugForceImpersonate: targetPlayer or its playerCosmetics is null - cannot force a disguise.", this);
            return;
        }

        List<int> equippedIds = targetPlayer.playerCosmetics.cosmeticEquippedRaw;
        int[] equippedColors = targetPlayer.playerCosmetics.colorsEquipped;

        if (mimicVisualsRoot)
        {
            mimicVisualsRoot.gameObject.SetActive(false);
        }

        SetupDisguiseRig(equippedIds, equippedColors, targetPlayer.photonView != null ? targetPlayer.photonView.ViewID : -1);

        currentState = State.Impersonate;
        stateImpulse = false;
        stateTimer = impersonateDuration;

        string clipName = "(no animator)";
        if (mimicAnimator)
        {
            AnimatorClipInfo[] clips = mimicAnimator.GetCurrentAnimatorClipInfo(0);
            clipName = clips.Length != 0 && clips[0].clip != null ? clips[0].clip.name : "(no clip)";
        }

        int appliedCount = disguiseCosmetics != null && disguiseCosmetics.cosmeticEquipped != null ? disguiseCosmetics.cosmeticEquipped.Count : 0;

        Debug.Log($"[EnemyMimic][DebugForceImpersonate] target='{targetPlayer.name}' rigInstantiated={disguiseRigInstance != null} cosmeticsComponentPresent={disguiseCosmetics != null} cosmeticIdsRead={(equippedIds != null ? equippedIds.Count : 0)} cosmeticsActuallyApplied={appliedCount} animatorClip={clipName} nextTransition=Hunt in {impersonateDuration:F1}s (then proximity<={huntProximityRevealDistance:F1}m auto-triggers Jumpscare)", this);
    }

    // Hunt state: sprint straight at the target player; on arrival commit to the jumpscare.
    void StateHunt()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1f;

            // Prefer a still-valid target; re-lock to the nearest player if it dropped.
            if (huntTarget == null || huntTarget.isDisabled)
            {
                // The nearest live player within 999m replaces a missing target; if there is none
                // the Mimic leaves.
                huntTarget = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(999f, transform.position, false);
            }
            if (huntTarget == null)
            {
                UpdateState(State.Leave);
                return;
            }

            enemy.NavMeshAgent.UpdateAgent(huntSpeed, huntAcceleration);

            pitCheckTimer = 0.1f;
            enemy.Rigidbody.notMovingTimer = 0f;
        }

        // Re-check target validity each tick
        if (huntTarget == null || huntTarget.isDisabled)
        {
            huntTarget = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(999f, transform.position, false);
            if (huntTarget == null)
            {
                UpdateState(State.Leave);
                return;
            }
        }

        // Keep the agent on the player's current position.
        enemy.NavMeshAgent.SetDestination(huntTarget.transform.position);

        if (enemy.Rigidbody.notMovingTimer > 1f)
        {
            stateTimer -= Time.deltaTime;
        }

        if (PitCheckLogic())
        {
            enemy.NavMeshAgent.ResetPath();
        }

        // Example: with the default 2.5m, a target 2.4m away triggers Jumpscare unless the 8s
        // cooldown from the previous one is still running, in which case the Mimic roams instead.
        if (Vector3.Distance(transform.position, huntTarget.transform.position) <= huntProximityRevealDistance)
        {
            if (Time.time < jumpscareCooldownUntil)
            {
                UpdateState(State.Roam);
                return;
            }

            // The victim is fixed here; StateJumpscare and the rotation logic read
            // jumpscareTarget, not huntTarget.
            jumpscareTarget = huntTarget;
            UpdateState(State.Jumpscare);
            return;
        }

        if (SemiFunc.EnemyForceLeave(enemy))
        {
            UpdateState(State.Leave);
        }
    }


    // Jumpscare state: warp in front of the victim, reveal, then fire the kill after the
    // windup, then go back to SeekCorpse after the lunge window.
    void StateJumpscare()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = jumpscareWindupDuration;
            jumpscareKillDone = false;

            // Set on entry, so the cooldown also covers the Hunt or Roam that may follow a
            // cancelled jumpscare.
            jumpscareCooldownUntil = Time.time + 8f;

            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position, false);
            enemy.NavMeshAgent.ResetPath();

            // A victim lost between Hunt and here sends the Mimic back to Hunt, which picks the
            // nearest player.
            if (jumpscareTarget == null || jumpscareTarget.isDisabled)
            {
                UpdateState(State.Hunt);
                return;
            }

            // This runs on the master, so the camera branch applies only when the victim is the
            // master's own player.
            Vector3 faceDirection = jumpscareTarget.isLocal && Camera.main
                ? Camera.main.transform.forward // victim's own view -> model lands directly in front of them
                : jumpscareTarget.transform.forward; // non-local: face where they're looking

            Vector3 flat = faceDirection;
            flat.y = 0f;
            // Looking straight up or down leaves no flat direction, so the side the Mimic already
            // stands on is used.
            if (flat.sqrMagnitude < 0.01f)
            {
                flat = transform.position - jumpscareTarget.transform.position;
            }
            flat.y = 0f;
            flat.Normalize();

            // Land just in front of the victim.
            Vector3 landPos = jumpscareTarget.transform.position + (flat * 1.7f);

            // Snap to NavMesh so Warp never lands in a wall/ceiling
            if (NavMesh.SamplePosition(landPos, out NavMeshHit faceHit, 2.5f, NavMesh.AllAreas))
            {
                landPos = faceHit.position;
            }

            // Example: a victim at (0,0,0) facing +Z puts the Mimic at (0,0,1.7), or at the
            // nearest navmesh point within 2.5m of it.
            enemy.NavMeshAgent.Warp(landPos, false);
            transform.position = landPos;
            // Stored so every later tick pins the Mimic back onto this spot.
            mimicJumpscareLockPos = landPos;

            Vector3 toHead = jumpscareTarget.transform.position - landPos;
            toHead.y = 0f;
            if (toHead.sqrMagnitude > 0.001f)
            {
                horizontalRotationTarget = Quaternion.LookRotation(toHead.normalized);
                transform.rotation = horizontalRotationTarget;
            }

            // Reset on the master here; the presentation RPC resets it again on the victim's
            // client before starting the lock.
            jumpscareLockSet = false;
            int targetViewId = jumpscareTarget.photonView.ViewID;

            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("JumpscarePresentationRPC", RpcTarget.All, targetViewId);
            }
            else
            {
                JumpscarePresentationRPC(targetViewId);
            }
            return;
        }

        // Each tick clears any path and re-warps to the landing spot, so nothing moves the Mimic
        // during the window.
        stateTimer -= Time.deltaTime;
        enemy.NavMeshAgent.ResetPath();
        enemy.NavMeshAgent.Warp(mimicJumpscareLockPos, false);
        transform.position = mimicJumpscareLockPos;

        if (stateTimer > 0f)
        {
            return;
        }

        // Two phases share stateTimer: the windup ends by firing the kill and loading
        // jumpscareAnimDuration; when that runs out the collider is hidden, the claim released and
        // the Mimic returns to SeekCorpse. With Start's values that is 3s, then 0.6s.
        if (!jumpscareKillDone)
        {
            jumpscareKillDone = true;
            stateTimer = jumpscareAnimDuration;
            // The timer is already reloaded, but a vanished victim sends the Mimic to Hunt without
            // firing the kill.
            if (jumpscareTarget == null || jumpscareTarget.isDisabled)
            {
                UpdateState(State.Hunt);
                return;
            }
            int targetViewId = jumpscareTarget.photonView.ViewID;
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("JumpscareKillRPC", RpcTarget.All, targetViewId);
            }
            else
            {
                JumpscareKillRPC(targetViewId);
            }
        }
        else
        {
            if (hurtCollider)
            {
                hurtCollider.gameObject.SetActive(false);
            }
            // corpseTarget is cleared so SeekCorpse's setup searches for a fresh head.
            ReleaseCorpseClaim();
            corpseTarget = null;
            UpdateState(State.SeekCorpse);
        }
    }

    /// <summary>
    /// Runs on every client: finds the victim by view ID, locks the camera and body on the victim's
    /// own client, then on all clients swaps the disguise for the native model, forces the
    /// Jumpscare animation and plays the sting.
    /// </summary>
    [PunRPC]
    void JumpscarePresentationRPC(int targetViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        PlayerAvatar target = null;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (p.photonView.ViewID == targetViewId)
            {
                target = p;
                break;
            }
        }

        jumpscareTarget = target;
        if (target == null)
        {
            return;
        }

        Vector3 aimPoint = GetJumpscareAimPoint();

        // Lock the local victim's view onto the Mimic for the whole window.
        if (target.isLocal && CameraAim.Instance)
        {
            // Holds the aim for windup plus kill window plus 0.3s, 3 + 0.6 + 0.3 = 3.9s with
            // Start's values; the coroutine then refreshes it every frame.
            CameraAim.Instance.AimTargetSet(aimPoint, jumpscareWindupDuration + jumpscareAnimDuration + 0.3f, 90f, gameObject, 100);
            CameraAim.Instance.OverrideAimStop();
            if (jumpscareVictimCo != null)
            {
                StopCoroutine(jumpscareVictimCo);
            }
            jumpscareLockSet = false;
            jumpscareVictimCo = StartCoroutine(JumpscareVictimDriveCo());
        }

        // Reveal the native model, hide the disguise.
        if (mimicVisualsRoot)
        {
            mimicVisualsRoot.gameObject.SetActive(true);
        }

        if (disguiseRigInstance)
        {
            disguiseRigInstance.SetActive(false);
        }

        if (mimicAnimator && !string.IsNullOrEmpty(jumpscareAnimatorTrigger))
        {
            mimicAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            mimicAnimator.speed = 1f;
            // Clears the trigger, jumps to the start of the Jumpscare state and evaluates once so
            // the pose changes this frame, then sets the trigger for any transition that listens
            // for it.
            mimicAnimator.ResetTrigger(jumpscareAnimatorTrigger);
            mimicAnimator.Play("Jumpscare", 0, 0f);
            mimicAnimator.Update(0f);
            mimicAnimator.SetTrigger(jumpscareAnimatorTrigger);

            string clipName = "(none)";
            AnimatorClipInfo[] clips = mimicAnimator.GetCurrentAnimatorClipInfo(0);
            if (clips != null && clips.Length != 0 && clips[0].clip != null)
            {
                clipName = clips[0].clip.name;
            }
            Debug.Log($"[EnemyMimic][Jumpscare] revealed native model, played Jumpscare (resulting clip='{clipName}') trigger='{jumpscareAnimatorTrigger}' aimPoint={aimPoint}", this);
        }

        if (soundJumpscareSting != null)
        {
            soundJumpscareSting.Play(transform.position);
        }
    }


    /// <summary>
    /// Aims at the head bone when found, else the assigned face transform, else 1.7m above the
    /// root. The first search covers the native model, the second the whole Mimic; the bone's world
    /// position is read live, so the aim follows the animation. Only the first call in the process
    /// logs the result.
    /// </summary>
    private Vector3 GetJumpscareAimPoint()
    {
        if (jumpscareHeadBone == null)
        {
            jumpscareHeadBone = FindDeepChild(mimicVisualsRoot != null ? mimicVisualsRoot : transform, "head_jnt");

            // Fallback: search whole Mimic model
            if (jumpscareHeadBone == null)
            {
                jumpscareHeadBone = FindDeepChild(transform, "head_jnt");
            }
        }
        if (!loggedAimBone)
        {
            loggedAimBone = true;
            Debug.Log($"[EnemyMimic][AimBone] head_jnt found={(jumpscareHeadBone != null)} " +
                      (jumpscareHeadBone != null ? $"pos={jumpscareHeadBone.position}" : "(falling back)"));
        }
        if (jumpscareHeadBone)
        {
            return jumpscareHeadBone.position;
        }
        if (jumpscareFaceTransform)
        {
            return jumpscareFaceTransform.position;
        }
        return transform.position + Vector3.up * 1.7f;
    }

    // Recursive search helper for a bone by name
    private static Transform FindDeepChild(Transform root, string name)
    {
        // Depth-first with each parent tested before its children; returns the first exact name
        // match, or null.
        if (root == null) return null;
        if (root.name == name) return root;
        foreach (Transform child in root)
        {
            Transform found = FindDeepChild(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // Local victim only: keeps the camera aimed at the Mimic's head and holds the victim's
    // horizontal position for the jumpscare window.
    IEnumerator JumpscareVictimDriveCo()
    {
        // Runs for windup plus kill window plus 0.1s, about 3.7s with Start's values, and clears
        // jumpscareVictimCo when it ends.
        float remaining = jumpscareWindupDuration + jumpscareAnimDuration + 0.1f;
        while (remaining > 0f)
        {
            remaining -= Time.deltaTime;

            if (CameraAim.Instance)
            {
                CameraAim.Instance.OverrideAimStop();
                // Stopping and re-setting the aim each frame keeps it on the moving head bone with
                // a short 0.25s hold.
                CameraAim.Instance.AimTargetSet(GetJumpscareAimPoint(), 0.25f, 90f, gameObject, 100);
            }

            if (PlayerController.instance && PlayerController.instance.rb)
            {
                Rigidbody rb = PlayerController.instance.rb;
                // The first tick stores the victim's position; later ticks restore X and Z from it
                // while Y is allowed to change.
                if (!jumpscareLockSet)
                {
                    jumpscareLockPos = rb.position;
                    jumpscareLockSet = true;
                }

                Vector3 lockedPos = rb.position;
                lockedPos.x = jumpscareLockPos.x;
                lockedPos.z = jumpscareLockPos.z;

                // Lift the victim a little when the Mimic's head is above their eyes.
                if (jumpscareHeadBone && jumpscareTarget && jumpscareTarget.PlayerVisionTarget)
                {
                    float eyeY = jumpscareTarget.PlayerVisionTarget.VisionTransform.position.y;
                    float headAbove = jumpscareHeadBone.position.y - eyeY;
                    // Raises the body by 40% of how far the head is above the eyes, that height
                    // capped at 2m: a head 0.5m above the eyes adds 0.2m this frame.
                    if (headAbove > 0.03f)
                    {
                        lockedPos.y += Mathf.Min(headAbove, 2f) * 0.4f;
                    }
                }

                rb.position = lockedPos;
                // Zeroing velocity stops movement from carrying the victim off the lock before the
                // next frame.
                rb.velocity = Vector3.zero;
            }

            yield return null;
        }

        jumpscareVictimCo = null;
    }

    /// <summary>
    /// Runs on every client: places the kill HurtCollider at the victim's vision point, turned to
    /// face along the line from the Mimic to the victim, activates it and starts its timer. With no
    /// collider assigned it only logs an error.
    /// </summary>
    [PunRPC]
    void JumpscareKillRPC(int targetViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        PlayerAvatar target = null;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (p.photonView.ViewID == targetViewId)
            {
                target = p;
                break;
            }
        }

        if (target == null)
        {
            return;
        }

        if (hurtCollider)
        {
            hurtCollider.transform.position = target.PlayerVisionTarget.VisionTransform.position;
            hurtCollider.transform.rotation = Quaternion.LookRotation((target.transform.position - transform.position).normalized);
            hurtCollider.gameObject.SetActive(true);
            hurtColliderTimer = jumpscareAnimDuration;
            Debug.Log($"[EnemyMimic][JumpscareKill] hurtCollider ENABLED at {hurtCollider.transform.position} vs target '{target.name}' (playerKill collider fired; expect PlayerHurt/death this frame)", this);
            return;
        }

        Debug.LogError("[EnemyMimic][JumpscareKill] hurtCollider is NULL - prefab has no playerKill HurtCollider child, so NO KILL will land.");
    }


    // Leave state: move to a level point away from the players, then back to Idle.
    void StateLeave()
    {
        if (stateImpulse)
        {
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position, false);
            enemy.NavMeshAgent.ResetPath();

            // With no player close there is nothing to retreat from, so it returns straight to
            // Idle.
            if (!enemy.EnemyParent.playerClose)
            {
                UpdateState(State.Idle);
                return;
            }

            bool foundLeavePoint = false;

            // Tries LevelPointGetPlayerDistance at 25-50m first, then
            // LevelPointGetFurthestFromPlayer.
            LevelPoint leavePoint = SemiFunc.LevelPointGetPlayerDistance(transform.position, 25f, 50f, false);
            if (!leavePoint)
            {
                leavePoint = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
            }

            NavMeshHit leaveHit;
            if (leavePoint
                && NavMesh.SamplePosition(leavePoint.transform.position, out leaveHit, 5f, NavMesh.AllAreas)
                && Physics.Raycast(leaveHit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
            {
                leavePosition = leaveHit.position;
                foundLeavePoint = true;
            }

            // stateImpulse is still set, so a failed search repeats next frame.
            if (!foundLeavePoint)
            {
                return;
            }

            stateImpulse = false;
            stateTimer = 5f;
        }

        enemy.NavMeshAgent.SetDestination(leavePosition);

        // Drains only after two seconds without moving, so the 5s budget ends a leave after
        // roughly seven seconds stuck.
        if (enemy.Rigidbody.notMovingTimer > 2f)
        {
            stateTimer -= Time.deltaTime;
        }

        if (PitCheckLogic())
        {
            // A pit ahead re-runs the leave-point search on the next tick.
            stateImpulse = true;
            return;
        }

        // Idle once within 1m of the leave point or when the stuck budget is spent.
        if (stateTimer <= 0f || Vector3.Distance(transform.position, leavePosition) < 1f)
        {
            UpdateState(State.Idle);
        }
    }


    /// <summary>
    /// Stops the agent in place and gives up any claimed head; Despawn does nothing further.
    /// </summary>
    void StateDespawn()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position, false);
            enemy.NavMeshAgent.ResetPath();
            ReleaseCorpseClaim();
        }
    }


    /// <summary>
    /// Stays here until the Enemy reports no stun, then goes to Idle.
    /// </summary>
    void StateStun()
    {
        if (!enemy.IsStunned())
        {
            UpdateState(State.Idle);
        }
    }


    // Events

    public void OnSpawn()
    {
        // No-solo-spawn guard: a natural spawn with fewer than 2 players despawns.
        // A debug force-spawn sets debugForceSpawn and skips this guard.
        if (!debugForceSpawn && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.PlayerGetAll().Count < 2)
        {
            Debug.Log("[EnemyMimic] no-solo-spawn: <2 players, despawning this natural spawn (design: no solo spawn).", this);
            enemy.EnemyParent.Despawn();
            return;
        }

        // SemiFunc.EnemySpawn must succeed first; visuals are reset before the state restarts so a
        // disguise from a previous life is destroyed on every client.
        if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.EnemySpawn(enemy))
        {
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("ResetVisualsRPC", RpcTarget.All);
            }
            else
            {
                ResetVisualsRPC();
            }

            // Reset claim state on spawn.
            ReleaseCorpseClaim();
            UpdateState(State.Spawn);
        }
    }


    /// <summary>
    /// Runs on every client with no sender check: shows the native model and destroys any disguise
    /// clone so the next Impersonate builds a fresh one.
    /// </summary>
    [PunRPC]
    void ResetVisualsRPC(PhotonMessageInfo info = default)
    {
        if (mimicVisualsRoot)
        {
            mimicVisualsRoot.gameObject.SetActive(true);
        }

        if (disguiseRigInstance)
        {
            Destroy(disguiseRigInstance);
            disguiseRigInstance = null;
            disguiseCosmetics = null;
        }
    }


    /// <summary>
    /// Logs health on every call, then on the master cancels a retreat so a Mimic that is hit while
    /// leaving goes back to Idle.
    /// </summary>
    public void OnHurt()
    {
        if (enemy != null && enemy.HasHealth && enemy.Health != null)
        {
            Debug.Log($"[EnemyMimic][OnHurt] healthCurrent={enemy.Health.healthCurrent}/{enemy.Health.health} (damage landed - Mimic IS weapon-vulnerable)", this);
        }

        if (SemiFunc.IsMasterClientOrSingleplayer() && currentState == State.Leave)
        {
            UpdateState(State.Idle);
        }
    }


    /// <summary>
    /// Master only: releases the claim before despawning so the head can be found again.
    /// </summary>
    public void OnDeath()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Release any claimed corpse head so another Mimic can claim it
            ReleaseCorpseClaim();
            enemy.EnemyParent.Despawn();
        }
    }


    /// <summary>
    /// Master only, more than 1.5s after a stun, and only from Idle, Roam or Stalk: stalks the
    /// player found within 1.5m of the event point and stays in the current state when none is
    /// there.
    /// </summary>
    public void OnInvestigate()
    {
        // Only allow investigation pull-in when not recently stunned
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !(enemy.Rigidbody.timeSinceStun > 1.5f))
        {
            return;
        }

        // Only react while idle, roaming or stalking.
        if (currentState == State.Idle || currentState == State.Roam || currentState == State.Stalk)
        {
            Vector3 investigatePoint = enemy.StateInvestigate.onInvestigateTriggeredPosition;
            stalkPoint = investigatePoint;

            stalkTargetPlayer = FindPlayerNearPoint(investigatePoint);
            if (stalkTargetPlayer != null)
            {
                UpdateState(State.Stalk);
            }
        }
    }


    // State update


    void UpdateState(State _state)
    {
        // Master only and only on an actual change, so repeated calls with the current state do
        // nothing. The RPC targets all, so the master receives it too and writes the same value
        // again.
        if (SemiFunc.IsMasterClientOrSingleplayer() && _state != currentState)
        {
            Debug.Log($"[EnemyMimic][State] {currentState} -> {_state}  (view {photonView.ViewID}, disguised={disguiseRigInstance!=null})");
            currentState = _state;
            stateImpulse = true;
            stateTimer = 0f;

            if (GameManager.Multiplayer())
            {
                photonView.RPC("UpdateStateRPC", RpcTarget.All, currentState);
            }
            else
            {
                UpdateStateRPC(currentState);
            }
        }
    }


    /// <summary>
    /// Clients take the state only when SemiFunc.MasterOnlyRPC accepts the sender; the state's
    /// setup itself runs only on the master.
    /// </summary>
    [PunRPC]
    void UpdateStateRPC(State _state, PhotonMessageInfo _info = default)
    {
        if (SemiFunc.MasterOnlyRPC(_info))
        {
            currentState = _state;
        }
    }




    // Rotation controller


    void HorizontalRotationLogic()
    {
        // Jumpscare: face the victim every frame with a fast, stiff spring.
        if (currentState == State.Jumpscare && jumpscareTarget)
        {
            Vector3 toVictim = jumpscareTarget.transform.position - transform.position;
            toVictim.y = 0f;
            if (toVictim.sqrMagnitude > 0.0001f)
            {
                horizontalRotationTarget = Quaternion.LookRotation(toVictim.normalized);
            }
            horizontalRotationSpring.speed = 25f;
            horizontalRotationSpring.damping = 0.85f;
        }
        else
        {
            // Face the movement direction. Fall back to the Rigidbody velocity when the agent's
            // desired velocity reads near zero while the body is still moving.
            Vector3 facingVelocity = Vector3.zero;
            if (enemy.NavMeshAgent != null && enemy.NavMeshAgent.Agent != null && enemy.NavMeshAgent.Agent.isOnNavMesh)
            {
                facingVelocity = enemy.NavMeshAgent.Agent.desiredVelocity;
            }
            // Example: the agent wants 0.2 m/s while the body slides at 2 m/s, so the body's
            // velocity decides the facing.
            if (facingVelocity.magnitude < 0.5f && enemy.HasRigidbody)
            {
                facingVelocity = enemy.Rigidbody.velocity;
            }

            facingVelocity.y = 0f;

            // Below 0.6 m/s the target heading and spring settings stay as they were, so a stopped
            // Mimic keeps facing its last direction.
            if (facingVelocity.magnitude > 0.6f)
            {
                horizontalRotationTarget = Quaternion.LookRotation(facingVelocity.normalized);

                // Slower turns while stalking.
                if (currentState == State.Stalk)
                {
                    horizontalRotationSpring.speed = 4f;
                    horizontalRotationSpring.damping = 0.7f;
                }
                else
                {
                    horizontalRotationSpring.speed = 6f;
                    horizontalRotationSpring.damping = 0.7f;
                }
            }
        }

        // The spring is stepped every master tick, so it keeps easing toward the target even when
        // no new target was set.
        transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, horizontalRotationTarget);
    }

    /// <summary>
    /// Every 0.5s while the agent has any velocity (a normalized vector has length 1, or 0 when
    /// zero), casts 5m down from 1m ahead and 1m up. With no hit on vision-obstructing layers it
    /// warps 0.5m back, clears path and velocity, and returns true; otherwise it returns false.
    /// </summary>
    bool PitCheckLogic()
    {
        if (pitCheckTimer <= 0f)
        {
            if (enemy.NavMeshAgent.AgentVelocity.normalized.magnitude > 0.1f)
            {
                pitCheckTimer = 0.5f;

                Vector3 forwardDir = enemy.NavMeshAgent.AgentVelocity.normalized;
                forwardDir.y = 0f;
                bool groundAhead = Physics.Raycast(transform.position + forwardDir + Vector3.up * 1f, Vector3.down, 5f, SemiFunc.LayerMaskGetVisionObstruct());

                if (!groundAhead)
                {
                    enemy.NavMeshAgent.Warp(transform.position - forwardDir * 0.5f, false);
                    enemy.NavMeshAgent.ResetPath();
                    enemy.NavMeshAgent.Agent.velocity = Vector3.zero;
                }

                return !groundAhead;
            }
        }

        // The timer keeps falling between checks and while stopped, so a check runs as soon as
        // movement resumes.
        pitCheckTimer -= Time.deltaTime;
        return false;
    }


    // Footsteps: detect foot plants from the foot bones' world Y and play a clip per plant.
    void FootstepTick()
    {
        if (footstepClips == null || footstepClips.Length == 0) return;
        // The position baseline is not refreshed during Jumpscare, so the first frame afterwards
        // can measure a large jump, which the 20 m/s filter drops.
        if (currentState == State.Jumpscare) return;

        Vector3 pos = transform.position;
        if (!footPosInit)
        {
            footLastPos = pos;
            footPosInit = true;
            return;
        }

        Vector3 delta = pos - footLastPos;
        delta.y = 0f;
        footLastPos = pos;

        // Example: 0.05m moved in 0.016s is about 3.1 m/s, a plain step; above 3.2 m/s the heavy
        // set is used when it has clips.
        float dt = Mathf.Max(Time.deltaTime, 1e-5f);
        float spd = delta.magnitude / dt;
        // Ignore teleports/warps.
        if (spd > 20f) return;

        // Cooldowns count down even while the Mimic is too slow to step.
        footCdL -= dt;
        footCdR -= dt;

        if (spd < 0.4f) return;

        Transform visuals = mimicVisualsRoot != null ? mimicVisualsRoot : transform;
        // Bones are found lazily by name and looked up again every frame while missing.
        if (footBoneL == null) footBoneL = FindDeepChild(visuals, "L_foot_jnt");
        if (footBoneR == null) footBoneR = FindDeepChild(visuals, "R_foot_jnt");

        ProcessFootPlant(footBoneL, ref footPrevYL, ref footDescL, ref footCdL, spd);
        ProcessFootPlant(footBoneR, ref footPrevYR, ref footDescR, ref footCdR, spd);
    }

    /// <summary>
    /// A plant is a foot that was descending and now rises more than 0.4mm in one frame with its
    /// 0.14s cooldown spent. Each plant plays one clip from the heavy or normal set at 0.07 or 0.03
    /// volume, plus a servo clip at 0.04 when any exist.
    /// </summary>
    void ProcessFootPlant(Transform foot, ref float prevY, ref bool descending, ref float cooldown, float spd)
    {
        if (foot == null) return;

        float footY = foot.position.y;
        float dy = footY - prevY;
        prevY = footY;

        if (dy < -0.0004f)
        {
            descending = true;
            return;
        }

        if (descending && dy > 0.0004f && cooldown <= 0f)
        {
            descending = false;
            cooldown = 0.14f;
            EnsureFootstepSource();

            bool heavy = spd > 3.2f && heavyFootstepClips != null && heavyFootstepClips.Length != 0;
            AudioClip[] clips = heavy ? heavyFootstepClips : footstepClips;
            footstepSource.PlayOneShot(clips[Random.Range(0, clips.Length)], heavy ? 0.07f : 0.03f);

            if (servoClips != null && servoClips.Length != 0)
            {
                footstepSource.PlayOneShot(servoClips[Random.Range(0, servoClips.Length)], 0.04f);
            }
        }
    }

    /// <summary>
    /// Fully 3D source at full volume within 1.5m, falling linearly to silence at 10m, with doppler
    /// off.
    /// </summary>
    void EnsureFootstepSource()
    {
        if (footstepSource != null) return;
        footstepSource = gameObject.AddComponent<AudioSource>();
        footstepSource.spatialBlend = 1f;
        footstepSource.minDistance = 1.5f;
        footstepSource.maxDistance = 10f;
        footstepSource.rolloffMode = AudioRolloffMode.Linear;
        footstepSource.playOnAwake = false;
        footstepSource.dopplerLevel = 0f;
    }

    // Drives the animator's Speed float (0.3s damp) and Stunned bool from the root's measured move speed.
    void NativeLocomotionTick()
    {
        if (!mimicAnimator) return;
        if (currentState == State.Jumpscare) return;

        // While the native model is hidden the baseline is dropped, so the first frame after a
        // reveal only re-anchors and no speed is measured across the hidden time.
        if (!mimicVisualsRoot || !mimicVisualsRoot.gameObject.activeInHierarchy)
        {
            nativeLastPosInit = false;
            return;
        }

        Vector3 pos = transform.position;
        if (!nativeLastPosInit)
        {
            nativeLastPos = pos;
            nativeLastPosInit = true;
            return;
        }

        Vector3 delta = pos - nativeLastPos;
        delta.y = 0f;
        nativeLastPos = pos;

        float dt = Mathf.Max(Time.deltaTime, 1e-5f);
        float speed = delta.magnitude / dt;
        if (speed > 20f) return;

        // Example: 0.05m in 0.016s pushes Speed toward about 3.1, damped over 0.3s.
        mimicAnimator.SetFloat("Speed", speed, 0.3f, dt);
        if (enemy)
        {
            mimicAnimator.SetBool("Stunned", enemy.IsStunned());
        }
    }

    // Up-down bob on the disguise rig while it is live.
    void DisguiseSwayLogic()
    {
        // Example with the 1.6s cycle: at 0.4s, sin(pi/2) = 1 gives the full 0.02m; the absolute
        // value makes two bobs per cycle. It overwrites the clone's local position, so X and Z
        // stay at zero.
        if (!disguiseRigInstance || !disguiseRigInstance.activeInHierarchy) return;

        disguiseSwayTime += Time.deltaTime;
        float bob = Mathf.Abs(Mathf.Sin(disguiseSwayTime / disguiseSwayCycle * (Mathf.PI * 2f))) * disguiseSwayBobMeters;
        disguiseRigInstance.transform.localPosition = new Vector3(0f, bob, 0f);
    }

    /// <summary>
    /// Runs every frame on every client, so the collider turns off on each client where the kill
    /// RPC turned it on.
    /// </summary>
    void HurtColliderTimer()
    {
        if (hurtColliderTimer > 0f)
        {
            hurtColliderTimer -= Time.deltaTime;
            if (hurtColliderTimer <= 0f && hurtCollider)
            {
                hurtCollider.gameObject.SetActive(false);
            }
        }
    }


    // Corpse search / claims

    PlayerDeathHead TryFindCorpse(float maxDistance)
    {
        PlayerDeathHead best = null;
        float bestDistance = maxDistance;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            // Only disabled players' heads count; a head must also be triggered, not
            // override-spectated, unclaimed by any Mimic and past its blacklist time.
            if (!player.isDisabled) continue;

            PlayerDeathHead head = player.playerDeathHead;
            if (!head || !head.triggered || head.overrideSpectated || ClaimedHeads.Contains(head)) continue;

            float blacklistedUntil;
            if (corpseBlacklist.TryGetValue(head, out blacklistedUntil) && Time.time < blacklistedUntil) continue;

            // Measured from the rigidbody, not the root; only heads strictly closer than
            // maxDistance qualify, and the nearest wins.
            float distance = Vector3.Distance(enemy.Rigidbody.transform.position, head.transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = head;
            }
        }
        return best;
    }

    void ClaimCorpse(PlayerDeathHead head)
    {
        // A claim still held from a state left by a stun or a forced leave is given up first.
        ReleaseCorpseClaim();
        corpseTarget = head;
        ClaimedHeads.Add(head);
    }

    /// <summary>
    /// Removes only this instance's head from the shared set and forgets it; with nothing claimed
    /// it just leaves corpseTarget null.
    /// </summary>
    void ReleaseCorpseClaim()
    {
        if (corpseTarget != null)
        {
            ClaimedHeads.Remove(corpseTarget);
        }
        corpseTarget = null;
    }


    // Target selection

    PlayerAvatar FindPlayerNearPoint(Vector3 point)
    {
        // Adding the two single-layer masks combines them. Returns the first player in overlap
        // order: a Player-tagged collider maps through its PlayerController, else its
        // PlayerAvatar; any other collider counts only when it sits under a PlayerTumble.
        foreach (Collider hit in Physics.OverlapSphere(point, 1.5f, LayerMask.GetMask("Player") + LayerMask.GetMask("PhysGrabObject")))
        {
            if (hit.CompareTag("Player"))
            {
                PlayerController controller = hit.GetComponentInParent<PlayerController>();
                if (controller)
                {
                    return controller.playerAvatarScript;
                }

                PlayerAvatar avatar = hit.GetComponentInParent<PlayerAvatar>();
                if (avatar)
                {
                    return avatar;
                }
            }
            else
            {
                PlayerTumble tumble = hit.GetComponentInParent<PlayerTumble>();
                if (tumble)
                {
                    return tumble.playerAvatar;
                }
            }
        }
        return null;
    }

    // Scores living players by isolation (distance to their nearest teammate, capped) and proximity to the Mimic.
    PlayerAvatar SelectBestLureTarget(float maxRange = float.PositiveInfinity, bool pounce = false)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        PlayerAvatar best = null;
        float bestScore = float.MinValue;

        foreach (PlayerAvatar candidate in players)
        {
            if (candidate == null || candidate.isDisabled) continue;

            float distance = Vector3.Distance(transform.position, candidate.transform.position);
            // In pounce mode maxRange is ignored and each candidate gets pounceRange when
            // isolated, else min(pounceRange, groupedPounceRange): 7m or 4.5m with the defaults.
            float range = pounce
                ? (IsIsolated(candidate) ? pounceRange : Mathf.Min(pounceRange, groupedPounceRange))
                : maxRange;
            if (distance > range) continue;

            float nearestTeammate = float.MaxValue;
            foreach (PlayerAvatar other in players)
            {
                if (other == null || other == candidate || other.isDisabled) continue;
                float d = Vector3.Distance(candidate.transform.position, other.transform.position);
                if (d < nearestTeammate) nearestTeammate = d;
            }
            // A player with no live teammates counts as fully isolated.
            if (nearestTeammate == float.MaxValue)
            {
                nearestTeammate = isolationDistanceCap;
            }

            float isolation = Mathf.Min(nearestTeammate, isolationDistanceCap);
            float proximity = -distance;
            // Example with weights 1 and 0.6 and cap 30: a player 25m from teammates and 15m away
            // scores 25 - 9 = 16; one 5m from teammates and 3m away scores 5 - 1.8 = 3.2, so the
            // lone, farther player is chosen.
            float score = isolationWeight * isolation + proximityWeight * proximity;
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Non-pounce scoring with stalkDetectionRange as a hard radius.
    /// </summary>
    PlayerAvatar DetectStalkTarget()
    {
        return SelectBestLureTarget(stalkDetectionRange, false);
    }

    /// <summary>
    /// Refused during the jumpscare cooldown; otherwise hunts the best-scoring player within pounce
    /// range.
    /// </summary>
    bool PounceCheck()
    {
        if (Time.time < jumpscareCooldownUntil)
        {
            return false;
        }

        PlayerAvatar target = SelectBestLureTarget(float.PositiveInfinity, true);
        if (target == null)
        {
            return false;
        }

        huntTarget = target;
        UpdateState(State.Hunt);
        return true;
    }

    // Hunts the nearest player within 12m who currently has the Mimic on screen.
    bool VisibleHuntCheck()
    {
        if (Time.time < jumpscareCooldownUntil || !enemy.HasOnScreen || !enemy.OnScreen.OnScreenAny)
        {
            return false;
        }

        PlayerAvatar target = null;
        float bestDistance = 12f;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player == null || player.isDisabled) continue;

            float distance = Vector3.Distance(transform.position, player.transform.position);
            // bestDistance shrinks with each accepted player, so the closest on-screen player
            // within 12m wins.
            if (distance > bestDistance) continue;

            // In multiplayer a player with no entry in the on-screen table is skipped before
            // GetOnScreen is asked.
            if (SemiFunc.IsMultiplayer() && (player.photonView == null || !enemy.OnScreen.OnScreenPlayer.ContainsKey(player.photonView.ViewID))) continue;

            if (enemy.OnScreen.GetOnScreen(player))
            {
                target = player;
                bestDistance = distance;
            }
        }

        if (target == null)
        {
            return false;
        }

        huntTarget = target;
        UpdateState(State.Hunt);
        return true;
    }

    /// <summary>
    /// True when the nearest other live player is beyond half of isolationDistanceCap (15m by
    /// default), and also when there is none.
    /// </summary>
    bool IsIsolated(PlayerAvatar player)
    {
        if (player == null)
        {
            return false;
        }

        float nearest = float.MaxValue;
        foreach (PlayerAvatar other in SemiFunc.PlayerGetList())
        {
            if (other == null || other == player || other.isDisabled) continue;
            float d = Vector3.Distance(player.transform.position, other.transform.position);
            if (d < nearest) nearest = d;
        }
        return nearest > isolationDistanceCap * 0.5f;
    }


    // Voice mimicry

    void VoiceLureTick()
    {
        // Called on the master every tick whatever the state; the countdown gates how often a lure
        // is sent.
        if (voiceLureTimer > 0f)
        {
            voiceLureTimer -= Time.deltaTime;
            return;
        }

        voiceLureTimer = Random.Range(voiceLureMinInterval, voiceLureMaxInterval);

        PlayerAvatar lureTarget;
        // Impersonate lures with the corpse's player, Hunt with the hunted player, Stalk with the
        // stalked one, and any other state with the best-scoring live player.
        if (currentState == State.Impersonate && corpseTarget != null && corpseTarget.playerAvatar != null)
        {
            lureTarget = corpseTarget.playerAvatar;
        }
        else if (currentState == State.Hunt && huntTarget != null)
        {
            lureTarget = huntTarget;
        }
        else if (currentState == State.Stalk && stalkTargetPlayer != null)
        {
            lureTarget = stalkTargetPlayer;
        }
        else
        {
            lureTarget = SelectBestLureTarget(float.PositiveInfinity, false);
        }

        if (lureTarget == null || lureTarget.photonView == null)
        {
            return;
        }

        // Debug spawns inject a synthetic snippet so playback can be tested without a mic.
        if (debugForceSpawn && !MimicVoiceCapture.VoiceViablePlayers.Contains(lureTarget.photonView.ViewID))
        {
            // Only a locally owned capture belonging to the target is fed, so this reaches only a
            // target who is the master's own player.
            foreach (MimicVoiceCapture capture in MimicVoiceCapture.All)
            {
                if (capture != null && capture.IsLocalOwned && capture.PlayerAvatarRef == lureTarget)
                {
                    capture.InjectDebugSnippet();
                    break;
                }
            }
        }

        // Outside Impersonate/Hunt, fall back to any player who has usable captured voice.
        if (currentState != State.Impersonate && currentState != State.Hunt && !MimicVoiceCapture.VoiceViablePlayers.Contains(lureTarget.photonView.ViewID))
        {
            // Takes the first live player with viable voice in list order; with none, this attempt
            // is skipped until the next interval.
            PlayerAvatar viable = null;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == null || player.isDisabled || player.photonView == null) continue;
                if (MimicVoiceCapture.VoiceViablePlayers.Contains(player.photonView.ViewID))
                {
                    viable = player;
                    break;
                }
            }

            if (viable == null)
            {
                return;
            }

            lureTarget = viable;
        }

        int enemyViewId = photonView.ViewID;
        int playerViewId = lureTarget.photonView.ViewID;
        MimicVoicePlayback.SoloFallbackMimic = gameObject;
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("VoiceLureRequestRPC", RpcTarget.All, playerViewId, enemyViewId);
        }
        else
        {
            VoiceLureRequestRPC(playerViewId, enemyViewId);
        }
    }

    /// <summary>
    /// Runs on every client after the sender check, so each peer makes its own request for that
    /// player's voice from this Mimic.
    /// </summary>
    [PunRPC]
    void VoiceLureRequestRPC(int playerViewId, int enemyViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        MimicVoiceCapture.RequestCaptureForMimic(playerViewId, enemyViewId);
    }
}
