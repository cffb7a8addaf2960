/*
 * Sets up logging, saved data and the second window, then attaches the per-frame behaviour; it
 * also reads default data bundled in the assembly.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;

namespace ParkEditor;

[BepInPlugin(Id, Name, Version)]
public sealed class Plugin : BasePlugin
{
    public const string Id = "welvotra.ticketboothplus", Name = "TicketBoothPlus", Title = "Ticket Booth Plus", Version = "1.0.0";
    internal static ManualLogSource L = null!;
    internal static string DataDir => Path.Combine(Paths.ConfigPath, "ParkEditor");

    public override void Load()
    {
        // Assigned first because the calls below log through it.
        L = Log;
        Store.Load();
        SecondWindow.Init();
        // The type must be registered with Il2Cpp before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<RuntimeBehaviour>();
        AddComponent<RuntimeBehaviour>();
        L.LogInfo($"{Title} {Version} loaded");
    }

    /// <summary>A default data file bundled with the mod, or null when there is none.</summary>
    internal static string? ReadData(string file)
    {
        // The resource name must match exactly, including the layout/ prefix.
        using var s = typeof(Plugin).Assembly.GetManifestResourceStream("layout/" + file);
        if (s == null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}
