/*
 * Resolves a skill source to a folder on disk and scans a folder tree for skills. Fetch returns a
 * local source's full path with the revision "local". For a GitHub HTTPS URL, it asks git for the
 * remote HEAD commit, then caches a shallow checkout of that commit under the root's sources
 * folder, keyed by source id and revision. Discover walks a tree depth-first and records the
 * relative path, name and description of each folder holding a usable SKILL.md.
 */
namespace SkillShelf.Core;

public sealed class SourceProvider(Paths paths) : ISourceProvider
{
    public async Task<(string Path, string Revision)> Fetch(Source source, CancellationToken token)
    {
        if (source.Local) return (Path.GetFullPath(source.Location), "local");
        if (!Uri.TryCreate(source.Location, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "github.com" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("Use a GitHub HTTPS repository URL or an existing local folder.");
        var remote = await Processes.Checked("git", ["ls-remote", source.Location, "HEAD"], token: token);
        // ls-remote prints the hash, a tab, then HEAD; the first field must be a 40-character hex
        // commit id, which also names the cache folder.
        var revision = remote.Split(['\t', ' '])[0].Trim();
        if (revision.Length != 40 || !revision.All(Uri.IsHexDigit)) throw new InvalidDataException("No remote HEAD revision found.");
        var folder = Path.Combine(paths.Root, "sources", source.Id, revision);
        // The .complete marker is written last, so its presence means a finished checkout; a
        // folder without it is left from an interrupted fetch and is deleted.
        if (File.Exists(Path.Combine(folder, ".complete"))) return (folder, revision);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
        await Processes.Checked("git", ["clone", "--no-checkout", "--depth=1", "--", source.Location, folder], token: token);
        await Processes.Checked("git", ["-C", folder, "fetch", "--depth=1", "origin", revision], token: token);
        await Processes.Checked("git", ["-C", folder, "-c", "core.symlinks=true", "checkout", "--detach", revision], token: token);
        File.WriteAllText(Path.Combine(folder, ".complete"), revision);
        return (folder, revision);
    }
    public static List<(string RelativePath, string Name, string Description)> Discover(string root, CancellationToken token = default)
    {
        var found = new List<(string, string, string)>();
        void Walk(string directory)
        {
            token.ThrowIfCancellationRequested();
            var file = Path.Combine(directory, "SKILL.md");
            // A SKILL.md that is a symlink or larger than 1 MB is skipped, and a metadata parse
            // error drops only that folder while its children are still walked.
            if (File.Exists(file) && new FileInfo(file).LinkTarget == null && new FileInfo(file).Length <= 1024 * 1024)
                try { var metadata = Files.Metadata(directory); found.Add((Path.GetRelativePath(root, directory), metadata.Name, metadata.Description)); } catch (Exception ex) when (ex is InvalidDataException or YamlDotNet.Core.YamlException) { }
            foreach (var child in Directory.EnumerateDirectories(directory))
                if (Path.GetFileName(child) is not (".git" or "node_modules") && new DirectoryInfo(child).LinkTarget == null) Walk(child);
        }
        Walk(root);
        return found;
    }
}
