// Stand-in for the game's network layer: ZNet, ZRpc and ZDOs over one loopback TCP connection
// per client (server and client are two processes). Packets: int32 length, method name, typed args.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Gives other values than the game's GetStableHashCode for the same string, so hashes of prefab or
/// variable names taken here do not match the hashes the game uses.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0L);
    public long UserID;
    public long ID;

    public ZDOID(long userID, long id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0L;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode() * 31;
}

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal long m_owner;
    internal bool m_dirty = true;
    internal bool m_forward;
    internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public int GetPrefab() => m_prefab;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public long GetLong(string name, long def = 0L) => GetLong(name.GetStableHashCode(), def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public float GetFloat(string name, float def = 0f) => GetFloat(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);

    private void SetValue(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out object old) && Equals(old, value)) return;
        m_values[hash] = value;
        m_dirty = true;
    }

    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, string value) => SetValue(hash, value ?? "");
    public void Set(int hash, bool value) => SetValue(hash, value);
    public void Set(string name, long value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, int value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, float value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, string value) => SetValue(name.GetStableHashCode(), value ?? "");
    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value);

    internal byte[] Pack()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(m_uid.UserID);
        w.Write(m_uid.ID);
        w.Write(m_prefab);
        w.Write(m_values.Count);
        foreach (KeyValuePair<int, object> kv in m_values)
        {
            w.Write(kv.Key);
            ZRpc.WriteArg(w, kv.Value);
        }
        return ms.ToArray();
    }

    internal static ZDO Unpack(byte[] data, long owner)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(data));
        ZDO z = new ZDO { m_uid = new ZDOID(r.ReadInt64(), r.ReadInt64()), m_prefab = r.ReadInt32(), m_owner = owner };
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int key = r.ReadInt32();
            z.m_values[key] = ZRpc.ReadArg(r);
        }
        return z;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    internal readonly long m_sessionID;
    private long m_nextID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    internal readonly List<ZDOID> m_destroyed = new List<ZDOID>();

    internal ZDOMan()
    {
        m_sessionID = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)) + 1;
        instance = this;
    }

    internal ZDO CreateNewZDO(int prefab)
    {
        ZDO z = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextID), m_prefab = prefab, m_owner = m_sessionID };
        z.m_forward = ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.m_connected;
        m_objects[z.m_uid] = z;
        return z;
    }

    internal void Put(ZDO z) => m_objects[z.m_uid] = z;
    internal ICollection<ZDO> All() => m_objects.Values;

    internal void DestroyZDO(ZDO z)
    {
        if (z == null || !m_objects.Remove(z.m_uid)) return;
        if (z.m_forward) m_destroyed.Add(z.m_uid);
    }

    internal void DestroyZDO(ZDOID id)
    {
        if (m_objects.TryGetValue(id, out ZDO z)) DestroyZDO(z);
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO z) ? z : null;

    public List<ZDO> GetPortalList()
    {
        List<ZDO> list = new List<ZDO>();
        List<int> portals = Game.instance != null ? Game.instance.PortalPrefabHash : null;
        if (portals == null) return list;
        foreach (ZDO z in m_objects.Values)
            if (portals.Contains(z.m_prefab)) list.Add(z);
        return list;
    }

    // Looks at up to 100 objects a call from index on; true when every object was seen.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = new List<ZDO>(m_objects.Values);
        int end = Math.Min(all.Count, index + 100);
        for (; index < end; index++)
            if (all[index].m_prefab == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;
        if (ZDOMan.instance == null) return;
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        m_zdo = ZDOMan.instance.CreateNewZDO((cut > 0 ? name.Substring(0, cut) : name).Trim().GetStableHashCode());
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZSocket
{
    internal readonly Socket m_socket;
    internal string m_hostName;

    internal ZSocket(Socket socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_hostName = socket.RemoteEndPoint != null ? socket.RemoteEndPoint.ToString() : "";
    }

    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    private readonly MemoryStream m_in = new MemoryStream();
    private readonly byte[] m_buf = new byte[65536];
    internal bool m_closing;
    internal bool m_closed;

    internal ZRpc(Socket socket) { m_socket = new ZSocket(socket); }

    public ZSocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => Add(name, 0, (r, a) => f(r));
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, 1, (r, a) => f(r, Arg<T>(a[0])));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, 2, (r, a) => f(r, Arg<T>(a[0]), Arg<U>(a[1])));
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) =>
        Add(name, 3, (r, a) => f(r, Arg<T>(a[0]), Arg<U>(a[1]), Arg<V>(a[2])));

    private void Add(string name, int count, Action<ZRpc, object[]> f)
    {
        m_functions[name] = (r, a) =>
        {
            if (a.Length != count) throw new ArgumentException(name + " takes " + count + " arguments, got " + a.Length);
            f(r, a);
        };
    }

    private static T Arg<T>(object v) => v is T t ? t : (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_closed || m_closing) return;
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(0);
        w.Write(method);
        w.Write((byte)parameters.Length);
        foreach (object p in parameters) WriteArg(w, p);
        byte[] data = ms.ToArray();
        BitConverter.GetBytes(data.Length - 4).CopyTo(data, 0);
        try { m_socket.m_socket.Send(data); }
        catch (Exception e) { System.Console.Out.WriteLine("ZRpc: send " + method + " failed: " + e.Message); m_closed = true; }
    }

    /// <summary>
    /// Only these seven types can be sent, and anything else, null included, throws; the game's
    /// ZRpc also carries types such as ZPackage, ZDOID and Vector3.
    /// </summary>
    internal static void WriteArg(BinaryWriter w, object p)
    {
        switch (p)
        {
            case string s: w.Write((byte)0); w.Write(s); break;
            case int i: w.Write((byte)1); w.Write(i); break;
            case long l: w.Write((byte)2); w.Write(l); break;
            case bool b: w.Write((byte)3); w.Write(b); break;
            case float f: w.Write((byte)4); w.Write(f); break;
            case double d: w.Write((byte)5); w.Write(d); break;
            case byte[] a: w.Write((byte)6); w.Write(a.Length); w.Write(a); break;
            default: throw new ArgumentException("ZRpc cannot send " + (p == null ? "null" : p.GetType().Name));
        }
    }

    internal static object ReadArg(BinaryReader r)
    {
        switch (r.ReadByte())
        {
            case 0: return r.ReadString();
            case 1: return r.ReadInt32();
            case 2: return r.ReadInt64();
            case 3: return r.ReadBoolean();
            case 4: return r.ReadSingle();
            case 5: return r.ReadDouble();
            case 6: return r.ReadBytes(r.ReadInt32());
            default: throw new InvalidDataException("bad argument type");
        }
    }

    // Reads what arrived and runs the handlers of the whole packets; false once the other side closed.
    internal bool Update()
    {
        if (m_closed) return false;
        Socket s = m_socket.m_socket;
        bool eof = false;
        try
        {
            while (s.Poll(0, SelectMode.SelectRead))
            {
                int n = s.Available > 0 ? s.Receive(m_buf, 0, Math.Min(s.Available, m_buf.Length), SocketFlags.None) : 0;
                if (n <= 0) { eof = true; break; }
                m_in.Seek(0, SeekOrigin.End);
                m_in.Write(m_buf, 0, n);
            }
        }
        catch (SocketException) { eof = true; }
        byte[] all = m_in.ToArray();
        int pos = 0;
        while (!m_closing && all.Length - pos >= 4)
        {
            int len = BitConverter.ToInt32(all, pos);
            if (all.Length - pos - 4 < len) break;
            BinaryReader r = new BinaryReader(new MemoryStream(all, pos + 4, len));
            pos += 4 + len;
            string method = r.ReadString();
            object[] args = new object[r.ReadByte()];
            for (int i = 0; i < args.Length; i++) args[i] = ReadArg(r);
            if (!m_functions.TryGetValue(method, out Action<ZRpc, object[]> f))
            {
                System.Console.Out.WriteLine("ZRpc: no handler for " + method + ", ignored");
                continue;
            }
            try { f(this, args); }
            catch (Exception e) { System.Console.Out.WriteLine("ZRpc: " + method + " failed: " + (e.InnerException ?? e).Message); }
        }
        m_in.SetLength(0);
        if (!m_closing) m_in.Write(all, pos, all.Length - pos);
        if (eof) m_closed = true;
        return !eof;
    }

    // Sends what was queued, then stops sending; the socket closes once the other side closed too.
    internal void BeginClose()
    {
        if (m_closing || m_closed) return;
        m_closing = true;
        try { m_socket.m_socket.Shutdown(SocketShutdown.Send); }
        catch (SocketException) { }
    }

    internal void Close()
    {
        m_closed = true;
        try { m_socket.m_socket.Close(); }
        catch (Exception) { }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    internal bool m_ready;

    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal static string s_connectionError = "";
    private bool m_isServer = true;
    private bool m_dedicated;
    private string m_connectHost;
    private int m_port = 2456;
    private string m_name = "Player";
    private string m_hostName;
    internal bool m_connected;
    private TcpListener m_listener;
    private TcpClient m_connecting;
    private Task m_connectTask;
    private DateTime m_connectUntil;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<(ZRpc rpc, DateTime until)> m_closing = new List<(ZRpc, DateTime)>();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        string[] args = GameMain.Args ?? new string[0];
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "-server") m_dedicated = true;
            else if (args[i] == "-connect" && next != null) { m_connectHost = next; m_isServer = false; i++; }
            else if (args[i] == "-port" && next != null) { m_port = int.Parse(next); i++; }
            else if (args[i] == "-name" && next != null) { m_name = next; i++; }
            else if (args[i] == "-id" && next != null) { m_hostName = next; i++; }
        }
        if (m_hostName == null) m_hostName = m_name;
        if (!m_isServer)
        {
            m_dedicated = false;
            m_connectUntil = DateTime.UtcNow.AddSeconds(10);
            System.Console.Out.WriteLine("ZNet: client connecting to " + m_connectHost);
            return;
        }
        m_listener = new TcpListener(IPAddress.Loopback, m_port);
        m_listener.Start();
        System.Console.Out.WriteLine("ZNet: " + (m_dedicated ? "dedicated server" : "host") + " listening on 127.0.0.1:" + m_port);
    }

    private void Update()
    {
        if (m_listener != null)
        {
            while (m_listener.Pending()) AddPeer(m_listener.AcceptSocket());
        }
        else if (m_connectUntil != DateTime.MinValue)
            UpdateConnect();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_rpc.Update() || !m_peers.Contains(peer)) continue;
            RemovePeer(peer);
            peer.m_rpc.Close();
            if (!m_isServer)
                ConnectError(peer.m_ready ? "Disconnected: the server closed the connection." :
                    "Connection failed: the server closed the connection.");
        }
        for (int i = m_closing.Count - 1; i >= 0; i--)
        {
            if (m_closing[i].rpc.Update() && DateTime.UtcNow < m_closing[i].until) continue;
            m_closing[i].rpc.Close();
            m_closing.RemoveAt(i);
        }
        // Only a client sends objects, and only those it created while connected (m_forward),
        // together with their removals; the server never sends ZDO data back, while the game's
        // ZDOMan syncs objects between all peers both ways.
        if (!m_isServer && m_connected && m_peers.Count > 0) SendZDOs(m_peers[0].m_rpc);
    }

    private void UpdateConnect()
    {
        if (m_connectTask == null)
        {
            int colon = m_connectHost.LastIndexOf(':');
            string host = colon > 0 ? m_connectHost.Substring(0, colon) : m_connectHost;
            int port = colon > 0 ? int.Parse(m_connectHost.Substring(colon + 1)) : m_port;
            m_connecting = new TcpClient();
            m_connectTask = m_connecting.ConnectAsync(host == "localhost" ? "127.0.0.1" : host, port);
        }
        if (!m_connectTask.IsCompleted) return;
        if (m_connectTask.Status == TaskStatus.RanToCompletion)
        {
            m_connectTask = null;
            m_connectUntil = DateTime.MinValue;
            ZNetPeer peer = AddPeer(m_connecting.Client);
            peer.m_rpc.Invoke("PeerInfo", m_name, ZDOMan.instance.m_sessionID, m_hostName);
            return;
        }
        m_connecting.Dispose();
        m_connectTask = null;
        if (DateTime.UtcNow > m_connectUntil)
        {
            m_connectUntil = DateTime.MinValue;
            ConnectError("Connection failed: no server at " + m_connectHost + ".");
        }
    }

    private ZNetPeer AddPeer(Socket socket)
    {
        ZNetPeer peer = new ZNetPeer(new ZRpc(socket));
        m_peers.Add(peer);
        System.Console.Out.WriteLine("ZNet: connection " + socket.RemoteEndPoint);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<string, long, string>("PeerInfo", (rpc, name, uid, hostName) =>
        {
            ZNetPeer p = GetPeer(rpc);
            if (p == null) return;
            p.m_playerName = name;
            p.m_uid = uid;
            rpc.GetSocket().m_hostName = hostName;
            RPC_PeerInfo(rpc, name, uid, hostName);
            if (m_isServer && !p.IsReady() && m_peers.Contains(p))
            {
                System.Console.Out.WriteLine("ZNet: " + name + " (" + hostName + ") refused");
                Disconnect(p);
            }
        });
        if (!m_isServer) return;
        peer.m_rpc.Register<long, long>("CharacterID", (rpc, user, id) =>
        {
            ZNetPeer p = GetPeer(rpc);
            if (p != null) p.m_characterID = new ZDOID(user, id);
        });
        peer.m_rpc.Register<byte[]>("ZDOData", (rpc, data) =>
        {
            ZNetPeer p = GetPeer(rpc);
            if (p != null && p.IsReady()) ZDOMan.instance.Put(ZDO.Unpack(data, p.m_uid));
        });
        peer.m_rpc.Register<long, long>("ZDODestroy", (rpc, user, id) => ZDOMan.instance.DestroyZDO(new ZDOID(user, id)));
    }

    // Both sides: the server lets a client in and answers with its own PeerInfo; the client,
    // let in, spawns its player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, string name, long uid, string hostName)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        // Every peer that sends PeerInfo is let in here, with none of the version, password or ban
        // checks that the game's ZNet makes before a peer is accepted.
        peer.m_ready = true;
        if (m_isServer)
        {
            System.Console.Out.WriteLine("ZNet: " + name + " (" + hostName + ") joined");
            rpc.Invoke("PeerInfo", m_dedicated ? "Server" : m_name, ZDOMan.instance.m_sessionID, m_hostName);
            return;
        }
        m_connected = true;
        System.Console.Out.WriteLine("ZNet: connected to " + m_connectHost);
        GameMain.SpawnLocalPlayer();
        ZNetView nv = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid()) return;
        rpc.Invoke("CharacterID", nv.GetZDO().m_uid.UserID, nv.GetZDO().m_uid.ID);
    }

    private void SendZDOs(ZRpc rpc)
    {
        foreach (ZDO z in ZDOMan.instance.All())
        {
            if (!z.m_forward || !z.m_dirty) continue;
            z.m_dirty = false;
            rpc.Invoke("ZDOData", z.Pack());
        }
        foreach (ZDOID id in ZDOMan.instance.m_destroyed) rpc.Invoke("ZDODestroy", id.UserID, id.ID);
        ZDOMan.instance.m_destroyed.Clear();
    }

    private void ConnectError(string text)
    {
        s_connectionError = text;
        System.Console.Out.WriteLine("ZNet: " + text);
        FejdStartup fs = FejdStartup.instance != null ? FejdStartup.instance : new GameObject("FejdStartup").AddComponent<FejdStartup>();
        fs.ShowConnectError();
        System.Console.Out.WriteLine(fs.m_connectionFailedError.text);
    }

    private void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (m_isServer && !peer.m_characterID.IsNone()) ZDOMan.instance.DestroyZDO(peer.m_characterID);
        System.Console.Out.WriteLine("ZNet: " + (peer.m_playerName.Length > 0 ? peer.m_playerName : m_isServer ? "a peer" : "the server") + " disconnected");
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Contains(peer)) return;
        RemovePeer(peer);
        peer.m_rpc.BeginClose();
        m_closing.Add((peer.m_rpc, DateTime.UtcNow.AddSeconds(2)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Close();
        foreach ((ZRpc rpc, DateTime until) c in m_closing) c.rpc.Close();
        m_peers.Clear();
        m_closing.Clear();
        if (m_listener != null) m_listener.Stop();
        if (instance == this) instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZRpc GetServerRPC() => !m_isServer && m_peers.Count > 0 ? m_peers[0].m_rpc : null;

    public bool IsAdmin(string hostName)
    {
        // Reads adminlist.txt from the working folder on every call and matches whole trimmed
        // lines against the host name; the game's ZNet keeps its admin list loaded in memory
        // instead.
        if (string.IsNullOrEmpty(hostName) || !File.Exists("adminlist.txt")) return false;
        foreach (string line in File.ReadAllLines("adminlist.txt"))
            if (line.Trim() == hostName) return true;
        return false;
    }
}

public class FejdStartup : MonoBehaviour
{
    public class ErrorText
    {
        public string text = "";
    }

    public static FejdStartup instance;
    public ErrorText m_connectionFailedError = new ErrorText();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ShowConnectError()
    {
        m_connectionFailedError.text = ZNet.s_connectionError;
    }
}
