// Stand-in for the Unity engine's built-in components that the plug-in touches: audio, the
// Animator, renderers, the camera, box colliders with raycasts and overlap tests, Rigidbody, and
// the nav mesh (sampled onto the tops of the level's colliders).
using System;
using System.Collections.Generic;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples, Math.Min(source.Length, data.Length - offsetSamples));
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            Array.Copy(data, offsetSamples, target, 0, Math.Min(target.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool playOnAwake = true;

        // Every one-shot played, in order, with its volume scale.
        public readonly List<(AudioClip clip, float volumeScale)> oneShots = new List<(AudioClip, float)>();
        private float playStarted = float.NegativeInfinity;

        public bool isPlaying => clip != null && Time.time - playStarted < clip.length;

        public void Play() => playStarted = Time.time;

        public void Stop() => playStarted = float.NegativeInfinity;

        /// <summary>
        /// PlayOneShot only appends the clip and scale to oneShots and plays nothing, unlike Unity,
        /// which plays the clip through this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, volumeScale));
    }

    public sealed class AnimationClip : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    /// <summary>
    /// Keeps the parameters and the current state; Play and the cross fades switch the state at
    /// once, and the state's clip bears the state's name.
    /// </summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        public float speed = 1f;

        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private AnimationClip current;

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        // Triggers are bools that stay set until reset, as a trigger reads through GetBool.
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;

        /// <summary>Moves toward the value, covering deltaTime / (dampTime + deltaTime) of the gap.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float now = GetFloat(name);
            floats[name] = now + (value - now) * (deltaTime / (dampTime + deltaTime));
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => current = new AnimationClip { name = stateName };

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1) => Play(stateName, layer);

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            current == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = current } };

        /// <summary>Back to the controller's defaults: no parameters set, no state playing.</summary>
        public void Rebind()
        {
            bools.Clear();
            floats.Clear();
            current = null;
        }

        // No clips play here, so a manual update has nothing to advance.
        public void Update(float deltaTime)
        {
        }
    }

    public class Renderer : Component
    {
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool forceRenderingOff;
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored, so nothing moves the body by it, unlike Unity's physics.
        /// Setting position moves the transform at once, where Unity's transform follows at the
        /// next physics step.
        /// </summary>
        public Vector3 velocity;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    /// <summary>An axis-aligned box: its centre is an offset from the object's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// The box ignores the object's rotation and scale, which Unity applies to a BoxCollider.
        /// Min and Max come from position, center and size alone.
        /// </summary>
        internal Vector3 Min => transform.position + center - size / 2f;
        internal Vector3 Max => transform.position + center + size / 2f;

        internal Vector3 Closest(Vector3 p)
        {
            Vector3 min = Min;
            Vector3 max = Max;
            return new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers here are this list's indices, not the project's layer settings as in
        /// Unity. A name not listed gives -1 and adds no bit to a mask.
        /// </summary>
        private static readonly string[] Names = { "Default", "Player", "PhysGrabObject", "Enemy" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        internal static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0)
                {
                    yield return box;
                }
            }
        }

        /// <summary>True when the ray meets a box within maxDistance; a ray that starts on or in a box hits it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            // Only enabled box colliders are tested. Because near starts at 0, a ray that starts
            // inside a box counts as a hit, unlike Unity, which does not report a collider the ray
            // starts inside.
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                float near = 0f;
                float far = maxDistance;
                if (Slab(origin.x, d.x, box.Min.x, box.Max.x, ref near, ref far)
                    && Slab(origin.y, d.y, box.Min.y, box.Max.y, ref near, ref far)
                    && Slab(origin.z, d.z, box.Min.z, box.Max.z, ref near, ref far))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-8f)
            {
                return o >= min && o <= max;
            }
            float t1 = (min - o) / d;
            float t2 = (max - o) / d;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var hits = new List<Collider>();
            foreach (BoxCollider box in Boxes(layerMask))
            {
                if (Vector3.Distance(box.Closest(position), position) <= radius)
                {
                    hits.Add(box);
                }
            }
            return hits.ToArray();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    /// <summary>The walkable surface is the top of every box collider on the Default layer.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // The areaMask is ignored here, unlike Unity, and only the tops of Default-layer boxes
            // count as walkable.
            hit = default;
            float best = maxDistance;
            foreach (BoxCollider box in Physics.Boxes(LayerMask.GetMask("Default")))
            {
                Vector3 top = box.Closest(sourcePosition);
                top.y = box.Max.y;
                float d = Vector3.Distance(top, sourcePosition);
                if (d <= best)
                {
                    best = d;
                    hit = new NavMeshHit { position = top, hit = true };
                }
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// These velocities are only stored, and the agent never moves on its own, unlike Unity's
        /// NavMeshAgent.
        /// </summary>
        public Vector3 velocity;
        public Vector3 desiredVelocity;

        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 0.5f, NavMesh.AllAreas);
    }
}
