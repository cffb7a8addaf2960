/*
 * Keeps the saved moves that Layout applies: loads them from the config folder, else from the
 * bundled default, writes them back, finds the object a move names in the active scene and turns
 * the saved float arrays into Unity's vectors and rotations and back.
 */
using System.IO;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ParkEditor;

/// <summary>
/// One saved move: the object's path in the scene, its new pose and the pose it had before.
/// </summary>
public sealed class Move
{
    public string Path { get; set; } = "";
    /// <summary>Null for a move that has no position to apply.</summary>
    public float[]? Pos { get; set; }
    public float[] Rot { get; set; }
    /// <summary>Null keeps the object's own scale.</summary>
    public float[]? Scale { get; set; }
    public float[] OrigPos { get; set; }
    public float[] OrigRot { get; set; }
}

/// <summary>
/// The saved moves and the conversions between their float arrays and Unity's types.
/// </summary>
internal static class Store
{
    public static List<Move> Moves = new();

    static string FilePath => Path.Combine(Plugin.DataDir, "moves.json");

    /// <summary>
    /// Reads the saved file, or the bundled default when there is none; unreadable JSON is logged
    /// and leaves an empty list.
    /// </summary>
    public static void Load()
    {
        try
        {
            var json = File.Exists(FilePath) ? File.ReadAllText(FilePath) : Plugin.ReadData("moves.json");
            Moves = (json is null ? null : JsonSerializer.Deserialize<List<Move>>(json)) ?? new();
        }
        catch (Exception ex) { Plugin.L.LogError($"moves.json: {ex.Message}"); Moves = new(); }
    }

    public static void Save()
    {
        Directory.CreateDirectory(Plugin.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Moves));
    }

    /// <summary>The object at a path such as Root/Child/Leaf in the active scene, or null.</summary>
    public static Transform? Find(string path)
    {
        var names = path.Split('/');
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            if (root.name != names[0]) continue;
            var t = root.transform;
            for (var i = 1; i < names.Length && t != null; i++) t = SecondWindow.Child(t, names[i]);
            if (t != null) return t;
        }
        return null;
    }

    public static Vector3 V(float[] a) => new(a[0], a[1], a[2]);
    public static float[] V(Vector3 v) => new[] { v.x, v.y, v.z };
    /// <summary>A rotation saved as its quaternion, x y z w.</summary>
    public static Quaternion Q(float[] a) => new(a[0], a[1], a[2], a[3]);
}
