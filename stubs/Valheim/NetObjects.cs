// Stand-in for Valheim (assembly_valheim), written for JallaFen: ZPackage, ZDO, ZNetView and ZNetScene (one local session, no network). Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(string base64)
        : this()
    {
        if (!string.IsNullOrEmpty(base64))
        {
            Load(Convert.FromBase64String(base64));
        }
    }

    public ZPackage(byte[] data)
        : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64()
    {
        return Convert.ToBase64String(GetArray());
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(long data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }
}

// One networked object's data. Every Set that changes a value raises DataRevision, as in Valheim.
public class ZDO
{
    // The one session of this stand-in: every ZDO made here is owned by it.
    internal static readonly long LocalSession = 1L + (DateTime.UtcNow.Ticks & 0x7FFFFFFFL);

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public uint DataRevision { get; set; }

    public uint OwnerRevision { get; set; }

    internal ZDO(Vector3 position, int prefab)
    {
        m_position = position;
        m_prefab = prefab;
        m_owner = LocalSession;
    }

    public void IncreaseDataRevision()
    {
        DataRevision++;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        if (m_prefab != prefab)
        {
            m_prefab = prefab;
            IncreaseDataRevision();
        }
    }

    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            m_owner = uid;
            OwnerRevision++;
        }
    }

    public bool IsOwner()
    {
        return m_owner == LocalSession;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    /// <summary>
    /// Unlike the Set methods, a new rotation does not raise DataRevision here, while Valheim's
    /// SetRotation does.
    /// </summary>
    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
        {
            return;
        }
        values[hash] = value;
        IncreaseDataRevision();
    }

    private static T Read<T>(Dictionary<int, T> values, int hash, T defaultValue)
    {
        return values.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        Store(m_floats, hash, value);
    }

    public void Set(string name, int value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, int value)
    {
        Store(m_ints, hash, value);
    }

    public void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    public void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        Store(m_longs, hash, value);
    }

    public void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, string value)
    {
        Store(m_strings, hash, value ?? "");
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return Read(m_floats, hash, defaultValue);
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return Read(m_ints, hash, defaultValue);
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return Read(m_ints, hash, defaultValue ? 1 : 0) != 0;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return Read(m_longs, hash, defaultValue);
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return Read(m_strings, hash, defaultValue);
    }
}

public class ZNetView : MonoBehaviour
{
    // While set, a new ZNetView does not start (no ZDO) and removes itself, as in Valheim: used when cloning models.
    public static bool m_forceDisableInit;

    // Set by ZNetScene.CreateObject so the object it spawns takes that ZDO instead of a new one.
    internal static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            Destroy(this);
            return;
        }
        int prefab = GetPrefabName().GetStableHashCode();
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = new ZDO(transform.position, prefab);
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.SetPrefab(prefab);
        if (ZNetScene.instance)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public string GetPrefabName()
    {
        return Utils.GetPrefabName(gameObject);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            Register(prefab);
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            Register(prefab);
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void Register(GameObject prefab)
    {
        if (prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (!m_namedPrefabs.ContainsKey(hash))
            {
                m_namedPrefabs.Add(hash, prefab);
            }
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, nview))
        {
            m_instances.Remove(zdo);
        }
    }

    // Spawns the object of a ZDO: its prefab at the ZDO's place, its ZNetView taking that ZDO. Spawned objects are
    // active even when the prefab is kept inactive (as prefabs built in code are).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        try
        {
            GameObject instance = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            instance.SetActive(true);
            return instance;
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }
}
