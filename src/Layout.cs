/*
 * Moves each saved object to its saved pose and remembers which native object each move was
 * applied to. On the host it then moves the items lying at a moved spawner along with it.
 */
using UnityEngine;

namespace ParkEditor;

/// <summary>
/// Applies the saved moves to the objects they name.
/// </summary>
internal static class Layout
{
    /// <summary>
    /// Maps a move's path to the native pointer of the transform it was last applied to; a
    /// recreated object has a new pointer, so the move is applied again.
    /// </summary>
    public static readonly Dictionary<string, nint> Applied = new();
    /// <summary>
    /// Items already carried along with their moved spawner, so a later pass doesn't move them again.
    /// </summary>
    public static readonly HashSet<nint> ItemsPlaced = new();

    public static void Apply(Func<Transform, bool>? refuse = null)
    {
        bool dropped = false;
        // Iterates a copy because refused moves are removed from Store.Moves inside the loop.
        foreach (var move in Store.Moves.ToList())
        {
            if (move.Pos == null) continue;
            var t = Store.Find(move.Path);
            if (t == null) continue;
            if (Applied.TryGetValue(move.Path, out var p) && p == t.Pointer) continue; // applied already

            // A refused move is put back at its original place and dropped from the save.
            if (refuse != null && refuse(t))
            {
                t.SetPositionAndRotation(Store.V(move.OrigPos), Store.Q(move.OrigRot));
                Store.Moves.Remove(move);
                Applied.Remove(move.Path);
                dropped = true;
                Plugin.L.LogWarning($"Dropped saved move, put back: {move.Path}");
                continue;
            }

            t.SetPositionAndRotation(Store.V(move.Pos), Store.Q(move.Rot));
            if (move.Scale != null) t.localScale = Store.V(move.Scale);
            Applied[move.Path] = t.Pointer;
        }
        // Writes the save only when a move was dropped, not on every pass.
        if (dropped) Store.Save();
        PlaceSpawnedItems();
    }

    /// <summary>
    /// On the host, carries the items resting at a moved spawner's original place over to its new one.
    /// </summary>
    static void PlaceSpawnedItems()
    {
        if (!SecondWindow.IsHost) return;
        foreach (var move in Store.Moves)
        {
            if (move.Pos == null || !Applied.ContainsKey(move.Path)) continue;
            var t = Store.Find(move.Path);
            var sp = t == null ? null : t.GetComponent<ItemSpawner>();
            if (sp == null) continue;

            var origPos = Store.V(move.OrigPos);
            // Rotation from the original pose to the new one. Applied to an item's offset from the
            // old spot, it keeps the item's place relative to the spawner; for example, a 90° yaw
            // turns an offset of 0.1 along x into 0.1 along -z.
            var d = Store.Q(move.Rot) * Quaternion.Inverse(Store.Q(move.OrigRot));
            var target = Store.V(move.Pos);
            // Only items closer to the original place than to the new one.
            foreach (var o in Items.Resting(sp, origPos, 0.3f))
            {
                if (Vector3.Distance(o.position, origPos) >= Vector3.Distance(o.position, target)) continue;
                if (!ItemsPlaced.Add(o.Pointer)) continue;
                o.SetPositionAndRotation(target + d * (o.position - origPos), d * o.rotation);
            }
        }
    }
}
