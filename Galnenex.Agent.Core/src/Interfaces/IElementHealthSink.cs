namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Consumes element-performance measurements (see <see cref="ElementHealthEntry"/>).</summary>
public interface IElementHealthSink
{
    /// <summary>
    /// A sink receives every entry; the interface promises nothing about storage or ordering.
    /// </summary>
    void Write(ElementHealthEntry entry);
}
