/*
 * Checks NavyDiskRender's block rendering. Output movies are probed with ffprobe for a single
 * ProRes video stream at 32x18, the expected frame count and the presence of audio. The block
 * folder created beside the output is inspected for block movies, the saved plan, the job file and
 * logs. Further tests cover backing off GPU frames after an out-of-memory failure, lowering glow
 * quality only in the snapshot, and resuming finished or legacy jobs. The last test checks
 * refusals for existing outputs, non-.mov outputs and unchecked queues.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

public class DiskRenderTests
{
    static void AssertMovie(string movie, int frames, bool audio)
    {
        // Single makes the check fail unless exactly one video stream exists.
        JsonArray streams = Navy.Streams(movie).AsArray();
        JsonNode video = streams.Single(s => (string)s["codec_type"] == "video");
        Assert.Equal("prores", (string)video["codec_name"]);
        // nb_frames is compared as text because ffprobe's JSON gives it as a string.
        Assert.Equal(frames.ToString(), (string)video["nb_frames"]);
        Assert.Equal((32, 18), ((int)video["width"], (int)video["height"]));
        Assert.Equal(audio, streams.Any(s => (string)s["codec_type"] == "audio"));
    }

    /// <summary>
    /// The block folder is named after the output file without its extension, followed by
    /// -NavyBlocks- and a suffix. Single fails if there is no such folder or more than one.
    /// </summary>
    static string Blocks(Navy navy, string output) => Directory.GetDirectories(navy.Dir, Path.GetFileNameWithoutExtension(output) + "-NavyBlocks-*").Single();

    [Fact]
    public void RendersInBlocksWithAndWithoutAudio()
    {
        using Navy navy = new Navy();
        string song = navy.Clicks("song.wav", 2);
        // 1.25 seconds at 24 fps gives the 30 frames checked below, and they end up in four block
        // movies.
        var run = navy.Run("NavyDiskRender.exe", "--render", navy.Project("p.ecproj", 1.25, song), navy.File("out.mov"), "8");
        Assert.True(run.code == 0, run.output);
        AssertMovie(navy.File("out.mov"), 30, true);
        string folder = Blocks(navy, "out.mov");
        Assert.Equal(4, Directory.GetFiles(folder, "block-*.mov").Length);
        // These files stay in the block folder after a successful render.
        foreach (string kept in new[] { "plan.json", "job.json", "throughput.json", "probe.stdout.txt" }) Assert.True(File.Exists(Path.Combine(folder, kept)), kept);
        run = navy.Run("NavyDiskRender.exe", "--render", navy.Project("silent.ecproj", 1.25, song, audio: "Off"), navy.File("silent.mov"), "8");
        Assert.True(run.code == 0, run.output);
        AssertMovie(navy.File("silent.mov"), 30, false);
    }

    [Fact]
    public void BacksOffToFewerGpuFrames()
    {
        using Navy navy = new Navy();
        // The started processes inherit this variable through the environment copied by Start.
        // With it at 2, a request for 4 GPU frames should fail and the render should fall back to
        // 2, as the block logs below show. The finally clears the variable so later tests are
        // unaffected.
        Environment.SetEnvironmentVariable("EFFECTCRAFT_STUB_GPU_FRAMES", "2");
        try
        {
            var run = navy.Run("NavyDiskRender.exe", "--render", navy.Project("p.ecproj", 1, navy.Clicks("song.wav", 1)), navy.File("out.mov"), "12", "--gpu", "--gpu-frames", "4");
            Assert.True(run.code == 0, run.output);
        }
        finally { Environment.SetEnvironmentVariable("EFFECTCRAFT_STUB_GPU_FRAMES", null); }
        AssertMovie(navy.File("out.mov"), 24, true);
        string folder = Blocks(navy, "out.mov");
        // Logs are named by block start and GPU frame count, so the failed 4-frame attempt and the
        // 2-frame retry of block 0 leave separate files.
        Assert.Contains("Out of Memory", File.ReadAllText(Path.Combine(folder, "block-0000000-gpu4.stderr.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "block-0000000-gpu2.stdout.txt")));
    }

    [Fact]
    public void FastGlowLowersOnlyStaticQualityInTheSnapshot()
    {
        using Navy navy = new Navy();
        // The two glows have a static quality of 3 and a keyframed quality whose value is 3.
        string project = navy.Project("p.ecproj", 0.5, navy.Clicks("song.wav", 1), glow: new[] { "3", "keyed" });
        string before = File.ReadAllText(project);
        var run = navy.Run("NavyDiskRender.exe", "--render", project, navy.File("out.mov"), "12", "--fast-glow");
        Assert.True(run.code == 0, run.output);
        // The user's project must stay byte-for-byte unchanged, because only the copy in the block
        // folder is altered.
        Assert.Equal(before, File.ReadAllText(project));
        JsonArray glows = JsonNode.Parse(File.ReadAllText(Path.Combine(Blocks(navy, "out.mov"), "project.ecproj")))["items"][0]["layers"][0]["effects"].AsArray();
        // Only the static quality drops, from 3 to 1. The keyframed one keeps 3.
        Assert.Equal(new[] { 1.0, 3.0 }, glows.Select(g => (double)g["params"]["quality"]["value"]));
    }

    [Fact]
    public void ResumesFinishedAndLegacyJobsAndRefusesChangedPlans()
    {
        using Navy navy = new Navy();
        // One second at 24 fps gives the 24 frames checked after each resume.
        Assert.Equal(0, navy.Run("NavyDiskRender.exe", "--render", navy.Project("p.ecproj", 1, navy.Clicks("song.wav", 1)), navy.File("out.mov"), "10").code);
        string folder = Blocks(navy, "out.mov");
        var run = navy.Run("NavyDiskRender.exe", "--resume", folder, navy.File("again.mov"));
        Assert.True(run.code == 0, run.output);
        AssertMovie(navy.File("again.mov"), 24, true);
        // Without job.json the folder counts as a legacy job with no saved output path, so
        // resuming needs an output on the command line.
        File.Delete(Path.Combine(folder, "job.json"));
        run = navy.Run("NavyDiskRender.exe", "--resume", folder);
        Assert.Contains("Legacy job needs a saved output path. Supply an output filename when resuming.", run.output);
        run = navy.Run("NavyDiskRender.exe", "--resume", folder, navy.File("legacy.mov"));
        Assert.True(run.code == 0, run.output);
        AssertMovie(navy.File("legacy.mov"), 24, true);
        // Appending one space keeps the JSON's meaning, yet it still makes resume refuse, and no
        // output is written.
        File.AppendAllText(Path.Combine(folder, "plan.json"), " ");
        run = navy.Run("NavyDiskRender.exe", "--resume", folder, navy.File("changed.mov"));
        Assert.Contains("The saved render plan changed; resume refused.", run.output);
        Assert.False(File.Exists(navy.File("changed.mov")));
    }

    [Fact]
    public void RefusesExistingOrNonMovOutputsAndUncheckedQueues()
    {
        using Navy navy = new Navy();
        string song = navy.Clicks("song.wav", 1), project = navy.Project("p.ecproj", 1, song);
        File.WriteAllText(navy.File("taken.mov"), "");
        // An existing output is refused even when it is an empty file.
        Assert.Contains("Choose a new output filename; Disk Render does not overwrite files.", navy.Run("NavyDiskRender.exe", "--render", project, navy.File("taken.mov"), "8").output);
        Assert.Contains("Use a .mov output for ProRes.", navy.Run("NavyDiskRender.exe", "--render", project, navy.File("out.mp4"), "8").output);
        // The trailing underscore is there because unchecked is a C# keyword.
        string unchecked_ = navy.Project("unchecked.ecproj", 1, song, queue: "{\"render\":false,\"comp\":1,\"format\":\"ProRes\",\"output\":\"x.mov\"}");
        var run = navy.Run("NavyDiskRender.exe", "--render", unchecked_, navy.File("none.mov"), "8");
        Assert.Equal(1, run.code);
        Assert.Contains("Check a ProRes item in the saved Render Queue first.", run.output);
    }
}
