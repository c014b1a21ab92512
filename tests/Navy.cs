/*
 * Each instance owns a fresh temp directory, used as the programs' HOME and config home, and kills
 * every process it started when disposed. The built programs run under mono, and .js files under
 * node, with stubs/ as the working directory and stubs/windows on LD_LIBRARY_PATH. Static helpers
 * find free ports, exchange one-line TCP messages, poll conditions, and call ffmpeg and ffprobe to
 * make click WAVs and read movie streams. Project writes the JSON project files. Parallel test
 * runs are disabled for the assembly because tests share port 9879 and process-wide environment
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the programs under mono from stubs/, with their own HOME, and the EffectCraft stand-in beside them.
sealed class Navy : IDisposable
{
    /// <summary>
    /// The repository root is taken as four directories above the test assembly's folder. Programs
    /// are run from its out/ folder.
    /// </summary>
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    internal static readonly string Stubs = Path.Combine(Repo, "stubs");
    /// <summary>
    /// Every instance gets its own directory, so files from different tests never collide.
    /// </summary>
    internal readonly string Dir = Directory.CreateTempSubdirectory("navy-test-").FullName;
    readonly List<Process> started = new List<Process>();

    internal string File(string name) => Path.Combine(Dir, name);

    internal Process Start(string program, params string[] args)
    {
        // Names ending in .js run under node from stubs/EffectCraft, and every other name runs
        // from out/ under mono.
        ProcessStartInfo info = new ProcessStartInfo(program.EndsWith(".js") ? "node" : "mono")
        { WorkingDirectory = Stubs, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(program.EndsWith(".js") ? Path.Combine(Stubs, "EffectCraft", program) : Path.Combine(Repo, "out", program));
        foreach (string a in args) info.ArgumentList.Add(a);
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "windows");
        // Pointing HOME and XDG_CONFIG_HOME into the temp directory keeps any settings the
        // programs write inside it, so Dispose removes them.
        info.Environment["HOME"] = Dir; info.Environment["XDG_CONFIG_HOME"] = File("config");
        // The process is recorded so Dispose can kill it if the test leaves it running.
        Process p = Process.Start(info); started.Add(p); return p;
    }

    // Runs a program to its end: exit code, stdout + stderr.
    internal (int code, string output) Run(string program, params string[] args)
    {
        Process p = Start(program, args);
        // Both streams are read asynchronously before waiting. This stops a child that fills one
        // pipe from blocking while the other is being drained.
        var stdout = p.StandardOutput.ReadToEndAsync(); var stderr = p.StandardError.ReadToEndAsync();
        // A program still running after 180 seconds fails the test instead of hanging it.
        Assert.True(p.WaitForExit(180000), program + " did not finish");
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    /// <summary>
    /// Binding to port 0 makes the system choose a free loopback port, which is then released for
    /// the program to use.
    /// </summary>
    internal static int FreePort() { TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    // The EffectCraft stand-in's control port on the project; returns the port.
    internal int EffectCraft(string project)
    {
        int port = FreePort();
        Process app = Start("effectcraft.js", "--control", port.ToString(), "--project", project, "--log", File("effectcraft.log"));
        // Reading the first stdout line blocks until the process reports its control port, so the
        // port is open when this returns.
        Assert.Contains("control port", app.StandardOutput.ReadLine());
        return port;
    }

    // One line to a TCP port, one line back.
    internal static string Send(int port, string line)
    {
        using TcpClient client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
        using NetworkStream stream = client.GetStream();
        // The line is terminated with \n. The reply is read up to the first line break, within the
        // 10-second receive timeout.
        byte[] data = Encoding.UTF8.GetBytes(line + "\n"); stream.Write(data);
        return new StreamReader(stream).ReadLine();
    }

    internal static JsonNode Beats(int port, string json) => JsonNode.Parse(Send(port, "NAVY_BEATS " + json));

    internal static bool Until(Func<bool> done, int seconds = 30)
    {
        // The condition is checked every 200 ms until the deadline. An exception from done counts
        // as not yet, such as a refused connection while a server is starting.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200)) try { if (done()) return true; } catch { }
        return false;
    }

    internal static void Ffmpeg(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // -v error limits stderr to errors, which become the failure message, and -y lets ffmpeg
        // overwrite an existing output.
        foreach (string a in new[] { "-v", "error", "-y" }) info.ArgumentList.Add(a);
        foreach (string a in args) info.ArgumentList.Add(a);
        using Process p = Process.Start(info); string error = p.StandardError.ReadToEnd(); p.WaitForExit();
        Assert.True(p.ExitCode == 0, error);
    }

    // A WAV of clicks at 120 BPM (or silence), 16-bit unless told.
    internal string Clicks(string name, double seconds, bool silent = false, string codec = "pcm_s16le")
    {
        // The aevalsrc expression plays a 1 kHz sine during the first 20 ms of every 0.5 s and is
        // silent otherwise. It is sampled at 22050 Hz for the given length, and its commas are
        // escaped for the filter parser.
        Ffmpeg("-f", "lavfi", "-i", (silent ? "aevalsrc=0" : "aevalsrc='if(lt(mod(t\\,0.5)\\,0.02)\\,sin(2*PI*1000*t)\\,0)'") + ":s=22050:d=" + seconds, "-c:a", codec, File(name));
        return File(name);
    }

    internal static JsonNode Streams(string movie)
    {
        ProcessStartInfo info = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type,codec_name,nb_frames,width,height -of json \"" + movie + "\"") { RedirectStandardOutput = true };
        using Process p = Process.Start(info); string json = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        // ffprobe's JSON keeps the stream list under "streams".
        return JsonNode.Parse(json)["streams"];
    }

    // A project of the stand-in: comp 1 at 32x18 and 24 fps, layers 2 and 3 take effects (glow: Deep Glow qualities, a keyframed one as "keyed"),
    // layer 4 plays the song; one checked ProRes queue item unless queue is given.
    internal string Project(string name, double seconds, string song, string audio = "On", string[] glow = null, string queue = null)
    {
        // Each glow entry becomes an effect with a static quality, except "keyed", which gets
        // value 3 and keys [0,2] and [1,3].
        string effects = string.Join(",", Array.ConvertAll(glow ?? new string[0], q => "{\"matchName\":\"com.deepglow.effect\",\"name\":\"Deep Glow\",\"params\":{\"quality\":" +
            (q == "keyed" ? "{\"value\":3,\"keys\":[[0,2],[1,3]]}" : "{\"value\":" + q + "}") + "}}"));
        string json = "{\"activeComp\":1,\"selectedLayers\":[2,3],\"items\":[{\"id\":1,\"name\":\"Main\",\"duration\":" + seconds + ",\"frameRate\":24,\"width\":32,\"height\":18," +
            "\"workAreaStart\":0,\"workAreaDuration\":" + seconds + ",\"layers\":[{\"id\":2,\"name\":\"Title\",\"effects\":[" + effects + "]},{\"id\":3,\"name\":\"Solid\",\"effects\":[]}," +
            "{\"id\":4,\"name\":\"Song\",\"source\":" + JsonValue.Create(song).ToJsonString() + ",\"audioEnabled\":true}]}],\"renderQueue\":[" +
            (queue ?? "{\"render\":true,\"comp\":1,\"format\":\"ProRes\",\"audio\":\"" + audio + "\",\"output\":\"unused.mov\",\"timeSpan\":{\"kind\":\"Comp\"}}") + "]}";
        // System.IO.File is written in full because the instance method File hides the type name
        // inside this class.
        System.IO.File.WriteAllText(File(name), json);
        return File(name);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. Errors, such as a process exiting in between,
        // are ignored so cleanup carries on.
        foreach (Process p in started) try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(5000); } } catch { }
        // A failure to delete the directory is ignored, so Dispose itself never throws.
        try { Directory.Delete(Dir, true); } catch { }
    }
}
