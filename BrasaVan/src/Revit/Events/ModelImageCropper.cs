using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// Tightens the 3D design-model snapshot's whitespace down to the model itself.
    ///
    /// The viewport is rendered hidden-line at 3/4 — on the page's white background
    /// — so the raw PNG is mostly blank: the 3D model sits in the middle, and a
    /// suggestion chip is perched along the edge of it. Cover / contain CSS fitting
    /// can only crop the frame, never that padding, so the finding card's image area
    /// stays mostly white and the chip looks detached.
    ///
    /// We instead crop the PIXELS themselves: find the rendered model's bounding box
    /// and cut the picture down to it. The detached chip is an overlay
    /// painted after the viewport, so it never changes these
    /// pixels and survives the crop. Because the frame itself then surrounds the
    /// model with negligible padding, "contain" fitting is a plain resize and the
    /// chip can be laid over the image.
    ///
    /// The background is detected FROM the image (its corner colour), never hardcoded,
    /// so any rendering style — white studio background or a dark viewport theme —
    /// crops correctly.
    /// </summary>
    internal static class ModelImageCropper
    {
        /// <summary>The model must stand this far off the background in saturation, so
        /// the neutral line work doesn't count — only coloured materials do.</summary>
        private const int SaturationFloor = 40;
        /// <summary>…or differ from the background luminance by this much, which catches
        /// dark members against a white background (a dark beam is neutral AND darker).</summary>
        private const double LuminanceGap = 70;
        /// <summary>Margin kept around the model, as a fraction of its own size.</summary>
        private const double MarginFraction = 0.08;
        /// <summary>
        /// Returns the snapshot re-crop to the model, REGION-EQUALIZED.
        ///
        /// Every thumbnail is pinned to the same category image box, and CSS can't
        /// re-crop a picture per finding — so the rendered model can only arrive at a
        /// uniform size if each snapshot reaches the box having FILLED it. The picture
        /// is therefore cut to the model's bounding box, then EXPANDED (never
        /// shrunk-then-resampled) to the box's own aspect ratio
        /// (<paramref name="cardAspectWidthOverHeight"/>).
        ///
        /// Crop and aspect compose: the model sits at the centre, so pushing the crop
        /// out to the AABB margin HORIZONTALLY on the wide axis for the over-wide
        /// boxes, and VERTICALLY on the tall axis for the tall narrow boxes, yields
        /// exactly the target proportions — and, because the expansion is uniform, the
        /// expanded crop is proportional to a snapshot of the same model. So every
        /// thumbnail fills its box identically (the box is `cover`), every finding of a
        /// category runs the one image asset, and the vertical chip mount puts a
        /// cluster head's targets on the same rail. The picture is cut, never squashed,
        /// never stretched; anything that can't be done falls back to the whole frame.
        ///
        /// Split evenly in both directions: the AABB is the model's, which sits at the
        /// viewport centre, so the expansion is a uniform margin rather than a bias to
        /// one side — and unbalanced whitespace always looks like a defect.
        /// </summary>
        public static byte[] CropToContent(byte[] png, double cardAspectWidthOverHeight)
        {
            // Any failure, from decoding to encoding, falls through to the catch and returns the
            // input bytes unchanged.
            try
            {
                BitmapSource frame;
                // OnLoad decodes the whole frame while the stream is open, so the frame stays
                // usable after the stream is disposed.
                using (var stream = new MemoryStream(png))
                {
                    frame = new PngBitmapDecoder(stream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames[0];
                }

                // Converting to Bgra32 fixes the layout at 4 bytes per pixel in B, G, R, A order,
                // whatever the source format, so the byte offsets and stride below hold.
                var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                int w = pixels.PixelWidth, h = pixels.PixelHeight;
                // Under 8 pixels on a side there is nothing worth cropping; this is the same floor
                // as the final size check.
                if (w < 8 || h < 8) return png;

                // The buffer size and the stride of w * 4 both follow from the 4-byte Bgra32
                // pixel.
                var buf = new byte[w * h * 4];
                pixels.CopyPixels(buf, w * 4, 0);

                // The corner is the background — the viewport clear colour there is unobscured,
                // and a 3/4 model never reaches the corners. BGRA, so byte 0 = B, 1 = G, 2 = R.
                double bgLuma = 0.114 * buf[0] + 0.587 * buf[1] + 0.299 * buf[2];

                // Min starts past the far edge and max before the near edge, so if no pixel
                // qualifies, maxX stays below minX and the empty check below catches it.
                int minX = w, minY = h, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++)
                {
                    int row = y * w * 4;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x * 4;
                        int b = buf[i], g = buf[i + 1], r = buf[i + 2];

                        int max = Math.Max(b, Math.Max(g, r));
                        int min = Math.Min(b, Math.Min(g, r));
                        double luma = 0.114 * b + 0.587 * g + 0.299 * r;

                        // Saturation is the channel spread, e.g. B,G,R = 100,100,200 gives 100 >
                        // 40 and counts. Luma on a white background (255) counts a grey of 150,
                        // since the gap of 105 is over 70. Alpha is ignored.
                        bool model =
                            (max - min) > SaturationFloor           // a coloured material…
                            || Math.Abs(luma - bgLuma) > LuminanceGap; // …or a clearly off-grey one
                        if (!model) continue;

                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }

                // Nothing standing out — a background-only render. Keep the whole frame
                // rather than crop away the image entirely.
                if (maxX < minX || maxY < minY) return png;

                // ── Fitting the AABB to the card's aspect ratio ───────────────────
                // The AABB is the model's bounding box, its extents are MEASURED off a
                // framed 3/4 view, and every finding's model faces the same way with
                // the same proportions — so all AABBs share their shape to within a
                // few percent. Fitting that shape into each card's OWN box over-crops
                // through a different amount per finding: one in `cover`, the next in
                // `contain`, gaps at the side or the bottom — and the picture no longer
                // reads as the same model. So the crop itself is made the box's shape
                // (its aspect comes from CardImageAspect, shared with the card layout):
                // every thumbnail then fills its box the SAME way (`object-fit: cover` +
                // centred still cuts nothing off), spans the same extent (so the model
                // comes out a consistent size), and is proportional to the others —
                // i.e. a snapshot of the same model, because the expansion is one
                // uniform scale.
                double cropW = (maxX - minX + 1) * (1.0 + 2 * MarginFraction);
                // Extents are inclusive, hence the + 1. A 100 x 50 box with an 8% margin on each
                // side becomes 116 x 58.
                double cropH = (maxY - minY + 1) * (1.0 + 2 * MarginFraction);

                // Only one extent grows. For example, 116 x 58 (ratio 2.0) against a card ratio of
                // 1.5 takes the else branch, and cropH = 116 / 1.5 ≈ 77.3.
                if (cropW / cropH < cardAspectWidthOverHeight)
                {
                    // Too TALL and narrow: widen the crop horizontally about the model —
                    // this pushes the SIDES outward, which is what reads as "the model
                    // has more empty space at its sides". (The vertical padding of
                    // beams — the top and bottom gaps — is unchanged, and that's the
                    // tell-tale difference between the two crop approaches.)
                    cropW = cropH * cardAspectWidthOverHeight;
                }
                else
                {
                    // Too WIDE and short: grow the crop vertically — the TOP and BOTTOM
                    // gaps — which is what reads as "the model needs more air above and
                    // below" (the same tell as the inverted case above).
                    cropH = cropW / cardAspectWidthOverHeight;
                }

                // The expanded crop can overrun the frame — clamp that extent and
                // recompute the OTHER one so the crop's aspect still holds, now shrunk
                // to fit the frame.
                if (cropW > w) { cropW = w; cropH = cropW / cardAspectWidthOverHeight; }
                // This runs after the width clamp because the height derived there can still
                // exceed h. Clamping height last can then shrink width again, so the result fits
                // both sides at the card ratio.
                if (cropH > h) { cropH = h; cropW = cropH * cardAspectWidthOverHeight; }

                // Split evenly around the model's own centre.
                double cx = (minX + maxX) / 2.0;
                // The centre of the inclusive pixel range; for x = 10..19 it is 14.5.
                double cy = (minY + maxY) / 2.0;

                // The origin is clamped into [0, w - cropW], so a model near an edge shifts the
                // crop inward rather than letting it run off the frame.
                int cropX = (int)Math.Round(Math.Min(Math.Max(cx - cropW / 2.0, 0), w - cropW));
                int cropY = (int)Math.Round(Math.Min(Math.Max(cy - cropH / 2.0, 0), h - cropH));

                var rect = new Int32Rect(
                    cropX, cropY,
                    (int)Math.Round(cropW), (int)Math.Round(cropH));

                // Past the edge by a unit of rounding, or too small to show the model,
                // means the snapshot is shaped wrongly — deliver the whole frame.
                if (rect.Width < 8 || rect.Height < 8 ||
                    rect.X + rect.Width > w || rect.Y + rect.Height > h)
                    return png;

                // The crop is taken from the converted Bgra32 source, so the output PNG is Bgra32
                // whatever the input format was.
                var cropped = new CroppedBitmap(pixels, rect);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                using (var outStream = new MemoryStream())
                {
                    encoder.Save(outStream);
                    return outStream.ToArray();
                }
            }
            catch
            {
                // Any decode, copy or encode error returns the input bytes unchanged.
                return png; // a malformed snapshot must never lose the design — deliver it whole
            }
        }
    }
}
