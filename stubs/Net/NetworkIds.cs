// Stand-in for the engine's network ids (UnityEngine.Networking.NetworkInstanceId, NetworkHash128):
// plain values with equality.
using System;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;

        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static NetworkInstanceId Zero => new NetworkInstanceId(0);
        public bool IsEmpty() => m_Value == 0;

        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)m_Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public partial struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        readonly ulong lo, hi;
        NetworkHash128(ulong lo, ulong hi) { this.lo = lo; this.hi = hi; }

        public bool IsValid() => lo != 0 || hi != 0;
        public void Reset() { this = default; }

        public static NetworkHash128 Parse(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length > 32) text = text.Substring(0, 32);
            text = text.PadLeft(32, '0');
            return new NetworkHash128(Convert.ToUInt64(text.Substring(16, 16), 16), Convert.ToUInt64(text.Substring(0, 16), 16));
        }

        internal byte[] ToBytes()
        {
            var b = new byte[16];
            BitConverter.GetBytes(lo).CopyTo(b, 0);
            BitConverter.GetBytes(hi).CopyTo(b, 8);
            return b;
        }
        internal static NetworkHash128 FromBytes(byte[] b) => new NetworkHash128(BitConverter.ToUInt64(b, 0), BitConverter.ToUInt64(b, 8));

        public bool Equals(NetworkHash128 other) => lo == other.lo && hi == other.hi;
        public override bool Equals(object obj) => obj is NetworkHash128 o && Equals(o);
        public override int GetHashCode() => (lo ^ hi).GetHashCode();
        public static bool operator ==(NetworkHash128 a, NetworkHash128 b) => a.Equals(b);
        public static bool operator !=(NetworkHash128 a, NetworkHash128 b) => !a.Equals(b);
        public override string ToString() => hi.ToString("x16") + lo.ToString("x16");
    }
}
