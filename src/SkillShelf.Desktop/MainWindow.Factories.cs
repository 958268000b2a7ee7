/*
 * Static factories for the main window build a skill icon converter, a horizontal white fade brush
 * and a skill card panel typed as Panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
    private static SkillIconConverter CreateSkillIconConverter()
    {
        return new SkillIconConverter();
    }

    private static LinearGradientBrush CreateFadeBrush()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative)
        };
        brush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0x00FFFFFFu) });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0x00FFFFFFu), Offset = 0.48 });
        // Fully transparent up to 48% of the width, fading to opaque white at 82% and staying
        // opaque to the right edge.
        brush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0xFFFFFFFFu), Offset = 0.82 });
        return brush;
    }

    private static Panel CreateSkillCardPanel()
    {
        var panel = new SkillCardPanel();
        // Init is begun and ended with nothing between, so the panel is returned already
        // initialized.
        panel.BeginInit();
        panel.EndInit();
        return panel;
    }
}
