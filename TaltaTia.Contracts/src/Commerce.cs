/*
 * Defines the store's order and pricing contracts and the route builders that client and server
 * share for store and community requests. Amounts travel as whole minor units with a currency
 * code. PriceRules converts between that form and the text a user sees or types. The route classes
 * join fixed base paths with the given ids, so both sides build the same paths. HubSummaryDto
 * carries one computed label that is kept out of JSON.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TaltaTia.Contracts;

// Commerce. "Free" is a price of 0.
//   POST   /api/store/games/{gameId}/checkout
//   GET    /api/store/orders                 my purchases
//   GET    /api/store/orders/{orderId}       one order
//   POST   /api/store/orders/{orderId}/refund   buyer asks for a refund
//   PUT    /api/developer/games/{gameId}/price   developer sets Free or a price (+ currency)
//   POST   /api/store/webhooks/{provider}    provider -> server

public static class OrderStatus
{
    public const string Pending = "pending";
    public const string Paid = "paid";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";
    public const string Refunded = "refunded";

    /// <summary>
    /// Every status except pending counts as final, and an unknown string counts as not final.
    /// </summary>
    public static bool IsFinal(string s) => s is Paid or Cancelled or Failed or Refunded;
}

/// <param name="IsFree">When set, the price fields are ignored and stored as 0.</param>
public sealed record UpdatePriceRequest(bool IsFree, long PriceMinor, string Currency);

/// <summary>
/// One purchase.
/// </summary>
public sealed record OrderDto(
    Guid Id,
    Guid GameId,
    string GameTitle,
    string GameSlug,
    long AmountMinor,
    string Currency,
    string Status,
    string? CheckoutUrl,
    DateTime CreatedUtc,
    DateTime? PaidUtc);

public static class CommerceRoutes
{
    public const string Store = "/api/store";
    public const string Orders = Store + "/orders";
    public static string Checkout(Guid gameId) => $"{Store}/games/{gameId}/checkout";
    public static string Order(Guid orderId) => $"{Orders}/{orderId}";
    public static string Refund(Guid orderId) => $"{Orders}/{orderId}/refund";
    public static string DeveloperGamePrice(Guid gameId) => $"{DeveloperRoutes.Games}/{gameId}/price";
    public static string Webhook(string provider) => Store + "/webhooks/" + provider;
}

public static class PriceRules
{
    /// <summary>
    /// Prices are in minor units, so 99 means 0.99 and 99_999 means 999.99 in the chosen currency.
    /// </summary>
    public const long MinPriceMinor = 99;
    public const long MaxPriceMinor = 99_999;

    public static readonly string[] Currencies = ["USD", "EUR", "GBP", "CAD", "AUD"];

    /// <summary>
    /// The match is exact and case-sensitive, so "usd" is refused.
    /// </summary>
    public static bool IsCurrency(string? c) => c is not null && Array.IndexOf(Currencies, c) >= 0;

    /// <summary>
    /// Codes not in the list fall back to the code followed by a space, e.g. "JPY" gives "JPY ".
    /// </summary>
    public static string Symbol(string currency) => currency switch
    {
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        "CAD" => "CA$",
        "AUD" => "A$",
        _ => currency + " ",
    };

    /// <summary>
    /// Divides as decimal and always prints two places with '.', whatever the current culture:
    /// Format(1999, "USD") gives "$19.99" and Format(500, "CAD") gives "CA$5.00".
    /// </summary>
    public static string Format(long minor, string currency) =>
        Symbol(currency) + (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    public static long? Parse(string? text)
    {
        // Whitespace and any leading '$', '€' or '£' are stripped first. AllowDecimalPoint then
        // rejects signs and thousands separators, so "-5" and "1,000" give null, and null text
        // becomes empty and fails.
        if (!decimal.TryParse((text ?? "").Trim().TrimStart('$', '€', '£'), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            return null;
        // More than two decimals is refused rather than rounded: "19.999" gives null, while "19.9"
        // gives 1990.
        if (decimal.Round(value, 2) != value || value > 99_999m) return null;
        return (long)(value * 100);
    }
}

// Community. One forum hub per game.
//   GET    /api/community/hubs?search=      public hub index
//   GET    /api/community/hubs/{gameId}     a hub
//   POST   /api/community/hubs/{gameId}/threads    start a discussion
//   POST   /api/community/hubs/{gameId}/reports    report the hub itself
//   POST   /api/community/hubs/{gameId}/bans       developer: ban someone from this hub
//   DELETE /api/community/hubs/{gameId}/bans/{userId}  undo
//   GET    /api/community/threads/{threadId}?page=   a thread + a page of posts
//   POST   /api/community/threads/{threadId}/posts   reply
//   POST   /api/community/threads/{threadId}/report  report a thread
//   POST   /api/community/threads/{threadId}/moderate
//   GET    /api/community/posts/{postId}
//   POST   /api/community/posts/{postId}/report      report a single post
//   POST   /api/community/posts/{postId}/moderate
//   POST   /api/community/reports/{reportId}/resolve

public static class CommunityRoutes
{
    public const string Base = "/api/community";
    /// <summary>
    /// Blank or whitespace-only search gives the bare index path; otherwise the term is escaped, so
    /// "a b" becomes "?search=a%20b".
    /// </summary>
    public static string Hubs(string? search = null) =>
        string.IsNullOrWhiteSpace(search) ? Base + "/hubs" : Base + "/hubs?search=" + Uri.EscapeDataString(search);
    public static string Hub(Guid gameId) => $"{Base}/hubs/{gameId}";
    public static string HubThreads(Guid gameId) => $"{Base}/hubs/{gameId}/threads";
    public static string HubReports(Guid gameId) => $"{Base}/hubs/{gameId}/reports";
    public static string HubBans(Guid gameId) => $"{Base}/hubs/{gameId}/bans";
    public static string HubBan(Guid gameId, Guid userId) => $"{Base}/hubs/{gameId}/bans/{userId}";
    /// <summary>
    /// Page 1, and any page number below it, use the path without a page query.
    /// </summary>
    public static string Thread(Guid threadId, int page = 1) =>
        page <= 1 ? $"{Base}/threads/{threadId}" : $"{Base}/threads/{threadId}?page={page}";
    public static string ThreadPosts(Guid threadId) => $"{Base}/threads/{threadId}/posts";
    public static string ThreadReport(Guid threadId) => $"{Base}/threads/{threadId}/report";
    public static string ThreadModerate(Guid threadId) => $"{Base}/threads/{threadId}/moderate";
    public static string Post(Guid postId) => $"{Base}/posts/{postId}";
    public static string PostReport(Guid postId) => $"{Base}/posts/{postId}/report";
    public static string PostModerate(Guid postId) => $"{Base}/posts/{postId}/moderate";
    public static string Resolve(Guid reportId) => $"{Base}/reports/{reportId}/resolve";
}

/// <summary>
/// One row on the community index.
/// </summary>
public sealed record HubSummaryDto(
    Guid GameId,
    string Slug,
    string Title,
    int Threads,
    DateTime? LastActivityUtc)
{
    /// <summary>
    /// Computed only for display and left out of serialized JSON: 1 gives "1 discussion" and 0
    /// gives "0 discussions".
    /// </summary>
    [JsonIgnore] public string ThreadsText => Threads == 1 ? "1 discussion" : Threads + " discussions";
}
