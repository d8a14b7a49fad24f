using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Galnenex.Agent.Sessions;

/// <summary>Reads the sessions of this machine through the Remote Desktop Services (WTS) API.</summary>
public sealed class WindowsSessions : IWindowsSessions
{
    public IReadOnlyList<SignedInSession> SignedIn()
    {
        if (!NativeMethods.WTSEnumerateSessionsW(NativeMethods.CurrentServer, 0, 1, out var buffer, out var count))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var sessions = new List<SignedInSession>();
        try
        {
            var size = Marshal.SizeOf<NativeMethods.WtsSessionInfo>();
            for (var index = 0; index < count; index++)
            {
                var info = Marshal.PtrToStructure<NativeMethods.WtsSessionInfo>(buffer + index * size);
                // Session 0 is the services' own; a disconnected session keeps its user and its
                // programs, which is how an unattended robot is often left after a remote visit.
                if (info.SessionId == 0
                    || info.State is not (NativeMethods.WtsConnectState.Active or NativeMethods.WtsConnectState.Disconnected))
                {
                    continue;
                }

                // The sign-in screen is a session too, without a user.
                var user = Query(info.SessionId, NativeMethods.WtsInfoClass.UserName);
                if (string.IsNullOrEmpty(user))
                {
                    continue;
                }

                var domain = Query(info.SessionId, NativeMethods.WtsInfoClass.DomainName);
                sessions.Add(new SignedInSession(info.SessionId,
                    string.IsNullOrEmpty(domain) ? user : domain + "\\" + user));
            }
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }

        return sessions;
    }

    /// <summary>A text property of the session; null when the session ended meanwhile.</summary>
    private static string? Query(int sessionId, NativeMethods.WtsInfoClass infoClass)
    {
        if (!NativeMethods.WTSQuerySessionInformationW(NativeMethods.CurrentServer, sessionId, infoClass,
                out var buffer, out _))
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }
}
