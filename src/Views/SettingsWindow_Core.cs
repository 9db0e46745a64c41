/*
 * Builds the settings window for one user and shows it as a modal card over its owner. ShowDialog
 * creates the window with the login user id and wires the caller's logout, storage-cleared and
 * profile-changed handlers. It centers the window on the owner, keeps it centered while the owner
 * moves or resizes, and then blocks in a nested dispatcher frame until the window closes. The
 * constructor fills the profile fields from the passed User, runs the synchronous list and toggle
 * loaders, and starts the profile load and app lock check without awaiting them. Subscriptions to
 * the global language and theme events are removed when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.Services;
using PigeonChat.Themes;

namespace PigeonChat.Views
{
    // 设置窗口：加载头像、导航、语言/主题、注销等。
    public partial class SettingsWindow : BaseWindow
    {
        private const string AboutWebsiteUrl = "https://www.messenger-home.example/";
        private const string AboutContactEmail = "support@messenger-home.example";
        private string _nickname = string.Empty;
        private string _whatsUp = string.Empty;
        private string _sex = "1";
        private readonly string _accountUid;
        private readonly User _user;
        /// <summary>
        /// Each *Ready flag is false while code sets the matching control, so that control's change
        /// handler ignores the programmatic update.
        /// </summary>
        private bool _languageListReady;
        private bool _colorModeListReady;
        private bool _notificationToggleReady;
        private bool _requireQrToggleReady;
        private bool _appLockToggleReady;
        /// <summary>
        /// True while an app lock enable or disable call is in flight; it keeps the toggle disabled
        /// and makes its handler ignore further changes.
        /// </summary>
        private bool _appLockToggleBusy;
        /// <summary>
        /// Stays null until InitSecurityNavVisibilityAsync finishes; only an explicit false blocks
        /// turning the app lock on.
        /// </summary>
        private bool? _helloSupported;
        private string? _avatarFileName;
        private bool _profileBusy;
        /// <summary>
        /// Incremented by every LoadLoginDevicesAsync call; a load whose captured value no longer
        /// matches drops its result.
        /// </summary>
        private int _loginDevicesLoadGeneration;

        public event EventHandler? LogoutRequested;
        public event EventHandler? StorageCleared;
        public event EventHandler? ProfileChanged;

        private SettingsWindow(User user, ImageSource? avatar, string accountUid)
        {
            _accountUid = accountUid;
            _user = user;
            InitializeComponent();
            // Falls back to the packaged default image when the caller passes no avatar.
            AccountAvatar.Source = avatar
                ?? new BitmapImage(new Uri("../Images/nohead.jpg", UriKind.Relative));
            _nickname = user.Name?.Trim() ?? string.Empty;
            _whatsUp = user.Sign?.Trim() ?? string.Empty;
            _sex = "1";
            ApplyLocalizedTexts();
            LoadLanguageList();
            LoadColorModeList();
            LoadNotificationToggle();
            LoadRequireQrEveryLaunchToggle();
            LoadAppLockToggle();
            ApplyFlowDirection();
            // Selecting the first nav item raises NavList_SelectionChanged, which shows the page
            // named by that item's Tag.
            NavList.SelectedIndex = 0;
            // Both tasks are fire-and-forget: they update the controls later, when their results
            // arrive.
            _ = LoadAccountProfileAsync();
            _ = InitSecurityNavVisibilityAsync();
            // These are static events, so the handlers must be removed on Closed or the static
            // event would keep the closed window referenced and still updating.
            AppLocalizationSettings.LanguageChanged += OnLanguageChanged;
            AppThemeSettings.ThemeChanged += OnThemeChanged;
            Closed += (_, _) =>
            {
                AppLocalizationSettings.LanguageChanged -= OnLanguageChanged;
                AppThemeSettings.ThemeChanged -= OnThemeChanged;
            };
        }

        /// <summary>打开设置窗口（压暗父窗口，并在父窗口中居中显示）。</summary>
        public static void ShowDialog(
            Window owner,
            User user,
            ImageSource? avatar,
            EventHandler? logoutRequested = null,
            EventHandler? storageCleared = null,
            EventHandler? profileChanged = null)
        {
            // The window's account uid comes from the debug login settings, not from the passed
            // user.
            string? loginUid = MobileTcpDebugLoginSettings.LoginUserId;
            SettingsWindow? window = new SettingsWindow(user, avatar, loginUid!)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            if (logoutRequested != null)
            {
                window.LogoutRequested += logoutRequested;
            }

            if (storageCleared != null)
            {
                window.StorageCleared += storageCleared;
            }

            if (profileChanged != null)
            {
                window.ProfileChanged += profileChanged;
            }

            // Before Show the window has no ActualWidth, so CenterOnOwner uses the declared Width
            // and Height for this first placement.
            CenterOnOwner(window, owner);

            void OnOwnerGeometryChanged(object? sender, EventArgs e)
            {
                // 父窗口移动或尺寸变化时，重新居中。
                CenterOnOwner(window, owner);
            }

            // Removed again in Closed so the owner does not keep calling into a closed window.
            owner.LocationChanged += OnOwnerGeometryChanged;
            owner.SizeChanged += OnOwnerGeometryChanged;
            if (owner is MainWindow mainWindow)
            {
                // 设置自身阴影已经存在，这里只额外压暗聊天窗口。
                mainWindow.SetSettingsDimVisible(true);
            }

            // The nested dispatcher frame makes this call block like a modal dialog while the UI
            // thread keeps pumping messages. Setting Continue to false on Closed lets PushFrame
            // return.
            DispatcherFrame? frame = new DispatcherFrame();
            window.Closed += (_, _) =>
            {
                owner.LocationChanged -= OnOwnerGeometryChanged;
                owner.SizeChanged -= OnOwnerGeometryChanged;
                if (owner is MainWindow chatWindow)
                {
                    chatWindow.SetSettingsDimVisible(false);
                }

                frame.Continue = false;
            };
            // Show, unlike Window.ShowDialog, does not disable the owner, so the owner can still
            // be moved by the drag code and its move events still recenter this card.
            window.Show();
            window.Activate();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>设置卡片在父窗口中居中。</summary>
        private static void CenterOnOwner(Window window, Window owner)
        {
            // Forces any pending layout pass so the owner's Actual sizes are current.
            owner.UpdateLayout();

            double ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
            double ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
            double windowWidth = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double windowHeight = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

            // Example: an owner at Left 100 that is 1000 wide and a card 600 wide give Left = 100
            // + (1000 - 600) / 2 = 300.
            window.Left = owner.Left + (ownerWidth - windowWidth) / 2;
            window.Top = owner.Top + (ownerHeight - windowHeight) / 2;
        }
    }
}
