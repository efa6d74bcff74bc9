// Stand-in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart (that package is not served here):
// a WPF element with the chart properties the views bind, which draws them with the served
// LiveChartsCore.SkiaSharpView's SKCartesianChart into an image of the element's size and shows it.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty =
        Register(nameof(Series), typeof(IEnumerable<ISeries>));

    public static readonly DependencyProperty XAxesProperty =
        Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>));

    public static readonly DependencyProperty YAxesProperty =
        Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>));

    public static readonly DependencyProperty LegendPositionProperty =
        Register(nameof(LegendPosition), typeof(LegendPosition), LegendPosition.Hidden);

    private readonly SKCartesianChart _chart = new();
    private ImageSource? _image;

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => (LegendPosition)GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    /// <summary>
    /// Redraws only when a property is given a new value or the size changes. The library's chart
    /// also follows changes inside the bound series collections, which this stub does not watch.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? defaultValue = null) =>
        DependencyProperty.Register(name, type, typeof(CartesianChart),
            new FrameworkPropertyMetadata(defaultValue, (d, _) => ((CartesianChart)d).Redraw()));

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_image != null)
            drawingContext.DrawImage(_image, new Rect(RenderSize));
    }

    /// <summary>
    /// Hands the bound series and axes to the in-memory chart and keeps its picture, encoded as PNG,
    /// as the element's image.
    /// </summary>
    private void Redraw()
    {
        var width = (int)ActualWidth;
        var height = (int)ActualHeight;
        if (width <= 0 || height <= 0)
            return;

        _chart.Width = width;
        _chart.Height = height;
        _chart.Series = Series ?? [];
        _chart.XAxes = XAxes ?? [new Axis()];
        _chart.YAxes = YAxes ?? [new Axis()];
        _chart.LegendPosition = LegendPosition;

        // The picture is static: the library's chart animates and shows tooltips, which this stub
        // does not.
        using var image = _chart.GetImage();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(data.ToArray());
        bitmap.EndInit();
        bitmap.Freeze();

        _image = bitmap;
        InvalidateVisual();
    }
}
