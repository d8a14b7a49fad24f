/*
 * Tests the "document" command by writing a two-page A4 PDF with PdfPig and running short task
 * scripts through TaskRun. The tests then check the page count, the pixels of a rendered PNG, the
 * pictures handed to a recording AI client and the failure messages. WritePdf builds the fixture
 * that both tests read. RecordingAi replaces the registered IAiClient, keeps the last request and
 * answers with a fixed field dictionary, so the extracted record can be compared exactly.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Variables;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Galnenex.Agent.Tests.Execution;

public sealed class DocumentExecutorTests
{
    [Fact]
    public async Task Pagecount_and_render_draw_the_pages_of_a_pdf_through_pdfium()
    {
        var d = TaskRun.Folder();
        WritePdf($"{d}/scan.pdf");
        // A text file with a .pdf name makes the third step of the script fail after the first two
        // have already set their outputs.
        File.WriteAllText($"{d}/fake.pdf", "not a pdf");

        // The $$$ raw string needs three braces to splice in the folder, because the script itself
        // uses single braces. The steps run in order, so "pages" and "files" are set before the
        // bad PDF ends the run.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'document','params':{'action':'pagecount','file':'{{{d}}}/scan.pdf','output':'pages'}},
             {'type':'document','params':{'action':'render','file':'{{{d}}}/scan.pdf','pages':'2','dpi':'72','folder':'{{{d}}}/png','output':'files'}},
             {'type':'document','params':{'action':'pagecount','file':'{{{d}}}/fake.pdf','output':'x'}}]
            """);

        // Numbers land in task variables as decimals, hence 2m rather than 2.
        Assert.Equal(2m, run["pages"]);
        // Rendering only page "2" yields a one-item list, and the file name is built from the
        // PDF's name and the page number.
        var file = (string)Assert.Single((List<object?>)run["files"]!)!;
        Assert.Equal("scan_2.png", Path.GetFileName(file));
        using var page = SKBitmap.Decode(file);
        // A4 at 72 dpi, white paper with the dark heading drawn on it.
        Assert.Equal((595, 842), (page.Width, page.Height));
        // Point 300,800 lies in the blank lower part of the page.
        Assert.Equal(SKColors.White, page.GetPixel(300, 800));
        // PDF coordinates count up from the bottom. The heading's baseline at y 700 maps to bitmap
        // row 842 - 700 = 142, so row 127 cuts through the 48-point glyphs 15 points above it. A
        // red value under 100 somewhere in x 40..239 marks dark ink.
        Assert.Contains(Enumerable.Range(40, 200), x => page.GetPixel(x, 842 - 715).Red < 100);
        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains("Could not open the PDF", run.Result.Error!.Message);
    }

    [Fact]
    public async Task Extract_shows_the_pages_to_the_model_as_small_jpeg_pictures_and_refuses_a_file_that_is_not_one()
    {
        var d = TaskRun.Folder();
        WritePdf($"{d}/scan.pdf");
        var ai = new RecordingAi();
        var services = TaskRun.Services(more => more.AddSingleton<IAiClient>(ai));

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'document','params':{'action':'extract','file':'{{{d}}}/scan.pdf','fields':'Number, Total:number','output':'invoice'}}]
            """, services: services);

        Assert.True(run.Result.Status == ExecutionStatus.Completed, run.LogText);
        // The answer only names Number, so the declared Total field comes back as null.
        Assert.Equal("""{"Number":"2","Total":null}""", ValueConverter.ToText(run["invoice"]));
        // The request carries one picture per PDF page: the first in Picture and the rest in
        // MorePictures.
        var pictures = new[] { ai.Request!.Picture }.Concat(ai.Request.MorePictures).ToList();
        Assert.Equal(("extract", "scan.pdf", 2), (ai.Request.Action, ai.Request.Source, pictures.Count));
        // 0xFF 0xD8 is the JPEG start-of-image marker, so every page is checked to be a real JPEG.
        Assert.All(pictures, picture => Assert.Equal(("image/jpeg", (byte)0xFF, (byte)0xD8), (picture.ContentType, picture.Data[0], picture.Data[1])));

        // A file named like a picture that no codec reads fails with the imaging's own message.
        File.WriteAllText($"{d}/notes.png", "not a picture");
        var notPicture = await TaskRun.RunAsync($$$"""
            [{'type':'document','params':{'action':'extract','file':'{{{d}}}/notes.png','fields':'Number','output':'x'}}]
            """, services: services);
        Assert.Equal(ExecutionStatus.Failed, notPicture.Result.Status);
        Assert.Contains("The picture is not in a format that can be read", notPicture.Result.Error!.Message);
    }

    private static void WritePdf(string path)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Page one", 12, new PdfPoint(40, 700), font);
        // Page two carries the large "INVOICE 2" heading that the render test probes at row 127.
        builder.AddPage(PageSize.A4).AddText("INVOICE 2", 48, new PdfPoint(40, 700), font);
        File.WriteAllBytes(path, builder.Build());
    }

    private sealed class RecordingAi : IAiClient
    {
        public AiRequest? Request { get; private set; }

        public Task<AiAnswer> AskAsync(AiRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new AiAnswer("stand-in", new Dictionary<string, object?> { ["Number"] = "2" }));
        }
    }
}
