/*
 * Tests ImageResizer's output sizes and pixel colours for rotation, each ResizeMode, a zero-length
 * side and the demo text. The helpers build sources with known colour regions, so that placement
 * can be checked by sampling single pixels. AssertColour accepts a difference below 16 in every
 * channel, so smoothing at colour edges does not fail the checks. WatermarkCreatorTests imports
 * these helpers statically.
 */
using System.Drawing;
using Bellarix.Imaging.Watermarker;
using Xunit;

namespace Bellarix.Tests
{
    public class ImageResizerTests
    {
        // A source whose left half is red and right half is blue.
        internal static Bitmap TwoColour(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Red);
                // For odd widths the blue half gets the extra column: width 5 is filled blue from
                // x 2 with width 3.
                g.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
            }
            return bitmap;
        }

        internal static Bitmap Filled(int width, int height, Color colour)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(colour);
            }
            return bitmap;
        }

        internal static void AssertColour(Color expected, Color actual)
        {
            Assert.True(System.Math.Abs(expected.R - actual.R) < 16 && System.Math.Abs(expected.G - actual.G) < 16
                && System.Math.Abs(expected.B - actual.B) < 16 && System.Math.Abs(expected.A - actual.A) < 16,
                "expected " + expected + " but was " + actual);
        }

        [Fact]
        public void ResizesAndRotatesAnImage()
        {
            // An 80x40 source with a 40x20 target and rotation 1 comes back 20x40, so the size
            // applies before the turn; the red left half ending on top shows that 1 turns
            // clockwise.
            var resizer = new ImageResizer(TwoColour(80, 40));
            Bitmap result = resizer.ResizeTo(new Size(40, 20), 1);
            Assert.Equal(new Size(20, 40), result.Size);
            AssertColour(Color.Red, result.GetPixel(10, 5));
            AssertColour(Color.Blue, result.GetPixel(10, 35));
        }

        [Fact]
        public void FillAndZoomStretchToTheTarget()
        {
            // Both modes ignore the aspect ratio: the 2:1 source is stretched to 30x60, and red at
            // the top left and blue at the bottom right show the whole source covers the canvas.
            foreach (var mode in new[] { ResizeMode.Fill, ResizeMode.Zoom })
            {
                var resizer = new ImageResizer(TwoColour(80, 40)) { ResizeMode = mode, CroppedCanvas = false };
                Bitmap result = resizer.ResizeTo(new Size(30, 60));
                Assert.Equal(new Size(30, 60), result.Size);
                AssertColour(Color.Red, result.GetPixel(5, 5));
                AssertColour(Color.Blue, result.GetPixel(25, 55));
            }
        }

        [Fact]
        public void UniformCentresTheImageOnTheCanvasUnlessCropped()
        {
            // Uniform fits 400x200 into 300x300 at scale 0.75, giving a 300x150 picture with (300
            // - 150) / 2 = 75 background rows above and below, so row 70 is lime, rows 80 and 220
            // are image, and row 230 is lime.
            var resizer = new ImageResizer(TwoColour(400, 200)) { ResizeMode = ResizeMode.Uniform, BackgroundColor = Color.Lime, CroppedCanvas = false };
            Bitmap padded = resizer.ResizeTo(new Size(300, 300));
            Assert.Equal(new Size(300, 300), padded.Size);
            AssertColour(Color.Lime, padded.GetPixel(10, 70));
            AssertColour(Color.Red, padded.GetPixel(10, 80));
            AssertColour(Color.Blue, padded.GetPixel(290, 220));
            AssertColour(Color.Lime, padded.GetPixel(290, 230));

            resizer.CroppedCanvas = true;
            // With CroppedCanvas the padding is dropped and the canvas is the fitted picture,
            // 300x150.
            Bitmap cropped = resizer.ResizeTo(new Size(300, 300));
            Assert.Equal(new Size(300, 150), cropped.Size);
            AssertColour(Color.Red, cropped.GetPixel(10, 5));

            // A source narrower than the target is centred horizontally instead.
            resizer = new ImageResizer(TwoColour(100, 200)) { ResizeMode = ResizeMode.Uniform, BackgroundColor = Color.Lime, CroppedCanvas = false };
            // A 100x200 source fits 200x200 at scale 1 and lies at columns 50 to 149, so columns
            // 45 and 155 show the background.
            padded = resizer.ResizeTo(new Size(200, 200));
            AssertColour(Color.Lime, padded.GetPixel(45, 10));
            AssertColour(Color.Red, padded.GetPixel(55, 10));
            AssertColour(Color.Blue, padded.GetPixel(145, 10));
            AssertColour(Color.Lime, padded.GetPixel(155, 10));
        }

        [Fact]
        public void UniformToFillCropsTheSourceToTheTarget()
        {
            // Red | blue | green quarters: filling a square keeps only the middle half.
            var source = new Bitmap(800, 400);
            using (var g = Graphics.FromImage(source))
            {
                g.Clear(Color.Blue);
                g.FillRectangle(Brushes.Red, 0, 0, 200, 400);
                g.FillRectangle(Brushes.Lime, 600, 0, 200, 400);
            }
            foreach (bool croppedCanvas in new[] { true, false })
            {
                // Scale is the larger ratio, 0.5, giving 400x200; the middle 200 columns, from
                // source columns 200 to 600, are all blue, and both canvas settings give 200x200.
                var resizer = new ImageResizer(source) { ResizeMode = ResizeMode.UniformToFill, CroppedCanvas = croppedCanvas };
                Bitmap result = resizer.ResizeTo(new Size(200, 200));
                Assert.Equal(new Size(200, 200), result.Size);
                AssertColour(Color.Blue, result.GetPixel(3, 20));
                AssertColour(Color.Blue, result.GetPixel(196, 20));
            }

            // A tall source keeps its middle rows.
            var tall = new Bitmap(100, 400);
            using (var g = Graphics.FromImage(tall))
            {
                g.Clear(Color.Blue);
                g.FillRectangle(Brushes.Red, 0, 0, 100, 100);
            }
            // 100x400 into 50x50 scales to 50x200 and keeps the middle 50 rows, source rows 150 to
            // 250, so the red top quarter is cut off.
            Bitmap square = new ImageResizer(tall) { ResizeMode = ResizeMode.UniformToFill }.ResizeTo(new Size(50, 50));
            Assert.Equal(new Size(50, 50), square.Size);
            AssertColour(Color.Blue, square.GetPixel(10, 2));
        }

        [Fact]
        public void AZeroSideKeepsTheAspectRatio()
        {
            var resizer = new ImageResizer(TwoColour(800, 600));
            // With 800x600, a width of 400 gives height 400 * 600 / 800 = 300, and a height of 150
            // gives width 200.
            Assert.Equal(new Size(400, 300), resizer.ResizeTo(new Size(400, 0)).Size);
            Assert.Equal(new Size(200, 150), resizer.ResizeTo(new Size(0, 150)).Size);
        }

        [Fact]
        public void RotationTurnsByQuarterTurnsBothWays()
        {
            var resizer = new ImageResizer(TwoColour(40, 20));
            // Size.Empty keeps the source size; -1 turns anticlockwise, so the blue right half
            // ends on top.
            Bitmap left = resizer.ResizeTo(Size.Empty, -1);
            Assert.Equal(new Size(20, 40), left.Size);
            AssertColour(Color.Blue, left.GetPixel(10, 5));
            AssertColour(Color.Red, left.GetPixel(10, 35));

            // Two quarter turns keep 40x20 and swap the halves, putting blue on the left.
            Bitmap upsideDown = resizer.ResizeTo(Size.Empty, 2);
            Assert.Equal(new Size(40, 20), upsideDown.Size);
            AssertColour(Color.Blue, upsideDown.GetPixel(5, 10));
            AssertColour(Color.Red, upsideDown.GetPixel(35, 10));
        }

        [Fact]
        public void UnlicensedRendersForOtherCallersCarryTheDemoText()
        {
            // The test expects no licence to be present, so the resizer runs in demo mode.
            Assert.True(ImageResizer.IsDemo);
            Bitmap result = null;
            // Six renders are made, and only the last one is examined.
            for (int i = 0; i < 6; i++)
            {
                result = new ImageResizer(Filled(1024, 256, Color.Black)).ResizeTo(new Size(1024, 256));
            }
            bool textDrawn = false;
            for (int x = 0; x < result.Width && !textDrawn; x++)
            {
                // Rows 108 to 147 form a 40-row band around the middle row 128 of the 256-high
                // image; any pixel there with red above 40 on the black source counts as drawn
                // text, while the corner at (5, 5) must stay black.
                for (int y = 108; y < 148 && !textDrawn; y++)
                {
                    textDrawn = result.GetPixel(x, y).R > 40;
                }
            }
            Assert.True(textDrawn);
            AssertColour(Color.Black, result.GetPixel(5, 5));
        }
    }
}
