using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
    private static readonly string[] Sheets = ["ImportOverlay", "AddLocalSkillOverlay", "AddGitHubSkillOverlay", "ProjectSkillsOverlay", "ExportOverlay", "ApiStatusOverlay"];

    /// <summary>The card builders are the lists' item templates; the skill and Discover lists lay cards in columns.</summary>
    private void InitializeCardTemplates()
    {
        SetCardTemplate("SkillList", null, CreateSkillCardPanel);
        SetCardTemplate("AvailableList", BuildSkillCard);
        SetCardTemplate("PluginList", BuildPluginCard);
        SetCardTemplate("DiscoverList", BuildDiscoverCard, BuildSkillCardPanel);
        SetCardTemplate("EditorFileList", BuildPathRow);
    }

    private void SetCardTemplate(string name, Func<Control>? card, Func<Control>? panel = null)
    {
        if (this.FindControl<ItemsControl>(name) is not { } list) return;
        if (card is not null) list.ItemTemplate = new FuncDataTemplate<object>((_, _) => card());
        if (panel is not null) list.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)panel());
    }

    private void ShowSheet(string name, bool visible)
    {
        if (this.FindControl<Control>(name) is { } sheet) sheet.IsVisible = visible;
    }

    private async Task FocusSearchAsync(MainViewModel vm)
    {
        // Leaving the editor (or an editor change already under way) needs the
        // unsaved-changes check first. A refusal leaves focus where it was.
        if ((vm.IsEditorWorkspace || vm.EditorTransitioning)
            && !await vm.ConfirmEditorTransitionAsync()) return;
        // Workspace 6 has its own search box; any other workspace switches to the full
        // list and focuses the skill search.
        if (vm.SelectedWorkspace == 6)
            this.FindControl<TextBox>("DiscoverSearch")?.Focus();
        else
        {
            vm.ShowAllCommand.Execute(null);
            this.FindControl<TextBox>("SkillSearch")?.Focus();
        }
    }

    private async void OnSearchRailClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel { Idle: true } vm) await FocusSearchAsync(vm);
    }

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateLayoutClasses();

    // A window-state change also resizes the window, so SizeChanged already updates the layout.
    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) { }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // The topmost open sheet closes first, then the detail tools.
        if (Sheets.Select(name => this.FindControl<Control>(name)).FirstOrDefault(sheet => sheet?.IsVisible == true) is { } open)
        { open.IsVisible = false; e.Handled = true; }
        else if (DataContext is MainViewModel { IsDetailToolsOpen: true } vm)
        { vm.CloseToolsCommand.Execute(null); e.Handled = true; }
    }

    private void OnUpdateClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.CheckUpdatesCommand.Execute(null);
    }

    private void OnOpenGitHubClick(object? sender, RoutedEventArgs e)
    {
        // OpenDiscoverUrl opens only a github.com HTTPS address, so a local source is ignored.
        if (DataContext is MainViewModel { HasSkill: true } vm) MainViewModel.OpenDiscoverUrl(vm.SourceDescription, "github.com");
    }

    private void OnImportClick(object? sender, RoutedEventArgs e) => ShowSheet("ImportOverlay", true);
    private void OnImportCancelClick(object? sender, RoutedEventArgs e) => ShowSheet("ImportOverlay", false);

    private async void OnImportConfirmClick(object? sender, RoutedEventArgs e)
    {
        ShowSheet("ImportOverlay", false);
        if (DataContext is not MainViewModel vm) return;
        vm.SourceInput = this.FindControl<TextBox>("ImportSourceTextBox")?.Text ?? "";
        vm.NavigateCommand.Execute("2");
        await vm.DiscoverCommand.ExecuteAsync(null);
    }

    // The body search toggle is shown off and takes no input.
    private void OnBodyToggleClick(object? sender, PointerPressedEventArgs e) { }
    // Links in the instructions open through the viewer's own hyperlink command.
    private void OnMarkdownLinkClick(object? sender, TappedEventArgs e) { }

    // Nothing opens these sheets yet; their buttons only close them.
    private void OnAddLocalConfirmClick(object? sender, RoutedEventArgs e) => ShowSheet("AddLocalSkillOverlay", false);
    private void OnAddLocalCancelClick(object? sender, RoutedEventArgs e) => ShowSheet("AddLocalSkillOverlay", false);
    private void OnAddGitHubConfirmClick(object? sender, RoutedEventArgs e) { }
    private void OnAddGitHubCancelClick(object? sender, RoutedEventArgs e) => ShowSheet("AddGitHubSkillOverlay", false);
    private void OnProjectDirectoryLostFocus(object? sender, RoutedEventArgs e) { }
    private void OnProjectBrowseClick(object? sender, RoutedEventArgs e) { }
    private void OnProjectConfirmClick(object? sender, RoutedEventArgs e) => ShowSheet("ProjectSkillsOverlay", false);
    private void OnProjectCancelClick(object? sender, RoutedEventArgs e) => ShowSheet("ProjectSkillsOverlay", false);
    private void OnBrowseExportClick(object? sender, RoutedEventArgs e) { }
    private void OnExportConfirmClick(object? sender, RoutedEventArgs e) => ShowSheet("ExportOverlay", false);
    private void OnExportCancelClick(object? sender, RoutedEventArgs e) => ShowSheet("ExportOverlay", false);
    private void OnApiStatusCloseClick(object? sender, RoutedEventArgs e) => ShowSheet("ApiStatusOverlay", false);
}
