// Stand-in for the game's player classes: the avatar and its parts (voice chat, TTS voice,
// cosmetics, visuals, vision target, death head), the local controller, tumble and camera aim.
// What the game decides (who is local, who talks, who is dead) is a field its host sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;
    public PlayerCosmetics playerCosmetics;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public bool isLocal;
    public bool isDisabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (isLocal)
        {
            instance = this;
        }
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public bool isTalking;
    public AudioMixerGroup mixerMicrophoneSound;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;
    public bool triggered;
    public bool overrideSpectated;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerNameChecker : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public Rigidbody rb;
    public PlayerAvatar playerAvatarScript;

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

/// <summary>
/// Each cosmetic id becomes an object under one of the cosmetic parents (id modulo their count);
/// the colours are kept as given.
/// </summary>
public class PlayerCosmetics : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    public List<Transform> cosmeticParents = new List<Transform>();
    public List<int> cosmeticEquippedRaw = new List<int>();
    public int[] colorsEquipped = new int[0];
    public List<GameObject> cosmeticEquipped = new List<GameObject>();
    public bool firstSetup = true;

    private void Start()
    {
        if (firstSetup)
        {
            firstSetup = false;
            SetupCosmetics(false, false, cosmeticEquippedRaw);
            SetupColors(false, colorsEquipped);
        }
    }

    public void SetupCosmetics(bool animate, bool forced, List<int> cosmeticIds)
    {
        var ids = new List<int>(cosmeticIds);
        foreach (GameObject old in cosmeticEquipped)
        {
            Destroy(old);
        }
        cosmeticEquipped.Clear();
        foreach (int id in ids)
        {
            var item = new GameObject("Cosmetic " + id);
            item.transform.SetParent(cosmeticParents[id % cosmeticParents.Count], false);
            cosmeticEquipped.Add(item);
        }
        cosmeticEquippedRaw = ids;
    }

    public void SetupColors(bool animate, int[] colors)
    {
        colorsEquipped = (int[])colors.Clone();
    }
}

/// <summary>
/// Speaks a chat line on its own AudioSource. Speech can't be synthesised here, so the line
/// plays as a blank clip named after it, of a length that grows with the text.
/// </summary>
public class TTSVoice : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public string[] voices = new string[0];
    public int voiceIndex;

    public void setVoice(int index)
    {
        voiceIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TTSSpeakNow(string text, bool crouch)
    {
        AudioSource source = GetComponent<AudioSource>();
        source.clip = AudioClip.Create(text, 48000 / 15 * (text.Length + 1), 1, 48000, false);
        source.Play();
    }

    // The voice goes quiet once its player is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (playerAvatar.isDisabled)
        {
            GetComponent<AudioSource>().Stop();
        }
    }
}

/// <summary>
/// Turns the camera toward an aim target for the given time. A request of lower priority than a
/// running one is ignored, and a repeated request moves the target without cutting the time short.
/// </summary>
public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    public Vector3 aimTarget;
    public float aimTimer;
    public int aimPriority;
    // Another system's aim override, which OverrideAimStop ends.
    public bool overrideAim;

    private void Awake()
    {
        Instance = this;
    }

    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        if (aimTimer > 0f && priority < aimPriority)
        {
            return;
        }
        aimTarget = position;
        aimTimer = Mathf.Max(aimTimer, time);
        aimPriority = priority;
    }

    public void OverrideAimStop()
    {
        overrideAim = false;
    }

    private void Update()
    {
        if (aimTimer <= 0f)
        {
            return;
        }
        aimTimer -= Time.deltaTime;
        transform.rotation = Quaternion.LookRotation(aimTarget - transform.position);
    }
}
