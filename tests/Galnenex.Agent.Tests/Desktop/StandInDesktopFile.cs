using FlaUI.Core.StandIn;

namespace Galnenex.Agent.Tests.Desktop;

/// <summary>The tests that point the FlaUI stand-in at a desktop file run one after another.</summary>
[CollectionDefinition(Name)]
public sealed class StandInDesktopCollection
{
    public const string Name = "FlaUI stand-in desktop";
}

/// <summary>A desktop described in JSON (stubs/FlaUI/README.md), written to a temp file the stand-in reads.</summary>
internal sealed class StandInDesktopFile : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"standin-desktop-{Guid.NewGuid():N}.json");

    public StandInDesktopFile(string windowsJson)
    {
        File.WriteAllText(_path, $$"""{ "windows": {{windowsJson}} }""");
        Environment.SetEnvironmentVariable(StandInDesktop.Variable, _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StandInDesktop.Variable, null);
        File.Delete(_path);
    }
}
