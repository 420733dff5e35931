// Stand-in for OxyPlot's WPF PlotView, which no registry here serves. Written from this
// program's callers: a control with a bindable Model that draws the model through the
// OxyPlot.SkiaSharp PNG exporter at the control's own size (96 dpi, so one pixel is one
// device-independent unit) and draws it again when the model or the size changes. Rendering at
// that size leaves the model's PlotArea and axis transforms in the control's coordinates.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;

namespace OxyPlot.Wpf;

public class PlotView : FrameworkElement
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (Model is null || width <= 0 || height <= 0) return;

        using var stream = new MemoryStream();
        new PngExporter { Width = width, Height = height, Dpi = 96 }.Export(Model, stream);
        stream.Position = 0;
        var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        drawingContext.DrawImage(image, new Rect(0, 0, width, height));
    }
}
