/*
 * Defines the saved data model of a skill library: where agent skill folders and app data live,
 * and the state kept between runs. LibraryState is the root, holding skills, their sources,
 * presets, an activity log, the last check time and a merge agent. A Skill points at a Source
 * through SourceId and may carry a Pending Candidate. That candidate's Proposal lists file writes
 * or deletions and unresolved items, next to a review conversation. The JsonIgnore marks show
 * these types go through System.Text.Json, with the per-agent shortcuts left out.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace SkillShelf.Core;

public sealed record SkillEditorFile(string Path, bool IsText, bool IsImage, long Size);
public sealed record SkillEditorDocument(string Path, string Text, string Encoding, string Newline, string ContentHash, string ActivePath);
public sealed record Paths(string Home, string Root)
{
    /// <summary>
    /// The data root is SKILLSHELF_DATA when that variable is set, otherwise Library/Application
    /// Support/SkillShelf under the user profile; Home is always the profile folder.
    /// </summary>
    public static Paths Default => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetEnvironmentVariable("SKILLSHELF_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support/SkillShelf"));
    /// <summary>
    /// Codex maps to .agents/skills under Home; every other agent value maps to .claude/skills.
    /// </summary>
    public string Skills(Agent agent) => Path.Combine(Home, agent == Agent.Codex ? ".agents/skills" : ".claude/skills");
}

public sealed class LibraryState
{
    public int Version { get; set; } = 1;
    public List<Skill> Skills { get; set; } = [];
    public List<Source> Sources { get; set; } = [];
    public List<Preset> Presets { get; set; } = [];
    public List<string> Activity { get; set; } = [];
    public DateTimeOffset? LastCheck { get; set; }
    public Agent MergeAgent { get; set; }
}
public sealed class Source
{
    /// <summary>
    /// Ids are new 32-character hex GUIDs without hyphens, made at construction.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Location { get; set; } = "";
    public string Revision { get; set; } = "";
    /// <summary>
    /// Checked against the file system on each read: only a Location naming an existing folder
    /// counts as local.
    /// </summary>
    public bool Local => Directory.Exists(Location);
}
public sealed class Skill
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Active { get; set; } = "";
    public List<string> History { get; set; } = [];
    /// <summary>
    /// Agents missing from this map count as disabled, since the shortcuts below use
    /// GetValueOrDefault.
    /// </summary>
    public Dictionary<Agent, bool> Enabled { get; set; } = [];
    public string Guidance { get; set; } = "";
    public string? SourceId { get; set; }
    public string? Baseline { get; set; }
    public bool Paused { get; set; }
    public Candidate? Pending { get; set; }
    [JsonIgnore] public bool CodexEnabled => Enabled.GetValueOrDefault(Agent.Codex);
    [JsonIgnore] public bool ClaudeEnabled => Enabled.GetValueOrDefault(Agent.Claude);
    /// <summary>
    /// Paused wins over everything else; otherwise a Pending candidate gives "Review update", and
    /// only without one does a null SourceId give "Source needed". For example, not paused, Pending
    /// set and SourceId null yields "Review update".
    /// </summary>
    public string Status => Paused ? "Updates paused" : Pending is null ? SourceId is null ? "Source needed" : "Up to date" : "Review update";
}
public sealed class Candidate
{
    public string ReviewToken { get; set; } = Guid.NewGuid().ToString("N");
    public Proposal? Proposal { get; set; }
    public string Upstream { get; set; } = "";
    public string InputHash { get; set; } = "";
    public List<ReviewMessage> Conversation { get; set; } = [];
}
public sealed record ReviewMessage(string Role, string Text);
public sealed class Proposal
{
    public string Summary { get; set; } = "";
    public string Guidance { get; set; } = "";
    public List<ProposedFile> Files { get; set; } = [];
    public List<string> Unresolved { get; set; } = [];
}
/// <summary>
/// Delete defaults to false, so a file listed without it is a write of Content.
/// </summary>
public sealed record ProposedFile(string Path, string Content, bool Delete = false);
public sealed class Preset
{
    public string Name { get; set; } = "";
    public Dictionary<string, Dictionary<Agent, bool>> Skills { get; set; } = [];
    public List<PluginSelection> Plugins { get; set; } = [];
}
public sealed record PluginSelection(Agent Agent, string Id, bool Enabled);
