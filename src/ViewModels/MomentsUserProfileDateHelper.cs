/*
 * Turns one user's moment posts into rows in which only the first post of each local day carries a
 * visible date label. GroupPostsByDay walks the list once and compares each day key with the
 * previous one. Labels are therefore right only when posts from the same day are adjacent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.ViewModels;

/// <summary>
/// 朋友个人朋友圈列表：按「日」分组，每组仅第一条显示日期列（与微信布局一致）。
/// </summary>
public static class MomentsUserProfileDateHelper
{
    /// <summary>
    /// When Show is false the date column stays blank for that row. The today label has a null
    /// Secondary.
    /// </summary>
    public sealed class DateLabel
    {
        public bool Show { get; init; }

        public string? Primary { get; init; }

        public string? Secondary { get; init; }

        public static DateLabel Hidden() => new() { Show = false };

        public static DateLabel Visible(string primary, string? secondary) => new()
        {
            Show = true,
            Primary = primary,
            Secondary = secondary,
        };
    }

    public sealed class ProfileRow
    {
        public MomentItem Post { get; init; } = null!;

        public DateLabel Label { get; init; } = DateLabel.Hidden();
    }

    /// <summary>列表须已按时间降序排列（服务端已排序）。</summary>
    public static List<ProfileRow> GroupPostsByDay(IReadOnlyList<MomentItem>? posts)
    {
        var rows = new List<ProfileRow>();
        if (posts is null || posts.Count == 0)
            return rows;

        string? lastDayKey = null;
        foreach (var post in posts)
        {
            var dayKey = DayKey(post.CreateTimeMs);
            // With posts at 5 Mar 10:00, 5 Mar 08:00 and 3 Mar, the labels are shown, hidden,
            // shown.
            var showDate = !string.Equals(dayKey, lastDayKey, StringComparison.Ordinal);
            lastDayKey = dayKey;
            var label = showDate ? BuildDateLabel(post.CreateTimeMs) : DateLabel.Hidden();

            rows.Add(new ProfileRow
            {
                Post = post,
                Label = label,
            });
        }

        return rows;
    }

    private static string DayKey(long timestampMs) =>
        ToLocal(timestampMs).ToString("yyyy-M-d", CultureInfo.InvariantCulture);

    private static DateLabel BuildDateLabel(long timestampMs)
    {
        var dt = ToLocal(timestampMs);
        var now = DateTime.Now;
        // Only today gets special text. Any other day shows a localized month string, with the day
        // number as a separate secondary value.
        if (dt.Year == now.Year && dt.DayOfYear == now.DayOfYear)
            return DateLabel.Visible(L10n.S("Moments_Today"), null);

        var primary = dt.ToString(L10n.S("Moments_MonthFormat"), L10n.Culture);
        return DateLabel.Visible(primary, dt.Day.ToString(CultureInfo.InvariantCulture));
    }

    private static DateTime ToLocal(long timestampMs)
    {
        // A zero, negative or out-of-range timestamp maps to the current time, so such a post is
        // grouped and labelled as today.
        if (timestampMs <= 0)
            return DateTime.Now;
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestampMs).LocalDateTime;
        }
        catch
        {
            return DateTime.Now;
        }
    }
}
