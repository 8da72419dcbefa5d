/*
 * Loads the mod's assets into static caches. Textures and a skinned mesh come from resources built
 * into the assembly, and sound clips come from a sounds folder under Plugin.Folder. Textures and
 * the mesh are built lazily on first access and flagged so that Unity's unused-asset cleanup keeps
 * them. The mesh parser reads a line-based text format and fills the shared Bones list, which
 * stays filled only when the skinning data matches the vertex count. Sounds load one after another
 * in a coroutine, so each static clip field stays null until its request succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace SlenderMan;

internal static class SlenderAssets
{
    public static AudioClip StaticLight, StaticMedium, StaticHeavy, Sting;
    public static AudioClip[] Music = new AudioClip[4];
    public static readonly List<(string name, int parent, Vector3 head)> Bones = new();
    public static UnityEngine.Audio.AudioMixerGroup Mixer;
    public static Material BaseMaterial;
    private static Mesh mesh;
    private static Texture2D body, staticTex;
    private static readonly Texture2D[] pages = new Texture2D[Plugin.PageCount];

    /// <summary>
    /// Resource names are prefixed with the namespace. A missing resource throws
    /// FileNotFoundException instead of returning null.
    /// </summary>
    public static byte[] Embedded(string name)
    {
        using var s = typeof(SlenderAssets).Assembly.GetManifestResourceStream("SlenderMan." + name)
            ?? throw new FileNotFoundException("Embedded resource missing: " + name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public static Texture2D Texture(string name, bool mip = true)
    {
        // LoadImage replaces the 2x2 size with the size of the decoded image.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, mip) { name = "Slender " + name };
        t.LoadImage(Embedded(name));
        t.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    /// <summary>
    /// Unity's overloaded bool test also treats a destroyed texture as missing, so it gets
    /// reloaded.
    /// </summary>
    public static Texture2D Body => body ? body : body = Texture("slenderman_color.png");
    public static Texture2D Static
    {
        get
        {
            if (!staticTex)
            {
                staticTex = Texture("static.png", mip: false);
                // Repeat wrapping lets UVs outside 0..1 tile the static image.
                staticTex.wrapMode = TextureWrapMode.Repeat;
            }
            return staticTex;
        }
    }

    /// <summary>
    /// i is zero-based while file names start at 1, so Page(0) loads smpage1.png. i must be below
    /// Plugin.PageCount or the array access throws.
    /// </summary>
    public static Texture2D Page(int i)
        => pages[i] ? pages[i] : pages[i] = Texture($"smpage{i + 1}.png");

    public static Mesh Mesh
    {
        get
        {
            if (mesh) return mesh;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var weights = new List<BoneWeight>();
            // Bones is refilled from the file every time the mesh is rebuilt.
            Bones.Clear();
            var ci = CultureInfo.InvariantCulture;
            // The invariant culture makes decimal points parse the same under locales that use
            // commas.
            float F(string s) => float.Parse(s, ci);

            foreach (var line in Encoding.UTF8.GetString(Embedded("slenderman.mesh")).Split('\n'))
            {
                var p = line.Trim().Split(' ');
                // Lines with fewer than three tokens, such as blank lines, are skipped.
                if (p.Length < 3) continue;
                switch (p[0])
                {
                    case "v": verts.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "t": uvs.Add(new Vector2(F(p[1]), F(p[2]))); break;
                    // Face indices go straight into SetTriangles, so they must be zero-based
                    // indices into verts.
                    case "f": tris.Add(int.Parse(p[1])); tris.Add(int.Parse(p[2])); tris.Add(int.Parse(p[3])); break;
                    case "b" when p.Length >= 6:
                        // Underscores in bone names become spaces. The second field is the parent
                        // bone index and the last three are the bone's head position.
                        Bones.Add((p[1].Replace('_', ' '), int.Parse(p[2]),
                                   new Vector3(F(p[3]), F(p[4]), F(p[5]))));
                        break;
                    case "w" when p.Length >= 5:
                        // Each weight line gives at most two bone influences for one vertex, in
                        // vertex order.
                        weights.Add(new BoneWeight
                        {
                            boneIndex0 = int.Parse(p[1]), weight0 = F(p[2]),
                            boneIndex1 = int.Parse(p[3]), weight1 = F(p[4]),
                        });
                        break;
                }
            }

            mesh = new Mesh { name = "Slender Man" };
            mesh.SetVertices(verts);
            // UVs are applied only when there is exactly one per vertex.
            if (uvs.Count == verts.Count) mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // Skinning is kept only when bones exist and there is one weight per vertex. Otherwise
            // Bones is emptied, so callers see an unskinned mesh.
            if (Bones.Count > 0 && weights.Count == verts.Count)
            {
                mesh.boneWeights = weights.ToArray();
                var bp = new Matrix4x4[Bones.Count];
                for (int i = 0; i < bp.Length; i++)
                    bp[i] = Matrix4x4.Translate(-Bones[i].head);
                mesh.bindposes = bp;
            }
            else Bones.Clear();

            mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            Plugin.Log.LogDebug($"[Slender] mesh: {verts.Count} verts, {tris.Count/3} tris, " +
                $"height {mesh.bounds.size.y:0.00} m, {Bones.Count} bones.");
            return mesh;
        }
    }

    public static Material Lit(Texture tex, string name)
    {
        // Copying BaseMaterial, when it is set, keeps that material's shader. Otherwise the
        // Standard shader is used.
        var m = BaseMaterial ? new Material(BaseMaterial) : new Material(Shader.Find("Standard"));
        m.name = name;
        // Every listed main-texture name the shader has receives tex, so one call works across
        // shaders.
        foreach (var s in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
            if (m.HasProperty(s)) m.SetTexture(s, tex);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        // The emission and metallic slots get black and the normal maps are cleared, so textures
        // copied from BaseMaterial do not show through.
        if (m.HasProperty("_EmissionTexture")) m.SetTexture("_EmissionTexture", Texture2D.blackTexture);
        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture2D.blackTexture);
        if (m.HasProperty("_NormalTexture")) m.SetTexture("_NormalTexture", null);
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
        if (m.HasProperty("_MetallicTexture")) m.SetTexture("_MetallicTexture", Texture2D.blackTexture);
        return m;
    }

    /// <summary>
    /// The coroutine runs on host, so loading stops if host is destroyed or its GameObject is
    /// deactivated.
    /// </summary>
    public static void LoadSounds(MonoBehaviour host) => host.StartCoroutine(LoadAll());

    static IEnumerator LoadAll()
    {
        string dir = Path.Combine(Plugin.Folder, "sounds");
        yield return Load(dir, "staticlight.ogg", c => StaticLight = c);
        yield return Load(dir, "staticmedium.ogg", c => StaticMedium = c);
        yield return Load(dir, "staticheavy2.ogg", c => StaticHeavy = c);
        for (int i = 0; i < 4; i++)
        {
            // k copies i so that each lambda writes its own Music slot.
            int k = i;
            yield return Load(dir, $"sm_music_{i + 1}.ogg", c => Music[k] = c);
        }
        yield return Load(dir, "sm_sting.ogg", c => Sting = c);
    }

    static IEnumerator Load(string dir, string file, Action<AudioClip> set)
    {
        string path = Path.Combine(dir, file);
        // A missing file only logs a warning and leaves its field null.
        if (!File.Exists(path)) { Plugin.Log.LogWarning("[Slender] sound missing: " + path); yield break; }
        // Backslashes become forward slashes to form a file URL from a Windows path.
        using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS);
        yield return req.SendWebRequest();
        // A failed request logs the error and leaves the field null.
        if (req.result != UnityWebRequest.Result.Success)
        { Plugin.Log.LogWarning("[Slender] could not load " + file + ": " + req.error); yield break; }
        var clip = DownloadHandlerAudioClip.GetContent(req);
        clip.name = "Slender " + file;
        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        set(clip);
    }
}
