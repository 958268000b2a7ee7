/*
 * Runs AgentAdapter in a Sandbox for both agents. A plugin is installed from a copied sample
 * marketplace, switched off, and updated after its manifest is bumped, and then a bad install must
 * fail. Two more cases check that a managed Claude plugin is locked and that a Codex switch for an
 * unknown id throws and leaves config.toml as it was.
 */
using System.Text.Json.Nodes;
using SkillShelf.Core;

namespace SkillShelf.Tests;

public class AgentAdapterTests
{
    /// <summary>A copy of the sample marketplace, so a test can publish a newer version.</summary>
    static string Marketplace(Sandbox box, string name)
    {
        var folder = Path.Combine(box.Folder, name);
        // The marketplace is copied so that Publish edits the sandbox copy, not the stub in the
        // repository.
        Sandbox.Run("cp", "-R", Path.Combine(Sandbox.Repo, "stubs/marketplaces", name), folder);
        return folder;
    }

    static void Publish(string manifest, string plugin, string version)
    {
        var json = JsonNode.Parse(File.ReadAllText(manifest))!;
        // Single throws unless exactly one plugin has that name.
        json["plugins"]!.AsArray().Single(p => (string)p!["name"]! == plugin)!["version"] = version;
        File.WriteAllText(manifest, json.ToJsonString());
    }

    [Theory]
    [InlineData(Agent.Claude, "claude-sample", "formatter", ".claude-plugin/marketplace.json")]
    [InlineData(Agent.Codex, "codex-sample", "linter", ".agents/plugins/marketplace.json")]
    public async Task PluginIsInstalledToggledAndUpdated(Agent agent, string market, string plugin, string manifest)
    {
        using var box = new Sandbox();
        var folder = Marketplace(box, market);
        var adapter = new AgentAdapter(agent, box.Library.Store);
        // A fresh sandbox has no plugins for either agent.
        Assert.Empty(await adapter.Inventory());
        await adapter.AddMarketplace(folder);
        await adapter.Install($"{plugin}@{market}");
        var item = Assert.Single(await adapter.Inventory());
        Assert.Equal(($"{plugin}@{market}", true, true), (item.Id, item.Enabled, item.CanToggle));

        await adapter.SetEnabled(item, false);
        Assert.False((await adapter.Inventory()).Single().Enabled);

        // The new version only reaches the inventory through Update.
        Publish(Path.Combine(folder, manifest), plugin, "9.0.0");
        await adapter.Update(item);
        Assert.Equal("9.0.0", (await adapter.Inventory()).Single().Version);

        // The CLI's failure has to surface as an IOException that carries its message.
        var error = await Assert.ThrowsAsync<IOException>(() => adapter.Install($"missing@{market}"));
        Assert.Contains("missing not found", error.Message);
    }

    [Fact]
    public async Task ManagedClaudePluginCannotBeToggledOrUpdated()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(Path.Combine(box.Home, ".claude/plugins"));
        File.WriteAllText(Path.Combine(box.Home, ".claude/plugins/installed_plugins.json"), """[{"id":"policy@corp","version":"1.0.0","scope":"managed"}]""");
        var item = Assert.Single(await new AgentAdapter(Agent.Claude, box.Library.Store).Inventory());
        // Managed scope blocks both switching and updating, and it is named in the note.
        Assert.False(item.CanToggle || item.CanUpdate);
        Assert.Contains("managed", item.Note);
    }

    [Fact]
    public async Task CodexSwitchOfAnUnknownPluginFailsAndLeavesTheConfig()
    {
        using var box = new Sandbox();
        var config = Path.Combine(box.Home, ".codex/config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "model = \"x\"\n\n[plugins.\"kept@m\"]\nenabled = true\n");
        var adapter = new AgentAdapter(Agent.Codex, box.Library.Store);
        await Assert.ThrowsAsync<IOException>(() => adapter.SetEnabled(new PluginItem(Agent.Codex, "gone@m", "", true, true, true, ""), false));
        await adapter.SetEnabled((await adapter.Inventory()).Single(), false);
        // The exact text shows that only the enabled value changed and the trailing newline was
        // kept.
        Assert.Equal("model = \"x\"\n\n[plugins.\"kept@m\"]\nenabled = false\n", File.ReadAllText(config));
    }
}
