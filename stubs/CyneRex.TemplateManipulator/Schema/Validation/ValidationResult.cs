// Stand-in for the maker's validator results (CyneRex.TemplateManipulator), written from what the
// ProjectMaker MCP server reads.
namespace CyneRex.TemplateManipulator.Schema.Validation;

/// <summary>The verdict of a validation: valid, or the errors found.</summary>
public sealed class ValidationResult
{
    public static ValidationResult Success { get; } = new(Array.Empty<ValidationError>());

    public ValidationResult(IReadOnlyList<ValidationError> errors) => Errors = errors;

    public IReadOnlyList<ValidationError> Errors { get; }

    public bool IsValid => Errors.Count == 0;
}

/// <summary>One problem found, with what was expected and what was got.</summary>
public sealed record ValidationError(string? ParameterName, string Code, string Message, string[]? Expected = null, string? Got = null);
