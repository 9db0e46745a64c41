/*
 * One-way WPF converter that reads a BubbleGroup value and returns a new Thickness with zero left
 * and right margins for every case. ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PigeonChat.Models;

namespace PigeonChat.Converters;

/// <summary>
/// 根据消息气泡在组内的位置返回不同的上下间距。
/// 组内相邻气泡更紧凑（2px 间距），组边界处保持 6px 的适度空间。
/// </summary>
public sealed class ChatBubbleMarginConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, any non-BubbleGroup value and undefined enum values (through the discard arm) all
        // get the same 6/6 margin as Single.
        if (value is not BubbleGroup group)
            return new Thickness(0, 6, 0, 6);

        return group switch
        {
            BubbleGroup.Single => new Thickness(0, 6, 0, 6),
            BubbleGroup.First => new Thickness(0, 6, 0, 2),
            BubbleGroup.Middle => new Thickness(0, 2, 0, 2),
            BubbleGroup.Last => new Thickness(0, 2, 0, 6),
            _ => new Thickness(0, 6, 0, 6),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
