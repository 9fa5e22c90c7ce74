// Stand-in for the game's own types that src/ uses: characters, the hook projectile, the grappling point and
// the networked objects. Plain: no physics, damage or network.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0;
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;
}

public class Player : Character
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    private Character m_owner;

    public void Setup(Character owner) => m_owner = owner;

    // Called as the physics would when the projectile touches a collider. A hit on anything but a character
    // spawns m_spawnOnHit there for the owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        if (m_spawnOnHit == null || collider.GetComponentInParent<Character>() != null)
            return;
        GrapplingPoint point = Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity).GetComponent<GrapplingPoint>();
        if (point != null)
            point.Activate(m_owner);
    }

    // A projectile does not hit the one who fired it.
    private bool IsValidTarget(IDestructible destructible) => !ReferenceEquals(destructible, m_owner);

    public static GameObject FindHitObject(Collider collider) => collider.gameObject;
}

public class GrapplingPoint : MonoBehaviour
{
    public static GrapplingPoint m_localGrappler;

    // The share of the distance to the point that the owner is pulled each frame.
    public float m_pullFraction = 0.25f;
    private Character m_owner;

    // Declared on this class, as in the game, so that patches find it by name.
    private void Awake()
    {
    }

    private void Update()
    {
        if (m_owner != null)
            m_owner.transform.position += (transform.position - m_owner.transform.position) * m_pullFraction;
    }

    public void Activate(Character owner)
    {
        m_owner = owner;
        if (owner == Player.m_localPlayer)
            m_localGrappler = this;
    }

    // The hook does not attach to another grappling point.
    public bool CanAttach(GameObject target) => target.GetComponent<GrapplingPoint>() == null;

    public void Break(bool destroy)
    {
        if (m_localGrappler == this)
            m_localGrappler = null;
        m_owner = null;
        if (destroy)
            Destroy(gameObject);
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = default(ZDOID);
    public uint ID;

    public bool IsNone() => ID == 0;
}

public class ZDO
{
    private static uint lastId;
    public readonly ZDOID m_uid;
    public readonly long m_owner;
    public Vector3 m_position;
    private readonly Dictionary<string, ZDOID> ids = new Dictionary<string, ZDOID>();
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();

    internal ZDO(long owner, Vector3 position)
    {
        m_owner = owner;
        m_position = position;
        m_uid = new ZDOID { ID = ++lastId };
    }

    public void Set(string name, ZDOID id) => ids[name] = id;
    public void Set(int hash, Vector3 value) => vectors[hash] = value;
    public ZDOID GetZDOID(string name) => ids.TryGetValue(name, out ZDOID id) ? id : ZDOID.None;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vectors.TryGetValue(hash, out Vector3 value) ? value : defaultValue;
    public void SetPosition(Vector3 position) => m_position = position;
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO received;
    private ZDO m_zdo;
    private long m_peer;

    // Takes the ZDO that ZNetScene.CreateObject hands it, as the peer that receives it, or else makes one that
    // this peer owns.
    private void Awake()
    {
        m_peer = received == null ? ZNetScene.LocalPeer : ZNetScene.OtherPeer;
        m_zdo = received ?? new ZDO(m_peer, transform.position);
        ZNetScene.instance.instances[m_zdo.m_uid] = gameObject;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.m_owner == m_peer;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene
{
    // The peer that fires the hook here, and the one whose view CreateObject plays.
    internal const long LocalPeer = 1, OtherPeer = 2;
    public static ZNetScene instance = new ZNetScene();
    internal readonly Dictionary<ZDOID, GameObject> instances = new Dictionary<ZDOID, GameObject>();

    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out GameObject gameObject) ? gameObject : null;

    // Creates the object for a ZDO that came from the network, as another peer does.
    public GameObject CreateObject(GameObject prefab, ZDO zdo)
    {
        ZNetView.received = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.m_position, Quaternion.identity);
        }
        finally
        {
            ZNetView.received = null;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        int hash = 17;
        foreach (char c in text)
            hash = hash * 31 + c;
        return hash;
    }
}
