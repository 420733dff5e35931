/*
 * Holds one image's display state for a thumbnail grid: the bitmap, loading, selection and
 * rejection flags, a quality score, and short text badges. Once RawData is assigned,
 * PopulateMetadata reads its header dictionary, falling back to numbers embedded in the file name
 * for HFR and SQM. It then averages the finite pixels and raises change notifications for every
 * metadata property and its Has flag in one batch, because their setters are private and silent.
 * ApplyStarDetection fills the computed star statistics separately. The Numeric properties parse
 * those formatted strings back for sorting and give null when a badge is empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using JALVOTRO.Blinker.PC.Services;

namespace JALVOTRO.Blinker.PC.ViewModels;

/// Represents a single image thumbnail with metadata.
public class ImageThumbnail : ViewModelBase
{
    private System.Windows.Media.Imaging.BitmapSource? _thumbnail;
    /// <summary>
    /// Starts true, so a new thumbnail shows as loading until something sets IsLoading to false.
    /// </summary>
    private bool _isLoading = true;
    private bool _isSelected;
    private bool _isFailed;
    private bool _isRejected;
    private bool _isAutoRejected;
    /// <summary>
    /// Null means no score yet; ScoreColor then returns gray and ScoreDisplay is empty.
    /// </summary>
    private int? _score;

    public string FilePath { get; }
    public string FileName { get; }
    public int SubId { get; set; }
    /// <summary>
    /// PopulateMetadata and ComputeMean do nothing while this is null, so it must be set before
    /// PopulateMetadata is called.
    /// </summary>
    public ImageData? RawData { get; set; }

    // Metadata extracted from FITS headers
    public string FilterName { get; private set; } = "";
    /// <summary>
    /// Gray stays until a non-blank FILTER header replaces it with a frozen brush.
    /// </summary>
    public Brush FilterColor { get; private set; } = Brushes.Gray;
    public string ExposureValue { get; private set; } = "";
    public string MeanValue { get; private set; } = "";
    public string HfrLabel { get; private set; } = ""; // "HFR" or "FWHM"
    public string HfrValue { get; private set; } = "";
    public string SqmValue { get; private set; } = "";
    public string DateValue { get; private set; } = "";

    /// <summary>
    /// These flags are computed from the strings and raise no notification themselves;
    /// PopulateMetadata announces them after filling the strings.
    /// </summary>
    public bool HasFilter => !string.IsNullOrEmpty(FilterName);
    public bool HasHfr => !string.IsNullOrEmpty(HfrValue);
    public bool HasSqm => !string.IsNullOrEmpty(SqmValue);
    public bool HasDate => !string.IsNullOrEmpty(DateValue);
    public bool HasMean => !string.IsNullOrEmpty(MeanValue);
    public bool HasExposure => !string.IsNullOrEmpty(ExposureValue);

    /// Numeric mean parsed from MeanValue, for sorting (null if unavailable).
    public double? MeanNumeric => double.TryParse(MeanValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// Numeric HFR parsed from HfrValue, for sorting (null if unavailable).
    public double? HfrNumeric => double.TryParse(HfrValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// Numeric calculated HFR for sorting.
    public double? CalcHfrNumeric => double.TryParse(_calcHfrValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// These parse the backing strings, so an empty value written by ApplyStarDetection yields null
    /// and sorts as missing.
    /// </summary>
    public double? CalcFwhmNumeric => double.TryParse(_calcFwhmValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    public int? CalcStarCountNumeric => int.TryParse(_calcStarCount, out var v) ? v : null;
    public double? CalcEccentricityNumeric => double.TryParse(_calcEccentricity, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// Numeric SQM parsed from SqmValue, for sorting (null if unavailable).
    public double? SqmNumeric => double.TryParse(SqmValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Empty means not computed; ApplyStarDetection writes formatted values here through the public
    /// setters.
    /// </summary>
    private string _calcHfrValue = "";
    private string _calcFwhmValue = "";
    private string _calcStarCount = "";
    private string _calcEccentricity = "";

    public string CalcHfrValue
    {
        get => _calcHfrValue;
        set
        {
            // Each of the four setters also raises HasCalcStats, although that flag looks only at
            // the HFR string.
            _calcHfrValue = value;
            OnPropertyChanged(nameof(CalcHfrValue));
            OnPropertyChanged(nameof(HasCalcStats));
        }
    }

    public string CalcFwhmValue
    {
        get => _calcFwhmValue;
        set
        {
            _calcFwhmValue = value;
            OnPropertyChanged(nameof(CalcFwhmValue));
            OnPropertyChanged(nameof(HasCalcStats));
        }
    }

    public string CalcStarCount
    {
        get => _calcStarCount;
        set
        {
            _calcStarCount = value;
            OnPropertyChanged(nameof(CalcStarCount));
            OnPropertyChanged(nameof(HasCalcStats));
        }
    }

    public string CalcEccentricity
    {
        get => _calcEccentricity;
        set
        {
            _calcEccentricity = value;
            OnPropertyChanged(nameof(CalcEccentricity));
            OnPropertyChanged(nameof(HasCalcStats));
        }
    }

    /// <summary>
    /// Only the computed HFR decides this, so a result with star count or FWHM but a zero median
    /// HFR reports no stats.
    /// </summary>
    public bool HasCalcStats => !string.IsNullOrEmpty(_calcHfrValue);

    public void ApplyStarDetection(JALVOTRO.Blinker.PC.Services.StarDetectionResult result)
    {
        // Non-positive values become empty strings and clear the badge; positive ones use two
        // decimals in invariant culture, e.g. 2.3456 shows as "2.35".
        CalcHfrValue = result.MedianHFR > 0 ? result.MedianHFR.ToString("F2", CultureInfo.InvariantCulture) : "";
        CalcFwhmValue = result.MedianFWHM > 0 ? result.MedianFWHM.ToString("F2", CultureInfo.InvariantCulture) : "";
        CalcStarCount = result.StarCount > 0 ? $"{result.StarCount}" : "";
        CalcEccentricity = result.MedianEccentricity > 0 ? result.MedianEccentricity.ToString("F2", CultureInfo.InvariantCulture) : "";
    }

    public System.Windows.Media.Imaging.BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsFailed
    {
        get => _isFailed;
        set => SetProperty(ref _isFailed, value);
    }

    public bool IsRejected
    {
        get => _isRejected;
        set
        {
            // IsAccepted has no backing field, so its change is raised here, and only when
            // SetProperty reports that the value changed.
            if (SetProperty(ref _isRejected, value))
                OnPropertyChanged(nameof(IsAccepted));
        }
    }

    public bool IsAccepted => !_isRejected;
    public bool IsAutoRejected
    {
        get => _isAutoRejected;
        set => SetProperty(ref _isAutoRejected, value);
    }

    // Quality score (0-100, higher = better)
    public int? Score
    {
        get => _score;
        set
        {
            // Notifications are raised unconditionally, including the three derived display
            // properties, even when the value is unchanged.
            _score = value;
            OnPropertyChanged(nameof(Score));
            OnPropertyChanged(nameof(HasScore));
            OnPropertyChanged(nameof(ScoreDisplay));
            OnPropertyChanged(nameof(ScoreColor));
        }
    }

    public bool HasScore => _score.HasValue;
    public string ScoreDisplay => _score.HasValue ? $"{_score.Value}" : "";

    /// Color for score: green (high) → yellow → red (low)
    public Brush ScoreColor
    {
        get
        {
            if (!_score.HasValue) return Brushes.Gray;
            // Scores outside 0 to 100 are clamped before the ramp.
            var s = Math.Clamp(_score.Value, 0, 100);
            byte r, g;
            // Two-segment ramp with blue fixed at 60: red stays 255 while green rises up to 50,
            // then green stays 255 while red falls. E.g. 25 gives (255,127,60), 75 gives
            // (127,255,60) and 100 gives (0,255,60).
            if (s <= 50)
            {
                r = 255;
                g = (byte)(s * 5.1);
            }
            else
            {
                r = (byte)((100 - s) * 5.1);
                g = 255;
            }
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, 60));
            // A new brush is built on every read; freezing makes it immutable, so WPF can share it
            // across threads.
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Goes through the IsRejected setter so the IsAccepted notification fires too.
    /// </summary>
    public void ToggleRejected() => IsRejected = !IsRejected;

    public ImageThumbnail(string filePath)
    {
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);
    }

    /// Parse FITS header metadata for display on the thumbnail badge.
    public void PopulateMetadata()
    {
        // Fields are only assigned when a value is found and never cleared, so calling this again
        // keeps earlier values for keys that are now absent.
        if (RawData == null) return;
        var h = RawData.Headers;

        // Filter
        if (h.TryGetValue("FILTER", out var filterVal) && !string.IsNullOrWhiteSpace(filterVal))
        {
            FilterName = NormalizeFilterName(filterVal);
            FilterColor = new System.Windows.Media.SolidColorBrush(GetFilterColor(filterVal));
            FilterColor.Freeze();
        }

        // Exposure
        if ((h.TryGetValue("EXPOSURE", out var expVal) || h.TryGetValue("EXPTIME", out expVal)) &&
            double.TryParse(expVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var exp))
        {
            // EXPOSURE wins over EXPTIME; if EXPOSURE is present but unparsable, EXPTIME is not
            // tried. F0 rounds, e.g. 299.6 becomes "300s".
            ExposureValue = $"{exp:F0}s";
        }

        // HFR / FWHM — exact key match only
        if (h.TryGetValue("HFR", out var hfrVal))
        {
            // A present but unparsable HFR key leaves the badge empty without trying FWHM or the
            // file name, because the branches form an else-if chain.
            if (double.TryParse(hfrVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var hfr))
            {
                HfrLabel = "HFR";
                HfrValue = hfr.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        else if (h.TryGetValue("FWHM", out var fwhmVal))
        {
            if (double.TryParse(fwhmVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var fwhm))
            {
                HfrLabel = "FWHM";
                HfrValue = fwhm.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        else
        {
            // Fallback: NINA saves per-sub data inside the filename (e.g. "L_059_hfrH0SQM20.67.fits")
            var fileName = FileName;
            // IndexOf finds the first "hfr" in the name, in any case.
            var hfrIdx = fileName.IndexOf("hfr", StringComparison.OrdinalIgnoreCase);
            if (hfrIdx >= 0)
            {
                var afterHfr = fileName[(hfrIdx + 3)..];
                var numEnd = 0;
                var hasDecimal = false;
                // Collects digits with at most one decimal point, so "hfr2.35.fits" yields "2.35"
                // and stops at the second dot; a non-digit right after the marker leaves numEnd at
                // 0 and sets nothing.
                while (numEnd < afterHfr.Length && (char.IsDigit(afterHfr[numEnd]) || (afterHfr[numEnd] == '.' && !hasDecimal)))
                {
                    if (afterHfr[numEnd] == '.') hasDecimal = true;
                    numEnd++;
                }
                if (numEnd > 0 && double.TryParse(afterHfr[..numEnd], NumberStyles.Float, CultureInfo.InvariantCulture, out var inferredHfr))
                {
                    HfrLabel = "HFR";
                    HfrValue = inferredHfr.ToString("F2", CultureInfo.InvariantCulture);
                }
            }
        }

        // SQM
        if (h.TryGetValue("MPSAS", out var sqmVal) || h.TryGetValue("SQM", out sqmVal))
        {
            // MPSAS is preferred; once either key exists, the file name is not examined, even if
            // the value fails to parse.
            if (double.TryParse(sqmVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var sqm))
                SqmValue = sqm.ToString("F2", CultureInfo.InvariantCulture);
        }
        else
        {
            // Fallback: NINA embeds SQM in filename (e.g. "...SQM20.67.fits")
            var fileName = FileName;
            var sqmIdx = fileName.IndexOf("SQM", StringComparison.OrdinalIgnoreCase);
            if (sqmIdx >= 0)
            {
                var afterSqm = fileName[(sqmIdx + 3)..];
                var numEnd = 0;
                var hasDecimal = false;
                // Same scan as for HFR, e.g. "SQM20.67.fits" gives 20.67.
                while (numEnd < afterSqm.Length && (char.IsDigit(afterSqm[numEnd]) || (afterSqm[numEnd] == '.' && !hasDecimal)))
                {
                    if (afterSqm[numEnd] == '.') hasDecimal = true;
                    numEnd++;
                }
                if (numEnd > 0 && double.TryParse(afterSqm[..numEnd], NumberStyles.Float, CultureInfo.InvariantCulture, out var inferredSqm))
                    SqmValue = inferredSqm.ToString("F2", CultureInfo.InvariantCulture);
            }
        }

        // Timestamp
        if ((h.TryGetValue("DATE-LOC", out var dateVal) || h.TryGetValue("DATE-OBS", out dateVal)) &&
            DateTime.TryParse(dateVal, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            // DATE-LOC is preferred over DATE-OBS; only month, day, hour and minute are kept.
            DateValue = dt.ToString("MM/dd HH:mm");
        }

        // Compute mean pixel value
        ComputeMean();

        // Notify UI of changes
        OnPropertyChanged(nameof(FilterName));
        OnPropertyChanged(nameof(FilterColor));
        OnPropertyChanged(nameof(HasFilter));
        OnPropertyChanged(nameof(ExposureValue));
        OnPropertyChanged(nameof(HasExposure));
        OnPropertyChanged(nameof(MeanValue));
        OnPropertyChanged(nameof(HasMean));
        OnPropertyChanged(nameof(HfrLabel));
        OnPropertyChanged(nameof(HfrValue));
        OnPropertyChanged(nameof(HasHfr));
        OnPropertyChanged(nameof(SqmValue));
        OnPropertyChanged(nameof(HasSqm));
        OnPropertyChanged(nameof(DateValue));
        OnPropertyChanged(nameof(HasDate));
    }

    private void ComputeMean()
    {
        // Non-finite samples are skipped, so a single NaN or infinity cannot poison the sum; if
        // every sample is non-finite, MeanValue keeps its earlier value.
        if (RawData == null || RawData.Pixels.Length == 0) return;
        double sum = 0;
        int count = 0;
        for (int i = 0; i < RawData.Pixels.Length; i++)
        {
            var v = RawData.Pixels[i];
            if (!float.IsNaN(v) && !float.IsInfinity(v))
            {
                sum += v;
                count++;
            }
        }
        if (count > 0)
        {
            var mean = sum / count;
            // Math.Round uses banker's rounding by default, so a mean of 2.5 shows as "2" and 3.5
            // as "4".
            MeanValue = $"{Math.Round(mean):F0}";
        }
    }

    /// <summary>
    /// Only the bare single letters H, O, S and N are expanded, in any case and ignoring
    /// surrounding spaces; any other name comes back trimmed with its casing intact, e.g. " Ha "
    /// becomes "Ha".
    /// </summary>
    private static string NormalizeFilterName(string filterName)
    {
        var trimmed = filterName.Trim();
        var upper = trimmed.ToUpperInvariant();

        return upper switch
        {
            "H" => "Hα",
            "O" => "OIII",
            "S" => "SII",
            "N" => "NII",
            _ => trimmed
        };
    }

    private static System.Windows.Media.Color GetFilterColor(string filterName)
    {
        var name = filterName.Trim().ToUpperInvariant();
        // Rules are checked in order and the first match wins, mostly by substring: "Ha 7nm" is
        // red and "Lum" near-white. R, G and B match only as exact letters or color words, and
        // anything unmatched gets mid gray.
        if (name == "H" || name.Contains("HA") || name.Contains("H-ALPHA") || name.Contains("HYDROGEN"))
            return System.Windows.Media.Color.FromRgb(220, 50, 50);
        if (name == "S" || name.Contains("SII") || name.Contains("S2") || name.Contains("SULFUR") || name.Contains("SULPHUR"))
            return System.Windows.Media.Color.FromRgb(160, 30, 30);
        if (name == "O" || name.Contains("OIII") || name.Contains("O3") || name.Contains("OXYGEN"))
            return System.Windows.Media.Color.FromRgb(0, 180, 180);
        if (name == "N" || name.Contains("NII") || name.Contains("N2") || name.Contains("NITROGEN"))
            return System.Windows.Media.Color.FromRgb(200, 100, 50);
        if (name == "L" || name.Contains("LUMINANCE") || name.Contains("LUM") || name.Contains("CLEAR"))
            return System.Windows.Media.Color.FromRgb(200, 200, 200);
        if (name == "R" || name == "RED")
            return System.Windows.Media.Color.FromRgb(220, 60, 60);
        if (name == "G" || name == "GREEN")
            return System.Windows.Media.Color.FromRgb(60, 200, 60);
        if (name == "B" || name == "BLUE")
            return System.Windows.Media.Color.FromRgb(60, 100, 220);
        return System.Windows.Media.Color.FromRgb(150, 150, 150);
    }
}
