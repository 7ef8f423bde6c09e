using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Services;

/// <summary>
/// Non-2xx ответ от ProjectMaker public-api. <see cref="Error"/> десериализован
/// в тот же <see cref="ApiError"/>, что и во всех server-side kind'ах
/// ответа: <c>Error / ValidationErrors / Required / Current / MissingScopes</c>.
/// </summary>
public sealed class PublicApiCallException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public ApiError Error { get; }

    /// <summary>
    /// Message reads "Public API error (422): validation_failed: &lt;message&gt;". The ":
    /// &lt;message&gt;" part is dropped when Message is null or whitespace.
    /// </summary>
    public PublicApiCallException(HttpStatusCode statusCode, ApiError error)
        : base($"Public API error ({(int)statusCode}): {error.Error}{(string.IsNullOrWhiteSpace(error.Message) ? string.Empty : $": {error.Message}")}")
    {
        StatusCode = statusCode;
        Error = error;
    }
}
