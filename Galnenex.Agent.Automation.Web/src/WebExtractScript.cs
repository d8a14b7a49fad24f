using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// The script an extraction runs over its items, shared by the extract command and the picker's
/// preview so that the preview shows exactly what a run will read.
/// </summary>
internal static class WebExtractScript
{
    /// <summary>The item selector as Playwright reads it, XPath or CSS alike.</summary>
    public static string Selector(string itemSelector) => PlaywrightWebAutomation.Normalize(itemSelector);

    /// <summary>
    /// Gets the matched items and the arguments; returns <c>{rows: [[cell]], count}</c>, where count
    /// is every item matched and rows stop at maxRows (0 for all). A column's path is XPath when it
    /// starts with "/", "(", "./" or "..", "." being the item itself, and CSS otherwise; a cell
    /// whose path finds nothing is null. Reading "text" gives the rendered text, "html" the
    /// markup, "value" a field's value, any other name the element's plain property (so href is
    /// the full address) or else its attribute.
    /// </summary>
    public const string Expression = """
        (items, { columns, maxRows }) => {
          const clean = (text) => (text ?? '').replace(/\s+/g, ' ').trim();
          const isXPath = (path) => /^(\.\.?(\/|$)|\/|\()/.test(path);
          const find = (item, path) => {
            if (!path || path === '.') return item;
            if (isXPath(path)) return item.ownerDocument.evaluate(path, item, null, XPathResult.FIRST_ORDERED_NODE_TYPE, null).singleNodeValue;
            return item.querySelector(path);
          };
          const read = (node, how) => {
            if (!node) return null;
            // An attribute or text node chosen by the path ("@href", "text()") reads as its text.
            if (node.nodeType !== Node.ELEMENT_NODE) return clean(node.textContent);
            switch (how.toLowerCase()) {
              case 'text': return clean(node.innerText ?? node.textContent);
              case 'html': return node.innerHTML;
              case 'value': return node.value ?? node.getAttribute('value');
              default: {
                const value = node[how];
                if (value !== undefined && value !== null && typeof value !== 'object' && typeof value !== 'function') return String(value);
                return node.getAttribute(how);
              }
            }
          };
          const taken = maxRows > 0 ? items.slice(0, maxRows) : items;
          return { rows: taken.map((item) => columns.map((column) => read(find(item, column.path), column.read))), count: items.length };
        }
        """;

    /// <summary>The columns with their defaults filled in: path "." (the item) and reading "text".</summary>
    public static object Arguments(IReadOnlyList<WebExtractColumn> columns, int maxRows) => new
    {
        columns = columns
            .Select(column => new
            {
                path = string.IsNullOrWhiteSpace(column.Path) ? "." : column.Path,
                read = string.IsNullOrWhiteSpace(column.Read) ? "text" : column.Read
            })
            .ToArray(),
        maxRows
    };
}
