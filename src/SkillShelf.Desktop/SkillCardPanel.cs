/*
 * Wraps children into rows of equal-width columns with a 12-unit gap between them, each row as
 * tall as its tallest card.
 */
using Avalonia;
using Avalonia.Controls;

namespace SkillShelf.Desktop;

/// <summary>Lays cards out in as many equal columns as fit, each at least MinColumnWidth wide.</summary>
public sealed class SkillCardPanel : Panel
{
    const double MinColumnWidth = 300, Gap = 12;

    /// <summary>
    /// One gap is added to the width because n columns need only n-1 gaps. So 924 gives 936/312 = 3
    /// columns and 900 gives 2; an unbounded width gives one column.
    /// </summary>
    int Columns(double width) => double.IsInfinity(width) ? 1 : Math.Max(1, (int)((width + Gap) / (MinColumnWidth + Gap)));

    protected override Size MeasureOverride(Size available)
    {
        var columns = Columns(available.Width);
        // Column width shares out what is left after the gaps, e.g. (924-24)/3 = 300.
        var width = double.IsInfinity(available.Width) ? MinColumnWidth : (available.Width - Gap * (columns - 1)) / columns;
        double height = 0, row = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(width, double.PositiveInfinity));
            row = Math.Max(row, Children[i].DesiredSize.Height);
            // A row closes at its last column or at the last child, and gaps are added only
            // between rows.
            if (i % columns == columns - 1 || i == Children.Count - 1) { height += row + (height > 0 ? Gap : 0); row = 0; }
        }
        return new Size(double.IsInfinity(available.Width) ? width : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var columns = Columns(final.Width);
        var width = (final.Width - Gap * (columns - 1)) / columns;
        double y = 0;
        for (var start = 0; start < Children.Count; start += columns)
        {
            var row = Children.Skip(start).Take(columns).Max(c => c.DesiredSize.Height);
            for (var i = start; i < Math.Min(start + columns, Children.Count); i++)
                Children[i].Arrange(new Rect((i - start) * (width + Gap), y, width, row));
            // Arrange stacks the rows with the same gap that measuring counted.
            y += row + Gap;
        }
        return final;
    }
}
