/*
 * Runs single cubes and then the whole project through MCP, and reads status, the last error and
 * the logs. It also checks that set_recording accepts only the strings true or false.
 */
using System.Net.Http.Json;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class RunTests(EditorFixture fixture)
{
    [Fact]
    public async Task CubesRunOneByOneAndFromTheStart()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        var (open, group) = await client.AddCubeAsync("WebBrowser", "CMD_NAVIGATE", "{\"Url\":\"https://example.com\"}");
        // A cube left without its required Duration, as a user can leave one in the editor.
        using var editorUser = new HttpClient();
        // Posting straight to the editor API adds the Pause cube without add_action's checks. The
        // reply body is read as a string map to get its actionId.
        var broken = await (await editorUser.PostAsJsonAsync(fixture.ApiUrl + "/projects/current/actions", new { type = "Logic", action = "Pause", groupId = group }))
            .Content.ReadFromJsonAsync<Dictionary<string, string>>();

        // The navigate cube succeeds and names the Pause cube, added next in the same group, as
        // successActionId.
        var success = await client.CallOkAsync("execute_action", new { actionId = open, groupId = group });
        // Running the Pause cube without Duration reports Fail, and its message becomes the last
        // error.
        var failure = await client.CallOkAsync("execute_action", new { actionId = broken!["actionId"], groupId = group });
        var status = await client.CallOkAsync("get_execute_action_status", new { actionId = open });
        var lastError = await client.CallOkAsync("get_last_error");
        // logLevel 4 narrows the logs to the one failure entry, while the unfiltered read after
        // start_project holds 4 entries.
        var errors = await client.CallOkAsync("get_execution_logs", new { logLevel = 4 });
        await client.CallOkAsync("start_project");
        var all = await client.CallOkAsync("get_execution_logs");
        await client.CallOkAsync("stop_project");

        Assert.Equal("Success", success.Text("executeStatus"));
        Assert.Equal(broken["actionId"], success.Text("successActionId"));
        Assert.Equal("Fail", failure.Text("executeStatus"));
        Assert.Equal("Success", status.Text("executeStatus"));
        Assert.Equal("Parameter 'Duration' is required.", lastError.Text("lastError"));
        Assert.Single(errors.GetProperty("logs").EnumerateArray());
        Assert.Equal(4, all.GetProperty("logs").GetArrayLength());
    }

    [Fact]
    public async Task RecordingIsSwitchedOnlyByABoolean()
    {
        await fixture.Client.CallOkAsync("create_project");

        // "on" is refused; only "true" or "false" switch recording.
        var refused = await fixture.Client.CallAsync("set_recording", new { isRecording = "on" });
        await fixture.Client.CallOkAsync("set_recording", new { isRecording = "true" });
        var state = await fixture.Client.CallOkAsync("get_recording");

        Assert.Equal("Invalid value for isRecording: 'on'. Expected 'true' or 'false'.", refused.Text("error"));
        Assert.True(state.GetProperty("isRecording").GetBoolean());
    }
}
