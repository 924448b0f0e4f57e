/*
 * Drives EnemyMimic through its states in a simulated host world. Each test loads a level, places
 * the local player, other players and one or two mimics, then advances time with HostWorld.Run,
 * Frame or RunUntil. It checks currentState, private fields read through Level.Field, and log
 * lines through Level.Logged and Level.Count. Claimed looks into the private static ClaimedHeads
 * set, which all mimics share and which therefore carries across tests. The MoreHead test puts its
 * plug-in entry back and clears the decoration list before filling it.
 */
using BepInEx.Bootstrap;
using MimicHost;
using MoreHead;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using State = EnemyMimic.State;

namespace MimicMonster.Tests;

public class EnemyTests
{
    /// <summary>
    /// Reads ClaimedHeads by reflection; if that field is renamed, GetField returns null and the
    /// test fails with a NullReferenceException rather than an assertion.
    /// </summary>
    private static bool Claimed(PlayerDeathHead head) =>
        ((System.Collections.Generic.HashSet<PlayerDeathHead>)typeof(EnemyMimic)
            .GetField("ClaimedHeads", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .GetValue(null)).Contains(head);

    [Fact]
    public void J6_MasterGoesIdleThenHuntsAVisiblePlayer_AClientChangesNoState()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(new Vector3(10f, 0f, 0f));
        Level.Other(new Vector3(-40f, 0f, 0f));
        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        // Key 1001 is marked as on screen; with local 10 units away and the other player 40 units
        // away, the mimic must be hunting local after 1.5 s.
        mimic.enemy.OnScreen.OnScreenPlayer[1001] = true;

        HostWorld.Run(1.5f);
        Assert.Equal(State.Hunt, mimic.currentState);
        Assert.Same(local, Level.Field<PlayerAvatar>(mimic, "huntTarget"));
        Assert.True(Level.Logged("[EnemyMimic][State] Spawn -> Idle"));

        // Actor number 2 makes this process a client; neither the stun seen on the next frame nor
        // the state RPC may then change anything, so the state stays Hunt.
        PhotonNetwork.LocalPlayer = new Player { ActorNumber = 2 };
        mimic.enemy.stunned = true;
        HostWorld.Frame();
        mimic.GetComponent<PhotonView>().RPC("UpdateStateRPC", RpcTarget.All, State.Idle);
        Assert.Equal(State.Hunt, mimic.currentState);
    }

    [Fact]
    public void SpawnGuard_NaturalSoloSpawnDespawns_DebugSpawnStays_SpawnResetsTheDisguise()
    {
        Level.Load(false);
        Level.Local(new Vector3(30f, 0f, 0f));
        EnemyMimic natural = Level.Mimic(Vector3.zero);
        // A natural spawn with a single player 30 units away is turned back at once: the object is
        // inactive and the enemy is in Despawn.
        Assert.False(natural.gameObject.activeSelf);
        Assert.Equal(EnemyState.Despawn, natural.enemy.CurrentState);

        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(30f, 0f, 0f));
        EnemyMimic forced = Level.Mimic(Vector3.zero, debugForceSpawn: true);
        forced.DebugForceImpersonate(local);
        // The disguise set up before Spawn must be gone after it: no rig under disguiseRigParent,
        // the mimic's own visuals shown again, and Idle after 1.1 s.
        HostWorld.Spawn(forced);
        HostWorld.Run(1.1f);
        Assert.Equal(0, forced.disguiseRigParent.childCount);
        Assert.True(forced.mimicVisualsRoot.gameObject.activeSelf);
        Assert.Equal(State.Idle, forced.currentState);
    }

    [Fact]
    public void Targeting_StalksTheMostIsolatedPlayer_PouncesOnlyWithinTheIsolatedOrGroupedRange()
    {
        Level.Load(false);
        // Local stands 6 units from the mimic with a neighbour 3 units off, while lone stands 16
        // units from the mimic and 22 from local; with local counted as grouped, the mimic stalks
        // lone instead of hunting.
        PlayerAvatar local = Level.Local(new Vector3(6f, 0f, 0f));
        PlayerAvatar near = Level.Other(new Vector3(6f, 0f, 3f));
        PlayerAvatar lone = Level.Other(new Vector3(-16f, 0f, 0f), 2002);
        EnemyMimic mimic = Level.Mimic(Vector3.zero);

        HostWorld.Run(1.1f);
        Assert.Equal(State.Stalk, mimic.currentState);
        Assert.Same(lone, Level.Field<PlayerAvatar>(mimic, "stalkTargetPlayer"));

        // Moving the neighbour away leaves local isolated at 6 units, inside the isolated pounce
        // range, so the next frame hunts local.
        near.transform.position = new Vector3(40f, 0f, 40f);
        HostWorld.Frame();
        Assert.Equal(State.Hunt, mimic.currentState);
        Assert.Same(local, Level.Field<PlayerAvatar>(mimic, "huntTarget"));
    }

    [Fact]
    public void RoamAndLeave_RoamToALevelPoint_LeaveWalksAwayFromClosePlayers_HurtInLeaveIdles()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(40f, 0f, 40f));
        PlayerAvatar other = Level.Other(new Vector3(-40f, 0f, -40f));
        EnemyMimic mimic = Level.Mimic(Vector3.zero);

        // Both players are about 57 units away (40 on each axis), so the mimic falls into Roam
        // within 10 s; one more frame sets the agent's destination, which must lie within 3 units
        // of some LevelPoint.
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Roam, 10f));
        HostWorld.Frame();
        Vector3 goal = Level.Field<Vector3>(mimic.enemy.NavMeshAgent, "destination");
        Assert.Contains(Object.FindObjectsOfType<LevelPoint>(), p => Vector3.Distance(p.transform.position, goal) <= 3f);

        // forceLeave makes Roam switch to Leave, yet 0.1 s later the mimic is already Idle again,
        // while both players are still far away.
        mimic.enemy.forceLeave = true;
        HostWorld.Run(0.1f);
        Assert.True(Level.Logged("Roam -> Leave"));
        Assert.Equal(State.Idle, mimic.currentState);

        // With local 10 units from the mimic, a Leave whose stateTimer has started is expected
        // within 2 s; leavePosition must then be 22 to 53 units from the nearer player.
        local.transform.position = mimic.transform.position + new Vector3(10f, 0f, 0f);
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Leave && Level.Field<float>(mimic, "stateTimer") > 0f, 2f));
        mimic.enemy.forceLeave = false;
        Vector3 away = Level.Field<Vector3>(mimic, "leavePosition");
        Assert.InRange(Mathf.Min(Vector3.Distance(away, local.transform.position), Vector3.Distance(away, other.transform.position)), 22f, 53f);
        // Being hurt during Leave drops the mimic to Idle at once, without a frame.
        mimic.enemy.Health.onHurt.Invoke();
        Assert.Equal(State.Idle, mimic.currentState);
    }

    [Fact]
    public void Events_StunReturnsToIdle_DespawnStateAndDeathDropTheClaim_HuntWithoutTargetLeaves()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(40f, 0f, 40f));
        PlayerAvatar other = Level.Other(new Vector3(-40f, 0f, -40f));
        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        HostWorld.Run(1.1f);

        // Stun lasts only while stunned is true; on the frame after it is cleared, the mimic is
        // Idle.
        mimic.enemy.stunned = true;
        HostWorld.Frame();
        Assert.Equal(State.Stun, mimic.currentState);
        mimic.enemy.stunned = false;
        HostWorld.Frame();
        Assert.Equal(State.Idle, mimic.currentState);

        // Killing other 8 units off puts its head near the mimic; one frame later the head is
        // claimed, and Despawn must release the claim.
        Level.Kill(other, new Vector3(8f, 0.2f, 0f));
        HostWorld.Frame();
        Assert.True(Claimed(other.playerDeathHead));
        mimic.enemy.CurrentState = EnemyState.Despawn;
        HostWorld.Run(0.1f);
        Assert.Equal(State.Despawn, mimic.currentState);
        Assert.False(Claimed(other.playerDeathHead));

        Level.Load(false);
        local = Level.Local(new Vector3(40f, 0f, 40f));
        other = Level.Other(new Vector3(-40f, 0f, -40f));
        mimic = Level.Mimic(Vector3.zero);
        HostWorld.Run(1.1f);
        Level.Kill(other, new Vector3(8f, 0.2f, 0f));
        HostWorld.Frame();
        // Death releases the claim at once and deactivates the mimic's object.
        mimic.enemy.Health.onDeath.Invoke();
        Assert.False(Claimed(other.playerDeathHead));
        Assert.False(mimic.gameObject.activeSelf);

        Level.Load(false);
        local = Level.Local(new Vector3(40f, 0f, 40f));
        mimic = Level.Mimic(Vector3.zero, debugForceSpawn: true);
        // A forced impersonation of a player who is then disabled leaves no hunt target, so Hunt
        // turns into Leave within 2.2 s.
        mimic.DebugForceImpersonate(local);
        local.isDisabled = true;
        HostWorld.Run(2.2f);
        Assert.True(Level.Logged("Hunt -> Leave"));
    }

    [Fact]
    public void Investigate_StalksThePlayerAtThePoint_ButNotWithinASecondAndAHalfOfAStun()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(35f, 0f, 0f));
        Level.Other(new Vector3(-35f, 0f, 0f));
        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        HostWorld.Run(1.1f);
        mimic.enemy.stunned = true;
        HostWorld.Frame();
        mimic.enemy.stunned = false;
        HostWorld.Frame();
        // The investigate point is 1 unit above local, who stands 35 units away.
        mimic.enemy.StateInvestigate.onInvestigateTriggeredPosition = local.transform.position + Vector3.up;

        // Right after the stun, an investigation is ignored; 1.6 s later, just past the 1.5 s
        // guard, the same trigger starts a stalk on local.
        mimic.enemy.StateInvestigate.onInvestigateTriggered.Invoke();
        Assert.Equal(State.Idle, mimic.currentState);
        HostWorld.Run(1.6f);
        mimic.enemy.StateInvestigate.onInvestigateTriggered.Invoke();
        Assert.Equal(State.Stalk, mimic.currentState);
        Assert.Same(local, Level.Field<PlayerAvatar>(mimic, "stalkTargetPlayer"));
    }

    [Fact]
    public void Stalk_GivesUpToRoamAfterTwentySecondsOutOfRange()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(15f, 0f, 0f));
        Level.Other(new Vector3(-50f, 0f, -50f));
        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Stalk, 2f));

        // Local is pinned 30 units from the mimic on every frame, so Roam must follow 19 to 21 s
        // later; the 25 s cap leaves room past the expected 20 s.
        float lost = Time.time;
        Assert.True(HostWorld.RunUntil(() =>
        {
            local.transform.position = mimic.transform.position + new Vector3(30f, 0f, 0f);
            return mimic.currentState == State.Roam;
        }, 25f));
        Assert.InRange(Time.time - lost, 19f, 21f);
    }

    [Fact]
    public void J7_MimicWalksToTheHeadAndBuildsTheDeadPlayersDisguise()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(new Vector3(40f, 0f, 40f));
        PlayerAvatar other = Level.Other(new Vector3(-40f, 0f, -40f));
        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        HostWorld.Run(1.1f);

        // Other dies 6 units away; within 5 s the mimic must enter Impersonate within 1.5 units of
        // the head, and one more frame builds the rig.
        Level.Kill(other, new Vector3(6f, 0.2f, 0f));
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Impersonate, 5f));
        Assert.True(Vector3.Distance(mimic.transform.position, other.playerDeathHead.transform.position) <= 1.5f);
        HostWorld.Frame();
        Transform rig = mimic.disguiseRigParent.GetChild(0);
        PlayerCosmetics cosmetics = rig.GetComponent<PlayerCosmetics>();
        // The rig carries the dead player's equipped cosmetics and colours, with each cosmetic
        // object two levels below the rig.
        Assert.Equal(new[] { 3, 6, 7 }, cosmetics.cosmeticEquippedRaw);
        Assert.Equal(new[] { 8, 9 }, cosmetics.colorsEquipped);
        Assert.All(cosmetics.cosmeticEquipped, c => Assert.Same(rig, c.transform.parent.parent));
        // The copy holds no PhotonView, and view 1002 still resolves to local's visuals, so
        // cloning did not take over that view.
        Assert.Empty(rig.GetComponentsInChildren<PhotonView>(true));
        Assert.Same(local.playerAvatarVisuals.GetComponent<PhotonView>(), PhotonView.Find(1002));
        Assert.Empty(rig.GetComponentsInChildren<PlayerNameChecker>(true));
        PlayerAvatarVisuals visuals = rig.GetComponent<PlayerAvatarVisuals>();
        // Player-only behaviour is switched off in the copy, every renderer casts shadows and is
        // drawn, and the mimic's own visuals are hidden.
        Assert.Equal((false, null), (visuals.enabled, visuals.playerAvatar));
        Assert.All(rig.GetComponentsInChildren<Renderer>(true), r => Assert.Equal((ShadowCastingMode.On, false), (r.shadowCastingMode, r.forceRenderingOff)));
        Assert.NotNull(rig.GetComponent<MimicDisguiseAnimDriver>());
        Assert.False(mimic.mimicVisualsRoot.gameObject.activeSelf);

        // Within 0.4 s the rig's local y has risen above 0.01, and Hunt must follow within another
        // 2 s.
        HostWorld.Run(0.4f);
        Assert.True(rig.localPosition.y > 0.01f);
        Assert.True(HostWorld.RunUntil(() => mimic.currentState == State.Hunt, 2f));
    }

    [Fact]
    public void Corpses_AClaimedHeadIsLeftToItsMimic_ALostHeadIsBlacklistedForTwelveSeconds_AStunnedMimicsNextClaimFreesTheOld()
    {
        Level.Load(false);
        Level.Local(new Vector3(40f, 0f, 40f));
        PlayerAvatar other = Level.Other(new Vector3(-40f, 0f, -40f));
        PlayerAvatar third = Level.Other(new Vector3(40f, 0f, -40f), 2002);
        EnemyMimic first = Level.Mimic(Vector3.zero);
        // A second mimic 10 units away sees the same head but must not seek it while the first one
        // holds the claim.
        EnemyMimic second = HostWorld.AddMimic(3002, new Vector3(0f, 0f, 10f));
        HostWorld.Spawn(second);
        HostWorld.Run(1.1f);

        Level.Kill(other, new Vector3(8f, 0.2f, 0f));
        HostWorld.Run(0.1f);
        Assert.Equal(State.SeekCorpse, first.currentState);
        Assert.NotEqual(State.SeekCorpse, second.currentState);
        second.enemy.Health.onDeath.Invoke();

        // A spectated head makes the first mimic drop to Idle. The head is then held 3 units from
        // it on every frame, and SeekCorpse may come back only after the 12 s blacklist, checked
        // as 11.9 to 12.2 s.
        other.playerDeathHead.overrideSpectated = true;
        HostWorld.Frame();
        Assert.Equal(State.Idle, first.currentState);
        other.playerDeathHead.overrideSpectated = false;
        float lost = Time.time;
        Assert.True(HostWorld.RunUntil(() =>
        {
            other.playerDeathHead.transform.position = first.transform.position + new Vector3(3f, 0.2f, 0f);
            return first.currentState == State.SeekCorpse;
        }, 15f));
        Assert.InRange(Time.time - lost, 11.9f, 12.2f);

        // After a stun, a new claim on third's head 3 units away must come within 1 s and must
        // free the old head.
        first.enemy.stunned = true;
        HostWorld.Frame();
        first.enemy.stunned = false;
        HostWorld.Frame();
        Level.Kill(third, first.transform.position + new Vector3(-3f, 0.2f, 0f));
        Assert.True(HostWorld.RunUntil(() => first.currentState == State.SeekCorpse, 1f));
        Assert.False(Claimed(other.playerDeathHead));
    }

    [Fact]
    public void Disguise_IsReusedByALaterImpersonation_ATemplateWithoutCosmeticParentsAppliesNothing()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(10f, 0f, 0f));
        PlayerAvatar other = Level.Other(new Vector3(-10f, 0f, 0f));
        EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);

        // Impersonating local after other reuses the single rig, which now shows the later
        // player's cosmetics.
        mimic.DebugForceImpersonate(other);
        Transform rig = mimic.disguiseRigParent.GetChild(0);
        mimic.DebugForceImpersonate(local);
        Assert.Equal(1, mimic.disguiseRigParent.childCount);
        Assert.Same(rig, mimic.disguiseRigParent.GetChild(0));
        Assert.Equal(new[] { 1, 4 }, rig.GetComponent<PlayerCosmetics>().cosmeticEquippedRaw);

        // A template with a PlayerCosmetics but no cosmeticParents gives the logged message and an
        // empty cosmeticEquipped.
        EnemyMimic bare = HostWorld.AddMimic(3002, new Vector3(5f, 0f, 0f));
        bare.disguiseRigTemplate = new GameObject("Bare Rig");
        bare.disguiseRigTemplate.AddComponent<PlayerCosmetics>();
        bare.DebugForceImpersonate(other);
        Assert.True(Level.Logged("PlayerCosmetics.cosmeticParents is empty"));
        Assert.Empty(bare.disguiseRigParent.GetChild(0).GetComponent<PlayerCosmetics>().cosmeticEquipped);
    }

    [Fact]
    public void J8_WithMoreHeadLoadedTheDisguiseShowsTheMimickedPlayersDecorations_WithoutItNothingIsTried()
    {
        // In each pass, other's head decorations show Horns and hide Halo, while local's head,
        // whose HeadDecorations the rig ends up with, shows only Halo.
        foreach (bool moreHead in new[] { true, false })
        {
            Level.Load(false);
            HostWorld.LoadPlugin(typeof(MoreHeadPlugin));
            PlayerAvatar local = Level.Local(new Vector3(10f, 0f, 0f));
            PlayerAvatar other = Level.Other(new Vector3(-10f, 0f, 0f));
            GameObject worn = HostWorld.Child(other.playerAvatarVisuals.transform.Find("Head").gameObject, "HeadDecorations", Vector3.zero);
            HostWorld.Child(worn, "Horns", Vector3.zero);
            HostWorld.Child(worn, "Halo", Vector3.zero).SetActive(false);
            GameObject template = HostWorld.Child(local.playerAvatarVisuals.transform.Find("Head").gameObject, "HeadDecorations", Vector3.zero);
            HostWorld.Child(template, "Halo", Vector3.zero);
            HeadDecorationManager.Decorations.Clear();
            HeadDecorationManager.Decorations.Add(new DecorationInfo { Name = "horns", Prefab = new GameObject("Horns Prefab") });
            BepInEx.PluginInfo info = Chainloader.PluginInfos["Mhz.REPOMoreHead"];
            if (!moreHead)
            {
                // Without MoreHead, the entry is removed only for the impersonation and put back
                // right after it, so the next pass and later tests still find it; Halo then keeps
                // the template's state and no Horns copy appears.
                Chainloader.PluginInfos.Remove("Mhz.REPOMoreHead");
            }
            EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);

            mimic.DebugForceImpersonate(other);
            Chainloader.PluginInfos["Mhz.REPOMoreHead"] = info;
            Transform decorations = mimic.disguiseRigParent.GetChild(0).Find("Head/HeadDecorations");
            Assert.Equal(!moreHead, decorations.Find("Halo").gameObject.activeSelf);
            // With MoreHead, the rig mirrors other: Halo is hidden and a Horns object is added for
            // the registered horns decoration.
            Assert.Equal(moreHead, decorations.Find("Horns") != null);
        }
    }

    [Fact]
    public void DebugForceImpersonate_DisguisesAsThePlayer_NullOrCosmeticlessPlayerOnlyLogsAnError()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(10f, 0f, 0f));
        PlayerAvatar other = Level.Other(new Vector3(-10f, 0f, 0f));
        EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);

        // A null player and a player without cosmetics each log one error, two in all, and leave
        // the mimic in Spawn with no rig.
        mimic.DebugForceImpersonate(null);
        PlayerCosmetics kept = other.playerCosmetics;
        other.playerCosmetics = null;
        mimic.DebugForceImpersonate(other);
        Assert.Equal(2, Level.Count(LogType.Error));
        Assert.Equal((State.Spawn, 0), (mimic.currentState, mimic.disguiseRigParent.childCount));

        other.playerCosmetics = kept;
        // With its cosmetics restored, the player is impersonated, the timer starts at
        // impersonateDuration, and the log reports three applied cosmetics.
        mimic.DebugForceImpersonate(other);
        Assert.Equal(State.Impersonate, mimic.currentState);
        Assert.Equal(mimic.impersonateDuration, mimic.stateTimer);
        Assert.False(mimic.mimicVisualsRoot.gameObject.activeSelf);
        Assert.True(Level.Logged("cosmeticsActuallyApplied=3"));
    }
}
