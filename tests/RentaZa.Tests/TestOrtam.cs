using System.Runtime.CompilerServices;

namespace RentaZa.Tests
{

    /// <summary>Bütün koşu için tek geçici ayar klasörü ve yerel sunucu adresi.</summary>
    static class TestOrtam
    {
        public static readonly string Klasor = Path.Combine(Path.GetTempPath(), "rentaza-test-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Kur()
        {
            Directory.CreateDirectory(Klasor);
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", Path.Combine(Klasor, "config"));
            Environment.SetEnvironmentVariable("RENTAZA_SERVER_URL", $"ws://127.0.0.1:{BosPort()}/ws");
        }

        public static int BosPort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string YeniKlasor()
        {
            var k = Path.Combine(Klasor, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(k);
            return k;
        }

        /// <summary>Koşul doğru olana dek bekler (en çok ms).</summary>
        public static bool Bekle(Func<bool> kosul, int ms = 5000)
        {
            var son = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < son)
            {
                if (kosul()) return true;
                Thread.Sleep(50);
            }
            return kosul();
        }

        /// <summary>
        /// Panodaki metni başka bir süreç (xclip) okur: Mono'nun panosu aynı süreçte iki iş parçacığından
        /// birden kullanılamaz. Mono yazımın hemen ardından gelen isteği yanıtsız bırakabildiği için okuma
        /// bir saniyede kesilir (null) ve çağıran yeniden dener.
        /// </summary>
        public static string? PanoMetni()
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip", "-selection clipboard -o") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = new System.Text.UTF8Encoding(false) })!;
            var okunan = p.StandardOutput.ReadToEndAsync();
            if (p.WaitForExit(1000)) return okunan.Result;
            p.Kill();
            return null;
        }

        /// <summary>Metni başka bir süreç (xclip) panoya kopyalar.</summary>
        public static void DisaridanKopyala(string metin)
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true })!;
            var b = System.Text.Encoding.UTF8.GetBytes(metin);
            p.StandardInput.BaseStream.Write(b, 0, b.Length);
            p.StandardInput.Close();
            p.WaitForExit();
        }

        /// <summary>Bir işi STA iş parçacığında çalıştırır (pano, pencereler).</summary>
        public static T Sta<T>(Func<T> is_)
        {
            T sonuc = default!;
            Exception? hata = null;
            var t = new Thread(() => { try { sonuc = is_(); } catch (Exception e) { hata = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (hata is not null) throw hata;
            return sonuc;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // Kütüphanelerin iç kopyaları birden çok olduğundan testler kendi tanımını kullanır.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
