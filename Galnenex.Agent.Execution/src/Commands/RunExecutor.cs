using System.ComponentModel;
using System.Diagnostics;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

// `run Program` — starts PROGRAM, detached by default (SetOutput gets the process id), or with WaitForExit:yes waits for
// it and gets the exit code. TIMEOUT is in SECONDS (default 60): when it is over the command fails (a capturing run
// kills the process first). CaptureOutput:yes implies WaitForExit and captures both streams — stdout is Output (trailing
// white space trimmed), the error stream is only written to the log when the exit code is not 0
public sealed class RunExecutor : ICommandExecutor
{
  #region ICommandExecutor implementation

  public string CommandType => "run";

  public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
  {
    const int defaultTimeout = 60;

    bool capture = command.Bool(context, "captureoutput");
    // Capturing needs the process to finish so the streams can be read to the end, so it always
    // implies waiting.
    bool wait    = command.Bool(context, "waitforexit") || capture;

    ProcessStartInfo info = new(command.Text(context, "program"))
    {
      Arguments = command.Param("arguments") is null ? string.Empty : command.Text(context, "arguments"),
      UseShellExecute = !capture,
      RedirectStandardOutput = capture,
      RedirectStandardError = capture,
      CreateNoWindow = capture
    };

    if (command.Param("workingdir") is not null)
    {
      info.WorkingDirectory = Path.GetFullPath(command.Text(context, "workingdir"));

      if (!Directory.Exists(info.WorkingDirectory)) throw new DslRuntimeException($"Working directory not found: {info.WorkingDirectory}");
    }

    Process? process;

    try
    {
      // Process.Start can return null, for example when the shell hands the file to an already
      // running process; the output is then null.
      process = Process.Start(info);
    }
    catch (Win32Exception error)
    {
      throw new DslRuntimeException($"Could not start '{info.FileName}': {error.Message}");
    }

    using (process)
    {
      if (!wait || process is null)
      {
        // A detached run returns right away; disposing the Process object here does not stop the
        // program.
        Web.SetOutput(command, context, process is null ? null : (decimal) process.Id, false);

        return;
      }

      // Both streams are read while waiting, since a child that fills an unread pipe would block
      // and never exit.
      Task<string> stdout = capture ? process.StandardOutput.ReadToEndAsync(cancellationToken) : Task.FromResult(string.Empty);
      Task<string> stderr = capture ? process.StandardError.ReadToEndAsync(cancellationToken) : Task.FromResult(string.Empty);

      TimeSpan timeout = TimeSpan.FromSeconds((double) command.Number(context, "timeout", defaultTimeout)!);

      using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

      timer.CancelAfter(timeout);

      try
      {
        await process.WaitForExitAsync(timer.Token);
      }
      catch (OperationCanceledException)
      {
        // A cancellation from the task is passed on as it is, after a capturing run's process tree
        // is stopped; only the timer's own expiry is turned into a timeout error.
        if (capture && cancellationToken.IsCancellationRequested) process.Kill(true);
        cancellationToken.ThrowIfCancellationRequested();

        // A capturing run stops the process; any other run leaves it running
        if (capture)
        {
          // Kill(true) stops the whole process tree so no child is left holding the redirected
          // pipes open.
          process.Kill(true);

          throw new DslRuntimeException($"'{info.FileName}' did not exit within {timeout.TotalSeconds:0.##}s and was stopped");
        }

        throw new DslRuntimeException($"'{info.FileName}' did not exit within {timeout.TotalSeconds:0.##}s (it is still running)");
      }

      // Only trailing white space is removed from stdout, so leading indentation is kept.
      string output = (await stdout).TrimEnd();
      string error = (await stderr).Trim();

      if (process.ExitCode is not 0) context.Log(ExecutionLogLevel.Warning, $"'{info.FileName}' exited with code {process.ExitCode}{(error.Length > 0 ? ": " + error : string.Empty)}");

      // A capturing run returns its text even when the exit code is not 0; that case only logs a
      // warning.
      Web.SetOutput(command, context, capture ? output : (decimal) process.ExitCode, false);
    }
  }

  #endregion
}
