/*
 * Checks the group layout tools and the diagram image through MCP. The steps are a layout read, a
 * refused overlapping move, a bulk set_layout, copy_group, and get_diagram_image in Visible mode
 * plus an unknown mode.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class LayoutTests(EditorFixture fixture)
{
    [Fact]
    public async Task GroupsAreLaidOutMovedAndCopied()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // The two groups are placed at x 300 and x 600 on y 100, and only their group ids are
        // kept.
        var (_, login) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}", new { x = 300, y = 100 });
        var (_, parse) = await client.AddCubeAsync("WebBrowser", "CMD_REFRESH", placement: new { x = 600, y = 100 });

        var layout = await client.CallOkAsync("get_layout");
        // Moving parse to 350,120 would overlap login's group at 300,100, so the move is refused
        // and the error names login's group.
        var overlap = await client.CallAsync("set_group_position", new { groupId = parse, x = 350, y = 120 });
        var applied = await client.CallOkAsync("set_layout", new { groups = $"[{{\"groupId\":\"{login}\",\"x\":300,\"y\":400}},{{\"groupId\":\"{parse}\",\"x\":600,\"y\":400}}]" });
        // The copy gets a new group id, holds the one action, and is placed below the groups set
        // at y 400.
        var copy = await client.CallOkAsync("copy_group", new { groupId = login });

        Assert.Equal("Start", Assert.Single(layout.GetProperty("staticBlocks").EnumerateArray()).Text("name"));
        Assert.Equal(2, layout.GetProperty("groups").GetArrayLength());
        Assert.Contains($"group '{login}'", overlap.Text("error"));
        Assert.Equal([400, 400], applied.GetProperty("groups").EnumerateArray().Select(g => g.GetProperty("y").GetInt32()));
        Assert.NotEqual(login, copy.Text("newGroupId"));
        Assert.Single(copy.GetProperty("actionIds").EnumerateArray());
        Assert.True(copy.GetProperty("y").GetInt32() > 400);
    }

    [Fact]
    public async Task TheDiagramFollowsTheRequestAndListsTheCubes()
    {
        await fixture.Client.CallOkAsync("create_project");
        var (open, _) = await fixture.Client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");

        // maxWidth 320 becomes the image width, and the reply lists the single cube inside the
        // frame.
        var image = await fixture.Client.CallOkAsync("get_diagram_image", new { mode = "Visible", maxWidth = 320 });
        var unknownMode = await fixture.Client.CallAsync("get_diagram_image", new { mode = "Sideways" });

        Assert.Equal(320, image.GetProperty("width").GetInt32());
        Assert.Equal("Visible", image.Text("mode"));
        Assert.StartsWith("iVBORw0KGgo", image.Text("imageBase64"));
        Assert.Equal(open, Assert.Single(image.GetProperty("actionsInFrame").EnumerateArray()).Text("actionId"));
        Assert.Equal("Unknown mode 'Sideways'. Use 'Full' or 'Visible'.", unknownMode.Text("error"));
    }
}
