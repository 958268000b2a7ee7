/*
 * Draws a card outline as one closed polygon with its four corners cut at 45 degrees. It is filled
 * and, if a stroke is set, outlined with a 1-unit pen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SkillShelf.Desktop;

/// <summary>Draws the cut-corner card shape; TopRightCut, when set, gives the top-right corner a larger cut.</summary>
public sealed class FacetChrome : Control
{
    public static readonly StyledProperty<IBrush?> FillProperty = AvaloniaProperty.Register<FacetChrome, IBrush?>(nameof(Fill));
    public static readonly StyledProperty<IBrush?> StrokeProperty = AvaloniaProperty.Register<FacetChrome, IBrush?>(nameof(Stroke));
    public static readonly StyledProperty<double> CutProperty = AvaloniaProperty.Register<FacetChrome, double>(nameof(Cut), 6);
    public static readonly StyledProperty<double> TopRightCutProperty = AvaloniaProperty.Register<FacetChrome, double>(nameof(TopRightCut));

    /// <summary>
    /// A change to any of the four values triggers a redraw.
    /// </summary>
    static FacetChrome() => AffectsRender<FacetChrome>(FillProperty, StrokeProperty, CutProperty, TopRightCutProperty);

    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double Cut { get => GetValue(CutProperty); set => SetValue(CutProperty, value); }
    public double TopRightCut { get => GetValue(TopRightCutProperty); set => SetValue(TopRightCutProperty, value); }

    public override void Render(DrawingContext context)
    {
        // Width and height lose 0.5 and points start at 0.5, so the 1-unit pen stays inside the
        // bounds. Each cut is capped at half the shorter side so opposite cuts can't cross. For
        // example, 200x40 with Cut 6 and TopRightCut 30 gives c = 6 and t = min(30, 19.75) =
        // 19.75.
        double w = Bounds.Width - 0.5, h = Bounds.Height - 0.5, c = Math.Min(Cut, Math.Min(w, h) / 2);
        // A TopRightCut of zero or less falls back to the common cut.
        var t = Math.Min(TopRightCut > 0 ? TopRightCut : c, Math.Min(w, h) / 2);
        var shape = new StreamGeometry();
        using (var g = shape.Open())
        {
            // The path runs clockwise, starting from the end of the top-left cut.
            g.BeginFigure(new Point(c + 0.5, 0.5), true);
            g.LineTo(new Point(w - t, 0.5)); g.LineTo(new Point(w, t + 0.5)); g.LineTo(new Point(w, h - c));
            g.LineTo(new Point(w - c, h)); g.LineTo(new Point(c + 0.5, h)); g.LineTo(new Point(0.5, h - c)); g.LineTo(new Point(0.5, c + 0.5));
            g.EndFigure(true);
        }
        context.DrawGeometry(Fill, Stroke is null ? null : new Pen(Stroke, 1), shape);
    }
}
