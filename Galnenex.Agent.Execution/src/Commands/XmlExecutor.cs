/*
 * Runs "xml" commands against named XML documents kept as sessions in the task context. "open" and
 * "create" register a new XmlSession, from a file or from text or a root name, and every other
 * action first looks up an existing session by --session and usually works through an --xpath
 * expression. Evaluate is the single XPath entry point: Select narrows its result to node lists,
 * Elements narrows further to elements, and ValueOf and ToRecord turn nodes into output values.
 * Edits stay in memory until save, saveas or close with --save writes the document to disk.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using System.Collections;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Galnenex.Agent.Execution.Commands;

public sealed class XmlExecutor : ICommandExecutor
{
    public string CommandType => "xml";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        // The session name is read before the switch because both the creating actions and the
        // session actions need it.
        var name = command.Text(context, "session");
        switch (action)
        {
            case "open":
                // Resolving to a full path makes the error message and the stored session path
                // absolute.
                var path = Path.GetFullPath(command.Text(context, "file"));
                if (!File.Exists(path)) throw new DslRuntimeException("XML file not found: " + path);
                context.OpenSession(XmlSession.Kind, name, new XmlSession(Load(() => XDocument.Load(path)), path));
                return Task.CompletedTask;
            case "create":
                // With --text, the text is parsed and wrapped by Load. Otherwise the new document
                // has a single empty root element named by --root, which defaults to "root". The
                // session path stays null, so a plain save is refused later.
                var document = command.Param("text") is not null
                    ? Load(() => XDocument.Parse(command.Text(context, "text")))
                    : new XDocument(new XElement(command.Text(context, "root", "root")));
                context.OpenSession(XmlSession.Kind, name, new XmlSession(document, null));
                return Task.CompletedTask;
        }

        // Reaching here means the action needs a session that already exists.
        var session = context.GetSession<XmlSession>(XmlSession.Kind, name);
        switch (action)
        {
            case "getvalue":
                var result = Evaluate(session, command, context);
                // A node-set result outputs the text of its first node, and an empty set is an
                // error. Scalar results pass through unchanged, so "count(//item)" outputs a
                // decimal such as 3.
                Web.SetOutput(command, context, result is IList list ? (list.Count == 0 ? throw new DslRuntimeException("No node matches " + command.Text(context, "xpath")) : ValueOf((XObject)list[0]!)) : result);
                break;
            case "setvalue":
                // The value is converted to text once and assigned to every match. Setting an
                // element's Value replaces all of its children with that text. If a non-element,
                // non-attribute node turns up, the loop throws, but nodes handled before it keep
                // their new value.
                var value = Variables.ValueConverter.ToText(command.Value(context, "value")!);
                foreach (var node in Select(session, command, context, requireMatch: true))
                    if (node is XElement element) element.Value = value;
                    else if (node is XAttribute attribute) attribute.Value = value;
                    else throw new DslRuntimeException("setvalue works on elements and attributes");
                break;
            case "getattribute":
                // Only the first matched element is used. A missing attribute outputs null.
                var first = Elements(session, command, context).First();
                Web.SetOutput(command, context, first.Attribute(command.Text(context, "attribute"))?.Value);
                break;
            case "setattribute":
                var attributeValue = Variables.ValueConverter.ToText(command.Value(context, "value")!);
                // SetAttributeValue adds the attribute where it is absent and replaces it where it
                // exists, on every matched element.
                foreach (var element in Elements(session, command, context))
                    element.SetAttributeValue(command.Text(context, "attribute"), attributeValue);
                break;
            case "removeattribute":
                // Elements without the attribute are skipped by the null-conditional call.
                foreach (var element in Elements(session, command, context))
                    element.Attribute(command.Text(context, "attribute"))?.Remove();
                break;
            case "getnodes":
                // Zero matches outputs an empty list rather than failing.
                Web.SetOutput(command, context, Select(session, command, context, requireMatch: false).Select(node => (object?)ToRecord(node)).ToList());
                break;
            case "count":
                var count = Evaluate(session, command, context);
                // A node set yields its size and a scalar is converted to a number, so both "//a"
                // and "count(//a)" give the same count.
                Web.SetOutput(command, context, count is IList nodes ? nodes.Count : Variables.ValueConverter.ToNumber(count!, "XPath result"));
                break;
            case "addnode":
                // The new element is appended as the last child of the first matched element only.
                var parent = Elements(session, command, context).First();
                var added = new XElement(command.Text(context, "name"));
                if (command.Param("value") is not null) added.Value = Variables.ValueConverter.ToText(command.Value(context, "value")!);
                parent.Add(added);
                break;
            case "deletenode":
                // Zero matches is a no-op. Any node whose Parent is null, which includes the root
                // element and any top-level comment, aborts the loop. Nodes removed before that
                // point stay removed.
                foreach (var node in Select(session, command, context, requireMatch: false))
                    if (node is XAttribute attribute) attribute.Remove();
                    else if (node is XNode xnode && xnode.Parent is not null) xnode.Remove();
                    else throw new DslRuntimeException("The root element cannot be deleted");
                break;
            case "getxml":
                // Without --xpath the whole document is output. Otherwise only the first matched
                // element's markup is output.
                Web.SetOutput(command, context, command.Param("xpath") is null ? session.Document.ToString() : Elements(session, command, context).First().ToString());
                break;
            case "save":
                // Sessions built by "create" have a null Path until saveas sets one.
                Save(session, session.Path ?? throw new DslRuntimeException("XML session '" + name + "' was created in memory; use saveas with --file"));
                break;
            case "saveas":
                // Storing the new path makes later save and close --save write to this file.
                session.Path = Path.GetFullPath(command.Text(context, "file"));
                Save(session, session.Path);
                break;
            case "close":
                if (command.Bool(context, "save")) Save(session, session.Path ?? throw new DslRuntimeException("XML session '" + name + "' was created in memory; use saveas with --file"));
                // The session is closed only after a requested save succeeds, so a failed save
                // leaves it open.
                context.CloseSession(XmlSession.Kind, name);
                break;
            default:
                throw new DslRuntimeException("Unknown xml action '" + command.Param("action") + "'");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only XmlException is translated. File errors from XDocument.Load propagate unchanged.
    /// </summary>
    private static XDocument Load(Func<XDocument> load)
    {
        try { return load(); }
        catch (XmlException exception) { throw new DslRuntimeException("Invalid XML: " + exception.Message); }
    }

    private static void Save(XmlSession session, string path)
    {
        var folder = Path.GetDirectoryName(path);
        // A bare file name has an empty folder, so no directory is created for it.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        session.Document.Save(path);
    }

    /// <summary>
    /// Non-string enumerables, which are node sets, become List&lt;XObject&gt;. XPath doubles
    /// become decimals, so "sum(//price)" giving 12.5 yields 12.5m. Strings and booleans pass
    /// through.
    /// </summary>
    private static object? Evaluate(XmlSession session, CommandNode command, TaskExecutionContext context)
    {
        var expression = command.Text(context, "xpath");
        object? result;
        try { result = session.Document.XPathEvaluate(expression, session.Namespaces()); }
        catch (XPathException exception) { throw new DslRuntimeException("Invalid XPath '" + expression + "': " + exception.Message); }
        return result switch
        {
            IEnumerable enumerable when result is not string => enumerable.Cast<XObject>().ToList(),
            double number => (decimal)number,
            _ => result
        };
    }

    private static List<XObject> Select(XmlSession session, CommandNode command, TaskExecutionContext context, bool requireMatch)
    {
        var result = Evaluate(session, command, context) as List<XObject> ?? throw new DslRuntimeException("XPath '" + command.Text(context, "xpath") + "' must select nodes");
        if (requireMatch && result.Count == 0) throw new DslRuntimeException("No node matches " + command.Text(context, "xpath"));
        return result;
    }

    private static List<XElement> Elements(XmlSession session, CommandNode command, TaskExecutionContext context)
    {
        // Attribute, text and other node matches are filtered out. If no element is left, the call
        // fails even though the XPath matched.
        var result = Select(session, command, context, requireMatch: true).OfType<XElement>().ToList();
        if (result.Count <= 0) throw new DslRuntimeException("XPath '" + command.Text(context, "xpath") + "' must select elements");
        return result;
    }

    /// <summary>
    /// An element's Value concatenates all of its descendant text. Comments and other nodes fall
    /// back to their markup.
    /// </summary>
    private static string ValueOf(XObject node) => node switch
    {
        XElement element => element.Value,
        XAttribute attribute => attribute.Value,
        XText text => text.Value,
        _ => node.ToString()
    };

    /// <summary>
    /// Each record holds Name, Value and Xml, plus one key per attribute by local name. TryAdd
    /// keeps the first value, so an attribute called Name, Value or Xml never overwrites the fixed
    /// keys. Name is null for nodes that are neither elements nor attributes.
    /// </summary>
    private static Dictionary<string, object?> ToRecord(XObject node)
    {
        var record = Variables.ValueConverter.NewRecord();
        record["Name"] = node is XElement element ? element.Name.LocalName : node is XAttribute namedAttribute ? namedAttribute.Name.LocalName : null;
        record["Value"] = ValueOf(node);
        record["Xml"] = node.ToString();
        if (node is XElement owner)
            foreach (var attribute in owner.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration))
                record.TryAdd(attribute.Name.LocalName, attribute.Value);
        return record;
    }
}
