using MimicHost;
using UnityEngine;
using Xunit;
using State = EnemyMimic.State;

namespace MimicMonster.Tests;

public class JumpscareTests
{
    /// <summary>
    /// Positions that come out of transform maths rarely match exactly, so a thousandth of a unit
    /// counts as equal.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-3f;

    [Fact]
    public void J9_HuntingMimicLandsBeforeTheLocalVictim_HoldsItsView_ThenFiresTheKillCollider()
    {
        // Multiplayer level. The local victim is at the origin, the other player is 40 units away,
        // and the Mimic starts 5 units along x. The Mimic has up to four seconds to reach
        // Jumpscare.
        Level.Load(true);
        PlayerAvatar local = Level.Local(Vector3.zero);
        Level.Other(new Vector3(-40f, 0f, 0f));
        EnemyMimic mimic = Level.Mimic(new Vector3(5f, 0f, 0f));
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Jumpscare, 4f));
        // One extra frame lets the first frame of the Jumpscare state finish before anything is
        // checked.
        HostWorld.Frame();

        Transform head = mimic.mimicVisualsRoot.Find("hips_jnt/spine_jnt/head_jnt");
        // The landing point is 1.7 units along the victim's own forward, which is +z for an
        // unrotated avatar. It is not on the line the Mimic came in on from x = 5, and the second
        // test confirms this with a victim facing +x.
        Assert.True(Near(new Vector3(0f, 0f, 1.7f), mimic.transform.position));
        Assert.True(Near(head.position, CameraAim.Instance.aimTarget));
        // A band is checked instead of an exact value because a frame has already passed since the
        // camera aim was set.
        Assert.InRange(CameraAim.Instance.aimTimer, 3.85f, 3.95f);
        Assert.True(mimic.mimicVisualsRoot.gameObject.activeSelf);
        Assert.Equal("Jumpscare", mimic.mimicAnimator.GetCurrentAnimatorClipInfo(0)[0].clip.name);
        Assert.True(mimic.mimicAnimator.GetBool("Jumpscare"));
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.clip != null && s.clip.name == "Mimic Sting" && s.isPlaying);

        Rigidbody body = PlayerController.instance.rb;
        Vector3 held = body.position;
        // Pushing the body sideways checks that the victim is pinned: after a second, x, z and
        // velocity are unchanged and only y may rise.
        body.velocity = new Vector3(4f, 0f, 0f);
        HostWorld.Run(1f);
        Assert.Equal((held.x, held.z, Vector3.zero), (body.position.x, body.position.z, body.velocity));
        Assert.True(body.position.y > held.y);
        Transform eyes = Camera.main.transform;
        // A dot product above 0.99 means the camera looks within about eight degrees of the
        // Mimic's head.
        Assert.True(Vector3.Dot(eyes.forward, (head.position - eyes.position).normalized) > 0.99f);

        // The kill collider appears within 2.5 further seconds. It sits at the victim's vision
        // point, faces from the Mimic toward the victim, and switches off within 0.7 seconds
        // before the state moves on.
        Assert.True(HostWorld.RunUntil(() => mimic.hurtCollider.gameObject.activeSelf, 2.5f));
        Transform kill = mimic.hurtCollider.transform;
        Assert.True(Near(local.PlayerVisionTarget.VisionTransform.position, kill.position));
        Assert.True(Vector3.Dot(kill.forward, (local.transform.position - mimic.transform.position).normalized) > 0.99f);
        Assert.True(HostWorld.RunUntil(() => !mimic.hurtCollider.gameObject.activeSelf, 0.7f));
        Assert.True(Level.Logged("Jumpscare -> SeekCorpse"));
    }

    [Fact]
    public void Jumpscare_NonLocalVictimSetsTheLandingByItsOwnForward_AGoneVictimSendsBackToHunt()
    {
        // Single-player level with a non-local victim turned to face +x, so the landing is
        // expected at (1.7, 0, 0).
        Level.Load(false);
        Level.Local(new Vector3(-40f, 0f, 0f));
        PlayerAvatar other = Level.Other(Vector3.zero);
        other.transform.rotation = Quaternion.LookRotation(Vector3.right);
        EnemyMimic mimic = Level.Mimic(new Vector3(0f, 0f, 5f));
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Jumpscare, 4f));
        HostWorld.Frame();

        Assert.True(Near(new Vector3(1.7f, 0f, 0f), mimic.transform.position));
        // The camera aim is left alone because the victim is not the local player.
        Assert.Equal(0f, CameraAim.Instance.aimTimer);
        // Disabling the victim mid-jumpscare sends the Mimic back to Hunt within 3.2 seconds, and
        // the kill collider never switches on.
        other.isDisabled = true;
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Hunt, 3.2f));
        Assert.True(Level.Logged("Jumpscare -> Hunt"));
        Assert.False(mimic.hurtCollider.gameObject.activeSelf);
    }

    [Fact]
    public void Jumpscare_WithoutAHurtColliderKillsNothing_WithinTheCooldownReachingTheTargetRoams()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(Vector3.zero);
        Level.Other(new Vector3(-40f, 0f, 0f));
        EnemyMimic mimic = Level.Mimic(new Vector3(5f, 0f, 0f));
        // With no hurt collider the sequence still runs: the Mimic logs the missing collider and
        // then leaves for SeekCorpse.
        mimic.hurtCollider = null;

        Assert.True(HostWorld.RunUntil(() => Level.Logged("hurtCollider is NULL"), 8f));
        Assert.True(HostWorld.RunUntil(() => Level.Logged("Jumpscare -> SeekCorpse"), 1f));
        // Forcing another impersonation right after the jumpscare ends in Roam within three
        // seconds instead of a second attack.
        mimic.DebugForceImpersonate(local);
        Assert.True(HostWorld.RunUntil(() => Level.Logged("Hunt -> Roam"), 3f));
    }

    [Fact]
    public void J10_DisguiseDriverPicksTheBandFromMeasuredSpeedWithHysteresisAndFacesItsMovement()
    {
        Level.Load(false);
        var rig = new GameObject("Rig");
        Animator anim = HostWorld.Child(rig, "Model", Vector3.zero).AddComponent<Animator>();
        // Crouching is set first so the test can see the driver clear it when it attaches.
        anim.SetBool("Crouching", true);
        rig.AddComponent<MimicDisguiseAnimDriver>();
        string Band() => anim.GetCurrentAnimatorClipInfo(0)[0].clip.name;
        // Move shifts the rig along +x at the given speed for a number of frames, so the driver
        // measures the speed from position alone.
        void Move(float speed, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                rig.transform.position += Vector3.right * speed * HostWorld.FrameSeconds;
                HostWorld.Frame();
            }
        }

        Assert.Equal((AnimatorCullingMode.AlwaysAnimate, false, "Stand"), (anim.cullingMode, anim.GetBool("Crouching"), Band()));
        // 0.3 units a second for three frames is not enough to leave Stand. 0.5 held for thirty
        // frames moves the driver into Stand Move and turns the rig toward +x.
        Move(0.3f, 3);
        Assert.Equal((false, "Stand"), (anim.GetBool("Moving"), Band()));
        Move(0.5f, 30);
        Assert.Equal((true, "Stand Move"), (anim.GetBool("Moving"), Band()));
        Assert.True(Vector3.Dot(rig.transform.forward, Vector3.right) > 0.95f);
        // Five units a second sets Sprinting and SprintingImpulse together. Dropping to 0.2 falls
        // back to Stand Move, and 0.1 falls back to Stand.
        Move(5f, 2);
        Assert.Equal((true, true, "Sprint"), (anim.GetBool("Sprinting"), anim.GetBool("SprintingImpulse"), Band()));
        Move(0.2f, 2);
        Assert.Equal((true, false, false, "Stand Move"), (anim.GetBool("Moving"), anim.GetBool("Sprinting"), anim.GetBool("SprintingImpulse"), Band()));
        Move(0.1f, 2);
        Assert.Equal((false, "Stand"), (anim.GetBool("Moving"), Band()));
        // A single 500-unit-per-second jump leaves the driver in Stand with Moving still false.
        Move(500f, 1);
        Assert.Equal((false, "Stand"), (anim.GetBool("Moving"), Band()));

        var bare = new GameObject("Bare Rig");
        // A rig with no child Animator makes the driver disable itself.
        Assert.False(bare.AddComponent<MimicDisguiseAnimDriver>().enabled);
    }

    // A Mimic that holds still in Idle, so the test alone moves it.
    private static EnemyMimic StillMimic()
    {
        Level.Load(false);
        // The flag is set before the Mimic is added, and the Mimic is never spawned, so nothing
        // but the test moves it.
        SemiFunc.enemySpawnIdlePause = true;
        EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);
        HostWorld.Frame();
        return mimic;
    }

    /// <summary>
    /// Step moves the Mimic along +x and shifts the left foot vertically by footRise every frame.
    /// Tests lower the foot over several frames and then raise it once, and expect a footstep after
    /// the raise.
    /// </summary>
    private static void Step(EnemyMimic mimic, float speed, float footRise, int frames = 1)
    {
        Transform foot = mimic.mimicVisualsRoot.Find("hips_jnt/L_foot_jnt");
        for (int i = 0; i < frames; i++)
        {
            mimic.transform.position += Vector3.right * speed * HostWorld.FrameSeconds;
            foot.localPosition += Vector3.up * footRise;
            HostWorld.Frame();
        }
    }

    [Fact]
    public void J11_FootPlantsWhileMovingPlayFootstepsAndServo_TheNativeAnimatorGetsSpeedAndStun()
    {
        EnemyMimic mimic = StillMimic();
        Step(mimic, 2f, -0.01f, 3);
        Step(mimic, 2f, 0.01f);
        AudioSource steps = mimic.GetComponent<AudioSource>();
        // The footstep source is 3D with linear rolloff from 1.5 to 10 units and no doppler.
        Assert.Equal((1.5f, 10f, AudioRolloffMode.Linear, 0f, 1f), (steps.minDistance, steps.maxDistance, steps.rolloffMode, steps.dopplerLevel, steps.spatialBlend));
        Assert.Contains(steps.oneShots[0].clip, mimic.footstepClips);
        // A walking plant plays one of the Mimic's footstep clips at 0.03, followed by the Servo
        // clip at 0.04.
        Assert.Equal((0.03f, "Servo", 0.04f), (steps.oneShots[0].volumeScale, steps.oneShots[1].clip.name, steps.oneShots[1].volumeScale));

        // At four units a second the plant uses Heavy Footstep at 0.07, and the native animator's
        // Speed lands between 0.5 and 4.
        Step(mimic, 4f, -0.01f, 8);
        Step(mimic, 4f, 0.01f);
        Assert.Equal(("Heavy Footstep", 0.07f), (steps.oneShots[2].clip.name, steps.oneShots[2].volumeScale));
        float speed = mimic.mimicAnimator.GetFloat("Speed");
        Assert.InRange(speed, 0.5f, 4f);

        mimic.enemy.stunned = true;
        HostWorld.Frame();
        Assert.True(mimic.mimicAnimator.GetBool("Stunned"));
        // Once the visuals are hidden, Speed stays at its last value even while the Mimic moves.
        mimic.mimicVisualsRoot.gameObject.SetActive(false);
        speed = mimic.mimicAnimator.GetFloat("Speed");
        Step(mimic, 2f, 0f, 3);
        Assert.Equal(speed, mimic.mimicAnimator.GetFloat("Speed"));
    }

    [Fact]
    public void FootPlants_NeedWalkingSpeedAndADescentBeyondJitter_OncePerFootEvery014Seconds()
    {
        EnemyMimic mimic = StillMimic();
        // Too slow at 0.3, then too small a drop at 0.0003 per frame (0.0009 over three frames).
        // Neither counts as a plant, so no AudioSource is ever added.
        Step(mimic, 0.3f, -0.01f, 3);
        Step(mimic, 0.3f, 0.01f);
        Step(mimic, 2f, -0.0003f, 3);
        Step(mimic, 2f, 0.0003f);
        Assert.Null(mimic.GetComponent<AudioSource>());

        // Two plants only a few frames apart yield a single footstep and Servo pair.
        Step(mimic, 2f, -0.01f, 2);
        Step(mimic, 2f, 0.01f);
        Step(mimic, 2f, -0.01f);
        Step(mimic, 2f, 0.01f);
        AudioSource steps = mimic.GetComponent<AudioSource>();
        Assert.Equal(2, steps.oneShots.Count);
        // After six flat frames another raise adds a second pair, for four one-shots.
        Step(mimic, 2f, 0f, 6);
        Step(mimic, 2f, 0.01f);
        Assert.Equal(4, steps.oneShots.Count);
    }
}
