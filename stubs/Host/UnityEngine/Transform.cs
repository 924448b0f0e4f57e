// Stand-in for the Unity engine's Transform hierarchy and Object.Instantiate's cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Keeps a parent pointer and a child list for each transform and computes world position and
/// rotation from the parent chain. SetParent reruns activation when reparenting changes
/// activeInHierarchy. Cloning builds an inactive copy of a GameObject tree and copies its fields,
/// pointing references into the tree at their copies, then restores each activeSelf and wakes the
/// copy.
/// </summary>
public class Transform : Component, IEnumerable
{
    private Transform parentField;
    internal readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition = Vector3.zero;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => parentField;

    public Transform root => parentField == null ? this : parentField.root;

    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    private Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);

    public Vector3 position
    {
        get => parentField == null ? localPosition : parentField.position + parentField.rotation * Vector3.Scale(parentField.lossyScale, localPosition);
        set
        {
            if (parentField == null)
            {
                localPosition = value;
                return;
            }
            Vector3 local = Quaternion.Inverse(parentField.rotation) * (value - parentField.position);
            Vector3 scale = parentField.lossyScale;
            localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
    }

    public Quaternion rotation
    {
        get => parentField == null ? localRotation : parentField.rotation * localRotation;
        set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        bool wasActive = gameObject.activeInHierarchy;
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        Detach();
        parentField = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
        if (wasActive != gameObject.activeInHierarchy)
        {
            gameObject.Propagate(!wasActive);
        }
    }

    internal void Detach()
    {
        parentField?.children.Remove(this);
        parentField = null;
    }

    /// <summary>Finds a descendant by a slash path of child names, such as "A/B".</summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            foreach (Transform child in current.children)
            {
                if (child.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next == null)
            {
                return null;
            }
            current = next;
        }
        return current;
    }
}

/// <summary>
/// Object.Instantiate: the hierarchy is copied with its components; public fields are copied,
/// and references into the copied hierarchy point at their copies.
/// </summary>
internal static class Cloning
{
    internal static GameObject CloneTree(GameObject source, Transform parent)
    {
        var map = new Dictionary<Object, Object>();
        var pairs = new List<(Component from, Component to)>();
        GameObject root = Shell(source, map, pairs);
        root.name = source.name + "(Clone)";
        foreach ((Component from, Component to) in pairs)
        {
            CopyFields(from, to, map);
        }
        root.transform.SetParent(parent, false);
        Restore(source, root);
        if (root.activeInHierarchy)
        {
            root.Propagate(true);
        }
        return root;
    }

    // Copies are built inactive, so nothing wakes before every component and field is in place.
    private static GameObject Shell(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name, false) { tag = source.tag, layer = source.layer };
        map[source] = copy;
        map[source.transform] = copy.transform;
        pairs.Add((source.transform, copy.transform));
        foreach (Component c in source.components)
        {
            if (c is Transform)
            {
                continue;
            }
            var clone = (Component)Activator.CreateInstance(c.GetType(), true);
            clone.Attach(copy);
            copy.components.Add(clone);
            if (c is Behaviour b)
            {
                ((Behaviour)clone).enabledField = b.enabledField;
            }
            map[c] = clone;
            pairs.Add((c, clone));
        }
        foreach (Transform child in source.transform.children)
        {
            Shell(child.gameObject, map, pairs).transform.SetParent(copy.transform, false);
        }
        return copy;
    }

    private static void Restore(GameObject source, GameObject copy)
    {
        copy.SetActiveQuietly(source.activeSelf);
        for (int i = 0; i < source.transform.childCount; i++)
        {
            Restore(source.transform.GetChild(i).gameObject, copy.transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Only public, non-readonly fields are copied, and objects held in them other than arrays and
    /// generic lists stay shared. Unity instead also copies private fields marked SerializeField,
    /// skips types it cannot serialize, such as dictionaries, and gives serializable classes fresh
    /// copies.
    /// </summary>
    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (!f.IsInitOnly)
                {
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o:
                return map.TryGetValue(o, out Object copy) ? copy : o;
            case Array array when !array.GetType().GetElementType().IsPrimitive:
                var newArray = (Array)array.Clone();
                for (int i = 0; i < newArray.Length; i++)
                {
                    newArray.SetValue(Remap(newArray.GetValue(i), map), i);
                }
                return newArray;
            case Array array:
                return array.Clone();
            case IList list when list.GetType().IsGenericType:
                var newList = (IList)Activator.CreateInstance(list.GetType());
                foreach (object item in list)
                {
                    newList.Add(Remap(item, map));
                }
                return newList;
            default:
                return value;
        }
    }
}
