/*
 * Tests the installer in two ways. K1 drives the KurPencere window on an STA thread and reads its
 * private controls through reflection. K2 and K3 run the built RentaZaKur.exe under mono with
 * --kur-test, giving it a new HOME and TMPDIR, and then inspect the installed files, mono's
 * file-based registry and the install log.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using RentaZa.Kur;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class InstallerTests
{
    /// <summary>
    /// Reads a private instance field by name. If no such field exists, the null-forgiving
    /// operators lead to a NullReferenceException.
    /// </summary>
    static T Alan<T>(object o, string ad) => (T)o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    [Fact]
    public void K1_Terms_screen_languages_next_and_cancel()
    {
        // Windows Forms needs a single-threaded apartment, so the whole check runs inside
        // TestOrtam.Sta.
        TestOrtam.Sta(() =>
        {
            using var p = new KurPencere();
            p.Show();
            // Pumps pending window messages so the shown form has settled before its controls are
            // read.
            Application.DoEvents();
            var dil = Alan<ComboBox>(p, "_dilSecici");
            var kutu = Alan<CheckBox>(p, "_onayKutu");
            var ileri = Alan<Button>(p, "_ileriDugme");
            Assert.Equal(KurPencere.DilIndeks, dil.SelectedIndex);
            Assert.Equal(KurPencere.S("TermsAccept"), kutu.Text);
            Assert.True(Alan<Panel>(p, "_sozlesmeKap").Visible);

            // Changing the selected language relabels the controls immediately, as the cancel
            // button's text shows for indexes 2 and 0.
            dil.SelectedIndex = 2;
            Assert.Equal("de", KurPencere.SeciliDilKodu);
            Assert.Equal("Abbrechen", Alan<Button>(p, "_iptalDugme").Text);
            dil.SelectedIndex = 0;
            Assert.Equal("İptal", Alan<Button>(p, "_iptalDugme").Text);

            // Next is enabled only while the terms box is checked.
            Assert.False(ileri.Enabled);
            kutu.Checked = true;
            Assert.True(ileri.Enabled);
            kutu.Checked = false;
            Assert.False(ileri.Enabled);

            // Clicking cancel has to complete the pending OnayBekleAsync task with false and hide
            // the window.
            var onay = p.OnayBekleAsync();
            Alan<Button>(p, "_iptalDugme").PerformClick();
            Application.DoEvents();
            Assert.True(onay.IsCompleted);
            Assert.False(onay.Result);
            Assert.False(p.Visible);
            return 0;
        });
    }

    static (Process Surec, string Ev) Kurucu()
    {
        // Walks up from the test output folder until it reaches the folder that holds RentaZa.sln.
        var kok = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(kok, "RentaZa.sln"))) kok = Path.GetDirectoryName(kok)!;
        var ev = TestOrtam.YeniKlasor();
        Directory.CreateDirectory(Path.Combine(ev, "tmp"));
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(kok, "005_RentaZaKur", "bin", "Debug", "net48", "RentaZaKur.exe")}\" --kur-test") { UseShellExecute = false };
        // Pointing HOME and TMPDIR at a new folder and removing XDG_DATA_HOME keeps the install
        // target, mono's registry and the log inside ev.
        psi.EnvironmentVariables["HOME"] = ev;
        psi.EnvironmentVariables["TMPDIR"] = Path.Combine(ev, "tmp");
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return (new Process { StartInfo = psi }, ev);
    }

    [Fact]
    public void K2_Test_install_extracts_the_payload_and_registers()
    {
        var (p, ev) = Kurucu();
        p.Start();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(0, p.ExitCode);
        var hedef = Path.Combine(ev, ".local", "share", "Programs", "RentaZa");
        foreach (var ad in new[] { "RentaZaAgent.exe", "RentaZa.Core.dll", "RentaZa.Media.dll", "Vortice.dll", "RentaZa.exe", "coreclr.dll" })
            Assert.True(new FileInfo(Path.Combine(hedef, ad)).Length > 0, ad);
        // Mono stores registry keys as values.xml files in lower-cased folders under
        // ~/.mono/registry. The uninstall entry has to point at RentaZa.exe, and the protocol
        // command has to pass %1.
        var kayit = Path.Combine(ev, ".mono", "registry", "CurrentUser", "software");
        var kaldir = File.ReadAllText(Path.Combine(kayit, "microsoft", "windows", "currentversion", "uninstall", "rentaza", "values.xml"));
        Assert.Contains(Path.Combine(hedef, "RentaZa.exe"), kaldir);
        Assert.Contains("%1", File.ReadAllText(Path.Combine(kayit, "classes", "rentaza", "shell", "open", "command", "values.xml")));
        Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaZa")));
        Assert.Contains("Kurulum başarıyla tamamlandı", File.ReadAllText(Path.Combine(ev, "tmp", "rentaza-kur.log")));
    }

    [Fact]
    public void K3_Failed_install_is_logged_and_reported()
    {
        var (p, ev) = Kurucu();
        var hedef = Path.Combine(ev, ".local", "share", "Programs", "RentaZa");
        Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
        // A plain file sitting where the install folder belongs makes the install fail.
        File.WriteAllText(hedef, "bir dosya klasörün yerinde");
        p.Start();
        try
        {
            var gunluk = Path.Combine(ev, "tmp", "rentaza-kur.log");
            Assert.True(TestOrtam.Bekle(() => File.Exists(gunluk) && File.ReadAllText(gunluk).Contains("KURULUM HATASI"), 30_000));
            Assert.DoesNotContain("başarıyla tamamlandı", File.ReadAllText(gunluk));
            // Hata iletisi kullanıcıya gösterilir: süreç onaylanana dek açık kalır.
            Assert.False(p.WaitForExit(2000));
        }
        finally
        {
            // Kill can throw if the process has already ended. The exception is ignored so the
            // test's own result stands.
            try { p.Kill(); } catch { }
        }
    }
}
