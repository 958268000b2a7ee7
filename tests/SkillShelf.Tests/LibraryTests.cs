/*
 * Covers the Library's main flows in a Sandbox: discovering a source and adding a skill, linking
 * it into each agent's skills folder, and taking over folders the library did not create. It also
 * covers checking for upstream updates with rollback and pause, presets, the file editor, and
 * Store rollback when an operation throws. Assertions look at both the returned objects and the
 * files on disk.
 */
using System.Text;
using SkillShelf.Core;

namespace SkillShelf.Tests;

public class LibraryTests
{
    [Fact]
    public async Task LocalSourceIsDiscoveredAddedAndSwitchedIntoBothAgents()
    {
        using var box = new Sandbox();
        var source = Path.Combine(box.Folder, "source");
        // One skill is nested under skills/ and one sits at the top, so discovery must find both
        // depths.
        box.Skill(Path.Combine(source, "skills/alpha"), "alpha");
        box.Skill(Path.Combine(source, "beta"), "beta");
        var (found, entries) = await box.Library.Discover(source);
        Assert.Equal(["alpha", "beta"], entries.Select(e => e.Name).Order());

        // Add takes the source found above and the skill's path relative to it.
        var id = await box.Library.Add(found, "skills/alpha");
        var skill = await box.Find("alpha");
        Assert.Equal(id, skill.Id);
        // The library keeps its own active copy, whose content hash must match the source folder.
        Assert.Equal(Files.Hash(Path.Combine(source, "skills/alpha")), Files.Hash(skill.Active));

        var codex = Path.Combine(box.Paths.Skills(Agent.Codex), "alpha");
        var claude = Path.Combine(box.Paths.Skills(Agent.Claude), "alpha");
        // Toggle creates the agent's entry for the skill, and reading the skill's name through
        // that entry shows it reaches the skill.
        await box.Library.Toggle(id, Agent.Codex, true);
        Assert.Equal("alpha", Files.Metadata(codex).Name);
        // SetSwitches takes Codex then Claude, so this turns Codex off, removing its entry, and
        // turns Claude on.
        await box.Library.SetSwitches(id, false, true);
        Assert.False(Files.Exists(codex));
        Assert.Equal("alpha", Files.Metadata(claude).Name);
        Assert.True((await box.Find("alpha")).ClaudeEnabled);

        // A real folder where the link belongs is refused and left as it was.
        box.Skill(codex, "alpha", "Mine.\n");
        await Assert.ThrowsAsync<IOException>(() => box.Library.Toggle(id, Agent.Codex, true));
        // A null LinkTarget means the folder is still a real directory and was not replaced by a
        // link.
        Assert.Null(new DirectoryInfo(codex).LinkTarget);
        Assert.EndsWith("Mine.\n", File.ReadAllText(Path.Combine(codex, "SKILL.md")));
    }

    [Fact]
    public async Task InventoryReportsOwnershipAndAdoptLinksTheFolderAndMapsItsSource()
    {
        using var box = new Sandbox();
        var codexSkills = box.Paths.Skills(Agent.Codex);
        // gamma is a plain folder in Codex's skills that the library did not make.
        var original = box.Skill(Path.Combine(codexSkills, "gamma"), "gamma", "Original.\n");
        // An empty folder in Claude's skills stands for a skill that the agent owns itself.
        Directory.CreateDirectory(Path.Combine(box.Paths.Skills(Agent.Claude), "native-set"));
        var source = Path.Combine(box.Folder, "source");
        var (found, _) = await box.Library.Discover(box.Skill(Path.Combine(source, "delta"), "delta"));
        // delta goes through the library, so it is reported as managed.
        await box.Library.Toggle(await box.Library.Add(found, "."), Agent.Claude, true);
        // A version 3 lock names gamma's upstream repository and the path of its SKILL.md; the
        // other entry is empty.
        File.WriteAllText(Path.Combine(box.Home, ".agents/.skill-lock.json"),
            """{"version":3,"skills":{"gamma":{"sourceUrl":"https://github.com/acme/agent-skills","skillPath":"skills/gamma/SKILL.md"},"other":{}}}""");

        var items = await box.Library.Inventory();
        Assert.Contains(items, i => i.Name == "gamma" && !i.Managed && !i.NativeOwned);
        Assert.Contains(items, i => i.Name == "native-set" && i.NativeOwned);
        Assert.Contains(items, i => i.Name == "delta" && i.Managed && i.Agent == Agent.Claude);

        // Adopting gamma must replace the folder with a link, keep its body, back it up, record
        // the lock's source, and drop gamma from the lock.
        await box.Library.Adopt(items.Single(i => i.Name == "gamma"));
        Assert.NotNull(new DirectoryInfo(original).LinkTarget);
        // Splitting on the front-matter fences leaves the body after the second --- at index 2.
        Assert.Equal("Original.\n", File.ReadAllText(Path.Combine(original, "SKILL.md")).Split("---\n")[2]);
        // A backup folder holding SKILL.md must exist under the library root.
        Assert.Contains(Directory.EnumerateDirectories(Path.Combine(box.Root, "backups")), b => File.Exists(Path.Combine(b, "SKILL.md")));
        var state = await box.Library.State();
        var gamma = state.Skills.Single(s => s.Name == "gamma");
        Assert.Equal("https://github.com/acme/agent-skills", state.Sources.Single(s => s.Id == gamma.SourceId).Location);
        // The lock's skillPath loses its trailing /SKILL.md to become the skill's folder.
        Assert.Equal("skills/gamma", gamma.RelativePath);
        Assert.DoesNotContain("gamma", File.ReadAllText(Path.Combine(box.Home, ".agents/.skill-lock.json")));
        Assert.Contains(await box.Library.Inventory(), i => i.Name == "gamma" && i.Managed);
    }

    [Fact]
    public async Task AdoptRefusesAnUnknownLockVersionOrAMismatchedNameAndLeavesTheFolder()
    {
        using var box = new Sandbox();
        var folder = box.Skill(Path.Combine(box.Paths.Skills(Agent.Codex), "gamma"), "gamma");
        // Only lock version 3 is accepted; version 2 makes Adopt throw before anything moves.
        File.WriteAllText(Path.Combine(box.Home, ".agents/.skill-lock.json"), """{"version":2,"skills":{}}""");
        await Assert.ThrowsAsync<InvalidDataException>(async () => await box.Library.Adopt((await box.Library.Inventory()).Single()));
        Assert.Null(new DirectoryInfo(folder).LinkTarget);
        Assert.Empty((await box.Library.State()).Skills);

        // A folder named otherwise than its skill is refused before the bank changes.
        var lockText = """{"version":3,"skills":{"zeta":{"sourceUrl":"https://github.com/acme/agent-skills"}}}""";
        File.WriteAllText(Path.Combine(box.Home, ".agents/.skill-lock.json"), lockText);
        // The folder is renamed and rewritten as skill zeta, so the lock has an entry under the
        // skill's name while the folder name differs.
        Directory.Move(folder, Path.Combine(box.Paths.Skills(Agent.Codex), "renamed"));
        box.Skill(Path.Combine(box.Paths.Skills(Agent.Codex), "renamed"), "zeta");
        await Assert.ThrowsAsync<InvalidDataException>(async () => await box.Library.Adopt((await box.Library.Inventory()).Single()));
        // The lock is compared as exact text, and the missing skills folder under the root shows
        // nothing was copied.
        Assert.Equal(lockText, File.ReadAllText(Path.Combine(box.Home, ".agents/.skill-lock.json")));
        Assert.False(Directory.Exists(Path.Combine(box.Root, "skills")));
        Assert.Empty((await box.Library.State()).Skills);
    }

    [Fact]
    public async Task CheckUpdatesUntouchedReviewsCustomisedVerifiesMappedAndLogsFailures()
    {
        using var box = new Sandbox();
        var source = Path.Combine(box.Folder, "source");
        // plain stays untouched, custom gets a local edit, and mapped is remapped to its own
        // source.
        foreach (var name in new[] { "plain", "custom", "mapped" }) box.Skill(Path.Combine(source, name), name);
        var (found, _) = await box.Library.Discover(source);
        await box.Library.Add(found, "plain");
        await box.Library.Add(found, "custom");
        var mapped = await box.Library.Add(found, "mapped");
        await box.Library.MapSource(mapped, found, "mapped");
        // MapSource leaves the skill without a baseline, and the next Check sets one.
        Assert.Null((await box.Find("mapped")).Baseline);
        var lost = box.Skill(Path.Combine(box.Folder, "lost"), "lost");
        var (lostSource, _) = await box.Library.Discover(lost);
        // lost is mapped to an address outside GitHub, so its check must fail and be logged while
        // the other skills still get checked.
        await box.Library.MapSource(await box.Library.Add(lostSource, "."), new Source { Location = "https://example.com/not/github" }, ".");
        File.AppendAllText(Path.Combine((await box.Find("custom")).Active, "SKILL.md"), "My own line.\n");
        // Upstream gets a new body for plain and for custom.
        box.Skill(Path.Combine(source, "plain"), "plain", "Upstream v2.\n");
        box.Skill(Path.Combine(source, "custom"), "custom", "Upstream v2.\n");

        await box.Library.Check();
        var plain = await box.Find("plain");
        // An untouched skill takes the update directly and records one history entry.
        Assert.EndsWith("Upstream v2.\n", File.ReadAllText(Path.Combine(plain.Active, "SKILL.md")));
        Assert.Single(plain.History);
        var custom = await box.Find("custom");
        // A customised skill keeps the user's edit and waits for review as a pending update.
        Assert.NotNull(custom.Pending);
        Assert.EndsWith("My own line.\n", File.ReadAllText(Path.Combine(custom.Active, "SKILL.md")));
        Assert.Equal("Review update", custom.Status);
        Assert.NotNull((await box.Find("mapped")).Baseline);
        var state = await box.Library.State();
        Assert.Contains(state.Activity, a => a.Contains("Check failed for https://example.com/not/github"));
        Assert.NotNull(state.LastCheck);

        // Rollback restores the text from before the update and pauses the skill. Check must then
        // skip v3 until Resume.
        await box.Library.Rollback(plain.Id);
        plain = await box.Find("plain");
        Assert.True(plain.Paused);
        Assert.EndsWith("Use it well.\n", File.ReadAllText(Path.Combine(box.Root, "skills", plain.Id, "current", "SKILL.md")));
        box.Skill(Path.Combine(source, "plain"), "plain", "Upstream v3.\n");
        await box.Library.Check();
        Assert.EndsWith("Use it well.\n", File.ReadAllText(Path.Combine((await box.Find("plain")).Active, "SKILL.md")));
        await box.Library.Resume(plain.Id);
        Assert.False((await box.Find("plain")).Paused);

        // Saving guidance must issue a new review token, so a token taken before it no longer
        // matches.
        var token = custom.Pending!.ReviewToken;
        await box.Library.SaveGuidance(custom.Id, "Keep my own lines.");
        custom = await box.Find("custom");
        Assert.Equal("Keep my own lines.", custom.Guidance);
        Assert.NotEqual(token, custom.Pending!.ReviewToken);
    }

    [Fact]
    public async Task PresetRestoresSkillSwitches()
    {
        using var box = new Sandbox();
        var (found, _) = await box.Library.Discover(box.Skill(Path.Combine(box.Folder, "source"), "alpha"));
        var id = await box.Library.Add(found, ".");
        await box.Library.SetSwitches(id, true, false);
        // The preset captures the switches as they are now: Codex on, Claude off.
        await box.Library.SavePreset("work", []);
        await box.Library.SetSwitches(id, false, true);
        await box.Library.ApplyPreset("work");
        Assert.True(Files.Exists(Path.Combine(box.Paths.Skills(Agent.Codex), "alpha")));
        Assert.False(Files.Exists(Path.Combine(box.Paths.Skills(Agent.Claude), "alpha")));
        // A blank preset name is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => box.Library.SavePreset(" ", []));
    }

    [Fact]
    public async Task EditorListsReadsAndSavesKeepingLineEndingsAndEncoding()
    {
        using var box = new Sandbox();
        var folder = box.Skill(Path.Combine(box.Folder, "source"), "alpha");
        // notes.txt is UTF-16LE with a byte order mark and CRLF line endings.
        File.WriteAllBytes(Path.Combine(folder, "notes.txt"), [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("one\r\ntwo\r\n")]);
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 0];
        // A binary file must be listed as an image and read back as its exact bytes.
        File.WriteAllBytes(Path.Combine(folder, "logo.png"), png);
        var (found, _) = await box.Library.Discover(folder);
        var id = await box.Library.Add(found, ".");

        var files = await box.Library.ListEditorFiles(id);
        // The expected order is ordinal, so uppercase SKILL.md comes before the lowercase names.
        Assert.Equal(["SKILL.md", "logo.png", "notes.txt"], files.Select(f => f.Path));
        Assert.True(files[1].IsImage);
        Assert.Equal(png, await box.Library.ReadEditorImage(id, "logo.png"));

        var notes = await box.Library.ReadEditorFile(id, "notes.txt");
        Assert.Equal(("UTF-16LE", "\r\n"), (notes.Encoding, notes.Newline));
        // The new text uses LF, yet the file must be written back as UTF-16LE with the byte order
        // mark and CRLF.
        var saved = await box.Library.SaveEditorFile(id, notes, "one\ntwo\nthree\n");
        var active = (await box.Find("alpha")).Active;
        Assert.Equal([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("one\r\ntwo\r\nthree\r\n")], File.ReadAllBytes(Path.Combine(active, "notes.txt")));

        // The draft that was read before the save is now stale.
        await Assert.ThrowsAsync<IOException>(() => box.Library.SaveEditorFile(id, notes, "stale\n"));
        // The outside edit happens before this read, so the later saves from this draft are not
        // stale.
        File.AppendAllText(Path.Combine(active, "SKILL.md"), "Outside edit.\n");
        var skillFile = await box.Library.ReadEditorFile(id, "SKILL.md");
        // Renaming the skill in its front matter is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => box.Library.SaveEditorFile(id, skillFile, skillFile.Text.Replace("name: alpha", "name: renamed")));
        await box.Library.SaveEditorFile(id, skillFile, skillFile.Text.Replace("The alpha skill.", "Edited."));
        // The description edited in SKILL.md is what the library then reports.
        Assert.Equal("Edited.", (await box.Find("alpha")).Description);
        Assert.NotEqual(notes.ContentHash, saved.ContentHash);
    }

    [Fact]
    public async Task FailedOperationRollsBackLinksFilesAndState()
    {
        using var box = new Sandbox();
        var store = box.Library.Store;
        // A first Run that succeeds commits its activity entry.
        await store.Run(s => { s.Activity.Add("kept"); return Task.FromResult(true); });
        var file = Path.Combine(box.Home, "settings.txt");
        File.WriteAllText(file, "original");
        var link = Path.Combine(box.Home, "link");
        // Run<bool> is spelled out because the lambda only throws, so there is no return type to
        // infer.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.Run<bool>(s =>
        {
            s.Activity.Add("lost");
            store.ReplaceLink(link, box.Root);
            store.ReplaceFile(file, "changed");
            throw new InvalidOperationException("interrupted");
        }));
        // The link, the file and the state changed inside the failing Run must all be back as they
        // were.
        Assert.False(Files.Exists(link));
        Assert.Equal("original", File.ReadAllText(file));
        Assert.Equal(["kept"], (await store.Read()).Activity);
    }
}
