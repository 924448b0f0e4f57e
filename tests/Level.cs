/*
 * Shared fixture that builds each test's level with the host example's builders and records every
 * log line the engine reports. The static constructor hooks the log once per process, and Load
 * empties the record after the level is built. Random is seeded there too, so each test starts
 * from the same sequence. The helpers add players and a spawned Mimic, fake a death, and read
 * private fields by reflection.
 */
using System.Collections.Generic;
using MimicHost;
using MimicMonster;
using UnityEngine;
using Xunit;

// The engine stand-in is one scene per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimicMonster.Tests;

/// <summary>A fresh level on the host example's builders, with the plug-in loaded once as the host does.</summary>
internal static class Level
{
    /// <summary>
    /// Grows across a test until the next Load clears it.
    /// </summary>
    public static readonly List<(string text, LogType type)> Logs = new List<(string, LogType)>();

    static Level()
    {
        // Subscribing in the static constructor adds the handler only once however many tests run.
        Application.logMessageReceived += (text, _, type) => Logs.Add((text, type));
    }

    public static void Load(bool multiplayer)
    {
        HostWorld.LoadPlugin(typeof(MimicMonsterPlugin));
        HostWorld.LoadLevel(multiplayer);
        // Seeding after the level loads gives every test the same random sequence from that point
        // on.
        UnityEngine.Random.InitState(1);
        // Clearing last drops lines written while the plug-in and level loaded.
        Logs.Clear();
    }

    public static PlayerAvatar Local(Vector3 position) => HostWorld.AddPlayer("Local", 1001, true, position, new[] { 1, 4 }, new[] { 2, 5 });

    public static PlayerAvatar Other(Vector3 position, int viewId = 2001) => HostWorld.AddPlayer("Other " + viewId, viewId, false, position, new[] { 3, 6, 7 }, new[] { 8, 9 });

    /// <summary>
    /// debugForceSpawn is set before Spawn so it is in effect when spawning runs.
    /// </summary>
    public static EnemyMimic Mimic(Vector3 position, bool debugForceSpawn = false)
    {
        EnemyMimic mimic = HostWorld.AddMimic(3001, position);
        mimic.debugForceSpawn = debugForceSpawn;
        HostWorld.Spawn(mimic);
        return mimic;
    }

    public static MimicVoiceCapture Capture(PlayerAvatar player) => player.GetComponent<MimicVoiceCapture>();

    /// <summary>
    /// Fakes a death by disabling the player and triggering its death head at the given spot.
    /// </summary>
    public static void Kill(PlayerAvatar player, Vector3 headPosition)
    {
        player.isDisabled = true;
        player.playerDeathHead.transform.position = headPosition;
        player.playerDeathHead.triggered = true;
    }

    /// <summary>
    /// Reads a private instance field by name. A wrong name makes GetField return null, and the
    /// call then throws.
    /// </summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target);

    /// <summary>
    /// Substring match against any line logged since the last Load.
    /// </summary>
    public static bool Logged(string part) => Logs.Exists(l => l.text.Contains(part));

    public static int Count(LogType type) => Logs.FindAll(l => l.type == type).Count;
}
