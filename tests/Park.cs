// Starts the example's game afresh for a test, with the saved files it is given.
using I2.Loc;
using ParkEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Park
{
    public const string Placed = """[{"Scene":"Park","Pos":[6,0,0],"Yaw":90,"Printer":[10,1,10,0,0,0,1,2]}]""";

    public static string Dir = "";

    /// <summary>A new config folder with the given saved files, then the game's start.</summary>
    public static Unity.Netcode.NetworkManager Start(bool host = true, string? moves = null, string? window2 = null)
    {
        Dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "ParkEditor"));
        if (moves != null) File.WriteAllText(Path.Combine(Dir, "ParkEditor", "moves.json"), moves);
        if (window2 != null) File.WriteAllText(Path.Combine(Dir, "ParkEditor", "window2.json"), window2);
        LocalizationManager.CurrentLanguageCode = "en";
        LocalizationManager.Sources.Clear();
        SecondWindow.Notify = null;
        return Game.Start(Dir, host);
    }

    public static string Saved(string file) => File.ReadAllText(Path.Combine(Dir, "ParkEditor", file));

    /// <summary>The first object of that name in the active scene, depth first.</summary>
    public static Transform Find(string name) =>
        SceneManager.GetActiveScene().GetRootGameObjects().Select(g => Find(g.transform, name)).FirstOrDefault(t => t != null);

    static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        for (var i = 0; i < t.childCount; i++)
            if (Find(t.GetChild(i), name) is { } found) return found;
        return null;
    }

    public static Transform Clone => Find("TicketStation (ParkEditor window 2)");

    public static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, was {actual}");

    /// <summary>What the plug-in logs while the action runs.</summary>
    public static string Log(Action action)
    {
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }
}
