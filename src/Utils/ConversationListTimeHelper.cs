/*
 * Formats the time at the right of a conversation row, using the same day cascade as
 * ChatTimeDividerHelper.Format except that today shows the clock time.
 */
using System.Globalization;
using PigeonChat.Localization;

namespace PigeonChat.Utils;

/// <summary>会话列表右侧时间：今天 HH:mm / 昨天 / 星期 / 月日 / 年月日。</summary>
public static class ConversationListTimeHelper
{
    public static string Format(long dateMs)
    {
        if (dateMs <= 0)
            return string.Empty;

        var local = ChatTimeDividerHelper.ToLocal(dateMs);
        var today = ChatTimeDividerHelper.LocalToday();
        var day = local.Date;

        if (day == today)
            return local.ToString("HH:mm", CultureInfo.CurrentCulture);

        if (day == today.AddDays(-1))
            return L10n.S("Moments_Yesterday");

        if (day > today.AddDays(-7) && day < today)
            return local.ToString("dddd", CultureInfo.CurrentCulture);

        if (local.Year == today.Year)
            return local.ToString(L10n.S("HistSearch_DateFormatSameYear"), CultureInfo.CurrentCulture);

        return local.ToString("yyyy/M/d", CultureInfo.CurrentCulture);
    }
}
