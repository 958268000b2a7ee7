/*
 * Sets up the headless Avalonia app for the whole assembly and checks MainWindow itself. It covers
 * what the window shows after the first refresh, a pointer click on a card's switch, keyboard
 * shortcuts, editor preview links, and the app's command-line update check. TestApp holds the
 * shared helpers: Until polls a condition, LastOpened reads the last line of the sandbox's open
 * log, and Open seeds a one-skill bank and shows the window on it. Each test builds its own
 * Sandbox and waits with Until rather than fixed delays, because refreshes and loads finish later
 * on the UI thread.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Markdown.Avalonia;
using SkillShelf.Core;
using SkillShelf.Desktop;

[assembly: AvaloniaTestApplication(typeof(SkillShelf.Tests.TestApp))]

namespace SkillShelf.Tests;

public static class TestApp
{
    /// <summary>
    /// The assembly attribute names this class, so the headless test runner builds the real App
    /// through this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Waits on the UI thread until the condition holds.</summary>
    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        // The deadline is fixed once, and the condition is checked before each 25 ms delay. A
        // condition that is already true returns at once, and one still false past the deadline
        // throws TimeoutException.
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(25))
            if (DateTime.Now > end) throw new TimeoutException("The window did not get there in time.");
    }

    /// <summary>The last target the open stand-in was given; it runs on its own, so this waits for it.</summary>
    public static async Task<string> LastOpened(Sandbox box)
    {
        var log = Path.Combine(box.Folder, "open.log");
        // Waiting for the trailing newline keeps a line that is still being written from being
        // read.
        await Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith('\n'));
        return File.ReadAllLines(log).Last();
    }

    /// <summary>A bank with one skill from a local source, and the window opened on it after its first refresh.</summary>
    public static async Task<(MainWindow Window, MainViewModel Model)> Open(Sandbox box, string name = "alpha")
    {
        var source = Path.Combine(box.Folder, "source");
        // The instructions link to guide.md, written beside SKILL.md, so the preview link test has
        // a real file to open.
        box.Skill(Path.Combine(source, name), name, "See [the guide](guide.md).\n");
        File.WriteAllText(Path.Combine(source, name, "guide.md"), "# Guide\n");
        var (found, _) = await box.Library.Discover(source);
        await box.Library.Add(found, name);
        var model = new MainViewModel(box.Paths);
        var window = new MainWindow { DataContext = model };
        window.Show();
        // Nothing here refreshes the model, so Open waits until skills are listed and the model is
        // idle.
        await Until(() => model.Skills.Count > 0 && model.Idle);
        return (window, model);
    }
}

public class WindowTests
{
    [AvaloniaFact]
    public async Task WindowShowsTheBanksSkillsAfterTheFirstRefresh()
    {
        using var box = new Sandbox();
        var (window, model) = await TestApp.Open(box);
        // Pending UI jobs are run so the list's visual tree exists before its text blocks are
        // read.
        Dispatcher.UIThread.RunJobs();
        var names = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("alpha", names);
        Assert.Contains("See [the guide](guide.md).", model.Instructions);
        Assert.Equal("alpha", model.SelectedSkill?.Name);
        Assert.Equal(0, model.SelectedWorkspace);
    }

    [AvaloniaFact]
    public async Task DiscoverOnStartOpensDiscoverAfterTheFirstRefresh()
    {
        using var box = new Sandbox();
        CatalogServer.Use();
        var model = new MainViewModel(box.Paths);
        // The test waits for Discover items to arrive, then checks that the window switched its
        // navigation to Discover.
        new MainWindow { DataContext = model, OpenDiscoverOnStart = true }.Show();
        await TestApp.Until(() => model.DiscoverItems.Count > 0);
        Assert.True(model.IsDiscoverNavigationSelected);
    }

    [AvaloniaFact]
    public async Task ClickOnACardsCodexPillLinksTheSkill()
    {
        using var box = new Sandbox();
        var (window, model) = await TestApp.Open(box);
        Dispatcher.UIThread.RunJobs();
        var pill = window.FindControl<ItemsControl>("SkillList")!.GetVisualDescendants().OfType<CheckBox>().First(c => c.Name == "codexSwitch");
        // The pill's centre is mapped into window coordinates so that a real press and release
        // goes through hit testing.
        var center = pill.TranslatePoint(new Point(pill.Bounds.Width / 2, pill.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        await TestApp.Until(() => model.Idle && model.SelectedSkill?.CodexEnabled == true);
        // A non-null LinkTarget shows that the Codex entry is a link rather than a copied folder.
        Assert.NotNull(new DirectoryInfo(Path.Combine(box.Paths.Skills(Agent.Codex), "alpha")).LinkTarget);
    }

    [AvaloniaFact]
    public async Task KeysFocusSearchSaveTheEditorAndPreviewLinksOpenFiles()
    {
        using var box = new Sandbox();
        CatalogServer.Use();
        var (window, model) = await TestApp.Open(box);
        // Ctrl+K focuses the search box of whichever view is current, first the library and then
        // Discover.
        window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, "k");
        Assert.Same(window.FindControl<TextBox>("SkillSearch"), window.FocusManager?.GetFocusedElement());
        await model.ShowDiscoverCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, "k");
        Assert.Same(window.FindControl<TextBox>("DiscoverSearch"), window.FocusManager?.GetFocusedElement());
        model.ShowAllCommand.Execute(null);

        await model.OpenEditorCommand.ExecuteAsync(null);
        await TestApp.Until(() => model.EditorIsText);
        var editor = window.FindControl<AvaloniaEdit.TextEditor>("EditorTextArea")!;
        Assert.Equal(model.EditorContent, editor.Document.Text);
        // Typing into the editor's document updates the model's content and dirty flag, and Ctrl+S
        // then saves it.
        editor.Document.Insert(editor.Document.TextLength, "Typed.\n");
        Assert.True(model.EditorIsDirty);
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        await TestApp.Until(() => !model.EditorIsDirty && !model.EditorSaving);
        Assert.EndsWith("Typed.\n", File.ReadAllText(Path.Combine(model.SelectedSkill!.Active, "SKILL.md")));

        ((Markdown.Avalonia.Markdown)window.FindControl<MarkdownScrollViewer>("EditorPreview")!.Engine).HyperlinkCommand!.Execute("guide.md");
        // The link is run through the preview engine's hyperlink command, and it opens guide.md
        // from the same skill in the editor.
        await TestApp.Until(() => model.SelectedEditorFile?.Path == "guide.md" && model.EditorContent == "# Guide\n");
    }

    [AvaloniaFact]
    public async Task OpenOnGitHubOpensTheSelectedSkillsSource()
    {
        using var box = new Sandbox();
        var (source, _) = await box.Library.Discover("https://github.com/acme/solo-skill");
        await box.Library.Add(source, ".");
        var model = new MainViewModel(box.Paths);
        var window = new MainWindow { DataContext = model };
        window.Show();
        // The button is found by its text and clicked through a routed event, and the opened
        // target is read from the log.
        await TestApp.Until(() => model.HasSkill && model.Idle);
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Open on GitHub")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("https://github.com/acme/solo-skill", await TestApp.LastOpened(box));
    }

    [Fact]
    public async Task CheckUpdatesModeUpdatesTheBankOrReportsWhyNot()
    {
        using var box = new Sandbox();
        var source = box.Skill(Path.Combine(box.Folder, "source"), "alpha");
        var (found, _) = await box.Library.Discover(source);
        await box.Library.Add(found, ".");
        box.Skill(source, "alpha", "Version two.\n");
        // Exit code 0 and empty standard error mean the update was applied, which the new text in
        // the active SKILL.md confirms.
        Assert.Equal((0, ""), CheckUpdates(box.Root));
        Assert.EndsWith("Version two.\n", File.ReadAllText(Path.Combine((await box.Find("alpha")).Active, "SKILL.md")));

        // A state file with a higher version makes the check refuse, with exit code 1 and a
        // message on standard error.
        File.WriteAllText(Path.Combine(box.Root, "state.json"), """{"Version": 2}""");
        Assert.Equal((1, "This bank requires a newer SkillBank."), CheckUpdates(box.Root));
    }

    static (int, string) CheckUpdates(string bank)
    {
        // Runs the built app as a separate dotnet process with --check-updates and SKILLSHELF_DATA
        // pointing at the sandbox bank. Standard error is read to the end before WaitForExit so a
        // full pipe cannot stall the child.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SkillShelf.dll"));
        start.ArgumentList.Add("--check-updates");
        start.Environment["SKILLSHELF_DATA"] = bank;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, error);
    }
}
