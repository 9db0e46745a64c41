/*
 * Shows a chat message's text in one of two XAML children, chosen by its length. Text under 180
 * characters goes whole to EmojiBody, along with font size, maximum width and link brush. Longer
 * text collapses EmojiBody and fills the PlainBody TextBlock with runs and hyperlinks built from
 * ChatMessageUrlHelper matches. Every dependency property change, and the Loaded event, calls
 * RefreshBody. RefreshBody re-applies brushes and sizing and clears the hidden child, so only the
 * visible one holds content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PigeonChat.Utils;

namespace PigeonChat.UserControls;

public partial class ExpandableChatText : UserControl
{
    /// <summary>
    /// Switch point on text length: 179 characters stays in EmojiBody, while 180 or more goes to
    /// PlainBody.
    /// </summary>
    private const int LargeTextThreshold = 180;

    /// <summary>
    /// Built once and shared by every instance; used whenever LinkBrush is null, which is its
    /// default.
    /// </summary>
    private static readonly Brush DefaultLinkBrush = CreateDefaultLinkBrush();

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(ExpandableChatText),
            new PropertyMetadata(string.Empty, OnTextChanged));

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(
            nameof(TextBrush), typeof(Brush), typeof(ExpandableChatText),
            new PropertyMetadata(Brushes.Black, OnBrushChanged));

    public static readonly DependencyProperty LinkBrushProperty =
        DependencyProperty.Register(
            nameof(LinkBrush), typeof(Brush), typeof(ExpandableChatText),
            new PropertyMetadata(null, OnBrushChanged));

    public static readonly DependencyProperty EmojiFontSizeProperty =
        DependencyProperty.Register(
            nameof(EmojiFontSize), typeof(double), typeof(ExpandableChatText),
            new PropertyMetadata(14d, OnLayoutHintChanged));

    public static readonly DependencyProperty EmojiMaxWidthProperty =
        DependencyProperty.Register(
            nameof(EmojiMaxWidth), typeof(double), typeof(ExpandableChatText),
            new PropertyMetadata(530d, OnLayoutHintChanged));

    public ExpandableChatText()
    {
        InitializeComponent();
        // Refreshing on Loaded reruns the width fallback in RefreshBody once the control is in the
        // tree, where ActualWidth may now be set.
        Loaded += (_, _) => RefreshBody();
    }

    private static Brush CreateDefaultLinkBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(39, 130, 215));
        // A frozen brush cannot be changed and can be shared across threads, which a static brush
        // used by many controls needs.
        brush.Freeze();
        return brush;
    }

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

    public Brush LinkBrush
    {
        get => (Brush)GetValue(LinkBrushProperty);
        set => SetValue(LinkBrushProperty, value);
    }

    public double EmojiFontSize
    {
        get => (double)GetValue(EmojiFontSizeProperty);
        set => SetValue(EmojiFontSizeProperty, value);
    }

    public double EmojiMaxWidth
    {
        get => (double)GetValue(EmojiMaxWidthProperty);
        set => SetValue(EmojiMaxWidthProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExpandableChatText c)
            c.RefreshBody();
    }

    private static void OnBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExpandableChatText c)
            c.RefreshBody();
    }

    private static void OnLayoutHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExpandableChatText c)
            c.RefreshBody();
    }

    private Brush ResolveLinkBrush() => LinkBrush ?? DefaultLinkBrush;

    private void RefreshBody()
    {
        var full = Text ?? string.Empty;
        var maxW = EmojiMaxWidth;
        // EmojiMaxWidth of 1 or less, infinity or NaN is replaced by ActualWidth when that is
        // above 1, else 530; for example, 0 before layout with ActualWidth 0 gives 530.
        if (maxW <= 1 || double.IsInfinity(maxW) || double.IsNaN(maxW))
            maxW = ActualWidth > 1 ? ActualWidth : 530;

        var fs = EmojiFontSize;
        var largeTail = full.Length >= LargeTextThreshold;

        // This also sets EmojiBody.LinkBrush, so the assignment below repeats it.
        ApplyBrushes();

        EmojiBody.EmojiFontSize = fs;
        EmojiBody.EmojiMaxWidth = maxW;
        EmojiBody.LinkBrush = ResolveLinkBrush();

        PlainBody.FontSize = fs;
        PlainBody.MaxWidth = maxW;

        if (largeTail)
        {
            EmojiBody.Visibility = Visibility.Collapsed;
            // Clearing the hidden child stops text from an earlier refresh lingering when the
            // length crosses the threshold.
            EmojiBody.Text = string.Empty;
            PlainBody.Visibility = Visibility.Visible;
            ApplyPlainBodyContent(full);
            // No trimming and unbounded height, so long text is shown in full.
            PlainBody.TextTrimming = TextTrimming.None;
            PlainBody.MaxHeight = double.PositiveInfinity;
        }
        else
        {
            PlainBody.Visibility = Visibility.Collapsed;
            PlainBody.Inlines.Clear();
            PlainBody.Text = string.Empty;
            EmojiBody.Visibility = Visibility.Visible;
            EmojiBody.Text = full;
            EmojiBody.EmojiTextTrimming = TextTrimming.None;
            EmojiBody.EmojiMaxHeight = double.PositiveInfinity;
        }
    }

    /// <summary>
    /// Walks the matches in the order returned, with pos marking the end of consumed text. If the
    /// helper reports a match at Start 4 and End 9 in "see a.com now", the result is Run "see ",
    /// the link "a.com" and Run " now".
    /// </summary>
    private void ApplyPlainBodyContent(string full)
    {
        PlainBody.Inlines.Clear();
        var matches = ChatMessageUrlHelper.FindMatches(full);
        if (matches.Count == 0)
        {
            // With no matches, plain Text is enough and no inlines are built.
            PlainBody.Text = full;
            return;
        }
        PlainBody.Text = string.Empty;
        var linkBrush = ResolveLinkBrush();
        var pos = 0;
        foreach (var match in matches)
        {
            if (match.Start > pos)
                PlainBody.Inlines.Add(new Run(full.Substring(pos, match.Start - pos)));
            // The link shows the original substring, while normalization and opening use
            // match.Value.
            var display = full.Substring(match.Start, match.Length);
            // A match that cannot be normalized or parsed as an absolute URI is kept as plain
            // text, not dropped.
            if (!ChatMessageUrlHelper.TryNormalizeNavigableUrl(match.Value, match.IsEmail, out var normalized) ||
                !Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                PlainBody.Inlines.Add(new Run(display));
                pos = match.End;
                continue;
            }
            var link = new Hyperlink(new Run(display)) { NavigateUri = uri };
            link.Foreground = linkBrush;
            link.TextDecorations = TextDecorations.Underline;
            // Opens through the helper and marks the event handled, so it does not route on to
            // other handlers.
            link.RequestNavigate += (_, e) =>
            {
                ChatMessageUrlHelper.TryOpenInDefaultBrowser(match.Value, match.IsEmail);
                e.Handled = true;
            };
            PlainBody.Inlines.Add(link);
            pos = match.End;
        }
        // Adds any text after the last match.
        if (pos < full.Length)
            PlainBody.Inlines.Add(new Run(full.Substring(pos)));
    }

    private void ApplyBrushes()
    {
        // A null TextBrush falls back to black.
        var brush = TextBrush ?? Brushes.Black;
        EmojiBody.TextBrush = brush;
        EmojiBody.LinkBrush = ResolveLinkBrush();
        PlainBody.Foreground = brush;
    }
}
