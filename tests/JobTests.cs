using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Extensions;
using UnityEngine;
using Xunit;

namespace SlenderMan.Tests;

/// <summary>One test a job of shared/JOBS.md, each from the plug-in's start on the stand-in level.</summary>
public class JobTests
{
    [Fact]
    public void Job01_LoadsConfigSoundsAndPatches()
    {
        World.Boot();
        Assert.Contains("SlenderMan 1.0.2 loaded.", World.BootLog);
        string cfg = File.ReadAllText("BepInEx/config/galletia.slenderman.cfg");
        foreach (string key in new[] { "[Spawning]", "DifficultyTier = ", "Rarity = ", "[Pages]", "Pages = ", "RewardPercent = ", "MinReward = ", "PageMusic = " })
            Assert.Contains(key, cfg);
        Assert.Contains("## Collecting all 8 pages pays this percent", cfg);
        Assert.Equal(40f, Plugin.Rarity.Value);
        Assert.Equal(3, Plugin.Difficulty.Value);
        Assert.All(SlenderAssets.Music.Append(SlenderAssets.StaticLight).Append(SlenderAssets.StaticMedium)
            .Append(SlenderAssets.StaticHeavy).Append(SlenderAssets.Sting), clip => Assert.True(clip));

        // This scan covers only static non-public methods of Patches that carry a HarmonyPatch
        // attribute. Each one's target method must list the plug-in's Guid among its Harmony patch
        // owners. Methods without the attribute are skipped.
        foreach (MethodInfo patch in typeof(Patches).GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
            if (patch.GetCustomAttribute<HarmonyPatch>() is { info: var info })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(info.declaringType, info.methodName)).Owners);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(LevelGenerator), "Awake")).Owners);
    }

    [Fact]
    public void Job02_BuildsHimOnTheThinManAndRegistersHimOnce()
    {
        World.NewLevel();
        EnemySetup setup = SlenderBuilder.Setup;
        Assert.Contains(setup, EnemyDirector.instance.enemiesDifficulty3);
        Assert.Equal(40f, setup.rarity);
        Assert.True(setup.TryGetEnemyParent(out EnemyParent prefab));
        EnemyThinMan prefabTm = prefab.GetComponentInChildren<EnemyThinMan>(true);
        Assert.Same(prefabTm, prefabTm.GetComponent<SlenderTag>().tm);
        Assert.Same(SlenderAssets.Mesh, prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh);

        // A second level must reuse the same EnemySetup object, still listed in the tier-3
        // enemies. That level's log must hold no new registration line.
        World.NewLevel();
        Assert.Contains(setup, EnemyDirector.instance.enemiesDifficulty3);
        Assert.Same(setup, SlenderBuilder.Setup);
        Assert.DoesNotContain("Registered Slender Man", World.Log);

        EnemyThinMan tm = World.Spawn();
        Assert.True(SlenderTag.Is(tm));
        // Taking one page must shorten the roam timer. Random is reseeded with 3 before
        // SetRoamTimer and again before the expected Range call, so both draw the same value v.
        // The timer must then equal v times Stalker.RoamMultiplier, to 3 decimal places.
        Pages.HostTake(0);
        UnityEngine.Random.InitState(3);
        tm.SetRoamTimer();
        UnityEngine.Random.InitState(3);
        Assert.Equal(UnityEngine.Random.Range(20f, 40f) * Stalker.RoamMultiplier, tm.teleportRoamTimer, 3);
        Assert.True(Stalker.RoamMultiplier < 1f);
    }

    [Fact]
    public void Job03_BuildsThePagePrefab()
    {
        World.NewLevel();
        GameObject page = SlenderPage.Prefab.Prefab;
        Assert.Equal("Slender Page", page.name);
        // Inactive children are searched as well, so the page must carry exactly one collider, a
        // 0.3 by 0.45 by 0.02 box.
        var box = Assert.IsType<BoxCollider>(Assert.Single(page.GetComponentsInChildren<Collider>(true)));
        Assert.Equal(new Vector3(0.3f, 0.45f, 0.02f), box.size);
        Assert.True(page.transform.Find("Page Front") && page.transform.Find("Page Back"));
        Assert.False(page.transform.Find("Page Outline").GetComponent<Renderer>().enabled);
        Assert.Equal(0.2f, page.GetComponent<NotValuableObject>().physAttributePreset.mass);
        Assert.True(page.GetComponent<PhysGrabObjectImpactDetector>().isIndestructible);
        Assert.Null(page.GetComponent<ValuableObject>());
        Assert.Null(page.GetComponentInChildren<ValuableMuseumCar>(true));
    }

    [Fact]
    public void Job04_LaysOutEightPagesOnWallsAwayFromTheStart()
    {
        World.NewLevel();
        World.Spawn();
        World.Run(0.2f);
        SlenderPage[] pages = World.Pages();
        // The pages must come back in index order, with the indices 0 to 7.
        Assert.Equal(Enumerable.Range(0, 8), pages.Select(p => p.index));
        foreach (SlenderPage p in pages)
        {
            Vector3 at = p.transform.position;
            Assert.InRange(at.y, 1.5f, 1.75f);
            // A page counts as inside the start room only when both its x and its z are below
            // Level.Room.
            Assert.False(at.x < Level.Room && at.z < Level.Room, "in the start room");
            Assert.True(p.pinned);
            // Each page's nearest neighbour must be more than 2 m away.
            Assert.True(pages.Where(q => q != p).Min(q => Vector3.Distance(at, q.transform.position)) > 2f, "clumped");
        }
        Assert.Contains("[Focus text] COLLECT ALL 8 PAGES", World.Log);
    }

    [Fact]
    public void Job05_PagesStayPinnedUntilGrabbedAndComeBackWhenLost()
    {
        World.NewLevel();
        World.Spawn();
        World.Run(0.1f);
        SlenderPage page = World.Pages()[0];
        Vector3 pin = page.transform.position;
        // A page nudged 1 m up while still pinned must be back at its exact pin position after 0.5
        // s.
        page.transform.position += Vector3.up;
        World.Run(0.5f);
        Assert.Equal(pin, page.transform.position);

        PhysGrabber.instance.Grab(page.GetComponent<PhysGrabObject>());
        World.Run(0.1f);
        Assert.False(page.pinned);
        Assert.Equal("Page <color=#FFFFFF>[<u><b>E</b></u>]</color>", ItemInfoUI.instance.text);

        PhysGrabber.instance.Release();
        // A y of -20 is below the level. Within 1.5 s the page must be pinned again at wall
        // height, and the log must record the fall.
        page.transform.position = new Vector3(15f, -20f, 5f);
        World.Run(1.5f);
        Assert.True(page.pinned);
        Assert.InRange(page.transform.position.y, 1.5f, 1.75f);
        Assert.Contains("fell below the level", World.Log);
    }

    [Fact]
    public void Job06_CollectingAPageCountsSpeedsAndCallsHimOver()
    {
        PlayerAvatar player = World.NewLevel();
        EnemyThinMan tm = World.Spawn();
        World.Run(0.1f);
        SlenderPage page = World.Pages()[0];
        PhysGrabber.instance.Grab(page.GetComponent<PhysGrabObject>());
        // Pressing Interact while holding the page collects it. Assert.False(page) relies on
        // Unity's bool conversion turning false once the object is destroyed.
        SemiFunc.Press(InputKey.Interact);
        World.Run(0.1f);

        string log = World.Log;
        Assert.False(page);
        Assert.Equal(1, Pages.Taken);
        Assert.Equal("PAGES 1/8", MissionUI.instance.Text.text);
        // After one page, the tentacle speed must be MeterSlow times 1.04, to 4 decimal places.
        Assert.Equal(Plugin.MeterSlow * 1.04f, tm.anim.tentacleSpeed, 4);
        Assert.Contains("page collected, near Player: teleported", log);
        Assert.InRange(Vector3.Distance(tm.transform.position, player.transform.position), 6f, 16f);
        Assert.True(StaticOverlay.Alpha > 0f, "no jolt");
        AudioSource music = Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "Slender Page Music");
        Assert.True(music.isPlaying);
        Assert.Same(SlenderAssets.Music[0], music.clip);
    }

    [Fact]
    public void Job07_TheEighthPagePaysAndSendsHimAway()
    {
        PlayerAvatar player = World.NewLevel();
        EnemyThinMan tm = World.Spawn();
        World.Run(0.1f);
        int before = SemiFunc.StatGetRunCurrency();
        for (int i = 0; i < 8; i++) Pages.HostTake(i, player);
        // The haul goal is divided by 1000 to give thousands, and the result is shown with a K.
        // For example, a haulGoalMax of 50000 at 30 percent gives 50000 * 30 / 100 / 1000 = 15,
        // rounded up, or MinReward if that is larger.
        int reward = Mathf.Max(Mathf.CeilToInt(RoundDirector.instance.haulGoalMax * Plugin.RewardPercent.Value / 100f / 1000f), Plugin.MinReward.Value);
        Assert.Equal(before + reward, SemiFunc.StatGetRunCurrency());
        Assert.Equal($"8/8 PAGES  +{reward}K", SemiFunc.LastFocusText);
        Assert.Equal(EnemyThinMan.State.Dragging, tm.currentState);

        World.Run(1.5f);
        Assert.True(ShopCostUI.instance.shown);
        Assert.False(tm.enemy.EnemyParent.Spawned);
        // The 300-second despawn is compared with 0 decimal places, so small drift from the 1.5 s
        // run still passes.
        Assert.Equal(300f, tm.enemy.EnemyParent.DespawnedTimer, 0);
        Assert.Equal(0, Stalker.Pressure);
        // Taking a page again after all eight are collected must pay nothing more.
        Pages.HostTake(7, player);
        Assert.Equal(before + reward, SemiFunc.StatGetRunCurrency());
    }

    [Fact]
    public void Job08_ClientsFollowTheHostsCount()
    {
        World.NewLevel(players: 2, client: true);
        var net = LevelGenerator.Instance.GetComponent<SlenderNet>();
        Player master = PhotonNetwork.MasterClient;
        int before = SemiFunc.StatGetRunCurrency();

        // The TakenRPC arguments here are page 2, count 1, reward 0 and the master as taker, sent
        // by the master client.
        World.Rpc(net, "TakenRPC", master, 2, 1, 0, master.ActorNumber);
        World.Run(World.Step);
        Assert.Equal(1, Pages.Taken);
        Assert.Equal("PAGES 1/8", MissionUI.instance.Text.text);
        Assert.Equal(0f, StaticOverlay.Alpha);

        // The same call sent by a player who is not the master, actor 50, must be ignored, so the
        // count stays at 1.
        World.Rpc(net, "TakenRPC", new Player { ActorNumber = 50 }, 3, 2, 0, 50);
        Assert.Equal(1, Pages.Taken);

        // The eighth page names the local player as taker, with a reward of 15. The currency must
        // rise by exactly that amount, and the overlay must go to full.
        World.Rpc(net, "TakenRPC", master, 7, 8, 15, PhotonNetwork.LocalPlayer.ActorNumber);
        World.Run(World.Step);
        Assert.Equal(8, Pages.Taken);
        Assert.Equal(before + 15, SemiFunc.StatGetRunCurrency());
        Assert.Equal(1f, StaticOverlay.Alpha);
    }

    [Fact]
    public void Job09_HeRoamsOnlyWhereNoPlayerSees()
    {
        // The level is built without walls and the player has godMode on, so only his teleports
        // are under test.
        PlayerAvatar player = World.NewLevel(walls: false);
        player.playerHealth.godMode = true;
        EnemyThinMan tm = World.Spawn(new Vector3(2f, 0f, 18f));
        // Once he has been seen, the player rests: nothing appears in their sight.
        World.Face(player, tm.transform.position);
        World.Run(0.2f);
        World.Face(player, new Vector3(30f, 0f, 5f));
        // The roam timer is forced to zero before every 0.1 s step, so he teleports once per step.
        // He must never land on the player's screen, and the regex must count exactly 20 teleports
        // of either kind.
        for (int i = 0; i < 20; i++)
        {
            tm.teleportRoamTimer = 0f;
            World.Run(0.1f);
            Assert.False(tm.enemy.OnScreen.GetOnScreen(player));
        }
        Assert.Equal(20, Regex.Matches(World.Log, @"\] (roam|near Player): teleported").Count);
    }

    [Fact]
    public void Job10_TwoPlayersStaringDriveHimOff()
    {
        World.NewLevel(players: 2);
        EnemyThinMan tm = World.Spawn(new Vector3(5f, 0f, 9f));
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList) World.Face(p, tm.transform.position);
        // Both players facing him for 0.3 s must despawn him.
        World.Run(0.3f);
        Assert.Contains("2 players staring: driven off", World.Log);
        Assert.False(tm.enemy.EnemyParent.Spawned);
    }

    [Fact]
    public void Job11_TheGrabIsCappedAndTakesTheTarget()
    {
        EnemyThinMan tm = World.SpawnInView(new Vector3(5f, 0f, 12f));
        PlayerAvatar player = PlayerAvatar.instance;
        World.Run(0.2f);
        Assert.Equal(1f, StaticOverlay.Alpha);
        // Each of the five animation sound slots must hold only the StaticHeavy clip.
        Assert.All(new[] { tm.anim.notice, tm.anim.screamLocal, tm.anim.screamGlobal, tm.anim.zoom, tm.anim.attack },
            s => Assert.Same(SlenderAssets.StaticHeavy, Assert.Single(s.Sounds)));

        // After 14 s of staring, tentacleLerp must stop at 0.9 and he must stay OnScreen instead
        // of moving on.
        World.Run(14f);
        Assert.Equal(0.9f, tm.tentacleLerp, 4);
        Assert.Equal(EnemyThinMan.State.OnScreen, tm.currentState);

        // godMode is still on at this point, so the Damage state must drop the target and leave
        // health at 100.
        tm.UpdateState(EnemyThinMan.State.Damage);
        World.Run(World.Step);
        Assert.Null(tm.playerTarget);
        Assert.Equal(100, player.playerHealth.health);

        // With godMode off and the target set again, the same state must disable the player.
        player.playerHealth.godMode = false;
        tm.playerTarget = player;
        tm.UpdateState(EnemyThinMan.State.Damage);
        World.Run(World.Step);
        Assert.True(player.isDisabled);
        Assert.Contains("taking Player.", World.Log);
    }

    [Fact]
    public void Job12_WatchingHimDrainsSanityUntilHeTakesYou()
    {
        World.SpawnInView(new Vector3(5f, 0f, 8f), godMode: false);
        // Sanity holds for ExposureFree seconds. Half a second later it must have dropped, and 8 s
        // more must empty it.
        World.Run(Plugin.ExposureFree + 0.5f);
        Assert.True(StaticOverlay.Sanity < 100f);
        Assert.True(StaticOverlay.Alpha > 0f);
        World.Run(8f);
        Assert.True(PlayerAvatar.instance.isDisabled);
        Assert.Contains("Player's sanity ran out: taking them.", World.Log);
    }

    [Fact]
    public void Job13_SeeingHimSwellsTheDroneAndStingsOnce()
    {
        PlayerAvatar player = World.NewLevel();
        player.playerHealth.godMode = true;
        // Waiting StingCooldown first makes the sting available. He is then seen, lost and seen
        // again, yet the sting must be logged only once.
        World.Run(Plugin.StingCooldown);
        EnemyThinMan tm = World.Spawn(new Vector3(5f, 0f, 12f));
        World.Face(player, tm.transform.position);
        World.Run(0.5f);
        World.Face(player, new Vector3(5f, 0f, 0f));
        World.Run(1f);
        World.Face(player, tm.transform.position);
        World.Run(0.5f);

        string log = World.Log;
        Assert.Contains("drone swells: layer 1, saw him", log);
        Assert.Single(Regex.Matches(log, "sting: saw him"));
        AudioSource music = Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "Slender Page Music");
        Assert.True(music.isPlaying);
        Assert.Same(SlenderAssets.Music[0], music.clip);
        Assert.Same(SlenderAssets.Sting, Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "Slender Sting").lastOneShot);

        player = World.NewLevel();
        // On a fresh level with PageMusic off, seeing him must log no drone swell.
        Plugin.PageMusic.Value = false;
        World.Face(player, World.Spawn(new Vector3(5f, 0f, 12f)).transform.position);
        World.Run(0.5f);
        Assert.False(music.isPlaying);
        Assert.DoesNotContain("drone swells", World.Log);
    }
}
