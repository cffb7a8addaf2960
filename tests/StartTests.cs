/*
 * Checks a plugin's startup, its bundled data and its saved data. Start logs a load line, leaves
 * the move list empty, and creates one RuntimeBehaviour that survives a scene load and registers
 * SecondWindow's prefab handler on a host started later. Saved moves and a window placement are
 * reloaded by a restarted game, and broken JSON files are logged by name and leave the move list
 * empty.
 */
using System.Text.Json;
using Il2CppInterop.Runtime;
using ParkEditor;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartTests
{
    [Fact]
    public void Start_LoadsThePartsAndUpdatesEveryFrame()
    {
        var log = Park.Log(() => { Park.Start(); Game.Run(0.5f); });

        Assert.Contains("[Info   :TicketBoothPlus] Ticket Booth Plus 1.0.0 loaded", log);
        Assert.Empty(Store.Moves);
        Assert.True(Park.Clone == null); // bundled default: no placement, no window
        // Single also asserts that exactly one RuntimeBehaviour exists.
        var behaviour = UnityEngine.Object.FindObjectsByType(Il2CppType.Of<RuntimeBehaviour>(), FindObjectsSortMode.None).Single();
        // Kept across a scene load, and still ticking: a new manager gets the handlers in the next frame.
        SceneManager.LoadScene("Park");
        var manager = new GameObject("NetworkManager 2").AddComponent<NetworkManager>();
        manager.StartHost();
        // One frame at 30 per second is enough for the handler to be registered.
        Game.Run(1f / 30);
        Assert.True(behaviour != null);
        Assert.True(manager.PrefabHandler.ContainsHandler(SecondWindow.Hash));
    }

    [Fact]
    public void ReadData_ReadsTheBundledDefaults()
    {
        Assert.NotNull(JsonSerializer.Deserialize<List<Move>>(Plugin.ReadData("moves.json")!));
        Assert.NotNull(JsonSerializer.Deserialize<List<WindowPlacement>>(Plugin.ReadData("window2.json")!));
        // An absent file gives null rather than an exception.
        Assert.Null(Plugin.ReadData("missing.json"));
    }

    [Fact]
    public void SavedData_LastsAcrossARestart_UnreadableFilesLeaveEmptyLists()
    {
        Park.Start();
        SecondWindow.Place(new(10, 0, 10));
        Store.Moves.Add(new() { Path = "ParkGate", Pos = new[] { 1f, 2, 3 }, Rot = new[] { 0f, 0, 0, 1 }, OrigPos = new[] { 0f, 0, 12 }, OrigRot = new[] { 0f, 0, 0, 1 } });
        Store.Save();

        Game.Start(Park.Dir, host: true);
        // The saved position is 1.5 lower on z than the point given to Place (10 becomes 8.5).
        Assert.Equal(new[] { 10f, 0, 8.5f }, SecondWindow.Current!.Pos);
        Assert.Equal("ParkGate", Store.Moves.Single().Path);
        Game.Run(0.5f);
        Park.Near(new(1, 2, 3), Park.Find("ParkGate").position);
        // The first preview point comes back to the placed point, (10, 0, 10).
        Park.Near(new(10, 0, 10), SecondWindow.PreviewPoints()[0].pos);

        File.WriteAllText(Path.Combine(Park.Dir, "ParkEditor", "moves.json"), "{broken");
        File.WriteAllText(Path.Combine(Park.Dir, "ParkEditor", "window2.json"), "{broken");
        // The restart reads both broken files.
        var log = Park.Log(() => Game.Start(Park.Dir, host: true));
        Assert.Contains("moves.json:", log);
        Assert.Contains("window2.json:", log);
        Assert.Empty(Store.Moves);
    }
}
