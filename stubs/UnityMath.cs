// Stand-in for UnityEngine's math, transforms and random numbers, as the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Abs(float v) => Math.Abs(v);
    public static float Sqrt(float v) => MathF.Sqrt(v);
    public static float Pow(float a, float b) => MathF.Pow(a, b);
    public static float Sin(float v) => MathF.Sin(v);
    public static float Tan(float v) => MathF.Tan(v);
    public static float Floor(float v) => MathF.Floor(v);
    public static int FloorToInt(float v) => (int)MathF.Floor(v);
    public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
    public static int RoundToInt(float v) => (int)MathF.Round(v);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float MoveTowards(float v, float target, float step)
        => Abs(target - v) <= step ? target : v + MathF.Sign(target - v) * step;
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
}

public static class Random
{
    /// <summary>
    /// Starts from a fixed seed of 0, so every run draws the same numbers until InitState is
    /// called; Unity seeds its generator differently on each start.
    /// </summary>
    private static System.Random rng = new(0);
    public static void InitState(int seed) => rng = new System.Random(seed);
    /// <summary>
    /// NextDouble never returns 1, so value lies in [0, 1) and the float Range never reaches max;
    /// Unity's value and float Range include both ends.
    /// </summary>
    public static float value => (float)rng.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
}

public struct Vector3 : IFormattable
{
    public float x, y, z;
    public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 right => new(1f, 0f, 0f);
    /// <summary>
    /// Any index other than 0 or 1 reads or writes z here; Unity throws IndexOutOfRangeException
    /// for an index outside 0 to 2.
    /// </summary>
    public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Angle(Vector3 a, Vector3 b)
    {
        float d = a.magnitude * b.magnitude;
        return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }
    public override string ToString() => ToString("F2", null);
    public string ToString(string format, IFormatProvider provider = null)
    {
        provider ??= CultureInfo.InvariantCulture;
        return $"({x.ToString(format, provider)}, {y.ToString(format, provider)}, {z.ToString(format, provider)})";
    }
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        axis = axis.normalized;
        float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
        return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
    }
    // Unity's order: z first, then x, then y.
    public static Quaternion Euler(float x, float y, float z)
        => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        // A zero forward normalizes to zero, so r and u are zero and the last branch returns (0,
        // 0, 1, 0), a half turn about z; Unity logs a message and returns identity for a zero
        // forward.
        Vector3 f = forward.normalized;
        Vector3 r = Vector3.Cross(upwards, f);
        if (r.sqrMagnitude < 1e-8f) r = Vector3.Cross(Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f);
        r = r.normalized;
        Vector3 u = Vector3.Cross(f, r);
        // The rotation whose columns are right, up and forward.
        float trace = r.x + u.y + f.z;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
        }
        if (r.x > u.y && r.x > f.z)
        {
            float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
            return new(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
        }
        if (u.y > f.z)
        {
            float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
            return new((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
        }
        float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
        return new((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static float Angle(Quaternion a, Quaternion b)
    {
        float dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
        return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
}

public struct Matrix4x4
{
    public float m03, m13, m23;
    /// <summary>
    /// Only the translation entries exist here; Unity's Translate returns a full matrix whose
    /// rotation and scale part is identity.
    /// </summary>
    public static Matrix4x4 Translate(Vector3 v) => new() { m03 = v.x, m13 = v.y, m23 = v.z };
}

public struct Bounds
{
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 extents => size * 0.5f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void Encapsulate(Vector3 p)
    {
        Vector3 lo = min, hi = max;
        lo = new(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
        hi = new(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
        center = (lo + hi) * 0.5f;
        size = hi - lo;
    }
    public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y
        && min.z <= b.max.z && max.z >= b.min.z;
    public Vector3 ClosestPoint(Vector3 p) => new(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
}

public class Transform : Component
{
    internal Transform parentT;
    internal List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root => parentT ? parentT.root : this;

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        Vector3 pos = position;
        Quaternion rot = rotation;
        var before = Engine.Activity(gameObject);
        if (parentT) parentT.children.Remove(this);
        parentT = p;
        if (p) p.children.Add(this);
        if (worldPositionStays) { position = pos; rotation = rot; }
        Engine.Changed(before);
    }

    internal void CopyTo(Transform t)
    {
        (t.parentT, t.children, t.localPosition, t.localRotation, t.localScale) = (parentT, children, localPosition, localRotation, localScale);
        if (parentT) parentT.children[parentT.children.IndexOf(this)] = t;
        foreach (Transform c in children) c.parentT = t;
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parentT ? parentT.TransformPoint(local) : local;
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 q = Quaternion.Inverse(localRotation) * ((parentT ? parentT.InverseTransformPoint(p) : p) - localPosition);
        return new(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
    }
    public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;

    public Vector3 position
    {
        get => parentT ? parentT.TransformPoint(localPosition) : localPosition;
        set => localPosition = parentT ? parentT.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => parentT ? parentT.rotation * localRotation : localRotation;
        set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
    }
    /// <summary>
    /// Read-only here; Unity's Transform.forward also has a setter.
    /// </summary>
    public Vector3 forward => rotation * Vector3.forward;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
            if (!(t = t.children.Find(c => c && c.gameObject.name == part))) return null;
        return t;
    }
    public void SetAsFirstSibling()
    {
        if (!parentT) return;
        parentT.children.Remove(this);
        parentT.children.Insert(0, this);
    }
}
