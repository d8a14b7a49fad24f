using System.Runtime.InteropServices;
using FlaUI.Core.AutomationElements;
using FlaUI.UIA2;

namespace Galnenex.Agent.Automation.Desktop;

/// <summary>
/// Keeps UIA2's client-side proxies to the UIA2 calls. UIA2 (the managed client) registers its
/// proxies with UIAutomationCore for the whole process, and from then on UIA3 reads Win32 and
/// WinForms controls through them as well: names and values come back blank, the known trouble of
/// UIA2 and UIA3 in one process. So every UIA2 call runs through here, one at a time, and afterwards
/// the process gets UIAutomationCore's own provider lookup back, which UIA3 reads are made with.
/// </summary>
internal static class Uia2Proxies
{
    private static readonly Lock Gate = new();

    /// <summary>Runs UIA2 work: searches and reads on UIA2 elements.</summary>
    public static T Use<T>(Func<T> work)
    {
        lock (Gate)
        {
            try
            {
                return work();
            }
            finally
            {
                RestoreDefaultProviders();
            }
        }
    }

    /// <summary>Runs work on an element through <see cref="Use{T}"/> when UIA2 found it, directly when UIA3 did.</summary>
    public static T For<T>(AutomationElement element, Func<T> work) =>
        element.Automation is UIA2Automation ? Use(work) : work();

    public static void For(AutomationElement element, Action work) =>
        For<object?>(element, () =>
        {
            work();
            return null;
        });

    /// <summary>A null callback gives UI Automation its default provider lookup back.</summary>
    private static void RestoreDefaultProviders()
    {
        // Neither UIA2 nor its proxies exist off Windows.
        if (OperatingSystem.IsWindows()) UiaRegisterProviderCallback(IntPtr.Zero);
    }

    [DllImport("UIAutomationCore.dll")]
    private static extern void UiaRegisterProviderCallback(IntPtr callback);
}
