// Stand-in for the package LiveChartsCore.SkiaSharpView.WPF, which the package registry does not
// serve. Only what MainWindow.xaml binds is here: CartesianChart (Series, XAxes, YAxes) and
// PieChart (Series). The drawing is handed on to the served LiveChartsCore.SkiaSharpView package:
// each control renders its chart with SKCartesianChart / SKPieChart at its own size into the image
// it shows, again when a property, the bound series collection or the size changes.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class ChartControl : FrameworkElement
{
    protected static void OnChartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (ChartControl)d;

        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= chart.OnCollectionChanged;

        if (e.NewValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += chart.OnCollectionChanged;

        chart.InvalidateVisual();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected abstract InMemorySkiaSharpChart CreateChart();

    // WPF calls OnRender again whenever the arranged size changes.
    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth;
        int height = (int)ActualHeight;

        if (width < 1 || height < 1)
            return;

        // Each render builds a new chart and draws one still PNG of it, so unlike the LiveCharts
        // WPF control this stub has no animation, tooltip or pointer interaction, and a change
        // inside a series' values shows only once a property, the series collection or the size
        // changes.
        var chart = CreateChart();
        chart.Width = width;
        chart.Height = height;
        chart.Background = SKColors.Transparent;

        using var image = chart.GetImage();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());

        var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
    }
}

public class CartesianChart : ChartControl
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart),
        new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new PropertyMetadata(null, OnChartPropertyChanged));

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

    protected override InMemorySkiaSharpChart CreateChart()
    {
        var chart = new SKCartesianChart { Series = Series ?? [] };

        if (XAxes is not null)
            chart.XAxes = XAxes;

        if (YAxes is not null)
            chart.YAxes = YAxes;

        return chart;
    }
}

public class PieChart : ChartControl
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart),
        new PropertyMetadata(null, OnChartPropertyChanged));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    protected override InMemorySkiaSharpChart CreateChart() => new SKPieChart { Series = Series ?? [] };
}
