// Stand-in for FlaUI's automation entry points (see README.md): only the members the agent uses.

using System.Drawing;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.StandIn;

namespace FlaUI.Core
{
    /// <summary>One UI Automation client over the stand-in desktop. Building one reads nothing yet, so it never throws.</summary>
    public abstract class AutomationBase : IDisposable
    {
        protected AutomationBase()
        {
            TreeWalkerFactory = new TreeWalkerFactory(this);
            ConditionFactory = new ConditionFactory();
        }

        public ITreeWalkerFactory TreeWalkerFactory { get; }

        internal ConditionFactory ConditionFactory { get; }

        /// <summary>UIA2 sees the elements marked as visible only to it; UIA3 does not.</summary>
        internal abstract bool SeesUia2Only { get; }

        public AutomationElement GetDesktop() => Wrap(StandInDesktop.Root)!;

        /// <summary>The deepest element under the point, the first window in the list lying on top; null over nothing.</summary>
        public AutomationElement? FromPoint(Point point) => Wrap(StandInDesktop.NodeAt(point, SeesUia2Only));

        /// <summary>The element with that native window handle; an unknown handle is refused as UIA refuses it.</summary>
        public AutomationElement FromHandle(IntPtr hwnd) =>
            Wrap(StandInDesktop.Root.Descendants(SeesUia2Only).FirstOrDefault(node => node.Source.Handle == hwnd.ToInt64()))
            ?? throw new ArgumentException($"No window has the handle {hwnd}", nameof(hwnd));

        public AutomationElement? FocusedElement() =>
            StandInDesktop.Focused is { Alive: true } focused ? Wrap(focused) : null;

        internal AutomationElement? Wrap(StandInNode? node) => node is null ? null : new AutomationElement(node, this);

        public void Dispose()
        {
        }
    }

    public interface ITreeWalkerFactory
    {
        ITreeWalker GetControlViewWalker();
    }

    public interface ITreeWalker
    {
        /// <summary>Null for the desktop itself.</summary>
        AutomationElement? GetParent(AutomationElement element);
    }

    internal sealed class TreeWalkerFactory(AutomationBase automation) : ITreeWalkerFactory, ITreeWalker
    {
        public ITreeWalker GetControlViewWalker() => this;

        public AutomationElement? GetParent(AutomationElement element) => automation.Wrap(element.Node.Parent);
    }

    /// <summary>A property read live from the element.</summary>
    public sealed class AutomationProperty<T>
    {
        private readonly StandInNode node;
        private readonly string name;
        private readonly Func<T> read;

        internal AutomationProperty(StandInNode node, string name, Func<T> read)
        {
            this.node = node;
            this.name = name;
            this.read = read;
        }

        /// <exception cref="Exceptions.ElementNotAvailableException">The element has left the desktop.</exception>
        public T Value => node.Alive
            ? read()
            : throw new Exceptions.ElementNotAvailableException($"The element is no longer available (reading {name})");

        public T ValueOrDefault => Value;
    }
}

namespace FlaUI.UIA3
{
    /// <summary>The UIA3 (COM) client.</summary>
    public sealed class UIA3Automation : Core.AutomationBase
    {
        internal override bool SeesUia2Only => false;
    }
}

namespace FlaUI.UIA2
{
    /// <summary>The UIA2 (managed) client, which also reaches the elements marked <c>uia2Only</c>.</summary>
    public sealed class UIA2Automation : Core.AutomationBase
    {
        internal override bool SeesUia2Only => true;
    }
}
