/*
 * Drives a simulated game world through the World helper to check the mod's rules for sounds,
 * pages, stalking, pressure, being driven off, sanity, flashes and a sanity RPC. Each test starts
 * from World.Boot or World.NewLevel, sets static settings or timers directly, and advances
 * simulated time with World.Run. It then checks positions, timers or lines in World.Log. Where a
 * step's log lines matter, World.Log is read and discarded just before that step.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SlenderMan.Tests;

/// <summary>Another mod's dancer, found by its type name.</summary>
public class DanceDriver : MonoBehaviour
{
    /// <summary>
    /// The dance test makes this a child of the spawned enemy and later sets ended to true; while
    /// ended stays false he must stay and not move.
    /// </summary>
    public bool active = true, ended;
}

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Sounds_AMissingOrBrokenFileIsLoggedAndLeavesTheClip()
    {
        World.Boot();
        // The folder gets a sounds directory holding only sm_sting.ogg, filled with plain text.
        // Other expected files, such as staticlight.ogg, are therefore missing, and sm_sting.ogg
        // cannot be decoded.
        string dir = Directory.CreateTempSubdirectory().FullName, folder = Plugin.Folder;
        Directory.CreateDirectory(Path.Combine(dir, "sounds"));
        File.WriteAllText(Path.Combine(dir, "sounds", "sm_sting.ogg"), "not ogg");
        // Keeping the current clip lets the last assertion check that the failed load left that
        // exact instance in place.
        AudioClip sting = SlenderAssets.Sting;
        Plugin.Folder = dir;
        _ = World.Log;
        SlenderAssets.LoadSounds(World.Loaded);
        World.Run(1f);
        // Plugin.Folder is put back before any assertion runs, so a failed check does not leave
        // later tests pointing at the temporary folder.
        Plugin.Folder = folder;
        string log = World.Log;
        Assert.Contains("sound missing: " + Path.Combine(dir, "sounds", "staticlight.ogg"), log);
        Assert.Contains("could not load sm_sting.ogg", log);
        Assert.Same(sting, SlenderAssets.Sting);
    }

    [Fact]
    public void Pages_LieOnTheFloorWithoutWalls_AndAreNotLaidWithoutHimOrTheSetting()
    {
        // Without walls, all 8 pages must still be laid and rest on the floor, with a height
        // between 0 and 0.1.
        World.NewLevel(walls: false);
        World.Spawn();
        Assert.Equal(8, World.Pages().Length);
        Assert.All(World.Pages(), p => Assert.InRange(p.transform.position.y, 0f, 0.1f));

        World.NewLevel();
        // Spawning a ThinMan straight through REPOLib, rather than through World.Spawn, must lay
        // no pages even after 2 s.
        REPOLib.Modules.Enemies.SpawnEnemy(Level.ThinMan, Vector3.zero, Quaternion.identity);
        World.Run(2f);
        Assert.Empty(World.Pages());

        World.NewLevel();
        Plugin.PagesEnabled.Value = false;
        World.Spawn();
        World.Run(2f);
        Assert.Empty(World.Pages());
    }

    [Fact]
    public void Pages_OutlineOnlyWhenSeen_AndTheLastGlowsAfter180sWithoutProgress()
    {
        PlayerAvatar player = World.NewLevel();
        World.Spawn(new Vector3(-50f, 0f, -50f));
        World.Run(0.1f);
        SlenderPage page = World.Pages()[0];
        Vector3 outward = -(page.transform.rotation * Vector3.forward);
        outward.y = 0f;
        // The player stands 3 m from the page along its flattened outward normal. Subtracting the
        // page's height puts the player's feet at floor level.
        player.transform.position = page.transform.position + outward.normalized * 3f - Vector3.up * page.transform.position.y;
        World.Face(player, page.transform.position);
        World.Run(0.3f);
        Assert.True(page.outline.enabled);
        // Facing along the outward direction turns the page out of view, so its outline must
        // switch off within 0.3 s.
        World.Face(player, player.transform.position + outward);
        World.Run(0.3f);
        Assert.False(page.outline.enabled);

        // Taking pages 0 to 6 leaves only the last one. The beacon must not be logged at
        // BeaconDelay minus 1 s, and must be logged by BeaconDelay plus 1 s.
        for (int i = 0; i < 7; i++) Pages.HostTake(i);
        World.Run(Plugin.BeaconDelay - 1f);
        Assert.DoesNotContain("THE LAST PAGE IS GLOWING", World.Log);
        World.Run(2f);
        Assert.Contains("THE LAST PAGE IS GLOWING", World.Log);
    }

    [Fact]
    public void PageUse_ByAPlayerNotHoldingIt_OrASecondTime_DoesNothing()
    {
        World.NewLevel(players: 2);
        World.Spawn();
        World.Run(0.1f);
        PlayerAvatar other = GameDirector.instance.PlayerList[1];
        SlenderPage page = World.Pages()[0];
        // Player 2 is not holding the page yet, so this use is only logged and no page is counted.
        World.Rpc(page, "UsePageRPC", other.photonView.Owner);
        Assert.Contains("ignored a use of page 1 from Player 2", World.Log);
        Assert.Equal(0, Pages.Taken);

        other.GetComponent<PhysGrabber>().Grab(page.GetComponent<PhysGrabObject>());
        World.Rpc(page, "UsePageRPC", other.photonView.Owner);
        // A second use after a successful one must not raise the count. Unity's bool conversion
        // then reports the used page as destroyed.
        World.Rpc(page, "UsePageRPC", other.photonView.Owner);
        Assert.Equal(1, Pages.Taken);
        Assert.False(page);
    }

    [Fact]
    public void Stalking_WatchedHeStaysAndRetriesEachSecond_UntilTheCoinFlipAfter22s()
    {
        EnemyThinMan tm = World.SpawnInView(new Vector3(5f, 0f, 9f));
        World.Run(0.5f);
        // Zeroing the roam timer forces a teleport attempt while he is watched. He must stay at
        // his spot, and the timer must restart near 1 s, between 0.8 and 1 after 0.1 s.
        tm.teleportRoamTimer = 0f;
        World.Run(0.1f);
        Assert.Equal(new Vector3(5f, 0f, 9f), tm.transform.position);
        Assert.InRange(tm.teleportRoamTimer, 0.8f, 1f);
        World.Run(Plugin.LongStare + 1f);
        Assert.Contains("watched for 22 s straight", World.Log);
    }

    [Fact]
    public void Stalking_NoSpotHiddenFromEveryPlayer_RetriesInASecond()
    {
        World.NewLevel(1, 1, players: 3);
        EnemyThinMan tm = World.Spawn(new Vector3(-5f, 0f, 5f));
        float yaw = 0f;
        // Three players at one point face 120, 240 and 360 degrees. Together their views cover
        // every direction, so no teleport target is hidden.
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            p.transform.position = new Vector3(5f, 0f, 5f);
            World.Face(p, p.transform.position + Quaternion.Euler(0f, yaw += 120f, 0f) * Vector3.forward);
        }
        tm.teleportRoamTimer = 0f;
        World.Run(World.Step);
        Assert.Contains("no spot hidden from every player", World.Log);
        Assert.Equal(new Vector3(-5f, 0f, 5f), tm.transform.position);
        // Precision 1 compares to one decimal place, so the retry timer only has to be close to 1
        // s after a single step.
        Assert.Equal(1f, tm.teleportRoamTimer, 1);
    }

    [Fact]
    public void Pressure_StretchesHisStayAndShortensHisTimeAway()
    {
        World.NewLevel();
        EnemyParent parent = World.Spawn(new Vector3(25f, 0f, 15f)).enemy.EnemyParent;
        // Four pages taken give pressure 4. Despawning and respawning then logs one left line and
        // one arrived line, each with its multiplier. Single fails if either line appears twice.
        for (int i = 0; i < 4; i++) Pages.HostTake(i);
        _ = World.Log;
        parent.Despawn();
        parent.Spawn();
        string log = World.Log;
        Assert.Contains("x0.60, pressure 4)", log.Split('\n').Single(l => l.Contains("left: away")));
        Assert.Contains("x1.57, pressure 4)", log.Split('\n').Single(l => l.Contains("arrived: stays")));

        // A page taken while he is away calls him back within 5 s.
        parent.Despawn();
        // Taking a page while he is away must cut his remaining time away to exactly 5 s.
        Pages.HostTake(4, PlayerAvatar.instance);
        Assert.Equal(5f, parent.DespawnedTimer);
    }

    [Fact]
    public void DrivenOff_ByDamageAndStun_HeldByADance_AndTheTestKitLeavesHisTimeAway()
    {
        World.NewLevel();
        EnemyThinMan tm = World.Spawn(new Vector3(25f, 0f, 15f));
        EnemyParent parent = tm.enemy.EnemyParent;
        EnemyHealth health = tm.GetComponent<EnemyHealth>();
        // A hit of 30 must leave health at 100 and despawn him.
        health.Hurt(30, Vector3.zero);
        Assert.Equal(100, health.health);
        Assert.False(parent.Spawned);

        float away = parent.DespawnedTimer;
        // A call from the ModTestKit assembly must leave the time away that the damage set
        // unchanged.
        NoSpawnDelay(parent);
        Assert.Equal(away, parent.DespawnedTimer);

        parent.Spawn();
        tm.enemy.stunTimer = 2f;
        World.Run(0.1f);
        Assert.False(parent.Spawned);

        parent.Spawn();
        var dancer = new GameObject("Dancer", typeof(DanceDriver));
        dancer.transform.SetParent(tm.transform, false);
        // The dancer child is added while he is spawned. Later, his stay is about to expire and a
        // teleport is due, yet for 1 s he must remain spawned and in place.
        World.Run(0.2f);
        Vector3 at = tm.transform.position;
        parent.SpawnedTimer = 0.1f;
        tm.teleportRoamTimer = 0f;
        World.Run(1f);
        Assert.True(parent.Spawned);
        Assert.Equal(at, tm.transform.position);
        dancer.GetComponent<DanceDriver>().ended = true;
        World.Run(0.3f);
        Assert.False(parent.Spawned);
        string log = World.Log;
        // Each way of driving him off must log its own reason, and the damage amount is part of
        // that line.
        foreach (string why in new[] { "damage (30)", "stun", "the dance ending" }) Assert.Contains($"driven off by {why}.", log);
    }

    // A call from an assembly named ModTestKit, as its NoSpawnDelay makes.
    private static void NoSpawnDelay(EnemyParent parent)
    {
        // The emitted Apply loads the parent, pushes 0f and the integer 0, and calls
        // DespawnedTimerSet. Invoking it through the dynamic type makes the caller's assembly
        // ModTestKit.
        ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ModTestKit"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("ModTestKit");
        TypeBuilder type = module.DefineType("NoSpawnDelay", TypeAttributes.Public);
        ILGenerator il = type.DefineMethod("Apply", MethodAttributes.Public | MethodAttributes.Static, null, new[] { typeof(EnemyParent) }).GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_R4, 0f);
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Callvirt, typeof(EnemyParent).GetMethod(nameof(EnemyParent.DespawnedTimerSet)));
        il.Emit(OpCodes.Ret);
        type.CreateType().GetMethod("Apply").Invoke(null, new object[] { parent });
    }

    [Fact]
    public void Sanity_FreeSecondsThenHalvedEvery10m_AndRecoveredOutOfSight()
    {
        // Each call builds a fresh level and faces the player toward the spot where he spawns. It
        // checks that sanity is untouched just before ExposureFree runs out, then returns the loss
        // over the next 3 s.
        float Loss(Vector3 at)
        {
            PlayerAvatar player = World.NewLevel();
            World.Face(player, at);
            World.Spawn(at);
            World.Run(Plugin.ExposureFree - 0.1f);
            Assert.Equal(100f, StaticOverlay.Sanity);
            World.Run(3f);
            return 100f - StaticOverlay.Sanity;
        }
        Vector3 near = new(5f, 0f, 15f), far = new(5f, 0f, 19f);
        Vector3 eye = new(5f, 1.5f, 5f);
        // The eye at (5, 1.5, 5) is about 10.11 m from near and 14.08 m from far, a gap of 3.97 m.
        // With a SanityHalfDistance of 10 the expected ratio is 0.5^0.397, about 0.76.
        float expected = Mathf.Pow(0.5f, (Vector3.Distance(eye, far) - Vector3.Distance(eye, near)) / Plugin.SanityHalfDistance);
        Assert.Equal(expected, Loss(far) / Loss(near), 2);

        // This faces the player left by the last Loss call away from him, so sanity must hold
        // until SanityRecoverDelay has passed and then rise.
        World.Face(PlayerAvatar.instance, new Vector3(5f, 0f, 0f));
        float low = StaticOverlay.Sanity;
        World.Run(Plugin.SanityRecoverDelay - 0.2f);
        Assert.Equal(low, StaticOverlay.Sanity);
        World.Run(2f);
        Assert.True(StaticOverlay.Sanity > low);
    }

    [Fact]
    public void Flashes_SpikeSanityAtMostEvery3s_AndTeleportFlashesEvery10s()
    {
        World.NewLevel();
        // Running one full cooldown first lets the first teleport flash show at once.
        World.Run(Plugin.TeleportFlashCooldown);
        StaticOverlay.Flash("one", false);
        Assert.Equal(100f - Plugin.SanitySpike, StaticOverlay.Sanity);
        World.Run(1f);
        // This flash comes only 1 s after the first, so it is ignored. The third flash,
        // SpikeMinGap later, takes sanity down by a second spike.
        StaticOverlay.Flash("two", false);
        Assert.Equal(100f - Plugin.SanitySpike, StaticOverlay.Sanity);
        World.Run(Plugin.SpikeMinGap);
        StaticOverlay.Flash("three", false);
        Assert.Equal(100f - 2 * Plugin.SanitySpike, StaticOverlay.Sanity);

        _ = World.Log;
        StaticOverlay.Flash("teleport A", true);
        World.Run(Plugin.TeleportFlashCooldown - 1f);
        // Teleport flash B falls 1 s inside the cooldown and must not be logged; flash C, 1 s past
        // it, must be.
        StaticOverlay.Flash("teleport B", true);
        World.Run(2f);
        StaticOverlay.Flash("teleport C", true);
        string log = World.Log;
        Assert.Contains("teleport A", log);
        Assert.DoesNotContain("teleport B", log);
        Assert.Contains("teleport C", log);
    }

    [Fact]
    public void SanityRelay_TheMasterTakesOnlyTheSendersAvatar()
    {
        World.NewLevel(players: 3);
        // Setting InRoom makes the relay treat the game as networked.
        PhotonNetwork.InRoom = true;
        World.Spawn(new Vector3(25f, 0f, 15f));
        var players = GameDirector.instance.PlayerList;
        // The RPC is sent as player 3's owner, so only that avatar may be disabled.
        World.Rpc(LevelGenerator.Instance.GetComponent<SlenderNet>(), "SanityKillRPC", players[2].photonView.Owner);
        Assert.True(players[2].isDisabled);
        Assert.False(players[0].isDisabled || players[1].isDisabled);
    }
}
