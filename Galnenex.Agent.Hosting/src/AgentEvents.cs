namespace Galnenex.Agent.Hosting;

/// <summary>
/// The event names of the agent side of the socket protocol.
/// </summary>
public static class AgentEvents
{
    /// <summary>Outbound roster/health beat.</summary>
    public const string Heartbeat = "agent:heartbeat";

    /// <summary>Inbound: the approval secret.</summary>
    public const string Secret = "agent:secret";

    /// <summary>Inbound: run a job.</summary>
    public const string Execute = "task:execute";

    /// <summary>Inbound: stop a run.</summary>
    public const string Cancel = "task:cancel";

    /// <summary>Outbound lifecycle.</summary>
    public const string Status = "task:status";

    /// <summary>Outbound log line.</summary>
    public const string Log = "task:log";

    /// <summary>Outbound terminal report.</summary>
    public const string Complete = "task:complete";

    /// <summary>Inbound step control.</summary>
    public const string Debug = "task:debug";

    /// <summary>Outbound debug snapshot.</summary>
    public const string DebugState = "task:debug:state";

    /// <summary>Outbound per-node timing.</summary>
    public const string Performance = "task:performance";

    /// <summary>Outbound per-node healing.</summary>
    public const string Healing = "task:healing";

    /// <summary>Outbound detected elements.</summary>
    public const string Elements = "task:elements";

    /// <summary>Inbound: arm web recording.</summary>
    public const string CaptureWebStart = "capture:web:start";

    /// <summary>Inbound: cancel web recording.</summary>
    public const string CaptureWebCancel = "capture:web:cancel";

    /// <summary>Inbound: preview during capture.</summary>
    public const string CaptureWebPreview = "capture:web:preview";

    /// <summary>Outbound recording result.</summary>
    public const string CaptureWebResult = "capture:web:result";

    /// <summary>Inbound: user confirmed finish.</summary>
    public const string CaptureRecordFinish = "capture:record:finish";

    /// <summary>Inbound: arm desktop element pick.</summary>
    public const string CaptureDesktopStart = "capture:desktop:start";

    /// <summary>Inbound: cancel desktop pick.</summary>
    public const string CaptureDesktopCancel = "capture:desktop:cancel";

    /// <summary>Outbound: picked element.</summary>
    public const string CaptureDesktopResult = "capture:desktop:result";

    /// <summary>Inbound: arm a screen-region pick.</summary>
    public const string CaptureRegionStart = "capture:region:start";

    /// <summary>Inbound: cancel a screen-region pick.</summary>
    public const string CaptureRegionCancel = "capture:region:cancel";

    /// <summary>Outbound: the picked region.</summary>
    public const string CaptureRegionResult = "capture:region:result";

    /// <summary>Inbound: enumerate top-level windows.</summary>
    public const string WindowsList = "windows:list";

    /// <summary>Inbound: list a directory for an editor file picker.</summary>
    public const string FilesList = "files:list";

    /// <summary>Inbound: open a native dialog for an editor path field. Request = <see cref="PathPickRequest"/>.</summary>
    public const string PathPick = "path:pick";

    /// <summary>Inbound: the reply to a connection awaiting approval.</summary>
    public const string Approval = "agent:approval";

    /// <summary>Inbound: open an exploration run.</summary>
    public const string ExploreStart = "explore:start";

    /// <summary>Inbound: perform one exploration step.</summary>
    public const string ExploreAct = "explore:act";

    /// <summary>Inbound: close an exploration run.</summary>
    public const string ExploreEnd = "explore:end";

    /// <summary>Inbound: pause a running execution.</summary>
    public const string Pause = "task:pause";

    /// <summary>Inbound: continue a paused run.</summary>
    public const string Resume = "task:resume";

    /// <summary>Outbound: the run has paused.</summary>
    public const string Paused = "task:paused";

    /// <summary>Outbound: a flow-control verb against a running run.</summary>
    public const string Control = "task:control";

    /// <summary>Inbound: ask whether the agent could take a run right now.</summary>
    public const string Wake = "agent:wake";
}
