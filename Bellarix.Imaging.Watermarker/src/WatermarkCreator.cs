/*
 * Stamps a watermark bitmap onto a resized copy of the source image. GetResultedBitmap first
 * resizes and rotates the source through the inherited ResizeTo. It then takes a fresh PNG-decoded
 * copy of the watermark through optional colour keying, an optional resize by a separate
 * ImageResizer, placement by alignment and margin, an optional opacity pass, and a final draw.
 * Each stage replaces the working bitmap and disposes the previous one, so only copies are
 * released and the Watermark property survives. Setters store settings and call
 * RaisePropertyChanged only on real changes, and Dispose releases both the watermark and the
 * source bitmap.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Bellarix.Licensing;

namespace Bellarix.Imaging.Watermarker
{
    /// <summary>
    /// Dispose releases both the Watermark bitmap and the inherited SourceBitmap, so neither is
    /// usable after this object is disposed.
    /// </summary>
    public class WatermarkCreator : ImageResizer, IDisposable
    {
        private ContentAlignment watermarkAlignment = ContentAlignment.BottomLeft;
        /// <summary>
        /// Width is the horizontal offset for left and right alignment, and Height is the vertical
        /// offset for top and bottom; a centred axis ignores it.
        /// </summary>
        private Size watermarkMargin = new Size(0, 0);
        /// <summary>
        /// Null leaves the watermark at its own size; a value sends it through an ImageResizer that
        /// uses the resize mode and background colour below.
        /// </summary>
        private Size? watermarkSize = null;
        private ResizeMode watermarkResizeMode;
        /// <summary>
        /// Null skips colour keying; otherwise this colour, widened on each channel by the
        /// tolerance, becomes transparent.
        /// </summary>
        private Color? watermarkMaskColor = null;
        /// <summary>
        /// Kept within 0 to 255 by the property setter.
        /// </summary>
        private int watermarkMaskTolerance;
        private Color watermarkBackgroundColor = Color.Transparent;
        private Bitmap watermark;
        /// <summary>
        /// Multiplies the watermark's alpha. It starts at 0, so a watermark is drawn fully
        /// transparent until this is set; values that round to 1.00 skip the opacity pass.
        /// </summary>
        private double watermarkOpacity;

        //
        // Constructors
        //

        public WatermarkCreator(Bitmap sourceBitmap) : base(sourceBitmap) { }
        public WatermarkCreator(Stream stream) : base(stream) { }

        //
        // Properties
        //

        public ContentAlignment WatermarkAlignment
        {
            get
            {
                return watermarkAlignment;
            }
            set
            {
                // Notifies only on an actual change; every setter here follows this pattern.
                if (watermarkAlignment != value)
                {
                    watermarkAlignment = value;
                    RaisePropertyChanged("WatermarkAlignment");
                }
            }
        }

        public Size WatermarkMargin
        {
            get
            {
                return watermarkMargin;
            }
            set
            {
                if (watermarkMargin != value)
                {
                    watermarkMargin = value;
                    RaisePropertyChanged("WatermarkMargin");
                }
            }
        }

        public Size? WatermarkSize
        {
            get
            {
                return watermarkSize;
            }
            set
            {
                // Lifted nullable comparison: assigning null over null counts as unchanged and
                // raises nothing.
                if (watermarkSize != value)
                {
                    watermarkSize = value;
                    RaisePropertyChanged("WatermarkSize");
                }
            }
        }

        public ResizeMode WatermarkResizeMode
        {
            get
            {
                return watermarkResizeMode;
            }
            set
            {
                if (watermarkResizeMode != value)
                {
                    watermarkResizeMode = value;
                    RaisePropertyChanged("WatermarkResizeMode");
                }
            }
        }

        public Color? WatermarkMaskColor
        {
            get
            {
                return watermarkMaskColor;
            }
            set
            {
                if (watermarkMaskColor != value)
                {
                    watermarkMaskColor = value;
                    RaisePropertyChanged("WatermarkMaskColor");
                }
            }
        }

		public int WatermarkMaskTolerance
        {
            get
            {
                return watermarkMaskTolerance;
            }
            set
            {
                // Out-of-range values are clamped and fed back through this same setter, so
                // storage and notification follow the normal path; for example, 300 becomes 255
                // and -5 becomes 0.
                if ((value < 0) || (value > 255))
                {
                    this.WatermarkMaskTolerance = Math.Min(255, Math.Max(0, value));
                }
                else if (watermarkMaskTolerance != value)
                {
                    watermarkMaskTolerance = value;
                    RaisePropertyChanged("WatermarkMaskTolerance");
                }
            }
        }

        public Color WatermarkBackgroundColor
        {
            get
            {
                return watermarkBackgroundColor;
            }
            set
            {
                if (watermarkBackgroundColor != value)
                {
                    watermarkBackgroundColor = value;
                    RaisePropertyChanged("WatermarkBackgroundColor");
                }
            }
        }

        public Bitmap Watermark
        {
            get
            {
                return watermark;
            }
            set
            {
                if (watermark != value)
                {
                    watermark = value;
                    RaisePropertyChanged("Watermark");
                }
            }
        }

        public double WatermarkOpacity
        {
            get
            {
                return watermarkOpacity;
            }
            set
            {
                if (watermarkOpacity != value)
                {
                    watermarkOpacity = value;
                    RaisePropertyChanged("WatermarkOpacity");
                }
            }
        }

        //
        // Private methods
        //

        private MemoryStream GetWatermarkStream()
        {
            // Encodes the watermark as PNG in memory and rewinds it so Image.FromStream decodes
            // from the start; returns null when no watermark is set.
            var watermark = this.Watermark;
            if (watermark != null)
            {
                var stream = new MemoryStream();
                watermark.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return stream;
            }
			return null;
        }

        //
        // Public methods
        //

        public Bitmap GetResultedBitmap(Size targetSize, int rotateCount)
        {
            // The source is resized and rotated first, and the watermark is later placed against
            // this result's dimensions, not the source's.
            Bitmap newBitmap = this.ResizeTo(targetSize, rotateCount);
            var watermark = this.Watermark;
            if (watermark != null)
            {
                Graphics resizedGr = Graphics.FromImage(newBitmap);
                // Working on a decoded copy means every disposal below touches only working
                // bitmaps and leaves the Watermark property usable for later calls.
                var resizedWatermark = (Bitmap)Image.FromStream(this.GetWatermarkStream());
                if (this.WatermarkMaskColor != null)
                {
                    var maskedWatermark = new Bitmap(resizedWatermark.Width, resizedWatermark.Height);
                    var gr = Graphics.FromImage(maskedWatermark);
                    // The key range is the mask colour plus or minus the tolerance on each
                    // channel, clamped to 0..255; for mask (255, 250, 10, 5) and tolerance 10 it
                    // runs from (245, 240, 0, 0) to (255, 255, 20, 15).
                    var lowColor = Color.FromArgb(
                        Math.Max(0, this.WatermarkMaskColor.Value.A - this.WatermarkMaskTolerance),
                        Math.Max(0, this.WatermarkMaskColor.Value.R - this.WatermarkMaskTolerance),
                        Math.Max(0, this.WatermarkMaskColor.Value.G - this.WatermarkMaskTolerance),
                        Math.Max(0, this.WatermarkMaskColor.Value.B - this.WatermarkMaskTolerance));
                    var highColor = Color.FromArgb(
                        Math.Min(255, this.WatermarkMaskColor.Value.A + this.WatermarkMaskTolerance),
                        Math.Min(255, this.WatermarkMaskColor.Value.R + this.WatermarkMaskTolerance),
                        Math.Min(255, this.WatermarkMaskColor.Value.G + this.WatermarkMaskTolerance),
                        Math.Min(255, this.WatermarkMaskColor.Value.B + this.WatermarkMaskTolerance));
                    var ia = new ImageAttributes();
                    // Pixels whose colour falls inside the range are drawn as transparent into the
                    // new bitmap.
                    ia.SetColorKey(lowColor, highColor, ColorAdjustType.Bitmap);
                    gr.DrawImage(resizedWatermark, new Rectangle(new Point(0, 0), new Size(resizedWatermark.Width, resizedWatermark.Height)), 0, 0, resizedWatermark.Width, resizedWatermark.Height, GraphicsUnit.Pixel, ia);
                    gr.Flush();
                    gr.Dispose();
                    ia.Dispose();
                    resizedWatermark.Dispose();
                    resizedWatermark = maskedWatermark;
                }
                if (this.WatermarkSize != null)
                {
                    // The resize settings come from this creator's watermark properties, not from
                    // the ones it inherits for the main image.
                    ImageResizer resizer = new ImageResizer(resizedWatermark);
                    resizer.ResizeMode = WatermarkResizeMode;
                    resizer.BackgroundColor = WatermarkBackgroundColor;
                    resizer.CroppedCanvas = true;
                    var resizedBitmap = resizer.ResizeTo(this.WatermarkSize.Value);
                    resizedWatermark.Dispose();
                    resizedWatermark = resizedBitmap;
                }
                // Both offsets stay 0 if the alignment is not one of the nine ContentAlignment
                // values, because neither switch has a default.
                int wX = 0, wY = 0;
                switch (WatermarkAlignment)
                {
                    case ContentAlignment.TopCenter:
                    case ContentAlignment.MiddleCenter:
                    case ContentAlignment.BottomCenter:
                        // Horizontal centring ignores the margin, and Math.Round rounds halves to
                        // even: an 801-pixel-wide image with a 200-pixel watermark gives 300, not
                        // 301.
                        wX = (int)Math.Round((double)(newBitmap.Width - resizedWatermark.Width) / 2);
                        break;
                    case ContentAlignment.TopRight:
                    case ContentAlignment.MiddleRight:
                    case ContentAlignment.BottomRight:
                        // For an 800-pixel image, a 200-pixel watermark and margin width 10, this
                        // gives 590. A watermark wider than the image gives a negative offset, and
                        // the overhang is clipped when drawn.
                        wX = newBitmap.Width - WatermarkMargin.Width - resizedWatermark.Width;
                        break;
                    case ContentAlignment.TopLeft:
                    case ContentAlignment.MiddleLeft:
                    case ContentAlignment.BottomLeft:
                        wX = WatermarkMargin.Width;
                        break;
                }

                switch (WatermarkAlignment)
                {
                    case ContentAlignment.TopLeft:
                    case ContentAlignment.TopCenter:
                    case ContentAlignment.TopRight:
                        wY = WatermarkMargin.Height;
                        break;
                    case ContentAlignment.MiddleLeft:
                    case ContentAlignment.MiddleCenter:
                    case ContentAlignment.MiddleRight:
                        wY = (int)Math.Round((double)(newBitmap.Height - resizedWatermark.Height) / 2);
                        break;
                    case ContentAlignment.BottomLeft:
                    case ContentAlignment.BottomCenter:
                    case ContentAlignment.BottomRight:
                        // Keeps the margin height from the bottom edge, mirroring the
                        // right-aligned case.
                        wY = newBitmap.Height - resizedWatermark.Height - this.WatermarkMargin.Height;
                        break;
                }

                var wLocation = new Point(wX, wY);
                // Rounding to two decimals makes values such as 0.999 count as 1, which skips the
                // extra pass.
                var roundedOpacity = (float)Math.Round(WatermarkOpacity, 2);
                if (roundedOpacity != 1.0f)
                {
                    // Builds a 5x5 identity colour matrix in the layout GDI+ uses for ColorMatrix.
                    float[][] array = new float[5][];
                    array[0] = new float[] { 
                    1.0f ,  0.0f ,  0.0f ,  0.0f ,   0.0f };
                    array[1] = new float[] { 
                    0.0f , 1.0f ,  0.0f , 0.0f, 0.0f };
                    array[2] = new float[] {
                    0.0f , 0.0f , 1.0f , 0.0f , 0.0f};
                    array[3] = new float[] { 
                    0.0f , 0.0f , 0.0f , 1.0f , 0.0f };
                    array[4] = new float[] {
                    0.0f , 0.0f , 0.0f , 0.0f , 1.0f };
                    // Only the alpha-to-alpha entry changes, so colour channels pass through and
                    // each pixel's alpha is multiplied by the opacity; at 0.5, an alpha of 200
                    // becomes 100.
                    array[3][3] = roundedOpacity;
                    var cm = new ColorMatrix(array);
                    var imageAttributes = new ImageAttributes();
                    imageAttributes.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    // A 32-bit ARGB target keeps the scaled alpha instead of flattening it.
                    var newWatermarkBitmap = new Bitmap(resizedWatermark.Width, resizedWatermark.Height, PixelFormat.Format32bppArgb);
                    Graphics gNewWatermarkBitmap = Graphics.FromImage(newWatermarkBitmap);
                    gNewWatermarkBitmap.DrawImage(resizedWatermark, new Rectangle(new Point(0, 0), new Size(resizedWatermark.Width, resizedWatermark.Height)), 0, 0, resizedWatermark.Width, resizedWatermark.Height, GraphicsUnit.Pixel, imageAttributes);
                    gNewWatermarkBitmap.Flush();
                    gNewWatermarkBitmap.Dispose();
                    imageAttributes.Dispose();
                    resizedWatermark.Dispose();
                    resizedWatermark = newWatermarkBitmap;
                }
                // Drawn at the watermark's own pixel size, so no scaling happens here;
                // transparency from keying or opacity blends over the resized image.
                resizedGr.DrawImage(resizedWatermark, new Rectangle(wLocation, new Size(resizedWatermark.Width, resizedWatermark.Height)), 0, 0, resizedWatermark.Width, resizedWatermark.Height, GraphicsUnit.Pixel);
                resizedGr.Flush();
                resizedGr.Dispose();
                resizedWatermark.Dispose();
            }
            return newBitmap;
        }

        //
        // IDisposable interface implementation
        //

        public void Dispose()
        {
            // The null checks let Dispose run when either bitmap was never set.
            if (this.Watermark != null) this.Watermark.Dispose();
            if (this.SourceBitmap != null) this.SourceBitmap.Dispose();
        }

    }
}
