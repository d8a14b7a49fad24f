using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>document --action:pagecount|render|read|ask|extract|classify</c> — reads real documents, scanned ones too, where
/// <c>pdf</c> and <c>ai --file</c> stop at the text layer: the pages of a PDF are drawn as pictures on the agent.
/// <list type="bullet">
/// <item><c>pagecount</c> — the pages of <c>--file</c>.</item>
/// <item><c>render</c> — the <c>--pages</c> (all by default; <c>1-3,5</c>) as PNG files in <c>--folder</c>, at
/// <c>--dpi</c> (150); the output is the list of files.</item>
/// <item><c>read</c> — the text of a scanned PDF or a picture, read by the OCR on the machine
/// (<c>--language</c>, e.g. en-US).</item>
/// <item><c>ask</c>, <c>extract</c>, <c>classify</c> — as <c>ai</c> does, with the pages shown to the model as
/// pictures (<c>--prompt</c>, <c>--fields</c>, <c>--categories</c>, <c>--instructions</c>).</item>
/// </list>
/// <c>--password</c> opens an encrypted PDF. A picture file (PNG, JPEG, …) counts as a one-page document.
/// </summary>
public sealed class DocumentExecutor(IDocumentImaging? imaging, IAiClient? ai) : ICommandExecutor
{
    /// <summary>Sharp enough for reading on screen and for a model, small enough to send.</summary>
    private const int DefaultDpi = 150;

    /// <summary>OCR reads small print far better at print resolution.</summary>
    private const int OcrDpi = 300;

    /// <summary>The longest side and size of a page as the model gets it.</summary>
    private const int ModelSide = 2000;
    private const int ModelBytes = 1024 * 1024;

    /// <summary>A model reads a few pages well; a long document is sent as its first pages, with a warning.</summary>
    private const int MaxModelPages = 10;

    private static readonly HashSet<string> PictureFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff"
    };

    public string CommandType => "document";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        if (action is not ("pagecount" or "render" or "read" or "ask" or "extract" or "classify"))
        {
            throw new DslRuntimeException($"Unknown document action '{command.Param("action")}'. Use pagecount, render, read, ask, extract or classify");
        }

        if (imaging is null)
        {
            throw new CommandNotSupportedException("The document command needs document imaging, which this agent does not have");
        }

        var file = FileSystem.FullPath(command, context, "file");
        if (!File.Exists(file))
        {
            throw new DslRuntimeException($"File not found: {file}");
        }

        var picture = PictureFiles.Contains(Path.GetExtension(file));
        var password = command.Param("password") is null ? null : command.Text(context, "password");
        if (password is { Length: > 0 })
        {
            context.Secrets.Add(password);
        }

        switch (action)
        {
            case "pagecount":
                Web.SetOutput(command, context, (decimal)(picture ? 1 : await PageCountAsync(file, password, cancellationToken)), required: true);
                break;
            case "render":
                Web.SetOutput(command, context, await RenderAsync(command, context, file, password, cancellationToken));
                break;
            case "read":
                Web.SetOutput(command, context, await ReadAsync(command, context, file, picture, password, cancellationToken), required: true);
                break;
            default:
                await AskAsync(action, command, context, file, picture, password, cancellationToken);
                break;
        }
    }

    private async Task<List<object?>> RenderAsync(CommandNode command, TaskExecutionContext context, string file, string? password, CancellationToken cancellationToken)
    {
        var folder = FileSystem.FullPath(command, context, "folder");
        var dpi = Dpi(command, context);
        var pages = PdfExecutor.Pages(command, context, await PageCountAsync(file, password, cancellationToken));
        var rendered = await RenderPagesAsync(file, password, pages, dpi, cancellationToken);

        Directory.CreateDirectory(folder);
        // Named after the document and padded like pdf split, so the files sort in page order.
        var digits = pages.Max().ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
        var written = new List<object?>(pages.Count);
        for (var index = 0; index < pages.Count; index++)
        {
            var path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(file)}_{pages[index].ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0')}.png");
            await File.WriteAllBytesAsync(path, rendered[index], cancellationToken);
            written.Add(path);
        }

        context.Log(ExecutionLogLevel.Debug, $"{written.Count} page(s) of {Path.GetFileName(file)} drawn at {dpi} dpi");
        return written;
    }

    private async Task<string> ReadAsync(CommandNode command, TaskExecutionContext context, string file, bool picture, string? password, CancellationToken cancellationToken)
    {
        var language = command.Param("language") is null ? string.Empty : command.Text(context, "language").Trim();
        var texts = new List<string>();
        foreach (var page in await PicturesAsync(command, context, file, picture, password, OcrDpi, cancellationToken))
        {
            OcrReading reading;
            try
            {
                reading = await imaging!.ReadPictureAsync(page, language, cancellationToken);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or PlatformNotSupportedException)
            {
                throw new DslRuntimeException("The document could not be read: " + exception.Message, exception) { Retryable = false };
            }

            texts.Add(reading.Text.Trim());
        }

        // Pages apart by a blank line, as pdf gettext has them.
        return string.Join(Environment.NewLine + Environment.NewLine, texts);
    }

    /// <summary>The pages go to the model as pictures: the first as the request's picture, the rest beside it.</summary>
    private async Task AskAsync(string action, CommandNode command, TaskExecutionContext context, string file, bool picture, string? password, CancellationToken cancellationToken)
    {
        if (ai is null)
        {
            throw new CommandNotSupportedException($"document --action:{action} needs a connection to the Melvedex server, which this agent does not have");
        }

        var prompt = action == "ask" ? command.Text(context, "prompt") : null;
        var fields = action == "extract" ? AiExecutor.ParseFields(command.Text(context, "fields")) : [];
        var categories = action == "classify" ? AiExecutor.ParseCategories(command.Text(context, "categories")) : [];
        var instructions = command.Param("instructions") is null ? null : command.Text(context, "instructions");
        var timeout = TimeSpan.FromSeconds((double)command.Number(context, "timeout", 120));

        var pages = await PicturesAsync(command, context, file, picture, password, DefaultDpi, cancellationToken, MaxModelPages);
        var pictures = pages.Select(page => new AiPicture("image/jpeg", imaging!.ToJpeg(page, ModelSide, ModelBytes))).ToList();
        var request = new AiRequest(action, prompt!, instructions!, fields, categories, null!, Path.GetFileName(file), pictures[0])
        {
            MorePictures = pictures.Skip(1).ToList()
        };

        var answer = await AiExecutor.AskAsync(ai, request, timeout, cancellationToken);
        var value = action == "extract" ? AiExecutor.TypedRecord(answer.Value, fields) : answer.Value;
        context.Log(ExecutionLogLevel.Info, $"AI {action} on {pictures.Count} page(s) of {Path.GetFileName(file)} answered by {answer.Model}");
        Web.SetOutput(command, context, value);
    }

    /// <summary>The document as pictures: a picture file as it is, the chosen PDF pages drawn.</summary>
    private async Task<IReadOnlyList<byte[]>> PicturesAsync(CommandNode command, TaskExecutionContext context, string file, bool picture, string? password, int dpi, CancellationToken cancellationToken, int? most = null)
    {
        if (picture)
        {
            return [await File.ReadAllBytesAsync(file, cancellationToken)];
        }

        var pages = PdfExecutor.Pages(command, context, await PageCountAsync(file, password, cancellationToken));
        if (most is { } limit && pages.Count > limit)
        {
            context.Log(ExecutionLogLevel.Warning, $"{Path.GetFileName(file)}: only the first {limit} of {pages.Count} pages are shown to the model (choose them with --pages)");
            pages = pages.Take(limit).ToList();
        }

        return await RenderPagesAsync(file, password, pages, command.Param("dpi") is null ? dpi : Dpi(command, context), cancellationToken);
    }

    private async Task<int> PageCountAsync(string file, string? password, CancellationToken cancellationToken)
    {
        try
        {
            return await imaging!.PageCountAsync(file, password, cancellationToken);
        }
        catch (Exception exception) when (IsUnreadable(exception))
        {
            throw Unreadable(file, password, exception);
        }
    }

    private async Task<IReadOnlyList<byte[]>> RenderPagesAsync(string file, string? password, IReadOnlyList<int> pages, int dpi, CancellationToken cancellationToken)
    {
        try
        {
            return await imaging!.RenderPagesAsync(file, password, pages, dpi, cancellationToken);
        }
        catch (Exception exception) when (IsUnreadable(exception))
        {
            throw Unreadable(file, password, exception);
        }
    }

    /// <summary>PDFium's own failures (not a PDF, wrong password) and a library that cannot load here.</summary>
    private static bool IsUnreadable(Exception exception) =>
        exception is not (OperationCanceledException or DslRuntimeException or IOException or UnauthorizedAccessException);

    private static DslRuntimeException Unreadable(string file, string? password, Exception exception) =>
        new($"Could not open the PDF {file}{(password is null ? " (if it is encrypted, give --password)" : string.Empty)}: {exception.Message}", exception)
        {
            Retryable = false
        };

    private static int Dpi(CommandNode command, TaskExecutionContext context)
    {
        var dpi = command.Number(context, "dpi", DefaultDpi);
        return dpi is >= 36 and <= 600 && dpi == decimal.Truncate(dpi)
            ? (int)dpi
            : throw new DslRuntimeException($"--dpi must be a whole number from 36 to 600, got {dpi}");
    }
}
