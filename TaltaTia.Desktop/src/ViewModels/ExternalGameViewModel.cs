/*
 * The card of a game that belongs to another launcher; its members, Play among them, stand with
 * LibraryGameViewModel in LibraryGameViewModel.cs.
 */

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// A card for a launcher TaltaTia doesn't manage — Steam, Epic, GOG or Xbox.
/// These are installed games we only know how to start: there's no version to
/// compare, nothing to download, nothing to remove, which is why this is a
/// different type from <see cref="LibraryGameViewModel"/> rather than a mode on
/// it. The art and the dot breathing while the game runs are the same on both
/// cards, so that part arrives as a brush and a flag the arcade cell binds to.
/// </summary>
public sealed partial class ExternalGameViewModel
{
}
