/*
 * STAND-IN: the TaltaTia store/account/social web API is not part of this project, so this small
 * ASP.NET Core server answers the routes the launcher's TaltaTiaApiClient calls, with state held
 * in memory (the manifest signing key is kept on disk under the data folder, and uploaded build
 * and media files there until the next start).
 * Start it with `dotnet run --project stubs/TaltaTiaServer` (http://localhost:5080); tests start it
 * in-process through ServerApp.Create on a loopback port.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TaltaTia.Server;

public static class ServerApp
{
    public const string DefaultUrl = "http://localhost:5080";

    public static async Task Main(string[] args) => await Create(args).RunAsync();

    /// <summary>Builds the server. <paramref name="url"/> overrides --urls/ASPNETCORE_URLS (default
    /// http://localhost:5080); <paramref name="dataDir"/> overrides the DataDir setting (default
    /// a TaltaTiaServer folder under the user's local application data).</summary>
    public static WebApplication Create(string[] args, string? url = null, string? dataDir = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = url ?? builder.Configuration["urls"] ?? DefaultUrl;
        builder.WebHost.UseUrls(urls);
        dataDir ??= builder.Configuration["DataDir"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTiaServer");
        Directory.CreateDirectory(dataDir);
        builder.Services.AddSingleton(new Store(dataDir));
        builder.Services.AddProblemDetails();

        var app = builder.Build();
        app.UseExceptionHandler();
        app.UseStatusCodePages();
        app.Use(ApiError.Handle);

        app.MapGet("/health/live", () => Results.Ok(new { status = "live" }));
        AuthEndpoints.Map(app);
        AccountEndpoints.Map(app);
        SocialEndpoints.Map(app);
        CommunityEndpoints.Map(app);
        StudioEndpoints.Map(app);
        BuildEndpoints.Map(app);
        StoreEndpoints.Map(app);
        return app;
    }

    /// <summary>The address the started server listens on, e.g. http://127.0.0.1:41234 when it
    /// was given port 0.</summary>
    public static string BaseUrl(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
}
