/*
 * Runs a single-instance, borderless search popup that lists effects and presets fetched from a
 * host editor over a loopback JSON-line protocol, and applies the chosen one to the selected
 * layers by sending it a generated script. Main parses arguments and takes a per-user mutex. A
 * second process forwards show, beats or quit requests to the running instance, first as a TCP
 * line on port 9879 and otherwise as a registered window message. ConsoleWindow loads a Snapshot
 * on a pool thread through Work, Command and Request, then ranks it with Score on each keystroke.
 * Favorites and recents are stored back through settings commands. A generation counter discards
 * stale loads, and the busy and loading flags block overlapping actions.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class NavyConsole
{
    /// <summary>
    /// Folder of the running executable; presets.json and the two helper executables started by the
    /// launcher are looked up here.
    /// </summary>
    internal static string Root = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Set only by --ui-test, to the result file path; when non-null the hotkey timer and launcher
    /// are skipped, and each finished load runs RunSmoke and then exits through FinishSmoke.
    /// </summary>
    internal static string SmokePath;
    /// <summary>
    /// Control port of the host used by every Request; replaced by --port, by a "NAVY_SHOW
    /// &lt;port&gt;" line, or by a positive wParam on ShowMessage.
    /// </summary>
    internal static int Port = 9877;
    /// <summary>
    /// A registered message has the same value in every process for the same string, so a second
    /// instance can post it to the resident window; all three are matched in WndProc.
    /// </summary>
    internal static uint ShowMessage = Native.RegisterWindowMessage("caldeZa.Navy.Console.Show.v1");
    internal static uint QuitMessage = Native.RegisterWindowMessage("caldeZa.Navy.Console.Quit.v1");
    internal static uint BeatsMessage = Native.RegisterWindowMessage("caldeZa.Navy.Console.Beats.v1");

    /// <summary>
    /// One searchable row, either an effect (Key "effect:"+id) or a preset naming an effect id and
    /// carrying parameter values (Key "preset:"+id+":"+name); Key is the identity used for list
    /// items, favorites and recents.
    /// </summary>
    internal sealed class Entry
    {
        internal string Key, Id, Name, Category;
        /// <summary>
        /// For preset records Preset and Variant are set as opposites, and effects leave both
        /// false; only Variant makes the generated script rename the added effect.
        /// </summary>
        internal bool Preset, UserPreset, Variant;
        /// <summary>
        /// Text used for category matching in Score, e.g. Name "N_Glow" with Category "Lighting"
        /// normalizes to "nglowlighting".
        /// </summary>
        internal string Search { get { return Normalize(Name + " " + Category); } }
        /// <summary>
        /// Parameter id to value, set on the added effect by ApplyScript; effect rows leave it
        /// empty except for the one "expanded" case in LoadCatalog.
        /// </summary>
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// Ids of enum-typed parameters; ApplyScript shifts these values up by one for non-user
        /// presets.
        /// </summary>
        internal HashSet<string> Enums = new HashSet<string>();
    }

    internal sealed class ConsoleWindow : Form
    {
        /// <summary>
        /// Set by Main before Application.Run: ShowOnStart is false under --resident, and
        /// BeatsOnStart opens the beat panel instead of the popup on start.
        /// </summary>
        internal bool ShowOnStart, BeatsOnStart;
        private readonly TextBox search = new TextBox();
        private readonly ListBox results = new ListBox();
        private readonly Label footer = new Label();
        private readonly Label heading = new Label();
        private readonly ToolTip tips = new ToolTip();
        private static readonly Color Background = NavyTheme.Background;
        private static readonly Color Accent = NavyTheme.Accent;
        /// <summary>
        /// True while the options menu or save dialog owns focus, so Deactivate leaves the popup
        /// open.
        /// </summary>
        private bool menuOpen;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// catalog is the whole last load; visible is the top 30 ranked entries in the same order
        /// as results.Items, so a list index maps directly into it.
        /// </summary>
        private List<Entry> catalog = new List<Entry>(), visible = new List<Entry>();
        /// <summary>
        /// Entry key to value; only a stored true counts as a favorite, so an entry toggled off
        /// keeps its key with false and that is persisted too.
        /// </summary>
        private Dictionary<string, object> favorites = new Dictionary<string, object>();
        /// <summary>
        /// Entry keys, most recent first; Apply caps it at 20.
        /// </summary>
        private List<string> recent = new List<string>();
        /// <summary>
        /// Active composition id from the last load; 0 means none and blocks both capture and
        /// apply.
        /// </summary>
        private long comp;
        private long[] layers = new long[0];
        /// <summary>
        /// hotkey: Ctrl+Space is registered. busy: a capture or apply is in flight. loading: a
        /// catalog load is in flight. closing: allows a real close instead of hiding, and stops the
        /// launcher loop.
        /// </summary>
        private bool hotkey, busy, loading, closing;
        private bool startShowPassed; // Application.Run's first show, held back for --resident, has passed.
        private TcpListener launcher;
        /// <summary>
        /// 0 shows effects and presets, 1 effects only, 2 presets only; cycled by Tab and set from
        /// the options menu.
        /// </summary>
        private int scope;
        // Prevent an abandoned asynchronous catalog-read from closing the window after a
        // newer open or applying its results to stale layer selection.
        private int generation;
        /// <summary>
        /// Builds the collapsed 336x38 search bar; the heading, list and footer sit below it and
        /// LayoutPopup reveals them.
        /// </summary>
        internal ConsoleWindow()
        {
            Text = "Navy Console"; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            TopMost = true; BackColor = Background; ForeColor = Color.White;
            Font = new Font(NavyTheme.FontName, 9); ClientSize = new Size(336, 38);
            DoubleBuffered = true;
            heading.Text = "Effects"; heading.BackColor = NavyTheme.Surface; heading.ForeColor = NavyTheme.Muted;
            heading.Font = new Font(NavyTheme.FontName, 7); heading.Padding = new Padding(27, 1, 0, 0);
            heading.SetBounds(1, 38, 334, 17);
            search.BorderStyle = BorderStyle.None;
            search.BackColor = NavyTheme.Surface; search.ForeColor = NavyTheme.Text; search.Font = new Font(NavyTheme.FontName, 14);
            search.SetBounds(43, 8, 112, 24); results.SetBounds(1, 55, 334, 182); results.BorderStyle = BorderStyle.None;
            results.BackColor = Background;
            results.ForeColor = Color.White; results.DrawMode = DrawMode.OwnerDrawFixed;
            results.ItemHeight = 26; results.IntegralHeight = false; results.TabStop = false;
            results.DrawItem += DrawResult;
            results.SelectedIndexChanged += delegate { UpdateStar(); };
            results.DoubleClick += delegate { Apply(); };
            footer.SetBounds(9, 240, 318, 30); footer.Font = new Font(NavyTheme.FontName, 8); footer.ForeColor = NavyTheme.Muted;
            footer.Visible = false;
            // The footer's visibility follows its text and every text change relays out the popup,
            // so assigning footer.Text is enough to show or clear a status.
            footer.TextChanged += delegate { bool shown = !string.IsNullOrEmpty(footer.Text); footer.Visible = shown; LayoutPopup(); };
            Controls.AddRange(new Control[] { heading, search, results, footer });
            AddTool("camera", 158, "Capture current preview", delegate { CapturePreview(null); });
            AddTool("gallery", 195, "Open snapshot folder", delegate { OpenGallery(); });
            AddTool("export", 232, "Export current preview as PNG", delegate { ExportPreview(); });
            AddTool("settings", 269, "Settings / favorites", delegate { ShowOptions(); });
            AddTool("navy", 306, "Navy Console 0.6.1", delegate { ShowOptions(); });
            search.TextChanged += delegate { Filter(); };
            search.KeyDown += KeyPressed;
            results.KeyDown += KeyPressed;
            // Clicking elsewhere hides the popup, except during a capture or apply, or while a
            // menu or dialog holds focus.
            Deactivate += delegate { if (!busy && !menuOpen) Hide(); };
            // Every 150 ms, registers or drops the global hotkey depending on which process owns
            // the foreground.
            timer.Interval = 150; timer.Tick += delegate { UpdateHotkey(); };
            if (SmokePath == null) timer.Start();
            // Reading Handle creates the window now, so hotkey registration, posted messages and
            // BeginInvoke from the launcher thread all have a handle before the first show.
            IntPtr handle = Handle; // Create while explicitly hidden, never on first show.
            if (SmokePath == null) StartLauncher();
        }
        private void LayoutPopup()
        {
            // The heading and list appear only once text is typed; an empty search shows just the
            // bar.
            bool effects = search.Text.Length > 0; heading.Visible = results.Visible = effects;
            // One to seven rows of 26 px, e.g. 12 visible entries give 7 * 26 = 182 px, and zero
            // entries still reserve one row.
            results.Height = Math.Max(1, Math.Min(7, visible.Count)) * results.ItemHeight;
            footer.Top = effects ? results.Bottom + 5 : 42;
            // Height ends below the footer when it has text, below the list when searching, or
            // stays 38 for the bare bar.
            ClientSize = new Size(336, footer.Visible ? footer.Bottom + 5 : effects ? results.Bottom + 1 : 38);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints the bar strip, a one-pixel border, the magnifier glyph left of the text box,
            // and an accent dot beside the heading.
            base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush fill = new SolidBrush(NavyTheme.Surface)) g.FillRectangle(fill, 1, 1, Width - 2, 36);
            using (Pen outline = new Pen(NavyTheme.Border)) g.DrawRectangle(outline, 0, 0, Width - 1, Height - 1);
            using (Pen tool = new Pen(NavyTheme.Text, 2.5f)) { g.DrawEllipse(tool, 13, 10, 12, 12); g.DrawLine(tool, 24, 22, 31, 29); }
            if (heading.Visible) using (SolidBrush dot = new SolidBrush(Accent)) g.FillEllipse(dot, 16, 44, 5, 5);
        }
        private void AddTool(string icon, int x, string tip, Action action)
        {
            IconButton b = new IconButton { Icon = icon, TabStop = false, AccessibleName = tip, Cursor = Cursors.Hand };
            // x is the button's left edge on the bar; the last button is 28 px wide, the others 36
            // px.
            b.SetBounds(x, 2, icon == "navy" ? 28 : 36, 34); tips.SetToolTip(b, tip);
            // Clicks are ignored while a capture or apply is running or the catalog is still
            // loading.
            b.Click += delegate { if (!busy && !loading) action(); };
            Controls.Add(b);
        }

        private string GalleryFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Navy Console"); }
        }

        private void OpenGallery()
        {
            try
            {
                // Creates the folder first so the shell always has a target, then hides the popup;
                // any failure is shown in the footer.
                Directory.CreateDirectory(GalleryFolder);
                Process.Start("explorer.exe", "\"" + GalleryFolder + "\"");
                Hide();
            }
            catch (Exception ex) { footer.Text = ex.Message; }
        }

        private void ExportPreview()
        {
            // Held true for the modal dialog so Deactivate does not hide the popup behind it;
            // finally restores it and the focus.
            menuOpen = true;
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG image|*.png", FileName = "Navy-preview.png", InitialDirectory = GalleryFolder })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) CapturePreview(dialog.FileName);
                }
            }
            finally { menuOpen = false; search.Focus(); }
        }

        private void CapturePreview(string path)
        {
            // Capture needs a composition id from the last load, not merely an open popup.
            if (comp == 0) { footer.Text = "Open a composition to capture its preview."; return; }
            if (path == null)
            {
                Directory.CreateDirectory(GalleryFolder);
                // Without a chosen path, a timestamp including milliseconds names the file, so two
                // quick captures do not collide.
                path = Path.Combine(GalleryFolder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
            }
            // busy blocks the tools, Apply, Escape and reopening until the host replies; both
            // callbacks clear it.
            busy = true; footer.Text = "Saving current preview…";
            Work(delegate { return Command("render.saveCurrentPreview", Map("comp", comp, "path", path)); },
                delegate { busy = false; footer.Text = "Preview saved."; search.Focus(); },
                delegate(Exception error) { busy = false; footer.Text = error.Message; });
        }

        private void ShowOptions()
        {
            // A new menu is built on every open so the checked scope and favorite label match the
            // current state; Closed disposes it.
            ContextMenuStrip menu = new ContextMenuStrip { BackColor = NavyTheme.Surface, ForeColor = NavyTheme.Text, ShowImageMargin = false };
            // The foreach variable is new on each pass, so each handler sets its own scope value.
            foreach (int filter in new [] { 0, 1, 2 })
            {
                ToolStripMenuItem item = new ToolStripMenuItem(filter == 1 ? "Effects" : filter == 2 ? "Presets" : "Effects + presets");
                item.Checked = scope == filter;
                item.Click += delegate { scope = filter; Filter(); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            // Read once at build time; the favorite item's label and enabled state reflect the
            // selection when the menu opened.
            Entry selected = Selected();
            menu.Items.Add("Open AutoBeatMaker", null, delegate { OpenBeatMaker(); });
            menu.Items.Add("Open Effect Controls (categories)", null, delegate { Hide();
                Work(delegate { return Command("window.scriptPanel", Map("name", "Navy Effect Controls.jsx")); }, delegate { },
                    delegate(Exception error) { MessageBox.Show(error.Message, "Navy Effect Controls"); });
            });
            menu.Items.Add("Open Retime / Retime Pro", null, delegate { Hide();
                Work(delegate { return Command("window.scriptPanel", Map("name", "Navy Retime.jsx")); }, delegate { },
                    delegate(Exception error) { MessageBox.Show(error.Message, "Navy Retime"); });
            });
            ToolStripMenuItem fav = new ToolStripMenuItem((selected != null && IsFavorite(selected) ? "Remove favorite" : "Add favorite") + "    Ctrl+F");
            fav.Enabled = selected != null; fav.Click += delegate { ToggleFavorite(); }; menu.Items.Add(fav);
            // Recents are cleared in memory at once, an empty array is saved on a pool thread, and
            // the list is refiltered after the save.
            menu.Items.Add("Clear recent effects", null, delegate { recent.Clear();
                Work(delegate { SaveSetting("consoleRecent", new object[0]); return null; },
                    delegate { Filter(); }, delegate(Exception error) { footer.Text = error.Message; });
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Navy Console 0.6.1 · Ctrl+Space") { Enabled = false });
            // Keeps Deactivate from hiding the popup while the menu has focus; Closed resets it
            // and returns focus to the search box.
            menuOpen = true;
            menu.Closed += delegate { menuOpen = false; search.Focus(); menu.Dispose(); };
            menu.Show(this, new Point(220, 36));
        }

        protected override void SetVisibleCore(bool value)
        {
            // Application.Run's first show is swallowed when ShowOnStart is false (--resident);
            // the flag then lets later Show calls through. Trace: the first call, with value true,
            // passes false and sets the flag, and the next OpenConsole shows normally.
            base.SetVisibleCore(value && (ShowOnStart || startShowPassed));
            if (value) startShowPassed = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Deferred with BeginInvoke so the open runs after loading finishes and the message
            // loop is running.
            if (ShowOnStart) BeginInvoke(new Action(() => { if (BeatsOnStart) OpenBeatMaker(); else OpenConsole(); }));
        }

        private void OpenBeatMaker()
        {
            // Hides first, then asks the host to open the panel; success needs no further action,
            // and errors appear in a message box.
            Hide();
            Work(delegate { return Command("window.scriptPanel", Map("name", "AutoBeatMaker.jsx")); }, delegate { },
                delegate(Exception error) { MessageBox.Show(error.Message, "Navy AutoBeatMaker"); });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            // Tab cycles scope 0 to 1 to 2 and back to 0, then refilters.
            if (key == Keys.Tab) { scope = (scope + 1) % 3; Filter(); return true; }
            if (key == (Keys.F | Keys.Control)) { ToggleFavorite(); return true; }
            // Ctrl+Space also hides while the popup has focus, matching the global hotkey's
            // toggle.
            if (key == (Keys.Space | Keys.Control)) { Hide(); return true; }
            if (key == Keys.Escape) { if (!busy) Hide(); return true; }
            return base.ProcessCmdKey(ref msg, key);
        }

        protected override void WndProc(ref Message m)
        {
            // The global hotkey toggles the popup.
            if (m.Msg == Native.WM_HOTKEY) { if (Visible) Hide(); else OpenConsole(); return; }
            // Signal posts Port as wParam; only a positive value replaces the current port before
            // opening.
            if (m.Msg == ShowMessage) { if (m.WParam.ToInt32() > 0) Port = m.WParam.ToInt32(); OpenConsole(); return; }
            if (m.Msg == QuitMessage) { closing = true; Close(); return; }
            if (m.Msg == BeatsMessage) { OpenBeatMaker(); return; }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides, keeping the resident process alive; a real close needs
            // closing, set by quit requests or FinishSmoke, and then stops beat maker work.
            if (!closing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            NavyBeatMaker.StopAll();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                // Stopping the listener makes the pending accept on the launcher thread throw,
                // which ends that loop.
                if (launcher != null) launcher.Stop();
                if (hotkey) Native.UnregisterHotKey(Handle, 1);
            }
            base.Dispose(disposing);
        }

        private void StartLauncher()
        {
            // Fixed loopback port 9879 with a backlog of 4; if it cannot be bound the window runs
            // without it, and Signal falls back to window messages.
            try { launcher = new TcpListener(IPAddress.Loopback, 9879); launcher.Start(4); }
            catch { launcher = null; return; }
            // The accept loop runs on a pool thread and handles one connection at a time; an
            // exception, including the one after Stop, leaves the loop through the outer catch.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    while (!closing)
                    {
                        using (TcpClient client = launcher.AcceptTcpClient())
                        {
                            // 500 ms limits how long a silent client can hold the loop.
                            client.ReceiveTimeout = 500;
                            try
                            {
                                using (NetworkStream stream = client.GetStream())
                                {
                                    List<byte> raw = new List<byte>(); int data;
                                    while (raw.Count < 4096 && (data = stream.ReadByte()) >= 0 && data != 10) raw.Add((byte)data);
                                    string request = Encoding.ASCII.GetString(raw.ToArray()).Trim();
                                    // The beat maker sees each request first; if it handled it,
                                    // continue skips the UI commands and the using block still
                                    // disposes the client.
                                    if (NavyBeatMaker.Reply(request, stream)) { continue; }
                                    // Each UI command is marshalled to the UI thread with
                                    // BeginInvoke and the connection closes without a reply.
                                    if (request == "NAVY_QUIT")
                                        BeginInvoke(new Action(delegate { closing = true; Close(); }));
                                    else if (request == "NAVY_BEATS")
                                        BeginInvoke(new Action(OpenBeatMaker));
                                    else if (request == "NAVY_BOOST")
                                        BeginInvoke(new Action(delegate {
                                            try { Process.Start(new ProcessStartInfo(Path.Combine(Root, "NavyRenderBoost.exe")) { UseShellExecute = false }); }
                                            catch (Exception ex) { MessageBox.Show(ex.Message, "Navy Render Boost"); }
                                        }));
                                    else if (request == "NAVY_DISKRENDER")
                                        BeginInvoke(new Action(delegate {
                                            try { Process.Start(new ProcessStartInfo(Path.Combine(Root, "NavyDiskRender.exe")) { UseShellExecute = false }); }
                                            catch (Exception ex) { MessageBox.Show(ex.Message, "Navy Disk Render"); }
                                        }));
                                    else if (request == "NAVY_SHOW")
                                        BeginInvoke(new Action(OpenConsole));
                                    else if (request.StartsWith("NAVY_SHOW "))
                                    {
                                        int port;
                                        // "NAVY_SHOW " is 10 characters, so "NAVY_SHOW 9880"
                                        // yields 9880; non-numeric or out-of-range ports are
                                        // ignored.
                                        if (int.TryParse(request.Substring(10), out port) && port > 0 && port <= 65535)
                                            BeginInvoke(new Action(delegate { Port = port; OpenConsole(); }));
                                    }
                                }
                            }
                            catch {}
                        }
                    }
                } catch {}
            });
        }

        private void UpdateHotkey()
        {
            // A Win32 hotkey is process-wide; register it only while EffectCraft owns
            // the foreground, otherwise Ctrl+Space could steal the shortcut while inactive.
            bool effectcraft = Visible;
            if (!effectcraft) try {
                // Finds the process owning the foreground window; any failure, such as an exited
                // process, leaves the flag false.
                uint owner; Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out owner);
                using (Process p = Process.GetProcessById((int)owner))
                    effectcraft = string.Equals(p.ProcessName, "effectcraft", StringComparison.OrdinalIgnoreCase);
            } catch {}
            // Hotkey id 1 on this window, with MOD_NOREPEAT so holding the keys sends one message;
            // a failed registration leaves hotkey false and is retried on the next tick.
            if (effectcraft && !hotkey) hotkey = Native.RegisterHotKey(Handle, 1, Native.MOD_NOREPEAT | Native.MOD_CONTROL, (uint)Keys.Space);
            else if (!effectcraft && hotkey) { Native.UnregisterHotKey(Handle, 1); hotkey = false; }
        }

        /// <summary>
        /// Runs job on a pool thread and posts done or failed back to the UI thread; IsDisposed is
        /// checked on both threads so a closed window gets no callbacks, and the failure post is
        /// wrapped because BeginInvoke throws once the handle is gone.
        /// </summary>
        private void Work(Func<object> job, Action<object> done, Action<Exception> failed)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { object value = job(); if (!IsDisposed) BeginInvoke(new Action(delegate { if (!IsDisposed) done(value); })); }
                catch (Exception ex) { if (!IsDisposed) { try { BeginInvoke(new Action(delegate { if (!IsDisposed) failed(ex); })); } catch {} } }
            });
        }

        private void OpenConsole()
        {
            // Ignored during a capture or apply, so their completion is not discarded by a newer
            // generation.
            if (busy) return;
            int request = ++generation;
            // Each open resets scope and search text and blocks Apply and the tools until the
            // snapshot arrives.
            loading = true; scope = 0; search.Text = string.Empty;
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centers the popup on the cursor, 50 px above it, clamped 8 px inside the working
            // area of the screen under the cursor. Example: cursor x 100 on a screen whose area
            // starts at 0 gives 100 - 168 = -68, clamped to 8.
            Location = new Point(Math.Max(area.Left + 8, Math.Min(Cursor.Position.X - Width / 2, area.Right - Width - 8)),
                Math.Max(area.Top + 8, Math.Min(Cursor.Position.Y - 50, area.Bottom - Height - 8)));
            // Activate through Win32 so the keyboard focus ends up in the popup itself.
            Show(); Native.SetForegroundWindow(Handle); Activate(); search.Focus();
            footer.Text = "Connecting to EffectCraft…";
            Work(LoadCatalog, delegate(object data)
            {
                // Reopen/query can race with close/open. Ignore obsolete completions.
                if (request != generation) return;
                Snapshot snapshot = (Snapshot)data;
                // All catalog state is replaced at once from the snapshot, so layers and the
                // composition always come from the same load.
                catalog = snapshot.Entries; comp = snapshot.Comp; layers = snapshot.Layers;
                favorites = snapshot.Favorites; recent = snapshot.Recent;
                loading = false; Filter(); search.Focus();
                if (SmokePath != null) RunSmoke();
            }, delegate(Exception ex)
            {
                // A timed-out query can still arrive later; never let stale work overwrite
                // the result of a newer open or run its smoke checks after process exit.
                if (request != generation) return;
                // On failure the catalog and selection are emptied so capture and Apply stay
                // blocked until a successful reopen; the error replaces the connecting status.
                loading = false; comp = 0; layers = new long[0]; catalog.Clear(); Filter(); footer.Text = ex.Message;
                if (SmokePath != null) FinishSmoke(ex.Message);
            });
        }

        /// <summary>
        /// Runs on a pool thread and makes several host round trips (summary, effect list, user
        /// presets, favorites, recents) plus one local file read; any Command failure propagates to
        /// OpenConsole's failure callback.
        /// </summary>
        private Snapshot LoadCatalog()
        {
            object summary = Command("project.summary", Map());
            List<Entry> entries = new List<Entry>(); Dictionary<string, Entry> effects = new Dictionary<string, Entry>();
            foreach (object item in Items(Command("effect.list", Map())))
            {
                // Empty or repeated ids are skipped, so the first listing of an id wins and preset
                // lookups resolve to it.
                string id = Str(Get(item, "id")); if (id.Length == 0 || effects.ContainsKey(id)) continue;
                Entry e = new Entry { Id = id, Key = "effect:" + id, Name = Str(Get(item, "name")), Category = Str(Get(item, "category")) };
                foreach (object p in Items(Get(item, "params")))
                {
                    if (Str(Get(p, "type")) == "enum") e.Enums.Add(Str(Get(p, "id")));
                    // Only for the effect with this exact id, a parameter with id "expanded"
                    // causes the effect row itself to set it to true.
                    if (id == "xyz.dalrinor.ruby.shake" && Str(Get(p, "id")) == "expanded") e.Values["expanded"] = true;
                }
                entries.Add(e); effects[id] = e;
            }
            string path = Path.Combine(Root, "presets.json");
            // The serializer returns arrays as object[] or ArrayList and objects as dictionaries;
            // Items accepts either and yields nothing when the file is missing.
            IEnumerable<object> bundledRecords = File.Exists(path) ? Items(Json.DeserializeObject(File.ReadAllText(path))) : new object[0];
            IEnumerable<object> userRecords = Items(ReadSetting("userPresets", new object[0]));
            // Bundled presets are added before saved ones; a record whose effect is absent from
            // the list, or that has no name, is skipped.
            foreach (bool user in new [] { false, true })
            foreach (object record in user ? userRecords : bundledRecords)
            {
                string effectId = Str(Get(record, "effect")); string name = Str(Get(record, "name")); Entry effect;
                if (!effects.TryGetValue(effectId, out effect) || name.Length == 0) continue;
                // The preset reuses its effect's Enums set rather than copying it.
                entries.Add(new Entry { Id = effectId, Key = "preset:" + effectId + ":" + name, Name = name, Category = effect.Name + " / " + (user ? "Saved preset" : "Navy preset"),
                    Preset = !object.Equals(Get(record, "variant"), true), Variant = object.Equals(Get(record, "variant"), true),
                    UserPreset = user, Values = Obj(Get(record, "values")), Enums = effect.Enums });
            }
            // A missing activeComp yields 0, which later blocks Apply; layer ids are converted to
            // long for embedding in the script.
            return new Snapshot { Entries = entries, Comp = Get(summary, "activeComp") == null ? 0L : Convert.ToInt64(Get(summary, "activeComp")),
                Layers = Items(Get(summary, "selectedLayers")).Select(Convert.ToInt64).ToArray(),
                Favorites = Obj(ReadSetting("consoleFavorites", Map())), Recent = Items(ReadSetting("consoleRecent", new object[0])).Select(Str).ToList() };
        }

        private void Filter()
        {
            // Scores every entry, drops negatives and out-of-scope rows, then orders by score,
            // favorites first, earlier recents, and case-insensitive name. An empty query scores 0
            // for all, giving favorites, then recents, then alphabetical order.
            List<ScoredEntry<Entry,int>> ranked = catalog.Select(delegate(Entry e){ return new ScoredEntry<Entry,int>(e, Score(e, search.Text)); })
                .Where(delegate(ScoredEntry<Entry,int> x){ return x.Rank >= 0 && (scope == 0 || (scope == 1 ? !x.Entry.Preset : x.Entry.Preset)); })
                .OrderByDescending(delegate(ScoredEntry<Entry,int> x){ return x.Rank; }).ThenByDescending(delegate(ScoredEntry<Entry,int> x){ return IsFavorite(x.Entry); })
                .ThenBy(delegate(ScoredEntry<Entry,int> x){ int index = recent.IndexOf(x.Entry.Key); return index < 0 ? int.MaxValue : index; })
                .ThenBy(delegate(ScoredEntry<Entry,int> x){ return x.Entry.Name; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Only the top 30 are listed, and visible keeps their order for index lookups.
            visible = ranked.Take(30).Select(delegate(ScoredEntry<Entry,int> x){ return x.Entry; }).ToList();
            results.BeginUpdate(); results.Items.Clear();
            foreach (Entry entry in visible) results.Items.Add(entry.Key);
            // The first match is preselected so Enter applies it without moving the selection.
            if (visible.Count > 0) results.SelectedIndex = 0;
            results.EndUpdate(); UpdateStar();
            heading.Text = scope == 0 ? "Effects / Presets" : scope == 1 ? "Effects" : "Animation Presets";
            // While loading the footer keeps its connecting status; otherwise it shows the
            // no-match notice only for a non-empty query.
            if (!loading) footer.Text = search.Text.Length > 0 && visible.Count == 0 ? "No matching effects or presets." : "";
            LayoutPopup();
        }
        private Entry Selected() { int i = results.SelectedIndex; return i >= 0 && i < visible.Count ? visible[i] : null; }
        private bool IsFavorite(Entry e) { return favorites.ContainsKey(e.Key) && object.Equals(favorites[e.Key], true); }
        private void UpdateStar() { results.Invalidate(); }
        private void ToggleFavorite()
        {
            // Ignored while an operation or load is running, or with nothing selected.
            Entry e = Selected(); if (e == null || busy || loading) return;
            // A copy is serialized on the pool thread so later UI edits to favorites cannot change
            // what is saved.
            favorites[e.Key] = !IsFavorite(e); Dictionary<string,object> snapshot = new Dictionary<string,object>(favorites);
            // Refiltering is needed because favorites affect ordering and the star glyph.
            Filter();
            Work(delegate { SaveSetting("consoleFavorites", snapshot); return null; },
                delegate { }, delegate(Exception ex) { footer.Text = "Favorite was not saved: " + ex.Message; });
            search.Focus();
        }

        private void KeyPressed(object sender, KeyEventArgs e)
        {
            // Arrows typed in the search box move the list selection, clamped to the ends;
            // SuppressKeyPress keeps the caret from moving.
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
            {
                if (visible.Count > 0) results.SelectedIndex = Math.Max(0, Math.Min(visible.Count - 1, results.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1)));
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Apply(); }
        }

        private void Apply()
        {
            Entry effect = Selected();
            if (busy || loading || effect == null) return;
            // Layers are captured when the popup opens, so a selection made afterwards needs a
            // reopen.
            if (comp == 0 || layers.Length == 0) { footer.Text = "Select one or more layers, then open Navy Console again."; return; }
            busy = true; footer.Text = "Applying " + effect.Name + "…";
            Work(delegate
            {
                // The host runs the generated script; a reply without ok true is turned into an
                // IOException carrying the error message, which reaches the failure callback.
                object result = Command("script.run", Map("code", ApplyScript(effect, comp, layers), "name", "Navy Console"));
                if (!object.Equals(Get(result, "ok"), true))
                    throw new IOException(Str(Get(Get(result, "error"), "message")));
                // Moves the key to the front without duplicates and keeps 20, e.g. [a, b, c] after
                // applying b becomes [b, a, c].
                List<string> next = new List<string>(recent); next.Remove(effect.Key); next.Insert(0, effect.Key);
                recent = next.Take(20).ToList();
                // A failed settings save is ignored so a successful apply still reports success.
                try { SaveSetting("consoleRecent", recent.ToArray()); } catch {}
                return result;
            }, delegate { busy = false; Hide(); if (SmokePath != null) FinishSmoke(null); },
            delegate(Exception ex) { busy = false; footer.Text = ex.Message; search.Focus(); if (SmokePath != null) FinishSmoke(ex.Message); });
        }

        private void RunSmoke()
        {
            // Smoke sequence: type "glow", save a screenshot beside SmokePath, press Down and
            // record the index (1 requires at least two matches), press Up, then search "Impact
            // Shake" and expect that preset on top before pressing Enter.
            search.Text = "glow";
            using (Bitmap bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                bitmap.Save(Path.ChangeExtension(SmokePath, ".png"));
            }
            KeyPressed(search, new KeyEventArgs(Keys.Down));
            int before = results.SelectedIndex;
            KeyPressed(search, new KeyEventArgs(Keys.Up));
            search.Text = "Impact Shake";
            Entry selected = Selected();
            // Writes a state sidecar for inspection, whether or not the checks pass.
            File.WriteAllText(SmokePath + ".state", Json.Serialize(Map("catalog", catalog.Count, "down", before, "preset", selected == null ? "" : selected.Name, "selectedLayers", layers.Length)));
            if (selected == null || !selected.Preset || selected.Name != "Impact Shake" || before != 1)
            {
                FinishSmoke("Search or keyboard selection failed");
                return;
            }
            // Enter runs Apply, whose callbacks call FinishSmoke with the outcome.
            KeyPressed(search, new KeyEventArgs(Keys.Return));
        }

        private void FinishSmoke(string error)
        {
            // Writes ok and error as JSON, sets the exit code, and forces a real close through the
            // closing flag.
            File.WriteAllText(SmokePath, Json.Serialize(Map("ok", error == null, "error", error)));
            Environment.ExitCode = error == null ? 0 : 1;
            closing = true;
            Close();
        }

        private void DrawResult(object sender, DrawItemEventArgs e)
        {
            // The list holds keys only; drawing looks up the matching entry in visible.
            if (e.Index < 0 || e.Index >= visible.Count) return;
            Entry entry = visible[e.Index]; bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush brush = new SolidBrush(selected ? NavyTheme.SurfaceHover : Background)) e.Graphics.FillRectangle(brush, e.Bounds);
            // A selected row gets the hover fill plus a 2 px accent bar on its left edge.
            if (selected) using (SolidBrush indicator = new SolidBrush(Accent)) e.Graphics.FillRectangle(indicator, e.Bounds.X, e.Bounds.Y, 2, e.Bounds.Height);
            // Favorites show a star and other presets a diamond; plain effects that aren't
            // favorites show no glyph.
            if (entry.Preset || IsFavorite(entry)) TextRenderer.DrawText(e.Graphics, IsFavorite(entry) ? "★" : "◇", Font,
                new Rectangle(e.Bounds.X + 9, e.Bounds.Y + 5, 17, 18), Accent);
            // The name is ellipsized at the row end, and NoPrefix keeps "&" literal.
            TextRenderer.DrawText(e.Graphics, entry.Name, Font, new Rectangle(e.Bounds.X + 34, e.Bounds.Y + 5, e.Bounds.Width - 47, 19), NavyTheme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        private sealed class IconButton : Button
        {
            internal string Icon;
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; 
                // Hover is judged from the cursor position at paint time rather than from mouse
                // events.
                g.Clear(ClientRectangle.Contains(PointToClient(Cursor.Position)) ? NavyTheme.SurfaceHover : NavyTheme.Surface);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Icon == "navy" ? Accent : NavyTheme.Muted, 1.6f))
                using (SolidBrush fill = new SolidBrush(pen.Color))
                {
                    if (Icon == "camera")
                    {
                        g.DrawRectangle(pen, 10, 12, 15, 10); g.DrawEllipse(pen, 15, 14, 6, 6); g.DrawLine(pen, 14, 10, 21, 10);
                    }
                    else if (Icon == "gallery")
                    {
                        g.DrawRectangle(pen, 11, 12, 14, 11);
                        g.FillRectangle(fill, 8, 12, 2, 3); g.FillRectangle(fill, 8, 17, 2, 3);
                        g.FillPolygon(fill, new[] { new Point(12, 21), new Point(17, 16), new Point(20, 19), new Point(23, 16), new Point(24, 21) });
                    }
                    else if (Icon == "export")
                    {
                        g.DrawLine(pen, 18, 10, 18, 21);
                        g.DrawLines(pen, new[] { new Point(14, 17), new Point(18, 21), new Point(22, 17) });
                        g.DrawLines(pen, new[] { new Point(11, 22), new Point(11, 25), new Point(25, 25), new Point(25, 22) });
                    }
                    else if (Icon == "settings")
                    {
                        // Eight spokes at 45-degree steps, from radius 5 to 8 around (18, 17),
                        // then the gear rings.
                        for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(pen, 18 + (float)Math.Cos(a) * 5, 17 + (float)Math.Sin(a) * 5,
                            18 + (float)Math.Cos(a) * 8, 17 + (float)Math.Sin(a) * 8); }
                        g.DrawEllipse(pen, 12, 11, 12, 12); g.DrawEllipse(pen, 16, 15, 4, 4);
                    }
                    else { g.DrawPolygon(pen, new[] { new Point(9, 12), new Point(25, 8), new Point(23, 26) }); g.DrawLines(pen, new[] { new Point(12, 14), new Point(21, 22), new Point(21, 12), new Point(12, 14) }); }
                }
            }
        }

        /// <summary>
        /// Result of one catalog load, handed from the pool thread to the UI callback in
        /// OpenConsole.
        /// </summary>
        private sealed class Snapshot
        {
            internal List<Entry> Entries;
            internal long Comp;
            internal long[] Layers;
            internal Dictionary<string, object> Favorites;
            internal List<string> Recent;
        }
    }

    /// <summary>
    /// A new serializer on every access, with a 4 MiB limit matching the reply cap in Request.
    /// </summary>
    internal static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; } }
    /// <summary>
    /// Null or non-dictionary values become an empty dictionary, so chained Get calls on missing
    /// data return null instead of throwing.
    /// </summary>
    internal static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    /// <summary>
    /// Accepts object[] or ArrayList; anything else, including null, yields an empty sequence.
    /// </summary>
    internal static IEnumerable<object> Items(object value) { object[] a = value as object[]; return a ?? ((value as ArrayList) == null ? new object[0] : ((ArrayList)value).ToArray()); }
    internal static object Get(object value, string key) { object item; return Obj(value).TryGetValue(key, out item) ? item : null; }
    internal static string Str(object value) { return value == null ? "" : Convert.ToString(value); }
    /// <summary>
    /// Builds a dictionary from alternating keys and values, e.g. Map("comp", 5, "path", p) gives
    /// {comp: 5, path: p}.
    /// </summary>
    internal static Dictionary<string, object> Map(params object[] pairs)
    { Dictionary<string, object> map = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1]; return map; }
    /// <summary>
    /// One request per connection: connect to the loopback Port within 1.8 s, send one JSON line
    /// {id, method, params}, read one reply line, and return its result or throw its error.
    /// </summary>
    internal static object Request(string method, object parameters, int receiveTimeout = 8000)
    {
        using (TcpClient client = new TcpClient())
        {
            IAsyncResult connecting = client.BeginConnect(IPAddress.Loopback, Port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(1800)) throw new IOException("EffectCraft is not connected. Start it with --control " + Port + ".");
            client.EndConnect(connecting); client.ReceiveTimeout = receiveTimeout; client.SendTimeout = 3000;
            using (NetworkStream stream = client.GetStream())
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                // The writer leaves the stream open (the final true) and writes UTF-8 without a
                // BOM, so the reply can still be read on the same stream.
                writer.WriteLine(Json.Serialize(Map("id", 1, "method", method, "params", parameters))); writer.Flush();
                string line = reader.ReadLine();
                // An empty stream gives a null line; lines over 4 MiB are rejected before
                // deserializing.
                if (line == null || line.Length > 4 * 1024 * 1024) throw new IOException("EffectCraft returned an invalid reply.");
                Dictionary<string, object> reply = Obj(Json.DeserializeObject(line));
                // Any reply whose ok is not exactly true throws, with the error value as the
                // message.
                if (!object.Equals(Get(reply, "ok"), true)) throw new IOException(Str(Get(reply, "error")));
                return Get(reply, "result");
            }
        }
    }
    /// <summary>
    /// Every host command goes through the engine.execute method with its own id and parameters.
    /// </summary>
    internal static object Command(string id, object parameters, int receiveTimeout = 8000) { return Request("engine.execute", Map("command", id, "params", parameters), receiveTimeout); }
    internal static object ReadSetting(string key, object fallback)
    {
        // A failing Command throws before the try and reaches the caller; only a missing or
        // unparsable value falls back.
        object r = Command("script.settings.get", Map("section", "Navy", "key", key), 8000);
        // Values are stored as JSON text in the "Navy" section, so they are parsed again here.
        try { if (object.Equals(Get(r, "have"), true)) return Json.DeserializeObject(Str(Get(r, "value"))); }
        catch {} return fallback;
    }
    /// <summary>
    /// The value is serialized to a string first, matching the second parse in ReadSetting.
    /// </summary>
    internal static void SaveSetting(string key, object value) { Command("script.settings.save", Map("section", "Navy", "key", key, "value", Json.Serialize(value)), 8000); }
    /// <summary>
    /// Lowercases and keeps letters and digits only, e.g. "N_Glow" becomes "nglow".
    /// </summary>
    internal static string Normalize(string text) { return new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }
    /// <summary>
    /// Ranks a query in tiers: exact 10000, prefix 8000 minus length, name substring about 6000,
    /// category text about 4000, in-order letters about 2000, otherwise -1; an empty query scores
    /// 0.
    /// </summary>
    internal static int Score(Entry e, string query)
    {
        // A case-sensitive "R_" or "N_" prefix is dropped for exact and prefix matches, so
        // "N_Glow" with "glow" scores 10000.
        string q = Normalize(query), name = Normalize(e.Name), stripped = Normalize(e.Name.StartsWith("R_") || e.Name.StartsWith("N_") ? e.Name.Substring(2) : e.Name);
        if (q.Length == 0) return 0; if (stripped == q || name == q) return 10000; if (stripped.StartsWith(q)) return 8000 - stripped.Length;
        if (name.Contains(q)) return 6000 - name.IndexOf(q) * 10 - name.Length; if (e.Search.Contains(q)) return 4000 - e.Search.IndexOf(q);
        // Letters must appear in order. Example "gsblur" in "gaussianblur" matches at 0, 3, 8, 9,
        // 10, 11; gaps 2 + 4 = 6 give 2000 - 48 - 12 = 1940.
        int cursor = 0, gaps = 0, previous = -1; foreach (char c in q) { int i = name.IndexOf(c, cursor); if (i < 0) return -1; if (previous >= 0) gaps += i - previous - 1; previous = i; cursor = i + 1; }
        return 2000 - gaps * 8 - name.Length;
    }
    internal static string ApplyScript(Entry e, long comp, long[] layers)
    {
        // The copy keeps the enum shift from changing the entry's stored values.
        Dictionary<string,object> values = new Dictionary<string,object>(e.Values);
        // Non-user presets shift enum values up by one, e.g. 3 becomes 4; user presets are used as
        // stored.
        if (!e.UserPreset) foreach (string id in e.Enums) if (values.ContainsKey(id)) values[id] = Convert.ToDouble(values[id]) + 1;
        // The script checks the active composition id, resolves every layer id, and adds the
        // effect to each layer inside one undo group; any error after adding an effect triggers an
        // undo and rethrow, and it returns the count added.
        return "(function(){var cid=" + comp + ",ids=" + Json.Serialize(layers) + ",values=" + Json.Serialize(values) + ",effect=" + Json.Serialize(e.Id) + ";" +
            "var c=app.project.activeItem;if(!c||c.id!==cid)throw new Error('The active composition changed. Open Navy Console again.');" +
            "var layers=[];for(var n=0;n<ids.length;n++){var l=null;for(var j=1;j<=c.numLayers;j++)if(c.layer(j).id===ids[n])l=c.layer(j);" +
            "if(!l||l.locked||!l.property('ADBE Effect Parade'))throw new Error('Select unlocked image or text layers.');layers.push(l);}" +
            "var count=0,error=null;app.beginUndoGroup(" + Json.Serialize("Navy Console: " + e.Name) + ");try{for(var i=0;i<layers.length;i++){var fx=layers[i].property('ADBE Effect Parade').addProperty(effect);count++;" +
            (e.Variant ? "fx.name=" + Json.Serialize(e.Name) + ";" : "") +
            "for(var k in values)if(values.hasOwnProperty(k)){var p=fx.property(k);if(!p)throw new Error('Unknown preset parameter: '+k);p.setValue(values[k]);}}}catch(e){error=e;}finally{app.endUndoGroup();}if(error){if(count>0)app.run('edit.undo',{});throw error;}return count;})()";
    }

    /// <summary>
    /// Checks scoring and script generation without a host, writes the results as a name-to-bool
    /// map, and sets exit code 1 if any is false; the plans sidecar is written for inspection only.
    /// </summary>
    internal static void SelfTest(string path)
    {
        Dictionary<string, bool> r = new Dictionary<string, bool>();
        Entry e = new Entry { Name = "N_Glow", Category = "Lighting", Id = "glow" };
        r["exactAlias"] = Score(e, "glow") == 10000; r["fuzzy"] = Score(new Entry { Name = "Gaussian Blur", Category = "Blur" }, "gsblur") > 0;
        r["noMatch"] = Score(e, "xyz") == -1; r["category"] = Score(e, "lighting") > 0; r["empty"] = Score(e, "") == 0;
        Entry preset = new Entry { Name = "Impact Shake", Id = "shake", Preset = true }; preset.Values["wrap"] = 3; preset.Enums.Add("wrap");
        string plan = ApplyScript(preset, 1, new long[] { 7, 8 }); r["presetEnumConversion"] = plan.Contains("\"wrap\":4"); r["multiLayer"] = plan.Contains("ids=[7,8]");
        r["rollback"] = plan.Contains("if(count>0)app.run('edit.undo',{})");
        preset.UserPreset = true; r["userPresetAlreadyJSX"] = ApplyScript(preset, 1, new long[] { 7 }).Contains("\"wrap\":3");
        File.WriteAllText(path, Json.Serialize(r));
        Entry boost = new Entry { Name = "N_JpegDamage", Id = "xyz.dalrinor.ruby.mosaic", Variant = true };
        boost.Enums.Add("variant"); boost.Values["variant"] = 1; boost.Values["quality"] = 20;
        preset.UserPreset = false;
        preset.Id = "xyz.dalrinor.ruby.shake"; preset.Values["amount"] = 24;
        Entry invalid = new Entry { Name = "Invalid test", Id = preset.Id };
        invalid.Values["unknownParameter"] = 1;
        string sidecar = Path.ChangeExtension(path, ".plans.json");
        File.WriteAllText(sidecar, Json.Serialize(Map(
            "variant", ApplyScript(boost, 1, new long[] { 7 }),
            "preset", ApplyScript(preset, 1, new long[] { 7, 8 }),
            "invalid", ApplyScript(invalid, 1, new long[] { 7, 8 }))));
        if (r.Values.Any(delegate(bool v) { return !v; })) Environment.ExitCode = 1;
    }

    [STAThread] internal static void Main(string[] args)
    {
        try
        {
            // Arguments are read in order; --self-test and --beat-service-test return at once, and
            // the port check below runs only otherwise.
            for (int i = 0; i < args.Length; i++)
            {
                // A non-numeric port makes int.Parse throw, which the outer catch reports as a
                // message box with exit code 1.
                if (args[i] == "--port" && i + 1 < args.Length) Port = int.Parse(args[++i]);
                if (args[i] == "--self-test" && i + 1 < args.Length) { SelfTest(args[++i]); return; }
                if (args[i] == "--beat-service-test" && i + 1 < args.Length) { NavyBeatMaker.ServeTest(int.Parse(args[++i])); return; }
                if (args[i] == "--ui-test" && i + 1 < args.Length) SmokePath = args[++i];
            }
            if (Port < 1 || Port > 65535) throw new ArgumentException("Invalid control port.");
            // UI tests must run against a host on a port other than the default.
            if (SmokePath != null && Port == 9877) throw new ArgumentException("UI tests require a separate test port.");
            string identity = Environment.UserName;
            bool created;
            // The mutex name is per user, with a separate name in test mode so a test instance can
            // run beside a normal one; it is held for the whole Run.
            using (new Mutex(true, "Local\\caldeZa.Navy.Console." + identity + (SmokePath == null ? "" : ".test"), out created))
            {
                // --quit only signals the running instance and exits, never opening a window.
                if (args.Contains("--quit")) { Signal(QuitMessage); return; }
                // A later launch forwards show or beats to the owner and exits; with --resident it
                // exits silently.
                if (!created) { if (!args.Contains("--resident")) Signal(args.Contains("--beats") ? BeatsMessage : ShowMessage); return; }
                Native.SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                using (ConsoleWindow window = new ConsoleWindow()) { window.BeatsOnStart = args.Contains("--beats"); window.ShowOnStart = !args.Contains("--resident"); Application.Run(window); }
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Navy Console", MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 1; }
    }

    /// <summary>
    /// Tries a TCP line to the launcher first (500 ms to connect), then falls back to the window
    /// titled "Navy Console". The message is posted only if that window's process runs this same
    /// executable path.
    /// </summary>
    private static void Signal(uint message)
    {
        IAsyncResult connecting;
        try
        {
            using (TcpClient client = new TcpClient())
            {
                connecting = client.BeginConnect(IPAddress.Loopback, 9879, null, null);
                // Quit maps to NAVY_QUIT and beats to NAVY_BEATS; any other message sends
                // NAVY_SHOW with this process's port.
                if (connecting.AsyncWaitHandle.WaitOne(500)) { client.EndConnect(connecting); using (StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false))) { writer.WriteLine(message == QuitMessage ? "NAVY_QUIT" : (message == BeatsMessage ? "NAVY_BEATS" : "NAVY_SHOW " + Port)); writer.Flush(); } return; }
            }
        }
        catch {}
        IntPtr h = Native.FindWindow(null, "Navy Console"); if (h == IntPtr.Zero) return;
        uint pid; Native.GetWindowThreadProcessId(h, out pid);
        // Reading another process's MainModule can throw, and that case is caught.
        try { using (Process p = Process.GetProcessById((int)pid))
            if (string.Equals(p.MainModule.FileName, System.Reflection.Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) Native.PostMessage(h, message, (IntPtr)Port, IntPtr.Zero); }
        catch {}
    }

    /// <summary>
    /// user32 imports for the hotkey, foreground checks, registered messages and cross-process
    /// posting.
    /// </summary>
    internal static class Native
    {
        internal const uint WM_HOTKEY = 0x0312, MOD_CONTROL = 2, MOD_NOREPEAT = 0x4000;
        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindow(string className, string windowName);
    }
}
