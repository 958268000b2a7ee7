/*
 * Drives MainViewModel end to end against a bank built by Sandbox. It runs the model's commands
 * and sets its bound properties in the order the window would, then checks both the model's text
 * and the files on disk. Most tests begin with Started, so the lists are already filled before
 * anything is selected. Tests share no state: each one owns a Sandbox that its using declaration
 * disposes. They run as AvaloniaFact, so the model's work happens on the headless UI thread.
 */
using Avalonia.Headless.XUnit;
using SkillShelf.Core;
using SkillShelf.Desktop;

namespace SkillShelf.Tests;

/// <summary>Each job of the window, through MainViewModel on a real bank, as the window's buttons run it.</summary>
public class ViewModelTests
{
    /// <summary>
    /// Builds the model on the sandbox paths and awaits one RefreshCommand run. The tests read
    /// Skills, Existing and the selection right after this, so the refresh must have finished
    /// first.
    /// </summary>
    static async Task<MainViewModel> Started(Sandbox box)
    {
        var model = new MainViewModel(box.Paths);
        await model.RefreshCommand.ExecuteAsync(null);
        return model;
    }

    [AvaloniaFact]
    public async Task InstalledSkillsAreFilteredInspectedAndImported()
    {
        using var box = new Sandbox();
        // Both skills go straight into an agent's own skills folder, not into the bank, so they
        // show up as installed skills rather than managed ones until one is imported.
        box.Skill(Path.Combine(box.Paths.Skills(Agent.Codex), "mine"), "mine");
        box.Skill(Path.Combine(box.Paths.Skills(Agent.Claude), "theirs"), "theirs");
        var model = await Started(box);
        // Workspace index 1 is expected while only unmanaged installed skills exist. Elsewhere, 0
        // is expected with a managed skill selected, and 7 with the editor open.
        Assert.Equal(1, model.SelectedWorkspace);
        // The agent filter takes the agent name as a string: "Claude" leaves only theirs, and
        // "All" below brings both back.
        model.FilterInstalledAgentCommand.Execute("Claude");
        Assert.Equal(["theirs"], model.Existing.Select(e => e.Name));
        // A search that matches nothing swaps in the installed list's empty message. It is cleared
        // back to an empty string before selecting mine, because Single would throw on the
        // filtered list.
        model.InstalledSearch = "nothing";
        Assert.Equal("No installed skills match your search.", model.InstalledEmptyMessage);
        model.InstalledSearch = "";
        model.FilterInstalledAgentCommand.Execute("All");
        model.SelectedExisting = model.Existing.Single(e => e.Name == "mine");
        Assert.True(model.CanImportExisting);
        // Importing brings the selected installed skill into the bank, so it joins Skills and its
        // description changes to the already-managed text.
        await model.ImportCommand.ExecuteAsync(null);
        Assert.Equal(["mine"], model.Skills.Select(s => s.Name));
        Assert.Equal("This skill is already managed in your shared bank.", model.ExistingDescription);
    }

    [AvaloniaFact]
    public async Task SourceIsLoadedAddedMappedAndChecked()
    {
        using var box = new Sandbox();
        var model = await Started(box);
        // Discovering this remote source is expected to list exactly two skills, in the asserted
        // order.
        model.SourceInput = "https://github.com/acme/agent-skills";
        await model.DiscoverCommand.ExecuteAsync(null);
        Assert.Equal(["code-review", "pdf-tools"], model.Available.Select(a => a.Name));
        model.SelectedAvailable = model.Available.Single(a => a.Name == "pdf-tools");
        await model.AddSkillCommand.ExecuteAsync(null);
        Assert.Equal("Skill added. Enable it for Codex, Claude, or both.", model.Status);
        model.SelectedSkill = model.Skills.Single();
        // The Baseline assertion reads the skill back from the bank through Find, not from the
        // model.
        await model.MapSourceCommand.ExecuteAsync(null);
        Assert.Null((await box.Find("pdf-tools")).Baseline);

        // A commit to the source repository gives the next check an upstream change to pdf-tools.
        box.Commit("acme/agent-skills", "skills/pdf-tools/reference.md", "Upstream edit.\n");
        await model.CheckUpdatesCommand.ExecuteAsync(null);
        // ShowUpdates changes the library heading, while the check itself has stamped CheckStatus
        // and added an activity line for the skill.
        model.ShowUpdatesCommand.Execute(null);
        Assert.Equal("Updates", model.LibraryHeading);
        Assert.Equal("Review update", model.SelectedSkillStatus);
        Assert.StartsWith("Last check", model.CheckStatus);
        Assert.Contains("pdf-tools has an update for review", model.Activity);

        // The check is started but not awaited, so Busy can be read and Cancel issued while it
        // runs. Awaiting it afterwards must finish without throwing and leave the cancelled
        // status.
        var check = model.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.True(model.Busy);
        model.CancelCommand.Execute(null);
        await check;
        Assert.Equal("Cancelled. Active skills remain unchanged.", model.Status);
    }

    [AvaloniaFact]
    public async Task SwitchesSearchAndFolderWorkOnTheSelectedSkill()
    {
        using var box = new Sandbox();
        var source = Path.Combine(box.Folder, "source");
        box.Skill(Path.Combine(source, "alpha"), "alpha");
        box.Skill(Path.Combine(source, "beta"), "beta");
        // Both skills are added to the bank through the library before the model exists, so the
        // first refresh already lists them.
        var (found, _) = await box.Library.Discover(source);
        await box.Library.Add(found, "alpha"); await box.Library.Add(found, "beta");
        var model = await Started(box);
        // A partial name is enough to filter, and the selection follows the filtered list to beta.
        model.Search = "bet";
        Assert.Equal(["beta"], model.Skills.Select(s => s.Name));
        Assert.Equal("beta", model.SelectedSkill!.Name);
        // Both switches are set and then applied together, which gives the combined summary.
        model.CodexEnabled = true; model.ClaudeEnabled = true;
        await model.ApplySwitchesCommand.ExecuteAsync(null);
        Assert.Equal("Codex & Claude", model.EnabledSummary);
        // SetRowSwitch acts by skill id and agent, as a list row does. Turning Claude off removes
        // beta from Claude's skills folder.
        await model.SetRowSwitch(model.SelectedSkill!.Id, Agent.Claude, false);
        Assert.False(Files.Exists(Path.Combine(box.Paths.Skills(Agent.Claude), "beta")));
        model.Search = "zzz";
        Assert.Equal("No skills match your search.", model.EmptyLibraryMessage);
        model.Search = "";
        model.SelectedSkill = model.Skills.First();
        // The target given to the opener must be the skill's Active folder, read back from the log
        // that LastOpened polls.
        model.OpenFolderCommand.Execute(null);
        Assert.Equal(model.SelectedSkill!.Active, await TestApp.LastOpened(box));
    }

    [AvaloniaFact]
    public async Task UpdateIsReviewedWithAProposalAcceptedRolledBackAndResumed()
    {
        using var box = new Sandbox();
        // SKILL.md has three paragraphs, so a local edit to the first and an upstream edit to the
        // third touch different parts.
        var source = box.Skill(Path.Combine(box.Folder, "source"), "alpha", "One.\n\nTwo.\n\nThree.\n");
        var (found, _) = await box.Library.Discover(source);
        await box.Library.Add(found, ".");
        var active = Path.Combine((await box.Find("alpha")).Active, "SKILL.md");
        // The active copy gets a local edit before the source changes too. After Check, the skill
        // therefore has an update to review, as CanReview confirms.
        File.WriteAllText(active, File.ReadAllText(active).Replace("One.", "Mine."));
        box.Skill(source, "alpha", "One.\n\nTwo.\n\nTheirs.\n");
        await box.Library.Check();
        var model = await Started(box);
        Assert.True(model.CanReview);
        model.MergeAgent = Agent.Codex;
        model.Feedback = "Keep mine.";
        // Suggest sends the feedback with the chosen merge agent. It clears Feedback, adds the
        // user turn to Conversation and fills Changes with a proposal.
        await model.SuggestCommand.ExecuteAsync(null);
        Assert.Equal("", model.Feedback);
        Assert.Contains("user: Keep mine.", model.Conversation);
        Assert.Contains("Proposed evolving summary", model.Changes);
        // Accepting keeps both edits, the local first paragraph and the upstream third.
        await model.AcceptCommand.ExecuteAsync(null);
        Assert.Contains("Mine.", model.Instructions);
        Assert.Contains("Theirs.", model.Instructions);

        model.Guidance = "Prefer short lines.";
        // Guidance is read back from the bank, and it is saved before the rollback.
        await model.SaveGuidanceCommand.ExecuteAsync(null);
        Assert.Equal("Prefer short lines.", (await box.Find("alpha")).Guidance);
        // Rollback drops the accepted upstream text and pauses updates, and Resume makes the skill
        // up to date again.
        await model.RollbackCommand.ExecuteAsync(null);
        Assert.Equal("Updates paused", model.SelectedSkillStatus);
        Assert.DoesNotContain("Theirs.", model.Instructions);
        await model.ResumeCommand.ExecuteAsync(null);
        Assert.Equal("Up to date", model.SelectedSkillStatus);
    }

    [AvaloniaFact]
    public async Task PluginsAreManagedAndPresetsRestoreSkillAndPluginSwitches()
    {
        using var box = new Sandbox();
        var (found, _) = await box.Library.Discover(box.Skill(Path.Combine(box.Folder, "source"), "alpha"));
        await box.Library.Add(found, ".");
        var model = await Started(box);
        // PluginAgent selects which agent the marketplace and install commands act on, so it is
        // set before each pair.
        model.PluginAgent = Agent.Codex;
        model.MarketplaceInput = Path.Combine(Sandbox.Repo, "stubs/marketplaces/codex-sample");
        await model.AddMarketplaceCommand.ExecuteAsync(null);
        model.PluginInput = "linter@codex-sample";
        await model.InstallPluginCommand.ExecuteAsync(null);
        model.PluginAgent = Agent.Claude;
        model.MarketplaceInput = Path.Combine(Sandbox.Repo, "stubs/marketplaces/claude-sample");
        await model.AddMarketplaceCommand.ExecuteAsync(null);
        model.PluginInput = "formatter@claude-sample";
        await model.InstallPluginCommand.ExecuteAsync(null);
        // An explicit load lists plugins for both agents, Codex's first.
        await model.LoadPluginsCommand.ExecuteAsync(null);
        Assert.Equal(["linter@codex-sample", "formatter@claude-sample"], model.Plugins.Select(p => p.Id));

        // Clearing Enabled before turning Codex on means the preset saved next holds Codex alone
        // for this skill.
        model.SelectedSkill!.Enabled.Clear();
        model.CodexEnabled = true;
        await model.ApplySwitchesCommand.ExecuteAsync(null);
        model.PresetName = "work";
        await model.SavePresetCommand.ExecuteAsync(null);
        // At this point the preset has been saved with the skill on for Codex. Below, the Codex
        // plugin and that skill switch are both turned off, so only the preset can bring them
        // back.
        model.SelectedPlugin = model.Plugins.Single(p => p.Agent == Agent.Codex);
        Assert.True(model.CanTogglePlugin && model.CanUpdatePlugin);
        model.PluginEnabled = false;
        await model.ApplyPluginCommand.ExecuteAsync(null);
        Assert.False(model.SelectedPlugin!.Enabled);
        await model.UpdatePluginCommand.ExecuteAsync(null);
        Assert.StartsWith("Native update completed.", model.Status);
        model.CodexEnabled = false;
        await model.ApplySwitchesCommand.ExecuteAsync(null);

        model.SelectedPreset = "work";
        await model.ApplyPresetCommand.ExecuteAsync(null);
        Assert.StartsWith("Preset applied.", model.Status);
        Assert.True((await box.Find("alpha")).CodexEnabled);
        // The plugin state is read again through a fresh AgentAdapter over the bank's store, not
        // from the model.
        Assert.True((await new AgentAdapter(Agent.Codex, box.Library.Store).Inventory()).Single().Enabled);
    }

    [AvaloniaFact]
    public async Task BackgroundChecksAreScheduledAndUnscheduled()
    {
        using var box = new Sandbox();
        var model = await Started(box);
        // Enabling must write the plist at the path a new Scheduler on the sandbox paths reports,
        // and disabling must remove it.
        await model.EnableScheduleCommand.ExecuteAsync(null);
        Assert.Equal("Background checks enabled every 15 minutes while logged in.", model.Status);
        Assert.True(File.Exists(new Scheduler(box.Paths).Plist));
        await model.DisableScheduleCommand.ExecuteAsync(null);
        Assert.Equal("Background checks disabled.", model.Status);
        Assert.False(File.Exists(new Scheduler(box.Paths).Plist));
    }

    [AvaloniaFact]
    public async Task DiscoverBrowsesSearchesPreviewsAndAddsForTheChosenAgents()
    {
        using var box = new Sandbox();
        CatalogServer.Use();
        var model = await Started(box);
        // The first page holds three items and says more are available; loading more adds a second
        // page of three.
        await model.ShowDiscoverCommand.ExecuteAsync(null);
        Assert.Equal(3, model.DiscoverItems.Count);
        Assert.True(model.CanLoadMoreDiscover);
        await model.LoadMoreDiscoverCommand.ExecuteAsync(null);
        Assert.Equal(6, model.DiscoverItems.Count);
        // The preview fills after the list, so it is polled with Until.
        await TestApp.Until(() => model.DiscoverInstructions.Contains("PDF tools"));

        // Setting the query starts a new search with no command, hence the wait for one result and
        // its preview.
        model.DiscoverQuery = "code";
        await TestApp.Until(() => model.DiscoverItems.Count == 1 && model.DiscoverInstructions.Contains("Code review"));
        Assert.Equal("Results for ‘code’", model.DiscoverMessage);
        // Choosing an agent is what allows adding, and the added skill is then enabled for Claude
        // in the bank.
        model.DiscoverClaude = true;
        Assert.True(model.CanAddDiscover);
        await model.AddDiscoverCommand.ExecuteAsync(null);
        Assert.True(model.DiscoverIsAdded);
        Assert.True((await box.Find("code-review")).ClaudeEnabled);
        model.OpenDiscoverSourceCommand.Execute(null);
        Assert.Equal("https://github.com/acme/agent-skills", await TestApp.LastOpened(box));
        // Opening it in the library jumps to workspace 0 with the added skill selected.
        model.OpenDiscoverLibraryCommand.Execute(null);
        Assert.Equal((0, "code-review"), (model.SelectedWorkspace, model.SelectedSkill?.Name));

        await model.ShowDiscoverCommand.ExecuteAsync(null);
        await model.SetDiscoverViewCommand.ExecuteAsync("Trending");
        Assert.Equal("code-review", model.DiscoverItems[0].Name);
        // A query for a standalone entry marks it unsupported and turns off the agent choice.
        model.DiscoverQuery = "standalone";
        await TestApp.Until(() => model.DiscoverIsUnsupported);
        Assert.False(model.CanChooseDiscoverAgents);
    }

    [AvaloniaFact]
    public async Task EditorSavesDiscardsReloadsAndAsksBeforeLeavingUnsavedChanges()
    {
        using var box = new Sandbox();
        var source = box.Skill(Path.Combine(box.Folder, "source"), "alpha");
        File.WriteAllText(Path.Combine(source, "notes.md"), "Notes.\n");
        var (found, _) = await box.Library.Discover(source);
        await box.Library.Add(found, ".");
        var (other, _) = await box.Library.Discover(box.Skill(Path.Combine(box.Folder, "other"), "beta"));
        await box.Library.Add(other, ".");
        var model = await Started(box);
        model.SelectedSkill = model.Skills.Single(s => s.Name == "alpha");
        // Answers to the leave prompt are used in the order the test triggers them: Cancel on the
        // first switch to notes, Discard on the second, and Save when the editor closes.
        var decisions = new Queue<EditorLeaveDecision>([EditorLeaveDecision.Cancel, EditorLeaveDecision.Discard, EditorLeaveDecision.Save]);
        model.EditorDecision = () => Task.FromResult(decisions.Dequeue());
        await model.OpenEditorCommand.ExecuteAsync(null);
        // Opening the editor moves to workspace 7 and starts on SKILL.md.
        Assert.Equal((7, "SKILL.md"), (model.SelectedWorkspace, model.SelectedEditorFile?.Path));
        var skillFile = Path.Combine(model.SelectedSkill!.Active, "SKILL.md");
        var notes = model.EditorFiles.Single(f => f.Path == "notes.md");

        // Appending to EditorContent marks the file dirty, and saving writes the text to the
        // active SKILL.md.
        model.EditorContent += "Saved line.\n";
        Assert.Equal("Unsaved changes", model.EditorDirtyLabel);
        await model.SaveEditorCommand.ExecuteAsync(null);
        Assert.EndsWith("Saved line.\n", File.ReadAllText(skillFile));
        model.EditorContent += "Dropped.\n";
        // Discard drops the unsaved text. A later change made outside the editor only shows up
        // after Reload.
        model.DiscardEditorCommand.Execute(null);
        Assert.False(model.EditorIsDirty);
        File.AppendAllText(skillFile, "Outside.\n");
        await model.ReloadEditorFileCommand.ExecuteAsync(null);
        Assert.EndsWith("Outside.\n", model.EditorContent);

        // With a draft pending, Cancel refuses the first switch to notes and the selection stays
        // put. The second switch discards the draft, so the file never receives it.
        model.EditorContent += "Draft.\n";
        await model.SelectEditorFileAsync(notes);
        Assert.Equal("SKILL.md", model.SelectedEditorFile?.Path);
        await model.SelectEditorFileAsync(notes);
        Assert.Equal("Notes.\n", model.EditorContent);
        Assert.DoesNotContain("Draft.", File.ReadAllText(skillFile));
        // Picking another skill while the editor is open opens that skill's files.
        model.SelectedSkill = model.Skills.Single(s => s.Name == "beta");
        // The other skill's files load after the selection changes, so the title and content are
        // polled.
        await TestApp.Until(() => model.EditorTitle == "beta" && model.EditorContent.Contains("name: beta"));
        Assert.Equal((7, "beta"), (model.SelectedWorkspace, model.SelectedSkill?.Name));
        model.SelectedSkill = model.Skills.Single(s => s.Name == "alpha");
        await TestApp.Until(() => model.EditorTitle == "alpha" && model.SelectedEditorFile?.Path == "SKILL.md");
        await model.SelectEditorFileAsync(model.EditorFiles.Single(f => f.Path == "notes.md"));
        model.EditorContent = "Notes, edited.\n";
        // Closing with unsaved notes asks once more, and the queued Save writes them before the
        // view returns to workspace 0.
        model.CloseEditorCommand.Execute(null);
        await TestApp.Until(() => model.SelectedWorkspace == 0);
        Assert.Equal("Notes, edited.\n", File.ReadAllText(Path.Combine(model.SelectedSkill!.Active, "notes.md")));
    }
}
