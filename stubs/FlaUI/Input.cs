// Stand-in for FlaUI's mouse and keyboard input (see README.md): only the members the agent uses.
// Input changes the stand-in desktop's state where it has one to change and is recorded otherwise.

using System.Drawing;
using FlaUI.Core.StandIn;
using FlaUI.Core.WindowsAPI;

namespace FlaUI.Core.Input
{
    public enum MouseButton { Left, Middle, Right }

    /// <summary>The pointer: clicks are recorded against the element under them.</summary>
    public static class Mouse
    {
        public static Point Position { get; set; }

        public static void MoveTo(Point newPosition) => Position = newPosition;

        public static void Click(MouseButton mouseButton = MouseButton.Left) => Record(mouseButton + "Click", Position);

        public static void Click(Point point, MouseButton mouseButton = MouseButton.Left)
        {
            Position = point;
            Click(mouseButton);
        }

        public static void DoubleClick(MouseButton mouseButton = MouseButton.Left) => Record(mouseButton + "DoubleClick", Position);

        public static void DoubleClick(Point point, MouseButton mouseButton = MouseButton.Left)
        {
            Position = point;
            DoubleClick(mouseButton);
        }

        public static void Drag(Point startingPoint, Point endingPoint, MouseButton mouseButton = MouseButton.Left)
        {
            Record("Drag", startingPoint, $"{endingPoint.X},{endingPoint.Y}");
            Position = endingPoint;
        }

        public static void Scroll(double lines) => Record("Scroll", Position, lines.ToString(System.Globalization.CultureInfo.InvariantCulture));

        private static void Record(string action, Point point, string? detail = null) =>
            StandInDesktop.Record(action, StandInDesktop.NodeAt(point, uia2: false), detail ?? $"{point.X},{point.Y}");
    }

    /// <summary>
    /// Typing goes to the focused element: into its value where it has an editable one (replacing
    /// it after Ctrl+A, as a selection would be), recorded otherwise.
    /// </summary>
    public static class Keyboard
    {
        public static void Type(string text)
        {
            if (Editable() is { } node)
                node.Value = StandInDesktop.AllSelected ? text : node.Value + text;
            else
                StandInDesktop.Record("Type", StandInDesktop.Focused, text);
            StandInDesktop.AllSelected = false;
        }

        public static void Type(char character) => Type(character.ToString());

        public static void Type(params VirtualKeyShort[] keys)
        {
            foreach (var key in keys)
            {
                // Delete clears a selection; Backspace clears it too, or else takes the last character.
                var erases = key == VirtualKeyShort.BACK || (key == VirtualKeyShort.DELETE && StandInDesktop.AllSelected);
                if (erases && Editable() is { } node)
                    node.Value = StandInDesktop.AllSelected || node.Value!.Length == 0 ? string.Empty : node.Value[..^1];
                else
                    StandInDesktop.Record("Key", StandInDesktop.Focused, key.ToString());
                StandInDesktop.AllSelected = false;
            }
        }

        public static void TypeSimultaneously(params VirtualKeyShort[] keys)
        {
            if (keys is [VirtualKeyShort.CONTROL, VirtualKeyShort.KEY_A])
                StandInDesktop.AllSelected = true;
            else
                StandInDesktop.Record("Keys", StandInDesktop.Focused, string.Join("+", keys));
        }

        private static StandInNode? Editable() =>
            StandInDesktop.Focused is { Alive: true, Value: not null } node && !node.Source.ReadOnly ? node : null;
    }

    public static class Wait
    {
        /// <summary>The stand-in handles input at once.</summary>
        public static bool UntilInputIsProcessed() => true;
    }
}

namespace FlaUI.Core.WindowsAPI
{
    /// <summary>Win32 virtual-key codes under FlaUI's names; the agent also parses them by name.</summary>
    public enum VirtualKeyShort : short
    {
        BACK = 0x08, TAB = 0x09, RETURN = 0x0D, SHIFT = 0x10, CONTROL = 0x11, MENU = 0x12, PAUSE = 0x13,
        CAPITAL = 0x14, ESCAPE = 0x1B, SPACE = 0x20, PRIOR = 0x21, NEXT = 0x22, END = 0x23, HOME = 0x24,
        LEFT = 0x25, UP = 0x26, RIGHT = 0x27, DOWN = 0x28, SNAPSHOT = 0x2C, INSERT = 0x2D, DELETE = 0x2E,
        KEY_0 = 0x30, KEY_1, KEY_2, KEY_3, KEY_4, KEY_5, KEY_6, KEY_7, KEY_8, KEY_9,
        KEY_A = 0x41, KEY_B, KEY_C, KEY_D, KEY_E, KEY_F, KEY_G, KEY_H, KEY_I, KEY_J, KEY_K, KEY_L, KEY_M,
        KEY_N, KEY_O, KEY_P, KEY_Q, KEY_R, KEY_S, KEY_T, KEY_U, KEY_V, KEY_W, KEY_X, KEY_Y, KEY_Z,
        LWIN = 0x5B, APPS = 0x5D,
        F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20,
        F21, F22, F23, F24,
        NUMLOCK = 0x90, SCROLL = 0x91,
    }
}
