// Stand-in for the engine's network serializer (UnityEngine.Networking.NetworkWriter / NetworkReader):
// writes and reads real bytes (little-endian primitives, 7-bit packed integers, UTF-8 strings with a
// length prefix, vectors as their floats, network ids and game objects by their NetworkIdentity's netId).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter bw;

        public NetworkWriter() { bw = new BinaryWriter(stream, Encoding.UTF8, true); }
        public NetworkWriter(byte[] buffer) : this() { if (buffer != null) bw.Write(buffer); stream.Position = 0; }

        public short Position => (short)stream.Position;
        public void SeekZero() { stream.Position = 0; }
        public byte[] ToArray() { bw.Flush(); return stream.ToArray(); }
        public byte[] AsArray() => ToArray();

        public void Write(byte value) => bw.Write(value);
        public void Write(sbyte value) => bw.Write(value);
        public void Write(bool value) => bw.Write(value);
        /// <summary>
        /// A char takes two bytes here and is read back by ReadChar as a UInt16, whereas UNET's
        /// NetworkWriter writes a char as one byte.
        /// </summary>
        public void Write(char value) => bw.Write((ushort)value);
        public void Write(short value) => bw.Write(value);
        public void Write(ushort value) => bw.Write(value);
        public void Write(int value) => bw.Write(value);
        public void Write(uint value) => bw.Write(value);
        public void Write(long value) => bw.Write(value);
        public void Write(ulong value) => bw.Write(value);
        public void Write(float value) => bw.Write(value);
        public void Write(double value) => bw.Write(value);
        public void Write(decimal value) => bw.Write(value);

        public void Write(string value)
        {
            if (value == null) { bw.Write((ushort)0); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            // UNET's writer refuses strings of 32768 bytes or more, but this stub lets them
            // through up to 65535, the most its UInt16 length prefix can hold.
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter: string too long (" + bytes.Length + " bytes)");
            bw.Write((ushort)bytes.Length);
            bw.Write(bytes);
        }

        public void Write(byte[] buffer, int count) => Write(buffer, 0, count);
        public void Write(byte[] buffer, int offset, int count) { if (count > 0) bw.Write(buffer, offset, count); }
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0) { WritePackedUInt32(0); return; }
            WritePackedUInt32((uint)count);
            bw.Write(buffer, 0, count);
        }
        public void WriteBytesFull(byte[] buffer) => WriteBytesAndSize(buffer, buffer?.Length ?? 0);

        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);
        /// <summary>
        /// Each byte holds seven bits, low bits first, with the top bit set while more bytes
        /// follow, so 300 gives 0xAC then 0x02. UNET's WritePackedUInt32 uses a different layout
        /// (one byte up to 240, longer forms above that), so these bytes don't match the engine's.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                bw.Write(b);
            } while (value != 0);
        }

        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkHash128 value) { var b = value.ToBytes(); bw.Write(b); }
    }

    public partial class NetworkReader
    {
        readonly byte[] data;
        int pos;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { data = buffer ?? new byte[0]; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)pos;
        public int Length => data.Length;
        public void SeekZero() { pos = 0; }

        byte[] Take(int count)
        {
            // Reading past the end throws ArgumentException here, whereas UNET's reader throws
            // IndexOutOfRangeException.
            if (count < 0 || pos + count > data.Length)
                throw new ArgumentException("NetworkReader: reading " + count + " bytes at " + pos + " is past the end (" + data.Length + " bytes)");
            var r = new byte[count];
            Buffer.BlockCopy(data, pos, r, 0, count);
            pos += count;
            return r;
        }
        BinaryReader Br(int count) => new BinaryReader(new MemoryStream(Take(count)));

        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => (sbyte)Take(1)[0];
        public bool ReadBoolean() => Take(1)[0] != 0;
        public char ReadChar() => (char)ReadUInt16();
        public short ReadInt16() => BitConverterLE.ToInt16(Take(2));
        public ushort ReadUInt16() => (ushort)BitConverterLE.ToInt16(Take(2));
        public int ReadInt32() => Br(4).ReadInt32();
        public uint ReadUInt32() => Br(4).ReadUInt32();
        public long ReadInt64() => Br(8).ReadInt64();
        public ulong ReadUInt64() => Br(8).ReadUInt64();
        public float ReadSingle() => Br(4).ReadSingle();
        public double ReadDouble() => Br(8).ReadDouble();
        public decimal ReadDecimal() => Br(16).ReadDecimal();

        public string ReadString()
        {
            int n = ReadUInt16();
            return n == 0 ? "" : Encoding.UTF8.GetString(Take(n));
        }

        public byte[] ReadBytes(int count) => Take(count);
        public byte[] ReadBytesAndSize()
        {
            uint n = ReadPackedUInt32();
            return n == 0 ? new byte[0] : Take((int)n);
        }

        public uint ReadPackedUInt32()
        {
            ulong v = ReadPackedUInt64();
            if (v > uint.MaxValue) throw new IndexOutOfRangeException("NetworkReader: packed value too large for UInt32: " + v);
            return (uint)v;
        }
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            int shift = 0;
            while (true)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
                shift += 7;
                if (shift > 63) throw new IndexOutOfRangeException("NetworkReader: malformed packed integer");
            }
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public NetworkHash128 ReadNetworkHash128() => NetworkHash128.FromBytes(Take(16));

        public override string ToString() => "NetworkReader pos=" + pos + " len=" + data.Length;
    }

    static class BitConverterLE
    {
        public static short ToInt16(byte[] b) => (short)(b[0] | (b[1] << 8));
    }
}
