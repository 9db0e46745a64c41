/*
 * Turns an avatar into a blurred cover bitmap of a given size. CreateBlurredCover runs three steps
 * in order. ToBitmapSource makes any ImageSource a 32-bit bitmap. CenterCropScale scales it to
 * cover the target and keeps the middle. StackBlur blurs the result along rows, then columns. The
 * result is frozen, and bad input or an exception in any step gives null.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PigeonChat.Utils;

/// <summary>朋友圈背景图：用当前头像生成大模糊铺底（类微信朋友圈）。</summary>
public static class MomentsAvatarCoverHelper
{
    public const int BlurRadius = 22;

    public static ImageSource? CreateBlurredCover(ImageSource? avatar, int targetW = 800, int targetH = 280)
    {
        if (avatar is null || targetW <= 0 || targetH <= 0)
        {
            return null;
        }

        try
        {
            var source = ToBitmapSource(avatar);
            if (source is null)
            {
                return null;
            }

            var scaled = CenterCropScale(source, targetW, targetH);
            var blurred = StackBlur(scaled, BlurRadius);
            blurred.Freeze();
            return blurred;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource? ToBitmapSource(ImageSource source)
    {
        if (source is BitmapSource bmp)
        {
            // Bitmaps already in a 32-bit BGRA layout are used as they are; any other bitmap
            // format is converted to Bgra32.
            if (bmp.Format == PixelFormats.Bgra32 || bmp.Format == PixelFormats.Pbgra32)
            {
                return bmp;
            }

            var converted = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            return converted;
        }

        // Non-bitmap sources are rendered at their own size, rounded up. An unknown, zero or NaN
        // size uses 128 px, and each side is at least 1.
        var w = (int)Math.Ceiling(source.Width > 0 && !double.IsNaN(source.Width) ? source.Width : 128);
        var h = (int)Math.Ceiling(source.Height > 0 && !double.IsNaN(source.Height) ? source.Height : 128);
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(source, new System.Windows.Rect(0, 0, w, h));
        }

        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    private static WriteableBitmap CenterCropScale(BitmapSource source, int targetW, int targetH)
    {
        var srcW = source.PixelWidth;
        var srcH = source.PixelHeight;
        // A source without pixels yields an empty bitmap of the target size.
        if (srcW <= 0 || srcH <= 0)
        {
            return new WriteableBitmap(targetW, targetH, 96, 96, PixelFormats.Bgra32, null);
        }

        // The larger ratio makes the scaled image cover the whole target, and then the middle is
        // cropped. For example, a 100×100 avatar for 800×280 gives scale = max(8, 2.8) = 8 and a
        // scaled size of 800×800. The crop then starts at y = (800−280)/2 = 260 and is exactly
        // 800×280.
        var scale = Math.Max((double)targetW / srcW, (double)targetH / srcH);
        var scaledW = Math.Max(1, (int)Math.Round(srcW * scale));
        var scaledH = Math.Max(1, (int)Math.Round(srcH * scale));

        var scaleTransform = new ScaleTransform(scaledW / (double)srcW, scaledH / (double)srcH);
        var transformed = new TransformedBitmap(source, scaleTransform);
        var converted = new FormatConvertedBitmap(transformed, PixelFormats.Bgra32, null, 0);

        var cropX = Math.Max(0, (scaledW - targetW) / 2);
        var cropY = Math.Max(0, (scaledH - targetH) / 2);
        var cropW = Math.Min(targetW, scaledW);
        var cropH = Math.Min(targetH, scaledH);

        var cropped = new CroppedBitmap(converted, new Int32Rect(cropX, cropY, cropW, cropH));

        if (cropW == targetW && cropH == targetH)
        {
            return new WriteableBitmap(cropped);
        }

        // When the scaled image is narrower or shorter than the target, the crop is copied,
        // centred, into an otherwise empty bitmap of the target size, using 4 bytes per pixel.
        var dest = new WriteableBitmap(targetW, targetH, 96, 96, PixelFormats.Bgra32, null);
        var stride = cropW * 4;
        var buffer = new byte[stride * cropH];
        cropped.CopyPixels(buffer, stride, 0);
        dest.WritePixels(new Int32Rect((targetW - cropW) / 2, (targetH - cropH) / 2, cropW, cropH), buffer, stride, 0);
        return dest;
    }

    /// <summary>Stack Blur（近似高斯模糊，先横后纵两遍），纯托管实现。</summary>
    private static WriteableBitmap StackBlur(BitmapSource source, int radius)
    {
        // The radius is clamped to 1..25. The weighted sums below peak at 255×(radius+1)², which
        // at radius 25 is 172,380 and fits in an int.
        radius = Math.Clamp(radius, 1, 25);
        var w = source.PixelWidth;
        var h = source.PixelHeight;
        var stride = w * 4;
        var pixels = new byte[stride * h];
        var bmp32 = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        bmp32.CopyPixels(pixels, stride, 0);

        // Each channel gets its own int array. The horizontal pass writes into the *Out arrays,
        // and the vertical pass reads those and writes the final bytes back into pixels.
        var r = new int[w * h];
        var g = new int[w * h];
        var b = new int[w * h];
        var a = new int[w * h];

        for (var i = 0; i < w * h; i++)
        {
            var o = i * 4;
            b[i] = pixels[o];
            g[i] = pixels[o + 1];
            r[i] = pixels[o + 2];
            a[i] = pixels[o + 3];
        }

        var wm = w - 1;
        var hm = h - 1;
        var wh = w * h;
        var div = radius * 2 + 1;

        var rOut = new int[wh];
        var gOut = new int[wh];
        var bOut = new int[wh];
        var aOut = new int[wh];
        var vmin = new int[Math.Max(w, h)];

        // divide equals (radius+1)², the total of the triangular weights radius+1−|i| across the
        // window of div = 2·radius+1 pixels. Radius 22 gives 45 pixels and 23² = 529. dv maps
        // every possible weighted sum to sum/divide, and its 256×divide entries cover the largest
        // sum, 255×divide.
        var divide = (div + 1) >> 1;
        divide *= divide;
        var dv = new int[256 * divide];
        for (var i = 0; i < dv.Length; i++)
        {
            dv[i] = i / divide;
        }

        // A circular buffer holding the div pixels in the window, with 4 ints (r, g, b, a) per
        // slot. stackPointer marks the slot of the centre pixel.
        var stack = new int[div * 4];

        var yw = 0;
        var yi = 0;
        for (var y = 0; y < h; y++)
        {
            var rInSum = 0;
            var gInSum = 0;
            var bInSum = 0;
            var aInSum = 0;
            var rOutSum = 0;
            var gOutSum = 0;
            var bOutSum = 0;
            var aOutSum = 0;
            var rSumVal = 0;
            var gSumVal = 0;
            var bSumVal = 0;
            var aSumVal = 0;

            // Primes the window for this row. Positions left of the edge repeat the first pixel,
            // and positions past the right edge repeat the last. sumVal gets the weighted total,
            // inSum the pixels right of centre, and outSum the centre and the pixels left of it.
            for (var i = -radius; i <= radius; i++)
            {
                var xi = yw + Math.Min(wm, Math.Max(i, 0));
                var si = (i + radius) * 4;
                stack[si] = r[xi];
                stack[si + 1] = g[xi];
                stack[si + 2] = b[xi];
                stack[si + 3] = a[xi];

                var rbs = radius + 1 - Math.Abs(i);
                rSumVal += stack[si] * rbs;
                gSumVal += stack[si + 1] * rbs;
                bSumVal += stack[si + 2] * rbs;
                aSumVal += stack[si + 3] * rbs;

                if (i > 0)
                {
                    rInSum += stack[si];
                    gInSum += stack[si + 1];
                    bInSum += stack[si + 2];
                    aInSum += stack[si + 3];
                }
                else
                {
                    rOutSum += stack[si];
                    gOutSum += stack[si + 1];
                    bOutSum += stack[si + 2];
                    aOutSum += stack[si + 3];
                }
            }

            var stackPointer = radius;
            for (var x = 0; x < w; x++)
            {
                rOut[yi] = dv[rSumVal];
                gOut[yi] = dv[gSumVal];
                bOut[yi] = dv[bSumVal];
                aOut[yi] = dv[aSumVal];

                // Slides one pixel right. Subtracting outSum lowers the weight of every centre and
                // left pixel by one. The oldest slot then leaves outSum and is reused for the
                // pixel entering on the right.
                rSumVal -= rOutSum;
                gSumVal -= gOutSum;
                bSumVal -= bOutSum;
                aSumVal -= aOutSum;

                var stackStart = (stackPointer - radius + div) % div;
                var sOut = stackStart * 4;
                rOutSum -= stack[sOut];
                gOutSum -= stack[sOut + 1];
                bOutSum -= stack[sOut + 2];
                aOutSum -= stack[sOut + 3];

                // vmin caches the clamped index radius+1 to the right of each x. It is filled on
                // the first row and reused by every later row.
                if (y == 0)
                {
                    vmin[x] = Math.Min(x + radius + 1, wm);
                }

                var p = yw + vmin[x];
                stack[sOut] = r[p];
                stack[sOut + 1] = g[p];
                stack[sOut + 2] = b[p];
                stack[sOut + 3] = a[p];

                rInSum += stack[sOut];
                gInSum += stack[sOut + 1];
                bInSum += stack[sOut + 2];
                aInSum += stack[sOut + 3];

                // Adding inSum raises each right-side pixel's weight by one, which completes the
                // shift of the triangle; the new centre pixel then moves from inSum to outSum.
                rSumVal += rInSum;
                gSumVal += gInSum;
                bSumVal += bInSum;
                aSumVal += aInSum;

                stackPointer = (stackPointer + 1) % div;
                var sOut2 = stackPointer * 4;
                rOutSum += stack[sOut2];
                gOutSum += stack[sOut2 + 1];
                bOutSum += stack[sOut2 + 2];
                aOutSum += stack[sOut2 + 3];

                rInSum -= stack[sOut2];
                gInSum -= stack[sOut2 + 1];
                bInSum -= stack[sOut2 + 2];
                aInSum -= stack[sOut2 + 3];

                yi++;
            }

            yw += w;
        }

        // The vertical pass runs the same algorithm down each column over the horizontally blurred
        // values, using row offsets (multiples of w) instead of column indices.
        for (var x = 0; x < w; x++)
        {
            var rInSum = 0;
            var gInSum = 0;
            var bInSum = 0;
            var aInSum = 0;
            var rOutSum = 0;
            var gOutSum = 0;
            var bOutSum = 0;
            var aOutSum = 0;
            var rSumVal = 0;
            var gSumVal = 0;
            var bSumVal = 0;
            var aSumVal = 0;

            // yp starts radius rows above the top, and Math.Max clamps those rows to row 0. yp
            // stops advancing at the last row, so positions below the bottom repeat that row.
            var yp = -radius * w;
            for (var i = -radius; i <= radius; i++)
            {
                yi = Math.Max(0, yp) + x;
                var si = (i + radius) * 4;
                stack[si] = rOut[yi];
                stack[si + 1] = gOut[yi];
                stack[si + 2] = bOut[yi];
                stack[si + 3] = aOut[yi];

                var rbs = radius + 1 - Math.Abs(i);
                rSumVal += rOut[yi] * rbs;
                gSumVal += gOut[yi] * rbs;
                bSumVal += bOut[yi] * rbs;
                aSumVal += aOut[yi] * rbs;

                if (i > 0)
                {
                    rInSum += stack[si];
                    gInSum += stack[si + 1];
                    bInSum += stack[si + 2];
                    aInSum += stack[si + 3];
                }
                else
                {
                    rOutSum += stack[si];
                    gOutSum += stack[si + 1];
                    bOutSum += stack[si + 2];
                    aOutSum += stack[si + 3];
                }

                if (i < hm)
                {
                    yp += w;
                }
            }

            yi = x;
            var stackPointer = radius;
            for (var y = 0; y < h; y++)
            {
                var outIdx = yi * 4;
                // Bytes are written back in Bgra32 order (blue, green, red, alpha). Alpha is
                // blurred like the colour channels, without premultiplication.
                pixels[outIdx] = (byte)dv[bSumVal];
                pixels[outIdx + 1] = (byte)dv[gSumVal];
                pixels[outIdx + 2] = (byte)dv[rSumVal];
                pixels[outIdx + 3] = (byte)dv[aSumVal];

                rSumVal -= rOutSum;
                gSumVal -= gOutSum;
                bSumVal -= bOutSum;
                aSumVal -= aOutSum;

                var stackStart = (stackPointer - radius + div) % div;
                var sOut = stackStart * 4;
                rOutSum -= stack[sOut];
                gOutSum -= stack[sOut + 1];
                bOutSum -= stack[sOut + 2];
                aOutSum -= stack[sOut + 3];

                // Here vmin is reused for columns. On the first column it stores the row offset of
                // the clamped row radius+1 below y.
                if (x == 0)
                {
                    vmin[y] = Math.Min(y + radius + 1, hm) * w;
                }

                var p = x + vmin[y];
                stack[sOut] = rOut[p];
                stack[sOut + 1] = gOut[p];
                stack[sOut + 2] = bOut[p];
                stack[sOut + 3] = aOut[p];

                rInSum += stack[sOut];
                gInSum += stack[sOut + 1];
                bInSum += stack[sOut + 2];
                aInSum += stack[sOut + 3];

                rSumVal += rInSum;
                gSumVal += gInSum;
                bSumVal += bInSum;
                aSumVal += aInSum;

                stackPointer = (stackPointer + 1) % div;
                var sOut2 = stackPointer * 4;
                rOutSum += stack[sOut2];
                gOutSum += stack[sOut2 + 1];
                bOutSum += stack[sOut2 + 2];
                aOutSum += stack[sOut2 + 3];

                rInSum -= stack[sOut2];
                gInSum -= stack[sOut2 + 1];
                bInSum -= stack[sOut2 + 2];
                aInSum -= stack[sOut2 + 3];

                yi += w;
            }
        }

        var result = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        result.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
        return result;
    }
}
