/*
 * Each row sends one add_action that must fail on the server's own checks, and names the first
 * error code expected. The rows cover an action unknown to the catalog, a hidden one, a finder
 * with an XPath but no FinderType, and a Pause whose Unit is outside the allowed values.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tests;

/// <summary>AddAction refuses before any call to the editor api: no editor runs behind this server.</summary>
public class AddActionPreflightTests
{
    [Theory]
    [InlineData("Logic", "Teleport", null, null, "UNKNOWN_ACTION")]
    [InlineData("CaptchaRecognition", "Recognize", null, null, "ACTION_HIDDEN")]
    [InlineData("HtmlElement", "Click", null, "{\"XPath\":\"//a\"}", "BINDING_DISCRIMINATOR_REQUIRED")]
    [InlineData("Logic", "Pause", "{\"Duration\":\"5\",\"Unit\":\"Hours\"}", null, "VALUE_NOT_ALLOWED")]
    public async Task AddActionIsRefusedBeforeSending(string type, string action, string? parameters, string? finder, string code)
    {
        using var factory = new ServerFactory(("ProjectMaker:BaseUrl", "http://127.0.0.1:9/api/v1"));
        await using var client = await factory.ConnectAsync();

        var reply = await client.CallAsync("add_action", new { type, action, parameters, finder });

        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.Equal(code, reply.GetProperty("body").GetProperty("errors")[0].GetProperty("code").GetString());
    }
}
