/*
 * Enables the background check through launchd twice and expects one loaded agent that runs the
 * app with --check-updates every 900 seconds. It then disables the agent twice.
 */
using SkillShelf.Core;

namespace SkillShelf.Tests;

public class SchedulerTests
{
    [Fact]
    public async Task EnableLoadsOneAgentThatChecksEvery15MinutesAndDisableRemovesIt()
    {
        using var box = new Sandbox();
        var scheduler = new Scheduler(box.Paths);
        var agent = $"gui/{Sandbox.Run("id", "-u").Trim()}/{Scheduler.Label}";
        // The data folder is set before Enable and must be copied into the plist.
        Environment.SetEnvironmentVariable("SKILLSHELF_DATA", box.Root);
        await scheduler.Enable("/Applications/SkillShelf.app/Contents/MacOS/SkillShelf");
        await scheduler.Enable("/Applications/SkillShelf.app/Contents/MacOS/SkillShelf");
        Assert.Contains($"<key>SKILLSHELF_DATA</key><string>{box.Root}</string>", File.ReadAllText(scheduler.Plist));
        var shown = Sandbox.Run("launchctl", "print", agent);
        Assert.Contains("arguments = /Applications/SkillShelf.app/Contents/MacOS/SkillShelf --check-updates", shown);
        Assert.Contains("run interval = 900 seconds", shown);

        await scheduler.Disable();
        Assert.False(File.Exists(scheduler.Plist));
        // launchctl print failing shows the agent is unloaded.
        Assert.Throws<IOException>(() => Sandbox.Run("launchctl", "print", agent));
        await scheduler.Disable();
        // Enable with no app path throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scheduler.Enable(null));
    }
}
