/*
 * Wraps the Sentry SDK for crash reporting. EnsureInitialized configures it once from
 * MobileTcpAppConfig, and Capture, SetUser and Flush call it lazily while catching every exception
 * of their own. With a blank DSN the SDK is never initialized and Capture returns before
 * reporting.
 */
using System;
using Sentry;
using PigeonChat.MobileTcp;

namespace PigeonChat.Infrastructure;

/// <summary>
/// Sentry 桌面端崩溃上报包装层。
///
/// - DSN 经 <see cref="MobileTcpAppConfig"/> 读取；
/// - 空 DSN 时静默忽略，不初始化 SDK。
/// </summary>
public static class SentryCrashReporter
{
    /// <summary>
    /// Set before the config is read, so a failed or DSN-less initialization is not retried in this
    /// process.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// 初始化 Sentry SDK。重复调用是幂等的。
    /// </summary>
    public static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        MobileTcpAppConfig.EnsureLoaded();
        var dsn = MobileTcpAppConfig.Current.SentryDsn;
        if (string.IsNullOrWhiteSpace(dsn))
        {
            return;
        }

        // Global mode shares one scope across all threads, which suits a single-user desktop
        // process.
        SentrySdk.Init(options =>
        {
            options.Dsn = dsn.Trim();

            // 桌面应用使用全局作用域
            options.IsGlobalModeEnabled = true;
            options.AutoSessionTracking = true;

            // 不采集 PII。
            options.SendDefaultPii = false;

            // 关闭性能追踪，只上报崩溃
            options.TracesSampleRate = 0;

            // Release / Environment 标签，方便在 Sentry 后台按版本、按环境筛选
            options.Release = $"pigeonchat@{MobileTcpAppConfig.Current.PcClientVersionName}";
            options.Environment = string.IsNullOrWhiteSpace(MobileTcpAppConfig.Current.SentryEnvironment)
                ? "production"
                : MobileTcpAppConfig.Current.SentryEnvironment.Trim();

            // 限制消息长度，超长部分截断。
            options.SetBeforeSend(@event =>
            {
                var message = @event.Message?.Message;
                // Messages over 2000 characters are cut to their first 2000 plus an ellipsis. For
                // example, 2500 characters become 2001.
                if (message is { Length: > 2000 })
                {
                    @event.Message = new SentryMessage { Message = message[..2000] + "…" };
                }

                return @event;
            });
        });
    }

    /// <summary>
    /// 上报一条异常事件。未配置 DSN 时直接返回。
    /// </summary>
    public static void Capture(Exception ex, string where)
    {
        try
        {
            EnsureInitialized();
            // Checked again here, because EnsureInitialized returns silently when the DSN is
            // blank.
            if (string.IsNullOrWhiteSpace(MobileTcpAppConfig.Current.SentryDsn))
            {
                return;
            }

            // Tags are set on the global scope before the capture, so they remain on later events
            // too.
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("crash.where", where);
                scope.SetTag("pc.version", MobileTcpAppConfig.Current.PcClientVersionName);
                scope.SetTag("pc.version.code", MobileTcpAppConfig.Current.PcClientVersion);
            });

            SentrySdk.CaptureException(ex);
        }
        catch
        {
            // 上报失败时不再抛出
        }
    }

    /// <summary>
    /// 设置 Sentry 用户，便于按账号分组查看告警；空 ID 时清除。
    /// </summary>
    public static void SetUser(string userId, string? displayName = null)
    {
        try
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(userId))
            {
                SentrySdk.ConfigureScope(scope => scope.User = new SentryUser());
                return;
            }

            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser
                {
                    Id = userId,
                    Username = string.IsNullOrWhiteSpace(displayName) ? null : displayName,
                };
            });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// 同步刷新未发送事件。
    /// </summary>
    public static void Flush(TimeSpan? timeout = null)
    {
        try
        {
            // Skips only when EnsureInitialized has never run. The default wait is two seconds.
            if (!_initialized)
            {
                return;
            }

            SentrySdk.Flush(timeout ?? TimeSpan.FromSeconds(2));
        }
        catch
        {
            // ignore
        }
    }
}
