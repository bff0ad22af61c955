/*
 * Holds one store card: title, subtitle, developer line, initials and a gradient chosen from a
 * seed, plus an optional cover image, badge and open command set by whoever builds it. Image is
 * the only mutable property, and it raises HasImage with it, so art that loads later appears on a
 * card already in the list. Showcase cards come from ForShowcase, while the store builds catalog
 * cards directly.
 */
using ShowcaseGame = TaltaTia.Desktop.Services.ShowcaseGame;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class GameCardViewModel : ObservableObject
{
    public GameCardViewModel(string title, string subtitle, string by, string seed)
    {
        Title = title;
        Subtitle = subtitle;
        By = by;
        Initials = InitialsOf(title);
        Art = MakeArt(seed);
    }

    /// <summary>A card backed by one of the studio's native showcase titles.</summary>
    public static GameCardViewModel ForShowcase(ShowcaseGame g, Action<ShowcaseGame>? open) => new(
        g.Title, g.Tagline, g.Developer ?? g.ReleaseNote, g.Slug)
    {
        Image = StoreViewModel.LoadImage(g.HeaderPath),
        Badge = string.IsNullOrEmpty(g.ReleaseNote) ? null : g.ReleaseNote.ToUpperInvariant(),
        Open = open is null ? null : new RelayCommand(() => open(g)),
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private Avalonia.Media.Imaging.Bitmap? _image;

    public bool HasImage => Image is not null;

    /// <summary>
    /// Init-only, so HasBadge never needs a change notification.
    /// </summary>
    public string? Badge { get; init; }
    public bool HasBadge => Badge is not null;

    /// <summary>Opens the game. Null when there's nothing to open it into.</summary>
    public System.Windows.Input.ICommand? Open { get; init; }
    public string Title { get; }
    public string Subtitle { get; }
    public string By { get; }
    public string Initials { get; }

    /// <summary>
    /// "TaltaTia Saga" gives "TS"; an all-space title gives ""; RemoveEmptyEntries guarantees
    /// w[0] exists.
    /// </summary>
    public static string InitialsOf(string title) =>
        string.Concat(title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// Start and end colour pairs for the card gradient.
    /// </summary>
    private static readonly (string A, string B)[] Palettes =
    [
        ("#0B3D6E", "#5CB2FF"), ("#14104A", "#8B5CFF"), ("#062A3A", "#2FD6E8"), ("#0A1A40", "#4F7BFF"),
    ];

    /// <summary>
    /// Builds a new brush on every call.
    /// </summary>
    public static Avalonia.Media.IBrush ArtFor(string seed) => MakeArt(seed);

    public Avalonia.Media.IBrush Art { get; }

    private static Avalonia.Media.IBrush MakeArt(string seed)
    {
        // Stable across runs for the same seed.
        var hash = 0;
        // Hand-rolled rather than string.GetHashCode, which is randomized per process; for "ab",
        // 97 then 97*31+98 = 3105, and 3105 % 4 = 1 picks the second pair.
        foreach (var ch in seed) hash = unchecked(hash * 31 + ch);
        // The mask clears the sign bit, so an overflowed negative hash still gives a valid index.
        var (x, y) = Palettes[(hash & 0x7fffffff) % Palettes.Length];

        // The gradient runs diagonally from the top-left corner to the bottom-right.
        var brush = new Avalonia.Media.LinearGradientBrush
        {
            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse(x), 0));
        brush.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse(y), 1));
        return brush;
    }
}
