using UnityEngine;
using UnityEngine.UI;

namespace SlenderMan;

/// <summary>
/// The local player's sanity and the static over their screen: watching him drains it, being
/// out of his sight restores it, and flashes, cuts and jolts spike the static.
/// </summary>
internal static class StaticOverlay
{
    internal static float Sanity = 100f;
    /// <summary>Seconds he has been seen, falling back at the same pace once he is not.</summary>
    internal static float Exposure;
    internal static float Alpha;

    private static object levelKey;
    private static float unseenFor, recoverPause, cut, flash, shock, shockPeak;
    private static float lastSpike = -99f, lastTeleportFlash = -99f;
    private static RawImage image;
    private static AudioSource hiss;

    /// <summary>0 for the first ExposureFree seconds of a look, 1 from ExposureFull on.</summary>
    private static float Ramp => Mathf.Clamp01((Exposure - Plugin.ExposureFree) / (Plugin.ExposureFull - Plugin.ExposureFree));

    internal static void Tick()
    {
        float dt = Time.deltaTime;
        // A new level starts sane.
        if (!ReferenceEquals(levelKey, LevelGenerator.Instance))
        {
            levelKey = LevelGenerator.Instance;
            Sanity = 100f;
            Exposure = unseenFor = recoverPause = cut = flash = shock = 0f;
        }
        cut -= dt;
        flash -= dt;
        shock -= dt;
        recoverPause -= dt;

        float distance = SeenAt();
        if (distance < float.MaxValue)
        {
            Exposure += dt;
            unseenFor = 0f;
            // Halved for every SanityHalfDistance metres, tripled up close.
            float drain = Plugin.SanityDrain * Ramp * Mathf.Pow(0.5f, distance / Plugin.SanityHalfDistance)
                * (distance <= Plugin.SanityCloseRange ? Plugin.SanityCloseMultiplier : 1f);
            Sanity -= drain * dt;
        }
        else
        {
            Exposure = Mathf.Max(0f, Exposure - dt);
            unseenFor += dt;
            // Faster the further the exposure has fallen back.
            if (unseenFor >= Plugin.SanityRecoverDelay && recoverPause <= 0f)
                Sanity = Mathf.Min(100f, Sanity + Plugin.SanityRecover * Mathf.Lerp(Plugin.RecoverMaxMultiplier, 1f, Ramp) * dt);
        }

        if (Sanity <= 0f) RanOut();
        Draw();
    }

    /// <summary>How far away the local player sees him; MaxValue when they don't (or can't be taken).</summary>
    private static float SeenAt()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (!player || player.isDisabled || !player.playerHealth || player.playerHealth.godMode) return float.MaxValue;
        if (EnemyDirector.instance && EnemyDirector.instance.debugNoVision.Contains(player.steamID)) return float.MaxValue;
        return Pages.NearestOnScreen(Camera.main ? Camera.main.transform.position : player.transform.position);
    }

    private static void RanOut()
    {
        Plugin.Log.LogDebug("[Slender] sanity ran out.");
        if (SemiFunc.IsMasterClientOrSingleplayer()) Patches.HostSanityKill(PlayerAvatar.instance);
        else SlenderNet.RequestSanityKill();
        // Once, then full again.
        Sanity = 100f;
        Exposure = 0f;
    }

    /// <summary>A flash and a shock, and a spike off sanity unless the last one was too recent.</summary>
    internal static void Flash(string why, bool teleport)
    {
        if (teleport)
        {
            if (Time.time - lastTeleportFlash < Plugin.TeleportFlashCooldown) return;
            lastTeleportFlash = Time.time;
        }
        flash = Plugin.FlashSeconds;
        Shock(Plugin.ShockAlpha);
        bool spike = Time.time - lastSpike >= Plugin.SpikeMinGap;
        if (spike)
        {
            lastSpike = Time.time;
            Sanity -= Plugin.SanitySpike;
            Exposure += Plugin.ExposurePerSpike;
            recoverPause = Plugin.SanitySpikeRecoverPause;
        }
        Plugin.Log.LogDebug($"[Slender] flash: {why}{(spike ? $", sanity {Sanity:0}" : "")}.");
    }

    /// <summary>Full static for that long: the grab's cut.</summary>
    internal static void Cut(float seconds) => cut = Mathf.Max(cut, seconds);

    /// <summary>The collector's jolt: a flash and a shock that grows with the pages taken.</summary>
    internal static void PageJolt(int pagesTaken)
    {
        flash = Plugin.FlashSeconds;
        Shock(Plugin.ShockAlpha * Mathf.Clamp01((float)pagesTaken / Plugin.PageCount));
    }

    private static void Shock(float peak)
    {
        shock = Plugin.ShockSeconds;
        shockPeak = peak;
    }

    private static void Draw()
    {
        Alpha = Mathf.Max(Plugin.StaticMaxAlpha * (1f - Mathf.Clamp01(Sanity / 100f)),
            Mathf.Max(cut > 0f || flash > 0f ? 1f : 0f, shock > 0f ? shockPeak * shock / Plugin.ShockSeconds : 0f));
        if (!image)
        {
            var go = new GameObject("Slender Static");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Over the game's own UI.
            canvas.sortingOrder = 500;
            image = new GameObject("Static", typeof(RectTransform)).AddComponent<RawImage>();
            image.transform.SetParent(go.transform, false);
            image.rectTransform.anchorMin = Vector2.zero;
            image.rectTransform.anchorMax = Vector2.one;
            image.rectTransform.offsetMin = image.rectTransform.offsetMax = Vector2.zero;
            image.texture = SlenderAssets.Static;
            image.raycastTarget = false;
            hiss = go.AddComponent<AudioSource>();
            hiss.loop = true;
            hiss.playOnAwake = false;
            hiss.spatialBlend = 0f;
        }
        // A fresh offset each frame makes the texture read as moving static.
        image.uvRect = new Rect(Random.value, Random.value, 1f, 1f);
        image.color = new Color(1f, 1f, 1f, Alpha);
        image.enabled = Alpha > 0f;

        hiss.volume = Alpha;
        if (Alpha > 0f && SlenderAssets.StaticMedium && !hiss.isPlaying)
        {
            hiss.clip = SlenderAssets.StaticMedium;
            hiss.outputAudioMixerGroup = SlenderAssets.Mixer;
            hiss.Play();
        }
        else if (Alpha <= 0f && hiss.isPlaying) hiss.Stop();
    }
}
