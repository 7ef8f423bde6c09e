// Stand-in for the ProjectMaker editor's REST public-api (a desktop host program that these machines
// lack): one project in memory, every route under /api/v1 as NeuroBotIntegration calls it.
using System.Text.Json;
using System.Text.Json.Serialization;
using CyneRex.PublicApi.Contracts.Common;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;

namespace ProjectMakerApi;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in on http://localhost:5299 unless --urls says otherwise; an ApiKey setting makes it require that Bearer key.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseSetting(WebHostDefaults.ServerUrlsKey, builder.Configuration["urls"] ?? "http://localhost:5299");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
        builder.Services.AddSingleton<Editor>();
        var app = builder.Build();

        var apiKey = app.Configuration["ApiKey"];
        var json = app.Services.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
        var gate = new SemaphoreSlim(1);
        app.Use(async (ctx, next) =>
        {
            try
            {
                if (!string.IsNullOrEmpty(apiKey) && ctx.Request.Headers.Authorization != $"Bearer {apiKey}")
                    throw new ApiException(401, "unauthorized", "A valid 'Authorization: Bearer <key>' header is required.");
                await gate.WaitAsync();
                try { await next(); }
                finally { gate.Release(); }
            }
            catch (Exception ex) when (ex is ApiException or BadHttpRequestException or JsonException)
            {
                var failure = ex as ApiException ?? ApiException.Invalid(ex.InnerException?.Message ?? ex.Message);
                ctx.Response.StatusCode = failure.Status;
                await ctx.Response.WriteAsJsonAsync(new ApiError { Error = failure.Error, Message = failure.Message }, json);
            }
        });

        var api = app.MapGroup("/api/v1");
        InfoRoutes.Map(api);
        ProjectRoutes.Map(api);
        ActionRoutes.Map(api);
        LayoutRoutes.Map(api);
        RunRoutes.Map(api);
        DataRoutes.Map(api);
        FormRoutes.Map(api);
        return app;
    }
}
