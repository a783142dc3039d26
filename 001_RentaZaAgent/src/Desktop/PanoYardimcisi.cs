/*
 * Runs clipboard and drag-and-drop work in a helper process inside the interactive user session,
 * and connects it to a worker process over a named pipe. On the worker side, Kopru.Baslat creates
 * a single-instance pipe whose access list names the session user and LocalSystem. It then starts
 * this same executable with "--pano-yardimci <pipe>" on winsta0\Default and waits for it to
 * connect, after which Kopru's read loop dispatches captures, pull requests, apply
 * acknowledgements and resolve replies. On the helper side, YardimciCalistir connects, sends local
 * captures and pull requests back, and handles apply, data, drop and resolve messages until the
 * pipe closes. Drop-target and selection requests are matched to their replies by an int32 request
 * id.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using RentaZa.Agent.Diagnostics;
using RentaZa.Agent.Interop;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Kullanıcı oturumundaki pano yardımcı süreci: dosya panosu ve sürükle-bırak nesneleri yalnız
/// bu süreçte yaşar; işçi ile adlandırılmış boru üzerinden haberleşir (<see cref="Kopru"/>).
/// </summary>
internal static class PanoYardimcisi {
    // Yardımcı süreç "--pano-yardimci <boru-adı>" ile başlatılır ve işçinin borusuna bağlanır.
    public static int YardimciCalistir(string boruAdi) {
        // Routes ClipboardSync and ShellDrop diagnostics into the capture log with the
        // "[pano-yardımcı]" prefix, which keeps them apart from the "[pano]" prefix that Log uses.
        ClipboardSync.Log = m => CaptureLog.Write("[pano-yardımcı] " + m);
        ShellDrop.Log     = m => CaptureLog.Write("[pano-yardımcı] " + m);
        try {
            using var link = new NamedPipeClientStream(".", boruAdi,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect(int) throws a TimeoutException if the worker's pipe cannot be joined within
            // 15000 ms; the outer catch turns that into exit code 1.
            link.Connect(15000);
            var pl = new PipeLink(link);
            using var cts = new CancellationTokenSource();
            // Pull talebi boru üzerinden işçiye iletilir.
            var broker = new ClipPullBroker(req => pl.WriteAsync(PipeMsg.ClipPull, RentaZaJson.Serialize(req), cts.Token));
            // The host, the token source and the pipe are all disposed when the method returns, on
            // both the normal path and the exception path.
            using var host = new ClipboardHost(isElevatedProcess: false);
            // Yerel pano yakalaması boru üzerinden işçiye gönderilir.
            host.Captured += c => pl.WriteAsync(PipeMsg.ClipCapture, ClipPipe.EncodeCapture(c), cts.Token);

            Log($"yardımcı süreç hazır (kullanıcı={Environment.UserName}, pid={Environment.ProcessId}).");
            while (true) {
                // The read blocks synchronously; a null result means the worker closed the pipe,
                // which ends the loop and leads to the cleanup and exit code 0. An exception from
                // the read itself is outside the inner try, so it goes to the outer catch and
                // returns 1 without running the cancel calls after the loop.
                var msg = pl.ReadAsync(cts.Token).GetAwaiter().GetResult();
                if (msg is null) break;
                var (type, body) = msg.Value;
                try {
                    switch (type) {
                        case PipeMsg.ClipApply: {
                            var (ann, eager) = ClipPipe.DecodeApply(body);
                            string clipId = ann.ClipId ?? "";
                            // The acknowledgement carries the clip id as UTF-8, or an empty body
                            // when the announcement had no id; the worker treats an empty body as
                            // matching whatever write is pending. The write is fire-and-forget.
                            Action uygulandi = () => { var b = clipId.Length > 0 ? System.Text.Encoding.UTF8.GetBytes(clipId) : Array.Empty<byte>(); pl.WriteAsync(PipeMsg.ClipApplied, b, cts.Token); };
                            // Only a "files" announcement with a parseable Guid id is applied
                            // lazily: host.Apply gets no eager bytes, only a callback that pulls
                            // (index, offset, length) through the broker with a 25000 timeout.
                            // Every other kind, and files with a malformed id, are applied from
                            // the eager bytes with no pull callback.
                            if (ann.Kind == "files" && Guid.TryParse(ann.ClipId, out var cid))
                                host.Apply(ann, null,
                                    (idx, off, len) => broker.Pull(cid, idx, off, len, 25000),
                                    uygulandi);
                            else host.Apply(ann, eager, null, uygulandi);
                            break;
                        }
                        case PipeMsg.ClipData: {
                            // Bodies shorter than 28 bytes are dropped without decoding; the
                            // layout itself belongs to ClipPipe.
                            if (body.Length >= 28) {
                                var (cid, idx, off, data) = ClipPipe.DecodeClipData(body);
                                // The broker receives the chunk here, and this is where Pull calls
                                // made by the Apply and ShellDrop callbacks get their data from.
                                broker.Feed(cid, idx, off, data);
                            }
                            break;
                        }
                        // Dosyaların hedef klasöre bırakılması; başarısız olursa bekleyen pull'lar iptal edilir.
                        case PipeMsg.DropFiles: {
                            // A drop starts only when the announcement has a Guid id and at least
                            // one file. In its completion callback, a nonzero result code cancels
                            // the broker's pulls for that clip, while zero leaves them alone.
                            var dm = RentaZaJson.Deserialize<DropFilesMessage>(body);
                            if (Guid.TryParse(dm.Announce.ClipId, out var dcid) && dm.Announce.Files.Count > 0)
                                ShellDrop.Baslat(LocalDesktopChannel.HedefKlasoruCoz(dm.TargetFolder), dm.Announce.Files,
                                    (idx, off, len) => broker.Pull(dcid, idx, off, len, 25000),
                                    hr => { if (hr != 0) broker.Cancel(dcid); });
                            break;
                        }
                        // Verilen ekran noktası ve monitör dikdörtgeni için bırakma hedef klasörü çözülür.
                        case PipeMsg.DropResolve when body.Length >= 28: {
                            // The request is seven little-endian int32 values: the point x and y,
                            // the monitor x, y, width and height, and reqId at offset 24, for 28
                            // bytes in total, exactly as ResolveDropTargetAsync writes them.
                            // Shorter bodies fail the case guard and are ignored.
                            int nx = BinaryPrimitives.ReadInt32LittleEndian(body),
                                ny = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4)),
                                monX = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(8)),
                                monY = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(12)),
                                monW = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(16)),
                                monH = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(20)), reqId = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(24));
                            // Resolution runs on a pool task so the read loop keeps taking
                            // messages, including ClipData, in the meantime. The reply is reqId
                            // followed by the UTF-8 folder path, with no path bytes when Coz
                            // returns null. Write errors are swallowed because nothing awaits this
                            // task.
                            _ = Task.Run(() => {
                                string tf = DropHedefCozucu.Coz(nx, ny, monX, monY, monW, monH);
                                var hb = System.Text.Encoding.UTF8.GetBytes(tf ?? "");
                                var yanit = new byte[4 + hb.Length];
                                BinaryPrimitives.WriteInt32LittleEndian(yanit, reqId);
                                hb.CopyTo(yanit, 4);
                                try { pl.WriteAsync(PipeMsg.DropResolved, yanit, cts.Token).GetAwaiter().GetResult(); } catch { }
                            });
                            break;
                        }
                        // Verilen noktadaki seçili öğeler çözülür ve JSON olarak döndürülür.
                        case PipeMsg.SelectionResolve when body.Length >= 28: {
                            // This uses the same 28-byte request layout as the drop-target case,
                            // with reqId at offset 24.
                            int nx = BinaryPrimitives.ReadInt32LittleEndian(body),
                                ny = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4)),
                                monX = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(8)),
                                monY = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(12)),
                                monW = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(16)),
                                monH = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(20)), reqId = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(24));
                            // The resolved items are mapped to SelectionEntry and serialized as a
                            // JSON array. The reply has the same layout as the drop reply, reqId
                            // first and then UTF-8 text, and is sent as SelectionResolved.
                            _ = Task.Run(() => {
                                string payload = System.Text.Json.JsonSerializer.Serialize(
                                    SeciliOgeCozucu.Coz(nx, ny, monX, monY, monW, monH)
                                        .ConvertAll(o => new SelectionEntry { Path = o.Yol, Name = o.Ad, Size = o.Boyut, IsDir = o.Klasor }));
                                var pb = System.Text.Encoding.UTF8.GetBytes(payload ?? "[]");
                                var yanit = new byte[4 + pb.Length];
                                BinaryPrimitives.WriteInt32LittleEndian(yanit, reqId);
                                pb.CopyTo(yanit, 4);
                                try { pl.WriteAsync(PipeMsg.SelectionResolved, yanit, cts.Token).GetAwaiter().GetResult(); } catch { }
                            });
                            break;
                        }
                    }
                }
                catch (Exception ex) { Log($"yardımcı: mesaj işlenemedi: {ex.Message.Split('\n')[0]}"); }
            }
            // Once the pipe has closed, in-flight drops and every broker pull are cancelled, so no
            // callback keeps waiting on a worker that is gone.
            ShellDrop.IptalEtTumu();
            broker.CancelAll();
            Log("yardımcı süreç: boru kapandı → çıkılıyor.");
            return 0;
        } catch (Exception ex) {
            Log("yardımcı süreç hatası: " + ex.Message.Split('\n')[0]);
            return 1;
        }
    }

    /// <summary>
    /// Messages from the helper loop and from Kopru use the "[pano]" prefix.
    /// </summary>
    private static void Log(string m) => CaptureLog.Write("[pano] " + m);

    /// <summary>
    /// İşçi tarafındaki köprü: yardımcı süreci kullanıcı oturumunda başlatır ve boru üzerinden
    /// pano uygulama, veri besleme ve sürükle-bırak çözümleme isteklerini iletir.
    /// </summary>
    internal sealed class Kopru : IDisposable {
        private readonly NamedPipeServerStream _boru;
        private readonly PipeLink _link;
        private readonly System.Diagnostics.Process _surec;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// This flag starts true and is set false only in Kopmus or Dispose. Once it is false, Yaz
        /// drops writes, the resolve methods return their defaults and BekleSonYazim returns true
        /// at once.
        /// </summary>
        private volatile bool _canli = true;

        /// Metin/görsel yazımlarının yardımcı tarafından uygulandığı bildirimi; <see cref="BekleSonYazim"/>
        /// son yazımın tamamlanmasını bekler.
        private readonly object _yazimLock = new();
        /// <summary>
        /// Only the latest text or image Apply is tracked, as its clip id and completion source;
        /// both are read and changed under _yazimLock.
        /// </summary>
        private string? _bekleyenYazimClipId; private TaskCompletionSource<bool>? _bekleyenYazimTcs;
        /// <summary>
        /// This keeps the latest write's task even after _bekleyenYazimTcs is cleared, so
        /// BekleSonYazim can still see that the write completed.
        /// </summary>
        private volatile Task _sonYazimGorevi = Task.CompletedTask;
        public event Action<ClipboardCapture>? Captured;                  // yardımcı yakaladı → işçi
        public event Action<ClipRequestMessage>? PullRequested;            // yardımcı Pull istedi → işçi
        /// Bırakma hedefi istekleri (istek kimliğiyle eşlenir).
        private int _dropReqSayac;
        /// <summary>
        /// Pending drop requests are keyed by reqId. An entry is removed by the read loop when its
        /// reply arrives, or by the finally block of the request method after a timeout or an
        /// error.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _dropBekleyen = new();
        /// Seçili öğe istekleri (istek kimliğiyle eşlenir).
        private int _secimReqSayac;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _secimBekleyen = new();

        /// <summary>
        /// The read loop starts at once; Baslat hands over a pipe that is already connected.
        /// </summary>
        private Kopru(NamedPipeServerStream boru, System.Diagnostics.Process surec) {
            _boru = boru; _surec = surec;
            _link = new PipeLink(boru);
            _ = Task.Run(OkumaDongusu);
        }

        /// Yardımcı süreci o anki kullanıcı oturumunda başlatır ve bağlanmasını 15 sn bekler.
        /// null = yapılamadı.
        public static Kopru? Baslat() {
            NamedPipeServerStream? boru = null;
            IntPtr tok = IntPtr.Zero;
            try {
                // Session 0, and the all-ones value, are refused before any user token is
                // requested.
                uint oturum = (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;
                if (oturum == 0 || oturum == uint.MaxValue) { Log("yardımcı: işçi oturum 0'da → başlatılmadı."); return null; }
                // The token of the user logged on to that session is used to build the pipe's
                // access rule and to launch the helper; finally closes it on every path.
                if (!NativeSession.WTSQueryUserToken(oturum, out tok) || tok == IntPtr.Zero) {
                    Log($"yardımcı: kullanıcı token'ı alınamadı (oturum {oturum}, hata {Marshal.GetLastWin32Error()}).");
                    return null;
                }
                // Each launch gets a fresh pipe name made of 32 hex digits. The pipe allows a
                // single server instance, grants the session user read/write and LocalSystem full
                // control, and uses default buffer sizes.
                var boruAdi = "RentaZaPano_" + Guid.NewGuid().ToString("N");
                var sec = new PipeSecurity();
                using (var id = new System.Security.Principal.WindowsIdentity(tok))
                    if (id.User is not null) sec.AddAccessRule(new PipeAccessRule(id.User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                sec.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                boru = NamedPipeServerStreamAcl.Create(boruAdi, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, sec);
                // The command line quotes the executable path and passes the pipe name as the
                // single argument that YardimciCalistir receives.
                string komut = "\"" + Environment.ProcessPath + "\" --pano-yardimci " + boruAdi;
                var pi = NativeSession.LaunchOnDesktop(tok, komut, "winsta0\\Default");
                if (pi is null) { Log($"yardımcı: süreç başlatılamadı (hata {Marshal.GetLastWin32Error()})."); boru.Dispose(); return null; }
                // A Process object is looked up by id so Dispose can kill the helper later; if the
                // lookup fails it stays null. The raw process and thread handles are closed right
                // away.
                System.Diagnostics.Process? surec = null; try { surec = System.Diagnostics.Process.GetProcessById(pi.Value.dwProcessId); } catch { }
                NativeSession.CloseHandle(pi.Value.hProcess); NativeSession.CloseHandle(pi.Value.hThread);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // If the helper does not connect within 15 s, the wait throws on cancellation, the
                // catch returns null and finally disposes the pipe.
                boru.WaitForConnectionAsync(cts.Token).GetAwaiter().GetResult();   // yardımcı bağlanana dek
                Log($"yardımcı: kullanıcı oturumunda başladı (pid {pi.Value.dwProcessId}) — pano artık kullanıcı kimliğiyle, sanal nesne.");
                // Setting boru to null hands ownership of the pipe to the bridge, so finally does
                // not dispose it. surec may still be null, and Dispose checks for that.
                var kopru = new Kopru(boru, surec!); boru = null; return kopru;       // boru artık köprünün
            } catch (Exception ex) {
                Log("yardımcı: kurulamadı: " + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
                return null;
            } finally {
                if (tok != IntPtr.Zero) NativeSession.CloseHandle(tok);
                try { boru?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Only text and image announcements register a pending write. Files and other kinds are
        /// sent without tracking, so BekleSonYazim does not wait for them. A second write completes
        /// the earlier pending one as true, so nothing waits on it forever.
        /// </summary>
        public void Apply(ClipboardAnnounceMessage ann, byte[]? eager) {
            if (_canli && (ann.Kind == "text" || ann.Kind == "image")) {
                // Yardımcı yazımı uyguladığında ClipApplied ile bildirir; bu tamamlayıcı o an tamamlanır.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_yazimLock) {
                    _bekleyenYazimTcs?.TrySetResult(true);   // iki art arda yazım: öncekinin tamamlayıcısı asılı kalmasın
                    _bekleyenYazimClipId = ann.ClipId;
                    _bekleyenYazimTcs = tcs;
                    _sonYazimGorevi = tcs.Task;
                }
            }
            Yaz(PipeMsg.ClipApply, ClipPipe.EncodeApply(ann, eager));
        }
        /// Son yazımın uygulanmasını en çok maxMs bekler; bağlantı yoksa hemen döner.
        public bool BekleSonYazim(int maxMs = 120) {
            if (!_canli) return true;
            var g = _sonYazimGorevi;
            if (g.IsCompleted) return true;
            try { return g.Wait(maxMs); } catch { return false; }
        }

        /// <summary>
        /// Like every Yaz call, this is fire-and-forget; a failed write marks the link dead through
        /// Kopmus.
        /// </summary>
        public void FeedData(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data) =>
            Yaz(PipeMsg.ClipData, ClipPipe.EncodeClipData(clipId, index, offset, data));

        /// Yerel dosya sürükleme: dosyaları hedef klasöre bırak.
        public void DropFiles(DropFilesMessage m) =>
            Yaz(PipeMsg.DropFiles, RentaZaJson.Serialize(m));

        /// Verilen noktadaki bırakma hedef klasörünü yardımcıdan ister; yanıt 3,5 sn içinde gelmezse boş döner.
        public async Task<string> ResolveDropTargetAsync(int nx, int ny, int monX, int monY, int monW, int monH) {
            if (!_canli) return "";
            var reqId = Interlocked.Increment(ref _dropReqSayac);
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _dropBekleyen[reqId] = tcs;
            try {
                var req = new byte[24 + 4];
                BinaryPrimitives.WriteInt32LittleEndian(req, nx);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(4), ny);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(8), monX);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(12), monY);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(16), monW);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(20), monH);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(24), reqId);
                await _link.WriteAsync(PipeMsg.DropResolve, req, _cts.Token).ConfigureAwait(false);
                // For example, request 7 is sent and the helper answers with 7 followed by the
                // folder path; the read loop removes entry 7 and sets the path, WhenAny returns
                // the completion task, and the path is returned.
                return await Task.WhenAny(tcs.Task, Task.Delay(3500, _cts.Token)).ConfigureAwait(false) == tcs.Task ? tcs.Task.Result : "";
            } catch { return ""; }
            finally { _dropBekleyen.TryRemove(reqId, out _); }
        }

        /// Verilen noktadaki seçili öğeleri (JSON) yardımcıdan ister; yanıt 3 sn içinde gelmezse "[]" döner.
        public async Task<string> ResolveSelectionAsync(int nx, int ny, int monX, int monY, int monW, int monH) {
            if (!_canli) return "[]";
            var reqId = Interlocked.Increment(ref _secimReqSayac);
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _secimBekleyen[reqId] = tcs;
            try {
                var req = new byte[24 + 4];
                BinaryPrimitives.WriteInt32LittleEndian(req, nx);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(4), ny);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(8), monX);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(12), monY);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(16), monW);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(20), monH);
                BinaryPrimitives.WriteInt32LittleEndian(req.AsSpan(24), reqId);
                await _link.WriteAsync(PipeMsg.SelectionResolve, req, _cts.Token).ConfigureAwait(false);
                return await Task.WhenAny(tcs.Task, Task.Delay(3000, _cts.Token)).ConfigureAwait(false) == tcs.Task ? tcs.Task.Result : "[]";
            } catch { return "[]"; }
            finally { _secimBekleyen.TryRemove(reqId, out _); }
        }

        /// <summary>
        /// The write is not awaited; only a faulted write reaches Kopmus, while successful and
        /// cancelled writes are ignored.
        /// </summary>
        private void Yaz(PipeMsg tur, byte[] govde) {
            if (!_canli) return;
            _link.WriteAsync(tur, govde, _cts.Token).ContinueWith(t => { if (t.IsFaulted) Kopmus("yazma hatası: " + t.Exception?.GetBaseException().Message); }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// An exception while handling one message is logged and the loop goes on. The loop ends
        /// when the pipe closes or the read throws, and either way Kopmus runs. After Dispose,
        /// Kopmus sees the flag already cleared and does nothing.
        /// </summary>
        private async Task OkumaDongusu() {
            try {
                while (!_cts.IsCancellationRequested) {
                    var msg = await _link.ReadAsync(_cts.Token).ConfigureAwait(false);
                    if (msg is null) break;
                    var (type, body) = msg.Value;
                    try {
                        switch (type) {
                            case PipeMsg.ClipCapture:
                                Captured?.Invoke(ClipPipe.DecodeCapture(body));
                                break;
                            case PipeMsg.ClipPull:
                                PullRequested?.Invoke(RentaZaJson.Deserialize<ClipRequestMessage>(body));
                                break;
                            case PipeMsg.ClipApplied: {
                                // Gövde uygulanan yazımın kimliğidir; boşsa ya da bekleyenle eşleşiyorsa tamamlanır.
                                var appliedId = body.Length > 0 ? System.Text.Encoding.UTF8.GetString(body) : "";
                                lock (_yazimLock) {
                                    if (appliedId.Length == 0 || string.Equals(_bekleyenYazimClipId, appliedId, StringComparison.Ordinal)) {
                                        _bekleyenYazimTcs?.TrySetResult(true);
                                        _bekleyenYazimTcs = null;
                                    }
                                }
                                break;
                            }
                            case PipeMsg.DropResolved:              // bırakma hedefi yanıtı
                                if (body.Length >= 4) {
                                    // Replies whose reqId is no longer in the table, for example
                                    // after the request timed out, are discarded.
                                    int rid = BinaryPrimitives.ReadInt32LittleEndian(body);
                                    string payload = System.Text.Encoding.UTF8.GetString(body, 4, body.Length - 4);
                                    if (_dropBekleyen.TryRemove(rid, out var t)) t.TrySetResult(payload);
                                }
                                break;
                            case PipeMsg.SelectionResolved:          // seçili öğeler (JSON)
                                if (body.Length >= 4) {
                                    int rid = BinaryPrimitives.ReadInt32LittleEndian(body);
                                    string payload = System.Text.Encoding.UTF8.GetString(body, 4, body.Length - 4);
                                    if (_secimBekleyen.TryRemove(rid, out var t)) t.TrySetResult(payload);
                                }
                                break;
                        }
                    } catch (Exception ex) { Log("yardımcı: mesaj işlenemedi: " + ex.Message.Split('\n')[0]); }
                }
                Kopmus("boru kapandı");
            } catch (Exception ex) { Kopmus("okuma hatası: " + ex.Message.Split('\n')[0]); }
        }

        /// <summary>
        /// The _canli check makes repeated calls do nothing. The pending write is completed with
        /// false, and exceptions thrown by Koptu handlers are swallowed.
        /// </summary>
        private void Kopmus(string neden) {
            if (!_canli) return;
            _canli = false;
            lock (_yazimLock) {   // bildirim artık gelmez: bekleyen tamamlayıcı serbest
                _bekleyenYazimTcs?.TrySetResult(false);
                _bekleyenYazimTcs = null;
            }
            Log("yardımcı: bağlantı koptu (" + neden + ").");
            try { Koptu?.Invoke(); } catch {}
        }
        public event Action? Koptu;
        public bool Canli => _canli;

        /// <summary>
        /// Because the flag is cleared first, the read loop's Kopmus call after cancellation
        /// returns early and Koptu is not raised. The helper process is killed if it is still
        /// running.
        /// </summary>
        public void Dispose() {
            // Dispose marks the link dead without raising Koptu.
            _canli = false;
            lock (_yazimLock) {
                _bekleyenYazimTcs?.TrySetResult(false);
                _bekleyenYazimTcs = null;
            }
            try { _cts.Cancel(); } catch { }
            try { _boru.Dispose(); } catch { }
            try { if (_surec is not null && !_surec.HasExited) _surec.Kill(); } catch { }
            try { _surec?.Dispose(); } catch { }
        }
    }
}
