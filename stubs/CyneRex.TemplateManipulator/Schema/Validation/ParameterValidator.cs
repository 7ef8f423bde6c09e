// Stand-in for the maker's parameter validator (CyneRex.TemplateManipulator): checks a cube's
// parameters, results and finder against its catalog variant.
namespace CyneRex.TemplateManipulator.Schema.Validation;

/// <summary>Checks values sent for a variant against what the catalog declares for it.</summary>
public static class ParameterValidator
{
    /// <summary>Unknown parameter or result names, required parameters left empty, values outside possibleValues.</summary>
    public static ValidationResult Validate(ActionCategory? category, ActionVariant variant, IDictionary<string, string?>? parameters, IDictionary<string, string?>? results)
    {
        var errors = new List<ValidationError>();
        var known = variant.Parameters.Select(p => p.Name).ToArray();
        foreach (var (name, value) in parameters ?? new Dictionary<string, string?>())
        {
            var schema = variant.Parameters.FirstOrDefault(p => p.Name == name);
            if (schema is null)
                errors.Add(new(name, "UNKNOWN_PARAMETER", $"'{variant.Action}' has no parameter '{name}'.", known, name));
            else if (!string.IsNullOrEmpty(value) && schema.PossibleValues is { Count: > 0 } allowed && !allowed.Contains(value))
                errors.Add(new(name, "VALUE_NOT_ALLOWED", $"'{value}' is not a possible value of '{name}'.", allowed.ToArray(), value));
        }
        foreach (var schema in variant.Parameters.Where(p => p.Required))
            if (parameters is null || !parameters.TryGetValue(schema.Name, out var value) || string.IsNullOrWhiteSpace(value))
                errors.Add(new(schema.Name, "REQUIRED_PARAMETER_MISSING", $"Parameter '{schema.Name}' is required.", schema.PossibleValues?.ToArray()));
        foreach (var name in (results ?? new Dictionary<string, string?>()).Keys.Where(r => !variant.Results.Contains(r)))
            errors.Add(new(name, "UNKNOWN_RESULT", $"'{variant.Action}' has no result '{name}'.", variant.Results.ToArray(), name));
        return errors.Count == 0 ? ValidationResult.Success : new ValidationResult(errors);
    }

    /// <summary>The finder kind must be one the variant accepts; its fields must be known and the required ones present.</summary>
    public static ValidationResult ValidateBindings(ActionCategory? category, ActionVariant variant, string discriminator, IBindingPayload payload)
    {
        var accepted = AcceptedBindings(category, variant).ToList();
        var binding = accepted.FirstOrDefault(b => b.DiscriminatorValue == discriminator);
        if (binding is null)
            return new ValidationResult(new[]
            {
                new ValidationError(category?.BindingDiscriminator, "UNKNOWN_BINDING", $"'{variant.Action}' does not accept the finder '{discriminator}'.",
                    accepted.Select(b => b.DiscriminatorValue).ToArray(), discriminator)
            });

        var errors = new List<ValidationError>();
        var fields = binding.Fields.Select(f => f.Name).ToArray();
        foreach (var name in payload.Scalars.Keys.Concat(payload.Nested.Keys).Where(n => !fields.Contains(n)))
            errors.Add(new(name, "UNKNOWN_BINDING_FIELD", $"Finder '{discriminator}' has no field '{name}'.", fields, name));
        foreach (var field in binding.Fields.Where(f => f.Required))
            if (field.Nested ? !payload.Nested.ContainsKey(field.Name) : string.IsNullOrWhiteSpace(payload.Scalars.GetValueOrDefault(field.Name)))
                errors.Add(new(field.Name, "REQUIRED_BINDING_FIELD_MISSING", $"Finder '{discriminator}' needs the field '{field.Name}'."));
        return errors.Count == 0 ? ValidationResult.Success : new ValidationResult(errors);
    }

    /// <summary>The finder kinds a variant accepts: those it names, else all of its category's.</summary>
    public static IEnumerable<BindingSchema> AcceptedBindings(ActionCategory? category, ActionVariant variant)
        => (category?.Bindings ?? new List<BindingSchema>())
            .Where(b => variant.AcceptedBindings is null || variant.AcceptedBindings.Contains(b.DiscriminatorValue));
}
