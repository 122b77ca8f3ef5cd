/*
 * Represents one image in a project, with per-item rotation, opacity and alignment overrides. When
 * an override is unset, the parent project's watermark settings apply. GetRenderedImageSize
 * combines the rotation with the project's resize options to predict the output dimensions. The
 * overrides are stored as XML attributes ahead of the base component's data and are read straight
 * back into the backing fields. When its file is deleted, the item removes itself from the
 * project's Items and detaches from the project.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace Bellarix.WaterMarker.ProjectComponents
{
    public class FileItem : ThumbnailedProjectComponent
    {
        protected FileItem() { }
        public FileItem(String fileName)
            : base(fileName)
        {
        }

        protected override int DefaultThumbnailSize
        {
            get { return 64; }
        }

        /// <summary>
        /// Counts quarter turns, kept in 0..3; odd values swap width and height. The setter wraps
        /// values, so -1 becomes 4 + (-1 % 4) = 3 and 5 becomes 1.
        /// </summary>
        private int rotateCount = 0;
        public int RotateCount
        {
            get { return rotateCount; }
            set
            {
                if (rotateCount != value)
                {
                    rotateCount = (value < 0 ? 4 + value % 4 : value) % 4;
                    RaisePropertyChanged("RotateCount");
                }
            }
        }

        /// <summary>
        /// With no project or no resize target, the result is the image size after rotation.
        /// Otherwise the target box may be turned to match the image's orientation, and the image
        /// is either fitted inside the box or stretched to fill it.
        /// </summary>
        public System.Drawing.Size GetRenderedImageSize()
        {
            if (ParentProject == null || ParentProject.ResizeSize == null)
            {
                if (RotateCount == 1 || RotateCount == 3)
                    return new Size(this.ImageSize.Height, this.ImageSize.Width);
                else return ImageSize;
            }
            int imageWidth = ImageSize.Width;
            int imageHeight = ImageSize.Height;
            if (RotateCount == 1 || RotateCount == 3)
            {
                imageWidth = ImageSize.Height;
                imageHeight = ImageSize.Width;
            }
            int aimWidth = ParentProject.ResizeSize.Value.Width;
            int aimHeight = ParentProject.ResizeSize.Value.Height;
            if (ParentProject.AdjustToOrientation)
            {
                // Swaps the target when one size is landscape and the other is portrait. For
                // example, a 1024x768 target becomes 768x1024 for a 3000x4000 image. A square
                // target or image never triggers a swap.
                if (aimWidth < aimHeight && imageWidth > imageHeight || aimWidth > aimHeight && imageWidth < imageHeight)
                {
                    aimWidth = ParentProject.ResizeSize.Value.Height;
                    aimHeight = ParentProject.ResizeSize.Value.Width;
                }
            }
            // Any zero side would make the ratios below divide by zero, so it yields an empty size
            // instead.
            if (aimWidth == 0 || aimHeight == 0 || imageWidth == 0 || imageHeight == 0)
                return new Size(0, 0);
            if (ParentProject.KeepAspectRatio)
            {
                double imageProp = (double)imageWidth / imageHeight;
                double aimProp = (double)aimWidth / aimHeight;
                double scale = 0;

                // Fits the image inside the target by matching the side that is relatively wider.
                // A 4000x3000 image into 800x800 has ratio 1.33 > 1, so the scale is 0.2 and the
                // result is 800x600.
                if (imageProp > aimProp)
                {
                    scale = (double)aimWidth / imageWidth;
                    imageWidth = aimWidth;
                    imageHeight = (int)Math.Round(imageHeight * scale);
                }
                else
                {
                    scale = (double)aimHeight / imageHeight;
                    imageHeight = aimHeight;
                    imageWidth = (int)Math.Round(imageWidth * scale);
                }
            }
            else
            {
                imageWidth = aimWidth;
                imageHeight = aimHeight;
            }
            return new Size(imageWidth, imageHeight);
        }

        /// <summary>
        /// Null means no override, so GetAlignment falls back to the project watermark and then to
        /// TopLeft.
        /// </summary>
        private System.Drawing.ContentAlignment? localAlignment;
        public System.Drawing.ContentAlignment? LocalAlignment
        {
            get { return localAlignment; }
            set
            {
                if (localAlignment != value)
                {
                    localAlignment = value;
                    RaisePropertyChanged("LocalAlignment");
                }
            }
        }

        public System.Drawing.ContentAlignment GetAlignment()
        {
            if (LocalAlignment != null)
                return LocalAlignment.Value;
            if (ParentProject != null && ParentProject.Watermark != null)
                return ParentProject.Watermark.Alignment;
            return System.Drawing.ContentAlignment.TopLeft;
        }

        /// <summary>
        /// Null means no override, so GetOpacity falls back to the project watermark's opacity and
        /// then to 1.0.
        /// </summary>
        private double? localOpacity;
        public double? LocalOpacity
        {
            get { return localOpacity; }
            set
            {
                if (localOpacity != value)
                {
                    localOpacity = value;
                    RaisePropertyChanged("LocalOpacity");
                }
            }
        }
        private int imageIndex;
        public int ImageIndex
        {
            get { return imageIndex; }
            set
            {
                if (imageIndex != value)
                {
                    imageIndex = value;
                    RaisePropertyChanged("ImageIndex");
                }
            }
        }

        public double GetOpacity()
        {
            if (LocalOpacity != null)
                return LocalOpacity.Value;
            if (ParentProject != null && this.ParentProject.Watermark != null)
                return ParentProject.Watermark.Opacity;
            return 1.0d;
        }

        /// <summary>
        /// Unlike the other settable properties here, assigning this raises no PropertyChanged.
        /// </summary>
        private byte[] exportedBytes;
        /// <summary>
        /// Gets or sets exported image in a byte array
        /// </summary>
        public byte[] ExportedBytes
        {
            get
            {
                return exportedBytes;
            }
            set
            {
                if (this.exportedBytes != value)
                    this.exportedBytes = value;

            }
        }

        /// <summary>
        /// The attributes are written before calling the base, because XmlWriter accepts attributes
        /// only before an element's content. An unset override is written as an empty string, which
        /// ReadXml skips. Invariant culture keeps the numbers parseable in any locale.
        /// </summary>
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("RotateCount", RotateCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("LocalOpacity", LocalOpacity != null ? LocalOpacity.Value.ToString(CultureInfo.InvariantCulture) : String.Empty);
            writer.WriteAttributeString("LocalAlignment", LocalAlignment != null ? LocalAlignment.Value.ToString() : String.Empty);
            base.WriteXml(writer);
        }

        /// <summary>
        /// Reading sets the fields directly, so it raises no PropertyChanged and skips
        /// RotateCount's wrapping. An unparseable alignment is ignored, an unparseable opacity
        /// becomes 1.0 and an unparseable rotation becomes 0.
        /// </summary>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.MoveToAttribute("LocalAlignment") && !String.IsNullOrEmpty(reader.Value))
            {
                try
                {
                    this.localAlignment = (ContentAlignment)Enum.Parse(typeof(ContentAlignment), reader.Value);
                }
                catch { }
            }
            if (reader.MoveToAttribute("LocalOpacity") && !String.IsNullOrEmpty(reader.Value))
            {
                double val = 0;
                if (!Double.TryParse(reader.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out val))
                    val = 1.0d;
                this.localOpacity = val;
            }
            if (reader.MoveToAttribute("RotateCount") && !String.IsNullOrEmpty(reader.Value))
            {
                int count = 0;
                if (!Int32.TryParse(reader.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out count))
                    count = 0;
                this.rotateCount = count;
            }
            // MoveToAttribute leaves the reader on an attribute node, so this returns it to the
            // element before the base reads.
            reader.MoveToElement();
            base.ReadXml(reader);
        }

        /// <summary>
        /// The item detaches only if the project still lists it. If the item was already removed,
        /// ParentProject is left as it is.
        /// </summary>
        protected override void OnFileDeleted()
        {
            base.OnFileDeleted();
            if (this.ParentProject != null)
            {
                if (this.ParentProject.Items != null)
                    if (this.ParentProject.Items.Contains(this))
                    {
                        this.ParentProject.Items.Remove(this);
                        this.ParentProject = null;
                    }
            }
        }
    }
}
