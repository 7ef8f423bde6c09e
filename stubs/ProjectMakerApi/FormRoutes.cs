// Stand-in for the ProjectMaker editor api: the input settings form, the shared C# code block and the
// extra assembly references.
using CyneRex.PublicApi.ProjectMaker.Dtos;
using Microsoft.AspNetCore.Mvc;

namespace ProjectMakerApi;

public static class FormRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("projects/current/input-settings", (Editor editor) =>
        {
            var form = editor.Current.InputSettings;
            return new GetInputSettingsResult { Settings = form ?? new(), TotalCount = form?.Count ?? 0, SettingsType = Kind(form) };
        });

        api.MapPost("projects/current/input-settings", (Editor editor, AddInputSettingsInput input) =>
        {
            var project = editor.Edit();
            var form = project.InputSettings ??= new();
            return new AddInputSettingsResult
            {
                Items = DataRoutes.Each(input.Settings, s => s.Name, setting =>
                {
                    if (string.IsNullOrWhiteSpace(setting.Name) || setting.Name.IndexOfAny(['{', '}']) >= 0)
                        throw ApiException.Invalid("A name is required, without braces.");
                    if (form.Any(f => f.DisplayName == setting.Name))
                        throw ApiException.Invalid($"'{setting.Name}' already exists.");
                    var field = new InputSettingDefinition { DisplayName = setting.Name, Type = setting.Type ?? InputSettingType.Text };
                    Apply(project, field, setting);
                    form.Add(field);
                })
            };
        });

        api.MapPut("projects/current/input-settings", (Editor editor, UpdateInputSettingsInput input) =>
        {
            var project = editor.Edit();
            return new UpdateInputSettingsResult
            {
                Items = DataRoutes.Each(input.Settings, s => s.Name, patch =>
                {
                    var field = Field(project, patch.Name);
                    field.DisplayName = string.IsNullOrEmpty(patch.NewName) ? field.DisplayName : patch.NewName;
                    field.Type = patch.Type ?? field.Type;
                    Apply(project, field, patch);
                })
            };
        });

        api.MapDelete("projects/current/input-settings", (Editor editor, [FromBody] RemoveInputSettingsInput input) =>
        {
            var project = editor.Edit();
            return new RemoveInputSettingsResult { Items = DataRoutes.Each(input.Names, n => n, name => project.InputSettings!.Remove(Field(project, name))) };
        });

        api.MapPut("projects/current/input-settings/order", (Editor editor, ReorderInputSettingsInput input) =>
        {
            var project = editor.Edit();
            var ordered = input.Names.Select(name => Field(project, name)).ToList();
            if (ordered.Distinct().Count() != ordered.Count || ordered.Count != (project.InputSettings?.Count ?? 0))
                throw ApiException.Invalid("Pass every input setting's name exactly once: nothing moved.");
            project.InputSettings = ordered;
            return new ReorderInputSettingsResult { Names = ordered.Select(f => f.Name).ToList() };
        });

        api.MapDelete("projects/current/input-settings/block", (Editor editor) =>
        {
            var project = editor.Edit();
            var removed = project.InputSettings != null;
            project.InputSettings = null;
            return new RemoveInputSettingsBlockResult { Removed = removed, SettingsType = InputSettingsType.None };
        });

        api.MapGet("projects/current/shared-code", (Editor editor) => editor.Current.SharedCode ?? new GetSharedCodeResult());

        api.MapPut("projects/current/shared-code", (Editor editor, SetSharedCodeInput input) =>
        {
            var project = editor.Edit();
            var created = project.SharedCode is null;
            var code = project.SharedCode ??= new GetSharedCodeResult();
            code.Usings = input.Usings ?? code.Usings;
            code.CommonCode = input.CommonCode ?? code.CommonCode;
            code.LoadCodeFromFile = input.LoadCodeFromFile ?? code.LoadCodeFromFile;
            code.LocalPath = input.LocalPath ?? code.LocalPath;
            return new SetSharedCodeResult { BlockCreated = created };
        });

        api.MapGet("projects/current/gac-references", (Editor editor) =>
        {
            var references = editor.Current.GacReferences ?? new();
            return new GetGacReferencesResult { References = references, TotalCount = references.Count };
        });

        api.MapPut("projects/current/gac-references", (Editor editor, SetGacReferencesInput input) =>
        {
            var project = editor.Edit();
            var created = project.GacReferences is null;
            var references = project.GacReferences = input.References.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new SetGacReferencesResult { References = references, TotalCount = references.Count, BlockCreated = created };
        });
    }

    private static InputSettingsType Kind(List<InputSettingDefinition>? form) => form is null ? InputSettingsType.None : InputSettingsType.InputSettings;

    /// <summary>A field by its stored name, or by its displayed name when only one field goes by it.</summary>
    private static InputSettingDefinition Field(EditorProject project, string name)
    {
        var form = project.InputSettings ?? new();
        var displayed = form.Where(f => f.DisplayName == name).ToList();
        return form.FirstOrDefault(f => f.Name == name) ?? (displayed.Count == 1 ? displayed[0]
            : throw (displayed.Count == 0 ? ApiException.NotFound($"No input setting '{name}'.") : ApiException.Invalid($"More than one input setting is shown as '{name}'.")));
    }

    /// <summary>Sets the fields sent; binding to a variable that does not exist creates it; a choice field keeps its options in its name.</summary>
    private static void Apply(EditorProject project, InputSettingDefinition field, InputSettingDefinition patch)
    {
        if (patch.Values is { } values && (values.Any(v => $"{v.Value}{v.Label}".IndexOfAny(['{', '}', '|', ':']) >= 0) || values.Any(v => v.Label is null) && values.Any(v => v.Label != null)))
            throw ApiException.Invalid("Values cannot contain { } | or :, and either every value carries a label or none does.");
        field.Values = patch.Values is null ? field.Values : patch.Values.Count == 0 ? null : patch.Values;
        field.DefaultValue = patch.DefaultValue ?? field.DefaultValue;
        field.Help = patch.Help ?? field.Help;
        field.Variable = patch.Variable ?? field.Variable;
        if (!string.IsNullOrEmpty(field.Variable) && project.Variables.All(v => v.Name != field.Variable))
            project.Variables.Add(DataRoutes.NewVariable(new VariableDefinition { Name = field.Variable, DefaultValue = field.DefaultValue }));
        field.Name = field.Values is null ? field.DisplayName! : $"{field.DisplayName}{{{string.Join("|", field.Values.Select(v => v.Label is null ? v.Value : $"{v.Value}:{v.Label}"))}}}";
    }
}
