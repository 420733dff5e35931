using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALVOTRO.Blinker.PC.Services;

/// <summary>
/// A screen stretch in the data's own units, so that one frame's stretch maps every other frame
/// the same way: values below BlackPoint are black, values from WhitePoint up are white, and the
/// midtones transfer function with balance Midtone bends what lies between.
/// </summary>
public record StretchParams(double BlackPoint, double WhitePoint, double Midtone);

public static class AutoStretch
{
    /// <summary>
    /// Derives the stretch from one frame: the black point sits 2.8 noise sigmas below the median,
    /// and the midtone balance puts the median at a background level that grows with factor
    /// (1.0 normal, above 1 brighter, below 1 darker).
    /// </summary>
    public static StretchParams ComputeParams(ImageData data, double factor)
    {
        var (median, mad) = StarDetector.MedianAndMad(data.Pixels);
        double min = median, max = median;
        foreach (var v in data.Pixels)
        {
            if (float.IsFinite(v))
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
        }

        double black = Math.Max(median - 2.8 * 1.4826 * mad, min);
        double white = max > black ? max : black + 1;
        double target = Math.Clamp(0.25 * factor, 0.01, 0.95);
        double normalizedMedian = Math.Clamp((median - black) / (white - black), 1e-6, 1);
        return new StretchParams(black, white, Transfer(target, normalizedMedian));
    }

    /// <summary>Maps the frame through the stretch into a frozen 8-bit grey bitmap.</summary>
    public static BitmapSource ApplyStretch(ImageData data, StretchParams stretch)
    {
        var bytes = new byte[data.Width * data.Height];
        double range = stretch.WhitePoint - stretch.BlackPoint;
        for (int i = 0; i < bytes.Length; i++)
        {
            double x = (data.Pixels[i] - stretch.BlackPoint) / range;
            x = double.IsNaN(x) ? 0 : Math.Clamp(x, 0, 1);
            bytes[i] = (byte)Math.Round(255 * Transfer(stretch.Midtone, x));
        }

        var bitmap = BitmapSource.Create(data.Width, data.Height, 96, 96, PixelFormats.Gray8, null, bytes, data.Width);
        bitmap.Freeze();
        return bitmap;
    }

    public static BitmapSource CreateStretchedBitmap(ImageData data, double factor) =>
        ApplyStretch(data, ComputeParams(data, factor));

    /// <summary>
    /// The midtones transfer function: 0 stays 0, 1 stays 1 and m goes to one half. Solved for
    /// m, the same function gives the balance that sends x to a chosen level: m = Transfer(level, x).
    /// </summary>
    private static double Transfer(double m, double x) =>
        x <= 0 ? 0 : x >= 1 ? 1 : (m - 1) * x / ((2 * m - 1) * x - m);
}
