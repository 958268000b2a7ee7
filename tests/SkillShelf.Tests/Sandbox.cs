/*
 * Gives each test its own temporary folder holding a home, a bank and a git upstream area, and
 * points HOME, PATH and related variables at it before building a Library over a Store of those
 * paths. The constructor runs the upstream setup script before GIT_CONFIG_GLOBAL is pointed into
 * that area. Helpers write skill folders, commit upstream changes and look up skills by name.
 * CatalogServer starts one python server lazily and shares its address across tests.
 */
using System.Diagnostics;
using SkillShelf.Core;

// The tests point HOME, PATH and GIT_CONFIG_GLOBAL at their own folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkillShelf.Tests;

/// <summary>A temporary home and bank, with the stand-ins of stubs/ on PATH and the GitHub stand-in set up.</summary>
public sealed class Sandbox : IDisposable
{
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// PATH is captured once, so each Sandbox prepends stubs/bin to the starting value rather than
    /// to a PATH an earlier Sandbox already extended.
    /// </summary>
    static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    /// <summary>
    /// Each instance gets a fresh temp folder; Home, Root and GitHub are only derived paths, and of
    /// these the constructor creates Home itself.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("skillshelf-test-").FullName;
    public string Home => Path.Combine(Folder, "home");
    public string Root => Path.Combine(Folder, "bank");
    public string GitHub => Path.Combine(Folder, "github");
    /// <summary>
    /// A new Paths object is built on every read.
    /// </summary>
    public Paths Paths => new(Home, Root);
    public Library Library { get; }

    public Sandbox()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs/bin") + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("SKILLSHELF_OPEN_LOG", Path.Combine(Folder, "open.log"));
        Environment.SetEnvironmentVariable("SKILLSHELF_DATA", null);
        Run("bash", Path.Combine(Repo, "stubs/github/setup.sh"), GitHub);
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", Path.Combine(GitHub, "gitconfig"));
        Library = new Library(new Store(Paths));
    }

    static string FindRepo()
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder)!;
        return folder;
    }

    public static string Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read before WaitForExit; a nonzero exit throws IOException carrying
        // stderr, otherwise stdout is returned.
        var output = process.StandardOutput.ReadToEnd(); var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException($"{program} {string.Join(' ', args)}: {error}");
        return output;
    }

    /// <summary>Writes a skill folder with a SKILL.md and returns it.</summary>
    public string Skill(string folder, string name, string body = "Use it well.\n")
    {
        Directory.CreateDirectory(folder);
        // For name "lint" this writes "---\nname: lint\ndescription: The lint skill.\n---\nUse it
        // well.\n".
        File.WriteAllText(Path.Combine(folder, "SKILL.md"), $"---\nname: {name}\ndescription: The {name} skill.\n---\n{body}");
        return folder;
    }

    /// <summary>Commits a change to a file of a GitHub stand-in repository, as upstream would.</summary>
    public void Commit(string repo, string file, string text)
    {
        var path = Path.Combine(GitHub, repo, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        Run("git", "-C", Path.Combine(GitHub, repo), "add", "-A");
        Run("git", "-C", Path.Combine(GitHub, repo), "commit", "-qm", "Upstream change");
    }

    /// <summary>
    /// Single throws unless exactly one skill has that name.
    /// </summary>
    public async Task<Skill> Find(string name) => (await Library.State()).Skills.Single(s => s.Name == name);

    public void Dispose()
    {
        // An IOException during delete is swallowed, so the folder can be left behind.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>The skills.sh stand-in, started once for the test run on a free port.</summary>
public static class CatalogServer
{
    /// <summary>
    /// Lazy starts the server at most once per test process; the address is the last
    /// space-separated word of its first stdout line, and the process is killed on exit.
    /// </summary>
    static readonly Lazy<string> address = new(() =>
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Sandbox.Repo, "stubs/skills-sh/server.py"));
        var process = Process.Start(start)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
        return process.StandardOutput.ReadLine()!.Split(' ').Last();
    });
    public static string Address => address.Value;
    public static void Use() => Environment.SetEnvironmentVariable("SKILLSHELF_CATALOG", Address);
}
