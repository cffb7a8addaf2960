/*
 * The host's part, which the stand-in in stubs/ leaves to its caller: a scene with a small map of
 * its own, the start as the game and BepInEx make it, frames, and a print of the scene.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CayplayAI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Game
{
    /// <summary>
    /// Starts afresh: loads the scene with the map, makes this process the host or a client and
    /// loads the plug-in as BepInEx does.
    /// </summary>
    public static NetworkManager Start(string configPath, bool host, string scene = "Park")
    {
        PlayerLoop.Reset();
        Paths.ConfigPath = Path.GetFullPath(configPath);
        SceneManager.LoadScene(scene);
        BuildMap();
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        UnityEngine.Object.DontDestroyOnLoad(manager);
        if (host) manager.StartHost();
        else manager.StartClient();
        IL2CPPChainloader.LoadPlugins(typeof(ParkEditor.Plugin).Assembly);
        return manager;
    }

    /// <summary>Runs frames of a thirtieth of a second for the given time.</summary>
    public static void Run(float seconds)
    {
        for (var i = 0; i < MathF.Round(seconds * 30); i++) PlayerLoop.Step(1f / 30);
    }

    /// <summary>
    /// A ticket station with its queue of guests, the ticket desk beside it, a park gate that the
    /// open-park button opens, and an item spawner with its items lying by it.
    /// </summary>
    public static void BuildMap()
    {
        var station = Make("TicketStation", null, new(0, 0, 0));
        var ts = station.gameObject.AddComponent<TicketStation>();
        station.gameObject.AddComponent<NetworkObject>();
        Make("Interaction Position", station, new(0, 0, 1.5f));
        Make("Staff Spot", station, new(0, 0, -1));
        Make("Exit Point", station, new(1.5f, 0, 1));
        ts.Queue = Make("Queue", station, new(0, 0, 3)).gameObject.AddComponent<StationQueue>();
        for (var i = 1; i <= 3; i++)
        {
            var guest = Make($"Guest {i}", null, new(0, 0, 2 + i)).gameObject.AddComponent<GuestBrain>();
            guest.TargetInteraction = ts;
            ts.Queue.Queue.Add(guest);
        }
        var gate = Make("ParkGate", null, new(0, 0, 12)).gameObject;

        var desk = Make("TicketDesk", null, new(3, 0, 0));
        Make("TicketComputer", desk, new(0, 1, 0)).gameObject.AddComponent<Paintable>();
        Make("TicketPrinter", Make("PrinterSlot", desk, new(0.6f, 1, 0)), Vector3.zero).gameObject.AddComponent<TicketPrinterInteractable>();
        var button = Make("OpenParkButton", desk, new(-0.6f, 1, 0));
        var open = button.gameObject.AddComponent<OpenParkButtonInteractable>();
        open.OutlineController = button.gameObject.AddComponent<OutlineController>();
        open.OnInteraction.AddPersistentListener(gate, nameof(GameObject.SetActive), false);
        button.gameObject.AddComponent<Collider>().enabled = false;
        button.gameObject.AddComponent<UniqueID>();
        foreach (var name in new[] { "Label", "State Front", "State Back" })
            Make(name, button, new(0, 0.2f, 0)).gameObject.AddComponent<TMP_Text>().text = name == "Label" ? "OPEN PARK" : "CLOSED";
        var dome = new Material();
        dome.SetColor("_BaseColor", Color.white);
        dome.SetTexture("_BaseMap", new Texture());
        Make("DayShiftButton", button, new(0, 0.1f, 0)).gameObject.AddComponent<Renderer>().sharedMaterials = new[] { dome };

        var spawner = Make("ItemSpawner", null, new(-3, 0, 0)).gameObject.AddComponent<ItemSpawner>();
        spawner.Item = Make("Item A", null, new(-3.1f, 0, 0)).gameObject.AddComponent<BaseItem>();
        spawner.LinkedItems.Add(Make("Item B", null, new(-3, 0, 0.1f)).gameObject.AddComponent<BaseItem>());
    }

    static Transform Make(string name, Transform parent, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>Prints the active scene's objects with their world positions, turns and texts.</summary>
    public static void Print()
    {
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) Print(root.transform, "");
    }

    static void Print(Transform t, string indent)
    {
        var text = t.GetComponent<TMP_Text>();
        Console.WriteLine($"{indent}{t.name} {t.position} yaw {t.eulerAngles.y:F0}"
            + (t.gameObject.activeInHierarchy ? "" : " (inactive)") + (text != null ? $" \"{text.text}\"" : ""));
        for (var i = 0; i < t.childCount; i++) Print(t.GetChild(i), indent + "  ");
    }
}
