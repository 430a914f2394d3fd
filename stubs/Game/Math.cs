// Stand-in of the game for this mod: Verse's pure value types (cells, rotations, ranges, texts), written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public partial struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public IntVec3(int x, int z) : this(x, 0, z) { }

        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public float LengthHorizontal => (float)Math.Sqrt(LengthHorizontalSquared);
        public int LengthHorizontalSquared => x * x + z * z;

        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public float DistanceTo(IntVec3 other) => (this - other).LengthHorizontal;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 c && this == c;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public partial struct CellRect : IEquatable<CellRect>
    {
        public int minX, maxX, minZ, maxZ;

        public CellRect(int minX, int minZ, int width, int height)
        {
            this.minX = minX;
            this.minZ = minZ;
            maxX = minX + width - 1;
            maxZ = minZ + height - 1;
        }

        public static CellRect Empty => new CellRect(0, 0, 0, 0);

        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;


        public static bool operator ==(CellRect a, CellRect b) => a.Equals(b);
        public static bool operator !=(CellRect a, CellRect b) => !a.Equals(b);
        public bool Equals(CellRect o) => minX == o.minX && maxX == o.maxX && minZ == o.minZ && maxZ == o.maxZ;
        public override bool Equals(object obj) => obj is CellRect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(minX, maxX, minZ, maxZ);
        public override string ToString() => $"({minX},{minZ},{maxX},{maxZ})";
    }

    public partial struct Rot4 : IEquatable<Rot4>
    {
        private byte rotInt;

        public Rot4(byte newRot)
        {
            rotInt = (byte)(newRot % 4);
        }

        public Rot4(int newRot)
        {
            rotInt = (byte)(((newRot % 4) + 4) % 4);
        }

        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public byte AsByte => rotInt;
        public int AsInt => rotInt;

        // Angle in degrees clockwise from north (map +z), as the flat map plane is seen from above.
        public static Rot4 FromAngleFlat(float angle)
        {
            angle = ((angle % 360f) + 360f) % 360f;
            if (angle < 45f || angle >= 315f) return North;
            if (angle < 135f) return East;
            if (angle < 225f) return South;
            return West;
        }

        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 o) => rotInt == o.rotInt;
        public override bool Equals(object obj) => obj is Rot4 r && Equals(r);
        public override int GetHashCode() => rotInt;
        public override string ToString() => rotInt switch { 0 => "North", 1 => "East", 2 => "South", _ => "West" };
    }

    public partial struct FloatRange : IEquatable<FloatRange>
    {
        public float min, max;

        public FloatRange(float min, float max)
        {
            this.min = min; this.max = max;
        }

        public static bool operator ==(FloatRange a, FloatRange b) => a.Equals(b);
        public static bool operator !=(FloatRange a, FloatRange b) => !a.Equals(b);
        public bool Equals(FloatRange o) => min == o.min && max == o.max;
        public override bool Equals(object obj) => obj is FloatRange r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(min, max);
        public override string ToString() => $"{min}~{max}";
    }

    public partial struct IntRange : IEquatable<IntRange>
    {
        public int min, max;

        public IntRange(int min, int max)
        {
            this.min = min; this.max = max;
        }

        public static bool operator ==(IntRange a, IntRange b) => a.Equals(b);
        public static bool operator !=(IntRange a, IntRange b) => !a.Equals(b);
        public bool Equals(IntRange o) => min == o.min && max == o.max;
        public override bool Equals(object obj) => obj is IntRange r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(min, max);
        public override string ToString() => $"{min}~{max}";
    }

    public partial struct TaggedString : IEquatable<TaggedString>
    {
        private string rawText;

        public TaggedString(string text)
        {
            rawText = text;
        }

        public string RawText => rawText;
        /// <summary>
        /// Resolve gives back the raw text, or an empty string for null, without processing any
        /// tags in it; the game's TaggedString resolves its markup tags when it resolves.
        /// </summary>
        public string Resolve() => rawText ?? "";

        public static implicit operator string(TaggedString s) => s.Resolve();
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.rawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.rawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.rawText + b.rawText);
        public bool Equals(TaggedString o) => rawText == o.rawText;
        public override bool Equals(object obj) => obj is TaggedString t && Equals(t);
        public override int GetHashCode() => rawText?.GetHashCode() ?? 0;
        public override string ToString() => Resolve();
    }

    public partial struct AcceptanceReport
    {
        private string reasonText;
        private bool acceptedInt;

        public AcceptanceReport(string reasonText)
        {
            acceptedInt = false;
            this.reasonText = reasonText;
        }

        public bool Accepted => acceptedInt;
        public string Reason => reasonText;
        public static AcceptanceReport WasAccepted => new AcceptanceReport { acceptedInt = true };

        public static implicit operator AcceptanceReport(bool value) => value ? WasAccepted : new AcceptanceReport((string)null);
        public static implicit operator AcceptanceReport(string value) => new AcceptanceReport(value);
        public static implicit operator AcceptanceReport(TaggedString value) => new AcceptanceReport(value.RawText);
    }

    public partial struct NativeBitArray
    {
        /// <summary>
        /// This stub keeps the bits in a managed bool array, takes no allocator and has no Dispose,
        /// unlike Unity.Collections' NativeBitArray, which holds unmanaged memory from an allocator
        /// that must be disposed.
        /// </summary>
        private bool[] bits;

        public NativeBitArray(int numBits)
        {
            bits = new bool[numBits];
        }

        public bool IsCreated => bits != null;
        public int Length => bits?.Length ?? 0;
        public bool IsSet(int pos) => bits[pos];
        public void Set(int pos, bool value) => bits[pos] = value;
    }
}
