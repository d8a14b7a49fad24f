using System.Text.RegularExpressions;

using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Context;

/// <summary>
/// Runtime state for one task execution: variables, inputs, cancellation control,
/// and an optional registry of resources (browsers, connections) shared across the task tree.
/// </summary>
public sealed partial class TaskExecutionContext
{
    private readonly IExecutionLogSink _logSink;
    /// <summary>
    /// Case-insensitive so `$Total$` and `$total$` name the same variable, matching the rest of the
    /// script language.
    /// </summary>
    private readonly Dictionary<string, object?> _variables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built lazily on the first `$System$` lookup and then reused for the rest of this context.
    /// </summary>
    private SystemVariables? _system;

    /// <summary>
    /// The self-healing knobs for this run: the mode, whether AI repair may come
    /// up with a selector itself, the time budget for it, and the confidence a new
    /// selector must have for the learned library to remember it.
    /// </summary>
    public HealingOptions Healing { get; init; } = HealingOptions.Default;

    /// <summary>
    /// The task-level picture store — <c>$Pictures.<em>name</em></c>: each picture
    /// the task loaded, as the raw file bytes. Starts out as an empty dictionary;
    /// child contexts share the same instance.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Pictures { get; init; } = new Dictionary<string, byte[]>();

    /// <summary>
    /// The `global` (`$Global.*$`) namespace this script sees: one shared instance,
    /// handed straight through to every child task.
    /// </summary>
    public Dictionary<string, object?> Globals { get; init; } = ValueConverter.NewRecord();

    /// <summary>
    /// Every secret this run carries. Log messages pass through here so they
    /// cannot print them. Child tasks share the registry, so a secret resolved
    /// in a sub-task is protected in the log of the task that called it too.
    /// </summary>
    public SecretRegistry Secrets { get; private init; } = new();

    /// <summary>Pause/cancel switches shared across the whole task tree.</summary>
    public ExecutionControl Control { get; init; } = new();

    /// <summary>The `output` names the main task declares.</summary>
    public List<string> DeclaredOutputs { get; } = [];

    /// <summary>
    /// Keyed by the resource's type, so there is at most one shared resource per type; child
    /// contexts get a fresh registry and do not see these entries.
    /// </summary>
    private readonly Dictionary<Type, object> _resources = [];

    /// <summary>Opaque session objects (named browsers) — `session` reaches it through the context.</summary>
    private readonly Dictionary<string, object> _sessions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing inputs dictionary becomes an empty one, so Inputs is never null.
    /// </summary>
    public TaskExecutionContext(IExecutionLogSink logSink, IReadOnlyDictionary<string, object?>? inputs = null)
    {
        _logSink = logSink;
        Inputs = inputs ?? new Dictionary<string, object?>();
    }

    /// <summary>How many tasks deep this run is — 0 for the main task, +1 per level of nesting.</summary>
    public int CallDepth { get; private init; }

    /// <summary>
    /// Creates a child context for nested task calls. Shares the same log sink, control
    /// and resource registry (so a browser opened in a parent task is reused by children),
    /// but gets its own variables and inputs.
    /// </summary>
    public TaskExecutionContext CreateChild(IReadOnlyDictionary<string, object?> inputs, HealingMode? healingMode = null, string? taskName = null) => new(_logSink, inputs)
    {
        CallDepth = CallDepth + 1,
        HealingSink = HealingSink,
        ElementHealth = ElementHealth,
        Healing = healingMode is null ? Healing : Healing with { Mode = healingMode.Value },
        TaskName = taskName ?? TaskName,
        ExecutionId = ExecutionId,
        AgentName = AgentName,
        ImplicitErrorVariable = ImplicitErrorVariable,
        Control = Control,
        Secrets = Secrets,
        Performance = Performance,
        Globals = Globals,
        Pictures = Pictures
    };

    /// <summary>Performance collection sink (null → not collected).</summary>
    public IPerformanceSink? Performance { get; init; }

    /// <summary>The sink the executors hand any learned selector to (null → self-healing is off).</summary>
    public IHealingSink? HealingSink { get; init; }

    /// <summary>The task being executed (the called task's name) — used by the learned element library.</summary>
    public string? TaskName { get; init; }

    /// <summary>The execution this script belongs to.</summary>
    public string? ExecutionId { get; init; }

    /// <summary>The agent performing the task.</summary>
    public string? AgentName { get; init; }

    /// <summary>`begin`-`catch`: the command executor's catch body may use `catch.line` / `catch.message` / `catch.error`.</summary>
    public bool ImplicitErrorVariable { get; init; }

    /// <summary>The script's `catch` / `log-error` record while the matching body runs — `catch.line` / `catch.message` / `catch.error` reach it.</summary>
    public IReadOnlyDictionary<string, object?>? CaughtError { get; internal set; }

    /// <summary>The sink the executors hand a confirmed selector shape to under cluster (primary) healing (null → off).</summary>
    public IElementHealthSink? ElementHealth { get; init; }

    /// <summary>The interactive debugger, set only for a debug run.</summary>
    public ExecutionDebugger? Debugger { get; init; }

    /// <summary>How many <c>begin</c> bodies deep the script is running (outermost is 0).</summary>
    public int BlockDepth { get; internal set; }

    /// <summary>How many <c>catch</c> bodies deep the script is running (outermost is 0).</summary>
    public int CatchDepth { get; internal set; }

    /// <summary>Raised just before each command executes — the UI's "current line" indicator.</summary>
    public System.Action<CommandNode>? CommandStarting { get; init; }

    /// <summary>The command currently running — its line and type go into log entries.</summary>
    public CommandNode? CurrentCommand { get; internal set; }

    /// <summary>
    /// Set when the action of the current command failed on an element that was there, so it may
    /// have taken effect: the engine then retries a once-only action (a click, typed text) only on
    /// signs that it never did. Cleared before each attempt.
    /// </summary>
    public bool OnceOnlyActionFailed { get; internal set; }

    public IReadOnlyDictionary<string, object?> Inputs { get; }
    public IReadOnlyDictionary<string, object?> Variables => _variables;

    /// <summary>`$name$` references, with `.Property` and `[index]` paths.</summary>
    [GeneratedRegex(@"\$[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*|\[\d+\])*\$")]
    private static partial Regex ReferencePattern();

    /// <summary>Gets the shared resource of type T, creating it with <paramref name="create"/> on first use.</summary>
    public T GetOrAddResource<T>(Func<T> create) where T : class
    {
        // The first caller's create wins; later callers get that instance even if they pass a
        // different factory.
        if (_resources.TryGetValue(typeof(T), out var resource))
        {
            return (T)resource;
        }

        // create runs before the store, so if it throws nothing is cached and the next call tries
        // again.
        var created = create();
        _resources[typeof(T)] = created;
        return created;
    }

    /// <summary>
    /// Kind is part of the key, so a browser and another kind of session may share a name without
    /// colliding.
    /// </summary>
    private static string SessionKey(string kind, string name) => kind + ":" + name;

    /// <summary>Stores a named session object (an opened browser). Opening a name that already exists throws — close it first.</summary>
    public void OpenSession(string kind, string name, object session)
    {
        // A blank name is refused because it could never be closed or reached by name later.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DslRuntimeException("--session must not be empty");
        }
        // TryAdd keeps the existing session untouched when the name is taken; the caller still
        // owns the rejected object.
        if (!_sessions.TryAdd(SessionKey(kind, name), session))
        {
            throw new DslRuntimeException($"A {kind} session named '{name}' is already open. Close it first or choose another name");
        }
    }

    public T GetSession<T>(string kind, string name) where T : class
    {
        // Both kind and name must match, and the name comparison ignores case.
        if (!_sessions.TryGetValue(SessionKey(kind, name), out var session))
        {
            throw new DslRuntimeException($"No open {kind} session named '{name}'. Open it first with {kind} --action:open --session:{name}");
        }
        // The cast throws InvalidCastException, not a script error, when the stored object is not
        // a T.
        return (T)session;
    }

    /// <summary>Closes and disposes one session by name (no-op if it is not open).</summary>
    public void CloseSession(string kind, string name)
    {
        // Only sessions that are IDisposable are disposed; any other object is simply dropped from
        // the map.
        if (_sessions.Remove(SessionKey(kind, name), out var session) && session is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    /// <summary>Closes/releases every resource still open — called once at the end of an execution.</summary>
    public async ValueTask DisposeResourcesAsync()
    {
        // Resources are released before sessions; async disposal is preferred when a type offers
        // both.
        foreach (var resource in _resources.Values.Concat(_sessions.Values))
        {
            try
            {
                // Each dispose is wrapped separately so one failing cleanup does not stop the
                // remaining ones.
                if (resource is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                else if (resource is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch (Exception ex)
            {
                // This goes through Log, so secrets in the exception message are redacted as well.
                Log(ExecutionLogLevel.Warning, "Cleanup of " + resource.GetType().Name + " failed: " + ex.Message);
            }
        }
        // Clearing afterwards means a second call finds nothing left to dispose.
        _resources.Clear();
        _sessions.Clear();
    }

    /// <summary>
    /// Redaction happens here, so every caller's message is filtered before it reaches the sink;
    /// line and type are null between commands.
    /// </summary>
    public void Log(ExecutionLogLevel level, string message) =>
        _logSink.Write(new ExecutionLogEntry(DateTimeOffset.Now, level, Secrets.Redact(message), CurrentCommand?.Line, CurrentCommand?.Type));

    public bool HasVariable(string name) => _variables.ContainsKey(name);
    /// <summary>
    /// System and Global (in any case) are refused so a script cannot shadow the built-in
    /// namespaces that GetVariable falls back to.
    /// </summary>
    public void SetVariable(string name, object? value) => _variables[name] =
        name.Equals("System", StringComparison.OrdinalIgnoreCase) || name.Equals("Global", StringComparison.OrdinalIgnoreCase)
        ? throw new DslRuntimeException($"${name}$ is a built-in variable and cannot be assigned")
        : value;

    /// <summary>
    /// Runs <paramref name="action"/> with a variable bound, then puts back what was
    /// there before — a name that was free becomes free again, one that was bound
    /// keeps its value.
    /// </summary>
    public T WithVariable<T>(string name, object? value, Func<T> action)
    {
        // The previous value is captured even when it is null, so a variable bound to null is
        // restored as bound rather than removed.
        var hadPrevious = _variables.TryGetValue(name, out var previous);
        _variables[name] = value;
        // The finally block restores the binding even when action throws.
        try { return action(); }
        finally
        {
            if (hadPrevious)
            {
                _variables[name] = previous;
            }
            else
            {
                _variables.Remove(name);
            }
        }
    }

    /// <summary>
    /// Resolves a variable by name, giving a one-line script error instead of a
    /// .NET exception when the name is unknown. `$System$` and `$Global$` are
    /// namespaces, not variables: they are built in and every script has them.
    /// </summary>
    public object? GetVariable(string name)
    {
        // A script variable named like a namespace cannot exist, since SetVariable refuses it, so
        // this lookup never hides System or Global.
        if (_variables.TryGetValue(name, out var value))
        {
            return value;
        }
        if (name.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return _system ??= new SystemVariables(this);
        }
        return name.Equals("Global", StringComparison.OrdinalIgnoreCase)
            ? Globals
            : throw new DslRuntimeException($"Variable '${name}$' is not defined");
    }

    /// <summary>
    /// Resolves a reference path like "$Inputs.Customer.Email$" or
    /// "$Inputs.Cust.email$": the root is a variable; inside, a key match
    /// tolerates different case too. Dictionaries (script objects) support
    /// member access, lists support indexing.
    /// </summary>
    public object? ResolveReference(string reference)
    {
        // Group 1 is the root variable name; group 2 is the raw `.Prop` / `[n]` tail that is
        // walked below.
        var match = Regex.Match(reference, @"^\$([A-Za-z_][A-Za-z0-9_]*)(.*)\$$");
        if (!match.Success)
        {
            throw new DslRuntimeException($"'{reference}' is not a variable reference");
        }

        var current = GetVariable(match.Groups[1].Value);
        // Segments are applied left to right, so `$A.B[0].C$` reads A, then B, then item 0, then
        // C.
        foreach (Match segment in Regex.Matches(match.Groups[2].Value, @"\.([A-Za-z_][A-Za-z0-9_]*)|\[(\d+)\]"))
        {
            current = segment.Groups[1].Success
                ? Member(current, segment.Groups[1].Value, reference)
                : Index(current, int.Parse(segment.Groups[2].Value), reference);
        }
        return current;
    }

    private static object? Member(object? target, string name, string reference)
    {
        // Script objects (dictionaries) are case-insensitive like the rest of the
        // language — '$Inputs.Customer.name$' finds a key created as 'Name'.
        if (target is IDictionary<string, object?> dictionary)
        {
            // An exact key match is tried first; the case-insensitive scan below runs only on a
            // miss and takes the first key that matches.
            if (dictionary.TryGetValue(name, out var found))
            {
                return found;
            }
            if (dictionary.Keys.FirstOrDefault(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } matched)
            {
                return dictionary[matched];
            }
        }
        // A credential holds its password in the server's vault: reading those
        // members needs a connection to the server.
        if (target is IDictionary<string, object?> record && record.TryGetValue("Kind", out var kind)
            && Equals(kind, "credential")
            && (name.Equals("Password", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Username", StringComparison.OrdinalIgnoreCase)))
        {
            // Reached only when the key is absent from the record: a credential record that stores
            // Password itself returns it above.
            throw new DslRuntimeException($"'{reference}': vault credentials need a connection to the Melvedex server");
        }
        if (target is System.Collections.ICollection collection && name.Equals("Count", StringComparison.OrdinalIgnoreCase))
        {
            // Counts come back as decimal because script numbers are decimal; `$List.Count$` for
            // three items gives 3m.
            return (decimal)collection.Count;
        }
        if (target is string text && name.Equals("Length", StringComparison.OrdinalIgnoreCase))
        {
            // Length is the UTF-16 code-unit count, so a surrogate pair counts as 2.
            return (decimal)text.Length;
        }
        throw new DslRuntimeException($"'{reference}': property '{name}' does not exist");
    }

    /// <summary>
    /// A null target or a non-list falls through to the "is not a list" error.
    /// </summary>
    private static object? Index(object? target, int index, string reference) => target switch
    {
        System.Collections.IList list when index >= list.Count =>
            throw new DslRuntimeException($"'{reference}': index {index} is out of range (count {list.Count})"),
        System.Collections.IList list => list[index],
        _ => throw new DslRuntimeException($"'{reference}' is not a list")
    };

    /// <summary>
    /// The value a reference parameter holds: `$Cell$` alone resolves to the
    /// referenced value with its own type; text with something around the
    /// reference is interpolated and the result is a string.
    /// </summary>
    public object? Evaluate(string raw)
    {
        // Only a match spanning the whole string keeps the value's type; `$A$ and $B$` does match
        // at index 0 but is shorter than the string, so it is interpolated.
        var whole = ReferencePattern().Match(raw);
        return whole.Success && whole.Index == 0 && whole.Length == raw.Length
            ? ResolveReference(raw)
            : Interpolate(raw);
    }

    /// <summary>True when <paramref name="raw"/> is exactly one `$…$` reference and nothing else.</summary>
    public static bool IsLoneReference(string raw)
    {
        var whole = ReferencePattern().Match(raw);
        return whole.Success && whole.Index == 0 && whole.Length == raw.Length;
    }

    /// <summary>
    /// The JSON-style value a parameter holds as an expression: a LONE reference
    /// keeps the referenced value's own type (number `3` stays a number, a bool
    /// stays a bool, a date stays a date); literal text, and interpolated text,
    /// are typed by their own shape (`42` a number, `true` a boolean, etc.).
    /// </summary>
    public object? EvaluateTyped(string raw)
    {
        // A lone reference returns its value unchanged, even when that value is a string such as
        // "42".
        var value = Evaluate(raw);
        // Trim lets a lone reference padded with spaces keep its string type instead of being
        // inferred.
        return value is string text && !IsLoneReference(raw.Trim())
            ? ValueConverter.InferLiteral(text)
            : value;
    }

    /// <summary>Evaluates a `=` expression — see <see cref="Expressions.Formula"/>.</summary>
    public object? EvaluateFormula(string raw) => Expressions.Formula.Evaluate(raw, this);

    /// <summary>Replaces each `$name$` with its value; everything else is left untouched.</summary>
    public string Interpolate(string raw)
    {
        // No '$' → nothing to interpolate; this is the per-command hot path (heavily
        // run loops), so skip the regex engine entirely for plain literals.
        return !raw.Contains('$')
            ? raw
            : ReferencePattern().Replace(raw, match => ValueConverter.ToText(ResolveReference(match.Value)));
    }
}
