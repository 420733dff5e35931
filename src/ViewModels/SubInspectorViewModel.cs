/*
 * Loads every supported image file in a folder as a thumbnail, blinks through them, scores each
 * frame and lets the user reject poor ones. LoadFolder is the entry point: it cancels earlier
 * loads, analyses and reloads, fills Images, derives one stretch from the first readable frame and
 * applies it to the rest, then sorts by filter, scores, computes ranges and starts
 * RunCalculations. Star detection feeds RecalculateScores, which feeds UpdateRanges, the
 * auto-select sliders and RebuildGraphModel. Each background job keeps its own
 * CancellationTokenSource field, which the next job of that kind, or a new load, cancels.
 * Rejections from clicks, the graph or the sliders end in RejectImages, which moves the files and
 * reloads the folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using JALVOTRO.Blinker.PC.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;


namespace JALVOTRO.Blinker.PC.ViewModels;

/// <summary>
/// ViewModel for the Sub Inspector window.
/// Loads all FITS/XISF images from a folder as thumbnails,
/// provides blink comparison with keyboard stepping and auto-alternation.
/// </summary>
public class SubInspectorViewModel : ViewModelBase
{
    private string? _folderPath;
    private string _statusText = "Select a folder to begin.";
    private bool _isLoading;
    private int _loadedCount;
    private int _totalCount;
    private ImageThumbnail? _selectedImage;
    /// <summary>
    /// Index of the next frame the blink loop shows; StartBlink resets it to 0 and it wraps by
    /// modulo over Images.Count.
    /// </summary>
    private int _blinkIndex;
    private bool _isBlinking;
    private int _blinkIntervalMs = 500;
    private double _stretchFactor = 1.0;
    private int _thumbnailSize = 500;
    /// <summary>
    /// Cancels an in-flight LoadFolder; each new load replaces it, and the older run stops at its
    /// next token check.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _blinkCts;
    /// <summary>
    /// One stretch shared by every thumbnail so all frames map pixel values the same way;
    /// LoadFolder, ReloadAllAtNewSize and RestretchAll each replace it.
    /// </summary>
    private StretchParams? _referenceStretch;
    /// <summary>
    /// Pixel data of the frame the stretch was computed from; RestretchAll recomputes the stretch
    /// from it and falls back to the first frame holding data when it is null.
    /// </summary>
    private ImageData? _referenceImageData;
    private string _currentSort = "Name";
    private bool _sortAscending = true;
    private bool _isGraphPanelVisible = true;
    private PlotModel? _graphPlotModel;
    /// <summary>
    /// Index into Images of the last graph click, the anchor for a shift-click range; -1 means no
    /// anchor. It is reset whenever Images is cleared or reordered, since the old index would then
    /// point at a different frame.
    /// </summary>
    private int _lastGraphClickedIndex = -1;
    /// <summary>
    /// Titles of graph series the user turned off; the IsGraph…Visible properties read and write
    /// it, and the titles must match the ones AddSeries uses.
    /// </summary>
    private readonly HashSet<string> _hiddenGraphSeries = new();
    /// <summary>
    /// Cancels an in-flight RunCalculations; a new run or a new folder load replaces it.
    /// </summary>
    private CancellationTokenSource? _calcCts;
    /// <summary>
    /// Cancels an in-flight ReloadAllAtNewSize, so only the latest size change finishes.
    /// </summary>
    private CancellationTokenSource? _reloadCts;
    private bool _isCalculating;
    /// <summary>
    /// Set once an analysis run ends without cancellation; LoadFolder clears it.
    /// </summary>
    private bool _isAnalysisComplete;
    private string _analyzeButtonText = "Analyze";
    private string _autoSelectStatus = "";

    // Range strings for the auto-select sliders — empty when fewer than two values are available
    private string _rangeHfr = "";
    private string _rangeFwhm = "";
    private string _rangeStars = "";
    private string _rangeEccentricity = "";
    private string _rangeMean = "";
    private string _rangeSqm = "";
    private string _rangeScore = "";
    /// <summary>
    /// True when at least two loaded frames carry an SQM value, rejected ones included.
    /// </summary>
    private bool _hasSqmData;

    public ObservableCollection<ImageThumbnail> Images { get; } = new();

    public StretchParams? ReferenceStretch => _referenceStretch;

    public string? FolderPath
    {
        get => _folderPath;
        set => SetProperty(ref _folderPath, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // IsBusy, BusyTitle and BusyProgress are computed from this flag, so they are raised
            // only when it really changes.
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyTitle));
                OnPropertyChanged(nameof(BusyProgress));
            }
        }
    }

    public int LoadedCount
    {
        get => _loadedCount;
        set
        {
            // ProgressText and BusyProgress are derived from this count and are raised on every
            // set, even when the value is unchanged.
            SetProperty(ref _loadedCount, value);
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(BusyProgress));
        }
    }

    public int TotalCount
    {
        get => _totalCount;
        set
        {
            SetProperty(ref _totalCount, value);
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    /// <summary>
    /// With 12 of 40 frames loaded this reads "12 / 40"; it stays empty until TotalCount is above
    /// zero.
    /// </summary>
    public string ProgressText => TotalCount > 0
        ? $"{LoadedCount} / {TotalCount}"
        : "";

    public string VersionText
    {
        get
        {
            // Shows major.minor.build of the running assembly with a "v" prefix; the revision part
            // is left out, and a missing version gives an empty string.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version is not null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "";
        }
    }

    public bool IsBusy => IsLoading || IsCalculating;

    /// <summary>
    /// Loading takes precedence over analysis when both flags are set.
    /// </summary>
    public string BusyTitle => IsLoading ? "Loading Images..."
        : IsCalculating ? "Analyzing Images..."
        : "";

    /// <summary>
    /// During loading this shows the load count; during analysis it shows the "done/total" text
    /// kept in AnalyzeButtonText.
    /// </summary>
    public string BusyProgress => IsLoading ? ProgressText
        : IsCalculating ? AnalyzeButtonText
        : "";

    public ImageThumbnail? SelectedImage
    {
        get => _selectedImage;
        set
        {
            // SelectedImageInfo is derived from the selection and is raised with it.
            SetProperty(ref _selectedImage, value);
            OnPropertyChanged(nameof(SelectedImageInfo));
        }
    }

    public string SelectedImageInfo => _selectedImage is not null
        ? _selectedImage.FileName
        : "";

    public bool IsBlinking
    {
        get => _isBlinking;
        set => SetProperty(ref _isBlinking, value);
    }

    public int BlinkIntervalMs
    {
        get => _blinkIntervalMs;
        // Values outside 100–5000 ms are pulled to the nearest bound, so 50 becomes 100 and 8000
        // becomes 5000.
        set => SetProperty(ref _blinkIntervalMs, Math.Clamp(value, 100, 5000));
    }

    /// <summary>
    /// Stretch aggressiveness multiplier. 1.0 = normal, >1 = brighter, <1 = darker/more contrast.
    /// </summary>
    public double StretchFactor
    {
        get => _stretchFactor;
        set
        {
            // Clamped to 0.1–4.0 and rounded to one decimal so repeated 0.2 steps can't pile up
            // floating-point error; stepping up from 4.0 gives 4.0 again, which equals the stored
            // value, so no restretch runs.
            var clamped = Math.Round(Math.Clamp(value, 0.1, 4.0), 1);
            if (SetProperty(ref _stretchFactor, clamped))
            {
                OnPropertyChanged(nameof(StretchFactorText));
                // Only a real change regenerates every thumbnail from its kept pixel data.
                RestretchAll();
            }
        }
    }

    public string StretchFactorText => $"{_stretchFactor:F1}x";

    /// <summary>
    /// Thumbnail image size in pixels (500–1000, step 50). Reloads all images at new size.
    /// </summary>
    public int ThumbnailSize
    {
        get => _thumbnailSize;
        set
        {
            // A step below 500 is pulled back to 500; when that equals the current size
            // SetProperty returns false and no reload starts.
            var clamped = Math.Clamp(value, 500, 1000);
            if (SetProperty(ref _thumbnailSize, clamped))
            {
                OnPropertyChanged(nameof(ThumbnailImageHeight));
                OnPropertyChanged(nameof(ThumbnailSizeText));
                // The reload returns at once while a load is running; LoadFolder picks up the new
                // size when it finishes.
                ReloadAllAtNewSize();
            }
        }
    }

    /// <summary>Image area height — square aspect with some room for label below.</summary>
    public int ThumbnailImageHeight => (int)(_thumbnailSize * 0.8);

    public string ThumbnailSizeText => $"{_thumbnailSize}px";

    // ---- Reject ----

    public int RejectedCount => Images.Count(i => i.IsRejected);

    /// <summary>
    /// One flagged frame gives "Reject 1 Image", three give "Reject 3 Images", none falls back to
    /// "Reject Images".
    /// </summary>
    public string RejectButtonText => RejectedCount > 0
        ? $"Reject {RejectedCount} Image{(RejectedCount != 1 ? "s" : "")}"
        : "Reject Images";

    // ---- Sort ----

    public List<string> SortOptions { get; } = new()
    {
        "Name", "Mean", "HFR", "SQM", "Date", "Filter", "FWHM", "Stars", "Eccentricity", "Score"
    };

    public string CurrentSort
    {
        get => _currentSort;
        set
        {
            // Only a changed criterion re-sorts; LoadFolder writes the field directly when it
            // needs a sort regardless.
            if (SetProperty(ref _currentSort, value))
                ApplySort();
        }
    }

    public bool SortAscending
    {
        get => _sortAscending;
        set
        {
            if (SetProperty(ref _sortAscending, value))
            {
                OnPropertyChanged(nameof(SortDirectionText));
                ApplySort();
            }
        }
    }

    public string SortDirectionText => _sortAscending ? "▲" : "▼";

    // ---- Graph Panel ----

    public bool IsGraphPanelVisible
    {
        get => _isGraphPanelVisible;
        set
        {
            // Only a change to visible rebuilds; other methods skip rebuilding while the panel is
            // hidden, so showing it must bring the graph up to date.
            if (SetProperty(ref _isGraphPanelVisible, value) && value)
                RebuildGraphModel();
        }
    }

    public PlotModel? GraphPlotModel
    {
        get => _graphPlotModel;
        set
        {
            // HasGraphData depends on whether a model exists, so it is raised with each new model.
            if (SetProperty(ref _graphPlotModel, value))
                OnPropertyChanged(nameof(HasGraphData));
        }
    }

    public bool HasGraphData => _graphPlotModel is not null;

    // ---- Analyze ----

    public bool IsCalculating
    {
        get => _isCalculating;
        set
        {
            if (SetProperty(ref _isCalculating, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyTitle));
                OnPropertyChanged(nameof(BusyProgress));
            }
        }
    }

    public bool IsAnalysisComplete
    {
        get => _isAnalysisComplete;
        set => SetProperty(ref _isAnalysisComplete, value);
    }

    public string AnalyzeButtonText
    {
        get => _analyzeButtonText;
        set
        {
            // BusyProgress shows this text during analysis, so it is raised with it.
            if (SetProperty(ref _analyzeButtonText, value))
                OnPropertyChanged(nameof(BusyProgress));
        }
    }

    // ---- Auto-Select ----

    public string AutoSelectStatus
    {
        get => _autoSelectStatus;
        set => SetProperty(ref _autoSelectStatus, value);
    }

    /// <summary>Range strings shown to left of each slider.</summary>
    public string RangeHfr { get => _rangeHfr; set => SetProperty(ref _rangeHfr, value); }
    /// <summary>
    /// Each range is set by UpdateRanges and stays empty when fewer than two values exist.
    /// </summary>
    public string RangeFwhm { get => _rangeFwhm; set => SetProperty(ref _rangeFwhm, value); }
    public string RangeStars { get => _rangeStars; set => SetProperty(ref _rangeStars, value); }
    public string RangeEccentricity { get => _rangeEccentricity; set => SetProperty(ref _rangeEccentricity, value); }
    public string RangeMean { get => _rangeMean; set => SetProperty(ref _rangeMean, value); }
    public string RangeSqm { get => _rangeSqm; set => SetProperty(ref _rangeSqm, value); }
    public string RangeScore { get => _rangeScore; set => SetProperty(ref _rangeScore, value); }

    public bool HasSqmData
    {
        get => _hasSqmData;
        set => SetProperty(ref _hasSqmData, value);
    }

    // Percentage thresholds for auto-select — 100% means "accept all"
    private double _percentHfr = 100;
    private double _percentFwhm = 100;
    private double _percentStars = 100;
    private double _percentEccentricity = 100;
    private double _percentMean = 100;
    private double _percentSqm = 100;
    private double _percentScore = 100;

    /// <summary>
    /// Each slider change rebuilds the automatic rejections from scratch through LiveAutoSelect;
    /// setting the same value again does nothing.
    /// </summary>
    public double PercentHfr
    {
        get => _percentHfr;
        set { if (SetProperty(ref _percentHfr, value)) LiveAutoSelect(); }
    }

    public double PercentFwhm
    {
        get => _percentFwhm;
        set { if (SetProperty(ref _percentFwhm, value)) LiveAutoSelect(); }
    }

    public double PercentStars
    {
        get => _percentStars;
        set { if (SetProperty(ref _percentStars, value)) LiveAutoSelect(); }
    }

    public double PercentEccentricity
    {
        get => _percentEccentricity;
        set { if (SetProperty(ref _percentEccentricity, value)) LiveAutoSelect(); }
    }

    public double PercentMean
    {
        get => _percentMean;
        set { if (SetProperty(ref _percentMean, value)) LiveAutoSelect(); }
    }

    public double PercentSqm
    {
        get => _percentSqm;
        set { if (SetProperty(ref _percentSqm, value)) LiveAutoSelect(); }
    }

    public double PercentScore
    {
        get => _percentScore;
        set { if (SetProperty(ref _percentScore, value)) LiveAutoSelect(); }
    }

    // ---- Commands ----

    public ICommand OpenFolderCommand { get; }
    public ICommand StartBlinkCommand { get; }
    public ICommand StopBlinkCommand { get; }
    public ICommand NextImageCommand { get; }
    public ICommand PrevImageCommand { get; }
    public ICommand StretchUpCommand { get; }
    public ICommand StretchDownCommand { get; }
    public ICommand SizeUpCommand { get; }
    public ICommand SizeDownCommand { get; }
    public ICommand RejectImagesCommand { get; }
    public ICommand ToggleSortDirectionCommand { get; }
    public ICommand ToggleGraphPanelCommand { get; }
    public ICommand RunCalculationsCommand { get; }
    public ICommand ResetSlidersCommand { get; }

    public SubInspectorViewModel()
    {
        OpenFolderCommand = new RelayCommand(_ => OpenFolder());
        // CanExecute lambdas gate the commands: blinking needs at least two frames and no running
        // blink, and stopping needs a running one.
        StartBlinkCommand = new RelayCommand(_ => StartBlink(), _ => Images.Count >= 2 && !IsBlinking);
        StopBlinkCommand = new RelayCommand(_ => StopBlink(), _ => IsBlinking);
        NextImageCommand = new RelayCommand(_ => NavigateNext(), _ => Images.Count > 0);
        PrevImageCommand = new RelayCommand(_ => NavigatePrev(), _ => Images.Count > 0);
        // The stretch and size commands step by 0.2 and 50 through the setters, which clamp and
        // then restretch or reload.
        StretchUpCommand = new RelayCommand(_ => StretchFactor += 0.2);
        StretchDownCommand = new RelayCommand(_ => StretchFactor -= 0.2);
        SizeUpCommand = new RelayCommand(_ => ThumbnailSize += 50);
        SizeDownCommand = new RelayCommand(_ => ThumbnailSize -= 50);
        // Rejecting needs at least one flagged frame; analysis waits until no load and no analysis
        // is running.
        RejectImagesCommand = new RelayCommand(_ => RejectImages(), _ => RejectedCount > 0);
        ToggleSortDirectionCommand = new RelayCommand(_ => SortAscending = !SortAscending);
        ToggleGraphPanelCommand = new RelayCommand(_ => IsGraphPanelVisible = !IsGraphPanelVisible);
        RunCalculationsCommand = new RelayCommand(_ => RunCalculations(),
            _ => Images.Count > 0 && !IsLoading && !IsCalculating);
        ResetSlidersCommand = new RelayCommand(_ => ResetSliders(), _ => Images.Count > 0);
    }

    /// <summary>
    /// Called by the View when the IsRejected property changes on any ImageThumbnail,
    /// so the WPF binding for RejectedCount and the Reject button text update.
    /// </summary>
    public void NotifyRejectedCountChanged()
    {
        OnPropertyChanged(nameof(RejectedCount));
        OnPropertyChanged(nameof(RejectButtonText));
        // UpdateRanges skips rejected frames, so every change to the rejected set changes the
        // ranges; the graph is rebuilt to move its red rejection bands.
        UpdateRanges();
        if (_isGraphPanelVisible)
            RebuildGraphModel();
    }

    /// <summary>
    /// Called by the View when a user toggles a point on the graph.
    /// Supports shift+click for range selection — marks all points between
    /// the previously clicked point and the current point as rejected.
    /// </summary>
    public void GraphPointClicked(int index, bool shift)
    {
        // Indices outside Images are ignored.
        if (index < 0 || index >= Images.Count)
            return;

        // Determine range to mark
        if (shift && _lastGraphClickedIndex >= 0 && _lastGraphClickedIndex != index)
        {
            // A shift-click only adds rejections: with anchor 2 and a click on 5, frames 2 to 5
            // end up rejected and ones already rejected stay so. Without shift, without an anchor
            // or on the anchor itself, the clicked frame is toggled.
            var start = Math.Min(_lastGraphClickedIndex, index);
            var end = Math.Max(_lastGraphClickedIndex, index);

            for (int i = start; i <= end; i++)
                if (!Images[i].IsRejected)
                    Images[i].ToggleRejected();
        }
        else
        {
            Images[index].ToggleRejected();
        }

        // Move selection to clicked point (deselect all, select clicked)
        foreach (var item in Images)
            item.IsSelected = false;
        Images[index].IsSelected = true;
        SelectedImage = Images[index];

        // The clicked point becomes the anchor for the next shift-click.
        _lastGraphClickedIndex = index;
        NotifyRejectedCountChanged();
    }

    /// <summary>
    /// Runs star detection on every loaded image, one at a time,
    /// then recomputes scores, ranges and the graph.
    /// </summary>
    private async void RunCalculations()
    {
        // Cancelling the earlier run makes its loop stop at its next token check and leaves the
        // shared state to this run.
        _calcCts?.Cancel();
        _calcCts = new CancellationTokenSource();
        var ct = _calcCts.Token;

        IsCalculating = true;

        // Failed frames are skipped, so the total counts only frames that loaded.
        var items = Images.Where(i => !i.IsFailed).ToList();
        int total = items.Count;
        int done = 0;

        AnalyzeButtonText = $"0/{total}";

        foreach (var item in items)
        {
            try
            {
                var result = await Task.Run(() =>
                {
                    // Load at reduced size for fast analysis.
                    var data = ImageLoader.LoadImageData(item.FilePath, 2000);
                    if (data is null || data.Pixels.Length == 0) return null;

                    // Ratio of the larger of OriginalWidth and OriginalHeight to 2000, at least 1:
                    // a 6000-pixel side gives 3, a 1500-pixel side gives 1, and integer division
                    // turns 3999 into 1.
                    int downsample = Math.Max(1, Math.Max(data.OriginalWidth, data.OriginalHeight) / 2000);
                    return StarDetector.Detect(data, downsample);
                }, ct);

                if (result is not null)
                {
                    // The result is applied on the UI thread because the item's properties are
                    // bound to the view.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        item.ApplyStarDetection(result);
                    });
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* skip failed images */ }
            finally
            {
                // The counter advances for frames that threw as well, so "done" counts attempted
                // frames rather than successful detections; a cancelled run leaves the text to its
                // replacement.
                if (!ct.IsCancellationRequested)
                {
                    done++;
                    AnalyzeButtonText = $"{done}/{total}";
                }
            }
        }

        // A cancelled run stops here: whoever cancelled it (a new load or a new run) owns the
        // state from now on.
        if (ct.IsCancellationRequested) return;
        // Only a run that reached its end clears the busy state and marks analysis complete.
        IsCalculating = false;
        IsAnalysisComplete = true;
        AnalyzeButtonText = "Analyze";
        StatusText = $"Analysis complete — {done} images processed";

        // Scores need the new star metrics and the ranges include scores, so scoring runs before
        // UpdateRanges.
        RecalculateScores();
        UpdateRanges();

        if (_isGraphPanelVisible)
            RebuildGraphModel();
    }

    private void ApplySort()
    {
        // With fewer than two frames the order can't change, so the status and graph stay as they
        // are.
        if (Images.Count < 2) return;

        // Sort by filter name in standard order, then by the current criterion within each filter
        var ordered = Images.OrderBy(i => GetFilterSortOrder(i.FilterName));

        IOrderedEnumerable<ImageThumbnail> sorted;
        switch (_currentSort)
        {
            case "Mean":
                // Frames whose Mean text doesn't parse get double.MaxValue, placing them after
                // every parsed value in ascending order; the same holds for the other numeric
                // criteria below.
                sorted = ordered.ThenByWithDirection(i => double.TryParse(i.MeanValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.MaxValue, _sortAscending);
                break;
            case "HFR":
                sorted = ordered.ThenByWithDirection(i => double.TryParse(i.HfrValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.MaxValue, _sortAscending);
                break;
            case "SQM":
                sorted = ordered.ThenByWithDirection(i => double.TryParse(i.SqmValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.MaxValue, _sortAscending);
                break;
            case "Date":
                sorted = ordered.ThenByWithDirection(i => i.DateValue, _sortAscending);
                break;
            case "Filter":
                // For the Filter sort, frames inside a group follow file order by SubId, in the
                // sort direction.
                sorted = ordered.ThenByWithDirection(i => i.SubId, _sortAscending);
                break;
            case "FWHM":
                sorted = ordered.ThenByWithDirection(i => double.TryParse(i.CalcFwhmValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.MaxValue, _sortAscending);
                break;
            case "Stars":
                // Star counts are parsed as integers; text that doesn't parse ranks as
                // int.MaxValue.
                sorted = ordered.ThenByWithDirection(i => int.TryParse(i.CalcStarCount, out var v) ? v : int.MaxValue, _sortAscending);
                break;
            case "Eccentricity":
                sorted = ordered.ThenByWithDirection(i => double.TryParse(i.CalcEccentricity, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.MaxValue, _sortAscending);
                break;
            case "Score":
                // A missing score becomes -1, below any computed score from 0 to 100.
                sorted = ordered.ThenByWithDirection(i => i.Score ?? -1, _sortAscending);
                break;
            default: // Name
                // Any criterion not matched above, including "Name", orders by file name.
                sorted = ordered.ThenByWithDirection(i => i.FileName, _sortAscending);
                break;
        }

        // The query reads Images lazily, so it must be copied to a list before Images is cleared,
        // or it would enumerate an empty collection.
        var sortedList = sorted.ToList();

        Images.Clear();
        // Positions change, so a stored shift-click anchor would point at a different frame.
        _lastGraphClickedIndex = -1;
        foreach (var item in sortedList)
            Images.Add(item);

        StatusText = $"Sorted by {_currentSort} ({(_sortAscending ? "asc" : "desc")})";

        if (_isGraphPanelVisible)
            RebuildGraphModel();
    }

    /// <summary>
    /// Returns a sort priority for standard imaging filters so they group in a consistent order.
    /// L, R, G, B come first, then each narrowband filter by convention.
    /// </summary>
    private static int GetFilterSortOrder(string filterName)
    {
        // An upper-invariant match makes "Ha", "ha" and "HA" equivalent; the "Hα" label upper-cases
        // to "HΑ" with a Greek capital alpha (\u0391), which the Hα case lists.
        switch (filterName.ToUpperInvariant())
        {
            // Matching is on the upper-invariant name, so "Luminance" becomes "LUMINANCE" and
            // ranks 0, and "oiii" becomes "OIII" and ranks 5.
            case "LUMINANCE":
            case "LUM":
            case "CLEAR":
            case "L":
                return 0;
            case "RED":
            case "R":
                return 1;
            case "GREEN":
            case "G":
                return 2;
            case "BLUE":
            case "B":
                return 3;
            // Single letters also match here, so a filter named just "S" ranks with SII and "N"
            // with NII.
            case "H\u0391" or "HA" or "H-ALPHA" or "H":
                return 4;
            case "OIII" or "O3" or "O":
                return 5;
            case "SII" or "S2" or "S":
                return 6;
            case "NII" or "N2" or "N":
                return 7;
            // An empty filter name ranks 99, after every named filter.
            case "":
                return 99; // unknown goes last
            default:
                // Any other name ranks 50, after the narrowband filters and before unnamed frames.
                return 50; // anything else after narrowband, before unknown
        }
    }

    // ---- Score Calculation ----

    // Score weights: star-quality metrics dominate,
    // followed by star count, eccentricity and sky-background consistency.
    //   HFR:            1.0  — lower is better (tighter stars)
    //   FWHM:           1.0  — lower is better (narrower PSF)
    //   Star count:     0.8  — higher is better (more detections)
    //   Eccentricity:   0.6  — lower is better (rounder stars)
    //   Mean:           0.5  — closer to the group median is better (consistent sky)
    private const double WeightHfr = 1.0;
    private const double WeightFwhm = 1.0;
    private const double WeightStars = 0.8;
    private const double WeightEccentricity = 0.6;
    private const double WeightMean = 0.5;

    /// <summary>
    /// Computes a composite 0–100 quality score for a group of images (all same filter/channel).
    /// Normalizes each metric across the group, then weights:
    ///   HFR=1.0, FWHM=1.0, Stars=0.8, Eccentricity=0.6, Mean consistency=0.5
    /// Images without any usable metric get no score (graph shows gap).
    /// </summary>
    public void RecalculateScores()
    {
        // Failed frames are left out; rejected frames still take part, so rejecting a frame
        // doesn't shift the other frames' normalization.
        var groups = Images.Where(i => !i.IsFailed).GroupBy(i => i.FilterName);

        foreach (var group in groups)
        {
            var items = group.ToList();
            // A channel with a single frame has nothing to compare against, so its score is
            // cleared.
            if (items.Count < 2)
            {
                foreach (var i in items)
                    i.Score = null;
                continue;
            }

            // These lists are parallel to items by index k, and each is passed whole to the
            // normalizers so min, max and median come from the entire channel.
            var hfrValues = items.Select(i => i.CalcHfrNumeric).ToList();
            var fwhmValues = items.Select(i => i.CalcFwhmNumeric).ToList();
            var starValues = items.Select(i => (double?)i.CalcStarCountNumeric).ToList();
            var eccentricityValues = items.Select(i => i.CalcEccentricityNumeric).ToList();
            var meanValues = items.Select(i => i.MeanNumeric).ToList();

            // Two frames with HFR 2 and 3 and Mean 100 and 200: HFR gives 1 and 0, the Mean median
            // is the upper value 200, giving 0 and 1. Scores are (1×1.0 + 0×0.5)/1.5 ≈ 67 and
            // (0×1.0 + 1×0.5)/1.5 ≈ 33.
            for (int k = 0; k < items.Count; k++)
            {
                var metrics = new List<(double normalized, double weight)>();

                // HFR: lower is better
                if (hfrValues[k].HasValue)
                {
                    var n = NormalizeInverted(hfrValues[k]!.Value, hfrValues);
                    if (n.HasValue)
                        metrics.Add((n.Value, WeightHfr));
                }

                // FWHM: lower is better
                if (fwhmValues[k].HasValue)
                {
                    var n = NormalizeInverted(fwhmValues[k]!.Value, fwhmValues);
                    if (n.HasValue)
                        metrics.Add((n.Value, WeightFwhm));
                }

                // Star count: higher is better
                if (starValues[k].HasValue)
                {
                    var n = NormalizeDirect(starValues[k]!.Value, starValues);
                    if (n.HasValue)
                        metrics.Add((n.Value, WeightStars));
                }

                // Eccentricity: lower is better
                if (eccentricityValues[k].HasValue)
                {
                    var n = NormalizeInverted(eccentricityValues[k]!.Value, eccentricityValues);
                    if (n.HasValue)
                        metrics.Add((n.Value, WeightEccentricity));
                }

                // Mean: closer to the group median is better
                if (meanValues[k].HasValue)
                {
                    var n = NormalizeConsistency(meanValues[k]!.Value, meanValues);
                    if (n.HasValue)
                        metrics.Add((n.Value, WeightMean));
                }

                // The sum is divided only by the weights of metrics present, so a frame lacking
                // FWHM is scored on the rest rather than penalized.
                if (metrics.Count > 0)
                {
                    double sumNormalizedWeighted = metrics.Sum(x => x.normalized * x.weight);
                    double sumWeights = metrics.Sum(x => x.weight);
                    // Math.Round rounds midpoints to even, so a raw 62.5 gives 62 and 63.5 gives
                    // 64.
                    items[k].Score = (int)Math.Round(sumNormalizedWeighted / sumWeights * 100);
                }
                else
                {
                    items[k].Score = null;
                }
            }
        }
    }

    /// <summary>
    /// Normalizes a value to 0..1 where lower input = higher output.
    /// Returns null when fewer than two values are present.
    /// </summary>
    private static double? NormalizeInverted(double value, List<double?> all)
    {
        // Values 2, 3 and 4 give 1.0, 0.5 and 0.0; if every value is the same the range is below
        // 1e-10 and each frame gets 0.5.
        var nonNull = all.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        if (nonNull.Count < 2) return null;
        double min = nonNull.Min();
        double max = nonNull.Max();
        double range = max - min;
        if (range < 1e-10) return 0.5;
        return 1.0 - (value - min) / range;
    }

    /// <summary>Normalizes to 0..1 where higher input = higher output.</summary>
    private static double? NormalizeDirect(double value, List<double?> all)
    {
        // Star counts 100, 200 and 300 give 0.0, 0.5 and 1.0; equal counts all give 0.5.
        var nonNull = all.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        if (nonNull.Count < 2) return null;
        double min = nonNull.Min();
        double max = nonNull.Max();
        double range = max - min;
        if (range < 1e-10) return 0.5;
        return (value - min) / range;
    }

    /// <summary>
    /// Normalizes consistency: closer to the group median = higher.
    /// Outliers score low.
    /// </summary>
    private static double? NormalizeConsistency(double value, List<double?> all)
    {
        // For an even count the upper middle value is the median: for 10, 20, 30 and 40 it is 30
        // and the largest deviation is 20, so 20 scores 0.5 and 10 scores 0.
        var nonNull = all.Where(v => v.HasValue).Select(v => v!.Value).OrderBy(v => v).ToList();
        if (nonNull.Count < 2) return null;
        double median = nonNull[nonNull.Count / 2];
        double maxDeviation = nonNull.Max(v => Math.Abs(v - median));
        // When every value equals the median all frames get 1.0, unlike the other normalizers,
        // which give 0.5.
        if (maxDeviation < 1e-10) return 1.0;
        return 1.0 - Math.Abs(value - median) / maxDeviation;
    }

    // ---- Range Calculation ----

    public void UpdateRanges()
    {
        // Ranges describe only frames still kept, so rejecting a frame narrows the displayed
        // ranges.
        var validItems = Images.Where(i => !i.IsFailed && !i.IsRejected).ToList();

        // SQM availability counts rejected frames too, so rejecting frames doesn't take away the
        // SQM slider.
        var sqmValues = Images.Where(i => !i.IsFailed).Select(i => i.SqmNumeric).Where(v => v.HasValue).ToList();
        HasSqmData = sqmValues.Count >= 2;

        // With nothing kept every range is cleared.
        if (validItems.Count == 0)
        {
            RangeHfr = RangeFwhm = RangeStars = RangeEccentricity = RangeMean = RangeSqm = RangeScore = "";
            return;
        }

        var hfr = validItems.Select(i => i.CalcHfrNumeric).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var fwhm = validItems.Select(i => i.CalcFwhmNumeric).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var stars = validItems.Select(i => i.CalcStarCountNumeric).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var eccentricity = validItems.Select(i => i.CalcEccentricityNumeric).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var mean = validItems.Select(i => i.MeanNumeric).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var sqm = validItems.Select(i => i.SqmNumeric).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var scores = validItems.Select(i => i.Score).Where(v => v.HasValue).Select(v => v!.Value).ToList();

        // HFR values 1.234 and 2.5 show as "1.23 – 2.50"; a single value leaves the range empty.
        RangeHfr = hfr.Count >= 2 ? $"{hfr.Min():F2} – {hfr.Max():F2}" : "";
        RangeFwhm = fwhm.Count >= 2 ? $"{fwhm.Min():F2} – {fwhm.Max():F2}" : "";
        RangeStars = stars.Count >= 2 ? $"{stars.Min()} – {stars.Max()}" : "";
        RangeEccentricity = eccentricity.Count >= 2 ? $"{eccentricity.Min():F2} – {eccentricity.Max():F2}" : "";
        // Mean values are rounded to whole numbers for display.
        RangeMean = mean.Count >= 2 ? $"{Math.Round(mean.Min()):F0} – {Math.Round(mean.Max()):F0}" : "";
        RangeSqm = sqm.Count >= 2 ? $"{sqm.Min():F2} – {sqm.Max():F2}" : "";
        RangeScore = scores.Count >= 2 ? $"{scores.Min()} – {scores.Max()}" : "";
    }

    // ---- Auto Select ----

    /// <summary>
    /// Keeps the best X% of images per channel for each slider below 100%
    /// and rejects the rest. Images already rejected are left as they are.
    /// Updates ranges after marking.
    /// </summary>
    private void ApplyAutoSelect()
    {
        int newlyRejected = 0;
        // Frames already rejected are left out of the ranking, so percentages apply to the frames
        // still kept; LiveAutoSelect lifts earlier automatic rejections first, so only manual ones
        // are excluded here.
        var channels = Images.Where(i => !i.IsFailed && !i.IsRejected).GroupBy(i => i.FilterName);

        foreach (var channel in channels)
        {
            var group = channel.ToList();
            // A channel with only one kept frame is never auto-rejected.
            if (group.Count < 2) continue;

            var toReject = new HashSet<ImageThumbnail>();

            if (_percentHfr is < 100)
            {
                var ranked = group.Where(i => i.CalcHfrNumeric.HasValue)
                    .OrderBy(i => i.CalcHfrNumeric!.Value).ToList();
                // Ten ranked frames at 75% keep ceil(7.5) = 8 and reject the two worst; at 0%
                // Math.Max keeps the single best. Frames lacking the metric are not ranked and no
                // slider rejects them for it.
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentHfr / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            if (_percentFwhm is < 100)
            {
                var ranked = group.Where(i => i.CalcFwhmNumeric.HasValue)
                    .OrderBy(i => i.CalcFwhmNumeric!.Value).ToList();
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentFwhm / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            if (_percentStars is < 100)
            {
                var ranked = group.Where(i => i.CalcStarCountNumeric.HasValue)
                    .OrderByDescending(i => i.CalcStarCountNumeric!.Value).ToList();
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentStars / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            if (_percentEccentricity is < 100)
            {
                var ranked = group.Where(i => i.CalcEccentricityNumeric.HasValue)
                    .OrderBy(i => i.CalcEccentricityNumeric!.Value).ToList();
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentEccentricity / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            if (_percentSqm is < 100)
            {
                var ranked = group.Where(i => i.SqmNumeric.HasValue)
                    .OrderByDescending(i => i.SqmNumeric!.Value).ToList();
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentSqm / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            if (_percentMean is < 100)
            {
                var ranked = group.Where(i => i.MeanNumeric.HasValue)
                    .OrderBy(i => i.MeanNumeric!.Value).ToList();
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentMean / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            if (_percentScore is < 100)
            {
                var ranked = group.Where(i => i.Score.HasValue)
                    .OrderByDescending(i => i.Score!.Value).ToList();
                int cut = Math.Max(1, (int)Math.Ceiling(ranked.Count * _percentScore / 100.0));
                foreach (var i in ranked.Skip(cut)) toReject.Add(i);
            }

            // Only add new rejections from sliders
            foreach (var item in toReject)
            {
                if (!item.IsRejected)
                {
                    item.IsRejected = true;
                    // IsAutoRejected marks the frames this method rejected, so UndoAutoSelect can
                    // lift them without touching manual rejections.
                    item.IsAutoRejected = true;
                    newlyRejected++;
                }
            }
        }

        AutoSelectStatus = newlyRejected > 0 ? $"Rejected {newlyRejected}" : "";
        // This recomputes counts, ranges and the graph once per pass, not once per frame.
        NotifyRejectedCountChanged();
    }

    private void UndoAutoSelect()
    {
        // No notification is raised here; ApplyAutoSelect, which follows in LiveAutoSelect, raises
        // it after re-marking.
        foreach (var item in Images)
        {
            if (item.IsAutoRejected)
            {
                item.IsRejected = false;
                item.IsAutoRejected = false;
            }
        }
    }

    /// <summary>
    /// Re-applies auto-select when any slider changes.
    /// Undo first so opposing moves work in opposite directions.
    /// </summary>
    private void LiveAutoSelect()
    {
        // With no frames there is nothing to rank, so slider moves before a load change only the
        // stored percentages.
        if (Images.Count == 0) return;
        UndoAutoSelect();
        ApplyAutoSelect();
    }

    private void ResetSliders()
    {
        // Each changed assignment runs LiveAutoSelect; the last effective one runs with every
        // slider at 100, which lifts all automatic rejections.
        PercentScore = 100;
        PercentHfr = 100;
        PercentFwhm = 100;
        PercentStars = 100;
        PercentEccentricity = 100;
        PercentSqm = 100;
        PercentMean = 100;
    }

    // ---- File Operations ----

    private void OpenFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Image Folder"
        };

        // A cancelled dialog leaves the current folder loaded.
        if (dialog.ShowDialog() == true)
        {
            LoadFolder(dialog.FolderName);
        }
    }

    /// <summary>Keys being hidden from the graph (series names).</summary>
    public IEnumerable<string> HiddenGraphSeries => _hiddenGraphSeries;

    /// <summary>Restores hidden series from settings.</summary>
    public void RestoreHiddenSeries(IEnumerable<string> hidden)
    {
        // The restored set replaces the current one.
        _hiddenGraphSeries.Clear();
        foreach (var key in hidden)
        {
            // Settings used "Calc HFR" as the key; normalise to "HFR"
            if (key == "Calc HFR")
                _hiddenGraphSeries.Add("HFR");
            else
                _hiddenGraphSeries.Add(key);
        }

        // Only the check boxes are refreshed here; the graph uses the restored set on its next
        // rebuild.
        OnPropertyChanged(nameof(IsGraphMeanVisible));
        OnPropertyChanged(nameof(IsGraphHfrVisible));
        OnPropertyChanged(nameof(IsGraphFwhmVisible));
        OnPropertyChanged(nameof(IsGraphStarsVisible));
        OnPropertyChanged(nameof(IsGraphEccentricityVisible));
        OnPropertyChanged(nameof(IsGraphSqmVisible));
        OnPropertyChanged(nameof(IsGraphScoreVisible));
    }

    /// <summary>
    /// CallerMemberName supplies the calling setter's name, such as IsGraphHfrVisible, so the
    /// matching check box binding is refreshed.
    /// </summary>
    private void SetSeriesVisible(string title, bool visible, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (visible)
            _hiddenGraphSeries.Remove(title);
        else
            _hiddenGraphSeries.Add(title);

        OnPropertyChanged(propertyName);
        // The graph is rebuilt even when the set already held the requested state.
        RebuildGraphModel();
    }

    public bool IsGraphMeanVisible
    {
        get => !_hiddenGraphSeries.Contains("Mean");
        set { SetSeriesVisible("Mean", value); }
    }

    public bool IsGraphHfrVisible
    {
        get => !_hiddenGraphSeries.Contains("HFR");
        set { SetSeriesVisible("HFR", value); }
    }

    public bool IsGraphFwhmVisible
    {
        get => !_hiddenGraphSeries.Contains("FWHM");
        set { SetSeriesVisible("FWHM", value); }
    }

    public bool IsGraphStarsVisible
    {
        get => !_hiddenGraphSeries.Contains("Stars");
        set { SetSeriesVisible("Stars", value); }
    }

    public bool IsGraphEccentricityVisible
    {
        get => !_hiddenGraphSeries.Contains("Eccentricity");
        set { SetSeriesVisible("Eccentricity", value); }
    }

    public bool IsGraphSqmVisible
    {
        get => !_hiddenGraphSeries.Contains("SQM");
        set { SetSeriesVisible("SQM", value); }
    }

    public bool IsGraphScoreVisible
    {
        get => !_hiddenGraphSeries.Contains("Score");
        set { SetSeriesVisible("Score", value); }
    }

    private void RebuildGraphModel()
    {
        // With no frames the graph is cleared and HasGraphData turns false.
        if (Images.Count == 0)
        {
            GraphPlotModel = null;
            return;
        }

        // A fresh model is built on every rebuild; assigning it to GraphPlotModel at the end makes
        // the view pick it up.
        var model = new PlotModel
        {
            Background = OxyPlot.OxyColor.Parse("#1E1E1E"),
            PlotAreaBackground = OxyPlot.OxyColor.Parse("#252526"),
            PlotAreaBorderColor = OxyPlot.OxyColor.Parse("#3F3F46"),
            TextColor = OxyPlot.OxyColor.Parse("#DCDCDC"),
            TitleColor = OxyPlot.OxyColor.Parse("#DCDCDC"),
            Padding = new OxyThickness(8, 8, 8, 8),
        };
        // The legend names each series; it stands outside the plot area so it hides no point.
        model.Legends.Add(new OxyPlot.Legends.Legend { LegendPlacement = OxyPlot.Legends.LegendPlacement.Outside });

        // Helper: min-max normalize a point list to 0..1 (skip NaN entries)
        List<OxyPlot.DataPoint> Normalize(List<OxyPlot.DataPoint> pts)
        {
            // Y values 10, NaN and 30 become 0, NaN and 1; all-equal values become 0.5; a series
            // of only NaN is returned unchanged.
            var valid = pts.Where(p => !double.IsNaN(p.Y)).ToList();
            if (valid.Count == 0) return pts;
            double min = valid.Min(p => p.Y);
            double max = valid.Max(p => p.Y);
            double range = max - min;
            if (range < 1e-10)
                return pts.Select(p => double.IsNaN(p.Y) ? p : new DataPoint(p.X, 0.5)).ToList();
            return pts.Select(p => double.IsNaN(p.Y) ? p : new DataPoint(p.X, (p.Y - min) / range)).ToList();
        }

        // Category (X) axis — ordered by image sort order
        var xAxis = new CategoryAxis
        {
            Position = AxisPosition.Bottom,
            TextColor = OxyPlot.OxyColor.Parse("#888888"),
            TicklineColor = OxyPlot.OxyColor.Parse("#3F3F46"),
            MajorGridlineStyle = OxyPlot.LineStyle.None,
            FontSize = 9,
        };

        // Collect parallel raw data series for normalization
        var meanPts = new List<OxyPlot.DataPoint>();
        var sqmPts = new List<OxyPlot.DataPoint>();
        var hfrPts = new List<OxyPlot.DataPoint>();
        var fwhmPts = new List<OxyPlot.DataPoint>();
        var starsPts = new List<OxyPlot.DataPoint>();
        var eccentricityPts = new List<OxyPlot.DataPoint>();
        var scorePts = new List<OxyPlot.DataPoint>();

        // X is the frame's position in Images, so points line up with the category labels and a
        // clicked point maps back to the same index GraphPointClicked receives.
        for (int idx = 0; idx < Images.Count; idx++)
        {
            var item = Images[idx];
            // Labels use the 1-based SubId from loading, which stays with the frame after sorting.
            xAxis.Labels.Add($"#{item.SubId}");

            // Mean
            meanPts.Add(double.TryParse(item.MeanValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var meanVal)
                ? new DataPoint(idx, meanVal) : new DataPoint(idx, double.NaN));

            // SQM
            sqmPts.Add(double.TryParse(item.SqmValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var sqmVal)
                ? new DataPoint(idx, sqmVal) : new DataPoint(idx, double.NaN));

            // HFR
            hfrPts.Add(double.TryParse(item.CalcHfrValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var hfrVal)
                ? new DataPoint(idx, hfrVal) : new DataPoint(idx, double.NaN));

            // FWHM
            fwhmPts.Add(double.TryParse(item.CalcFwhmValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var fwhmVal)
                ? new DataPoint(idx, fwhmVal) : new DataPoint(idx, double.NaN));

            // Stars
            starsPts.Add(int.TryParse(item.CalcStarCount, out var starVal)
                ? new DataPoint(idx, starVal) : new DataPoint(idx, double.NaN));

            // Eccentricity
            eccentricityPts.Add(double.TryParse(item.CalcEccentricity, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var eccentricityVal)
                ? new DataPoint(idx, eccentricityVal) : new DataPoint(idx, double.NaN));

            // Score
            scorePts.Add(item.Score is not null
                ? new DataPoint(idx, item.Score.Value) : new DataPoint(idx, double.NaN));

            // Rejected band
            if (item.IsRejected)
            {
                // The red band covers ±0.4 around the category, narrower than the ±0.5 filter
                // group bands, so neighbouring rejections stay visually separate.
                var band = new OxyPlot.Annotations.RectangleAnnotation
                {
                    MinimumX = idx - 0.4,
                    MaximumX = idx + 0.4,
                    Fill = OxyPlot.OxyColor.FromAColor(50, OxyPlot.OxyColors.Red),
                    StrokeThickness = 0,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                };
                model.Annotations.Add(band);
            }
        }

        // The Y axis below runs just beyond 0..1 so points at 0 and 1 sit inside the plot rather
        // than on its border; every series binds to it through the "norm" key.
        model.Axes.Add(xAxis);

        // Y-axis 0..1 for normalized traces
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Key = "norm",
            Title = "Normalized Results",
            TitleColor = OxyPlot.OxyColor.Parse("#888888"),
            TitleFontSize = 12,
            Minimum = -0.05,
            Maximum = 1.05,
            TextColor = OxyPlot.OxyColor.Parse("#888888"),
            TicklineColor = OxyPlot.OxyColor.Parse("#3F3F46"),
            MajorGridlineStyle = OxyPlot.LineStyle.Dot,
            MajorGridlineColor = OxyPlot.OxyColor.FromAColor(25, OxyPlot.OxyColors.White),
            MajorStep = 0.25,
            MinorStep = 0.125,
            FontSize = 10,
            StringFormat = "0.##",
        });

        // Add series honoring hidden state
        void AddSeries(List<OxyPlot.DataPoint> points, string title, string color)
        {
            // A series with no value on any frame is left out entirely, legend entry included; SQM
            // disappears this way when no frame has it.
            if (!points.Any(p => !double.IsNaN(p.Y))) return;

            bool hidden = _hiddenGraphSeries.Contains(title);

            // Hidden series: shown in legend but no visible trace
            var baseColor = OxyPlot.OxyColor.Parse(color);
            // A hidden series keeps its title and a faded colour but no markers and zero stroke
            // thickness.
            var line = new LineSeries
            {
                Title = title,
                YAxisKey = "norm",
                Color = hidden ? OxyPlot.OxyColor.FromAColor(90, baseColor) : baseColor,
                MarkerType = hidden ? OxyPlot.MarkerType.None : OxyPlot.MarkerType.Circle,
                MarkerSize = 3,
                MarkerFill = baseColor,
                StrokeThickness = hidden ? 0 : 1.5,
            };

            // A hidden series keeps a legend entry but has no points; its graph check box turns it
            // back on.
            if (!hidden)
                line.Points.AddRange(Normalize(points));

            model.Series.Add(line);
        }

        // Series are added in this order, which sets their order in the legend.
        AddSeries(meanPts, "Mean", "#4FC3F7");
        AddSeries(sqmPts, "SQM", "#81C784");
        AddSeries(hfrPts, "HFR", "#FF7043");
        AddSeries(fwhmPts, "FWHM", "#AB47BC");
        AddSeries(starsPts, "Stars", "#26C6DA");
        AddSeries(eccentricityPts, "Eccentricity", "#EF5350");
        AddSeries(scorePts, "Score", "#FFD54F");

        // Filter grouping: tinted bands with a filter label per group
        string? lastFilter = null;
        OxyColor lastFilterColor = OxyColors.Transparent;
        int groupStart = 0;

        // The loop runs one step past the end; that extra pass sees an empty filter and closes the
        // last group. Filters L, L, R give an L band from -0.5 to 1.5 labelled at 0.5 and an R
        // band from 1.5 to 2.5 labelled at 2.
        for (int idx = 0; idx <= Images.Count; idx++)
        {
            var item = idx < Images.Count ? Images[idx] : null;
            var filter = item?.FilterName ?? "";

            if (filter != lastFilter)
            {
                // Close previous group band
                if (!string.IsNullOrEmpty(lastFilter))
                {
                    var groupBand = new OxyPlot.Annotations.RectangleAnnotation
                    {
                        MinimumX = groupStart - 0.5,
                        MaximumX = idx - 0.5,
                        Fill = OxyPlot.OxyColor.FromAColor(20, lastFilterColor),
                        StrokeThickness = 0,
                        Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    };
                    model.Annotations.Add(groupBand);

                    // Label at the group's midpoint near the top of the plot area
                    double labelX = (groupStart + idx - 1) / 2.0;
                    var labelAnnotation = new OxyPlot.Annotations.TextAnnotation
                    {
                        TextPosition = new DataPoint(labelX, 0.97),
                        Text = lastFilter,
                        TextColor = OxyPlot.OxyColor.FromAColor(160, lastFilterColor),
                        FontSize = 10,
                        FontWeight = 700,
                        StrokeThickness = 0,
                        Padding = new OxyThickness(0),
                    };
                    model.Annotations.Add(labelAnnotation);

                    // Separator line between groups
                    if (idx < Images.Count && !string.IsNullOrEmpty(filter))
                    {
                        var separator = new OxyPlot.Annotations.LineAnnotation
                        {
                            Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                            X = idx - 0.5,
                            Color = OxyPlot.OxyColor.FromAColor(50, OxyPlot.OxyColors.White),
                            StrokeThickness = 1,
                            LineStyle = OxyPlot.LineStyle.Dash,
                            Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                        };
                        model.Annotations.Add(separator);
                    }
                }

                lastFilter = filter;
                groupStart = idx;

                // The group colour comes from the first frame's FilterColor when it is a
                // SolidColorBrush, otherwise a neutral grey.
                if (idx < Images.Count)
                {
                    // Determine group color from filter name
                    if (Images[idx].FilterColor is System.Windows.Media.SolidColorBrush brush)
                        lastFilterColor = OxyPlot.OxyColor.FromRgb(brush.Color.R, brush.Color.G, brush.Color.B);
                    else
                        lastFilterColor = OxyPlot.OxyColor.FromRgb(150, 150, 150);
                }
            }
        }

        GraphPlotModel = model;
    }

    // ---- Blink ----

    private async void StartBlink()
    {
        // Blinking needs at least two frames; the command's CanExecute also checks this.
        if (Images.Count < 2) return;

        // A loop still running from an earlier start is cancelled, so only one loop advances the
        // selection.
        _blinkCts?.Cancel();
        _blinkCts = new CancellationTokenSource();
        var ct = _blinkCts.Token;

        IsBlinking = true;
        _blinkIndex = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Selection changes happen through the dispatcher because the thumbnails are bound
                // to the view.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // If Images shrank between ticks, the index restarts at 0 instead of running
                    // past the end.
                    if (_blinkIndex >= Images.Count) _blinkIndex = 0;
                    foreach (var item in Images)
                        item.IsSelected = false;
                    Images[_blinkIndex].IsSelected = true;
                    SelectedImage = Images[_blinkIndex];
                    _blinkIndex = (_blinkIndex + 1) % Images.Count;
                });

                // The interval is read on every tick, so a changed BlinkIntervalMs applies from
                // the next frame; cancellation ends the delay with OperationCanceledException,
                // which ends the loop.
                await Task.Delay(BlinkIntervalMs, ct);
            }
        }
        catch (OperationCanceledException) { /* normal */ }
        finally
        {
            // The flag is cleared however the loop ends.
            IsBlinking = false;
        }
    }

    private void StopBlink()
    {
        _blinkCts?.Cancel();
        // The flag drops at once rather than waiting for the loop to notice the cancellation.
        IsBlinking = false;
    }

    private void NavigateNext()
    {
        if (Images.Count == 0) return;
        // With no selection current is -1, so the first press shows frame 0; from the last frame
        // it wraps to 0.
        int current = SelectedImage is not null ? Images.IndexOf(SelectedImage) : -1;
        int next = (current + 1) % Images.Count;
        SelectedImage = Images[next];
        foreach (var item in Images) item.IsSelected = false;
        Images[next].IsSelected = true;
    }

    private void NavigatePrev()
    {
        if (Images.Count == 0) return;
        // With no selection current is 0, so the first press shows the last frame; from frame 0 it
        // wraps to the last.
        int current = SelectedImage is not null ? Images.IndexOf(SelectedImage) : 0;
        int prev = (current - 1 + Images.Count) % Images.Count;
        SelectedImage = Images[prev];
        foreach (var item in Images) item.IsSelected = false;
        Images[prev].IsSelected = true;
    }

    // ---- Thumbnail loading ----

    /// <summary>
    /// Loads the first image synchronously to compute reference stretch params,
    /// then all remaining images concurrently with that stretch.
    /// Ensures every thumbnail has consistent pixel mapping (stars recognizable).
    /// </summary>
    public async void LoadFolder(string folderPath)
    {
        // Any earlier load, analysis or size reload is cancelled first, so none of them writes
        // into the new collection.
        _loadCts?.Cancel();
        _calcCts?.Cancel();
        _reloadCts?.Cancel();
        IsCalculating = false;
        AnalyzeButtonText = "Analyze";
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        // Blinking stops, the collection empties and the reject count, ranges and graph are
        // refreshed before any file is read.
        StopBlink();
        Images.Clear();
        _lastGraphClickedIndex = -1;
        SelectedImage = null;
        NotifyRejectedCountChanged();
        FolderPath = folderPath;
        IsLoading = true;
        IsAnalysisComplete = false;
        LoadedCount = 0;

        // Enumerate files
        string[] files;
        try
        {
            // Files are named in case-insensitive order, which fixes the SubId each frame keeps
            // for the rest of the session.
            files = Directory.GetFiles(folderPath)
                .Where(f => ImageLoader.IsSupportedFile(f))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex)
        {
            // An unreadable folder leaves the collection empty and ends the load.
            StatusText = $"Error reading folder: {ex.Message}";
            IsLoading = false;
            return;
        }

        TotalCount = files.Length;

        if (files.Length == 0)
        {
            StatusText = "No FITS or XISF files found in this folder.";
            IsLoading = false;
            return;
        }

        StatusText = $"Loading {files.Length} images...";

        // Create thumbnail items first (shows "Loading..." state)
        for (int i = 0; i < files.Length; i++)
        {
            // A newer load cancels this one; it returns without touching the collection, which the
            // newer load now owns.
            if (ct.IsCancellationRequested) return;
            // SubId counts from 1 in file order.
            var item = new ImageThumbnail(files[i]) { SubId = i + 1 };
            Images.Add(item);
        }

        // The size and factor are captured once; the size is compared with _thumbnailSize at the
        // end to detect a change made during loading.
        var factor = _stretchFactor;
        int size = _thumbnailSize;

        // Step 1: Load first image synchronously to compute consistent stretch params
        StatusText = "Computing stretch from first image...";
        _referenceStretch = null;
        _referenceImageData = null;

        var firstItem = Images[0];
        // The token passed to Task.Run only keeps a task from starting; the file read itself runs
        // to its end and the result is checked afterwards.
        var refData = await Task.Run(() => ImageLoader.LoadImageData(firstItem.FilePath, size), ct);
        // An unreadable file is marked failed and the next one still loading takes its place.
        while (!ct.IsCancellationRequested && (refData is null || refData.Pixels.Length == 0)
               && Images.Any(i => i.IsLoading && i != firstItem))
        {
            firstItem.IsLoading = false;
            firstItem.IsFailed = true;
            LoadedCount++;
            // The next frame still loading becomes the reference candidate; each failed candidate
            // counts toward LoadedCount.
            firstItem = Images.First(i => i.IsLoading);
            refData = await Task.Run(() => ImageLoader.LoadImageData(firstItem.FilePath, size), ct);
        }

        // After a cancellation during the reference search nothing more is written.
        if (ct.IsCancellationRequested) return;

        if (refData is not null && refData.Pixels.Length > 0)
        {
            _referenceImageData = refData;
            // The stretch parameters are computed once here and shared by every later thumbnail in
            // this load.
            _referenceStretch = AutoStretch.ComputeParams(refData, factor);
            var refBitmap = await Task.Run(() =>
                AutoStretch.ApplyStretch(refData, _referenceStretch), ct);

            firstItem.RawData = refData;
            firstItem.Thumbnail = refBitmap;
            firstItem.PopulateMetadata();
            firstItem.IsLoading = false;
            // The reference frame counts as loaded like any other.
            LoadedCount++;
        }
        else
        {
            firstItem.IsLoading = false;
            firstItem.IsFailed = true;
            LoadedCount++;
        }

        // If no file can be read, the load stops here, with every item in its failed
        // state.
        if (_referenceStretch is null)
        {
            // Without a reference stretch the other frames can't be rendered, so loading ends
            // here.
            StatusText = "Failed to compute stretch from first image.";
            IsLoading = false;
            return;
        }

        // Step 2: Load remaining images concurrently, all using the reference stretch
        StatusText = $"Stretching {files.Length} images with consistent params...";
        var stretchParams = _referenceStretch;
        // Half the logical processors, at least one: 8 give 4, 1 gives 1.
        int concurrency = Math.Max(1, Environment.ProcessorCount / 2);
        // The semaphore lives until the method returns, after every task has finished in
        // Task.WhenAll.
        using var semaphore = new SemaphoreSlim(concurrency);

        // Load remaining images in parallel — no Task.Delay, let them run at full speed
        var imageTasks = Images.Where(i => i.IsLoading).ToList().Select(async item =>
        {
            // Only frames still marked as loading are queued, so the reference frame and frames
            // already failed are skipped.
            await semaphore.WaitAsync(ct);
            try
            {
                if (ct.IsCancellationRequested) return;

                // Reading and stretching run off the UI thread; an empty or unreadable file
                // returns a pair of nulls instead of throwing.
                var (data, bitmap) = await Task.Run(() =>
                {
                    var loaded = ImageLoader.LoadImageData(item.FilePath, size);
                    if (loaded is null || loaded.Pixels.Length == 0)
                        return ((ImageData?)null, (BitmapSource?)null);

                    var thumb = AutoStretch.ApplyStretch(loaded, stretchParams);
                    return (loaded, thumb);
                }, ct);

                // Results are written on the UI thread, and a cancelled load drops them instead of
                // writing them.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    item.RawData = data;
                    item.Thumbnail = bitmap;
                    item.PopulateMetadata();
                    item.IsLoading = false;
                    // A null result marks the frame failed; it still counts toward LoadedCount so
                    // progress reaches the total.
                    item.IsFailed = data == null;
                    LoadedCount++;
                });
            }
            catch (OperationCanceledException) { /* cancelled */ }
            catch
            {
                // Any other exception also marks the frame failed and counts it.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    item.IsLoading = false;
                    item.IsFailed = true;
                    LoadedCount++;
                });
            }
            finally
            {
                semaphore.Release();
            }
        });

        try
        {
            // Cancellation ends the wait quietly; the token is checked right after.
            await Task.WhenAll(imageTasks);
        }
        catch (OperationCanceledException) { /* task group cancelled — that's fine */ }

        if (ct.IsCancellationRequested) return;

        // Failed frames stay in the collection and are named in the status.
        int failedCount = Images.Count(i => i.IsFailed);
        string failedSuffix = failedCount > 0 ? $" ({failedCount} failed)" : "";
        StatusText = $"Loaded {Images.Count} images{failedSuffix} from {Path.GetFileName(folderPath)}";
        IsLoading = false;
        // A size change during the load was held back; the frames are reloaded at that size now.
        if (size != _thumbnailSize) ReloadAllAtNewSize();

        // Sort by filter name so channels are grouped on load
        _currentSort = "Filter";
        // The field is written directly and the sort called explicitly, so a sort happens even
        // when "Filter" was already the criterion and the setter would do nothing.
        OnPropertyChanged(nameof(CurrentSort));
        ApplySort();

        // Compute scores and ranges now that all images are loaded (even without star detection)
        RecalculateScores();
        // Scores and ranges are computed from metadata alone first; RunCalculations then adds star
        // metrics and computes them again.
        UpdateRanges();

        // Run analysis automatically after all images are loaded
        RunCalculations();
    }

    // ---- Size change / Restretch ----

    /// <summary>
    /// Reloads all images at the current thumbnail size using the reference stretch.
    /// Called when thumbnail size slider changes.
    /// </summary>
    private async void ReloadAllAtNewSize()
    {
        // A load in progress keeps its own size and reloads at the new one when it ends. A later
        // size change cancels an earlier reload, so the last size wins.
        if (IsLoading) return;
        // The earlier reload is cancelled and stops writing at its next token check.
        _reloadCts?.Cancel();
        _reloadCts = new CancellationTokenSource();
        var ct = _reloadCts.Token;
        // Failed frames are skipped; the first frame of the snapshot becomes the new reference.
        var itemsSnapshot = Images
            .Where(i => !i.IsFailed)
            .ToList();
        if (itemsSnapshot.Count == 0) return;

        var size = _thumbnailSize;
        var factor = _stretchFactor;
        StatusText = $"Reloading at {size}px...";

        // Compute first image stretch for consistency
        var firstItem = itemsSnapshot[0];
        // No token is passed, so the read always runs and cancellation is checked once it returns.
        var refData = await Task.Run(() => ImageLoader.LoadImageData(firstItem.FilePath, size));
        if (ct.IsCancellationRequested) return;
        // An unreadable reference leaves every frame at its old size.
        if (refData is null || refData.Pixels.Length == 0) return;

        _referenceImageData = refData;
        _referenceStretch = AutoStretch.ComputeParams(refData, factor);
        var stretchParams = _referenceStretch;

        var refBitmap = await Task.Run(() => AutoStretch.ApplyStretch(refData, stretchParams));
        if (ct.IsCancellationRequested) return;

        // Only pixel data and thumbnail are replaced; metadata and analysis results stay as they
        // were.
        firstItem.RawData = refData;
        firstItem.Thumbnail = refBitmap;

        int concurrency = Math.Max(1, Environment.ProcessorCount / 2);
        using var semaphore = new SemaphoreSlim(concurrency);
        var tasks = itemsSnapshot.Skip(1).Select(async item =>
        {
            // Up to half the logical processors reload at once, the same limit as loading.
            await semaphore.WaitAsync();
            try
            {
                var (data, thumb) = await Task.Run(() =>
                {
                    var loaded = ImageLoader.LoadImageData(item.FilePath, size);
                    if (loaded is null || loaded.Pixels.Length == 0)
                        return ((ImageData?)null, (BitmapSource?)null);
                    return (loaded, AutoStretch.ApplyStretch(loaded, stretchParams));
                });
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // A newer reload has taken over, so this result is dropped.
                    if (ct.IsCancellationRequested) return;
                    item.RawData = data;
                    item.Thumbnail = thumb;
                });
            }
            finally { semaphore.Release(); }
        });
        // The status changes only if no newer reload started in the meantime.
        await Task.WhenAll(tasks);
        if (ct.IsCancellationRequested) return;
        StatusText = $"{Images.Count} images at {size}px";
    }

    /// <summary>
    /// Moves rejected image files into a "rejected" subfolder, then reloads the folder.
    /// </summary>
    private void RejectImages()
    {
        // The rejected subfolder sits inside the loaded folder, so the next load doesn't list the
        // moved files.
        var toRemove = Images.Where(i => i.IsRejected).ToList();
        if (toRemove.Count == 0 || _folderPath is null)
            return;

        var rejectedDir = Path.Combine(_folderPath, "rejected");
        try
        {
            if (!Directory.Exists(rejectedDir))
                Directory.CreateDirectory(rejectedDir);

            int moved = 0;
            foreach (var img in toRemove)
            {
                var dest = Path.Combine(rejectedDir, img.FileName);
                // If file already exists, append a unique suffix
                if (File.Exists(dest))
                {
                    var nameNoExt = Path.GetFileNameWithoutExtension(img.FileName);
                    var ext = Path.GetExtension(img.FileName);
                    int counter = 1;
                    // If "a.fits" already exists, the names "a_1.fits", "a_2.fits" and so on are
                    // tried until one is free.
                    while (File.Exists(dest))
                    {
                        dest = Path.Combine(rejectedDir, $"{nameNoExt}_{counter}{ext}");
                        counter++;
                    }
                }
                // File.Move throws if the source is missing or locked; the catch below then ends
                // the loop.
                File.Move(img.FilePath, dest);
                moved++;
            }

            StatusText = $"Moved {moved} rejected image{(moved != 1 ? "s" : "")} to \\rejected";
        }
        catch (Exception ex)
        {
            // Files moved before the exception stay in the subfolder, the message is shown and no
            // reload happens.
            StatusText = $"Error moving files: {ex.Message}";
            return;
        }

        // Reload the folder to refresh the collection
        LoadFolder(_folderPath);
    }

    /// <summary>
    /// Re-stretches all loaded images using the reference stretch params.
    /// Images keep their pixel data; only the display bitmap is regenerated.
    /// If no reference image is available, uses params from the first loaded image.
    /// </summary>
    private async void RestretchAll()
    {
        // Snapshot the items to avoid cross-thread access on the live collection
        var itemsSnapshot = Images.ToList();
        // Frames without pixel data, such as failed ones, are skipped.
        var items = itemsSnapshot.Where(i => i.RawData is not null).ToList();
        if (items.Count == 0) return;

        // The factor is captured once so every frame in this pass uses the same value.
        var factor = _stretchFactor;
        StatusText = "Re-stretching...";

        // Use reference image data for consistent stretch, or first image as fallback
        var refData = _referenceImageData ?? items[0].RawData!;

        // Compute stretch params once on the reference
        _referenceStretch = AutoStretch.ComputeParams(refData, factor);
        // The parameters are computed once on the UI thread and shared by every task.
        var stretchParams = _referenceStretch;

        int concurrency = Math.Max(1, Environment.ProcessorCount / 2);
        using var semaphore = new SemaphoreSlim(concurrency);

        var tasks = items.Select(async item =>
        {
            await semaphore.WaitAsync();

            try
            {
                var data = item.RawData;

                // Each bitmap is built from the frame's kept pixels, so no file is read.
                var bitmap = await Task.Run(() => AutoStretch.ApplyStretch(data!, stretchParams));

                // Thumbnails are set on the UI thread because they are bound to the view.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    item.Thumbnail = bitmap;
                });
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
        // The status is updated once every frame has a new bitmap.
        StatusText = $"Stretch: {factor:F1}x — {Images.Count} images";
    }
}
