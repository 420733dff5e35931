/*
 * Runs the main window: it creates the view model, binds it as DataContext, restores and saves
 * window placement and hidden graph series, and passes user input to the view model. A click on
 * the graph is turned into an image index through the plot's category axis. A click on a thumbnail
 * toggles rejection, and a shift-click rejects a whole range that starts at the last clicked tile.
 * Dropping a folder, or a file from a folder, loads that folder. The shift-click anchor
 * _lastClickedIndex is set by tile clicks and cleared whenever the Images collection resets.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using JALVOTRO.Blinker.PC.Services;
using JALVOTRO.Blinker.PC.ViewModels;
using JALVOTRO.Blinker.PC.Views;

namespace JALVOTRO.Blinker.PC;

public partial class MainWindow : Window
{
    private readonly SubInspectorViewModel _viewModel;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    public MainWindow()
    {
        _viewModel = new SubInspectorViewModel();
        InitializeComponent();
        DataContext = _viewModel;
        // Clearing Images (a load or a sort) drops the shift-click anchor, whose index is then stale.
        _viewModel.Images.CollectionChanged += (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                _lastClickedIndex = -1;
        };

        // Restore window placement and persisted series visibility
        var placement = WindowSettings.Restore(this);
        // Restore can return null when no placement was saved, and the property pattern then skips
        // restoring the series.
        if (placement?.HiddenGraphSeries is { } series)
            _viewModel.RestoreHiddenSeries(series);

        // Dark title bar
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int value = 1;
            // A value of 1 turns the attribute on, and 4 is the byte size of the int being passed.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, 4);
        };

        // Save placement and series visibility on close
        Closing += (_, _) => WindowSettings.Save(this, _viewModel.HiddenGraphSeries);

        // Check for updates in background
        Loaded += async (_, _) =>
        {
            // Any failure of the update check is caught here, so it never escapes the async Loaded
            // handler.
            try { await UpdateChecker.CheckForUpdatesAsync(); } catch { }
        };
    }

    private void GraphPlotView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var model = _viewModel.GraphPlotModel;
        if (model == null) return;

        // Without a category axis there is no mapping from an x pixel to an image index, so the
        // click is left to the plot.
        var categoryAxis = model.Axes.OfType<OxyPlot.Axes.CategoryAxis>().FirstOrDefault();
        if (categoryAxis == null) return;

        var position = e.GetPosition(GraphPlotView);

        if (!model.PlotArea.Contains(position.X, position.Y))
            return;

        // InverseTransform gives a fractional category position, and rounding picks the nearest
        // image: 2.4 becomes 2 and 2.6 becomes 3.
        var dataX = categoryAxis.InverseTransform(position.X);
        int index = (int)Math.Round(dataX);

        // A position left of the first category or right of the last one maps to no image and is
        // ignored.
        if (index < 0 || index >= _viewModel.Images.Count) return;

        bool shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        _viewModel.GraphPointClicked(index, shiftHeld);

        // ContainerFromIndex returns null when the tile's container has not been generated, so
        // scrolling it into view is skipped then.
        if (ImageItemsControl.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement container)
            container.BringIntoView();

        // The event is marked handled so that the plot view does not process this click any
        // further.
        e.Handled = true;
    }

    /// <summary>
    /// Anchor for shift-click ranges, or -1 when there is none; the graph click handler does not
    /// move it.
    /// </summary>
    private int _lastClickedIndex = -1;

    private void Tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ImageThumbnail thumbnail)
        {
            int currentIndex = _viewModel.Images.IndexOf(thumbnail);

            // A range needs both an anchor and a different tile. Otherwise the click is a plain
            // toggle, even with shift held.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _lastClickedIndex >= 0 && _lastClickedIndex != currentIndex)
            {
                // Reject every image between the last clicked one and this one
                int start = Math.Min(_lastClickedIndex, currentIndex);
                int end = Math.Max(_lastClickedIndex, currentIndex);
                // Both ends are included, and images that are already rejected are left alone, so
                // a range never un-rejects. For example, an anchor at 3 and a shift-click at 7
                // reject tiles 3 through 7.
                for (int i = start; i <= end; i++)
                {
                    if (!_viewModel.Images[i].IsRejected)
                        _viewModel.Images[i].ToggleRejected();
                }
            }
            else
            {
                thumbnail.ToggleRejected();
            }

            // The anchor moves to this tile after a range as well, so the next shift-click extends
            // from here.
            _lastClickedIndex = currentIndex;
            // Tiles are toggled directly on the thumbnails, so the view model is told afterwards
            // to refresh its rejected count.
            _viewModel.NotifyRejectedCountChanged();
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var data = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only the first dropped path is checked: a folder, or a file whose folder is loaded.
            if (data is { Length: > 0 } &&
                (Directory.Exists(data[0]) || File.Exists(data[0])))
            {
                e.Effects = DragDropEffects.Copy;
                // The overlay stays visible until Window_Drop or OnDragLeave collapses it.
                DropOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // The overlay is hidden before the data is checked, so it closes even when the drop loads
        // nothing.
        DropOverlay.Visibility = Visibility.Collapsed;
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var data = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (data is { Length: > 0 })
            {
                var path = data[0];
                if (Directory.Exists(path))
                    _viewModel.LoadFolder(path);
                else if (File.Exists(path))
                {
                    // GetDirectoryName returns null for a root path, and in that case nothing is
                    // loaded.
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null) _viewModel.LoadFolder(dir);
                }
            }
        }
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private void HelpPopupClose_Click(object sender, RoutedEventArgs e)
    {
        HelpToggle.IsChecked = false;
    }

    /// <summary>Opens an image preview window when the magnify button on a thumbnail is clicked.</summary>
    private void MagnifyButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ImageThumbnail thumb)
            return;

        // The reference stretch is passed so that the preview can show the same brightness as the
        // thumbnails at the default slider value.
        var preview = new ImagePreviewWindow(thumb, _viewModel.ReferenceStretch);
        preview.Show();
        e.Handled = true;
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default handler; on .NET Core it
        // defaults to false.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
