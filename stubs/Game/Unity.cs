// Stand-in of the game (Unity) for this mod: unity types, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace UnityEngine
{
    public partial struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>
        /// Equality here is exact per channel, unlike Unity, whose == on Color treats nearly equal
        /// colors as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public partial struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator *(float f, Vector2 a) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        /// <summary>
        /// Exact comparison, unlike Unity, where == on vectors is true when the two lie within a
        /// tiny distance of each other.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public Vector3(float x, float y) : this(x, y, 0f) { }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        /// <summary>
        /// Exact comparison here, while Unity's == on Vector3 also accepts vectors within a tiny
        /// distance.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public partial struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Rotation about the y axis that turns +z towards the forward direction (the XZ plane is the map plane).
        public static Quaternion LookRotation(Vector3 forward)
        {
            // Only x and z of forward are used, so the rotation never tilts, unlike Unity's
            // LookRotation, which also turns up or down towards the y component.
            float half = (float)Math.Atan2(forward.x, forward.z) / 2f;
            return new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        }
    }

    public partial struct Matrix4x4
    {
        /// <summary>
        /// Unity's Matrix4x4 holds sixteen matrix elements; this stub only keeps the three parts
        /// passed to TRS and offers no matrix math.
        /// </summary>
        public Vector3 translation;
        public Quaternion rotation;
        public Vector3 scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, rotation = q, scale = s };
    }

    public partial struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public static partial class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static partial class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float delta = 1f / 60f;
        private static float scaledTime;
        private static int frames;

        public static float realtimeSinceStartup { [MethodImpl(MethodImplOptions.NoInlining)] get => (float)clock.Elapsed.TotalSeconds; }
        public static double realtimeSinceStartupAsDouble { [MethodImpl(MethodImplOptions.NoInlining)] get => clock.Elapsed.TotalSeconds; }
        /// <summary>
        /// time and unscaledTime read the same counter, which moves only in AdvanceFrame, so they
        /// never differ and each step is whatever the host passed; Unity advances them itself and
        /// scales time by its time scale.
        /// </summary>
        public static float time { [MethodImpl(MethodImplOptions.NoInlining)] get => scaledTime; }
        public static float unscaledTime { [MethodImpl(MethodImplOptions.NoInlining)] get => scaledTime; }
        public static float deltaTime { [MethodImpl(MethodImplOptions.NoInlining)] get => delta; }
        public static float unscaledDeltaTime { [MethodImpl(MethodImplOptions.NoInlining)] get => delta; }
        public static int frameCount { [MethodImpl(MethodImplOptions.NoInlining)] get => frames; }

        // Called by the host once per frame: advances the frame counter and the frame time, and Verse.RealTime with them.
        public static void AdvanceFrame(float deltaTime)
        {
            frames++;
            delta = deltaTime;
            scaledTime += deltaTime;
            RealTime.Update();
        }
    }

    public static partial class Random
    {
        [Serializable]
        public partial struct State
        {
            public int s0, s1, s2, s3;
        }

        private static State current = Seeded(Environment.TickCount);

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed) => current = Seeded(seed);

        /// <summary>
        /// The top 24 bits give a value in [0, 1) that never reaches 1, unlike Unity, whose
        /// Random.value can return 1; Range(float) likewise never returns max here.
        /// </summary>
        public static float value => (Next() >> 8) * (1f / 16777216f);

        public static float Range(float min, float max) => min + (max - min) * value;

        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));

        private static State Seeded(int seed)
        {
            // Each word is derived from the seed with an LCG step so no word of the xorshift state is zero.
            uint s = (uint)seed;
            State st = default;
            s = s * 1812433253u + 1u; st.s0 = (int)s;
            s = s * 1812433253u + 1u; st.s1 = (int)s;
            s = s * 1812433253u + 1u; st.s2 = (int)s;
            s = s * 1812433253u + 1u; st.s3 = (int)(s | 1u);
            return st;
        }

        // xorshift128 over the four state words.
        private static uint Next()
        {
            uint t = (uint)current.s0;
            uint s = (uint)current.s3;
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = (int)s;
            t ^= t << 11;
            t ^= t >> 8;
            uint result = t ^ s ^ (s >> 19);
            current.s3 = (int)result;
            return result;
        }
    }

    public partial class Object
    {
        public string name;
    }

    public partial class Shader : Object { }

    public partial class Mesh : Object { }

    public partial class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture2D mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public partial class Texture2D
    {
        public int width;
        public int height;
        public TextureFormat format;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Does nothing, unlike Unity, which uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Draws nothing, unlike Unity, which renders the mesh in the current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
    }

    public static partial class Application
    {
        /// <summary>
        /// Opens nothing, unlike Unity, which hands the URL to the system.
        /// </summary>
        public static void OpenURL(string url) { }
    }
}
