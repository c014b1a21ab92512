/*
 * Runs one audio beat analysis at a time and serves the results over a line-based JSON protocol. A
 * caller sends "new" to get a job and a temporary folder, writes a project snapshot to the
 * returned path, then sends "start". That starts a worker which runs a command-line tool under
 * Program Files to render the song layer to a WAV file, passes the file to NavyRhythm.Analyze, and
 * stores the result for "status" to return. A separate timer path polls script UI window sizes for
 * watched windows and publishes them as viewports. The shared state is guarded by the jobs lock,
 * each job's own lock, and layoutLock, with jobs always taken before a job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

static class NavyBeatMaker
{
    /// <summary>
    /// Per-analysis state shared between Handle and the Analyze worker; fields that both of them
    /// change are written under a lock on the Job instance.
    /// </summary>
    private sealed class Job
    {
        internal string Id, Folder;
        /// <summary>
        /// State moves from allocated to running, then to done, error or cancelled; Error is empty
        /// unless State is error.
        /// </summary>
        internal string State = "allocated", Error = "";
        internal object Samples, Analysis;
        /// <summary>
        /// Start and End are work-area seconds; Seconds is the elapsed wall time of the whole
        /// analysis once done.
        /// </summary>
        internal double Seconds, Start, End;
        internal long Layer;
        internal Process Process;
        /// <summary>
        /// Volatile so the cancellation delegate handed to NavyRhythm.Analyze sees Cancel's write
        /// without taking the lock.
        /// </summary>
        internal volatile bool Cancelled;
        internal DateTime Created = DateTime.UtcNow;
    }

    private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
    /// <summary>
    /// Tick count of the last layout fetch attempt, read and written through Interlocked so timer
    /// callbacks on different threads agree.
    /// </summary>
    private static long layoutFetched;
    /// <summary>
    /// 1 while a fetch is queued or running, 0 otherwise; CompareExchange on it lets only one fetch
    /// run at a time.
    /// </summary>
    private static int layoutPending;
    /// <summary>
    /// Replaced as a whole reference rather than edited, so Handle always returns a complete map
    /// from a single fetch.
    /// </summary>
    private static volatile Dictionary<string, object> viewports = new Dictionary<string, object>();
    private static readonly object layoutLock = new object();
    /// <summary>
    /// Numeric script UI window ids that receive beatPulse updates; guarded by layoutLock together
    /// with layoutTimer.
    /// </summary>
    private static readonly HashSet<string> watched = new HashSet<string>();
    /// <summary>
    /// Every job folder sits under this root, and Clean refuses to delete anything outside it.
    /// </summary>
    private static readonly string temporaryRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Navy-AutoBeatMaker"));
    /// <summary>
    /// Set by ServeTest; it turns off window watching and turns on the fixture action.
    /// </summary>
    private static bool testMode;
    private static Timer layoutTimer;

    // Runs off the listener thread, caps work to one fetch at a time, and never touches jobs.
    internal static void RefreshLayout()
    {
        long now = DateTime.UtcNow.Ticks;
        // Skips the call if the last attempt began less than 250 ms ago. After a failure
        // layoutFetched is set 4 seconds ahead, so the difference is negative and calls are
        // skipped for about 4.25 seconds.
        if (now - Interlocked.Read(ref layoutFetched) < TimeSpan.FromMilliseconds(250).Ticks ||
            Interlocked.CompareExchange(ref layoutPending, 1, 0) != 0) return;
        // The timestamp is stored before the work is queued, so calls that arrive while the fetch
        // runs are throttled as well.
        Interlocked.Exchange(ref layoutFetched, now);
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                object response = NavyConsole.Request("ui.elements", NavyConsole.Map("prefix", "scriptui."), 1000);
                Dictionary<string, object> next = new Dictionary<string, object>();
                foreach (object item in NavyConsole.Items(response))
                {
                    string id = NavyConsole.Str(NavyConsole.Get(item, "id"));
                    // Only ids shaped like scriptui.<digits> are kept; Substring(9) strips the
                    // nine-character "scriptui." prefix, so "scriptui.12" becomes the key "12".
                    if (!Regex.IsMatch(id, @"^scriptui\.\d+$")) continue;
                    double[] rect = NavyConsole.Items(NavyConsole.Get(item, "rect")).Select(Convert.ToDouble).ToArray();
                    // Entries without a four-number rect, or with zero or negative width or
                    // height, are left out.
                    if (rect.Length == 4 && rect[2] > 0 && rect[3] > 0)
                        next[id.Substring(9)] = NavyConsole.Map("width", rect[2], "height", rect[3],
                            "title", NavyConsole.Get(item, "label"));
                }
                viewports = next;
                string[] windows;
                // The watched set is copied under the lock so the slow commands below run without
                // holding it.
                lock (layoutLock) windows = watched.ToArray();
                foreach (string id in windows)
                {
                    object viewport;
                    // Windows missing from this fetch get no update; each update carries the size
                    // and the tick time of this refresh.
                    if (next.TryGetValue(id, out viewport))
                        NavyConsole.Command("scriptui.set", NavyConsole.Map("window", int.Parse(id),
                            "widget", "beatPulse", "value", NavyConsole.Json.Serialize(NavyConsole.Map(
                            "width", NavyConsole.Get(viewport, "width"), "height", NavyConsole.Get(viewport, "height"), "tick", now))), 1500);
                }
            }
            catch { Interlocked.Exchange(ref layoutFetched, DateTime.UtcNow.AddSeconds(4).Ticks); }
            finally { Interlocked.Exchange(ref layoutPending, 0); }
        });
    }

    /// <summary>
    /// Deletes the job folder recursively, but only when its full path lies strictly under
    /// temporaryRoot; any failure is ignored.
    /// </summary>
    private static void Clean(Job job)
    {
        try
        {
            if (Path.GetFullPath(job.Folder).StartsWith(temporaryRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                Directory.Delete(job.Folder, true);
        }
        catch { }
    }

    /// <summary>
    /// Marks the job cancelled and kills its external process if one is still running. The Analyze
    /// worker sees the flag either before it starts the process or before it stores results.
    /// </summary>
    private static void Cancel(Job job)
    {
        lock (job)
        {
            job.Cancelled = true; job.State = "cancelled";
            try { if (job.Process != null && !job.Process.HasExited) job.Process.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Stops the layout timer, clears watched windows, and cancels and drops every job.
    /// </summary>
    internal static void StopAll()
    {
        lock (layoutLock)
        {
            if (layoutTimer != null) layoutTimer.Dispose();
            layoutTimer = null; watched.Clear();
        }
        lock (jobs)
        {
            // A job with a running process is not cleaned here because its worker's finally block
            // runs Clean after the process ends.
            foreach (Job job in jobs.Values) { Cancel(job); if (job.Process == null) Clean(job); }
            jobs.Clear();
        }
    }

    /// <summary>
    /// Dispatches one decoded request by its action. Layout actions do not need the jobs lock; job
    /// actions sweep stale jobs first and then look up the job by id.
    /// </summary>
    internal static object Handle(object request)
    {
        string action = NavyConsole.Str(NavyConsole.Get(request, "action"));
        if (action == "layout" || action == "unwatch")
        {
            string window = NavyConsole.Str(NavyConsole.Get(request, "window"));
            // Window ids must be all digits because the refresh passes them to int.Parse. The
            // first watched window starts a timer (150 ms delay, 500 ms period), and removing the
            // last one disposes it.
            if (!testMode && Regex.IsMatch(window, "^\\d+$"))
                lock (layoutLock) {
                    if (action == "layout") { watched.Add(window); if (layoutTimer == null)
                        layoutTimer = new Timer(delegate { RefreshLayout(); }, null, 150, 500); }
                    else { watched.Remove(window); if (watched.Count == 0 && layoutTimer != null)
                        { layoutTimer.Dispose(); layoutTimer = null; } }
                }
            // Layout and unwatch requests both return the latest viewports, even in test mode
            // where nothing is registered.
            return NavyConsole.Map("status", "ready", "panels", viewports);
        }
        // Test-only path: analyzes an existing audio file directly with a zero start offset and a
        // callback that never cancels.
        if (testMode && action == "fixture")
            return NavyRhythm.Analyze(NavyConsole.Str(NavyConsole.Get(request, "path")), 0, delegate { return false; });
        lock (jobs)
        {
            // Bound abandoned audio; explicit cancel/release handles the normal and instant paths.
            foreach (Job old in jobs.Values.Where(j => (DateTime.UtcNow - j.Created).TotalMinutes > 12).ToArray())
            { Cancel(old); if (old.Process == null) Clean(old); jobs.Remove(old.Id); }
            if (action == "new")
            {
                // Only allocated or running jobs block a new one; finished, failed or cancelled
                // jobs still in the table do not.
                if (jobs.Values.Any(j => j.State == "allocated" || j.State == "running")) throw new IOException("Another audio analysis is active. Cancel it first.");
                Job job = new Job { Id = Guid.NewGuid().ToString("N") };
                job.Folder = Path.Combine(temporaryRoot, job.Id);
                Directory.CreateDirectory(job.Folder);
                jobs.Add(job.Id, job);
                // The returned path is where the caller must write the project snapshot that start
                // later checks.
                return NavyConsole.Map("id", job.Id, "path", Path.Combine(job.Folder, "analysis.ecproj"), "status", job.State);
            }
            Job ready;
            // An id that was never issued, was released, or was swept after 12 minutes all get the
            // same expiry error.
            if (!jobs.TryGetValue(NavyConsole.Str(NavyConsole.Get(request, "id")), out ready))
                throw new IOException("Audio analysis expired. Analyze again.");
            lock (ready)
            {
                if (action == "start")
                {
                    if (ready.State != "allocated") throw new IOException("Analysis has already started.");
                    string project = Path.Combine(ready.Folder, "analysis.ecproj");
                    // The snapshot must exist and be at most 100 MiB (104857600 bytes).
                    if (!File.Exists(project) || new FileInfo(project).Length > 100L * 1024 * 1024)
                        throw new IOException("Missing or oversized project snapshot.");
                    long comp = Convert.ToInt64(NavyConsole.Get(request, "comp"));
                    if (comp < 1) throw new IOException("Invalid composition.");
                    ready.Layer = Convert.ToInt64(NavyConsole.Get(request, "layer"));
                    ready.Start = Convert.ToDouble(NavyConsole.Get(request, "start"));
                    ready.End = Convert.ToDouble(NavyConsole.Get(request, "end"));
                    // The range must be non-empty and at most 600 seconds long; for example start
                    // 10 and end 620 is rejected because 620 - 10 = 610.
                    if (ready.Layer < 1 || ready.Start < 0 || ready.End <= ready.Start || ready.End - ready.Start > 600)
                        throw new IOException("Invalid song range.");
                    ready.State = "running";
                    // State is set to running under both locks before the worker is queued, so a
                    // second start is rejected.
                    ThreadPool.QueueUserWorkItem(delegate { Analyze(ready, comp); });
                }
                else if (action == "cancel" || action == "release") { Cancel(ready); jobs.Remove(ready.Id); if (ready.Process == null) Clean(ready); }
                else if (action != "status") throw new IOException("Unknown beat analysis request.");
                // Samples and analysis are returned only in the done state; cancel and release
                // report cancelled after the job has been removed.
                return NavyConsole.Map("status", ready.State, "error", ready.Error,
                    "samples", ready.State == "done" ? ready.Samples : null,
                    "seconds", ready.Seconds, "analysis", ready.State == "done" ? ready.Analysis : null);
            }
        }
    }

    /// <summary>
    /// Worker body for one job. It renders audio with the external tool, then analyzes the WAV. It
    /// records done or error only if the job was not cancelled, and it always clears Process and
    /// deletes the folder at the end.
    /// </summary>
    private static void Analyze(Job job, long comp)
    {
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            string cli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EffectCraft", "effectcraft-cli.exe");
            string[] arguments = new string[] { "run", "script.run",
                NavyConsole.Json.Serialize(NavyConsole.Map("code", AudioScript(comp, job.Layer, job.Start, job.End, Path.Combine(job.Folder, "audio.wav")), "name", "Navy beat analysis")),
                "--project", Path.Combine(job.Folder, "analysis.ecproj"), "--json" };
            ProcessStartInfo info = new ProcessStartInfo(cli, string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = new Process { StartInfo = info })
            {
                // Checking Cancelled and starting the process under one lock means a cancel either
                // stops the start or finds the process and kills it.
                lock (job) { if (job.Cancelled) return; process.Start(); job.Process = process; }
                // Both pipes are drained at the same time so a full stderr or stdout buffer cannot
                // block the child while this thread waits.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                // The tool gets 180 seconds; on timeout it is killed and waited on before the
                // error is raised.
                if (!process.WaitForExit(180000)) { process.Kill(); process.WaitForExit(); throw new IOException("Analysis timed out. Shorten the work area."); }
                string stdout = output.Result, stderr = error.Result;
                if (process.ExitCode != 0) throw new IOException("Audio analysis failed: " + stderr.Substring(0, Math.Min(stderr.Length, 250)));
                // The output is parsed as JSON items, and only the result of the last item decides
                // success; ok must be exactly boolean true.
                object result = NavyConsole.Get(NavyConsole.Items(NavyConsole.Json.DeserializeObject(stdout)).LastOrDefault(), "result");
                if (!object.Equals(NavyConsole.Get(result, "ok"), true)) throw new IOException(NavyConsole.Str(NavyConsole.Get(NavyConsole.Get(result, "error"), "message")));
                // Passing job.Start lets the analysis place its times on the composition timeline,
                // and the delegate lets a cancel stop it partway.
                object analysis = NavyRhythm.Analyze(Path.Combine(job.Folder, "audio.wav"), job.Start, delegate { return job.Cancelled; }), samples = NavyConsole.Get(analysis, "samples");
                lock (job)
                {
                    if (!job.Cancelled) { job.Samples = samples; job.Analysis = analysis; job.Seconds = clock.Elapsed.TotalSeconds; job.State = "done"; }
                }
            }
        }
        catch (Exception e) { lock (job) { if (!job.Cancelled) { job.Error = e.Message; job.State = "error"; } } }
        finally { lock (job) job.Process = null; Clean(job); }
    }

    /// <summary>
    /// Builds the script the tool runs inside the project. It checks that the active item id equals
    /// comp and that the existing work area is at most 600 seconds and 72000 frames. It then
    /// enables audio only on the target layer, sets the work area, empties the render queue from
    /// the last entry to the first, and renders a mono 22050 Hz 16-bit WAV.
    /// </summary>
    internal static string AudioScript(long comp, long layer, double start, double end, string audioPath)
    {
        return "(function(){var c=app.project.activeItem;if(!c||c.id!==" + comp + ")throw new Error('Composition changed');if(c.workAreaDuration<=0||c.workAreaDuration>600||c.workAreaDuration*c.frameRate>72000)throw new Error('Work area is too long');var target=null;for(var j=1;j<=c.numLayers;j++){var a=c.layer(j);a.solo=false;a.audioEnabled=a.id===" + layer + ";if(a.id===" + layer + ")target=a;}if(!target)throw new Error('Song layer missing');c.workAreaStart=" + start.ToString(CultureInfo.InvariantCulture) + ";c.workAreaDuration=" + (end - start).ToString(CultureInfo.InvariantCulture) + ";var queue=app.run('renderQueue.list',{}).items;for(var i=queue.length-1;i>=0;i--)app.run('renderQueue.remove',{index:i+1});app.run('renderQueue.add',{format:'wav',output:" + NavyConsole.Json.Serialize(audioPath) + ",timeSpan:'workArea',sampleRate:22050,audioChannels:'mono',audioFormat:'16'});app.run('renderQueue.render',{wait:true});return 'ok';})()";
    }

    /// <summary>
    /// Quotes one argument for a Windows command line: backslashes before a quote are doubled and
    /// one more is added, and trailing backslashes are doubled. For example a\"b becomes "a\\\"b"
    /// and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    internal static string Quote(string s) { StringBuilder b = new StringBuilder("\""); int slashes = 0; foreach (char c in s) { if (c == '\\') { slashes++; continue; } if (c == '"') { b.Append('\\', slashes * 2 + 1); b.Append(c); } else { b.Append('\\', slashes); b.Append(c); } slashes = 0; } b.Append('\\', slashes * 2); return b.Append('"').ToString(); }

    /// <summary>
    /// Returns false for lines without the prefix so other handlers can try them. Otherwise it
    /// writes exactly one JSON reply line, turning any exception into a status error reply.
    /// </summary>
    internal static bool Reply(string command, Stream stream)
    {
        if (!command.StartsWith("NAVY_BEATS ")) return false;
        object reply;
        // Substring(11) drops the eleven-character "NAVY_BEATS " prefix before decoding.
        try { reply = Handle(NavyConsole.Json.DeserializeObject(command.Substring(11))); }
        catch (Exception e) { reply = NavyConsole.Map("status", "error", "error", e.Message); }
        // The writer leaves the stream open and writes UTF-8 without a byte order mark.
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
        { writer.WriteLine(NavyConsole.Json.Serialize(reply)); writer.Flush(); }
        return true;
    }

    internal static void ServeTest(int port)
    {
        // Ports 9877 and 9879 are refused, along with any value outside 1 to 65535.
        if (port == 9877 || port == 9879 || port < 1 || port > 65535) throw new IOException("Use a separate test port.");
        testMode = true;
        TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, port); listener.Start();
        try
        {
            // Clients are served one at a time on loopback only; an IOException ends that client
            // but not the loop.
            while (true) using (TcpClient client = listener.AcceptTcpClient())
            try
            {
                client.ReceiveTimeout = 2000;
                using (NetworkStream stream = client.GetStream()) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
                {
                    // Each connection carries one request line of at most 4096 characters, and
                    // longer or empty reads get no reply.
                    string line = reader.ReadLine(); if (line != null && line.Length <= 4096) Reply(line, stream);
                }
            }
            catch (IOException) { }
        }
        finally { listener.Stop(); StopAll(); }
    }
}
