using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

// `process list|exists|kill|waitexit` — System.Diagnostics.Process on the agent machine
//
// A process is found by NAME — the file name without its .exe extension, compared case-insensitively — or by id when the
// name is a number. A name may hold * and ?; the name has to match the whole process name, so "chrome" is not
// "chromedriver"
public sealed class ProcessExecutor : ICommandExecutor
{
  #region ICommandExecutor implementation

  public string CommandType => "process";

  public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
  {
    // The waitexit timeout is in seconds.
    int defaultTimeout = 60;

    switch (command.Required("action").ToLowerInvariant())
    {
      case "list":
        List<Process> found = command.Param("name") is null ? Process.GetProcesses().ToList()
                                                             : Find(command.Text(context, "name"));

        // The list is sorted by name case-insensitively; the processes are disposed only after
        // their records are built.
        Web.SetOutput(command, context, found.OrderBy(process => process.ProcessName, StringComparer.OrdinalIgnoreCase).Select(process => (object?) Describe(process)).ToList(), true);

        Release(found);
        break;

      case "exists":
        List<Process> present = Find(command.Text(context, "name"));

        Web.SetOutput(command, context, present.Count > 0, true);

        Release(present);
        break;

      case "kill":
        string name = command.Text(context, "name");
        List<Process> victims = Find(name);
        bool tree = command.Bool(context, "tree");
        int stopped = 0;

        try
        {
          foreach (Process process in victims)
          {
            try
            {
              process.Kill(tree);

              // Each kill waits at most 10 seconds for its process; the first failure ends the
              // loop and leaves the rest running.
              await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);

              // The count is of processes that are gone after the call, whether this kill stopped
              // them or they had already exited.
              stopped++;
            }
            catch (InvalidOperationException)
            {
              // Gone on its own between the search and the kill — nothing is left running to stop
              stopped++;
            }
            catch (Win32Exception error)
            {
              // e.g. another user's process the agent is not allowed to stop
              throw new DslRuntimeException($"Could not stop '{process.ProcessName}' (process {process.Id}): {error.Message}");
            }
            catch (TimeoutException)
            {
              throw new DslRuntimeException($"'{process.ProcessName}' (process {process.Id}) did not stop within 10s");
            }
          }
        }
        finally
        {
          Release(victims);
        }

        // Zero is a warning and not an error, so killing something that is not running does not
        // fail the task.
        if (stopped is 0) context.Log(ExecutionLogLevel.Warning, $"No running process matches '{name}'");

        Web.SetOutput(command, context, (decimal) stopped, false);

        break;

      case "waitexit":
        string waited = command.Text(context, "name");
        TimeSpan timeout = TimeSpan.FromSeconds((double) command.Number(context, "timeout", defaultTimeout)!);
        // The deadline is checked only after a search, so a process that is already gone succeeds
        // even with a timeout of 0.
        DateTime deadline = DateTime.UtcNow + timeout;

        while (true)
        {
          List<Process> remaining = Find(waited);

          // Only the count is needed, so every handle is released before the next poll; the search
          // repeats every 250 ms.
          Release(remaining);

          if (remaining.Count is 0) break;

          if (DateTime.UtcNow >= deadline) throw new DslRuntimeException($"'{waited}' was still running after {timeout.TotalSeconds:0.##}s");

          await Task.Delay(250, cancellationToken);
        }

        break;

      default:
        throw new DslRuntimeException($"Unknown process action '{command.Param("action")}'");
    }
  }

  #endregion

  #region Methods

  // Every running process whose name (or id) matches — the caller releases the processes
  internal static List<Process> Find(string name)
  {
    name = name.Trim();

    if (name.Length is 0) throw new DslRuntimeException("--name is empty");

    // A number is a process id rather than a name: an unknown id just matches nothing
    if (int.TryParse(name, out int id))
    {
      try
      {
        Process process = Process.GetProcessById(id);

        // A process that has exited but still has a handle counts as not running, and its handle
        // is let go.
        if (!process.HasExited) return new List<Process> { process };
        process.Dispose();
        return new List<Process>();
      }
      catch (Exception error) when (error is ArgumentException or InvalidOperationException)
      {
        return new List<Process>();
      }
    }

    // A ".exe" may be left out of the name; the name may be pattern text (* and ?)
    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

    // Only * and ? are wildcards; everything else is escaped, and the anchors make "chrome" match
    // just the whole name "chrome".
    Regex pattern = new("^" + Regex.Escape(name).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    List<Process> processes = new();

    // Every process that is not kept is released on the spot
    foreach (Process process in Process.GetProcesses())
    {
      if (pattern.IsMatch(process.ProcessName)) processes.Add(process);
      else process.Dispose();
    }

    return processes;
  }

  // Disposes every process Find() handed out
  private static void Release(IEnumerable<Process> processes)
  {
    foreach (Process process in processes)
    {
      process.Dispose();
    }
  }

  // One process as a `process list` record — the properties a process can be missing (another user's, a dead one) are null
  private static Dictionary<string, object?> Describe(Process process)
  {
    Dictionary<string, object?> record = ValueConverter.NewRecord();

    record["Name"] = process.ProcessName;
    record["Id"] = (decimal) process.Id;
    record["WindowTitle"] = Property(() => process.MainWindowTitle) ?? string.Empty;
    record["Path"] = Property(() => process.MainModule?.FileName) ?? string.Empty;
    record["StartTime"] = Property(() => (DateTime?) process.StartTime);
    // Dividing by 1024 twice gives MiB, rounded to one decimal: 157286400 bytes is 150.0. An
    // unreadable working set becomes 0.
    record["MemoryMb"] = Math.Round((decimal) Property(() => process.WorkingSet64) / 1024 / 1024, 1);

    return record;
  }

  /// <summary>
  /// This returns the default of T for a property that cannot be read instead of throwing, so one
  /// such process does not fail the whole list.
  /// </summary>
  internal static T? Property<T>(Func<T> read)
  {
    try
    {
      return read();
    }
    catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException)
    {
      return default;
    }
  }

  #endregion
}
