/*
 * Checks merge proposals for a skill changed both locally and upstream. Suggest asks the chosen
 * agent for a merged version, review tokens guard Accept, conflicting edits stay unresolved, and
 * Codex refuses when an MCP server is configured.
 */
using SkillShelf.Core;

namespace SkillShelf.Tests;

public class ProposalTests
{
    /// <summary>
    /// Paragraphs are split by blank lines, so edits to the second and fourth paragraphs touch
    /// separate parts of the text.
    /// </summary>
    const string Body = "Intro line.\n\nKeep answers short.\n\nMiddle line.\n\nEnd with a summary.\n";

    /// <summary>A skill whose active copy and upstream both changed since the baseline, waiting for review.</summary>
    static async Task<(Sandbox Box, string Id, string Source)> Customised(string mine, string theirs)
    {
        // The caller owns the returned Sandbox and must dispose it.
        var box = new Sandbox();
        var source = box.Skill(Path.Combine(box.Folder, "source"), "writer", Body);
        var (found, _) = await box.Library.Discover(source);
        var id = await box.Library.Add(found, ".");
        var active = Path.Combine((await box.Find("writer")).Active, "SKILL.md");
        File.WriteAllText(active, File.ReadAllText(active).Replace("Keep answers short.", mine));
        box.Skill(source, "writer", Body.Replace("End with a summary.", theirs));
        // Check sees both changes and leaves an update pending.
        await box.Library.Check();
        return (box, id, source);
    }

    [Theory]
    [InlineData(Agent.Claude)]
    [InlineData(Agent.Codex)]
    public async Task ProposalMergesBothEditsAndAcceptActivatesIt(Agent agent)
    {
        var (box, id, _) = await Customised("Keep answers very short.", "End with a two-line summary.");
        using var _box = box;
        // With empty guidance the merge must come back with nothing unresolved, and the state must
        // record which agent merged.
        await Proposals.Suggest(box.Library, id, agent, "");
        var pending = (await box.Find("writer")).Pending!;
        Assert.Empty(pending.Proposal!.Unresolved);
        Assert.Equal(agent, (await box.Library.State()).MergeAgent);

        // A second round with guidance adds the assistant's answer and the user's message and
        // replaces the review token, so the first token is refused.
        await Proposals.Suggest(box.Library, id, agent, "Keep my wording.");
        var skill = await box.Find("writer");
        Assert.Equal(["assistant", "user"], skill.Pending!.Conversation.Select(m => m.Role));
        await Assert.ThrowsAsync<IOException>(() => box.Library.Accept(id, pending.ReviewToken));

        await box.Library.Accept(id, skill.Pending.ReviewToken);
        var accepted = await box.Find("writer");
        var text = File.ReadAllText(Path.Combine(accepted.Active, "SKILL.md"));
        Assert.Contains("Keep answers very short.", text);
        Assert.Contains("End with a two-line summary.", text);
        // After Accept the baseline is the pending upstream copy, and the guidance is kept.
        Assert.Equal(Files.Hash(skill.Pending.Upstream), Files.Hash(accepted.Baseline!));
        Assert.Null(accepted.Pending);
        Assert.Contains("Keep my wording.", accepted.Guidance);
    }

    [Fact]
    public async Task ConflictingEditsComeBackUnresolvedAndCannotBeAccepted()
    {
        // Upstream's ending is left as it was; the next line rewrites the paragraph the user
        // edited, which forces a conflict.
        var (box, id, _) = await Customised("Mine.", "End with a summary.");
        using var _box = box;
        box.Skill(Path.Combine(box.Folder, "source"), "writer", Body.Replace("Keep answers short.", "Theirs."));
        await box.Library.Check();
        await Proposals.Suggest(box.Library, id, Agent.Claude, "");
        var pending = (await box.Find("writer")).Pending!;
        Assert.Contains(pending.Proposal!.Unresolved, u => u.StartsWith("SKILL.md"));
        // Any unresolved part blocks Accept.
        await Assert.ThrowsAsync<InvalidDataException>(() => box.Library.Accept(id, pending.ReviewToken));
    }

    [Fact]
    public async Task CodexWithAnMcpServerConfiguredRefuses()
    {
        var (box, id, _) = await Customised("Mine.", "Theirs.");
        using var _box = box;
        Directory.CreateDirectory(Path.Combine(box.Home, ".codex"));
        // An mcp_servers table in Codex's config makes Suggest throw, and the pending update keeps
        // no proposal.
        File.WriteAllText(Path.Combine(box.Home, ".codex/config.toml"), "[mcp_servers.docs]\ncommand = \"docs-server\"\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Proposals.Suggest(box.Library, id, Agent.Codex, ""));
        Assert.Null((await box.Find("writer")).Pending!.Proposal);
    }
}
