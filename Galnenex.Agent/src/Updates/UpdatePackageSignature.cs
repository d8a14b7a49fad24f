using System.Security.Cryptography;
using System.Text;

namespace Galnenex.Agent.Updates;

/// <summary>
/// The update package's signature: the MSI is signed at publish time with the build machine's
/// key, and the agent applies nothing that was not signed by the Melvedex build — neither an
/// answer offering another package, nor an MSI with a corrupted download. The public half is
/// baked into the agent build; the private half stays outside the repository.
/// </summary>
public static class UpdatePackageSignature
{
    /// <summary>The build machine's public key (PEM).</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPjU62nYKuChPAvFVDkHxWYPXjRcU\n" +
        "PuYL6fYGBdYeMfUWVgj99iysTBTM/U8HHntCk4+TXw9QzgT9KFc3amMtQA==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// What gets signed: the version, the package name it ships under, the SHA-256 and the
    /// size. Version-bound so an old package cannot be replayed as newer; name and size are
    /// covered so a tampered file or server response cannot point at another package of the
    /// same version.
    /// </summary>
    public static byte[] Message(string fileName, string version, string sha256Hex, long sizeBytes) =>
        Encoding.UTF8.GetBytes(string.Join('\n',
            "Melvedex agent update v1",
            "file: " + fileName,
            "version: " + version,
            "sha256: " + sha256Hex.ToLowerInvariant(),
            "size: " + sizeBytes));

    /// <summary>Publish side: the base64 signature for a built package.</summary>
    public static string Sign(ECDsa privateKey, string fileName, string version, string sha256Hex, long sizeBytes) =>
        Convert.ToBase64String(privateKey.SignData(Message(fileName, version, sha256Hex.ToLowerInvariant(), sizeBytes),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>Update side: whether the signature covers this exact name, version, hash and size with the given key.</summary>
    public static bool Verify(string? signatureBase64, string fileName, string version, string sha256Hex, long sizeBytes,
        string publicKeyPem = PublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }
        byte[] signature;
        try
        {
            // Surrounding whitespace, such as a trailing newline from a .sig file, is trimmed
            // before decoding.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        // P-256: r||s is exactly 64 bytes (the field size rounded up)
        if (signature.Length != 64)
        {
            return false;
        }

        // A new key object is built for each check and disposed afterwards; a malformed PEM throws
        // instead of returning false.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        // The fixed-field format must match Sign; a DER-encoded signature would not be accepted.
        return ecdsa.VerifyData(Message(fileName, version, sha256Hex.ToLowerInvariant(), sizeBytes), signature,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
