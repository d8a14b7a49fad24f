using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Galnenex.Agent.Hosting;
using Galnenex.Agent.Sessions;

namespace Galnenex.Agent.CommandLine;

/// <summary>
/// The verbs an administrator, a script or the installer runs against the agent: automatic
/// sign-in for an unattended robot, and changes to the saved settings: the tray picks up the
/// machine's by itself (SettingsFileWatcher, AgentConnection.ReloadSettingsAsync), while an agent
/// started with --settings FILE reads its file once, when it starts. Everything else is for the host.
/// </summary>
public static class AgentCommandLine
{
    /// <summary>Exit code: the verb did what it was asked.</summary>
    public const int Done = 0;

    /// <summary>Exit code: Windows or the settings file refused; the reason is on standard error.</summary>
    public const int Failed = 1;

    /// <summary>Exit code: the arguments were wrong; the usage text is on standard error.</summary>
    public const int Usage = 2;

    /// <summary>
    /// Only these verbs are handled here. Every other first argument goes to the host.
    /// </summary>
    private static readonly string[] Verbs = ["autologon", "configure"];

    private static readonly string[] ConfigureOptions =
        ["--server-url", "--name", "--token", "--unattended", "--allow-http-updates", "--settings"];

    private static string ProgramName => Path.GetFileName(Environment.ProcessPath) ?? "Galnenex.Agent";

    private static string UsageText =>
        $"""
        Usage:
          {ProgramName} autologon enable ACCOUNT
              Windows signs in as ACCOUNT (DOMAIN\user, .\user or user@domain) after every start.
              The password is read from standard input and kept as an LSA secret.
          {ProgramName} autologon disable
              Turns automatic sign-in off and deletes the stored password.
          {ProgramName} autologon status
              Shows whether Windows signs in automatically, as whom, and whether a password is stored.
          {ProgramName} configure [--server-url URL] [--name NAME] [--token TOKEN]
                  [--unattended true|false] [--allow-http-updates true|false] [--settings FILE]
              Changes the machine's agent settings (elevated), which the running tray picks up,
              or those in FILE, which an agent reads when it starts.
          {ProgramName} [--settings FILE]
              Runs the agent: in the console, or as the Windows service when Windows starts it.
        Exit codes: {Done} done, {Failed} failed, {Usage} wrong arguments.
        """;

    /// <summary>
    /// Only a known verb in the first place: host switches (--settings, --tray, --environment) and
    /// anything else go on to the host.
    /// </summary>
    public static bool Handles(string[] args) =>
        args.Length > 0 && Verbs.Contains(args[0], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This assumes Handles returned true, so args[0] exists.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            return args[0].ToLowerInvariant() switch
            {
                "autologon" => AutoLogonVerb(args[1..]),
                "configure" => Configure(args[1..]),
                _ => ShowUsage(null),
            };
        }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or IOException
            or SecurityException or PlatformNotSupportedException or JsonException or CryptographicException)
        {
            Console.Error.WriteLine(ex.Message);
            if (ex is UnauthorizedAccessException or SecurityException)
            {
                Console.Error.WriteLine("Run it again from an elevated prompt (Run as administrator).");
            }
            return Failed;
        }
    }

    private static int AutoLogonVerb(string[] args)
    {
        var action = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
        // && binds tighter than ||. enable takes exactly one account, and disable and status take
        // nothing more.
        if (!(action == "enable" && args.Length == 2 || action is "disable" or "status" && args.Length == 1))
        {
            return ShowUsage("autologon needs enable ACCOUNT, disable or status.");
        }
        // Arguments are checked before the platform, so wrong arguments give the usage text on any
        // OS.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Automatic sign-in is a Windows setting.");
            return Failed;
        }

        switch (action)
        {
            case "enable":
                var (name, domain) = AutoLogon.ParseAccount(args[1]);
                AutoLogon.Enable(name, domain, ReadPassword());
                Console.WriteLine(domain.Length == 0
                    ? $"Windows now signs in as {name} after every start."
                    : $@"Windows now signs in as {domain}\{name} after every start.");
                return Done;
            case "disable":
                AutoLogon.Disable();
                Console.WriteLine("Automatic sign-in is off and its password deleted.");
                return Done;
            default:
                var status = AutoLogon.Status();
                Console.WriteLine($"Automatic sign-in: {(status.Enabled ? "on" : "off")}");
                Console.WriteLine($"Account: {status.User ?? "(none)"}");
                Console.WriteLine($"Password stored: {(status.PasswordStored ? "yes" : "no")}");
                return Done;
        }
    }

    private static int Configure(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Options come in pairs. With an odd count the last option has no value and gives the
        // usage text. A repeated option keeps its last value.
        for (var index = 0; index < args.Length; index += 2)
        {
            if (!ConfigureOptions.Contains(args[index], StringComparer.OrdinalIgnoreCase) || index + 1 >= args.Length)
            {
                return ShowUsage($"configure does not take {args[index]} like that.");
            }
            options[args[index]] = args[index + 1];
        }

        // This is also true when there are no options at all, because All is true on an empty set.
        if (options.Keys.All(option => option.Equals("--settings", StringComparison.OrdinalIgnoreCase)))
        {
            return ShowUsage("configure needs at least one setting to change.");
        }

        bool? unattended = null;
        bool? allowHttpUpdates = null;
        // bool.TryParse accepts true and false in any case. Anything else leaves the switch null
        // and gives the usage text.
        if (options.TryGetValue("--unattended", out var text) && !TryParseSwitch(text, out unattended)
            || options.TryGetValue("--allow-http-updates", out text) && !TryParseSwitch(text, out allowHttpUpdates))
        {
            return ShowUsage("--unattended and --allow-http-updates take true or false.");
        }

        // The same rule as the settings window: an absolute http or https address.
        if (options.TryGetValue("--server-url", out var url)
            && (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            // Checking the trimmed text matches what is saved below.
            return ShowUsage($"--server-url needs an http or https address, e.g. http://rpa-server:3000 (not {url}).");
        }

        AgentSettingsStore store;
        if (options.TryGetValue("--settings", out var file))
        {
            // A relative FILE is resolved against the current folder.
            store = new AgentSettingsStore(Path.GetFullPath(file));
        }
        else if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("The machine settings exist on Windows only: name the settings file with --settings FILE.");
            return Failed;
        }
        else
        {
            store = AgentSettingsStore.ForMachine();
        }
        var settings = store.Load();
        if (url is not null)
        {
            settings.ServerUrl = url.Trim().TrimEnd('/');
        }
        if (options.TryGetValue("--name", out var name))
        {
            settings.AgentName = name.Trim();
        }
        if (options.TryGetValue("--token", out var token))
        {
            settings.RegistrationToken = token.Trim();
        }
        // A switch that was not given keeps its stored value.
        settings.Unattended = unattended ?? settings.Unattended;
        settings.AllowHttpUpdates = allowHttpUpdates ?? settings.AllowHttpUpdates;
        // The settings were loaded first, so the settings not named here are saved unchanged.
        store.Save(settings);
        Console.WriteLine($"Saved {store.FilePath}");
        return Done;
    }

    private static bool TryParseSwitch(string text, out bool? value)
    {
        value = bool.TryParse(text, out var parsed) ? parsed : null;
        return value is not null;
    }

    /// <summary>
    /// Read from standard input rather than taken as an argument, where every user of the machine
    /// could read it from the process list; not echoed when typed.
    /// </summary>
    private static string ReadPassword()
    {
        // The prompt goes to standard error, so standard output holds only the result.
        Console.Error.Write("Password: ");
        if (Console.IsInputRedirected)
        {
            // Piped input supplies one line, and the end of input gives an empty password.
            return Console.ReadLine() ?? string.Empty;
        }

        var password = new StringBuilder();
        for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
        {
            if (key.Key == ConsoleKey.Backspace)
            {
                // Math.Max keeps a backspace on an empty entry from going below zero.
                password.Length = Math.Max(0, password.Length - 1);
            }
            else if (!char.IsControl(key.KeyChar))
            {
                // Control characters such as Tab and Escape are ignored. Enter ends the loop.
                password.Append(key.KeyChar);
            }
        }
        // Enter was intercepted and not echoed, so the line is ended here.
        Console.Error.WriteLine();
        return password.ToString();
    }

    private static int ShowUsage(string? problem)
    {
        if (problem is not null)
        {
            Console.Error.WriteLine(problem);
        }
        Console.Error.WriteLine(UsageText);
        return Usage;
    }
}
