/*
 * Defines the resize modes that GetResultedBitmap passes to ImageResizer when it resizes the
 * watermark.
 */
namespace Bellarix.Imaging.Watermarker
{
    public enum ResizeMode
    {
        Fill,
        Uniform,
        UniformToFill,
        Zoom
    }
}
