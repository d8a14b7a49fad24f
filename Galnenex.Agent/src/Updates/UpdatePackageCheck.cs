namespace Galnenex.Agent.Updates;

public static class UpdatePackageCheck
{
    /// <summary>
    /// The package can be installed only when it has the exact sequential file name for the
    /// version the manifest names, and the signature covers the package identity.
    /// Returns the reason it cannot.
    /// </summary>
    public static string? Problem(
        AgentInstaller installer,
        string sha256Hex,
        long sizeBytes,
        string publicKeyPem = UpdatePackageSignature.PublicKeyPem)
    {
        // The version is escaped, so its dots match literally; for version 1.2.3 only
        // "Melvedex-Agent-1.2.3.msi", in any case, passes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(installer.FileName,
                "^Melvedex-Agent-" + System.Text.RegularExpressions.Regex.Escape(installer.Version) + "\\.msi$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return "The update package " + installer.FileName + " is not named for version " + installer.Version;
        }
        // A missing signature is reported separately so the log tells unsigned apart from invalid.
        if (string.IsNullOrWhiteSpace(installer.Signature))
        {
            return "The server offers " + installer.FileName + " without its signature (.sig): " +
                "only packages signed by the Melvedex build are installed";
        }
        // The name and version come from the manifest, but the hash and size were measured on the
        // downloaded bytes.
        if (!UpdatePackageSignature.Verify(
            installer.Signature, installer.FileName, installer.Version, sha256Hex, sizeBytes, publicKeyPem))
        {
            return "The signature of " + installer.FileName +
                " is not valid: the package was not made by the Melvedex build, or it was changed";
        }
        return null;
    }
}
