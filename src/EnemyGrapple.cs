/*
 * Lets the local player's grappling hook attach to creatures and keeps the spawned grappling point
 * on the creature on every client. A postfix on Projectile.OnHit checks the hit and instantiates
 * the projectile's spawn-on-hit point. It then adds a GrappleTargetFollower that stores the
 * creature and the hit point in the creature's local space, and writes both to the point's ZDO
 * when this client owns it. On other clients a GrapplingPoint.Awake postfix reads those ZDO values
 * back and adds its own follower. Follow runs before GrapplingPoint.Update and again in
 * LateUpdate, and the owner breaks the grapple once the creature is gone or dead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyGrapple
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class EnemyGrapple : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.enemygrapple";
        public const string Name = "Enemy Grapple";
        public const string Version = "1.0.4";

        /// <summary>
        /// Declared as a soft dependency; at startup its presence is checked through
        /// Chainloader.PluginInfos instead of being required.
        /// </summary>
        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";

        internal static ManualLogSource Log;
        internal static bool ConfigSyncAvailable;

        private static ConfigEntry<bool> ConfigLockedEntry;
        private static ConfigEntry<bool> EnabledEntry;
        private static ConfigEntry<string> TargetCreaturesEntry;

        /// <summary>
        /// Cached parse of TargetCreaturesEntry, rebuilt by IsTarget only when the raw string
        /// differs from parsedFrom.
        /// </summary>
        private static HashSet<string> targetCreatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts null while IsTarget turns a null setting into "", so the first IsTarget call
        /// always parses, even for an empty setting.
        /// </summary>
        private static string parsedFrom;
        private static bool allCreatures;

        internal static bool Enabled => EnabledEntry.Value;

        private void Awake()
        {
            Log = Logger;
            // Set before any binding, because BindShared and the locking entry below both branch
            // on this flag.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            if (ConfigSyncAvailable)
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            else
                Log.LogInfo("ConditionalConfigSync not found; configuration will not be synced from the server.");

            // Bound with plain Config.Bind rather than BindShared, so it is registered only as the
            // locking entry and not as a ReadOnly synced value.
            ConfigLockedEntry = Config.Bind("General", "Lock Configuration", true, "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable)
                ConfigSyncCompat.AddLockingConfigEntry(ConfigLockedEntry);

            EnabledEntry = BindShared("General", "Enabled", true, "Hitting one of the listed creatures with the grappling hook attaches to it and pulls you toward it.");
            TargetCreaturesEntry = BindShared("General", "TargetCreatures", "*", "Comma-separated creature prefab names the grappling hook can attach to, or * for every creature. Names are not case-sensitive.");

            // Patching comes last, so Enabled and IsTarget never run before their config entries
            // exist.
            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Binds the entry locally and, when the sync library is present, also registers it in
        /// ReadOnly sync mode through ConfigSyncCompat.
        /// </summary>
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
                ConfigSyncCompat.AddConfigEntry(entry, serverControlled: true);
            return entry;
        }

        /// <summary>
        /// Example: " Boar, wolf ,,*" splits into "Boar", "wolf" and "*" (the empty piece is
        /// skipped), so allCreatures is true and any non-player character qualifies. With "boar,
        /// Wolf" only prefab names matching case-insensitively qualify. Only the wildcard branch
        /// checks IsPlayer; the named-list branch compares prefab names alone.
        /// </summary>
        internal static bool IsTarget(Character character)
        {
            string creatures = TargetCreaturesEntry.Value ?? "";
            if (creatures != parsedFrom)
            {
                HashSet<string> parsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string entry in creatures.Split(','))
                {
                    string name = entry.Trim();
                    if (name.Length > 0)
                        parsed.Add(name);
                }

                // The set is filled first and then assigned in one step, replacing the cached set
                // instead of mutating it.
                targetCreatures = parsed;
                allCreatures = parsed.Contains("*");
                parsedFrom = creatures;
            }

            return allCreatures ? !character.IsPlayer() : targetCreatures.Contains(Utils.GetPrefabName(character.gameObject));
        }
    }

    // The ConditionalConfigSync calls live in their own type, so its assembly is only resolved when it is installed.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so the field itself does not name a type from the sync assembly; each
        /// method casts it back. Initialize must run before either Add method, or the cast yields
        /// null and the call throws.
        /// </summary>
        private static object configSync;

        /// <summary>
        /// NoInlining keeps references to the sync library inside these method bodies, so they are
        /// resolved only when a method is actually called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConditionalConfigSync.ConfigSync sync = new ConditionalConfigSync.ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry) => ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);

        /// <summary>
        /// true maps to ReadOnly and false to Ignored; BindShared always passes true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry, bool serverControlled) => ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(entry, serverControlled ? ConditionalConfigSync.ConfigSyncMode.ReadOnly : ConditionalConfigSync.ConfigSyncMode.Ignored);
    }

    // Valheim only keeps the grappling point attached on the player who fired the hook. Everyone else sees the
    // creature where it was hit and no rope. On the owner this runs after GrapplingPoint.Update, so the only
    // positions that reach the other clients are these.
    internal class GrappleTargetFollower : MonoBehaviour
    {
        /// <summary>
        /// Written under these keys by the owner in Attach and read back in TryTrack on other
        /// clients, so both sides depend on the same key values.
        /// </summary>
        private const string TargetKey = "EnemyGrapple_Target";
        private static readonly int OffsetKey = "EnemyGrapple_Offset".GetStableHashCode();

        private ZNetView nview;
        private GrapplingPoint point;

        /// <summary>
        /// None until Attach or TryTrack sets it, so Resolve fails on a follower that has no
        /// target.
        /// </summary>
        private ZDOID targetId = ZDOID.None;
        private Transform target;
        private Character targetCharacter;
        private Vector3 localOffset;
        /// <summary>
        /// Latches after the first BreakGrapple so point.Break runs at most once. It is only ever
        /// set on the owner, so remote followers keep calling Follow each frame.
        /// </summary>
        private bool broken;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            point = GetComponent<GrapplingPoint>();
        }

        private bool IsOwner => nview != null && nview.IsValid() && nview.IsOwner();

        /// <summary>
        /// Example: a creature at (10,0,0) with no rotation or scale, hit at (10,1,0.5), gives
        /// localOffset (0,1,0.5). When it moves to (20,0,0) and turns, TransformPoint keeps the
        /// point on the same spot on its body. A non-owner sets only the local fields.
        /// </summary>
        public void Attach(Character character, Vector3 worldPoint)
        {
            targetCharacter = character;
            target = character.transform;
            targetId = character.GetZDOID();
            localOffset = target.InverseTransformPoint(worldPoint);

            if (!IsOwner)
                return;

            ZDO zdo = nview.GetZDO();
            zdo.Set(TargetKey, targetId);
            zdo.Set(OffsetKey, localOffset);
        }

        // Called from GrapplingPoint.Awake, which is where ZNetScene registers the new instance.
        internal static bool TryTrack(GrapplingPoint point)
        {
            ZNetView nview = point.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || nview.IsOwner())
                return false;
            if (point.GetComponent<GrappleTargetFollower>() != null)
                return false;

            ZDO zdo = nview.GetZDO();
            ZDOID targetId = zdo.GetZDOID(TargetKey);
            if (targetId.IsNone())
                return false;

            GrappleTargetFollower follower = point.gameObject.AddComponent<GrappleTargetFollower>();
            follower.targetId = targetId;
            // A missing offset falls back to zero, which places the point at the creature's
            // origin.
            follower.localOffset = zdo.GetVec3(OffsetKey, Vector3.zero);
            // If the creature is not yet in ZNetScene, Resolve fails and BreakGrapple does nothing
            // on a non-owner, so LateUpdate keeps retrying until the creature appears.
            follower.Follow();
            return true;
        }

        /// <summary>
        /// Returns true even when the object has no Character; targetCharacter is then null, which
        /// Follow treats as a reason to break.
        /// </summary>
        private bool Resolve()
        {
            if (targetId.IsNone() || ZNetScene.instance == null)
                return false;

            GameObject targetObject = ZNetScene.instance.FindInstance(targetId);
            if (targetObject == null)
                return false;

            targetCharacter = targetObject.GetComponent<Character>();
            target = targetObject.transform;
            return true;
        }

        private void BreakGrapple()
        {
            // Only the owner may break the point; on other clients this returns without setting
            // broken.
            if (broken || point == null || !IsOwner)
                return;
            broken = true;
            point.Break(true);
        }

        internal void Follow()
        {
            if (broken)
                return;

            // Unity's overloaded == makes a destroyed transform compare equal to null, so this
            // also catches a creature that despawned after being resolved.
            if (target == null && !Resolve())
            {
                BreakGrapple();
                return;
            }
            if (targetCharacter == null || targetCharacter.IsDead())
            {
                BreakGrapple();
                return;
            }

            Vector3 position = target.TransformPoint(localOffset);
            transform.position = position;
            // Only the owner writes the position into the ZDO; other clients move only their local
            // transform.
            if (IsOwner)
                nview.GetZDO().SetPosition(position);
        }

        // The owner pull can start on the very update that attaches the grapple. LateUpdate has the final point position.
        private void LateUpdate() => Follow();
    }

    // Valheim's hit-and-attach path only runs on the owner.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class GrappleHitPatch
    {
        private static readonly AccessTools.FieldRef<Projectile, Character> OwnerRef = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly Func<Projectile, IDestructible, bool> IsValidTarget = AccessTools.MethodDelegate<Func<Projectile, IDestructible, bool>>(AccessTools.Method(typeof(Projectile), "IsValidTarget"));

        /// <summary>
        /// Marks projectiles that already produced a point, without keeping them alive, so a second
        /// OnHit for the same projectile creates no second point.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, object> Attached = new ConditionalWeakTable<Projectile, object>();
        private static bool reported;

        /// <summary>
        /// Records the local grappler before OnHit, so the postfix can tell whether OnHit itself
        /// made a new one.
        /// </summary>
        private static void Prefix(out GrapplingPoint __state) => __state = GrapplingPoint.m_localGrappler;

        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, GrapplingPoint __state)
        {
            try
            {
                if (!EnemyGrapple.Enabled || collider == null)
                    return;
                if (Attached.TryGetValue(__instance, out _))
                    return;

                GameObject spawnOnHit = __instance.m_spawnOnHit;
                GrapplingPoint prefabPoint = spawnOnHit != null ? spawnOnHit.GetComponent<GrapplingPoint>() : null;
                if (prefabPoint == null)
                    return;

                Character owner = OwnerRef(__instance);
                // Only the local player's own projectiles are handled.
                if (owner == null || owner != Player.m_localPlayer)
                    return;

                GrapplingPoint grappler = GrapplingPoint.m_localGrappler;
                // A grappler that is non-null and differs from the one before OnHit means the
                // built-in path already attached this hit. An older or absent grappler lets the
                // creature attach proceed.
                if (grappler != null && grappler != __state)
                    return;

                GameObject hitObject = Projectile.FindHitObject(collider);
                Character character = hitObject != null ? hitObject.GetComponent<Character>() : null;
                // Falls back to a parent search for colliders on child parts of a creature.
                if (character == null)
                    character = collider.GetComponentInParent<Character>();
                if (character == null || character == owner || character.IsDead() || !EnemyGrapple.IsTarget(character))
                    return;
                // Uses the point prefab's CanAttach and the projectile's own IsValidTarget, so
                // creatures those checks reject are skipped.
                if (!prefabPoint.CanAttach(character.gameObject) || !IsValidTarget(__instance, character))
                    return;

                // Marked before instantiating, so an exception further down still stops repeat
                // attempts for this projectile.
                Attached.Add(__instance, null);

                GameObject pointObject = UnityEngine.Object.Instantiate(spawnOnHit, hitPoint, Quaternion.identity);
                GrapplingPoint point = pointObject.GetComponent<GrapplingPoint>();
                // Attach runs before Activate, so the target and offset are on the follower, and
                // on the ZDO when this client owns the point, before the grapple starts.
                pointObject.AddComponent<GrappleTargetFollower>().Attach(character, hitPoint);
                point.Activate(owner);
            }
            catch (Exception exception)
            {
                // Only the first failure is logged; later exceptions from any projectile are
                // swallowed silently.
                if (reported)
                    return;
                reported = true;
                EnemyGrapple.Log.LogWarning($"Could not attach the grappling hook: {exception}");
            }
        }
    }

    // Remote clients create the point in ZNetScene.CreateObject, not from OnHit.
    [HarmonyPatch(typeof(GrapplingPoint), "Awake")]
    internal static class RemoteGrapplePatch
    {
        /// <summary>
        /// Also runs during the owner's Instantiate in the hit patch, where TryTrack returns false
        /// because that client owns the point; its return value is ignored.
        /// </summary>
        private static void Postfix(GrapplingPoint __instance) => GrappleTargetFollower.TryTrack(__instance);
    }

    // Follow before the pull, then again after it in LateUpdate.
    [HarmonyPatch(typeof(GrapplingPoint), "Update")]
    internal static class FollowBeforePullPatch
    {
        /// <summary>
        /// Moves the point onto the creature before the built-in Update reads its position.
        /// </summary>
        private static void Prefix(GrapplingPoint __instance)
        {
            GrappleTargetFollower follower = __instance.GetComponent<GrappleTargetFollower>();
            if (follower != null)
                follower.Follow();
        }
    }
}
