/*
 * BepInEx entry point, declared with a hard dependency on REPOLib. Awake binds the config entries,
 * loads the sounds, then applies the Harmony patches in Patches and SlenderNet.Attach. Update
 * ticks the page logic and the static overlay every frame. The static config entries and tuning
 * constants are read across the mod. Log is assigned first so that later steps can log.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SlenderMan;

/// <summary>
/// Entry point: reads the config, loads the sounds and applies the Harmony patches.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony ID, so every patch applied in Awake is grouped under it.
    /// </summary>
    public const string Guid = "galletia.slenderman";
    public const string Name = "SlenderMan";
    public const string Version = "1.0.2";

    /// <summary>
    /// Set first in Awake, before any patch exists that could write to it.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Directory holding the plugin's DLL, taken from Info.Location.
    /// </summary>
    internal static string Folder;
    internal static ConfigEntry<int> Difficulty;
    internal static ConfigEntry<float> Rarity;
    internal static ConfigEntry<bool> PagesEnabled;
    internal static ConfigEntry<int> RewardPercent;
    internal static ConfigEntry<int> MinReward;
    internal static ConfigEntry<bool> PageMusic;
    internal static bool HighlightAllPages;

    // ------------------------------------------------------------------ tuning
    internal const float Height = 2.4f;
    internal const float NearMin = 6f;
    internal const float NearMax = 16f;
    internal const int PageCount = 8;
    internal const int LatePage = 6;
    internal const int KillDamage = 999;
    internal const int StareCount = 2;
    internal const float StareCooldown = 15f;
    internal const float LongStare = 22f;
    internal const float LongStareRelocateChance = 0.5f;
    internal const float ViewHalfAngle = 60f;   // 120 degree cone
    internal const float StingDistance = 10f;
    internal const float StingCooldown = 30f;
    internal const float RestSightDistance = 25f;
    internal const float AllPagesAwayMax = 300f;
    internal const float AllPagesAwayPerTwoMinutes = 30f;
    internal const float AllPagesAwayMin = 120f;
    internal const float HitboxRadius = 0.45f;
    internal const float BeaconDelay = 180f;

    internal const float MeterCap = 0.9f;
    internal const float MeterSlow = 0.35f;
    internal const int MaxPressure = 7;
    internal const float PressureSeconds = 120f;

    internal const float SanityDrain = 50f;
    internal const float SanityHalfDistance = 10f;
    internal const float SanityRecover = 4.32f;
    internal const float StaticMaxAlpha = 0.4f;
    internal const float FlashSeconds = 0.06f;
    internal const float SanityRecoverDelay = 1.5f;
    internal const float ShockSeconds = 5f;
    internal const float ShockAlpha = 0.35f;

    internal const float ExposureFree = 3f;
    internal const float ExposureFull = 10f;
    internal const float RecoverMaxMultiplier = 3f;
    internal const float ExposurePerSpike = 2f;
    internal const float TeleportFlashCooldown = 10f;
    internal const float SpikeMinGap = 3f;
    internal const float SanityCloseRange = 5f;
    internal const float SanityCloseMultiplier = 3f;
    internal const float SanitySpike = 25f;
    internal const float SanitySpikeRecoverPause = 6f;

    internal const float MeterPerPage = 0.04f;

    internal const float AmbienceHold = 20f;
    internal const float AmbienceFadeIn = 1.5f;
    internal const float AmbienceFadeOut = 6f;
    internal const float AmbienceVolume = 0.35f;
    internal const float AmbienceNoPageVolume = 0.5f;
    internal const float AmbienceSightDistance = 20f;

    // ------------------------------------------------------------------------- lifecycle

    private void Awake()
    {
        Log = Logger;
        Folder = Path.GetDirectoryName(Info.Location);

        // AcceptableValueRange makes BepInEx keep values in range, so DifficultyTier reads 1 to 3
        // and Rarity 1 to 100 even if the file says otherwise.
        Difficulty = Config.Bind("Spawning", "DifficultyTier", 2,
            new ConfigDescription("Which enemy tier he spawns in (1 = weakest, 3 = strongest).", new AcceptableValueRange<int>(1, 3)));
        Rarity = Config.Bind("Spawning", "Rarity", 100f,
            new ConfigDescription("How likely he is to be picked in his tier (most vanilla enemies use 100).", new AcceptableValueRange<float>(1f, 100f)));
        PagesEnabled = Config.Bind("Pages", "Pages", true, "Spread 8 pages around levels where he shows up.");
        // Both reward settings are held to 0 to 100: a percent of starting loot value, and a floor
        // in thousands of dollars.
        RewardPercent = Config.Bind("Pages", "RewardPercent", 10,
            new ConfigDescription("Collecting all 8 pages pays this percent of the level's starting loot value.", new AcceptableValueRange<int>(0, 100)));
        MinReward = Config.Bind("Pages", "MinReward", 5,
            new ConfigDescription("The least that collecting all 8 pages pays, in thousands of dollars (5 = $5K).", new AcceptableValueRange<int>(0, 100)));
        PageMusic = Config.Bind("Pages", "PageMusic", true,
            "Play the drone that grows with each page collected.");

        // Sounds load before any patch is applied. PatchAll with a type patches only the
        // HarmonyPatch methods of that class, so the two calls cover exactly Patches and
        // SlenderNet.Attach.
        SlenderAssets.LoadSounds(this);

        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(SlenderNet.Attach));
        Log.LogInfo($"{Name} {Version} loaded.");
    }

    private void Update()
    {
        // Each tick has its own try, so an exception in page logic still lets the sanity overlay
        // update. An error is logged every frame it recurs, without stopping later frames.
        try { Pages.Tick(); } catch (Exception e) { Log.LogError("[Slender] page tick: " + e); }
        try { StaticOverlay.Tick(); } catch (Exception e) { Log.LogError("[Slender] sanity tick: " + e); }
    }
}
