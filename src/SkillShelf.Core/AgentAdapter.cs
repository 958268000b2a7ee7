/*
 * Lists, switches, updates and installs one agent's plugins. Claude work always goes through the
 * claude CLI, and its inventory is parsed from the JSON array that CLI prints. For Codex the
 * inventory comes from the plugins tables in config.toml, with each version taken from the newest
 * folder in the local plugin cache, and SetEnabled rewrites that file. Codex update, install and
 * marketplace adding go through the codex CLI.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace SkillShelf.Core;

/// <summary>
/// Drives an agent's plugins through its own CLI. Codex keeps the enabled switch in
/// ~/.codex/config.toml, so that switch is written through the Store and rolls back on failure.
/// </summary>
public sealed class AgentAdapter(Agent agent, Store store) : IAgentAdapter
{
    /// <summary>
    /// Captures the quoted NAME@MARKETPLACE id from a header such as [plugins."kept@m"].
    /// </summary>
    static readonly Regex Table = new(@"^\s*\[plugins\.""(?<id>[^""]+)""\]\s*$");
    /// <summary>
    /// Only a bare enabled line matches, so a trailing comment after the value makes it miss.
    /// </summary>
    static readonly Regex EnabledLine = new(@"^\s*enabled\s*=\s*(?<value>true|false)\s*$");
    string Config => Path.Combine(store.Paths.Home, ".codex/config.toml");
    string Cli => agent == Agent.Codex ? "codex" : "claude";

    public async Task<List<PluginItem>> Inventory(CancellationToken token = default)
    {
        if (agent == Agent.Claude)
        {
            var list = JsonNode.Parse(await Processes.Checked("claude", ["plugin", "list", "--json"], token: token)) as JsonArray
                ?? throw new InvalidDataException("claude plugin list returned no list.");
            // Managed plugins are set by an administrator, so the user can neither switch nor update them.
            return [.. list.OfType<JsonObject>().Select(p =>
            {
                // Without a scope an entry counts as user scope; a missing id or version becomes
                // empty, and a missing enabled stays null.
                var scope = p["scope"]?.GetValue<string>() ?? "user";
                var managed = scope == "managed";
                return new PluginItem(agent, p["id"]?.GetValue<string>() ?? "", p["version"]?.GetValue<string>() ?? "", p["enabled"]?.GetValue<bool>(), !managed, !managed, "Scope: " + scope);
            })];
        }
        var result = new List<PluginItem>();
        // No config file means no Codex plugins rather than an error.
        if (!File.Exists(Config)) return result;
        string? id = null; bool? enabled = null;
        // Emits the table being read, if it was a plugin table. The note names the text after the
        // last '@', e.g. 'Marketplace: m' for kept@m.
        void Flush() { if (id != null) result.Add(new PluginItem(agent, id, CodexVersion(id), enabled, true, true, "Marketplace: " + id.Split('@').Last())); }
        foreach (var line in await File.ReadAllLinesAsync(Config, token))
        {
            // Every header closes the previous table, so keys under a later non-plugin table are
            // not taken as the plugin's.
            if (line.TrimStart().StartsWith('[')) { Flush(); id = Table.Match(line) is { Success: true } m ? m.Groups["id"].Value : null; enabled = null; }
            else if (id != null && EnabledLine.Match(line) is { Success: true } e) enabled = e.Groups["value"].Value == "true";
        }
        Flush();
        return result;
    }

    /// <summary>The newest version folder of NAME@MARKETPLACE in the plugin cache, or empty.</summary>
    string CodexVersion(string id)
    {
        var parts = id.Split('@', 2);
        var folder = Path.Combine(store.Paths.Home, ".codex/plugins/cache", parts.Length == 2 ? parts[1] : "", parts[0]);
        if (!Directory.Exists(folder)) return "";
        // Names that Version can't parse sort as 0.0, and that includes single numbers like 10. So
        // from 1.0.0, 9.0.0 and local it picks 9.0.0.
        return Directory.EnumerateDirectories(folder).Select(Path.GetFileName).OfType<string>()
            .OrderBy(v => Version.TryParse(v, out var parsed) ? parsed : new Version()).ThenBy(v => v, StringComparer.Ordinal).LastOrDefault() ?? "";
    }

    public async Task SetEnabled(PluginItem item, bool enabled, CancellationToken token = default)
    {
        if (agent == Agent.Claude) { await Processes.Checked("claude", ["plugin", enabled ? "enable" : "disable", item.Id], token: token); return; }
        await store.Run(_ =>
        {
            var lines = File.Exists(Config) ? File.ReadAllLines(Config).ToList() : [];
            var start = lines.FindIndex(l => Table.Match(l) is { Success: true } m && m.Groups["id"].Value == item.Id);
            if (start < 0) throw new IOException($"{item.Id} is not installed in Codex.");
            // The table ends at the next header or at end of file. The enabled search stays inside
            // it, with a count of zero for a table with no lines.
            var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('[')); if (end < 0) end = lines.Count;
            var at = lines.FindIndex(start + 1, end - start - 1, l => EnabledLine.IsMatch(l));
            if (at < 0) lines.Insert(start + 1, $"enabled = {(enabled ? "true" : "false")}");
            else lines[at] = $"enabled = {(enabled ? "true" : "false")}";
            // Lines are joined with \n and always end in exactly one newline.
            store.ReplaceFile(Config, string.Join('\n', lines) + "\n");
            return Task.FromResult(true);
        }, token);
    }

    /// <summary>
    /// Codex upgrades the whole marketplace named after the last '@', not a single plugin.
    /// </summary>
    public Task Update(PluginItem item, CancellationToken token = default) => agent == Agent.Claude
        ? Processes.Checked("claude", ["plugin", "update", item.Id], token: token)
        : Processes.Checked("codex", ["plugin", "marketplace", "upgrade", item.Id.Split('@').Last()], token: token);

    public Task Install(string qualifiedId, CancellationToken token = default) =>
        Processes.Checked(Cli, agent == Agent.Claude ? ["plugin", "install", qualifiedId.Trim()] : ["plugin", "add", qualifiedId.Trim()], token: token);

    public Task AddMarketplace(string source, CancellationToken token = default) =>
        Processes.Checked(Cli, ["plugin", "marketplace", "add", source.Trim()], token: token);
}
