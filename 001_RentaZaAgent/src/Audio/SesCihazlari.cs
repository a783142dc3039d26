using NAudio.CoreAudioApi;
using RentaZa.Audio;

namespace RentaZa.Agent.Audio;

public static class SesCihazlari
{
    /// <summary>Etkin render uç noktaları (WASAPI), varsayılan işaretli.</summary>
    public static IReadOnlyList<SesAdayi> EnumerateAday()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? varsayilan = null;
        try { varsayilan = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID; } catch { }
        var liste = new List<SesAdayi>();
        int i = 0;
        foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            liste.Add(new SesAdayi(i++, d.FriendlyName, d.ID, d.ID == varsayilan));
            d.Dispose();
        }
        return liste;
    }
}
