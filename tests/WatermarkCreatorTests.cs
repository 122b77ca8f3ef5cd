/*
 * Tests how WatermarkCreator places, sizes, colour-keys and fades a logo on a white 200x100 photo,
 * and its change notification. Creator uses opacity 1, so logo pixels that are not keyed out keep
 * their full colour. Each placement test samples pixels just inside the logo and just outside it.
 */
using System.Drawing;
using Bellarix.Imaging.Watermarker;
using Xunit;
using static Bellarix.Tests.ImageResizerTests;

namespace Bellarix.Tests
{
    public class WatermarkCreatorTests
    {
        private static WatermarkCreator Creator(Bitmap logo)
        {
            return new WatermarkCreator(Filled(200, 100, Color.White)) { Watermark = logo, WatermarkOpacity = 1 };
        }

        [Fact]
        public void StampsTheLogoOnTheResizedPhoto()
        {
            var creator = Creator(Filled(10, 10, Color.Red));
            creator.WatermarkAlignment = ContentAlignment.BottomRight;
            creator.WatermarkMargin = new Size(5, 5);
            creator.ResizeMode = ResizeMode.Zoom;
            // The photo is zoomed to 100x50 and the 10x10 logo is not scaled with it; with a
            // 5-pixel margin it covers x 85 to 94 and y 35 to 44, so (96, 46) falls in the margin.
            Bitmap result = creator.GetResultedBitmap(new Size(100, 50), 0);
            Assert.Equal(new Size(100, 50), result.Size);
            AssertColour(Color.Red, result.GetPixel(90, 40));
            AssertColour(Color.White, result.GetPixel(96, 46));
            AssertColour(Color.White, result.GetPixel(80, 30));
        }

        /// <summary>
        /// With margin (7, 3): TopLeft starts at (7, 3), MiddleCenter at ((200 - 10) / 2, (100 -
        /// 10) / 2) = (95, 45), where the margin has no effect, and BottomRight at (200 - 10 - 7,
        /// 100 - 10 - 3) = (183, 87).
        /// </summary>
        [Theory]
        [InlineData(ContentAlignment.TopLeft, 7, 3)]
        [InlineData(ContentAlignment.MiddleCenter, 95, 45)]
        [InlineData(ContentAlignment.BottomRight, 183, 87)]
        public void PlacesTheLogoByAlignmentAndMargin(ContentAlignment alignment, int x, int y)
        {
            var creator = Creator(Filled(10, 10, Color.Red));
            creator.WatermarkAlignment = alignment;
            creator.WatermarkMargin = new Size(7, 3);
            Bitmap result = creator.GetResultedBitmap(new Size(200, 100), 0);
            AssertColour(Color.Red, result.GetPixel(x + 1, y + 1));
            AssertColour(Color.Red, result.GetPixel(x + 8, y + 8));
            AssertColour(Color.White, result.GetPixel(x + 4, y - 2));
            // y + 12 is two rows below the logo's last row at y + 9, and y - 2 is two rows above
            // its first.
            AssertColour(Color.White, result.GetPixel(x + 4, y + 12));
        }

        [Fact]
        public void MaskColourKeysOutPixelsWithinTheTolerance()
        {
            // The right half stays (0, 250, 0), 5 below the mask's green, and the left half is
            // red.
            var logo = Filled(20, 20, Color.FromArgb(0, 250, 0));
            using (var g = Graphics.FromImage(logo))
            {
                g.FillRectangle(Brushes.Red, 0, 0, 10, 20);
            }
            var creator = Creator(logo);
            creator.WatermarkAlignment = ContentAlignment.TopLeft;
            creator.WatermarkMaskColor = Color.FromArgb(0, 255, 0);

            creator.WatermarkMaskTolerance = 0;
            Bitmap exact = creator.GetResultedBitmap(new Size(200, 100), 0);
            // With tolerance 0, a 5-step difference is not keyed out.
            AssertColour(Color.FromArgb(0, 250, 0), exact.GetPixel(15, 10));

            creator.WatermarkMaskTolerance = 300;
            // Values above 255 are clamped to 255.
            Assert.Equal(255, creator.WatermarkMaskTolerance);
            creator.WatermarkMaskTolerance = 10;
            Bitmap keyed = creator.GetResultedBitmap(new Size(200, 100), 0);
            // With tolerance 10 the green half becomes transparent, so the white photo shows
            // through, while the red half stays.
            AssertColour(Color.White, keyed.GetPixel(15, 10));
            AssertColour(Color.Red, keyed.GetPixel(5, 10));
        }

        [Fact]
        public void WatermarkSizeResizesTheLogo()
        {
            var creator = Creator(Filled(10, 10, Color.Red));
            creator.WatermarkAlignment = ContentAlignment.TopLeft;
            // The 10x10 logo is stretched to 30x20; red at (27, 17) and white at (32, 10) and (10,
            // 22) bound it near the top-left corner.
            creator.WatermarkSize = new Size(30, 20);
            Bitmap result = creator.GetResultedBitmap(new Size(200, 100), 0);
            AssertColour(Color.Red, result.GetPixel(27, 17));
            AssertColour(Color.White, result.GetPixel(32, 10));
            AssertColour(Color.White, result.GetPixel(10, 22));
        }

        [Fact]
        public void OpacityScalesTheLogosAlpha()
        {
            var creator = Creator(Filled(10, 10, Color.Red));
            creator.WatermarkAlignment = ContentAlignment.TopLeft;
            creator.WatermarkOpacity = 0.5;
            // Red at half opacity over white keeps R at 255 and brings G and B to about 255 * 0.5
            // ≈ 128; at opacity 0 the photo stays white.
            AssertColour(Color.FromArgb(255, 128, 128), creator.GetResultedBitmap(new Size(200, 100), 0).GetPixel(5, 5));
            creator.WatermarkOpacity = 0;
            AssertColour(Color.White, creator.GetResultedBitmap(new Size(200, 100), 0).GetPixel(5, 5));
        }

        [Fact]
        public void MaskTolerancePropertyChangeCarriesItsOwnName()
        {
            // No logo is needed to check the change notification.
            var creator = Creator(null);
            string raised = null;
            creator.PropertyChanged += (sender, e) => raised = e.PropertyName;
            creator.WatermarkMaskTolerance = 40;
            Assert.Equal("WatermarkMaskTolerance", raised);
        }
    }
}
