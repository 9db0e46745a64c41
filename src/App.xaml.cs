/*
 * Boots the WPF application. It registers the SQLite provider, loads config, localization, theme
 * and other settings, and routes dispatcher, AppDomain and unobserved task exceptions to crash
 * logging. It then picks the first window: with the test flag on, the main window for a test user;
 * otherwise a persisted session restored behind the optional app lock, falling back to the login
 * window. After that window is shown, an update check runs in the background and may shut the app
 * down.
 */
using Emoji.Wpf;
using HandyControl.Themes;
using PigeonChat.Themes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Views;
using SQLitePCL;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace PigeonChat
{
    public static class AppTrtcTestSettings
    {
        /// <summary>
        /// When true, OnStartup skips session restore and the app lock and opens the main window
        /// for the user built by CreateTestUser.
        /// </summary>
        public static readonly bool Enabled = false;

        public static readonly string[] TestCalleeUserIds = { "401571" };

        public static User CreateTestUser()
        {
            string userIdText = MobileTcpDebugLoginSettings.LoginUserId;
            // If the configured id is not an integer, TryParse leaves userId at 0 while Name and
            // Phone still use the raw text, e.g. "abc" gives Id 0 and Phone "abc".
            int.TryParse(userIdText, out var userId);

            return new User
            {
                Id = userId,
                Name = L10n.F("Trtc_TestUserNameFormat", userIdText),
                Phone = userIdText,
                Sign = L10n.S("Trtc_TestSign"),
                Gender = 1,
                Avatar = null
            };
        }
    }

    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public static string GetHost()
        {
            return AppSettings.LegacyServerHost;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            var startupSw = Stopwatch.StartNew();
            // The SQLite provider is registered first so that later steps, such as checkpoint
            // recovery, can open the local database.
            Batteries_V2.Init();
            MobileTcpAppConfig.EnsureLoaded();
            AppLanguageCatalog.CaptureWindowsUiCulture();
            AppLocalizationSettings.EnsureLoaded();
            L10n.Initialize();
            L10nResources.Apply();
            // Resources are applied once here and again on every later language change, so the UI
            // follows the setting after startup too.
            AppLocalizationSettings.LanguageChanged += (_, _) => L10nResources.Apply();
            AppThemeSettings.EnsureLoaded();
            AppThemeSettings.ApplyTo(this);
            AppNotificationSettings.EnsureLoaded();
            AppQrLoginSettings.EnsureLoaded();
            AppLockSettings.EnsureLoaded();
            SentryCrashReporter.EnsureInitialized();
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            Exit += (_, _) => SentryCrashReporter.Flush();
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                    TryLogCrash(ex, "AppDomain unhandled");
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                TryLogCrash(args.Exception, "unobserved task");
                // Marking the exception observed stops the runtime from escalating it after it has
                // been logged.
                args.SetObserved();
            };
            MobileTcpDebugLoginService.LogStatic($"startup sync-init done ms={startupSw.ElapsedMilliseconds}");

            // Recovery wipes local data left by an interrupted login init before any window can
            // read it.
            if (LoginInitCheckpoint.TryRecoverIncompleteInit())
            {
                MobileTcpDebugLoginService.LogStatic("startup recovered incomplete login init (local data wiped).");
            }
            base.OnStartup(e);
            try
            {
                // Keeps the process alive while the lock dialog opens and closes; under the
                // default mode, closing that dialog as the only window would end the app before
                // the main or login window appears.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (AppTrtcTestSettings.Enabled)
                {
                    var user = AppTrtcTestSettings.CreateTestUser();
                    MainWindow = new MainWindow(user, isRestore: true);
                    MainWindow.Show();
                    // Only once the real first window is shown does closing it end the
                    // application.
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                }
                else
                {
                    User restoredUser;

                    if (TryRestoreWithAppLock(out restoredUser))
                    {
                        MainWindow = new MainWindow(restoredUser, isRestore: true);
                        MainWindow.Show();
                        ShutdownMode = ShutdownMode.OnMainWindowClose;
                    }
                    else
                    {
                        var loginWindow = new Login();
                        MainWindow = loginWindow;
                        loginWindow.Show();
                        ShutdownMode = ShutdownMode.OnMainWindowClose;
                    }
                }

                MobileTcpDebugLoginService.LogStatic($"startup first-window shown ms={startupSw.ElapsedMilliseconds}");
                // Not awaited, so the first window is never delayed; CheckStartupUpdateAsync
                // catches its own failures.
                _ = RunDeferredStartupUpdateCheckAsync();
            }
            catch (Exception ex)
            {
                TryLogCrash(ex, "startup");
                // The inner exception, when present, is appended on its own line after the outer
                // one.
                var detail = ex.InnerException == null ? L10n.FormatException(ex) : L10n.FormatException(ex) + Environment.NewLine + L10n.FormatException(ex.InnerException);
                MessageBox.Show(L10n.F("Error_StartupFailed", detail), L10n.S("App_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <returns>false 表示用户取消锁屏或无法恢复会话</returns>
        private static bool TryRestoreWithAppLock(out User restoredUser)
        {
            // Assigned up front so the out value is set on the early false return after a
            // dismissed lock.
            restoredUser = new User();
            AppLockSettings.EnsureLoaded();
            // The lock is shown only when it is enabled, a vault file exists and a restorable
            // session is found; otherwise restore proceeds without a prompt.
            bool needsLock = AppLockSettings.Enabled
                             && AppLockVault.VaultFileExists
                             && AppPersistedLoginSession.TryPeekRestorableSession();

            if (needsLock)
            {
                var lockWindow = new AppLockWindow();
                // If Hello fails or window cancelled, fall through to login.
                if (!(lockWindow.ShowDialog() == true && lockWindow.Unlocked))
                {
                    MobileTcpDebugLoginService.LogStatic("startup app lock dismissed; showing login.");
                    return false;
                }
            }

            return AppPersistedLoginSession.TryRestore(out restoredUser);
        }

        private async Task RunDeferredStartupUpdateCheckAsync()
        {
            var updateSw = Stopwatch.StartNew();
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which Shutdown needs; a false
                // result from the prompt closes the app.
                if (!await CheckStartupUpdateAsync().ConfigureAwait(true))
                {
                    Shutdown();
                }
            }
            finally
            {
                MobileTcpDebugLoginService.LogStatic($"startup update-check done ms={updateSw.ElapsedMilliseconds}");
            }
        }

        private static async Task<bool> CheckStartupUpdateAsync()
        {
            try
            {
                var checkResult = await ClientUpdateService.CheckWindowsUpdateAsync().ConfigureAwait(true);
                return await ClientUpdatePrompt.ShowIfNeededAsync(checkResult).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("startup update check failed: " + ex.Message);
                // A failed check counts as permission to continue, so an unreachable update
                // service does not close the app.
                return true;
            }
        }


        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            TryLogCrash(e.Exception, "dispatcher unhandled");

            // Type 0 shows only the OK button.
            AlertWindow aw = new AlertWindow(0);

            aw.ShowDialog(L10n.F("Error_Unhandled", L10n.FormatException(e.Exception)));
            // Marking the exception handled keeps the application running after the alert closes.
            e.Handled = true;
        }

        private static void TryLogCrash(Exception ex, string where)
        {
            try
            {
                // All logging errors are swallowed so a failure here cannot raise a second
                // exception from inside an exception handler.
                MobileTcpDebugLoginService.LogStatic($"CRASH [{where}]: {ex}");
                SentryCrashReporter.Capture(ex, where);
            }
            catch
            {
                // ignore
            }
        }
    }

}
