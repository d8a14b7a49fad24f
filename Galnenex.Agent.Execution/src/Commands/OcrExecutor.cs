using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

// `ocr languages|read|readlines|find` — reads text with the OCR engine of the agent. `read`/`readlines`/`find` read the
// whole screen, one window or a screen area; `file` reads an image file instead.
//
// An agent without an OCR engine does not support the command; an engine that cannot read the image (invalid operation,
// invalid argument, missing file) becomes the task's error (DslRuntimeException)
public sealed class OcrExecutor : ICommandExecutor
{
  #region Fields

  private readonly IDesktopAutomationFactory? factory;
  private readonly IOcrEngine? ocr;

  #endregion

  #region Constructors

  public OcrExecutor(IDesktopAutomationFactory? factory, IOcrEngine? ocr)
  {
    this.factory = factory;
    this.ocr = ocr;
  }

  #endregion

  #region ICommandExecutor implementation

  public string CommandType => "ocr";

  public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
  {
    // Without an OCR engine every action fails here, including `languages`, so the check comes
    // before the action is read.
    IOcrEngine ocr = this.ocr ?? throw new CommandNotSupportedException("OCR is not available on this agent");
    string action  = command.Required("action").ToLowerInvariant();

    if (action is "languages")
    {
      Web.SetOutput(command, context, ocr.Languages.Select(language => (object?) language).ToList(), true);

      return;
    }

    // A language given as blank or only white space is passed as null, the same as leaving
    // --language out, so the engine picks its default.
    string? language = command.Param("language") is null ? null : command.Text(context, "language").Trim();

    (OcrReading reading, (int X, int Y) origin) = await ReadAsync(command, context, ocr, string.IsNullOrEmpty(language) ? null : language, cancellationToken);

    switch (action)
    {
      case "read":
        Web.SetOutput(command, context, reading.Text, true);

        break;

      case "readlines":
        Web.SetOutput(command, context, reading.Lines.Select(line => (object?) LineRecord(line, origin)).ToList(), true);

        break;

      case "find":
        string wanted = command.Text(context, "text").Trim();

        // An empty --text would be contained in every line and so match the first one, which is
        // why it is rejected rather than searched for.
        if (wanted.Length is 0) throw new DslRuntimeException("--text is empty: nothing to look for");

        // Only the first matching line is returned, in the order the engine lists them; the match
        // is a case-insensitive substring, so "ok" also finds "Book".
        OcrLine? found = reading.Lines.FirstOrDefault(line => line.Text.Contains(wanted, StringComparison.OrdinalIgnoreCase));

        // A miss still yields a record with every key present but null, so a task can test Found
        // without a missing-key error.
        Dictionary<string, object?> record = found is null ? LineRecord(null, origin) : LineRecord(found, origin);
        record["Found"] = found is not null;

        if (found is null) context.Log(ExecutionLogLevel.Info, $"'{wanted}' was not found among {reading.Lines.Count} lines of text");

        Web.SetOutput(command, context, record, true);

        break;

      default:
        throw new DslRuntimeException($"Unknown ocr action '{command.Param("action")}'");
    }
  }

  #endregion

  #region Methods

  // The image to read: an image file, the whole display, a window, or a screen area (the coordinates of a reading are
  // moved by the top-left of the screen area, through the origin it carries)
  private async Task<(OcrReading Reading, (int X, int Y) Origin)> ReadAsync(CommandNode command, TaskExecutionContext context, IOcrEngine engine, string? language, CancellationToken cancellationToken)
  {
    try
    {
      if (command.Param("file") is not null)
      {
        // An image file has no screen position, so its origin is (0, 0) and the line coordinates
        // stay in image pixels.
        return (await engine.ReadFileAsync(FileSystem.FullPath(command, context, "file"), language, cancellationToken), (0, 0));
      }

      WindowQuery?   window  = command.Param("window") is null ? null : DesktopParams.Window(command, context);
      ScreenArea?    area    = DesktopParams.Area(command, context);

      // The capture waits up to 10 seconds by default; the area is taken even when a window is
      // given.
      ScreenSnapshot snapshot = await DesktopParams.Session(context, this.factory).CaptureScreenAsync(window, area, DesktopParams.Timeout(command, context, 10), cancellationToken);

      // The reading is relative to the captured image; the area's top-left is kept so LineRecord
      // can turn it into screen coordinates.
      return (await engine.ReadAsync(snapshot, language, cancellationToken), (area?.X ?? 0, area?.Y ?? 0));
    }
    catch (Exception error) when (error is InvalidOperationException or ArgumentException or FileNotFoundException)
    {
      // Only these three exception types become task errors; cancellation and other failures pass
      // through unchanged.
      throw new DslRuntimeException(error.Message);
    }
  }

  private static Dictionary<string, object?> LineRecord(OcrLine? line, (int X, int Y) origin)
  {
    Dictionary<string, object?> record = ValueConverter.NewRecord();

    record["Text"] = line?.Text;
    // Coordinates are screen-based: an area at (100, 200) with a line at (5, 10) gives X 105, Y
    // 210.
    record["X"] = line is null ? null : (decimal?) (origin.X + line.X);
    record["Y"] = line is null ? null : (decimal?) (origin.Y + line.Y);
    record["Width"] = line is null ? null : (decimal?) line.Width;
    record["Height"] = line is null ? null : (decimal?) line.Height;
    // The centre uses integer division, so a line 7 wide at X 0 centres on 3, not 3.5.
    record["CenterX"] = line is null ? null : (decimal?) (origin.X + line.X + line.Width / 2);
    record["CenterY"] = line is null ? null : (decimal?) (origin.Y + line.Y + line.Height / 2);

    return record;
  }

  #endregion
}
