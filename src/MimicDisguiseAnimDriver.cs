using UnityEngine;

/// <summary>
/// Animation driver for the Mimic's player-avatar disguise. The disguise's locomotion states
/// (Stand / Stand Move / Sprint) are selected from the transform's measured horizontal
/// velocity, with 0.08s cross fades between bands. SprintingImpulse is triggered on entry
/// into the Sprint band, and the body turns to face its movement direction.
/// </summary>
public class MimicDisguiseAnimDriver : MonoBehaviour
{
    /// <summary>
    /// Found on this object or its children in OnEnable. It stays null, and the component disables
    /// itself, when there is no Animator.
    /// </summary>
    private Animator anim;
    private Vector3 lastPos;
    private bool moving;
    private bool sprinting;
    /// <summary>
    /// Cached so SetLocomotionBand only cross fades when the band actually changes. Resetting it to
    /// -1 forces the next call to fade.
    /// </summary>
    private int locomotionBand = -1; // -1 unset, 0 Stand, 1 Stand Move, 2 Sprint
    private Quaternion facing;

    // Establish a clean, known state at bind time before the first band evaluation.
    private static readonly string[] ClearBools =
        { "Crouching", "Crawling", "Grabbing", "Jumping", "Falling", "Sliding", "Tumbling", "TumblingMove", "Turning", "Sprinting" };

    void OnEnable()
    {
        anim = GetComponent<Animator>();
        // The disguise rig may carry its Animator on a child. Passing true also finds one on an
        // inactive child.
        if (anim == null) anim = GetComponentInChildren<Animator>(true);
        if (anim == null) { enabled = false; return; }
        // With AlwaysAnimate the pose keeps updating while the disguise is off screen, so it never
        // resumes from a stale frame.
        anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        anim.speed = 1f;
        anim.Rebind(); // fresh controller state, no params carried from pre-bind scene configuration
        anim.Update(0f); // let the reset settle before we read/write anything
        // Runs after Rebind/Update(0), so these cleared values are what the first band evaluation
        // sees.
        foreach (var b in ClearBools) anim.SetBool(b, false);
        moving = false;
        sprinting = false;
        locomotionBand = -1;
        facing = transform.rotation;
        // Without this baseline, the first Update would measure the whole distance from the last
        // disable point as one frame of movement.
        lastPos = transform.position; // baseline before the first velocity measurement
        SetLocomotionBand(0); // Stand
    }

    void Update()
    {
        if (anim == null) return;
        Vector3 d = transform.position - lastPos;
        d.y = 0f;
        lastPos = transform.position;
        // The floor keeps a zero deltaTime (paused or first frame) from dividing by zero. Example:
        // 0.02 m over 0.016 s gives 1.25 m/s.
        float dt = Mathf.Max(Time.deltaTime, 1e-5f);
        float flat = d.magnitude / dt;
        // One-frame teleports (fresh-bind snap, wake from disable) would spike the band for a
        // frame and flicker the pose.
        if (flat > 20f) return;

        // Stand vs Stand Move with hysteresis on flat speed.
        if (moving)
        {
            // The gap between 0.15 and 0.35 m/s keeps speeds hovering near one threshold from
            // toggling Moving every frame.
            if (flat < 0.15f) moving = false;
        }
        else if (flat > 0.35f) moving = true;
        anim.SetBool("Moving", moving);

        // Sprint requires Moving, so a single fast frame can't reach band 2 straight from Stand
        // without passing the move hysteresis first.
        bool sprint = moving && flat > 4f;

        // SprintingImpulse is a one-shot trigger: edge-fired on Sprint band entry, reset on exit
        // so the next sprint entry fires fresh.
        if (sprint && !sprinting) anim.SetTrigger("SprintingImpulse");
        if (!sprint && sprinting) anim.ResetTrigger("SprintingImpulse");
        sprinting = sprint;
        anim.SetBool("Sprinting", sprint);

        SetLocomotionBand(sprint ? 2 : (moving ? 1 : 0));

        // Face the actual movement direction.
        if (moving && d.sqrMagnitude > 1e-4f)
        {
            // d has y zeroed, so the body only yaws and never pitches toward slopes or drops.
            Quaternion want = Quaternion.LookRotation(d.normalized, Vector3.up);
            // A factor of 12*deltaTime turns most of the way in well under a second. Above 1/12 s
            // frame time the factor passes 1 and Slerp snaps.
            facing = Quaternion.Slerp(facing, want, 12f * Time.deltaTime);
            transform.rotation = facing;
        }
    }

    private void SetLocomotionBand(int band)
    {
        if (anim == null || locomotionBand == band) return;
        locomotionBand = band;
        // 0.08s cross fade into the band's state.
        string state = band == 2 ? "Sprint" : (band == 1 ? "Stand Move" : "Stand");
        // Fixed-time fade on layer 0. A state name missing from the controller leaves the current
        // state playing.
        anim.CrossFadeInFixedTime(state, 0.08f, 0);
    }
}
