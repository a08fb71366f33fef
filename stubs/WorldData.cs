/*
 * Stand-in for the game's world data: the byte package (ZPackage), world objects (ZDO) with their
 * ids, owners and revisions, the keyed values kept apart per object (ZDOExtraData), the object
 * registry (ZDOMan), the well-known value keys (ZDOVars) and the stable string hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same hash on every run and machine, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i + 1 < text.Length) hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(uint value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(ushort value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    /// <summary>
    /// A null string is written as an empty one here, whereas the game's package hands the string
    /// straight to BinaryWriter, which throws on null.
    /// </summary>
    public void Write(string value) => _writer.Write(value ?? "");
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Quaternion q) { _writer.Write(q.x); _writer.Write(q.y); _writer.Write(q.z); _writer.Write(q.w); }

    /// <summary>A four-byte length, then the bytes.</summary>
    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public ushort ReadUShort() => _reader.ReadUInt16();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public byte[] ReadByteArray()
    {
        int length = _reader.ReadInt32();
        // A negative length or one running past the end throws EndOfStreamException here before
        // any bytes are read, whereas the game's package passes the length straight to
        // BinaryReader.ReadBytes.
        if (length < 0 || length > _stream.Length - _stream.Position) throw new EndOfStreamException("byte array past the end of the package");
        return _reader.ReadBytes(length);
    }

    public int Size() => (int)_stream.Length;
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int position) => _stream.Position = position;
    public byte[] GetArray() => _stream.ToArray();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userId, uint id) { UserID = userId; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public sealed class FastIterableKeyValues<TKey, TValue>
{
    private readonly List<KeyValuePair<TKey, TValue>> _pairs = new List<KeyValuePair<TKey, TValue>>();

    public int Count => _pairs.Count;
    public KeyValuePair<TKey, TValue> this[int index] => _pairs[index];

    public bool TryGetValue(TKey key, out TValue value)
    {
        int index = _pairs.FindIndex(pair => EqualityComparer<TKey>.Default.Equals(pair.Key, key));
        value = index < 0 ? default : _pairs[index].Value;
        return index >= 0;
    }

    public void Set(TKey key, TValue value)
    {
        int index = _pairs.FindIndex(pair => EqualityComparer<TKey>.Default.Equals(pair.Key, key));
        if (index < 0) _pairs.Add(new KeyValuePair<TKey, TValue>(key, value));
        else _pairs[index] = new KeyValuePair<TKey, TValue>(key, value);
    }

    public bool Remove(TKey key) => _pairs.RemoveAll(pair => EqualityComparer<TKey>.Default.Equals(pair.Key, key)) > 0;
}

/// <summary>
/// The keyed values of every world object, held apart from the object under its id.
/// </summary>
public static class ZDOExtraData
{
    private sealed class Values
    {
        internal readonly FastIterableKeyValues<int, float> Floats = new();
        internal readonly FastIterableKeyValues<int, Vector3> Vecs = new();
        internal readonly FastIterableKeyValues<int, Quaternion> Quats = new();
        internal readonly FastIterableKeyValues<int, int> Ints = new();
        internal readonly FastIterableKeyValues<int, long> Longs = new();
        internal readonly FastIterableKeyValues<int, string> Strings = new();
        internal readonly FastIterableKeyValues<int, byte[]> ByteArrays = new();
        internal readonly FastIterableKeyValues<int, int> ConnectionHashes = new();
    }

    private static readonly Dictionary<ZDOID, Values> Data = new();

    private static Values Of(ZDOID id)
    {
        if (!Data.TryGetValue(id, out Values values)) Data[id] = values = new Values();
        return values;
    }

    public static void GetData(ZDOID id, out FastIterableKeyValues<int, float> floats, out FastIterableKeyValues<int, Vector3> vecs,
        out FastIterableKeyValues<int, Quaternion> quats, out FastIterableKeyValues<int, int> ints, out FastIterableKeyValues<int, long> longs,
        out FastIterableKeyValues<int, string> strings, out FastIterableKeyValues<int, byte[]> byteArrays, out FastIterableKeyValues<int, int> connections)
    {
        Values values = Of(id);
        floats = values.Floats; vecs = values.Vecs; quats = values.Quats; ints = values.Ints;
        longs = values.Longs; strings = values.Strings; byteArrays = values.ByteArrays; connections = values.ConnectionHashes;
    }

    public static bool RemoveFloat(ZDOID id, int key) => Of(id).Floats.Remove(key);
    public static bool RemoveVec3(ZDOID id, int key) => Of(id).Vecs.Remove(key);
    public static bool RemoveQuaternion(ZDOID id, int key) => Of(id).Quats.Remove(key);
    public static bool RemoveInt(ZDOID id, int key) => Of(id).Ints.Remove(key);
    public static bool RemoveLong(ZDOID id, int key) => Of(id).Longs.Remove(key);
    public static bool RemoveString(ZDOID id, int key) => Of(id).Strings.Remove(key);
    public static bool RemoveByteArray(ZDOID id, int key) => Of(id).ByteArrays.Remove(key);

    /// <summary>Frees every value of the object.</summary>
    public static void Release(ZDOID id) => Data.Remove(id);
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private int _prefab;
    private long _owner;
    private Vector3 _position;

    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }

    public void Init() { _prefab = 0; _owner = 0; _position = Vector3.zero; OwnerRevision = 0; DataRevision = 0; }

    /// <summary>Releases the object's keyed values.</summary>
    public void Reset() { ZDOExtraData.Release(m_uid); Init(); }

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) { _prefab = prefab; IncreaseDataRevision(); }
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) { _position = position; IncreaseDataRevision(); }

    public long GetOwner() => _owner;
    public bool IsOwner() => _owner == ZNet.GetUID();

    /// <summary>A new owner raises the owner revision by one.</summary>
    public void SetOwner(long uid)
    {
        if (_owner == uid) return;
        _owner = uid;
        OwnerRevision++;
        ZDOMan.instance?.Changed(this);
    }

    /// <summary>Sets the owner and revisions as another peer reported them, without counting a change.</summary>
    public void SetOwnerInternal(long uid, ushort ownerRevision, uint dataRevision)
    {
        _owner = uid; OwnerRevision = ownerRevision; DataRevision = dataRevision;
    }

    private void IncreaseDataRevision()
    {
        DataRevision++;
        ZDOMan.instance?.Changed(this);
    }

    private FastIterableKeyValues<int, T> Values<T>()
    {
        ZDOExtraData.GetData(m_uid, out var floats, out var vecs, out var quats, out var ints, out var longs, out var strings, out var bytes, out _);
        object found = typeof(T) == typeof(float) ? floats : typeof(T) == typeof(Vector3) ? vecs : typeof(T) == typeof(Quaternion) ? quats
            : typeof(T) == typeof(int) ? ints : typeof(T) == typeof(long) ? longs : typeof(T) == typeof(string) ? strings : (object)bytes;
        return (FastIterableKeyValues<int, T>)found;
    }

    private T Get<T>(int hash, T fallback) => Values<T>().TryGetValue(hash, out T value) ? value : fallback;

    private void SetValue<T>(int hash, T value)
    {
        FastIterableKeyValues<int, T> values = Values<T>();
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values.Set(hash, value);
        IncreaseDataRevision();
    }

    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0) => Get(hash, def);
    public long GetLong(string key, long def = 0) => Get(key.GetStableHashCode(), def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def ? 1 : 0) != 0;
    public bool GetBool(string key, bool def = false) => GetBool(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => Get(key.GetStableHashCode(), def);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def);

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(string key, long value) => SetValue(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => SetValue(key.GetStableHashCode(), value ? 1 : 0);
    public void Set(string key, string value) => SetValue(key.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);

    /// <summary>Prefab, position and every keyed value, each kind sorted by key.</summary>
    public void Serialize(ZPackage package)
    {
        package.Write(_prefab);
        package.Write(_position);
        ZDOExtraData.GetData(m_uid, out var floats, out var vecs, out var quats, out var ints, out var longs, out var strings, out var bytes, out _);
        WriteAll(package, floats, package.Write);
        WriteAll(package, vecs, package.Write);
        WriteAll(package, quats, package.Write);
        WriteAll(package, ints, package.Write);
        WriteAll(package, longs, package.Write);
        WriteAll(package, strings, package.Write);
        WriteAll(package, bytes, package.Write);
    }

    private static void WriteAll<T>(ZPackage package, FastIterableKeyValues<int, T> values, Action<T> write)
    {
        var sorted = Enumerable.Range(0, values.Count).Select(i => values[i]).OrderBy(pair => pair.Key).ToList();
        package.Write(sorted.Count);
        foreach (var pair in sorted) { package.Write(pair.Key); write(pair.Value); }
    }

    /// <summary>Reads what Serialize wrote; values already held under the same keys are overwritten.</summary>
    public void Deserialize(ZPackage package)
    {
        _prefab = package.ReadInt();
        _position = package.ReadVector3();
        ZDOExtraData.GetData(m_uid, out var floats, out var vecs, out var quats, out var ints, out var longs, out var strings, out var bytes, out _);
        ReadAll(package, floats, package.ReadSingle);
        ReadAll(package, vecs, package.ReadVector3);
        ReadAll(package, quats, package.ReadQuaternion);
        ReadAll(package, ints, package.ReadInt);
        ReadAll(package, longs, package.ReadLong);
        ReadAll(package, strings, package.ReadString);
        ReadAll(package, bytes, package.ReadByteArray);
    }

    private static void ReadAll<T>(ZPackage package, FastIterableKeyValues<int, T> values, Func<T> read)
    {
        int count = package.ReadInt();
        for (int i = 0; i < count; i++) { int key = package.ReadInt(); values.Set(key, read()); }
    }
}

/// <summary>
/// Every world object this side knows, by id. Changed objects that this side owns are queued for
/// the network to send.
/// </summary>
public sealed class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private readonly Dictionary<ZDOID, ZDO> _objects = new();
    private readonly long _sessionId;
    private uint _nextId;
    internal readonly HashSet<ZDO> Dirty = new();

    public ZDOMan(long sessionId) { _sessionId = sessionId; instance = this; }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(_sessionId, ++_nextId) };
        _objects[zdo.m_uid] = zdo;
        zdo.SetPrefab(prefab);
        zdo.SetPosition(position);
        zdo.SetOwner(_sessionId);
        return zdo;
    }

    /// <summary>Adds an object that another side made, or returns the one held.</summary>
    public ZDO GetOrAdd(ZDOID id, out bool added)
    {
        added = !_objects.TryGetValue(id, out ZDO zdo);
        if (added) _objects[id] = zdo = new ZDO { m_uid = id };
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!_objects.Remove(zdo.m_uid)) return;
        Dirty.Remove(zdo);
        if (zdo.IsOwner()) Destroyed.Add(zdo.m_uid);
        zdo.Reset();
    }

    internal readonly List<ZDOID> Destroyed = new();

    internal void Changed(ZDO zdo)
    {
        if (_objects.ContainsKey(zdo.m_uid)) Dirty.Add(zdo);
    }

    public IEnumerable<ZDO> Objects => _objects.Values;
}
