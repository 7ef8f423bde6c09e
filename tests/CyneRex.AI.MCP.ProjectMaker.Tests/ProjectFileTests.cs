/*
 * Saves, reopens and closes project files through MCP, and checks the file hash and the
 * unsaved-changes flag between steps. It also checks the error when a close is tried with unsaved
 * changes and when the open path is blank.
 */
using System.Text.Json;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class ProjectFileTests(EditorFixture fixture)
{
    [Fact]
    public async Task ASavedProjectOpensAgainWithTheSameHash()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // Each run uses a fresh temp directory. The requested .zp name comes back as a .droid
        // path, as asserted below.
        var saved = await client.CallOkAsync("save_project", new { path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Flow.zp") });
        var path = saved.GetProperty("projectPath").GetString();
        var info = await client.CallOkAsync("get_project_info");

        Assert.EndsWith("Flow.droid", path);
        Assert.False(info.GetProperty("hasUnsavedChanges").GetBoolean());
        // Right after saving, get_project_info reports no unsaved changes and the same hash as the
        // save reply.
        Assert.Equal(saved.GetProperty("fileHash").GetString(), info.GetProperty("fileHash").GetString());

        await client.CallOkAsync("close_project");
        var opened = await client.CallOkAsync("open_project", new { path });

        Assert.Equal("Flow", opened.GetProperty("projectName").GetString());
        Assert.Equal(saved.GetProperty("fileHash").GetString(), opened.GetProperty("fileHash").GetString());
    }

    [Fact]
    public async Task CloseIsRefusedWithUnsavedChangesUnlessTheyAreDiscarded()
    {
        await fixture.Client.CallOkAsync("create_project");

        // A new, never-saved project makes a plain close_project fail with failed_precondition.
        var refused = await fixture.Client.CallAsync("close_project");
        var info = await fixture.Client.CallOkAsync("get_project_info");
        await fixture.Client.CallOkAsync("close_project", new { discardUnsavedChanges = "true" });
        var closed = await fixture.Client.CallAsync("get_project_info");

        Assert.Equal("failed_precondition", refused.GetProperty("body").GetProperty("error").GetString());
        Assert.True(info.GetProperty("hasUnsavedChanges").GetBoolean());
        // fileHash stays null until the project has been saved.
        Assert.Equal(JsonValueKind.Null, info.GetProperty("fileHash").ValueKind);
        Assert.Equal("No project is open.", closed.GetProperty("error").GetString());
    }

    [Fact]
    public async Task OpenProjectWithAnEmptyPathIsRefusedBeforeSending()
    {
        // A whitespace-only path gets a top-level error from the server, with no API body.
        var reply = await fixture.Client.CallAsync("open_project", new { path = " " });

        Assert.Equal("Project path is required.", reply.GetProperty("error").GetString());
    }
}
