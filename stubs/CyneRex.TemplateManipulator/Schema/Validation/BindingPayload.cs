// Stand-in for the maker's finder payload types (CyneRex.TemplateManipulator), written from what the
// ProjectMaker MCP server builds.
namespace CyneRex.TemplateManipulator.Schema.Validation;

/// <summary>A finder's fields: scalar values and nested arrays of rows.</summary>
public interface IBindingPayload
{
    IReadOnlyDictionary<string, string> Scalars { get; }

    IReadOnlyDictionary<string, IReadOnlyList<IBindingPayload>> Nested { get; }
}

/// <summary>An <see cref="IBindingPayload"/> over plain dictionaries.</summary>
public sealed class DictionaryBindingPayload : IBindingPayload
{
    public static DictionaryBindingPayload Empty { get; } = new(new Dictionary<string, string>(), null);

    public DictionaryBindingPayload(IReadOnlyDictionary<string, string> scalars, IReadOnlyDictionary<string, IReadOnlyList<IBindingPayload>>? nested)
    {
        Scalars = scalars;
        Nested = nested ?? new Dictionary<string, IReadOnlyList<IBindingPayload>>();
    }

    public IReadOnlyDictionary<string, string> Scalars { get; }

    public IReadOnlyDictionary<string, IReadOnlyList<IBindingPayload>> Nested { get; }
}
