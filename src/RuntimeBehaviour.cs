/*
 * Reapplies the layout once a second and ticks the second window every frame, logging each kind of
 * failure once until it next succeeds.
 */
using UnityEngine;

namespace ParkEditor;

public sealed class RuntimeBehaviour : MonoBehaviour
{
    float _nextApply;
    bool _layoutFailed, _windowFailed;

    public RuntimeBehaviour(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Refuses nothing, so every saved move is applied.
    /// </summary>
    static bool Refuse(Transform t) => false;

    public void Update()
    {
        if (Time.unscaledTime >= _nextApply)
        {
            _nextApply = Time.unscaledTime + 1f;
            try { Layout.Apply(Refuse); _layoutFailed = false; }
            catch (Exception e) { if (!_layoutFailed) Plugin.L.LogError($"Booth layout: {e}"); _layoutFailed = true; }
        }
        try { SecondWindow.Tick(); _windowFailed = false; }
        catch (Exception e) { if (!_windowFailed) Plugin.L.LogError($"Second window: {e}"); _windowFailed = true; }
    }
}
