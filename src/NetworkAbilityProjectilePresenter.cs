/*
 * Keeps one pooled Unity object on screen for each projectile id in the most recently applied
 * network snapshot. On enable the presenter applies the service's latest snapshot, and after that
 * it is driven by the SnapshotApplied event. Each entry is accepted only if its definition id maps
 * to a known kind, that kind has a bound prefab, and the id has not already appeared in the same
 * snapshot. An accepted id is then spawned or moved, and any id left unseen is despawned.
 * Instances are kept in per-kind stacks for reuse, and projectileInstances tracks every instance
 * created so that teardown can destroy both pooled and active ones.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Displays reconciled ability projectiles by snapshot id and definition id.
/// Pooling is an allocation detail; it never becomes the projectile identity.
/// </summary>
[DisallowMultipleComponent]
public sealed class NetworkAbilityProjectilePresenter : MonoBehaviour
{
    /// <summary>
    /// Below this unpacked vertical speed, ResolveRotation treats the projectile as not moving
    /// vertically and faces it by owner slot instead; for example, a velocityY of 0.0005 falls back
    /// to the owner rule.
    /// </summary>
    const float VelocityDirectionEpsilon = 0.001f;
    /// <summary>
    /// Caps the number of snapshot entries handled per apply; entries from index 32 onward are
    /// ignored after an error is logged.
    /// </summary>
    const int MaximumVisualCount = 32;

    // ------- НАСТРОЙКИ -------
    [SerializeField] List<ProjectilePrefabBinding> projectilePrefabs = new();
    [Header("Snapshot")]
    [SerializeField] NetworkSnapshotService snapshotService;
    [Header("Pool")]
    [SerializeField] Transform projectileRoot;

    /// <summary>
    /// An id is present here only while its instance has been popped or created and not yet pushed
    /// back into a pool.
    /// </summary>
    readonly Dictionary<ushort, PooledProjectile> activeProjectilesById = new();
    /// <summary>
    /// Holds inactive instances per kind; Spawn pops the most recently pushed instance and Despawn
    /// pushes it back.
    /// </summary>
    readonly Dictionary<WardenAbilityProjectileKind, Stack<PooledProjectile>> pooledProjectilesByKind = new();
    /// <summary>
    /// Records every instance ever created, whether active or pooled, and is read only by
    /// DestroyPool.
    /// </summary>
    readonly HashSet<PooledProjectile> projectileInstances = new();
    /// <summary>
    /// Ids accepted during the current ApplySnapshot; a repeated id in the same snapshot is
    /// skipped, and any active id missing from this set is treated as stale.
    /// </summary>
    readonly HashSet<ushort> seenProjectileIds = new();
    /// <summary>
    /// Scratch list that lets ids be removed from activeProjectilesById after enumerating it rather
    /// than during enumeration.
    /// </summary>
    readonly List<ushort> staleProjectileIds = new();
    bool isSubscribed;

        // ------- ПУБЛИЧНЫЕ МЕТОДЫ -------
    public int ActiveVisualCount => activeProjectilesById.Count;

    /// <summary>
    /// Makes projectileRoot fall back to this component's transform before any instance is
    /// parented.
    /// </summary>
    void Awake() => ResolveReferences();

    void OnEnable()
    {
        // This check only logs; a second presenter still subscribes and shows its own copies.
        WarnIfDuplicatePresenterIsActive();
        // Subscribing before applying LatestSnapshot means visuals match the current state
        // straight away instead of waiting for the next event.
        Subscribe();
        if (snapshotService)
            ApplySnapshot(snapshotService.LatestSnapshot);
    }

    void OnDisable()
    {
        // Unsubscribing first stops further snapshots from respawning visuals; the cleared
        // instances stay pooled and inactive for reuse on re-enable.
        Unsubscribe();
        ClearPresentation();
    }

    void OnDestroy()
    {
        // Unlike OnDisable, this also destroys every tracked instance, pooled ones included.
        Unsubscribe();
        ClearPresentation();
        DestroyPool();
    }


    /// <summary>
    /// Replaces the service binding created by the bootstrap during this
    /// component's Awake callback.
    /// </summary>
    public void SetSnapshotService(NetworkSnapshotService updatedSnapshotService)
    {
        // Passing the current service back in keeps the existing subscription; a new service is
        // only subscribed, and no snapshot is applied until its next event.
        if (snapshotService == updatedSnapshotService)
            return;

        Unsubscribe();
        snapshotService = updatedSnapshotService;

        // While disabled the service is only stored, and OnEnable subscribes it later.
        if (isActiveAndEnabled)
            Subscribe();
    }

    /// <summary>
    /// Binds one projectile definition to its presentation-only Unity prefab.
    /// </summary>
    public void SetProjectilePrefab(WardenAbilityProjectileKind projectileKind, GameObject projectilePrefab)
    {
        // Replaces the first binding of this kind in place. Instances already created from a
        // previous prefab stay in that kind's pool and are reused by Spawn.
        for (int index = 0; index < projectilePrefabs.Count; index++)
        {
            ProjectilePrefabBinding projectileBinding = projectilePrefabs[index];
            if (projectileBinding.projectileKind != projectileKind)
                continue;

            projectileBinding.projectilePrefab = projectilePrefab;
            // ProjectilePrefabBinding is a struct, so the changed copy has to be written back into
            // the list.
            projectilePrefabs[index] = projectileBinding;
            return;
        }

        projectilePrefabs.Add(new ProjectilePrefabBinding
        {
            projectileKind = projectileKind,
            projectilePrefab = projectilePrefab
        });
    }

    /// <summary>
    /// Returns the Unity object currently showing a reconciled projectile id.
    /// </summary>
    public bool TryGetActiveVisual(ushort projectileId, out GameObject projectileObject)
    {
        // The Unity null check makes a destroyed instance report false even while its id is still
        // mapped.
        if (activeProjectilesById.TryGetValue(projectileId, out PooledProjectile projectile) &&
            projectile.Instance)
        {
            projectileObject = projectile.Instance;
            return true;
        }

        projectileObject = null;
        return false;
    }

    /// <summary>
    /// Aligns visible projectiles with one applied authoritative snapshot.
    /// Missing inactive or destroyed ids are returned to the pool.
    /// </summary>
    public void ApplySnapshot(NetworkSnapshot snapshot)
    {
        seenProjectileIds.Clear();

        // A null array is treated as zero projectiles, so DespawnStaleProjectiles then returns
        // every active visual to its pool.
        if (snapshot.abilityProjectiles != null)
        {
            if (snapshot.abilityProjectiles.Length > MaximumVisualCount)
            {
                Debug.LogError(
                    $"Applied projectile snapshot contains {snapshot.abilityProjectiles.Length} entries; " +
                    $"only the first {MaximumVisualCount} can be presented.", this);
            }

            // For example, 40 entries give visibleCount 32; ids found only in the last 8 are never
            // marked seen, so any visuals they had are despawned.
            int visibleCount = Mathf.Min(snapshot.abilityProjectiles.Length, MaximumVisualCount);
            for (int index = 0; index < visibleCount; index++)
                ApplyProjectileState(snapshot.abilityProjectiles[index]);
        }

        // This has to run after the loop so that the seen set is complete before stale ids are
        // picked.
        DespawnStaleProjectiles();
    }

    /// <summary>
    /// Returns every visible projectile to inactive pool storage.
    /// </summary>
    public void ClearPresentation()
    {
        // Active instances go back to their pools, and the pools themselves are kept.
        DespawnAll();
        activeProjectilesById.Clear();
        seenProjectileIds.Clear();
        staleProjectileIds.Clear();
    }

    // ------- СЕРВИСНЫЕ МЕТОДЫ -------
    void ApplyProjectileState(NetworkAbilityProjectileState projectileState)
    {
        // The first entry for an id wins. An id whose definition does not resolve is never marked
        // seen, so an existing visual for it is despawned.
        if (seenProjectileIds.Contains(projectileState.projectileId) ||
            !TryResolveProjectileKind(projectileState.projectileDefinitionId, out WardenAbilityProjectileKind projectileKind))
        {
            return;
        }

        GameObject prefab = GetPrefab(projectileKind);
        // If the kind has no prefab, the id is also left unseen and any existing visual for it is
        // removed as stale.
        if (!prefab)
            return;

        seenProjectileIds.Add(projectileState.projectileId);

        bool hasProjectile = activeProjectilesById.TryGetValue(projectileState.projectileId, out PooledProjectile projectile);
        // If the kind has changed under the same id, or the instance was destroyed, the old entry
        // is dropped and a fresh one is spawned; Despawn returns early for a destroyed instance,
        // so that entry is not pooled.
        if (hasProjectile && (projectile.Kind != projectileKind || !projectile.Instance))
        {
            activeProjectilesById.Remove(projectileState.projectileId);
            Despawn(projectile);
            hasProjectile = false;
        }

        if (!hasProjectile)
        {
            // Spawn already applies the pose, which is why this branch returns.
            projectile = Spawn(projectileKind, prefab, projectileState);
            activeProjectilesById[projectileState.projectileId] = projectile;
            return;
        }

        // An existing visual only has its pose updated; its trails are not cleared, so they keep
        // drawing along the path.
        ApplyTransform(projectile, projectileState);
    }


    void ApplyTransform(PooledProjectile projectile, NetworkAbilityProjectileState projectileState)
    {
        // Only x and y come from the snapshot, and z keeps whatever the instance already has.
        projectile.Transform.position = new Vector3(
            NetworkPacker.UnpackPosition(projectileState.positionX),
            NetworkPacker.UnpackPosition(projectileState.positionY),
            projectile.Transform.position.z);
        projectile.Transform.rotation = ResolveRotation(projectileState);
    }

    void DespawnStaleProjectiles()
    {
        // Ids are collected first and removed in the second loop, because removing entries while
        // enumerating a Dictionary throws.
        staleProjectileIds.Clear();
        foreach (var projectileEntry in activeProjectilesById)
        {
            if (!seenProjectileIds.Contains(projectileEntry.Key))
                staleProjectileIds.Add(projectileEntry.Key);
        }

        foreach (ushort staleProjectileId in staleProjectileIds)
        {
            PooledProjectile staleProjectile = activeProjectilesById[staleProjectileId];
            activeProjectilesById.Remove(staleProjectileId);
            Despawn(staleProjectile);
        }
    }

    PooledProjectile Spawn(
        WardenAbilityProjectileKind projectileKind,
        GameObject prefab,
        NetworkAbilityProjectileState projectileState)
    {
        Stack<PooledProjectile> pool = GetPool(projectileKind);
        // A pooled instance is reused before a new one is instantiated.
        PooledProjectile projectile = pool.Count > 0 ? pool.Pop() : CreateProjectile(projectileKind, prefab);
        // The pose is set while the instance is still inactive, and trails are cleared after the
        // move so the jump to the new position draws no segment.
        ApplyTransform(projectile, projectileState);
        projectile.Instance.SetActive(true);
        RefreshProjectile(projectile);
        return projectile;
    }

    PooledProjectile CreateProjectile(WardenAbilityProjectileKind projectileKind, GameObject prefab)
    {
        // projectileRoot may have been destroyed since Awake, so it falls back to this transform
        // again.
        ResolveReferences();

        Transform parent = projectileRoot ? projectileRoot : transform;
        GameObject instance = Instantiate(prefab, parent);
        // Setting the name removes the "(Clone)" suffix that Instantiate adds.
        instance.name = prefab.name;

        var projectile = new PooledProjectile
        {
            Kind = projectileKind,
            Instance = instance,
            Transform = instance.transform,
            Trails = instance.GetComponentsInChildren<TrailRenderer>(true)
        };

        projectileInstances.Add(projectile);
        return projectile;
    }

    void Despawn(PooledProjectile projectile)
    {
        // A destroyed instance is not pooled; callers have already removed its id, so it is simply
        // dropped.
        if (!projectile.Instance)
            return;

        ClearTrails(projectile);
        projectile.Instance.SetActive(false);
        GetPool(projectile.Kind).Push(projectile);
    }

    void DespawnAll()
    {
        // staleProjectileIds is reused here as a snapshot of all keys so they can be removed after
        // enumeration.
        staleProjectileIds.Clear();
        foreach (var projectileEntry in activeProjectilesById)
            staleProjectileIds.Add(projectileEntry.Key);

        foreach (ushort projectileId in staleProjectileIds)
        {
            PooledProjectile projectile = activeProjectilesById[projectileId];
            activeProjectilesById.Remove(projectileId);
            Despawn(projectile);
        }
    }

    void DestroyPool()
    {
        // This iterates every instance created, including those sitting inactive in pools.
        foreach (PooledProjectile projectile in projectileInstances)
            DestroyProjectile(projectile);

        activeProjectilesById.Clear();
        pooledProjectilesByKind.Clear();
        projectileInstances.Clear();
        seenProjectileIds.Clear();
        staleProjectileIds.Clear();
    }

    Stack<PooledProjectile> GetPool(WardenAbilityProjectileKind projectileKind)
    {
        // A pool stack is created lazily the first time a kind is spawned or despawned.
        if (!pooledProjectilesByKind.TryGetValue(projectileKind, out Stack<PooledProjectile> pool))
        {
            pool = new Stack<PooledProjectile>();
            pooledProjectilesByKind[projectileKind] = pool;
        }

        return pool;
    }

    static void RefreshProjectile(PooledProjectile projectile)
    {
        // A snapshot places the visual at an arbitrary position, so
        // reused trails must not draw a segment from their former location.
        ClearTrails(projectile);
    }

    static void ClearTrails(PooledProjectile projectile)
    {
        foreach (TrailRenderer trail in projectile.Trails)
        {
            if (trail)
                trail.Clear();
        }
    }

    static void DestroyProjectileInstance(GameObject projectileInstance)
    {
        // Play mode uses deferred Destroy, while edit mode needs DestroyImmediate because Destroy
        // is not allowed outside play mode.
        if (Application.isPlaying)
        {
            Destroy(projectileInstance);
            return;
        }

        DestroyImmediate(projectileInstance);
    }

    void DestroyProjectile(PooledProjectile projectile)
    {
        if (!projectile.Instance)
            return;

        ClearTrails(projectile);
        DestroyProjectileInstance(projectile.Instance);
    }

    void ResolveReferences()
    {
        if (!projectileRoot)
            projectileRoot = transform;
    }

    void Subscribe()
    {
        // Without a service the component stays unsubscribed until SetSnapshotService supplies
        // one.
        if (isSubscribed || !snapshotService)
            return;

        snapshotService.SnapshotApplied += ApplySnapshot;
        isSubscribed = true;
    }

    void Unsubscribe()
    {
        if (!isSubscribed)
            return;

        if (snapshotService is not null)
            snapshotService.SnapshotApplied -= ApplySnapshot;
        isSubscribed = false;
    }

    GameObject GetPrefab(WardenAbilityProjectileKind projectileKind)
    {
        // Returns the first binding whose kind matches, or null when there is none.
        foreach (var projectileBinding in projectilePrefabs)
        {
            if (projectileBinding.projectileKind == projectileKind)
                return projectileBinding.projectilePrefab;
        }

        return null;
    }

    static bool TryResolveProjectileKind(byte projectileDefinitionId, out WardenAbilityProjectileKind projectileKind)
    {
        // Any byte can be cast, but only Missile, Barrage and Disrupt are accepted; every other
        // value makes the entry get skipped.
        projectileKind = (WardenAbilityProjectileKind)projectileDefinitionId;
        return projectileKind is WardenAbilityProjectileKind.Missile or
            WardenAbilityProjectileKind.Barrage or WardenAbilityProjectileKind.Disrupt;
    }

    void WarnIfDuplicatePresenterIsActive()
    {
        // The array includes only active objects, and this presenter is one of them.
        NetworkAbilityProjectilePresenter[] presenters =
            FindObjectsByType<NetworkAbilityProjectilePresenter>(FindObjectsInactive.Exclude);

        if (presenters.Length <= 1)
            return;

        foreach (NetworkAbilityProjectilePresenter presenter in presenters)
        {
            if (presenter == this)
                continue;

            Debug.LogWarning(
                $"Multiple active projectile presenters detected: '{name}' and " +
                $"'{presenter.name}'.", this);
            // Only one warning is logged, naming the first other presenter found.
            return;
        }
    }

    static Quaternion ResolveRotation(NetworkAbilityProjectileState projectileState)
    {
        float velocityY = NetworkPacker.UnpackVelocity(projectileState.velocityY);
        // Negative vertical velocity rotates the projectile 180 degrees, positive leaves it at
        // identity, and near-zero velocity flips it only when the Top slot owns it.
        if (velocityY < -VelocityDirectionEpsilon)
            return Quaternion.Euler(0f, 0f, 180f);
        if (velocityY > VelocityDirectionEpsilon)
            return Quaternion.identity;

        return projectileState.ownerSlot == (byte)NetworkPlayerSlot.Top
            ? Quaternion.Euler(0f, 0f, 180f)
            : Quaternion.identity;
    }

    /// <summary>
    /// Serializable so the binding list can be edited in the inspector.
    /// </summary>
    [System.Serializable]
    struct ProjectilePrefabBinding
    {
        public WardenAbilityProjectileKind projectileKind;
        public GameObject projectilePrefab;
    }

    /// <summary>
    /// This is a class, so the same reference is shared by the dictionary, the stacks and the
    /// HashSet, and the set compares entries by reference.
    /// </summary>
    sealed class PooledProjectile
    {
        public WardenAbilityProjectileKind Kind;
        public GameObject Instance;
        public Transform Transform;
        public TrailRenderer[] Trails;
    }
}
