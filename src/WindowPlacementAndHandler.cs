/*
 * Holds the saved placement of the second ticket window and the network prefab handler that
 * creates and destroys its objects when Netcode spawns or despawns them.
 */
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Unity.Netcode;

namespace ParkEditor;

/// <summary>
/// Saved placement of the second ticket window and its parts.
/// </summary>
public sealed class WindowPlacement
{
    public string? Scene { get; set; }
    public float[] Pos { get; set; }
    public float Yaw { get; set; }
    public float[]? Pc { get; set; }
    public float[]? Printer { get; set; }
    public float[]? Switch { get; set; }
    public bool Closed { get; set; }
}

/// <summary>
/// Network prefab handler: builds the second window's object of the given kind when it is spawned
/// and destroys it when it is despawned.
/// </summary>
public sealed class WindowHandler : Il2CppSystem.Object
{
    /// <summary>
    /// Which window object this handler builds; it is passed to SecondWindow.CreateForNetwork and
    /// shown in hex in errors.
    /// </summary>
    internal uint Kind;
    public WindowHandler(IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Managed-side constructor for the injected Il2Cpp type; the IntPtr constructor wraps an
    /// object that already exists natively.
    /// </summary>
    public WindowHandler() : base(ClassInjector.DerivedConstructorPointer<WindowHandler>()) => ClassInjector.DerivedConstructorBody(this);

    public NetworkObject? Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
    {
        // A failure is logged and null is returned, so the exception does not reach Netcode.
        try { return SecondWindow.CreateForNetwork(Kind, position, rotation); }
        catch (Exception e) { Plugin.L.LogError($"Second window instantiate {Kind:X}: {e}"); return null; }
    }

    public void Destroy(NetworkObject networkObject)
    {
        if (networkObject != null) UnityEngine.Object.Destroy(networkObject.gameObject);
    }
}
