// FILE: VisualAssetService.cs
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Centralized runtime loader and ownership boundary for visual assets.
/// Assets are cached by Addressables key and scope-owned references are
/// balanced explicitly when a scope is released.
/// </summary>
public static class VisualAssetService
{
    /// <summary>
    /// The key pairs the requested type with the address, so one address loaded as a Material and
    /// as a Sprite gets two separate cache entries. Addresses compare ordinally, so addresses that
    /// differ only in case are cached separately.
    /// </summary>
    private readonly struct AssetKey : IEquatable<AssetKey>
    {
        public AssetKey(AssetKind kind, string address)
        {
            Kind = kind;
            Address = address;
        }

        public AssetKind Kind { get; }
        public string Address { get; }

        public bool Equals(AssetKey other)
            => Kind == other.Kind
                && string.Equals(Address, other.Address, StringComparison.Ordinal);

        public override bool Equals(object obj)
            => obj is AssetKey other && Equals(other);

        /// <summary>
        /// The hash uses the same two fields as Equals, which keeps dictionary lookups consistent
        /// with equality.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine((byte)Kind, Address);
    }

    /// <summary>
    /// GetAssetKind maps each generic load type to one of these kinds. SpriteCollection is used
    /// only by GetSprites.
    /// </summary>
    private enum AssetKind : byte
    {
        Material,
        Sprite,
        Texture,
        Text,
        SpriteCollection,
        ScriptableObject,
    }

    /// <summary>
    /// This lets a single dictionary hold records of any asset type; ReleaseScope needs only these
    /// two operations.
    /// </summary>
    private interface IAssetRecord
    {
        bool RemoveScope(VisualAssetScope scope);
        void Release();
    }

    /// <summary>
    /// One record owns one Addressables handle, however many scopes use it. Scopes are held in a
    /// set, so repeated loads from the same scope do not add references.
    /// </summary>
    private sealed class AssetRecord<T> : IAssetRecord where T : UnityEngine.Object
    {
        private readonly AsyncOperationHandle<T> handle;
        private readonly HashSet<VisualAssetScope> scopes = new HashSet<VisualAssetScope>();

        public AssetRecord(AsyncOperationHandle<T> handle, T asset)
        {
            this.handle = handle;
            Asset = asset;
        }

        public T Asset { get; }

        public void AddScope(VisualAssetScope scope)
        {
            scopes.Add(scope);
        }

        /// <summary>
        /// Returns true once no scope remains, which tells ReleaseScope to release the handle.
        /// Removing a scope that is not present leaves the set unchanged.
        /// </summary>
        public bool RemoveScope(VisualAssetScope scope)
        {
            scopes.Remove(scope);
            return scopes.Count == 0;
        }

        /// <summary>
        /// This releases the single handle taken when the record was created.
        /// </summary>
        public void Release()
        {
            Addressables.Release(handle);
        }
    }

    /// <summary>
    /// This mirrors AssetRecord&lt;T&gt; for a Sprite[] loaded from one collection address.
    /// </summary>
    private sealed class SpriteCollectionRecord : IAssetRecord
    {
        private readonly AsyncOperationHandle<Sprite[]> handle;
        private readonly HashSet<VisualAssetScope> scopes = new HashSet<VisualAssetScope>();

        public SpriteCollectionRecord(AsyncOperationHandle<Sprite[]> handle, Sprite[] sprites)
        {
            this.handle = handle;
            Sprites = sprites;
        }

        public Sprite[] Sprites { get; }

        public void AddScope(VisualAssetScope scope)
        {
            scopes.Add(scope);
        }

        public bool RemoveScope(VisualAssetScope scope)
        {
            scopes.Remove(scope);
            return scopes.Count == 0;
        }

        public void Release()
        {
            Addressables.Release(handle);
        }
    }

    /// <summary>
    /// AssetCache holds one record per kind and address. ScopeAssets is the reverse index that
    /// ReleaseScope uses to find what a scope holds. Each path that adds a scope to a record also
    /// calls TrackScopeAsset, which keeps the two in step.
    /// </summary>
    private static readonly Dictionary<AssetKey, IAssetRecord> AssetCache = new Dictionary<AssetKey, IAssetRecord>();
    private static readonly Dictionary<VisualAssetScope, HashSet<AssetKey>> ScopeAssets = new Dictionary<VisualAssetScope, HashSet<AssetKey>>();
    /// <summary>
    /// This is set only after initialization completes without an exception, so a failed
    /// initialization is tried again on the next load.
    /// </summary>
    private static bool _addressablesInitialized;

    public static Material GetMaterial(string address, VisualAssetScope scope)
        => LoadAsset<Material>(address, scope);

    public static Sprite GetSprite(string address, VisualAssetScope scope)
        => LoadAsset<Sprite>(address, scope);

    public static Texture2D GetTexture(string address, VisualAssetScope scope)
        => LoadAsset<Texture2D>(address, scope);

    public static TextAsset GetText(string address, VisualAssetScope scope)
        => LoadAsset<TextAsset>(address, scope);

    public static T GetAsset<T>(string address, VisualAssetScope scope) where T : UnityEngine.Object
        => LoadAsset<T>(address, scope);

    /// <summary>
    /// A blank address returns an empty array, not null. On a cache hit the same array instance is
    /// returned to every caller.
    /// </summary>
    public static Sprite[] GetSprites(string address, VisualAssetScope scope)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return Array.Empty<Sprite>();
        }

        EnsureAddressablesInitialized();

        AssetKey key = new AssetKey(AssetKind.SpriteCollection, address);

        if (AssetCache.TryGetValue(key, out IAssetRecord cachedRecord))
        {
            if (cachedRecord is SpriteCollectionRecord cachedSpriteCollection)
            {
                cachedSpriteCollection.AddScope(scope);
                TrackScopeAsset(scope, key);
                return cachedSpriteCollection.Sprites;
            }

            // If the cached record under this key is not a collection record, nothing is tracked
            // for the scope and an empty array is returned.
            Debug.LogError($"Visual asset cache collision for sprite collection: {address}");
            return Array.Empty<Sprite>();
        }

        try
        {
            // WaitForCompletion blocks the calling thread until the load finishes, which makes
            // this method synchronous.
            AsyncOperationHandle<Sprite[]> handle = Addressables.LoadAssetAsync<Sprite[]>(address);
            Sprite[] sprites = handle.WaitForCompletion();

            // Null or empty results are released at once and not cached, so the next call attempts
            // the load again.
            if (sprites == null || sprites.Length == 0)
            {
                Addressables.Release(handle);
                return Array.Empty<Sprite>();
            }

            SpriteCollectionRecord record = new SpriteCollectionRecord(handle, sprites);
            record.AddScope(scope);
            // The TryGetValue above showed the key is absent, so Add does not meet a duplicate
            // here.
            AssetCache.Add(key, record);
            TrackScopeAsset(scope, key);
            return sprites;
        }
        catch (Exception exception)
        {
            // On an exception no record is created or tracked, and the caller gets an empty array.
            Debug.LogError($"Failed to load visual sprite collection at address '{address}': {exception.Message}");
            return Array.Empty<Sprite>();
        }
    }

    /// <summary>
    /// It first tries the Addressables sub-asset form "address[name]", e.g. ("Sprites/Atlas",
    /// "Gold") gives "Sprites/Atlas[Gold]". It then falls back to loading the whole collection and
    /// matching sprite.name ordinally. A failed direct attempt logs an error through LoadAsset
    /// before the fallback runs. The fallback keeps the collection tracked under the scope even
    /// when no name matches.
    /// </summary>
    public static Sprite GetSpriteFromCollection(string collectionAddress, string spriteName, VisualAssetScope scope)
    {
        if (string.IsNullOrWhiteSpace(collectionAddress) || string.IsNullOrWhiteSpace(spriteName))
        {
            return null;
        }

        Sprite directSprite = GetSprite(collectionAddress + "[" + spriteName + "]", scope);
        // This uses Unity's object truth test, which is false for null or destroyed objects.
        if (directSprite)
        {
            return directSprite;
        }

        Sprite[] sprites = GetSprites(collectionAddress, scope);
        for (int index = 0; index < sprites.Length; index++)
        {
            Sprite sprite = sprites[index];
            if (sprite && string.Equals(sprite.name, spriteName, StringComparison.Ordinal))
            {
                return sprite;
            }
        }

        return null;
    }

    /// <summary>
    /// The scope is removed from each of its records, and a handle is released only when no other
    /// scope still holds that record. For example, if scopes A and B both loaded the field
    /// material, releasing A keeps it cached and releasing B then frees it. An unknown scope is a
    /// no-op.
    /// </summary>
    public static void ReleaseScope(VisualAssetScope scope)
    {
        if (!ScopeAssets.TryGetValue(scope, out HashSet<AssetKey> keys))
        {
            return;
        }

        // The loop iterates over a snapshot array of the scope's keys rather than the live set.
        AssetKey[] trackedKeys = new AssetKey[keys.Count];
        keys.CopyTo(trackedKeys);

        foreach (AssetKey key in trackedKeys)
        {
            // A key that is no longer in the cache is skipped.
            if (!AssetCache.TryGetValue(key, out IAssetRecord record))
            {
                continue;
            }

            if (!record.RemoveScope(scope))
            {
                continue;
            }

            record.Release();
            AssetCache.Remove(key);
        }

        // The whole entry is dropped, so a second release of the same scope does nothing, and
        // later loads start a new key set.
        ScopeAssets.Remove(scope);
    }

    /// <summary>
    /// This checks all six kinds for the address. It returns true if any of them is cached and
    /// tracked for this scope; an asset held only by another scope yields false.
    /// </summary>
    public static bool IsLoaded(string address, VisualAssetScope scope)
    {
        AssetKey materialKey = new AssetKey(AssetKind.Material, address);
        AssetKey spriteKey = new AssetKey(AssetKind.Sprite, address);
        AssetKey textureKey = new AssetKey(AssetKind.Texture, address);
        AssetKey textKey = new AssetKey(AssetKind.Text, address);
        AssetKey spriteCollectionKey = new AssetKey(AssetKind.SpriteCollection, address);
        AssetKey scriptableObjectKey = new AssetKey(AssetKind.ScriptableObject, address);

        return IsLoaded(materialKey, scope)
            || IsLoaded(spriteKey, scope)
            || IsLoaded(textureKey, scope)
            || IsLoaded(textKey, scope)
            || IsLoaded(spriteCollectionKey, scope)
            || IsLoaded(scriptableObjectKey, scope);
    }

    /// <summary>
    /// GetAssetKind runs outside the try block, so an unsupported T throws NotSupportedException to
    /// the caller instead of being logged. After a cache miss the asset is loaded synchronously,
    /// with one fallback to a legacy address.
    /// </summary>
    private static T LoadAsset<T>(string address, VisualAssetScope scope) where T : UnityEngine.Object
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        EnsureAddressablesInitialized();

        AssetKind kind = GetAssetKind<T>();
        AssetKey key = new AssetKey(kind, address);

        if (AssetCache.TryGetValue(key, out IAssetRecord cachedRecord))
        {
            if (cachedRecord is AssetRecord<T> cachedAssetRecord)
            {
                cachedAssetRecord.AddScope(scope);
                TrackScopeAsset(scope, key);
                return cachedAssetRecord.Asset;
            }

            // GetAssetKind maps every ScriptableObject subclass to the same kind. Loading one
            // address as two different ScriptableObject types finds a record of the other generic
            // type and ends here with null.
            Debug.LogError($"Visual asset cache collision for {typeof(T).Name}: {address}");
            return null;
        }

        try
        {
            AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(address);
            T asset = handle.WaitForCompletion();
            // When the first load yields nothing, the address is mapped through
            // ResolveLegacyAddress, e.g. "battle/default/bricks/t1/material" becomes "Materials
            // and Physics/Bricks/T1 Brick". The first handle is released before the retry. An
            // empty mapping, or one that maps to itself, is not retried.
            if (!asset)
            {
                string legacyAddress = ResolveLegacyAddress(address);
                if (!string.IsNullOrWhiteSpace(legacyAddress) && !string.Equals(legacyAddress, address, StringComparison.Ordinal))
                {
                    Addressables.Release(handle);
                    handle = Addressables.LoadAssetAsync<T>(legacyAddress);
                    asset = handle.WaitForCompletion();
                }
            }

            if (!asset)
            {
                // The handle that failed, whether original or legacy, is released so that no
                // reference is held for an asset that is not cached.
                Addressables.Release(handle);
                Debug.LogError($"Visual asset load returned null for {typeof(T).Name}: {address}");
                return null;
            }

            // The record is cached under the requested address, not the legacy one, so later
            // requests for the new key hit the cache.
            AssetRecord<T> record = new AssetRecord<T>(handle, asset);
            record.AddScope(scope);
            AssetCache.Add(key, record);
            TrackScopeAsset(scope, key);
            return asset;
        }
        catch (Exception exception)
        {
            Debug.LogError($"Failed to load visual asset '{address}' as {typeof(T).Name}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// True only when the key is cached and also tracked for this particular scope.
    /// </summary>
    private static bool IsLoaded(AssetKey key, VisualAssetScope scope)
    {
        if (!AssetCache.ContainsKey(key))
        {
            return false;
        }

        return ScopeAssets.TryGetValue(scope, out HashSet<AssetKey> keys)
            && keys.Contains(key);
    }

    /// <summary>
    /// The scope's set is created on first use; the HashSet makes repeated tracking of the same key
    /// have no further effect.
    /// </summary>
    private static void TrackScopeAsset(VisualAssetScope scope, AssetKey key)
    {
        if (!ScopeAssets.TryGetValue(scope, out HashSet<AssetKey> keys))
        {
            keys = new HashSet<AssetKey>();
            ScopeAssets.Add(scope, keys);
        }

        keys.Add(key);
    }

    /// <summary>
    /// Only the four exact types and any ScriptableObject subclass are accepted. Other types, such
    /// as Texture or GameObject passed through GetAsset&lt;T&gt;, throw.
    /// </summary>
    private static AssetKind GetAssetKind<T>() where T : UnityEngine.Object
    {
        if (typeof(T) == typeof(Material))
        {
            return AssetKind.Material;
        }

        if (typeof(T) == typeof(Sprite))
        {
            return AssetKind.Sprite;
        }

        if (typeof(T) == typeof(Texture2D))
        {
            return AssetKind.Texture;
        }

        if (typeof(T) == typeof(TextAsset))
        {
            return AssetKind.Text;
        }

        if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
        {
            return AssetKind.ScriptableObject;
        }

        throw new NotSupportedException($"Visual asset type is not supported by the cache: {typeof(T).Name}");
    }

    /// <summary>
    /// Initialization blocks until done and runs before the first load from either entry point.
    /// </summary>
    private static void EnsureAddressablesInitialized()
    {
        if (_addressablesInitialized)
        {
            return;
        }

        try
        {
            Addressables.InitializeAsync().WaitForCompletion();
            _addressablesInitialized = true;
        }
        catch (Exception exception)
        {
            Debug.LogError($"Failed to initialize Addressables for visual asset loading: {exception.Message}");
        }
    }

    /// <summary>
    /// This maps builder keys to alternative addresses and returns an empty string for unknown
    /// keys, which LoadAsset treats as having no fallback. LoadAsset resolves only once, so
    /// "profile/default/icons/arbiter_core/sprite" is retried as
    /// "profile/default/icons/arbiter-core/sprite" and never reaches that key's own mapping to
    /// "Materials and Physics/Arbiter/Core/Arbiter Core".
    /// </summary>
    private static string ResolveLegacyAddress(string address)
    {
        switch (address)
        {
            case "battle/default/bricks/t1/material": return "Materials and Physics/Bricks/T1 Brick";
            case "battle/default/bricks/t2/material": return "Materials and Physics/Bricks/T2 Brick";
            case "battle/default/bricks/t3/material": return "Materials and Physics/Bricks/T3 Brick";
            case "battle/default/bricks/t1/sprite": return "Materials and Physics/Bricks/Tier 1 Maps/brick_t1_base";
            case "battle/default/bricks/t2/sprite": return "Materials and Physics/Bricks/Tier 2 Maps/brick_t2_base";
            case "battle/default/bricks/t3/sprite": return "Materials and Physics/Bricks/Tier 3 Maps/brick_t3_base";
            case "battle/default/bricks/visual-library": return "Addressables/Battle/Default/Bricks/Visual Maps/Brick Visual Library";
            case "battle/default/paddle/beam/material": return "Materials and Physics/Warden/Beam/Paddle Beam";
            case "battle/default/paddle/cap/material": return "Materials and Physics/Warden/Cap/Paddle Cap";
            case "battle/default/paddle/cap/sprite": return "Addressables/Battle/Default/Paddle/Nemesis Cap Base";
            case "battle/default/ball/plasma/material": return "Materials and Physics/Ball/Duel Ball Plasma";
            case "battle/default/ball/trail/material": return "Materials and Physics/Ball/Duel Ball Trail";
            case "battle/default/field/material": return "Materials and Physics/Field/Field";
            case "battle/default/wall/material": return "Materials and Physics/Walls/Wall";
            case "battle/default/fallout/material": return "Materials and Physics/Fallout/Fallout";
            case "ui/default/panel/material": return "Materials and Physics/UI/Panel/UI Panel";
            case "ui/default/background/vertical/material": return "Materials and Physics/UI/Background/Vertical/Vertical UI Background";
            case "ui/default/background/diagonal/material": return "Materials and Physics/UI/Background/Diagonal/Diagonal UI Background";
            case "ui/default/background/dominance-diagonal/material": return "Materials and Physics/UI/Background/Dominance Diagonal/UI Dominance Diagonal Background";
            case "profile/default/icons/arbiter_core/sprite": return "profile/default/icons/arbiter-core/sprite";
            case "profile/default/icons/arbiter_core/material": return "profile/default/icons/arbiter-core/material";
            case "profile/default/icons/arbiter_crown/sprite": return "profile/default/icons/arbiter-crown/sprite";
            case "profile/default/icons/arbiter_crown/material": return "profile/default/icons/arbiter-crown/material";
            case "profile/default/icons/arbiter-core/sprite": return "Materials and Physics/Arbiter/Core/Arbiter Core";
            case "profile/default/icons/arbiter-core/material": return "Materials and Physics/Arbiter/Core/Arbiter Core";
            case "profile/default/icons/arbiter-crown/sprite": return "Materials and Physics/Arbiter/Crown/Arbiter Crown";
            case "profile/default/icons/arbiter-crown/material": return "Materials and Physics/Arbiter/Crown/Arbiter Crown";
            // These four entries map to themselves, so LoadAsset's equality check skips the retry
            // for them.
            case "Materials and Physics/Arbiter/Eye/Arbiter Eye": return "Materials and Physics/Arbiter/Eye/Arbiter Eye";
            case "Materials and Physics/Arbiter/Fragments/Arbiter Fragment": return "Materials and Physics/Arbiter/Fragments/Arbiter Fragment";
            case "Materials and Physics/Arbiter/Fragments/Arbiter Fragments": return "Materials and Physics/Arbiter/Fragments/Arbiter Fragments";
            case "Materials and Physics/Arbiter/Eye/Arbiter Eyes": return "Materials and Physics/Arbiter/Eye/Arbiter Eyes";
            case "profile/default/borders/wardens_pledge_a/sprite": return "profile/default/borders/wardens-pledge-a/sprite";
            case "profile/default/borders/wardens_pledge_c/sprite": return "profile/default/borders/wardens-pledge-c/sprite";
            case "rank/default/bronze/icon": return "Sprites/Bronze";
            case "rank/default/silver/icon": return "Sprites/Silver";
            case "rank/default/gold/icon": return "Sprites/Gold";
            case "rank/default/crown/icon": return "Sprites/Crown";
            case "rank/default/numbers/1": return "Sprites/1";
            case "rank/default/numbers/2": return "Sprites/2";
            case "rank/default/numbers/3": return "Sprites/3";
            case "rank/default/numbers/4": return "Sprites/4";
            case "rank/default/numbers/5": return "Sprites/5";
            default: return string.Empty;
        }
    }
}
