/*
 * Checks that VariableSyntax rewrites open "$name" references into the enclosed "$name$" form,
 * both in loose text and across a parsed command tree. UpgradeTree is expected to walk params in
 * bodies and branches and to leave a javascript node's code untouched.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Tests.Core;

public sealed class VariableSyntaxTests
{
    [Theory]
    [InlineData("no references", "no references")]
    [InlineData("Hello $name", "Hello $name$")]
    [InlineData("$a.b[0] and $c$", "$a.b[0]$ and $c$")]
    public void Upgrade_encloses_open_references_and_keeps_enclosed_ones(string text, string expected)
        => Assert.Equal(expected, VariableSyntax.Upgrade(text));

    [Fact]
    public void UpgradeTree_rewrites_nested_params_but_not_javascript_code()
    {
        var tree = CommandTree.Parse("""
            [{"type":"if","params":{"condition":"$x > 1"},
              "body":[{"type":"javascript","params":{"code":"let y = $x;","output":"$out"}}],
              "branches":[{"type":"log","params":{"message":"$x"}}]}]
            """);

        VariableSyntax.UpgradeTree(tree);

        Assert.Equal("$x$ > 1", tree[0].Params["condition"]);
        // The javascript node's code keeps its bare $x, while its output param on the next line is
        // still upgraded, so the exemption covers only the code param.
        Assert.Equal("let y = $x;", tree[0].Body![0].Params["code"]);
        Assert.Equal("$out$", tree[0].Body![0].Params["output"]);
        Assert.Equal("$x$", tree[0].Branches![0].Params["message"]);
    }
}
