/*
 * Keeps ConversationPaneHost instances by cache key inside one Panel, so switching conversations
 * shows one list and hides the previous one, which is raised or lowered by z-index 1 or 0. A pane
 * is created on its first activation or warm-up. Before that, the least recently shown host that
 * is neither active nor pinned is evicted once the pool is full. Each new ListBox's Loaded event
 * retries the scroll hook. Remove is the only path that detaches a pane, and ClearAll removes
 * every pane and every pin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PigeonChat.UserControls;

namespace PigeonChat.Views;

/// <summary>多会话列表实例池：切会话只切换可见性（类 Android ChatFragments）。</summary>
public sealed class ConversationPanePool
{
    private readonly Panel _container;
    private readonly MessageTemplateSelector _templateSelector;
    private readonly ScrollChangedEventHandler _scrollChanged;
    private readonly int _maxPanes;
    private readonly Dictionary<int, ConversationPaneHost> _hosts = new();
    private readonly HashSet<int> _pinnedCacheKeys = new();
    private ConversationPaneHost? _activeHost;

    public ConversationPanePool(
        Panel container,
        MessageTemplateSelector templateSelector,
        ScrollChangedEventHandler scrollChanged,
        int maxPanes = 40)
    {
        _container = container;
        _templateSelector = templateSelector;
        _scrollChanged = scrollChanged;
        // A floor of 2 leaves room for the active pane plus one more.
        _maxPanes = Math.Max(2, maxPanes);
    }

    public ListBox? ActiveListBox => _activeHost?.ListBox;
    public ScrollViewer? ActiveScrollViewer => _activeHost?.ScrollViewer;
    public ConversationPaneHost? ActiveHost => _activeHost;

    public bool HasPane(int cacheKey) => _hosts.ContainsKey(cacheKey);

    public bool TryGetHost(int cacheKey, out ConversationPaneHost? host)
        => _hosts.TryGetValue(cacheKey, out host);

    public void SuspendMessageBinding(int cacheKey)
    {
        if (_hosts.TryGetValue(cacheKey, out var host))
            host.SuspendMessageBinding();
    }

    public void ResumeMessageBinding(int cacheKey, IEnumerable messages)
    {
        if (_hosts.TryGetValue(cacheKey, out var host))
            host.ResumeMessageBinding(messages);
    }

    /// <summary>固定的会话不参与 LRU 淘汰。</summary>
    public void SetPinnedCacheKeys(IEnumerable<int> cacheKeys)
    {
        // Replaces the whole pinned set; keys without a pane are allowed and take effect if one is
        // created later.
        _pinnedCacheKeys.Clear();
        foreach (var key in cacheKeys)
            _pinnedCacheKeys.Add(key);
    }

    public bool TryReactivate(int cacheKey, IEnumerable messages, out ConversationPaneHost? host, bool contentSettle = false)
    {
        if (!_hosts.TryGetValue(cacheKey, out host))
            return false;

        // Order matters: bind, show, force the template so the ScrollViewer exists, hook
        // scrolling, and only then start settling.
        host.BindMessages(messages);
        SetActiveHost(host);
        host.ListBox.ApplyTemplate();
        host.EnsureScrollHooked();
        if (contentSettle)
            host.BeginContentSettle();
        return true;
    }

    public ConversationPaneHost Activate(int cacheKey, IEnumerable messages, bool contentSettle = false)
    {
        if (TryReactivate(cacheKey, messages, out var existing, contentSettle))
            return existing!;

        // Evicting first keeps the count at the limit: with 40 panes and a maximum of 40, one
        // goes, leaving 39, and the new pane makes 40.
        EvictLeastRecentlyUsedIfNeeded();

        var host = new ConversationPaneHost(cacheKey, _templateSelector, _scrollChanged);
        host.BindMessages(messages);
        _hosts[cacheKey] = host;
        _container.Children.Add(host.ListBox);
        // A new ListBox has no visual tree yet, so Loaded retries the scroll hook once it does.
        host.ListBox.Loaded += OnPaneLoaded;
        SetActiveHost(host);
        host.EnsureScrollHooked();
        if (contentSettle)
            host.BeginContentSettle();
        return host;
    }

    /// <summary>预加载：保留绑定但隐藏，激活时零延迟显示（峰值实例数仍受 _maxPanes 限制）。</summary>
    public void EnsureWarmPane(int cacheKey, IEnumerable messages)
    {
        // An existing pane, active or warm, is only rebound; its visibility is left unchanged.
        if (_hosts.TryGetValue(cacheKey, out var existing))
        {
            existing.BindMessages(messages);
            return;
        }

        if (_activeHost?.CacheKey == cacheKey)
            return;

        EvictLeastRecentlyUsedIfNeeded();

        var host = new ConversationPaneHost(cacheKey, _templateSelector, _scrollChanged);
        host.BindMessages(messages);
        // A warm pane is never shown, so its LastActivatedUtcMs stays 0 and it is the first
        // eviction candidate.
        host.Hide();
        _hosts[cacheKey] = host;
        _container.Children.Add(host.ListBox);
        host.ListBox.Loaded += OnPaneLoaded;
    }

    private void SetActiveHost(ConversationPaneHost host)
    {
        // Reactivating the current host skips hiding and only shows it again.
        if (!ReferenceEquals(_activeHost, host) && _activeHost != null)
        {
            var outgoing = _activeHost.ListBox;
            _activeHost.Hide();
            Panel.SetZIndex(outgoing, 0);
        }

        host.Show();
        Panel.SetZIndex(host.ListBox, 1);
        _activeHost = host;
    }

    public void Remove(int cacheKey)
    {
        if (!_hosts.TryGetValue(cacheKey, out var host))
            return;

        // The scroll handler is removed from the ScrollViewer before the list leaves the panel.
        host.DetachScrollHook();
        host.ListBox.Loaded -= OnPaneLoaded;
        _container.Children.Remove(host.ListBox);
        _hosts.Remove(cacheKey);
        _pinnedCacheKeys.Remove(cacheKey);
        // Removing the active pane leaves no pane active; no other pane is shown in its place.
        if (ReferenceEquals(_activeHost, host))
            _activeHost = null;
    }

    public void ClearAll()
    {
        _pinnedCacheKeys.Clear();
        // The keys are copied first because Remove changes the dictionary during the loop.
        foreach (var key in _hosts.Keys.ToList())
            Remove(key);
    }

    private void OnPaneLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBox listBox)
            return;

        // Maps the sender back to its host with a linear search by reference.
        var host = _hosts.Values.FirstOrDefault(item => ReferenceEquals(item.ListBox, listBox));
        if (host == null)
            return;

        host.EnsureScrollHooked();
    }

    private void EvictLeastRecentlyUsedIfNeeded()
    {
        while (_hosts.Count >= _maxPanes)
        {
            var victim = _hosts.Values
                .Where(host => !ReferenceEquals(host, _activeHost)
                               && !_pinnedCacheKeys.Contains(host.CacheKey))
                .OrderBy(host => host.LastActivatedUtcMs)
                .FirstOrDefault();
            // When only the active and pinned panes remain, eviction stops and the pool can grow
            // past _maxPanes.
            if (victim == null)
                return;

            Remove(victim.CacheKey);
        }
    }
}
