// Stand-in for UnityEngine's physics, rendering, audio, UI, web requests and navigation. Physics
// answers from the enabled BoxColliders in world space; rendering, UI and audio hold their state
// and draw or play nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Enemy" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class PhysicsMaterial : Object { }

    public class Collider : Behaviour
    {
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    // Held as state only: the queries below test boxes.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static IEnumerable<(BoxCollider box, Vector3 centre, Quaternion rot, Vector3 half)> Boxes(int mask, QueryTriggerInteraction q)
        {
            // Only enabled, active BoxColliders on layers in the mask are tested, so capsules and
            // any other collider never block a ray or overlap, unlike Unity, which tests every
            // collider type. UseGlobal is treated as Collide here, while Unity reads
            // Physics.queriesHitTriggers.
            foreach (BoxCollider b in Engine.Components.OfType<BoxCollider>().ToList())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy || (mask & 1 << b.gameObject.layer) == 0) continue;
                if (b.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                Vector3 s = Vector3.Scale(b.size * 0.5f, b.transform.lossyScale);
                yield return (b, b.transform.TransformPoint(b.center), b.transform.rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            hitInfo.distance = float.PositiveInfinity;
            Vector3 dir = direction.normalized;
            foreach (var (box, centre, rot, half) in Boxes(layerMask, queryTriggerInteraction))
            {
                // The slab test in the box's own frame.
                Quaternion inv = Quaternion.Inverse(rot);
                Vector3 o = inv * (origin - centre), d = inv * dir;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f) { miss = Math.Abs(o[i]) > half[i]; continue; }
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axis = i; }
                    far = Math.Min(far, t2);
                    miss = near > far;
                }
                // As in Unity, a ray starting inside a collider does not hit it.
                if (miss || axis < 0 || near < 0f || near > maxDistance || near >= hitInfo.distance) continue;
                var n = Vector3.zero;
                n[axis] = d[axis] > 0 ? -1f : 1f;
                hitInfo = new RaycastHit { point = origin + dir * near, normal = rot * n, distance = near, collider = box };
            }
            return hitInfo.collider;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var (box, centre, rot, half) in Boxes(mask, queryTriggerInteraction))
                if (n < results.Length && Overlap(center, orientation, halfExtents, centre, rot, half)) results[n++] = box;
            return n;
        }

        // Separating-axis test of two oriented boxes.
        private static bool Overlap(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var axes = new List<Vector3>(a.Concat(b));
            foreach (Vector3 x in a) foreach (Vector3 y in b) axes.Add(Vector3.Cross(x, y));
            Vector3 t = cb - ca;
            foreach (Vector3 l in axes)
            {
                if (l.sqrMagnitude < 1e-8f) continue;
                float r = 0f;
                for (int i = 0; i < 3; i++) r += ha[i] * Math.Abs(Vector3.Dot(a[i], l)) + hb[i] * Math.Abs(Vector3.Dot(b[i], l));
                if (Math.Abs(Vector3.Dot(t, l)) > r) return false;
            }
            return true;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1;
        public float weight0, weight1;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public Bounds bounds;
        internal static readonly Mesh Quad = Box("Quad", new Vector3(1f, 1f, 0f)), Cube = Box("Cube", Vector3.one);

        private static Mesh Box(string name, Vector3 size) => new() { name = name, bounds = new Bounds(Vector3.zero, size) };
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        // Nothing is lit here, so there are no normals to keep.
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new();
        internal readonly HashSet<string> properties;
        /// <summary>
        /// Only shaders built by this constructor are known, so Find gives null for every other
        /// name, unlike Unity, which finds any shader included in the build.
        /// </summary>
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new(properties); known[name] = this; }
        static Shader()
        {
            new Shader("Standard", "_MainTex", "_Color", "_BumpMap", "_EmissionMap");
            new Shader("Sprites/Default", "_MainTex", "_Color");
            new Shader("UI/Default", "_MainTex", "_Color");
        }
        public static Shader Find(string name) => known.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        private readonly Dictionary<string, object> values = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader) { name = source.name; renderQueue = source.renderQueue; values = new(source.values); }
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        public void SetTexture(string property, Texture t) => values[property] = t;
        public Texture GetTexture(string property) => values.TryGetValue(property, out object t) ? t as Texture : null;
        public void SetColor(string property, Color c) => values[property] = c;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new();
        public void Clear() => colors.Clear();
        public void SetColor(string property, Color c) => colors[property] = c;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public static Texture2D blackTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "black" };
        // Reads the size from a PNG's header; the pixels are never drawn.
        public bool LoadImage(byte[] data)
        {
            // Only a PNG signature is accepted, while Unity's LoadImage also reads JPG data. Only
            // the width and height are taken from the header.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
        public void SetPixels32(Color32[] colors) => pixels = colors;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) pixels = null; }
    }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public MaterialPropertyBlock propertyBlock;
        internal virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;
        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.position, Vector3.zero);
                if (Shape is not { } mesh) return b;
                b = new Bounds(transform.TransformPoint(mesh.bounds.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        internal override Mesh Shape => sharedMesh;
    }

    public class Light : Behaviour { }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public static Camera main => Engine.Components.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
        // A real perspective projection: x and y across the frame, z the depth in metres.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f) * l.z, w = h * Screen.width / Screen.height;
            return new Vector3(0.5f + 0.5f * l.x / w, 0.5f + 0.5f * l.y / h, l.z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are plain settable fields with a fixed 1920 by 1080 default, whereas Unity's
        /// Screen size is read-only and follows the real window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum AudioType { OGGVORBIS = 14 }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend;
        public bool loop, playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public AudioClip lastOneShot;
        /// <summary>
        /// isPlaying stays true until Stop is called, even for a clip that does not loop, unlike
        /// Unity, where it turns false once the clip ends. PlayOneShot only records the clip and
        /// never sets isPlaying.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => lastOneShot = c;
    }

    public class AudioLowPassFilter : Behaviour { }
    public class AudioHighPassFilter : Behaviour { }
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
    public class AudioDistortionFilter : Behaviour { }
    public class AudioChorusFilter : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t; t = t.parent) top = t.GetComponent<Canvas>() ?? top;
                return top;
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax = Vector2.one, offsetMin, offsetMax, sizeDelta;
        public Rect rect
        {
            get
            {
                // The rect always starts at 0,0 and takes only the anchors and sizeDelta into
                // account. Unity offsets it by the pivot, and there setting offsetMin or offsetMax
                // also changes sizeDelta, which does not happen here.
                Rect p = parent is RectTransform r ? r.rect : new Rect(0, 0, Screen.width, Screen.height);
                return new Rect(0, 0, p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Rect uvRect = new(0, 0, 1, 1);
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Host side: the walkable floors the level declares, each a flat box.</summary>
        public static readonly List<Bounds> Floors = new();

        /// <summary>
        /// The areaMask is ignored, and positions are snapped to the nearest of the declared Floors
        /// boxes instead of a baked NavMesh. The closest floor within maxDistance wins.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { distance = float.PositiveInfinity };
            foreach (Bounds floor in Floors)
            {
                Vector3 p = floor.ClosestPoint(sourcePosition);
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, distance = d, hit = true };
            }
            return hit.hit;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads a file URI; an Ogg file (its "OggS" header) becomes a clip.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = uri.StartsWith("file:///") ? uri.Substring(8) : uri;
            if (!path.StartsWith('/') && !Path.IsPathRooted(path)) path = "/" + path;
            try
            {
                byte[] head = File.ReadAllBytes(path).Take(4).ToArray();
                if (head.Length == 4 && head[0] == 'O' && head[1] == 'g' && head[2] == 'g' && head[3] == 'S')
                { clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) }; result = Result.Success; }
                else { result = Result.DataProcessingError; error = "not an Ogg Vorbis file"; }
            }
            catch (IOException e) { result = Result.ConnectionError; error = e.Message; }
            // The request is finished before the operation is returned, while Unity completes it
            // over later frames. Only an Ogg header is checked, whatever type was asked for.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored here, while Unity uses it to decode the clip.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { uri = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}

namespace TMPro
{
    // Stand-in for TextMeshPro's UI text: it holds its text.
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
