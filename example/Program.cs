// Plays the host's part: loads the plug-in as BepInEx does, then the game's hits and frames.
// Usage: dotnet run --project example -- [--configsync] NAME...
using System;
using System.Linq;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using EnemyGrapple;
using UnityEngine;
using Object = UnityEngine.Object;

// Acts as host and game for one run: it loads the plug-in, optionally with ConditionalConfigSync
// registered, prints what each ConfigSync received, then for each name argument fires a hook at a
// leg of a new creature and prints the outcome. The plug-in is constructed and sent Awake inside
// AddComponent, so the GUID has to be in PluginInfos before that call. Each attached point is also
// rebuilt from its ZDO as another peer would do it. Three frames then move and turn the creature,
// and one more frame after its death shows whether either point survives.
if (args.Contains("--configsync"))
    Chainloader.PluginInfos[EnemyGrapple.EnemyGrapple.ConfigSyncGuid] = new BepInEx.PluginInfo();
new GameObject("BepInEx_Manager").AddComponent<EnemyGrapple.EnemyGrapple>();
foreach (ConfigSync sync in ConfigSync.Instances)
{
    Console.WriteLine($"ConfigSync {sync.Name}: {sync.DisplayName} {sync.CurrentVersion}, minimum {sync.MinimumRequiredVersion}, mod required {sync.ModRequired}, lock {sync.LockingEntry.Key}");
    foreach (var entry in sync.Entries)
        Console.WriteLine($"  {entry.Key.Key}: {entry.Value}");
}

GameObject pointPrefab = new GameObject("GrapplingPoint");
pointPrefab.AddComponent<ZNetView>();
pointPrefab.AddComponent<GrapplingPoint>();
Player player = new GameObject("Player").AddComponent<Player>();
// GrapplingPoint.Activate stores a point in m_localGrappler only when its owner is this player,
// and that field is how the point is read back after the hit.
Player.m_localPlayer = player;

foreach (string name in args.Where(a => !a.StartsWith("--")))
{
    GameObject prefab = new GameObject(name);
    prefab.AddComponent<ZNetView>();
    prefab.AddComponent<Character>();
    GameObject creature = Object.Instantiate(prefab, new Vector3(0, 0, 10), Quaternion.identity);
    GameObject part = new GameObject("Leg");
    part.transform.parent = creature.transform;
    Collider collider = part.AddComponent<Collider>();
    // Reset for each name, since the frames of the previous creature pulled the player away from
    // the origin.
    player.transform.position = Vector3.zero;

    Projectile hook = new GameObject("GrapplingHook").AddComponent<Projectile>();
    hook.m_spawnOnHit = pointPrefab;
    hook.Setup(player);
    hook.OnHit(collider, new Vector3(0.5f, 1, 9));
    GrapplingPoint point = GrapplingPoint.m_localGrappler;
    bool attached = point != null && point.GetComponent<GrappleTargetFollower>() != null;
    Console.WriteLine($"{name} ({creature.name}): the hook {(attached ? $"attached at {point.transform.position}" : "did not attach")}");
    if (!attached)
        continue;

    ZDO zdo = point.GetComponent<ZNetView>().GetZDO();
    GameObject remote = ZNetScene.instance.CreateObject(pointPrefab, zdo);
    Console.WriteLine($"  another peer creates the point from its ZDO: it {(remote.GetComponent<GrappleTargetFollower>() != null ? "follows" : "does not follow")} the creature");
    for (int frame = 1; frame <= 3; frame++)
    {
        creature.transform.position += new Vector3(1, 0, 0);
        // The angle is set, not added, so the creature faces 30, 60 and 90 degrees about up on
        // frames one to three while stepping one unit along x each frame.
        creature.transform.rotation = Quaternion.AngleAxis(30 * frame, Vector3.up);
        MonoBehaviour.RunFrame();
        Console.WriteLine($"  frame {frame}: creature {creature.transform.position}, point {point.transform.position}, player {player.transform.position}, ZDO {zdo.m_position}, other peer's point {remote.transform.position}");
    }

    creature.GetComponent<Character>().m_health = 0;
    MonoBehaviour.RunFrame();
    Console.WriteLine($"  the creature dies: the grapple {(point == null ? "broke" : "held")}, the other peer's point {(remote == null ? "broke" : "stays")}");
}
