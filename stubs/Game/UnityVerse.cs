// Stand-in of the game for this mod: Verse's glue to the engine (real time, main thread, materials, meshes), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public static partial class RealTime
    {
        public static int frameCount;
        private static float lastRealTime;

        public static float LastRealTime
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => lastRealTime;
        }

        // Run by Time.AdvanceFrame once per frame.
        public static void Update()
        {
            frameCount = Time.frameCount;
            lastRealTime = Time.realtimeSinceStartup;
        }
    }

    public static partial class UnityData
    {
        // The thread that first touches this class (the host's main thread) is the main thread.
        private static readonly int mainThreadId = Thread.CurrentThread.ManagedThreadId;

        public static bool IsInMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;
    }

    [StaticConstructorOnStartup]
    public static partial class ShaderDatabase
    {
        public static readonly Shader MetaOverlay = new Shader { name = "MetaOverlay" };
    }

    public static partial class MaterialPool
    {
        private static readonly Dictionary<(Texture2D, Shader, Color), Material> pool = new Dictionary<(Texture2D, Shader, Color), Material>();

        public static Material MatFrom(Texture2D srcTex, Shader shader, Color color)
        {
            if (!pool.TryGetValue((srcTex, shader, color), out Material mat))
                pool[(srcTex, shader, color)] = mat = new Material(shader) { mainTexture = srcTex, color = color };
            return mat;
        }
    }

    [StaticConstructorOnStartup]
    public static partial class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh { name = "plane10" };
        public static readonly Mesh plane20 = new Mesh { name = "plane20" };
    }

    [StaticConstructorOnStartup]
    public static partial class GenDraw
    {
        public static readonly Material ArrowMatWhite = new Material(ShaderDatabase.MetaOverlay) { name = "ArrowWhite", mainTexture = new Texture2D(32, 32) };
    }
}
