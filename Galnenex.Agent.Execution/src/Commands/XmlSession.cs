using System.Xml;
using System.Xml.Linq;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// A document as the flow sees it: the tree, and the path it was opened from.
/// </summary>
public sealed class XmlSession(XDocument document, string path)
{
    public const string Kind = "xml";

    public XDocument Document { get; } = document;

    /// <summary>
    /// Settable, so the path can change after the session is opened.
    /// </summary>
    public string? Path { get; set; } = path;

    /// <summary>
    /// The namespace declarations on the root element under their prefixes, so a query can use the
    /// prefixes the document is written with (//soap:Body). The default namespace is bound to 'ns'.
    /// </summary>
    public IXmlNamespaceResolver Namespaces()
    {
        var manager = new XmlNamespaceManager(new NameTable());
        foreach (var declaration in Document.Root?.Attributes().Where(a => a.IsNamespaceDeclaration) ?? [])
            manager.AddNamespace(declaration.Name.Namespace == XNamespace.None ? "ns" : declaration.Name.LocalName,
                declaration.Value);
        return manager;
    }
}
