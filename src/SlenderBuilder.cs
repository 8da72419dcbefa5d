/*
 * Clones the first Thin Man in the enemy director's tier lists under a hidden, inactive holder
 * that survives scene loads, hides the clone's renderers, adds a new model, an Enemy-layer capsule
 * hitbox and a SlenderTag, and registers it with REPOLib inside an EnemyContent. Setup doubles as
 * the built-once flag, so only the first successful call does any work. SlenderAssets' material
 * and mixer are taken from the clone before AddModel runs, because its Lit call copies that
 * material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using REPOLib.Extensions;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace SlenderMan;

/// <summary>
/// Builds Slender Man once, on the game's Thin Man, and registers him through REPOLib, which
/// hands the same setup to every later director.
/// </summary>
internal static class SlenderBuilder
{
    internal const string EnemyName = "Slenderman";
    /// <summary>
    /// Set only once the clone is built, so a call that throws for want of a Thin Man leaves it
    /// null and the next director tries again.
    /// </summary>
    internal static EnemySetup Setup;

    internal static void BuildAndRegister(EnemyDirector director)
    {
        // Idempotent: a later level keeps the first prefab.
        if (Setup) return;

        // Tier 1 is searched first, then 2 and 3. Setups that are null or yield no EnemyParent are
        // skipped, and the first parent with an EnemyThinMan below it, even an inactive one, wins.
        EnemyParent source = new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 }
            .SelectMany(list => list).Select(s => s && s.TryGetEnemyParent(out EnemyParent p) ? p : null)
            .FirstOrDefault(p => p && p.GetComponentInChildren<EnemyThinMan>(true))
            ?? throw new Exception("No Thin Man in the enemy director's lists to build Slender Man on.");

        var holder = new GameObject("SlenderMan Prefab");
        // Inactive, so the copy under it does not wake up as a live enemy.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);

        GameObject slender = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
        slender.name = "Enemy - " + EnemyName;
        EnemyParent parent = slender.GetComponent<EnemyParent>();
        parent.enemyName = EnemyName;
        // Plugin.Difficulty counts from 1 and the enum from 0, so a setting of 2 gives
        // Difficulty2, whose value is 1.
        parent.difficulty = (EnemyParent.Difficulty)(Plugin.Difficulty.Value - 1);
        EnemyThinMan tm = slender.GetComponentInChildren<EnemyThinMan>(true);

        // The page music and sting play through the game's mixer, and Lit copies the game's material.
        Renderer[] vanilla = slender.GetComponentsInChildren<Renderer>(true);
        if (!SlenderAssets.BaseMaterial) SlenderAssets.BaseMaterial = vanilla.Select(r => r.sharedMaterial).FirstOrDefault(m => m);
        if (!SlenderAssets.Mixer)
            SlenderAssets.Mixer = slender.GetComponentsInChildren<AudioSource>(true).Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g);
        // The array was taken before AddModel, so only the cloned renderers go dark, and the new
        // model stays visible. Disabling them rather than destroying them keeps the cloned
        // hierarchy whole.
        foreach (Renderer r in vanilla) r.enabled = false;

        AddModel(tm.transform);

        var hitbox = new GameObject("Slender Hitbox") { layer = LayerMask.NameToLayer("Enemy") };
        hitbox.transform.SetParent(tm.transform, false);
        CapsuleCollider capsule = hitbox.AddComponent<CapsuleCollider>();
        capsule.radius = Plugin.HitboxRadius;
        capsule.height = Plugin.Height;
        capsule.center = Vector3.up * (Plugin.Height / 2f);

        SlenderTag tag = tm.gameObject.AddComponent<SlenderTag>();
        tag.tm = tm;
        tag.baseMeterSpeed = Plugin.MeterSlow;

        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - " + EnemyName;
        Setup.rarity = Plugin.Rarity.Value;
        var content = ScriptableObject.CreateInstance<EnemyContent>();
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { slender });
        Enemies.RegisterEnemy(content);
        Plugin.Log.LogInfo($"Registered Slender Man (built on {source.name}, tier {Plugin.Difficulty.Value}, rarity {Plugin.Rarity.Value:0}).");
    }

    // His own mesh, skinned to his bones when the file has them, at his height.
    private static void AddModel(Transform under)
    {
        Mesh mesh = SlenderAssets.Mesh;   // read before Bones, which it fills
        var model = new GameObject("Slender Model");
        model.transform.SetParent(under, false);
        float size = mesh.bounds.size.y;
        // Fits the mesh's bounding-box height to Plugin.Height: a mesh 2 tall with a height of 3
        // gets a uniform scale of 1.5, and one under 0.01 tall keeps scale 1.
        model.transform.localScale = Vector3.one * (size > 0.01f ? Plugin.Height / size : 1f);
        Material material = SlenderAssets.Lit(SlenderAssets.Body, "Slender Man");

        if (SlenderAssets.Bones.Count == 0)
        {
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            Plugin.Log.LogDebug("[Slender] model: unskinned.");
            return;
        }

        var bones = new Transform[SlenderAssets.Bones.Count];
        for (int i = 0; i < bones.Length; i++)
        {
            (string name, int parentIndex, Vector3 head) = SlenderAssets.Bones[i];
            bones[i] = new GameObject(name).transform;
            // Parents must come earlier in the list. A negative index, or one pointing at the bone
            // itself or a later bone, makes the bone a root under the model.
            bool child = parentIndex >= 0 && parentIndex < i;
            bones[i].SetParent(child ? bones[parentIndex] : model.transform, false);
            // Heads are in model space and new bones keep identity rotation, so a child sits at
            // its head minus its parent's head: (0, 1.6, 0) under (0, 1, 0) gives (0, 0.6, 0).
            bones[i].localPosition = child ? head - SlenderAssets.Bones[parentIndex].head : head;
        }
        SkinnedMeshRenderer skin = model.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.bones = bones;
        skin.rootBone = bones[0];
        skin.sharedMaterial = material;
        Plugin.Log.LogDebug($"[Slender] model: {bones.Length} bones, scale {model.transform.localScale.y:0.00}.");
    }
}
