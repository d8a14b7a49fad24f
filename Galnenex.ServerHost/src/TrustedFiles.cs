using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnenex.ServerHost;

/// <summary>
/// Decides whether a file or folder we act on is owned by an account we trust.
///
/// The service runs as SYSTEM and acts on files other accounts may be able to write,
/// so only entries owned by a trusted account are taken as its own.
/// </summary>
public static class TrustedFiles
{
    /// <summary>
    /// Owners are compared against this fixed list first; membership of local Administrators is
    /// checked separately.
    /// </summary>
    static readonly SecurityIdentifier[] Trusted =
    {
        new(WellKnownSidType.LocalSystemSid, null),
        new(WellKnownSidType.LocalServiceSid, null),
        new(WellKnownSidType.BuiltinAdministratorsSid, null),
        // A service account SID.
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
    };

    public static bool IsTrustedOwner(string path)
    {
        try
        {
            // Entries that are neither directories nor existing files go to FileInfo, which throws
            // and is treated as untrusted.
            var access = Directory.Exists(path)
                ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner)
                : (System.Security.AccessControl.FileSystemSecurity)new FileInfo(path).GetAccessControl(AccessControlSections.Owner);

            var owner = access.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;

            // A missing owner counts as untrusted, and so does any failure to read one.
            return owner is not null && (Trusted.Contains(owner) || IsLocalAdministrator(owner));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Drops an entry's own ACL and inherits one from its parent, so a moved entry gets
    /// the access rules of the folder it now lives in.
    /// </summary>
    public static void InheritFromFolder(System.IO.FileSystemInfo item)
    {
        if (item is DirectoryInfo directory)
        {
            var security = new DirectorySecurity();
            // Unprotected with no preserved rules: the entry keeps no explicit rules and inherits
            // all of them from its parent.
            security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            directory.SetAccessControl(security);
        }
        else if (item is FileInfo file)
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            file.SetAccessControl(security);
        }
    }

    /// <summary>
    /// Whether <paramref name="sid"/> is listed as a member of the local built-in
    /// Administrators group.
    /// </summary>
    static bool IsLocalAdministrator(SecurityIdentifier sid)
    {
        string groupName;
        try
        {
            // The group is looked up by its translated name because the member API takes a name,
            // which varies with the system language.
            groupName = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                .Translate(typeof(NTAccount))
                .Value
                .Split('\\')[^1];
        }
        catch (IdentityNotMappedException)
        {
            return false;
        }

        // Level 0 returns an array of SID pointers; -1 asks for all entries in one buffer, so no
        // resume handle is needed.
        if (NetLocalGroupGetMembers(null, groupName, 0, out var buffer, -1, out var read, out _, IntPtr.Zero) != 0)
        {
            return false;
        }

        try
        {
            for (var index = 0; index < read; index++)
            {
                // Each level-0 entry holds just one SID pointer, so entries sit IntPtr.Size bytes
                // apart.
                var memberSid = Marshal.ReadIntPtr(buffer, index * IntPtr.Size);

                if (memberSid != IntPtr.Zero && new SecurityIdentifier(memberSid) == sid)
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            // The buffer is allocated by the API and must be released with its own free function,
            // even on early return.
            NetApiBufferFree(buffer);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetLocalGroupGetMembers(
        string? serverName, string localGroupName, int level,
        out IntPtr buffer, int preferredMaxLength,
        out int entriesRead, out int totalEntries, IntPtr resumeHandle);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(IntPtr buffer);
}
