using System;
using System.Collections.Generic;
using System.Linq;
using REPOLib.Extensions;
using REPOLib.Objects.Sdk;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SlenderMan;

/// <summary>
/// The eight pages: host picks the wall spots, spawns the page prefabs, tracks which ones
/// are taken; replicas mirror the running count. Pays out when the last one is taken.
/// </summary>
static class Pages
{
    static readonly SlenderPage[] pages = new SlenderPage[Count];
    static readonly bool[] taken = new bool[Count];
    static object levelKey;                           // to clear state when a new level starts
    static bool spawned;
    static int count;
    static bool hostChecked;
    static float hostCheckTimer;

    const float OutlineSightDistance = 15f; // outline only shows this close, and only with a clear line of sight
    const float OutlineFadeSeconds = 0.15f; // slow enough that viewing angle doesn't cause visible flicker

    const float StandMaxHorizontal = 1.2f;
    const float RewardShowSeconds = 3.5f;   // count-up over the first second, then held

    private const int Count = Plugin.PageCount;

    public static int Taken => count;
    /// <summary>
    /// Requires spawned, so a level without pages never counts as complete.
    /// </summary>
    public static bool AllTaken => spawned && count >= Count;

    /// Meter-rate multiplier from the nag: +4 % per page taken, capped at 7 pages (28 %);
    /// 1 = back to normal once all eight are in.
    static int Pressure => Mathf.Min(count, Plugin.MaxPressure);
    /// <summary>
    /// Examples: 3 pages → 1.12, 7 pages → 1.28, all 8 → back to 1.
    /// </summary>
    public static float MeterMultiplier => AllTaken ? 1f : 1f + Plugin.MeterPerPage * Pressure;

    static int rewardShown;
    static float rewardTimer;
    static bool introShown;
    static float introDelay = -1f;                    // delay before the intro once extraction has started
    static float lastProgress = -1f;
    static bool beaconOn;
    static int beaconPage = -1;                       // which page's highlight goes through walls
    static readonly RawImage[] markers = new RawImage[Count]; // screen-space markers, one per page; disabled when not on screen

    static RectTransform markerRoot;
    static MaterialPropertyBlock block;
    static AudioSource music;
    static float musicLevel;         // current drone level, ramps to/from its targets
    static float musicHold;          // seconds until the drone fades out
    static float musicPeak = 1f;     // drone level at full: lower for a sighting before any page
    static int musicLayer = -1;      // which drone layer is running (0..3); -1 = none

    /// Level reset.
    private static void Reset()
    {
        for (int i = 0; i < Count; i++)
        {
            pages[i] = null;
            taken[i] = false;
            glow[i] = 0f;
            glowLogged[i] = false;
        }

        spawned = false;
        count = 0;
        hostChecked = false;
        hostCheckTimer = 0f;
        lastProgress = -1f;
        beaconOn = false;
        beaconPage = -1;
        introShown = false;
        introDelay = -1f;
        rewardTimer = 0f;
        foreach (var m in markers)
            if (m) m.enabled = false;
        StopMusic();
    }

    /// Host: once the level is built, spawn the pages. Idempotent.
    public static void HostEnsureSpawned()
    {
        CheckLevel();
        if (spawned || !Plugin.PagesEnabled.Value) return;
        var spots = PickSpots();
        if (spots is null)
        {
            Plugin.Log.LogWarning("[Slender] couldn't find spots for the pages.");
            return;
        }

        if (SlenderPage.Prefab is null)
        {
            Plugin.Log.LogWarning("[Slender] the page prefab isn't registered; no pages this level.");
            return;
        }

        // Set before spawning, so a spawn failure below is not retried this level.
        spawned = true;
        int made = 0;
        for (int i = 0; i < Count; i++)
        {
            // Each page owns seven consecutive floats in the spot array: position x, y, z, then
            // rotation x, y, z, w. Page 2 (i = 2) reads indices 14 to 20.
            var pos = new Vector3(spots[i * 7], spots[i * 7 + 1], spots[i * 7 + 2]);
            var rot = new Quaternion(spots[i * 7 + 3], spots[i * 7 + 4], spots[i * 7 + 5], spots[i * 7 + 6]);
            // The index rides along in the spawn's instantiation data so every machine learns
            // which page this object is.
            var go = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(
                SlenderPage.Prefab, pos, rot, data: new object[] { i });
            if (!go)
            {
                Plugin.Log.LogWarning($"[Slender] page {i + 1} failed to spawn.");
                continue;
            }
            var page = go.GetComponent<SlenderPage>();
            // The host's copy gets its index directly, as well as through the spawn data.
            if (page) page.index = i;
            made++;
        }
        Plugin.Log.LogDebug($"[Slender] spawned {made}/{Count} pages, pinned to their walls until grabbed.");
    }

    /// A page object announces itself, on every machine.
    internal static void Register(SlenderPage page)
    {
        CheckLevel();
        if (page.index < 0 || page.index >= Count) return;
        pages[page.index] = page;
        // Replicas learn pages exist from this, which lets their Tick run the page UI.
        spawned = true;
        // The take may have arrived before this object did; it is released from its wall now
        // instead.
        if (taken[page.index]) page.pinned = false;
    }

    internal static void Unregister(SlenderPage page)
    {
        // Clears the slot only if it still holds this object, so a newer page at the same index is
        // kept.
        if (page.index >= 0 && page.index < Count && pages[page.index] == page)
            pages[page.index] = null;
    }

    /// <summary>
    /// Eight spots, each pinned to a wall and lying flat against it, spread out from one
    /// another. Positions also travel to replicas; the wall itself never does. If the level
    /// runs out of points with a usable wall, the rest go on the floor.
    /// </summary>
    static float[] PickSpots()
    {
        var all = SemiFunc.LevelPointsGetAll()?.ToList();
        if (all is null || all.Count == 0) return null;
        // Start-room points are avoided unless they are the only ones with a live object.
        var floorPoints = all.Where(p => p && !p.inStartRoom).ToList();
        if (floorPoints.Count == 0) floorPoints = all.Where(p => p).ToList();
        if (floorPoints.Count == 0) return null;

        int wallMask = LayerMask.GetMask("Default");
        // Furniture bounds, for the overlap test on every candidate spot.
        CollectFurniture();
        // Holds seven floats per page, 56 in all, and is filled strictly in placement order by
        // Write.
        var data = new float[Count * 7];
        var chosen = new List<Vector3>();
        var used = new HashSet<LevelPoint>();
        var heights = new List<string>();
        int rejected = 0, floors = 0, noWall = 0;

        while (chosen.Count < Count)
        {
            LevelPoint lp = null;
            if (chosen.Count == 0)
            {
                // The first page has nothing to spread from, so it takes a random free point.
                var free = floorPoints.Where(p => !used.Contains(p)).ToList();
                if (free.Count > 0) lp = free[Random.Range(0, free.Count)];
            }
            else
            {
                // Farthest walkable point from everything already placed, so pages spread out
                // instead of clumping in the first spot that passes the wall tests.
                float best = -1f;
                foreach (var p in floorPoints)
                {
                    if (used.Contains(p)) continue;
                    // Distance to the nearest placed page, scaled by a random 0.8 to 1.2. The same
                    // far point does not always win, while distant points still mostly beat close
                    // ones.
                    float d = chosen.Min(c => Vector3.Distance(c, p.transform.position))
                        * Random.Range(0.8f, 1.2f);
                    if (d > best) { best = d; lp = p; }
                }
            }
            // Every level point has been tried; the rest go to the floor.
            if (!lp) break;
            used.Add(lp);

            if (TryWall(lp, wallMask, out var pos, out var rot, out var h, ref rejected))
            {
                Write(data, chosen.Count, pos, rot);
                heights.Add(h.ToString("0.00"));
                chosen.Add(pos);
                continue;
            }

            // The point stays used even without a wall, so it is not picked again.
            noWall++;
        }

        // Out of level points: whatever is left goes on the floor at random ones.
        while (chosen.Count < Count)
        {
            // Floor fallback may reuse points, including the start room ones when those are all
            // there are.
            var floorPos = floorPoints[Random.Range(0, floorPoints.Count)].transform.position + Vector3.up * OnFloor;
            // The page's face points straight down, lying flat, with a random spin about the
            // vertical.
            var flatRot = Quaternion.LookRotation(
                Vector3.down, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward);
            Write(data, chosen.Count, floorPos, flatRot);
            heights.Add("floor");
            chosen.Add(floorPos);
            floors++;
        }

        Plugin.Log.LogDebug(
            $"[Slender] page heights above floor: {string.Join(", ", heights)}. "
            + $"Rejected {rejected} wall spots, {noWall} level points with no usable wall; {floors} page(s) on the floor.");
        return data;
    }

    /// Set once per level to y of the lowest level point.
    internal static float LowestY
    {
        get
        {
            // Recomputed when the generator instance changes, or when the last try found no
            // points.
            if (!ReferenceEquals(lowestKey, LevelGenerator.Instance) || float.IsInfinity(lowestY))
            {
                lowestKey = LevelGenerator.Instance;
                var pts = SemiFunc.LevelPointsGetAll();
                lowestY = pts != null && pts.Count > 0 ? pts.Where(p => p).Min(p => p.transform.position.y) : float.NegativeInfinity;
            }
            return lowestY;
        }
    }

    private static object lowestKey;
    private static float lowestY = float.NegativeInfinity;

    /// <summary>Distance from pos to the nearest level point.</summary>
    internal static float NearestLevelPoint(Vector3 pos)
    {
        var pts = SemiFunc.LevelPointsGetAll();
        // With no level points the distance reads 0.
        if (pts == null || pts.Count == 0) return 0f;
        return pts.Where(p => p).Min(p => Vector3.Distance(p.transform.position, pos));
    }

    const float OnFloor = 0.03f;          // a page on the floor sits just above it
    const float WallMaxNormalY = 0.2f;    // a normal this far from horizontal reads as a wall, not a floor/column lip
    const float WallFlatTolerance = 0.02f;// every corner of the footprint must hit the same plane, within this
    const float WallRayLength = 3f;
    const float StandOut = 0.6f;          // off the wall, where a player would stand to reach it
    const float StandSampleRadius = 1f;           // has to land on the nav mesh within this

    /// <summary>
    /// Host: a fresh wall spot at a random level point outside the start room; false if none
    /// of the points tried has one.
    /// </summary>
    internal static bool HostFreshSpot(out Vector3 pos, out Quaternion rot)
    {
        var pts = SemiFunc.LevelPointsGetAll().Where(p => p && !p.inStartRoom)
            .OrderBy(_ => Random.value).ToList();
        int mask = LayerMask.GetMask("Default");
        int rejected = 0;                             // counted but not reported here
        CollectFurniture();
        // Points are shuffled first, so these are 20 random ones.
        foreach (var lp in pts.Take(20))              // a handful is enough
            if (TryWall(lp, mask, out pos, out rot, out _, ref rejected))
                return true;
        pos = default; rot = default; return false;
    }

    private static void Write(float[] data, int i, Vector3 pos, Quaternion rot)
    {
        data[i * 7] = pos.x; data[i * 7 + 1] = pos.y; data[i * 7 + 2] = pos.z;
        data[i * 7 + 3] = rot.x; data[i * 7 + 4] = rot.y; data[i * 7 + 5] = rot.z; data[i * 7 + 6] = rot.w;
    }

    /// <summary>
    /// Bounds a candidate spot has to stay clear of: enabled, furniture-sized meshes that are
    /// part of the level, i.e. not on a loose body and not on a player, an enemy or a page.
    /// </summary>
    static readonly List<Bounds> furniture = new();

    /// <summary>
    /// Gathers the furniture bounds once per placement batch, never during play.
    /// </summary>
    static void CollectFurniture()
    {
        furniture.Clear();
        foreach (var mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            if (!mr || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
            var b = mr.bounds;
            // Skips meshes over 4 m on any axis and those under about 0.02 m across (squared size
            // below 0.0004).
            if (b.size.x > 4f || b.size.y > 4f || b.size.z > 4f || b.size.sqrMagnitude < 0.0004f) continue; // too big to be furniture, or too small to matter
            var rb = mr.GetComponentInParent<Rigidbody>();
            // Non-kinematic bodies are left out because they can move.
            if (rb && !rb.isKinematic) continue;       // a player can shatter or move it; not part of the level
            if (mr.GetComponentInParent<PlayerAvatar>() || mr.GetComponentInParent<EnemyParent>()
                || mr.GetComponentInParent<SlenderPage>()) continue;
            furniture.Add(b);
        }
        Plugin.Log.LogDebug($"[Slender] page spots: checking against {furniture.Count} furniture-sized meshes.");
    }

    static bool OverlapsFurniture(Vector3 centre, Vector3 half, Quaternion rot)
    {
        // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving the eight corners. The result
        // is the axis-aligned box that holds the rotated footprint.
        var box = new Bounds(centre, Vector3.zero);  // the page's rotated footprint, so the test
        for (int i = 0; i < 8; i++)                  // is against the same shape the mesh draws
            box.Encapsulate(centre + rot * Vector3.Scale(half, new Vector3(
                ((i & 1) == 0) ? -1f : 1f, ((i & 2) == 0) ? -1f : 1f, ((i & 4) == 0) ? -1f : 1f)));

        foreach (var b in furniture)
            if (b.Intersects(box)) return true;

        return false;
    }

    static readonly Vector3 ClearHalfExtents = new Vector3(0.25f, 0.3f, 0.3f);

    static readonly Collider[] overlap = new Collider[16]; // avoids a per-try allocation in there

    static bool Blocked(Vector3 centre, Vector3 halfExtents, Quaternion rot)
    {
        // Only the first 16 overlaps fit in the buffer, so anything beyond them goes unchecked.
        int n = Physics.OverlapBoxNonAlloc(centre, halfExtents, overlap, rot, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var c = overlap[i];
            if (!c) continue;
            var rb = c.attachedRigidbody;
            if (rb && !rb.isKinematic) continue;                  // loose props don't count
            if (c.GetComponentInParent<PlayerAvatar>() || c.GetComponentInParent<EnemyParent>()
                || c.GetComponentInParent<SlenderPage>()) continue;
            return true;
        }
        return false;
    }

    static bool TryWall(LevelPoint lp, int mask, out Vector3 pos, out Quaternion rot, out float height, ref int rejected)
    {
        var ground = lp.transform.position;
        // Up to four heights between 1.5 and 1.75 m, each with eight rays: at most 32 wall tries
        // per point.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            height = Random.Range(1.5f, 1.75f);
            var eye = ground + Vector3.up * height;
            float baseYaw = Random.Range(0f, 360f);

            // Eight directions an eighth of a turn apart, from a random start and jittered,
            // so neighbouring points also get different walls.
            for (int i = 0; i < 8; i++)
            {
                // Each direction is jittered by up to ±10°.
                var dir = Quaternion.Euler(0f, baseYaw + i * 45f + Random.Range(-10f, 10f), 0f) * Vector3.forward;
                if (!Physics.Raycast(eye, dir, out var hit, WallRayLength, mask, QueryTriggerInteraction.Ignore))
                    continue;

                var n = hit.normal;
                // Only surfaces whose normal has |y| < 0.2 are taken as walls.
                if (Mathf.Abs(n.y) >= WallMaxNormalY) { rejected++; continue; }

                // Flat against its own wall: the page's whole footprint - its four
                // corner-ish offsets - must hit the same plane, or it's resting on an edge
                // (next to a cupboard's corner, say) rather than lying flush.
                float plane = Vector3.Dot(n, hit.point);
                // The normal is near horizontal here (|y| < 0.2), so crossing it with world up
                // never degenerates. across and up are then the page's width and height directions
                // on the wall.
                var across = Vector3.Cross(Vector3.up, n).normalized;
                var up = Vector3.Cross(n, across).normalized;
                bool flat = true;
                // Corner rays start from the eye, not the hit point, and run parallel to the
                // centre ray. They are 3.5 m long against the centre ray's 3 m, so a corner on a
                // slightly farther part of the same plane still reaches it.
                for (int k = 0; k < 4 && flat; k++)
                    flat = Physics.Raycast(
                        eye + across * ((k & 1) == 0 ? -0.2f : 0.2f) + up * ((k & 2) == 0 ? -0.25f : 0.25f),
                        dir, out var h2, 3.5f, mask, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(Vector3.Dot(n, h2.point) - plane) <= WallFlatTolerance;
                if (!flat) { rejected++; continue; }

                // The space in front of the spot has to be clear.
                if (Blocked(hit.point + n * 0.35f, ClearHalfExtents, Quaternion.LookRotation(-n, Vector3.up))) { rejected++; continue; }   // out front

                var bodyRot = Quaternion.LookRotation(-n, Vector3.up);
                // The body box is centred 0.045 m off the wall with a half depth of 0.035 m. It
                // spans 0.01 to 0.08 m out, so the wall it sits on never counts as blocking it.
                if (Blocked(hit.point + n * 0.045f, new Vector3(0.18f, 0.255f, 0.035f), bodyRot))
                { rejected++; continue; }                                    // the page's own body
                // Nor inside furniture, with a little margin in front of the page.
                if (OverlapsFurniture(hit.point + n * 0.085f, new Vector3(0.18f, 0.255f, 0.065f), bodyRot))
                { rejected++; continue; }

                // Somewhere on the nav mesh in front of the wall, not far off, has to be
                // standable so the page can be reached.
                var standing = hit.point + n * StandOut;
                // Nav mesh is sampled at the level point's floor height, not at the page's height.
                standing.y = ground.y;
                if (!NavMesh.SamplePosition(standing, out var navHit, StandSampleRadius, NavMesh.AllAreas))
                {
                    rejected++; continue;
                }

                var offset = navHit.position - hit.point;
                offset.y = 0f;
                // Only the horizontal distance to the reachable nav spot counts.
                if (offset.magnitude > StandMaxHorizontal) { rejected++; continue; }
                // The page sits 0.016 m in front of the wall surface.
                pos = hit.point + n * SlenderPage.WallGap;
                // A small random tilt of up to ±8° within the wall plane.
                rot = Quaternion.LookRotation(-n, Vector3.up) * Quaternion.Euler(0f, 0f, Random.Range(-8f, 8f));
                // Reports the actual height above the level point, not the sampled one.
                height = pos.y - ground.y;
                return true;
            }
        }
        pos = default;
        rot = default;
        height = 0f;
        return false;
    }

    public static void Tick()
    {
        CheckLevel();
        HostCheckLevelStart();
        Stalker.HostTick();
        CheckSighting();
        TickMusic();
        // Sighting, music and the host checks run before pages exist; everything below needs them.
        if (!spawned) return;
        UpdateIntro();
        UpdateRewardUI();
        UpdateBeacon();
        UpdateGlow(Camera.main, LayerMask.GetMask("Default"));
    }

    static void UpdateRewardUI()
    {
        if (rewardTimer <= 0f) return;
        rewardTimer -= Time.deltaTime;
        // Show the cost bar with the reward and let the timer take it down.
        try
        {
            if (ShopCostUI.instance)
            {
                // Counts up over the first second, then holds.
                ShopCostUI.instance.animatedValue = Mathf.CeilToInt(
                    Mathf.Lerp(0, rewardShown, Mathf.Clamp01(RewardShowSeconds - rewardTimer)));
                ShopCostUI.instance.Show();                 // the bar you watch fill
            }
            if (CurrencyUI.instance) CurrencyUI.instance.Show();
            if (HaulUI.instance) HaulUI.instance.Hide();    // the round's haul bar
        }
        catch (Exception e) { rewardTimer = 0f; Plugin.Log.LogWarning($"[Slender] reward display failed: {e.Message}"); }
    }

    static void UpdateIntro()
    {
        // No intro once every page is already found.
        if (introShown || count >= Count) return;
        var rd = RoundDirector.instance;

        // Shows at once when any tagged Slender Man is out.
        if (SlenderTag.All.Any(t => t && t.tm && t.tm.enemy && t.tm.enemy.EnemyParent && t.tm.enemy.EnemyParent.Spawned))
        { ShowIntro("he showed up"); return; }

        bool extractionStarted = rd && (rd.extractionPointActive || rd.extractionPointsCompleted > 0);
        if (!extractionStarted) return;
        // The first frame after extraction starts only arms the 1.5 s delay.
        if (introDelay < 0f) { introDelay = 1.5f; return; }

        if ((introDelay -= Time.deltaTime) <= 0f)
            ShowIntro("first extraction started");
    }

    // The big title, over the game's focus text.
    static void ShowIntro(string why)
    {
        introShown = true;
        Plugin.Log.LogDebug($"[Slender] \"collect all {Count} pages\" shown ({why}).");
        Message($"COLLECT ALL {Count} PAGES", Color.white, new Color(0.6f, 0.6f, 0.6f), 3f);
    }

    static readonly float[] glow = new float[Count];
    static readonly bool[] glowLogged = new bool[Count];

    // Seven pages found and nothing for three minutes: the remaining page's outline stays
    // visible through walls until it's taken.
    static void UpdateBeacon()
    {
        int target = -1;
        if (count == Count - 1)
            for (int i = 0; i < Count; i++) if (!taken[i]) { target = i; break; }

        // lastProgress is −1 until a page is taken this level, so the beacon needs a real take 180
        // s back.
        bool on = target >= 0 && pages[target] && pages[target].outline && lastProgress >= 0f
                  && Time.time - lastProgress >= Plugin.BeaconDelay;
        // Acts only when the state changes, so the message appears once per switch-on.
        if (on == beaconOn) return;
        beaconOn = on;
        beaconPage = on ? target : -1;
        if (on)
        {
            Plugin.Log.LogDebug($"[Slender] no page found for {Plugin.BeaconDelay:0} s: page {target + 1}'s highlight now shows through walls.");
            Message("THE LAST PAGE IS GLOWING", Color.white, new Color(0.8f, 0.75f, 0.5f), 3f);
        }
    }

    internal static void Toast(string text)
        => Message(text, Color.white, new Color(0.6f, 0.6f, 0.6f), 2f);

    // Screen-space marker for a page hidden behind something, sized to its distance.
    static void Marker(int i, bool show, Vector3 vp, float dist, Camera cam)
    {
        var m = markers[i];
        if (!show)
        {
            if (m) m.enabled = false;
            return;
        }

        if (!m)
        {
            if (!markerRoot)
            {
                Canvas root = null;
                var tw = TumbleWingsUI.instance;
                if (tw)
                {
                    var canvas = tw.GetComponentInParent<Canvas>();
                    if (canvas) root = canvas.rootCanvas;
                }
                GameObject go;
                if (root)
                {
                    go = new GameObject("Slender Page Markers", typeof(RectTransform));
                    go.transform.SetParent(root.transform, false);
                    // First sibling draws beneath the rest of that canvas's UI.
                    go.transform.SetAsFirstSibling();
                }
                else
                {
                    go = new GameObject("Slender Page Markers");
                    var overlay = go.AddComponent<Canvas>();
                    overlay.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Negative sort order keeps the fallback canvas under other overlays.
                    overlay.sortingOrder = -9;
                }
                markerRoot = go.GetComponent<RectTransform>();
                markerRoot.anchorMin = Vector2.zero;
                markerRoot.anchorMax = Vector2.one;
                markerRoot.offsetMin = markerRoot.offsetMax = Vector2.zero;
            }

            // Made once per page index and then reused.
            m = new GameObject($"Page {i + 1} Marker", typeof(RectTransform)).AddComponent<RawImage>();
            m.transform.SetParent(markerRoot, false);
            m.texture = SlenderPage.OutlineMaterial().mainTexture;
            m.raycastTarget = false;
            markers[i] = m;
        }

        var rt = m.rectTransform;
        Vector2 anchor = new(vp.x, vp.y);
        rt.anchorMin = rt.anchorMax = anchor;

        // The marker's size in the world: width and height, in metres.
        const float aspect = 0.54f;
        const float core = 0.69f;
        // Falls back to the screen height while the root's rect has no size yet.
        float height = markerRoot.rect.height > 1f ? markerRoot.rect.height : Screen.height;
        // Marker height as a fraction of screen height for an object 0.69 m tall. For example, at
        // 10 m with a 60° field of view: 0.69 / (2 × 10 × tan 30°) ≈ 0.06, so 6 % of the screen.
        // Distance is clamped to at least 0.1 m.
        float uiH = core / (2f * Mathf.Max(0.1f, dist) * Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f));
        // Never smaller than 4 % of screen height, so far pages stay visible.
        float h = Mathf.Max(0.04f, uiH) * height;
        // Width keeps the 0.54 : 0.69 proportion of the height.
        rt.sizeDelta = new Vector2(h * aspect / core, h);

        var c = SlenderPage.OutlineColourValue;
        // Alpha pulses between 0.72 and 0.9; the + i offset puts each page's pulse out of step.
        c.a = 0.9f * (0.8f + 0.2f * Mathf.Sin(Time.time * Mathf.PI + i));
        m.color = c;
        m.enabled = true;
    }

    static void HostCheckLevelStart()
    {
        // Host only, and only once per level.
        if (spawned || hostChecked || !Plugin.PagesEnabled.Value || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var gen = LevelGenerator.Instance;
        var director = EnemyDirector.instance;
        if (!gen || !gen.Generated || !director || director.enemiesSpawned == null) return;

        // hostCheckTimer starts at 0 after a reset, so the first pass is immediate.
        if ((hostCheckTimer -= Time.deltaTime) > 0f) return;
        hostCheckTimer = 1f;
        hostChecked = true;

        // Pages are laid out only when a tagged Slender Man is among the spawned enemies.
        if (!director.enemiesSpawned.Any(ep => ep && SlenderTag.Is(ep.GetComponentInChildren<EnemyThinMan>(true))))
            return;

        Plugin.Log.LogDebug("[Slender] level generated with a Slender Man: laying out pages.");
        HostEnsureSpawned();
    }

    // --- outline: fade in/out for smoothness -------------

    static void UpdateGlow(Camera cam, int mask)
    {
        var camPos = cam ? cam.transform.position : Vector3.zero;
        for (int i = 0; i < Count; i++)
        {
            var p = pages[i];
            if (!p || !p.outline) { if (markers[i]) markers[i].enabled = false; continue; }
            bool seen = false;
            // A marker is wanted only for the beaconed last page, or for every page when
            // HighlightAllPages is on.
            bool wantMarker = !taken[i] && (i == beaconPage || Plugin.HighlightAllPages);
            bool inView = false;
            Vector3 vp = default;
            float dist = 0f;
            if (cam && !taken[i])
            {
                var pos = p.transform.position;
                var toPage = pos - camPos;
                float d = toPage.magnitude;
                vp = cam.WorldToViewportPoint(pos);
                dist = d;
                // z > 0 means in front of the camera; x and y must fall inside the frame.
                inView = d > 0.01f && vp.z > 0f && vp.x > 0f && vp.x < 1f && vp.y > 0f && vp.y < 1f;
                seen = inView && d <= OutlineSightDistance
                       && !Physics.Linecast(camPos, pos - toPage / d * 0.05f, mask,
                           QueryTriggerInteraction.Ignore);
            }

            // Shown only when the page is in frame but not seen: hidden, or beyond 15 m.
            Marker(i, wantMarker && inView && !seen, vp, dist, cam);

            float target = seen ? 1f : 0f;
            // Moves the full 0-to-1 range in OutlineFadeSeconds, 0.15 s.
            float g = Mathf.MoveTowards(glow[i], target, Time.deltaTime / OutlineFadeSeconds);
            // Nothing to do for a page fully faded whose outline is already off.
            if (g == glow[i] && g == 0f && !p.outline.enabled) continue;
            glow[i] = g;
            if (seen && !glowLogged[i])
            {
                glowLogged[i] = true;
                Plugin.Log.LogDebug($"[Slender] page {i + 1} outlined (in view, {Vector3.Distance(camPos, p.transform.position):0.0} m).");
            }
            p.outline.enabled = g > 0.001f;

            block ??= new MaterialPropertyBlock();
            if (p.outline.enabled)
            {
                float pulse = 0.9f + 0.1f * Mathf.Sin(Time.time * Mathf.PI + i);
                var c = SlenderPage.OutlineColourValue;
                c.a = 0.85f * g * pulse;
                block.Clear();
                block.SetColor("_Color", c);
                p.outline.SetPropertyBlock(block);
            }

            // The page itself brightens a little along with its outline.
            if (p.material)
            {
                // Up to 18 % brighter at full outline; alpha stays opaque.
                var fill = Color.white * (1f + 0.18f * g);
                fill.a = 1f;
                foreach (var f in p.Faces)
                {
                    if (!f) continue;
                    // With g at zero the block is applied empty, so the faces go back to the
                    // material's own colour.
                    block.Clear();
                    if (g > 0.001f)
                    {
                        if (p.material.HasProperty("_Color")) block.SetColor("_Color", fill);
                        if (p.material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", fill);
                    }
                    f.SetPropertyBlock(block);
                }
            }
        }
    }

    /// Host only: marks a page taken, pays out on the last one and tells everyone.
    internal static void HostTake(int i, PlayerAvatar collector = null)
    {
        // A page already taken, or an index out of 0 to 7, is ignored, so a duplicate take pays
        // nothing.
        if (i < 0 || i >= Count || taken[i]) return;
        int newCount = count + 1;
        int reward = 0;
        if (newCount >= Count)
        {
            float goal = RoundDirector.instance ? RoundDirector.instance.haulGoalMax : 0f;
            // Reward is in thousands. For example, haulGoalMax 200000 at 10 % gives 200000 × 10 /
            // 100 / 1000 = 20, shown as $20K. Any fraction rounds up.
            reward = Mathf.CeilToInt(goal * Plugin.RewardPercent.Value / 100f / 1000f);
            // The configured minimum applies even when there is no RoundDirector and the goal
            // reads 0.
            reward = Mathf.Max(reward, Plugin.MinReward.Value);
            if (reward > 0) SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + reward);
            Plugin.Log.LogInfo($"[Slender] all pages found: paid ${reward}K ({Plugin.RewardPercent.Value}% of ${goal:0} level loot, at least ${Plugin.MinReward.Value}K).");
        }
        int actor = collector && collector.photonView && collector.photonView.Owner != null
            ? collector.photonView.Owner.ActorNumber : -1;
        // A null collector counts as the local player.
        ApplyTaken(i, newCount, reward, collectedByMe: collector == null || collector == PlayerAvatar.instance);
        // Sends the new count as well as the index, so replicas set it directly.
        if (SemiFunc.IsMultiplayer()) SlenderNet.SendTaken(i, newCount, reward, actor);

        if (newCount >= Count)
            SendAllAway();
        else if (collector)
            Patches.HostHuntAfterPage(collector);

    }

    /// <summary>All pages found: every Slender Man in the level gets sent away at once.</summary>
    static void SendAllAway()
    {
        foreach (var ep in EnemyDirector.instance.enemiesSpawned)
        {
            var tm = ep ? ep.GetComponentInChildren<EnemyThinMan>(true) : null;
            if (!SlenderTag.Is(tm)) continue;
            // A Slender Man out and active is dragged off now; one not out gets it later through
            // Stalker.
            if (ep.Spawned && tm.isActiveAndEnabled)
                tm.UpdateState(EnemyThinMan.State.Dragging);
            else
                // not out right now: he gets the send-away once he is
                Stalker.SetAllPagesAway(ep);
        }
    }

    /// Applies a page being found, everywhere: the count, the pin release, the message.
    /// `collectedByMe`: the screen jolt only for whoever took it.
    internal static void ApplyTaken(int i, int newCount, int reward, bool collectedByMe)
    {
        if (i >= 0 && i < Count)
        {
            taken[i] = true;
            if (pages[i]) pages[i].pinned = false;
        }

        // Max keeps the count from going down when a replica gets a repeated or out-of-order take.
        count = Mathf.Max(count, newCount);
        lastProgress = Time.time;
        Plugin.Log.LogDebug($"[Slender] page {i + 1} taken: {count}/{Count}.");

        if (count >= Count)
            Message(reward > 0 ? $"{Count}/{Count} PAGES  +{SemiFunc.DollarGetString(reward)}K" : $"{Count}/{Count} PAGES", Color.white, new Color(0.8f, 0.1f, 0.1f), 4f);
        else
            Message($"PAGES {count}/{Count}", Color.white, new Color(0.6f, 0.6f, 0.6f), 3f);

        // The drone stops the moment there's nothing left to find, and swells to the new layer
        // otherwise.
        if (count >= Count)
            StopMusic();
        else
            TriggerMusic(false);

        if (count >= Count && reward > 0)
        {
            // The host already paid in HostTake. Replicas add the same amount to their own copy so
            // every machine ends on the same total.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                // Mirror the host's top-up on our own copy of the run currency.
                SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + reward);
            // Same feedback as an extraction point.
            rewardShown = reward;
            rewardTimer = RewardShowSeconds;
        }

        if (collectedByMe)
            StaticOverlay.PageJolt(newCount);
    }

    // The game's own focus text, with MissionUI's text set to the same line.
    static void Message(string text, Color main, Color flash, float time)
    {
        SemiFunc.UIFocusText(text, main, flash, time);
        var ui = MissionUI.instance;
        if (ui && ui.Text) ui.Text.text = text;
    }

    // --- music: four progressively bigger drone layers ----------------

    static void TriggerMusic(bool sighting)
    {
        if (!Plugin.PageMusic.Value) return;
        if (count >= Count) { StopMusic(); return; } // everything found: drone off everywhere, right away
        // Layer by pages taken: 1–2 → 0, 3–4 → 1, 5–6 → 2, 7 → 3. With none taken, only a sighting
        // starts layer 0.
        int layer = count <= 0 ? (sighting ? 0 : -1) : Mathf.Min(3, (count - 1) / 2);
        if (layer < 0 || !SlenderAssets.Music[layer]) return;

        if (!music)
        {
            var go = new GameObject("Slender Page Music");
            // Kept across scene loads and reused, so only one music source ever exists.
            UnityEngine.Object.DontDestroyOnLoad(go);
            music = go.AddComponent<AudioSource>();
            music.loop = true;
            music.spatialBlend = 0f;
            music.playOnAwake = false;
            music.volume = 0f;
        }
        music.outputAudioMixerGroup = SlenderAssets.Mixer;
        // Before any page is taken, the sighting swell plays at half level.
        musicPeak = count <= 0 ? Plugin.AmbienceNoPageVolume : 1f; // half for the seen-him bump

        // Only a swell that starts from silence is logged; retriggers just extend the 20 s hold.
        bool fresh = musicHold <= 0f;
        musicHold = Plugin.AmbienceHold;
        // The clip restarts only on a layer change or after it stopped, otherwise it keeps
        // playing.
        if (layer != musicLayer || !music.isPlaying)
        {
            musicLayer = layer;
            music.Stop();
            music.clip = SlenderAssets.Music[layer];
            music.Play();
        }
        if (fresh)
            Plugin.Log.LogDebug($"[Slender] drone swells: layer {layer + 1}, {(sighting ? "saw him" : "page collected")}.");
    }

    static void StopMusic()
    {
        musicHold = 0f;
        musicLevel = 0f;
        musicLayer = -1;
        if (music) { music.Stop(); music.volume = 0f; }
    }

    static void TickMusic()
    {
        if (!music) return;
        if (!Plugin.PageMusic.Value)
        {
            if (music.isPlaying) StopMusic();
            return;
        }
        if (musicHold > 0f)
        {
            musicHold -= Time.deltaTime;
            // Rises over 1.5 s while held and falls over 6 s after, up to a volume of 0.35 × peak.
            musicLevel = Mathf.MoveTowards(musicLevel, 1f, Time.deltaTime / Plugin.AmbienceFadeIn);
            if (musicHold <= 0f) Plugin.Log.LogDebug("[Slender] drone fading out.");
        }
        else
        {
            musicLevel = Mathf.MoveTowards(musicLevel, 0f, Time.deltaTime / Plugin.AmbienceFadeOut);
        }

        music.volume = Plugin.AmbienceVolume * musicPeak * musicLevel;
        // Stops the clip once silent, so the next trigger starts it fresh.
        if (musicLevel <= 0f && musicHold <= 0f && music.isPlaying) { music.Stop(); musicLayer = -1; }
    }
    static float sightTimer, stingReady;
    static bool seenClose;
    static AudioSource sting;
    static void CheckSighting()
    {
        // Sighting is checked every 0.2 s, not every frame.
        if ((sightTimer -= Time.deltaTime) > 0f) return;
        sightTimer = 0.2f;

        var player = PlayerAvatar.instance;
        if (!player || player.isDisabled) return;
        var eye = Camera.main ? Camera.main.transform.position : player.transform.position;
        float nearest = NearestOnScreen(eye);

        // Within 20 m on screen, the drone's hold is refreshed.
        if (nearest <= Plugin.AmbienceSightDistance) TriggerMusic(true);

        bool close = nearest <= Plugin.StingDistance;
        // The sting plays only on entering 10 m, and no sooner than 30 s after the last one.
        if (close && !seenClose && Time.time >= stingReady) PlaySting(nearest);
        seenClose = close;
    }

    /// <summary>How far from the eye the nearest Slender Man on this screen stands; MaxValue for none.</summary>
    internal static float NearestOnScreen(Vector3 eye)
    {
        float nearest = float.MaxValue;
        foreach (var t in SlenderTag.All)
        {
            // Dancing ones don't count as a sighting.
            if (!t || t.dancing) continue;
            var tm = t.tm;
            var enemy = tm ? tm.enemy : null;
            if (!enemy || enemy.OnScreen == null || !enemy.OnScreen.OnScreenLocal) continue;
            // A placeholder in the director's list whose networked spawn hasn't landed
            // here: distance 0 would open the sting and burn its 30 s cooldown.
            if (enemy.EnemyParent && !enemy.EnemyParent.Spawned) continue;
            nearest = Mathf.Min(nearest, Vector3.Distance(eye, tm.transform.position));
        }
        return nearest;
    }
    static void PlaySting(float distance)
    {
        // The cooldown starts even when the sting clip is missing.
        stingReady = Time.time + Plugin.StingCooldown;
        StaticOverlay.Flash($"first sight of him {distance:0} m away", false);
        if (!SlenderAssets.Sting)
        {
            Plugin.Log.LogDebug($"[Slender] sting due ({distance:0} m) but sounds/sm_sting.ogg isn't there.");
            return;
        }
        if (!sting)
        {
            var go = new GameObject("Slender Sting");
            UnityEngine.Object.DontDestroyOnLoad(go);
            sting = go.AddComponent<AudioSource>();
            sting.spatialBlend = 0f;
            sting.playOnAwake = false;
        }
        sting.outputAudioMixerGroup = SlenderAssets.Mixer;
        sting.PlayOneShot(SlenderAssets.Sting, 0.8f);
        Plugin.Log.LogDebug($"[Slender] sting: saw him {distance:0} m away.");
    }

    // --- level clearing -----------------------------------------------

    static void CheckLevel()
    {
        object key = LevelGenerator.Instance;
        // Also resets while the generator reference is gone, not only when a different one
        // appears.
        if (!ReferenceEquals(key, levelKey) || (LevelGenerator.Instance == null && levelKey != null))
        {
            if (spawned || count > 0)
                Plugin.Log.LogDebug("[Slender] new level: pages cleared.");
            levelKey = key;
            Reset();
        }
    }
}
