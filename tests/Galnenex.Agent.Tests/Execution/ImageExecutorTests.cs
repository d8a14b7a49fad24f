/*
 * Tests the image commands and conditions against a fake desktop built with DispatchProxy. The
 * fake serves a fixed 160×120 screenshot and reports it as placed at 1000,500. The needle PNG is
 * cut from that screenshot, so its expected position is known exactly. The absent PNG is a black
 * and white checkerboard. Mouse requests are kept, so the click position can be checked. The
 * second test only needs a file that no codec reads.
 */
using System.Reflection;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace Galnenex.Agent.Tests.Execution;

public sealed class ImageExecutorTests
{
    [Fact]
    public async Task Find_click_wait_and_the_condition_locate_a_picture_file_on_the_screen()
    {
        // The screen: grey blocks in a fixed random order, at 1000,500 on the desktop; the needle is a piece of it.
        var random = new Random(7);
        // A fixed seed gives the same 40×30 grid of grey levels on each run.
        var blocks = Enumerable.Range(0, 40 * 30).Select(_ => random.Next(256)).ToArray();
        // Each block covers 4×4 pixels. Pixel i sits at row i / 160 and column i % 160, which
        // selects block (row / 4) * 40 + column / 4.
        var screen = Enumerable.Range(0, 160 * 120).Select(i => Gray(blocks[(i / 160 / 4) * 40 + i % 160 / 4])).ToArray();
        var d = TaskRun.Folder();
        // The needle is the 36×28 patch at screen x 100, y 52. Found on a screen placed at
        // 1000,500, that gives 1100,552, and its centre 1100 + 18, 552 + 14 = 1118,566 is where
        // the click lands.
        File.WriteAllBytes($"{d}/needle.png", Png(36, 28, (x, y) => screen[(52 + y) * 160 + 100 + x]));
        // Cells 6 wide and 7 high alternate between 0 and 255.
        File.WriteAllBytes($"{d}/absent.png", Png(36, 28, (x, y) => Gray((x / 6 + y / 7) % 2 * 255)));
        // DispatchProxy.Create builds an IDesktopAutomation whose every call goes to
        // ScreenStandIn.Invoke.
        var desktop = DispatchProxy.Create<IDesktopAutomation, ScreenStandIn>();
        ((ScreenStandIn)(object)desktop).Screen = new ScreenSnapshot(160, 120, screen);
        var services = TaskRun.Services(more => more.AddSingleton<IDesktopAutomationFactory>(new Factory(desktop)));

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'image','params':{'action':'find','file':'{{{d}}}/needle.png','output':'found'}},
             {'type':'image','params':{'action':'find','file':'{{{d}}}/absent.png','output':'missing'}},
             {'type':'image','params':{'action':'click','picture':'needle','minscore':'0.95'}},
             {'type':'wait','params':{'type':'image','file':'{{{d}}}/needle.png','timeout':'0','output':'seen'}},
             {'type':'if','params':{'type':'imagenotexists','file':'{{{d}}}/absent.png'},'body':[
               {'type':'set','params':{'name':'absent','value':'yes'}}]},
             {'type':'image','params':{'action':'wait','file':'{{{d}}}/absent.png','timeout':'0'}}]
            """, services: services,
            context: run => new TaskExecutionContext(run) { Pictures = new Dictionary<string, byte[]> { ["needle"] = File.ReadAllBytes($"{d}/needle.png") } });

        var found = (IDictionary<string, object?>)run["found"]!;
        Assert.Equal((true, 1100m, 552m, 36m, 28m), (found["Found"], found["X"], found["Y"], found["Width"], found["Height"]));
        Assert.Equal(false, ((IDictionary<string, object?>)run["missing"]!)["Found"]);
        Assert.Equal(new MouseRequest(MouseAction.Click, 1118, 566), Assert.Single(((ScreenStandIn)(object)desktop).Mouse));
        Assert.Equal((true, "yes"), (run["seen"], run["absent"]));
        // Waiting for a picture that never shows fails the command.
        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains("The picture was not found on the screen within 0s", run.Result.Error!.Message);
    }

    [Fact]
    public async Task A_file_that_is_not_a_picture_fails_with_its_own_message()
    {
        var d = TaskRun.Folder();
        File.WriteAllText($"{d}/notes.png", "not a picture");

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'image','params':{'action':'find','file':'{{{d}}}/notes.png','output':'found'}}]
            """);

        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains("notes.png is not a picture that can be read", run.Result.Error!.Message);
    }

    /// <summary>
    /// Builds opaque ARGB with equal red, green and blue. unchecked is needed because 0xFF000000 is
    /// larger than int.MaxValue.
    /// </summary>
    private static int Gray(int level) => unchecked((int)0xFF000000) | level << 16 | level << 8 | level;

    private static byte[] Png(int width, int height, Func<int, int, int> pixel)
    {
        using var bitmap = new SKBitmap(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                bitmap.SetPixel(x, y, (SKColor)(uint)pixel(x, y));
        // PNG is lossless, so the needle's pixels match the screen's exactly.
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private sealed class Factory(IDesktopAutomation desktop) : IDesktopAutomationFactory
    {
        public IDesktopAutomation Create() => desktop;
    }

    /// <summary>A stand-in desktop for these tests: its screen is a picture at 1000,500, and mouse requests are kept.</summary>
    public class ScreenStandIn : DispatchProxy
    {
        /// <summary>
        /// Must be set before a run, since screen captures and the screen area read it.
        /// </summary>
        public ScreenSnapshot Screen { get; set; } = null!;

        public List<MouseRequest> Mouse { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only the members the image commands call are answered. Any other call throws, so
            // unexpected use shows up as a failure.
            switch (method!.Name)
            {
                case nameof(IDesktopAutomation.CaptureScreenAsync):
                    return Task.FromResult(Screen);
                case nameof(IDesktopAutomation.ResolveScreenAreaAsync):
                    // The screen area sits at desktop offset 1000,500 and has the snapshot's size,
                    // which is how found positions get their offset.
                    return Task.FromResult(new ScreenArea(1000, 500, Screen.Width, Screen.Height));
                case nameof(IDesktopAutomation.MouseAsync):
                    // The MouseRequest is the second argument of MouseAsync.
                    Mouse.Add((MouseRequest)args![1]!);
                    return Task.CompletedTask;
                case nameof(IDisposable.Dispose):
                    // Dispose returns nothing, so null stands for its void result.
                    return null;
                default:
                    throw new NotSupportedException(method.Name);
            }
        }
    }
}
