/*
 * Builds a whole game world from code for a scripted round and drives it with fixed 20 ms engine
 * frames. LoadPlugin puts plug-ins on one manager object that survives scene loads. LoadLevel sets
 * the room flags and creates the floor, level points and main camera. AddPlayer and AddMimic then
 * assemble avatars and the enemy, each on an inactive object so their components wake together
 * with their references already filled. The local player must be added after LoadLevel, because
 * AddPlayer moves Camera.main onto it. Spawn, Run, RunUntil and Talk all advance time only through
 * Frame.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace MimicHost;

/// <summary>
/// The host's part, built in code as the loader, the game and the Mimic's asset bundle would
/// give it: plug-in loading, the level, the players, the Mimic and the frame loop. Art is blank.
/// </summary>
public static class HostWorld
{
    /// <summary>
    /// Every helper below advances the engine by this step, so one second is about 50 frames.
    /// </summary>
    public const float FrameSeconds = 0.02f;
    /// <summary>
    /// Talk slices the microphone samples into chunks of this size, and Program's WAV reader
    /// refuses data shorter than one chunk.
    /// </summary>
    public const int MicFrameSamples = 960; // 20 ms at 48 kHz

    /// <summary>
    /// The one client this machine plays as: LoadLevel makes it both the local and the master
    /// player, and AddPlayer gives it ownership of the local avatar's view.
    /// </summary>
    public static readonly Player LocalClient = new Player { ActorNumber = 1 };
    /// <summary>
    /// Every avatar's voice chat gets this same group as its microphone output.
    /// </summary>
    public static readonly AudioMixerGroup PlayerVoiceMixer = new AudioMixerGroup { name = "PlayerVoice" };

    /// <summary>
    /// Created on the first load and reused afterwards, so all plug-ins share one object.
    /// </summary>
    private static GameObject manager;

    /// <summary>Loads a plug-in as BepInEx does: added to the host object, which wakes it, and listed by GUID.</summary>
    public static BaseUnityPlugin LoadPlugin(Type pluginType)
    {
        // The type must carry BepInPlugin, because meta is used below without a check.
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
        // A GUID that is already listed returns the existing instance, so loading the same plug-in
        // twice adds no second component.
        if (Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo loaded))
        {
            return loaded.Instance;
        }
        // Unity's bool test is also false for a destroyed object, so a destroyed manager is
        // replaced with a new one.
        if (!manager)
        {
            manager = new GameObject("BepInEx_Manager");
            // Keeps the manager and its plug-ins through the scene load in LoadLevel.
            UnityEngine.Object.DontDestroyOnLoad(manager);
        }
        // The manager is active, so Unity runs the plug-in's Awake inside this call, before the
        // plug-in is entered in the table.
        var plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
        return plugin;
    }

    /// <summary>A fresh level: floor, level points and main camera, in a room of this machine alone or a multiplayer one.</summary>
    public static void LoadLevel(bool multiplayer)
    {
        SceneManager.LoadScene("Level");
        GameManager.multiplayer = multiplayer;
        PhotonNetwork.LocalPlayer = LocalClient;
        // With the same player as both local and master, this machine acts as the room's master.
        PhotonNetwork.MasterClient = LocalClient;
        SemiFunc.enemySpawnIdlePause = false;

        var floor = new GameObject("Floor");
        BoxCollider ground = floor.AddComponent<BoxCollider>();
        // A 120 × 1 × 120 box centred half a unit down has its top face at y = 0, so objects
        // placed at height 0 stand on it.
        ground.center = new Vector3(0f, -0.5f, 0f);
        ground.size = new Vector3(120f, 1f, 120f);

        // x and z each take -30, 0 and 30, giving nine level points on a 30-unit grid, with one at
        // the centre.
        for (int x = -30; x <= 30; x += 30)
        {
            for (int z = -30; z <= 30; z += 30)
            {
                Child(null, $"Level Point {x},{z}", new Vector3(x, 0f, z)).AddComponent<LevelPoint>();
            }
        }

        GameObject cam = Child(null, "Main Camera", Vector3.zero);
        // The MainCamera tag lets Camera.main find this camera, which AddPlayer needs for the
        // local player.
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraAim>();
    }

    public static PlayerAvatar AddPlayer(string name, int viewId, bool local, Vector3 position, int[] cosmetics, int[] colors)
    {
        GameObject go = Child(null, name, position);
        // While the object is inactive, Unity holds back every added component's Awake, so
        // PlayerAvatar's Awake sees isLocal and the other fields already set.
        go.SetActive(false);
        go.tag = "Player";
        go.layer = LayerMask.NameToLayer("Player");
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        // A 1.8-high box centred at 0.9 has its base at the avatar's feet.
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = viewId;
        // A remote avatar's owner takes the view id as its actor number, for example 2001.
        view.Owner = local ? LocalClient : new Player { ActorNumber = viewId };
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.voiceChat = go.AddComponent<PlayerVoiceChat>();
        avatar.voiceChat.mixerMicrophoneSound = PlayerVoiceMixer;

        GameObject tts = Child(go, "TTS Voice", Vector3.up * 1.5f);
        // Each avatar uses three view ids: the base one for the body, +1 for the visuals and +2
        // for the TTS voice. Base ids 1000 apart therefore never collide.
        tts.AddComponent<PhotonView>().ViewID = viewId + 2;
        tts.AddComponent<AudioSource>();
        TTSVoice voice = tts.AddComponent<TTSVoice>();
        voice.voices = new[] { "Voice A", "Voice B", "Voice C" };
        voice.playerAvatar = avatar;

        // The visuals carry a view and a name checker of their own, as the game's avatar does.
        GameObject visuals = Child(go, "Visuals", Vector3.zero);
        visuals.AddComponent<PhotonView>().ViewID = viewId + 1;
        visuals.AddComponent<PlayerNameChecker>();
        visuals.AddComponent<Animator>();
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerAvatar = avatar;
        GameObject head = Child(visuals, "Head", Vector3.up * 1.6f);
        GameObject torso = Child(visuals, "Body", Vector3.up * 0.9f);
        SkinnedMeshRenderer mesh = torso.AddComponent<SkinnedMeshRenderer>();
        if (local)
        {
            // First person: the local body only casts shadows.
            mesh.forceRenderingOff = true;
            mesh.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
        avatar.playerCosmetics = visuals.AddComponent<PlayerCosmetics>();
        avatar.playerCosmetics.playerAvatarVisuals = avatar.playerAvatarVisuals;
        // The parents are listed in this order, head first and then body.
        avatar.playerCosmetics.cosmeticParents.Add(head.transform);
        avatar.playerCosmetics.cosmeticParents.Add(torso.transform);
        avatar.playerCosmetics.cosmeticEquippedRaw.AddRange(cosmetics);
        avatar.playerCosmetics.colorsEquipped = colors;

        avatar.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = Child(go, "Vision", Vector3.up * 1.6f).transform;

        // The death head is a root object at the avatar's start position, not a child of the
        // avatar.
        avatar.playerDeathHead = Child(null, name + " Death Head", position).AddComponent<PlayerDeathHead>();
        avatar.playerDeathHead.playerAvatar = avatar;
        avatar.playerDeathHead.playerCosmetics = avatar.playerCosmetics;

        if (local)
        {
            PlayerController controller = go.AddComponent<PlayerController>();
            controller.rb = go.AddComponent<Rigidbody>();
            controller.playerAvatarScript = avatar;
            // Camera.main is the camera LoadLevel made, so a local player added before LoadLevel
            // would find none.
            Transform eyes = Camera.main.transform;
            // With worldPositionStays false, the next line's local offset places the eyes 1.6
            // above the avatar's origin.
            eyes.SetParent(go.transform, false);
            eyes.localPosition = Vector3.up * 1.6f;
        }
        // Activation wakes all the parts at once, with their references already linked.
        go.SetActive(true);
        return avatar;
    }

    /// <summary>The Mimic as its bundle gives it, under its enemy parent.</summary>
    public static EnemyMimic AddMimic(int viewId, Vector3 position)
    {
        GameObject parent = Child(null, "Enemy - Mimic", Vector3.zero);
        parent.AddComponent<EnemyParent>();
        GameObject go = Child(parent, "Mimic", position);
        // Enemy's Awake looks up its sibling parts and the EnemyParent above it, so the object
        // stays inactive until all of them are added.
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Enemy");
        go.AddComponent<PhotonView>().ViewID = viewId;
        go.AddComponent<UnityEngine.AI.NavMeshAgent>();
        go.AddComponent<EnemyNavMeshAgent>();
        go.AddComponent<EnemyRigidbody>();
        go.AddComponent<EnemyStateSpawn>();
        go.AddComponent<EnemyHealth>();
        go.AddComponent<EnemyStateInvestigate>();
        go.AddComponent<EnemyOnScreen>();
        Enemy enemy = go.AddComponent<Enemy>();
        EnemyMimic mimic = go.AddComponent<EnemyMimic>();
        mimic.enemy = enemy;

        GameObject visuals = Child(go, "Visuals", Vector3.zero);
        visuals.AddComponent<SkinnedMeshRenderer>();
        mimic.mimicVisualsRoot = visuals.transform;
        mimic.mimicAnimator = visuals.AddComponent<Animator>();
        // The Mimic's animator gets three parameters: Speed, Stunned and Jumpscare. Program reads
        // Speed while the Mimic stalks.
        mimic.mimicAnimator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = "Mimic",
            parameters = new[]
            {
                new AnimatorControllerParameter { name = "Speed", type = AnimatorControllerParameterType.Float },
                new AnimatorControllerParameter { name = "Stunned", type = AnimatorControllerParameterType.Bool },
                new AnimatorControllerParameter { name = "Jumpscare", type = AnimatorControllerParameterType.Trigger }
            }
        };
        // The hips sit 1 above the visuals. The spine is 0.5 above the hips and the head 0.6 above
        // the spine, so the head is at 2.1. The feet are 0.9 below the hips, at 0.1.
        GameObject hips = Child(visuals, "hips_jnt", Vector3.up);
        // Child returns the new object, so the nested call builds the chain hips → spine → head.
        Child(Child(hips, "spine_jnt", Vector3.up * 0.5f), "head_jnt", Vector3.up * 0.6f);
        Child(hips, "L_foot_jnt", new Vector3(-0.2f, -0.9f, 0f));
        Child(hips, "R_foot_jnt", new Vector3(0.2f, -0.9f, 0f));

        mimic.disguiseRigParent = Child(go, "Disguise", Vector3.zero).transform;
        GameObject kill = Child(go, "Kill Collider", Vector3.zero);
        kill.AddComponent<BoxCollider>();
        mimic.hurtCollider = kill.AddComponent<HurtCollider>();
        // The kill collider starts inactive; Program treats its activation as the moment of the
        // jumpscare.
        kill.SetActive(false);

        mimic.horizontalRotationSpring = new SpringQuaternion();
        mimic.soundJumpscareSting = new Sound { Sounds = new[] { Blank("Mimic Sting", 1.5f) } };
        mimic.footstepClips = new[] { Blank("Footstep A", 0.2f), Blank("Footstep B", 0.2f) };
        mimic.heavyFootstepClips = new[] { Blank("Heavy Footstep", 0.3f) };
        mimic.servoClips = new[] { Blank("Servo", 0.2f) };
        go.SetActive(true);
        return mimic;
    }

    /// <summary>Spawns the Mimic through the enemy's spawn event, once its Start has wired the listeners.</summary>
    public static void Spawn(EnemyMimic mimic)
    {
        // Without this frame the listeners are not yet attached, and the Invoke below would reach
        // nothing.
        Frame();
        // The state is set before the event fires, so the listeners already see Spawn.
        mimic.enemy.CurrentState = EnemyState.Spawn;
        mimic.enemy.StateSpawn.OnSpawn.Invoke();
    }

    public static void Frame() => EngineLoop.RunFrame(FrameSeconds);

    public static void Run(float seconds)
    {
        // Runs about seconds / 0.02 frames, so 3 s is about 150; float rounding can add one.
        for (float t = 0f; t < seconds; t += FrameSeconds)
        {
            Frame();
        }
    }

    /// <summary>Runs frames until the condition holds, for at most maxSeconds; says whether it held.</summary>
    public static bool RunUntil(Func<bool> done, float maxSeconds)
    {
        // The condition is checked before each frame, so one that already holds returns true
        // without running a frame.
        for (float t = 0f; t < maxSeconds; t += FrameSeconds)
        {
            if (done())
            {
                return true;
            }
            Frame();
        }
        // One last check after the final frame counts a change that happened in that frame.
        return done();
    }

    /// <summary>Pushes the samples through the voice stream a 20 ms frame at a time, one frame per engine frame.</summary>
    public static void Talk(Photon.Voice.LocalVoiceFramed<short> stream, short[] samples)
    {
        // Only whole frames are pushed: 1000 samples push one 960-sample frame and drop the last
        // 40.
        for (int start = 0; start + MicFrameSamples <= samples.Length; start += MicFrameSamples)
        {
            // A range on an array copies the slice into a new array of 960 samples.
            stream.PushDataAsync(samples[start..(start + MicFrameSamples)]);
            // One 960-sample push per 0.02 s frame keeps the voice at real-time speed.
            Frame();
        }
    }

    /// <summary>A built-in voice: a pitch-wobbling tone with a syllable-like swell.</summary>
    public static short[] SyntheticVoice(float seconds)
    {
        // 48 kHz mono, so 3 s gives 144000 samples.
        var samples = new short[(int)(48000 * seconds)];
        for (int i = 0; i < samples.Length; i++)
        {
            double t = i / 48000.0;
            // The pitch swings between 110 and 170 Hz.
            double pitch = 140 + 30 * Math.Sin(t * 5);
            // The factor 0.5 + 0.5·|sin 9t| keeps the loudness between half and full. With the
            // peak at 9000, every sample stays inside the short range.
            samples[i] = (short)(9000 * Math.Sin(2 * Math.PI * pitch * t) * (0.5 + 0.5 * Math.Abs(Math.Sin(t * 9))));
        }
        return samples;
    }

    /// <summary>
    /// A silent mono 48 kHz clip, not streamed; 0.2 s gives 9600 samples.
    /// </summary>
    public static AudioClip Blank(string name, float seconds) => AudioClip.Create(name, (int)(48000 * seconds), 1, 48000, false);

    public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        // A null parent leaves the object at the scene root, where the local position below is
        // also its world position.
        if (parent != null)
        {
            // worldPositionStays false makes the position set next relative to the parent.
            go.transform.SetParent(parent.transform, false);
        }
        go.transform.localPosition = localPosition;
        return go;
    }
}
