// Stand-in for Unity's UNet (UnityEngine.Networking), not the real engine: this host is the server, every
// spawned object gets a net id, and NetworkWriter / NetworkReader write and read real bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        uint id;
        public bool localPlayerAuthority;
        public NetworkInstanceId netId
        {
            get
            {
                // In this stub, the first read of netId hands out the next id and registers the
                // object for any object outside a prefab, even one never passed to Spawn. UNet
                // gives an id only when the object is spawned.
                if (id == 0 && gameObject && !gameObject.isPrefab) { id = ++NetworkServer.lastId; NetworkServer.objects[id] = gameObject; }
                return new NetworkInstanceId(id);
            }
        }
        public bool isServer => NetworkServer.active;
        /// <summary>
        /// Both client and authority checks are fixed at true in this stub, whatever the connection
        /// state, while UNet computes them from the network state.
        /// </summary>
        public bool isClient => true;
        public bool hasAuthority => true;
    }

    public static class NetworkServer
    {
        internal static uint lastId;
        internal static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
        public static bool active = true;
        public static void Spawn(GameObject obj)
        {
            if (!obj) return;
            var identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            _ = identity.netId;
        }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
        public static GameObject FindLocalObject(NetworkInstanceId id) => objects.TryGetValue(id.Value, out var go) && go ? go : null;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId id) => NetworkServer.FindLocalObject(id);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint bits) => syncVarDirtyBits |= bits;
        NetworkIdentity Identity => GetComponent<NetworkIdentity>() ?? gameObject.AddComponent<NetworkIdentity>();
        public NetworkInstanceId netId => Identity.netId;
        public bool isServer => NetworkServer.active;
        public bool isClient => true;
        public bool hasAuthority => true;
        public bool localPlayerAuthority => true;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(byte v) => writer.Write(v);
        public void Write(bool v) => writer.Write(v);
        public void Write(int v) => writer.Write(v);
        public void Write(float v) => writer.Write(v);
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(NetworkInstanceId id) => WritePackedUInt32(id.Value);
        public void Write(GameObject go)
        {
            var identity = go ? go.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(identity ? identity.netId.Value : 0u);
        }
        public void WritePackedUInt32(uint v)
        {
            do { byte b = (byte)(v & 0x7F); v >>= 7; if (v != 0) b |= 0x80; writer.Write(b); } while (v != 0);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(new NetworkInstanceId(ReadPackedUInt32()));
        public uint ReadPackedUInt32()
        {
            uint v = 0; int shift = 0; byte b;
            do { b = reader.ReadByte(); v |= (uint)(b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
            return v;
        }
    }

}
