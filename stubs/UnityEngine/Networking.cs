// Stand-in for the engine's multiplayer layer (UnityEngine.Networking) as a solo host runs it: the
// NetworkServer/NetworkClient flags, NetworkIdentity with a net id for each live networked object, and
// NetworkWriter/NetworkReader that write and read real little-endian bytes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId
    {
        private readonly uint m_Value;

        public NetworkInstanceId(uint value)
        {
            m_Value = value;
        }

        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);

        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.m_Value == m_Value;
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    // A networked object gets its net id when it first comes alive (a live instance of a networked prefab);
    // templates under an inactive holder have none.
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] private NetworkInstanceId m_NetId;

        public NetworkInstanceId netId => m_NetId;

        /// <summary>
        /// Gives the object the next id and registers it as soon as it wakes, with no spawn step;
        /// in Unity's networking the id stays empty until the server spawns the object.
        /// </summary>
        private void Awake()
        {
            m_NetId = new NetworkInstanceId(++NetworkServer.lastId);
            NetworkServer.objects[m_NetId] = this;
        }

        private void OnDestroy() => NetworkServer.objects.Remove(m_NetId);
    }

    public static class NetworkServer
    {
        internal static uint lastId;
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        /// <summary>
        /// Settable here, as is NetworkClient.active; in Unity both flags are read-only.
        /// </summary>
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetworkWriter()
        {
            w = new BinaryWriter(stream);
        }

        public byte[] ToArray() => stream.ToArray();
        public void Write(byte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        /// <summary>
        /// Writes the id as four fixed bytes, unlike Unity's writer, which packs it into a variable
        /// length; ReadNetworkId reads the same four bytes back.
        /// </summary>
        public void Write(NetworkInstanceId v) => w.Write(v.Value);

        public void Write(Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader r;

        public NetworkReader(byte[] buffer)
        {
            r = new BinaryReader(new MemoryStream(buffer ?? new byte[0]));
        }

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public int ReadInt32() => r.ReadInt32();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
    }
}
