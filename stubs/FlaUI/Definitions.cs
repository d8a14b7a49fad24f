// Stand-in for FlaUI's definitions and exceptions (see README.md): only the members the agent uses.

namespace FlaUI.Core.Definitions
{
    /// <summary>UI Automation control types under FlaUI's names, which become XPath node names.</summary>
    public enum ControlType
    {
        Unknown, AppBar, Button, Calendar, CheckBox, ComboBox, Custom, DataGrid, DataItem, Document,
        Edit, Group, Header, HeaderItem, Hyperlink, Image, List, ListItem, MenuBar, Menu, MenuItem,
        Pane, ProgressBar, RadioButton, ScrollBar, SemanticZoom, Separator, Slider, Spinner,
        SplitButton, StatusBar, Tab, TabItem, Table, Text, Thumb, TitleBar, ToolBar, ToolTip, Tree,
        TreeItem, Window,
    }

    public enum WindowVisualState { Normal, Maximized, Minimized }

    public enum ExpandCollapseState { Collapsed, Expanded }

    public enum ToggleState { Off, On, Indeterminate }
}

namespace FlaUI.Core.Exceptions
{
    /// <summary>The element is no longer on the desktop.</summary>
    public sealed class ElementNotAvailableException(string message) : Exception(message);

    /// <summary>The element does not offer the property asked for.</summary>
    public sealed class PropertyNotSupportedException(string message) : Exception(message);
}
