/*
 * Builds in code the controls for one installed-skill card, and the panel that holds the cards, as
 * factory methods that receive the XAML service provider. BuildCard looks up the hosting
 * MainWindow through IRootObjectProvider so the Inspect button can call its click handler. It then
 * nests a faceted border, an icon tile, name and description text, an agent badge and an
 * "Installed" caption inside a grid of five columns and two rows. The data-driven parts are
 * reflection bindings to Name, Description and Agent on the card's data context, so one builder
 * serves every item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
    private partial class InstalledCardTemplate
    {
        /// <summary>
        /// The services argument is unused here, and each call returns a new SkillCardPanel.
        /// </summary>
        public static object BuildPanel(IServiceProvider services)
        {
            return new SkillCardPanel();
        }

        public static object BuildCard(IServiceProvider services)
        {
            // window stays null when no root object provider is offered or its root is not a
            // MainWindow; the Inspect button is then left without a click handler.
            var window = (services.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;

            var card = new Border();
            card.Classes.Add("card");
            card.Classes.Add("facetedCard");

            var cardGrid = new Grid();
            card.Child = cardGrid;

            var cardChrome = new FacetChrome();
            cardGrid.Children.Add(cardChrome);
            // Binding to the resource observable, rather than reading it once, lets the fill
            // follow later changes to the WeeSurface resource.
            cardChrome.Bind(FacetChrome.FillProperty, cardChrome.GetResourceObservable("WeeSurface"));
            // FindAncestor of type Border resolves to the card Border built above, so the outline
            // takes whatever BorderBrush the "card" and "facetedCard" styles give it.
            cardChrome.Bind(FacetChrome.StrokeProperty, new ReflectionBinding("BorderBrush")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border) }
            });
            cardChrome.Cut = 6;
            cardChrome.TopRightCut = 22;
            // The chrome only draws the shape and takes no pointer input.
            cardChrome.IsHitTestVisible = false;

            // The columns are a 72-pixel icon tile, an 18-pixel gap, the text area taking the
            // remaining width, a 12-pixel gap and a 76-pixel button. Row 0 takes the leftover
            // height and row 1 sizes to the badge and caption.
            var content = new Grid
            {
                Margin = new Thickness(16, 13, 16, 13),
                ColumnDefinitions = new ColumnDefinitions("72,18,*,12,76"),
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            cardGrid.Children.Add(content);

            var iconTile = new Border();
            content.Children.Add(iconTile);
            iconTile.Classes.Add("iconTile");
            iconTile.VerticalAlignment = VerticalAlignment.Top;

            var iconGrid = new Grid();
            iconTile.Child = iconGrid;

            var iconChrome = new FacetChrome();
            iconGrid.Children.Add(iconChrome);
            iconChrome.Bind(FacetChrome.FillProperty, iconChrome.GetResourceObservable("IconSurface"));
            iconChrome.Bind(FacetChrome.StrokeProperty, iconChrome.GetResourceObservable("WeeBorder"));
            iconChrome.Cut = 8;
            iconChrome.IsHitTestVisible = false;

            var iconBox = new Viewbox
            {
                Width = 42,
                Height = 42,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconGrid.Children.Add(iconBox);

            // The Viewbox scales this 24 by 24 path to 42 pixels, a factor of 1.75, so the 1.5
            // stroke renders at about 2.6.
            var icon = new Path { Width = 24, Height = 24 };
            iconBox.Child = icon;
            // The SkillIcon converter is fetched from static resources once, at build time, and
            // turns each skill's Name into the icon geometry.
            icon.Bind(Path.DataProperty, new ReflectionBinding("Name")
            {
                Converter = (IValueConverter?)new StaticResourceExtension("SkillIcon").ProvideValue(services)
            });
            icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable("WeeAccent"));
            icon.StrokeThickness = 1.5;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;

            var texts = new StackPanel();
            content.Children.Add(texts);
            Grid.SetColumn(texts, 2);
            texts.Spacing = 4;
            texts.Margin = new Thickness(0, 8, 0, 0);

            var nameText = new TextBlock();
            texts.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            nameText.FontSize = 17;
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Bind(ToolTip.TipProperty, new ReflectionBinding("Name"));

            var descriptionText = new TextBlock();
            texts.Children.Add(descriptionText);
            descriptionText.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));
            descriptionText.Classes.Add("caption");
            descriptionText.TextWrapping = TextWrapping.Wrap;
            // Wrapped text taller than 38 pixels is cut off with an ellipsis, and the tooltip
            // still shows the full description.
            descriptionText.MaxHeight = 38;
            descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;
            descriptionText.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

            var inspectButton = new Button();
            content.Children.Add(inspectButton);
            Grid.SetColumn(inspectButton, 4);
            inspectButton.Classes.Add("outline");
            inspectButton.Content = "Inspect";
            if (window != null)
                inspectButton.Click += window.OnInspectInstalledClick;
            inspectButton.VerticalAlignment = VerticalAlignment.Top;
            inspectButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The 20-pixel top margin sets the button lower than the text column, whose top margin
            // is 8.
            inspectButton.Margin = new Thickness(0, 20, 0, 0);

            var badge = new Grid();
            content.Children.Add(badge);
            Grid.SetColumn(badge, 2);
            Grid.SetRow(badge, 1);
            badge.HorizontalAlignment = HorizontalAlignment.Left;

            // These brushes are fixed colour values, not resources, so the badge does not follow
            // resource changes the way the other chrome does.
            var badgeChrome = new FacetChrome
            {
                Fill = new ImmutableSolidColorBrush(0xFF282735),
                Stroke = new ImmutableSolidColorBrush(0xFF4A465C),
                Cut = 6,
                IsHitTestVisible = false
            };
            badge.Children.Add(badgeChrome);

            var agentText = new TextBlock();
            badge.Children.Add(agentText);
            agentText.Bind(TextBlock.TextProperty, new ReflectionBinding("Agent"));
            agentText.FontSize = 11;
            agentText.Margin = new Thickness(9, 3, 9, 3);

            var installedText = new TextBlock();
            content.Children.Add(installedText);
            Grid.SetColumn(installedText, 4);
            Grid.SetRow(installedText, 1);
            installedText.Text = "Installed";
            installedText.Classes.Add("caption");
            installedText.HorizontalAlignment = HorizontalAlignment.Right;
            installedText.VerticalAlignment = VerticalAlignment.Center;

            return card;
        }
    }
}
