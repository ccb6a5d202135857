// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): only the members the mod calls.
// Math types hold and compute their data; drawing calls are recorded in Verse.StandIn, not shown.
using System;
using System.Collections.Generic;
using Verse;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        /// <summary>
        /// This stub prints full round-trip precision, whereas Unity rounds each component to a few
        /// decimals.
        /// </summary>
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:R}, {1:R})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1E-05f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotation about the vertical axis is all the mod uses; x and z angles are applied too.</summary>
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            Quaternion qx = AngleAxis(ex, new Vector3(1, 0, 0)), qy = AngleAxis(ey, Vector3.up), qz = AngleAxis(ez, new Vector3(0, 0, 1));
            return qy * qx * qz;
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        public float EulerY => (float)(Math.Atan2(2 * (w * y + x * z), 1 - 2 * (y * y + x * x)) * Mathf.Rad2Deg);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(p.x, p.y, p.z);
        }
    }

    /// <summary>Keeps the translation, rotation and scale it was built from.</summary>
    public struct Matrix4x4
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { position = pos, rotation = q, scale = s };
        public override string ToString() => $"pos {position} rot {rotation.EulerY:0.0} scale {scale}";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public override string ToString() => $"({x:0}, {y:0}, {width:0}, {height:0})";
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
    }

    public static class Random
    {
        /// <summary>
        /// This stub draws from Verse's Rand instead of Unity's own generator, so the two share one
        /// state.
        /// </summary>
        public static float Range(float min, float max) => Rand.Range(min, max);
    }

    /// <summary>Real time only moves when the host (Verse.Root.Frame) advances it.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
    }

    public static class Screen
    {
        /// <summary>
        /// This stub uses a fixed 1920 by 1080 size, whereas Unity reports the actual window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Layout, Used }

    public class Event
    {
        /// <summary>
        /// This stub's Event.current is never null and starts as a Repaint event. In Unity it is
        /// null outside GUI passes.
        /// </summary>
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public Vector2 delta;
        public void Use() => type = EventType.Used;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// SetPixel and Apply do nothing in this stub, so its textures keep no pixel data. In
        /// Unity, SetPixel writes to the texture and Apply uploads the change.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public override string ToString() => name ?? mainTexture?.name ?? "material";
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector2[] uv;
        public int[] triangles;
        /// <summary>
        /// This stub does nothing here, whereas Unity computes the vertex normals from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public class MaterialPropertyBlock
    {
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetFloat(string name, float f) => values[name] = f;
    }

    public class Camera : Object { }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) =>
            DrawMesh(mesh, matrix, material, layer, null, 0, null);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) =>
            StandIn.Draws.Add(new StandIn.DrawCall { mesh = mesh, matrix = matrix, material = material, properties = properties });
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) => StandIn.Gui.Add($"DrawTexture {image?.name} {position} {color}");
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            StandIn.Gui.Add($"DrawTextureWithTexCoords {image?.name} {position} uv {texCoords} {color}");
    }

    /// <summary>No bundle can be read here: the stand-in has no engine to load one.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
