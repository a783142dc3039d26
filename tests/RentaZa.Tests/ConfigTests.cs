using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RentaZa.Agent;
using RentaZa.Core.Security;
using RentaZa.Viewer;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class ConfigTests
{
    public ConfigTests()
    {
        foreach (var f in new[] { "agent.json", "agent.json.bak" })
            File.Delete(Path.Combine(AgentConfig.ConfigDir, f));
    }

    static string Yol => Path.Combine(AgentConfig.ConfigDir, "agent.json");

    static bool SrpKanitlar(AgentConfig c, bool kalici, string parola)
    {
        var salt = Convert.FromBase64String(kalici ? c.PermAccessSaltB64 : c.AccessSaltB64);
        var server = SrpParams.NewServer(SrpParams.FromBase64ToBigInteger(kalici ? c.PermAccessVerifierB64 : c.AccessVerifierB64));
        var b = server.GenerateServerCredentials();
        var istemci = new SrpIstemci();
        server.CalculateSecret(istemci.A);
        var (m1, _) = istemci.Kanit(salt, kalici ? c.DeviceId + "|perm" : c.DeviceId, parola, b);
        return server.VerifyClientEvidenceMessage(m1);
    }

    [Fact]
    public void A12_New_config_has_identity_password_and_verifiers_and_reloads()
    {
        var c = AgentConfig.LoadOrCreate();
        Assert.Matches("^[1-9][0-9]{8}$", c.DeviceId);
        var pin = c.GetPassword();
        Assert.Matches("^[0-9]{6}$", pin);
        Assert.True(c.VerifyAccess(pin));
        Assert.False(c.VerifyAccess("000000" == pin ? "111111" : "000000"));
        Assert.True(SrpKanitlar(c, false, pin));
        Assert.False(string.IsNullOrEmpty(c.MakineDamgasi));

        var yeniden = AgentConfig.LoadOrCreate();
        Assert.Equal(c.DeviceId, yeniden.DeviceId);
        Assert.Equal(pin, yeniden.GetPassword());
    }

    [Fact]
    public void Corrupt_file_is_recovered_from_backup()
    {
        var c = AgentConfig.LoadOrCreate();
        c.DisplayName = "yedekten";
        c.Save();
        File.WriteAllText(Yol, "{ bozuk");
        var kurtarilan = AgentConfig.LoadOrCreate();
        Assert.Equal(c.DeviceId, kurtarilan.DeviceId);
        Assert.Equal(c.GetPassword(), kurtarilan.GetPassword());
        Assert.StartsWith("{", File.ReadAllText(Yol));
        Assert.Equal(c.DeviceId, JsonNode.Parse(File.ReadAllText(Yol))!["DeviceId"]!.GetValue<string>());
    }

    [Fact]
    public void Old_settings_version_is_migrated()
    {
        var c = AgentConfig.LoadOrCreate();
        var json = JsonNode.Parse(File.ReadAllText(Yol))!;
        json["AyarSurumu"] = 1;
        json["DisableHardwareEncoding"] = true;
        json["HardwareAutoDisabled"] = false;
        json["RecordIncomingSessions"] = true;
        json["AccessVerifierB64"] = "";
        File.WriteAllText(Yol, json.ToJsonString());

        var tasinan = AgentConfig.LoadOrCreate();
        Assert.Equal(4, tasinan.AyarSurumu);
        Assert.True(tasinan.HardwareAutoDisabled);
        Assert.False(tasinan.RecordIncomingSessions);
        Assert.True(SrpKanitlar(tasinan, false, c.GetPassword()));
        Assert.Equal(4, JsonNode.Parse(File.ReadAllText(Yol))!["AyarSurumu"]!.GetValue<int>());
    }

    [Fact]
    public void Permanent_password_saved_passwords_recent_ids_member_and_terms()
    {
        var c = AgentConfig.LoadOrCreate();
        c.SetPermanentPassword("kalici-123");
        c.Save();
        Assert.True(c.VerifyAccess("kalici-123"));
        Assert.True(SrpKanitlar(AgentConfig.LoadOrCreate(), true, "kalici-123"));
        c.ClearPermanentPassword();
        c.Save();
        Assert.False(c.VerifyAccess("kalici-123"));
        Assert.False(AgentConfig.LoadOrCreate().HasPermanentPassword);

        c.SetSavedConnPassword("555000111", "uzak-sifre");
        Assert.Equal("uzak-sifre", AgentConfig.LoadOrCreate().GetSavedConnPassword("555000111"));
        c.RemoveSavedConnPassword("555000111");
        Assert.Null(c.GetSavedConnPassword("555000111"));

        for (int i = 0; i < 12; i++) c.AddRecentRemoteId("10000000" + (i % 10), i == 11 ? "Ofis" : null);
        c.AddRecentRemoteId(" 100000003 ");
        Assert.Equal(10, c.RecentRemoteIds.Count);
        Assert.Equal("100000003", c.RecentRemoteIds[0]);
        Assert.Equal("100000001", c.RecentRemoteIds[1]);
        Assert.Equal("Ofis", c.RecentRemoteLabels["100000001"]);
        c.RemoveRecentRemoteId("100000001");
        Assert.DoesNotContain("100000001", AgentConfig.LoadOrCreate().RecentRemoteIds);
        Assert.False(c.RecentRemoteLabels.ContainsKey("100000001"));

        c.SetMember("a@ornek.tr", "Ayşe", "jeton", remember: true);
        Assert.Equal("jeton", AgentConfig.LoadOrCreate().GetMemberToken());
        c.SetMember("a@ornek.tr", "Ayşe", "jeton", remember: false);
        Assert.Equal("", c.GetMemberToken());
        c.ClearMember();
        Assert.Equal("", AgentConfig.LoadOrCreate().MemberEmail);

        Assert.False(c.KosullarKabul("2.0"));
        c.KosullariKabulEt("2.0");
        Assert.True(AgentConfig.LoadOrCreate().KosullarKabul("2.0"));
        Assert.False(c.KosullarKabul("2.1"));
        Assert.False(c.KosullarKabul(""));
    }

    [Fact]
    public void Identity_change_on_disk_is_seen_and_save_keeps_passwords_on_disk()
    {
        var bu = AgentConfig.LoadOrCreate();
        var baska = AgentConfig.LoadOrCreate();
        Assert.False(bu.KimligiDisktenTazele());

        // Başka bir süreç şifreyi değiştirir; bu kopyanın Save'i onu ezmez.
        var yeniPin = baska.RegeneratePassword();
        bu.DisplayName = "sadece ad";
        bu.Save();
        var disk = AgentConfig.LoadOrCreate();
        Assert.Equal(yeniPin, disk.GetPassword());
        Assert.Equal("sadece ad", disk.DisplayName);

        // Bu kopyada bilerek değiştirilen şifre yazılır.
        bu.SetPassword("246810");
        bu.Save();
        Assert.Equal("246810", AgentConfig.LoadOrCreate().GetPassword());

        KlonAyrimi.Zorla(baska);
        Assert.True(bu.KimligiDisktenTazele());
        Assert.Equal(baska.DeviceId, bu.DeviceId);
    }

    [Fact]
    public void A10_Clone_split_gives_new_identity_that_still_proves_the_password()
    {
        var c = AgentConfig.LoadOrCreate();
        var eskiId = c.DeviceId;
        var pin = c.GetPassword();
        c.SetPermanentPassword("kalici-456");
        c.Save();
        Assert.False(KlonAyrimi.Uygula(c));

        c.MakineDamgasi = "baska-makine-dam";
        Assert.True(KlonAyrimi.Uygula(c));
        Assert.NotEqual(eskiId, c.DeviceId);
        Assert.Equal(KlonAyrimi.MakineDamgasi(), c.MakineDamgasi);
        var disk = AgentConfig.LoadOrCreate();
        Assert.Equal(c.DeviceId, disk.DeviceId);
        Assert.True(SrpKanitlar(disk, false, pin));
        Assert.True(SrpKanitlar(disk, true, "kalici-456"));
    }
}
