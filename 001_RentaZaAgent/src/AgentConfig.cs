/*
 * Holds the agent's settings and credentials, read from and written to agent.json in a
 * machine-wide config directory as indented JSON. LoadOrCreate tries the main file and then its
 * .bak copy, upgrading older files as it loads them; when neither works it creates a new device
 * identity with a random six-digit access password. Every write goes through Save, which takes a
 * named cross-process mutex and writes through a temporary file that replaces the old one, keeping
 * it as .bak. Unless this instance changed them, the credential fields are first copied back from
 * disk. Access and permanent passwords are DPAPI-encrypted at machine scope next to their SRP
 * salts and verifiers, while the member token and saved connection passwords use user scope.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RentaZa.Core.Security;
using Org.BouncyCastle.Math;

namespace RentaZa.Agent;

/// <summary>
/// Public settable properties form the JSON schema. Setters of recent ids, member data, window
/// placement and saved connection passwords save at once, while the password setters change memory
/// only and leave saving to the caller.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>
    /// Built once when the class initializes. It is null when neither the ACL-protected nor the
    /// plain named mutex could be created, and then Kilitte runs every operation without
    /// cross-process locking.
    /// </summary>
    private static readonly Mutex? _yazmaKilidi = YazmaKilidiOlustur();

    /// <summary>
    /// Set by the password setters and by migration. While it is false, KaydetKilitte reloads the
    /// credential fields from disk before writing, so settings saved by this instance keep the
    /// passwords another process wrote. It is reset after each completed write.
    /// </summary>
    [JsonIgnore] private bool _kimlikBilgisiDegisti;

    public string? Tag { get; set; }
    public bool UsePermanentPassword { get; set; }
    public double RemoteWinLeft { get; set; }
    public double RemoteWinTop { get; set; }
    public double RemoteWinW { get; set; }
    public double RemoteWinH { get; set; }
    public bool RemoteWinMaximized { get; set; }
    public DateTime? TermsAcceptedUtc { get; set; }

    /// <summary>
    /// Uses an exact ordinal comparison against the stored version. A blank version never counts as
    /// accepted, so an empty TermsAcceptedSurum can never match.
    /// </summary>
    public bool KosullarKabul(string surum) =>
        !string.IsNullOrWhiteSpace(surum) && string.Equals(TermsAcceptedSurum, surum, StringComparison.Ordinal);

    public void KosullariKabulEt(string surum)
    {
        // A null version is stored as empty, which KosullarKabul never treats as accepted,
        // although the timestamp is still recorded.
        TermsAcceptedSurum = surum ?? "";
        TermsAcceptedUtc = DateTime.UtcNow;
        Save();
    }

    public bool HideWallpaperOnConnect { get; set; }
    public bool DisableHardwareEncoding { get; set; }
    public int AyarSurumu { get; set; }
    public bool HardwareAutoDisabled { get; set; }
    public bool RecordIncomingSessions { get; set; }
    public bool GpuSafeMode { get; set; }
    public int UncleanShutdownCount { get; set; }
    public bool DesktopDuplicationBlack { get; set; }
    public DateTime? DesktopDuplicationBlackUtc { get; set; }
    public string? DesktopDuplicationBlackSurum { get; set; }

    public string? GetSavedConnPassword(string deviceId)
    {
        // Returns null for a blank id, an unknown id or an empty entry. It also returns null when
        // base64 decoding or CurrentUser-scope DPAPI decryption fails, for example when read by a
        // different Windows user.
        if (string.IsNullOrWhiteSpace(deviceId)
            || !SavedConnPasswordsProtected.TryGetValue(deviceId, out var korunan)
            || string.IsNullOrEmpty(korunan))
            return null;
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(korunan), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch { return null; }
    }

    public void SetSavedConnPassword(string deviceId, string password)
    {
        // Blank ids and empty passwords are ignored. Encryption and save failures are swallowed
        // too, so the caller gets no signal when nothing was stored.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrEmpty(password)) return;
        try
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            SavedConnPasswordsProtected[deviceId] = Convert.ToBase64String(data);
            Save();
        }
        catch { }
    }

    public void RemoveSavedConnPassword(string deviceId)
    {
        // Saves only when an entry was actually removed. This dictionary compares keys
        // case-sensitively.
        if (SavedConnPasswordsProtected.Remove(deviceId))
            Save();
    }

    public double? WinLeft { get; set; }
    public double? WinTop { get; set; }
    public double? WinWidth { get; set; }
    public double? WinHeight { get; set; }
    public bool WinMaximized { get; set; }

    /// <summary>
    /// Sets all five values before the single Save, so they are written together.
    /// </summary>
    public void SaveWindowPlacement(double left, double top, double width, double height, bool maximized)
    {
        WinLeft = left;
        WinTop = top;
        WinWidth = width;
        WinHeight = height;
        WinMaximized = maximized;
        Save();
    }

    /// <summary>
    /// Keeps a most-recent-first list of at most ten unique ids, compared case-insensitively.
    /// Example: with ["B","a","C"], adding "A" removes "a" and gives ["A","B","C"]. A label is
    /// stored only when it is non-blank and differs from the id; otherwise any earlier label stays.
    /// </summary>
    public void AddRecentRemoteId(string id, string? label = null)
    {
        id = (id ?? "").Trim();
        if (id.Length == 0) return;
        RecentRemoteIds.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        RecentRemoteIds.Insert(0, id);
        if (RecentRemoteIds.Count > 10)
            RecentRemoteIds.RemoveRange(10, RecentRemoteIds.Count - 10);
        var etiket = (label ?? "").Trim();
        if (etiket.Length > 0 && !string.Equals(etiket, id, StringComparison.OrdinalIgnoreCase))
            RecentRemoteLabels[id] = etiket;
        Save();
    }

    public void RemoveRecentRemoteId(string id)
    {
        id = (id ?? "").Trim();
        if (id.Length == 0) return;
        // Saves only if the id or its label was actually removed.
        bool degisti = RecentRemoteIds.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase)) > 0;
        if (RecentRemoteLabels.Remove(id))
            degisti = true;
        if (degisti)
            Save();
    }

    public bool RememberMe { get; set; }

    public string GetMemberToken()
    {
        // Returns empty when nothing is stored, and also when decoding or CurrentUser-scope
        // decryption fails.
        if (string.IsNullOrEmpty(MemberTokenProtected)) return "";
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(MemberTokenProtected), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch { return ""; }
    }

    public void SetMember(string email, string name, string token, bool remember)
    {
        MemberEmail = email;
        MemberName = name;
        RememberMe = remember;
        // The token is kept only when remember is true and the token is non-empty; otherwise any
        // stored token is cleared while email and name are still saved. A DPAPI failure throws
        // here, before Save runs.
        MemberTokenProtected = remember && !string.IsNullOrEmpty(token)
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser))
            : "";
        Save();
    }

    public void ClearMember()
    {
        MemberEmail = "";
        MemberName = "";
        MemberTokenProtected = "";
        RememberMe = false;
        Save();
    }

    [JsonIgnore]
    public string ServerUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("RENTAZA_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(env))
            {
                if (env.StartsWith("ws://") || env.StartsWith("wss://"))
                    return env;
            }
            return "wss://relay.example/ws";
        }
        set { }
    }

    public bool AllowInsecureTls { get; set; }

    /// <summary>
    /// Creates a Global-namespace mutex whose ACL grants the World SID full control, so processes
    /// running under different accounts can open the same lock.
    /// </summary>
    private static Mutex? YazmaKilidiOlustur()
    {
        try
        {
            var ms = new MutexSecurity();
            var dunyaSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            ms.AddAccessRule(new MutexAccessRule(dunyaSid, MutexRights.FullControl, AccessControlType.Allow));
            return MutexAcl.Create(initiallyOwned: false, "Global\\RentaZaAgentConfigWrite", out _, ms);
        }
        catch
        {
            // ACL kurulamazsa en azından ACL'siz adlandırılmış kilit dene.
            try { return new Mutex(initiallyOwned: false, "Global\\RentaZaAgentConfigWrite"); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Waits up to eight seconds and then runs the operation whether or not the lock was acquired;
    /// a timeout or a wait error just means it runs unlocked. Windows mutexes are recursive for the
    /// owning thread, so the Save calls nested inside LoadOrCreate acquire it again without
    /// deadlock. Each successful wait is matched by one release, even if the operation throws.
    /// </summary>
    internal static T Kilitte<T>(Func<T> islem)
    {
        bool alindi = false;
        if (_yazmaKilidi != null)
        {
            try { alindi = _yazmaKilidi.WaitOne(8_000); }
            catch (AbandonedMutexException) { alindi = true; }
            catch { alindi = false; }
        }
        try { return islem(); }
        finally
        {
            if (alindi)
                try { _yazmaKilidi!.ReleaseMutex(); } catch { }
        }
    }

    // Config dizinini ve içindeki dosyaları onarımı çalıştıran kullanıcı için yazılabilir (Modify) yapar;
    // makinedeki diğer kullanıcılar yetki almaz.
    public static bool ErisimiOnar()
    {
        try
        {
            var dizin = ConfigDir;
            // Creates the directory first, so the repair also works before any config exists.
            Directory.CreateDirectory(dizin);
            var di = new DirectoryInfo(dizin);
            var dacl = di.GetAccessControl();
            var kullanici = WindowsIdentity.GetCurrent().User!;
            // The rule is inheritable by subfolders and files. Existing files also get their own
            // rule in the loop below, where per-file failures are ignored; only a failure on the
            // directory returns false.
            dacl.AddAccessRule(new FileSystemAccessRule(kullanici, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(dacl);
            foreach (var dosya in di.EnumerateFiles())
            {
                try
                {
                    var dosyaAcl = dosya.GetAccessControl();
                    dosyaAcl.AddAccessRule(new FileSystemAccessRule(kullanici, FileSystemRights.Modify, AccessControlType.Allow));
                    dosya.SetAccessControl(dosyaAcl);
                }
                catch { }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Kullanıcı tek UAC istemiyle agent'ı yükseltilmiş olarak --fix-acl ile çalıştırıp ACL'i onarır.
    public static bool ErisimiYukselterekOnar(int zamanAsimiMs = 90_000)
    {
        try
        {
            // Starts the agent's own executable from the application base directory. The runas
            // verb needs UseShellExecute and triggers the elevation prompt.
            var exe = Path.Combine(AppContext.BaseDirectory, "RentaZaAgent.exe");
            if (!File.Exists(exe)) return false;
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--fix-acl",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            // Declining the prompt makes Process.Start throw, and that returns false through the
            // catch below.
            using var p = Process.Start(psi);
            if (p == null) return false;
            // Returns false if the child is still running after the timeout. Success is judged by
            // a real write test, not by the child's exit code.
            if (!p.WaitForExit(zamanAsimiMs)) return false;
            return YazilabilirMi();
        }
        catch { return false; }
    }

    // Onarım sonrası sınama: gerçek bir yazma dene.
    public static bool YazilabilirMi()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            var tmp = Path.Combine(ConfigDir, ".yazma-sinamasi.tmp");
            File.WriteAllText(tmp, "x");
            File.Delete(tmp);
            return true;
        }
        catch { return false; }
    }

    // ProgramData makine-genel; RENTAZA_CONFIG_DIR ayarlıysa o yol kullanılır.
    public static string ConfigDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR");
            // Any non-blank value is used as given, without checking the path.
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaZa");
        }
    }

    internal static string ConfigPath => Path.Combine(ConfigDir, "agent.json");

    /// <summary>
    /// The whole load-or-create runs under the write lock. This keeps a concurrent Save from
    /// replacing the file while it is being read or migrated.
    /// </summary>
    public static AgentConfig LoadOrCreate() => Kilitte(() =>
    {
        // Önce agent.json, okunamazsa .bak denenir; ikisi de yoksa yeni kimlik üretilir.
        foreach (var adayYol in new[] { ConfigPath, ConfigPath + ".bak" })
        {
            var acilanConfig = TryLoad(adayYol);
            if (acilanConfig != null)
            {
                // .bak'tan kurtarıldıysa asıl dosyayı sessizce onar — bir sonraki başlangıç normal yolu açar.
                if (adayYol != ConfigPath)
                    try { acilanConfig.Save(); } catch { }
                else
                    try { OtoriteKopru.Yaz(acilanConfig); } catch { }
                return acilanConfig;
            }
        }
        // New configs start at AyarSurumu 4, so AyarSurumunuGuncelle leaves them unchanged.
        var config = new AgentConfig
        {
            DeviceId = DeviceSecurity.GenerateDeviceId(),
            AuthKey = DeviceSecurity.GenerateAuthKey(),
            AyarSurumu = 4,
            // Gelen oturum kaydı opt-in.
            RecordIncomingSessions = false,
        };
        // SetPassword derives the SRP identity from DeviceId, so DeviceId has to be assigned
        // first, as the initializer above does.
        config.SetPassword(GenerateSimplePassword());
        // Save runs here only when KlonAyrimi.Uygula returns false.
        if (!KlonAyrimi.Uygula(config)) config.Save();
        return config;
    });

    /// <summary>
    /// Returns null when the file is missing, is not valid JSON or has an empty DeviceId. Every
    /// exception is swallowed, including ones from migration saves, so a failing save makes that
    /// path count as unusable and the caller moves on to the next candidate.
    /// </summary>
    private static AgentConfig? TryLoad(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var config = JsonSerializer.Deserialize<AgentConfig>(json);
                if (config != null && !string.IsNullOrEmpty(config.DeviceId))
                {
                    // Migration: eski config'lerde verifier yok — mevcut düz parola ile üret
                    if (string.IsNullOrEmpty(config.GetPassword()))
                    {
                        config.SetPassword(GenerateSimplePassword());
                        config.Save();
                    }
                    else if (string.IsNullOrEmpty(config.AccessVerifierB64))
                    {
                        // Builds verifiers from the plaintext passwords already in the file. The
                        // flag makes the following Save write these new values instead of
                        // reloading the verifier-less ones from disk.
                        config.SetAccessVerifier(config.GetPassword());
                        if (config.HasPermanentPassword && string.IsNullOrEmpty(config.PermAccessVerifierB64))
                        {
                            var kalici = config.GetPermanentPassword();
                            if (!string.IsNullOrEmpty(kalici))
                                config.SetPermAccessVerifier(kalici);
                        }
                        config._kimlikBilgisiDegisti = true;
                        config.Save();
                    }
                    // Runs after the credential migration, so one load can save twice.
                    if (config.AyarSurumunuGuncelle())
                        config.Save();
                    KlonAyrimi.Uygula(config);
                    return config;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    // Eski ayar sürümlerini güncel sürüme (4) taşır; değişiklik olduysa true döner.
    private bool AyarSurumunuGuncelle()
    {
        bool degisti = false;
        if (AyarSurumu < 2)
        {
            AyarSurumu = 2;
            if (DisableHardwareEncoding && !HardwareAutoDisabled && !GpuSafeMode)
                HardwareAutoDisabled = true;
            degisti = true;
        }
        if (AyarSurumu < 3)
        {
            AyarSurumu = 3;
            degisti = true;
        }
        if (AyarSurumu < 4)
        {
            AyarSurumu = 4;
            RecordIncomingSessions = false;
            degisti = true;
        }
        return degisti;
    }

    public void Save()
    {
        // Runs outside the lock; an exception here reaches the caller.
        Directory.CreateDirectory(ConfigDir);
        Kilitte(() => { KaydetKilitte(); return 0; });
    }

    /// <summary>
    /// Must run while holding the mutex. Writes agent.json.tmp first, then File.Replace swaps it in
    /// and moves the previous file to agent.json.bak; on the first save there is nothing to
    /// replace, so the file is simply moved. Write errors propagate to the caller of Save, and only
    /// OtoriteKopru.Yaz failures are ignored.
    /// </summary>
    private void KaydetKilitte()
    {
        // Şifre alanları bilerek değiştirilmediyse diskteki değerler korunur.
        if (!_kimlikBilgisiDegisti)
            KimlikBilgileriniDiskten(true);
        var json = JsonSerializer.Serialize(this, JsonOpts);
        var tmp = ConfigPath + ".tmp";
        File.WriteAllText(tmp, json);
        if (File.Exists(ConfigPath))
            File.Replace(tmp, ConfigPath, ConfigPath + ".bak", ignoreMetadataErrors: true);
        else File.Move(tmp, ConfigPath);
        // Reset only after the file swap succeeded, so a failed write keeps the pending password
        // change for the next attempt.
        _kimlikBilgisiDegisti = false;
        try { OtoriteKopru.Yaz(this); } catch { }
    }

    /// <summary>
    /// Public way to pull the on-disk credential fields into memory, discarding unsaved password
    /// changes.
    /// </summary>
    public void KimlikBilgileriniTazele() => KimlikBilgileriniDiskten(true);

    // Diskteki kimlik (DeviceId/AuthKey/MakineDamgasi) bellektekinden farklıysa belleğe alır.
    public bool KimligiDisktenTazele()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return false;
            var disk = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(ConfigPath));
            if (disk == null || string.IsNullOrEmpty(disk.DeviceId)) return false;
            if (disk.DeviceId == DeviceId && disk.AuthKey == AuthKey && disk.MakineDamgasi == MakineDamgasi) return false;
            DeviceId = disk.DeviceId;
            AuthKey = disk.AuthKey;
            MakineDamgasi = disk.MakineDamgasi ?? "";
            return true;
        }
        catch { return false; }
    }

    private void KimlikBilgileriniDiskten(bool uygula)
    {
        // With false this does nothing.
        if (!uygula) return;
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var disk = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(ConfigPath));
            if (disk == null || string.IsNullOrEmpty(disk.DeviceId)) return;
            // Diskteki kimlik başka bir cihaza aitse şifre alanları alınmaz.
            if (!string.IsNullOrEmpty(DeviceId) && disk.DeviceId != DeviceId) return;
            AccessPasswordProtected = disk.AccessPasswordProtected;
            AccessSaltB64 = disk.AccessSaltB64;
            AccessVerifierB64 = disk.AccessVerifierB64;
            PermanentPasswordProtected = disk.PermanentPasswordProtected;
            PermAccessSaltB64 = disk.PermAccessSaltB64;
            PermAccessVerifierB64 = disk.PermAccessVerifierB64;
            UsePermanentPassword = disk.UsePermanentPassword;
        }
        catch { }
    }

    [JsonIgnore] public string GetPasswordOrEmpty => GetPassword();

    /// <summary>
    /// The LocalMachine scope means the value decrypts for any account on this machine but not on
    /// another one; a failure returns empty.
    /// </summary>
    public string GetPassword()
    {
        if (string.IsNullOrEmpty(AccessPasswordProtected)) return "";
        try
        {
            var protectedData = Convert.FromBase64String(AccessPasswordProtected);
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
        catch { return ""; }
    }

    public void SetPassword(string password)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
        AccessPasswordProtected = Convert.ToBase64String(data);
        SetAccessVerifier(password);
        // Marks the new values so the next Save writes them instead of copying the disk values
        // back.
        _kimlikBilgisiDegisti = true;
    }

    private void SetAccessVerifier(string password)
    {
        // A fresh salt is drawn on each call, so the same password gives a different verifier each
        // time. The identity is built from DeviceId, so a new DeviceId needs new verifiers.
        var salt = SrpParams.NewSalt();
        var verifier = SrpParams.NewVerifierGenerator().GenerateVerifier(
            salt, SrpIdentity(false), Encoding.UTF8.GetBytes(password));
        AccessSaltB64 = SrpParams.ToBase64(salt);
        AccessVerifierB64 = SrpParams.ToBase64(verifier);
    }

    private void SetPermAccessVerifier(string password)
    {
        var salt = SrpParams.NewSalt();
        // Kalıcı şifre verifier'ı ayrı kimlikle ("|perm" eki) üretilir.
        var verifier = SrpParams.NewVerifierGenerator().GenerateVerifier(
            salt, SrpIdentity(true), Encoding.UTF8.GetBytes(password));
        PermAccessSaltB64 = SrpParams.ToBase64(salt);
        PermAccessVerifierB64 = SrpParams.ToBase64(verifier);
    }

    /// <summary>
    /// Example: DeviceId "123" gives the identity "123" for the access password and "123|perm" for
    /// the permanent one.
    /// </summary>
    private byte[] SrpIdentity(bool permanent) =>
        Encoding.UTF8.GetBytes(permanent ? DeviceId + "|perm" : DeviceId);

    public string RegeneratePassword()
    {
        var p = GenerateSimplePassword();
        SetPassword(p);
        // SetPassword yalnız belleği tazeler; kalıcı olması için kaydet.
        Save();
        // The plaintext is returned so the caller can show it; only the encrypted form and the
        // verifier are stored.
        return p;
    }

    public string GetPermanentPassword()
    {
        if (string.IsNullOrEmpty(PermanentPasswordProtected)) return "";
        try
        {
            var protectedData = Convert.FromBase64String(PermanentPasswordProtected);
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Turns on UsePermanentPassword and marks the credentials as changed; nothing is written until
    /// Save.
    /// </summary>
    public void SetPermanentPassword(string password)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
        PermanentPasswordProtected = Convert.ToBase64String(data);
        UsePermanentPassword = true;
        SetPermAccessVerifier(password);
        _kimlikBilgisiDegisti = true;
    }

    /// <summary>
    /// Clears the encrypted value, the flag, the salt and the verifier together, in memory only.
    /// </summary>
    public void ClearPermanentPassword()
    {
        PermanentPasswordProtected = "";
        UsePermanentPassword = false;
        PermAccessSaltB64 = "";
        PermAccessVerifierB64 = "";
        _kimlikBilgisiDegisti = true;
    }

    /// <summary>
    /// Compares the UTF-8 bytes of the input with the decrypted access password and then with the
    /// permanent one, using FixedTimeEquals. Empty input and empty stored passwords never match,
    /// and neither the SRP verifiers nor UsePermanentPassword take part here.
    /// </summary>
    public bool VerifyAccess(string entered)
    {
        if (string.IsNullOrEmpty(entered)) return false;
        var enteredBytes = Encoding.UTF8.GetBytes(entered);
        var pwd = GetPassword();
        if (!string.IsNullOrEmpty(pwd) && CryptographicOperations.FixedTimeEquals(enteredBytes, Encoding.UTF8.GetBytes(pwd)))
            return true;
        var permPwd = GetPermanentPassword();
        if (!string.IsNullOrEmpty(permPwd) && CryptographicOperations.FixedTimeEquals(enteredBytes, Encoding.UTF8.GetBytes(permPwd)))
            return true;
        return false;
    }

    [JsonIgnore] public bool HasPermanentPassword => !string.IsNullOrEmpty(PermanentPasswordProtected);

    /// <summary>
    /// The upper bound is exclusive, so the result lies between 100000 and 999999 and always has
    /// six digits.
    /// </summary>
    private static string GenerateSimplePassword() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

    /// <summary>
    /// An empty DeviceId makes TryLoad and the disk refresh methods treat a file as unusable.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string AuthKey { get; set; } = "";
    public string MakineDamgasi { get; set; } = "";
    /// <summary>
    /// Takes the machine name at construction; a value in the JSON overrides it.
    /// </summary>
    public string DisplayName { get; set; } = Environment.MachineName;
    public string AccessPasswordProtected { get; set; } = "";
    public string PermanentPasswordProtected { get; set; } = "";
    public string AccessSaltB64 { get; set; } = "";
    public string AccessVerifierB64 { get; set; } = "";
    public string PermAccessSaltB64 { get; set; } = "";
    public string PermAccessVerifierB64 { get; set; } = "";
    public bool UnattendedAllowed { get; set; } = true;
    public bool AutoStart { get; set; } = true;
    public bool MergeConnectionsInTabs { get; set; } = true;
    public string Language { get; set; } = "";
    public string TermsAcceptedSurum { get; set; } = "";
    public int RecordingRetentionDays { get; set; } = 30;
    public string GuvenliModAfSurumu { get; set; } = "";
    public string WallpaperBackupPath { get; set; } = "";
    public List<string> RecentRemoteIds { get; set; } = new();
    public Dictionary<string, string> RecentRemoteLabels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> SavedConnPasswordsProtected { get; set; } = new();
    public string MemberEmail { get; set; } = "";
    public string MemberName { get; set; } = "";
    public string MemberTokenProtected { get; set; } = "";

    /// <summary>
    /// Used only for writing; reads use the default serializer options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
    };
}
