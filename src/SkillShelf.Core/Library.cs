/*
 * Manages a bank of agent skills stored as snapshot folders under the store root, each reached
 * through a per-skill "current" link that the agents' skill folders point at. Inventory scans each
 * agent's skills folder, and Adopt, Add and AddCatalog bring skills into the bank. Toggle,
 * SetSwitches and ApplyPreset flip per-agent links through SetEnabled. Check fetches every source
 * and sorts each changed skill into activate, baseline or review, while Accept and Rollback move
 * the current link between snapshots and keep History. The editor methods list, read and save
 * files inside the active snapshot after checking links, hashes, encodings and line endings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text;
namespace SkillShelf.Core;

public sealed class Library
{
    /// <summary>
    /// Supplies paths, state access through Read and Run, snapshots, and link and file replacement;
    /// every public method goes through it.
    /// </summary>
    Store store;
    /// <summary>
    /// Fetches a source into a local root folder and returns that root with a revision string. When
    /// none is passed, it defaults to a SourceProvider built on the store's paths.
    /// </summary>
    private readonly ISourceProvider provider;
    /// <summary>
    /// Holds Source objects for catalog repository URLs that are not yet in the saved state, keyed
    /// case-insensitively. Repeated previews of one URL therefore reuse the same Source and its Id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Source> catalogSources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one catalog preview or catalog add run at a time, so their provider fetches never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim catalogFetchGate = new(1, 1);
    /// <summary>
    /// Strict encoders: invalid bytes raise DecoderFallbackException instead of being replaced.
    /// TryDecodeEditorText relies on this to reject non-text files, and GetBytes writes no BOM
    /// because EncodeEditorText adds one itself.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly UnicodeEncoding StrictUtf16Le = new(false, false, true);
    private static readonly UnicodeEncoding StrictUtf16Be = new(true, false, true);
    /// <summary>
    /// 20 MiB limit, applied to the editor scan, to reads, and to the encoded bytes of a save.
    /// </summary>
    public const long MaxEditorFileBytes = 20 * 1024 * 1024;
    public Library(Store store, ISourceProvider? sources = null) { this.store = store; provider = sources ?? new SourceProvider(this.store.Paths); }
    public Store Store => store;
    public Task<LibraryState> State() => store.Read();
    /// <summary>
    /// Lists every direct subfolder of each agent's skills folder and skips names that start with a
    /// dot. A folder with SKILL.md is marked managed only when the state holds a skill with that
    /// folder name whose current link is exactly the folder's link target. Folders whose metadata
    /// fails to parse are dropped without an entry. Folders without SKILL.md are reported as
    /// native-owned collections.
    /// </summary>
    public async Task<List<DiscoveredSkill>> Inventory()
    {
        LibraryState state = await State();
        List<DiscoveredSkill> result = [];
        foreach (Agent agent in Enum.GetValues<Agent>())
        {
            string root = store.Paths.Skills(agent);
            if (!Directory.Exists(root)) continue;
            foreach (string dir in Directory.EnumerateDirectories(root))
            {
                if (Path.GetFileName(dir).StartsWith('.')) continue;
                if (File.Exists(Path.Combine(dir, "SKILL.md")))
                    try
                    {
                        (string name, string description) metadata = Files.Metadata(dir);
                        // The final flag is true when plugin.json is found either under
                        // .claude-plugin or at the folder root.
                        result.Add(new DiscoveredSkill(dir, metadata.name, metadata.description, agent, state.Skills.Any(s => Path.GetFileName(dir) == s.Name &&
                            new DirectoryInfo(dir).LinkTarget == Current(s)),
                            File.Exists(Path.Combine(dir, ".claude-plugin/plugin.json")) || File.Exists(Path.Combine(dir, "plugin.json"))));
                    }
                    catch (Exception exception) when (exception is InvalidDataException or YamlDotNet.Core.YamlException)
                    { }
                else result.Add(new DiscoveredSkill(dir, Path.GetFileName(dir), "Native-managed collection", agent, false, true));
            }
        }
        return result;
    }
    /// <summary>
    /// Fixed location of a skill's current link. SetEnabled, Inventory, Activate and EditorActive
    /// compare link targets against this exact string, so the path built here must match where
    /// ReplaceLink creates the link.
    /// </summary>
    string Current(Skill skill) => Path.Combine(store.Paths.Root, "skills", skill.Id, "current");
    /// <summary>
    /// Points or clears the agent's link named after the skill. A link that already exists but
    /// targets anything other than this skill's current link is refused before any change is made.
    /// Enabling replaces the link; disabling removes it only if it exists. The Enabled flag is set
    /// last, so it changes only when the link step did not throw.
    /// </summary>
    void SetEnabled(Skill skill, Agent agent, bool enabled)
    {
        string link = Path.Combine(store.Paths.Skills(agent), skill.Name);
        if (Files.Exists(link) && new DirectoryInfo(link).LinkTarget != Current(skill)) throw new IOException("This app switch points to an unmanaged or different skill. Resolve the conflict before switching it.");
        if (enabled) store.ReplaceLink(link, Current(skill));
        else if (Files.Exists(link)) store.ReplaceLink(link, null);
        skill.Enabled[agent] = enabled;
    }
    /// <summary>
    /// Throws from Single when the id is unknown; the log reminds the user that running agent
    /// sessions may need restarting.
    /// </summary>
    public Task<bool> Toggle(string id, Agent agent, bool enabled) => store.Run(state =>
    {
        Skill skill = state.Skills.Single(s => s.Id == id);
        SetEnabled(skill, agent, enabled);
        Store.Log(state, $"{skill.Name}: {agent} {(enabled ? "enabled" : "disabled")}. New session may be needed.");
        return Task.FromResult(true);
    });
    /// <summary>
    /// Codex is switched before Claude, so a conflict thrown for Claude comes after the Codex link
    /// has already been changed.
    /// </summary>
    public Task<bool> SetSwitches(string id, bool codex, bool claude) => store.Run(state =>
    {
        Skill skill = state.Skills.Single(s => s.Id == id);
        SetEnabled(skill, Agent.Codex, codex);
        SetEnabled(skill, Agent.Claude, claude);
        Store.Log(state, "Saved both app switches for " + skill.Name + ".");
        return Task.FromResult(true);
    });
    /// <summary>
    /// Turns an unmanaged personal skill folder into a bank skill. It snapshots the folder as
    /// Active, creates the current link to that snapshot, then replaces the original folder with a
    /// link to current. The skill is enabled only for the agent it was found under, and its new Id
    /// is returned.
    /// </summary>
    public Task<string> Adopt(DiscoveredSkill item) => store.Run(async state =>
    {
        if (item.Managed || item.NativeOwned) throw new InvalidOperationException("This item is already managed by SkillBank or its native app.");
        // The folder's parent must resolve to the agent's skills root, so nested folders are
        // rejected.
        if (Path.GetFullPath(Path.GetDirectoryName(item.Folder)!) != Path.GetFullPath(store.Paths.Skills(item.Agent))) throw new InvalidDataException("Only direct personal skill folders can be adopted.");
        (string name, string description) meta = Files.Metadata(item.Folder);
        if (state.Skills.SingleOrDefault(s => s.Name == meta.name) != null) throw new IOException("This name already exists in the bank. Keep the other copy external or resolve the duplicate first.");
        // For example, a folder named foo whose SKILL.md declares name bar fails here, because the
        // combined path ends in bar.
        if (Path.Combine(store.Paths.Skills(item.Agent), meta.name) != item.Folder) throw new InvalidDataException("Folder and skill names differ; rename explicitly before importing.");
        Skill skill = new() { Name = meta.name, Description = meta.description, Active = store.Snapshot(item.Folder) };
        // For Codex skills, a lock file under the home folder may record where the skill came
        // from.
        string lockPath = Path.Combine(store.Paths.Home, ".agents/.skill-lock.json");
        if (item.Agent == Agent.Codex && File.Exists(lockPath))
        {
            JsonNode? document = JsonNode.Parse(await File.ReadAllTextAsync(lockPath), null, new());
            // Only version 3 is understood; a missing or different version stops the import before
            // any link is created.
            if (document is null || document["version"]?.GetValue<int>() != 3) throw new InvalidDataException("Unsupported skills lock version; import needs manual source mapping.");
            JsonNode? record = document?["skills"]?[meta.name];
            string? url = record?["sourceUrl"]?.GetValue<string>();
            if (url != null)
            {
                // Reuses a known source with the exact same location; otherwise a new Source is
                // created and added to the state.
                Source source = state.Sources.FirstOrDefault(s => s.Location == url) ?? new Source { Location = url };
                if (!state.Sources.Contains(source)) state.Sources.Add(source);
                skill.SourceId = source.Id;
                string path = record?["skillPath"]?.GetValue<string>() ?? "";
                // Keeps the directory of the recorded skill path with forward slashes:
                // skills/foo/SKILL.md becomes skills/foo, and a missing path becomes an empty
                // string.
                skill.RelativePath = Path.GetDirectoryName(path)?.Replace('\\', '/') ?? "";
            }
            // The adopted entry is removed from the lock file, and the file is rewritten only when
            // an entry was actually removed.
            if (document?["skills"] is JsonObject skills && skills.Remove(meta.name)) store.ReplaceFile(lockPath, document.ToJsonString(Json.Options));
        }
        // The current link is created before the folder is replaced, so the link that takes the
        // folder's place has an existing target.
        store.ReplaceLink(Current(skill), skill.Active);
        store.ReplaceLink(item.Folder, Current(skill), true);
        skill.Enabled[item.Agent] = true;
        state.Skills.Add(skill);
        Store.Log(state, "Imported " + skill.Name + "; original saved in backups.");
        return skill.Id;
    });
    /// <summary>
    /// Fetches a location and lists the skills in it without touching the state. Existing local
    /// directories are stored as full paths; any other location is only trimmed. The returned
    /// Source carries the fetched revision, ready for Add.
    /// </summary>
    public async Task<(Source source, List<(string Path, string Name, string Description)> entries)> Discover(string location, CancellationToken token = default)
    {
        Source source = new() { Location = Directory.Exists(location) ? Path.GetFullPath(location) : location.Trim() };
        (string root, string revision) = await provider.Fetch(source, token);
        source.Revision = revision;
        return (source, SourceProvider.Discover(root, token));
    }
    /// <summary>
    /// Fetches a catalog item's repository and locates the single matching skill folder. It reads
    /// that folder's SKILL.md for display and returns the revision and content hash, which
    /// AddCatalog later checks. It runs under catalogFetchGate.
    /// </summary>
    public async Task<CatalogPreview> PreviewCatalog(CatalogSkill item, CancellationToken token = default)
    {
        // Items without a repository URL cannot be fetched here.
        string url = item.RepositoryUrl ?? throw new InvalidOperationException("This source cannot be imported here. Open it on skills.sh instead.");
        LibraryState state = await State();
        // A saved source matches when its location, with trailing slashes removed, equals the URL
        // ignoring case; otherwise the cached catalog Source is used.
        Source source = state.Sources.FirstOrDefault(s => string.Equals(s.Location.TrimEnd('/'), url, StringComparison.OrdinalIgnoreCase)) ??
            catalogSources.GetOrAdd(url, location => new Source { Location = location });
        await catalogFetchGate.WaitAsync(token);
        try
        {
            (string root, string revision) = await provider.Fetch(source, token);
            token.ThrowIfCancellationRequested();
            List<(string Path, string Name, string Description)> entries = SourceProvider.Discover(root, token);
            // Matches by skill name or SkillId first. Only when nothing matches are folder names
            // compared with SkillId.
            List<(string Path, string Name, string Description)> matches = entries
                .Where(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, item.SkillId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0) matches = entries.Where(x =>
                string.Equals(Path.GetFileName(x.Path), item.SkillId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) throw new InvalidDataException("This skill was not found in the source. Open its listing or try again later.");
            // Two or more candidates are refused rather than picked, so the preview always refers
            // to one exact folder.
            if (matches.Count != 1) throw new InvalidDataException("This source contains multiple matching skills. Use Add source to choose the exact folder.");
            (string relative, string name, string description) = matches[0];
            // A relative path of "." means the skill sits at the repository root; any other path
            // is resolved through SafeChild.
            string folder = relative == "." ? root : Files.SafeChild(root, relative);
            string skillMarkdown = Path.Combine(folder, "SKILL.md");
            FileInfo markdown = new(skillMarkdown);
            // Refuses a SKILL.md that is a link or larger than 1 MiB.
            if (markdown.LinkTarget != null || markdown.Length > 1024 * 1024) throw new InvalidDataException("This skill's instructions cannot be previewed.");
            // The folder is hashed before and after reading. If the two hashes differ, the
            // displayed text may not match the returned hash, so the preview fails instead.
            string hash = Files.Hash(folder);
            string instructions = await File.ReadAllTextAsync(skillMarkdown, token);
            if (Files.Hash(folder) != hash) throw new IOException("The skill changed while loading. Try the preview again.");
            return new CatalogPreview(source, relative, name, description, instructions, revision, hash);
        }
        finally { catalogFetchGate.Release(); }
    }
    /// <summary>
    /// Adds a previewed catalog skill only if the source URL is still a plain GitHub https address
    /// and the freshly fetched folder still has the previewed revision, name and hash. It then
    /// enables the skill for the chosen agents. The gate stays held for the whole store.Run.
    /// </summary>
    public async Task<string> AddCatalog(CatalogPreview preview, bool codex, bool claude, CancellationToken token = default)
    {
        if (!codex && !claude) throw new InvalidOperationException("Choose Codex, Claude, or both.");
        // Requires https on github.com with the default port and no user info, query or fragment,
        // plus a non-empty preview hash.
        if (!Uri.TryCreate(preview.Source.Location, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.Host != "github.com" ||
            !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            new CatalogSkill("", uri.AbsolutePath.Trim('/'), "skill", 0, false).RepositoryUrl == null ||
            string.IsNullOrEmpty(preview.ContentHash)) throw new InvalidDataException("Preview this GitHub skill again before adding it.");
        await catalogFetchGate.WaitAsync(token);
        try { return await store.Run(async state =>
        {
            // Names are compared ignoring case here, so Foo and foo count as the same skill.
            if (state.Skills.Any(s => string.Equals(s.Name, preview.Name, StringComparison.OrdinalIgnoreCase))) throw new IOException("A skill with this name already exists in the bank.");
            Source source = state.Sources.FirstOrDefault(s => string.Equals(s.Location.TrimEnd('/'), preview.Source.Location.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) ?? preview.Source;
            (string root, string revision) = await provider.Fetch(source, token);
            // Any revision change since the preview aborts the add, even if the skill folder
            // itself is unchanged.
            if (revision != preview.Revision)
                throw new IOException("The source changed since the preview. Load the preview again before adding it.");
            string fetchedFolder = preview.RelativePath == "." ? root : Files.SafeChild(root, preview.RelativePath);
            (string name, string description) = Files.Metadata(fetchedFolder);
            if (!string.Equals(name, preview.Name, StringComparison.Ordinal) || Files.Hash(fetchedFolder) != preview.ContentHash)
                throw new IOException("The skill changed since the preview. Load the preview again before adding it.");
            // Snapshot is called twice so Active and Baseline each receive their own result, and
            // both are hashed again against the previewed hash.
            string active = store.Snapshot(fetchedFolder), baseline = store.Snapshot(fetchedFolder);
            if (Files.Hash(active) != preview.ContentHash || Files.Hash(baseline) != preview.ContentHash)
                throw new IOException("The skill changed while adding it. Load the preview again.");
            token.ThrowIfCancellationRequested();
            Skill skill = new() { Name = name, Description = description, SourceId = source.Id, RelativePath = preview.RelativePath, Active = active, Baseline = baseline };
            store.ReplaceLink(Current(skill), active);
            state.Skills.Add(skill);
            // The fetched revision is recorded only on a source that is new to the state.
            if (!state.Sources.Any(s => s.Id == source.Id))
            {
                source.Revision = revision;
                state.Sources.Add(source);
            }
            // Enabling runs after the skill and its current link exist, because SetEnabled links
            // to that current path.
            if (codex) SetEnabled(skill, Agent.Codex, true);
            if (claude) SetEnabled(skill, Agent.Claude, true);
            Store.Log(state, "Added " + skill.Name + " from skills.sh; reload your agent sessions if needed.");
            return skill.Id;
        }, token); }
        finally { catalogFetchGate.Release(); }
    }
    /// <summary>
    /// Adds a skill from an already discovered source without a revision or hash check. Its Active
    /// and Baseline come from separate snapshots of the fetched folder, and no agent is enabled
    /// yet.
    /// </summary>
    public Task<string> Add(Source source, string relative, CancellationToken token = default) => store.Run(async state =>
    {
        (string root, _) = await provider.Fetch(source, token);
        string folder = relative == "." ? root : Files.SafeChild(root, relative);
        (string name, string description) = Files.Metadata(folder);
        // Unlike AddCatalog, this duplicate check compares names with case sensitivity.
        if (state.Skills.Any(s => s.Name == name)) throw new IOException("A skill with this name already exists.");
        string active = store.Snapshot(folder), baseline = store.Snapshot(folder);
        Skill skill = new() { Name = name, Description = description, SourceId = source.Id, RelativePath = relative, Active = active, Baseline = baseline };
        store.ReplaceLink(Current(skill), active);
        state.Skills.Add(skill);
        if (!state.Sources.Any(s => s.Id == source.Id)) state.Sources.Add(source);
        Store.Log(state, "Added " + skill.Name + "; choose its app switches to enable it.");
        return skill.Id;
    }, token);
    /// <summary>
    /// Points a skill at a new source folder and clears Baseline. On the next Check it becomes
    /// "baseline" if its active files already equal upstream, and "review" otherwise.
    /// </summary>
    public Task<bool> MapSource(string id, Source source, string relative) => store.Run(state =>
    {
        Skill skill = state.Skills.Single(s => s.Id == id);
        skill.SourceId = source.Id;
        skill.RelativePath = relative;
        skill.Baseline = null;
        if (!state.Sources.Any(s => s.Id == source.Id)) state.Sources.Add(source);
        return Task.FromResult(true);
    });
    /// <summary>
    /// Moves a skill to a new snapshot of folder. The current link must still target Active. The
    /// old Active is snapshotted into History, and the Active hash must equal expectedInputHash
    /// before the current link is switched. Afterwards the description is reread from the new
    /// snapshot, Baseline is set and Pending is cleared.
    /// </summary>
    void Activate(Skill skill, string folder, string baseline, string expectedInputHash)
    {
        if (new DirectoryInfo(Current(skill)).LinkTarget != skill.Active) throw new IOException("The active skill link changed outside SkillBank. Refresh and resolve it before updating.");
        string snapshot = store.Snapshot(folder);
        skill.History.Add(store.Snapshot(skill.Active));
        if (Files.Hash(skill.Active) != expectedInputHash)
            throw new IOException("Skill files changed during activation. They were preserved; check for updates again.");
        store.ReplaceLink(Current(skill), snapshot);
        skill.Active = snapshot;
        skill.Description = Files.Metadata(snapshot).Description;
        skill.Baseline = baseline;
        skill.Pending = null;
    }
    /// <summary>
    /// Works in two phases. First each source is fetched and every changed, unpaused skill is
    /// snapshotted and given a provisional action. Then each prepared action is applied. LastCheck
    /// is stamped at the end even if some sources failed.
    /// </summary>
    public Task<bool> Check(CancellationToken token = default) => store.Run(async state =>
    {
        List<(Skill skill, string folder, string action, string activeHash)> prepared = [];
        // A failing source is logged and its remaining skills are skipped. Cancellation is not
        // caught, so it ends the whole check.
        foreach (Source source in state.Sources)
            try
            {
                (string root, string revision) = await provider.Fetch(source, token);
                source.Revision = revision;
                foreach (Skill skill in state.Skills.Where(s => s.SourceId == source.Id && !s.Paused))
                {
                    string folder = skill.RelativePath == "." ? root : Files.SafeChild(root, skill.RelativePath);
                    // An upstream folder whose SKILL.md name no longer matches aborts that source
                    // rather than updating under a new name.
                    if (Files.Metadata(folder).Name != skill.Name)
                        throw new InvalidDataException("Upstream renamed the skill; map the source explicitly before updating.");
                    string upstream = Files.Hash(folder);
                    // Nothing is done when upstream equals the recorded baseline or the already
                    // pending upstream.
                    if (skill.Baseline != null && Files.Hash(skill.Baseline) == upstream) continue;
                    if (skill.Pending != null && Files.Hash(skill.Pending.Upstream) == upstream) continue;
                    string snapshot = store.Snapshot(folder);
                    string activeHash = Files.Hash(skill.Active);
                    // If the active files equal the baseline, there are no local edits and the
                    // update is activated directly. With no baseline and active equal to upstream,
                    // upstream becomes the baseline. Every other case goes to review.
                    string action = skill.Baseline != null && activeHash == Files.Hash(skill.Baseline) ? "activate" :
                        skill.Baseline == null && activeHash == upstream ? "baseline" : "review";
                    prepared.Add((skill, snapshot, action, activeHash));
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            { Store.Log(state, "Check failed for " + source.Location + ": " + exception.Message); }
        foreach ((Skill skill, string snapshot, string requested, string activeHash) in prepared)
        {
            // Active is hashed again; if it changed since phase one, activate and baseline are
            // downgraded to review so local edits are never overwritten.
            string action = requested is "activate" or "baseline" && Files.Hash(skill.Active) != activeHash ? "review" : requested;
            if (action == "activate")
            {
                Activate(skill, snapshot, snapshot, activeHash);
                Store.Log(state, "Updated " + skill.Name + ".");
            }
            else if (action == "baseline")
            {
                skill.Baseline = snapshot;
                Store.Log(state, "Verified upstream baseline for " + skill.Name + ".");
            }
            else
            {
                // InputHash records the active files the review is based on; Accept refuses if
                // they differ later.
                skill.Pending = new() { Upstream = snapshot, InputHash = Files.Hash(skill.Active) };
                Store.Log(state, skill.Name + " has an update for review. Active files unchanged.");
            }
        }
        state.LastCheck = DateTimeOffset.Now;
        return true;
    }, token);
    /// <summary>
    /// Applies a reviewed update only when the caller's review token matches, a proposal exists and
    /// the active files still hash to the candidate's InputHash. The proposal is materialized into
    /// a folder, that folder is activated with the upstream snapshot as the new baseline, and the
    /// materialized folder is then deleted.
    /// </summary>
    public Task<bool> Accept(string id, string reviewToken) => store.Run(state =>
    {
        Skill skill = state.Skills.Single(s => s.Id == id);
        Candidate candidate = skill.Pending ?? throw new InvalidOperationException("No update to review.");
        if (candidate.ReviewToken != reviewToken)
            throw new IOException("The displayed proposal has changed. Review the latest changes before accepting.");
        Proposal proposal = candidate.Proposal ?? throw new InvalidOperationException("Generate and review a proposal before accepting.");
        if (Files.Hash(skill.Active) != candidate.InputHash) throw new IOException("Your active files changed. Generate a new proposal first.");
        string folder = Proposals.Materialize(store.Paths.Root, skill, candidate, proposal);
        Activate(skill, folder, candidate.Upstream, candidate.InputHash);
        Files.Delete(folder);
        skill.Guidance = proposal.Guidance;
        Store.Log(state, "Approved update for " + skill.Name + ".");
        return Task.FromResult(true);
    });
    /// <summary>
    /// Restores the most recent History entry and removes it from the list, so repeated calls step
    /// further back. The skill is paused, so Check skips it until Resume.
    /// </summary>
    public Task<bool> Rollback(string id) => store.Run(state =>
    {
        Skill skill = state.Skills.Single(s => s.Id == id);
        if (skill.History.Count == 0) throw new InvalidOperationException("No previous version available.");
        string previous = skill.History[^1];
        skill.History.RemoveAt(skill.History.Count - 1);
        store.ReplaceLink(Current(skill), previous);
        skill.Active = previous;
        skill.Pending = null;
        skill.Paused = true;
        Store.Log(state, "Rolled back " + skill.Name + ". Automatic updates paused.");
        return Task.FromResult(true);
    });
    /// <summary>
    /// Changing guidance discards any pending proposal and issues a new review token, so an Accept
    /// with the old token is refused.
    /// </summary>
    public Task<bool> SaveGuidance(string id, string guidance) => store.Run(state =>
    {
        Skill skill = state.Skills.Single(s => s.Id == id);
        skill.Guidance = guidance;
        if (skill.Pending != null)
        {
            skill.Pending.Proposal = null;
            skill.Pending.ReviewToken = Guid.NewGuid().ToString("N");
        }
        return Task.FromResult(true);
    });
    public Task<bool> Resume(string id) => store.Run(state =>
    {
        state.Skills.Single(s => s.Id == id).Paused = false;
        return Task.FromResult(true);
    });
    /// <summary>
    /// Replaces any preset with the same name. It records every skill's flag for each agent, with
    /// false when no flag is set, plus plugins that can be toggled and have a known state.
    /// </summary>
    public Task<bool> SavePreset(string name, List<PluginItem> plugins) => store.Run(state =>
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Give the preset a name.");
        state.Presets.RemoveAll(p => p.Name == name);
        state.Presets.Add(new Preset { Name = name, Skills = state.Skills.ToDictionary(s => s.Id,
            s => Enum.GetValues<Agent>().ToDictionary(a => a, a => s.Enabled.GetValueOrDefault(a))),
            Plugins = plugins.Where(p => p.CanToggle && p.Enabled.HasValue).Select(p => new PluginSelection(p.Agent, p.Id, p.Enabled!.Value)).ToList() });
        return Task.FromResult(true);
    });
    /// <summary>
    /// Only skills both in the bank and in the preset are switched, and a conflicting link stops
    /// the loop partway. Plugin selections are not applied here; the preset is returned to the
    /// caller.
    /// </summary>
    public Task<Preset> ApplyPreset(string name) => store.Run(state =>
    {
        Preset preset = state.Presets.Single(p => p.Name == name);
        foreach (Skill skill in state.Skills)
            if (preset.Skills.TryGetValue(skill.Id, out Dictionary<Agent, bool>? values))
                foreach ((Agent agent, bool enabled) in values) SetEnabled(skill, agent, enabled);
        Store.Log(state, "Applied skill selections from " + name + ".");
        return Task.FromResult(preset);
    });
    /// <summary>
    /// Walks the active snapshot recursively in case-insensitive name order and skips links. Each
    /// file is classified as text or image by its bytes. SKILL.md is listed first, then the rest by
    /// path.
    /// </summary>
    public Task<IReadOnlyList<SkillEditorFile>> ListEditorFiles(string skillId, CancellationToken token = default) => store.Run(state =>
    {
        Skill skill = state.Skills.SingleOrDefault(s => s.Id == skillId) ?? throw new InvalidOperationException("This skill is no longer in your bank.");
        string root = EditorActive(skill);
        List<SkillEditorFile> files = [];
        void Scan(string folder)
        {
            token.ThrowIfCancellationRequested();
            foreach (string path in Directory.EnumerateFileSystemEntries(folder).Order(StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                FileInfo info = new(path);
                // LinkTarget is checked before Directory.Exists, so linked directories are neither
                // listed nor descended into.
                if (info.LinkTarget != null) continue;
                if (Directory.Exists(path)) { Scan(path); continue; }
                if (!File.Exists(path)) continue;
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                long length = info.Length;
                bool text = false;
                bool image = false;
                // SVG files and files over the limit are listed with both flags false, without
                // reading their bytes.
                if (length <= MaxEditorFileBytes && !IsSvgAsset(relative))
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    image = IsEditorImage(bytes);
                    text = !image && TryDecodeEditorText(bytes, out _, out _);
                }
                files.Add(new SkillEditorFile(relative, text, image, length));
            }
        }
        Scan(root);
        return Task.FromResult<IReadOnlyList<SkillEditorFile>>([.. files.OrderBy(f => f.Path == "SKILL.md" ? 0 : 1)
            .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)]);
    }, token);
    public Task<SkillEditorDocument> ReadEditorFile(string skillId, string path, CancellationToken token = default) => store.Run(state =>
    {
        token.ThrowIfCancellationRequested();
        Skill skill = state.Skills.SingleOrDefault(s => s.Id == skillId) ?? throw new InvalidOperationException("This skill is no longer in your bank.");
        string root = EditorActive(skill);
        return Task.FromResult(ReadEditorDocument(root, path));
    }, token);
    /// <summary>
    /// The path is validated by EditorPath, and the bytes are read through EditorDirectory rather
    /// than by path alone. Only data passing the image signature check is returned.
    /// </summary>
    public Task<byte[]> ReadEditorImage(string skillId, string path, CancellationToken token = default) => store.Run(state =>
    {
        token.ThrowIfCancellationRequested();
        Skill skill = state.Skills.SingleOrDefault(s => s.Id == skillId) ?? throw new InvalidOperationException("This skill is no longer in your bank.");
        string root = EditorActive(skill), file = EditorPath(root, path);
        using EditorDirectory directory = EditorDirectory.Open(store.Paths.Root, root, file);
        (byte[] bytes, _) = directory.Read(directory.FileName) ?? throw new IOException("This file no longer exists in the skill.");
        if (!IsEditorImage(bytes)) throw new InvalidDataException("This file is not a supported image.");
        return Task.FromResult(bytes);
    }, token);
    /// <summary>
    /// Saves edited text only if the active snapshot and the file are unchanged since the original
    /// was read. The file's encoding and line endings are kept. The result is a fresh document
    /// whose hash is that of the bytes written.
    /// </summary>
    public Task<SkillEditorDocument> SaveEditorFile(string skillId, SkillEditorDocument original, string text, CancellationToken token = default) => store.Run(state =>
    {
        token.ThrowIfCancellationRequested();
        Skill skill = state.Skills.SingleOrDefault(s => s.Id == skillId) ?? throw new InvalidOperationException("This skill is no longer in your bank.");
        string root = EditorActive(skill);
        // A different active path means the skill was updated or rolled back after the file was
        // opened.
        if (!string.Equals(root, original.ActivePath, StringComparison.Ordinal))
            throw new IOException("This skill changed since the file was opened. Reload the file before saving; your draft is still available.");
        SkillEditorDocument current = ReadEditorDocument(root, original.Path);
        if (!string.Equals(current.ContentHash, original.ContentHash, StringComparison.Ordinal))
            throw new IOException("This file changed outside the editor. Reload it before saving; your draft is still available.");
        // Unchanged text returns the current document without writing anything.
        if (text == original.Text) return Task.FromResult(current);
        if (text.Contains('\0')) throw new InvalidDataException("This file contains unsupported binary characters.");
        (string Name, string Description)? metadata = null;
        // For SKILL.md the frontmatter must parse and keep the same name, because agent links are
        // named after it.
        if (string.Equals(original.Path.Replace('\\', '/'), "SKILL.md", StringComparison.OrdinalIgnoreCase))
            try
            {
                metadata = Files.MetadataText(text);
                if (!string.Equals(metadata.Value.Name, skill.Name, StringComparison.Ordinal))
                    throw new InvalidDataException("The skill name cannot be changed here because it is used by the agent links.");
            }
            catch (YamlDotNet.Core.YamlException exception) { throw new InvalidDataException("SKILL.md needs valid YAML frontmatter: " + exception.Message, exception); }
        // Newlines in the draft are mapped to the file's style. If that mapping undoes every
        // change, as when only CRLF was turned into LF in a CRLF file, the save is refused.
        string toSave = PreserveEditorNewlines(current.Text, text, current.Newline);
        if (toSave == current.Text && text != current.Text)
            throw new InvalidDataException("The editor preserves the file's existing line endings, so this newline-only change cannot be saved. Use an external editor to change line endings; your draft is still available.");
        byte[] bytes = EncodeEditorText(toSave, current.Encoding);
        if (bytes.Length > MaxEditorFileBytes) throw new InvalidDataException("This file exceeds the 20 MiB editor limit.");
        string target = Files.SafeChild(root, original.Path.Replace('\\', '/'));
        token.ThrowIfCancellationRequested();
        // The file is replaced with the current content hash as the expected prior state.
        store.ReplaceFile(target, bytes, current.ContentHash, root);
        if (metadata != null) skill.Description = metadata.Value.Description;
        // Editing invalidates any pending proposal, its conversation and its review token.
        if (skill.Pending is { } pending)
        {
            pending.Proposal = null;
            pending.Conversation.Clear();
            pending.ReviewToken = Guid.NewGuid().ToString("N");
        }
        Store.Log(state, $"Edited {original.Path} in {skill.Name}; reload agent sessions if needed.");
        return Task.FromResult(new SkillEditorDocument(original.Path.Replace('\\', '/'), toSave, current.Encoding, current.Newline,
            EditorHash(bytes), root));
    }, token);
    /// <summary>
    /// Returns the full path of the active snapshot. It must be a real directory directly under the
    /// snapshots root, that root must not be a link, and the skill's current link must resolve to
    /// the same path.
    /// </summary>
    string EditorActive(Skill skill)
    {
        string active = Path.GetFullPath(skill.Active), root = Path.GetFullPath(Path.Combine(store.Paths.Root, "snapshots"));
        if (!string.Equals(Path.GetDirectoryName(active), root, StringComparison.Ordinal) || new DirectoryInfo(root).LinkTarget != null ||
            !Directory.Exists(active) || new DirectoryInfo(active).LinkTarget != null)
            throw new IOException("This skill's managed files are unavailable. Refresh your bank.");
        string? link = new DirectoryInfo(Current(skill)).LinkTarget;
        // A relative link target is resolved against the folder containing the current link.
        if (link == null || !string.Equals(Path.GetFullPath(link, Path.GetDirectoryName(Current(skill))!), active, StringComparison.Ordinal))
            throw new IOException("This skill changed outside SkillBank. Refresh your bank before editing.");
        return active;
    }
    /// <summary>
    /// Resolves a relative path inside root and checks every component for a link. The result must
    /// be an existing file and not a directory.
    /// </summary>
    static string EditorPath(string root, string path)
    {
        string relative = path.Replace('\\', '/');
        string target = Files.SafeChild(root, relative), current = root;
        foreach (string part in relative.Split('/'))
        {
            current = Path.Combine(current, part);
            if (new FileInfo(current).LinkTarget != null || new DirectoryInfo(current).LinkTarget != null) throw new InvalidDataException("Symbolic links cannot be opened in the skill editor.");
        }
        if (!File.Exists(target) || Directory.Exists(target)) throw new IOException("This file no longer exists in the skill.");
        return target;
    }
    /// <summary>
    /// The size is checked from metadata and again after reading, since the file can grow in
    /// between.
    /// </summary>
    static byte[] EditorReadBytes(string path)
    {
        FileInfo info = new(path);
        if (info.Length > MaxEditorFileBytes) throw new InvalidDataException("This file exceeds the 20 MiB editor limit.");
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length > MaxEditorFileBytes) throw new InvalidDataException("This file exceeds the 20 MiB editor limit.");
        return bytes;
    }
    /// <summary>
    /// Refuses SVG files, linked paths, images and undecodable bytes. The document records the
    /// detected encoding, first newline style, hash of the raw bytes and active root, which
    /// SaveEditorFile compares later.
    /// </summary>
    SkillEditorDocument ReadEditorDocument(string root, string path)
    {
        string relative = path.Replace('\\', '/');
        if (IsSvgAsset(relative)) throw new InvalidDataException("SVG images are read-only. Open this image in another application to preview it.");
        string target = EditorPath(root, relative);
        using EditorDirectory directory = EditorDirectory.Open(store.Paths.Root, root, target);
        (byte[] bytes, _) = directory.Read(directory.FileName) ?? throw new IOException("This file no longer exists in the skill.");
        if (IsEditorImage(bytes) || !TryDecodeEditorText(bytes, out string text, out string encoding))
            throw new InvalidDataException("This file is not a supported text file. Open it in another application.");
        return new(relative, text, encoding, DetectEditorNewline(text), EditorHash(bytes), root);
    }
    /// <summary>
    /// Chooses the decoder by BOM: UTF-8 BOM, then FF FE, then FE FF, with plain strict UTF-8
    /// otherwise. The text is accepted only when it holds no control characters other than tab,
    /// newline, form feed and carriage return, so a NUL makes the check fail.
    /// </summary>
    static bool TryDecodeEditorText(byte[] bytes, out string text, out string encoding)
    {
        text = ""; encoding = "UTF-8";
        try
        {
            if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            {
                encoding = "UTF-8-BOM";
                text = StrictUtf8.GetString(bytes, 3, bytes.Length - 3);
            }
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
            {
                encoding = "UTF-16LE";
                text = StrictUtf16Le.GetString(bytes, 2, bytes.Length - 2);
            }
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
            {
                encoding = "UTF-16BE";
                text = StrictUtf16Be.GetString(bytes, 2, bytes.Length - 2);
            }
            else text = StrictUtf8.GetString(bytes);
            return !text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\f' and not '\r');
        }
        catch (DecoderFallbackException)
        {
            text = "";
            return false;
        }
    }
    /// <summary>
    /// Reverses TryDecodeEditorText: the encoding label selects the BOM to prepend and the strict
    /// encoder for the text. Unknown labels throw.
    /// </summary>
    static byte[] EncodeEditorText(string text, string encoding)
    {
        byte[] preamble;
        byte[] payload;
        switch (encoding)
        {
            case "UTF-8": preamble = []; payload = StrictUtf8.GetBytes(text); break;
            case "UTF-8-BOM": preamble = [0xEF, 0xBB, 0xBF]; payload = StrictUtf8.GetBytes(text); break;
            case "UTF-16LE": preamble = [0xFF, 0xFE]; payload = StrictUtf16Le.GetBytes(text); break;
            case "UTF-16BE": preamble = [0xFE, 0xFF]; payload = StrictUtf16Be.GetBytes(text); break;
            default: throw new InvalidDataException("This file uses an unsupported encoding.");
        }
        byte[] result = new byte[preamble.Length + payload.Length];
        preamble.CopyTo(result, 0);
        payload.CopyTo(result, preamble.Length);
        return result;
    }
    /// <summary>
    /// Uses only the first line break: "a\r\nb" gives "\r\n", "a\rb" gives "\r", a final lone "\r"
    /// gives "\r", and text without breaks defaults to "\n".
    /// </summary>
    static string DetectEditorNewline(string text)
    {
        int index = text.IndexOfAny(['\r', '\n']);
        if (index < 0) return "\n";
        if (text[index] != '\r' || index + 1 >= text.Length || text[index + 1] != '\n') return text[index].ToString();
        return "\r\n";
    }
    /// <summary>
    /// Converts CRLF first so it becomes one break; for example "a\r\nb\rc" becomes "a\nb\nc" and
    /// then uses newline throughout.
    /// </summary>
    static string NormalizeEditorNewlines(string text, string newline) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", newline);
    /// <summary>
    /// When the original mixes ending styles, the draft must have exactly the same sequence of
    /// endings and is returned unchanged. For example, an original with CRLF then LF rejects any
    /// draft that adds or removes a break. Otherwise the draft is normalized to the single style.
    /// </summary>
    static string PreserveEditorNewlines(string original, string text, string newline)
    {
        List<string> Endings(string value)
        {
            List<string> result = [];
            for (int index = 0; index < value.Length; index++)
                if (value[index] == '\r')
                {
                    if (index + 1 < value.Length && value[index + 1] == '\n') { result.Add("\r\n"); index++; }
                    else result.Add("\r");
                }
                else if (value[index] == '\n') result.Add("\n");
            return result;
        }
        List<string> originalEndings = Endings(original);
        if (originalEndings.Distinct(StringComparer.Ordinal).Skip(1).Any())
        {
            if (!originalEndings.SequenceEqual(Endings(text), StringComparer.Ordinal))
                throw new InvalidDataException("This file has mixed line endings. To avoid changing existing lines, use an external editor to add or remove line breaks. Your draft is still available.");
            return text;
        }
        return NormalizeEditorNewlines(text, newline);
    }
    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the raw file bytes, including any BOM.
    /// </summary>
    static string EditorHash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    static bool IsSvgAsset(string path) => string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Checks fixed leading-byte signatures, a RIFF header with WEBP at offset 8, and a BM header
    /// whose little-endian 32-bit value at offset 2 equals the array length.
    /// </summary>
    static bool IsEditorImage(byte[] bytes) =>
        bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
        bytes.AsSpan().StartsWith(new byte[] { 255, 216, 255 }) ||
        bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8) ||
        bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8) ||
        bytes.Length >= 14 && bytes.AsSpan().StartsWith("BM"u8) && BitConverter.ToUInt32(bytes, 2) == bytes.Length;
}
