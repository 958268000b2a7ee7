/*
 * Drives the desktop window: it loads a LibraryState snapshot and an installed-skill inventory
 * from Library, then exposes them to the UI as filtered observable collections and computed
 * properties. Most mutating commands go through Work, which runs one operation at a time, reloads
 * the snapshot afterwards and reports the outcome in Status. SelectedWorkspace picks the screen: 0
 * to 5 come from Navigate, 6 is the skills.sh catalog browser and 7 is the file editor. Catalog
 * requests, preview requests and editor reads each keep their own token source and drop their
 * results once a newer request replaces them. The editor protects unsaved text: workspace, skill
 * and file changes are reverted at once and replayed only after ConfirmEditorTransitionAsync
 * agrees.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkillShelf.Core;

namespace SkillShelf.Desktop;

public partial class MainViewModel(Library library, ISkillsCatalog? catalog = null) : ObservableObject
{
    /// <summary>
    /// A null catalog argument falls back to SkillsShCatalog, so every discover request below can
    /// rely on a non-null catalog.
    /// </summary>
    private readonly ISkillsCatalog catalog = catalog ?? new SkillsShCatalog();
    /// <summary>
    /// This is the snapshot that all library views read. Reload replaces it as a whole, and until
    /// then it is a default instance, so the count properties can be read before the first refresh.
    /// </summary>
    private LibraryState state = new();
    /// <summary>
    /// This holds the token source of the action that Work is running. It is non-null only while
    /// Busy is true, and Cancel signals it.
    /// </summary>
    private CancellationTokenSource? operation;
    private List<DiscoveredSkill> installedInventory = [];
    /// <summary>
    /// Each of these identifies the newest catalog or preview request. Async continuations compare
    /// their own source to the field by reference and drop their results when a newer request has
    /// replaced it.
    /// </summary>
    private CancellationTokenSource? catalogRequest, previewRequest;
    /// <summary>
    /// This is the source returned by the last successful Discover. AddSkill and MapSource need it
    /// together with SelectedAvailable.
    /// </summary>
    private Source? discoveredSource;
    /// <summary>
    /// This is the loaded preview of SelectedDiscoverSkill, and it is cleared on every selection
    /// change. AddDiscover requires it, and its Name takes precedence over the catalog item's name
    /// in the duplicate check.
    /// </summary>
    private CatalogPreview? catalogPreview;
    /// <summary>
    /// catalogLoaded records whether the first page for the current query arrived, and ShowDiscover
    /// reads it. catalogHasMore means more browse pages exist. suppressDiscoverSearch stops the
    /// debounced search while SetDiscoverView clears the query. initialNavigationApplied limits the
    /// first-run jump to one Refresh.
    /// </summary>
    private bool catalogLoaded, catalogHasMore, suppressDiscoverSearch, initialNavigationApplied;
    /// <summary>
    /// This is the next browse page to request. It becomes 1 after page 0 loads and advances only
    /// when a later page succeeds.
    /// </summary>
    private int nextCatalogPage;
    /// <summary>
    /// Fetched items move into DiscoverItems in batches of this size. For example, a page of 60
    /// shows 24 and queues 36, and the next two LoadMoreDiscover calls show 24 and then 12 without
    /// any network call.
    /// </summary>
    private const int DiscoverBatchSize = 24;
    /// <summary>
    /// Filter rebuilds this list from state.Skills. It is never edited directly.
    /// </summary>
    public ObservableCollection<Skill> Skills { get; } = [];
    /// <summary>
    /// FilterInstalled rebuilds this list from installedInventory.
    /// </summary>
    public ObservableCollection<DiscoveredSkill> Existing { get; } = [];
    public ObservableCollection<PluginItem> Plugins { get; } = [];
    public ObservableCollection<SourceChoice> Available { get; } = [];
    public ObservableCollection<string> Presets { get; } = [];
    /// <summary>
    /// Each [ObservableProperty] field generates a public property. Its partial On…Changing and
    /// On…Changed hooks further down react to new values.
    /// </summary>
    [ObservableProperty] private Skill? selectedSkill;
    [ObservableProperty] private DiscoveredSkill? selectedExisting;
    [ObservableProperty] private PluginItem? selectedPlugin;
    [ObservableProperty] private SourceChoice? selectedAvailable;
    [ObservableProperty] private string? selectedPreset;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private string installedSearch = "";
    [ObservableProperty] private string installedAgentFilter = "All";
    [ObservableProperty] private bool isDetailToolsOpen;
    [ObservableProperty] private string sourceInput = "";
    [ObservableProperty] private string pluginInput = "";
    [ObservableProperty] private string marketplaceInput = "";
    [ObservableProperty] private string presetName = "";
    [ObservableProperty] private string feedback = "";
    [ObservableProperty] private string guidance = "";
    [ObservableProperty] private string status = "Your existing skills stay unchanged until you import them.";
    [ObservableProperty] private string instructions = "Select a skill to read its instructions.";
    [ObservableProperty] private string changes = "Select an update to review its changes.";
    [ObservableProperty] private string conversation = "";
    [ObservableProperty] private string activity = "";
    [ObservableProperty] private string checkStatus = "Not checked yet";
    /// <summary>
    /// The workspace index that the Is…NavigationSelected properties test. Their mapping is 0 for
    /// the library and updates, 1 for installed skills, 2 for sources, 3 for plugins, 4 for
    /// presets, 5 for activity, 6 for discover and 7 for the editor.
    /// </summary>
    [ObservableProperty] private int selectedWorkspace;
    [ObservableProperty] private int selectedDetailTab;
    [ObservableProperty] private bool isUpdateFilter;
    [ObservableProperty] private bool busy;
    /// <summary>
    /// These are editable copies of the selected skill's switches. ApplySwitches writes them back.
    /// EnabledSummary reads the skill itself, not these fields.
    /// </summary>
    [ObservableProperty] private bool codexEnabled;
    [ObservableProperty] private bool claudeEnabled;
    [ObservableProperty] private bool pluginEnabled;
    [ObservableProperty] private Agent mergeAgent;
    [ObservableProperty] private Agent pluginAgent;
    public ObservableCollection<CatalogSkill> DiscoverItems { get; } = [];
    [ObservableProperty] private CatalogSkill? selectedDiscoverSkill;
    [ObservableProperty] private string discoverQuery = "";
    [ObservableProperty] private string discoverMessage = "Browse skills from skills.sh.";
    [ObservableProperty] private string discoverPreviewMessage = "Select a skill to see its instructions.";
    [ObservableProperty] private string discoverInstructions = "";
    [ObservableProperty] private bool discoverLoading, discoverPreviewLoading, discoverCodex, discoverClaude;
    /// <summary>
    /// This queue holds catalog items that were fetched but are not shown yet. AppendCatalogBatch
    /// drains it.
    /// </summary>
    private readonly Queue<CatalogSkill> pendingCatalogItems = new();
    /// <summary>
    /// This set holds the keys of every item queued since the last search, built from source and
    /// skill id with a newline between them. Matching ignores case, so repeated rows across pages
    /// are queued only once.
    /// </summary>
    private readonly HashSet<string> catalogIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// discoverView is either "Popular" or "Trending". loadedQuery is the trimmed query of the last
    /// search that got past the debounce, and a non-empty value stops LoadMoreDiscover from paging.
    /// </summary>
    private string discoverView = "Popular", loadedQuery = "";
    /// <summary>
    /// This is the baseline of the open text file, taken from the last read or save. EditorContent
    /// is compared with its Text to decide dirtiness, and it is null while a file loads or when the
    /// file is not text.
    /// </summary>
    private SkillEditorDocument? editorDocument;
    /// <summary>
    /// The Changing hook records the previous file selection here, so that the Changed hook can put
    /// it back.
    /// </summary>
    private SkillEditorFile? priorEditorFile;
    /// <summary>
    /// The Changing hook records the previous skill selection here, so that
    /// InterceptEditorSkillChange can put it back.
    /// </summary>
    private Skill? priorEditorSkill;
    /// <summary>
    /// These re-entrancy flags work as follows. settingEditorFile and revertingEditorSkill mark
    /// assignments made by code, so the change hooks let them through. editorDecisionPending blocks
    /// a second prompt while one is open. permittingEditorNavigation lets a confirmed navigation
    /// pass both interceptors.
    /// </summary>
    private bool settingEditorFile, revertingEditorSkill, editorDecisionPending, permittingEditorNavigation;
    /// <summary>
    /// This is the id of the skill whose files fill EditorFiles. OpenEditor sets it only after the
    /// file list arrives.
    /// </summary>
    private string? editorSkillId;
    /// <summary>
    /// BeginEditorRead and CancelEditorReads both increment this counter. A read keeps the value it
    /// started with and discards its result when the counter has moved on.
    /// </summary>
    private int editorRequest;
    private CancellationTokenSource? editorRead;
    public ObservableCollection<SkillEditorFile> EditorFiles { get; } = [];
    [ObservableProperty] private SkillEditorFile? selectedEditorFile;
    [ObservableProperty] private string editorContent = "";
    [ObservableProperty] private string editorPreviewText = "";
    [ObservableProperty] private string editorTitle = "Skill editor";
    [ObservableProperty] private string editorStatus = "Choose a file to begin.";
    [ObservableProperty] private bool editorIsDirty, editorIsText, editorIsImage, editorSaving, editorTransitioning, editorShowPreview, editorCompact;
    [ObservableProperty] private Bitmap? editorImage;
    /// <summary>
    /// Each RefreshEditorPreview call increments this counter. After its delay, only the call
    /// holding the latest value writes the preview.
    /// </summary>
    private int previewVersion;

    /// <summary>
    /// Builds a Library over a Store at Paths.Default and uses the default catalog.
    /// </summary>
    public MainViewModel() : this(Paths.Default) { }
    public MainViewModel(Paths paths)
        : this(new Library(new Store(paths)), null) { }

    /// <summary>
    /// Lists every Agent value, and LoadPlugins iterates over it.
    /// </summary>
    public Agent[] Agents => Enum.GetValues<Agent>();
    public bool Idle => !Busy;
    public int SkillCount => state.Skills.Count;
    /// <summary>
    /// Counts the skills that have a Pending update. The Updates filter uses the same test.
    /// </summary>
    public int UpdateCount => state.Skills.Count(s => s.Pending is not null);
    public bool HasVisibleSkills => Skills.Count > 0;
    public string LibraryHeading => IsUpdateFilter ? "Updates" : "Your skills";

    /// <summary>
    /// A non-blank search takes precedence. With an empty search, the message depends on whether
    /// the update filter is on.
    /// </summary>
    public string EmptyLibraryMessage => string.IsNullOrWhiteSpace(Search)
        ? (IsUpdateFilter ? "No updates are waiting for review." : "Your bank is empty. Import a skill or add a source to get started.")
        : "No skills match your search.";
    public bool IsLibraryNavigationSelected => SelectedWorkspace == 0 && !IsUpdateFilter;
    public bool IsUpdatesNavigationSelected => SelectedWorkspace == 0 && IsUpdateFilter;
    public bool IsExistingNavigationSelected => SelectedWorkspace == 1;
    public bool IsSourceNavigationSelected => SelectedWorkspace == 2;
    public bool IsPluginsNavigationSelected => SelectedWorkspace == 3;
    public bool IsPresetsNavigationSelected => SelectedWorkspace == 4;
    public bool IsActivityNavigationSelected => SelectedWorkspace == 5;
    public bool HasSkill => SelectedSkill is not null;
    public int InstalledCount => installedInventory.Count;
    public bool HasVisibleInstalled => Existing.Count > 0;
    public bool AllInstalledSelected => InstalledAgentFilter == "All";
    public bool CodexInstalledSelected => InstalledAgentFilter == "Codex";
    public bool ClaudeInstalledSelected => InstalledAgentFilter == "Claude";
    /// <summary>
    /// Search text takes precedence over the agent filter. For example, an empty search with the
    /// filter set to "Codex" gives "No installed skills for Codex."
    /// </summary>
    public string InstalledEmptyMessage => !string.IsNullOrWhiteSpace(InstalledSearch)
        ? "No installed skills match your search."
        : !AllInstalledSelected ? $"No installed skills for {InstalledAgentFilter}." : "No installed skills found.";
    /// <summary>
    /// Only a skill that is neither managed nor native-owned can be imported. Import itself does
    /// not check this, so the command binding relies on this property.
    /// </summary>
    public bool CanImportExisting => SelectedExisting is { Managed: false, NativeOwned: false };
    public string ExistingTitle => SelectedExisting?.Name ?? "Your installed skills";
    public string ExistingSkillDescription => SelectedExisting?.Description ?? "Choose a skill to see its details.";

    /// <summary>
    /// The arms are tested in order, so a skill that is both native-owned and managed gets the
    /// native-owned message.
    /// </summary>
    public string ExistingDescription => SelectedExisting switch
    {
        null => "Choose a skill to inspect its location and ownership.",
        { NativeOwned: true } => "This skill belongs to its native app. Manage it there to keep its updates intact.",
        { Managed: true } => "This skill is already managed in your shared bank.",
        _ => "Bring this skill into your shared bank. Its original files will be backed up.",
    };

    public string SelectedSkillStatus => SelectedSkill?.Status ?? "Choose a skill";
    /// <summary>
    /// Shows the last path segment of the mapped source's location, after trailing slashes are
    /// trimmed. For example, "owner/repo/" gives "repo". A skill without a SourceId, or whose
    /// source is missing from state, shows "Local copy".
    /// </summary>
    public string SelectedSourceName
    {
        get
        {
            var id = SelectedSkill?.SourceId;
            var source = id is null ? null : state.Sources.FirstOrDefault(s => s.Id == id);
            return source is null ? "Local copy" : source.Location.TrimEnd('/').Split('/')[^1];
        }
    }
    /// <summary>
    /// Reads the skill's own CodexEnabled and ClaudeEnabled flags. When both are false the result
    /// is "Not enabled", and with no skill selected it is a dash.
    /// </summary>
    public string EnabledSummary => SelectedSkill is null
        ? "—"
        : SelectedSkill.CodexEnabled && SelectedSkill.ClaudeEnabled ? "Codex & Claude"
        : SelectedSkill.CodexEnabled ? "Codex"
        : SelectedSkill.ClaudeEnabled ? "Claude Code"
        : "Not enabled";
    public int CodexSkillCount => state.Skills.Count(s => s.CodexEnabled);
    public int ClaudeSkillCount => state.Skills.Count(s => s.ClaudeEnabled);
    public bool CanTogglePlugin => SelectedPlugin?.CanToggle ?? false;
    public bool CanUpdatePlugin => SelectedPlugin?.CanUpdate ?? false;
    public bool CanReview => SelectedSkill?.Pending is not null;
    public string SelectedTitle => SelectedSkill?.Name ?? "Your bank, ready when you are";

    public string SelectedDescription => SelectedSkill is not null
        ? SelectedSkill.Description
        : "Import an existing skill or add a source. Then choose which apps can use it.";

    /// <summary>
    /// A null SourceId means a local copy. An id that no source in the current snapshot matches
    /// shows "Source needed" instead of a location.
    /// </summary>
    public string SourceDescription
    {
        get
        {
            var id = SelectedSkill?.SourceId;
            return id is null ? "Local copy · source needed for updates"
                : state.Sources.FirstOrDefault(s => s.Id == id)?.Location ?? "Source needed";
        }
    }

    /// <summary>
    /// Remembers the outgoing selection, so that the editor interception can restore it.
    /// </summary>
    partial void OnSelectedSkillChanging(Skill? oldValue, Skill? newValue) => priorEditorSkill = oldValue;

    partial void OnSelectedSkillChanged(Skill? value)
    {
        // When the editor reverts the selection, the nested assignment re-enters this hook with
        // revertingEditorSkill set and fills in the details for the restored skill. The outer call
        // therefore stops here.
        if (InterceptEditorSkillChange(value)) return;
        // GetValueOrDefault treats an agent missing from Enabled as disabled.
        CodexEnabled = value is not null && value.Enabled.GetValueOrDefault(Agent.Codex);
        ClaudeEnabled = value is not null && value.Enabled.GetValueOrDefault(Agent.Claude);
        Guidance = value?.Guidance ?? "";
        try
        {
            // Reads SKILL.md synchronously from the skill's Active folder. IOException and its
            // subclasses, such as a missing file, become a readable message. Other exceptions are
            // not caught here.
            Instructions = value is null ? "Select a skill to read its instructions." : File.ReadAllText(Path.Combine(value.Active, "SKILL.md"));
        }
        catch (IOException error)
        {
            Instructions = $"Could not read this skill. Restore SKILL.md in its folder, then refresh.\n{error.Message}";
        }
        Changes = "No update waiting for review.";
        Conversation = "";
        var pending = value?.Pending;
        if (value is not null && pending is not null)
        {
            try
            {
                // A proposal with no unresolved questions is materialized into a proposed copy,
                // and the diff is taken against that copy. Otherwise the diff is taken against the
                // raw upstream files.
                var proposed = pending.Proposal is { Unresolved.Count: 0 } proposal
                    ? Proposals.Materialize(library.Store.Paths.Root, value, pending, proposal)
                    : pending.Upstream;
                Changes = $"{pending.Proposal?.Summary ?? "Upstream changes. Request an AI proposal to preserve your edits."}\n\n{Files.Diff(value.Active, proposed)}";
                // Only the materialized copy is deleted after diffing. The upstream folder belongs
                // to the pending update and is kept.
                if (proposed != pending.Upstream) Files.Delete(proposed);
                // The open questions and proposed guidance are appended whenever a proposal
                // exists, even one whose questions blocked materialization above.
                if (pending.Proposal is { } current)
                    Changes = $"{Changes}\n\nOpen questions: {string.Join("; ", current.Unresolved)}\n\nProposed evolving summary:\n{current.Guidance}";
            }
            catch (Exception error)
            {
                // Any failure while materializing or diffing replaces the whole Changes text, so
                // no partial diff is shown.
                Changes = $"Proposal cannot be applied: {error.Message}";
            }
            // The review conversation is shown as "Role: Text" blocks separated by blank lines.
            Conversation = string.Join("\n\n", pending.Conversation.Select(m => $"{m.Role}: {m.Text}"));
        }
        // The tools panel has nothing to act on without a skill, so clearing the selection closes
        // it.
        if (value is null) IsDetailToolsOpen = false;
        // The computed properties that read SelectedSkill do not notify on their own, so their
        // names are raised here.
        foreach (var name in new[] { nameof(HasSkill), nameof(CanReview), nameof(SelectedTitle), nameof(SelectedDescription),
            nameof(SourceDescription), nameof(SelectedSkillStatus), nameof(SelectedSourceName), nameof(EnabledSummary) })
            OnPropertyChanged(name);
    }

    partial void OnSelectedExistingChanged(DiscoveredSkill? value)
    {
        foreach (var name in new[] { nameof(CanImportExisting), nameof(ExistingTitle), nameof(ExistingDescription), nameof(ExistingSkillDescription) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// PluginEnabled is an editable copy of the plugin's state. It takes effect only through
    /// ApplyPlugin.
    /// </summary>
    partial void OnSelectedPluginChanged(PluginItem? value)
    {
        PluginEnabled = value?.Enabled ?? false;
        OnPropertyChanged(nameof(CanTogglePlugin));
        OnPropertyChanged(nameof(CanUpdatePlugin));
    }

    partial void OnSearchChanged(string value) => Filter();
    partial void OnInstalledSearchChanged(string value) => FilterInstalled();

    partial void OnInstalledAgentFilterChanged(string value)
    {
        FilterInstalled();
        foreach (var name in new[] { nameof(AllInstalledSelected), nameof(CodexInstalledSelected), nameof(ClaudeInstalledSelected) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The editor check comes first, because it may revert the change. Leaving workspace 6 cancels
    /// catalog work, and leaving 7 cancels pending file reads. Unsaved editor text stays in memory
    /// either way.
    /// </summary>
    partial void OnSelectedWorkspaceChanged(int oldValue, int newValue)
    {
        if (InterceptEditorWorkspaceChange(oldValue, newValue)) return;
        if (newValue != 6) CancelDiscoverRequests();
        if (newValue != 7) CancelEditorReads();
        NotifyNavigation();
        NotifyEditor();
    }

    /// <summary>
    /// Turning the update filter on or off rebuilds the visible list and may move the selection to
    /// another skill.
    /// </summary>
    partial void OnIsUpdateFilterChanged(bool value)
    {
        Filter();
        OnPropertyChanged(nameof(LibraryHeading));
        NotifyNavigation();
    }

    /// <summary>
    /// Busy feeds Idle, and several discover properties depend on Idle, so they are refreshed too.
    /// </summary>
    partial void OnBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(Idle));
        NotifyDiscoverSelection();
    }

    /// <summary>
    /// The command parameter comes from the view as a string. Any value other than "All", "Codex"
    /// or "Claude" is ignored.
    /// </summary>
    [RelayCommand]
    private void FilterInstalledAgent(string agent)
    {
        if (agent is "All" or "Codex" or "Claude")
            InstalledAgentFilter = agent;
    }

    /// <summary>
    /// An entry is kept when its agent matches the filter and its name or folder contains the
    /// search text, ignoring case. An empty search matches everything.
    /// </summary>
    private void FilterInstalled()
    {
        var selected = SelectedExisting;
        Existing.Clear();
        foreach (var item in installedInventory.Where(i => (AllInstalledSelected || i.Agent.ToString() == InstalledAgentFilter) &&
            (i.Name.Contains(InstalledSearch, StringComparison.OrdinalIgnoreCase) ||
             i.Folder.Contains(InstalledSearch, StringComparison.OrdinalIgnoreCase))))
            Existing.Add(item);
        // Keeps the previous selection when an entry with the same folder and agent survives.
        // Otherwise it selects the first visible entry, or null when the list is empty.
        SelectedExisting = Existing.FirstOrDefault(i => selected is not null && i.Folder == selected.Folder && i.Agent == selected.Agent) ?? Existing.FirstOrDefault();
        OnPropertyChanged(nameof(HasVisibleInstalled));
        OnPropertyChanged(nameof(InstalledEmptyMessage));
    }
    private void NotifyNavigation()
    {
        foreach (var name in new[] { nameof(IsLibraryNavigationSelected), nameof(IsUpdatesNavigationSelected), nameof(IsExistingNavigationSelected),
            nameof(IsSourceNavigationSelected), nameof(IsPluginsNavigationSelected), nameof(IsPresetsNavigationSelected),
            nameof(IsActivityNavigationSelected), nameof(IsDiscoverNavigationSelected) })
            OnPropertyChanged(name);
    }
    /// <summary>
    /// Only workspaces 0 to 5 are accepted, from a string parameter. Discover and the editor are
    /// reached through ShowDiscover and OpenEditor instead.
    /// </summary>
    [RelayCommand]
    private void Navigate(string workspace)
    {
        // When the editor holds unsaved or saving work, the navigation is replayed through this
        // same method after confirmation, and this call stops.
        if (DeferEditorNavigation(() => Navigate(workspace))) return;
        if (!int.TryParse(workspace, out var value) || value is < 0 or > 5) return;
        if (value == 0) IsUpdateFilter = false;
        SelectedWorkspace = value;
    }
    /// <summary>
    /// ShowAll and ShowUpdates both go through the editor guard. In ShowUpdates, IsUpdateFilter is
    /// set before HasSkill is read, so the tools panel opens only if the filtered list produced a
    /// selection.
    /// </summary>
    [RelayCommand] private void ShowAll() { if (DeferEditorNavigation(ShowAll)) return; SelectedWorkspace = 0; IsUpdateFilter = false; SelectedDetailTab = 0; IsDetailToolsOpen = false; }
    [RelayCommand] private void ShowUpdates() { if (DeferEditorNavigation(ShowUpdates)) return; SelectedWorkspace = 0; IsUpdateFilter = true; SelectedDetailTab = 1; IsDetailToolsOpen = HasSkill; }
    [RelayCommand] private void OpenTools() { if (HasSkill) IsDetailToolsOpen = true; }
    [RelayCommand] private void CloseTools() => IsDetailToolsOpen = false;
    /// <summary>
    /// Filters state.Skills by the update flag and by name or description, ignoring case. It then
    /// re-selects the same skill id when it is still visible, or falls back to the first row.
    /// </summary>
    private void Filter()
    {
        var id = SelectedSkill?.Id;
        Skills.Clear();
        foreach (var s in state.Skills.Where(s => (!IsUpdateFilter || s.Pending is not null) && (s.Name.Contains(Search, StringComparison.OrdinalIgnoreCase) || s.Description.Contains(Search, StringComparison.OrdinalIgnoreCase))))
            Skills.Add(s);
        SelectedSkill = Skills.FirstOrDefault(s => s.Id == id) ?? Skills.FirstOrDefault();
        OnPropertyChanged(nameof(HasVisibleSkills));
        OnPropertyChanged(nameof(EmptyLibraryMessage));
    }

    /// <summary>
    /// Runs one library action at a time. A call made while Busy returns at once and the action
    /// never runs. On success the snapshot is reloaded before the success text appears.
    /// Cancellation and any other exception are turned into Status text instead of escaping.
    /// </summary>
    private async Task Work(Func<CancellationToken, Task> action, string success)
    {
        if (Busy) return;
        Busy = true;
        operation = new();
        Status = "Working…";
        try
        {
            await action(operation.Token);
            // This reload is inside the try, so a failure while reloading is reported like a
            // failed action, and the success message is not shown.
            await Reload();
            Status = success;
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled. Active skills remain unchanged.";
        }
        catch (Exception e)
        {
            Status = e.Message;
        }
        finally
        {
            // The token source is disposed and cleared before Busy drops, so a new Work call that
            // starts afterwards always gets a fresh source.
            operation.Dispose(); operation = null; Busy = false;
        }
    }

    /// <summary>
    /// Replaces the snapshot before Filter runs, so the selection is resolved against the new data.
    /// The installed inventory is reloaded next, then the counts, presets, activity and last-check
    /// text.
    /// </summary>
    private async Task Reload()
    {
        state = await library.State();
        Filter();
        installedInventory = await library.Inventory();
        FilterInstalled();
        OnPropertyChanged(nameof(SkillCount));
        OnPropertyChanged(nameof(UpdateCount));
        OnPropertyChanged(nameof(InstalledCount));
        OnPropertyChanged(nameof(CodexSkillCount));
        OnPropertyChanged(nameof(ClaudeSkillCount));
        NotifyDiscoverSelection();
        Presets.Clear();
        foreach (var p in state.Presets) Presets.Add(p.Name);
        // The activity log is shown in reverse of its stored order, so its last entry appears
        // first.
        Activity = string.Join("\n\n", state.Activity.AsEnumerable().Reverse());
        // "g" is the short general date-time format, applied to LastCheck after conversion to
        // local time.
        CheckStatus = state.LastCheck is { } t ? $"Last check {t.LocalDateTime:g}" : "Not checked yet";
    }

    /// <summary>
    /// Work reloads again after this action returns. On the first refresh only, an empty bank
    /// combined with existing installed skills opens the installed workspace.
    /// </summary>
    [RelayCommand]
    private Task Refresh() => Work(async _ =>
    {
        await Reload();
        MergeAgent = state.MergeAgent;
        if (!initialNavigationApplied)
        {
            initialNavigationApplied = true;
            if (SkillCount == 0 && InstalledCount > 0)
                SelectedWorkspace = 1;
        }
    }, "Bank refreshed. Switches configure global discovery; project overrides and loaded sessions may differ.");
    /// <summary>
    /// Only the check receives the token here. Most other actions below ignore it, so Cancel has no
    /// effect on them.
    /// </summary>
    [RelayCommand] private Task CheckUpdates() => Work(async token => await library.Check(token), "Check complete. Customised skills wait for your review; see Activity for source failures.");
    /// <summary>
    /// Signals only the action that Work is running. With no operation in progress this does
    /// nothing.
    /// </summary>
    [RelayCommand] private void Cancel() => operation?.Cancel();
    /// <summary>
    /// Called per row from the view. Because it goes through Work, a toggle made while another
    /// operation runs is dropped.
    /// </summary>
    public Task SetRowSwitch(string id, Agent agent, bool enabled) => Work(async _ =>
        await library.Toggle(id, agent, enabled),
        "Global switch saved. Reload the agent session if needed.");
    /// <summary>
    /// Writes both editable switch values for the selected skill in one call. A missing selection
    /// becomes a Status message through Work's exception handling.
    /// </summary>
    [RelayCommand]
    private Task ApplySwitches() => Work(async _ =>
    {
        var skill = SelectedSkill ?? throw new InvalidOperationException("Select a skill.");
        await library.SetSwitches(skill.Id, CodexEnabled, ClaudeEnabled);
    }, "App switches saved. Reload or start a new agent session if needed.");
    [RelayCommand]
    private Task Import() => Work(async _ =>
        await library.Adopt(SelectedExisting ?? throw new InvalidOperationException("Select an existing skill.")),
        "Skill imported. Its original files are retained in the bank backups.");
    /// <summary>
    /// Stores the discovered source and lists its entries as choices. The first entry is
    /// preselected so that AddSkill and MapSource can run at once.
    /// </summary>
    [RelayCommand]
    private Task Discover() => Work(async token =>
    {
        var discovery = await library.Discover(SourceInput, token);
        discoveredSource = discovery.source;
        Available.Clear();
        foreach (var item in discovery.entries) Available.Add(new(item.Path, item.Name, item.Description));
        SelectedAvailable = Available.FirstOrDefault();
    }, "Source loaded. Select a skill, then add it or map it to an imported copy.");
    [RelayCommand]
    private Task AddSkill() => Work(async token =>
    {
        if (discoveredSource is null || SelectedAvailable is null) throw new InvalidOperationException("Load a source and select a skill first.");
        await library.Add(discoveredSource, SelectedAvailable.Path, token);
    }, "Skill added. Enable it for Codex, Claude, or both.");
    [RelayCommand]
    private Task MapSource() => Work(async _ =>
    {
        if (discoveredSource is null || SelectedAvailable is null || SelectedSkill is null)
            throw new InvalidOperationException("Select an imported skill and a matching source skill first.");
        await library.MapSource(SelectedSkill.Id, discoveredSource, SelectedAvailable.Path);
    }, "Source mapped. Your next upstream difference will require review.");
    /// <summary>
    /// Feedback is cleared only when the suggestion succeeds. If it throws, the text stays so it
    /// can be resent.
    /// </summary>
    [RelayCommand]
    private Task Suggest() => Work(async token =>
    {
        await Proposals.Suggest(library, SelectedSkill?.Id ?? throw new InvalidOperationException("Select a skill."), MergeAgent, Feedback, null, token);
        Feedback = "";
    }, "Proposal ready. Read the changes, refine with feedback, then accept when satisfied.");
    /// <summary>
    /// The pending update's review token is passed with the id. When no update is pending, an empty
    /// string is sent.
    /// </summary>
    [RelayCommand]
    private Task Accept() => Work(async _ =>
    {
        var skill = SelectedSkill ?? throw new InvalidOperationException("Select a skill.");
        await library.Accept(skill.Id, skill.Pending?.ReviewToken ?? "");
    }, "Reviewed skill activated. Its approved guidance will inform future proposals.");
    [RelayCommand]
    private Task SaveGuidance() => Work(async _ =>
        await library.SaveGuidance(SelectedSkill?.Id ?? throw new InvalidOperationException("Select a skill."), Guidance),
        "Evolving summary saved.");
    [RelayCommand]
    private Task Rollback() => Work(async _ =>
        await library.Rollback(SelectedSkill?.Id ?? throw new InvalidOperationException("Select a skill.")),
        "Previous version restored; updates paused until you resume them.");
    [RelayCommand]
    private Task Resume() => Work(async _ =>
        await library.Resume(SelectedSkill?.Id ?? throw new InvalidOperationException("Select a skill.")),
        "Automatic updates resumed.");
    /// <summary>
    /// Saves the plugins as currently listed, so it is worth loading the plugin inventory first.
    /// </summary>
    [RelayCommand]
    private Task SavePreset() => Work(async _ =>
        await library.SavePreset(PresetName, [.. Plugins]),
        "Preset saved with the currently listed skills and controllable plugins.");
    /// <summary>
    /// The library applies the skill part of the preset. Each plugin selection is then applied
    /// through a fresh inventory from its agent. A plugin is used only if it is still listed and
    /// can be toggled.
    /// </summary>
    [RelayCommand]
    private Task ApplyPreset() => Work(async token =>
    {
        var preset = await library.ApplyPreset(SelectedPreset ?? throw new InvalidOperationException("Choose a preset."));
        var failures = new List<string>();
        foreach (var selection in preset.Plugins)
        {
            try
            {
                var adapter = new AgentAdapter(selection.Agent, library.Store);
                var current = (await adapter.Inventory(token)).FirstOrDefault(p => p.Id == selection.Id && p.CanToggle)
                    ?? throw new IOException("Plugin is unavailable or native-managed.");
                await adapter.SetEnabled(current, selection.Enabled, token);
            }
            catch (Exception error) when (error is not OperationCanceledException) { failures.Add($"{selection.Id}: {error.Message}"); }
        }
        // All plugin failures are joined into one IOException after every selection has been
        // tried. Work then shows this message in place of the success text.
        if (failures.Count > 0)
            throw new IOException($"Skill selections applied. Plugin selections partly failed: {string.Join("; ", failures)}");
    }, "Preset applied. Unlisted items are unchanged; reload your agent sessions as needed.");
    /// <summary>
    /// The list is cleared before any agent answers. An agent that fails is reported while the
    /// other agents' plugins are still listed.
    /// </summary>
    [RelayCommand]
    private Task LoadPlugins() => Work(async token =>
    {
        Plugins.Clear();
        var failures = new List<string>();
        foreach (var agent in Agents)
        {
            try { foreach (var plugin in await new AgentAdapter(agent, library.Store).Inventory(token)) Plugins.Add(plugin); }
            catch (Exception error) when (error is not OperationCanceledException) { failures.Add($"{agent}: {error.Message}"); }
        }
        if (failures.Count > 0) throw new IOException(string.Join("\n", failures));
    }, "Plugin inventory refreshed.");
    /// <summary>
    /// After setting the switch, only the affected agent's rows are replaced with its fresh
    /// inventory, and the same plugin is re-selected by id and agent.
    /// </summary>
    [RelayCommand]
    private Task ApplyPlugin() => Work(async token =>
    {
        var plugin = SelectedPlugin ?? throw new InvalidOperationException("Select a plugin.");
        var adapter = new AgentAdapter(plugin.Agent, library.Store);
        await adapter.SetEnabled(plugin, PluginEnabled, token);
        var inventory = await adapter.Inventory(token);
        // The loop runs backwards so that RemoveAt does not shift the indexes still to be visited.
        for (var i = Plugins.Count - 1; i >= 0; i--) if (Plugins[i].Agent == plugin.Agent) Plugins.RemoveAt(i);
        foreach (var item in inventory) Plugins.Add(item);
        SelectedPlugin = Plugins.FirstOrDefault(item => item.Id == plugin.Id && item.Agent == plugin.Agent);
    }, "Plugin switch saved. Refresh inventory to confirm; reload the agent session.");
    [RelayCommand]
    private Task UpdatePlugin() => Work(async token =>
    {
        var plugin = SelectedPlugin ?? throw new InvalidOperationException("Select a plugin.");
        await new AgentAdapter(plugin.Agent, library.Store).Update(plugin, token);
    }, "Native update completed. Refresh inventory and reload the agent session. Codex marketplace refresh may require client refresh.");
    [RelayCommand]
    private Task InstallPlugin() => Work(async token => await new AgentAdapter(PluginAgent, library.Store).Install(PluginInput, token),
        "Plugin installed through its native manager. Refresh inventory to inspect its state.");
    [RelayCommand]
    private Task AddMarketplace() => Work(async token => await new AgentAdapter(PluginAgent, library.Store).AddMarketplace(MarketplaceInput, token),
        "Marketplace added through the native manager.");
    /// <summary>
    /// Passes the running executable's path, so the scheduled checks can start this same program.
    /// </summary>
    [RelayCommand]
    private Task EnableSchedule() => Work(async _ => await new Scheduler(library.Store.Paths).Enable(Environment.ProcessPath),
        "Background checks enabled every 15 minutes while logged in.");
    [RelayCommand]
    private Task DisableSchedule() => Work(async _ => await new Scheduler(library.Store.Paths).Disable(),
        "Background checks disabled.");
    /// <summary>
    /// Opens the selected skill's active folder, or the bank root when no skill is selected. It
    /// uses /usr/bin/open with an argument list, so no shell parses the path.
    /// </summary>
    [RelayCommand] private void OpenFolder() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/open") { ArgumentList = { SelectedSkill?.Active ?? library.Store.Paths.Root }, UseShellExecute = false })?.Dispose();

    public bool IsDiscoverNavigationSelected => SelectedWorkspace == 6;
    public bool HasDiscoverItems => DiscoverItems.Count > 0;
    public bool HasDiscoverSelection => SelectedDiscoverSkill is not null;
    /// <summary>
    /// A view button shows as selected only while the query is empty, because typing a query
    /// switches to search results.
    /// </summary>
    public bool DiscoverPopularSelected => discoverView == "Popular" && string.IsNullOrWhiteSpace(DiscoverQuery);
    public bool DiscoverTrendingSelected => discoverView == "Trending" && string.IsNullOrWhiteSpace(DiscoverQuery);
    /// <summary>
    /// More items can come from the local queue or, for browse results only, from the next server
    /// page.
    /// </summary>
    public bool CanLoadMoreDiscover => !DiscoverLoading && (pendingCatalogItems.Count > 0 || catalogHasMore);
    public bool DiscoverIsUnsupported => SelectedDiscoverSkill is not null && !SelectedDiscoverSkill.IsSupported;
    /// <summary>
    /// Compares names ignoring case. The loaded preview's name is preferred over the catalog
    /// listing's name.
    /// </summary>
    public bool DiscoverIsAdded => SelectedDiscoverSkill is { } item && state.Skills.Any(s =>
        string.Equals(s.Name, catalogPreview?.Name ?? item.Name, StringComparison.OrdinalIgnoreCase));
    public bool CanChooseDiscoverAgents => Idle && !DiscoverIsAdded && SelectedDiscoverSkill?.IsSupported == true;
    /// <summary>
    /// Adding requires all of these: no running work, no loading, no existing skill of that name, a
    /// supported source, a loaded preview, and at least one agent chosen.
    /// </summary>
    public bool CanAddDiscover => Idle && !DiscoverLoading && !DiscoverPreviewLoading && !DiscoverIsAdded
        && SelectedDiscoverSkill?.IsSupported == true && catalogPreview is not null && (DiscoverCodex || DiscoverClaude);
    public string DiscoverDetailTitle => SelectedDiscoverSkill?.Name ?? "Explore skills";
    public string DiscoverDetailSource => SelectedDiscoverSkill?.Source ?? "Select a skill to see its source.";
    public string DiscoverDetailInstalls => SelectedDiscoverSkill?.InstallLabel ?? "";
    /// <summary>
    /// The conditions are checked in this order, so for example an unsupported source is reported
    /// before any question of duplicates or agents.
    /// </summary>
    public string DiscoverAddMessage => SelectedDiscoverSkill is null ? "Choose a skill to inspect its instructions."
        : DiscoverIsUnsupported ? "This source cannot be added directly. Open it on skills.sh to learn more."
        : DiscoverIsAdded ? "A skill with this name is already in your bank."
        : DiscoverPreviewLoading ? "Loading the skill before it can be added…"
        : catalogPreview is null ? "Load the instructions before adding this skill."
        : DiscoverCodex || DiscoverClaude ? "The skill will be added to your shared bank and enabled for the selected agents."
        : "Choose at least one agent to enable this skill.";

    /// <summary>
    /// Every discover property is computed, so this raises all of their names after any input they
    /// read has changed.
    /// </summary>
    private void NotifyDiscoverSelection()
    {
        foreach (var name in new[] { nameof(HasDiscoverItems), nameof(HasDiscoverSelection),
            nameof(DiscoverPopularSelected), nameof(DiscoverTrendingSelected), nameof(CanLoadMoreDiscover),
            nameof(DiscoverIsUnsupported), nameof(DiscoverIsAdded), nameof(CanChooseDiscoverAgents), nameof(CanAddDiscover),
            nameof(DiscoverDetailTitle), nameof(DiscoverDetailSource), nameof(DiscoverDetailInstalls), nameof(DiscoverAddMessage) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// A new selection cancels the old preview and resets the agent choices. It fetches the new
    /// preview only while the discover workspace is shown, and ShowDiscover resumes it later
    /// otherwise.
    /// </summary>
    partial void OnSelectedDiscoverSkillChanged(CatalogSkill? value)
    {
        previewRequest?.Cancel(); previewRequest = null;
        catalogPreview = null; DiscoverInstructions = "";
        DiscoverCodex = false; DiscoverClaude = false; DiscoverPreviewLoading = false;
        DiscoverPreviewMessage = value is null ? "Select a skill to see its instructions."
            : value.IsSupported ? "Loading instructions…" : "Preview this source on skills.sh.";
        NotifyDiscoverSelection();
        if (value is { IsSupported: true } && SelectedWorkspace == 6) _ = LoadDiscoverPreview(value);
    }

    /// <summary>
    /// Typing starts a debounced search. SetDiscoverView suppresses this while it clears the query
    /// itself.
    /// </summary>
    partial void OnDiscoverQueryChanged(string value)
    {
        NotifyDiscoverSelection();
        if (!suppressDiscoverSearch && SelectedWorkspace == 6) _ = StartDiscoverSearch(delay: true);
    }

    partial void OnDiscoverLoadingChanged(bool value) => NotifyDiscoverSelection();
    partial void OnDiscoverPreviewLoadingChanged(bool value) => NotifyDiscoverSelection();
    partial void OnDiscoverCodexChanged(bool value) => NotifyDiscoverSelection();
    partial void OnDiscoverClaudeChanged(bool value) => NotifyDiscoverSelection();

    /// <summary>
    /// If a catalog request was in flight, catalogLoaded is cleared so that ShowDiscover starts the
    /// search again. Loading flags are reset directly, because the cancelled requests no longer own
    /// them.
    /// </summary>
    public void CancelDiscoverRequests()
    {
        if (catalogRequest is not null) catalogLoaded = false;
        catalogRequest?.Cancel(); catalogRequest = null;
        previewRequest?.Cancel(); previewRequest = null;
        DiscoverLoading = false; DiscoverPreviewLoading = false;
        if (catalogPreview is null && SelectedDiscoverSkill?.IsSupported == true)
            DiscoverPreviewMessage = "Preview cancelled. Select retry to load it.";
    }

    /// <summary>
    /// Leaving a dirty editor needs confirmation first. The first visit loads the catalog, and
    /// later visits only retry a preview that was cancelled.
    /// </summary>
    [RelayCommand]
    private async Task ShowDiscover()
    {
        if ((IsEditorWorkspace || EditorTransitioning) && !await ConfirmEditorTransitionAsync()) return;
        SelectedWorkspace = 6;
        if (!catalogLoaded) await StartDiscoverSearch(delay: false);
        else if (SelectedDiscoverSkill is { IsSupported: true } item && catalogPreview is null) await LoadDiscoverPreview(item);
    }
    /// <summary>
    /// Overlapping runs are allowed. Each start cancels the previous request, and the reference
    /// checks drop any result that arrives late.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private Task SearchDiscover() => StartDiscoverSearch(delay: false);
    /// <summary>
    /// Clears the query with the debounce suppressed, so the view switch causes one immediate
    /// search instead of a delayed second one.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SetDiscoverView(string view)
    {
        if (view is not ("Popular" or "Trending")) return;
        discoverView = view;
        suppressDiscoverSearch = true;
        try { DiscoverQuery = ""; } finally { suppressDiscoverSearch = false; }
        NotifyDiscoverSelection();
        await StartDiscoverSearch(delay: false);
    }

    /// <summary>
    /// Each call cancels the previous request and becomes the current one. After an optional 300 ms
    /// debounce, it resets the list, fetches either a browse page or search results, and fills the
    /// first batch.
    /// </summary>
    private async Task StartDiscoverSearch(bool delay)
    {
        catalogRequest?.Cancel();
        var request = new CancellationTokenSource();
        catalogRequest = request;
        var query = DiscoverQuery.Trim();
        var view = discoverView;
        DiscoverLoading = true;
        try
        {
            if (delay) await Task.Delay(300, request.Token);
            // A newer request may have started during the debounce. In that case this one stops
            // before touching the list.
            if (!ReferenceEquals(catalogRequest, request)) return;
            // The list is cleared only after the debounce, so typing does not blank the results
            // until the query settles.
            pendingCatalogItems.Clear(); catalogIds.Clear();
            DiscoverItems.Clear(); SelectedDiscoverSkill = null;
            catalogHasMore = false; nextCatalogPage = 0; catalogLoaded = false; loadedQuery = query;
            // Query length decides what happens. Zero characters browse, one is rejected, 2 to 200
            // search, and anything longer is rejected. For example, "a" shows the two-character
            // hint and leaves the list empty.
            if (query.Length == 1)
            {
                DiscoverMessage = "Type at least two characters to search skills.sh.";
                return;
            }
            if (query.Length > 200)
            {
                DiscoverMessage = "Search using 200 characters or fewer.";
                return;
            }
            DiscoverMessage = query.Length == 0 ? "Loading skills from skills.sh…" : $"Searching for ‘{query}’…";
            var page = query.Length == 0
                ? await catalog.BrowseAsync(view, 0, request.Token)
                : await catalog.SearchAsync(query, request.Token);
            // Cancellation after the await still counts, and a superseded request leaves the list
            // to the newer one.
            request.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(catalogRequest, request)) return;
            // Search results are never paged, so catalogHasMore stays false for them. A browse
            // page sets it from page.HasMore.
            catalogLoaded = true; catalogHasMore = query.Length == 0 && page.HasMore; nextCatalogPage = 1;
            EnqueueCatalogItems(page.Skills);
            AppendCatalogBatch();
            DiscoverMessage = DiscoverItems.Count == 0
                ? query.Length == 0 ? "No skills are available right now. Try again." : "No skills match your search. Try another term."
                : query.Length == 0 ? (view == "Trending" ? "Trending on skills.sh · last 24 hours" : "Popular on skills.sh · all time") : $"Results for ‘{query}’";
        }
        catch (OperationCanceledException) when (!request.IsCancellationRequested)
        {
            if (ReferenceEquals(catalogRequest, request)) DiscoverMessage = "skills.sh took too long to respond. Try again.";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or TaskCanceledException)
        {
            if (ReferenceEquals(catalogRequest, request)) DiscoverMessage = "Couldn’t load skills.sh. Check your connection and try again.";
        }
        finally
        {
            // Only the current request clears the loading flag. A superseded request's finally
            // therefore cannot hide the newer request's spinner. Every request disposes its own
            // source.
            if (ReferenceEquals(catalogRequest, request)) { catalogRequest = null; DiscoverLoading = false; }
            request.Dispose();
            NotifyDiscoverSelection();
        }
    }

    /// <summary>
    /// Deduplicates by source and skill id. An item repeated on a later page is queued only once.
    /// </summary>
    private void EnqueueCatalogItems(IEnumerable<CatalogSkill> skills)
    {
        foreach (var skill in skills)
            if (catalogIds.Add($"{skill.Source}\n{skill.SkillId}")) pendingCatalogItems.Enqueue(skill);
    }

    /// <summary>
    /// Moves at most one batch into the visible list. It selects the first item only when nothing
    /// is selected, which starts that item's preview.
    /// </summary>
    private void AppendCatalogBatch()
    {
        var added = 0;
        while (added < DiscoverBatchSize && pendingCatalogItems.TryDequeue(out var item))
        {
            DiscoverItems.Add(item);
            added++;
        }
        SelectedDiscoverSkill ??= DiscoverItems.FirstOrDefault();
        NotifyDiscoverSelection();
    }

    /// <summary>
    /// Drains queued items first without any network call. It fetches the next browse page only
    /// when more exist and the results came from browsing, not from a search.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private async Task LoadMoreDiscover()
    {
        if (DiscoverLoading) return;
        if (pendingCatalogItems.Count > 0) { AppendCatalogBatch(); return; }
        if (!catalogHasMore || loadedQuery.Length > 0) return;
        catalogRequest?.Cancel(); var request = new CancellationTokenSource(); catalogRequest = request;
        DiscoverLoading = true;
        try
        {
            var page = await catalog.BrowseAsync(discoverView, nextCatalogPage, request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(catalogRequest, request)) return;
            // The page counter advances only after a successful fetch, so a failed page is
            // requested again on retry.
            nextCatalogPage++; catalogHasMore = page.HasMore;
            EnqueueCatalogItems(page.Skills);
            AppendCatalogBatch();
        }
        catch (OperationCanceledException) when (!request.IsCancellationRequested)
        {
            if (ReferenceEquals(catalogRequest, request)) DiscoverMessage = "Loading more skills timed out. Try again.";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or TaskCanceledException)
        {
            if (ReferenceEquals(catalogRequest, request)) DiscoverMessage = "Couldn’t load more skills. Check your connection and retry.";
        }
        finally
        {
            if (ReferenceEquals(catalogRequest, request)) { catalogRequest = null; DiscoverLoading = false; }
            request.Dispose();
            NotifyDiscoverSelection();
        }
    }

    /// <summary>
    /// This serves as the retry for a preview. Unsupported sources have nothing to load, so the
    /// call completes at once.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private Task PreviewDiscover()
    {
        var item = SelectedDiscoverSkill;
        return item is { IsSupported: true } ? LoadDiscoverPreview(item) : Task.CompletedTask;
    }

    /// <summary>
    /// Waits 250 ms so that fast selection changes do not each start a fetch. The preview is built
    /// on the thread pool, and the result is kept only if this request is still current and the
    /// same item is still selected.
    /// </summary>
    private async Task LoadDiscoverPreview(CatalogSkill item)
    {
        previewRequest?.Cancel(); var request = new CancellationTokenSource(); previewRequest = request;
        catalogPreview = null; DiscoverInstructions = ""; DiscoverPreviewLoading = true;
        DiscoverPreviewMessage = "Loading instructions from the source…";
        try
        {
            await Task.Delay(250, request.Token);
            var preview = await Task.Run(() => library.PreviewCatalog(item, request.Token), request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(previewRequest, request) || SelectedDiscoverSkill != item) return;
            catalogPreview = preview; DiscoverInstructions = preview.Instructions;
            DiscoverPreviewMessage = "Instructions from the source repository";
        }
        catch (OperationCanceledException) when (!request.IsCancellationRequested)
        {
            if (ReferenceEquals(previewRequest, request)) DiscoverPreviewMessage = "Loading the instructions timed out. Try again.";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or HttpRequestException or UnauthorizedAccessException)
        {
            if (ReferenceEquals(previewRequest, request)) DiscoverPreviewMessage = $"Couldn’t load this skill: {error.Message}";
        }
        finally
        {
            if (ReferenceEquals(previewRequest, request)) { previewRequest = null; DiscoverPreviewLoading = false; }
            request.Dispose();
            NotifyDiscoverSelection();
        }
    }

    /// <summary>
    /// The preview and agent choices are copied before Work starts, so a selection change during
    /// the add cannot change what gets added.
    /// </summary>
    [RelayCommand]
    private async Task AddDiscover()
    {
        if (!CanAddDiscover || catalogPreview is null) return;
        var preview = catalogPreview;
        var codex = DiscoverCodex; var claude = DiscoverClaude;
        await Work(async token =>
        {
            try { await Task.Run(() => library.AddCatalog(preview, codex, claude, token), token); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                DiscoverPreviewMessage = error.Message;
                throw;
            }
        }, "Skill added and enabled. Reload or start a new agent session to use it.");
        // After Work reloads the state, the same name counts as added, so the add controls are
        // refreshed.
        NotifyDiscoverSelection();
    }

    /// <summary>
    /// Finds the bank skill by the same case-insensitive name rule as DiscoverIsAdded. It then
    /// clears the search and shows all skills so the row is visible, and selects it.
    /// </summary>
    [RelayCommand]
    private void OpenDiscoverLibrary()
    {
        if (SelectedDiscoverSkill is not { } item) return;
        var skill = state.Skills.FirstOrDefault(s => string.Equals(s.Name, catalogPreview?.Name ?? item.Name, StringComparison.OrdinalIgnoreCase));
        if (skill is null) return;
        Search = ""; ShowAll(); SelectedSkill = Skills.FirstOrDefault(s => s.Id == skill.Id);
    }

    [RelayCommand] private void OpenDiscoverListing() => OpenDiscoverUrl(SelectedDiscoverSkill?.ListingUrl, "skills.sh");
    [RelayCommand] private void OpenDiscoverSource() => OpenDiscoverUrl(SelectedDiscoverSkill?.RepositoryUrl, "github.com");
    /// <summary>
    /// Only opens an absolute https address whose host exactly matches the expected one, with the
    /// www form also accepted for skills.sh, and which has no user info. Anything else is ignored
    /// without feedback.
    /// </summary>
    internal static void OpenDiscoverUrl(string? value, string host)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != host && !(host == "skills.sh" && uri.Host == "www.skills.sh") || uri.UserInfo.Length > 0) return;
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/open")
        { ArgumentList = { uri.AbsoluteUri }, UseShellExecute = false });
    }

    /// <summary>
    /// The view supplies this callback to ask the user whether to save, discard or cancel. While it
    /// is null, a dirty editor cannot be left.
    /// </summary>
    public Func<Task<EditorLeaveDecision>>? EditorDecision { get; set; }
    public bool IsEditorWorkspace => SelectedWorkspace == 7;
    public bool EditorCanSave => EditorIsText && EditorIsDirty && !EditorSaving && !EditorTransitioning && editorDocument is not null;
    public bool EditorCanDiscard => EditorIsDirty && !EditorSaving && !EditorTransitioning;
    public bool EditorReadOnly => EditorSaving || EditorTransitioning;
    /// <summary>
    /// Only text files ending in .md or .markdown, ignoring case, count as markdown.
    /// </summary>
    public bool EditorIsMarkdown => EditorIsText && SelectedEditorFile?.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase) == true
        || EditorIsText && SelectedEditorFile?.Path.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// Markdown longer than 1,000,000 characters cannot be previewed.
    /// </summary>
    public bool EditorCanPreview => EditorIsMarkdown && EditorContent.Length <= 1_000_000;
    /// <summary>
    /// In the compact layout the preview replaces the editor, so the button offers "Edit" to go
    /// back.
    /// </summary>
    public string EditorPreviewButtonLabel => EditorShowPreview ? (EditorCompact ? "Edit" : "Hide preview") : "Preview";
    public string EditorPath => SelectedEditorFile?.Path ?? "";
    public string EditorDirtyLabel => EditorIsDirty ? "Unsaved changes" : "Saved";

    private void NotifyEditor()
    {
        foreach (var name in new[] { nameof(IsEditorWorkspace), nameof(EditorCanSave), nameof(EditorCanDiscard), nameof(EditorReadOnly),
            nameof(EditorIsMarkdown), nameof(EditorCanPreview), nameof(EditorPath), nameof(EditorDirtyLabel) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Remembers the outgoing file, so the Changed hook can undo a selection that the user made.
    /// </summary>
    partial void OnSelectedEditorFileChanging(SkillEditorFile? oldValue, SkillEditorFile? newValue) => priorEditorFile = oldValue;

    /// <summary>
    /// A file picked by the user is undone at once. The settingEditorFile flag keeps that undo from
    /// re-entering this hook. SelectEditorFileAsync then confirms and applies the new file.
    /// </summary>
    partial void OnSelectedEditorFileChanged(SkillEditorFile? value)
    {
        NotifyEditor();
        if (settingEditorFile || value == priorEditorFile || value is null) return;
        var previous = priorEditorFile;
        settingEditorFile = true;
        SelectedEditorFile = previous;
        settingEditorFile = false;
        _ = SelectEditorFileAsync(value);
    }

    /// <summary>
    /// Dirtiness comes from comparing with the baseline, so typing the original text back clears
    /// it. The preview is switched off once the content becomes too large.
    /// </summary>
    partial void OnEditorContentChanged(string value)
    {
        EditorIsDirty = editorDocument is not null && value != editorDocument.Text;
        if (!EditorCanPreview && EditorShowPreview) EditorShowPreview = false;
        RefreshEditorPreview();
        NotifyEditor();
    }

    partial void OnEditorIsDirtyChanged(bool value) => NotifyEditor();
    partial void OnEditorIsTextChanged(bool value) => NotifyEditor();
    partial void OnEditorSavingChanged(bool value) => NotifyEditor();
    partial void OnEditorTransitioningChanged(bool value) => NotifyEditor();
    partial void OnEditorShowPreviewChanged(bool value) => OnPropertyChanged(nameof(EditorPreviewButtonLabel));
    partial void OnEditorCompactChanged(bool value) => OnPropertyChanged(nameof(EditorPreviewButtonLabel));

    /// <summary>
    /// Returns true when the editor may be left. An operation in progress blocks it, clean text
    /// allows it, and otherwise the user is asked once. Discard restores the baseline, and Save
    /// returns true only when nothing unsaved remains.
    /// </summary>
    public async Task<bool> ConfirmEditorTransitionAsync()
    {
        if (EditorSaving || EditorTransitioning) { EditorStatus = "Wait for the current editor operation to finish."; return false; }
        if (!EditorIsDirty) return true;
        if (editorDecisionPending || EditorDecision is null) return false;
        editorDecisionPending = true;
        try
        {
            var decision = await EditorDecision();
            if (decision == EditorLeaveDecision.Cancel) return false;
            if (decision == EditorLeaveDecision.Discard) { DiscardEditor(); return true; }
            return await SaveEditorAsync();
        }
        finally { editorDecisionPending = false; }
    }
    /// <summary>
    /// Returns true when the caller must stop. The action is replayed after confirmation, and only
    /// editor work that is dirty or saving is intercepted. Actions replayed here pass through,
    /// because the permit flag is set.
    /// </summary>
    private bool DeferEditorNavigation(Action action)
    {
        if (permittingEditorNavigation) return false;
        if (EditorTransitioning) { EditorStatus = "Wait for the current editor operation to finish."; return true; }
        if (!IsEditorWorkspace || !EditorIsDirty && !EditorSaving) return false;
        _ = DoEditorNavigation(action);
        return true;
    }

    /// <summary>
    /// The permit flag lets the replayed action get past its own DeferEditorNavigation check and
    /// past the workspace interception.
    /// </summary>
    private async Task DoEditorNavigation(Action action)
    {
        if (!await ConfirmEditorTransitionAsync()) return;
        permittingEditorNavigation = true;
        try { action(); }
        finally { permittingEditorNavigation = false; }
    }

    /// <summary>
    /// Handles workspace changes made by bindings. During a transition the old value is restored.
    /// Leaving 7 with dirty or saving work snaps back to 7 and replays the change after
    /// confirmation. The nested assignment runs the normal workspace hook for the restored value.
    /// </summary>
    private bool InterceptEditorWorkspaceChange(int oldValue, int value)
    {
        if (permittingEditorNavigation || oldValue == value) return false;
        if (EditorTransitioning)
        {
            permittingEditorNavigation = true;
            try { SelectedWorkspace = oldValue; }
            finally { permittingEditorNavigation = false; }
            EditorStatus = "Wait for the current editor operation to finish.";
            return true;
        }
        if (oldValue != 7 || value == 7 || !EditorIsDirty && !EditorSaving) return false;
        permittingEditorNavigation = true;
        try { SelectedWorkspace = 7; }
        finally { permittingEditorNavigation = false; }
        _ = DoEditorNavigation(() => SelectedWorkspace = value);
        return true;
    }

    /// <summary>
    /// During a transition, any change to another skill id is reverted. Inside the editor, a
    /// different skill is reverted first and then opened through SwitchEditorSkillAsync. Clearing
    /// the selection is only reverted.
    /// </summary>
    private bool InterceptEditorSkillChange(Skill? value)
    {
        if (EditorTransitioning && !revertingEditorSkill && value?.Id != priorEditorSkill?.Id)
        {
            var previousFromTransition = priorEditorSkill;
            revertingEditorSkill = true;
            try { SelectedSkill = previousFromTransition; }
            finally { revertingEditorSkill = false; }
            EditorStatus = "Wait for the current editor operation to finish.";
            return true;
        }
        if (!IsEditorWorkspace || revertingEditorSkill || value?.Id == editorSkillId) return false;
        var next = value;
        var previous = priorEditorSkill;
        revertingEditorSkill = true;
        try { SelectedSkill = previous; }
        finally { revertingEditorSkill = false; }
        if (next is not null) _ = SwitchEditorSkillAsync(next);
        return true;
    }

    /// <summary>
    /// After confirmation the skill is selected without interception and the editor opens. If the
    /// open fails or is superseded, editorSkillId differs and the earlier selection is restored.
    /// </summary>
    private async Task SwitchEditorSkillAsync(Skill skill)
    {
        if (!await ConfirmEditorTransitionAsync()) return;
        var previous = SelectedSkill;
        revertingEditorSkill = true;
        try { SelectedSkill = skill; }
        finally { revertingEditorSkill = false; }
        await OpenEditor();
        if (editorSkillId != skill.Id)
        {
            revertingEditorSkill = true;
            try { SelectedSkill = previous; }
            finally { revertingEditorSkill = false; }
        }
    }

    [RelayCommand]
    private async Task OpenEditor()
    {
        // Does nothing while the editor already shows this skill. The workspace switches to 7 only
        // after the file list arrives and the same skill is still selected.
        if (SelectedSkill is not { } skill || SelectedWorkspace == 7 && editorSkillId == skill.Id || !await ConfirmEditorTransitionAsync()) return;
        (int request, var cancellation) = BeginEditorRead();
        try
        {
            // Lists the skill's files. The result is discarded when a newer read has started or
            // the user has selected another skill meanwhile.
            var files = await library.ListEditorFiles(skill.Id, cancellation.Token);
            if (request != editorRequest || SelectedSkill?.Id != skill.Id) return;
            // editorSkillId is set before the workspace switch, so later skill and file checks see
            // the new skill.
            editorSkillId = skill.Id; SelectedWorkspace = 7; IsDetailToolsOpen = false;
            EditorFiles.Clear();
            foreach (var file in files) EditorFiles.Add(file);
            EditorTitle = skill.Name;
            // SKILL.md, matched with exact case, opens first. Otherwise the first listed file
            // opens.
            var first = files.FirstOrDefault(f => string.Equals(f.Path, "SKILL.md", StringComparison.Ordinal)) ?? files.FirstOrDefault();
            if (first is null) EditorStatus = "This skill has no openable files.";
            else await SetEditorFileAsync(first);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only the current request reports its error, so a stale failure cannot overwrite a
            // newer status.
            if (request == editorRequest) EditorStatus = $"Couldn’t open the editor: {error.Message}";
        }
        finally { EndEditorRead(cancellation); NotifyEditor(); }
    }

    /// <summary>
    /// Picking the file that is already selected does nothing. Any other file asks about unsaved
    /// changes first.
    /// </summary>
    public async Task SelectEditorFileAsync(SkillEditorFile file)
    {
        if (file == SelectedEditorFile || !await ConfirmEditorTransitionAsync()) return;
        await SetEditorFileAsync(file);
    }

    /// <summary>
    /// Reads the selected file again from disk. Unsaved edits prompt the same way as leaving the
    /// file.
    /// </summary>
    [RelayCommand]
    private async Task ReloadEditorFile()
    {
        if (SelectedEditorFile is not { } file || !await ConfirmEditorTransitionAsync()) return;
        await SetEditorFileAsync(file);
    }

    /// <summary>
    /// Needs an open skill. It selects the file without triggering interception, clears the
    /// previous file's state, then loads the file as text, as an image, or as a read-only notice.
    /// </summary>
    private async Task SetEditorFileAsync(SkillEditorFile file)
    {
        if (editorSkillId is not { } skillId) return;
        (int request, var cancellation) = BeginEditorRead();
        settingEditorFile = true;
        SelectedEditorFile = file;
        settingEditorFile = false;
        // The baseline is cleared before EditorContent, so the content change hook sees no
        // document and keeps the editor clean while the file loads.
        editorDocument = null; EditorContent = ""; EditorIsDirty = false; EditorIsText = false; EditorIsImage = false;
        // The old bitmap is unbound before it is disposed, so the view never draws a disposed
        // image.
        var oldImage = EditorImage; EditorImage = null; oldImage?.Dispose(); EditorShowPreview = false;
        EditorStatus = "Loading file…";
        NotifyEditor();
        try
        {
            if (file.IsText)
            {
                // Reads on the thread pool. A result that arrives after a newer read began is
                // dropped by the check below.
                var document = await Task.Run(() => library.ReadEditorFile(skillId, file.Path, cancellation.Token), cancellation.Token);
                if (request != editorRequest) return;
                // The baseline is set before EditorContent, so the content hook compares against
                // the new document and does not mark the editor dirty.
                editorDocument = document; EditorContent = document.Text; EditorIsDirty = false; EditorIsText = true;
                // Markdown opens with its preview on, except in the compact layout.
                EditorShowPreview = EditorCanPreview && !EditorCompact;
                RefreshEditorPreview();
                EditorStatus = EditorCanPreview || !EditorIsMarkdown ? "Ready to edit." : "This file is large; preview is unavailable.";
            }
            else if (file.IsImage)
            {
                var bytes = await Task.Run(() => library.ReadEditorImage(skillId, file.Path, cancellation.Token), cancellation.Token);
                if (request != editorRequest) return;
                // The bytes are decoded into a Bitmap. The stream is needed only during
                // construction and is disposed at the end of this block.
                using var memory = new MemoryStream(bytes);
                EditorImage = new Bitmap(memory); EditorIsImage = true; EditorStatus = "Image preview · read-only";
            }
            else
            {
                // SVG gets its own message. Every other non-text, non-image file gets the generic
                // one.
                EditorStatus = file.Path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                    ? "SVG images are read-only. Open this file outside the app to view it."
                    : "This file is binary, too large, or uses an unsupported encoding. Open it outside the app to inspect it.";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException)
        {
            if (request == editorRequest) EditorStatus = $"Couldn’t open this file: {error.Message}";
        }
        finally { EndEditorRead(cancellation); }
        NotifyEditor();
    }

    /// <summary>
    /// Cancels the previous read, creates a new source and increments the counter. The caller keeps
    /// both values to detect when its read has gone stale.
    /// </summary>
    private (int Request, CancellationTokenSource Cancellation) BeginEditorRead()
    {
        editorRead?.Cancel(); editorRead = new(); return (++editorRequest, editorRead);
    }

    /// <summary>
    /// Clears the field only if no newer read has replaced it. The given source is always disposed.
    /// </summary>
    private void EndEditorRead(CancellationTokenSource cancellation)
    {
        if (ReferenceEquals(editorRead, cancellation)) editorRead = null;
        cancellation.Dispose();
    }

    /// <summary>
    /// Incrementing the counter also discards reads that finish despite the cancellation.
    /// </summary>
    public void CancelEditorReads() { editorRequest++; editorRead?.Cancel(); editorRead = null; }
    [RelayCommand] private async Task SaveEditor() => await SaveEditorAsync();

    /// <summary>
    /// Returns true when nothing unsaved remains. It saves the content captured at the start and
    /// compares it afterwards, so edits made during the save leave the editor dirty.
    /// </summary>
    public async Task<bool> SaveEditorAsync()
    {
        if (!EditorIsDirty) return true;
        if (!EditorCanSave || editorSkillId is not { } skillId || editorDocument is not { } old) return false;
        var content = EditorContent; EditorSaving = true; EditorStatus = "Saving…";
        try
        {
            // The previously loaded document is passed along with the new content.
            var saved = await Task.Run(() => library.SaveEditorFile(skillId, old, content));
            // When the saved text differs only in line endings, the editor's own text is kept as
            // the baseline. For example, saving "a\r\nb" and getting back "a\nb" stays clean.
            editorDocument = SameEditorText(content, saved.Text) ? saved with { Text = content } : saved;
            EditorIsDirty = EditorContent != editorDocument.Text;
            EditorStatus = EditorIsDirty ? "Saved earlier changes; this draft has newer edits." : "Saved to your shared skill.";
            // Reloads the bank so that the library views reflect the saved file.
            await Reload();
            return !EditorIsDirty;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException)
        {
            EditorStatus = $"Couldn’t save: {error.Message}"; return false;
        }
        finally { EditorSaving = false; NotifyEditor(); }
    }

    [RelayCommand]
    private void DiscardEditor()
    {
        // Restores the baseline text. It does nothing without a document or while an operation
        // runs.
        if (editorDocument is null || EditorSaving || EditorTransitioning) return;
        EditorContent = editorDocument.Text; EditorIsDirty = false; EditorStatus = "Changes discarded.";
    }
    [RelayCommand] private void ToggleEditorPreview() { if (EditorCanPreview) EditorShowPreview = !EditorShowPreview; }
    /// <summary>
    /// Treats CRLF, lone CR and LF as the same line ending, so "x\r\ny" and "x\ny" compare equal.
    /// </summary>
    private static bool SameEditorText(string a, string b)
        => a == b || string.Equals(a.Replace("\r\n", "\n").Replace('\r', '\n'), b.Replace("\r\n", "\n").Replace('\r', '\n'), StringComparison.Ordinal);
    /// <summary>
    /// The preview is debounced by 250 ms, and only the newest call writes it. For SKILL.md,
    /// leading front matter is stripped. For example, "---\nname: x\n---\n\nBody" finds "\n---" at
    /// index 11, cuts from index 15 and trims the newlines to "Body".
    /// </summary>
    private async void RefreshEditorPreview()
    {
        var version = ++previewVersion;
        if (!EditorCanPreview) { EditorPreviewText = ""; return; }
        await Task.Delay(250);
        if (version != previewVersion || !EditorCanPreview) return;
        var text = EditorContent;
        if (string.Equals(SelectedEditorFile?.Path, "SKILL.md", StringComparison.OrdinalIgnoreCase))
        {
            var normalized = text.Replace("\r\n", "\n");
            if (normalized.StartsWith("---\n", StringComparison.Ordinal))
            {
                // The search starts at index 4, so the opening "---\n" cannot count as its own end
                // marker.
                var end = normalized.IndexOf("\n---", 4, StringComparison.Ordinal);
                if (end >= 0) text = normalized[(end + 4)..].TrimStart('\n');
            }
        }
        EditorPreviewText = text;
    }

    /// <summary>
    /// Resolves a relative link in the previewed markdown to a file of the current skill. Absolute
    /// URIs, rooted paths and backslashes give null. The fragment is dropped: "guide.md#intro"
    /// leaves "guide.md". A bare "#intro" points at the current file. A link with a query string
    /// gives null.
    /// </summary>
    public SkillEditorFile? ResolveEditorReference(string reference)
    {
        // Resolves the link under a fixed virtual root, and GetFullPath collapses the dot
        // segments. For example, from "docs/a.md", "../img/x.png" becomes "img/x.png". "../../x"
        // escapes the root and gives null, and only files listed in EditorFiles match.
        if (SelectedEditorFile?.Path is not { } current || string.IsNullOrWhiteSpace(reference) ||
            Uri.TryCreate(reference, UriKind.Absolute, out _) || reference.StartsWith('/') || reference.Contains('\\')) return null;
        try
        {
            var relative = reference.Split('#', 2)[0];
            if (relative.Length == 0) return SelectedEditorFile;
            if (relative.Contains('?')) return null;
            var directory = Path.GetDirectoryName(current) ?? "";
            // Percent-escapes are decoded before normalizing, so encoded dot segments are
            // collapsed like plain ones.
            var resolved = Path.GetFullPath(Path.Combine("/skillshelf-preview", directory, Uri.UnescapeDataString(relative)));
            if (!resolved.StartsWith("/skillshelf-preview/", StringComparison.Ordinal)) return null;
            var path = Path.GetRelativePath("/skillshelf-preview", resolved).Replace('\\', '/');
            return EditorFiles.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.Ordinal));
        }
        catch (Exception error) when (error is ArgumentException or UriFormatException or NotSupportedException) { return null; }
    }
    /// <summary>
    /// Follows a preview link only when it resolves to a listed file. The usual unsaved-changes
    /// confirmation applies.
    /// </summary>
    public async Task OpenEditorPreviewLinkAsync(string reference)
    {
        if (ResolveEditorReference(reference) is { } file) await SelectEditorFileAsync(file);
    }
    /// <summary>
    /// Captures the skill, file and request before reading. It returns null if any of them changed
    /// by the time the bytes arrive. The returned read-only stream belongs to the caller.
    /// </summary>
    internal async Task<Stream?> ReadPreviewImageAsync(string reference)
    {
        var skillId = editorSkillId; var selectedPath = SelectedEditorFile?.Path; var request = editorRequest;
        if (skillId is null || selectedPath is null || string.IsNullOrWhiteSpace(reference) ||
            Uri.TryCreate(reference, UriKind.Absolute, out _) || reference.StartsWith('/') || reference.Contains('\\')) return null;
        try
        {
            // Only links that resolve to image files are read. Other files give null.
            if (ResolveEditorReference(reference) is not { IsImage: true } file) return null;
            var path = file.Path;
            var bytes = await Task.Run(() => library.ReadEditorImage(skillId, path));
            if (request != editorRequest || skillId != editorSkillId || selectedPath != SelectedEditorFile?.Path) return null;
            return new MemoryStream(bytes, writable: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Goes through the editor guard, returns to the full library list and releases the displayed
    /// image.
    /// </summary>
    [RelayCommand]
    private void CloseEditor()
    {
        if (DeferEditorNavigation(CloseEditor)) return;
        SelectedWorkspace = 0; IsUpdateFilter = false;
        EditorImage?.Dispose(); EditorImage = null; NotifyEditor();
    }
}
