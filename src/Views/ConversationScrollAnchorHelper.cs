/*
 * Records which list item sits at the top of a scroll viewer before a layout change, and how far
 * it is from the viewport's top. After the change, it scrolls so that item returns to the same
 * spot. Capture must run before the content changes and Restore after it, with the same Anchor
 * passed in. The saved offset and extent drive a coarse shift when content grew, and the saved
 * item drives a finer correction.
 */
using PigeonChat.Models;
using System.Windows;
using System.Windows.Controls;

namespace PigeonChat.Views;

/// <summary>
/// Keeps the first visible message anchored while history, images, or another
/// pane changes layout. This is intentionally independent of conversation page shape.
/// </summary>
internal static class ConversationScrollAnchorHelper
{
    /// <summary>
    /// Item is null when no visible Message container was found. The fallback offset and extent are
    /// filled in every returned anchor, and are zero when there is no scroll viewer.
    /// </summary>
    internal readonly struct Anchor
    {
        public Message? Item { get; init; }

        public double DistanceFromViewportTop { get; init; }

        public double FallbackOffset { get; init; }

        public double FallbackExtent { get; init; }

        public bool HasItem => Item is not null;
    }

    public static Anchor Capture(ListBox? listBox, ScrollViewer? scrollViewer)
    {
        var fallbackOffset = scrollViewer?.VerticalOffset ?? 0;
        var fallbackExtent = scrollViewer?.ExtentHeight ?? 0;
        if (listBox is null || scrollViewer is null || listBox.Items.Count == 0)
        {
            return new Anchor { FallbackOffset = fallbackOffset, FallbackExtent = fallbackExtent };
        }

        var generator = listBox.ItemContainerGenerator;
        var viewportHeight = scrollViewer.ViewportHeight;
        // Walks the items from the first. Unrealized containers, for which ContainerFromIndex
        // returns null under virtualization, are skipped, as are items that are not Messages.
        for (var index = 0; index < listBox.Items.Count; index++)
        {
            if (generator.ContainerFromIndex(index) is not FrameworkElement container)
            {
                continue;
            }

            if (listBox.Items[index] is not Message message)
            {
                continue;
            }

            double top;
            try
            {
                // This is the Y of the container's top edge in scroll viewer coordinates, negative
                // when the item starts above the viewport. TransformToAncestor throws if the
                // container is not under the scroll viewer, so such items are skipped.
                top = container.TransformToAncestor(scrollViewer).Transform(default).Y;
            }
            catch
            {
                continue;
            }

            // Skips items wholly above the viewport: a top of -80 with a height of 50 ends at -30.
            // A top of -30 with a height of 50 still shows 20 pixels, so that item is chosen.
            if (top + container.ActualHeight <= 0)
            {
                continue;
            }

            // Items are laid out in order, so once one starts below the viewport, none after it
            // can be visible.
            if (top >= viewportHeight)
            {
                break;
            }

            return new Anchor
            {
                Item = message,
                DistanceFromViewportTop = top,
                FallbackOffset = fallbackOffset,
                FallbackExtent = fallbackExtent
            };
        }

        return new Anchor { FallbackOffset = fallbackOffset, FallbackExtent = fallbackExtent };
    }

    public static void Restore(ListBox? listBox, ScrollViewer? scrollViewer, in Anchor anchor)
    {
        if (scrollViewer is null)
        {
            return;
        }

        // Forces the pending layout so ExtentHeight and container positions reflect the new
        // content before anything is measured.
        scrollViewer.UpdateLayout();

        // When the extent grew, shift the offset by the same amount so the
        // reader stays over the same text.
        var contentDelta = scrollViewer.ExtentHeight - anchor.FallbackExtent;
        if (contentDelta > 0.5)
        {
            // For example, an extent of 1000 before and 1400 now, with an offset of 200, scrolls
            // to 600. The 0.5 threshold ignores sub-pixel changes.
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, anchor.FallbackOffset + contentDelta));
        }

        if (!anchor.HasItem || listBox is null)
        {
            return;
        }

        if (listBox.ItemContainerGenerator.ContainerFromItem(anchor.Item!) is not FrameworkElement container)
        {
            return;
        }

        try
        {
            var currentTop = container.TransformToAncestor(scrollViewer).Transform(default).Y;
            // If the anchor's top was saved at 40 and is now at 440, the drift is 400, so the
            // offset moves down 400 to put the item back at 40.
            var drift = currentTop - anchor.DistanceFromViewportTop;
            if (Math.Abs(drift) > 0.5 || contentDelta > 0.5)
            {
                scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset + drift));
            }
        }
        catch
        {
            // The fallback extent correction has already been applied.
        }
    }
}
