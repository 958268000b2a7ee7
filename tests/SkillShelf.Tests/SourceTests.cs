/*
 * Covers sources and the catalog: adding a skill from a GitHub repository in the sandbox and
 * picking up a new commit, and handling root skills and bad addresses. It also covers paging and
 * searching the catalog and adding a previewed catalog skill for the chosen agents.
 */
using SkillShelf.Core;

namespace SkillShelf.Tests;

public class SourceTests
{
    [Fact]
    public async Task GitHubSourceIsAddedAndCheckPicksUpANewCommit()
    {
        using var box = new Sandbox();
        var (source, entries) = await box.Library.Discover("https://github.com/acme/agent-skills");
        Assert.Equal(["code-review", "pdf-tools"], entries.Select(e => e.Name).Order());
        // The revision is a full 40-character commit hash.
        Assert.Equal(40, source.Revision.Length);
        var id = await box.Library.Add(source, "skills/pdf-tools");

        // Committing to the sandbox repository changes upstream, so Check must fetch the new file
        // and move the source's revision.
        box.Commit("acme/agent-skills", "skills/pdf-tools/reference.md", "# Reference\n\nNew upstream text.\n");
        await box.Library.Check();
        var skill = await box.Find("pdf-tools");
        Assert.Equal(id, skill.Id);
        Assert.Contains("New upstream text.", File.ReadAllText(Path.Combine(skill.Active, "reference.md")));
        Assert.NotEqual(source.Revision, (await box.Library.State()).Sources.Single().Revision);
    }

    [Fact]
    public async Task RootSkillAndNonGitHubAddressesAreHandled()
    {
        using var box = new Sandbox();
        var (_, entries) = await box.Library.Discover("https://github.com/acme/solo-skill");
        // A repository whose root is the skill reports the path '.'.
        Assert.Equal(".", entries.Single().Path);
        // A host other than GitHub is refused as bad data, and a missing GitHub repository fails
        // with an IOException.
        await Assert.ThrowsAsync<InvalidDataException>(() => box.Library.Discover("https://gitlab.com/acme/solo-skill"));
        await Assert.ThrowsAsync<IOException>(() => box.Library.Discover("https://github.com/acme/missing"));
    }

    [Fact]
    public async Task CatalogPagesUntilNoMoreAndSearchesByName()
    {
        CatalogServer.Use();
        var catalog = new SkillsShCatalog();
        var names = new List<string>();
        CatalogPage page;
        var number = 0;
        // Pages are read from 0 until HasMore is false, and the names across all pages must come
        // to 8 distinct ones.
        do { page = await catalog.BrowseAsync("Popular", number++, default); names.AddRange(page.Skills.Select(s => s.Name)); }
        while (page.HasMore);
        Assert.Equal(8, names.Distinct().Count());
        Assert.Equal("pdf-tools", names[0]);
        Assert.Equal("code-review", (await catalog.BrowseAsync("Trending", 0, default)).Skills[0].Name);
        var found = await catalog.SearchAsync("commit", default);
        Assert.Equal(("commit-message", "octo/writing-skills", "commit-message"), (found.Skills.Single().Name, found.Skills[0].Source, found.Skills[0].SkillId));
        // A padded one-letter query is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.SearchAsync(" c ", default));
        // A three-part source naming another host is not supported.
        Assert.Contains(names, n => !new CatalogSkill(n, "gitlab.example/team/skills", n, 0).IsSupported);
    }

    [Fact]
    public async Task CatalogSkillIsPreviewedThenAddedForTheChosenAgents()
    {
        using var box = new Sandbox();
        var item = new CatalogSkill("code-review", "acme/agent-skills", "code-review", 10);
        var preview = await box.Library.PreviewCatalog(item);
        Assert.Contains("Read the whole diff first", preview.Instructions);
        // Only Codex is switched on, so nothing appears in Claude's skills folder.
        await box.Library.AddCatalog(preview, codex: true, claude: false);
        var skill = await box.Find("code-review");
        Assert.True(skill.CodexEnabled);
        Assert.False(Files.Exists(Path.Combine(box.Paths.Skills(Agent.Claude), "code-review")));
        Assert.Equal("skills/code-review", skill.RelativePath);

        var other = await box.Library.PreviewCatalog(new CatalogSkill("pdf-tools", "acme/agent-skills", "pdf-tools", 10));
        // A commit after the preview makes that preview stale, so AddCatalog refuses it. Choosing
        // neither agent is refused too, and only the first skill is stored.
        box.Commit("acme/agent-skills", "README.md", "Changed after the preview.\n");
        await Assert.ThrowsAsync<IOException>(() => box.Library.AddCatalog(other, true, true));
        await Assert.ThrowsAsync<InvalidOperationException>(() => box.Library.AddCatalog(other, false, false));
        Assert.Single((await box.Library.State()).Skills);
    }
}
