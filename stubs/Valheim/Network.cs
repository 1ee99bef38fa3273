// Stand-in for the game's networking (ZDOID, ZDO, ZNetView, ZNetScene): one process, several peers.
// A ZDO is shared by reference between the copies that peers hold; nothing goes over a wire.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;
}

public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID(owner, ++s_nextId);
    }

    public ZDOID m_uid;
    public long m_owner;

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
}

public class ZNetView : MonoBehaviour
{
    private const long LocalPeer = 1, RemotePeer = 2;
    internal static readonly List<ZNetView> Instances = new List<ZNetView>();
    internal static ZDO s_handedZdo;
    private ZDO m_zdo;
    private long m_peer;

    private void Awake()
    {
        // A remote copy takes the ZDO handed to it; any other object creates one of its own peer.
        m_peer = s_handedZdo != null ? RemotePeer : LocalPeer;
        m_zdo = s_handedZdo ?? new ZDO(LocalPeer);
        s_handedZdo = null;
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && this;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_peer;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        var holder = new GameObject("VanillaPrefabs");
        holder.transform.SetParent(transform, false);
        holder.SetActive(false);
        m_prefabs.AddRange(VanillaContent.Build(holder.transform));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Destroys the object and every live copy that shares its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        foreach (ZNetView view in ZNetView.Instances.Where(v => zdo != null && v.GetZDO() == zdo).ToArray())
            UnityEngine.Object.Destroy(view.gameObject);
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Host: a remote peer's copy of the prefab, bound to an existing ZDO it does not own.</summary>
    public GameObject SpawnRemoteCopy(GameObject prefab, ZDO zdo)
    {
        ZNetView.s_handedZdo = zdo;
        return UnityEngine.Object.Instantiate(prefab);
    }
}
