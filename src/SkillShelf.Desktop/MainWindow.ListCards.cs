/*
 * Builds the visual cards for list entries, each a bordered, padded stack of text blocks. The
 * texts bind by property name to whatever data context the card receives, so one built card can
 * show any item with matching properties. Skill and plugin cards share the "card" class, 18-unit
 * padding and 12-unit bottom margin. The panel builder supplies the container type.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using SkillShelf.Core;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
    private static Control BuildSkillCard()
    {
        var nameText = new TextBlock();
        // Property names resolve by reflection at run time, so renaming Name, Description or Path
        // on the bound item is not caught by the compiler.
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        nameText.Classes.Add("sectionTitle");

        var descriptionText = new TextBlock();
        descriptionText.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));
        descriptionText.Classes.Add("muted");
        // Wrapping keeps long descriptions within the card's width instead of running on one line.
        descriptionText.TextWrapping = TextWrapping.Wrap;

        var pathText = new TextBlock();
        pathText.Bind(TextBlock.TextProperty, new ReflectionBinding("Path"));
        pathText.Classes.Add("caption");

        var content = new StackPanel { Spacing = 7.0 };
        content.Children.Add(nameText);
        content.Children.Add(descriptionText);
        content.Children.Add(pathText);

        var card = new Border
        {
            Padding = new Thickness(18.0, 18.0, 18.0, 18.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            Child = content
        };
        // The "card" class is shared with plugin cards, so both pick up the same style rules.
        card.Classes.Add("card");
        return card;
    }

    private static Control BuildPluginCard()
    {
        var idText = new TextBlock();
        idText.Bind(TextBlock.TextProperty, new ReflectionBinding("Id"));
        idText.Classes.Add("sectionTitle");

        var agentText = new TextBlock();
        agentText.Bind(TextBlock.TextProperty, new ReflectionBinding("Agent"));
        // The foreground follows the "WeeAccent" resource through an observable, so it updates if
        // that resource changes.
        agentText.Bind(TextBlock.ForegroundProperty, agentText.GetResourceObservable("WeeAccent"));

        var versionText = new TextBlock();
        versionText.Bind(TextBlock.TextProperty, new ReflectionBinding("Version"));
        versionText.Classes.Add("caption");

        var enabledLabel = new TextBlock { Text = "Enabled:" };
        enabledLabel.Classes.Add("caption");

        var enabledText = new TextBlock();
        // A non-string Enabled value is converted to text, shown after the fixed "Enabled:" label.
        enabledText.Bind(TextBlock.TextProperty, new ReflectionBinding("Enabled"));
        enabledText.Classes.Add("caption");

        // Horizontal row, so agent, version and enabled state sit side by side under the id.
        var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12.0 };
        details.Children.Add(agentText);
        details.Children.Add(versionText);
        details.Children.Add(enabledLabel);
        details.Children.Add(enabledText);

        var noteText = new TextBlock();
        noteText.Bind(TextBlock.TextProperty, new ReflectionBinding("Note"));
        noteText.Classes.Add("caption");
        noteText.TextWrapping = TextWrapping.Wrap;

        var content = new StackPanel { Spacing = 7.0 };
        content.Children.Add(idText);
        content.Children.Add(details);
        content.Children.Add(noteText);

        var card = new Border
        {
            Padding = new Thickness(18.0, 18.0, 18.0, 18.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            Child = content
        };
        card.Classes.Add("card");
        return card;
    }

    private static Control BuildSkillCardPanel()
    {
        // Each call returns a new panel instance.
        return new SkillCardPanel();
    }
}
