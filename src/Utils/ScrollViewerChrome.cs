/*
 * Attached-property behaviour that binds to an element, or its first descendant ScrollViewer, once
 * EnableTransientScrollBars is set on it, and takes over part of that viewer's scrolling input. It
 * sets IsScrolling true on each real scroll change and clears it 900 ms after the last one. It
 * also sets wheel steps scaled to the viewport and handles left-button presses on the template's
 * vertical bar for thumb drags and page clicks. Bindings live in private attached properties on
 * the element, the viewer and the thumb. Attach runs on load, Detach on unload or when the
 * property turns false, and Attach detaches first so repeated loads don't stack handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PigeonChat.Utils;

public static class ScrollViewerChrome
{
    /// <summary>
    /// Setting true subscribes to the element's Loaded and Unloaded events; setting false
    /// unsubscribes and detaches at once.
    /// </summary>
    public static readonly DependencyProperty EnableTransientScrollBarsProperty =
        DependencyProperty.RegisterAttached(
            "EnableTransientScrollBars",
            typeof(bool),
            typeof(ScrollViewerChrome),
            new PropertyMetadata(false, OnEnableTransientScrollBarsChanged));

    /// <summary>
    /// Written on the bound ScrollViewer, not on the element that enables the behaviour, so
    /// anything reading it must read it from the ScrollViewer.
    /// </summary>
    public static readonly DependencyProperty IsScrollingProperty =
        DependencyProperty.RegisterAttached(
            "IsScrolling",
            typeof(bool),
            typeof(ScrollViewerChrome),
            new PropertyMetadata(false));

    /// <summary>
    /// Per-ScrollViewer timer, created lazily on the first scroll change, reused afterwards, and
    /// cleared by StopTimer on detach.
    /// </summary>
    private static readonly DependencyProperty HideTimerProperty =
        DependencyProperty.RegisterAttached(
            "HideTimer",
            typeof(DispatcherTimer),
            typeof(ScrollViewerChrome));

    /// <summary>
    /// Stored on the enabling element so Detach knows which ScrollViewer to unhook.
    /// </summary>
    private static readonly DependencyProperty BoundScrollViewerProperty =
        DependencyProperty.RegisterAttached(
            "BoundScrollViewer",
            typeof(ScrollViewer),
            typeof(ScrollViewerChrome));

    /// <summary>
    /// Stored on the ScrollViewer so the bar handlers can later be removed from the same bar
    /// instance.
    /// </summary>
    private static readonly DependencyProperty BoundVerticalScrollBarProperty =
        DependencyProperty.RegisterAttached(
            "BoundVerticalScrollBar",
            typeof(ScrollBar),
            typeof(ScrollViewerChrome));

    /// <summary>
    /// Pointer Y within the scroll bar at the start of a drag, stored on the thumb.
    /// </summary>
    private static readonly DependencyProperty ThumbDragStartYProperty =
        DependencyProperty.RegisterAttached(
            "ThumbDragStartY",
            typeof(double),
            typeof(ScrollViewerChrome));

    /// <summary>
    /// Vertical offset at the start of a drag; every move is computed relative to this value, not
    /// incrementally.
    /// </summary>
    private static readonly DependencyProperty ThumbDragStartOffsetProperty =
        DependencyProperty.RegisterAttached(
            "ThumbDragStartOffset",
            typeof(double),
            typeof(ScrollViewerChrome));

    public static bool GetEnableTransientScrollBars(DependencyObject obj) =>
        (bool)obj.GetValue(EnableTransientScrollBarsProperty);

    public static void SetEnableTransientScrollBars(DependencyObject obj, bool value) =>
        obj.SetValue(EnableTransientScrollBarsProperty, value);

    public static bool GetIsScrolling(DependencyObject obj) =>
        (bool)obj.GetValue(IsScrollingProperty);

    public static void SetIsScrolling(DependencyObject obj, bool value) =>
        obj.SetValue(IsScrollingProperty, value);

    private static void OnEnableTransientScrollBarsChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        if ((bool)e.NewValue)
        {
            element.Loaded += ElementLoaded;
            element.Unloaded += ElementUnloaded;
            // An element that is already loaded won't raise Loaded until it is reloaded, so it is
            // attached now.
            if (element.IsLoaded)
                Attach(element);
        }
        else
        {
            element.Loaded -= ElementLoaded;
            element.Unloaded -= ElementUnloaded;
            Detach(element);
        }
    }

    private static void ElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
            Attach(element);
    }

    private static void ElementUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
            Detach(element);
    }

    private static void Attach(FrameworkElement element)
    {
        // Drops any previous binding so re-attaching doesn't stack handlers.
        Detach(element);

        // If no ScrollViewer is found, for example because the template isn't applied yet, nothing
        // is bound until the next Loaded.
        var scrollViewer = element as ScrollViewer ?? FindVisualChild<ScrollViewer>(element);
        if (scrollViewer is null)
            return;

        SetBoundScrollViewer(element, scrollViewer);
        scrollViewer.ScrollChanged += ScrollViewerScrollChanged;
        scrollViewer.PreviewMouseWheel += ScrollViewerPreviewMouseWheel;

        if (scrollViewer.IsLoaded)
        {
            // Queued at Loaded priority instead of run inline, so pending higher-priority
            // dispatcher work such as layout finishes first.
            scrollViewer.Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(() => AttachScrollBarInteraction(scrollViewer)));
        }
        else
        {
            scrollViewer.Loaded += ScrollViewerLoaded;
        }
    }

    private static void ScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
            return;

        // One-shot handler that unsubscribes itself; later reloads go through Attach instead.
        scrollViewer.Loaded -= ScrollViewerLoaded;
        AttachScrollBarInteraction(scrollViewer);
    }

    private static void Detach(FrameworkElement element)
    {
        if (GetBoundScrollViewer(element) is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollChanged -= ScrollViewerScrollChanged;
            scrollViewer.PreviewMouseWheel -= ScrollViewerPreviewMouseWheel;
            scrollViewer.Loaded -= ScrollViewerLoaded;
            DetachScrollBarInteraction(scrollViewer);
            // Reset here because the timer that would otherwise clear the flag is stopped on the
            // next line.
            SetIsScrolling(scrollViewer, false);
            StopTimer(scrollViewer);
        }

        SetBoundScrollViewer(element, null);
    }

    private static void AttachScrollBarInteraction(ScrollViewer scrollViewer)
    {
        DetachScrollBarInteraction(scrollViewer);
        // Forces the template to build so PART_VerticalScrollBar can be found; without that named
        // part no handlers are added and the bar keeps its default behaviour.
        scrollViewer.ApplyTemplate();

        var verticalBar = scrollViewer.Template?.FindName("PART_VerticalScrollBar", scrollViewer) as ScrollBar;
        if (verticalBar is null)
            return;

        SetBoundVerticalScrollBar(scrollViewer, verticalBar);
        verticalBar.PreviewMouseLeftButtonDown += VerticalScrollBarOnPreviewMouseLeftButtonDown;
        verticalBar.PreviewMouseMove += VerticalScrollBarOnPreviewMouseMove;
        verticalBar.PreviewMouseLeftButtonUp += VerticalScrollBarOnPreviewMouseLeftButtonUp;
    }

    private static void DetachScrollBarInteraction(ScrollViewer scrollViewer)
    {
        if (GetBoundVerticalScrollBar(scrollViewer) is not ScrollBar verticalBar)
            return;

        verticalBar.PreviewMouseLeftButtonDown -= VerticalScrollBarOnPreviewMouseLeftButtonDown;
        verticalBar.PreviewMouseMove -= VerticalScrollBarOnPreviewMouseMove;
        verticalBar.PreviewMouseLeftButtonUp -= VerticalScrollBarOnPreviewMouseLeftButtonUp;
        SetBoundVerticalScrollBar(scrollViewer, null);
    }

    private static void VerticalScrollBarOnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollBar scrollBar || scrollBar.Orientation != Orientation.Vertical)
            return;

        var scrollViewer = FindVisualParent<ScrollViewer>(scrollBar);
        var thumb = FindVisualChild<Thumb>(scrollBar);
        // With ScrollableHeight 0 there is nothing to scroll, so the press is left unhandled and
        // falls through to default handling.
        if (scrollViewer is null || thumb is null || scrollViewer.ScrollableHeight <= 0)
            return;

        var pointerY = e.GetPosition(scrollBar).Y;
        // The thumb's top-left point in scroll-bar coordinates gives its vertical span for the hit
        // test.
        var transform = thumb.TransformToAncestor(scrollBar).Transform(new Point(0, 0));
        var thumbTop = transform.Y;
        var thumbBottom = thumbTop + thumb.ActualHeight;

        // A press inside the thumb starts a drag. Capturing on the thumb makes IsMouseCaptured the
        // drag-in-progress flag, and events still tunnel through the bar's Preview handlers
        // because the thumb is its descendant.
        if (pointerY >= thumbTop && pointerY <= thumbBottom)
        {
            BeginThumbDrag(thumb, scrollBar, scrollViewer, pointerY);
            thumb.CaptureMouse();
            // Marking the press handled keeps the default thumb and track handlers from also
            // acting on it.
            e.Handled = true;
            return;
        }

        // A press above the thumb pages up one viewport height and a press below pages down,
        // clamped to 0..ScrollableHeight; offset 100 with viewport 300, pressed above, gives
        // max(0, -200) = 0.
        if (pointerY < thumbTop)
        {
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset - scrollViewer.ViewportHeight));
        }
        else
        {
            scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.ScrollableHeight, scrollViewer.VerticalOffset + scrollViewer.ViewportHeight));
        }

        e.Handled = true;
    }

    private static void VerticalScrollBarOnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollBar scrollBar)
            return;

        var thumb = FindVisualChild<Thumb>(scrollBar);
        // Moves only count while the thumb holds capture, that is, between a press on it and the
        // release.
        if (thumb is null || !thumb.IsMouseCaptured)
            return;

        var scrollViewer = FindVisualParent<ScrollViewer>(scrollBar);
        if (scrollViewer is null || scrollViewer.ScrollableHeight <= 0)
            return;

        UpdateThumbDrag(thumb, scrollBar, scrollViewer, e.GetPosition(scrollBar).Y);
        e.Handled = true;
    }

    private static void VerticalScrollBarOnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollBar scrollBar)
            return;

        var thumb = FindVisualChild<Thumb>(scrollBar);
        if (thumb is not null && thumb.IsMouseCaptured)
        {
            // Releasing capture ends the drag; the stored start values stay until the next press
            // overwrites them.
            thumb.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private static void BeginThumbDrag(Thumb thumb, ScrollBar scrollBar, ScrollViewer scrollViewer, double startY)
    {
        SetThumbDragStartY(thumb, startY);
        SetThumbDragStartOffset(thumb, scrollViewer.VerticalOffset);
    }

    private static void UpdateThumbDrag(Thumb thumb, ScrollBar scrollBar, ScrollViewer scrollViewer, double currentY)
    {
        // Track travel is the bar height minus the thumb height, floored at 1 so the division
        // never divides by zero. With a 400 px bar, a 100 px thumb and ScrollableHeight 900, a 30
        // px drag moves the offset by 30/300*900 = 90.
        var trackTravel = Math.Max(1, scrollBar.ActualHeight - thumb.ActualHeight);
        var deltaY = currentY - GetThumbDragStartY(thumb);
        var deltaOffset = deltaY / trackTravel * scrollViewer.ScrollableHeight;
        // Measured from the start offset, not the last position, so rounding doesn't accumulate
        // during a drag.
        var targetOffset = GetThumbDragStartOffset(thumb) + deltaOffset;
        scrollViewer.ScrollToVerticalOffset(Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight));
    }

    private static void ScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
            return;

        // Changes that only touch the viewport size are ignored, so resizing alone never sets
        // IsScrolling; extent growth still counts.
        if (e.VerticalChange == 0 && e.HorizontalChange == 0 && e.ExtentHeightChange == 0 && e.ExtentWidthChange == 0)
            return;

        SetIsScrolling(scrollViewer, true);

        var timer = GetHideTimer(scrollViewer);
        // Created once per ScrollViewer, and the Tick closure captures this viewer.
        if (timer is null)
        {
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                SetIsScrolling(scrollViewer, false);
            };
            SetHideTimer(scrollViewer, timer);
        }

        // Stop followed by Start restarts the 900 ms countdown, so IsScrolling stays true until
        // 900 ms after the last change.
        timer.Stop();
        timer.Start();
    }

    private static void ScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Skips wheel events that an earlier Preview handler on the route has already handled.
        if (sender is not ScrollViewer scrollViewer || e.Handled)
            return;

        // 优先处理纵向滚动；若当前区域不可纵向滚动，则尝试横向滚动。
        if (scrollViewer.ScrollableHeight > 0)
        {
            // One standard notch (Delta 120) is one row, and a row is the viewport height divided
            // by 18, clamped to 32..56 px. A 720 px viewport gives 40 px, so one notch down (Delta
            // -120) adds 40 to the offset.
            var rows = e.Delta / 120.0;
            var pixelsPerRow = Math.Clamp(scrollViewer.ViewportHeight / 18, 32, 56);
            var targetOffset = scrollViewer.VerticalOffset - (rows * pixelsPerRow);
            scrollViewer.ScrollToVerticalOffset(Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight));
            e.Handled = true;
            return;
        }

        // The wheel scrolls sideways only when there is no vertical range, using the same step
        // rule on the viewport width; with neither range the event stays unhandled.
        if (scrollViewer.ScrollableWidth > 0)
        {
            var rows = e.Delta / 120.0;
            var pixelsPerRow = Math.Clamp(scrollViewer.ViewportWidth / 18, 32, 56);
            var targetOffset = scrollViewer.HorizontalOffset - (rows * pixelsPerRow);
            scrollViewer.ScrollToHorizontalOffset(Math.Clamp(targetOffset, 0, scrollViewer.ScrollableWidth));
            e.Handled = true;
        }
    }

    private static void StopTimer(DependencyObject obj)
    {
        var timer = GetHideTimer(obj);
        if (timer is not null)
        {
            timer.Stop();
            // Clearing the property makes the next scroll change create a new timer.
            SetHideTimer(obj, null);
        }
    }

    /// <summary>
    /// Depth-first pre-order search that returns the first match, or null when parent is null or no
    /// descendant matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
            return null;

        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild)
                return typedChild;

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
                return descendant;
        }

        return null;
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Starts at the parent, so the child itself is never returned.
        var current = child is null ? null : VisualTreeHelper.GetParent(child);
        while (current is not null)
        {
            if (current is T typedParent)
                return typedParent;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static DispatcherTimer? GetHideTimer(DependencyObject obj) =>
        (DispatcherTimer?)obj.GetValue(HideTimerProperty);

    private static void SetHideTimer(DependencyObject obj, DispatcherTimer? value) =>
        obj.SetValue(HideTimerProperty, value);

    private static ScrollViewer? GetBoundScrollViewer(DependencyObject obj) =>
        (ScrollViewer?)obj.GetValue(BoundScrollViewerProperty);

    private static void SetBoundScrollViewer(DependencyObject obj, ScrollViewer? value) =>
        obj.SetValue(BoundScrollViewerProperty, value);

    private static ScrollBar? GetBoundVerticalScrollBar(DependencyObject obj) =>
        (ScrollBar?)obj.GetValue(BoundVerticalScrollBarProperty);

    private static void SetBoundVerticalScrollBar(DependencyObject obj, ScrollBar? value) =>
        obj.SetValue(BoundVerticalScrollBarProperty, value);

    private static double GetThumbDragStartY(DependencyObject obj) =>
        (double)obj.GetValue(ThumbDragStartYProperty);

    private static void SetThumbDragStartY(DependencyObject obj, double value) =>
        obj.SetValue(ThumbDragStartYProperty, value);

    private static double GetThumbDragStartOffset(DependencyObject obj) =>
        (double)obj.GetValue(ThumbDragStartOffsetProperty);

    private static void SetThumbDragStartOffset(DependencyObject obj, double value) =>
        obj.SetValue(ThumbDragStartOffsetProperty, value);
}
