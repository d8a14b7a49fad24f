using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Exceptions;
using FlaUI.UIA3;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Views;
using Microsoft.Extensions.Logging;
using static Galnenex.Agent.UI.Services.NativeHooks;
using Drawing = System.Drawing;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// One desktop recording. Clicks and keys pass through to the programs as always; low-level hooks
/// only note them, and a work thread reads the element under each click, the text typed into a
/// field and the keys pressed, while a bar shows the count and a Stop button and an overlay frames
/// the element under the pointer. Programs that <c>skipProcess</c> names (the browsers, which the
/// extension records) and the editor's own window are left out.
/// </summary>
public sealed class DesktopRecordingSession : IDesktopRecording
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmQuit = 0x0012;
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;

    /// <summary>The pointer must rest this long before the element under it is framed.</summary>
    private static readonly TimeSpan Rest = TimeSpan.FromMilliseconds(60);

    /// <summary>Keys typed as part of a field's text; any other key, or one held with Ctrl, Alt or Win, is recorded as a key.</summary>
    private static readonly HashSet<int> Editing = [0x08, 0x20, 0x2E];

    /// <summary>The names of keys recorded as keys, in the key syntax of the sendkeys command.</summary>
    private static readonly Dictionary<int, string> KeyNames = BuildKeyNames();

    private readonly BlockingCollection<Input> _input = new();
    private readonly List<DesktopRecordedStep> _steps = [];
    private readonly TaskCompletionSource _workerDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ManualResetEventSlim _hookReady = new();
    /// <summary>Held in fields so the delegates stay alive while the hooks are installed.</summary>
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private readonly Func<string, bool> _skipProcess;
    private readonly nint _editorWindow;
    private readonly ILogger _logger;
    private Dispatcher? _dispatcher;
    private RecorderBarWindow? _bar;
    private RecorderOverlayWindow? _overlay;
    private Drawing.Rectangle _barBounds;
    private uint _hookThreadId;
    private int _stopped;
    private DesktopRecordedStep[] _result = [];
    /// <summary>The last click recorded, for telling a double click; only the work thread touches it.</summary>
    private Click? _lastClick;

    /// <summary>The field being typed into, read once typing ends; only the work thread touches it.</summary>
    private AutomationElement? _typingInto;

    /// <param name="skipProcess">True for the process names recorded elsewhere (the browsers).</param>
    /// <param name="editorWindow">The editor's window, whose program is left out; zero for none.</param>
    public DesktopRecordingSession(Func<string, bool> skipProcess, nint editorWindow, ILogger logger)
    {
        _skipProcess = skipProcess;
        _editorWindow = editorWindow;
        _logger = logger;
        _mouseProc = OnMouse;
        _keyboardProc = OnKeyboard;
    }

    public event Action? StopRequested;

    /// <summary>Must run on the UI thread: the bar and the overlay are WPF windows.</summary>
    public void Start()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _bar = new RecorderBarWindow();
        _bar.StopClicked += () => StopRequested?.Invoke();
        _bar.Update(0, null);
        _bar.Show();
        _overlay = new RecorderOverlayWindow();
        _overlay.ShowOnScreen();
        _barBounds = _bar.ScreenBounds;

        var worker = new Thread(WorkLoop) { IsBackground = true, Name = "Desktop recorder" };
        // UI Automation is read on an MTA thread only, never on the hook thread or the dispatcher.
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
        new Thread(HookLoop) { IsBackground = true, Name = "Desktop recorder hooks" }.Start();
        _hookReady.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Ends the hooks, lets the work thread finish what it holds (the text of the last field is read
    /// now, after the bar is gone) and returns the steps in the order they happened.
    /// </summary>
    public async Task<IReadOnlyList<DesktopRecordedStep>> StopAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 0)
        {
            if (_hookThreadId != 0)
            {
                PostThreadMessage(_hookThreadId, WmQuit, 0, 0);
            }

            await CloseWindowsAsync().ConfigureAwait(false);
            _input.CompleteAdding();
            await _workerDone.Task.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            lock (_steps)
            {
                _result = [.. _steps];
            }
        }

        return _result;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _input.Dispose();
        _hookReady.Dispose();
    }

    private async Task CloseWindowsAsync()
    {
        if (_dispatcher is null || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        await _dispatcher.InvokeAsync(() =>
        {
            _bar?.Close();
            _overlay?.Close();
            _bar = null;
            _overlay = null;
        });
    }

    private void HookLoop()
    {
        _hookThreadId = GetCurrentThreadId();
        var module = GetModuleHandle(Process.GetCurrentProcess().MainModule?.ModuleName);
        var mouse = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
        var keyboard = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        _hookReady.Set();
        if (mouse == 0 || keyboard == 0)
        {
            _logger.LogWarning("The desktop recorder could not watch the input: {Error}", new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }

        try
        {
            // Low-level hooks are called only while this thread pumps messages.
            while (GetMessage(out var message, 0, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        finally
        {
            if (mouse != 0) UnhookWindowsHookEx(mouse);
            if (keyboard != 0) UnhookWindowsHookEx(keyboard);
        }
    }

    /// <summary>Notes the click and lets it through; the hook must return at once.</summary>
    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && _stopped == 0 && message.ToInt32() is WmLButtonDown or WmRButtonDown)
        {
            var hook = Marshal.PtrToStructure<Msllhookstruct>(data);
            TryAdd(new Click(hook.pt.X, hook.pt.Y, message.ToInt32() == WmRButtonDown, Environment.TickCount64));
        }

        return CallNextHookEx(0, code, message, data);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code >= 0 && _stopped == 0 && message.ToInt32() is WmKeyDown or WmSysKeyDown)
        {
            var key = Marshal.ReadInt32(data);
            if (key is not (VkShift or VkControl or VkMenu or VkLWin or VkRWin) && !(key is >= 0xA0 and <= 0xA5))
            {
                var modifiers = new List<string>();
                if (Held(VkControl)) modifiers.Add("CTRL");
                if (Held(VkMenu)) modifiers.Add("ALT");
                if (Held(VkLWin) || Held(VkRWin)) modifiers.Add("WIN");
                if (Held(VkShift)) modifiers.Add("SHIFT");
                TryAdd(new Key(key, modifiers));
            }
        }

        return CallNextHookEx(0, code, message, data);
    }

    private void TryAdd(Input input)
    {
        try
        {
            _input.TryAdd(input);
        }
        catch (InvalidOperationException)
        {
            // Stopping completed the queue; input after that belongs to no step.
        }
    }

    private void WorkLoop()
    {
        try
        {
            using var inspector = new DesktopElementInspector(DesktopTechnology.Auto);
            using var automation = new UIA3Automation();
            var editor = inspector.WindowOf(_editorWindow);
            var lastPoint = new PointStruct(int.MinValue, 0);
            var stillSince = Stopwatch.GetTimestamp();
            var hovered = false;

            while (!_input.IsCompleted)
            {
                Input? input;
                try
                {
                    if (!_input.TryTake(out input, 40))
                    {
                        input = null;
                    }
                }
                catch (InvalidOperationException)
                {
                    break;
                }

                try
                {
                    switch (input)
                    {
                        case Click click:
                            FinishTyping(inspector);
                            RecordClick(click, inspector, editor);
                            continue;
                        case Key key:
                            RecordKey(key, inspector, automation, editor);
                            continue;
                    }

                    if (_stopped != 0 || !GetCursorPos(out var point))
                    {
                        continue;
                    }

                    // Moving restarts the rest; a resting pointer is looked at once.
                    if (point.X != lastPoint.X || point.Y != lastPoint.Y)
                    {
                        lastPoint = point;
                        stillSince = Stopwatch.GetTimestamp();
                        continue;
                    }

                    if (Stopwatch.GetElapsedTime(stillSince) < Rest || stillSince == 0)
                    {
                        continue;
                    }

                    stillSince = 0;
                    var element = inspector.ElementAt(point.X, point.Y);
                    if (element is not null && Recordable(element, editor))
                    {
                        var (bounds, label) = DesktopElementInspector.Preview(element);
                        hovered = true;
                        OnUi(overlay => overlay.ShowHover(bounds, label));
                    }
                    else if (hovered)
                    {
                        hovered = false;
                        OnUi(overlay => overlay.HideHover());
                    }
                }
                catch (Exception exception) when (IsUiaFailure(exception))
                {
                    // An element that went away or cannot be read is skipped; the recording goes on.
                }
            }

            // The field typed into last is read after the stop, so its text is complete.
            FinishTyping(inspector);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The desktop recorder stopped reading the desktop");
        }
        finally
        {
            _workerDone.TrySetResult();
        }
    }

    private void RecordClick(Click click, DesktopElementInspector inspector, InspectedWindow? editor)
    {
        // The bar's own Stop button is no step.
        if (_barBounds.Contains(click.X, click.Y))
        {
            return;
        }

        var element = inspector.ElementAt(click.X, click.Y);
        if (element is null || !Recordable(element, editor))
        {
            return;
        }

        var inspected = inspector.Inspect(element);
        lock (_steps)
        {
            // A second left click on the same element within the system's double-click time makes
            // the first one a double click.
            if (!click.Right && _steps.Count > 0 && _steps[^1] is { Action: "click" } previous && _lastClick is { } last
                && !last.Right && click.At - last.At <= GetDoubleClickTime() && Same(previous, inspected))
            {
                _steps[^1] = previous with { Action = "doubleclick" };
                _lastClick = null;
                Show(inspected, "doubleclick");
                return;
            }
        }

        _lastClick = click;
        Add(Step(click.Right ? "rightclick" : "click", inspected, null));
        Show(inspected, click.Right ? "rightclick" : "click");
    }

    private void RecordKey(Key key, DesktopElementInspector inspector, UIA3Automation automation, InspectedWindow? editor)
    {
        var typing = key.Modifiers.Count == 0 || key.Modifiers is ["SHIFT"];
        if (typing && !KeyNames.ContainsKey(key.Code) || typing && Editing.Contains(key.Code))
        {
            // The text itself is read from the field once typing ends, so no keyboard layout has to
            // be worked out here.
            if (_typingInto is null && automation.FocusedElement() is { } focused && Recordable(focused, editor))
            {
                _typingInto = focused;
            }

            return;
        }

        FinishTyping(inspector);
        if (automation.FocusedElement() is not { } target || !Recordable(target, editor))
        {
            return;
        }

        var name = KeyNames.TryGetValue(key.Code, out var known) ? known : ((char)key.Code).ToString();
        var keys = "[" + string.Join('+', key.Modifiers.Append(name)) + "]";
        var inspected = inspector.Inspect(target);
        Add(Step("keys", inspected, keys));
        Show(inspected, keys);
    }

    /// <summary>Records what the field typed into holds now; a password field's text is never read.</summary>
    private void FinishTyping(DesktopElementInspector inspector)
    {
        if (_typingInto is not { } field)
        {
            return;
        }

        _typingInto = null;
        try
        {
            var password = field.Properties.IsPassword.ValueOrDefault;
            var text = password ? null : field.Patterns.Value.PatternOrDefault?.Value.ValueOrDefault ?? field.Name;
            var inspected = inspector.Inspect(field);
            // A password field's step carries no text, so no secret leaves the machine in a recording.
            Add(Step("type", inspected, text));
            Show(inspected, password ? "••••" : text ?? string.Empty);
        }
        catch (Exception exception) when (IsUiaFailure(exception))
        {
            // The field closed with its window; what was typed there is lost to the recording.
        }
    }

    /// <summary>Leaves out the browsers, the editor's window and whatever UIA cannot name a process for.</summary>
    private bool Recordable(AutomationElement element, InspectedWindow? editor)
    {
        var process = DesktopElementInspector.ProcessNameOf(element);
        if (process.Length == 0 || _skipProcess(process))
        {
            return false;
        }

        return editor is null || !string.Equals(process, editor.ProcessName, StringComparison.OrdinalIgnoreCase);
    }

    private void Add(DesktopRecordedStep step)
    {
        int count;
        lock (_steps)
        {
            _steps.Add(step);
            count = _steps.Count;
        }

        OnUi(_ => _bar?.Update(count, null));
    }

    /// <summary>Flashes the element and names the step on the bar.</summary>
    private void Show(InspectedElement inspected, string what)
    {
        var label = $"{what} {inspected.Name}".Trim();
        OnUi(overlay =>
        {
            overlay.Flash(inspected.Bounds, label);
            if (_bar is not null)
            {
                int count;
                lock (_steps) count = _steps.Count;
                _bar.Update(count, label);
                _barBounds = _bar.ScreenBounds;
            }
        });
    }

    /// <summary>The step with the element's description and a picture of its window, the element outlined.</summary>
    private static DesktopRecordedStep Step(string action, InspectedElement inspected, string? text) => new(
        action,
        new RecordedWindow(inspected.Window.Title, inspected.Window.Path, inspected.Window.ProcessName),
        (Dictionary<string, object?>)DesktopPickResults.Captured(inspected).Element!,
        text,
        ElementScreenshot.Take(inspected.WindowBounds, inspected.Bounds, 1600, 75L)?.DataUrl);

    private static bool Same(DesktopRecordedStep step, InspectedElement inspected) =>
        step.Element is { } element && Equals(element["target"], inspected.Target) && Equals(element["by"], inspected.By);

    private void OnUi(Action<RecorderOverlayWindow> action)
    {
        if (_dispatcher is null || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            if (_overlay is not null)
            {
                action(_overlay);
            }
        });
    }

    private static bool Held(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private static bool IsUiaFailure(Exception exception) =>
        exception is COMException or TimeoutException or UnauthorizedAccessException or InvalidOperationException
            or NotSupportedException or ElementNotAvailableException or PropertyNotSupportedException or ArgumentException;

    private static Dictionary<int, string> BuildKeyNames()
    {
        var names = new Dictionary<int, string>
        {
            [0x08] = "BACKSPACE", [0x09] = "TAB", [0x0D] = "ENTER", [0x13] = "PAUSE", [0x14] = "CAPSLOCK", [0x1B] = "ESC",
            [0x20] = "SPACE", [0x21] = "PAGEUP", [0x22] = "PAGEDOWN", [0x23] = "END", [0x24] = "HOME", [0x25] = "LEFT",
            [0x26] = "UP", [0x27] = "RIGHT", [0x28] = "DOWN", [0x2C] = "PRINTSCREEN", [0x2D] = "INSERT", [0x2E] = "DELETE",
            [0x5D] = "APPS", [0x90] = "NUMLOCK", [0x91] = "SCROLLLOCK",
        };
        for (var function = 1; function <= 24; function++)
        {
            names[0x70 + function - 1] = $"F{function}";
        }

        return names;
    }

    /// <summary>What the hooks hand the work thread.</summary>
    private abstract record Input;

    private sealed record Click(int X, int Y, bool Right, long At) : Input;

    private sealed record Key(int Code, IReadOnlyList<string> Modifiers) : Input;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
}
