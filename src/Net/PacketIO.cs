/*
 * Serializes and deserializes packet payloads as little-endian binary fields and gzip-compresses
 * byte arrays. ByteWriter and ByteReader must be used in matching field order, because nothing in
 * the stream marks a field's type. Strings and byte arrays carry an Int32 length prefix, with -1
 * meaning null. NetFrame pairs a packet type with its payload bytes.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ProgressionMP.Net
{
    /// <summary>
    /// Appends fields to an in-memory buffer. Callers read the result through ToArray or Length,
    /// and both flush first.
    /// </summary>
    public sealed class ByteWriter
    {
        private readonly MemoryStream ms = new MemoryStream();
        private readonly BinaryWriter w;

        /// <summary>
        /// leaveOpen is true, so the BinaryWriter does not own the MemoryStream, which stays
        /// readable through ToArray.
        /// </summary>
        public ByteWriter() { w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true); }

        public void WriteBool(bool v) { w.Write(v); }
        public void WriteByte(byte v) { w.Write(v); }
        public void WriteInt(int v) { w.Write(v); }
        public void WriteUInt(uint v) { w.Write(v); }
        public void WriteLong(long v) { w.Write(v); }
        public void WriteULong(ulong v) { w.Write(v); }
        public void WriteShort(short v) { w.Write(v); }
        public void WriteFloat(float v) { w.Write(v); }
        public void WriteDouble(double v) { w.Write(v); }

        /// <summary>
        /// The prefix counts UTF-8 bytes, not characters. "é" writes length 2 and then two bytes. A
        /// null string writes -1 and no body, and ReadString turns that back into null.
        /// </summary>
        public void WriteString(string v)
        {
            if (v == null) { w.Write(-1); return; }
            byte[] b = System.Text.Encoding.UTF8.GetBytes(v);
            w.Write(b.Length);
            w.Write(b);
        }

        public void WriteBytes(byte[] v)
        {
            if (v == null) { w.Write(-1); return; }
            w.Write(v.Length);
            w.Write(v);
        }

        /// <summary>
        /// BinaryWriter may buffer, so the flush must come before the stream is copied, or trailing
        /// fields could be missing.
        /// </summary>
        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
        public int Length { get { w.Flush(); return (int)ms.Length; } }
    }

    public sealed class ByteReader
    {
        private readonly MemoryStream ms;
        private readonly BinaryReader r;

        public ByteReader(byte[] data)
        {
            // The stream is read-only. Null input reads as an empty buffer, so AtEnd is true at
            // once and any Read call throws at end of stream.
            ms = new MemoryStream(data ?? Array.Empty<byte>(), false);
            r = new BinaryReader(ms, System.Text.Encoding.UTF8);
        }

        public bool ReadBool() { return r.ReadBoolean(); }
        public byte ReadByte() { return r.ReadByte(); }
        public int ReadInt() { return r.ReadInt32(); }
        public uint ReadUInt() { return r.ReadUInt32(); }
        public long ReadLong() { return r.ReadInt64(); }
        public ulong ReadULong() { return r.ReadUInt64(); }
        public short ReadShort() { return r.ReadInt16(); }
        public float ReadFloat() { return r.ReadSingle(); }
        public double ReadDouble() { return r.ReadDouble(); }

        public string ReadString()
        {
            // A negative length is the null marker written by WriteString. A length of 0 gives an
            // empty string.
            int len = r.ReadInt32();
            if (len < 0) return null;
            // BinaryReader.ReadBytes returns a shorter array, without throwing, when the data ends
            // early. It allocates the count it is given, so the count stops at the data left.
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes((int)Math.Min(len, ms.Length - ms.Position)));
        }

        public byte[] ReadBytes()
        {
            // With a length of 100 and only 10 bytes left, the clamp reads and returns those 10
            // bytes.
            int len = r.ReadInt32();
            if (len < 0) return null;
            return r.ReadBytes((int)Math.Min(len, ms.Length - ms.Position));
        }

        /// <summary>
        /// Callers can check this to stop before a read would run past the end.
        /// </summary>
        public bool AtEnd { get { return ms.Position >= ms.Length; } }
    }

    public static class GZip
    {
        /// <summary>
        /// The GZipStream has to be disposed before ms.ToArray, because disposing writes the final
        /// compressed block and trailer. Reading ms inside the inner using would give truncated
        /// output.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Fastest))
                {
                    gz.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decompresses the whole input into a growing buffer. Corrupt or non-gzip input surfaces
        /// as an exception from CopyTo.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            using (MemoryStream src = new MemoryStream(data))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (MemoryStream dst = new MemoryStream())
            {
                gz.CopyTo(dst);
                return dst.ToArray();
            }
        }
    }

    /// <summary>
    /// Immutable pair of packet type and payload. The struct keeps the array reference and does not
    /// copy it.
    /// </summary>
    public readonly struct NetFrame
    {
        public readonly Packet type;
        public readonly byte[] data;
        public NetFrame(Packet type, byte[] data) { this.type = type; this.data = data; }
    }
}
