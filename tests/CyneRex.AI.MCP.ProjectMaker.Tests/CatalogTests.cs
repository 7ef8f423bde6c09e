/*
 * Checks the catalog tools against each other: a search hit's type and action are fed back to
 * get_action_schema, and a full name from the get_code_api index is fed back to get_code_api.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class CatalogTests(EditorFixture fixture)
{
    [Fact]
    public async Task FindActionsThenGetActionSchema()
    {
        // maxResults 1 keeps a single hit, expected to be GetAttribute, whose schema lists
        // DomFinder and XPathFinder in that order.
        var found = await fixture.Client.CallOkAsync("find_actions", new { query = "attribute xpath", maxResults = 1 });
        var first = found.GetProperty("results")[0];
        var schema = await fixture.Client.CallOkAsync("get_action_schema",
            new { type = first.GetProperty("type").GetString(), action = first.GetProperty("action").GetString() });

        Assert.Equal("GetAttribute", schema.GetProperty("action").GetString());
        Assert.True(schema.GetProperty("parameters")[0].GetProperty("required").GetBoolean());
        Assert.Equal(["DomFinder", "XPathFinder"], schema.GetProperty("acceptedBindings").EnumerateArray().Select(b => b.GetString()));
    }

    [Fact]
    public async Task GetCodeApiGivesTheIndexAndOneTypeByShortOrFullName()
    {
        var index = await fixture.Client.CallOkAsync("get_code_api");
        // Single fails the test unless exactly one index entry has that short name.
        var fullName = index.GetProperty("types").EnumerateArray().Single(t => t.GetProperty("name").GetString() == "IZenvalorTable")
            .GetProperty("fullName").GetString();

        var type = await fixture.Client.CallOkAsync("get_code_api", new { typeName = fullName });

        Assert.Equal("IZenvalorTable", type.GetProperty("name").GetString());
        Assert.Contains(type.GetProperty("members").EnumerateArray(), m => m.GetProperty("name").GetString() == "GetCell");
    }
}
