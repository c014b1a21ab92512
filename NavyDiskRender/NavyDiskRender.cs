/*
 * Renders the first checked ProRes queue item of a saved EffectCraft project to a .mov file in
 * blocks of a fixed number of frames, each rendered by a separate CLI process, then joins the
 * blocks with an ffmpeg stream copy. Render snapshots the project into a new job folder, probes
 * the render plan, writes plan.json and throughput.json, and hands off to RenderJob. Resume
 * reopens such a folder, checks the snapshot and plan fingerprints against job.json (or rebuilds
 * job.json from older per-block logs), and hands off to the same RenderJob, which rewrites
 * job.json after each accepted block with that block's SHA-256. The static fields ParallelFrames,
 * CpuWorkers, UseGpu, Cancelled and ActiveWorker are shared by the UI thread, the render thread
 * and Run, and BackOff lowers the first three after a GPU failure so the block is retried. Main
 * runs --resume, --render, or a window that makes the same calls on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class NavyDiskRender
{
    /// <summary>
    /// Filled from the JSON that the probe script returns, so the lowercase property names match
    /// its keys. start and end use the time unit that pairs with fps: frame n begins at start + n /
    /// fps.
    /// </summary>
    internal sealed class Plan { public int index { get; set; } public int frames { get; set; } public int width { get; set; } public int height { get; set; } public double fps { get; set; } public double start { get; set; } public double end { get; set; } public string name { get; set; } public string format { get; set; } public string audio { get; set; } }
    /// <summary>
    /// One accepted block: its first frame index, its frame count, and the hex SHA-256 of its .mov
    /// file, which is checked again on resume to detect a changed file.
    /// </summary>
    internal sealed class Block { public int first { get; set; } public int frames { get; set; } public string hash { get; set; } }
    /// <summary>
    /// Volatile because the UI thread sets it while the render thread polls it in Run and
    /// RenderJob.
    /// </summary>
    internal static volatile bool Cancelled;
    /// <summary>
    /// The child process currently being waited on. Run sets and clears it, and the UI timer reads
    /// it to show the worker's memory use.
    /// </summary>
    internal static Process ActiveWorker;
    /// <summary>
    /// Persisted as job.json. snapshotHash and planHash tie the job to one exact project copy and
    /// plan, and blocks lists the verified blocks in the order they were accepted.
    /// </summary>
    internal sealed class Job { public string output { get; set; } public string snapshotHash { get; set; } public string planHash { get; set; } public int blockSize { get; set; } public int parallelFrames { get; set; } public int cpuWorkers { get; set; } public bool useGpu { get; set; } public List<Block> blocks { get; set; } }
    /// <summary>
    /// These are defaults only: Main replaces ParallelFrames with RecommendedFrames, while Resume
    /// and Run clamp both values to their allowed ranges.
    /// </summary>
    internal static int ParallelFrames = 4, CpuWorkers = Environment.ProcessorCount;
    internal static bool UseGpu = true;

    /// <summary>
    /// Also stores the current throughput settings, so a job that BackOff has already reduced
    /// resumes with the reduced values rather than the starting ones.
    /// </summary>
    private static void SaveJob(string folder, Job job)
    {
        job.planHash = Fingerprint(Path.Combine(folder, "plan.json"));
        job.parallelFrames = ParallelFrames; job.cpuWorkers = CpuWorkers; job.useGpu = UseGpu;
        string file = Path.Combine(folder, "job.json"), temp = file + ".tmp";
        File.WriteAllText(temp, NavyConsole.Json.Serialize(job));
        // Writing to a temporary file and then replacing job.json means a crash during the write
        // leaves the previous job.json in place instead of a partial one.
        if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
    }

    private static object MediaInfo(string path, string folder)
    {
        // Runs ffprobe single-threaded and without the GPU environment variables. Its output goes
        // to media-check.*.txt logs in the folder, and a nonzero exit throws from Run.
        return NavyConsole.Json.DeserializeObject(Run("ffprobe", new[] { "-v", "error", "-show_entries", "stream=codec_type,codec_name,nb_frames,width,height", "-of", "json", path }, folder, Path.Combine(folder, "media-check"), 1, false));
    }

    private static void VerifyMedia(string path, string folder, Plan plan, int frames, bool audio)
    {
        // The checks use the first video stream only. nb_frames is compared as a string, so a
        // block of 8 frames passes only if ffprobe reports exactly "8".
        object[] streams = NavyConsole.Items(NavyConsole.Get(MediaInfo(path, folder), "streams")).ToArray();
        object video = streams.FirstOrDefault(x => NavyConsole.Str(NavyConsole.Get(x, "codec_type")) == "video");
        if (video == null || NavyConsole.Str(NavyConsole.Get(video, "codec_name")) != "prores" ||
            NavyConsole.Str(NavyConsole.Get(video, "nb_frames")) != frames.ToString() ||
            Convert.ToInt32(NavyConsole.Get(video, "width")) != plan.width || Convert.ToInt32(NavyConsole.Get(video, "height")) != plan.height)
            throw new IOException("Invalid or incomplete ProRes video: " + path);
        // Audio is required only for the final assembled movie. Blocks are rendered with audio off
        // and are checked with audio false.
        if (audio && !streams.Any(x => NavyConsole.Str(NavyConsole.Get(x, "codec_type")) == "audio"))
            throw new IOException("Final movie is missing audio.");
    }

    /// <summary>
    /// Looks for logs from earlier runs whose names start with the block's frame index, for example
    /// block-0000016-*.stdout.txt when first is 16. A block counts as done only if a script.run
    /// entry reports ok and VerifyResult accepts the frame count.
    /// </summary>
    private static bool LegacyDone(string folder, int first, int frames)
    {
        foreach (string file in Directory.GetFiles(folder, "block-" + first.ToString("D7") + "-*.stdout.txt"))
        {
            try
            {
                foreach (object command in NavyConsole.Items(NavyConsole.Json.DeserializeObject(File.ReadAllText(file))))
                {
                    if (NavyConsole.Str(NavyConsole.Get(command, "command")) != "script.run") continue;
                    object wrapped = NavyConsole.Get(command, "result");
                    if (Equals(NavyConsole.Get(wrapped, "ok"), true))
                    {
                        VerifyResult(NavyConsole.Json.DeserializeObject(NavyConsole.Str(NavyConsole.Get(wrapped, "result"))), frames);
                        return true;
                    }
                }
            }
            catch { }
        }
        return false;
    }

    internal static string Resume(string folder, Action<string> status, string output = null)
    {
        folder = Path.GetFullPath(folder);
        // The exclusive render.lock handle is held for the whole render, so a second Render or
        // Resume on this folder fails when it tries to open the lock.
        using (FileStream locked = new FileStream(Path.Combine(folder, "render.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
        string project = Path.Combine(folder, "project.ecproj");
        string jobPath = Path.Combine(folder, "job.json");
        Plan plan = NavyConsole.Json.Deserialize<Plan>(File.ReadAllText(Path.Combine(folder, "plan.json")));
        // Rejects a damaged or edited plan before any of its values are used: 1 to 1000000 frames,
        // fps above 0 and up to 1000, a positive time range and nonzero dimensions.
        if (plan.frames < 1 || plan.frames > 1000000 || plan.fps <= 0 || plan.fps > 1000 || plan.end <= plan.start || plan.width < 1 || plan.height < 1)
            throw new IOException("Invalid saved render plan.");
        Job job;
        if (File.Exists(jobPath))
        {
            job = NavyConsole.Json.Deserialize<Job>(File.ReadAllText(jobPath));
            // Both hashes come from Fingerprint, so an exact comparison is enough here.
            if (job.snapshotHash != Fingerprint(project)) throw new IOException("The render snapshot changed; resume refused to mix different projects.");
            if (job.planHash != Fingerprint(Path.Combine(folder, "plan.json"))) throw new IOException("The saved render plan changed; resume refused.");
        }
        else
        {
            // Handles older jobs with no job.json. throughput.json, written by Render, supplies
            // the block size and throughput settings, and a missing file throws.
            object finished = NavyConsole.Json.DeserializeObject(File.ReadAllText(Path.Combine(folder, "throughput.json")));
            string checkpoint = Path.Combine(folder, "resume-checkpoint.json");
            // The checkpoint is optional. When present, it supplies the output path and the
            // expected hash for each block.
            object migration = File.Exists(checkpoint) ? NavyConsole.Json.DeserializeObject(File.ReadAllText(checkpoint)) : null;
            string migrationOutput = NavyConsole.Str(NavyConsole.Get(migration, "output"));
            // An output passed by the caller takes precedence over the one saved in the
            // checkpoint.
            if (output != null) migrationOutput = Path.GetFullPath(output);
            if (string.IsNullOrWhiteSpace(migrationOutput)) throw new IOException("Legacy job needs a saved output path. Supply an output filename when resuming.");
            job = new Job { output = migrationOutput, snapshotHash = Fingerprint(project), blockSize = Convert.ToInt32(NavyConsole.Get(finished, "blockSize")), parallelFrames = Convert.ToInt32(NavyConsole.Get(finished, "parallelFrames")), cpuWorkers = Convert.ToInt32(NavyConsole.Get(finished, "cpuWorkers")), useGpu = Equals(NavyConsole.Get(finished, "useGpu"), true), blocks = new List<Block>() };
            if (output != null) job.output = output;
            if (job.blockSize < 1 || job.blockSize > 64) throw new IOException("Invalid saved block size.");
            // Walks the block starts in steps of blockSize. For example, with 20 frames and a
            // block size of 8, the blocks start at 0 (8 frames), 8 (8 frames) and 16 (4 frames).
            for (int first = 0; first < plan.frames; first += job.blockSize)
            {
                int frames = Math.Min(job.blockSize, plan.frames - first);
                string block = Path.Combine(folder, "block-" + first.ToString("D7") + ".mov");
                // Only blocks whose file exists and whose log shows success are adopted. Any other
                // block is left for RenderJob, which deletes a leftover file before rendering that
                // block again.
                if (File.Exists(block) && LegacyDone(folder, first, frames))
                {
                    status("Checking saved frames " + (first + 1) + "-" + (first + frames) + "...");
                    VerifyMedia(block, folder, plan, frames, false);
                    string hash = Fingerprint(block);
                    object expected = NavyConsole.Items(NavyConsole.Get(migration, "blocks")).FirstOrDefault(x => Convert.ToInt32(NavyConsole.Get(x, "firstFrame")) == first);
                    // A block listed in the checkpoint must match its recorded hash. A block that
                    // the checkpoint does not list is adopted after the media check alone.
                    if (expected != null && !string.Equals(hash, NavyConsole.Str(NavyConsole.Get(expected, "sha256")), StringComparison.OrdinalIgnoreCase)) throw new IOException("A saved render block changed: " + block);
                    job.blocks.Add(new Block { first = first, frames = frames, hash = hash });
                }
            }
        }
        // Applies to both the loaded job and the migrated job.
        if (job.blockSize < 1 || job.blockSize > 64 || job.blocks == null) throw new IOException("Invalid saved job.");
        if (output != null) job.output = Path.GetFullPath(output);
        // Clamps the saved settings to 1 to 16 GPU frames and 1 to ProcessorCount CPU workers, so
        // a job saved on a larger machine still runs on this one.
        ParallelFrames = Math.Max(1, Math.Min(16, job.parallelFrames));
        CpuWorkers = Math.Max(1, Math.Min(Environment.ProcessorCount, job.cpuWorkers));
        // ValidateOutput runs before anything is written, so an output file that already exists
        // stops the resume. SaveJob then writes the migrated job.json or refreshes the existing
        // one.
        UseGpu = job.useGpu; ValidateOutput(job.output); SaveJob(folder, job);
        return RenderJob(folder, plan, job, status);
        }
    }

    private static void ValidateOutput(string output)
    {
        // The output must be an absolute .mov path to a file that does not exist yet.
        if (string.IsNullOrWhiteSpace(output) || !Path.IsPathRooted(output) || !string.Equals(Path.GetExtension(output), ".mov", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose an absolute .mov output filename.");
        if (File.Exists(output)) throw new IOException("Choose a new output filename; Disk Render does not overwrite files.");
    }

    private static string PerformancePath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft/Navy/disk-render-performance.json"); }
    }

    internal static string Fingerprint(string file)
    {
        // Produces an uppercase hex string with no dashes. Internal comparisons are exact, while
        // hashes from other files are compared ignoring case.
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    public sealed class Performance
    {
        public string project { get; set; }
        public string hash { get; set; }
        public int parallelFrames { get; set; }
        public int cpuWorkers { get; set; }
        public bool useGpu { get; set; }
    }

    /// <summary>
    /// Returns the saved profile only if it names the same project by full path (ignoring case) and
    /// the file contents still hash the same. A missing file, a parse error or any mismatch returns
    /// null, and callers then fall back to defaults.
    /// </summary>
    internal static Performance SavedPerformance(string project, string path = null)
    {
        try
        {
            Performance saved = NavyConsole.Json.Deserialize<Performance>(File.ReadAllText(path ?? PerformancePath));
            if (!string.Equals(Path.GetFullPath(project), Path.GetFullPath(saved.project), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Fingerprint(project), saved.hash, StringComparison.OrdinalIgnoreCase)) return null;
            return saved;
        }
        catch { return null; }
    }

    /// <summary>
    /// Marks a GPU or plug-in failure that RenderJob may retry with smaller settings. Any other
    /// IOException aborts the render.
    /// </summary>
    internal sealed class WorkerFailure : IOException
    {
        internal WorkerFailure(string message) : base(message) { }
    }

    /// <summary>
    /// Halves only the setting of the active backend, using integer division. For example, GPU
    /// frames go 8, 4, 2, 1 and CPU workers go 6, 3, 1. At 1 it returns false, and the caller
    /// rethrows the failure.
    /// </summary>
    internal static bool BackOff()
    {
        if (UseGpu) { if (ParallelFrames <= 1) return false; ParallelFrames = Math.Max(1, ParallelFrames / 2); }
        else { if (CpuWorkers <= 1) return false; CpuWorkers = Math.Max(1, CpuWorkers / 2); }
        return true;
    }

    internal static int RecommendedFrames()
    {
        // Picks 8, 4 or 2 frames from the hardware tiers reported by Detect, and falls back to 1
        // when no video memory is reported or the RAM is below the lowest threshold.
        NavyRenderBoost.Hardware h = NavyRenderBoost.Detect();
        if (h.threads >= 8 && h.ram >= 12884901888L && h.vram >= 10737418240L) return 8;
        if (h.threads >= 4 && h.ram >= 6442450944L && h.vram >= 4294967296L) return 4;
        if (h.vram <= 0 || h.ram < 4294967296L) return 1;
        return 2;
    }

    internal static string Cli { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EffectCraft/effectcraft-cli.exe"); } }
    internal static string Plugins { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft/Plug-ins"); } }
    internal static string Quote(string s) { return NavyBeatMaker.Quote(s); }
    /// <summary>
    /// "R" formatting with the invariant culture gives a decimal with a '.' that reads back to the
    /// same double, so times placed into generated script code do not depend on the machine's
    /// locale.
    /// </summary>
    internal static string Number(double value) { return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>
    /// Starts the executable with quoted arguments and redirected output, and returns stdout on
    /// success. threads caps RAYON_NUM_THREADS together with CpuWorkers and ProcessorCount. gpu
    /// sets the worker environment variables, raises the priority and turns on failure scanning.
    /// Both logs are written before any exception caused by the worker's result.
    /// </summary>
    internal static string Run(string executable, string[] arguments, string folder, string log, int threads, bool gpu)
    {
        // Checking before the start means no new worker is launched once cancellation has been
        // requested.
        if (Cancelled) throw new OperationCanceledException();
        ProcessStartInfo info = new ProcessStartInfo(executable, string.Join(" ", arguments.Select(Quote)));
        info.UseShellExecute = false; info.CreateNoWindow = true;
        info.WindowStyle = ProcessWindowStyle.Hidden; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
        if (gpu)
        {
            info.EnvironmentVariables["EFFECTCRAFT_GPU_INFLIGHT"] = Math.Max(1, Math.Min(16, ParallelFrames)).ToString();
            // For example, with ParallelFrames 8, CpuWorkers 6 and threads equal to 12 processors,
            // the worker gets 8 in-flight frames and 6 threads.
            info.EnvironmentVariables["RAYON_NUM_THREADS"] = Math.Max(1, Math.Min(Environment.ProcessorCount, Math.Min(CpuWorkers, threads))).ToString();
            // Each job folder gets its own configuration directory, passed to the worker through
            // this variable.
            info.EnvironmentVariables["EFFECTCRAFT_CONFIG_DIR"] = Path.Combine(folder, "config");
        }
        using (Process process = Process.Start(info))
        {
            ActiveWorker = process;
            try
            {
                // Changing the priority can fail, and that failure does not stop the render.
                try { if (gpu) process.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
                int failed = 0;
                // stdout is read asynchronously and stderr on a separate task, so neither pipe can
                // fill up and stall the child while this thread polls.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = Task.Factory.StartNew(() =>
                {
                    StringBuilder all = new StringBuilder(); string line;
                    // stderr is scanned line by line so a failure marker can stop the worker
                    // before it finishes the block.
                    while ((line = process.StandardError.ReadLine()) != null)
                    {
                        all.AppendLine(line);
                        if (gpu && (line.IndexOf("Out of Memory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("GPU declined", StringComparison.OrdinalIgnoreCase) >= 0)) Interlocked.Exchange(ref failed, 1);
                    }
                    return all.ToString();
                });
                // Polls every 200 ms for cancellation, a failure marker, or low free memory.
                while (!process.WaitForExit(200))
                {
                    // Waits for the killed process to exit before the process object is disposed.
                    // The OperationCanceledException is what the UI reports as a cancellation.
                    if (Cancelled) { process.Kill(); process.WaitForExit(); throw new OperationCanceledException(); }
                    // A failure marker was seen: the loop exits here so the logs are still written
                    // before WorkerFailure is thrown.
                    if (Volatile.Read(ref failed) != 0) { process.Kill(); process.WaitForExit(); break; }
                    long free = NavyRenderBoost.FreeRam();
                    // Applies to GPU runs only. A positive FreeRam reading below 1073741824 counts
                    // as a failure, so the block is retried with a smaller batch. A reading of
                    // zero or less is ignored.
                    if (gpu && free > 0 && free < 1073741824L) { Interlocked.Exchange(ref failed, 1); process.Kill(); process.WaitForExit(); break; }
                }
                // Both readers finish once the pipes close after the process exits.
                string stdout = output.Result, stderr = errors.Result;
                File.WriteAllText(log + ".stdout.txt", stdout); File.WriteAllText(log + ".stderr.txt", stderr);
                // This check comes before the exit-code check, so a worker killed here, which has
                // a nonzero exit code, raises the retryable WorkerFailure rather than a plain
                // IOException.
                if (failed != 0) throw new WorkerFailure("GPU or plug-in failure in this block. See " + log + ".stderr.txt");
                if (process.ExitCode != 0) throw new IOException("Worker failed. See " + log + ".stderr.txt");
                // A worker may log this class of failure but still return
                // success. Those blocks must not be accepted as valid frames.
                if (gpu && (stderr.IndexOf("Out of Memory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    stderr.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    stderr.IndexOf("GPU declined", StringComparison.OrdinalIgnoreCase) >= 0))
                    throw new WorkerFailure("GPU or plug-in failure in this block; stopped instead of accepting a damaged render. See " + log + ".stderr.txt");
                return stdout;
            }
            finally { ActiveWorker = null; }
        }
    }

    /// <summary>
    /// One CLI call first loads the plug-ins folder and then runs the script. With --json it prints
    /// one row per command: plug-in errors in the first row abort, and the last row must be ok. Its
    /// result is a JSON string that is parsed a second time. Run always gets gpu=true here, but
    /// --gpu is passed only when both gpu and UseGpu are set.
    /// </summary>
    internal static object Script(string project, string code, string folder, string name, bool gpu)
    {
        List<string> arguments = new List<string> { "run", "effect.plugins.load", NavyConsole.Json.Serialize(NavyConsole.Map("folder", Plugins)), "script.run", NavyConsole.Json.Serialize(NavyConsole.Map("code", code)), "--project", project, "--json" };
        if (gpu && UseGpu) arguments.Add("--gpu");
        // name is the log file prefix inside the folder.
        string json = Run(Cli, arguments.ToArray(), folder, Path.Combine(folder, name), Environment.ProcessorCount, true);
        object[] rows = NavyConsole.Items(NavyConsole.Json.DeserializeObject(json)).ToArray();
        if (NavyConsole.Items(NavyConsole.Get(NavyConsole.Get(rows.FirstOrDefault(), "result"), "errors")).Any()) throw new IOException("An installed effect could not be loaded.");
        object outer = NavyConsole.Get(rows.LastOrDefault(), "result");
        if (!Equals(NavyConsole.Get(outer, "ok"), true)) throw new IOException(NavyConsole.Json.Serialize(NavyConsole.Get(outer, "error")));
        return NavyConsole.Json.DeserializeObject(NavyConsole.Str(NavyConsole.Get(outer, "result")));
    }

    internal static Plan Probe(string project, string folder)
    {
        // Uses the first queue item that is checked for rendering. It requires ProRes, one output
        // module, and no field rendering or pulldown. The range is the work area, a custom span
        // divided by the same constant BlockCode uses, or otherwise the whole composition.
        string code = "(function(){var q=app.run('renderQueue.list',{}).items,it=null;for(var i=0;i<q.length;i++)if(q[i].render){it=q[i];break;}if(!it)throw new Error('Check a ProRes item in the saved Render Queue first.');if(it.output.format!=='ProRes')throw new Error('Disk Render currently supports a ProRes render item. Choose ProRes and save the project.');if(it.outputModules!==1)throw new Error('Use one output module for Disk Render.');if(it.settings.field_render!=='Off'||it.settings.pulldown!=='Off')throw new Error('Field rendering and pulldown are not supported by Disk Render.');var c=null;for(var j=1;j<=app.project.numItems;j++)if(app.project.item(j).id===it.comp)c=app.project.item(j);if(!c)throw new Error('Composition missing');var ts=it.settings.time_span,a=0,b=c.duration;if(ts.kind==='WorkArea'){a=c.workAreaStart;b=a+c.workAreaDuration;}else if(ts.kind==='Custom'){a=ts.start/254016000000;b=ts.end/254016000000;}return JSON.stringify({index:it.index,frames:it.frames,width:it.width,height:it.height,fps:it.settings.frame_rate||c.frameRate,start:a,end:b,name:it.compName,format:it.output.format,audio:it.output.audio});})()";
        // Serializing and deserializing again turns the generic parsed object into a typed Plan.
        Plan plan = NavyConsole.Json.Deserialize<Plan>(NavyConsole.Json.Serialize(Script(project, code, folder, "probe", false)));
        if (plan.frames < 1 || plan.frames > 1000000 || plan.fps <= 0 || plan.fps > 1000 || plan.end <= plan.start) throw new IOException("Invalid render range.");
        // The start must fall on a frame: start * fps must be within 1e-5 of a whole number. A
        // start of 1.5 at 24 fps gives 36 and passes, while 1.52 gives 36.48 and is rejected.
        if (Math.Abs(plan.start * plan.fps - Math.Round(plan.start * plan.fps)) > 1e-5) throw new IOException("Align the render range start to an output frame boundary before using Disk Render.");
        return plan;
    }

    internal static string BlockCode(Plan plan, double start, double end, string path, bool audio)
    {
        // Unchecks every queue item except plan.index, which is 1-based like the setRender index,
        // so the render call processes only this item.
        string stopOthers = "var q=app.run('renderQueue.list',{}).items;for(var i=0;i<q.length;i++)app.run('renderQueue.setRender',{index:i+1,render:i+1===" + plan.index + "});";
        // The script indexes q from zero, so it uses index - 1. It changes the render settings
        // only when the current span is not already a custom span within 1e-10 of this block, or
        // when skip_existing is set.
        string range = "var rs=q[" + (plan.index - 1) + "].settings,ts=rs.time_span;if(ts.kind!=='Custom'||Math.abs(ts.start/254016000000-" + Number(start) + ")>1e-10||Math.abs(ts.end/254016000000-" + Number(end) + ")>1e-10||rs.skip_existing)app.run('renderQueue.setRenderSettings',{index:" + plan.index + ",timeSpan:'custom',start:" + Number(start) + ",end:" + Number(end) + ",skipExisting:false});";
        // A block is written with audio off. The audio pass writes WAV with audio on.
        string setOutput = "app.run('renderQueue.setOutputModule',{index:" + plan.index + ",output:" + NavyConsole.Json.Serialize(path) + ",audio:" + NavyConsole.Json.Serialize(audio ? "on" : "off") + (audio ? ",format:'wav'" : "") + "});";
        return "(function(){" + stopOthers + range + setOutput + "var r=app.run('renderQueue.render',{wait:true});return JSON.stringify(r);})()";
    }

    internal static void VerifyResult(object result, int expected)
    {
        // Accepts the first item whose status is Done, and only if its frame count equals the
        // expected count.
        object item = NavyConsole.Items(NavyConsole.Get(result, "items")).FirstOrDefault(x => NavyConsole.Str(NavyConsole.Get(x, "status")) == "Done");
        if (item == null || Convert.ToInt32(NavyConsole.Get(item, "frames")) != expected)
            throw new IOException("Incomplete block or unexpected frame count; retained diagnostics.");
    }

    /// <summary>
    /// Sets Quality to 1 on every effect with this matchName that has no keyframes and no
    /// expression. Render puts this before file.saveCopy, so the snapshot gets the change, and the
    /// script itself never saves the source project.
    /// </summary>
    internal static string GlowScript { get { return "var tuned=0;for(var ii=1;ii<=app.project.numItems;ii++){var c=app.project.item(ii);if(!c.layers)continue;for(var li=1;li<=c.numLayers;li++){var e=c.layer(li).property('ADBE Effect Parade');if(!e)continue;for(var fi=1;fi<=e.numProperties;fi++){var fx=e.property(fi);if(fx.matchName!=='com.deepglow.effect')continue;var p=fx.property('quality');if(p&&p.numKeys===0&&!p.expressionEnabled){p.setValue(1);tuned++;}}}}"; } }

    internal static string Render(string project, string output, int blockSize, Action<string> status, bool fastGlow = false)
    {
        // 1 to 64 frames per block is the same range that Resume accepts.
        if (blockSize < 1 || blockSize > 64) throw new ArgumentOutOfRangeException("blockSize");
        project = Path.GetFullPath(project); output = Path.GetFullPath(output);
        if (!File.Exists(project)) throw new FileNotFoundException("Save and select an EffectCraft project first.");
        if (File.Exists(output)) throw new IOException("Choose a new output filename; Disk Render does not overwrite files.");
        if (!string.Equals(Path.GetExtension(output), ".mov", StringComparison.OrdinalIgnoreCase)) throw new IOException("Use a .mov output for ProRes.");
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        // For example, the output out/film.mov gets the job folder out/film-NavyBlocks- followed
        // by 8 hex characters from a new GUID, so every render starts in a fresh folder.
        string folder = Path.Combine(Path.GetDirectoryName(output), Path.GetFileNameWithoutExtension(output) + "-NavyBlocks-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(folder);
        status("Checking FFmpeg and the saved queue...");
        // Fails early, before any snapshot work, if ffmpeg cannot be started.
        Run("ffmpeg", new[] { "-version" }, folder, Path.Combine(folder, "ffmpeg-check"), 1, false);
        string copy = Path.Combine(folder, "project.ecproj");
        Script(project, (fastGlow ? GlowScript : "") + "app.run('file.saveCopy',{path:" + NavyConsole.Json.Serialize(copy) + "});JSON.stringify({saved:true});", folder, "snapshot", false);
        // Probing the copy means the plan and every block read the same snapshot, even if the
        // source project changes later.
        Plan plan = Probe(copy, folder);
        File.WriteAllText(Path.Combine(folder, "plan.json"), NavyConsole.Json.Serialize(plan));
        // Read back only by the legacy path in Resume.
        File.WriteAllText(Path.Combine(folder, "throughput.json"), NavyConsole.Json.Serialize(new { parallelFrames = ParallelFrames, cpuWorkers = CpuWorkers, useGpu = UseGpu, blockSize = blockSize, fastGlow = fastGlow }));
        using (FileStream locked = new FileStream(Path.Combine(folder, "render.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
        Job job = new Job { output = output, snapshotHash = Fingerprint(copy), blockSize = blockSize, parallelFrames = ParallelFrames, cpuWorkers = CpuWorkers, useGpu = UseGpu, blocks = new List<Block>() };
        SaveJob(folder, job);
        return RenderJob(folder, plan, job, status);
        }
    }

    /// <summary>
    /// Walks the frames in blockSize steps. A block already recorded in the job is reused by its
    /// first frame after its hash and media are checked again, and every other block is rendered.
    /// The audio is then rendered once over the full range, and everything is concatenated,
    /// verified and moved to the output.
    /// </summary>
    private static string RenderJob(string folder, Plan plan, Job job, Action<string> status)
    {
        ValidateOutput(job.output);
        string copy = Path.Combine(folder, "project.ecproj");
        string output = job.output; Directory.CreateDirectory(Path.GetDirectoryName(output));
        int blockSize = job.blockSize;
        List<string> files = new List<string>(); int done = 0;
        while (done < plan.frames)
        {
            int frames = Math.Min(blockSize, plan.frames - done);
            string block = Path.Combine(folder, "block-" + done.ToString("D7") + ".mov");
            Block existing = job.blocks.FirstOrDefault(x => x.first == done);
            if (existing != null)
            {
                // A recorded block that changed or vanished aborts the render rather than being
                // silently rendered again.
                if (existing.frames != frames || !File.Exists(block) || existing.hash != Fingerprint(block)) throw new IOException("Saved block changed or missing: " + block);
                VerifyMedia(block, folder, plan, frames, false);
                files.Add(block); done += frames;
                status("Saved frames: " + done + " / " + plan.frames);
                continue;
            }
            // A file from an interrupted run is removed so it can never be taken for fresh output.
            if (File.Exists(block)) File.Delete(block);
            double start = plan.start + done / plan.fps;
            // The last block ends exactly at plan.end to avoid rounding drift. For example, with
            // start 0, 24 fps and blocks of 8, the block starting at frame 8 spans 8/24 to 16/24.
            double end = done + frames == plan.frames ? plan.end : plan.start + (done + frames) / plan.fps;
            while (true)
            {
                status("Frames " + (done + 1) + "-" + (done + frames) + " / " + plan.frames + " | " + (UseGpu ? (ParallelFrames + " GPU frames") : "CPU only") + " / " + CpuWorkers + " CPU workers.");
                object result;
                try
                {
                    // The log name records the backend and its setting, for example
                    // block-0000008-gpu4, so each retry keeps its own logs and LegacyDone can find
                    // them by the block prefix.
                    result = Script(copy, BlockCode(plan, start, end, block, false), folder, "block-" + done.ToString("D7") + "-" + (UseGpu ? ("gpu" + ParallelFrames) : ("cpu" + CpuWorkers)), true);
                }
                catch (WorkerFailure)
                {
                    // Retry only this block on a smaller frame-request / CPU-worker
                    // batch; never accept damaged media.
                    if (!BackOff()) throw;
                    // Removes any partial output from the failed attempt before the retry.
                    if (File.Exists(block)) File.Delete(block);
                    status("Retrying only the failed block with " + (UseGpu ? (ParallelFrames + " GPU frames") : (CpuWorkers + " CPU workers")) + ".");
                    continue;
                }
                // The block is recorded and job.json saved only after the result, a non-empty file
                // and the media check all pass, so job.json lists verified blocks only.
                VerifyResult(result, frames);
                if (!File.Exists(block) || new FileInfo(block).Length == 0) throw new IOException("Block file is missing.");
                VerifyMedia(block, folder, plan, frames, false);
                job.blocks.Add(new Block { first = done, frames = frames, hash = Fingerprint(block) }); SaveJob(folder, job);
                files.Add(block); done += frames;
                break;
            }
        }
        string audio = Path.Combine(folder, "audio.wav");
        // Audio is rendered whenever the plan's audio value is anything other than the literal
        // "Off", including when it is null.
        bool hasAudio = plan.audio != "Off"; if (hasAudio) { if (File.Exists(audio)) File.Delete(audio); status("Rendering the continuous audio track..."); }
        // The audio pass covers the whole range in one file, so the blocks themselves carry no
        // audio. It runs without --gpu.
        if (hasAudio) VerifyResult(Script(copy, BlockCode(plan, plan.start, plan.end, audio, true), folder, "audio", false), plan.frames);
        string list = Path.Combine(folder, "blocks.txt");
        // Builds the concat list: backslashes become forward slashes and each single quote becomes
        // '\'' for the concat demuxer's quoting. The list is written as UTF-8 without a BOM.
        File.WriteAllLines(list, files.Select(x => "file '" + x.Replace("\\", "/").Replace("'", "'\\''") + "'").ToArray(), new UTF8Encoding(false));
        string assembled = Path.Combine(folder, "assembled.mov");
        if (File.Exists(assembled)) File.Delete(assembled);
        // -n refuses to overwrite an existing file, and -safe 0 allows absolute paths in the list.
        // Video, and audio when present, is stream-copied.
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-n", "-f", "concat", "-safe", "0", "-i", list };
        if (hasAudio) arguments.AddRange(new[] { "-i", audio });
        arguments.AddRange(new[] { "-map", "0:v:0" });
        if (hasAudio) arguments.AddRange(new[] { "-map", "1:a:0" });
        arguments.AddRange(new[] { "-c:v", "copy" });
        if (hasAudio) arguments.AddRange(new[] { "-c:a", "copy" });
        arguments.AddRange(new[] { "-movflags", "+faststart", assembled });
        status("Assembling ProRes blocks without re-encoding video...");
        Run("ffmpeg", arguments.ToArray(), folder, Path.Combine(folder, "assemble"), 1, false);
        if (Cancelled) throw new OperationCanceledException();
        // The output path receives the movie only after the assembled file passes verification.
        // File.Move fails if something has created the output in the meantime.
        VerifyMedia(assembled, folder, plan, plan.frames, hasAudio);
        File.Move(assembled, output);
        status("Done. Intermediate blocks and diagnostics: " + folder);
        return folder;
    }

    private static string RecentProject()
    {
        try
        {
            // Returns the first entry in recentProjects. Any read or parse failure returns an
            // empty string.
            object prefs = NavyConsole.Json.DeserializeObject(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft/prefs.json")));
            return NavyConsole.Str(NavyConsole.Items(NavyConsole.Get(prefs, "recentProjects")).FirstOrDefault());
        }
        catch { return ""; }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Set before the options are parsed, so --gpu-frames can override it.
        ParallelFrames = RecommendedFrames();
        if (args.Length >= 2 && args[0] == "--resume")
        {
            try { Resume(args[1], Console.WriteLine, args.Length > 2 ? args[2] : null); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }
        if (args.Length >= 4 && args[0] == "--render")
        {
            try
            {
                bool fast = false;
                // Options start after the first four arguments. A value option that is missing its
                // value falls through to the unknown-option error.
                for (int i = 4; i < args.Length; i++)
                {
                    if (args[i] == "--fast-glow") fast = true;
                    else if (args[i] == "--cpu-only") UseGpu = false;
                    else if (args[i] == "--gpu") UseGpu = true;
                    else if (args[i] == "--gpu-frames" && i + 1 < args.Length) ParallelFrames = int.Parse(args[++i]);
                    else if (args[i] == "--cpu-workers" && i + 1 < args.Length) CpuWorkers = int.Parse(args[++i]);
                    else throw new ArgumentException("Unknown Disk Render option: " + args[i]);
                }
                // Uses the same limits that Resume and the window's controls apply.
                if (ParallelFrames < 1 || ParallelFrames > 16 || CpuWorkers < 1 || CpuWorkers > Environment.ProcessorCount) throw new ArgumentOutOfRangeException("worker count");
                Render(args[1], args[2], int.Parse(args[3]), Console.WriteLine, fast);
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using (Form form = new Form { Text = "Navy Disk Render", ClientSize = new System.Drawing.Size(650, 530) })
        {
        NavyTheme.Window(form, "Disk Render", "ProRes export in short blocks with resume");
        Func<string, int, int, int, int, bool, Label> label = (text, x, y, w, h, muted) =>
        {
            Label item = new Label { Text = text, Left = x, Top = y, Width = w, Height = h };
            NavyTheme.Label(item, muted); form.Controls.Add(item); return item;
        };
        label("Save and close EffectCraft. Render the first checked ProRes queue item.\nEach block uses a fresh process, releasing RAM and VRAM when it exits.\nVideo settings are preserved. FFmpeg must be available on PATH.", 24, 92, 602, 60, true);
        TextBox project = new TextBox { Text = RecentProject(), Left = 24, Top = 165, Width = 474 }; NavyTheme.Input(project); form.Controls.Add(project);
        Button browse = new Button { Text = "Project...", Left = 510, Top = 162, Width = 116, Height = 30 }; NavyTheme.Button(browse, false); form.Controls.Add(browse);
        TextBox output = new TextBox { Left = 24, Top = 205, Width = 474 }; NavyTheme.Input(output); form.Controls.Add(output);
        Button choose = new Button { Text = "Output...", Left = 510, Top = 202, Width = 116, Height = 30 }; NavyTheme.Button(choose, false); form.Controls.Add(choose);
        label("Frames per block", 24, 254, 150, 24, false);
        NumericUpDown count = new NumericUpDown { Name = "blockFrames", Left = 184, Top = 250, Width = 85, Minimum = 1, Maximum = 64, Value = 8 }; NavyTheme.Input(count); form.Controls.Add(count);
        CheckBox glow = new CheckBox { Text = "Fast Deep Glow (Low quality)", Left = 289, Top = 250, Width = 337, Height = 24, Checked = false }; NavyTheme.Check(glow); form.Controls.Add(glow);
        ToolTip tip = new ToolTip(); tip.SetToolTip(glow, "Use Deep Glow's Low quality only in the render snapshot. This changes the glow slightly. Animated or expression-driven Quality is preserved.");
        ComboBox backend = new ComboBox { Left = 24, Top = 292, Width = 245, DropDownStyle = ComboBoxStyle.DropDownList }; NavyTheme.Input(backend);
        backend.Items.AddRange(new object[] { "GPU compositor + CPU effects", "CPU only (all CPU workers)" }); backend.SelectedIndex = 0; form.Controls.Add(backend);
        label("GPU frames", 289, 296, 95, 23, false);
        NumericUpDown gpuFrames = new NumericUpDown { Name = "parallelFrames", Left = 389, Top = 292, Width = 65, Minimum = 1, Maximum = 16, Value = ParallelFrames }; NavyTheme.Input(gpuFrames); form.Controls.Add(gpuFrames);
        label("CPU workers", 24, 338, 150, 23, false);
        NumericUpDown cpuWorkers = new NumericUpDown { Name = "cpuWorkers", Left = 184, Top = 334, Width = 85, Minimum = 1, Maximum = Environment.ProcessorCount, Value = CpuWorkers }; NavyTheme.Input(cpuWorkers); form.Controls.Add(cpuWorkers);
        Button maximum = new Button { Text = "MAX SPEED", Left = 451, Top = 330, Width = 175, Height = 32 }; NavyTheme.Button(maximum, false); form.Controls.Add(maximum);
        // Uses the saved profile when it matches the selected project file. Otherwise it uses all
        // processors, the recommended GPU frames and the GPU backend, and in both cases sets 8
        // frames per block.
        Action maximumSpeed = delegate {
            Performance saved = SavedPerformance(project.Text, null);
            cpuWorkers.Value = saved == null ? Environment.ProcessorCount : Math.Max(1, Math.Min(Environment.ProcessorCount, saved.cpuWorkers));
            gpuFrames.Value = saved == null ? RecommendedFrames() : Math.Max(1, Math.Min(16, saved.parallelFrames));
            backend.SelectedIndex = saved == null || saved.useGpu ? 0 : 1;
            count.Value = 8;
        };
        // GPU frames can be edited only while the GPU backend is selected.
        backend.SelectedIndexChanged += delegate { gpuFrames.Enabled = backend.SelectedIndex == 0; };
        maximum.Click += delegate { maximumSpeed(); };
        maximumSpeed();
        Label status = label("MAX SPEED uses all CPU workers and your measured project profile when available. Quality settings stay unchanged.", 24, 388, 602, 50, false);
        Label resources = label("", 24, 442, 602, 20, true);
        Button start = new Button { Text = "Start Disk Render", Left = 345, Top = 484, Width = 165, Height = 34 }; NavyTheme.Button(start, true); form.Controls.Add(start);
        Button cancel = new Button { Text = "Cancel", Left = 520, Top = 484, Width = 106, Height = 34, Enabled = false }; NavyTheme.Button(cancel, false); form.Controls.Add(cancel);
        Button resume = new Button { Text = "Resume saved job...", Left = 24, Top = 484, Width = 190, Height = 34 }; NavyTheme.Button(resume, false); form.Controls.Add(resume);
        bool busy = false; string resumeFolder = null;
        Stopwatch clock = new Stopwatch();
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += delegate
        {
            if (!busy) return;
            string workerMemory = "";
            try
            {
                // Read into a local because the render thread may clear ActiveWorker at any
                // moment. A process exiting between the checks throws, which is caught below.
                Process worker = ActiveWorker;
                if (worker != null && !worker.HasExited)
                {
                    worker.Refresh();
                    // WorkingSet64 is in bytes, so dividing by 1.073741824e9 gives GiB.
                    workerMemory = " | Worker RAM: " + (worker.WorkingSet64 / 1.073741824e9).ToString("F1") + " GiB";
                }
            }
            catch { }
            resources.Text = "Elapsed: " + clock.Elapsed.ToString("hh\\:mm\\:ss") + workerMemory;
        };
        timer.Start();
        form.FormClosed += delegate { timer.Dispose(); tip.Dispose(); };
        browse.Click += delegate
        {
            using (OpenFileDialog picker = new OpenFileDialog { Filter = "EffectCraft project|*.ecproj" })
                if (picker.ShowDialog(form) == DialogResult.OK) project.Text = picker.FileName;
        };
        choose.Click += delegate
        {
            using (SaveFileDialog picker = new SaveFileDialog { Filter = "ProRes movie|*.mov", FileName = "disk-render.mov" })
                if (picker.ShowDialog(form) == DialogResult.OK) output.Text = picker.FileName;
        };
        cancel.Click += delegate { Cancelled = true; status.Text = "Cancelling the current worker; completed blocks are kept."; };
        // Closing while busy only requests cancellation and keeps the window open. The user closes
        // it again once the worker has stopped.
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { Cancelled = true; e.Cancel = true; status.Text = "Cancelling; close again when the worker stops."; } };
        Action begin = () =>
        {
            // Will not start while any process named effectcraft is running.
            if (Process.GetProcessesByName("effectcraft").Any()) { MessageBox.Show(form, "Save the project and close EffectCraft first to free its GPU and RAM caches."); return; }
            string source = project.Text; string destination = output.Text; int block = (int)count.Value; bool fast = glow.Checked;
            if (resumeFolder == null && string.IsNullOrWhiteSpace(destination)) { MessageBox.Show(form, "Choose an output .mov filename first."); return; }
            // Copies the control values into the shared statics before the thread starts. Resume
            // then replaces them with the job's saved values.
            ParallelFrames = (int)gpuFrames.Value; CpuWorkers = (int)cpuWorkers.Value; UseGpu = backend.SelectedIndex == 0;
            busy = true; Cancelled = false; resume.Enabled = false; start.Enabled = false; cancel.Enabled = true; browse.Enabled = false; choose.Enabled = false; project.Enabled = false; output.Enabled = false; count.Enabled = false; glow.Enabled = false; gpuFrames.Enabled = false; cpuWorkers.Enabled = false; backend.Enabled = false; maximum.Enabled = false; clock.Restart();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Status updates come from the render thread, so BeginInvoke marshals them to
                    // the UI thread.
                    Action<string> report = text => form.BeginInvoke((Action)(() => status.Text = text));
                    if (resumeFolder == null) Render(source, destination, block, report, fast); else Resume(resumeFolder, report);
                }
                catch (Exception ex) { form.BeginInvoke((Action)(() => status.Text = ex is OperationCanceledException ? "Cancelled. Completed blocks are kept on disk." : ex.Message)); }
                finally { form.BeginInvoke((Action)(() => { busy = false; resumeFolder = null; resume.Enabled = true; start.Enabled = true; cancel.Enabled = false; browse.Enabled = true; choose.Enabled = true; project.Enabled = true; output.Enabled = true; count.Enabled = true; glow.Enabled = true; gpuFrames.Value = ParallelFrames; cpuWorkers.Value = CpuWorkers; backend.Enabled = true; maximum.Enabled = true; cpuWorkers.Enabled = true; gpuFrames.Enabled = backend.SelectedIndex == 0; clock.Stop(); })); }
            });
        };
        start.Click += delegate { resumeFolder = null; begin(); };
        // Passes no output path, so a resume from the window needs an output already saved in
        // job.json or in the checkpoint.
        resume.Click += delegate { using (FolderBrowserDialog picker = new FolderBrowserDialog { Description = "Select the saved NavyBlocks job folder" }) if (picker.ShowDialog(form) == DialogResult.OK) { resumeFolder = picker.SelectedPath; begin(); } };
        Application.Run(form);
        return 0;
        }
    }
}
