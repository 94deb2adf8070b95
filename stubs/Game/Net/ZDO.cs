// Stand-in for the game's ZDO (a networked object's data), written from the plug-in's calls.
// Typed values by int key (string keys hashed with GetStableHashCode), position, prefab, owner.
// Every change marks the ZDO changed; ZDOMan sends changed ZDOs to the other peers.

using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    internal bool m_valid = true;

    /// <summary>
    /// Only these six kinds of value are kept in this stub; the game's ZDO stores more kinds,
    /// quaternions among them.
    /// </summary>
    private Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private Dictionary<int, Vector3> m_vec3s = new Dictionary<int, Vector3>();

    internal ZDO(ZDOID id)
    {
        m_uid = id;
    }

    public bool IsValid() => m_valid;

    private void Changed() => ZDOMan.instance?.MarkChanged(this);

    public void Set(int key, long value) { m_longs[key] = value; Changed(); }
    public void Set(int key, int value) { m_ints[key] = value; Changed(); }
    public void Set(int key, float value) { m_floats[key] = value; Changed(); }
    public void Set(int key, bool value) { m_ints[key] = value ? 1 : 0; Changed(); }
    public void Set(int key, string value) { m_strings[key] = value ?? ""; Changed(); }
    public void Set(int key, byte[] value) { m_byteArrays[key] = value ?? new byte[0]; Changed(); }
    public void Set(int key, Vector3 value) { m_vec3s[key] = value; Changed(); }

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public long GetLong(int key, long defaultValue = 0L) => m_longs.TryGetValue(key, out long v) ? v : defaultValue;
    public int GetInt(int key, int defaultValue = 0) => m_ints.TryGetValue(key, out int v) ? v : defaultValue;
    public float GetFloat(int key, float defaultValue = 0f) => m_floats.TryGetValue(key, out float v) ? v : defaultValue;
    public bool GetBool(int key, bool defaultValue = false) => m_ints.TryGetValue(key, out int v) ? v != 0 : defaultValue;
    public string GetString(int key, string defaultValue = "") => m_strings.TryGetValue(key, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => m_byteArrays.TryGetValue(key, out byte[] v) ? v : defaultValue;
    public Vector3 GetVec3(int key, Vector3 defaultValue) => m_vec3s.TryGetValue(key, out Vector3 v) ? v : defaultValue;

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        Changed();
    }

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        Changed();
    }

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        Changed();
    }

    // The whole ZDO, for the wire.
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_longs.Count);
        foreach (KeyValuePair<int, long> kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_floats.Count);
        foreach (KeyValuePair<int, float> kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (KeyValuePair<int, string> kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (KeyValuePair<int, byte[]> kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3s.Count);
        foreach (KeyValuePair<int, Vector3> kv in m_vec3s) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    // Replaces everything after the id (already read by the caller) with the wire's values; marks nothing changed.
    internal void Deserialize(ZPackage pkg)
    {
        // No data or owner revision is kept in this stub, so a received copy always overwrites the
        // local values; in the game, revision numbers decide which copy wins.
        m_owner = pkg.ReadLong();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_longs = new Dictionary<int, long>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        m_ints = new Dictionary<int, int>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        m_floats = new Dictionary<int, float>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        m_strings = new Dictionary<int, string>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        m_byteArrays = new Dictionary<int, byte[]>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_byteArrays[k] = pkg.ReadByteArray(); }
        m_vec3s = new Dictionary<int, Vector3>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_vec3s[k] = pkg.ReadVector3(); }
    }

    public override string ToString() => "ZDO " + m_uid;
}
