// Stand-in for the game's networking: ZNet, ZNetView, ZDO, ZDOID, ZPackage and ZRoutedRpc, as
// one peer with no connection (a routed call reaches this peer's own handlers), written for this
// project from the bundle's callers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;
    private long m_uid;

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1, long.MaxValue);
    }

    public bool IsServer() => m_isServer;

    // This peer's session id; 0 while no network runs.
    public static long GetUID() => instance != null ? instance.m_uid : 0L;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextID = 1;

    public ZDOID m_uid;
    private long m_owner;

    public ZDO()
    {
        m_uid = new ZDOID(ZNet.GetUID(), s_nextID++);
        m_owner = ZNet.GetUID();
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner() => m_owner == ZNet.GetUID();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    // Handlers by the method name's stable hash; each reads its arguments from the package.
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    /// <summary>
    /// The server flag is neither kept nor used here; this single peer routes calls the same way
    /// either way.
    /// </summary>
    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, package) => f(sender));
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, package) => f(sender, (T)Read(package, typeof(T))));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, package) => f(sender, (T)Read(package, typeof(T)), (U)Read(package, typeof(U))));
    }

    // Packs the arguments as the network would and hands them to this peer's handler, when the
    // call goes to everybody or to this peer.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage package = new ZPackage();
        foreach (object parameter in parameters) Write(package, parameter);
        long self = ZNet.GetUID();
        if (targetPeerID != Everybody && targetPeerID != self) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, ZPackage> function))
        {
            function(self, new ZPackage(package.GetArray()));
        }
    }

    /// <summary>
    /// Only these seven argument types can be sent here, and anything else, null included, throws;
    /// the game's routed calls also carry types such as Quaternion and ZDOID.
    /// </summary>
    private static void Write(ZPackage package, object value)
    {
        switch (value)
        {
            case int i: package.Write(i); break;
            case long l: package.Write(l); break;
            case float f: package.Write(f); break;
            case bool b: package.Write(b); break;
            case string s: package.Write(s); break;
            case Vector3 v: package.Write(v); break;
            case ZPackage p: package.Write(p); break;
            default: throw new ArgumentException("Cannot send a " + (value == null ? "null" : value.GetType().Name));
        }
    }

    private static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(long)) return package.ReadLong();
        if (type == typeof(float)) return package.ReadSingle();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(Vector3)) return package.ReadVector3();
        if (type == typeof(ZPackage)) return package.ReadPackage();
        throw new ArgumentException("Cannot read a " + type.Name);
    }
}
