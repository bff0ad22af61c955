using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TaltaTia.Contracts;
using TaltaTia.Server;

namespace TaltaTia.Tests;

/// <summary>The stand-in API server started in this process on a free loopback port, with its own
/// temporary data folder. Use as an xunit class fixture, or `await using var s = await TestServer.StartAsync()`.</summary>
public sealed class TestServer : IAsyncLifetime, IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("taltatia-server-").FullName;
    private WebApplication? _app;

    /// <summary>For example http://127.0.0.1:41234/ (with the trailing slash).</summary>
    public Uri BaseUrl { get; private set; } = null!;
    public Store Store => _app!.Services.GetRequiredService<Store>();
    public string DataDir => _dir;

    public static async Task<TestServer> StartAsync()
    {
        var s = new TestServer();
        await s.InitializeAsync();
        return s;
    }

    public async Task InitializeAsync()
    {
        _app = ServerApp.Create(["--Logging:LogLevel:Default=Warning"], "http://127.0.0.1:0", _dir);
        await _app.StartAsync();
        BaseUrl = new Uri(ServerApp.BaseUrl(_app) + "/");
    }

    /// <summary>An HttpClient pointed at the server, as the launcher builds one.</summary>
    public HttpClient Http() => new() { BaseAddress = BaseUrl };

    /// <summary>Stands in for the payment provider's confirmation, which the stand-in server
    /// lacks: marks a pending order paid and puts the game in the buyer's library.</summary>
    public void MarkPaid(Guid orderId)
    {
        lock (Store.Sync)
        {
            var o = Store.Orders[orderId];
            if (o.Status != OrderStatus.Pending) return;
            o.Status = OrderStatus.Paid;
            o.PaidUtc = Store.Now;
            if (!Store.Owns(o.UserId, o.GameId)) Store.Grant(o.UserId, o.GameId, EntitlementSource.Purchased);
        }
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    async ValueTask IAsyncDisposable.DisposeAsync() => await DisposeAsync();
}
