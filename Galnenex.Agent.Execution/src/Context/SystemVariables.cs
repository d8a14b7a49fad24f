/*
 * Presents a fixed table of named readers as a read-only dictionary keyed without regard to case.
 * Each lookup, enumeration or read of Values calls the reader, so a value reflects the moment it
 * is asked for. The context captured by the primary constructor is read live in the same way.
 * Every member that would change the record throws a script error instead.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Context;

/// <summary>
/// The built-in <c>$System$</c> record: the run, the machine and the clock. Each value is read at the
/// moment it is used, so <c>$System.Now$</c> is the time of the command that reads it, although the
/// context builds this record only once. Scripts cannot change it.
/// </summary>
public sealed class SystemVariables(TaskExecutionContext context) : IDictionary<string, object?>
{
    /// <summary>
    /// Counts and line numbers are cast to decimal because the language holds every number as one.
    /// Line is null while no command is current.
    /// </summary>
    private readonly Dictionary<string, Func<object?>> _values = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Now"] = () => DateTime.Now,
        ["Today"] = () => DateTime.Today,
        ["TaskName"] = () => context.TaskName,
        ["ExecutionId"] = () => context.ExecutionId,
        ["AgentName"] = () => context.AgentName,
        ["CallDepth"] = () => (decimal)context.CallDepth,
        ["Line"] = () => context.CurrentCommand?.Line is { } line ? (decimal)line : null,
        ["MachineName"] = () => Environment.MachineName,
        ["UserName"] = () => Environment.UserName,
        ["UserDomain"] = () => Environment.UserDomainName,
        ["OSVersion"] = () => Environment.OSVersion.VersionString,
        ["CurrentFolder"] = () => Environment.CurrentDirectory,
        ["TempFolder"] = () => Path.GetTempPath(),
        ["DesktopFolder"] = () => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        ["DocumentsFolder"] = () => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        ["NewLine"] = () => Environment.NewLine,
        ["Tab"] = () => "\t",
    };

    public object? this[string key]
    {
        // A missing key throws KeyNotFoundException here, while TryGetValue reports it by
        // returning false.
        get => _values.TryGetValue(key, out var read) ? read() : throw new KeyNotFoundException(key);
        set => throw ReadOnly();
    }

    public ICollection<string> Keys => _values.Keys;

    /// <summary>
    /// Calls every reader once and copies the results into a new list, so two reads can differ, for
    /// example in Now.
    /// </summary>
    public ICollection<object?> Values => _values.Values.Select(read => read()).ToList();

    public int Count => _values.Count;

    public bool IsReadOnly => true;

    public bool ContainsKey(string key) => _values.ContainsKey(key);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out object? value)
    {
        value = _values.TryGetValue(key, out var read) ? read() : null;
        // The result depends on whether a reader was found, not on the value it produced. Line
        // with no current command still returns true with a null value.
        return read is not null;
    }

    /// <summary>
    /// The value is read fresh before it is compared, so a pair holding an earlier Now usually no
    /// longer matches.
    /// </summary>
    public bool Contains(KeyValuePair<string, object?> item) =>
        TryGetValue(item.Key, out var value) && Equals(value, item.Value);

    public void CopyTo(KeyValuePair<string, object?>[] array, int arrayIndex)
    {
        foreach (var pair in this)
            array[arrayIndex++] = pair;
    }

    /// <summary>
    /// The enumerator calls each reader only as it reaches that pair.
    /// </summary>
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() =>
        _values.Select(pair => new KeyValuePair<string, object?>(pair.Key, pair.Value())).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Add(string key, object? value) => throw ReadOnly();

    public void Add(KeyValuePair<string, object?> item) => throw ReadOnly();

    public bool Remove(string key) => throw ReadOnly();

    public bool Remove(KeyValuePair<string, object?> item) => throw ReadOnly();

    public void Clear() => throw ReadOnly();

    private static DslRuntimeException ReadOnly() => new("$System$ is built in and cannot be changed");
}
