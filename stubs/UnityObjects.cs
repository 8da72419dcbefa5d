// Stand-in for UnityEngine's object model: a plain engine that keeps GameObjects, components and
// their lifecycle in one process, and draws nothing. Engine.Frame is the host's frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
public enum PrimitiveType { Cube = 3, Quad = 5 }

public class Object
{
    private string objectName = "";
    public HideFlags hideFlags;
    internal bool dead, keep;

    public virtual string name { get => objectName; set => objectName = value; }
    internal Object Copy() => (Object)MemberwiseClone();

    // Unity's "destroyed equals null".
    public static implicit operator bool(Object o) => o is not null && !o.dead;
    public static bool operator ==(Object a, Object b) => !a ? !b : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name;

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => Engine.Clone(original, null, position, rotation);
    /// <summary>
    /// Destroys at once, running OnDisable and OnDestroy within this call; Unity defers Destroy to
    /// the end of the frame, and only DestroyImmediate acts at once.
    /// </summary>
    public static void Destroy(Object obj) => Engine.Kill(obj);
    public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
    public static void DontDestroyOnLoad(Object obj) { if (obj is Component c) obj = c.gameObject; obj.keep = true; }
    /// <summary>
    /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt; gives an empty array
    /// here, where Unity returns the active GameObjects.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object
        => Engine.Components.OfType<T>().Where(c => c && (c as Component).gameObject.activeInHierarchy).ToArray();
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only constructs the object; Unity's CreateInstance also calls Awake and OnEnable on it.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool active = true;
    public Transform transform;
    public int layer;
    public string tag = "Untagged";
    internal static readonly List<GameObject> All = new();

    public GameObject(string name = "New Game Object", params Type[] types)
    {
        this.name = name;
        transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        All.Add(this);
        foreach (Type t in types) if (t != typeof(RectTransform)) AddComponent(t);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && !dead && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        var before = Engine.Activity(this);
        active = value;
        Engine.Changed(before);
    }

    private void Attach(Component c) { c.gameObject = this; components.Add(c); Engine.Components.Add(c); }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        // Canvas and UI graphics live on a RectTransform, as in Unity.
        if ((type == typeof(Canvas) || typeof(UI.RawImage).IsAssignableFrom(type)) && transform is not RectTransform)
        {
            var rect = new RectTransform();
            transform.CopyTo(rect);
            components[0] = rect;
            rect.gameObject = this;
            Engine.Components.Remove(transform);
            Engine.Components.Add(rect);
            transform = rect;
        }
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (activeInHierarchy) Engine.Wake(c);
        return c;
    }

    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (dead || (!includeInactive && !activeInHierarchy)) yield break;
        yield return this;
        foreach (Transform child in transform.children.ToList())
            foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
    }

    private IEnumerable<T> Own<T>() => components.Where(c => c).OfType<T>();
    public T GetComponent<T>() => Own<T>().FirstOrDefault();
    public T[] GetComponents<T>() => Own<T>().ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Own<T>()).ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
    {
        results.Clear();
        results.AddRange(GetComponentsInChildren<T>(includeInactive));
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
                foreach (T c in t.gameObject.Own<T>()) return c;
        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? Mesh.Cube : Mesh.Quad;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        // A Quad gets a BoxCollider with zero depth here; Unity gives the Quad primitive a
        // MeshCollider.
        go.AddComponent<BoxCollider>().size = type == PrimitiveType.Cube ? Vector3.one : new Vector3(1f, 1f, 0f);
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject;
    internal bool awake, started;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    private bool on = true;
    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (awake && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => on && awake && !dead && gameObject.activeInHierarchy;
}

public class Coroutine
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal object wait;

    // Runs until the next yield; false once the routine is over.
    internal bool Step()
    {
        while (stack.Count > 0)
        {
            if (!owner || !owner.gameObject.activeInHierarchy) return false;
            if (wait is AsyncOperation op && !op.isDone) return true;
            wait = null;
            IEnumerator top = stack.Peek();
            if (!top.MoveNext()) { stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
            // Any other yielded value, such as a WaitForSeconds or another Coroutine, resumes on
            // the next frame here; Unity would wait for the time or until that coroutine ends.
            wait = top.Current;
            return true;
        }
        return false;
    }
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var co = new Coroutine { owner = this };
        co.stack.Push(routine);
        if (co.Step()) Engine.Coroutines.Add(co);
        return co;
    }
}

public class AsyncOperation
{
    public bool isDone { get; internal set; }
}

public static class Time
{
    public static float time, deltaTime, fixedDeltaTime = 0.02f;
    public static int frameCount;
}

public static class Resources
{
    private static readonly Dictionary<string, Object> paths = new();
    private static readonly List<Object> assets = new();

    /// <summary>Host side: what the game ships, loadable by path.</summary>
    public static void Register(string path, Object asset)
    {
        if (path != null) paths[path] = asset;
        assets.Add(asset);
    }
    public static T Load<T>(string path) where T : Object => paths.TryGetValue(path, out Object o) ? o as T : null;
    /// <summary>
    /// Returns only what Register added; Unity's FindObjectsOfTypeAll also returns loaded scene
    /// objects.
    /// </summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => assets.OfType<T>().Where(a => a).ToArray();
}

/// <summary>The host's side of the engine: frames, waking, copying and destroying.</summary>
public static class Engine
{
    internal static readonly List<Component> Components = new();
    internal static readonly List<Coroutine> Coroutines = new();
    private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

    /// <summary>One frame: Start where due, FixedUpdate, Update, then the coroutines.</summary>
    public static void Frame(float dt)
    {
        Time.frameCount++;
        // FixedUpdate runs exactly once per frame with the frame's dt as fixedDeltaTime, and
        // LateUpdate is never called; Unity runs FixedUpdate on its own fixed step, zero or more
        // times a frame, and calls LateUpdate after Update.
        Time.deltaTime = Time.fixedDeltaTime = dt;
        Time.time += dt;
        List<Behaviour> live = Components.OfType<Behaviour>().ToList();
        foreach (string step in new[] { "FixedUpdate", "Update" })
            foreach (Behaviour b in live)
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; Call(b, "Start"); }
                Call(b, step);
            }
        foreach (Coroutine co in Coroutines.ToList())
            if (!co.Step()) Coroutines.Remove(co);
    }

    /// <summary>A change of level: every object not kept with DontDestroyOnLoad goes.</summary>
    public static void UnloadScene()
    {
        foreach (GameObject go in GameObject.All.ToList())
            if (go && !go.transform.parent && !go.keep) Kill(go);
    }

    internal static void Call(Component c, string method)
    {
        Type type = c.GetType();
        if (!methods.TryGetValue((type, method), out MethodInfo m))
        {
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, method)] = m;
        }
        if (m == null) return;
        // As in Unity, an exception is logged and the frame goes on.
        try { m.Invoke(c, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine($"[Error  :Engine] {type.Name}.{method}: {e.InnerException}"); }
    }

    internal static void Wake(Component c)
    {
        if (!c.awake) { c.awake = true; Call(c, "Awake"); }
        if (c is Behaviour b && b.enabled && !c.dead && c.gameObject.activeInHierarchy) Call(c, "OnEnable");
    }

    internal static List<(Component c, bool on)> Activity(GameObject root)
        => root.Tree(true).SelectMany(g => g.components).Select(c => (c, c.gameObject.activeInHierarchy)).ToList();

    internal static void Changed(List<(Component c, bool on)> before)
    {
        foreach ((Component c, bool on) in before)
        {
            bool now = c && c.gameObject.activeInHierarchy;
            if (now && !on) Wake(c);
            else if (!now && on && c.awake && c is Behaviour { enabled: true }) Call(c, "OnDisable");
        }
    }

    internal static void Kill(Object obj)
    {
        if (!obj) return;
        // A Transform passed here destroys its whole GameObject; Unity refuses to destroy a
        // Transform and logs an error.
        if (obj is Transform t) obj = t.gameObject;
        if (obj is GameObject go)
        {
            foreach (Transform child in go.transform.children.ToList()) Kill(child.gameObject);
            foreach (Component c in go.components.ToList()) if (c is not Transform) Kill(c);
            if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
            Components.Remove(go.transform);
            GameObject.All.Remove(go);
            go.transform.dead = true;
        }
        else if (obj is Component c)
        {
            if (c.awake && c is Behaviour { enabled: true } && c.gameObject.activeInHierarchy) Call(c, "OnDisable");
            if (c.awake) Call(c, "OnDestroy");
            c.gameObject.components.Remove(c);
            Components.Remove(c);
        }
        obj.dead = true;
    }

    // A deep copy of the hierarchy; references inside it point at the copies.
    internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
    {
        GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
        // An original that is neither a GameObject nor a component gets a field-for-field copy
        // that shares referenced objects and lists and keeps the source's name; Unity appends
        // (Clone) to the name of every instantiated object.
        if (source == null) { var flat = (T)original.Copy(); flat.dead = flat.keep = false; return flat; }
        var map = new Dictionary<Object, Object>();
        foreach (GameObject g in source.Tree(true))
        {
            map[g] = g.Copy();
            // Every instance field, private runtime state included, carries over to the copy;
            // Unity's Instantiate copies serialized fields only, so non-serialized fields start at
            // their initial values.
            foreach (Component c in g.components) map[c] = c.Copy();
        }
        foreach (Object copy in map.Values) Remap(copy, map);
        var root = (GameObject)map[source];
        root.keep = false;
        root.transform.parentT = null;
        foreach (Object copy in map.Values)
        {
            if (copy is GameObject g) GameObject.All.Add(g);
            else if (copy is Component c) { c.awake = c.started = false; Components.Add(c); }
        }
        if (position.HasValue) { root.transform.localPosition = position.Value; root.transform.localRotation = rotation.Value; }
        root.name = source.name + "(Clone)";
        if (parent) root.transform.SetParent(parent, false);
        foreach (GameObject g in root.Tree(false).ToList())
            foreach (Component c in g.components.ToList()) if (c && !c.awake && g.activeInHierarchy) Wake(c);
        return original is Component ? (T)map[original] : (T)(Object)root;
    }

    private static readonly MethodInfo shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    // Object references into the copied hierarchy are pointed at the copies; lists, arrays and
    // [Serializable] game classes are copied as Unity copies serialized fields.
    private static void Remap(object copy, Dictionary<Object, Object> map)
    {
        for (Type t = copy.GetType(); t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(copy);
                if (v is Object o) { if (map.TryGetValue(o, out Object mapped)) f.SetValue(copy, mapped); }
                else if (v is Array || v is IList && f.FieldType.IsGenericType)
                {
                    var fresh = v is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(v.GetType(), v);
                    for (int i = 0; i < fresh.Count; i++)
                        if (fresh[i] is Object e && map.TryGetValue(e, out Object m)) fresh[i] = m;
                    f.SetValue(copy, fresh);
                }
                else if (v != null && v.GetType().IsClass && v is not Delegate && v.GetType().IsDefined(typeof(SerializableAttribute), false)
                         && !v.GetType().FullName.StartsWith("System."))
                {
                    object inner = shallow.Invoke(v, null);
                    Remap(inner, map);
                    f.SetValue(copy, inner);
                }
            }
    }
}
