namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Button set for a message dialog.</summary>
public enum MessageButtons { Ok, YesNo, OkCancel, YesNoCancel }

/// <summary>
/// Operation applied to a desktop window; Activate is the first member and so the default value.
/// </summary>
public enum WindowAction { Activate, Close, Maximize, Minimize, Restore }

/// <summary>Flavour of a text prompt to the operator.</summary>
public enum PromptKind { Text, Password, Number, Choice, File, Folder }

/// <summary>
/// Mouse gesture for desktop input; Move is the first member and the default value.
/// </summary>
public enum MouseAction { Move, Click, DoubleClick, RightClick, MiddleClick, Drag, Scroll }

/// <summary>What to do when SAP is already logged on.</summary>
public enum SapMultipleLogon { Continue, EndOthers, Fail }

/// <summary>What an external control action does to a run.</summary>
public enum TaskControlAction { Stop, Pause, Resume }
