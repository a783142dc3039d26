/*
 * Subscribes to static SystemEvents power-mode changes on construction and raises Uyandi only for
 * the Resume mode. Dispose unsubscribes; without it the static event keeps this instance
 * reachable.
 */
using Microsoft.Win32;

namespace RentaZa.Agent.Interop;

/// <summary>Bilgisayar uykudan/hazırda beklemeden dönünce Uyandi doğar.</summary>
public sealed class UykuDinleyici : IDisposable
{
    public event Action? Uyandi;

    public UykuDinleyici() => SystemEvents.PowerModeChanged += OnPowerModeChanged;

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) Uyandi?.Invoke();
    }

    public void Dispose() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;
}
