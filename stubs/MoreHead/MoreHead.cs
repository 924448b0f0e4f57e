// Stand-in for the optional MoreHead plug-in, which puts extra decorations on players' heads:
// the plug-in itself, its table of decorations and the lookup of a rig's decoration nodes.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MoreHead;

[BepInPlugin("Mhz.REPOMoreHead", "MoreHead", "1.0.0")]
public class MoreHeadPlugin : BaseUnityPlugin
{
}

public class DecorationInfo
{
    public string Name { get; set; }
    public GameObject Prefab { get; set; }
}

public static class HeadDecorationManager
{
    // Every decoration the host has loaded, with the prefab a copy is made from.
    public static List<DecorationInfo> Decorations { get; } = new List<DecorationInfo>();
}

public static class DecorationUtils
{
    /// <summary>Every node under the visuals that holds a "HeadDecorations" container, keyed by the node's name.</summary>
    public static Dictionary<string, Transform> GetDecorationParentNodes(Transform visuals)
    {
        var nodes = new Dictionary<string, Transform>();
        foreach (Transform node in visuals.GetComponentsInChildren<Transform>(true))
        {
            if (node.Find("HeadDecorations") != null)
            {
                nodes[node.name] = node;
            }
        }
        return nodes;
    }
}
