using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;
using Galnenex.Agent.Execution.Vision;
using SkiaSharp;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>image --action:find|wait|click</c> — finds a picture on the screen, or in one window, where nothing else can
/// name the spot: a canvas, a remote desktop, a control without automation. The picture is one the task carries
/// (<c>--picture:<em>name</em></c>, from the task's pictures) or a file (<c>--file</c>); <c>--minscore</c> (0 to 1,
/// default 0.9) is how alike the spot must be.
/// <code>
/// image --action:find   --picture:logo  --output:spot
/// image --action:wait   --file:"C:\robot\ready.png"  --window:$app$  --timeout:20
/// image --action:click  --picture:send  --window:$app$
/// </code>
/// <c>find</c> looks once and gives a record with <c>Found</c>; <c>wait</c> and <c>click</c> look until the picture
/// shows or <c>--timeout</c> passes (5 s by default), then fail. The record holds the match in screen pixels: X, Y,
/// Width, Height, CenterX, CenterY and Score; <c>click</c> clicks its centre.
/// </summary>
public sealed class ImageExecutor(IDesktopAutomationFactory? factory) : ICommandExecutor
{
    /// <summary>Alike enough that a button is found after a repaint, not so loose that its neighbour is taken for it.</summary>
    private const decimal DefaultMinScore = 0.9m;

    public string CommandType => "image";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        if (action is not ("find" or "wait" or "click"))
        {
            throw new DslRuntimeException($"Unknown image action '{command.Param("action")}'. Use find, wait or click");
        }

        var needle = Needle(command, context);
        var minScore = MinScore(command, context);
        var window = command.Param("window") is null ? null : DesktopParams.Window(command, context);
        var desktop = DesktopParams.Session(context, factory);

        if (action == "find")
        {
            var found = await LookAsync(desktop, window, needle, minScore, cancellationToken);
            context.Log(ExecutionLogLevel.Debug, found is null ? "The picture is not on the screen" : $"The picture is at {found.X},{found.Y} (score {found.Score:0.###})");
            Web.SetOutput(command, context, ToRecord(found));
            return;
        }

        var timeout = DesktopParams.Timeout(command, context, 5);
        ImageMatch? match = null;
        if (!await WaitExecutor.PollAsync(async () => (match = await LookAsync(desktop, window, needle, minScore, cancellationToken)) is not null, timeout, cancellationToken))
        {
            throw new DslRuntimeException($"The picture was not found on {(window is null ? "the screen" : $"window {window}")} within {timeout.TotalSeconds:0.##}s (needed score {minScore:0.##})");
        }

        if (action == "click")
        {
            // Mouse positions with a window are counted from its corner, and the window comes to the front first.
            var origin = window is null ? null : await desktop.ResolveScreenAreaAsync(window, null!, TimeSpan.Zero, cancellationToken);
            await desktop.MouseAsync(window!, new MouseRequest(MouseAction.Click,
                match!.CenterX - (origin?.X ?? 0), match.CenterY - (origin?.Y ?? 0)), timeout, cancellationToken);
            context.Log(ExecutionLogLevel.Info, $"Clicked the picture at {match.CenterX},{match.CenterY} (score {match.Score:0.###})");
        }

        Web.SetOutput(command, context, ToRecord(match));
    }

    /// <summary>
    /// The picture to look for: <c>--picture</c> names one of the task's pictures, <c>--file</c> a picture file
    /// (PNG, JPEG, BMP, GIF, WEBP).
    /// </summary>
    public static GrayImage Needle(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("picture") is not null)
        {
            var name = command.Text(context, "picture").Trim();
            return context.Pictures.TryGetValue(name, out var bytes)
                ? Decode(bytes, $"The picture '{name}'")
                : throw new DslRuntimeException($"The task has no picture named '{name}'{(context.Pictures.Count == 0 ? string.Empty : " (it has " + string.Join(", ", context.Pictures.Keys) + ")")}");
        }

        if (command.Param("file") is not null)
        {
            var path = FileSystem.FullPath(command, context, "file");
            return File.Exists(path)
                ? Decode(File.ReadAllBytes(path), path)
                : throw new DslRuntimeException($"Picture file not found: {path}");
        }

        throw new DslRuntimeException("Choose the picture to look for: --picture (one of the task's pictures) or --file");
    }

    /// <summary><c>--minscore</c>: how alike the spot must be, from 0 (anything) to 1 (every pixel).</summary>
    public static double MinScore(CommandNode command, TaskExecutionContext context)
    {
        var score = command.Number(context, "minscore", DefaultMinScore);
        return score is > 0m and <= 1m
            ? (double)score
            : throw new DslRuntimeException($"--minscore must be above 0 and at most 1 (e.g. 0.9), got {score}");
    }

    /// <summary>
    /// Looks once: the window, or the whole screen, against the needle. The match is in screen pixels; null when
    /// nothing is alike enough or the window is not open.
    /// </summary>
    public static async Task<ImageMatch?> LookAsync(
        IDesktopAutomation desktop, WindowQuery? window, GrayImage needle, double minScore, CancellationToken cancellationToken)
    {
        // A window that is not open now holds no picture yet, so "imagegone" succeeds when it closes.
        if (window is not null && !await desktop.WaitForWindowStateAsync(window, true, TimeSpan.Zero, cancellationToken))
        {
            return null;
        }

        // A null area is the whole window, or the whole screen without one; the interface is declared without
        // nullable annotations.
        var bounds = await desktop.ResolveScreenAreaAsync(window!, null!, TimeSpan.Zero, cancellationToken);
        var screen = await desktop.CaptureScreenAsync(window!, null!, TimeSpan.Zero, cancellationToken);
        if (screen.Width <= 0 || screen.Height <= 0)
        {
            return null;
        }

        // The snapshot is ARGB ints, which is blue in the low byte as FromBgra reads it.
        var found = ImageMatcher.FindBest(GrayImage.FromBgra(screen.Width, screen.Height, screen.Pixels), needle, minScore);
        return found is null ? null : found with { X = bounds.X + found.X, Y = bounds.Y + found.Y };
    }

    /// <summary>A picture file's bytes as brightness values.</summary>
    private static GrayImage Decode(byte[] bytes, string what)
    {
        // SKBitmap.Decode(byte[]) throws when no codec reads the bytes; SKCodec.Create answers null.
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        using var decoded = (codec is null ? null : SKBitmap.Decode(codec))
            ?? throw new DslRuntimeException($"{what} is not a picture that can be read (PNG, JPEG, BMP, GIF, WEBP)");
        using var bgra = decoded.ColorType == SKColorType.Bgra8888 ? null : decoded.Copy(SKColorType.Bgra8888);
        var source = bgra ?? decoded;
        var pixels = new int[source.Width * source.Height];
        // Bgra8888 in memory is blue, green, red, alpha: read as a little-endian int it is what FromBgra expects.
        // Row by row, because a row may be padded past its pixels.
        for (var row = 0; row < source.Height; row++)
        {
            System.Runtime.InteropServices.Marshal.Copy(source.GetPixels() + row * source.RowBytes, pixels, row * source.Width, source.Width);
        }

        return GrayImage.FromBgra(source.Width, source.Height, pixels);
    }

    private static Dictionary<string, object?> ToRecord(ImageMatch? match)
    {
        var record = ValueConverter.NewRecord();
        record["Found"] = match is not null;
        if (match is not null)
        {
            record["X"] = (decimal)match.X;
            record["Y"] = (decimal)match.Y;
            record["Width"] = (decimal)match.Width;
            record["Height"] = (decimal)match.Height;
            record["CenterX"] = (decimal)match.CenterX;
            record["CenterY"] = (decimal)match.CenterY;
            record["Score"] = Math.Round((decimal)match.Score, 4);
        }

        return record;
    }
}
