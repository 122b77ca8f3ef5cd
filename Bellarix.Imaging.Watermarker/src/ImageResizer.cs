/*
 * Loads an image from a stream or bitmap, then scales it to a target size with one of three resize
 * modes, optionally pads it onto a target-sized background canvas, and optionally turns it in
 * quarter turns. License state lives in static fields shared by every instance and is created
 * lazily on first use. In demo mode, once a shared render counter passes five, a translucent
 * centred caption is stamped onto each result unless a calling stack frame belongs to an assembly
 * whose name has a fixed prefix. ResizeMode, BackgroundColor and CroppedCanvas are read inside
 * ResizeTo, so set them before calling it; their setters raise PropertyChanged only when the value
 * actually changes.
 */
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.IO;

namespace Bellarix.Imaging.Watermarker
{
    /// <summary>
    /// A class for re-size an image.
    /// </summary>
    public class ImageResizer : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances and never reset, so the five unmarked renders in demo mode are
        /// counted per process, not per object.
        /// </summary>
        private static int renderCount;

        /// <summary>
        /// Created lazily by IsDemo and dropped by InvalidateLicense; other static members reach it
        /// only through IsDemo.
        /// </summary>
        private static Bellarix.Licensing.LicenseHandler licenseHandler;

        /// <summary>
        /// Gets a value indicates whether this object is trial or completed.
        /// </summary>
        /// <value><c>true</c> if no license is registered; otherwise, <c>false</c>.</value>
        public static bool IsDemo
        {
            get
            {
                if (licenseHandler == null)
                {
                    // Built on first read, or on the first read after InvalidateLicense, so later
                    // reads reuse the same handler and its license lookup.
                    licenseHandler = new Bellarix.Licensing.LicenseHandler(new Guid("8793efc6-5196-4e2c-bdad-711885e2ddf4"));
                }
                return licenseHandler.CurrentLicense == null;
            }
        }

        /// <summary>
        /// Reset the last license information update.
        /// </summary>
        public static void InvalidateLicense()
        {
            // The next read of IsDemo, RegisteredTo or ProductNumber builds a new handler, so a
            // newly registered license is picked up there.
            licenseHandler = null;
        }

        /// <summary>
        /// Gets the registered person.
        /// </summary>
        /// <value>A string of a person name or organization.</value>
        public static string RegisteredTo
        {
            get
            {
                // Reading IsDemo first also guarantees licenseHandler exists before it is
                // dereferenced below.
                if (!IsDemo)
                {
                    return licenseHandler.CurrentLicense.RegisteredTo;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the product number.
        /// </summary>
        /// <value>A string of a product number.</value>
        public static string ProductNumber
        {
            get
            {
                if (!IsDemo)
                {
                    return "PWM-100 " + licenseHandler.CurrentLicense.ProcuctNumber;
                }
                return null;
            }
        }

        /// <summary>
        /// Either the caller's bitmap or one decoded by this class; ResizeTo may return this same
        /// object.
        /// </summary>
        private Bitmap sourceBitmap = null;
        private Color backgroundColor;
        private bool croppedCanvas = true;
        /// <summary>
        /// Left at the enum's default value until the ResizeMode setter runs; it only matters when
        /// both target dimensions are non-zero.
        /// </summary>
        private ResizeMode resizeMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageResizer"/> class.
        /// </summary>
        /// <param name="stream">A stream containing an image.</param>
        public ImageResizer(Stream stream)
        {
            // The whole input is copied into memory in 32 KB chunks so decoding does not depend on
            // the caller's stream being seekable or staying open.
            MemoryStream ms = new MemoryStream();
            int count = 0;
            byte[] data = new byte[32768];

            while ((count = stream.Read(data, 0, data.Length)) > 0)
            {
                ms.Write(data, 0, count);
            }
            ms.Flush();
            // Rewinding is required because writing left the position at the end, and decoding
            // from there would find no data.
            ms.Position = 0;

            // The memory stream is deliberately not disposed, since an image decoded with
            // Image.FromStream needs its stream open for its whole lifetime; the cast yields null
            // when the decoded image is not a Bitmap.
            Bitmap image = Image.FromStream(ms) as Bitmap;
            if (image == null)
            {
                throw new ArgumentNullException("The image cannot be null");
            }
            sourceBitmap = image;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageResizer"/> class.
        /// </summary>
        /// <param name="sourceBitmap">The source bitmap.</param>
        public ImageResizer(Bitmap sourceBitmap)
        {
            if (sourceBitmap == null)
            {
                throw new ArgumentNullException("The image cannot be null");
            }
            this.sourceBitmap = sourceBitmap;
        }

        /// <summary>
        /// Gets the source bitmap.
        /// </summary>
        /// <value>The source bitmap.</value>
        public Bitmap SourceBitmap
        {
            get
            {
                return sourceBitmap;
            }
        }

        /// <summary>
        /// Gets the source image's size.
        /// </summary>
        /// <value>Original image's size.</value>
        public Size SourceSize
        {
            get
            {
                if (SourceBitmap == null)
                {
                    return Size.Empty;
                }
                return new Size(SourceBitmap.Width, SourceBitmap.Height);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the re-sized image's size has changed to the target image area.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [cropped]; otherwise, <c>false</c>.
        /// </value>
        public bool CroppedCanvas
        {
            // True means the output is exactly as large as the scaled image; false keeps the full
            // target canvas with the image offset on the background. Only Uniform mode with both
            // dimensions set gives different results.
            get
            {
                return croppedCanvas;
            }
            set
            {
                if (croppedCanvas != value)
                {
                    croppedCanvas = value;
                    RaisePropertyChanged("CroppedCanvas");
                }
            }
        }

        /// <summary>
        /// Re-sizes the image to the specified size.
        /// </summary>
        /// <param name="targetSize">Target size.</param>
        /// <returns>A resized bitmap.</returns>
        public Bitmap ResizeTo(Size targetSize)
        {
            // A rotation count of zero skips the rotation step.
            return ResizeTo(targetSize, 0);
        }

        /// <summary>
        /// Re-sizes the image to the specified size and rotate.
        /// </summary>
        /// <param name="targetSize">Target size.</param>
        /// <param name="rotateCount">The rotation count.</param>
        /// <returns>A resized bitmap.</returns>
        public Bitmap ResizeTo(Size targetSize, int rotateCount)
        {
            Rectangle rArea;
            return ResizeTo(targetSize, rotateCount, out rArea);
        }

        /// <summary>
        /// Re-sizes the image to the specified size and rotate.
        /// </summary>
        /// <param name="targetSize">Target size.</param>
        /// <param name="rotateCount">The rotation count.</param>
        /// <param name="imageBound">The new image area(It may be different from the targetSize).</param>
        /// <returns>
        /// A resized bitmap.
        /// </returns>
        protected Bitmap ResizeTo(Size targetSize, int rotateCount, out Rectangle imageBound)
        {
            // When targetSize is Size.Empty and rotateCount is zero, the returned bitmap is
            // SourceBitmap itself, so the caller must not dispose it unless it owns the source.
            Bitmap tmpBitmap = null;
            Graphics tmpGraph = null;

            //Start to resize image.
            if (targetSize != Size.Empty)
            {
                Size resizedSize = targetSize;
                Point crop = new Point(0, 0);

                Point resizedCrop = new Point(0, 0);
                Size resizedDraw = SourceSize;
                Size resizedCanvasSize = resizedSize;

                // With one dimension zero, the other is derived from the source aspect ratio
                // regardless of ResizeMode; e.g. source 600x400, target 300x0 gives height
                // floor(400*300/600)=200, so 300x200.
                if (targetSize.Height == 0)
                {
                    resizedSize.Width = targetSize.Width;
                    resizedSize.Height = (int)Math.Floor(SourceSize.Height * ((double)targetSize.Width / (double)SourceSize.Width));
                    resizedCanvasSize = resizedSize;
                }
                else if (targetSize.Width == 0)
                {
                    resizedSize.Width = (int)Math.Floor(SourceSize.Width * ((double)targetSize.Height / (double)SourceSize.Height));
                    resizedSize.Height = targetSize.Height;
                    resizedCanvasSize = resizedSize;
                }
                else
                {
                    // Both dimensions are set: the canvas starts as the target size and the mode
                    // decides the scaled size, the canvas offset (resizedCrop) and the source
                    // rectangle (crop, resizedDraw).
                    resizedCanvasSize = targetSize;

                    double sourceAspect = (double)SourceSize.Width / (double)SourceSize.Height;
                    double targetAspect = (double)targetSize.Width / (double)targetSize.Height;

                    switch (resizeMode)
                    {
                        case ResizeMode.Fill:
                            resizedSize.Width = targetSize.Width;
                            resizedSize.Height = targetSize.Height;
                            break;
                        // Fits the whole image inside the target and centres it on the longer
                        // axis; e.g. source 400x200 into 100x100 takes the else branch, scales to
                        // 100x50 and offsets Y by (100-50)/2=25.
                        case ResizeMode.Uniform:
                            if (sourceAspect < targetAspect)
                            {
                                resizedSize.Height = targetSize.Height;
                                resizedSize.Width = (int)Math.Floor(((double)targetSize.Height / (double)SourceSize.Height) * SourceSize.Width);
                                resizedCrop.X = (resizedCanvasSize.Width - resizedSize.Width) / 2;
                                resizedCrop.Y = 0;
                            }
                            else
                            {
                                resizedSize.Width = targetSize.Width;
                                resizedSize.Height = (int)Math.Floor(((double)targetSize.Width / (double)SourceSize.Width) * SourceSize.Height);
                                resizedCrop.Y = (resizedCanvasSize.Height - resizedSize.Height) / 2;
                                resizedCrop.X = 0;
                            }
                            break;
                        // Covers the target and trims equal margins from the source on the
                        // overflowing axis; e.g. source 400x200 into 100x100 scales to 200x100,
                        // padding (200-100)/2=50, crop.X=floor(50*400/200)=100,
                        // resizedDraw.Width=400-200=200, so source columns 100 to 299 fill the
                        // target.
                        case ResizeMode.UniformToFill:
                            if (sourceAspect > targetAspect)
                            {
                                resizedSize.Height = targetSize.Height;
                                resizedSize.Width = (int)Math.Floor(((double)targetSize.Height / (double)SourceSize.Height) * SourceSize.Width);
                                {
                                    double padding = (((double)resizedSize.Width - (double)targetSize.Width) / 2);
                                    crop.X = (int)Math.Floor(padding * ((double)SourceSize.Width / (double)resizedSize.Width));
                                    crop.Y = 0;
                                    resizedDraw.Width = SourceSize.Width - (crop.X * 2);
                                }
                            }
                            else
                            {

                                resizedSize.Width = targetSize.Width;
                                resizedSize.Height = (int)Math.Floor(((double)targetSize.Width / (double)SourceSize.Width) * SourceSize.Height);
                                {
                                    double padding = (((double)resizedSize.Height - (double)targetSize.Height) / 2);
                                    crop.Y = (int)Math.Floor(padding * ((double)SourceSize.Height / (double)resizedSize.Height));
                                    crop.X = 0;
                                    resizedDraw.Height = SourceSize.Height - (crop.Y * 2);
                                }
                            }
                            // After cropping, the scaled image exactly fills the target, so the
                            // destination size becomes the target itself.
                            resizedSize = targetSize;
                            break;
                    }
                }

                // Dropping the offset and shrinking the canvas removes the background margins
                // Uniform mode would leave; in the 400x200 example this yields 100x50 instead of
                // 100x100 with 25-pixel bands.
                if (CroppedCanvas)
                {
                    resizedCanvasSize = resizedSize;
                    resizedCrop = new Point(0, 0);
                    imageBound = new Rectangle(resizedCrop, resizedCanvasSize);
                }
                else
                {
                    imageBound = new Rectangle(resizedCrop, resizedSize);
                }

                tmpBitmap = new Bitmap(resizedCanvasSize.Width, resizedCanvasSize.Height);
                tmpGraph = Graphics.FromImage(tmpBitmap);
                // The background only shows where the image does not cover the canvas, which
                // happens only with Uniform mode and CroppedCanvas false.
                tmpGraph.Clear(BackgroundColor);
                // Maps the source rectangle (crop, resizedDraw) in pixels onto the destination
                // rectangle (resizedCrop, resizedSize), doing scaling and cropping in one draw.
                tmpGraph.DrawImage(SourceBitmap, new Rectangle(resizedCrop, resizedSize), new Rectangle(crop, resizedDraw), GraphicsUnit.Pixel);

                tmpGraph.Flush();

                tmpGraph.Dispose();
                tmpGraph = null;
            }
            else
            {
                tmpBitmap = SourceBitmap;
                imageBound = new Rectangle(new Point(0, 0), new Size(tmpBitmap.Width, tmpBitmap.Height));
            }

            // Each count is a 90-degree turn; negative counts turn the other way, e.g. -1 gives
            // -90 degrees.
            if (rotateCount != 0)
            {
                float degrees = rotateCount * 90;
                int w = tmpBitmap.Width, h = tmpBitmap.Height;
                // Odd counts of quarter turns swap width and height; Math.Abs keeps negative
                // counts such as -3 in the same test, since C# remainder keeps the sign.
                bool standing = (Math.Abs(rotateCount) % 4 == 1) || (Math.Abs(rotateCount) % 4 == 3);
                if (standing)
                {
                    h = tmpBitmap.Width; w = tmpBitmap.Height;
                }
                Bitmap rotated = new Bitmap(w, h);
                tmpGraph = Graphics.FromImage(rotated);

                // Moving the origin to the new canvas centre and rotating there turns the image
                // about its middle.
                tmpGraph.TranslateTransform(w / 2f, h / 2f);
                tmpGraph.RotateTransform(degrees);

                if (standing)
                {
                    // Offsets by minus half the pre-rotation width and height (h and w were
                    // swapped above), so the old image's centre lands on the canvas centre; e.g.
                    // 100x50 turned once yields a 50x100 canvas and an offset of (-50,-25).
                    tmpGraph.TranslateTransform(-(float)h / 2, -(float)w / 2);
                }
                else
                {
                    tmpGraph.TranslateTransform(-(float)w / 2, -(float)h / 2);
                }
                tmpGraph.DrawImage(tmpBitmap, new Point(0, 0));
                // The intermediate bitmap is disposed only when this method created it, so the
                // caller's source survives.
                if (tmpBitmap != SourceBitmap)
                {
                    tmpBitmap.Dispose();
                }
                tmpBitmap = rotated;

                tmpGraph.Flush();

                tmpGraph.Dispose();
            }

            if (IsDemo && !CheckCalledByWatermarker())
            {
                // Counted only in demo mode and only when no stack frame matches the assembly
                // prefix.
                renderCount++;

                if (renderCount > 5)
                {

                    float fontSize = 14;
                    // Scales the caption with the image: 14 points at 1024 pixels on the longer
                    // side, e.g. 28 points for a 2048-pixel-wide result.
                    fontSize *= Math.Max(tmpBitmap.Width, tmpBitmap.Height) / 1024f;

                    Graphics gDemo = Graphics.FromImage(tmpBitmap);
                    // White at alpha 128 is half transparent, and centring in a rectangle the size
                    // of the bitmap places the caption in the middle.
                    gDemo.DrawString("Bellarix Watermarker Demo", new Font("Arial Black", fontSize, FontStyle.Regular), new SolidBrush(Color.FromArgb(128, 255, 255, 255)), new RectangleF(new PointF(0, 0), new SizeF(tmpBitmap.Width, tmpBitmap.Height)), new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    gDemo.Flush();
                }
            }
            return tmpBitmap;
        }

        /// <summary>
        /// Walks the current call stack from the innermost frame and stops at the first method
        /// whose declaring type's assembly full name starts with the fixed prefix; frames without a
        /// method, type or assembly name are passed over.
        /// </summary>
        private bool CheckCalledByWatermarker()
        {
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace();
            var frames = trace.GetFrames();
            bool called = false;
            for (int i = 0; i < frames.Length && !called; i++)
            {
                System.Reflection.MethodBase method = null;
                method = frames[i].GetMethod();
                if (method != null)
                {
                    called = (method.DeclaringType != null && (method.DeclaringType.Assembly != null) && !string.IsNullOrEmpty(method.DeclaringType.Assembly.FullName) && method.DeclaringType.Assembly.FullName.StartsWith("WaterMarker"));
                }
            }
            return called;
        }

        /// <summary>
        /// Gets or sets the background color of the image outside.
        /// </summary>
        /// <value>The background color of the image.</value>
        public Color BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
            set
            {
                // Compared before storing so listeners are notified only on real changes.
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    RaisePropertyChanged("BackgroundColor");
                }
            }
        }

        /// <summary>
        /// Gets or sets the resize mode.
        /// </summary>
        /// <value>The resize mode.</value>
        public ResizeMode ResizeMode
        {
            get
            {
                return resizeMode;
            }
            set
            {
                if (resizeMode != value)
                {
                    resizeMode = value;
                    RaisePropertyChanged("ResizeMode");
                }
            }
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // Wraps the name so subclasses can intercept either the name or the event args.
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the <see cref="E:PropertyChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Without subscribers the event is null, and invoking it would throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
