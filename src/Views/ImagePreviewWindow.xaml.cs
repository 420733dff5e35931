/*
 * Shows one thumbnail's image at higher resolution in its own window, with stat badges, a stretch
 * slider, zoom and drag-panning. The constructor fills the header and badges from the thumbnail.
 * On Loaded, the image is decoded off the UI thread, stretched, shown, and then fitted to the
 * window once layout has run. Fit, the 100% button and the mouse wheel all share _zoomLevel, which
 * drives ImageScale. The pan fields hold the drag's starting state between the mouse down, move
 * and up handlers. Slider changes re-render from _highResData and are ignored until loading
 * succeeds.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using JALVOTRO.Blinker.PC.Services;
using JALVOTRO.Blinker.PC.ViewModels;

namespace JALVOTRO.Blinker.PC.Views;

public partial class ImagePreviewWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    private readonly ImageThumbnail _thumbnail;
    /// <summary>
    /// When this is null, the slider multiplier is always used, even at 1.0.
    /// </summary>
    private readonly StretchParams? _referenceStretch;
    /// <summary>
    /// Stays null until a load succeeds, and the stretch handlers return early while it is null.
    /// </summary>
    private ImageData? _highResData;

    /// <summary>
    /// Scale factor shared by FitToWindow, SetZoom and the wheel handler. SetZoom and the wheel
    /// clamp it to 0.05–5.0, but the fit value is not clamped.
    /// </summary>
    private double _zoomLevel = 1.0;
    /// <summary>
    /// Pointer position and scroll offsets captured at mouse down, so that each move is measured
    /// from the drag start rather than from the previous move.
    /// </summary>
    private Point _panStart;
    private double _panHOffset;
    private double _panVOffset;
    private bool _isPanning;

    public ImagePreviewWindow(ImageThumbnail thumbnail, StretchParams? referenceStretch)
    {
        InitializeComponent();

        _thumbnail = thumbnail;
        _referenceStretch = referenceStretch;

        // Dark title bar
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int value = 1;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, 4);
        };

        // Header
        Title = $"Preview — #{thumbnail.SubId} {thumbnail.FileName}";
        SubIdText.Text = $"#{thumbnail.SubId}";
        FileNameText.Text = thumbnail.FileName;

        // Stat row
        if (thumbnail.HasMean)
        {
            MeanRun.Text = thumbnail.MeanValue;
            MeanBadge.Visibility = Visibility.Visible;
        }
        if (thumbnail.HasHfr)
        {
            HfrLabelRun.Text = $"{thumbnail.HfrLabel} ";
            HfrRun.Text = thumbnail.HfrValue;
            HfrBadge.Visibility = Visibility.Visible;
        }
        if (thumbnail.HasSqm)
        {
            SqmRun.Text = thumbnail.SqmValue;
            SqmBadge.Visibility = Visibility.Visible;
        }
        if (thumbnail.HasCalcStats)
        {
            CalcHfrRun.Text = thumbnail.CalcHfrValue;
            CalcHfrBadge.Visibility = Visibility.Visible;
            FwhmRun.Text = thumbnail.CalcFwhmValue;
            FwhmBadge.Visibility = Visibility.Visible;
            StarsRun.Text = thumbnail.CalcStarCount;
            StarsBadge.Visibility = Visibility.Visible;
            EccRun.Text = thumbnail.CalcEccentricity;
            EccBadge.Visibility = Visibility.Visible;
        }

        Loaded += async (_, _) => await LoadHighResAsync();
    }

    private async Task LoadHighResAsync()
    {
        LoadingText.Visibility = Visibility.Visible;

        // Decoding runs on the thread pool, and the code after the await continues on the UI
        // thread. A null result or an empty pixel array shows the failure text, leaves it visible
        // and returns.
        var data = await Task.Run(() => ImageLoader.LoadImageData(_thumbnail.FilePath, 2000));
        if (data == null || data.Pixels.Length == 0)
        {
            LoadingText.Text = "Failed to load image.";
            return;
        }

        _highResData = data;
        // The bitmap is rendered before the loading text is hidden, so FitToWindow later finds
        // PreviewImage.Source set.
        ApplyCurrentStretch();
        LoadingText.Visibility = Visibility.Collapsed;

        DimText.Text = $"{data.OriginalWidth}x{data.OriginalHeight}";
        DimBadge.Visibility = Visibility.Visible;

        // Fit once layout has settled
        await Dispatcher.InvokeAsync(FitToWindow, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyCurrentStretch()
    {
        if (_highResData == null) return;
        // Slider values within 0.05 of 1.0 (roughly 0.96 to 1.04) count as the default and use the
        // reference stretch.
        double mult = StretchSlider.Value;

        BitmapSource bmp;
        // When at 1.0 (default), use reference stretch for comparable brightness
        if (_referenceStretch != null && Math.Abs(mult - 1.0) < 0.05)
        {
            bmp = AutoStretch.ApplyStretch(_highResData, _referenceStretch);
        }
        else
        {
            bmp = AutoStretch.CreateStretchedBitmap(_highResData, mult);
        }

        PreviewImage.Source = bmp;
    }

    private void StretchSlider_ValueChanged(object sender,
        System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_highResData == null) return;
        // The label is only updated after loading, because of the early return; for example, 2.04
        // shows as "2.0x".
        StretchText.Text = $"{StretchSlider.Value:F1}x";
        ApplyCurrentStretch();
    }

    private void FitToWindow()
    {
        if (PreviewImage.Source is not BitmapSource bmp) return;

        double viewW = ImageScroller.ActualWidth;
        double viewH = ImageScroller.ActualHeight;
        // Before layout the sizes can be zero, and the fit is then skipped rather than dividing by
        // zero.
        if (viewW <= 0 || viewH <= 0) return;

        double scaleX = viewW / bmp.PixelWidth;
        double scaleY = viewH / bmp.PixelHeight;
        // The smaller axis ratio makes the whole image fit, with a 5% margin. For example, an
        // 800x600 viewport and a 2000x1000 image give 0.4 and 0.6, so the zoom is 0.4 × 0.95 =
        // 0.38.
        _zoomLevel = Math.Min(scaleX, scaleY) * 0.95;

        ImageScale.ScaleX = _zoomLevel;
        ImageScale.ScaleY = _zoomLevel;
        ZoomText.Text = "Fit";
    }

    private void SetZoom(double level)
    {
        // For example, a request of 6.0 becomes 5.0 and 0.01 becomes 0.05.
        _zoomLevel = Math.Clamp(level, 0.05, 5.0);
        ImageScale.ScaleX = _zoomLevel;
        ImageScale.ScaleY = _zoomLevel;
        ZoomText.Text = $"{_zoomLevel * 100:F0}%";
    }

    private void FitZoom_Click(object sender, RoutedEventArgs e) => FitToWindow();
    private void FullZoom_Click(object sender, RoutedEventArgs e) => SetZoom(1.0);

    private void ImageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta counts: each wheel event multiplies or divides the zoom by 1.15,
        // whatever its magnitude.
        double factor = e.Delta > 0 ? 1.15 : 1 / 1.15;
        double oldZoom = _zoomLevel;
        // At a limit the clamp makes newZoom equal oldZoom, so the ratio is 1 and the view stays
        // put.
        double newZoom = Math.Clamp(oldZoom * factor, 0.05, 5.0);

        // Mouse position relative to viewport
        var mousePos = e.GetPosition(ImageScroller);

        // Extent/viewport are measured at the CURRENT scale; gather them first
        double extW = ImageScroller.ExtentWidth;    // = imageW * oldZoom
        double extH = ImageScroller.ExtentHeight;   // = imageH * oldZoom
        double vpW = ImageScroller.ViewportWidth;
        double vpH = ImageScroller.ViewportHeight;

        // When content is smaller than viewport, centering shifts the origin
        // by (vp - ext) / 2 — we must account for it or the math drifts.
        double oldCenterX = Math.Max(0, (vpW - extW) / 2.0);
        double oldCenterY = Math.Max(0, (vpH - extH) / 2.0);

        // Image-space coordinate of the mouse (at the current zoom)
        double imgX = (ImageScroller.HorizontalOffset + mousePos.X - oldCenterX);
        // These coordinates are in scaled content units at the old zoom, not raw image pixels.
        // That is why they are multiplied by the ratio below.
        double imgY = (ImageScroller.VerticalOffset + mousePos.Y - oldCenterY);

        // Scale ratio for this single wheel tick
        double ratio = newZoom / oldZoom;

        // Apply new zoom
        _zoomLevel = newZoom;
        ImageScale.ScaleX = _zoomLevel;
        ImageScale.ScaleY = _zoomLevel;
        ZoomText.Text = $"{_zoomLevel * 100:F0}%";

        // Force layout update so ScrollViewer has the new ExtentWidth/Height
        ImageScroller.UpdateLayout();

        // Recompute the centering offset at the NEW zoom (smaller when zooming out)
        double newCenterX = Math.Max(0, (ImageScroller.ViewportWidth - ImageScroller.ExtentWidth) / 2.0);
        double newCenterY = Math.Max(0, (ImageScroller.ViewportHeight - ImageScroller.ExtentHeight) / 2.0);

        // Put image point under the cursor: new_offset = img_position * ratio - mouse_pos + center_offset
        double newOffsetX = imgX * ratio - mousePos.X + newCenterX;
        // With offset 100, mouse at 50, no centering and zoom going from 1.0 to 1.15, imgX is 150
        // and the new offset is 150 × 1.15 − 50 = 122.5, which keeps the same image point under
        // the cursor.
        double newOffsetY = imgY * ratio - mousePos.Y + newCenterY;

        ImageScroller.ScrollToHorizontalOffset(newOffsetX);
        ImageScroller.ScrollToVerticalOffset(newOffsetY);

        e.Handled = true;
    }

    private void ImageScroller_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Any left press inside the scroller starts a pan. Capturing the mouse keeps the move and
        // up events coming even when the pointer leaves the scroller.
        _isPanning = true;
        _panStart = e.GetPosition(ImageScroller);
        _panHOffset = ImageScroller.HorizontalOffset;
        _panVOffset = ImageScroller.VerticalOffset;
        ImageScroller.CaptureMouse();
        ImageScroller.Cursor = Cursors.Hand;
        e.Handled = true;
    }

    private void ImageScroller_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning) return;
        var p = e.GetPosition(ImageScroller);
        double dx = p.X - _panStart.X;
        double dy = p.Y - _panStart.Y;
        // Offsets move opposite to the drag, so the content follows the cursor: dragging 30 units
        // right lowers the horizontal offset by 30.
        ImageScroller.ScrollToHorizontalOffset(_panHOffset - dx);
        ImageScroller.ScrollToVerticalOffset(_panVOffset - dy);
    }

    private void ImageScroller_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A button up with no pan in progress, such as a press that began outside the scroller, is
        // ignored.
        if (!_isPanning) return;
        _isPanning = false;
        ImageScroller.ReleaseMouseCapture();
        ImageScroller.Cursor = Cursors.Arrow;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
            Close();
    }
}
