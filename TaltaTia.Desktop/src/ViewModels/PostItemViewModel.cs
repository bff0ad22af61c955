/*
 * Wraps one PostDto for display and works out which actions the viewer gets on that row. The
 * constructor fixes the post and the viewer's moderation right once. Every display and permission
 * property is recomputed from them on each read. The edit, report and ban flags and their text are
 * separate observable state for the view's forms, and they start closed with empty text.
 */
using TaltaTia.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// One post row in a community thread. Read access for everyone who can see
/// the thread; every write folds in the viewer's own capabilities: own posts are
/// editable, and moderation needs CanModerate and only ever applies to
/// someone else's post.
/// </summary>
public sealed partial class PostItemViewModel : ObservableObject
{
    public PostItemViewModel(PostDto post, bool canModerate, bool opening)
    {
        Post = post;
        IsOpening = opening;
        // The moderation right is dropped for the viewer's own post, so CanBan and the remove or
        // restore action never target oneself, even for a moderator.
        CanModerate = canModerate && !post.Mine;
        EditText = "";
        ReportReason = "";
        BanReason = "";
    }

    public PostDto Post { get; }
    public bool IsOpening { get; }
    public bool CanModerate { get; }

    /// <summary>Your own posts stay editable until they are removed.</summary>
    public bool CanEdit => Post is { Mine: true, Removed: false };

    /// <summary>Anyone may report a visible post, except their own and anything
    /// that is already gone, hidden or withheld by a block.</summary>
    public bool CanReport => !Post.Mine && !Post.Removed && !Post.HiddenByBlock;

    /// <summary>Authors with a badge cannot be banned, so those rows hide the
    /// action.</summary>
    public bool CanBan => CanModerate && Post.AuthorBadge == null;

    public string ModerateText => Post.Removed ? "Restore" : "Remove";

    /// <summary>Only developer and moderator rows carry one.</summary>
    public bool HasBadge => Post.AuthorBadge != null;
    /// <summary>
    /// Badge values other than these two map to an empty label.
    /// </summary>
    public string Badge => Post.AuthorBadge switch
    {
        "developer" => "DEVELOPER",
        "moderator" => "MODERATOR",
        _ => "",
    };

    /// <summary>
    /// The edited suffix appears whenever EditedUtc is set, whatever the body holds.
    /// </summary>
    public string Meta => Post.CreatedUtc.ToLocalTime().ToString("d MMM yyyy, HH:mm")
        + (Post.EditedUtc is not null ? " · edited" : "");

    public string Text
    {
        get
        {
            // The block check runs first, so a removed post by a blocked player still shows the
            // block notice; IsNote repeats these same two conditions.
            if (Post.HiddenByBlock) return "Hidden: you blocked this player.";
            // A removed post that still has body text falls through to show that text. An empty
            // one shows a notice picked by RemovedBy, and any value other than moderator or
            // account, null included, reads as deleted by its author.
            if (Post.Removed && Post.Body.Length == 0)
                return Post.RemovedBy switch
                {
                    "moderator" => "Removed by a moderator.",
                    "account" => "Deleted with the player's account.",
                    _ => "Deleted by its author.",
                };
            return Post.Body;
        }
    }

    /// <summary>Rows that are a notice rather than something a person wrote.</summary>
    public bool IsNote => Post.HiddenByBlock || (Post.Removed && Post.Body.Length == 0);

    /// <summary>A removed post that still carries its old text.</summary>
    public bool ShowRemovedTag => Post.Removed && Post.Body.Length > 0;

    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string editText;

    [ObservableProperty] private bool isReporting;
    [ObservableProperty] private string reportReason;

    [ObservableProperty] private bool isBanning;
    [ObservableProperty] private string banReason;
}
