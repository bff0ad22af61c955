/*
 * Sets text lengths, page size and posting rates for community threads and posts, and the word
 * list for moderation actions.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Lengths and limits shared by every community surface so one edit reaches all of them.
/// </summary>
public static class CommunityRules
{
    public const int MaxTitle = 120;
    public const int MaxBody = 10000;
    public const int MaxReason = 500;

    /// <summary>Threads and posts per page.</summary>
    public const int PageSize = 50;

    /// <summary>Most threads one account may start in ten minutes.</summary>
    public const int ThreadsPer10Minutes = 5;

    /// <summary>
    /// The post limit, counted over the same ten-minute window as ThreadsPer10Minutes.
    /// </summary>
    public const int PostsPer10Minutes = 20;
}

/// <summary>
/// What moderation is allowed to do. One vocabulary across the mod API and the admin queue.
/// </summary>
public static class ModerationActions
{
    /// <summary>
    /// Each action word is lowercase and differs from its constant name only in case.
    /// </summary>
    public const string Pin = "pin";
    public const string Unpin = "unpin";
    public const string Lock = "lock";
    public const string Unlock = "unlock";
    public const string Remove = "remove";
    public const string Restore = "restore";

    /// <summary>A report resolved without action.</summary>
    public const string Dismiss = "dismiss";
}
