/*
 * Draws a SparklineSeries as a stroked line over a translucent filled area, scaled to the
 * control's size. The control listens to the series' Changed event only while it is loaded. Each
 * change, each series swap, and each Maximum or Stroke change triggers a full redraw in OnRender.
 */
using System.Windows;
using System.Windows.Media;

namespace Evdebex.App.Controls;

public sealed class Sparkline : FrameworkElement
{
    /// <summary>
    /// This property has no AffectsRender flag, so OnSeriesChanged moves the Changed subscription
    /// and invalidates the visual itself.
    /// </summary>
    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(SparklineSeries), typeof(Sparkline),
            new PropertyMetadata(null, OnSeriesChanged));

    /// <summary>
    /// The default of 100 fixes the scale, and a value of zero or less makes OnRender scale to the
    /// data.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Sparkline),
            new FrameworkPropertyMetadata(100d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public Sparkline()
    {
        // Un control descargado deja de suscribirse y vuelve a hacerlo al cargarse.
        Unloaded += (_, _) => Detach(Series);
        Loaded += (_, _) => Attach(Series);
        SnapsToDevicePixels = true;
    }

    public SparklineSeries? Series { get => (SparklineSeries?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var series = Series;
        // A line needs at least two points, and a control with zero size has nothing to draw.
        if (series is not { Count: >= 2 } || ActualWidth <= 0 || ActualHeight <= 0) return;

        // Escala sobre el máximo de la serie salvo que el llamador la fije.
        var maximum = Maximum > 0 ? Maximum : Math.Max(1, series.Max() * 1.15);
        var width = ActualWidth;
        var height = ActualHeight;
        // La serie completa cabe aunque no esté llena todavía: la gráfica
        // crece por la derecha y solo la empuja cuando se llena.
        var step = width / (series.Capacity - 1);
        // For example, width 200, capacity 5 and count 3 give a step of 50 and x of 100, so points
        // land at 100, 150 and 200; the last point always sits on the right edge.
        var x = width - (series.Count - 1) * step;

        var geometry = new StreamGeometry();
        var fill = new StreamGeometry();
        using (var line = geometry.Open())
        using (var area = fill.Open())
        {
            for (var i = 0; i < series.Count; i++)
            {
                // Values are clamped to 0 through 1 of the maximum and mapped into height minus 1
                // pixels, so height 41, value 50 and maximum 100 give a Y of 41 − 0.5 × 40 = 21.
                var point = new Point(x + i * step, height - Math.Clamp(series[i] / maximum, 0, 1) * (height - 1));
                if (i == 0)
                {
                    line.BeginFigure(point, isFilled: false, isClosed: false);
                    // The fill figure starts on the bottom edge below the first point, follows the
                    // line, and then drops to the bottom-right corner. Closing that figure
                    // encloses the area under the curve.
                    area.BeginFigure(new Point(point.X, height), isFilled: true, isClosed: true);
                    area.LineTo(point, isStroked: false, isSmoothJoin: false);
                    continue;
                }
                line.LineTo(point, isStroked: true, isSmoothJoin: true);
                area.LineTo(point, isStroked: false, isSmoothJoin: false);
            }
            area.LineTo(new Point(width, height), isStroked: false, isSmoothJoin: false);
        }
        geometry.Freeze();
        fill.Freeze();

        // Stroke may be a frozen or shared brush, so the lower opacity goes on a copy and Stroke
        // itself is left unchanged.
        var areaBrush = Stroke.CloneCurrentValue();
        areaBrush.Opacity = 0.16;
        areaBrush.Freeze();
        var pen = new Pen(Stroke, 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        // The fill is drawn first so the line stays on top of it.
        drawingContext.DrawGeometry(areaBrush, null, fill);
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sparkline = (Sparkline)d;
        sparkline.Detach(e.OldValue as SparklineSeries);
        // While the control is unloaded, subscribing waits for the Loaded handler, which attaches
        // whatever Series is current at that point.
        if (sparkline.IsLoaded) sparkline.Attach(e.NewValue as SparklineSeries);
        sparkline.InvalidateVisual();
    }

    private void Attach(SparklineSeries? s)
    {
        if (s is null) return;
        // Reentrar a la vista con la misma serie no debe duplicar la
        // suscripción: un repintado por muestra multiplicado se come la GPU.
        s.Changed -= OnChanged;
        s.Changed += OnChanged;
        InvalidateVisual();
    }
    private void Detach(SparklineSeries? s)
    {
        if (s is not null) s.Changed -= OnChanged;
    }
    private void OnChanged(object? sender, EventArgs e) => InvalidateVisual();
}
