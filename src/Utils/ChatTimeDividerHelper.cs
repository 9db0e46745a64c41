/*
 * Decides when a chat view needs a date divider and what text it shows, working on
 * Unix-millisecond timestamps converted to the machine's local time zone. Format picks its label
 * from how many local calendar days ago the message falls. ToLocal and LocalToday are shared with
 * the conversation list formatter.
 */
using System;
using System.Globalization;
using PigeonChat.Localization;

namespace PigeonChat.Utils;

/// <summary>聊天时间分割条文案（今天 / 昨天 / 星期X / 日期）。</summary>
public static class ChatTimeDividerHelper
{
    /// <summary>仅当当地日历日切换时为 true。</summary>
    public static bool IsDifferentLocalDay(long previousDateMs, long currentDateMs)
    {
        // A zero or negative timestamp means no known time, so no divider is drawn.
        if (previousDateMs <= 0 || currentDateMs <= 0)
            return false;

        var prev = ToLocal(previousDateMs);
        var curr = ToLocal(currentDateMs);
        return prev.Year != curr.Year || prev.Month != curr.Month || prev.Day != curr.Day;
    }

    /// <summary>消息时间格式化。</summary>
    public static string Format(long dateMs)
    {
        if (dateMs <= 0)
            return string.Empty;

        var local = ToLocal(dateMs);
        var today = LocalToday();
        var day = local.Date;

        if (day == today)
            return L10n.S("Moments_Today");
        if (day == today.AddDays(-1))
            return L10n.S("Moments_Yesterday");
        // Covers two to six days back: a message six days old shows its weekday name, while one
        // seven days old falls through to a date.
        if (day > today.AddDays(-7) && day < today)
            return local.ToString("dddd", CultureInfo.CurrentCulture);
        if (local.Year == today.Year)
            return local.ToString(L10n.S("HistSearch_DateFormatSameYear"), CultureInfo.CurrentCulture);

        return local.ToString("yyyy/M/d", CultureInfo.CurrentCulture);
    }

    public static DateTimeOffset ToLocal(long dateMs) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(dateMs), TimeZoneInfo.Local);

    public static DateTime LocalToday() =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.Local).Date;
}
