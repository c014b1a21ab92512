/*
 * Drives NavyConsole end to end through the Navy helper. It covers a self-test mode that writes
 * its checks and generated scripts to JSON, and a UI test against a running effectcraft.js process
 * reached over its control port. It also covers the resident mode, whose beat service answers
 * NAVY_BEATS requests on port 9879. The beat tests take one job through new, start, status and
 * release. They also feed click tracks, silence and malformed WAVs to the service's fixture
 * action.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

public class ConsoleTests
{
    [Fact]
    public void SelfTestChecksScoreAndApplyScripts()
    {
        using Navy navy = new Navy();
        // The self-test writes its named checks to self.json and the generated scripts to
        // self.plans.json in the same folder.
        var run = navy.Run("NavyConsole.exe", "--self-test", navy.File("self.json"));
        Assert.Equal(0, run.code);
        JsonObject checks = JsonNode.Parse(File.ReadAllText(navy.File("self.json"))).AsObject();
        Assert.NotEmpty(checks);
        // Each entry maps a check name to a boolean. The name is passed as the message, so a false
        // check reports which one failed.
        Assert.All(checks, c => Assert.True((bool)c.Value, c.Key));
        JsonNode plans = JsonNode.Parse(File.ReadAllText(navy.File("self.plans.json")));
        Assert.Contains("fx.name=\"N_JpegDamage\"", (string)plans["variant"]);
        Assert.Contains("\"amount\":24", (string)plans["preset"]);
        Assert.Contains("\"unknownParameter\":1", (string)plans["invalid"]);
    }

    [Fact]
    public void PopupAppliesThePresetToEachSelectedLayer()
    {
        using Navy navy = new Navy();
        // Layers 2 and 3 are the project's selected layers, so the popup should apply the preset
        // to them and not to song layer 4.
        string project = navy.Project("ui.ecproj", 1, navy.Clicks("song.wav", 1));
        int port = navy.EffectCraft(project);
        var run = navy.Run("NavyConsole.exe", "--ui-test", navy.File("ui.json"), "--port", port.ToString());
        Assert.True(run.code == 0, run.output + File.ReadAllText(navy.File("ui.json")));
        Assert.True((bool)JsonNode.Parse(File.ReadAllText(navy.File("ui.json")))["ok"]);
        JsonArray layers = JsonNode.Parse(File.ReadAllText(project))["items"][0]["layers"].AsArray();
        // Layer 4 is skipped because it is the unselected song layer.
        foreach (JsonNode layer in layers.Where(l => (int)l["id"] != 4))
        {
            JsonNode shake = layer["effects"].AsArray().Single(e => (string)e["matchName"] == "xyz.dalrinor.ruby.shake");
            Assert.Equal(24, (double)shake["params"]["amount"]["value"]);
        }
    }

    [Fact]
    public void ResidentLauncherOpensAutoBeatMakerAndQuits()
    {
        using Navy navy = new Navy();
        int port = navy.EffectCraft(navy.Project("p.ecproj", 1, navy.Clicks("song.wav", 1)));
        var resident = navy.Start("NavyConsole.exe", "--resident", "--port", port.ToString());
        // Polling is needed because the resident console takes time to open its listener. Any
        // parsed answer to a layout request shows the launcher is up.
        Assert.True(Navy.Until(() => Navy.Beats(9879, "{\"action\":\"layout\"}") != null), "launcher did not start");
        Navy.Send(9879, "NAVY_BEATS");
        // A bare NAVY_BEATS line should make the launcher open AutoBeatMaker.jsx in the host. The
        // test polls the host's scriptui elements until that name appears.
        Assert.True(Navy.Until(() => Navy.Send(port, "{\"id\":1,\"method\":\"ui.elements\",\"params\":{\"prefix\":\"scriptui.\"}}").Contains("AutoBeatMaker.jsx")));
        Assert.Equal(0, navy.Run("NavyConsole.exe", "--quit").code);
        // A --quit from a second console process must end the resident one within 15 seconds.
        Assert.True(resident.WaitForExit(15000), "the resident console did not quit");
    }

    [Fact]
    public void BeatServiceAnalysesTheSongLayer()
    {
        using Navy navy = new Navy();
        string prores = navy.File("queued.mov");
        // The project's one queue item is checked and renders ProRes to queued.mov. This lets the
        // test show that the beat job renders only its WAV.
        string project = navy.Project("p.ecproj", 2, navy.Clicks("song.wav", 12),
            queue: "{\"render\":true,\"comp\":1,\"format\":\"ProRes\",\"audio\":\"Off\",\"output\":" + JsonValue.Create(prores).ToJsonString() + ",\"timeSpan\":{\"kind\":\"Comp\"}}");
        navy.Start("NavyConsole.exe", "--resident");
        Assert.True(Navy.Until(() => Navy.Beats(9879, "{\"action\":\"layout\"}") != null), "launcher did not start");
        JsonNode job = Navy.Beats(9879, "{\"action\":\"new\"}");
        string start = "{\"action\":\"start\",\"id\":\"" + job["id"] + "\",\"comp\":1,\"layer\":4,\"start\":0,\"end\":";
        // Starting a job before its snapshot file exists at the job's path is refused.
        Assert.Equal("Missing or oversized project snapshot.", (string)Navy.Beats(9879, start + "10}")["error"]);
        File.Copy(project, (string)job["path"]);
        // With the snapshot in place, an end of 601 is refused as a song range, while the same
        // request with end 10 below is accepted.
        Assert.Equal("Invalid song range.", (string)Navy.Beats(9879, start + "601}")["error"]);
        Assert.Equal("running", (string)Navy.Beats(9879, start + "10}")["status"]);
        JsonNode status = null;
        // Polls for up to 120 seconds until the status is no longer running. The lambda keeps the
        // last answer in status for the checks below.
        Assert.True(Navy.Until(() => (string)(status = Navy.Beats(9879, "{\"action\":\"status\",\"id\":\"" + job["id"] + "\"}"))["status"] != "running", 120));
        Assert.True((string)status["status"] == "done", status.ToJsonString());
        // Clicks every 0.5 s correspond to 120 BPM, and the result is accepted within one BPM
        // either way.
        Assert.InRange((double)status["analysis"]["bpm"], 119, 121);
        Assert.False(File.Exists(prores), "the snapshot's checked ProRes item rendered along with the WAV");
        Navy.Beats(9879, "{\"action\":\"release\",\"id\":\"" + job["id"] + "\"}");
        // After release the job's analysis is gone, and a status request returns an error instead.
        Assert.Equal("Audio analysis expired. Analyze again.", (string)Navy.Beats(9879, "{\"action\":\"status\",\"id\":\"" + job["id"] + "\"}")["error"]);
    }

    [Fact]
    public void RhythmAnalysisRules()
    {
        using Navy navy = new Navy();
        int port = Navy.FreePort();
        // The beat service runs alone in test mode on a free port, and its fixture action analyses
        // the WAV at a given path.
        navy.Start("NavyConsole.exe", "--beat-service-test", port.ToString());
        Func<string, JsonNode> analyse = path => Navy.Beats(port, "{\"action\":\"fixture\",\"path\":" + JsonValue.Create(path).ToJsonString() + "}");
        JsonNode clicks = null;
        Assert.True(Navy.Until(() => (clicks = analyse(navy.Clicks("clicks.wav", 10))) != null));
        Assert.InRange((double)clicks["bpm"], 119, 121);
        double[] beats = clicks["beats"].AsArray().Select(b => (double)b).ToArray();
        // Ten seconds at two clicks a second hold 20 clicks, of which at least 15 must be found as
        // beats.
        Assert.True(beats.Length >= 15);
        // Zip pairs each beat with the one before it, so every gap must be 0.5 s within 25 ms.
        Assert.All(beats.Skip(1).Zip(beats, (b, a) => b - a), gap => Assert.InRange(gap, 0.475, 0.525));
        JsonNode silence = analyse(navy.Clicks("silence.wav", 10, silent: true));
        // Silence yields a tempo of 0 and no beats rather than an error.
        Assert.Equal(0, (double)silence["bpm"]);
        Assert.Empty(silence["beats"].AsArray());
        File.WriteAllText(navy.File("text.wav"), "not a wave file at all");
        Assert.Equal("Invalid analysis WAV.", (string)analyse(navy.File("text.wav"))["error"]);
        // An 8-bit unsigned PCM WAV is rejected, even though it is a valid WAV file.
        Assert.Equal("Expected 16-bit analysis audio.", (string)analyse(navy.Clicks("8bit.wav", 10, codec: "pcm_u8"))["error"]);
    }
}
