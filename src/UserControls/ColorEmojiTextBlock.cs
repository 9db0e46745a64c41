/*
 * Displays a string through an inner Emoji.Wpf TextBlock and adds its own mouse-driven text
 * selection, drawn as a filled Path laid over the text inside a private panel that takes its size
 * from the text block alone. PushToInner copies the public dependency properties onto the inner
 * block and splits its runs so URL matches from ChatMessageUrlHelper show as underlined links.
 * Selection indices come from hit-testing a FormattedText laid out to match the inner block, with
 * per-character bounds cached until the text or its size changes. During a drag, handlers sit on
 * the owning window; once a selection exists, another set of window handlers clears it on outside
 * clicks, wheel, keys or deactivation. A static weak reference names the one block whose selection
 * is current, so starting a drag in another block clears the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using PigeonChat.Models;
using PigeonChat.Utils;

namespace PigeonChat.UserControls;

/// <summary>
/// 基于 Emoji.Wpf TextBlock 的彩色 Emoji 文本块。
/// Emoji.Wpf TextBlock 仅作彩色排版；选区由叠加的 Path 负责蓝色背景。
/// </summary>
public class ColorEmojiTextBlock : ContentControl
{
    /// <summary>
    /// Changing the text clears any selection before the new text is pushed, so old start and
    /// length values never index into different text.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ColorEmojiTextBlock),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnTextChanged));

    /// <summary>
    /// Forwarded to the inner block's Foreground; a null value falls back to black there.
    /// </summary>
    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(Brushes.Black, OnTextBrushChanged));

    /// <summary>
    /// Drives both the inner block's FontSize and the FormattedText used for hit-testing, so the
    /// two layouts stay in step; also the minimum height of estimated selection rectangles.
    /// </summary>
    public static readonly DependencyProperty EmojiFontSizeProperty =
        DependencyProperty.Register(nameof(EmojiFontSize), typeof(double), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(14d, OnFontSizeChanged));

    public static readonly DependencyProperty EmojiTextWrappingProperty =
        DependencyProperty.Register(nameof(EmojiTextWrapping), typeof(TextWrapping), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(TextWrapping.Wrap, OnWrappingChanged));

    /// <summary>
    /// Applied to the inner block and to the FormattedText's Trimming, so hit-test geometry trims
    /// the same way as the visible text.
    /// </summary>
    public static readonly DependencyProperty EmojiTextTrimmingProperty =
        DependencyProperty.Register(nameof(EmojiTextTrimming), typeof(TextTrimming), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(TextTrimming.None, OnTrimmingChanged));

    /// <summary>
    /// Copied onto both this control and the inner block, and used as the last fallback width in
    /// GetFormattedText when neither actual width is usable.
    /// </summary>
    public static readonly DependencyProperty EmojiMaxWidthProperty =
        DependencyProperty.Register(nameof(EmojiMaxWidth), typeof(double), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(double.PositiveInfinity, OnMaxWidthChanged));

    /// <summary>
    /// Copied onto both this control's MaxHeight and the inner block's, like EmojiMaxWidth.
    /// </summary>
    public static readonly DependencyProperty EmojiMaxHeightProperty =
        DependencyProperty.Register(nameof(EmojiMaxHeight), typeof(double), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(double.PositiveInfinity, OnMaxHeightChanged));

    /// <summary>
    /// Whether text past EmojiMaxHeight scrolls inside the block. The block has no scroll of its
    /// own: overflow is clipped and the wheel goes to the parent ScrollViewer, which is what
    /// ExpandableChatText asks for by setting this False.
    /// </summary>
    public static readonly DependencyProperty EmojiScrollOnOverflowProperty =
        DependencyProperty.Register(nameof(EmojiScrollOnOverflow), typeof(bool), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(false));

    /// <summary>
    /// When off, a left click only tries to open a link under the pointer; when on, a press starts
    /// a selection drag. The change callback also sets Focusable.
    /// </summary>
    public static readonly DependencyProperty IsTextSelectionEnabledProperty =
        DependencyProperty.Register(nameof(IsTextSelectionEnabled), typeof(bool), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(false, OnIsTextSelectionEnabledChanged));

    /// <summary>
    /// A null value means DefaultLinkBrush is used; any change re-runs PushToInner so the link runs
    /// are rebuilt with the new brush.
    /// </summary>
    public static readonly DependencyProperty LinkBrushProperty =
        DependencyProperty.Register(nameof(LinkBrush), typeof(Brush), typeof(ColorEmojiTextBlock),
            new PropertyMetadata(null, OnLinkBrushChanged));

    /// <summary>
    /// Both static brushes are frozen, which lets every instance share them.
    /// </summary>
    private static readonly Brush SelectionFill = CreateSelectionFill();
    private static readonly Brush DefaultLinkBrush = CreateDefaultLinkBrush();

    private static Brush CreateDefaultLinkBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(39, 130, 215)); // #2782D7
        brush.Freeze();
        return brush;
    }

    // --- 内部布局容器：txt + selPath 叠加 ---
    private sealed class StableLayoutPanel : Panel
    {
        /// <summary>
        /// Only this child takes part in measuring; the highlight path is arranged but never
        /// measured, so changing the selection geometry can never change the block's size.
        /// </summary>
        private readonly UIElement _layoutChild;
        private readonly UIElement _highlightChild;

        public StableLayoutPanel(UIElement layoutChild, UIElement highlightChild)
        {
            _layoutChild = layoutChild;
            _highlightChild = highlightChild;
            Children.Add(layoutChild);
            Children.Add(highlightChild);
            // Clipping keeps highlight rectangles that reach past the right edge, such as the
            // extension that adds 1.5 past the width, inside the block.
            ClipToBounds = true;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _layoutChild.Measure(availableSize);
            return _layoutChild.DesiredSize;
        }

        /// <summary>
        /// Both children get the same rectangle, so highlight geometry built from origin (0,0) in
        /// FormattedText space lines up with the rendered text.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var rect = new Rect(finalSize);
            _layoutChild.Arrange(rect);
            _highlightChild.Arrange(rect);
            return finalSize;
        }
    }

    private readonly Emoji.Wpf.TextBlock _textBlock;
    private readonly Path _selectionPath;
    private readonly StableLayoutPanel _host;

    /// <summary>
    /// True from BeginDrag until EndDrag; most dismissal handlers ignore input while it is set.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Caret index where the mouse went down; the drag selection spans from here to the current hit
    /// index, in either direction.
    /// </summary>
    private int _anchor;
    /// <summary>
    /// Together with _selLength, kept within [0, Text.Length] by SetSelection; a length of zero
    /// means nothing is selected.
    /// </summary>
    private int _selStart;
    private int _selLength;
    /// <summary>
    /// The window hooked for move, button-up and deactivation during a drag, kept so exactly that
    /// window is unhooked later.
    /// </summary>
    private Window? _dragHookWindow;
    private Window? _dismissHookWindow;
    /// <summary>
    /// Set while the dismissal handlers are attached to _dismissHookWindow; AttachDismissHooks uses
    /// it to avoid attaching twice.
    /// </summary>
    private bool _dismissHooked;
    /// <summary>
    /// Cached layout, valid for _cachedFtText at _cachedFtWidth (within 0.5).
    /// </summary>
    private FormattedText? _cachedFt;
    private string? _cachedFtText;
    private double _cachedFtWidth;
    /// <summary>
    /// int.MinValue marks the value as not yet computed, because -1 is a real result meaning no
    /// character is in view.
    /// </summary>
    private int _cachedLastInView = int.MinValue;
    private double _cachedLastInViewAw;
    private double _cachedLastInViewAh;
    /// <summary>
    /// Parallel arrays indexed by character; the ready flags tell an uncomputed slot apart from a
    /// computed Rect.Empty.
    /// </summary>
    private Rect[]? _charBoundsCache;
    private bool[]? _charBoundsReady;
    /// <summary>
    /// TickCount64 time of the last highlight redraw, used to throttle redraws during a drag;
    /// _highlightRedrawPending records a skipped one.
    /// </summary>
    private long _lastHighlightRedrawMs;
    private bool _highlightRedrawPending;

    /// <summary>
    /// Weak, so the static field does not keep a discarded block alive.
    /// </summary>
    private static System.WeakReference<ColorEmojiTextBlock>? _lastSelectionOwner;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public double EmojiFontSize
    {
        get => (double)GetValue(EmojiFontSizeProperty);
        set => SetValue(EmojiFontSizeProperty, value);
    }

    public TextWrapping EmojiTextWrapping
    {
        get => (TextWrapping)GetValue(EmojiTextWrappingProperty);
        set => SetValue(EmojiTextWrappingProperty, value);
    }

    public TextTrimming EmojiTextTrimming
    {
        get => (TextTrimming)GetValue(EmojiTextTrimmingProperty);
        set => SetValue(EmojiTextTrimmingProperty, value);
    }

    public double EmojiMaxWidth
    {
        get => (double)GetValue(EmojiMaxWidthProperty);
        set => SetValue(EmojiMaxWidthProperty, value);
    }

    public double EmojiMaxHeight
    {
        get => (double)GetValue(EmojiMaxHeightProperty);
        set => SetValue(EmojiMaxHeightProperty, value);
    }

    public bool EmojiScrollOnOverflow
    {
        get => (bool)GetValue(EmojiScrollOnOverflowProperty);
        set => SetValue(EmojiScrollOnOverflowProperty, value);
    }

    public bool IsTextSelectionEnabled
    {
        get => (bool)GetValue(IsTextSelectionEnabledProperty);
        set => SetValue(IsTextSelectionEnabledProperty, value);
    }

    /// <summary>链接文字颜色；未设置时使用默认蓝色。</summary>
    public Brush LinkBrush
    {
        get => (Brush)GetValue(LinkBrushProperty);
        set => SetValue(LinkBrushProperty, value);
    }

    public ColorEmojiTextBlock()
    {
        // ColorBlend is set false here and again in PushToInner.
        _textBlock = new Emoji.Wpf.TextBlock
        {
            ColorBlend = false,
            TextWrapping = TextWrapping.Wrap,
            // 透明背景：保证整个文字区域都能参与命中测试。
            // 没有这个 Background，WPF 命中测试可能在窗口范围内找不到 TextBlock。
            Background = Brushes.Transparent
        };

        // Not hit-testable, so presses over the blue highlight still reach the text block;
        // collapsed until a selection exists.
        _selectionPath = new Path
        {
            Fill = SelectionFill,
            Stretch = Stretch.None,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };

        _host = new StableLayoutPanel(_textBlock, _selectionPath);
        Content = _host;
        // Not focusable by default; it becomes focusable on a selection press or when
        // IsTextSelectionEnabled is turned on.
        Focusable = false;
        IsTabStop = false;

        HorizontalContentAlignment = HorizontalAlignment.Left;
        VerticalContentAlignment = VerticalAlignment.Top;

        // Property callbacks never fire for default values, so Loaded pushes every value to the
        // inner block once.
        Loaded += (_, _) => PushToInner();
        // Unloading removes both sets of window handlers, so the window no longer refers to this
        // block, and drops the selection.
        Unloaded += (_, _) =>
        {
            DetachDragHooks();
            DetachDismissHooks();
            ClearSelection(keepFocusable: true);
        };
        // A size change can move every wrap position, so the FormattedText, last-in-view index and
        // per-character bounds are all discarded.
        _textBlock.SizeChanged += (_, _) => InvalidateFormattedTextCache();

        // Preview (tunnelling) events let the block see presses, moves and keys before its inner
        // elements do.
        PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        PreviewMouseMove += OnPreviewMouseMoveForLinkCursor;
        MouseLeave += (_, _) => RefreshHoverCursor(false);
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseWheel += OnPreviewMouseWheel;
        LostKeyboardFocus += OnLostKeyboardFocus;
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus is requested asynchronously after a press, so focus changes during a drag, or with
        // nothing selected, are ignored.
        if (_dragging || _selLength <= 0)
            return;

        // 焦点移动到本块内部（例如键盘导航）不清除选区。
        if (e.NewFocus is DependencyObject newFocus)
        {
            var owner = FindAncestorColorEmoji(newFocus);
            if (owner is not null && ReferenceEquals(owner, this))
                return;
        }

        ClearSelection(keepFocusable: true);
    }

    /// <summary>
    /// Returns the nearest enclosing ColorEmojiTextBlock, which may be the node itself.
    /// </summary>
    private static ColorEmojiTextBlock? FindAncestorColorEmoji(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is ColorEmojiTextBlock host)
                return host;
            // Non-Visual nodes such as content elements have only a logical parent, so the walk
            // switches trees to keep climbing.
            node = node is Visual v ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    private static Brush CreateSelectionFill()
    {
        var brush = new SolidColorBrush(Color.FromArgb(0xA8, 0x00, 0x48, 0xBE));
        brush.Freeze();
        return brush;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ColorEmojiTextBlock host)
            return;
        // Cleared before PushToInner so the old range is gone before new text and link matches are
        // applied.
        host.ClearSelection(keepFocusable: true);
        host.PushToInner();
    }

    private static void OnTextBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
            host._textBlock.Foreground = e.NewValue as Brush ?? Brushes.Black;
    }

    private static void OnFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
            host._textBlock.FontSize = (double)e.NewValue;
    }

    private static void OnWrappingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
            host._textBlock.TextWrapping = (TextWrapping)e.NewValue;
    }

    private static void OnTrimmingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
            host._textBlock.TextTrimming = (TextTrimming)e.NewValue;
    }

    private static void OnMaxWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
        {
            var w = (double)e.NewValue;
            host.MaxWidth = w;
            host._textBlock.MaxWidth = w;
        }
    }

    private static void OnMaxHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
        {
            var h = (double)e.NewValue;
            host.MaxHeight = h;
            host._textBlock.MaxHeight = h;
        }
    }

    private static void OnIsTextSelectionEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
        {
            var on = (bool)e.NewValue;
            // RefreshHoverCursor reads IsTextSelectionEnabled, which already holds the new value
            // here, so the idle cursor becomes IBeam or Arrow accordingly.
            host.RefreshHoverCursor(false);
            host.Focusable = on;
            if (!on)
                host.ClearSelection(keepFocusable: false);
        }
    }

    private static void OnLinkBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorEmojiTextBlock host)
            host.PushToInner();
    }

    private void OnPreviewMouseMoveForLinkCursor(object sender, MouseEventArgs e)
    {
        // Only runs when links exist and no drag is active; otherwise the cursor set elsewhere
        // stays as it is.
        if (_dragging || string.IsNullOrEmpty(Text) || _urlMatches.Count == 0)
            return;

        // Positions are taken relative to the inner text block because all FormattedText geometry
        // uses its coordinates.
        var pos = e.GetPosition(_textBlock);
        var index = HitTestCaretIndex(pos);
        var overLink = ChatMessageUrlHelper.TryGetMatchAt(_urlMatches, index, out _);
        RefreshHoverCursor(overLink);
    }

    private void RefreshHoverCursor(bool overLink)
    {
        if (overLink)
            Cursor = Cursors.Hand;
        else
            Cursor = IsTextSelectionEnabled ? Cursors.IBeam : Cursors.Arrow;
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrEmpty(Text))
            return;

        // 多选模式下不处理文字选区与链接点击。
        if (DataContext is PigeonChat.Models.Message message && message.MultiSelectCheckVisible)
            return;

        // 必须基于已排好版的 FormattedText，才能得到正确的命中下标。
        if (!IsTextSelectionEnabled)
        {
            // With selection off, the click is only handled when a link at the hit index was
            // actually opened.
            var caretNoSel = HitTestCaretIndex(e.GetPosition(_textBlock));
            if (TryOpenUrlAtCaret(caretNoSel))
                e.Handled = true;
            return;
        }

        var caret = HitTestCaretIndex(e.GetPosition(_textBlock));
        // A zero-length selection at the caret, forced to redraw, wipes any old highlight before
        // the drag starts.
        _anchor = caret;
        SetSelection(caret, caret, forceRedraw: true);
        BeginDrag();
        // 延迟到鼠标按下处理完成后再获取焦点，不在此处立即 Focus()。
        Focusable = true;
        // Input priority runs the Focus() call after the current mouse-down routing has finished.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsTextSelectionEnabled)
                Focus();
        }), DispatcherPriority.Input);
        // Handling the press keeps it from reaching elements inside the block.
        e.Handled = true;
    }

    private void BeginDrag()
    {
        // Only one block holds a selection at a time: starting a drag here clears the selection of
        // the previous owner.
        if (_dragging)
            return;

        if (_lastSelectionOwner != null &&
            _lastSelectionOwner.TryGetTarget(out var prev) &&
            !ReferenceEquals(prev, this))
        {
            prev.ClearSelection(keepFocusable: true);
        }

        _dragging = true;
        _dragHookWindow = Window.GetWindow(this);
        if (_dragHookWindow == null)
            return;

        // Hooking the window lets the drag keep extending and end correctly when the pointer
        // leaves this block.
        _dragHookWindow.PreviewMouseMove += OnWindowPreviewMouseMove;
        _dragHookWindow.PreviewMouseLeftButtonUp += OnWindowPreviewMouseLeftButtonUp;
        _dragHookWindow.Deactivated += OnWindowDeactivated;
    }

    private void OnWindowPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Moves without the left button pressed are ignored; each valid move re-hit-tests and
        // extends from the anchor, subject to SetSelection's throttle.
        if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
            return;
        var index = HitTestCaretIndex(e.GetPosition(_textBlock));
        SetSelection(_anchor, index);
    }

    private void OnWindowPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
            return;
        EndDrag(focusComposeIfOver: true);
    }

    /// <summary>
    /// Losing activation mid-drag ends the drag and drops any partial selection.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        EndDrag();
        if (_selLength > 0)
            ClearSelection(keepFocusable: true);
    }

    private void EndDrag(bool focusComposeIfOver = false)
    {
        if (!_dragging)
            return;

        _dragging = false;
        DetachDragHooks();
        // Flushes a redraw skipped by the throttle; selections up to FastHighlightMaxChars (96)
        // get exact geometry, longer ones keep the approximate shape.
        if (_highlightRedrawPending || _selLength > 0)
        {
            RedrawSelection(forceAccurate: _selLength <= FastHighlightMaxChars);
            _highlightRedrawPending = false;
        }

        // A real selection gets the dismissal handlers; a plain click with no range opens a link
        // at the anchor, and if one opened, the compose box is not focused.
        if (_selLength > 0)
            AttachDismissHooks();
        else if (TryOpenUrlAtCaret(_anchor))
            return;

        if (focusComposeIfOver)
            TryFocusComposeInputUnderMouse();
    }

    private bool TryOpenUrlAtCaret(int index)
    {
        // False when no link covers the index or when opening it fails.
        if (!ChatMessageUrlHelper.TryGetMatchAt(_urlMatches, index, out var m))
            return false;
        return ChatMessageUrlHelper.TryOpenInDefaultBrowser(m.Value, m.IsEmail);
    }

    private void AttachDismissHooks()
    {
        var window = Window.GetWindow(this);
        if (window == null)
            return;
        // Attaching again for the same window is a no-op; moving to a different window detaches
        // the old one first.
        if (_dismissHooked && ReferenceEquals(_dismissHookWindow, window))
            return;

        DetachDismissHooks();
        _dismissHookWindow = window;
        _dismissHookWindow.PreviewMouseDown += OnWindowPreviewMouseDownForDismiss;
        _dismissHookWindow.PreviewMouseWheel += OnWindowPreviewMouseWheelForDismiss;
        _dismissHookWindow.PreviewKeyDown += OnWindowPreviewKeyDownForDismiss;
        _dismissHookWindow.Deactivated += OnWindowDeactivatedForDismiss;
        _dismissHooked = true;
    }

    private void DetachDismissHooks()
    {
        // Resets the state even when nothing is hooked, so the flag and window never disagree.
        if (!_dismissHooked || _dismissHookWindow == null)
        {
            _dismissHooked = false;
            _dismissHookWindow = null;
            return;
        }

        _dismissHookWindow.PreviewMouseDown -= OnWindowPreviewMouseDownForDismiss;
        _dismissHookWindow.PreviewMouseWheel -= OnWindowPreviewMouseWheelForDismiss;
        _dismissHookWindow.PreviewKeyDown -= OnWindowPreviewKeyDownForDismiss;
        _dismissHookWindow.Deactivated -= OnWindowDeactivatedForDismiss;
        _dismissHookWindow = null;
        _dismissHooked = false;
    }

    private void OnWindowPreviewMouseDownForDismiss(object sender, MouseButtonEventArgs e)
    {
        if (_dragging || _selLength <= 0)
            return;

        var source = e.OriginalSource as DependencyObject;
        // Presses inside this block, or inside a MessageActionPopup, leave the selection as it is.
        if (IsUnderVisual(source, this))
            return;
        if (IsUnderMessageActionPopup(source))
            return;

        ClearSelection(keepFocusable: true);
    }

    private static bool IsUnderVisual(DependencyObject? node, DependencyObject ancestor)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, ancestor))
                return true;
            // Visual3D nodes are also climbed through the visual tree; other nodes use the logical
            // tree.
            node = node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// 节点是否位于消息操作弹出框 MessageActionPopup 内。
    /// </summary>
    private static bool IsUnderMessageActionPopup(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is MessageActionPopup)
                return true;
            node = node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>滚轮缩放/滚动时清除选区, 避免蓝色高亮与当前视图错位。</summary>
    private void OnWindowPreviewMouseWheelForDismiss(object sender, MouseWheelEventArgs e)
    {
        if (_dragging || _selLength <= 0)
            return;

        ClearSelection(keepFocusable: true);
    }

    /// <summary>按键时清除选区（修饰键除外；Ctrl+C 复制后清除，Ctrl+A 全选）。</summary>
    private void OnWindowPreviewKeyDownForDismiss(object sender, KeyEventArgs e)
    {
        if (_dragging || _selLength <= 0)
            return;

        // With Alt held, WPF reports Key.System, so the real key is read from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Presses of a modifier alone keep the selection, which lets Ctrl+C and Ctrl+A be typed
        // without losing it.
        if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl
            or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
            return;

        // The window's preview handler runs before this block's own PreviewKeyDown, so with a
        // selection these keys are handled here first.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (ctrl && key == Key.C)
        {
            // The selection is cleared and the key handled only when copying succeeded; otherwise
            // both are left alone.
            if (TryCopySelection())
            {
                ClearSelection(keepFocusable: true);
                e.Handled = true;
            }
            return;
        }

        if (ctrl && key == Key.A)
        {
            // Ctrl+A selects the whole text of this block only.
            var len = (Text ?? string.Empty).Length;
            SetSelection(0, len, forceRedraw: true);
            e.Handled = true;
            return;
        }

        if (key == Key.Escape)
        {
            ClearSelection(keepFocusable: true);
            e.Handled = true;
            return;
        }

        // Any other key clears the selection without handling the key, so it still reaches its
        // target.
        ClearSelection(keepFocusable: true);
    }

    private void OnWindowDeactivatedForDismiss(object? sender, EventArgs e)
    {
        if (_dragging || _selLength <= 0)
            return;
        ClearSelection(keepFocusable: true);
    }

    /// <summary>
    /// 把鼠标滚轮滚动转交给最近的可滚动 ScrollViewer 父容器。
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
            return;

        // 把滚动委托给最近的 ScrollViewer 父容器。
        for (DependencyObject? p = this; p != null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is ScrollViewer sv && sv.ScrollableHeight > 0)
            {
                // Offset moves by a third of Delta, e.g. a wheel delta of 120 scrolls 40 units up,
                // clamped to [0, ScrollableHeight].
                var newOffset = sv.VerticalOffset - e.Delta / 3.0;
                sv.ScrollToVerticalOffset(Math.Clamp(newOffset, 0, sv.ScrollableHeight));
                e.Handled = true;
                break;
            }
        }
    }

    private void DetachDragHooks()
    {
        if (_dragHookWindow == null)
            return;
        _dragHookWindow.PreviewMouseMove -= OnWindowPreviewMouseMove;
        _dragHookWindow.PreviewMouseLeftButtonUp -= OnWindowPreviewMouseLeftButtonUp;
        _dragHookWindow.Deactivated -= OnWindowDeactivated;
        _dragHookWindow = null;
    }

    private static void TryFocusComposeInputUnderMouse()
    {
        // Called when a drag ends on button-up: climbs from the element under the pointer and
        // focuses the first TextBox named "Message" it finds.
        if (Mouse.DirectlyOver is not DependencyObject d)
            return;
        while (d != null)
        {
            if (d is TextBox tb && tb.Name == "Message")
            {
                tb.Focus();
                return;
            }
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Reached only while focus is in this block; with a selection, the window's dismissal
        // handler usually sees these keys first.
        if (!IsTextSelectionEnabled)
            return;

        if ((e.Key == Key.C) && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (TryCopySelection())
            {
                ClearSelection(keepFocusable: true);
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            var len = (Text ?? string.Empty).Length;
            SetSelection(0, len, forceRedraw: true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            ClearSelection(keepFocusable: true);
            e.Handled = true;
        }
    }

    private bool TryCopySelection()
    {
        var selected = GetSelectedText();
        if (string.IsNullOrEmpty(selected))
            return false;
        // Clipboard exceptions are caught and reported as a failed copy.
        try
        {
            Clipboard.SetText(selected);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string? GetSelectedText()
    {
        var text = Text ?? string.Empty;
        // Null when nothing is selected or the stored range no longer fits inside the current
        // text.
        if (_selLength <= 0 || _selStart < 0 || _selStart + _selLength > text.Length)
            return null;
        return text.Substring(_selStart, _selLength);
    }

    // --- 供外部获取/复制/清除当前选区文字 ---
    public static string? GetActiveSelectedText()
    {
        // The static helpers act on whichever block the weak reference names; they return null or
        // false when there is none or it has been collected.
        if (_lastSelectionOwner == null || !_lastSelectionOwner.TryGetTarget(out var owner))
            return null;
        return owner.GetSelectedText();
    }

    public static bool TryCopyActiveSelection()
    {
        if (_lastSelectionOwner == null || !_lastSelectionOwner.TryGetTarget(out var owner))
            return false;
        if (!owner.TryCopySelection())
            return false;
        owner.ClearSelection(keepFocusable: true);
        return true;
    }

    public static void ClearActiveSelection()
    {
        if (_lastSelectionOwner == null || !_lastSelectionOwner.TryGetTarget(out var owner))
            return;
        owner.ClearSelection(keepFocusable: true);
    }

    private void SetSelection(int a, int b, bool forceRedraw = false)
    {
        var text = Text ?? string.Empty;
        int length = text.Length;
        // Endpoints may come in either order and are clamped to the text, e.g. a=7, b=3 on
        // 5-character text gives start 3 and length 2.
        int start = Math.Clamp(Math.Min(a, b), 0, length);
        int end = Math.Clamp(Math.Max(a, b), 0, length);

        // An unchanged range returns early unless forceRedraw asks for a fresh highlight.
        if (start == _selStart && (end - start) == _selLength && !forceRedraw)
            return;

        _selStart = start;
        _selLength = end - start;

        if (_selLength > 0)
        {
            // A non-empty range makes this block the active owner; during a drag the dismissal
            // handlers wait for EndDrag to attach them.
            _lastSelectionOwner = new System.WeakReference<ColorEmojiTextBlock>(this);
            if (!_dragging)
                AttachDismissHooks();
        }
        else
        {
            // An empty range gives up ownership only if this block still holds it.
            if (_lastSelectionOwner != null && _lastSelectionOwner.TryGetTarget(out var owner) && ReferenceEquals(owner, this))
                _lastSelectionOwner = null;
            DetachDismissHooks();
        }

        // 拖拽中简易节流: 至多每 50ms 重绘一次
        if (!forceRedraw && _dragging && Environment.TickCount64 - _lastHighlightRedrawMs < HighlightRedrawMinIntervalMs)
        {
            _highlightRedrawPending = true;
            return;
        }

        _lastHighlightRedrawMs = Environment.TickCount64;
        _highlightRedrawPending = false;
        // Exact geometry when forced or not dragging; during a drag RedrawSelection may use the
        // approximate shape for long ranges.
        RedrawSelection(forceAccurate: forceRedraw || !_dragging);
    }

    /// <summary>
    /// Hides the path, zeroes the range, gives up ownership, ends any drag and removes the
    /// dismissal handlers.
    /// </summary>
    private void ClearSelection(bool keepFocusable)
    {
        _selectionPath.Data = null;
        _selectionPath.Visibility = Visibility.Collapsed;
        _highlightRedrawPending = false;
        _selStart = 0;
        _selLength = 0;
        if (_lastSelectionOwner != null && _lastSelectionOwner.TryGetTarget(out var owner) && ReferenceEquals(owner, this))
            _lastSelectionOwner = null;
        EndDrag();
        DetachDismissHooks();
        // With keepFocusable false, Focusable goes back to whatever IsTextSelectionEnabled says.
        if (!keepFocusable)
            Focusable = IsTextSelectionEnabled;
    }

    const int HighlightRedrawMinIntervalMs = 50;
    const int FastHighlightMaxChars = 96;

    /// <summary>
    /// Hides the highlight when there is no range or no usable FormattedText, i.e. no width to lay
    /// it out at.
    /// </summary>
    private void RedrawSelection(bool forceAccurate = true)
    {
        var text = Text ?? string.Empty;
        if (_selLength <= 0)
        {
            _selectionPath.Data = null;
            _selectionPath.Visibility = Visibility.Collapsed;
            return;
        }
        var ft = GetFormattedText(text);
        if (ft is null)
        {
            _selectionPath.Data = null;
            _selectionPath.Visibility = Visibility.Collapsed;
            return;
        }
        Geometry? geometry;
        // The approximate path is taken only when not forced and the range exceeds 96 characters.
        if (!forceAccurate && _selLength > FastHighlightMaxChars)
        {
            geometry = BuildApproximateSelectionGeometry(ft, text, _selStart, _selLength);
        }
        else
        {
            geometry = BuildSelectionGeometryWithTrailing(ft, text);
        }
        _selectionPath.Data = geometry;
        _selectionPath.Visibility = geometry is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// 构建选区几何；可见区域之后被截断的字符用估算矩形补足。
    /// 选区到达文本末尾时，把末行右端延伸到控件右边缘。
    /// </summary>
    private Geometry? BuildSelectionGeometryWithTrailing(FormattedText ft, string text)
    {
        double aw = _textBlock.ActualWidth;
        double ah = _textBlock.ActualHeight;
        int lastInView = FindLastInViewCharIndex(ft, text, aw, ah);
        Rect lastInViewBounds = lastInView >= 0 ? GetCharBounds(ft, lastInView) : Rect.Empty;

        Geometry? rangeGeometry = null;
        // Exact highlight stops after the last visible character; when none is visible, lastInView
        // is -1 and the full range is used. E.g. start 10, length 20, lastInView 24: rangeEnd is
        // 25, highlighting indices 10 to 24.
        int rangeEnd = Math.Min(_selStart + _selLength, lastInView < 0 ? text.Length : lastInView + 1);
        if (rangeEnd > _selStart)
            rangeGeometry = ft.BuildHighlightGeometry(new Point(0, 0), _selStart, rangeEnd - _selStart);

        // Continuing that example, extendedStart is 25, so indices 25 to 29 get estimated
        // rectangles from ResolveCharBounds below.
        int extendedStart = Math.Max(_selStart, lastInView + 1);
        int end = _selStart + _selLength;
        // 选区包含可见区域之后被截断的字符时，手动补它们的矩形。
        if (extendedStart < end && lastInView >= 0 && !lastInViewBounds.IsEmpty)
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            if (rangeGeometry is not null)
                group.Children.Add(rangeGeometry);
            for (int i = extendedStart; i < end && i < text.Length; i++)
            {
                var r = ResolveCharBounds(ft, text, i, lastInView, lastInViewBounds, aw, ah);
                if (!r.IsEmpty)
                    group.Children.Add(new RectangleGeometry(r));
            }
            // When the range runs to the end of the text, a right-edge extension from the last
            // character is added as well.
            if (end >= text.Length)
            {
                var extend = ExtendHighlightRightEdgeOnly(null, ft, forceFromLast: true);
                if (extend is not null)
                    group.Children.Add(extend);
            }
            // If nothing was added to the group, the plain range geometry is kept.
            rangeGeometry = group.Children.Count > 0 ? group : rangeGeometry;
        }
        else if (_selStart + _selLength >= text.Length && text.Length > 0)
        {
            // 选区到达文本末尾: 单独把选区右边缘延伸到最右边。
            rangeGeometry = ExtendHighlightRightEdgeOnly(rangeGeometry, ft, forceFromLast: false);
        }

        return rangeGeometry;
    }

    /// <summary>
    /// 大选区或需要快速出蓝时使用: 只用选区首尾字符的包围盒拼一个近似几何，
    /// 不是把整个选区每个字符矩形都加进 GeometryGroup（完整高亮可能非常慢）。
    /// </summary>
    private Geometry? BuildApproximateSelectionGeometry(FormattedText ft, string text, int start, int length)
    {
        // Uses only the bounds of the first and last selected characters, so the cost does not
        // grow with the range length.
        if (length <= 0 || text.Length == 0)
            return null;

        int endIdx = Math.Min(text.Length - 1, start + length - 1);
        var startB = GetCharBounds(ft, start);
        var endB = GetCharBounds(ft, endIdx);
        // If one end has no bounds, the other end's bounds stand in for it; with neither, there is
        // no highlight.
        if (startB.IsEmpty && endB.IsEmpty)
            return null;
        if (startB.IsEmpty)
            startB = endB;
        if (endB.IsEmpty)
            endB = startB;

        // 选区至少延伸到控件右边缘（多行/长段的行尾蓝色背景效果）
        double w = _textBlock.ActualWidth > 1 ? _textBlock.ActualWidth : Math.Max(endB.Right, startB.Right);

        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Ends whose tops differ by at most 0.75 count as one line and get a single rectangle
        // covering both.
        if (Math.Abs(startB.Top - endB.Top) <= 0.75)
        {
            double left = Math.Min(startB.Left, endB.Left);
            double right = Math.Max(startB.Right, endB.Right);
            double top = Math.Min(startB.Top, endB.Top);
            double height = Math.Max(startB.Height, endB.Height);
            group.Children.Add(new RectangleGeometry(new Rect(left, top, Math.Max(0, right - left), height)));
            return group;
        }

        // 首字符行: 从起点横跨到右边缘
        group.Children.Add(new RectangleGeometry(new Rect(startB.Left, startB.Top, Math.Max(0, w - startB.Left), Math.Max(startB.Height, EmojiFontSize))));
        // 中间整行
        double midTop = startB.Bottom;
        // The middle band spans the full width between the first line's bottom and the last line's
        // top, added only when that gap exceeds 0.5.
        double midBottom = endB.Top;
        if (midBottom > midTop + 0.5)
            group.Children.Add(new RectangleGeometry(new Rect(0, midTop, w, midBottom - midTop)));
        // 末字符行: 从左边缘到终点右端
        group.Children.Add(new RectangleGeometry(new Rect(0, endB.Top, Math.Max(endB.Right, 1), Math.Max(endB.Height, EmojiFontSize))));
        // The last line runs from 0 to the end character's right edge, at least 1 wide.
        return group;
    }

    /// <summary>
    /// 仅把选区末行的右端延伸到控件右边缘，不影响左端与行的起始位置。
    /// </summary>
    private Geometry? ExtendHighlightRightEdgeOnly(Geometry? geometry, FormattedText ft, bool forceFromLast)
    {
        double aw = _textBlock.ActualWidth;
        // Without a usable width there is no edge to extend to, so the geometry is returned
        // unchanged.
        if (aw <= 1)
            return geometry;
        var text = Text ?? string.Empty;

        double right;
        double top;
        double height;
        // Uses the existing geometry's bounds as a default line: with EmojiFontSize 14, height is
        // max(16.8, 16) = 16.8, ending at the bounds' bottom.
        if (geometry is not null && !geometry.Bounds.IsEmpty && !forceFromLast)
        {
            right = geometry.Bounds.Right;
            top = geometry.Bounds.Bottom - Math.Max(EmojiFontSize * 1.2, 16);
            height = Math.Max(EmojiFontSize * 1.2, 16);

            // 取选区内最后一个在画面内的字符作为右边缘基准
            for (int i = _selStart + _selLength - 1; i >= _selStart; i--)
            {
                if (i < 0 || i >= text.Length) continue;
                var b = GetCharBounds(ft, i);
                if (b.IsEmpty || b.Left >= aw - 0.5) continue;
                right = Math.Max(right, b.Right);
                top = b.Top;
                height = Math.Max(b.Height, EmojiFontSize * 0.9);
                break;
            }
        }
        else
        {
            // Otherwise starts from the last visible character and walks every later character to
            // the end of the text, using estimated bounds where needed.
            int last = FindLastInViewCharIndex(ft, text, aw, _textBlock.ActualHeight);
            if (last < 0)
                return geometry;
            var lb = GetCharBounds(ft, last);
            if (lb.IsEmpty)
                return geometry;
            right = lb.Right;
            top = lb.Top;
            height = Math.Max(lb.Height, EmojiFontSize * 0.9);
            for (int i = last + 1; i < text.Length; i++)
            {
                var b = ResolveCharBounds(ft, text, i, last, lb, aw, _textBlock.ActualHeight);
                if (b.IsEmpty) continue;
                right = Math.Max(right, b.Right);
                top = b.Top;
                height = Math.Max(height, b.Height);
            }
        }
        // 已到达控件右边缘时无需延伸
        if (right >= aw - 0.5f)
            return geometry;
        // Runs from the found right edge to 1.5 past the width; the panel clips the excess.
        var extendRect = new Rect(right, top, aw - right + 1.5, height);
        var extendGeom = new RectangleGeometry(extendRect);
        if (geometry is null)
            return extendGeom;

        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        group.Children.Add(geometry);
        group.Children.Add(extendGeom);
        return group;
    }

    // --- 字符命中测试 ---
    // 利用 ft.BuildHighlightGeometry(origin, index, 1) 取得每个字符的矩形,
    // 再按点击坐标找出对应的插入点下标。

    private int HitTestCaretIndex(Point point)
    {
        var text = Text ?? string.Empty;
        if (text.Length == 0)
            return 0;

        double aw = _textBlock.ActualWidth;
        double ah = _textBlock.ActualHeight;
        var ft = GetFormattedText(text);
        if (ft is null)
            return 0;

        // 点击位置在文字底部以下时，插入点落在文本末尾。
        if (point.Y >= Math.Max(ft.Height, ah) - 0.5)
            return text.Length;

        return ScanCaretIndexWithTrailingFallback(ft, text, point, aw, ah);
    }

    private int ScanCaretIndexWithTrailingFallback(FormattedText ft, string text, Point point, double aw, double ah)
    {
        // Visible-range data lets characters cut off past the width still get estimated boxes
        // during the scan.
        int lastInView = FindLastInViewCharIndex(ft, text, aw, ah);
        Rect lastInViewBounds = Rect.Empty;
        if (lastInView >= 0)
            lastInViewBounds = GetCharBounds(ft, lastInView);

        int result = text.Length;
        for (int i = 0; i < text.Length; i++)
        {
            var r = ResolveCharBounds(ft, text, i, lastInView, lastInViewBounds, aw, ah);
            if (r.IsEmpty)
                continue;

            // A point above a character's top means the caret goes before it, since characters are
            // scanned in reading order.
            if (point.Y < r.Top - 0.5)
            {
                result = i;
                break;
            }
            // Characters on lines above the point are skipped.
            if (point.Y > r.Bottom + 0.5)
                continue;

            if (point.X < r.Left)
            {
                result = i;
                break;
            }
            if (point.X <= r.Right)
            {
                // Inside a box the nearer half wins, e.g. left 20, width 10, X 26 is past 25, so
                // the caret goes after it.
                result = point.X <= r.Left + r.Width * 0.5 ? i : i + 1;
                break;
            }
            // A point right of this box moves the candidate after it; later characters on the same
            // line may still refine it.
            result = i + 1;
        }

        return Math.Clamp(result, 0, text.Length);
    }

    /// <summary>
    /// 被 MaxWidth 截断的字符可能返回超出画面范围的坐标。
    /// 使用近似估算为被截断的字符填充矩形，确保选区背景连续。
    /// </summary>
    private Rect ResolveCharBounds(FormattedText ft, string text, int index,
        int lastInView, Rect lastInViewBounds, double aw, double ah)
    {
        var r = GetCharBounds(ft, index);
        if (!r.IsEmpty)
        {
            // Real bounds are used when they start left of the width (or the width is unknown).
            if (aw <= 1 || r.Left < aw - 0.5)
                return r;
        }

        // Characters up to the last visible one, or when visibility data is missing, return their
        // real bounds even if empty or off-edge.
        if (lastInView < 0 || lastInViewBounds.IsEmpty || index <= lastInView)
            return r;

        int remaining = text.Length - lastInView - 1;
        if (remaining <= 0)
            return r;

        // E.g. EmojiFontSize 14: approxW = max(13.3, 12) = 13.3; width 200 with 3 hidden
        // characters gives max(0, 160.1); if the last visible right is 180, startX is 160.1 and
        // the second hidden character sits at 173.4.
        double approxW = Math.Max(EmojiFontSize * 0.95, 12);
        // 估算矩形从可见末字符右侧（或从右边缘回推剩余字符宽度处）开始依次排列。
        double startX = Math.Min(lastInViewBounds.Right, Math.Max(0, aw - approxW * remaining));
        int refIndexInRun = index - lastInView - 1;
        return new Rect(startX + refIndexInRun * approxW,
            lastInViewBounds.Top,
            approxW,
            Math.Max(lastInViewBounds.Height, EmojiFontSize));
    }

    private int FindLastInViewCharIndex(FormattedText ft, string text, double aw, double ah)
    {
        // The cached index is reused while both sizes are within 0.5 of those it was computed for.
        if (_cachedLastInView != int.MinValue
            && Math.Abs(_cachedLastInViewAw - aw) < 0.5
            && Math.Abs(_cachedLastInViewAh - ah) < 0.5)
        {
            return _cachedLastInView;
        }

        int last = -1;
        for (int i = 0; i < text.Length; i++)
        {
            var r = GetCharBounds(ft, i);
            // 完全跳出控件右边缘的字符说明: 被 MaxWidth 截断了。
            if (r.IsEmpty)
                continue;
            // Characters starting at or past the right edge are treated as cut off.
            if (r.Left >= aw - 0.5)
                continue;
            // 整行不在控件可见区域内的字符跳过。
            if (r.Top >= ah + 4 || r.Bottom <= -4)
                continue;
            last = i;
        }
        // Stores -1 when nothing qualifies, which is a valid cached result.
        _cachedLastInView = last;
        _cachedLastInViewAw = aw;
        _cachedLastInViewAh = ah;
        return last;
    }

    private Rect GetCharBounds(FormattedText ft, int index)
    {
        if (index < 0)
            return Rect.Empty;
        var text = Text ?? string.Empty;
        if (index >= text.Length)
            return Rect.Empty;

        // The arrays are rebuilt whenever the text length no longer matches.
        if (_charBoundsCache is null || _charBoundsReady is null || _charBoundsCache.Length != text.Length)
        {
            _charBoundsCache = new Rect[text.Length];
            _charBoundsReady = new bool[text.Length];
        }
        if (_charBoundsReady[index])
            return _charBoundsCache[index];

        // Each character's box is the bounds of a one-character highlight at origin (0,0); a null
        // geometry yields Rect.Empty, which is cached too.
        var rects = ft.BuildHighlightGeometry(new Point(0, 0), index, 1);
        var bounds = rects?.Bounds ?? Rect.Empty;
        _charBoundsCache[index] = bounds;
        _charBoundsReady[index] = true;
        return bounds;
    }

    private void InvalidateFormattedTextCache()
    {
        _cachedFt = null;
        _cachedFtText = null;
        _cachedFtWidth = 0;
        _cachedLastInView = int.MinValue;
        _cachedLastInViewAw = 0;
        _cachedLastInViewAh = 0;
        _charBoundsCache = null;
        _charBoundsReady = null;
    }

    private FormattedText? GetFormattedText(string text)
    {
        // 控件宽度异常时 (0/NaN/∞) 依次退回到自身宽度与 EmojiMaxWidth。
        double width = _textBlock.ActualWidth;
        // Falls back from the inner block's width to this control's width, then to EmojiMaxWidth;
        // returns null if none is finite and over 1.
        if (width <= 1 || double.IsNaN(width) || double.IsInfinity(width))
            width = ActualWidth;
        if (width <= 1 || double.IsNaN(width) || double.IsInfinity(width))
            width = EmojiMaxWidth;
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 1)
            return null;

        // The cache is hit when the text matches ordinally and the width is within 0.5.
        if (_cachedFt is not null
            && string.Equals(_cachedFtText, text, StringComparison.Ordinal)
            && Math.Abs(_cachedFtWidth - width) < 0.5)
        {
            return _cachedFt;
        }

        // Typeface comes from the inner block so glyph metrics match what is rendered.
        var typeface = new Typeface(
            _textBlock.FontFamily,
            _textBlock.FontStyle,
            _textBlock.FontWeight,
            _textBlock.FontStretch);

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Only geometry is read from this layout; the black brush is never drawn.
        _cachedFt = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            EmojiFontSize,
            Brushes.Black,
            dpi)
        {
            MaxTextWidth = width + 4,
            Trimming = EmojiTextTrimming
        };
        _cachedFtText = text;
        _cachedFtWidth = width;
        // A new layout makes the cached last-in-view index stale.
        _cachedLastInView = int.MinValue;
        return _cachedFt;
    }

    private void PushToInner()
    {
        // Caches are discarded first, since every value pushed below can change layout.
        InvalidateFormattedTextCache();
        _textBlock.ColorBlend = false;
        _textBlock.FontSize = EmojiFontSize;
        _textBlock.Foreground = TextBrush ?? Brushes.Black;
        _textBlock.TextWrapping = EmojiTextWrapping;
        _textBlock.TextTrimming = EmojiTextTrimming;

        MaxWidth = EmojiMaxWidth;
        MaxHeight = EmojiMaxHeight;

        _textBlock.MaxWidth = EmojiMaxWidth;
        _textBlock.MaxHeight = EmojiMaxHeight;

        var text = Text ?? string.Empty;
        _textBlock.SetValue(Emoji.Wpf.TextBlock.TextProperty, text);
        // Link styling must come after the text is set, because it rewrites the inlines the inner
        // block built from that text.
        ApplyUrlLinkStyling(text);

        InvalidateMeasure();
    }

    /// <summary>
    /// Link matches with positions as absolute indexes into Text; replaced on every push and used
    /// for the hover cursor, clicks and run splitting.
    /// </summary>
    private IReadOnlyList<ChatMessageUrlHelper.Match> _urlMatches = Array.Empty<ChatMessageUrlHelper.Match>();

    private Brush ResolveLinkBrush() => LinkBrush ?? DefaultLinkBrush;

    private void ApplyUrlLinkStyling(string text)
    {
        _urlMatches = ChatMessageUrlHelper.FindMatches(text);
        // With no links or no inlines, the inner block's content is left as built.
        if (_urlMatches.Count == 0 || _textBlock.Inlines.Count == 0)
            return;

        var old = _textBlock.Inlines.ToList();
        _textBlock.Inlines.Clear();

        // Runs a text offset through the inlines so each run's local indexes map to absolute
        // indexes into Text.
        int offset = 0;
        var linkBrush = ResolveLinkBrush();
        foreach (var inline in old)
        {
            if (inline is Run run)
            {
                var runText = run.Text ?? string.Empty;
                EmitRunSegmentsWithLinks(_textBlock.Inlines, runText, offset, linkBrush);
                offset += runText.Length;
            }
            else
            {
                // Non-Run inlines are kept as they are, with the offset advanced by their
                // estimated text length.
                _textBlock.Inlines.Add(inline);
                offset += GuessInlineTextLength(inline);
            }
        }
    }

    private static int GuessInlineTextLength(Inline inline)
    {
        if (inline is Run r)
            return r.Text?.Length ?? 0;
        // 其他 Inline 通过反射读取 Text 属性估算长度。
        var prop = inline.GetType().GetProperty("Text");
        // Inlines without a string Text property count as zero characters.
        if (prop?.GetValue(inline) is string s)
            return s.Length;
        return 0;
    }

    private void EmitRunSegmentsWithLinks(InlineCollection dest, string runText, int baseOffset, Brush linkBrush)
    {
        if (string.IsNullOrEmpty(runText))
            return;

        int i = 0;
        while (i < runText.Length)
        {
            int abs = baseOffset + i;
            // A link run ends at the earlier of the match end and the run end, e.g. run at 10 of
            // length 12 with a match 15 to 25: plain 0 to 5, then underlined 5 to 12.
            if (ChatMessageUrlHelper.TryGetMatchAt(_urlMatches, abs, out var m) && m.Start <= abs && m.End > abs)
            {
                int linkRunEnd = Math.Min(runText.Length, m.End - baseOffset);
                var slice = runText.Substring(i, linkRunEnd - i);
                dest.Add(new Run(slice)
                {
                    Foreground = linkBrush,
                    TextDecorations = TextDecorations.Underline
                });
                i = linkRunEnd;
            }
            else
            {
                int nextStart = FindNextUrlStart(abs);
                int normalEnd = nextStart < 0
                    ? runText.Length
                    : Math.Min(runText.Length, nextStart - baseOffset);
                // If the next link start is not past i, the rest of the run is emitted as plain
                // text, so the loop always advances.
                if (normalEnd <= i)
                    normalEnd = runText.Length;

                dest.Add(new Run(runText.Substring(i, normalEnd - i)));
                i = normalEnd;
            }
        }
    }

    private int FindNextUrlStart(int absoluteIndex)
    {
        // Returns the smallest match start at or after the index, or -1; no ordering of the
        // matches is assumed.
        int best = -1;
        for (int i = 0; i < _urlMatches.Count; i++)
        {
            var s = _urlMatches[i].Start;
            if (s < absoluteIndex)
                continue;
            if (best < 0 || s < best)
                best = s;
        }
        return best;
    }
}
