/*
 * Wraps one conversation's ListBox, created in code with the shared template selector, together
 * with the ScrollViewer found inside its template and the scroll handler attached to it. Show
 * stamps the activation time and tries to attach the scroll handler. This works only once the
 * visual tree contains a ScrollViewer, so EnsureScrollHooked is safe to call again and the pool
 * retries it. Content settling hides the list with opacity 0 rather than collapsing it, so layout
 * still runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PigeonChat.UserControls;

namespace PigeonChat.Views;

/// <summary>单个会话消息列表实例（每个打开的会话一份 ListBox + 滚动位置）。</summary>
public sealed class ConversationPaneHost
{
    public int CacheKey { get; }
    public ListBox ListBox { get; }
    public ScrollViewer? ScrollViewer { get; private set; }
    public ScrollChangedEventHandler ScrollChangedHandler { get; }
    /// <summary>
    /// Set by Show; the pool evicts the host with the smallest value first, and a host never shown
    /// keeps 0.
    /// </summary>
    public long LastActivatedUtcMs { get; set; }
    public bool ScrollHooked { get; private set; }
    public bool ShouldRestoreScrollPosition { get; set; }
    public double? SavedScrollOffset { get; set; }
    private bool _contentSettling;

    public ConversationPaneHost(
        int cacheKey,
        MessageTemplateSelector templateSelector,
        ScrollChangedEventHandler scrollChanged)
    {
        CacheKey = cacheKey;
        ScrollChangedHandler = scrollChanged;
        ListBox = CreateListBox(templateSelector);
    }

    public void BindMessages(IEnumerable messages)
    {
        // Only a different collection is assigned; ResumeMessageBinding assigns without this
        // check.
        if (!ReferenceEquals(ListBox.ItemsSource, messages))
            ListBox.ItemsSource = messages;
    }

    /// <summary>滑动先于加载：曾打开的侧栏会话后台解绑，点击后不立即 Bind。</summary>
    public void SuspendMessageBinding() => ListBox.ItemsSource = null;

    public void ResumeMessageBinding(IEnumerable messages) => ListBox.ItemsSource = messages;

    public void Show()
    {
        ListBox.Visibility = Visibility.Visible;
        ListBox.IsHitTestVisible = true;
        LastActivatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Before the template is applied there is no ScrollViewer yet, and the call returns
        // without hooking.
        EnsureScrollHooked();
    }

    public void Hide()
    {
        ListBox.Visibility = Visibility.Collapsed;
        ListBox.IsHitTestVisible = false;
    }

    /// <summary>
    /// 切会话时隐藏消息内容，让 VirtualizingStackPanel 在不可见时完成 upsize（与 Android prepMessagesViews 隐藏一致）。
    /// </summary>
    public void BeginContentSettle()
    {
        _contentSettling = true;
        ApplyContentSettleOpacity();
    }

    public void EndContentSettle()
    {
        _contentSettling = false;
        ApplyContentSettleOpacity();
    }

    private void ApplyContentSettleOpacity()
    {
        // The ListBox is reset to 1 first, so that switching from fading the ListBox to fading the
        // ScrollViewer does not leave the ListBox transparent.
        ListBox.Opacity = 1;
        if (ScrollViewer != null)
            ScrollViewer.Opacity = _contentSettling ? 0 : 1;
        else
            ListBox.Opacity = _contentSettling ? 0 : 1;
    }

    public void EnsureScrollHooked()
    {
        // Already hooked: only reapply the fade, which may have been set before the ScrollViewer
        // was found.
        if (ScrollHooked && ScrollViewer != null)
        {
            if (_contentSettling)
                ApplyContentSettleOpacity();
            return;
        }
        // A hooked flag with no viewer is cleared so that a fresh search follows.
        if (ScrollHooked && ScrollViewer == null)
            ScrollHooked = false;

        ScrollViewer = FindScrollViewer(ListBox);
        if (ScrollViewer == null)
            return;

        // ScrollHooked guards against adding the handler twice; DetachScrollHook is the only place
        // that removes it.
        ScrollViewer.ScrollChanged += ScrollChangedHandler;
        ScrollHooked = true;
        if (_contentSettling)
            ApplyContentSettleOpacity();
    }

    public void DetachScrollHook()
    {
        if (!ScrollHooked || ScrollViewer == null)
            return;
        ScrollViewer.ScrollChanged -= ScrollChangedHandler;
        ScrollHooked = false;
        // Clearing the viewer makes a later EnsureScrollHooked search the tree again.
        ScrollViewer = null;
    }

    private static ListBox CreateListBox(MessageTemplateSelector templateSelector)
    {
        var listBox = new ListBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ItemTemplateSelector = templateSelector
        };
        // A resource reference follows later changes to the WeChatMessageListBox resource.
        listBox.SetResourceReference(FrameworkElement.StyleProperty, "WeChatMessageListBox");
        ScrollViewer.SetHorizontalScrollBarVisibility(listBox, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(listBox, ScrollBarVisibility.Auto);
        return listBox;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, the root included, or null
    /// while the tree has no children yet.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv)
            return sv;

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null)
                return found;
        }

        return null;
    }
}
