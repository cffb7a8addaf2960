/*
 * Finds the item spawners in the scene and works out which items belong to which. Spawners caches
 * a scene scan for two seconds, and ItemsOf merges a spawner's main item with its linked ones.
 * SpawnerOf and Resting use that merged list to map an item back to its spawner or to pick the
 * free items near a spot.
 */
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ParkEditor;

/// <summary>
/// Item spawners hold their item in ItemSpawner.Item and the further ones in LinkedItems.
/// </summary>
internal static class Items
{
    static List<ItemSpawner> _spawners = new();
    /// <summary>
    /// Unscaled time at which the cached list goes stale; it starts at zero, so the first call
    /// scans.
    /// </summary>
    static float _next;

    static List<ItemSpawner> Spawners()
    {
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 2f;
            // A fresh list is built rather than cleared, so a list a caller got earlier stays
            // unchanged.
            _spawners = new();
            foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<ItemSpawner>(), FindObjectsSortMode.None))
            {
                var s = o.TryCast<ItemSpawner>();
                if (s != null) _spawners.Add(s);
            }
        }
        return _spawners;
    }

    public static List<BaseItem> ItemsOf(ItemSpawner sp)
    {
        var l = new List<BaseItem>();
        var i = sp.Item;
        if (i != null) l.Add(i);
        var linked = sp.LinkedItems;
        if (linked != null)
            for (int k = 0; k < linked.Count; k++)
            {
                var x = linked[k];
                // Items are compared by native pointer, so the main item listed again in
                // LinkedItems is kept only once.
                if (x != null && !l.Any(e => e.Pointer == x.Pointer)) l.Add(x);
            }
        return l;
    }

    /// <summary>Which spawner this item belongs to. Null when it's carried or near no spawner.</summary>
    public static ItemSpawner SpawnerOf(Transform t, out BaseItem item)
    {
        item = t.GetComponentInParent<BaseItem>();
        if (item == null || item.inInventory) return null;
        ItemSpawner best = null;
        float bestDistance = 0.2f;
        foreach (var sp in Spawners())
        {
            if (sp == null) continue;
            // Membership wins over distance: a spawner that lists the item returns at once, even
            // if an earlier spawner was nearer.
            foreach (var x in ItemsOf(sp)) if (x.Pointer == item.Pointer) return sp;
            float d = Vector3.Distance(sp.transform.position, item.transform.position);
            if (d < bestDistance) { bestDistance = d; best = sp; }
        }
        return best;
    }

    /// <summary>The spawner's items not carried and lying within radius of a point.</summary>
    public static List<Transform> Resting(ItemSpawner sp, Vector3 around, float radius = 0.5f)
    {
        var r = new List<Transform>();
        foreach (var x in ItemsOf(sp))
            if (!x.inInventory && Vector3.Distance(x.transform.position, around) <= radius) r.Add(x.transform);
        return r;
    }
}
