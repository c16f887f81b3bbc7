// Stand-in for the game's networking and world objects (ZDO, ZNetView, ZNetScene, ZNet, ZDOMan):
// one peer that owns everything, RPCs delivered to that peer, values kept by type and name hash.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that stays the same from run to run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
}

/// <summary>
/// A world object's saved state. A value is found only under the type it was set with.
/// </summary>
public class ZDO
{
    private static uint s_nextID = 1;
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    public ZDO()
    {
        m_uid = new ZDOID(ZDOMan.GetSessionID(), s_nextID++);
        m_owner = ZDOMan.GetSessionID();
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;

    private void SetValue<T>(int hash, T value) => m_values[(typeof(T), hash)] = value;

    private bool TryGet<T>(int hash, out T value)
    {
        bool found = m_values.TryGetValue((typeof(T), hash), out object stored);
        value = found ? (T)stored : default;
        return found;
    }

    private T Get<T>(int hash, T defaultValue) => TryGet(hash, out T value) ? value : defaultValue;

    public void Set(string name, int value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => SetValue(hash, value);
    public void Set(string name, float value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(string name, long value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => SetValue(hash, value);
    public void Set(string name, string value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(string name, byte[] value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => SetValue(name.GetStableHashCode(), value);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetInt(string name, out int value) => TryGet(name.GetStableHashCode(), out value);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetFloat(string name, out float value) => TryGet(name.GetStableHashCode(), out value);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, out bool value) => TryGet(name.GetStableHashCode(), out value);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetString(string name, out string value) => TryGet(name.GetStableHashCode(), out value);
    public byte[] GetByteArray(string name) => Get<byte[]>(name.GetStableHashCode(), null);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public class ZDOMan
{
    public static long s_sessionID = 1;

    public static long GetSessionID() => s_sessionID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double m_netTime;
    /// <summary>
    /// Every run is a server here, while the game sets this from how the session was started.
    /// </summary>
    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() => m_isServer;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

/// <summary>
/// Holds the prefabs by name and hash and the live networked objects by ZDOID.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);

    public void AddInstance(ZNetView view) => m_instances[view.GetZDO().m_uid] = view;

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;

    /// <summary>
    /// The ZDO is only unlinked from the view, while the game also destroys it through ZDOMan when
    /// it owns it, so other peers drop the object.
    /// </summary>
    public void Destroy(GameObject go)
    {
        if (go.TryGetComponent(out ZNetView view) && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO().m_uid);
            view.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_instances.Clear();
        instance = null;
    }
}

/// <summary>
/// Links a GameObject to its ZDO and delivers RPCs. With one peer, an RPC to everybody or to the
/// owner is handled here, with this peer's session as sender.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.Set("prefab", GetPrefabName());
        ZNetScene.instance?.AddInstance(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    public string GetPrefabName()
    {
        string prefab = m_zdo?.GetString("prefab", null) ?? gameObject.name;
        int clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? prefab : prefab.Substring(0, clone);
    }

    public void Register<T>(string name, Action<long, T> function)
    {
        m_functions[name] = (sender, args) => function(sender, (T)args[0]);
    }

    public void Register<T, U>(string name, Action<long, T, U> function)
    {
        m_functions[name] = (sender, args) => function(sender, (T)args[0], (U)args[1]);
    }

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<long, object[]> function))
        {
            function(ZDOMan.GetSessionID(), parameters);
        }
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(Everybody, method, parameters);
    }
}
