/*
 * Locates command-line tools and runs them as child processes with captured output, a time limit
 * and git settings that block prompts and hooks. Executable searches a fixed list of install
 * folders before PATH. Run starts the process, writes optional standard input, reads both output
 * streams concurrently up to 8 MB each, and kills the process tree on timeout or error. Checked
 * wraps Run and turns a nonzero exit code into an IOException that carries both streams.
 */
using System.Diagnostics;
using System.Text;
namespace SkillShelf.Core;
public sealed record ProcessResult(int ExitCode, string Output, string Error);
public static class Processes
{
    public static string Executable(string name)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The fixed folders are checked first, so a tool in ~/.local/bin is preferred over one of
        // the same name found through PATH.
        var dirs = new[] { Path.Combine(home, ".local/bin"), "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin" }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var directory in dirs) { var candidate = Path.Combine(directory, name); if (File.Exists(candidate)) return candidate; }
        throw new FileNotFoundException($"Install {name} and sign in before using this action.");
    }
    public static async Task<ProcessResult> Run(string executable, IEnumerable<string> args, string? cwd = null, string? input = null, CancellationToken token = default, int timeoutSeconds = 120)
    {
        var start = new ProcessStartInfo(Executable(executable))
        {
            WorkingDirectory = cwd ?? Path.GetTempPath(),
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // These variables are set for every child, not only git. GIT_TERMINAL_PROMPT=0 makes git
        // fail instead of waiting for credentials, and the three GIT_CONFIG entries inject
        // core.hooksPath=/dev/null so no repository hooks run.
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        start.Environment["GIT_CONFIG_COUNT"] = "1";
        start.Environment["GIT_CONFIG_KEY_0"] = "core.hooksPath";
        start.Environment["GIT_CONFIG_VALUE_0"] = "/dev/null";
        using var process = Process.Start(start) ?? throw new IOException("Unable to start process.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        // Reads in 4096-char chunks and throws once the total would pass 8 MB; the linked token
        // also stops the read on timeout or caller cancellation.
        async Task<string> ReadLimited(StreamReader reader)
        {
            var text = new StringBuilder();
            var buffer = new char[4096];
            int chars;
            while ((chars = await reader.ReadAsync(buffer.AsMemory(), timeout.Token)) != 0)
            {
                if (text.Length + chars > 8 * 1024 * 1024) throw new InvalidDataException("CLI output exceeded 8 MB.");
                text.Append(buffer, 0, chars);
            }
            return text.ToString();
        }
        // Both readers start before any input is written, so a child that fills its output pipe
        // while input is still being sent cannot stall the exchange.
        var output = ReadLimited(process.StandardOutput);
        var error = ReadLimited(process.StandardError);
        try
        {
            if (input != null) await process.StandardInput.WriteAsync(input.AsMemory(), timeout.Token);
            process.StandardInput.Close();
            var readers = Task.WhenAll(output, error);
            var exited = process.WaitForExitAsync(timeout.Token);
            // If a reader finishes or fails first, for example on the 8 MB limit, awaiting it
            // rethrows at once rather than waiting for exit; otherwise exit is awaited and then
            // the readers drain what remains.
            var completed = await Task.WhenAny(readers, exited);
            if (completed == readers) await readers;
            await exited;
            await readers;
            return new(process.ExitCode, await output, await error);
        }
        catch
        {
            // Any failure, including the timeout cancellation, kills the whole process tree before
            // rethrowing, so no child keeps running.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw;
        }
    }
    public static async Task<string> Checked(string executable, IEnumerable<string> args, string? cwd = null, CancellationToken token = default)
    {
        var result = await Run(executable, args, cwd, token: token);
        if (result.ExitCode != 0) throw new IOException($"{executable}: {result.Error.Trim()} {result.Output.Trim()}");
        return result.Output;
    }
}
