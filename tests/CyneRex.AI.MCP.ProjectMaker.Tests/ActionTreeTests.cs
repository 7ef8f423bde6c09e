/*
 * Drives the action tree through MCP tool calls and checks each change by reading it back. Cubes
 * are added with AddCubeAsync, which gives the new action id and its group. They are then changed
 * with the update, rename, move, link, property and cursor tools. get_action_details,
 * get_project_structure or get_cursor show the outcome. The tests use the fixture's client and the
 * one editor behind it, and being in one xUnit collection they don't run in parallel. Each begins
 * with create_project, since the editor api keeps a single project and creating one replaces it.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class ActionTreeTests(EditorFixture fixture)
{
    [Fact]
    public async Task CubesAreAddedWithTheirFinderAndUpdated()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // A cube added later without a group is expected to land in this group: the link's groupId
        // is checked against it.
        var (navigate, group) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");
        // Parameters, results and finder go as JSON strings; FinderType picks the binding, and the
        // finder's other keys come back under finder.scalars.
        var link = await client.CallOkAsync("add_action", new
        {
            type = "HtmlElement", action = "GetAttribute", parameters = "{\"AttributeName\":\"href\"}",
            results = "{\"OutputVariable\":\"firstLink\"}", finder = "{\"FinderType\":\"XPathFinder\",\"XPath\":\"//a[1]\"}"
        });
        // Only Url changes, and the details read below are expected to show the new value.
        await client.CallOkAsync("update_action", new { actionId = navigate, groupId = group, type = "WebBrowser", action = "CMD_NAVIGATE", parameters = "{\"Url\":\"https://example.org\"}" });

        var navigateDetails = await client.CallOkAsync("get_action_details", new { actionId = navigate, groupId = group });
        // No groupId here: the action is found by its id alone, searching every group.
        var linkDetails = await client.CallOkAsync("get_action_details", new { actionId = link.Text("actionId") });

        Assert.Equal(group, link.Text("groupId"));
        Assert.Equal("https://example.org", navigateDetails.GetProperty("parameters").Text("Url"));
        Assert.Equal("XPathFinder", linkDetails.Text("finderType"));
        Assert.Equal("//a[1]", linkDetails.GetProperty("finder").GetProperty("scalars").Text("XPath"));
        Assert.Equal("firstLink", linkDetails.GetProperty("results").Text("OutputVariable"));
    }

    [Fact]
    public async Task CubesAreRenamedRegroupedAndRemoved()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // Three cubes in one group, which the next steps empty: two are moved out and the third is
        // removed.
        var (open, group) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");
        var (wait, _) = await client.AddCubeAsync("Logic", "Pause", "{\"Duration\":\"1\"}");
        var (refresh, _) = await client.AddCubeAsync("WebBrowser", "CMD_REFRESH");

        await client.CallOkAsync("rename_action", new { actionId = open, groupId = group, name = "Open the shop" });
        // Moving without naming a target group is expected to create one, whose id the reply gives
        // as targetGroupId.
        var moved = await client.CallOkAsync("move_actions_to_group", new { actions = new[] { new { groupId = group, actionId = wait }, new { groupId = group, actionId = refresh } } });
        var newGroup = moved.Text("targetGroupId");
        await client.CallOkAsync("rename_group", new { groupId = newGroup, name = "settle" });
        var cursor = await client.CallOkAsync("get_cursor");
        await client.CallOkAsync("remove_action", new { actionId = open, groupId = group });
        var structure = await client.CallOkAsync("get_project_structure", new { full = "true" });

        Assert.Equal(refresh, cursor.Text("actionId"));
        // The original group holds no cube after the move and the removal, so only the new group
        // is expected to remain, its nodes in the order wait and refresh were moved.
        var only = Assert.Single(structure.GetProperty("groups").EnumerateArray());
        Assert.Equal(newGroup, only.Text("groupId"));
        Assert.Equal("settle", only.Text("label"));
        Assert.Equal([wait, refresh], structure.GetProperty("nodes").EnumerateArray().Select(n => n.Text("actionId")));
    }

    [Fact]
    public async Task LinksAndFlagsAreSetPerItem()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        var (open, group) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");
        var (retry, _) = await client.AddCubeAsync("WebBrowser", "CMD_REFRESH");

        // Each link is applied on its own and reported per item. The first names its target in the
        // group|action form, and the second gives a bare id and no groupId. The third uses branch
        // Default, which is expected to fail while the other two still succeed.
        var links = await client.CallOkAsync("set_action_links", new
        {
            links = new object[]
            {
                new { actionId = open, groupId = group, branch = "OnError", targetActionId = $"{group}|{retry}" },
                new { actionId = retry, branch = "OnSuccess", targetActionId = open },
                new { actionId = retry, branch = "Default", targetActionId = open }
            }
        });
        // Flags and comment go as strings; the reply echoes the flags, and the comment is read
        // back as the cube's name.
        var flags = await client.CallOkAsync("set_action_properties", new { actionId = retry, groupId = group, optional = "true", comment = "Try again" });
        var details = await client.CallOkAsync("get_action_details", new { actionId = retry, groupId = group });

        Assert.Equal([true, true, false], links.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("success").GetBoolean()));
        Assert.True(flags.GetProperty("optional").GetBoolean());
        Assert.False(flags.GetProperty("disabled").GetBoolean());
        Assert.Equal("Try again", details.Text("name"));
        // Only the OnSuccess link of retry remains, since the Default one was refused; its target
        // comes back as a bare action id.
        Assert.Equal(open, Assert.Single(details.GetProperty("links").EnumerateArray()).Text("targetActionId"));
    }

    [Fact]
    public async Task TheCursorDecidesWhereTheNextCubeGoes()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        var (first, group) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");
        await client.AddCubeAsync("WebBrowser", "CMD_REFRESH");

        // Given without groupId, the cursor's group is looked up: get_cursor is expected to report
        // the group of first.
        await client.CallOkAsync("set_cursor", new { actionId = first });
        var cursor = await client.CallOkAsync("get_cursor");
        // With the cursor on the first of two cubes, the new cube is expected right after it, at
        // index 1 (first, inserted, refresh), not at the end.
        var (inserted, _) = await client.AddCubeAsync("Logic", "Pause", "{\"Duration\":\"1\"}");
        var nodes = (await client.CallOkAsync("get_project_structure", new { groupId = group })).GetProperty("nodes");

        Assert.Equal(group, cursor.Text("groupId"));
        Assert.Equal(inserted, nodes[1].Text("actionId"));
    }
}
