/*
 * Code-behind for the main window that routes row buttons and switches to the MainViewModel,
 * toggles "compact" and "reference" size classes, and handles Ctrl/Cmd+S and Ctrl/Cmd+K. It also
 * keeps an AvaloniaEdit editor in two-way sync with the model's editor properties, using
 * syncingEditor so a write in one direction does not echo back. Syntax highlighting is picked
 * through a TextMate registry from the file extension and cached by that extension. Closing is
 * held back while edits are dirty, saving or transitioning, and the model's confirm flow decides
 * whether the close goes ahead. Closed unhooks the model and disposes the highlighter.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.TextMate;
using Markdown.Avalonia;
using TextMateSharp.Grammars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using SkillShelf.Core;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Model currently wired to the editor, kept so ConnectEditorModel can unsubscribe the previous
    /// one when DataContext changes.
    /// </summary>
    private MainViewModel? editorModel;
    private AvaloniaEdit.TextEditor? editorText;
    private TextMate.Installation? editorSyntax;
    private RegistryOptions? editorRegistry;
    /// <summary>
    /// Re-entrancy guard set while either sync direction writes, so EditorTextChanged and
    /// SyncEditorFromModel do not trigger each other.
    /// </summary>
    private bool syncingEditor;
    /// <summary>
    /// Marks a close that is already approved, so the Closing handler lets it through.
    /// </summary>
    private bool editorClosing;
    /// <summary>
    /// True while the confirmation is awaited, so further close requests are cancelled without
    /// opening a second prompt.
    /// </summary>
    private bool editorClosePrompt;
    /// <summary>
    /// Extension whose grammar is installed. An empty value means no grammar, so a first file
    /// without an extension makes no SetGrammar call.
    /// </summary>
    private string editorGrammarKey = "";
    public bool OpenDiscoverOnStart { get; init; }

    private async void OnSkillSwitchClick(object? sender, RoutedEventArgs e)
    {
        // The agent follows the control's name: "codexSwitch" maps to Codex and any other name to
        // Claude. An indeterminate (null) check state counts as off.
        if (sender is CheckBox check && check.DataContext is Skill skill && DataContext is MainViewModel vm)
            await vm.SetRowSwitch(skill.Id, check.Name == "codexSwitch" ? Agent.Codex : Agent.Claude,
                check.IsChecked == true);
    }

    private void OnOpenSkillClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is Skill skill
            && DataContext is MainViewModel vm)
        {
            vm.SelectedSkill = skill;
            // Opens detail tab 1 when the skill has a pending entry, and tab 0 otherwise.
            vm.SelectedDetailTab = skill.Pending is null ? 0 : 1;
            vm.OpenToolsCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnInspectInstalledClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is DiscoveredSkill skill
            && DataContext is MainViewModel vm)
        {
            vm.SelectedExisting = skill;
            e.Handled = true;
        }
    }

    private void OnInspectDiscoverClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is CatalogSkill skill
            && DataContext is MainViewModel vm)
        {
            vm.SelectedDiscoverSkill = skill;
            e.Handled = true;
        }
    }

    private void UpdateLayoutClasses()
    {
        // Compact when either side is small, e.g. 1300x700 is compact because 700 < 780. Reference
        // needs at least 1500x950, so the two classes are never set together.
        var compact = Bounds.Width < 1200 || Bounds.Height < 780;
        Classes.Set("compact", compact);
        if (DataContext is MainViewModel vm) vm.EditorCompact = compact;
        Classes.Set("reference", Bounds.Width >= 1500 && Bounds.Height >= 950);
        // Editor columns depend on the compact class, so they are refreshed after it changes.
        UpdateEditorColumns();
    }

    public MainWindow()
    {
        InitializeComponent();
        InitializeEditor();
        InitializeCardTemplates();
        SizeChanged += (_, _) => UpdateLayoutClasses();
        // Tunnel routing lets the window see the key before a focused child such as the text
        // editor handles it. Save acts only in the editor workspace, and search acts only when the
        // model is idle.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (e.Key == Key.S && (e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                && DataContext is MainViewModel editorVm && editorVm.IsEditorWorkspace)
            {
                e.Handled = true;
                await editorVm.SaveEditorAsync();
            }
            if (e.Key == Key.K && (e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                && DataContext is MainViewModel vm && vm.Idle)
            {
                e.Handled = true;
                await FocusSearchAsync(vm);
            }
        }, RoutingStrategies.Tunnel);
        // Applies the layout classes once on open, then awaits a refresh before optionally showing
        // Discover.
        Opened += async (_, _) =>
        {
            UpdateLayoutClasses();
            if (DataContext is MainViewModel vm)
            {
                await vm.RefreshCommand.ExecuteAsync(null);
                if (OpenDiscoverOnStart) await vm.ShowDiscoverCommand.ExecuteAsync(null);
            }
        };
        Closed += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.CancelDiscoverRequests();
                vm.CancelEditorReads();
            }
        };
    }

    private void InitializeEditor()
    {
        editorText = this.FindControl<AvaloniaEdit.TextEditor>("EditorTextArea");
        var preview = this.FindControl<MarkdownScrollViewer>("EditorPreview");
        if (preview is not null)
        {
            // Preview links and paths fetch the view model lazily through a delegate, so they use
            // whatever DataContext is current when invoked.
            preview.Engine = new Markdown.Avalonia.Markdown
            {
                HyperlinkCommand = new EditorPreviewLinkCommand(() => DataContext as MainViewModel)
            };
            preview.Plugins = new MdAvPlugins
            {
                PathResolver = new EditorPreviewPathResolver(() => DataContext as MainViewModel)
            };
        }
        if (editorText is not null)
        {
            editorText.TextChanged += EditorTextChanged;
            // The same registry later maps extensions to grammar scopes in UpdateEditorGrammar.
            editorRegistry = new RegistryOptions(ThemeName.DarkPlus);
            editorSyntax = editorText.InstallTextMate(editorRegistry);
        }
        DataContextChanged += (_, _) => ConnectEditorModel();
        Closing += async (_, e) =>
        {
            // The close proceeds untouched when it is already approved, when there is no model, or
            // when nothing is unsaved or in progress.
            if (editorClosing || DataContext is not MainViewModel vm
                || (!vm.EditorIsDirty && !vm.EditorSaving && !vm.EditorTransitioning)) return;
            // Cancel must be set before the first await, because the event returns at that point.
            e.Cancel = true;
            if (editorClosePrompt) return;
            editorClosePrompt = true;
            try
            {
                if (await vm.ConfirmEditorTransitionAsync())
                {
                    // Set before Close() so the re-entered Closing handler returns early.
                    editorClosing = true;
                    Close();
                }
            }
            finally { editorClosePrompt = false; }
        };
        Closed += (_, _) =>
        {
            if (editorModel is not null) editorModel.PropertyChanged -= EditorModelChanged;
            editorSyntax?.Dispose();
        };
        // Wires a DataContext that was assigned before this handler existed.
        ConnectEditorModel();
    }

    private void ConnectEditorModel()
    {
        if (editorModel is not null) editorModel.PropertyChanged -= EditorModelChanged;
        editorModel = DataContext as MainViewModel;
        if (editorModel is not null)
        {
            // Seeds the flag from the current class, since the model may arrive after layout has
            // run.
            editorModel.EditorCompact = Classes.Contains("compact");
            // Keeps any decision callback the model already has and installs the dialog only when
            // none is set.
            editorModel.EditorDecision ??= AskEditorDecisionAsync;
            editorModel.PropertyChanged += EditorModelChanged;
            SyncEditorFromModel();
        }
    }

    private void EditorTextChanged(object? _, EventArgs __)
    {
        if (syncingEditor || editorText is null || editorModel is null
            || !editorModel.EditorIsText) return;
        syncingEditor = true;
        // Written back only for text files. A null document yields "".
        try { editorModel.EditorContent = editorText.Document?.Text ?? ""; }
        finally { syncingEditor = false; }
        // Runs on every keystroke, but the extension cache makes this a no-op unless the
        // 1,000,000-character limit is crossed.
        UpdateEditorGrammar();
    }

    private void EditorModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.EditorContent)
            or nameof(MainViewModel.EditorIsText) or nameof(MainViewModel.EditorPath)) SyncEditorFromModel();
        if (e.PropertyName == nameof(MainViewModel.EditorShowPreview)) UpdateEditorColumns();
        if (e.PropertyName == nameof(MainViewModel.SelectedEditorFile))
            Dispatcher.UIThread.Post(() =>
            {
                var list = this.FindControl<ListBox>("EditorFileList");
                if (list is not null && editorModel is not null
                    && !Equals(list.SelectedItem, editorModel.SelectedEditorFile))
                    list.SetCurrentValue(ListBox.SelectedItemProperty, editorModel.SelectedEditorFile);
            });
    }

    private void UpdateEditorColumns()
    {
        if (this.FindControl<Grid>("EditorColumns") is not { } columns) return;
        // Compact always hides the preview column (width 0). Otherwise the preview takes half the
        // width when EditorShowPreview is true.
        columns.ColumnDefinitions = new ColumnDefinitions(Classes.Contains("compact")
            ? "*,0" : editorModel?.EditorShowPreview == true ? "*,*" : "*,0");
    }

    private void SyncEditorFromModel()
    {
        if (syncingEditor || editorText is null || editorModel is null) return;
        syncingEditor = true;
        try
        {
            // The document is replaced only when the text differs, so an echo of equal content
            // keeps the existing document and its caret.
            if (editorText.Document?.Text != editorModel.EditorContent)
                editorText.Document = new TextDocument(editorModel.EditorContent);
            UpdateEditorGrammar();
        }
        finally { syncingEditor = false; }
    }

    private void UpdateEditorGrammar()
    {
        if (editorModel is null) return;
        // Highlighting is off for non-text files or content over 1,000,000 characters, giving the
        // key "" and a null grammar. For example, "Notes.MD" gives ".md".
        var extension = editorModel.EditorIsText && editorModel.EditorContent.Length <= 1000000
            ? Path.GetExtension(editorModel.EditorPath).ToLowerInvariant() : "";
        if (extension == editorGrammarKey) return;
        editorGrammarKey = extension;
        var language = extension.Length > 0 ? editorRegistry?.GetLanguageByExtension(extension) : null;
        // An unknown extension yields no language, so the scope is null and the grammar is
        // cleared.
        var scope = language is null ? null : editorRegistry?.GetScopeByLanguageId(language.Id);
        editorSyntax?.SetGrammar(scope);
    }

    private async Task<EditorLeaveDecision> AskEditorDecisionAsync()
    {
        // Modal prompt built in code that resolves to the clicked button's Save, Discard or Cancel
        // value.
        var dialog = new Window
        {
            Title = "Unsaved changes", Width = 460, MinWidth = 380,
            SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#11121C")),
            Foreground = new SolidColorBrush(Color.Parse("#EFECF4"))
        };
        var save = new Button { Content = "Save", Classes = { "primary" }, MinWidth = 82 };
        var discard = new Button { Content = "Discard", MinWidth = 82 };
        var cancel = new Button { Content = "Cancel", MinWidth = 82 };
        save.Click += (_, _) => dialog.Close(EditorLeaveDecision.Save);
        discard.Click += (_, _) => dialog.Close(EditorLeaveDecision.Discard);
        cancel.Click += (_, _) => dialog.Close(EditorLeaveDecision.Cancel);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 16,
            Children =
            {
                new TextBlock { Text = "Save your changes?", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "You have unsaved edits. Save them, discard them, or keep editing.", TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, discard, save }
                }
            }
        };
        // Shown modally, owned by this window and centred over it.
        return await dialog.ShowDialog<EditorLeaveDecision>(this);
    }
}
