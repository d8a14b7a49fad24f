using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Galnenex.Agent.Sessions;

/// <summary>Windows autologon, with the password kept as an LSA secret rather than in the registry.</summary>
public static class AutoLogon
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    /// <summary>Holds the setting that requires passwordless sign-in on this device.</summary>
    private const string PasswordLessKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device";

    /// <summary>The LSA secret Windows itself keeps the autologon password in.</summary>
    private const string SecretName = "DefaultPassword";

    private const int Logon32Interactive = 2;
    private const int Logon32ProviderDefault = 0;
    private const uint PolicyGetPrivateInformation = 0x4;
    private const uint PolicyCreateSecret = 0x20;

    /// <summary>Breaks an account name into the name and the domain it is looked up in.</summary>
    /// <remarks>
    /// <c>.</c> and the empty string as the domain mean the local machine.
    /// </remarks>
    public static (string Name, string Domain) ParseAccount(string account)
    {
        // Trimming first keeps stray spaces out of the name and domain, so " .\alice " gives
        // ("alice", the machine name).
        account = account.Trim();
        var separator = account.IndexOf('\\');
        if (separator >= 0)
        {
            var domain = account[..separator];
            var name = account[(separator + 1)..];
            // Both ".\alice" and "\alice" resolve to the local machine, because LogonUser needs a
            // real domain name rather than "." or an empty one.
            var local = domain is "" or ".";
            return (name, local ? Environment.MachineName : domain);
        }

        // A bare name with neither a backslash nor an "@" is taken as a local account.
        if (!account.Contains('@'))
            return (account, Environment.MachineName);

        // A UPN names its own domain, and logging on with one gives no domain at all.
        return (account, "");
    }

    /// <summary>Proves the password matches the account before anything is written.</summary>
    public static void VerifyCredentials(string user, string domain, string password)
    {
        // An empty domain, which is what ParseAccount gives for a UPN, is passed as null. The
        // interactive logon type tests the same kind of sign-in that autologon performs.
        if (!NativeMethods.LogonUserW(user, domain.Length == 0 ? null : domain, password, Logon32Interactive, Logon32ProviderDefault, out var token))
        {
            var error = Marshal.GetLastWin32Error();
            // The error code is kept for callers, and the system text for that code is added to
            // the message.
            throw new Win32Exception(error, "Windows did not accept the sign-in: " + new Win32Exception(error).Message);
        }
        // The token only proves that the sign-in worked, so it is closed at once.
        NativeMethods.CloseHandle(token);
    }

    /// <summary>Points autologon at an account and stores its password where Windows keeps it.</summary>
    /// <remarks>
    /// The credentials are verified first — see <see cref="VerifyCredentials"/>.
    /// </remarks>
    public static void Enable(string user, string domain, string password)
    {
        // Order matters here. A rejected password throws before anything changes, and a failure to
        // store the secret leaves the registry as it was.
        VerifyCredentials(user, domain, password);
        StoreSecret(password);
        using (var key = Registry.LocalMachine.CreateSubKey(WinlogonKey, writable: true)!)
        {
            // These values are strings, and Status compares AutoAdminLogon against the string "1".
            key.SetValue("AutoAdminLogon", "1");
            key.SetValue("DefaultUserName", user);
            key.SetValue("DefaultDomainName", domain);
            key.SetValue("ForceAutoLogon", "1");
            // The password lives in the LSA secret, never as plain text in the registry.
            key.DeleteValue(SecretName, throwOnMissingValue: false);
            // A leftover logon count would end autologon after that many sign-ins.
            key.DeleteValue("AutoLogonCount", throwOnMissingValue: false);
        }

        // Turns off the passwordless-only sign-in requirement, which would otherwise
        // keep autologon from working.
        using var passwordLess = Registry.LocalMachine.CreateSubKey(PasswordLessKey, writable: true)!;
        // A DWORD 0 is written, not a string.
        passwordLess.SetValue("DevicePasswordLessBuildVersion", 0, RegistryValueKind.DWord);
    }

    /// <summary>Turns autologon off and discards the stored password.</summary>
    public static void Disable()
    {
        // AutoAdminLogon is set to "0" rather than deleted. DefaultUserName and DefaultDomainName
        // stay, so Status still reports the last account.
        using (var key = Registry.LocalMachine.CreateSubKey(WinlogonKey, writable: true)!)
        {
            key.SetValue("AutoAdminLogon", "0");
            key.DeleteValue("ForceAutoLogon", throwOnMissingValue: false);
            key.DeleteValue(SecretName, throwOnMissingValue: false);
        }
        // The registry is switched off before the secret goes. Removing a secret that is already
        // absent does not throw.
        StoreSecret(null);
    }

    /// <summary>Whether autologon is configured and a password is stored for it.</summary>
    public static AutoLogonStatus Status()
    {
        using var key = Registry.LocalMachine.OpenSubKey(WinlogonKey);
        // A missing key, or a value that is not stored as a string, reads as disabled.
        var enabled = key?.GetValue("AutoAdminLogon") as string == "1";
        var user = key?.GetValue("DefaultUserName") as string;
        var domain = key?.GetValue("DefaultDomainName") as string;
        var account = string.IsNullOrEmpty(user)
            ? null
            : string.IsNullOrEmpty(domain) ? user : $@"{domain}\{user}";
        return new AutoLogonStatus(enabled, account, HasSecret());
    }

    /// <param name="password">Null removes the secret.</param>
    private static void StoreSecret(string? password)
    {
        // The policy is opened before anything is allocated, so a throw here leaves nothing to
        // free.
        var policy = OpenPolicy(PolicyCreateSecret);
        var key = ToLsaString(SecretName);
        // A null value leaves the pointer at zero, which asks LSA to delete the secret.
        NativeMethods.LsaUnicodeString? value = password is null ? null : ToLsaString(password);
        var valuePtr = nint.Zero;
        try
        {
            if (value is { } lsaValue)
            {
                // The structure goes to unmanaged memory because LsaStorePrivateData takes a
                // pointer, and that pointer must be allowed to be zero.
                valuePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.LsaUnicodeString>());
                Marshal.StructureToPtr(lsaValue, valuePtr, fDeleteOld: false);
            }

            var status = NativeMethods.LsaStorePrivateData(policy, ref key, valuePtr);
            if (status != 0)
            {
                // Removing a secret that was never there is not a failure.
                if (password is not null || NativeMethods.LsaNtStatusToWinError(status) != 2 /* ERROR_FILE_NOT_FOUND */)
                    throw new Win32Exception(NativeMethods.LsaNtStatusToWinError(status));
            }
        }
        finally
        {
            // Cleanup order: first the structure block, then the password buffer is zeroed and
            // freed, and last the name buffer and the policy handle.
            if (valuePtr != nint.Zero)
                Marshal.FreeHGlobal(valuePtr);
            if (value is { } secret)
                ZeroAndFree(secret);
            Marshal.FreeHGlobal(key.Buffer);
            NativeMethods.LsaClose(policy);
        }
    }

    /// <summary>
    /// Every failure to open or read the secret gives false, not an exception.
    /// </summary>
    private static bool HasSecret()
    {
        nint policy;
        try
        {
            policy = OpenPolicy(PolicyGetPrivateInformation);
        }
        catch (Win32Exception)
        {
            // Not being able to look is reported as no password stored.
            return false;
        }

        var key = ToLsaString(SecretName);
        try
        {
            if (NativeMethods.LsaRetrievePrivateData(policy, ref key, out var valuePtr) != 0)
                return false;

            // Length alone decides it; the copy LSA handed back is cleared before it is freed.
            var value = Marshal.PtrToStructure<NativeMethods.LsaUnicodeString>(valuePtr);
            // Length counts bytes, not characters.
            var stored = value.Length > 0;
            if (value.Buffer != nint.Zero)
            {
                for (var i = 0; i < value.Length; i++)
                    Marshal.WriteByte(value.Buffer, i, 0);
            }
            NativeMethods.LsaFreeMemory(valuePtr);
            return stored;
        }
        finally
        {
            Marshal.FreeHGlobal(key.Buffer);
            NativeMethods.LsaClose(policy);
        }
    }

    private static nint OpenPolicy(uint access)
    {
        // Only the size is set. Every other member stays zero.
        var attributes = new NativeMethods.LsaObjectAttributes { Length = Marshal.SizeOf<NativeMethods.LsaObjectAttributes>() };
        // A zero system name means the local machine.
        var status = NativeMethods.LsaOpenPolicy(nint.Zero, ref attributes, access, out var policy);
        if (status != 0)
            throw new Win32Exception(NativeMethods.LsaNtStatusToWinError(status));
        return policy;
    }

    /// <summary>Marshals a string into an unmanaged buffer the caller must free.</summary>
    /// <remarks>
    /// LSA copies the data rather than taking over the buffer, which is why the caller frees it.
    /// </remarks>
    private static NativeMethods.LsaUnicodeString ToLsaString(string value) => new()
    {
        Buffer = Marshal.StringToHGlobalUni(value),
        Length = (ushort)(value.Length * sizeof(char)),
        MaximumLength = (ushort)((value.Length + 1) * sizeof(char)),
    };

    /// <summary>
    /// All MaximumLength bytes are cleared, which covers the terminator too; for "abc", Length is 6
    /// and MaximumLength is 8.
    /// </summary>
    private static void ZeroAndFree(NativeMethods.LsaUnicodeString value)
    {
        for (var i = 0; i < value.MaximumLength; i++)
            Marshal.WriteByte(value.Buffer, i, 0);
        Marshal.FreeHGlobal(value.Buffer);
    }
}
