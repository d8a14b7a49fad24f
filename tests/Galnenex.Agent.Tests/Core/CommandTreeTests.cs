/*
 * Checks that CommandTree.Parse turns a JSON array of camel-case command nodes into nodes with
 * their params, nested bodies and branches, and that IsFormula treats a param as a formula only
 * when it is listed and its text starts with '='.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Tests.Core;

public sealed class CommandTreeTests
{
    [Fact]
    public void Parse_reads_camel_case_nodes_with_bodies_and_branches()
    {
        var tree = CommandTree.Parse("""
            [{"id":"1","type":"if","line":3,"params":{"condition":"1 = 1"},
              "body":[{"id":"2","type":"log","params":{"message":"yes"}}],
              "branches":[{"id":"3","type":"else","body":[{"id":"4","type":"log","disabled":true}]}]}]
            """);

        var node = Assert.Single(tree);
        Assert.Equal(("if", 3, "1 = 1"), (node.Type, node.Line, node.Param("condition")));
        Assert.Equal("yes", node.Body![0].Param("message"));
        Assert.True(node.Branches![0].Body![0].Disabled);
        // Param lookup is expected to be case-sensitive: the node has "condition", so asking for
        // "Condition" gives null.
        Assert.Null(node.Param("Condition"));
        // A JSON null document is expected to parse to an empty tree rather than to null.
        Assert.Empty(CommandTree.Parse("null"));
    }

    /// <summary>
    /// Only the first row has both conditions: "value" is in the formulas list and its text begins
    /// with '='; dropping the '=', the listing, or listing another name each gives false.
    /// </summary>
    [Theory]
    [InlineData("""{"params":{"value":"=1+2"},"formulas":["value"]}""", true)]
    [InlineData("""{"params":{"value":"1+2"},"formulas":["value"]}""", false)]
    [InlineData("""{"params":{"value":"=1+2"}}""", false)]
    [InlineData("""{"params":{"value":"=1+2"},"formulas":["other"]}""", false)]
    public void IsFormula_needs_both_the_listing_and_the_leading_equals(string node, bool expected)
        => Assert.Equal(expected, CommandTree.Parse($"[{node}]")[0].IsFormula("value"));
}
