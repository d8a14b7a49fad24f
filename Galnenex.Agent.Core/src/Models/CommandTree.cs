/*
 * Deserializes a JSON array into CommandNode objects using System.Text.Json web defaults, so
 * property names match camelCase and case-insensitively. Nested blocks come back as further nodes
 * in Body and Branches.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnenex.Agent.Core.Models;

/// <summary>Один узел дерева команд.</summary>
public sealed class CommandNode
{
    public string Id { get; init; } = string.Empty;

    public string Type { get; init; } = string.Empty;

    public Dictionary<string, string> Params { get; init; } = new(StringComparer.Ordinal);

    public int? Line { get; init; }

    public bool Disabled { get; init; }

    /// <summary>Тело блока.</summary>
    public List<CommandNode>? Body { get; init; }

    /// <summary>Вторая ветка (Else / Exception).</summary>
    public List<CommandNode>? Branches { get; init; }

    /// <summary>Имена параметров, значения которых — формулы (начинаются с =).</summary>
    public List<string>? Formulas { get; init; }

    public string? Param(string name) =>
        Params.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// This is true only when the name is listed in Formulas, is present in Params, and its value
    /// starts with '='. For example, Formulas ["x"] with x="=A1+1" gives true, while x="5" or a
    /// null Formulas gives false.
    /// </summary>
    public bool IsFormula(string name) =>
        Formulas is { Count: > 0 } f && f.Contains(name, StringComparer.Ordinal) &&
        Params.TryGetValue(name, out var v) && v.StartsWith('=');
}

public static class CommandTree
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// JSON null yields an empty list, and malformed JSON throws JsonException.
    /// </summary>
    public static IReadOnlyList<CommandNode> Parse(string json)
        => JsonSerializer.Deserialize<List<CommandNode>>(json, Options) ?? [];
}
