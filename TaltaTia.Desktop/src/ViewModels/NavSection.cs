/*
 * Bundles a titled heading with its read-only list of navigation entries.
 */
using Avalonia.Media;

namespace TaltaTia.Desktop.ViewModels;

public sealed record NavSection(string Title, IReadOnlyList<NavItem> Items);
