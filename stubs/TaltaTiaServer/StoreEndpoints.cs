/*
 * STAND-IN server (see Program.cs). The player's side of the store: the library, claiming free
 * games, checkout and orders, the hit list and launch codes. Billing is a stand-in too: no payment
 * provider exists here, so an order it opens stays pending; its checkout page (served by this
 * server) can only cancel it. Nothing here marks an order paid; only the tests' own code does.
 */
using System.Net;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed record Entitlement(Guid Id, Guid UserId, Guid GameId, EntitlementSource Source, DateTime GrantedUtc);

public sealed class Order
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public Guid GameId { get; init; }
    public long AmountMinor { get; init; }
    public required string Currency { get; init; }
    public string Status { get; set; } = OrderStatus.Pending;
    public string? CheckoutUrl { get; set; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? PaidUtc { get; set; }
}

public sealed partial class Store
{
    public List<Entitlement> Entitlements { get; } = [];
    public Dictionary<Guid, Order> Orders { get; } = [];
    /// <summary>Each player's hit list: game id to the time it was added.</summary>
    public Dictionary<Guid, Dictionary<Guid, DateTime>> HitLists { get; } = [];
    public Dictionary<string, (Guid User, Guid Game, DateTime Expires)> LaunchCodes { get; } = [];

    public bool Owns(Guid userId, Guid gameId) => Entitlements.Any(e => e.UserId == userId && e.GameId == gameId);

    public Entitlement Grant(Guid userId, Guid gameId, EntitlementSource source)
    {
        var e = new Entitlement(Guid.NewGuid(), userId, gameId, source, Now);
        Entitlements.Add(e);
        return e;
    }

    public EntitlementDto EntitlementReply(Entitlement e)
    {
        var g = Games[e.GameId];
        return new(e.Id, g.Id, g.Title, g.Slug, e.Source, e.GrantedUtc, g.LiveBuildId is { } b ? Builds[b].Version : null);
    }

    public OrderDto OrderReply(Order o)
    {
        var g = Games[o.GameId];
        return new(o.Id, g.Id, g.Title, g.Slug, o.AmountMinor, o.Currency, o.Status, o.CheckoutUrl, o.CreatedUtc, o.PaidUtc);
    }
}

public static class StoreEndpoints
{
    public static readonly TimeSpan LaunchCodeLifetime = TimeSpan.FromSeconds(60);

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        store.ExportParts.Add(a => ("library.json", store.Entitlements.Where(e => e.UserId == a.Id).Select(store.EntitlementReply).ToList()));
        store.ExportParts.Add(a => ("orders.json", store.Orders.Values.Where(o => o.UserId == a.Id).Select(store.OrderReply).ToList()));
        store.Deleted.Add(a =>
        {
            store.Entitlements.RemoveAll(e => e.UserId == a.Id);
            foreach (var o in store.Orders.Values.Where(o => o.UserId == a.Id).ToList()) store.Orders.Remove(o.Id);
            store.HitLists.Remove(a.Id);
        });

        app.MapGet("/api/library", (HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                return store.Entitlements.Where(e => e.UserId == me.Id).OrderBy(e => e.GrantedUtc).Select(store.EntitlementReply).ToList();
            }
        });

        app.MapPost("/api/library/{gameId:guid}/claim", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                var g = store.PublishedGame(gameId);
                if (store.Owns(me.Id, g.Id)) throw new ApiError(409, "This game is already in your library.");
                if (!g.IsFree) throw new ApiError(400, "This game isn't free. Buy it instead.");
                return store.EntitlementReply(store.Grant(me.Id, g.Id, EntitlementSource.Free));
            }
        });

        // ----- Checkout (billing stand-in)
        app.MapPost("/api/store/games/{gameId:guid}/checkout", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                var g = store.PublishedGame(gameId);
                if (store.Owns(me.Id, g.Id)) throw new ApiError(409, "You already have this game in your library.");
                if (g.IsFree) throw new ApiError(400, "This game is free. Add it to your library instead.");
                if (!g.ForSale) throw new ApiError(400, "This game isn't for sale yet.");
                var order = new Order { UserId = me.Id, GameId = g.Id, AmountMinor = g.PriceMinor, Currency = g.Currency, CreatedUtc = store.Now };
                order.CheckoutUrl = $"{http.Request.Scheme}://{http.Request.Host}/checkout/{order.Id}";
                store.Orders[order.Id] = order;
                return store.OrderReply(order);
            }
        });

        app.MapGet("/api/store/orders", (HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                return store.Orders.Values.Where(o => o.UserId == me.Id).OrderByDescending(o => o.CreatedUtc).Select(store.OrderReply).ToList();
            }
        });

        app.MapGet("/api/store/orders/{orderId:guid}", (Guid orderId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                return store.Orders.TryGetValue(orderId, out var o) && o.UserId == me.Id
                    ? store.OrderReply(o) : throw new ApiError(404, "No such order.");
            }
        });

        // The page the checkout URL opens in the player's browser. No payment can be made here.
        app.MapGet("/checkout/{orderId:guid}", (Guid orderId) =>
        {
            lock (store.Sync)
            {
                if (!store.Orders.TryGetValue(orderId, out var o)) return Results.NotFound();
                var g = store.Games[o.GameId];
                var action = o.Status == OrderStatus.Pending
                    ? $"<p>This test server takes no payments, so the order stays pending.</p><form method=\"post\" action=\"/checkout/{o.Id}/cancel\"><button>Cancel the order</button></form>"
                    : $"<p>This order is {o.Status}.</p>";
                return Results.Content($"<!doctype html><title>Checkout</title><h1>{WebUtility.HtmlEncode(g.Title)}</h1><p>{PriceRules.Format(o.AmountMinor, o.Currency)}</p>{action}", "text/html");
            }
        });

        app.MapPost("/checkout/{orderId:guid}/cancel", (Guid orderId) =>
        {
            lock (store.Sync)
            {
                if (!store.Orders.TryGetValue(orderId, out var o)) return Results.NotFound();
                if (o.Status == OrderStatus.Pending) o.Status = OrderStatus.Cancelled;
                return Results.Content($"<!doctype html><title>Checkout</title><p>This order is {o.Status}. You can close this page.</p>", "text/html");
            }
        });

        // ----- Hit list
        app.MapGet("/api/me/hit-list", (HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                return store.HitLists.GetValueOrDefault(me.Id, []).OrderByDescending(p => p.Value)
                    .Select(p => new HitListItemDto(store.Summary(store.Games[p.Key]), p.Value)).ToList();
            }
        });

        app.MapPut("/api/me/hit-list/{gameId:guid}", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                var g = store.PublishedGame(gameId);
                if (!store.HitLists.TryGetValue(me.Id, out var list)) store.HitLists[me.Id] = list = [];
                if (list.ContainsKey(g.Id)) return Results.NoContent();
                if (list.Count >= HitListRules.MaxGames) throw new ApiError(409, $"Your hit list is full ({HitListRules.MaxGames} games). Remove one first.");
                list[g.Id] = store.Now;
                return Results.NoContent();
            }
        });

        app.MapDelete("/api/me/hit-list/{gameId:guid}", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync) store.HitLists.GetValueOrDefault(store.Me(http).Id)?.Remove(gameId);
            return Results.NoContent();
        });

        // ----- Launch codes: a game with TaltaTia sign-in gets one at Play; anything else starts without.
        app.MapPost("/api/me/games/{gameId:guid}/launch-code", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                if (!store.Games.TryGetValue(gameId, out var g) || !g.OnlineSignIn || !store.Owns(me.Id, gameId)) return Results.NoContent();
                var code = new LaunchCodeDto(Store.NewToken(), store.Now + LaunchCodeLifetime);
                store.LaunchCodes[code.Code] = (me.Id, g.Id, code.ExpiresUtc);
                return Results.Ok(code);
            }
        });
    }
}
