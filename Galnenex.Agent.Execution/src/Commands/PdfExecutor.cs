/*
 * Runs the pdf command by opening the --file document through Open and branching on the
 * lower-cased action. Open turns a missing file, an absent or wrong password, or an unparsable
 * file into a DslRuntimeException. The reading actions set the output straight from the open
 * document. The writing actions copy pages into a PdfDocumentBuilder through AddPages, which
 * checks cancellation before each page. Write, or the Split loop, then turns the builder into
 * bytes on disk. Pages turns --pages into 1-based page numbers, which GetText and ExtractPages use
 * directly.
 */
using System.Globalization;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Writer;

namespace Galnenex.Agent.Execution.Commands;

// `pdf GetText|GetPageCount|GetInfo|Merge|ExtractPages|Split` — PdfPig on the agent's disk
//
// GetText extracts in content order and puts a blank line between pages (each page's text is trimmed);
// Merge and ExtractPages copy the selected pages into a new PDF; Split writes one single-page PDF per page into
// FOLDER, named after the source
public sealed class PdfExecutor : ICommandExecutor
{
  #region ICommandExecutor implementation

  public string CommandType => "pdf";

  /// <summary>
  /// All the work runs synchronously and a completed task is returned, so cancellation is only seen
  /// between pages.
  /// </summary>
  public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
  {
    switch (command.Required("action").ToLowerInvariant())
    {
      case "gettext":
        using (PdfDocument document = Open(command, context))
        {
          // Pages has already checked that each number lies in 1..NumberOfPages, which matches
          // PdfPig's 1-based GetPage.
          List<int>     pages = Pages(command, context, document.NumberOfPages);
          List<string?> parts = new(pages.Count);

          foreach (int page in pages)
          {
            cancellationToken.ThrowIfCancellationRequested();

            parts.Add(ContentOrderTextExtractor.GetText(document.GetPage(page)).Trim());
          }

          // Parts follow the order of --pages, so "3,1" puts page 3's text before page 1's.
          Web.SetOutput(command, context, string.Join(Environment.NewLine + Environment.NewLine, parts), true);
        }

        break;

      case "getpagecount":
        using (PdfDocument document = Open(command, context))
        {
          // The count is cast to decimal, as in the GetInfo record.
          Web.SetOutput(command, context, (decimal) document.NumberOfPages, true);
        }

        break;

      case "getinfo":
        using (PdfDocument document = Open(command, context))
        {
          Web.SetOutput(command, context, Info(document), true);
        }

        break;

      case "merge":
        List<string> files   = Files(command, context);
        // Pages are gathered in the order of --files; each source is opened with no password, so a
        // protected file fails inside Open.
        PdfDocumentBuilder merged = new();

        foreach (string file in files)
        {
          using PdfDocument document = Open(file, null);

          // Every page of the current file, 1 through NumberOfPages, is appended in order.
          AddPages(merged, document, Enumerable.Range(1, document.NumberOfPages), cancellationToken);
        }

        // The merged PDF is written once, after every source file has been read.
        Write(command, context, merged);

        break;

      case "extractpages":
        using (PdfDocument document = Open(command, context))
        {
          PdfDocumentBuilder extracted = new();

          AddPages(extracted, document, Pages(command, context, document.NumberOfPages), cancellationToken);

          Write(command, context, extracted);
        }

        break;

      case "split":
        // The source path is resolved here only to name the output files; Open resolves --file
        // again itself.
        string source = FileSystem.FullPath(command, context, "file");
        string folder = FileSystem.FullPath(command, context, "folder");

        using (PdfDocument document = Open(command, context))
        {
          Directory.CreateDirectory(folder);

          // Page numbers are padded to the width of the page count so the files sort in page
          // order: with 120 pages, page 7 of report.pdf becomes report_007.pdf.
          int digits  = document.NumberOfPages.ToString(CultureInfo.InvariantCulture).Length;
          List<object?> written = new(document.NumberOfPages);

          for (int page = 1; page <= document.NumberOfPages; page++)
          {
            // A new builder for each page gives one single-page PDF per output file.
            PdfDocumentBuilder builder = new();

            AddPages(builder, document, new[] { page }, cancellationToken);

            string destination = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + "_" + page.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0') + ".pdf");

            File.WriteAllBytes(destination, builder.Build());
            written.Add(destination);
          }

          Web.SetOutput(command, context, written, false);
        }

        break;

      default:
        throw new DslRuntimeException($"Unknown pdf action '{command.Param("action")}'");
    }

    return Task.CompletedTask;
  }

  #endregion

  #region Methods

  private static PdfDocument Open(CommandNode command, TaskExecutionContext context)
  {
    // --password is read only when it is given; without it the file is opened with no password.
    return Open(FileSystem.FullPath(command, context, "file"), command.Param("password") is null ? null : command.Text(context, "password"));
  }

  internal static PdfDocument Open(string path, string? password)
  {
    // Checked first so that a missing file gets its own message rather than a parse error.
    if (!File.Exists(path)) throw new DslRuntimeException($"PDF file not found: {path}");

    try
    {
      return password is null ? PdfDocument.Open(path) : PdfDocument.Open(path, new ParsingOptions { Password = password });
    }
    catch (PdfDocumentEncryptedException)
    {
      // The wording depends on whether a password was tried, so the user learns to add one or to
      // correct it.
      throw new DslRuntimeException(password is null ? $"The PDF is password protected; give its password with --password: {path}" : $"The password does not open the PDF: {path}");
    }
    catch (Exception error) when (error is PdfDocumentFormatException or InvalidOperationException or ArgumentException)
    {
      throw new DslRuntimeException($"Not a readable PDF file: {path} ({error.Message})");
    }
  }

  // The page selection of a file with PAGE_COUNT pages: every page when --pages is missing/empty, otherwise page numbers
  // and ranges (1-3,5,7-9) — a range end may be left out (4- stands for the rest of the document). Returned in the order
  // they are given
  internal static List<int> Pages(CommandNode command, TaskExecutionContext context, int pageCount)
  {
    string spec = command.Param("pages") is null ? string.Empty : command.Text(context, "pages").Trim();

    // A missing or blank --pages selects pages 1..pageCount in order.
    if (spec.Length is 0) return Enumerable.Range(1, pageCount).ToList();

    List<int> pages = new();

    // Empty entries are dropped, so "1,,3" and a trailing comma are accepted.
    foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      int dash = part.IndexOf('-');

      int first = Number(dash < 0 ? part : part[..dash], spec);
      // With pageCount 10, "4-" gives first 4 and last 10, "2-5" gives 2..5, and "5" gives 5..5;
      // "1-2-3" fails because "2-3" is not a number.
      int last  = dash < 0 ? first : part[(dash + 1)..].Trim().Length is 0 ? pageCount : Number(part[(dash + 1)..], spec);

      // Rejects page 0 and reversed ranges such as "5-2".
      if (first < 1 || last < first) throw new DslRuntimeException($"Invalid --pages '{spec}': '{part}' is not a page or range");
      if (last > pageCount) throw new DslRuntimeException($"--pages '{spec}' asks for page {last}, but the PDF has {pageCount} page{(pageCount is 1 ? "" : "s")}");

      // Duplicates are kept: "1,1-2" yields 1,1,2, so ExtractPages can copy a page twice.
      pages.AddRange(Enumerable.Range(first, last - first + 1));
    }

    return pages;
  }

  private static int Number(string text, string pages)
  {
    // NumberStyles.None accepts digits only, so "-3" or "+2" is rejected, and an empty start such
    // as "-3" fails here.
    return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int number) ? number : throw new DslRuntimeException($"Invalid --pages '{pages}'. Use page numbers and ranges such as 1-3,5 or 4-");
  }

  // A list value, a list text or a single path
  private static List<string> Files(CommandNode command, TaskExecutionContext context)
  {
    object? raw = command.Value(context, "files");

    // The string test comes first because a string is itself enumerable; items of a list that
    // convert to empty text are dropped.
    IEnumerable<string> items = raw is string text ? Credentials.SplitList(text)
                                : raw is System.Collections.IEnumerable enumerable ? enumerable.Cast<object?>().Select(ValueConverter.ToText).Where(item => item.Length > 0)
                                                                                   : new[] { ValueConverter.ToText(raw) };

    // Relative paths are resolved with Path.GetFullPath against the current directory, not through
    // FileSystem.FullPath as --file is.
    List<string> paths = items.Select(Path.GetFullPath).ToList();

    if (paths.Count <= 0) throw new DslRuntimeException("--files is empty: nothing to merge");

    return paths;
  }

  private static void AddPages(PdfDocumentBuilder builder, PdfDocument document, IEnumerable<int> pages, CancellationToken cancellationToken)
  {
    foreach (int page in pages)
    {
      cancellationToken.ThrowIfCancellationRequested();

      builder.AddPage(document, page);
    }
  }

  private static void Write(CommandNode command, TaskExecutionContext context, PdfDocumentBuilder builder)
  {
    string destination = FileSystem.FullPath(command, context, "destination");

    // The parent folder is handled by EnsureParent before the bytes are written, and
    // File.WriteAllBytes replaces any existing file.
    FileSystem.EnsureParent(destination);

    File.WriteAllBytes(destination, builder.Build());
  }

  private static Dictionary<string, object?> Info(PdfDocument document)
  {
    DocumentInformation info = document.Information;

    Dictionary<string, object?> record = ValueConverter.NewRecord();

    record["PageCount"] = (decimal) document.NumberOfPages;
    // Missing metadata text becomes an empty string, while absent dates stay null; dates that are
    // present are converted to local time.
    record["Title"] = info.Title ?? string.Empty;
    record["Author"] = info.Author ?? string.Empty;
    record["Subject"] = info.Subject ?? string.Empty;
    record["Keywords"] = info.Keywords ?? string.Empty;
    record["Creator"] = info.Creator ?? string.Empty;
    record["Producer"] = info.Producer ?? string.Empty;
    record["CreatedDate"] = info.GetCreatedDateTimeOffset()?.LocalDateTime;
    record["ModifiedDate"] = info.GetModifiedDateTimeOffset()?.LocalDateTime;
    record["IsEncrypted"] = document.IsEncrypted;

    return record;
  }

  #endregion
}
