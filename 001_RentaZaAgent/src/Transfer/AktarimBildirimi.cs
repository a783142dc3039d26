using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RentaZa.Agent.Diagnostics;
using RentaZa.Agent.Interop;

namespace RentaZa.Agent.Transfer;

/// <summary>
/// Aktarım penceresi. Servis, ilerleme olaylarını etkileşimli masaüstünde açılan ayrı bir
/// yardımcı sürece adlandırılmış boru üzerinden verir.
///
/// <para>Servis masaüstünde pencere başlatmaz: <c>LaunchOnDesktop</c> ile aynı yürütülebilir
/// dosyayı <c>--transfer-ui</c> kipinde başlatır (<c>YardimciCalistir(boruAdi)</c>).</para>
/// </summary>
internal static class AktarimBildirimi
{
    /// <summary>
    /// When the process itself runs in a user session, the window is shown in-process and the pipe
    /// path is never used. A console run sets it too (Mono reports every process as non-interactive).
    /// </summary>
    internal static bool Etkilesimli = Environment.UserInteractive;

    public static void IptalGeriCagirmasiniAyarla(Action<string>? geriCagirma)
    {
        lock (_kilit) _iptalGeriCagirma = geriCagirma;
        if (Etkilesimli) AktarimPenceresi.IptalGeriCagirmasiniAyarla(geriCagirma);
    }

    /// <summary>Bekleme/devam geri çağırması.</summary>
    public static void BekletGeriCagirmasiniAyarla(Action<string, bool>? geriCagirma)
    {
        lock (_kilit) _bekletGeriCagirma = geriCagirma;
        if (Etkilesimli) AktarimPenceresi.BekletGeriCagirmasiniAyarla(geriCagirma);
    }

    public static void Bekletildi(string id, bool beklet)
    {
        if (Etkilesimli) { AktarimPenceresi.Bekletildi(id, beklet); return; }
        Gonder("bekletildi", id, new { t = "bekletildi", id, beklet });
    }

    public static void Basladi(string id, string dosyaAdi, long toplamBayt, bool gelen)
    {
        if (Etkilesimli) { AktarimPenceresi.Basladi(id, dosyaAdi, toplamBayt, gelen); return; }
        Gonder("basladi", id, new { t = "basladi", id, ad = dosyaAdi, boyut = toplamBayt, gelen });
    }

    public static void Ilerleme(string id, long aktarilanBayt)
    {
        if (Etkilesimli) { AktarimPenceresi.Ilerleme(id, aktarilanBayt); return; }
        Gonder("ilerleme", id, new { t = "ilerleme", id, bayt = aktarilanBayt });
    }

    public static void Bitti(string id, bool basarili)
    {
        if (Etkilesimli) { AktarimPenceresi.Bitti(id, basarili, null); return; }
        Gonder("bitti", id, new { t = "bitti", id, ok = basarili });
    }

    // İlerleme sık geldiği için, "henüz bağlanmadı" dalında her iş için yalnızca son değer
    // tutulur — aksi hâlde bağlantı gelene dek sınırsız büyürdü. Diğer olaylar en fazla 100
    // satıra kadar biriktirilir.
    private static readonly object _kilit = new();
    private static readonly List<string> _bekleyenKontrol = new();
    private static readonly Dictionary<string, string> _bekleyenIlerleme = new(); // id → son satır

    /// <summary>Yardımcının geri çağırmaları: iptal ve bekletme istekleri bunlara iletilir.</summary>
    private static Action<string>? _iptalGeriCagirma;
    private static Action<string, bool>? _bekletGeriCagirma;

    private static NamedPipeServerStream? _boru;
    private static StreamWriter? _yaz;
    private static Process? _yardimci;
    private static bool _kuruluyor;

    private static void Gonder(string tur, string id, object mesaj)
    {
        try
        {
            lock (_kilit)
            {
                var json = JsonSerializer.Serialize(mesaj);
                if (_yaz is null)
                {
                    // Progress events are coalesced per transfer: only the latest line for each id
                    // is kept, so the buffer grows with the number of transfers, not the number of
                    // updates.
                    if (tur == "ilerleme") _bekleyenIlerleme[id] = json;
                    else
                    {
                        _bekleyenKontrol.Add(json);
                        // Other events are capped at 100. Once the cap is exceeded, the oldest is
                        // dropped, so a very early "basladi" can be lost if the helper never
                        // connects.
                        if (_bekleyenKontrol.Count > 100) _bekleyenKontrol.RemoveAt(0);
                    }
                    // Events are buffered first and then a connection is requested. This event is
                    // delivered later by the flush on connect, not written now.
                    YardimciyiKur();
                    return;
                }
                // If this write throws, the catch below disposes the pipe and kills the helper.
                // The next event then rebuilds both.
                _yaz.WriteLine(json);
            }
        }
        catch { lock (_kilit) Temizle(); } // istemci kapandı/kırıldı — bir dahaki olayda yeniden kurulur
    }

    /// <summary>İlk olayda tek yardımcı süreç kurulur ve boru üzerinden sürdürülür. Tüm boru
    /// işlemleri arka planda yürür.</summary>
    private static void YardimciyiKur()
    {
        // Only one setup task may run at a time. The finally block clears this flag, so after any
        // failure the next event starts a fresh attempt while earlier events stay buffered.
        if (_kuruluyor) return;
        _kuruluyor = true;
        _ = Task.Run(async () =>
        {
            NamedPipeServerStream? boru = null;
            try
            {
                // A fresh random name on every attempt, with at most one server instance, means
                // only the helper launched here is expected to connect.
                var boruAdi = "RentaZaAktarim_" + Guid.NewGuid().ToString("N");
                boru = new NamedPipeServerStream(boruAdi, PipeDirection.InOut,
                    1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var sid = NativeSession.AktifOturumId();
                // This value is treated as "no active session". Nothing is launched, and events
                // stay buffered until a later event retries.
                if (sid == 0xFFFFFFFF) { boru.Dispose(); return; }
                var token = NativeSession.GetSystemTokenForSession(sid);
                if (token == IntPtr.Zero) { boru.Dispose(); return; }
                var komut = "\"" + Environment.ProcessPath + "\" --transfer-ui " + boruAdi;
                var pi = NativeSession.LaunchOnDesktop(token, komut, "winsta0\\Default");
                NativeSession.CloseHandle(token);
                if (pi is null) { boru.Dispose(); return; }
                // The handles are closed at once: the helper is tracked by its id, and a failed
                // wait below must not leak them.
                NativeSession.CloseHandle(pi.Value.hProcess);
                NativeSession.CloseHandle(pi.Value.hThread);
                // If no helper connects within 15 seconds, the wait is cancelled. The exception is
                // logged and cleanup runs in finally.
                using var zAsim = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await boru.WaitForConnectionAsync(zAsim.Token);
                // UTF-8 without a BOM, so the helper's first line begins directly with JSON.
                // AutoFlush sends each event as soon as it is written.
                var yaz = new StreamWriter(boru, new UTF8Encoding(false)) { AutoFlush = true };
                // The buffers are flushed under the same lock Gonder uses, so no live event can be
                // written between or before the buffered ones.
                lock (_kilit)
                {
                    _boru = boru;
                    _yaz = yaz;
                    // The helper may already have exited. In that case no process is tracked and
                    // cleanup skips the kill.
                    try { _yardimci = Process.GetProcessById(pi.Value.dwProcessId); } catch { }
                    // Buffered control events go out before buffered progress, so a transfer's
                    // "basladi" reaches the helper ahead of its latest progress value.
                    foreach (var k in _bekleyenKontrol) yaz.WriteLine(k);
                    _bekleyenKontrol.Clear();
                    foreach (var k in _bekleyenIlerleme.Values) yaz.WriteLine(k);
                    _bekleyenIlerleme.Clear();
                }
                // Yardımcının geri çağırmaları (iptal/bekletme) burada okunup iletilir.
                using var oku = new StreamReader(boru, Encoding.UTF8);
                string? satir;
                while ((satir = await oku.ReadLineAsync()) is not null)
                {
                    try
                    {
                        using var dok = JsonDocument.Parse(satir);
                        var kok = dok.RootElement;
                        if (!kok.TryGetProperty("t", out var tur)) continue;
                        if (!kok.TryGetProperty("id", out var id)) continue;
                        var kimlik = id.GetString() ?? "";
                        if (string.IsNullOrEmpty(kimlik)) continue;
                        switch (tur.GetString())
                        {
                            case "iptal":
                            {
                                Action<string>? cb;
                                // The callback is read under the lock but invoked outside it. A
                                // callback that itself sends an event therefore cannot block on
                                // this lock.
                                lock (_kilit) cb = _iptalGeriCagirma;
                                try { cb?.Invoke(kimlik); } catch { }
                                break;
                            }
                            case "beklet":
                            {
                                // A missing "beklet" field is read as false, meaning resume.
                                var beklet = kok.TryGetProperty("beklet", out var b) && b.GetBoolean();
                                Action<string, bool>? cb;
                                lock (_kilit) cb = _bekletGeriCagirma;
                                try { cb?.Invoke(kimlik, beklet); } catch { }
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only the first line of the message is logged.
                CaptureLog.Write("Aktarım penceresi (yardımcı süreç) kurulamadı: " + ex.Message.Split('\n')[0]);
            }
            finally
            {
                // The read loop ends when the helper closes the pipe. Cleanup resets the shared
                // writer so later events are buffered again and trigger a relaunch.
                lock (_kilit) Temizle();
                try { boru?.Dispose(); } catch { }
                _kuruluyor = false;
            }
        });
    }

    private static void Temizle()
    {
        try { _yaz?.Dispose(); } catch { }
        try { _boru?.Dispose(); } catch { }
        // Only a helper that is still running is killed. Dispose errors are ignored so the fields
        // are always reset.
        try { if (_yardimci is { HasExited: false }) _yardimci.Kill(); } catch { }
        _yaz = null;
        _boru = null;
        _yardimci = null;
    }

    // -------------------------------------------------------- yardımcı kip (--transfer-ui) --

    /// <summary>Aktarım yardımcı kipindeki pencere sürecinin ana giriş noktası: borudaki olayları
    /// gösterir, "İptal"/"Beklet-Devam" eylemlerini boru üzerinden geri gönderir.</summary>
    public static int YardimciCalistir(string boruAdi)
    {
        try
        {
            AktarimPenceresi.YardimciKipiAc();
            using var boru = new NamedPipeClientStream(".", boruAdi, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The 15-second connect timeout matches the server's wait. A failure returns exit code
            // 1.
            boru.Connect(15000);
            using var oku = new StreamReader(boru, Encoding.UTF8);
            var yaz = new StreamWriter(boru, new UTF8Encoding(false)) { AutoFlush = true };
            AktarimPenceresi.IptalGeriCagirmasiniAyarla(id =>
            {
                try { yaz.WriteLine(JsonSerializer.Serialize(new { t = "iptal", id })); } catch { }
            });
            AktarimPenceresi.BekletGeriCagirmasiniAyarla((id, beklet) =>
            {
                try { yaz.WriteLine(JsonSerializer.Serialize(new { t = "beklet", id, beklet })); } catch { }
            });
            string? satir;
            while ((satir = oku.ReadLine()) is not null)
            {
                try
                {
                    using var dok = JsonDocument.Parse(satir);
                    var kok = dok.RootElement;
                    // A line without "t" throws here and is skipped by the catch, as are unknown
                    // types and missing fields.
                    var tur = kok.GetProperty("t").GetString() ?? "";
                    var id = kok.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                    switch (tur)
                    {
                        case "basladi":
                            AktarimPenceresi.Basladi(id, kok.GetProperty("ad").GetString() ?? "",
                                kok.GetProperty("boyut").GetInt64(), kok.GetProperty("gelen").GetBoolean());
                            break;
                        case "ilerleme": AktarimPenceresi.Ilerleme(id, kok.GetProperty("bayt").GetInt64()); break;
                        case "bitti":
                            AktarimPenceresi.Bitti(id, kok.GetProperty("ok").GetBoolean(), null);
                            break;
                        case "bekletildi": AktarimPenceresi.Bekletildi(id, kok.GetProperty("beklet").GetBoolean()); break;
                    }
                }
                catch { }
            }
            // Reaching here means the service closed the pipe, which ends the helper normally.
            return 0;
        }
        catch { return 1; }
    }
}
