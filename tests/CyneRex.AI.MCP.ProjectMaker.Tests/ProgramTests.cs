/*
 * Checks the server's startup pieces: configuration binding into NeuroBotOptions, reading an
 * inherited token from stdin, and the SidecarIngress decision on address and Host. One further
 * test sends an HTTP request through the running server's guard.
 */
using System.Net;
using CyneRex.AI.McpHosting;
using CyneRex.AI.MCP.ProjectMaker.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CyneRex.AI.MCP.ProjectMaker.Tests;

public class ProgramTests
{
    [Fact]
    public void LegacySectionReachesOptionsAndNewSectionWins()
    {
        using var factory = new ServerFactory(
            ("NeuroBot:BaseUrl", "http://127.0.0.1:5301/api/v1"),
            ("NeuroBot:ApiKey", "legacy-key"),
            ("ProjectMaker:ApiKey", "new-key"));

        // BaseUrl comes only from the NeuroBot section. ApiKey is set in both sections, and the
        // ProjectMaker value wins.
        var options = factory.Services.GetRequiredService<IOptions<NeuroBotOptions>>().Value;

        Assert.Equal("http://127.0.0.1:5301/api/v1", options.BaseUrl);
        Assert.Equal("new-key", options.ApiKey);
    }

    [Theory]
    [InlineData("  tk_host \nsecond line", "tk_host")]
    [InlineData("", null)]
    public void InheritedTokenIsTheFirstLineOfStdinTrimmed(string stdin, string? expected)
        => Assert.Equal(expected, InheritedTokenReader.ReadFrom(new StringReader(stdin)));

    /// <summary>
    /// A result of 0 admits the request. A non-loopback address gives 403, a loopback address with
    /// a foreign Host gives 400, and a null address with localhost is admitted.
    /// </summary>
    [Theory]
    [InlineData(null, "localhost", 0)]
    [InlineData("::1", "[::1]", 0)]
    [InlineData("192.0.2.7", "localhost", 403)]
    [InlineData("127.0.0.1", "mcp.example.com", 400)]
    public void SidecarIngressAnswers(string? remote, string host, int expected)
        => Assert.Equal(expected, SidecarIngress.Evaluate(remote is null ? null : IPAddress.Parse(remote), host));

    [Fact]
    public async Task GuardRefusesAForeignHostOnTheServer()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // A Host header outside the accepted names makes the guard answer 400 before the MCP
        // endpoint handles the request.
        client.DefaultRequestHeaders.Host = "mcp.example.com";

        var response = await client.PostAsync("/", new StringContent("{}"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
