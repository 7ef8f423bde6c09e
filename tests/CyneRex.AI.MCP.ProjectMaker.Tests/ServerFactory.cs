using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

/// <summary>The server as Program.cs builds it, in memory, with the given settings.</summary>
public sealed class ServerFactory(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    /// <summary>
    /// Each pair is set on the host, for example ProjectMaker:BaseUrl pointing at the editor
    /// fixture.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);
    }

    /// <summary>An MCP client on the server's HTTP endpoint.</summary>
    public Task<McpClient> ConnectAsync()
        => McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri("http://localhost/"), TransportMode = HttpTransportMode.StreamableHttp },
            CreateClient(), ownsHttpClient: true));
}

public static class McpClientExtensions
{
    /// <summary>Calls a tool with the properties of <paramref name="args"/> and parses its McpToolResponse.</summary>
    public static async Task<JsonElement> CallAsync(this McpClient client, string tool, object? args = null)
    {
        // The anonymous object becomes a map from property name to JsonElement. Null sends no
        // arguments.
        var arguments = args is null ? null
            : JsonSerializer.SerializeToElement(args).EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
        var result = await client.CallToolAsync(tool, arguments);
        // Every reply must be exactly one text block. Single throws on none or several.
        return JsonDocument.Parse(result.Content.OfType<TextContentBlock>().Single().Text).RootElement;
    }

    /// <summary>Calls a tool that must succeed, and returns its body.</summary>
    public static async Task<JsonElement> CallOkAsync(this McpClient client, string tool, object? args = null)
    {
        var reply = await client.CallAsync(tool, args);
        // The whole reply is the failure message, so a failing test shows what came back.
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        // A reply with no body gives default, and any GetProperty on that throws.
        return reply.TryGetProperty("body", out var body) ? body : default;
    }

    /// <summary>Adds a cube and returns its (actionId, groupId).</summary>
    public static async Task<(string ActionId, string GroupId)> AddCubeAsync(this McpClient client, string type, string action, string? parameters = null, object? placement = null)
    {
        // Placement fields such as x and y come first. Type, action and parameters are added on
        // top, and null parameters are passed as null.
        var args = JsonSerializer.SerializeToElement(placement ?? new { }).EnumerateObject()
            .ToDictionary(p => p.Name, p => (object?)p.Value);
        (args["type"], args["action"], args["parameters"]) = (type, action, parameters);
        var body = await client.CallOkAsync("add_action", args);
        return (body.GetProperty("actionId").GetString()!, body.GetProperty("groupId").GetString()!);
    }

    /// <summary>
    /// GetProperty throws if the property is missing. Numbers and booleans also come back as their
    /// raw text.
    /// </summary>
    public static string Text(this JsonElement element, string property) => element.GetProperty(property).ToString();
}
