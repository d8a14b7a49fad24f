// Stand-in for FlaUI's automation elements and patterns (see README.md): only the members the agent uses.

using System.Drawing;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Input;
using FlaUI.Core.Patterns;
using FlaUI.Core.StandIn;

namespace FlaUI.Core.AutomationElements
{
    /// <summary>An element of the stand-in desktop as one automation sees it.</summary>
    public class AutomationElement
    {
        internal AutomationElement(StandInNode node, AutomationBase automation)
        {
            Node = node;
            Automation = automation;
            Properties = new AutomationElementProperties(node);
            Patterns = new AutomationElementPatterns(this);
        }

        internal StandInNode Node { get; }

        public AutomationBase Automation { get; }

        public AutomationElementProperties Properties { get; }

        public AutomationElementPatterns Patterns { get; }

        public string Name => Properties.Name.Value;

        public Rectangle BoundingRectangle => Properties.BoundingRectangle.Value;

        /// <summary>The centre of an on-screen element with a size.</summary>
        public bool TryGetClickablePoint(out Point point)
        {
            var bounds = BoundingRectangle;
            point = bounds.IsEmpty || Node.Offscreen ? Point.Empty : new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            return !point.IsEmpty;
        }

        public Point GetClickablePoint() =>
            TryGetClickablePoint(out var point) ? point : throw new InvalidOperationException($"'{Node.Label}' has no clickable point");

        /// <summary>
        /// moveMouse is ignored in this stub, and no real click is sent. FlaUI moves the pointer to
        /// the point gradually when moveMouse is true, and then clicks.
        /// </summary>
        public void Click(bool moveMouse = false) => ClickAs("Click");

        public void DoubleClick(bool moveMouse = false) => ClickAs("DoubleClick");

        public void RightClick(bool moveMouse = false) => ClickAs("RightClick");

        /// <summary>A click lands on the element, which takes the focus, and leaves the pointer there.</summary>
        private void ClickAs(string action)
        {
            Mouse.Position = GetClickablePoint();
            StandInDesktop.Focused = Node.Live();
            StandInDesktop.Record(action, Node);
        }

        public void Focus() => StandInDesktop.Focused = Node.Live();

        public AutomationElement[] FindAllChildren() => Wrap(Node.Live().ChildrenFor(Automation.SeesUia2Only));

        public AutomationElement[] FindAllDescendants() => Wrap(Node.Live().Descendants(Automation.SeesUia2Only));

        public AutomationElement[] FindAllDescendants(Func<ConditionFactory, ConditionBase> conditionFunc)
        {
            var condition = conditionFunc(Automation.ConditionFactory);
            return Wrap(Node.Live().Descendants(Automation.SeesUia2Only).Where(condition.Matches));
        }

        public AutomationElement? FindFirstDescendant(Func<ConditionFactory, ConditionBase> conditionFunc) =>
            FindAllDescendants(conditionFunc).FirstOrDefault();

        public AutomationElement[] FindAllByXPath(string xPath) => Wrap(Node.Live().SelectXPath(xPath, Automation.SeesUia2Only));

        public AutomationElement? FindFirstByXPath(string xPath) => FindAllByXPath(xPath).FirstOrDefault();

        public Window AsWindow() => new(Node, Automation);

        public ComboBox AsComboBox() => new(Node, Automation);

        private AutomationElement[] Wrap(IEnumerable<StandInNode> nodes) => nodes.Select(node => new AutomationElement(node, Automation)).ToArray();

        /// <summary>The same UI element, whichever automation or wrapper it was reached through.</summary>
        public override bool Equals(object? obj) => obj is AutomationElement other && other.Node == Node;

        public override int GetHashCode() => Node.GetHashCode();
    }

    public sealed class Window : AutomationElement
    {
        internal Window(StandInNode node, AutomationBase automation) : base(node, automation)
        {
        }

        /// <summary>Puts the window first in the desktop's order, which is on top, and gives it the focus.</summary>
        public void SetForeground()
        {
            var node = Node.Live();
            // This stub only reorders its own tree. FlaUI asks Windows to bring the window to the
            // foreground.
            node.Parent!.Children.Remove(node);
            node.Parent.Children.Insert(0, node);
            StandInDesktop.Focused = node;
        }

        public void Close() => Node.Live().Remove();
    }

    public sealed class ComboBox : AutomationElement
    {
        internal ComboBox(StandInNode node, AutomationBase automation) : base(node, automation)
        {
        }

        /// <summary>Selects the item with that text, which the box then shows as its value.</summary>
        public AutomationElement Select(string textToFind)
        {
            var item = Node.Live().Descendants().FirstOrDefault(node => node.Type == ControlType.ListItem && node.Source.Name == textToFind)
                ?? throw new InvalidOperationException($"The combo box has no item '{textToFind}'");
            SelectionItemPattern.SelectAmongSiblings(item);
            Node.Value = textToFind;
            return new AutomationElement(item, Automation);
        }
    }

    /// <summary>The element's properties, read live.</summary>
    public sealed class AutomationElementProperties
    {
        internal AutomationElementProperties(StandInNode node)
        {
            Name = new(node, "Name", () => node.Source.Name ?? string.Empty);
            AutomationId = new(node, "AutomationId", () => node.Source.AutomationId ?? string.Empty);
            ClassName = new(node, "ClassName", () => node.Source.ClassName ?? string.Empty);
            HelpText = new(node, "HelpText", () => node.Source.HelpText ?? string.Empty);
            FrameworkId = new(node, "FrameworkId", () => node.Source.FrameworkId ?? string.Empty);
            ProcessId = new(node, "ProcessId", () => node.ProcessId);
            NativeWindowHandle = new(node, "NativeWindowHandle", () => new IntPtr(node.Source.Handle));
            IsEnabled = new(node, "IsEnabled", () => node.Source.Enabled);
            IsOffscreen = new(node, "IsOffscreen", () => node.Offscreen);
            IsPassword = new(node, "IsPassword", () => node.Source.Password);
            ControlType = new(node, "ControlType", () => node.Type);
            BoundingRectangle = new(node, "BoundingRectangle", () => node.Bounds);
        }

        public AutomationProperty<string> Name { get; }
        public AutomationProperty<string> AutomationId { get; }
        public AutomationProperty<string> ClassName { get; }
        public AutomationProperty<string> HelpText { get; }
        public AutomationProperty<string> FrameworkId { get; }
        public AutomationProperty<int> ProcessId { get; }
        public AutomationProperty<IntPtr> NativeWindowHandle { get; }
        public AutomationProperty<bool> IsEnabled { get; }
        public AutomationProperty<bool> IsOffscreen { get; }
        public AutomationProperty<bool> IsPassword { get; }
        public AutomationProperty<ControlType> ControlType { get; }
        public AutomationProperty<Rectangle> BoundingRectangle { get; }
    }

    /// <summary>The patterns an element may offer; which it does follows from its type and state (README.md).</summary>
    public sealed class AutomationElementPatterns
    {
        internal AutomationElementPatterns(AutomationElement element)
        {
            var node = element.Node;
            Invoke = new(node.SupportsInvoke, () => new InvokePattern(node));
            Transform = new(node.IsWindow, () => new TransformPattern(node));
            ExpandCollapse = new(node.Expanded is not null, () => new ExpandCollapsePattern(node));
            ScrollItem = new(!node.IsWindow, () => new ScrollItemPattern(node));
            Value = new(node.Value is not null, () => new ValuePattern(node));
            Toggle = new(node.Toggle is not null, () => new TogglePattern(node));
            Selection = new(node.SupportsSelection, () => new SelectionPattern(element));
            SelectionItem = new(node.SupportsSelectionItem, () => new SelectionItemPattern(node));
            Window = new(node.IsWindow, () => new WindowPattern(node));
        }

        public AutomationPattern<InvokePattern> Invoke { get; }
        public AutomationPattern<TransformPattern> Transform { get; }
        public AutomationPattern<ExpandCollapsePattern> ExpandCollapse { get; }
        public AutomationPattern<ScrollItemPattern> ScrollItem { get; }
        public AutomationPattern<ValuePattern> Value { get; }
        public AutomationPattern<TogglePattern> Toggle { get; }
        public AutomationPattern<SelectionPattern> Selection { get; }
        public AutomationPattern<SelectionItemPattern> SelectionItem { get; }
        public AutomationPattern<WindowPattern> Window { get; }
    }
}

namespace FlaUI.Core.Patterns
{
    using FlaUI.Core.AutomationElements;

    public sealed class AutomationPattern<T> where T : class
    {
        private readonly Func<T> create;

        internal AutomationPattern(bool supported, Func<T> create)
        {
            IsSupported = supported;
            this.create = create;
        }

        public bool IsSupported { get; }

        /// <summary>
        /// This stub throws NotSupportedException, while FlaUI throws its own
        /// PatternNotSupportedException.
        /// </summary>
        public T Pattern => IsSupported ? create() : throw new NotSupportedException($"The element does not support the {typeof(T).Name}");

        public T? PatternOrDefault => IsSupported ? create() : null;
    }

    public sealed class InvokePattern(StandInNode node)
    {
        public void Invoke() => StandInDesktop.Record("Invoke", node.Live());
    }

    public sealed class TransformPattern(StandInNode node)
    {
        public void Move(double x, double y)
        {
            var bounds = node.Live().Bounds;
            node.Bounds = new Rectangle((int)x, (int)y, bounds.Width, bounds.Height);
        }

        public void Resize(double width, double height)
        {
            var bounds = node.Live().Bounds;
            node.Bounds = new Rectangle(bounds.X, bounds.Y, (int)width, (int)height);
        }
    }

    public sealed class ExpandCollapsePattern(StandInNode node)
    {
        public AutomationProperty<ExpandCollapseState> ExpandCollapseState { get; } = new(node, "ExpandCollapseState", () => node.Expanded!.Value);

        public void Expand() => node.Live().Expanded = Definitions.ExpandCollapseState.Expanded;

        public void Collapse() => node.Live().Expanded = Definitions.ExpandCollapseState.Collapsed;
    }

    public sealed class ScrollItemPattern(StandInNode node)
    {
        public void ScrollIntoView()
        {
            node.Live().Offscreen = false;
            StandInDesktop.Record("ScrollIntoView", node);
        }
    }

    public sealed class ValuePattern(StandInNode node)
    {
        public AutomationProperty<string> Value { get; } = new(node, "Value", () => node.Value ?? string.Empty);

        public AutomationProperty<bool> IsReadOnly { get; } = new(node, "IsReadOnly", () => node.Source.ReadOnly);

        public void SetValue(string value)
        {
            if (node.Live().Source.ReadOnly) throw new InvalidOperationException($"'{node.Label}' is read-only");
            node.Value = value;
        }
    }

    public sealed class TogglePattern(StandInNode node)
    {
        public AutomationProperty<ToggleState> ToggleState { get; } = new(node, "ToggleState", () => node.Toggle!.Value);

        /// <summary>Off turns On; On and Indeterminate turn Off.</summary>
        public void Toggle() => node.Live().Toggle = node.Toggle == Definitions.ToggleState.Off ? Definitions.ToggleState.On : Definitions.ToggleState.Off;
    }

    public sealed class SelectionPattern(AutomationElement element)
    {
        public AutomationProperty<AutomationElement[]> Selection { get; } = new(element.Node, "Selection",
            () => element.Node.Descendants(element.Automation.SeesUia2Only)
                .Where(node => node.SupportsSelectionItem && node.Selected)
                .Select(node => new AutomationElement(node, element.Automation)).ToArray());
    }

    public sealed class SelectionItemPattern(StandInNode node)
    {
        public void Select() => SelectAmongSiblings(node.Live());

        /// <summary>Single selection: the item's siblings lose theirs.</summary>
        internal static void SelectAmongSiblings(StandInNode item)
        {
            foreach (var sibling in item.Parent!.Children) sibling.Selected = false;
            item.Selected = true;
        }
    }

    public sealed class WindowPattern(StandInNode node)
    {
        public AutomationProperty<WindowVisualState> WindowVisualState { get; } = new(node, "WindowVisualState", () => node.VisualState);

        public void SetWindowVisualState(WindowVisualState state) => node.Live().VisualState = state;
    }
}
