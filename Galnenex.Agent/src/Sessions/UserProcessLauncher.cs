using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Galnenex.Agent.Sessions;

/// <summary>
/// Starts programs in other sessions from the LocalSystem service: with the token of the session's
/// user, so the program runs with that user's rights (the filtered one of an administrator), on the
/// session's desktop and with the user's own environment.
/// </summary>
public sealed class UserProcessLauncher : IUserProcessLauncher
{
    /// <summary>The interactive desktop of the session's window station.</summary>
    private const string InteractiveDesktop = @"winsta0\default";

    public int Start(int sessionId, string path, string arguments)
    {
        if (!NativeMethods.WTSQueryUserToken(sessionId, out var token))
        {
            var error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, $"No user token for session {sessionId}: " + new Win32Exception(error).Message);
        }

        var environment = nint.Zero;
        try
        {
            // Without the user's own block the program would inherit SYSTEM's variables (TEMP,
            // APPDATA, USERPROFILE) and write its files into the service's profile.
            if (!NativeMethods.CreateEnvironmentBlock(out environment, token, inherit: false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var startup = new NativeMethods.StartupInfo
            {
                Size = Marshal.SizeOf<NativeMethods.StartupInfo>(),
                Desktop = InteractiveDesktop,
            };
            var commandLine = new StringBuilder($"\"{path}\" {arguments}".TrimEnd());
            if (!NativeMethods.CreateProcessAsUserW(token, path, commandLine, nint.Zero, nint.Zero,
                    inheritHandles: false, NativeMethods.CreateUnicodeEnvironment, environment,
                    Path.GetDirectoryName(path), ref startup, out var process))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The program is not waited for: it is found again by name (IsRunning).
            NativeMethods.CloseHandle(process.Thread);
            NativeMethods.CloseHandle(process.Process);
            return process.ProcessId;
        }
        finally
        {
            if (environment != nint.Zero)
            {
                NativeMethods.DestroyEnvironmentBlock(environment);
            }
            NativeMethods.CloseHandle(token);
        }
    }

    public bool IsRunning(int sessionId, string path)
    {
        // By name, so a tray the user started before the service came up counts as well.
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
        try
        {
            return running.Any(process => process.SessionId == sessionId);
        }
        finally
        {
            foreach (var process in running)
            {
                process.Dispose();
            }
        }
    }
}
