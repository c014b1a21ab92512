/*
 * Runs Navy Setup.exe silently against a target folder inside the test directory to check install,
 * verify, repair with fewer components and uninstall. Installed files are looked for under
 * target/Navy. The last test calls NavyRenderProfile directly to check that it journals and
 * restores the GPU_INFLIGHT environment variable within the test process.
 */
using System;
using System.IO;
using Xunit;

public class SetupTests
{
    const string Setup = "Navy Setup.exe";

    [Fact]
    public void InstallsAndRepairsWithFewerComponents()
    {
        using Navy navy = new Navy();
        string target = navy.File("EffectCraft");
        Assert.Equal(0, navy.Run(Setup, "--silent", "--target", target).code);
        // A full install writes both programs, the presets, the setup program itself, and its file
        // list and component list.
        foreach (string file in new[] { "NavyConsole.exe", "NavyDiskRender.exe", "presets.json", "Navy Setup.exe", "installed-files.tsv", "components.txt" })
            Assert.True(File.Exists(Path.Combine(target, "Navy", file)), file);
        Assert.Equal(0, navy.Run(Setup, "--silent", "--verify", "--target", target).code);
        // Installing again with only the effects and beats components removes Disk Render but
        // keeps the console.
        Assert.Equal(0, navy.Run(Setup, "--silent", "--target", target, "--components", "effects,beats").code);
        Assert.False(File.Exists(Path.Combine(target, "Navy", "NavyDiskRender.exe")));
        Assert.True(File.Exists(Path.Combine(target, "Navy", "NavyConsole.exe")));
    }

    [Fact]
    public void VerifyNamesModifiedFilesAndRepairKeepsThem()
    {
        using Navy navy = new Navy();
        string target = navy.File("EffectCraft"), presets = Path.Combine(target, "Navy", "presets.json");
        // An unknown component is reported by its name.
        Assert.Contains("Unknown component: everything", navy.Run(Setup, "--silent", "--target", target, "--components", "everything").output);
        Assert.Equal(0, navy.Run(Setup, "--silent", "--target", target).code);
        File.WriteAllText(presets, "[]");
        var verify = navy.Run(Setup, "--silent", "--verify", "--target", target);
        Assert.Equal(1, verify.code);
        // Verify exits with 1 and lists each changed file by its path relative to the target,
        // using forward slashes.
        Assert.Contains("Missing or modified files:\nNavy/presets.json", verify.output);
        // Repairing again makes verify pass, and the user's edited presets.json is kept as the
        // single copy under Backups.
        Assert.Equal(0, navy.Run(Setup, "--silent", "--target", target).code);
        Assert.Equal(0, navy.Run(Setup, "--silent", "--verify", "--target", target).code);
        string[] backups = Directory.GetFiles(Path.Combine(target, "Navy", "Backups"), "presets.json", SearchOption.AllDirectories);
        Assert.Equal("[]", File.ReadAllText(Assert.Single(backups)));
    }

    [Fact]
    public void UninstallKeepsModifiedFiles()
    {
        using Navy navy = new Navy();
        string target = navy.File("EffectCraft"), navyFolder = Path.Combine(target, "Navy");
        Assert.Equal(0, navy.Run(Setup, "--silent", "--target", target).code);
        File.WriteAllText(Path.Combine(navyFolder, "presets.json"), "[]");
        // Uninstall leaves the user-modified presets.json in place and removes the programs and
        // the file list.
        Assert.Equal(0, navy.Run(Setup, "--silent", "--uninstall", "--target", target).code);
        Assert.True(File.Exists(Path.Combine(navyFolder, "presets.json")));
        Assert.False(File.Exists(Path.Combine(navyFolder, "NavyConsole.exe")));
        Assert.False(File.Exists(Path.Combine(navyFolder, "NavyDiskRender.exe")));
        Assert.False(File.Exists(Path.Combine(navyFolder, "installed-files.tsv")));
    }

    [Fact]
    public void RenderProfileJournalsAndRestoresTheUsersValue()
    {
        using Navy navy = new Navy();
        const string name = "EFFECTCRAFT_GPU_INFLIGHT";
        string journal = navy.File("Navy/render-profile.state");
        try
        {
            Environment.SetEnvironmentVariable(name, "2");
            // The first Enable journals the user's "2" and then sets the variable to 4.
            NavyRenderProfile.Enable(journal, EnvironmentVariableTarget.Process);
            Assert.Equal("4", Environment.GetEnvironmentVariable(name));
            // A second Enable finds the journal already present and leaves it untouched, so the
            // saved "2" is not replaced by "4".
            NavyRenderProfile.Enable(journal, EnvironmentVariableTarget.Process);
            // Disable restores the journaled value and deletes the journal.
            NavyRenderProfile.Disable(journal, EnvironmentVariableTarget.Process);
            Assert.Equal("2", Environment.GetEnvironmentVariable(name));
            Assert.False(File.Exists(journal));
            // With no earlier value, Enable journals an empty string, and Disable then removes the
            // variable instead of setting it to empty.
            Environment.SetEnvironmentVariable(name, null);
            NavyRenderProfile.Enable(journal, EnvironmentVariableTarget.Process);
            NavyRenderProfile.Disable(journal, EnvironmentVariableTarget.Process);
            Assert.Null(Environment.GetEnvironmentVariable(name));
            // Disable without a journal does nothing.
            NavyRenderProfile.Disable(journal, EnvironmentVariableTarget.Process);
            Assert.Null(Environment.GetEnvironmentVariable(name));
        }
        finally { Environment.SetEnvironmentVariable(name, null); }
    }
}
