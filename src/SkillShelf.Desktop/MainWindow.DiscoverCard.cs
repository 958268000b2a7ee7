/*
 * Builds, in code rather than markup, the card that shows one discovered skill, plus a one-line
 * row that shows a path. The card is a Border whose root grid stacks a faceted background shape
 * under a content grid holding an icon tile, the name and source texts, an Inspect button and an
 * install label. Every displayed value comes from a reflection binding by property name (Name,
 * Source, InstallLabel, Path), so it resolves against whatever DataContext the returned control is
 * given, and nothing is read when the control is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
    private Control BuildDiscoverCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        card.Classes.Add("facetedCard");

        var root = new Grid();
        card.Child = root;

        // Added to the root grid first so it draws behind the content grid; hit testing is off so
        // clicks reach the button above it.
        var cardChrome = new FacetChrome
        {
            Cut = 6d,
            TopRightCut = 22d,
            IsHitTestVisible = false
        };
        cardChrome.Bind(FacetChrome.FillProperty, cardChrome.GetResourceObservable("WeeSurface"));
        // The nearest ancestor Border is the card itself, so whatever BorderBrush the card's
        // classes give it becomes the outline of this shape.
        cardChrome.Bind(FacetChrome.StrokeProperty, new ReflectionBinding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border) } });
        root.Children.Add(cardChrome);

        // Columns are 72 for the icon, 18 gap, a star column for the texts, 12 gap and 76 for the
        // button; the Auto second row holds only the install label.
        var layout = new Grid
        {
            Margin = new Thickness(16d, 13d, 16d, 13d),
            ColumnDefinitions = new ColumnDefinitions("72,18,*,12,76"),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        root.Children.Add(layout);

        // With no Grid.SetColumn or SetRow it sits in column 0, row 0.
        var iconTile = new Border { VerticalAlignment = VerticalAlignment.Top };
        iconTile.Classes.Add("iconTile");
        layout.Children.Add(iconTile);

        var iconGrid = new Grid();
        iconTile.Child = iconGrid;

        var iconChrome = new FacetChrome
        {
            Cut = 8d,
            IsHitTestVisible = false
        };
        iconChrome.Bind(FacetChrome.FillProperty, iconChrome.GetResourceObservable("IconSurface"));
        iconChrome.Bind(FacetChrome.StrokeProperty, iconChrome.GetResourceObservable("WeeBorder"));
        iconGrid.Children.Add(iconChrome);

        // The 24 by 24 path is scaled by the Viewbox to fill 42 by 42, a factor of 1.75, so the
        // stroke width grows with it.
        var iconBox = new Viewbox
        {
            Width = 42d,
            Height = 42d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconGrid.Children.Add(iconBox);

        var icon = new Path
        {
            Width = 24d,
            Height = 24d,
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        // The converter is looked up once, when the card is built; if the resource is missing or
        // is not an IValueConverter, the cast gives null and the binding has no converter.
        icon.Bind(Path.DataProperty, new ReflectionBinding("Name")
        {
            Converter = this.FindResource("SkillIcon") as IValueConverter
        });
        icon.Bind(Path.StrokeProperty, icon.GetResourceObservable("WeeAccent"));
        iconBox.Child = icon;

        var details = new StackPanel
        {
            Spacing = 5d,
            Margin = new Thickness(0d, 8d, 0d, 0d)
        };
        Grid.SetColumn(details, 2);
        layout.Children.Add(details);

        var nameText = new TextBlock
        {
            FontSize = 17d,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        // The name is trimmed with an ellipsis, so the tooltip and automation help text carry the
        // full value.
        nameText.Bind(ToolTip.TipProperty, new ReflectionBinding("Name"));
        nameText.Bind(AutomationProperties.HelpTextProperty, new ReflectionBinding("Name"));
        details.Children.Add(nameText);

        var sourceText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        sourceText.Bind(TextBlock.TextProperty, new ReflectionBinding("Source"));
        sourceText.Classes.Add("caption");
        sourceText.Bind(ToolTip.TipProperty, new ReflectionBinding("Source"));
        sourceText.Bind(AutomationProperties.HelpTextProperty, new ReflectionBinding("Source"));
        details.Children.Add(sourceText);

        var inspectButton = new Button
        {
            Content = "Inspect",
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0d, 20d, 0d, 0d)
        };
        Grid.SetColumn(inspectButton, 4);
        inspectButton.Classes.Add("outline");
        inspectButton.Click += OnInspectDiscoverClick;
        ToolTip.SetTip(inspectButton, "Preview this skill");
        layout.Children.Add(inspectButton);

        var installText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Starts under the texts and spans columns 2 to 4 so it runs beneath the button too,
        // leaving the icon column free.
        Grid.SetColumn(installText, 2);
        Grid.SetRow(installText, 1);
        Grid.SetColumnSpan(installText, 3);
        installText.Bind(TextBlock.TextProperty, new ReflectionBinding("InstallLabel"));
        installText.Classes.Add("caption");
        layout.Children.Add(installText);

        return card;
    }

    /// <summary>
    /// Returns a single trimmed text bound to Path, with the full path as its tooltip.
    /// </summary>
    private Control BuildPathRow()
    {
        var pathText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0d, 6d, 0d, 6d)
        };
        pathText.Bind(TextBlock.TextProperty, new ReflectionBinding("Path"));
        pathText.Bind(ToolTip.TipProperty, new ReflectionBinding("Path"));
        return pathText;
    }
}
