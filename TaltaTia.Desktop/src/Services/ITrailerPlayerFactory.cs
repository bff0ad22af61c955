namespace TaltaTia.Desktop.Services;

/// <summary>Makes the view that plays a game page's video.</summary>
public interface ITrailerPlayerFactory
{
    /// <summary>A control that plays <paramref name="video"/>, a file of <paramref name="game"/>.</summary>
    object? CreateTrailerView(ShowcaseGame game, ShowcaseMedia video);
}
