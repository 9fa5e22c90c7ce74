using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using EnemyGrapple;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Plugin = EnemyGrapple.EnemyGrapple;

// The stand-ins keep static state, so these tests share one class and run one at a time.
public class GrappleTests
{
    /// <summary>
    /// Takes all console output from the static constructor on, so the plug-in's log lines can be
    /// searched; it is never cleared, so it holds the output of every test that has run so far.
    /// </summary>
    private static readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Output of the first load alone, captured before the second load writes to the same log.
    /// </summary>
    private static readonly string loadLog;
    private static readonly Plugin plugin, syncedPlugin;
    private static readonly GameObject pointPrefab = new GameObject("GrapplingPoint");
    private static readonly Player player;
    /// <summary>
    /// With a creature at (0, 0, 10) and no rotation, this hit lies at the offset (0.5, 1, -1) from
    /// it.
    /// </summary>
    private static readonly Vector3 hitPoint = new Vector3(0.5f, 1, 9);

    // The host loads the plug-in once without ConditionalConfigSync, then once with it.
    static GrappleTests()
    {
        // Redirected before either load, since ManualLogSource writes its lines to the console.
        Console.SetOut(log);
        plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        loadLog = log.ToString();
        // Registered only after the first load has finished, so only the second load sees the
        // GUID, and the ConfigSync test expects exactly one instance as a result.
        Chainloader.PluginInfos[Plugin.ConfigSyncGuid] = new PluginInfo();
        syncedPlugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        pointPrefab.AddComponent<ZNetView>();
        pointPrefab.AddComponent<GrapplingPoint>();
        // Activate compares a point's owner with this player, and only then stores the point in
        // GrapplingPoint.m_localGrappler, which Hit returns.
        Player.m_localPlayer = player = new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>
    /// Bind on a key the plug-in already bound returns that existing entry and ignores the default
    /// passed here, so assigning Value changes the synced instance's own entry.
    /// </summary>
    private static void Set<T>(string key, T value) => syncedPlugin.Config.Bind("General", key, value, "").Value = value;

    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Character>();
        return prefab;
    }

    // A creature ahead of the player; its collider is on a child part.
    private static Collider Creature(string name)
    {
        // The clone is named with a "(Clone)" suffix, which the name assertions expect to be seen
        // past; the collider sits on a separate child with no Character, so it reaches the
        // creature only through GetComponentInParent.
        GameObject creature = Object.Instantiate(Prefab(name), new Vector3(0, 0, 10), Quaternion.identity);
        Collider leg = new GameObject("Leg").AddComponent<Collider>();
        leg.transform.parent = creature.transform;
        return leg;
    }

    private static Projectile Hook(Character owner)
    {
        Projectile hook = new GameObject("GrapplingHook").AddComponent<Projectile>();
        hook.m_spawnOnHit = pointPrefab;
        hook.Setup(owner);
        return hook;
    }

    // Breaks the last grapple, hits the collider and returns the local player's new grapple.
    private static GrapplingPoint Hit(Collider collider, Projectile hook = null)
    {
        // Break(true) clears m_localGrappler and destroys the old point, so a hit that attaches
        // nothing leaves null to return.
        if (GrapplingPoint.m_localGrappler != null)
            GrapplingPoint.m_localGrappler.Break(true);
        (hook ?? Hook(player)).OnHit(collider, hitPoint);
        return GrapplingPoint.m_localGrappler;
    }

    [Fact]
    public void LoadBindsTheConfigAndPatchesTheGame()
    {
        Assert.Contains("ConditionalConfigSync not found", loadLog);
        // Binding with defaults that differ from the plug-in's shows these values come from the
        // plug-in's own binding: Lock Configuration true, Enabled true and TargetCreatures "*".
        Assert.True(plugin.Config.Bind("General", "Lock Configuration", false, "").Value);
        Assert.True(plugin.Config.Bind("General", "Enabled", false, "").Value);
        Assert.Equal("*", plugin.Config.Bind("General", "TargetCreatures", "", "").Value);
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
    }

    [Fact]
    public void ConfigSyncGetsTheVersionsTheLockAndServerControlledEntries()
    {
        // The first load ran without the GUID registered, so the single instance is expected from
        // the synced load.
        ConfigSync sync = Assert.Single(ConfigSync.Instances);
        Assert.Equal((Plugin.Guid, Plugin.Name, Plugin.Version, Plugin.Version, true), (sync.Name, sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion, sync.ModRequired));
        Assert.Equal("Lock Configuration", sync.LockingEntry.Key);
        // Lock Configuration is expected as the locking entry only, not among the ReadOnly
        // entries.
        Assert.Equal(new[] { "Enabled ReadOnly", "TargetCreatures ReadOnly" }, sync.Entries.Select(e => $"{e.Key.Key} {e.Value}"));
    }

    [Fact]
    public void TargetCreaturesChoosesWhatTheHookAttachesTo()
    {
        Set("TargetCreatures", "*");
        Assert.NotNull(Hit(Creature("Boar")));
        GameObject other = new GameObject("Player");
        other.AddComponent<ZNetView>();
        other.AddComponent<Player>();
        // A Player is also a Character, yet even "*" is expected not to let the hook attach to
        // one.
        Assert.Null(Hit(other.AddComponent<Collider>()));

        // Expected to match case-insensitively after trimming, with the blank item matching
        // nothing, so Troll and Greydwarf attach while Boar and a creature named "" do not.
        Set("TargetCreatures", " troll, ,GREYDWARF ");
        Assert.NotNull(Hit(Creature("Troll")));
        Assert.NotNull(Hit(Creature("Greydwarf")));
        Assert.Null(Hit(Creature("Boar")));
        Assert.Null(Hit(Creature("")));

        Set("TargetCreatures", "");
        // An empty list is expected to let the hook attach to no creature.
        Assert.Null(Hit(Creature("Troll")));
    }

    [Fact]
    public void HookAttachesToACreatureThroughAChildPartAndPullsThePlayer()
    {
        Set("TargetCreatures", "Troll");
        GrapplingPoint point = Hit(Creature("Troll"));
        Assert.Equal(hitPoint, point.transform.position);
        Assert.NotNull(point.GetComponent<GrappleTargetFollower>());

        player.transform.position = Vector3.zero;
        MonoBehaviour.RunFrame();
        MonoBehaviour.RunFrame();
        // The point stays at (0.5, 1, 9) and each frame pulls the player a quarter of the rest of
        // the way: frame one gives (0.125, 0.25, 2.25), frame two adds a quarter of (0.375, 0.75,
        // 6.75) for (0.21875, 0.4375, 3.9375).
        Assert.Equal(new Vector3(0.21875f, 0.4375f, 3.9375f), player.transform.position);
    }

    [Fact]
    public void HookDoesNotAttachWhenDisabledDeadOthersOrTwicePerProjectile()
    {
        Set("TargetCreatures", "*");
        Set("Enabled", false);
        Assert.Null(Hit(Creature("Troll")));
        Set("Enabled", true);

        Collider leg = Creature("Troll");
        // A health of zero makes IsDead true.
        leg.GetComponentInParent<Character>().m_health = 0;
        Assert.Null(Hit(leg));

        Player other = new GameObject("Player").AddComponent<Player>();
        Hit(Creature("Troll"), Hook(other));
        MonoBehaviour.RunFrame();
        // The other player's hook is expected not to pull that player; its point, if any, is never
        // stored as the local grappler, so later Hit calls do not break it.
        Assert.Equal(Vector3.zero, other.transform.position);

        Projectile hook = Hook(player);
        Assert.NotNull(Hit(Creature("Troll"), hook));
        // Hit breaks the first grapple before the second hit, so this null comes from the same
        // projectile hitting a second time, not from a grapple still in place.
        Assert.Null(Hit(Creature("Troll"), hook));
    }

    [Fact]
    public void PointFollowsTheCreatureAndBreaksWhenItDies()
    {
        Set("TargetCreatures", "*");
        Collider leg = Creature("Troll");
        Character troll = leg.GetComponentInParent<Character>();
        troll.transform.rotation = Quaternion.AngleAxis(90, Vector3.up);
        GrapplingPoint point = Hit(leg);
        troll.transform.position = new Vector3(4, 0, 10);
        troll.transform.rotation = Quaternion.AngleAxis(180, Vector3.up);
        player.transform.position = Vector3.zero;
        MonoBehaviour.RunFrame();
        // At the hit the troll faces 90 degrees, so the world offset (0.5, 1, -1) becomes local
        // (1, 1, 0.5); at 180 degrees that is (-1, 1, -0.5), added to (4, 0, 10) for (3, 1, 9.5).
        Assert.Equal("(3.00, 1.00, 9.50)", point.transform.position.ToString());
        Assert.Equal("(3.00, 1.00, 9.50)", point.GetComponent<ZNetView>().GetZDO().m_position.ToString());
        // A quarter of the way from zero to the new point (3, 1, 9.5) is (0.75, 0.25, 2.375), so
        // the point is expected to move before the pull within the same frame.
        Assert.Equal("(0.75, 0.25, 2.38)", player.transform.position.ToString());

        troll.m_health = 0;
        MonoBehaviour.RunFrame();
        Assert.True(point == null);
        Assert.True(GrapplingPoint.m_localGrappler == null);
    }

    [Fact]
    public void DestroyedCreatureIsFoundAgainByItsZdoidOrTheGrappleBreaks()
    {
        Set("TargetCreatures", "*");
        Collider leg = Creature("Troll");
        GrapplingPoint point = Hit(leg);
        ZDO zdo = leg.GetComponentInParent<ZNetView>().GetZDO();
        Object.Destroy(leg.transform.parent.gameObject);
        // CreateObject with the old ZDO registers the new object under the same ZDOID in
        // ZNetScene's instances, as a creature loaded again elsewhere would be.
        GameObject again = ZNetScene.instance.CreateObject(Prefab("Troll"), zdo);
        again.transform.position = new Vector3(2, 0, 10);
        MonoBehaviour.RunFrame();
        // No rotation, so the offset (0.5, 1, -1) is added to (2, 0, 10).
        Assert.Equal(new Vector3(2.5f, 1, 9), point.transform.position);

        Object.Destroy(again);
        MonoBehaviour.RunFrame();
        // Once the creature found again is destroyed as well, the point is expected to be gone.
        Assert.True(point == null);
    }

    [Fact]
    public void AnotherPeerRebuildsTheFollowerFromTheZdo()
    {
        Set("TargetCreatures", "*");
        Collider leg = Creature("Troll");
        Character troll = leg.GetComponentInParent<Character>();
        GrapplingPoint point = Hit(leg);
        // This copy's ZNetView takes the ZDO as the other peer, so IsOwner is false for it.
        GameObject remote = ZNetScene.instance.CreateObject(pointPrefab, point.GetComponent<ZNetView>().GetZDO());
        Assert.NotNull(remote.GetComponent<GrappleTargetFollower>());
        troll.transform.position = new Vector3(2, 0, 10);
        MonoBehaviour.RunFrame();
        Assert.Equal(new Vector3(2.5f, 1, 9), remote.transform.position);

        troll.m_health = 0;
        MonoBehaviour.RunFrame();
        Assert.True(point == null);
        // The owning peer's point is expected to be destroyed when the creature dies, while the
        // other peer's copy stays.
        Assert.False(remote == null);

        GrapplingPoint terrain = Hit(new GameObject("Rock").AddComponent<Collider>());
        Assert.Null(terrain.GetComponent<GrappleTargetFollower>());
        // A grapple on terrain is expected to get no follower, either here or on the peer that
        // rebuilds it from the ZDO.
        Assert.Null(ZNetScene.instance.CreateObject(pointPrefab, terrain.GetComponent<ZNetView>().GetZDO()).GetComponent<GrappleTargetFollower>());
    }

    [Fact]
    public void FailureInTheHitPathWarnsOnlyTheFirstTime()
    {
        Set("TargetCreatures", "*");
        GameObject unnetworked = new GameObject("Troll");
        unnetworked.AddComponent<Character>();
        Collider body = unnetworked.AddComponent<Collider>();
        Hit(body);
        Hit(body);
        // The search covers the whole shared log, so the same warning written by any earlier test
        // would also be counted.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("[Warning:Enemy Grapple] Could not attach the grappling hook"));
    }
}
