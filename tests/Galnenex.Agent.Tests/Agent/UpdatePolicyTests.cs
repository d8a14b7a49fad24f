using System.Security.Cryptography;
using Galnenex.Agent.Updates;

namespace Galnenex.Agent.Tests.Agent;

public sealed class UpdatePolicyTests
{
    /// <summary>
    /// A fixed clock keeps the recent-failure window deterministic.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    static readonly Version Current = new(1, 2, 0);

    /// <summary>
    /// Decide looks only at the auto-update flag and the version here. Size and hash play no part
    /// in it.
    /// </summary>
    static AgentUpdateInfo Offer(string version, bool autoUpdate = true) =>
        new(autoUpdate, new AgentInstaller($"Melvedex-Agent-{version}.msi", version, $"/downloads/Melvedex-Agent-{version}.msi", 1, "00"));

    [Fact]
    public void Decide_installs_a_newer_release_when_idle_waits_while_busy_and_holds_back_a_recent_failure()
    {
        Assert.Equal(UpdateDecision.Install, UpdatePolicy.Decide(Current, Offer("1.2.1"), false, null, Now));
        Assert.Equal(UpdateDecision.WaitUntilIdle, UpdatePolicy.Decide(Current, Offer("1.2.1"), true, null, Now));
        // "1.2" and "1.2.0.0" are the running version: nothing to do.
        Assert.Equal(UpdateDecision.None, UpdatePolicy.Decide(Current, Offer("1.2"), false, null, Now));
        Assert.Equal(UpdateDecision.None, UpdatePolicy.Decide(Current, Offer("1.2.0.0"), false, null, Now));
        Assert.Equal(UpdateDecision.None, UpdatePolicy.Decide(Current, Offer("1.1.9"), false, null, Now));
        Assert.Equal(UpdateDecision.None, UpdatePolicy.Decide(Current, Offer("1.3.0", autoUpdate: false), false, null, Now));
        // A version that does not parse, or no offer at all, yields None rather than an exception.
        Assert.Equal(UpdateDecision.None, UpdatePolicy.Decide(Current, Offer("latest"), false, null, Now));
        Assert.Equal(UpdateDecision.None, UpdatePolicy.Decide(Current, null, false, null, Now));

        var failed = (new Version(1, 2, 1), Now - TimeSpan.FromHours(1));
        Assert.Equal(UpdateDecision.RecentlyFailed, UpdatePolicy.Decide(Current, Offer("1.2.1.0"), false, failed, Now));
        Assert.Equal(UpdateDecision.Install, UpdatePolicy.Decide(Current, Offer("1.2.2"), false, failed, Now));
        Assert.Equal(UpdateDecision.Install, UpdatePolicy.Decide(Current, Offer("1.2.1"), false, failed, Now + UpdatePolicy.RetryFailedAfter));
    }

    [Fact]
    public void Package_check_accepts_only_the_signed_name_version_hash_and_size()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        var sha256 = Convert.ToHexString(SHA256.HashData("package"u8));
        var signature = UpdatePackageSignature.Sign(key, "Melvedex-Agent-1.2.3.msi", "1.2.3", sha256, 4096);
        // The trailing newline shows that whitespace around the stored signature is tolerated.
        var installer = new AgentInstaller("Melvedex-Agent-1.2.3.msi", "1.2.3", "/u", 4096, sha256, signature + "\n");

        Assert.Null(UpdatePackageCheck.Problem(installer, sha256, 4096, publicKey));
        // The hash is compared without regard to case, as the server and the download may spell it differently.
        Assert.Null(UpdatePackageCheck.Problem(installer, sha256.ToLowerInvariant(), 4096, publicKey));
        Assert.Contains("not named for version", UpdatePackageCheck.Problem(installer with { FileName = "setup.msi" }, sha256, 4096, publicKey));
        Assert.Contains("not named for version", UpdatePackageCheck.Problem(installer with { FileName = "Melvedex-Agent-1x2x3.msi" }, sha256, 4096, publicKey));
        Assert.Contains("without its signature", UpdatePackageCheck.Problem(installer with { Signature = " " }, sha256, 4096, publicKey));
        // A size one byte off fails, because the size is part of the signed message.
        Assert.Contains("is not valid", UpdatePackageCheck.Problem(installer, sha256, 4097, publicKey));
        // The same package signed for another version cannot be replayed under this one.
        Assert.Contains("is not valid", UpdatePackageCheck.Problem(
            installer with { FileName = "Melvedex-Agent-1.2.4.msi", Version = "1.2.4" }, sha256, 4096, publicKey));
        // Not signed by the Melvedex build's key, which the agent checks by default.
        Assert.Contains("is not valid", UpdatePackageCheck.Problem(installer, sha256, 4096));

        // The same message signed in DER encoding is refused, as is text that is not base64.
        // Verify returns false rather than throwing.
        var der = Convert.ToBase64String(key.SignData(
            UpdatePackageSignature.Message("Melvedex-Agent-1.2.3.msi", "1.2.3", sha256, 4096),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(UpdatePackageSignature.Verify(der, "Melvedex-Agent-1.2.3.msi", "1.2.3", sha256, 4096, publicKey));
        Assert.False(UpdatePackageSignature.Verify("not base64!", "Melvedex-Agent-1.2.3.msi", "1.2.3", sha256, 4096, publicKey));
    }
}
