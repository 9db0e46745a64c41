/*
 * Provides pure size calculations for Moments media: the column count of a multi-image grid, the
 * cell size and panel width for a content width, and a bounded single-media size taken from the
 * pixel aspect ratio.
 */
using System;

namespace PigeonChat.ViewModels;

/// <summary>朋友圈多图 WrapPanel 布局（与微信类似：4 张 2×2，其余 3 列）。</summary>
public static class MomentsImageGridLayoutHelper
{
    public const int MaxImageCount = 9;
    public const int GridColumnCount = 3;
    public const double GridGapDip = 4;
    public const double MediaMaxWidthRatio = 0.75;
    public const double MediaMaxHeightRatio = 1.1;
    public const double MediaMinSizeDip = 120;

    public static int GetSpanCount(int imageCount)
    {
        if (imageCount <= 1) return 1;
        if (imageCount == 4) return 2;
        return GridColumnCount;
    }

    public static double GetMultiCellSize(double contentWidth)
    {
        if (contentWidth <= 0) return 0;
        // For example, a content width of 300 gives (300 - 2*4) / 3 ≈ 97.33 per cell.
        return (contentWidth - (GridColumnCount - 1) * GridGapDip) / GridColumnCount;
    }

    /// <summary>多图时 WrapPanel 实际宽度（4 图仅 2 列）。</summary>
    public static double GetWrapPanelGridWidth(double cellSize, int imageCount)
    {
        if (imageCount <= 1) return cellSize;
        var span = imageCount == 4 ? 2 : Math.Min(imageCount, GridColumnCount);
        // A gap is added after every column, including the last. For example, 2 columns of 100
        // give 208.
        return span * cellSize + span * GridGapDip;
    }

    public static (double Width, double Height) ComputeMediaDisplaySize(double contentWidth, int mediaWidth, int mediaHeight)
    {
        // A non-positive dimension is replaced by 16 for the width or 9 for the height.
        var mw = mediaWidth > 0 ? mediaWidth : 16;
        var mh = mediaHeight > 0 ? mediaHeight : 9;

        var maxW = contentWidth * MediaMaxWidthRatio;
        var maxH = contentWidth * MediaMaxHeightRatio;

        double w, h;
        // For example, with a content width of 400 the limits are maxW 300 and maxH 440. A
        // 1600x900 image gives 300x168.75, while a 900x1600 image gives h = min(440, 533.3) = 440
        // and w = 247.5. The 120 minimum is then applied to each side on its own, which can change
        // the ratio.
        if (mw >= mh)
        {
            w = maxW;
            h = maxW * mh / mw;
            if (h > maxH)
            {
                h = maxH;
                w = maxH * mw / mh;
            }
        }
        else
        {
            h = Math.Min(maxH, maxW * mh / mw);
            w = h * mw / mh;
            if (w > maxW)
            {
                w = maxW;
                h = maxW * mh / mw;
            }
        }

        w = Math.Max(w, MediaMinSizeDip);
        h = Math.Max(h, MediaMinSizeDip);
        return (w, h);
    }

    public static (double Width, double Height) FallbackSingleImageSize(double contentWidth)
    {
        var cap = Math.Min(contentWidth, 180d);
        return (cap, cap);
    }
}
