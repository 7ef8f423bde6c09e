/*
 * Exposes the project's shared C# code block, the usings and common code compiled together with
 * each CSharp cube, as two MCP tools: one reads it and one changes it. Both forward to the
 * injected INeuroBotIntegration and block on its task with .Result. They then wrap selected result
 * fields in McpToolResponse.Ok, running through the private Invoke helper that hands everything to
 * McpToolInvoker.Invoke. Callers are meant to read with GetSharedCode before writing with
 * SetSharedCode, because each given argument replaces a whole part of the block.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

public class SharedCodeTools
{
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<SharedCodeTools> _logger;

    public SharedCodeTools(INeuroBotIntegration neuroBotIntegration, ILogger<SharedCodeTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    /// <summary>
    /// All four fields are relayed as returned and no parameter summary is logged, since the tool
    /// takes no arguments.
    /// </summary>
    [McpServerTool, Description("Returns the project's shared C# code block in full: 'usings' (the user's using directives, one per line, on top of the ones ZennoPoster always adds), 'commonCode' (methods, fields and types every OwnCode|CSharp cube of this project can call), 'loadCodeFromFile' and 'localPath' (when the mode is on, the common code is taken from that .cs file instead of the project). Read this BEFORE writing or editing a CSharp cube: the cube body is compiled together with this block, so anything declared here is already available and must not be redeclared. A project that has no such block yet returns empty strings.")]
    public McpToolResponse GetSharedCode()
    {
        return Invoke(nameof(GetSharedCode), () =>
        {
            var result = _neuroBotIntegration.GetSharedCode().Result;
            return McpToolResponse.Ok(new
            {
                result.Usings,
                result.CommonCode,
                result.LoadCodeFromFile,
                result.LocalPath
            });
        });
    }

    /// <summary>
    /// Each argument is copied into SetSharedCodeInput as is, and null is what marks a part as
    /// omitted. An empty string is therefore sent as a given value, not as an omission; for
    /// example, usings="" is passed on as a replacement text, while leaving it out passes null.
    /// </summary>
    [McpServerTool, Description("Changes the project's shared C# code block. Every argument is optional and omitting one leaves that part untouched, so a using directive can be added without resending the common code. Each argument that IS given replaces the whole value, so call GetSharedCode first and send back the full text with your edit applied. Creates the block when the project does not have one. This code is compiled into the project and runs when the project runs, so it needs the code:author scope at tier T3.")]
    public McpToolResponse SetSharedCode(
        [Description("Complete replacement for the using directives, one per line, e.g. 'using System.Net;\\nusing System.Linq;'. Omit to leave them unchanged.")]
        string? usings = null,
        [Description("Complete replacement for the common code: the members shared by every CSharp cube. Omit to leave it unchanged.")]
        string? commonCode = null,
        [Description("Turns the 'load the common code from a file' mode on or off. While it is on the editor shows the file's content and the project's own common code is not used. Omit to leave the mode unchanged.")]
        bool? loadCodeFromFile = null,
        [Description("Path to the .cs file the common code is loaded from. Project macros are allowed. Omit to leave it unchanged.")]
        string? localPath = null)
    {
        // The summary logs only whether usings, commonCode and localPath were supplied, never
        // their text. loadCodeFromFile is logged by value, and appears empty when null.
        return Invoke(nameof(SetSharedCode), () =>
        {
            var result = _neuroBotIntegration.SetSharedCode(new SetSharedCodeInput
            {
                Usings = usings,
                CommonCode = commonCode,
                LoadCodeFromFile = loadCodeFromFile,
                LocalPath = localPath
            }).Result;
            // Only BlockCreated is reported, which tells the caller whether the call had to create
            // the block.
            return McpToolResponse.Ok(new { result.BlockCreated });
        }, $"usings={usings != null}, commonCode={commonCode != null}, loadCodeFromFile={loadCodeFromFile}, localPath={localPath != null}");
    }

    /// <summary>
    /// Same pass-through as in the other tool classes, with this class's logger.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
