/*
 * Keeps a chat scrolled to its newest line: while the reader is at the bottom, new lines scroll
 * into view; once they scroll up to read back, they stay where they are until they return to the
 * bottom. A new conversation (the list cleared) starts at the bottom again.
 */
using System.Collections.Specialized;
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public static class ChatStickiness
{
    public static void Attach(ScrollViewer scroll, ItemsControl lines)
    {
        var atBottom = true;
        lines.Items.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset) atBottom = true;
        };
        scroll.ScrollChanged += (_, e) =>
        {
            // The content or the window grew: follow it down if the reader was at the bottom.
            if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
            {
                if (atBottom) scroll.ScrollToEnd();
                return;
            }
            // The reader scrolled.
            atBottom = scroll.Offset.Y >= scroll.Extent.Height - scroll.Viewport.Height - 2;
        };
    }
}
