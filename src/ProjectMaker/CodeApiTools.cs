/*
 * Exposes an MCP tool that looks up the C# API surface through the integration service and
 * reshapes the reply into one of two anonymous JSON shapes. A type name narrows the answer to one
 * type's details, and without a name the reply is the source list and the type index. The work
 * runs inside the shared invoker, which also receives the tool name and the typeName argument as a
 * log string.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

[McpServerToolType]
public class CodeApiTools
{
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<CodeApiTools> _logger;

    public CodeApiTools(INeuroBotIntegration neuroBotIntegration, ILogger<CodeApiTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns the C# API surface that LLM-authored OwnCode|CSharp cubes can call against the 'project' " +
        "(IZenvalorPosterProjectModel) and 'instance' (Instance) parameters. Use this BEFORE writing a CSharp " +
        "cube to discover real method names / parameter types / docstrings — do not guess. Without typeName: " +
        "returns the type index (name + namespace + kind + summary). With typeName: returns one type's full " +
        "member list (properties, methods, fields, events) with signatures and summaries. Backed by an " +
        "embedded digest of CyneRex.InterfacesLibrary / CyneRex.CommandCenter / CyneRex.Macros / " +
        "CyneRex.Emulation built from the assemblies' XML docs.")]
    public McpToolResponse GetCodeApi(
        [Description("Optional. Type name to look up — accepts either the short name ('IZenvalorTable') or the full name ('CyneRex.InterfacesLibrary.ProjectModel.IZenvalorTable'). Omit to get the type index.")]
        string? typeName = null)
    {
        // The parameters string is built eagerly, so an omitted name is logged as 'typeName=' with
        // nothing after it.
        return McpToolInvoker.Invoke(_logger, "GetCodeApi", () =>
        {
            var result = _neuroBotIntegration.GetCodeApi(new GetCodeApiInput { TypeName = typeName }).Result;
            // A non-null Type means the service resolved one type, so its fields are copied out
            // flat and the index fields are not sent.
            if (result.Type != null)
            {
                return McpToolResponse.Ok(new
                {
                    name = result.Type.Name,
                    fullName = result.Type.FullName,
                    ns = result.Type.Ns,
                    kind = result.Type.Kind,
                    summary = result.Type.Summary,
                    baseType = result.Type.BaseType,
                    interfaces = result.Type.Interfaces,
                    members = result.Type.Members
                });
            }
            // Any reply without a Type, including the case where typeName was omitted, gets the
            // index shape with sources and types.
            return McpToolResponse.Ok(new
            {
                sources = result.Sources,
                types = result.Types
            });
        }, $"typeName={typeName}");
    }
}
