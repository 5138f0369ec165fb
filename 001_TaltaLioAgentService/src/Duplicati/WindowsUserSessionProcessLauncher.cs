/*
 * Starts an executable inside the interactive console user's Windows session, from a process
 * running in a different session. The path runs through several steps. It gets the active console
 * session id and queries that session's user token. It duplicates the token into a primary token
 * and builds that user's environment block. Then it calls CreateProcessAsUser on the interactive
 * desktop. Nested finally blocks release the environment and both tokens in reverse order of
 * acquisition. TryStart returns false on non-Windows systems and on any failed step, logging a
 * warning with the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace TaltaLio.Agent.Service.Duplicati;

internal static class WindowsUserSessionProcessLauncher
{
    /// <summary>
    /// Win32 token access rights, OR-ed together into the access mask requested from
    /// DuplicateTokenEx.
    /// </summary>
    private const int TokenDuplicate = 0x0002;
    private const int TokenAssignPrimary = 0x0001;
    private const int TokenQuery = 0x0008;
    private const int TokenAdjustDefault = 0x0080;
    private const int TokenAdjustSessionId = 0x0100;
    /// <summary>
    /// Required because CreateEnvironmentBlock produces a Unicode block; without this flag the
    /// block would be read as ANSI.
    /// </summary>
    private const int CreateUnicodeEnvironment = 0x00000400;
    /// <summary>
    /// SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE values. A primary token is what
    /// CreateProcessAsUser accepts.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    public static bool TryStart(string fileName, string workingDirectory, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var sessionId = WTSGetActiveConsoleSessionId();
        // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to the
        // physical console.
        if (sessionId == uint.MaxValue)
        {
            logger.LogWarning("No active Windows console session found for Duplicati tray launch.");
            return false;
        }

        // WTSQueryUserToken only succeeds for callers holding the privilege it requires, as a
        // LocalSystem service does. Otherwise this returns false.
        if (!WTSQueryUserToken(sessionId, out var userToken))
        {
            logger.LogWarning("Could not query active user token for session {SessionId}. Win32={Error}", sessionId, Marshal.GetLastWin32Error());
            return false;
        }

        try
        {
            // The queried token is an impersonation token, so it is duplicated into a primary
            // token.
            if (!DuplicateTokenEx(
                    userToken,
                    TokenAssignPrimary | TokenDuplicate | TokenQuery | TokenAdjustDefault | TokenAdjustSessionId,
                    IntPtr.Zero,
                    SecurityImpersonation,
                    TokenPrimary,
                    out var primaryToken))
            {
                logger.LogWarning("Could not duplicate active user token. Win32={Error}", Marshal.GetLastWin32Error());
                return false;
            }

            try
            {
                var environment = IntPtr.Zero;
                try
                {
                    // The result is discarded. If the call fails, environment stays IntPtr.Zero,
                    // and CreateProcessAsUser then gives the new process this process's own
                    // environment.
                    _ = CreateEnvironmentBlock(out environment, primaryToken, false);

                    // cb must equal the struct size. winsta0\default is the interactive desktop,
                    // so the started window is visible to the user.
                    var startupInfo = new StartupInfo
                    {
                        cb = Marshal.SizeOf<StartupInfo>(),
                        lpDesktop = @"winsta0\default"
                    };

                    var processInfo = new ProcessInformation();
                    // Quoting keeps paths with spaces, such as under Program Files, as one token.
                    // applicationName is null, so Windows takes the executable from this command
                    // line.
                    var commandLine = "\"" + fileName + "\"";

                    var started = CreateProcessAsUser(
                        primaryToken,
                        null,
                        commandLine,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        false,
                        CreateUnicodeEnvironment,
                        environment,
                        workingDirectory,
                        ref startupInfo,
                        out processInfo);

                    if (!started)
                    {
                        logger.LogWarning("Could not start Duplicati in active user session. Win32={Error}", Marshal.GetLastWin32Error());
                        return false;
                    }

                    // Closing these handles only drops this process's references; the started
                    // process keeps running.
                    _ = CloseHandle(processInfo.hProcess);
                    _ = CloseHandle(processInfo.hThread);

                    logger.LogInformation("Started Duplicati tray process in active session {SessionId}.", sessionId);
                    return true;
                }
                finally
                {
                    // Destroyed only if CreateEnvironmentBlock actually allocated a block.
                    if (environment != IntPtr.Zero)
                    {
                        _ = DestroyEnvironmentBlock(environment);
                    }
                }
            }
            finally
            {
                // Each finally runs on every early return, so every handle opened so far is
                // closed.
                _ = CloseHandle(primaryToken);
            }
        }
        finally
        {
            _ = CloseHandle(userToken);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        IntPtr existingToken,
        int desiredAccess,
        IntPtr tokenAttributes,
        int impersonationLevel,
        int tokenType,
        out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token,
        string? applicationName,
        string commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        int creationFlags,
        IntPtr environment,
        string currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Field order and sizes must match STARTUPINFOW exactly. Unicode CharSet marshals the strings
    /// as wide, and unset fields stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// Filled by CreateProcessAsUser with handles and ids for the new process and its main thread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
