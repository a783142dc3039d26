/*
 * Wraps the Windows calls that let a service thread work on the current input desktop, find the
 * console user's desktop folder and start processes in another session. Desktop binding is per
 * thread. GirisMasaustuneBaglan saves the thread's previous desktop in a thread-static field, so
 * MasaustuBaginiBirak must be called on the same thread to restore it. GetSystemTokenForSession
 * produces a primary token that LaunchOnDesktop consumes. The caller must close that token and the
 * returned process and thread handles.
 */
using System.Runtime.InteropServices;

namespace RentaZa.Agent.Interop;

/// <summary>Oturum, masaüstü ve süreç başlatma çağrıları (wtsapi32, advapi32, user32, kernel32).</summary>
internal static class NativeSession
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    /// <summary>
    /// Used with SetTokenInformation to move the duplicated token into another session.
    /// </summary>
    private const int TokenSessionId = 12;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000;

    [DllImport("wtsapi32.dll", SetLastError = true)] public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetThreadDesktop(uint threadId);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int tokenType, out IntPtr newToken);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(IntPtr token, int cls, ref uint value, int length);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserProfileDirectory(IntPtr token, System.Text.StringBuilder path, ref int size);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, System.Text.StringBuilder cmd, IntPtr pa, IntPtr ta,
        bool inherit, uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    /// <summary>
    /// Thread-static, so each thread remembers its own previous desktop. A restore from a different
    /// thread sees Zero and skips SetThreadDesktop.
    /// </summary>
    [ThreadStatic] private static IntPtr _oncekiMasaustu;

    /// <summary>İş parçacığını giriş masaüstüne bağlar; açılan masaüstünü döner (Zero = olmadı).</summary>
    public static IntPtr GirisMasaustuneBaglan(IntPtr masaustu)
    {
        // A non-zero argument is used as it is. Otherwise the current input desktop is opened, and
        // this call owns that handle.
        var acilan = masaustu != IntPtr.Zero ? masaustu : OpenInputDesktop(0, false, MAXIMUM_ALLOWED);
        if (acilan == IntPtr.Zero) return IntPtr.Zero;
        // Saved before the switch. The handle from GetThreadDesktop needs no closing.
        _oncekiMasaustu = GetThreadDesktop(GetCurrentThreadId());
        if (SetThreadDesktop(acilan)) return acilan;
        // On failure only a desktop opened here is closed. A handle supplied by the caller stays
        // with the caller.
        if (masaustu == IntPtr.Zero) CloseDesktop(acilan);
        return IntPtr.Zero;
    }

    /// <summary>İş parçacığını önceki masaüstüne döndürür ve açılanı kapatır.</summary>
    public static void MasaustuBaginiBirak(IntPtr masaustu)
    {
        if (_oncekiMasaustu != IntPtr.Zero) SetThreadDesktop(_oncekiMasaustu);
        _oncekiMasaustu = IntPtr.Zero;
        // The given handle is closed even when the caller supplied it, not only when
        // GirisMasaustuneBaglan opened it.
        CloseDesktop(masaustu);
    }

    public static uint AktifOturumId() => WTSGetActiveConsoleSessionId();

    /// <summary>Etkin oturumdaki kullanıcının masaüstü klasörü; bulunamazsa null.</summary>
    public static string? AktifKullaniciMasaustu()
    {
        // WTSQueryUserToken fails when no user is logged on at the console, and the method then
        // returns null.
        if (!WTSQueryUserToken(AktifOturumId(), out var tok)) return null;
        try
        {
            // 260 characters matches MAX_PATH. The call updates boy, and a longer profile path
            // makes it fail, so the method returns null.
            int boy = 260;
            var sb = new System.Text.StringBuilder(boy);
            return GetUserProfileDirectory(tok, sb, ref boy) ? Path.Combine(sb.ToString(), "Desktop") : null;
        }
        finally { CloseHandle(tok); }
    }

    /// <summary>Bu sürecin (SYSTEM) token'ının kopyası, oturum kimliği verilen oturuma ayarlı; olmazsa Zero.</summary>
    public static IntPtr GetSystemTokenForSession(uint sessionId)
    {
        // The current process token is duplicated into a primary token and its session id is
        // rewritten. A process started with it keeps this process's identity but appears in the
        // target session.
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out var kendi)) return IntPtr.Zero;
        try
        {
            // SecurityImpersonation = 2, TokenPrimary = 1
            if (!DuplicateTokenEx(kendi, MAXIMUM_ALLOWED, IntPtr.Zero, 2, 1, out var kopya)) return IntPtr.Zero;
            // On success the caller owns kopya and must close it. The finally closes the original
            // token either way.
            if (SetTokenInformation(kopya, TokenSessionId, ref sessionId, sizeof(uint))) return kopya;
            CloseHandle(kopya);
            return IntPtr.Zero;
        }
        finally { CloseHandle(kendi); }
    }

    /// <summary>Komutu verilen token ile verilen masaüstünde başlatır; olmazsa null.</summary>
    public static PROCESS_INFORMATION? LaunchOnDesktop(IntPtr token, string komut, string masaustu)
    {
        // lpDesktop selects the window station and desktop that the child process attaches to.
        var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = masaustu };
        // The result is not checked. When env stays Zero, CreateProcessAsUser receives a null
        // environment and the child inherits this process's environment.
        CreateEnvironmentBlock(out var env, token, false);
        try
        {
            // The command line is passed in a StringBuilder because CreateProcessAsUser may modify
            // that buffer in place. CREATE_NO_WINDOW starts console programs without a console
            // window.
            return CreateProcessAsUser(token, null, new System.Text.StringBuilder(komut), IntPtr.Zero, IntPtr.Zero, false,
                CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, env, null, ref si, out var pi) ? pi : null;
        }
        finally
        {
            // The environment block is needed only during the call. It is freed whether or not the
            // launch succeeded.
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
        }
    }
}
