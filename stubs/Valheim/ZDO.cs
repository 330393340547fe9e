// Stand-in for the game (Valheim): a network object's data — typed values by key hash, position, owner.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    /// <summary>
    /// Every type shares this one map, so setting a hash with another type replaces the old value,
    /// unlike the game, which keeps each type's values apart.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;

    public ZDO() { }
    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;
    public Vector3 GetPosition() => m_position;
    internal void SetPosition(Vector3 pos) { m_position = pos; }
    internal Quaternion GetRotation() => m_rotation;
    internal void SetRotation(Quaternion rot) { m_rotation = rot; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    // The world file's record of this ZDO: id, prefab, position, rotation, then each value with its type.
    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<int, object> kv in m_values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: pkg.Write(0); pkg.Write(i); break;
                case long l: pkg.Write(1); pkg.Write(l); break;
                case float f: pkg.Write(2); pkg.Write(f); break;
                case bool b: pkg.Write(3); pkg.Write(b); break;
                default: pkg.Write(4); pkg.Write((string)kv.Value); break;
            }
        }
    }

    internal void Load(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadInt())
            {
                case 0: m_values[key] = pkg.ReadInt(); break;
                case 1: m_values[key] = pkg.ReadLong(); break;
                case 2: m_values[key] = pkg.ReadSingle(); break;
                case 3: m_values[key] = pkg.ReadBool(); break;
                default: m_values[key] = pkg.ReadString(); break;
            }
        }
    }

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}
