/*
 * Builds a small action graph through MCP and checks the structure, search, path and connection
 * reads on it, plus the errors each read gives for input it cannot answer. Every test starts with
 * BuildAsync, which returns the ids the asserts compare against. One test connects a second server
 * with a 300-character FullStructureMaxChars limit to the same API, to see the full view fall back
 * to the overview.
 */
using System.Text.Json;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class GraphTests(EditorFixture fixture)
{
    /// <summary>Start → check, check fails into cleanup (a group of its own), cleanup is a dead end.</summary>
    private async Task<(string Start, string Check, string Cleanup, string Group, string CleanupGroup)> BuildAsync()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // The first cube added becomes the start action, which the overview later reports as
        // startActionId.
        var (start, group) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");
        var (check, _) = await client.AddCubeAsync("Logic", "If", "{\"Condition\":\"[count] > 3\"}");
        // The explicit placement puts cleanup in a group of its own. The scoped read below counts
        // only start and check in the first group.
        var (cleanup, cleanupGroup) = await client.AddCubeAsync("WebBrowser", "CMD_REFRESH", placement: new { x = 600, y = 400 });
        // Only the OnError link is set here. The full structure still counts two links, and
        // find_path walks OnSuccess into check, so the start-to-check link already exists.
        await client.CallOkAsync("set_action_links", new { links = new[] { new { actionId = check, branch = "OnError", targetActionId = cleanup } } });
        return (start, check, cleanup, group, cleanupGroup);
    }

    [Fact]
    public async Task StructureIsTieredIntoOverviewOneGroupAndFull()
    {
        var (start, check, cleanup, group, _) = await BuildAsync();

        var overview = await fixture.Client.CallOkAsync("get_project_structure");
        var scoped = await fixture.Client.CallOkAsync("get_project_structure", new { groupId = group });
        var full = await fixture.Client.CallOkAsync("get_project_structure", new { full = "true" });

        // The default call returns no nodes, and it lists check and cleanup as end actions.
        Assert.False(overview.TryGetProperty("nodes", out _));
        Assert.Equal(start, overview.Text("startActionId"));
        Assert.Equal([check, cleanup], overview.GetProperty("endActionIds").EnumerateArray().Select(e => e.Text("actionId")));
        Assert.Equal(2, scoped.GetProperty("nodes").GetArrayLength());
        Assert.False(scoped.TryGetProperty("endActionIds", out _));
        Assert.Equal(2, full.GetProperty("summary").GetProperty("linkCount").GetInt32());
        // The third node, cleanup, is marked as lying on the error path because it is reached
        // through check's OnError branch.
        Assert.True(full.GetProperty("nodes")[2].GetProperty("onErrorPath").GetBoolean());
    }

    [Fact]
    public async Task AFullStructureOverTheLimitDegradesToTheOverview()
    {
        await BuildAsync();
        // A 300-character limit is below the size of this graph, so a full request is answered
        // with the overview plus a truncated reason. This server is disposed at the end of the
        // test, and the shared fixture is left untouched.
        using var small = new ServerFactory(("ProjectMaker:BaseUrl", fixture.ApiUrl), ("ProjectTools:FullStructureMaxChars", "300"));
        await using var client = await small.ConnectAsync();

        var full = await client.CallOkAsync("get_project_structure", new { full = "true" });

        Assert.Equal("full-graph-too-large", full.GetProperty("truncated").Text("reason"));
        Assert.False(full.TryGetProperty("nodes", out _));
        Assert.Equal(2, full.GetProperty("endActionIds").GetArrayLength());
    }

    [Fact]
    public async Task PlacedCubesAreFoundAndNavigated()
    {
        var (start, check, cleanup, _, cleanupGroup) = await BuildAsync();
        // After this rename, the query "cleanup" matches only the cube in the renamed group.
        await fixture.Client.CallOkAsync("rename_group", new { groupId = cleanupGroup, name = "Cleanup" });

        var search = await fixture.Client.CallOkAsync("search_project_actions", new { query = "cleanup" });
        var path = await fixture.Client.CallOkAsync("find_path", new { fromActionId = start, toActionId = cleanup });
        var connections = await fixture.Client.CallOkAsync("get_action_connections", new { actionId = check });

        Assert.Equal(cleanup, Assert.Single(search.GetProperty("matches").EnumerateArray()).Text("actionId"));
        Assert.Equal(2, path.GetProperty("length").GetInt32());
        // Skip(1) drops the first step, leaving the branch taken into check and then the branch
        // taken into cleanup.
        Assert.Equal(["OnSuccess", "OnError"], path.GetProperty("steps").EnumerateArray().Skip(1).Select(s => s.Text("branch")));
        Assert.Equal("OnError", Assert.Single(connections.GetProperty("outgoing").EnumerateArray()).Text("branch"));
        Assert.Equal(start, Assert.Single(connections.GetProperty("incoming").EnumerateArray()).Text("actionId"));
    }

    [Fact]
    public async Task GraphReadsRefuseWhatTheyCannotAnswer()
    {
        var (start, _, cleanup, _, _) = await BuildAsync();
        var client = fixture.Client;

        // Cleanup has no outgoing links, so no route back exists. This is a success reply with
        // found false, not an error.
        var noRoute = await client.CallOkAsync("find_path", new { fromActionId = cleanup, toActionId = start });
        var unknownEnd = await client.CallAsync("find_path", new { fromActionId = start, toActionId = "nope" });
        var noFilter = await client.CallAsync("search_project_actions");
        // The disabled argument must read as true or false, so "maybe" is refused with the message
        // asserted below.
        var badFlag = await client.CallAsync("set_action_properties", new { actionId = start, groupId = "g", disabled = "maybe" });
        // Only actionId is given, and the details still come back for cleanup's CMD_REFRESH.
        var byIdOnly = await client.CallOkAsync("get_action_details", new { actionId = cleanup });
        // The API reports an unknown group as not_found inside body, and the reply's success field
        // is false.
        var unknownGroup = await client.CallAsync("get_project_structure", new { groupId = "nope" });

        Assert.False(noRoute.GetProperty("found").GetBoolean());
        Assert.Equal("Destination action 'nope' not found in the project graph.", unknownEnd.Text("error"));
        Assert.Equal("Provide a query and/or a type/action filter.", noFilter.Text("error"));
        Assert.Equal("'disabled' must be true or false (got 'maybe').", badFlag.Text("error"));
        Assert.Equal("CMD_REFRESH", byIdOnly.Text("action"));
        Assert.Equal("not_found", unknownGroup.GetProperty("body").Text("error"));
        Assert.Equal(JsonValueKind.False, unknownGroup.GetProperty("success").ValueKind);
    }
}
