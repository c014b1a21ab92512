/*
 * Installs, repairs, verifies and uninstalls a set of script, plug-in and helper files that are
 * carried in an embedded zip resource and written under a root folder, by default a folder in the
 * user's AppData. Main parses the switches, restores the saved component choice, then either runs
 * one action silently or shows a form whose button calls Install. Payload reads and filters the
 * zip by the selected components, and Install writes the files, recording a path and SHA-256 pair
 * for each in a manifest. Verify and Uninstall later compare disk contents against those hashes.
 * Shortcuts, console processes and render settings are touched only when the root is the default
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

class NavySetup
{
    /// <summary>
    /// Reference value for NormalTarget; Root starts equal to it and only --target changes it.
    /// </summary>
    static string DefaultRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft");
    static string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft");
    static bool Quiet = false;
    static bool ConsoleStartup = false;
    static bool ConsoleStartupSpecified = false;
    /// <summary>
    /// Read by ConfigureRender; --no-parallel-render or the form's checkbox clear it.
    /// </summary>
    static bool ParallelRender = true; // enable 4-frame parallel render by default
    /// <summary>
    /// Position matters: ComponentLabels is matched by index, and the form treats index 1 as the
    /// console item.
    /// </summary>
    static readonly string[] ComponentIds = new string[] { "effects", "console", "beats", "retime", "boost", "disk" };
    static readonly string[] ComponentLabels = new string[] {
        "Effects, presets and Effect Controls",
        "Navy FX Console (Ctrl+Space)", "AutoBeatMaker", "Retime / Retime Pro",
        "Render Boost and Memory Cleanup", "Disk Render" };
    static HashSet<string> Components = new HashSet<string>(ComponentIds);
    static bool ComponentsSpecified = false;
    static bool Has(string id) { return Components.Contains(id); }
    /// <summary>
    /// Holds the chosen ids one per line; Main reads it back so a later repair keeps the same
    /// selection unless --components is given.
    /// </summary>
    static string ComponentState { get { return SafePath("Navy/components.txt"); } }
    static void SelectComponents(string value) {
        // Duplicates collapse in the set; any id outside ComponentIds aborts before Components is
        // replaced, so a bad list leaves the previous selection intact.
        HashSet<string> chosen = new HashSet<string>(value.Split(','));
        foreach (string id in chosen) {
            if (Array.IndexOf(ComponentIds, id) < 0) { throw new Exception("Unknown component: " + id); }
        }
        if (chosen.Count == 0) { throw new Exception("Select at least one component."); }
        Components = chosen;
    }
    /// <summary>
    /// Maps a zip path to the component that owns it; for example "Plug-ins/x" needs effects, and
    /// NavyConsole.exe stays if either console or beats is chosen.
    /// </summary>
    static bool Included(string path) {
        if (path.StartsWith("Plug-ins/") || path.EndsWith("/Navy.jsx") ||
            path.EndsWith("/Navy Effect Controls.jsx")) return Has("effects");
        if (path.EndsWith("/NavyConsole.exe")) return Has("console") || Has("beats");
        if (path.EndsWith("/Navy Console.jsx")) return Has("console");
        if (path.EndsWith("/AutoBeatMaker.jsx") || path.EndsWith("/Navy AutoBeatMaker.jsx")) return Has("beats");
        if (path.EndsWith("/Navy Retime.jsx")) return Has("retime");
        if (path.EndsWith("/NavyRenderBoost.exe") || path.EndsWith("/Navy Render Boost.jsx") ||
            path.EndsWith("/Navy Memory Cleanup.jsx")) return Has("boost");
        // Any path not matched above is always installed, except the two disk render files, which
        // need the disk component.
        return !(path.EndsWith("/NavyDiskRender.exe") || path.EndsWith("/Navy Disk Render.jsx")) || Has("disk");
    }
    static string RenderJournal { get { return SafePath("Navy/render-profile.state"); } }
    static void ConfigureRender() {
        // Skipped for custom targets, so only the default root changes the user's render settings.
        if (!NormalTarget) return;
        if (ParallelRender) { NavyRenderProfile.Enable(RenderJournal, EnvironmentVariableTarget.User); }
        else { NavyRenderProfile.Disable(RenderJournal, EnvironmentVariableTarget.User); }
    }
    static string ConsoleExe { get { return SafePath("Navy/NavyConsole.exe"); } }
    static bool NormalTarget {
        // Compares full paths case-insensitively after trimming trailing slashes, so
        // "...\EffectCraft\" still counts as the default root.
        get { string target = Path.GetFullPath(Root).TrimEnd('\\','/'), standard = Path.GetFullPath(DefaultRoot).TrimEnd('\\','/'); return String.Equals(target, standard, StringComparison.OrdinalIgnoreCase); }
    }
    static string MenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Navy Console.lnk"); } }
    static string BoostLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Navy Render Boost.lnk"); } }
    static string DiskLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Navy Disk Render.lnk"); } }
    static string DiskExe { get { return SafePath("Navy/NavyDiskRender.exe"); } }
    static string BoostExe { get { return SafePath("Navy/NavyRenderBoost.exe"); } }
    static string StartupLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Navy Console.lnk"); } }
    /// <summary>
    /// Uses the WScript.Shell COM object through late binding; CreateShortcut returns an object for
    /// the .lnk path, and Save writes it.
    /// </summary>
    static object Shortcut(string path) {
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        return shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
    }
    static void MakeShortcut(string path, string arguments, string executable = null) {
        executable = executable ?? ConsoleExe;
        Directory.CreateDirectory(Path.GetDirectoryName(path)); object shortcut = Shortcut(path); Type type = shortcut.GetType();
        type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { executable });
        type.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { arguments });
        // The working directory is set to the target executable's own folder.
        type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(executable) });
        type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }
    /// <summary>
    /// Reports whether an existing .lnk points at the given executable; a missing file, an empty
    /// target or any COM error yields false, so shortcuts aimed elsewhere are never deleted.
    /// </summary>
    static bool OwnShortcut(string path, string executable = null) {
        executable = executable ?? ConsoleExe;
        if (!File.Exists(path)) return false;
        try {
            object shortcut = Shortcut(path);
            string target = Convert.ToString(shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null));
            return !String.IsNullOrWhiteSpace(target) && String.Equals(Path.GetFullPath(target), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }
    /// <summary>
    /// Stops the console so its executable can be overwritten or removed: it first asks it to quit,
    /// then kills any matching process still running after further waiting.
    /// </summary>
    static void StopConsole() {
        if (!NormalTarget || !File.Exists(ConsoleExe)) return;
        try {
            // Waits at most 1.5 seconds for the --quit request; start errors are swallowed.
            Process stopper = Process.Start(new ProcessStartInfo(ConsoleExe, "--quit") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            using (stopper) { stopper.WaitForExit(1500); }
        } catch { }
        foreach (Process process in Process.GetProcessesByName("NavyConsole")) {
            using (process) {
                try {
                    // Only processes whose module path equals this install's console are touched;
                    // reading MainModule can throw, which simply skips that process.
                    if (String.Equals(process.MainModule.FileName, ConsoleExe, StringComparison.OrdinalIgnoreCase) && !process.WaitForExit(1500)) {
                        process.Kill(); process.WaitForExit(1500);
                    }
                } catch { }
            }
        }
    }
    /// <summary>
    /// Adds or removes Start menu and Startup shortcuts to match the selection, deleting only
    /// shortcuts that OwnShortcut confirms point at this root's executables.
    /// </summary>
    static void IntegrateConsole() {
        if (!NormalTarget) return;
        if (Has("boost")) MakeShortcut(BoostLink, "", BoostExe);
        else if (OwnShortcut(BoostLink, BoostExe)) File.Delete(BoostLink);
        if (Has("disk")) MakeShortcut(DiskLink, "", DiskExe);
        else if (OwnShortcut(DiskLink, DiskExe)) File.Delete(DiskLink);
        if (!Has("console")) {
            if (OwnShortcut(MenuLink, null)) File.Delete(MenuLink);
            if (OwnShortcut(StartupLink, null)) File.Delete(StartupLink);
            return;
        }
        MakeShortcut(MenuLink, "", null);
        // The Startup entry is created when requested, or kept when nothing was specified and one
        // of ours already exists; it is removed only after an explicit decline.
        if (ConsoleStartup || (!ConsoleStartupSpecified && OwnShortcut(StartupLink, null))) MakeShortcut(StartupLink, "--resident", null);
        else if (ConsoleStartupSpecified && OwnShortcut(StartupLink, null)) File.Delete(StartupLink);
        // Launches the freshly installed console in resident mode.
        Process.Start(new ProcessStartInfo(ConsoleExe, "--resident") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }
    /// <summary>
    /// Returns the SHA-256 as 64 uppercase hex characters, the form stored in the manifest.
    /// </summary>
    static string Hash(byte[] b) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", ""); }
    /// <summary>
    /// Resolves a slash-separated relative path under Root and throws if the result escapes it; for
    /// example "../x" becomes a sibling of Root and is rejected.
    /// </summary>
    static string SafePath(string relative) {
        string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid package path");
        return full;
    }
    /// <summary>
    /// Reads every file entry from the embedded NavyPayload.zip and returns only those Included
    /// accepts, each paired with its final bytes.
    /// </summary>
    static List<KeyValuePair<string, byte[]>> Payload() {
        List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("NavyPayload.zip"))
        using (ZipArchive archive = new ZipArchive(s, ZipArchiveMode.Read)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                if (entry.FullName.EndsWith("/")) continue;
                // Called only for its check, so an entry that would land outside Root throws
                // before anything is written.
                SafePath(entry.FullName);
                using (MemoryStream ms = new MemoryStream()) {
                    using (Stream es = entry.Open()) es.CopyTo(ms);
                    byte[] bytes = ms.ToArray();
                    if (entry.FullName.EndsWith(".jsx")) {
                        // Script files get every "__NAVY_PLUGIN_ROOT__" replaced with Root's
                        // Plug-ins folder in forward slashes; for Root C:\A this gives
                        // "C:/A/Plug-ins".
                        string text = Encoding.UTF8.GetString(bytes).Replace("__NAVY_PLUGIN_ROOT__", Path.Combine(Root, "Plug-ins").Replace('\\', '/'));
                        bytes = Encoding.UTF8.GetBytes(text);
                    }
                    files.Add(new KeyValuePair<string, byte[]>(entry.FullName, bytes));
                }
            }
        }
        // Filtering happens after reading, so every entry is path-checked even if it is not
        // installed.
        return files.FindAll(delegate(KeyValuePair<string, byte[]> file) { return Included(file.Key); });
    }
    static void Install() {
        // The console is stopped first so its executable is not locked while files are replaced.
        StopConsole();
        List<KeyValuePair<string, byte[]>> payload = Payload();
        Directory.CreateDirectory(Root);
        // Timestamped folder that receives copies of existing files whose contents differ from the
        // new ones; it is created only when something is copied.
        string backup = SafePath("Navy/Backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        List<string> written = new List<string>();
        // Maps each touched path to its prior bytes, or null when the file did not exist, so the
        // catch block can restore or delete it.
        Dictionary<string, byte[]> previous = new Dictionary<string, byte[]>();
        List<string> ownership = new List<string>();
        string ownershipPath = SafePath("Navy/installed-files.tsv");
        // Snapshots of the manifest and component list, restored if any later step throws.
        byte[] oldOwnership = File.Exists(ownershipPath) ? File.ReadAllBytes(ownershipPath) : null;
        byte[] oldComponents = File.Exists(ComponentState) ? File.ReadAllBytes(ComponentState) : null;
        try {
        // Removes files recorded for components no longer selected, but only when their hash still
        // matches; changed files stay on disk and keep their manifest line.
        if (File.Exists(ownershipPath)) foreach (string line in File.ReadAllLines(ownershipPath)) {
            string[] fields = line.Split('\t');
            if (fields.Length != 2 || Included(fields[0])) continue;
            string path = SafePath(fields[0]);
            if (!File.Exists(path)) continue;
            byte[] installed = File.ReadAllBytes(path);
            if (Hash(installed) == fields[1]) { previous[path] = installed; File.Delete(path); written.Add(path); }
            else ownership.Add(line);
        }
        foreach (KeyValuePair<string, byte[]> file in payload) {
            string dest = SafePath(file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            if (File.Exists(dest)) {
                byte[] old = File.ReadAllBytes(dest); previous[dest] = old;
                if (Hash(old) != Hash(file.Value)) {
                    string preserved = Path.Combine(backup, file.Key.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(preserved)); File.WriteAllBytes(preserved, old);
                }
            } else previous[dest] = null;
            string temp = dest + ".navy-new"; File.WriteAllBytes(temp, file.Value);
            // The new content is written to a side file first and then copied over or moved into
            // place; the side file is removed afterwards.
            if (File.Exists(dest)) File.Copy(temp, dest, true); else File.Move(temp, dest);
            if (File.Exists(temp)) File.Delete(temp);
            // Each manifest line is the zip path, a tab, and the hash of the bytes actually
            // written, including any path substitution.
            written.Add(dest); ownership.Add(file.Key + "\t" + Hash(file.Value));
        }
        File.WriteAllLines(ownershipPath, ownership, Encoding.UTF8);
        File.WriteAllLines(ComponentState, new List<string>(Components).ToArray());
        string helper = SafePath("Navy/Navy Setup.exe");
        // Keeps a copy of this setup program inside the root unless it is already running from
        // there.
        if (!String.Equals(Assembly.GetExecutingAssembly().Location, helper, StringComparison.OrdinalIgnoreCase)) File.Copy(Assembly.GetExecutingAssembly().Location, helper, true);
        IntegrateConsole(); ConfigureRender();
        } catch {
            // Rollback: every removed or written path gets its old bytes back, and files that did
            // not exist before are deleted; the exception is then rethrown.
            foreach (string path in written) { if (previous[path] == null) { if (File.Exists(path)) File.Delete(path); } else File.WriteAllBytes(path, previous[path]); }
            if (oldOwnership != null) File.WriteAllBytes(ownershipPath, oldOwnership); else if (File.Exists(ownershipPath)) File.Delete(ownershipPath);
            if (oldComponents != null) File.WriteAllBytes(ComponentState, oldComponents); else if (File.Exists(ComponentState)) File.Delete(ComponentState);
            throw;
        }
    }
    /// <summary>
    /// Checks that each file for the selected components exists with the same hash as the payload;
    /// any mismatch throws with the list of paths.
    /// </summary>
    static string Verify() {
        List<string> missing = new List<string>();
        foreach (KeyValuePair<string, byte[]> file in Payload()) {
            string path = SafePath(file.Key);
            if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != Hash(file.Value)) missing.Add(file.Key);
        }
        if (missing.Count > 0) throw new Exception("Missing or modified files:\n" + String.Join("\n", missing.ToArray()));
        return "Navy 0.6.1: all package files verified.";
    }
    /// <summary>
    /// Clears render settings and shortcuts first, so these run even when no manifest exists in the
    /// root.
    /// </summary>
    static string Uninstall() {
        if (NormalTarget) NavyRenderProfile.Disable(RenderJournal, EnvironmentVariableTarget.User);
        StopConsole();
        if (NormalTarget) {
            if (OwnShortcut(MenuLink, null)) File.Delete(MenuLink);
            if (OwnShortcut(BoostLink, BoostExe)) File.Delete(BoostLink);
            if (OwnShortcut(DiskLink, DiskExe)) File.Delete(DiskLink);
            if (OwnShortcut(StartupLink, null)) File.Delete(StartupLink);
        }
        string owner = SafePath("Navy/installed-files.tsv");
        if (!File.Exists(owner)) return "Navy is not installed in this folder.";
        int removed = 0, preserved = 0;
        foreach (string line in File.ReadAllLines(owner)) {
            string[] parts = line.Split('\t');
            if (parts.Length != 2) continue;
            string path = SafePath(parts[0]);
            if (!File.Exists(path)) continue;
            // Deletes a file only if it still matches its recorded hash; edited files are counted
            // as preserved, and backups are never in the manifest.
            if (Hash(File.ReadAllBytes(path)) == parts[1]) { File.Delete(path); removed++; }
            else preserved++;
        }
        File.Delete(owner);
        if (File.Exists(ComponentState)) File.Delete(ComponentState);
        return "Removed " + removed + " Navy files. Preserved " + preserved + " modified files. User presets and backups were kept.";
    }
    [STAThread]
    static int Main(string[] args)
    {
        bool uninstall = false, verify = false;
        try {
            for (int i = 0; i < args.Length; i++) {
                // Unknown switches are ignored, and --target or --components given as the last
                // argument is skipped.
                if (args[i] == "--target" && i + 1 < args.Length) Root = Path.GetFullPath(args[++i]);
                else if (args[i] == "--silent") Quiet = true;
                else if (args[i] == "--uninstall") uninstall = true;
                else if (args[i] == "--verify") verify = true;
                else if (args[i] == "--console-startup") { ConsoleStartup = true; ConsoleStartupSpecified = true; }
                else if (args[i] == "--no-console-startup") { ConsoleStartup = false; ConsoleStartupSpecified = true; }
                else if (args[i] == "--no-parallel-render") { ParallelRender = false; }
                else if (args[i] == "--parallel-render") { ParallelRender = true; }
                else if (args[i] == "--components" && i + 1 < args.Length) { SelectComponents(args[++i]); ComponentsSpecified = true; }
            }
            // Uninstall ignores the saved selection; otherwise an explicit --components wins over
            // it.
            if (!uninstall && !ComponentsSpecified && File.Exists(ComponentState)) SelectComponents(String.Join(",", File.ReadAllLines(ComponentState)));
            // Silent mode discards result messages; failures reach the outer catch, which writes
            // to stderr and returns 1.
            if (Quiet) {
                if (uninstall) Uninstall();
                else if (verify) Verify();
                else Install();
                return 0;
            }
            if (uninstall) { MessageBox.Show(Uninstall(), "Navy Setup"); return 0; }
            if (verify) { MessageBox.Show(Verify(), "Navy Setup"); return 0; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form form = new Form();
            form.Text = "Navy Setup"; form.ClientSize = new System.Drawing.Size(570, 590);
            NavyTheme.Window(form, "Navy", "Independent effects for EffectCraft  |  Version 0.6.1");
            Label intro = new Label();
            intro.Text = "Choose the tools to install. Unchecked tools are removed on repair. Modified files, user presets and backups are preserved.";
            NavyTheme.Label(intro, true); intro.SetBounds(26, 96, 520, 38); form.Controls.Add(intro);
            CheckedListBox choices = new CheckedListBox(); choices.SetBounds(26, 140, 518, 168);
            NavyTheme.List(choices);
            // Items are added in ComponentIds order, checked according to the current selection.
            for (int i = 0; i < ComponentIds.Length; i++) choices.Items.Add(ComponentLabels[i], Has(ComponentIds[i]));
            form.Controls.Add(choices);
            // Starts checked regardless of any existing Startup shortcut, so installing from the
            // form always sets the startup choice explicitly.
            CheckBox startup = new CheckBox(); startup.Text = "Start Navy Console with Windows"; startup.Checked = true;
            startup.SetBounds(26, 326, 518, 24); NavyTheme.Check(startup); form.Controls.Add(startup);
            CheckBox parallel = new CheckBox(); parallel.Text = "Parallel rendering: 4 frames (uses more GPU memory)"; parallel.Checked = ParallelRender;
            parallel.SetBounds(26, 356, 518, 24); NavyTheme.Check(parallel); form.Controls.Add(parallel);
            startup.Enabled = Has("console");
            // ItemCheck fires before the state changes, so NewValue is used to enable the startup
            // box when the console item at index 1 is ticked.
            choices.ItemCheck += delegate(object sender, ItemCheckEventArgs e) { if (e.Index == 1) startup.Enabled = e.NewValue == CheckState.Checked; };
            Label target = new Label(); target.Text = "Install to: " + Root; target.AutoEllipsis = true; NavyTheme.Label(target, true); target.SetBounds(26, 402, 518, 22); form.Controls.Add(target);
            Label note = new Label(); note.Text = "Restart EffectCraft after installation to apply render tuning.";
            NavyTheme.Label(note, false); note.SetBounds(26, 432, 518, 60); form.Controls.Add(note);
            Button go = new Button(); go.Text = "Install / Repair"; go.SetBounds(344, 532, 200, 38); NavyTheme.Button(go, true); form.Controls.Add(go);
            go.Click += delegate {
                try {
                    List<string> chosen = new List<string>();
                    for (int i = 0; i < ComponentIds.Length; i++) if (choices.GetItemChecked(i)) chosen.Add(ComponentIds[i]);
                    if (chosen.Count == 0) throw new Exception("Select at least one component.");
                    Components = new HashSet<string>(chosen);
                    // An unchecked or disabled startup box counts as a decline, which removes an
                    // existing Startup shortcut of ours.
                    go.Enabled = false; ConsoleStartup = startup.Enabled && startup.Checked; ConsoleStartupSpecified = true; ParallelRender = parallel.Checked; Install();
                    note.Text = "Installed. Restart EffectCraft to apply render tuning.";
                    go.Text = "Installed";
                } catch (Exception ex) { go.Enabled = true; MessageBox.Show(ex.Message, "Navy installation error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            Application.Run(form);
            return 0;
        } catch (Exception ex) {
            // Errors from argument parsing, uninstall or verify end up here.
            if (!Quiet) MessageBox.Show(ex.Message, "Navy Setup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
