/*
 * Holds the main window shell state: which of the Messages, Contacts and Moments tabs is active,
 * the contact, group and friend collections with their avatar file-name caches, the login
 * bootstrap overlay, and a network-unavailable flag. Navigation goes through SetNav, the Navigate
 * commands or the IsXxxNavSelected setters. Each change to CurrentNav raises notifications for
 * every derived tab property and then fires NavChanged. The constructor subscribes to OS network
 * events and the IM service's connectivity event, and each of these calls
 * RefreshNetworkUnavailableBanner. That method either sets the flag at once or starts a 2-second
 * debounce, and the result is written through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PigeonChat.Models;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.ViewModels;

/// <summary>
/// 主窗口外壳：左侧导航 + 中间列 + 会话 Composer。
/// </summary>
public sealed partial class MainShellViewModel : ViewModelBase
{
    [ObservableProperty]
    private ChatComposerViewModel? _composer;

    [ObservableProperty]
    private MainNavMode _currentNav;

    [ObservableProperty]
    private int _pendingRequestCount;

    [ObservableProperty]
    private bool _imPostLoginSyncInFlight;

    /// <summary>登录成功后主界面遮罩层（gif + 进度条）。</summary>
    [ObservableProperty]
    private bool _isLoginBootstrapVisible;

    [ObservableProperty]
    private string _loginBootstrapMessage = PigeonChat.Localization.L10n.S("Main_InitializingDots");

    /// <summary>是否处于不确定进度(拿会话/补数据这种无法给出真百分比的步骤)。</summary>
    [ObservableProperty]
    private bool _isLoginBootstrapIndeterminate = true;

    /// <summary>登录遮罩进度条的百分比。</summary>
    [ObservableProperty]
    private double _loginBootstrapProgress;

    /// <summary>
    /// 是否处于"无网络可用"态(决定消息页顶部横幅是否显示)。
    /// <para>判定依据:未登录时,系统层无可用网络接口,或 IM 处于重连中(<see cref="MobileTcpDebugLoginService.IsTransientlyOffline"/>)。</para>
    /// </summary>
    [ObservableProperty]
    private bool _isNetworkUnavailable;

    /// <summary>
    /// IM transient-offline 横幅的防抖 CTS:重连切换瞬时 Disconnected → 短暂 true → 立刻 Connected 这种 flicker 场景下,
    /// 横幅不应闪烁展示一两秒。
    /// <para>统一口径: 系统无网立刻显示 / IM 掉线 2s 防抖 / 解除立刻。</para>
    /// </summary>
    private System.Threading.CancellationTokenSource? _imBannerDebounceCts;

    public ContactsViewModel Contacts { get; } = new();

    public ObservableCollection<Group> Groups { get; } = new();

    public ObservableCollection<Friend> Friends { get; } = new();

    public Dictionary<int, Friend> FriendMap { get; } = new();

    /// <summary>群 avatar_path 下载后的本地文件名缓存。</summary>
    public Dictionary<string, string> GroupAvatarFileNames { get; } = new(StringComparer.Ordinal);

    /// <summary>好友 avatarPath 下载后的本地文件名缓存。</summary>
    public Dictionary<string, string> FriendAvatarFileNames { get; } = new(StringComparer.Ordinal);

    /// <summary>侧栏列表当前展开的联系人分类(与右侧面板切换保持一致)。</summary>
    public ContactCategoryKind? ExpandedContactCategory { get; set; }

    public bool IsMessagesNav => CurrentNav == MainNavMode.Messages;

    public bool IsContactsNav => CurrentNav == MainNavMode.Contacts;

    public bool IsMomentsNav => CurrentNav == MainNavMode.Moments;

    /// <summary>
    /// The list column is hidden only on the Moments tab.
    /// </summary>
    public bool ShowListColumn => !IsMomentsNav;

    /// <summary>
    /// 仅在「消息」Tab 顶部显示横幅:其他 Tab 保留 _isNetworkUnavailable 内部状态,但不渲染,
    /// 切回消息 Tab 时再自动出现。
    /// </summary>
    public bool ShowNetworkUnavailableBanner => IsNetworkUnavailable && IsMessagesNav;

    /// <summary>
    /// A false value is ignored, so unchecking a tab does nothing. Selecting a tab goes through the
    /// command, so the activation events fire just as they do for a direct command call.
    /// </summary>
    public bool IsMessagesNavSelected
    {
        get => CurrentNav == MainNavMode.Messages;
        set
        {
            if (value)
            {
                NavigateMessagesCommand.Execute(null);
            }
        }
    }

    public bool IsContactsNavSelected
    {
        get => CurrentNav == MainNavMode.Contacts;
        set
        {
            if (value)
            {
                NavigateContactsCommand.Execute(null);
            }
        }
    }

    public bool IsMomentsNavSelected
    {
        get => CurrentNav == MainNavMode.Moments;
        set
        {
            if (value)
            {
                NavigateMomentsCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// The subscriptions are to static events, so they keep this instance referenced until
    /// DetachNetworkMonitor is called.
    /// </summary>
    public MainShellViewModel()
    {
        AttachNetworkMonitor();
    }

    public bool ShowFriendRequestBadge => PendingRequestCount > 0;

    public void RefreshContactCategoryCounts()
    {
        // The argument order is pending requests, then group count, then friend count.
        Contacts.UpdateCounts(PendingRequestCount, Groups.Count, Friends.Count);
    }

    /// <summary>
    /// In IM mode the count is read from the local database for the logged-in user, or 0 if the
    /// database key manager is not initialized. That result is not written back to
    /// PendingRequestCount, so the badge does not change.
    /// </summary>
    public int GetPendingFriendRequestCount(bool useImFriendRequests)
    {
        if (useImFriendRequests)
        {
            return DatabaseKeyManager.IsInitialized
                ? LocalDbService.CountPendingFriendRequests(MobileTcpDebugLoginSettings.LoginUserId)
                : 0;
        }

        return PendingRequestCount;
    }

    public event Action<MainNavMode>? NavChanged;

    /// <summary>切入「通讯录」Tab 时的全局钩子。</summary>
    public event Action? ContactsNavActivated;

    /// <summary>切入「朋友圈」Tab 时的全局钩子。</summary>
    public event Action? MomentsNavActivated;

    public void AttachComposer(ChatComposerViewModel composer)
    {
        // The generated setter only notifies when the instance changes, so the explicit call below
        // makes bindings refresh even when the same composer is attached again.
        Composer = composer;
        OnPropertyChanged(nameof(Composer));
    }

    public void InitializeContactCategories()
        => Contacts.Initialize();

    public void SetNav(MainNavMode mode)
    {
        CurrentNav = mode;
    }

    /// <summary>
    /// Every derived tab property and the banner visibility depend on CurrentNav, so each must be
    /// raised here. NavChanged fires last, after the bindings have seen the new tab.
    /// </summary>
    partial void OnCurrentNavChanged(MainNavMode value)
    {
        OnPropertyChanged(nameof(IsMessagesNav));
        OnPropertyChanged(nameof(IsContactsNav));
        OnPropertyChanged(nameof(IsMomentsNav));
        OnPropertyChanged(nameof(ShowListColumn));
        OnPropertyChanged(nameof(IsMessagesNavSelected));
        OnPropertyChanged(nameof(IsContactsNavSelected));
        OnPropertyChanged(nameof(IsMomentsNavSelected));
        OnPropertyChanged(nameof(ShowNetworkUnavailableBanner));
        NavChanged?.Invoke(value);
    }

    partial void OnPendingRequestCountChanged(int value)
    {
        OnPropertyChanged(nameof(ShowFriendRequestBadge));
    }

    /// <summary>
    /// The banner also depends on IsMessagesNav, so it is re-evaluated from both this hook and the
    /// nav hook.
    /// </summary>
    partial void OnIsNetworkUnavailableChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNetworkUnavailableBanner));
    }

    /// <summary>
    /// 订阅 <see cref="NetworkAvailabilityMonitor"/> 三个事件与 IM 连接状态变化,
    /// 反映到 <see cref="IsNetworkUnavailable"/>。
    /// </summary>
    private void AttachNetworkMonitor()
    {
        // The monitor is started before subscribing. The refresh at the end sets the initial
        // state, because the events only report changes.
        NetworkAvailabilityMonitor.EnsureStarted();
        NetworkAvailabilityMonitor.NetworkBecameAvailable += OnNetworkBecameAvailable;
        NetworkAvailabilityMonitor.NetworkBecameUnavailable += OnNetworkBecameUnavailable;
        NetworkAvailabilityMonitor.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        MobileTcpDebugLoginService.Instance.ConnectivityChanged += OnImConnectivityChanged;
        RefreshNetworkUnavailableBanner("init");
    }

    public void DetachNetworkMonitor()
    {
        NetworkAvailabilityMonitor.NetworkBecameAvailable -= OnNetworkBecameAvailable;
        NetworkAvailabilityMonitor.NetworkBecameUnavailable -= OnNetworkBecameUnavailable;
        NetworkAvailabilityMonitor.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        MobileTcpDebugLoginService.Instance.ConnectivityChanged -= OnImConnectivityChanged;
    }

    private void OnNetworkBecameAvailable() => RefreshNetworkUnavailableBanner("os-up");
    private void OnNetworkBecameUnavailable() => RefreshNetworkUnavailableBanner("os-down");
    private void OnNetworkAvailabilityChanged(bool _) => RefreshNetworkUnavailableBanner("os-changed");
    private void OnImConnectivityChanged() => RefreshNetworkUnavailableBanner("im");

    /// <summary>
    /// 合并决策:
    /// <list type="bullet">
    /// <item><description>已登录 → 横幅隐藏,并取消尚未触发的 IM 防抖。</description></item>
    /// <item><description>系统无可用网络接口 → 立刻显示。</description></item>
    /// <item><description>IM 未处于重连中 → 立刻隐藏。</description></item>
    /// <item><description>IM 重连中 → 2s 防抖,到点仍 down 才显示。</description></item>
    /// </list>
    /// </summary>
    private void RefreshNetworkUnavailableBanner(string reason)
    {
        // All three states are read fresh on every call. The reason string is used only for
        // logging.
        var loggedIn    = MobileTcpDebugLoginService.Instance.IsLoggedIn;
        var imTransient = MobileTcpDebugLoginService.Instance.IsTransientlyOffline;
        var osHardDown  = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

        // The checks are ordered, and the first match wins. For example, being logged in while the
        // OS reports no network still hides the banner.
        if (loggedIn)
        {
            CancelImBannerDebounce();
            MobileTcpDebugLoginService.LogStatic(
                $"[netBanner] refresh reason={reason} loggedIn=True osHard={osHardDown} imDown={imTransient} show=False");
            SetNetworkUnavailableOnUi(false);
            return;
        }

        // An OS-level outage shows the banner at once, with no debounce.
        if (osHardDown)
        {
            CancelImBannerDebounce();
            MobileTcpDebugLoginService.LogStatic(
                $"[netBanner] refresh reason={reason} loggedIn=False osHard=True imDown={imTransient} show=True");
            SetNetworkUnavailableOnUi(true);
            return;
        }

        if (!imTransient)
        {
            CancelImBannerDebounce();
            MobileTcpDebugLoginService.LogStatic(
                $"[netBanner] refresh reason={reason} loggedIn=False osHard=False imDown=False show=False");
            SetNetworkUnavailableOnUi(false);
            return;
        }

        // The previous debounce is cancelled before a new one starts, so only the latest can fire.
        // If IM events arrive at 0s and 1.5s, the banner shows at 3.5s at the earliest.
        CancelImBannerDebounce();
        var cts = new System.Threading.CancellationTokenSource();
        _imBannerDebounceCts = cts;
        MobileTcpDebugLoginService.LogStatic(
            $"[netBanner] im-down debounce start reason={reason}");
        // This call is fire-and-forget. Cancellation is caught inside the async method, so nothing
        // is observed here.
        _ = DebounceShowImBannerAsync(cts.Token);
    }

    private async System.Threading.Tasks.Task DebounceShowImBannerAsync(System.Threading.CancellationToken token)
    {
        try
        {
            // A cancel during the delay throws OperationCanceledException, which the catch below
            // absorbs.
            await System.Threading.Tasks.Task.Delay(2000, token);
            if (token.IsCancellationRequested) return;

            // 防抖窗口到点后再读一次状态,避免 cancel() 与 await 之间的竞态。
            if (MobileTcpDebugLoginService.Instance.IsLoggedIn)
            {
                SetNetworkUnavailableOnUi(false);
                return;
            }

            var osHardNow  = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            var imDownNow  = MobileTcpDebugLoginService.Instance.IsTransientlyOffline;
            // Either an OS outage or a still-transient IM state shows the banner when the timer
            // fires.
            var show       = osHardNow || imDownNow;
            MobileTcpDebugLoginService.LogStatic(
                $"[netBanner] im-down debounce fire osHard={osHardNow} imDown={imDownNow} show={show}");
            SetNetworkUnavailableOnUi(show);
        }
        catch (System.OperationCanceledException) { /* 被登录成功 / 离线解除 取消 — 正常 */ }
    }

    /// <summary>
    /// Any exception from Cancel is swallowed, and the field is cleared either way, so the next
    /// refresh starts with no pending debounce.
    /// </summary>
    private void CancelImBannerDebounce()
    {
        try
        {
            _imBannerDebounceCts?.Cancel();
        }
        catch { }
        finally
        {
            _imBannerDebounceCts = null;
        }
    }

    private void SetNetworkUnavailableOnUi(bool unavailable)
    {
        // With no Application, or when already on the UI thread, the flag is set directly.
        // Otherwise it is queued without waiting, so updates apply in dispatcher order.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            IsNetworkUnavailable = unavailable;
            return;
        }
        _ = dispatcher.BeginInvoke(() => IsNetworkUnavailable = unavailable);
    }

    [RelayCommand]
    private void NavigateMessages()
    {
        SetNav(MainNavMode.Messages);
    }

    [RelayCommand]
    private void NavigateContacts()
    {
        // The activation hook runs before SetNav, while CurrentNav still holds the previous tab.
        // NavChanged fires afterwards.
        ContactsNavActivated?.Invoke();
        SetNav(MainNavMode.Contacts);
    }

    [RelayCommand]
    private void NavigateMoments()
    {
        MomentsNavActivated?.Invoke();
        SetNav(MainNavMode.Moments);
    }
}
