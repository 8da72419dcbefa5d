using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SlenderMan;

/// <summary>
/// How he makes us feel: he drifts closer as we take pages and stay in the level, and
/// nothing new pops up where someone just saw him.
/// </summary>
internal static class Stalker
{
    /// <summary>
    /// -1 means the clock hasn't started; Minutes reads 0 until then.
    /// </summary>
    private static float levelStart = -1f;
    /// <summary>
    /// -1 never matches a real pressure, so the first tick always logs.
    /// </summary>
    private static int pressure = -1;

    /// <summary>
    /// A level is identified by the LevelGenerator instance reference. A new instance means a new
    /// level.
    /// </summary>
    private static object levelKey;
    internal static bool AllPagesAwayDone;
    internal static bool AwaitingReturn;

    #region Rest
    // When someone within 25 m sees him, nothing new appears within their sight until a rest
    // has passed since they last saw him: 180 s at pressure 0, down to 20 s at 7.
    // Disabled players, and those without vision, have no sight at all.
    private static readonly Dictionary<PlayerAvatar, float> lastSeen = new();
    private static readonly HashSet<PlayerAvatar> resting = new();

    /// <summary>
    /// Indexed by pressure 0..7, so it needs exactly eight entries.
    /// </summary>
    private static readonly float[] RestByPressure = [180f, 90f, 78f, 66f, 54f, 42f, 30f, 20f];

    internal static IEnumerable<PlayerAvatar> Alive()
    {
        if (!GameDirector.instance)
            return Enumerable.Empty<PlayerAvatar>();
        return GameDirector.instance.PlayerList.Where(p =>
            p && !p.isDisabled
            && (!EnemyDirector.instance || !EnemyDirector.instance.debugNoVision.Contains(p.steamID))); // can't see anything
    }

    /// <summary>
    /// From six pages on, MayTeleport always allows a move.
    /// </summary>
    private static bool Late => Pages.Taken >= Plugin.LatePage;
    #endregion

    #region Pressure
    /// <summary>
    /// Example: a clock started 90 s ago gives 1.5 minutes.
    /// </summary>
    private static float Minutes => levelStart < 0 ? 0f : (Time.time - levelStart) / 60f;

    /// <summary>
    /// 0..7: each page counts, one per two in-game minutes on top. Zero once all pages are in.
    /// </summary>
    internal static int Pressure => Pages.AllTaken
        ? 0
        : Mathf.Min(Plugin.MaxPressure, Mathf.Max(Pages.Taken, Mathf.FloorToInt(Minutes * 60f / Plugin.PressureSeconds)));

    private static float P01 => Pressure / (float)Plugin.MaxPressure;

    /// <summary>
    /// Newly appearing: 100 -> 40 % spawn rolls at 0 -> 7, so he's closer from early on.
    /// </summary>
    internal static float RoamMultiplier => Mathf.Max(0.4f, 1f - 0.085f * Pressure);

    /// <summary>
    /// Chance a roam lands near the loneliest player.
    /// </summary>
    internal static int NearChance => Mathf.Min(55, 3 + 7 * Pressure);

    /// <summary>
    /// Once all pages are in: he's far away for a while, on his despawn timer.
    /// </summary>
    internal static void SetAllPagesAway(EnemyParent parent)
    {
        // Away for 5 min, thirty seconds shorter every two minutes of the level, 120 s floor.
        float seconds = Mathf.Max(Plugin.AllPagesAwayMin, Plugin.AllPagesAwayMax - Plugin.AllPagesAwayPerTwoMinutes * Mathf.Floor(Minutes / 2f));
        // Example: 7 minutes in gives 300 - 30 * 3 = 210 s. The 120 s floor is reached at 12
        // minutes.
        parent.DespawnedTimer = seconds;
        AllPagesAwayDone = true;
        AwaitingReturn = true;
        Plugin.Log.LogDebug($"[Slender] all pages: away {seconds:0} s ({Minutes:0.0} min into the level).");
    }
    #endregion

    #region Surveillance
    // Pressure also changes how he sits: lazier the closer he's drifted (stays x1.0 -> x2.0),
    // faster at leaving (away x1.0 -> x0.3), and shorter rests between being seen.
    internal static float StayMultiplier => Mathf.Lerp(1f, 2f, P01);

    /// <summary>
    /// Example: pressure 4 gives P01 0.571, so away is x0.60 and stays x1.57.
    /// </summary>
    internal static float AwayMultiplier => Mathf.Lerp(1f, 0.3f, P01);

    /// <summary>
    /// Once per tick, on the host.
    /// </summary>
    internal static void HostTick()
    {
        // New level: nothing carries over.
        object key = LevelGenerator.Instance;
        // The reset runs before the host check, so clients clear their state too.
        if (!ReferenceEquals(key, levelKey))
        {
            levelKey = key;
            levelStart = -1f;
            pressure = -1;
            AllPagesAwayDone = false;
            AwaitingReturn = false;
            lastSeen.Clear();
            resting.Clear();
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // The clock starts once the level is generated.
        LevelGenerator lg = LevelGenerator.Instance;
        // Set only once per level. The time is taken on the first tick after generation.
        if (levelStart < 0 && lg && lg.Generated)
            levelStart = Time.time;

        // With no tagged enemy there is no pressure logging and no rest tracking.
        if (SlenderTag.All.Count == 0)
            return;

        // Pressure steps show up as they happen.
        int now = Pressure;
        if (now != pressure)
        {
            pressure = now;
            Plugin.Log.LogDebug($"[Slender] pressure {now} (pages {Pages.Taken}, minutes {Minutes:0.0})"
                + $": roam x{RoamMultiplier:0.00}, near-player chance {NearChance}%, "
                + $"stays x{StayMultiplier:0.00}, away x{AwayMultiplier:0.00}, rest {RestSeconds:0} s.");
        }

        // One snapshot of the players serves the whole pass.
        TrackRest(Alive().ToList());
    }

    /// <summary>
    /// Seconds a sighting keeps new spawns away: his rest, shorter as pressure rises.
    /// </summary>
    internal static float RestSeconds => RestByPressure[Mathf.Clamp(Pressure, 0, RestByPressure.Length - 1)];

    /// <summary>
    /// Example: at pressure 0, a player last seeing him 100 s ago is still resting, because 100
    /// &lt; 180.
    /// </summary>
    internal static bool Resting(PlayerAvatar p) =>
        p && lastSeen.TryGetValue(p, out float t) && Time.time - t < RestSeconds;

    /// <summary>
    /// Skips destroyed players still held in the set.
    /// </summary>
    internal static bool AnyoneResting => resting.Any(p => p && Resting(p));

    private static void TrackRest(List<PlayerAvatar> alive)
    {
        float now = Time.time;

        // Sees him while he's spawned and not dancing, within 25 m.
        foreach (SlenderTag tag in SlenderTag.All)
        {
            // Dancing or missing enemies count as unseen.
            Enemy e = tag && tag.tm && !tag.dancing ? tag.tm.enemy : null;
            // An enemy whose parent isn't spawned can't be seen.
            if (!e || !e.OnScreen || (e.EnemyParent && !e.EnemyParent.Spawned))
                continue;

            foreach (PlayerAvatar p in alive)
                if (e.OnScreen.GetOnScreen(p) && Vector3.Distance(p.transform.position, tag.tm.transform.position) <= Plugin.RestSightDistance)
                {
                    lastSeen[p] = now;
                    // Add is false for a player already resting, so the log fires once per rest.
                    if (resting.Add(p))
                        Plugin.Log.LogDebug($"[Slender] rest: {Name(p)} saw him; nothing new appears in"
                            + $" their sight until {RestSeconds:0} s after they last see him.");
                }
        }

        if (resting.Count == 0)
            return;

        // Expired, died, or left.
        foreach (PlayerAvatar p in resting.ToList())
        {
            if (!p || !alive.Contains(p) || !Resting(p))
            {
                resting.Remove(p);
                if (p)
                {
                    lastSeen.Remove(p);
                    Plugin.Log.LogDebug($"[Slender] rest over for {Name(p)}" + (alive.Contains(p) ? "" : " (gone)") + ".");
                }
            }
        }
    }

    private static string Name(PlayerAvatar p) => p ? p.playerName : "?";
    #endregion

    #region Targeting
    /// <summary>
    /// Whether he's on somebody's screen right now.
    /// </summary>
    internal static bool AnyoneSees(EnemyThinMan tm)
    {
        Enemy enemy = tm && tm.enemy ? tm.enemy : null;
        // A dancing enemy counts as unseen everywhere.
        if (SlenderTag.Is(tm, out SlenderTag tag) && tag.dancing)
            return false; // the dance isn't pressure

        EnemyOnScreen onScreen = enemy ? enemy.OnScreen : null;
        if (onScreen)
            foreach (PlayerAvatar p in Alive())
                if (onScreen.GetOnScreen(p))
                    return true;
        return false;
    }

    /// <summary>
    /// While watched he stays put; after 22 s of being watched straight, a coin flip decides
    /// whether he relocates. Unwatched, or six pages in, he always may.
    /// </summary>
    internal static bool MayTeleport(EnemyThinMan tm, SlenderTag tag)
    {
        if (Late || !AnyoneSees(tm))
            return true;
        if (tag.watchedFor < Plugin.LongStare)
            return false;
        // The watch clock restarts either way, so the next roll needs another 22 s.
        tag.watchedFor = 0f;
        bool move = Random.value < Plugin.LongStareRelocateChance;
        Plugin.Log.LogDebug($"[Slender] watched for {Plugin.LongStare:0} s straight: {(move ? "relocating" : "staying put")}.");
        return move;
    }
    #endregion

    #region Player-oriented selection
    /// <summary>
    /// The player with the most room around them.
    /// </summary>
    internal static PlayerAvatar Loneliest()
    {
        List<PlayerAvatar> alive = Alive().ToList();
        PlayerAvatar best = null;
        float bestScore = -1f;
        foreach (PlayerAvatar p in alive)
        {
            // A player with nobody else gets 1000 m, so a lone player is always chosen.
            float nearest = 1000f;
            foreach (PlayerAvatar other in alive)
                if (other != p)
                    nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, other.transform.position));
            // The comparison is strict, so on a tie the earlier player in the list wins.
            if (nearest > bestScore)
            {
                bestScore = nearest;
                best = p;
            }
        }
        return best;
    }
    #endregion

    #region Relocation
    /// <summary>
    /// The roam step: usually wherever, but now and then close to the loneliest player,
    /// so he shows up around us instead of always somewhere else.
    /// </summary>
    internal static bool Roam(EnemyThinMan tm)
    {
        Vector3 here = tm.transform.position;
        List<LevelPoint> list = null;
        string why = "roam";

        // Near the loneliest player by the near chance, at least 30% while he has a target;
        // 6..16 m away.
        int chance = tm.playerTarget ? Mathf.Max(30, NearChance) : NearChance;
        // The integer Range excludes 100, so this passes exactly chance times in 100.
        if (Random.Range(0, 100) < chance)
        {
            PlayerAvatar t = Loneliest();
            if (t)
            {
                list = SemiFunc.LevelPointGetWithinDistance(t.transform.position, Plugin.NearMin, Plugin.NearMax);
                why = "near " + Name(t);
            }
        }
        // Also reached when the loneliest player had no level points 6..16 m away.
        if (list == null || list.Count == 0)
        {
            // Widening rings around him until something turns up.
            why = "roam";
            list = SemiFunc.LevelPointGetWithinDistance(here, 3f, 30f);
            if (list.Count == 0)
                list = SemiFunc.LevelPointGetWithinDistance(here, 3f, 50f);
            if (list.Count == 0)
                list = SemiFunc.LevelPointGetWithinDistance(here, 0f, 999f);
        }

        return TeleportHidden(tm, list, why);
    }

    /// <summary>
    /// Teleports him 6..16 m from the given player.
    /// </summary>
    internal static bool TeleportNear(EnemyThinMan tm, PlayerAvatar target, string why)
    {
        if (!tm || !target)
            return false;
        List<LevelPoint> list = SemiFunc.LevelPointGetWithinDistance(target.transform.position, Plugin.NearMin, Plugin.NearMax);
        return TeleportHidden(tm, list, why + ", near " + Name(target));
    }

    /// <summary>
    /// Picks a LevelPoint hidden from the players' sight before the normal teleport goes ahead.
    /// If everything nearby is in view, he stays.
    /// </summary>
    private static bool TeleportHidden(EnemyThinMan tm, List<LevelPoint> list, string why)
    {
        if (list == null || list.Count == 0)
        {
            Plugin.Log.LogDebug($"[Slender] {why}: no level points.");
            return false;
        }

        // Only the Default layer blocks sight in Sees.
        int mask = LayerMask.GetMask("Default");
        // Now and then only resting players must not see the spot; otherwise nobody may.
        bool mayShow = Random.value < InViewChance;

        // Destroyed level points are dropped before the sight test.
        List<LevelPoint> candidates = list.Where(lp => lp
            && (mayShow ? HiddenFromResting(lp.transform.position, mask) : HiddenFromAll(lp.transform.position, mask))).ToList();

        string who = mayShow ? "resting players" : "every player";
        if (Patches.TryPool(tm, candidates, mask, out LevelPoint spot))
        {
            Plugin.Log.LogDebug($"[Slender] {why}: teleported {Vector3.Distance(tm.lastTeleportPosition, spot.transform.position):0} m "
                + $"(pressure {Pressure}, {candidates.Count}/{list.Count} spots hidden from {who}"
                + $"{(mayShow ? $", may be seen ({InViewChance:P0} roll)" : "")}).");
            return true;
        }
        Plugin.Log.LogDebug($"[Slender] {why}: no spot hidden from {who} and clear ({candidates.Count}/{list.Count} hidden); staying put.");
        return false;
    }

    /// <summary>
    /// Hidden from every resting player's sight.
    /// </summary>
    private static bool HiddenFromResting(Vector3 spot, int mask)
    {
        if (resting.Count == 0) return true;

        // The test point sits 2.4 * 0.65 = 1.56 m above the level point.
        Vector3 chest = spot + Vector3.up * Plugin.Height * 0.65f;
        foreach (PlayerAvatar p in resting)
            if (p && Resting(p) && Sees(p, chest, Plugin.ViewHalfAngle, mask))
                return false;
        return true;
    }

    /// <summary>
    /// 10..27.5% roll that only resting players need to be kept from seeing him.
    /// </summary>
    internal static float InViewChance => 0.10f + (0.025f * Pressure);

    private static bool HiddenFromAll(Vector3 spot, int mask)
    {
        Vector3 chest = spot + Vector3.up * Plugin.Height * 0.65f;
        foreach (PlayerAvatar p in Alive())
            if (Sees(p, chest, Plugin.ViewHalfAngle, mask))
                return false;
        return true;
    }

    /// <summary>
    /// One player's sight on one point: within the given half angle of where they look,
    /// and nothing in between.
    /// </summary>
    private static bool Sees(PlayerAvatar p, Vector3 chest, float half, int mask)
    {
        // Eyes from the vision target, else 1.5 m above the feet.
        Vector3 eye = p.PlayerVisionTarget
            ? p.PlayerVisionTarget.VisionTransform.position
            : p.transform.position + Vector3.up * 1.5f;

        // Only the horizontal angle is tested, so height differences never hide a spot.
        Vector3 flat = chest - eye;
        flat.y = 0f;
        // A point within 1 cm horizontally skips the angle test and is seen unless something
        // blocks the line. With 60° the cone is 120° wide.
        if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(Patches.LookDirection(p), flat) > half)
            return false;
        // Trigger colliders never block sight.
        if (Physics.Linecast(eye, chest, mask, QueryTriggerInteraction.Ignore))
            return false;
        return true;
    }
    #endregion
}
