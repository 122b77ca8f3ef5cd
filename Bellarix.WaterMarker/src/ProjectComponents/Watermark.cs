using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
namespace Bellarix.WaterMarker.ProjectComponents {
    /// <summary>Представляет водяной знак как компонент проекта.</summary>
    public class Watermark : ThumbnailedProjectComponent {
        ContentAlignment alignment  = ContentAlignment.TopLeft;
        Size? size;
        Size distance;
        double opacity = 1.0;
        bool keepAspectRatio = true;
        Color? maskColor;
        int tolerance;
        /// <summary>
        /// Cached processed image bytes. The MaskColor and Tolerance setters reset this to null so
        /// the next GetMaskedThumbnailStream call rebuilds it. Size, Distance, Opacity and
        /// Alignment do not touch it.
        /// </summary>
        byte[] watermarkBytes;

        /// <summary>Возвращает размер миниатюры по умолчанию.</summary>
        protected override int DefaultThumbnailSize {
            get { return 128; }
        }

        /// <summary>Возвращает или задает выравнивание водяного знака относительно его области.</summary>
        public ContentAlignment Alignment {
            get {
                return this.alignment;
            }
            set {
                if (this.alignment != value) {
                    this.alignment = value;
                    RaisePropertyChanged("Alignment");
                }
            }
        }

        /// <summary>Возвращает или задает размер водяного знака.</summary>
        public Size? Size {
            get {
                return this.size;
            }
            set {
                if (this.size != value) {
                    this.size = value;
                    RaisePropertyChanged("Size");
                }
            }
        }
        /// <summary>Возвращает или задает отступ водяного знака относительно своей области.</summary>
        public Size Distance {
            get {
                return this.distance;
            }
            set {
                if (this.distance != value) {
                    this.distance = value;
                    RaisePropertyChanged("Distance");
                }
            }
        }
        /// <summary>Возвращает или задает прозрачность водяного знака.</summary>
        /// <remarks>Устанавливаемое значение усекается в пределах [0, 1]. Значения +/- Infinity 
        /// обрабатываются как за пределами допустимого интервала.</remarks>
        public double Opacity {
            get {
                return this.opacity;
            }
            set {
                if (this.opacity != value) {
                    // NaN is checked first because Math.Min and Math.Max would pass it through
                    // unchanged. Infinities clamp to 0 or 1.
                    if (Double.IsNaN(value)) {
                        this.opacity = 1.0;
                    }
                    else {
                        this.opacity = Math.Max(0.0, Math.Min(1.0, value));
                    }
                    RaisePropertyChanged("Opacity");
                }
            }
        }

        /// <summary>Возвращает или задает цвет, подобия которому будут искаться при
        /// удалении части водяного знака для создания эффекта прозрачности. 
        /// Если цвет не задан, то эффект прозрачности создаваться не будет.</summary>
        /// <remarks>Как правило, эта функция бывает полезной, если в исходном 
        /// изображении водяного знака есть "паразитная" область на белом или другом цвете 
        /// фона. Ее удается компенсировать, вычисляя и делая проиндированной
        /// соответствующую ей альфа-компоненту.</remarks>
        public Color? MaskColor {
            get {
                return this.maskColor;
            }
            set {
                if (this.maskColor != value) {
                    this.maskColor = value;
                    this.watermarkBytes = null;
                    RaisePropertyChanged("MaskColor");
                }
            }
        }

        /// <summary>Возвращает или задает разброс отклонения цвета от цвета, 
        /// используемого в качестве фиксированного для почикселного сравнения
        /// при определнии того, к какой категории пикселей он относится — "водяной знак"
        /// или "исходное изображение".</summary>
        /// <remarks>По умолчанию значение равно 0. Значение, считываемое из проекта, усекается
        /// в интервале [0, 255].</remarks>
        public int Tolerance {
            get {
                return this.tolerance; 
            }
            set {
                if (this.tolerance != value) {
                    this.tolerance = value;
                    // A new tolerance changes which pixels are keyed out, so the cached bytes are
                    // dropped.
                    this.watermarkBytes = null;
                    RaisePropertyChanged("Tolerance");
                }
            }
        }

        /// <summary>Создает и возвращает поток, представляющий водяной знак со 
        /// всеми примененными к нему изменениями (например, прозрачность, прозрачный фон и пр.)
        /// </summary>
        /// <returns>Поток с картинкой или null, если не удалось открыть поток или произошла ошибка.</returns>
        /// <remarks>Память не высвобождается - ответственность за это возложена на 
        /// вызывающий код.</remarks>
        public Stream GetMaskedThumbnailStream() {
            // Bytes are built once and then reused. With no cache and a missing or null file, the
            // method returns null.
            if(this.watermarkBytes == null && this.FileInfo != null && this.FileInfo.Exists) {
                // Read into memory at once, so a file that fails below is not left open.
                Stream fileStream = new MemoryStream(File.ReadAllBytes(FileInfo.FullName));
                Stream imageStream = fileStream;
                // Without a mask colour, the file bytes are copied unchanged and keep their
                // original format.
                if(MaskColor != null) {
                    Image source = Image.FromStream(fileStream);
                    // A new Bitmap of this size is 32bpp ARGB, so the pixels made transparent by
                    // the colour key keep their alpha.
                    Bitmap masked = new Bitmap(source.Width, source.Height);
                    Graphics g = Graphics.FromImage(masked);
                    // The key range is the mask colour plus or minus Tolerance on each channel,
                    // alpha included, clamped to 0..255. Example: mask (255, 250, 250, 250) with
                    // tolerance 10 gives low (245, 240, 240, 240) and high (255, 255, 255, 255).
                    Color colorLow = Color.FromArgb(
                        Math.Max(0, MaskColor.Value.A - this.Tolerance),
                        Math.Max(0, MaskColor.Value.R - this.Tolerance), 
                        Math.Max(0, MaskColor.Value.G - this.Tolerance), 
                        Math.Max(0, MaskColor.Value.B - this.Tolerance));
                    Color colorHigh = Color.FromArgb(
                        Math.Min(255, MaskColor.Value.A + this.Tolerance), 
                        Math.Min(255, MaskColor.Value.R + this.Tolerance), 
                        Math.Min(255, MaskColor.Value.G + this.Tolerance), 
                        Math.Min(255, MaskColor.Value.B + this.Tolerance));
                    ImageAttributes attrs = new ImageAttributes();
                    // Every pixel whose channels all fall inside the range is drawn fully
                    // transparent.
                    attrs.SetColorKey(colorLow, colorHigh);
                    g.DrawImage(source, new Rectangle(default(Point), new Size(source.Width, source.Height)), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
                    g.Flush();
                    MemoryStream ms = new MemoryStream();
                    // PNG keeps the alpha channel produced by the colour key.
                    masked.Save(ms, ImageFormat.Png);
                    ms.Flush();
                    // Rewind so the copy loop below reads from the start.
                    ms.Position = 0;
                    imageStream = ms;
                    source.Dispose();
                    g.Dispose();
                    attrs.Dispose();
                    masked.Dispose();
                }
                // The array is sized to the whole stream and wrapped by a fixed-size MemoryStream,
                // so the copy fills it exactly.
                byte[] bytes = new byte[imageStream.Length];
                byte[] buffer = new byte[32768];
                int count = 0;
                MemoryStream bytesStream = new MemoryStream(bytes);
                while((count = imageStream.Read(buffer, 0, buffer.Length)) > 0) {
                    bytesStream.Write(buffer, 0, count);
                }
                bytesStream.Flush();
                // fileStream is disposed only after the copy, because without a mask colour it is
                // the same stream as imageStream.
                fileStream.Dispose();
                watermarkBytes = bytes;
                bytesStream.Dispose();
            }
            if (this.watermarkBytes != null) {
                // Each call gets its own stream over the shared cached array, so readers keep
                // independent positions.
                return new MemoryStream(this.watermarkBytes);
            }
            return null;
        }

        /// <summary>Возвращает или задает флаг, указывающий, что при масштабировании
        /// водяного знака будут сохраняться пропорции.</summary>
        public bool KeepAspectRatio {
            get {
                return keepAspectRatio;
            }
            set {
                if (keepAspectRatio != value) {
                    keepAspectRatio = value;
                    RaisePropertyChanged("KeepAspectRatio");
                }
            }
        }

        /// <summary>Возвращает размер водяного знака с учетом всех применимых параметров.</summary>
        public Size GetWatermarkSize() {
            // With no explicit size, the image's own pixel size is used.
            if(this.Size == null) {
                return this.ImageSize;
            }
            int width = this.ImageSize.Width, height = this.ImageSize.Height;
            int w = this.Size.Value.Width, 
                h = this.Size.Value.Height;
            // Any zero dimension gives an empty size, which also keeps the ratios below from
            // dividing by zero.
            if(w == 0 || h == 0 || width == 0 || height == 0) {
                return new Size(0, 0);
            }
            double imageAspectRatio = (double) width / height, boxAspectRatio = (double) w / h;
            // The image is fitted inside the w by h box, with the relatively wider side pinned to
            // the box. Example: 400x200 in 100x100 has ratio 2 > 1, so the scale is 0.25 and the
            // result is 100x50. A 200x400 image gives 50x100.
            if(this.KeepAspectRatio) {
                double displayScale = 0.0;
                if(imageAspectRatio > boxAspectRatio) {
                    displayScale = (double) w / width;
                    width = w;
                    height = (int) Math.Round(height * displayScale);
                }
                else {
                    displayScale = (double) h / height;
                    height = h;
                    width = (int) Math.Round(width * displayScale);
                }
            }
            else {
                // Without aspect ratio, the image is stretched to exactly w by h.
                width = w;
                height = h;
            }
            return new Size(width, height);
        }


        /// <summary>Публично недоступный конструктор.</summary>
        protected Watermark() {

        }

        /// <summary>Инициализирует экземпляр с указанным полным путем к файлу
        /// водяного знака.</summary>
        /// <param name="fileName">Полный путь к файлу водяного знака.</param>
        public Watermark(string fileName)
            : base(fileName) {

        }
        #region ProjectComponent Implemetation

        /// <summary>Записывает данные о текущем состоянии этого ресурса в XML-файл проекта.</summary>
        /// <param name="writer">XmlWriter, в который ведется запись.</param>
        /// <exception cref="ArgumentNullException">writer - null</exception>
        public override void WriteXml(XmlWriter writer) {
            writer.WriteAttributeString("Alignment", this.Alignment.ToString());
            // Invariant "w, h" text matches the comma split in ReadXml. An empty string means no
            // explicit size.
            writer.WriteAttributeString("Size", this.Size == null ? String.Empty : String.Format(CultureInfo.InvariantCulture, "{0}, {1}", this.Size.Value.Width, this.Size.Value.Height));
            writer.WriteAttributeString("Distance", String.Format(CultureInfo.InvariantCulture,  "{0}, {1}",this.Distance.Width, this.Distance.Height));
            writer.WriteAttributeString("Opacity", this.Opacity.ToString(CultureInfo.InvariantCulture));
            // Stored as "0x" plus AARRGGBB hex, which ReadXml matches with a regex. Opaque white
            // becomes 0xFFFFFFFF.
            writer.WriteAttributeString("MaskColor", this.MaskColor == null ? String.Empty :  String.Format("0x{0}{1}{2}{3}", this.MaskColor.Value.A.ToString("X2", CultureInfo.InvariantCulture), this.MaskColor.Value.R.ToString("X2", CultureInfo.InvariantCulture), this.MaskColor.Value.G.ToString("X2", CultureInfo.InvariantCulture), this.MaskColor.Value.B.ToString("X2", CultureInfo.InvariantCulture)));
            writer.WriteAttributeString("KeepAspectRatio", this.KeepAspectRatio.ToString());
            writer.WriteAttributeString("Tolerance", this.Tolerance.ToString());
            base.WriteXml(writer);
        }

        /// <summary>Считывает данные из XML-файла проекта.</summary>
        /// <param name="reader">XmlReader, из которого ведется чтение.</param>
        /// <exception cref="ArgumentNullException">reader - null</exception>
        public override void ReadXml(XmlReader reader) {
            // Fields are assigned directly, bypassing the setters. Loading therefore raises no
            // PropertyChanged and leaves watermarkBytes as it was.
            if(reader.MoveToAttribute("Alignment") && !String.IsNullOrEmpty(reader.Value)) {
                try {
                    // An unknown alignment name keeps the current value.
                    this.alignment = (ContentAlignment) Enum.Parse(typeof(ContentAlignment), reader.Value);
                }
                catch {
                    //pass
                }
            }
            if(reader.MoveToAttribute("Size") && !String.IsNullOrEmpty(reader.Value)) {
                string[] parts = reader.Value.Split(',');
                int x = 0, y = 0;
                // Int32.TryParse allows surrounding whitespace, so "100, 50" parses to 100 and 50.
                // If either part fails, the explicit size is cleared.
                if(Int32.TryParse(parts[0], out x) && Int32.TryParse(parts[1], out y)) {
                    this.size = new Size(x, y);
                }
                else {
                    this.size = null;   
                }
            }
            if(reader.MoveToAttribute("Distance") && !String.IsNullOrEmpty(reader.Value)) {
                string[] parts = reader.Value.Split(',');
                int x = 0, y = 0;
                if(Int32.TryParse(parts[0], out x) && Int32.TryParse(parts[1], out y)) {
                    this.distance = new Size(x, y);
                }
                else {
                    // An unparsable distance resets to a zero offset.
                    this.distance = new Size(0, 0);   
                }
            }
            if(reader.MoveToAttribute("Opacity") && !String.IsNullOrEmpty(reader.Value)) {
                double opacity = 0.0;
                if(!Double.TryParse(reader.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out opacity)) {
                    // An unparsable opacity falls back to fully opaque.
                    opacity = 1.0;
                }
                this.opacity = opacity;
            }
            if(reader.MoveToAttribute("MaskColor") && !String.IsNullOrEmpty(reader.Value)) {
                Regex colorRegex = new Regex(@"0x([0-9A-F]{8})", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Match m = colorRegex.Match(reader.Value);
                if(m.Success) {
                    int colorARGB = 0;
                    // Eight hex digits with alpha of 0x80 or more give a negative int.
                    // Color.FromArgb(int) takes the packed bits, so FFFFFFFF is -1, which is
                    // opaque white.
                    if(Int32.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out colorARGB)) {
                        this.maskColor = Color.FromArgb(colorARGB);
                    }
                }
            }
            // A missing attribute keeps the current value, and unparsable text sets false. The
            // "True" and "False" written by WriteXml both parse.
            if(reader.MoveToAttribute("KeepAspectRatio") && !Boolean.TryParse(reader.Value, out this.keepAspectRatio)) {
                this.keepAspectRatio = false;
            }
            if(reader.MoveToAttribute("Tolerance") && !String.IsNullOrEmpty(reader.Value)) {
                if(!Int32.TryParse(reader.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out this.tolerance)) {
                    this.tolerance = 0;
                }
                else {
                    // Example: 300 becomes 255 and -5 becomes 0.
                    this.tolerance = Math.Min(255, Math.Max(0, this.tolerance));
                }
            }
            // Return from the attribute to the element node before base.ReadXml reads it.
            reader.MoveToElement();
            base.ReadXml(reader);
        }

        #endregion
        #region ProjectComponent overrides

        /// <summary>Вызывается при удалении файла компонента.</summary>
        protected override void OnFileDeleted() {
            base.OnFileDeleted();
            // The project's watermark is cleared only if it is this instance. A different
            // watermark already assigned stays.
            if(this.ParentProject != null && Object.ReferenceEquals(this.ParentProject.Watermark, this)) {
                this.ParentProject.Watermark = null;
            }
        }

        /// <summary>Вызывает событие загрузки экземпляра.</summary>
        protected override void OnLoaded(EventArgs e) {
            //Watermark does not have any logic for loading, so nothing to do here.
            base.OnLoaded(e);
        }
        #endregion
    }
}
