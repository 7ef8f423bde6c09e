/*
 * Checks the path from an MCP client through the server to the editor api. It covers the tool list
 * and instructions, calls that reach the editor, the api key the editor demands when started with
 * one, and two edge cases of the server's own types. Most tests use the fixture's in-process
 * client. One runs the server as a separate dotnet process so that the key can be written on its
 * stdin.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.AI.MCP.ProjectMaker.Options;
using CyneRex.AI.MCP.ProjectMaker.Services;
using ModelContextProtocol.Client;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class ConnectivityTests(EditorFixture fixture)
{
    [Fact]
    public async Task ToolsListShowsTheToolsOfEveryToolClassAndTheInstructions()
    {
        var names = (await fixture.Client.ListToolsAsync()).Select(t => t.Name).ToList();

        // 74 is the exact tool count expected; the subset checks names from across the tool set.
        Assert.Equal(74, names.Count);
        Assert.Subset(names.ToHashSet(), new HashSet<string>
        {
            "add_action", "get_layout", "start_project", "get_code_api", "set_shared_code", "set_gac_references",
            "add_google_spreadsheets", "reorder_input_settings", "add_list_items", "add_table_row", "set_variable_value", "capabilities"
        });
        Assert.StartsWith("You are managing the ProjectMaker EDITOR", fixture.Client.ServerInstructions);
    }

    [Fact]
    public async Task PingAndProductVersionReachTheEditor()
    {
        await fixture.Client.CallOkAsync("ping");
        var version = await fixture.Client.CallOkAsync("get_product_version");

        Assert.Equal("7.7.0.0", version.GetProperty("productVersion").GetString());
    }

    [Fact]
    public async Task CapabilitiesUseTheKeyTheHostWritesOnStdin()
    {
        // Started with an ApiKey, the editor api answers any request lacking 'Authorization:
        // Bearer tk_from_host' with a 401 'unauthorized' error.
        await using var keyed = await EditorFixture.StartStandInAsync("--ApiKey=tk_from_host");
        var port = FreePort();
        // --host-provisioned-token has the server take its key from stdin; the port comes from
        // FreePort because the client must know it to connect.
        using var server = Process.Start(new ProcessStartInfo("dotnet",
        [
            Path.Combine(AppContext.BaseDirectory, "CyneRex.AI.MCP.ProjectMaker.dll"), "--urls", $"http://127.0.0.1:{port}",
            $"--ProjectMaker:BaseUrl={EditorFixture.ApiUrlOf(keyed)}", "--host-provisioned-token"
        ]) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        try
        {
            server.StandardInput.WriteLine("tk_from_host");
            server.StandardInput.Close();
            // Waits for ASP.NET Core's 'Now listening on' log line before connecting; the loop
            // also stops if stdout ends first, as ReadLineAsync then gives null.
            while (await server.StandardOutput.ReadLineAsync() is { } line && !line.Contains("Now listening on")) { }
            await using var client = await McpClient.CreateAsync(new HttpClientTransport(new() { Endpoint = new Uri($"http://127.0.0.1:{port}/") }));

            var manifest = await client.CallOkAsync("capabilities");

            Assert.Contains(manifest.GetProperty("operations").EnumerateArray(), o => o.GetProperty("name").GetString() == "SetSharedCode"
                && o.GetProperty("tier").GetString() == "T3" && o.GetProperty("available").GetBoolean());
        }
        finally
        {
            // The server process runs until killed; finally kills it even when an assert fails.
            server.Kill();
        }
    }

    [Fact]
    public async Task WithoutTheKeyTheEditorRefusalComesBackAsAStructuredFailure()
    {
        await using var keyed = await EditorFixture.StartStandInAsync("--ApiKey=tk_from_host");
        // This server gets no key, so the editor's refusal is expected back as success false. That
        // refusal is a 401 with error 'unauthorized' and a message naming the Authorization
        // header. Its message should appear in error and the editor's error body under body.
        using var factory = new ServerFactory(("ProjectMaker:BaseUrl", EditorFixture.ApiUrlOf(keyed)));
        await using var client = await factory.ConnectAsync();

        var reply = await client.CallAsync("capabilities");

        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.Contains("Authorization", reply.GetProperty("error").GetString());
        Assert.Equal("unauthorized", reply.GetProperty("body").GetProperty("error").GetString());
    }

    [Fact]
    public void AFailureWithoutPayloadSerializesWithoutABody()
    {
        // With a null body the body property is left out of the JSON, not written as null.
        Assert.Equal("{\"success\":false,\"error\":\"no payload\"}", JsonSerializer.Serialize(McpToolResponse.Fail("no payload", null)));
    }

    [Fact]
    public async Task ACancelledCallStaysACancellation()
    {
        var editor = new NeuroBotIntegration(Microsoft.Extensions.Options.Options.Create(new NeuroBotOptions { BaseUrl = fixture.ApiUrl }));

        // The token is cancelled before the call; ThrowsAnyAsync also accepts derived types such
        // as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => editor.Ping(new CancellationToken(true)));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
