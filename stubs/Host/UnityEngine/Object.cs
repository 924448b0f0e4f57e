// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and coroutines. The real engine cannot run here; this keeps the members the
// plug-in and its host example call, with the engine's rules for null, activation and cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Keeps Unity's object model in memory: every GameObject sits in one static scene list, components
/// get Awake, OnEnable, OnDisable and OnDestroy through reflection as activation changes, and
/// EngineLoop.RunFrame drives Start, Update, coroutines and end-of-frame destruction.
/// </summary>
public class Object
{
    internal bool destroyed;
    private string objectName;

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => Alive(o);

    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => base.GetHashCode();

    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original is not GameObject source)
        {
            // Only GameObjects can be cloned in this stub; Unity also clones a component by
            // copying its GameObject and returning the copy's matching component, and it clones
            // other objects too.
            throw new NotSupportedException("Instantiate clones GameObjects only.");
        }
        return (T)(Object)Cloning.CloneTree(source, parent);
    }

    // As in the engine, the object stays live until the end of the frame.
    public static void Destroy(Object obj)
    {
        if (obj)
        {
            EngineLoop.DestroyAtFrameEnd(obj);
        }
    }

    public static void DestroyImmediate(Object obj)
    {
        if (!obj)
        {
            return;
        }
        if (obj is GameObject go)
        {
            go.DestroyTree();
        }
        else if (obj is Component c)
        {
            // Destroying a Transform does nothing here, not even a log message; Unity refuses it
            // with an error.
            if (c is not Transform)
            {
                c.gameObject.RemoveComponent(c);
            }
        }
        else
        {
            obj.destroyed = true;
        }
    }

    /// <summary>
    /// Only components are collected, so asking for GameObject gives an empty array in this stub,
    /// while Unity returns the active GameObjects.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in GameObject.All.ToArray())
        {
            if (!go.activeInHierarchy)
            {
                continue;
            }
            foreach (Component c in go.components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
        }
        return found.ToArray();
    }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go)
        {
            go.transform.root.gameObject.keepOnLoad = true;
        }
    }
}

public sealed class GameObject : Object
{
    // Every live GameObject, roots and children, in creation order: the whole scene.
    internal static readonly List<GameObject> All = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool keepOnLoad;
    private bool activeSelfField = true;

    public string tag = "Untagged";
    public int layer;

    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        transform.Attach(this);
        components.Add(transform);
        All.Add(this);
    }

    // The scene builder makes objects inactive first, so all their components exist before any wakes.
    internal GameObject(string name, bool active) : this(name)
    {
        activeSelfField = active;
    }

    public bool activeSelf => activeSelfField;

    public bool activeInHierarchy => activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelfField == value)
        {
            return;
        }
        bool was = activeInHierarchy;
        activeSelfField = value;
        if (was != activeInHierarchy)
        {
            Propagate(activeInHierarchy);
        }
    }

    internal void SetActiveQuietly(bool value) => activeSelfField = value;

    // Awake/OnEnable or OnDisable down the subtree whose activeInHierarchy just changed.
    internal void Propagate(bool nowActive)
    {
        foreach (Component c in components.ToArray())
        {
            if (!c)
            {
                continue;
            }
            if (nowActive)
            {
                c.Activate();
            }
            else
            {
                c.Deactivate();
            }
        }
        foreach (Transform child in transform.children.ToArray())
        {
            if (child && child.gameObject.activeSelf)
            {
                child.gameObject.Propagate(nowActive);
            }
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.Attach(this);
        components.Add(c);
        if (activeInHierarchy)
        {
            c.Activate();
        }
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
        {
            if (c is T t)
            {
                return t;
            }
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy)
        {
            return;
        }
        foreach (Component c in go.components)
        {
            if (c is T t)
            {
                found.Add(t);
            }
        }
        foreach (Transform child in go.transform.children)
        {
            Collect(child.gameObject, includeInactive, found);
        }
    }

    internal void RemoveComponent(Component c)
    {
        c.Deactivate();
        c.Destroyed();
        components.Remove(c);
    }

    internal void DestroyTree()
    {
        if (activeInHierarchy)
        {
            Propagate(false);
        }
        DestroyQuietly();
        transform.Detach();
    }

    private void DestroyQuietly()
    {
        foreach (Transform child in transform.children.ToArray())
        {
            child.gameObject.DestroyQuietly();
        }
        foreach (Component c in components.ToArray())
        {
            c.Destroyed();
        }
        destroyed = true;
        All.Remove(this);
    }
}

public class Component : Object
{
    private GameObject owner;
    internal bool awoken;

    internal void Attach(GameObject go) => owner = go;

    public GameObject gameObject => owner;

    public Transform transform => owner.transform;

    public override string name
    {
        get => owner.name;
        set => owner.name = value;
    }

    public string tag => owner.tag;

    public bool CompareTag(string tag) => owner.tag == tag;

    public T GetComponent<T>() => owner.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
        }
        return default;
    }

    internal virtual void Activate()
    {
        awoken = true;
    }

    internal virtual void Deactivate()
    {
    }

    internal virtual void Destroyed()
    {
        destroyed = true;
    }
}

public class Behaviour : Component
{
    internal bool enabledField = true;

    public bool enabled
    {
        get => enabledField;
        set
        {
            if (enabledField == value)
            {
                return;
            }
            enabledField = value;
            if (awoken && gameObject.activeInHierarchy)
            {
                OnEnabledChanged(value);
            }
        }
    }

    internal virtual void OnEnabledChanged(bool value)
    {
    }
}

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
    internal bool started;

    // Runs a message such as Awake or Update, private or not, the way the engine does; an
    // exception is logged and the frame goes on.
    internal void Send(string message)
    {
        MethodInfo method = Find(GetType(), message);
        if (method == null)
        {
            return;
        }
        try
        {
            method.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
        }
    }

    private static MethodInfo Find(Type type, string message)
    {
        if (Messages.TryGetValue((type, message), out MethodInfo cached))
        {
            return cached;
        }
        MethodInfo found = null;
        for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        }
        Messages[(type, message)] = found;
        return found;
    }

    internal override void Activate()
    {
        if (!awoken)
        {
            awoken = true;
            Send("Awake");
        }
        if (enabled && !destroyed && gameObject.activeInHierarchy)
        {
            Send("OnEnable");
        }
    }

    internal override void Deactivate()
    {
        // Deactivating the object stops its coroutines, as in the engine.
        EngineLoop.StopCoroutines(this);
        if (awoken && enabled)
        {
            Send("OnDisable");
        }
    }

    internal override void Destroyed()
    {
        EngineLoop.StopCoroutines(this);
        if (awoken && !destroyed)
        {
            Send("OnDestroy");
        }
        base.Destroyed();
    }

    internal override void OnEnabledChanged(bool value) => Send(value ? "OnEnable" : "OnDisable");

    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

    public void StopCoroutine(Coroutine routine)
    {
        if (routine != null)
        {
            routine.done = true;
        }
    }
}

public sealed class Coroutine
{
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal float resumeAt;
    internal int resumeFrame;
    internal bool done;
}

public sealed class WaitForSecondsRealtime
{
    public float waitTime;

    public WaitForSecondsRealtime(float time)
    {
        waitTime = time;
    }
}

/// <summary>
/// The engine's frame loop. The host calls RunFrame once per frame with the frame's length:
/// Start before a component's first Update, Update on enabled components of active objects,
/// then the coroutines that are due; last, the objects given to Destroy during the frame go.
/// </summary>
public static class EngineLoop
{
    private static readonly List<Coroutine> Running = new List<Coroutine>();
    private static readonly List<Object> Doomed = new List<Object>();

    /// <summary>
    /// Unlike the engine, there is no FixedUpdate, LateUpdate or physics step: a rigidbody only
    /// moves by velocity times deltaTime, with no gravity or collisions, and realtimeSinceStartup
    /// advances by the frame length instead of following the wall clock.
    /// </summary>
    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.realtimeSinceStartup += deltaTime;
        Time.frameCount++;

        var behaviours = new List<MonoBehaviour>();
        foreach (Component c in Object.FindObjectsOfType<Component>())
        {
            if (c is Rigidbody rb)
            {
                rb.position += rb.velocity * deltaTime;
            }
            else if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
            }
        }
        foreach (MonoBehaviour mb in behaviours)
        {
            if (!mb.started && Live(mb))
            {
                mb.started = true;
                mb.Send("Start");
            }
        }
        foreach (MonoBehaviour mb in behaviours)
        {
            if (Live(mb))
            {
                mb.Send("Update");
            }
        }
        foreach (Coroutine co in Running.ToArray())
        {
            if (!co.done && Time.frameCount >= co.resumeFrame && Time.realtimeSinceStartup >= co.resumeAt)
            {
                Step(co);
            }
        }
        Running.RemoveAll(co => co.done);
        while (Doomed.Count > 0)
        {
            Object doomed = Doomed[0];
            Doomed.RemoveAt(0);
            Object.DestroyImmediate(doomed);
        }
    }

    internal static void DestroyAtFrameEnd(Object obj)
    {
        if (!Doomed.Contains(obj))
        {
            Doomed.Add(obj);
        }
    }

    private static bool Live(MonoBehaviour mb) => mb && mb.enabled && mb.gameObject.activeInHierarchy;

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var co = new Coroutine { owner = owner, routine = routine };
        Running.Add(co);
        // As in the engine, the routine runs up to its first yield straight away.
        Step(co);
        return co;
    }

    internal static void StopCoroutines(MonoBehaviour owner)
    {
        foreach (Coroutine co in Running)
        {
            if (co.owner == (object)owner)
            {
                co.done = true;
            }
        }
    }

    private static void Step(Coroutine co)
    {
        try
        {
            if (!co.routine.MoveNext())
            {
                co.done = true;
                return;
            }
        }
        catch (Exception e)
        {
            co.done = true;
            Debug.LogException(e);
            return;
        }
        // null waits one frame; a realtime wait resumes on the first later frame at or after its end.
        co.resumeFrame = Time.frameCount + 1;
        // Any yield other than WaitForSecondsRealtime, including a yielded IEnumerator or
        // Coroutine, resumes after one frame here, whereas Unity waits for the nested routine to
        // finish.
        co.resumeAt = co.routine.Current is WaitForSecondsRealtime wait
            ? Time.realtimeSinceStartup + wait.waitTime
            : 0f;
    }
}
