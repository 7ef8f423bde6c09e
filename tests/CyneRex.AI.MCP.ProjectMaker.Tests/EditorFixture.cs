/*
 * Starts the editor API app from ProjectMakerApi on a loopback port, builds the MCP server in
 * memory with its base URL pointed at that API's /api/v1, and connects one MCP client to the
 * server. EditorCollection shares one fixture across every test class in the "editor" collection,
 * so those tests use the same API, server and client.
 */
using Microsoft.AspNetCore.Builder;
using ModelContextProtocol.Client;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

/// <summary>The stand-in editor api on a free loopback port, the server as Program.cs builds it against it, and an MCP client.</summary>
public sealed class EditorFixture : IAsyncLifetime
{
    public WebApplication StandIn { get; private set; } = null!;

    public ServerFactory Server { get; private set; } = null!;

    public McpClient Client { get; private set; } = null!;

    public string ApiUrl => ApiUrlOf(StandIn);

    public async Task InitializeAsync()
    {
        // The API must be running first, because its bound URL becomes the server's
        // ProjectMaker:BaseUrl setting.
        StandIn = await StartStandInAsync();
        Server = new ServerFactory(("ProjectMaker:BaseUrl", ApiUrl));
        Client = await Server.ConnectAsync();
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await Server.DisposeAsync();
        await StandIn.DisposeAsync();
    }

    public static async Task<WebApplication> StartStandInAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port, and any extra args are appended after it.
        var app = ProjectMakerApi.Program.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return app;
    }

    public static string ApiUrlOf(WebApplication standIn) => standIn.Urls.First() + "/api/v1";
}

[CollectionDefinition(Name)]
public class EditorCollection : ICollectionFixture<EditorFixture>
{
    public const string Name = "editor";
}
