using System.Collections.Generic;
using UnityEngine;

namespace SlenderMan;

/// <summary>
/// On every "Slenderman" enemy spawned under our name.
/// </summary>
internal class SlenderTag : MonoBehaviour
{
    /// <summary>
    /// Live tags only: entries are added on enable and removed on disable, so a disabled or
    /// destroyed enemy drops out.
    /// </summary>
    public static readonly List<SlenderTag> All = new();
    public EnemyThinMan tm;
    public float stareCooldown;

    /// <summary>
    /// Multiplier on the game's tentacle speed, before the page scaling.
    /// </summary>
    public float baseMeterSpeed = 1f;
    /// <summary>
    /// Not a real state, so the first Update always logs his starting state.
    /// </summary>
    private EnemyThinMan.State lastState = (EnemyThinMan.State)(-1);

    /// <summary>
    /// Seconds someone has been watching without him moving on.
    /// </summary>
    public float watchedFor;
    public bool drivenOff;
    public bool dancing;
    private float danceScan;
    private bool soundsSet;

    #region Sounds
    // Static replaces every sting the game has in there: the notice, the grab wind-up and the
    // big unleash. The light grow loop only goes static when we have a clip for it.
    private void SetSounds(EnemyThinManAnim anim)
    {
        // Set first so the swap runs once per tag. Update calls this only after the heavy static
        // clip has loaded.
        soundsSet = true;
        AudioClip[] heavy = [SlenderAssets.StaticHeavy];

        if (anim.notice is not null)
            anim.notice.Sounds = heavy;
        if (anim.screamLocal is not null)
            anim.screamLocal.Sounds = heavy;
        if (anim.screamGlobal is not null)
        {
            anim.screamGlobal.Sounds = heavy;
            // The global scream gets the same clip at half its current volume.
            anim.screamGlobal.Volume *= 0.5f;
        }
        if (anim.zoom is not null)
            anim.zoom.Sounds = heavy;
        if (anim.attack is not null)
            anim.attack.Sounds = heavy;

        if (anim.growLoop is not null && SlenderAssets.StaticLight)
        {
            anim.growLoop.Sounds = [SlenderAssets.StaticLight];
            // Cleared so the loop's audio info is fetched again for the new clip.
            anim.growLoop.AudioInfoFetched = false;
            if (anim.growLoop.Source)
            {
                // Stopping the source and dropping its clip keeps the old grow sound from playing
                // on.
                anim.growLoop.Source.Stop();
                anim.growLoop.Source.clip = null;
            }
        }

        Plugin.Log.LogDebug("[Slender] static sounds in place.");
    }
    #endregion

    #region Registry
    private void OnEnable()
    {
        // Guards against a second entry if the component is enabled again.
        if (!All.Contains(this))
            All.Add(this);
    }

    private void OnDisable() => All.Remove(this);

    // Looked up on the component itself rather than through the registry.
    public static bool Is(EnemyThinMan t, out SlenderTag tag)
    {
        tag = null;
        return t && t.TryGetComponent(out tag);
    }

    public static bool Is(EnemyThinMan t) => t && t.TryGetComponent<SlenderTag>(out _);
    #endregion

    private void Update()
    {
        if (!tm) // dissolved already
            return;

        // The meter's tentacle speed follows the pages.
        EnemyThinManAnim anim = tm.anim;
        if (anim)
        {
            // Recomputed every frame, so a page taken changes the speed at once.
            anim.tentacleSpeed = baseMeterSpeed * Pages.MeterMultiplier;
            if (!soundsSet && SlenderAssets.StaticHeavy)
                SetSounds(anim);
        }

        if (stareCooldown > 0) stareCooldown -= Time.deltaTime;

        // Rescans every 0.1 s rather than every frame.
        if ((danceScan -= Time.deltaTime) <= 0)
        {
            danceScan = 0.1f;
            bool now = Dance.IsDancing(this);
            if (now != dancing)
            {
                dancing = now;
                Plugin.Log.LogDebug(now
                    ? "[Slender] dancing: stare, static and teleports off until the dance ends."
                    : "[Slender] dance over.");

                // Only the host drives him off, and only when a dance ends, not when one starts.
                if (!now && SemiFunc.IsMasterClientOrSingleplayer())
                    Patches.DriveOff(tm, this, "the dance ending", true);
            }
        }

        // Stun occupies him: it owns the enemy until over (throw, vambrace...), and the
        // stun ends straight into the pre-recover teleport, which would cut any attempt short.
        if (!drivenOff && !dancing && tm.enemy && tm.enemy.IsStunned()
            && SemiFunc.IsMasterClientOrSingleplayer())
            Patches.DriveOff(tm, this, "stun", false);

        // Mileage while watched, near or far.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            watchedFor = Stalker.AnyoneSees(tm) ? watchedFor + Time.deltaTime : 0f;

        if (tm.currentState != lastState)
        {
            Plugin.Log.LogDebug($"[Slender] state {lastState} -> {tm.currentState}"
                + (tm.playerTarget ? $" (target {tm.playerTarget.playerName})" : ""));
            lastState = tm.currentState;
        }
    }
}
