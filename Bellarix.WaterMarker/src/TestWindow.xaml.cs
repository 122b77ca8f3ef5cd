/*
 * Lets a user pick a base image and a watermark file, previews each, and on Generate combines them
 * through WatermarkCreator with the slider's opacity, then shows the PNG-encoded result. Each
 * browse handler reads the chosen file fully into a byte array and decodes it twice: as a GDI+
 * Bitmap kept in a field for processing, and as a WPF ImageSource for the preview. Generate reads
 * those fields, so it does nothing until a base image has loaded; the watermark may still be null.
 */
namespace Bellarix.WaterMarker
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.IO;
    using System.Drawing;
    using Microsoft.Win32;
    using Bellarix.Imaging.Watermarker;

    public partial class TestWindow : System.Windows.Window
    {
        /// <summary>
        /// Shared between the browse handlers and Generate; replaced only after a successful
        /// decode.
        /// </summary>
        private Bitmap imageBitmap;
        private Bitmap wmBitmap;

        public TestWindow()
        {
            this.InitializeComponent();
        }

        private void browseImageButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "All files|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                Stream fileStream = openFileDialog.OpenFile();
                // The MemoryStream over this array writes into it in place and cannot grow, so the
                // copy relies on the file stream reporting its full length up front.
                var bytes = new byte[fileStream.Length];
                var buffer = new byte[32768];
                int count = 0;
                var bytesStream = new MemoryStream(bytes);
                while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    bytesStream.Write(buffer, 0, count);
                }
                bytesStream.Flush();
                bytesStream.Dispose();
                fileStream.Dispose();
                // A fresh stream over the filled array is left open, because a GDI+ image made by
                // FromStream needs its stream for as long as the image lives.
                var imageStream = new MemoryStream(bytes);
                try
                {
                    imageBitmap = System.Drawing.Image.FromStream(imageStream) as Bitmap;
                }
                catch (System.ArgumentException ex)
                {
                    // Not an image that GDI+ reads: the previous one stays.
                    MessageBox.Show(this, ex.Message);
                    return;
                }
                ImageSourceConverter isc = new ImageSourceConverter();
                // The same bytes are decoded separately by WPF, since a GDI+ Bitmap cannot be
                // assigned to an Image control directly.
                SourceImage.Source = (isc.ConvertFrom(bytes) as ImageSource);
            }
        }

        /// <summary>
        /// Mirrors the base-image handler, but fills the watermark field and its preview.
        /// </summary>
        private void BrowseWatermarkButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "All files|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                Stream fileStream = openFileDialog.OpenFile();
                var bytes = new byte[fileStream.Length];
                var buffer = new byte[32768];
                int count = 0;
                var bytesStream = new MemoryStream(bytes);
                while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    bytesStream.Write(buffer, 0, count);
                }
                bytesStream.Flush();
                bytesStream.Dispose();
                fileStream.Dispose();
                var imageStream = new MemoryStream(bytes);
                try
                {
                    wmBitmap = System.Drawing.Image.FromStream(imageStream) as Bitmap;
                }
                catch (System.ArgumentException ex)
                {
                    // Not an image that GDI+ reads: the previous one stays.
                    MessageBox.Show(this, ex.Message);
                    return;
                }
                ImageSourceConverter isc = new ImageSourceConverter();
                WmImage.Source = (isc.ConvertFrom(bytes) as ImageSource);
            }
        }

        private void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            // Both bitmaps stay null until their browse buttons have loaded a file. Without a
            // watermark the image is only copied; without an image there is nothing to make.
            if (imageBitmap == null)
            {
                return;
            }
            var wmCreator = new WatermarkCreator(imageBitmap);
            wmCreator.Watermark = wmBitmap;
            wmCreator.WatermarkMargin = new System.Drawing.Size(20, 20);
            // The slider value is passed on unchanged.
            wmCreator.WatermarkOpacity = OpacitySlider.Value;
            wmCreator.WatermarkMaskColor = System.Drawing.Color.FromArgb(255, 253, 0, 253);

            var result = wmCreator.GetResultedBitmap(System.Drawing.Size.Empty, 0);
            MemoryStream ms = new MemoryStream();
            // The result is encoded as PNG into memory so WPF can decode it; the GDI+ bitmap is no
            // longer needed after that and is disposed.
            result.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            result.Dispose();
            ms.Flush();
            // Rewinds to the start, since Save leaves the position at the end and the converter
            // would otherwise read nothing.
            ms.Position = 0;
            ImageSourceConverter isc = new ImageSourceConverter();
            ResultImage.Source = isc.ConvertFrom(ms) as ImageSource;
        }
    }
}
