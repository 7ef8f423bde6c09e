/*
 * Drives the input form, shared code and assembly-reference tools through the MCP client, and
 * checks both each call's reply and what a later read shows. Each test first calls create_project,
 * and the asserts expect a form and block list holding only what that test added.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class FormTests(EditorFixture fixture)
{
    /// <summary>
    /// Three fields in the order Login, Country, Threads. Country is a DropDown with default RU and
    /// two values, which the reorder reply renders inline as Country{RU:Russia|US:USA}.
    /// </summary>
    private const string Fields = "[{\"name\":\"Login\",\"type\":\"Text\",\"variable\":\"login\"}," +
        "{\"name\":\"Country\",\"type\":\"DropDown\",\"variable\":\"country\",\"defaultValue\":\"RU\",\"values\":[{\"value\":\"RU\",\"label\":\"Russia\"},{\"value\":\"US\",\"label\":\"USA\"}]}," +
        "{\"name\":\"Threads\",\"type\":\"Number\",\"variable\":\"threads\"}]";

    [Fact]
    public async Task TheInputFormIsBuiltChangedReorderedAndRemoved()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        var before = await client.CallOkAsync("get_input_settings");
        await client.CallOkAsync("add_input_settings", new { settings = Fields });
        // This renames Login to Account and sets its help text, so later calls must use the name
        // Account.
        await client.CallOkAsync("update_input_settings", new { settings = "[{\"name\":\"Login\",\"newName\":\"Account\",\"help\":\"Your login\"}]" });
        // The list names all three fields, with Login under its new name;
        // ReorderRefusesAListThatSkipsAField shows that a partial list is refused.
        var order = await client.CallOkAsync("reorder_input_settings", new { names = "[\"Threads\",\"Country\",\"Account\"]" });
        // After this removal the form is Country then Account, so the reads below use index 0 for
        // Country and index 1 for the renamed field.
        await client.CallOkAsync("remove_input_settings", new { names = "[\"Threads\"]" });
        var form = await client.CallOkAsync("get_input_settings");
        // The assert below expects login, country, threads in their added order. Neither the
        // rename, the reorder nor the removal of Threads changes this list.
        var variables = await client.CallOkAsync("get_variables");
        // Removing the whole block returns the form to settingsType None, which the final read
        // checks.
        var block = await client.CallOkAsync("remove_input_settings_block");
        var after = await client.CallOkAsync("get_input_settings");

        Assert.Equal("None", before.Text("settingsType"));
        Assert.Equal(["Threads", "Country{RU:Russia|US:USA}", "Account"], order.GetProperty("names").EnumerateArray().Select(n => n.GetString()));
        Assert.Equal("InputSettings", form.Text("settingsType"));
        var country = form.GetProperty("settings")[0];
        Assert.Equal(("Country", "DropDown", "USA"), (country.Text("displayName"), country.Text("type"), country.GetProperty("values")[1].Text("label")));
        Assert.Equal("Your login", form.GetProperty("settings")[1].Text("help"));
        Assert.Equal(["login", "country", "threads"], variables.GetProperty("variables").EnumerateArray().Select(v => v.Text("name")));
        Assert.True(block.GetProperty("removed").GetBoolean());
        Assert.Equal("None", after.Text("settingsType"));
    }

    [Fact]
    public async Task ReorderRefusesAListThatSkipsAField()
    {
        await fixture.Client.CallOkAsync("create_project");
        await fixture.Client.CallOkAsync("add_input_settings", new { settings = Fields });

        // Only two of the three names are sent. The call must fail with validation_failed and
        // leave the original Login-first order in place.
        var refused = await fixture.Client.CallAsync("reorder_input_settings", new { names = "[\"Threads\",\"Login\"]" });
        var form = await fixture.Client.CallOkAsync("get_input_settings");

        Assert.Equal("validation_failed", refused.GetProperty("body").Text("error"));
        Assert.Equal("Login", form.GetProperty("settings")[0].Text("name"));
    }

    [Fact]
    public async Task SharedCodeChangesOnlyWhatIsSent()
    {
        await fixture.Client.CallOkAsync("create_project");

        var created = await fixture.Client.CallOkAsync("set_shared_code", new { usings = "using System.Net;", commonCode = "static int Twice(int x) => 2 * x;" });
        // Sending only loadCodeFromFile finds the block already there, so blockCreated is false
        // and the usings and common code from the first call are kept.
        var again = await fixture.Client.CallOkAsync("set_shared_code", new { loadCodeFromFile = true });
        var code = await fixture.Client.CallOkAsync("get_shared_code");

        Assert.True(created.GetProperty("blockCreated").GetBoolean());
        Assert.False(again.GetProperty("blockCreated").GetBoolean());
        Assert.Equal(("using System.Net;", "static int Twice(int x) => 2 * x;"), (code.Text("usings"), code.Text("commonCode")));
        Assert.True(code.GetProperty("loadCodeFromFile").GetBoolean());
    }

    [Fact]
    public async Task AssemblyReferencesAreReplacedWithoutBlanksOrDuplicates()
    {
        await fixture.Client.CallOkAsync("create_project");

        // The input holds a blank entry and a case-only duplicate of System.Drawing. The read-back
        // keeps the first spelling, drops both the blank and the duplicate, and counts 2.
        var set = await fixture.Client.CallOkAsync("set_gac_references", new { references = "[\"System.Drawing\",\" \",\"system.drawing\",\"[external]MyLib[external]\"]" });
        var read = await fixture.Client.CallOkAsync("get_gac_references");

        Assert.True(set.GetProperty("blockCreated").GetBoolean());
        Assert.Equal(["System.Drawing", "[external]MyLib[external]"], read.GetProperty("references").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal(2, read.GetProperty("totalCount").GetInt32());
    }
}
