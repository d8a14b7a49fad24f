using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Galnenex.Agent.Updates;

/// <summary>
/// Accepts an update package only when its trusted signer matches the signer of the running agent.
/// </summary>
public static class UpdateSignature
{
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(
        nint hwnd,
        ref Guid action,
        WinTrustData data);

    /// <summary>Whether the package is properly signed, and by the publisher that signs this agent.</summary>
    /// <returns>Null when the package may be installed; otherwise why it may not.</returns>
    public static string? Check(string? runningExecutable, string package)
        => Check(runningExecutable is null ? null : Publisher(runningExecutable), package, Publisher);

    /// <param name="agentPublisher">Publisher of the running agent, or null when it is unsigned (a dev build).</param>
    /// <param name="publisherOf">Verifies a signed file and returns its publisher, or null when untrusted.</param>
    public static string? Check(string? agentPublisher, string package, Func<string, string?> publisherOf)
    {
        // An unsigned agent accepts any package without a signature check.
        if (agentPublisher is null)
            return null;
        var packagePublisher = publisherOf(package);
        if (packagePublisher is null)
            return $"The update package is not signed with a certificate Windows trusts; " +
                $"this agent is signed by {agentPublisher}";
        // Publishers are compared as whole certificate subject strings, ignoring case, so any
        // difference in the subject text rejects the package.
        if (!string.Equals(agentPublisher, packagePublisher, StringComparison.OrdinalIgnoreCase))
            return $"The update package is signed by {packagePublisher}, not by {agentPublisher} like this agent";
        return null;
    }

    /// <summary>Subject of the file's signing certificate, or null when the file is unsigned or untrusted.</summary>
    public static string? Publisher(string path)
    {
        // Trust is checked first, because reading the certificate off the file does not validate
        // its chain.
        if (!IsTrusted(path))
            return null;

        try
        {
            // A file with no embedded signature throws a CryptographicException here, which is
            // reported as null.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return certificate.Subject;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Whether the file is signed by a publisher Windows trusts, including an MSI's own signature.</summary>
    /// <remarks>
    /// Reading the certificate off the file does not establish that the package may be
    /// installed — the signature still has to chain to a trusted root.
    /// </remarks>
    private static bool IsTrusted(string path)
    {
        var fileInfo = new WinTrustFileInfo(path);
        var data = new WinTrustData(fileInfo);
        try
        {
            var action = WinTrustActionGenericVerifyV2;
            // Any nonzero result, whether an error or a trust failure, counts as untrusted.
            return WinVerifyTrust(nint.Zero, ref action, data) == 0; // ERROR_SUCCESS
        }
        finally
        {
            // The data holds a copy of the file-info fields, including the path pointer, so the
            // path must stay allocated until the call has returned.
            data.Dispose();
            fileInfo.Dispose();
        }
    }

    /// <summary>
    /// Fields marshal in declaration order to match the native struct, so they must not be
    /// reordered, retyped or added to. _file and _knownSubject stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo : IDisposable
    {
        /// <summary>
        /// The size is taken from the marshalled layout, so it stays correct if the fields change.
        /// </summary>
        private readonly uint _structSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
        private nint _filePath;
        private readonly nint _file = nint.Zero;
        private readonly nint _knownSubject = nint.Zero;

        /// <summary>
        /// The path lives in CoTaskMem until Dispose, and a second Dispose does nothing.
        /// </summary>
        public WinTrustFileInfo(string path) => _filePath = Marshal.StringToCoTaskMemUni(path);

        public void Dispose()
        {
            if (_filePath == nint.Zero)
                return;
            Marshal.FreeCoTaskMem(_filePath);
            _filePath = nint.Zero;
        }
    }

    /// <summary>WINTRUST_DATA carrying a file instead of an embedded signature.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustData : IDisposable
    {
        private const uint NoUi = 2;
        private const uint FileChoice = 1;
        private const uint RevocationCheckNone = 0x10;

        private readonly uint _structSize = (uint)Marshal.SizeOf<WinTrustData>();
        private readonly nint _policyCallbackData = nint.Zero;
        private readonly nint _sipClientData = nint.Zero;
        /// <summary>
        /// With no UI, verification never shows a dialog.
        /// </summary>
        private readonly uint _uiChoice = NoUi;
        private readonly uint _revocationChecks;
        private readonly uint _unionChoice = FileChoice;
        private nint _fileInfo;
        private readonly uint _stateAction;
        private readonly nint _stateData = nint.Zero;
        private readonly nint _urlReference = nint.Zero;
        private readonly uint _provFlags = RevocationCheckNone;
        private readonly uint _uiContext;
        private readonly nint _signatureSettings = nint.Zero;

        public WinTrustData(WinTrustFileInfo file)
        {
            // StructureToPtr copies the fields, path pointer included, so the WinTrustFileInfo
            // passed in must not be disposed until verification is done.
            _fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(file, _fileInfo, fDeleteOld: false);
        }

        public void Dispose()
        {
            if (_fileInfo == nint.Zero)
                return;
            Marshal.FreeCoTaskMem(_fileInfo);
            _fileInfo = nint.Zero;
        }
    }
}
