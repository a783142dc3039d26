using System.Windows.Forms;
using RentaZa.Agent.Diagnostics;

namespace RentaZa.Agent.Approval;

/// <summary>
/// Gelen bağlantı için bu bilgisayardaki kullanıcıya sorar: kendi STA iş parçacığında bir pencere,
/// Kabul/Ret; süre dolunca ret sayılıp kapanır.
/// </summary>
public sealed class LocalApprovalPrompt : IApprovalPrompt
{
    public Task<bool> RequestAsync(string fromName, int timeoutSeconds)
    {
        var sonuc = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            try
            {
                using var form = PencereKur(fromName, timeoutSeconds, kabul => sonuc.TrySetResult(kabul));
                form.ShowDialog();
            }
            catch (Exception ex) { CaptureLog.Write("Onay penceresi gösterilemedi: " + ex.Message.Split('\n')[0]); }
            finally { sonuc.TrySetResult(false); }
        }) { IsBackground = true, Name = "RentaZaOnayIstemi" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return sonuc.Task;
    }

    private static Form PencereKur(string kim, int saniye, Action<bool> cevapla)
    {
        var form = new Form
        {
            Text = AjanDil.T("Onay_Title"), Width = 460, Height = 200, TopMost = true,
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false,
        };
        var metin = new Label { Text = AjanDil.T("Onay_Body", string.IsNullOrWhiteSpace(kim) ? "?" : kim), Dock = DockStyle.Fill, Padding = new Padding(16) };
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var kabul = new Button { Text = AjanDil.T("Onay_Accept"), Width = 120, Height = 30 };
        var ret = new Button { Text = AjanDil.T("Onay_Reject"), Width = 120, Height = 30 };
        kabul.Click += (_, _) => { cevapla(true); form.Close(); };
        ret.Click += (_, _) => { cevapla(false); form.Close(); };
        alt.Controls.Add(kabul);
        alt.Controls.Add(ret);
        form.Controls.Add(metin);
        form.Controls.Add(alt);
        var zaman = new System.Windows.Forms.Timer { Interval = Math.Max(1, saniye) * 1000 };
        zaman.Tick += (_, _) => { zaman.Stop(); cevapla(false); form.Close(); };
        form.Shown += (_, _) => zaman.Start();
        form.FormClosed += (_, _) => zaman.Dispose();
        return form;
    }
}
