using Galnenex.Agent.CommandLine;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Tests.Agent;

public sealed class AgentCommandLineTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("agent-cli").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Verbs match without regard to case ("AutoLogon"). Host switches such as --settings, --tray
    /// and --environment are left to the host, as are a bare "status" and an empty argument list.
    /// </summary>
    [Theory]
    [InlineData(true, "autologon", "status")]
    [InlineData(true, "AutoLogon", "enable", @".\robot")]
    [InlineData(true, "configure", "--settings", "agent.json", "--name", "robot")]
    [InlineData(false, "--settings", "agent.json")]
    [InlineData(false, "--tray", @"C:\Melvedex\Melvedex.Agent.UI.exe")]
    [InlineData(false, "--environment", "Development")]
    [InlineData(false, "status")]
    [InlineData(false)]
    public void Handles_only_its_verbs_and_leaves_host_switches_to_the_host(bool handled, params string[] args) =>
        Assert.Equal(handled, AgentCommandLine.Handles(args));

    [Fact]
    public void Configure_changes_the_named_settings_file_and_refuses_wrong_arguments()
    {
        var file = Path.Combine(_root, "agent.json");

        Assert.Equal(AgentCommandLine.Done, AgentCommandLine.Run(
            ["configure", "--settings", file, "--server-url", "http://127.0.0.1:5055/", "--name", " robot-1 ", "--unattended", "true"]));
        Assert.Equal(AgentCommandLine.Done, AgentCommandLine.Run(["configure", "--settings", file, "--allow-http-updates", "false"]));

        // Stored values are normalized: the URL loses its trailing slash and the name loses its
        // surrounding spaces.
        var settings = new AgentSettingsStore(file).Load();
        Assert.Equal("http://127.0.0.1:5055", settings.ServerUrl);
        Assert.Equal("robot-1", settings.AgentName);
        Assert.True(settings.Unattended);
        Assert.False(settings.AllowHttpUpdates);

        // Every refused call returns Usage and leaves the file exactly as it was: nothing to
        // change, a boolean other than true/false, a URL without a scheme, a switch without a
        // value, and enable without an account.
        var before = File.ReadAllText(file);
        Assert.Equal(AgentCommandLine.Usage, AgentCommandLine.Run(["configure", "--settings", file]));
        Assert.Equal(AgentCommandLine.Usage, AgentCommandLine.Run(["configure", "--settings", file, "--unattended", "yes"]));
        Assert.Equal(AgentCommandLine.Usage, AgentCommandLine.Run(["configure", "--settings", file, "--server-url", "rpa-server:3000"]));
        Assert.Equal(AgentCommandLine.Usage, AgentCommandLine.Run(["configure", "--settings", file, "--name"]));
        Assert.Equal(AgentCommandLine.Usage, AgentCommandLine.Run(["autologon", "enable"]));
        Assert.Equal(before, File.ReadAllText(file));
    }
}
