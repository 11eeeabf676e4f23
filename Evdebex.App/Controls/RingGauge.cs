/*
 * A custom-drawn gauge: a full track circle, with an arc over it for Value read as a percentage,
 * running clockwise from 12 o'clock. Every property is registered with AffectsRender, so changing
 * any of them reruns OnRender. The ring fits the smaller side of the element and is centred in it.
 * Pens and the arc geometry are rebuilt and frozen on each render.
 */
using System.Windows;
using System.Windows.Media;

namespace Evdebex.App.Controls;

/// <summary>Percentage-driven ring gauge for the dashboard.</summary>
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Read as 0–100. OnRender clamps anything outside that range, and the default 0 draws only the
    /// track.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(RingGauge),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The stroke width in device-independent units, used for both the track and the value arc.
    /// </summary>
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(RingGauge),
        new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(RingGauge),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(RingGauge),
        new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = Math.Min(ActualWidth, ActualHeight);

        // Nothing at all is drawn, not even the track, unless the smaller side exceeds twice the
        // thickness; with the default 14, that means over 28.
        if (size <= Thickness * 2)
        {
            return;
        }

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // A pen stroke is centred on its path, so shrinking the radius by half the thickness keeps
        // the ring inside the element. A 120-wide gauge with thickness 14 gets radius 53, with its
        // outer edge at 60.
        var radius = (size - Thickness) / 2;

        var track = new Pen(TrackBrush, Thickness);
        track.Freeze();
        drawingContext.DrawEllipse(null, track, center, radius, radius);

        // For example, 150 becomes 1.0 and −5 becomes 0, which ends the render after the track.
        var clamped = Math.Clamp(Value, 0, 100) / 100.0;

        if (clamped <= 0)
        {
            return;
        }

        // Round caps extend each end of the arc by half the thickness, so a small value still
        // shows as a dot.
        var fill = new Pen(Fill, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        fill.Freeze();

        // An arc whose start and end points coincide cannot form a full circle, so values of
        // 99.99% and above draw a whole ellipse instead.
        if (clamped >= 0.9999)
        {
            drawingContext.DrawEllipse(null, fill, center, radius, radius);
            return;
        }

        // Draw the value portion as an open arc starting at 12 o'clock, going clockwise.
        var angle = clamped * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        // Screen y grows downward, hence the minus on the cosine. At 25% the angle is π/2 and the
        // end lands at (cx + r, cy), which is 3 o'clock.
        var end = new Point(center.X + (radius * Math.Sin(angle)), center.Y - (radius * Math.Cos(angle)));

        var geometry = new StreamGeometry();

        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            // The large-arc flag is set above one half, so 75% takes the long way round; otherwise
            // the shorter arc between the same two points would be drawn.
            ctx.ArcTo(end, new Size(radius, radius), 0, clamped > 0.5, SweepDirection.Clockwise, true, true);
        }

        geometry.Freeze();

        drawingContext.DrawGeometry(null, fill, geometry);
    }
}
