/*
 * Hooks the vanilla Thin Man enemy and its parent so that instances marked with SlenderTag behave
 * as Slender Man, while every other Thin Man keeps vanilla behaviour. Host-side patches scale his
 * stay, time away and roam timers by Stalker's multipliers. They also replace his ordinary roaming
 * teleports with Stalker's choice of spot, and send him away when enough players stare at him or
 * when he is hurt. The tag's dancing flag, checked together with Dance.IsDancing, blocks despawns,
 * stay-timer expiry and the Stand and OnScreen logic. DriveOff sets drivenOff, and the despawn
 * postfix reads and clears it. TeleportTo is the shared step that checks a point and starts the
 * teleport.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SlenderMan;

/// <summary>Harmony patches. Most of them gate on <see cref="SlenderTag"/>.</summary>
[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Keeps the ModTestKit notice to a single debug line for as long as the process runs.
    /// </summary>
    private static bool testKitLogged;

    // -------------------------------------------------------------------- build + host spawn

    [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.Awake))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void BuildBeforeDirector(EnemyDirector __instance)
    {
        // Each build has its own try, so a failure building him still lets the pages build, and
        // neither failure stops the director's own Awake. First priority runs this ahead of other
        // prefixes on the same method.
        try { SlenderBuilder.BuildAndRegister(__instance); }
        catch (Exception e) { Plugin.Log.LogError("Failed to build Slender Man: " + e); }
        try { SlenderPage.BuildAndRegister(); }
        catch (Exception e) { Plugin.Log.LogError("Failed to build the Slender pages: " + e); }
    }

    // --------------------------------------------------------- page hunt + "back once you take them all"

    private const float RetrySeconds = 1f;

    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.OnSpawn))]
    [HarmonyPostfix]
    private static void OnSpawn(EnemyThinMan __instance)
    {
        // Other Thin Men and non-host machines stop here, so page spawning and the return check
        // happen only on the master client or in singleplayer.
        if (!SlenderTag.Is(__instance) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Pages.HostEnsureSpawned();

        // AwaitingReturn is cleared on his first spawn after all pages are taken, so this branch
        // fires once per return.
        if (Pages.AllTaken && Stalker.AwaitingReturn)
        {
            Stalker.AwaitingReturn = false;
            Plugin.Log.LogDebug("[Slender] back after all pages, pressure locked at 0.");
        }
    }

    // ------------------------------------------------------------------------- stays and leaves

    // After vanilla's despawn, stretch his time away by the current pressure. Once all pages are taken,
    // his time away is set once instead.
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    [HarmonyPostfix]
    private static void ParentDespawn(EnemyParent __instance, bool __runOriginal)
    {
        // __runOriginal is false when a prefix such as ParentDespawnWhileDancing skipped the
        // vanilla despawn, so there is no fresh away time to stretch.
        if (!__runOriginal) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SlenderTag.Is(__instance.GetComponentInChildren<EnemyThinMan>(true))) return;

        var tag = __instance.GetComponentInChildren<SlenderTag>(true);
        // The flag is read only for the log. It is reset here so the next leave starts unflagged,
        // while DriveOff relies on it to ignore further drive-offs during this one.
        bool drivenOff = tag && tag.drivenOff;
        if (tag) tag.drivenOff = false;

        // The all-pages away time goes through Stalker instead of the pressure stretch. Once
        // AllPagesAwayDone is set, despawns fall back to the stretch below.
        if (Pages.AllTaken && !Stalker.AllPagesAwayDone) { Stalker.SetAllPagesAway(__instance); return; }

        float vanilla = __instance.DespawnedTimer;
        // Example: a vanilla 60 s with a multiplier of 1.5 becomes 90 s. The 1 s floor keeps a
        // zero or tiny product from making him due back immediately.
        __instance.DespawnedTimer = Mathf.Max(1f, vanilla * Stalker.AwayMultiplier);
        Plugin.Log.LogDebug($"[Slender] left{(drivenOff ? " (driven off)" : "")}: away {__instance.DespawnedTimer:0} s (vanilla {vanilla:0} s x{Stalker.AwayMultiplier:0.00}, pressure {Stalker.Pressure}).");
    }

    // ModTestKit's NoSpawnDelay would cut his time away: calls coming from it are ignored.
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.DespawnedTimerSet))]
    [HarmonyPrefix]
    private static bool DespawnedTimerSet(EnemyParent __instance)
    {
        // Only the despawned Slender Man is guarded. While he is spawned, or for any other enemy,
        // the vanilla setter runs.
        if (__instance.Spawned || !SlenderTag.Is(__instance.GetComponentInChildren<EnemyThinMan>(true))) return true;
        // Frames 1 to 5 above this prefix are checked for a method declared in the ModTestKit
        // assembly, so a deeper caller goes unseen. Calls from this mod, such as
        // HostHuntAfterPage's 5 s recall, pass through.
        for (int i = 1; i < 6; i++)
        {
            string assembly = new System.Diagnostics.StackFrame(i, false).GetMethod()?.DeclaringType?.Assembly.GetName().Name;
            if (assembly == "ModTestKit")
            {
                if (!testKitLogged) { testKitLogged = true; Plugin.Log.LogDebug("[Slender] ignoring ModTestKit's NoSpawnDelay: he keeps his own time away."); }
                // Returning false skips the vanilla setter, leaving DespawnedTimer as
                // ParentDespawn stretched it.
                return false;
            }
        }
        return true;
    }

    // Stretch his stay by the current pressure.
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Spawn))]
    [HarmonyPostfix]
    private static void ParentSpawn(EnemyParent __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SlenderTag.Is(__instance.GetComponentInChildren<EnemyThinMan>(true))) return;
        float vanilla = __instance.SpawnedTimer;
        // There is no floor here, so the stay scales linearly: 100 s at x1.25 becomes 125 s.
        __instance.SpawnedTimer = vanilla * Stalker.StayMultiplier;
        Plugin.Log.LogDebug($"[Slender] arrived: stays {__instance.SpawnedTimer:0} s (vanilla {vanilla:0} s x{Stalker.StayMultiplier:0.00}, pressure {Stalker.Pressure}).");
    }

    // ---------------------------------------------------------------------------------- roaming

    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.SetRoamTimer))]
    [HarmonyPostfix]
    private static void SetRoamTimer(EnemyThinMan __instance)
    {
        // As a postfix this scales whatever roam time vanilla just chose.
        if (SlenderTag.Is(__instance)) __instance.teleportRoamTimer *= Stalker.RoamMultiplier;
    }

    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.Teleport))]
    [HarmonyPrefix]
    private static bool Teleport(EnemyThinMan __instance, bool _spawn, bool _leave, ref bool __result)
    {
        // Spawn and leave teleports, other Thin Men and non-host calls go to vanilla, so only
        // ordinary roaming teleports are replaced.
        if (_spawn || _leave || !SlenderTag.Is(__instance, out var tag) || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
        // While dancing he stays put. The roam timer is set to one second so the check repeats
        // soon, and false is reported as the teleport result.
        if (tag.dancing) { __instance.teleportRoamTimer = RetrySeconds; __result = false; return false; }
        try
        {
            // Roam is called only when MayTeleport allows it, and both must succeed for a true
            // result. A refusal or failed roam also retries after one second instead of a full
            // roam time.
            __result = Stalker.MayTeleport(__instance, tag) && Stalker.Roam(__instance);
            if (!__result) __instance.teleportRoamTimer = RetrySeconds;
            return false;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Slender] roam teleport failed: " + e.Message); }
        // Reached only after an exception, so the vanilla teleport runs as a fallback.
        return true;
    }

    // --------------------------------------------------------------------------- shared helpers

    private static IEnumerable<PlayerAvatar> Alive() => Stalker.Alive();

    /// <summary>Where the player is actually looking: their own known camera direction. Falls back to facing.</summary>
    internal static Vector3 LookDirection(PlayerAvatar p)
    {
        Vector3 d;
        // The local player's view comes from the main camera first, then from localCamera. Others
        // use their synced rotation in multiplayer, or their transform otherwise.
        if (p == PlayerAvatar.instance && Camera.main)
            d = Camera.main.transform.forward;                 // this machine's own main camera, right now
        else if (p.isLocal && p.localCamera)
            d = p.localCamera.transform.forward;
        else                                                    // a remote player: their synced facing
            d = (SemiFunc.IsMultiplayer() && !p.isLocal ? p.clientRotation : p.transform.rotation) * Vector3.forward;

        // Height is dropped so the direction lies in the floor plane. Looking almost straight up
        // or down leaves a near-zero vector, and the body's forward is used instead.
        d.y = 0;
        return d.sqrMagnitude < 0.0001f ? p.transform.forward : d.normalized;
    }

    /// <summary>Tries up to 8 random points from a copy of the pool.</summary>
    internal static bool TryPool(EnemyThinMan tm, List<LevelPoint> pool, int mask, out LevelPoint chosen)
    {
        // Copying keeps the caller's list intact while tried points are removed, so no point is
        // tried twice. A pool of 3 gets at most 3 tries, and a pool of 20 at most 8.
        pool = new List<LevelPoint>(pool);
        for (int i = 0; i < 8 && pool.Count > 0; i++)
        {
            var lp = pool[UnityEngine.Random.Range(0, pool.Count)];
            pool.Remove(lp);
            // The first point TeleportTo accepts is returned, and its teleport has already
            // started.
            if (TeleportTo(tm, lp, mask)) { chosen = lp; return true; }
        }
        chosen = null;
        return false;
    }

    /// <summary>After a page is collected: if he's away he comes back within a moment; if he's standing
    /// or on screen he teleports near the collector.</summary>
    internal static void HostHuntAfterPage(PlayerAvatar collector)
    {
        if (!collector || !SemiFunc.IsMasterClientOrSingleplayer() || !EnemyDirector.instance) return;
        foreach (var parent in EnemyDirector.instance.enemiesSpawned)
        {
            var tm = parent ? parent.GetComponentInChildren<EnemyThinMan>(true) : null;
            if (!SlenderTag.Is(tm)) continue;
            try
            {
                // While he is despawned or inactive, DespawnedTimerSet(5, true) recalls him. This
                // call passes the ModTestKit guard because it comes from this assembly.
                if (!parent.Spawned || !tm.isActiveAndEnabled)
                {
                    parent.DespawnedTimerSet(5f, true);
                    Plugin.Log.LogDebug("[Slender] page collected while he's away: back within 5 s.");
                    continue;
                }

                var state = tm.currentState;
                // Any state other than Stand or OnScreen is left alone.
                if (state != EnemyThinMan.State.Stand && state != EnemyThinMan.State.OnScreen)
                {
                    Plugin.Log.LogDebug($"[Slender] page collected, but he's busy ({state}).");
                    continue;
                }

                // OnScreen is switched to Stand before the teleport. After a successful
                // TeleportNear, the roam timer restarts from a fresh SetRoamTimer, which the
                // SetRoamTimer postfix scales.
                if (state == EnemyThinMan.State.OnScreen) tm.UpdateState(EnemyThinMan.State.Stand);
                if (Stalker.TeleportNear(tm, collector, "page collected")) tm.SetRoamTimer();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Slender] hunt after page failed: " + e.Message); }
        }
    }

    /// <summary>Checks one point and, if it's free, starts the teleport there.</summary>
    internal static bool TeleportTo(EnemyThinMan tm, LevelPoint lp, int mask)
    {
        var p = lp.transform.position;
        if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.up, out _, 3.5f, mask)) return false;   // a ceiling too low over the point
        foreach (var o in tm.otherEnemies)
            if (o && o.isActiveAndEnabled && Vector3.Distance(o.rb.position, p) <= 2f) return false;   // NEVER on top of another monster
        // lastTeleportPosition holds where his previous teleport departed from, so points within 1
        // m of it are refused.
        if (Vector3.Distance(p, tm.lastTeleportPosition) < 1f) return false;
        // A true result from the bounding-box check refuses the point.
        if (SemiFunc.EnemyPhysObjectBoundingBoxCheck(tm.transform.position, p, tm.enemy.Rigidbody.rb, false, 1.2f)) return false;

        // The current position is stored as the departure point before the target is set. The
        // effect then plays at that departure point with intro true, which is what the
        // TeleportEffect postfix reacts to.
        tm.lastTeleportPosition = tm.transform.position;
        tm.teleportPosition = p;
        tm.teleporting = true;
        // In multiplayer the effect reaches every client by RPC, while singleplayer calls the same
        // method directly.
        if (SemiFunc.IsMultiplayer()) tm.photonView.RPC("TeleportEffectRPC", RpcTarget.All, tm.lastTeleportPosition, true);
        else tm.TeleportEffectRPC(tm.lastTeleportPosition, true);
        return true;
    }

    // ----------------------------------------------------- stare: 2+ players -> away, beacon dance

    /// <summary>Two or more players looking at him from within 20 m drive him off. Host only.</summary>
    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.StateOnScreen))]
    [HarmonyPrefix]
    private static bool StateOnScreen(EnemyThinMan __instance)
    {
        if (!SlenderTag.Is(__instance, out var tag) || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
        // While he is dancing, OnScreen is forced back to Stand and vanilla OnScreen logic is
        // skipped.
        if (tag.dancing) { __instance.UpdateState(EnemyThinMan.State.Stand); return false; }
        // During the stare cooldown, or without an OnScreen component, vanilla handles the state.
        if (tag.stareCooldown > 0 || !__instance.enemy || !__instance.enemy.OnScreen) return true;
        int watching = 0;
        // Counts alive players who have him on screen and stand within 20 m. With StareCount at 2,
        // a single watcher leaves vanilla in charge.
        foreach (var p in Alive())
            if (__instance.enemy.OnScreen.GetOnScreen(p) && Vector3.Distance(p.transform.position, __instance.transform.position) < 20f) watching++;
        if (watching < Plugin.StareCount) return true;
        tag.stareCooldown = Plugin.StareCooldown;
        Plugin.Log.LogDebug($"[Slender] {watching} players staring: driven off.");
        __instance.UpdateState(EnemyThinMan.State.Stand);
        // A leave teleport is tried first, and the Teleport prefix hands it to vanilla because
        // _leave is true. If that fails, an ordinary teleport is tried, which the prefix turns
        // into a Stalker roam.
        if (!__instance.Teleport(false, true)) __instance.Teleport(false, false);
        return false;
    }

    /// <summary>He takes no damage; on the host, being hurt drives him off.</summary>
    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Hurt))]
    [HarmonyPrefix]
    private static bool Hurt(EnemyHealth __instance, int _damage)
    {
        // The EnemyThinMan is looked for below the health component first, then from the enclosing
        // EnemyParent.
        var tm = __instance.GetComponentInChildren<EnemyThinMan>(true);
        if (!tm)
        {
            var parent = __instance.GetComponentInParent<EnemyParent>();
            tm = parent ? parent.GetComponentInChildren<EnemyThinMan>(true) : null;
        }
        if (!SlenderTag.Is(tm, out var tag)) return true;
        // Returning false cancels the damage on every machine, but only the host sends him away.
        if (SemiFunc.IsMasterClientOrSingleplayer()) DriveOff(tm, tag, $"damage ({_damage})");
        return false;
    }

    /// <summary>The dance holds him on Stand.</summary>
    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.StateStand))]
    [HarmonyPrefix]
    private static bool StateStandWhileDancing(EnemyThinMan __instance) => !SlenderTag.Is(__instance, out var tag) || !tag.dancing;

    // While he's dancing, a timer value that would end his stay is ignored.
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.SpawnedTimerSet))]
    [HarmonyPrefix]
    private static bool SpawnedTimerSet(EnemyParent __instance, float _time)
    {
        // Only a zero or negative time, which would end his stay, is examined. Any positive value
        // is set normally.
        if (_time > 0f) return true;
        var tm = __instance.GetComponentInChildren<EnemyThinMan>(true);
        // Either the tag's flag or Dance.IsDancing counts as dancing and blocks the call.
        return !SlenderTag.Is(tm, out var tag) || (!tag.dancing && !Dance.IsDancing(tm));
    }

    // While he's dancing he doesn't despawn.
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    [HarmonyPrefix]
    private static bool ParentDespawnWhileDancing(EnemyParent __instance)
    {
        var tm = __instance.GetComponentInChildren<EnemyThinMan>(true);
        if (!SlenderTag.Is(tm, out var tag) || (!tag.dancing && !Dance.IsDancing(tm))) return true;
        // With the despawn skipped he stays spawned, and his stay timer is held at 1 s or more.
        __instance.SpawnedTimer = Mathf.Max(__instance.SpawnedTimer, 1f);
        return false;
    }

    // -------------------------------------------------- damage, grab and flashes

    /// <summary>Sends him away, unless he's already leaving or (outside the dance's end) dancing.</summary>
    internal static void DriveOff(EnemyThinMan tm, SlenderTag tag, string why, bool afterDance = false)
    {
        // No effect if he was already driven off, has no parent, or is not spawned, so repeated
        // hits in one stay cause one despawn.
        if (tag.drivenOff || !tm.enemy || !tm.enemy.EnemyParent || !tm.enemy.EnemyParent.Spawned) return;
        // afterDance lets the end of the dance send him away while the dancing flags may still be
        // set.
        if (!afterDance && (tag.dancing || Dance.IsDancing(tm))) return;
        tag.drivenOff = true;
        Plugin.Log.LogDebug($"[Slender] driven off by {why}.");
        // Despawn passes through this class's despawn prefix and postfix, and the postfix logs and
        // clears drivenOff.
        tm.enemy.EnemyParent.Despawn();
    }

    /// <summary>Caps his tentacle reach at 0.9.</summary>
    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.TentacleLogic))]
    [HarmonyPostfix]
    private static void TentacleLogic(EnemyThinMan __instance)
    {
        // As a postfix, this pulls tentacleLerp back to 0.9 after every vanilla call that raised
        // it higher.
        if (__instance.tentacleLerp > Plugin.MeterCap && SlenderTag.Is(__instance)) __instance.tentacleLerp = Plugin.MeterCap;
    }

    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.StateDamage))]
    [HarmonyPrefix]
    private static void StateDamage(EnemyThinMan __instance)
    {
        // Acts only on the first frame of the Damage state, marked by stateImpulse.
        if (!__instance.stateImpulse || !SlenderTag.Is(__instance)) return;
        var target = __instance.playerTarget;
        if (!target) return;
        // A god-mode target is dropped instead of hurt.
        if (target.playerHealth && target.playerHealth.godMode) { __instance.playerTarget = null; return; }
        Plugin.Log.LogDebug("[Slender] taking " + target.playerName + ".");
        // Deals KillDamage (999), crediting his enemy index as the source.
        target.playerHealth.HurtOther(Plugin.KillDamage, target.transform.position, false, SemiFunc.EnemyGetIndex(__instance.enemy));
        // Vanilla StateDamage still runs after this void prefix, but finds the impulse already
        // consumed and the state timer at 0.5 s.
        __instance.stateTimer = 0.5f;
        __instance.stateImpulse = false;
    }

    /// <summary>The grab's static cut, only on the grabbed player's own screen.</summary>
    [HarmonyPatch(typeof(EnemyThinManAnim), nameof(EnemyThinManAnim.NoticeSet))]
    [HarmonyPostfix]
    private static void NoticeSet(EnemyThinManAnim __instance)
    {
        var tm = __instance.controller;
        // Only the machine whose local player is the target shows the 1.8 s static cut.
        if (!SlenderTag.Is(tm) || !tm.playerTarget || !tm.playerTarget.isLocal) return;
        StaticOverlay.Cut(1.8f);
    }

    /// <summary>A flash on YOUR screen when he teleports in while you see him.</summary>
    [HarmonyPatch(typeof(EnemyThinMan), nameof(EnemyThinMan.TeleportEffectRPC))]
    [HarmonyPostfix]
    private static void TeleportEffect(EnemyThinMan __instance, bool intro)
    {
        // Only intro effects, which TeleportTo sends, can flash, and none flash while he dances.
        if (!intro || !SlenderTag.Is(__instance, out var tag) || tag.dancing) return;
        var player = PlayerAvatar.instance;
        Enemy enemy = __instance.enemy;
        // Needs a living local player who has him on their own screen right now.
        if (!player || player.isDisabled || !enemy || !enemy.OnScreen || !enemy.OnScreen.OnScreenLocal) return;
        if (enemy.EnemyParent && !enemy.EnemyParent.Spawned) return;
        StaticOverlay.Flash("he teleported while you watched", true);
    }

    /// <summary>Takes a player whose sanity ran out. Host only.</summary>
    internal static void HostSanityKill(PlayerAvatar target)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!target || target.isDisabled || !target.playerHealth) { Plugin.Log.LogDebug("[Slender] sanity kill ignored: no such living player."); return; }
        if (target.playerHealth.godMode) { Plugin.Log.LogDebug("[Slender] sanity kill for " + target.playerName + " ignored: god mode."); return; }
        // Players whose steam ID is in the director's debugNoVision list are spared.
        if (EnemyDirector.instance && EnemyDirector.instance.debugNoVision.Contains(target.steamID))
        { Plugin.Log.LogDebug("[Slender] sanity kill for " + target.playerName + " ignored: monsters can't notice them."); return; }

        EnemyThinMan tm = null;
        // Picks the first tagged Slender Man that is not dancing and is spawned or has no parent,
        // and the kill is credited to it.
        foreach (var t in SlenderTag.All)
            if (t && t.tm && !t.dancing && t.tm.enemy && (!t.tm.enemy.EnemyParent || t.tm.enemy.EnemyParent.Spawned)) { tm = t.tm; break; }
        if (!tm) { Plugin.Log.LogDebug("[Slender] sanity kill for " + target.playerName + " ignored: he isn't in the level."); return; }

        Plugin.Log.LogDebug("[Slender] " + target.playerName + "'s sanity ran out: taking them.");
        target.playerHealth.HurtOther(Plugin.KillDamage, target.transform.position, false, SemiFunc.EnemyGetIndex(tm.enemy));
    }
}
