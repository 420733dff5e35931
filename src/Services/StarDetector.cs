namespace JALVOTRO.Blinker.PC.Services;

/// <summary>Medians over the stars found in one frame; all zero when no star is found.</summary>
public class StarDetectionResult
{
    public int StarCount { get; init; }
    public double MedianHFR { get; init; }
    public double MedianFWHM { get; init; }
    public double MedianEccentricity { get; init; }
}

/// <summary>
/// Finds stars as local maxima above the background noise and measures each one's HFR
/// (flux-weighted mean radius), FWHM and eccentricity from its flux-weighted moments.
/// </summary>
public static class StarDetector
{
    private const double DetectionSigma = 5;
    private const double NeighbourSigma = 3;
    private const int MaxRadius = 25;

    /// <summary>
    /// HFR and FWHM are multiplied by downsample, so they are in the file's pixels when the frame
    /// was binned by that factor.
    /// </summary>
    public static StarDetectionResult Detect(ImageData data, int downsample)
    {
        var (background, mad) = MedianAndMad(data.Pixels);
        double noise = 1.4826 * mad;
        int w = data.Width, h = data.Height;
        var px = data.Pixels;

        // Local maxima above the detection threshold, brightest first.
        var peaks = new List<int>();
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
                if (px[y * w + x] > background + DetectionSigma * noise && IsPeak(px, w, x, y, background + NeighbourSigma * noise))
                    peaks.Add(y * w + x);
        peaks.Sort((a, b) => px[b].CompareTo(px[a]));

        var claimed = new bool[px.Length];
        var hfrs = new List<double>();
        var fwhms = new List<double>();
        var eccentricities = new List<double>();
        foreach (var peak in peaks)
        {
            if (claimed[peak]) continue;
            int cx = peak % w, cy = peak / w;
            int r = ApertureRadius(px, w, h, cx, cy, background);
            // A star whose aperture leaves the frame is cut by the edge and left out.
            if (r == 0 || cx - r < 0 || cy - r < 0 || cx + r >= w || cy + r >= h) continue;

            // One star per peak: the aperture of a brighter star claims every weaker peak in it.
            for (int y = cy - r; y <= cy + r; y++)
                for (int x = cx - r; x <= cx + r; x++)
                    claimed[y * w + x] = true;

            if (Measure(px, w, cx, cy, r, background) is var (hfr, fwhm, eccentricity))
            {
                hfrs.Add(hfr * downsample);
                fwhms.Add(fwhm * downsample);
                eccentricities.Add(eccentricity);
            }
        }

        if (hfrs.Count == 0)
            return new StarDetectionResult();
        return new StarDetectionResult
        {
            StarCount = hfrs.Count,
            MedianHFR = Median(hfrs),
            MedianFWHM = Median(fwhms),
            MedianEccentricity = Median(eccentricities)
        };
    }

    /// <summary>
    /// At least as bright as its eight neighbours, and not a hot single pixel: two of them must
    /// rise above the neighbour level too.
    /// </summary>
    private static bool IsPeak(float[] px, int w, int x, int y, double neighbourLevel)
    {
        float v = px[y * w + x];
        int raised = 0;
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                float n = px[(y + dy) * w + x + dx];
                if (n > v) return false;
                if (n > neighbourLevel) raised++;
            }
        }
        return raised >= 2;
    }

    /// <summary>
    /// Three times the half width at half maximum, walked out from the peak along the four axes;
    /// 0 when a walk reaches the frame's edge.
    /// </summary>
    private static int ApertureRadius(float[] px, int w, int h, int cx, int cy, double background)
    {
        double half = (px[cy * w + cx] - background) / 2;
        int total = 0;
        foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            int d = 1;
            while (true)
            {
                int x = cx + dx * d, y = cy + dy * d;
                if (x < 0 || y < 0 || x >= w || y >= h) return 0;
                if (px[y * w + x] - background <= half || d == MaxRadius) break;
                d++;
            }
            total += d;
        }
        // Each walk stops at the first pixel below half maximum, half a pixel past the HWHM.
        double hwhm = total / 4.0 - 0.5;
        return Math.Clamp((int)Math.Ceiling(3 * hwhm), 3, MaxRadius);
    }

    /// <summary>
    /// Flux-weighted centroid, mean radius (HFR) and second moments inside a circular aperture;
    /// null when the moments are not those of a star.
    /// </summary>
    private static (double Hfr, double Fwhm, double Eccentricity)? Measure(float[] px, int w, int cx, int cy, int r, double background)
    {
        double flux = 0, sx = 0, sy = 0;
        for (int dy = -r; dy <= r; dy++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy > r * r) continue;
                double f = px[(cy + dy) * w + cx + dx] - background;
                flux += f;
                sx += f * dx;
                sy += f * dy;
            }
        }
        if (flux <= 0) return null;
        double mx = sx / flux, my = sy / flux;

        double radius = 0, xx = 0, yy = 0, xy = 0;
        for (int dy = -r; dy <= r; dy++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy > r * r) continue;
                double f = px[(cy + dy) * w + cx + dx] - background;
                double ox = dx - mx, oy = dy - my;
                radius += f * Math.Sqrt(ox * ox + oy * oy);
                xx += f * ox * ox;
                yy += f * oy * oy;
                xy += f * ox * oy;
            }
        }
        xx /= flux; yy /= flux; xy /= flux;

        // Eigenvalues of the second-moment matrix: the variances along the major and minor axes.
        double mean = (xx + yy) / 2, spread = Math.Sqrt((xx - yy) * (xx - yy) / 4 + xy * xy);
        double major = mean + spread, minor = mean - spread;
        if (minor <= 0 || radius <= 0) return null;
        return (radius / flux, 2.3548 * Math.Sqrt(mean), Math.Sqrt(1 - minor / major));
    }

    /// <summary>
    /// Median and median absolute deviation of the finite pixels, from an even sample of at most
    /// about 200,000 of them.
    /// </summary>
    internal static (double Median, double Mad) MedianAndMad(float[] pixels)
    {
        int step = Math.Max(1, pixels.Length / 200_000);
        var sample = new List<double>();
        for (int i = 0; i < pixels.Length; i += step)
            if (float.IsFinite(pixels[i]))
                sample.Add(pixels[i]);
        if (sample.Count == 0)
            return (0, 0);
        double median = Median(sample);
        return (median, Median(sample.Select(v => Math.Abs(v - median)).ToList()));
    }

    private static double Median(List<double> values)
    {
        values.Sort();
        int n = values.Count;
        return n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2;
    }
}
