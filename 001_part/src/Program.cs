/*
 * Installs, opens and uninstalls a per-user desktop program whose files ship as a zip payload
 * embedded in this executable. Main picks a mode from the first argument: "--open" checks the
 * installed files against a signed manifest and starts the bundled pythonw client; "--uninstall"
 * asks for confirmation, copies this executable to the temp folder and starts that copy as
 * "--uninstall-worker"; no argument shows a location dialog, then installs or upgrades. Install
 * and uninstall run under a named session mutex, so two installer runs never touch files at once.
 * File writes and deletes follow the payload's entry list or the manifest, and ProgramFile keeps
 * every such path inside App or Runtime. The chosen folder is stored under the current user's
 * Uninstall registry key, which later runs read back through InstalledPath.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// Used as the caption of every message box, the registry DisplayName, the desktop shortcut
    /// name and the marker file's content.
    /// </summary>
    const string Name = "直播中控助手";
    /// <summary>
    /// Lives under HKEY_CURRENT_USER, so no elevation is needed. Its InstallLocation value is the
    /// single record of where the program is installed.
    /// </summary>
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LiveControlDesktop";
    /// <summary>
    /// A copy of this installer placed in the install root. The uninstall string and the desktop
    /// shortcut both point at it.
    /// </summary>
    const string Launcher = "LiveControlDesktop.exe";
    /// <summary>
    /// The client is detected only by the existence of this named mutex. EnsureClientClosed also
    /// derives the ".UpgradeExit" event name from it.
    /// </summary>
    const string ClientMutex = @"Local\LiveControlDesktop.GUI";
    /// <summary>
    /// Written by Install. Remove refuses to uninstall a folder without it, and ValidateLocation
    /// accepts a folder that has it as an earlier install.
    /// </summary>
    const string Marker = ".livecontrol-install";
    /// <summary>
    /// Suggested location when nothing is registered. An unregistered install found directly here
    /// is treated as a previous install. Subfolders of it are rejected as targets.
    /// </summary>
    static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveControlDesktop");

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            Application.EnableVisualStyles();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string installer = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string mode = args.Length == 0 ? "" : args[0];
            // Opening skips the installer mutex, so the shortcut works even while an install or
            // uninstall holds it.
            if (mode == "--open") { Open(installer); return 0; }
            // The "Local\" prefix scopes the mutex to the current session.
            using (Mutex mutex = new Mutex(false, @"Local\LiveControlDesktop.Install"))
            {
                // An abandoned mutex means an earlier installer ended while holding it. Ownership
                // still passes to this process, so it carries on.
                try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
                try
                {
                    // args[1] is the folder passed by the "--uninstall" run and args[2] is that
                    // run's process id. The folder must still match the registry, or nothing is
                    // removed.
                    if (mode == "--uninstall-worker")
                    {
                        string target = InstalledPath();
                        if (target == null || !SamePath(target, args[1])) throw new InvalidOperationException("无法确认安装位置。");
                        EnsureClientClosed(target);
                        // The launching process is the installed launcher itself, and its file
                        // cannot be deleted while it runs. GetProcessById throws ArgumentException
                        // when that process has already exited, which is fine here.
                        try
                        {
                            using (Process parent = Process.GetProcessById(int.Parse(args[2])))
                                if (!parent.WaitForExit(10000)) throw new IOException("卸载启动程序仍在运行。");
                        }
                        catch (ArgumentException) { }
                        Remove(target, desktop);
                        // With false, a key that is already gone does not throw.
                        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
                        MessageBox.Show("已卸载程序。百应登录缓存和话术设置已保留。", Name);
                    }
                    else if (mode == "--uninstall")
                    {
                        string target = InstalledPath();
                        // Uninstall is only accepted when this executable runs from the registered
                        // folder, that is, as the installed launcher.
                        if (target == null || !SamePath(target, installer)) throw new InvalidOperationException("无法确认安装位置。");
                        if (MessageBox.Show("卸载直播中控助手？百应登录缓存和话术设置会保留。", Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // A uniquely named copy in the temp folder can delete the install
                            // folder's launcher, which this running process cannot do to itself.
                            string worker = Path.Combine(Path.GetTempPath(), "LiveControlRemove-" + Guid.NewGuid() + ".exe");
                            File.Copy(Assembly.GetExecutingAssembly().Location, worker);
                            // The worker blocks on the install mutex until this process releases
                            // it in the finally below. It then waits for this process id to exit.
                            Process.Start(new ProcessStartInfo(worker, "--uninstall-worker " + Quote(target) + " " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                        }
                    }
                    else
                    {
                        // Returns a normalized full path, or null when the dialog is cancelled.
                        string selected = ChooseLocation(InstalledPath() ?? DataRoot);
                        if (selected == null) return 0;
                        string previous = InstalledPath();
                        if (previous == null && File.Exists(Path.Combine(DataRoot, Launcher))) previous = DataRoot;
                        ValidateLocation(selected, previous);
                        // The payload hash and the manifest signature are checked before the
                        // client is closed. A damaged package therefore fails without stopping a
                        // running client.
                        using (VerifiedPayload()) { }
                        Manifest();
                        // When nothing was installed before, the selected folder is used as the
                        // root for finding the client process.
                        EnsureClientClosed(previous ?? selected);
                        Install(selected, desktop);
                        Register(selected);
                        // When moving to a new folder, the old files are removed without requiring
                        // the marker, since a legacy install in DataRoot has none. A failure there
                        // is only reported, because the new copy is already installed and
                        // registered.
                        if (previous != null && !SamePath(previous, selected))
                        {
                            try { Remove(previous, desktop, false); }
                            catch (IOException)
                            {
                                MessageBox.Show("新版已安装。旧目录中有文件正在使用，请稍后手动清理旧程序文件。", Name);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                MessageBox.Show("新版已安装。旧目录中有文件无法移除，请稍后手动清理旧程序文件。", Name);
                            }
                        }
                        // Open verifies the new files again before launching.
                        Open(selected);
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            return 0;
        }
        catch (Exception exc)
        {
            // Every failure, including the messages thrown above, ends here and gives exit code 1.
            MessageBox.Show(exc.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// The handle is closed at once, because a named mutex exists as long as any handle is open.
    /// Keeping it would make the client look as if it were still running.
    /// </summary>
    static bool ClientRunning(string mutexName)
    {
        Mutex mutex;
        if (!Mutex.TryOpenExisting(mutexName, out mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// First asks the client to exit through an event. Failing that, it kills the client's pythonw.
    /// It then waits for the mutex to disappear and for the dashboard process to exit, and throws
    /// if either stays.
    /// </summary>
    static void EnsureClientClosed(string root, string mutexName = ClientMutex)
    {
        if (!ClientRunning(mutexName)) return;
        EventWaitHandle evt;
        // A client that exposes this event can close itself in an orderly way.
        if (EventWaitHandle.TryOpenExisting(mutexName + ".UpgradeExit", out evt))
        {
            using (evt) evt.Set();
        }
        else
        {
            // Fallback: look for pythonw started from this root's Runtime folder in the current
            // session.
            string launcher = Path.Combine(root, "Runtime", "pythonw.exe");
            var processes = new List<Process>();
            int sessionId = Process.GetCurrentProcess().SessionId;
            try
            {
                foreach (Process process in Process.GetProcessesByName("pythonw"))
                {
                    // Reading MainModule can throw for processes this one cannot inspect. Those
                    // are skipped and disposed, so the list only keeps matches.
                    try { if (process.SessionId == sessionId && SamePath(process.MainModule.FileName, launcher)) { processes.Add(process); continue; } }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    process.Dispose();
                }
                // A kill happens only for exactly one match. With two matching clients nothing is
                // killed, the wait below runs for the full 20 seconds and then throws.
                if (processes.Count == 1 && !processes[0].HasExited) { processes[0].Kill(); processes[0].WaitForExit(8000); }
            }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
        // Polls every 120 ms for up to 20 seconds.
        var waiting = Stopwatch.StartNew();
        while (ClientRunning(mutexName) && waiting.ElapsedMilliseconds < 20000) Thread.Sleep(120);
        if (ClientRunning(mutexName)) throw new IOException("安装程序未能确认旧版已退出。程序文件尚未替换，请重试。");
        // The dashboard from this root may still hold files after the client exits, so each one
        // gets up to 5 seconds.
        string dashboard = Path.Combine(root, "App", "DashboardView.exe");
        foreach (Process process in Process.GetProcessesByName("DashboardView"))
            using (process)
                try { if (SamePath(process.MainModule.FileName, dashboard) && !process.WaitForExit(5000)) throw new IOException("旧版界面仍在释放文件，请稍后重试。"); }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
    }

    /// <summary>
    /// Builds a fixed-size dialog with a drawn brand panel, a path box, a folder picker and install
    /// and cancel buttons.
    /// </summary>
    static string ChooseLocation(string initial)
    {
        using (Form form = new Form
        {
            Text = Name + " · Studio Pro",
            ClientSize = new Size(700, 340),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 9),
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location)
        })
        using (FolderBrowserDialog picker = new FolderBrowserDialog { Description = "请选择安装位置", ShowNewFolderButton = true })
        {
            var brand = new Panel { Location = new Point(0, 0), Size = new Size(226, 340) };
            // Painted on each repaint rather than stored as an image: gradient, window icon and
            // two text blocks.
            brand.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var brush = new LinearGradientBrush(brand.ClientRectangle, Color.FromArgb(19, 17, 60), Color.FromArgb(42, 31, 92), 32F))
                    e.Graphics.FillRectangle(brush, brand.ClientRectangle);
                if (form.Icon != null) e.Graphics.DrawIcon(form.Icon, new Rectangle(24, 30, 44, 44));
                using (Font font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold))
                    e.Graphics.DrawString("让 AI 赋能\n每一场直播", font, Brushes.White, 23, 109);
                e.Graphics.DrawString("STUDIO PRO  /  v4.2.2", form.Font, Brushes.Lavender, 25, 286);
            };
            var title = new Label { Text = "安装直播中控助手", AutoSize = true, Location = new Point(249, 31), Font = new Font("Microsoft YaHei UI", 19, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };
            var subtitle = new Label { Text = "请选择程序安装位置。百应登录和话术资料将保留。", AutoSize = true, Location = new Point(253, 78) };
            var label = new Label { Text = "安装位置", AutoSize = true, Location = new Point(253, 124) };
            var path = new TextBox { Text = initial, Location = new Point(253, 149), Width = 326 };
            Button browse = StudioButton("浏览…", new Point(587, 145), 86, false);
            Button install = StudioButton("安装并打开", new Point(542, 278), 131, true);
            Button cancel = StudioButton("取消", new Point(445, 278), 86, false);
            cancel.DialogResult = DialogResult.Cancel;
            var warning = new Label { Text = "覆盖安装会自动退出旧版助手。请先保存正在编辑的内容。", Location = new Point(253, 195), Size = new Size(420, 49), ForeColor = Color.FromArgb(100, 116, 139), BackColor = Color.FromArgb(248, 250, 252) };
            // The picker opens at the typed folder if it exists, otherwise at the initial
            // suggestion.
            browse.Click += delegate { picker.SelectedPath = Directory.Exists(path.Text) ? path.Text : initial; if (picker.ShowDialog(form) == DialogResult.OK) path.Text = picker.SelectedPath; };
            install.Click += delegate
            {
                // Only a rooted path is required here. ValidateLocation applies the remaining
                // rules after the dialog closes. Setting DialogResult closes the modal form.
                if (!Path.IsPathRooted(path.Text.Trim())) MessageBox.Show(form, "请输入完整的本地安装路径。", Name);
                else form.DialogResult = DialogResult.OK;
            };
            form.Controls.AddRange(new Control[] { brand, title, subtitle, label, path, browse, warning, install, cancel });
            form.AcceptButton = install;
            form.CancelButton = cancel;
            return form.ShowDialog() == DialogResult.OK ? Normalize(path.Text.Trim()) : null;
        }
    }

    /// <summary>
    /// Creates a flat button 38 pixels high, clipped to a rounded rectangle. The primary button is
    /// drawn blue and the others light grey.
    /// </summary>
    static Button StudioButton(string text, Point point, int width, bool primary)
    {
        var button = new Button
        {
            Text = text,
            Location = point,
            Size = new Size(width, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.FromArgb(241, 245, 249),
            ForeColor = primary ? Color.White : Color.FromArgb(51, 65, 85),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        using (GraphicsPath shape = new GraphicsPath())
        {
            // Each corner is a 16-pixel arc, so the radius is 8. For width 86: right = 70, and
            // bottom = 38 - 16 = 22.
            int right = width - 16, bottom = 22;
            shape.AddArc(0, 0, 16, 16, 180, 90);
            shape.AddArc(right, 0, 16, 16, 270, 90);
            shape.AddArc(right, bottom, 16, 16, 0, 90);
            shape.AddArc(0, bottom, 16, 16, 90, 90);
            shape.CloseFigure();
            button.Region = new Region(shape);
        }
        return button;
    }
    /// <summary>
    /// Trimming the separator makes "C:\A\" equal "C:\A". A drive root "C:\" becomes "C:", which
    /// ValidateLocation rejects by length.
    /// </summary>
    static string Normalize(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
    /// <summary>
    /// Case-insensitive, like Windows paths.
    /// </summary>
    static bool SamePath(string a, string b) { return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Keeps paths that contain spaces together as one command-line argument.
    /// </summary>
    static string Quote(string value) { return "\"" + value + "\""; }
    /// <summary>
    /// Accepts a local, separate folder that is either the previous location, a marked install, or
    /// free of the program's own folders and launcher.
    /// </summary>
    static void ValidateLocation(string root, string previous)
    {
        // Rejects paths under 4 characters, such as "C:", as well as UNC paths and subfolders of
        // DataRoot. DataRoot itself passes, since only paths with its separator-suffixed prefix
        // match.
        if (root.Length < 4 || root.StartsWith(@"\\") || root.StartsWith(DataRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请选择本地磁盘上的独立安装文件夹。");
        // Reinstalling into a known install skips the check for existing program files.
        if ((previous != null && SamePath(root, previous)) || File.Exists(Path.Combine(root, Marker))) return;
        if (Directory.Exists(Path.Combine(root, "App")) || Directory.Exists(Path.Combine(root, "Runtime")) || File.Exists(Path.Combine(root, Launcher)))
            throw new InvalidOperationException("这个位置已有同名程序文件，请选择一个空文件夹。");
    }
    /// <summary>
    /// Returns null when the key or the value is missing, or when the value is not a string.
    /// </summary>
    static string InstalledPath()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            return key == null ? null : key.GetValue("InstallLocation") as string;
    }
    /// <summary>
    /// Writes the Uninstall entry. NoModify and NoRepair leave only Uninstall offered in the
    /// Windows program list.
    /// </summary>
    static void Register(string root)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName", Name);
            key.SetValue("DisplayVersion", "4.2.2");
            key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", Quote(Path.Combine(root, Launcher)) + ",0");
            key.SetValue("UninstallString", Quote(Path.Combine(root, Launcher)) + " --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }
    static void Open(string root)
    {
        // A missing, extra or changed file stops the launch with an exception.
        VerifyInstallation(root);
        // -I runs Python in isolated mode, which leaves the working directory off sys.path, hence
        // the explicit insert of '.'. -B stops bytecode from being written. client.pyc runs as
        // __main__ from App.
        var start = new ProcessStartInfo(Path.Combine(root, "Runtime", "pythonw.exe"), "-I -B -c \"import sys,runpy;sys.path.insert(0,'.');runpy.run_path('client.pyc',run_name='__main__')\"")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.Combine(root, "App")
        };
        Process.Start(start);
    }
    /// <summary>
    /// Resolves a payload-relative path and requires it to lie under root\App or root\Runtime. For
    /// example, "App/../x" resolves to root\x and throws. Root must already be a full normalized
    /// path for the prefix test to work.
    /// </summary>
    static string ProgramFile(string root, string relative)
    {
        string target = Path.GetFullPath(Path.Combine(root, relative));
        if (!target.StartsWith(Path.Combine(root, "App") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !target.StartsWith(Path.Combine(root, "Runtime") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("安装包中存在无效路径。");
        }
        return target;
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, the same format the manifest uses.
    /// </summary>
    static string Hash(Stream stream)
    {
        using (SHA256 digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Hashing reads to the end, so the stream is rewound before the caller gets it. The caller
    /// owns and disposes the stream; on failure it is disposed here.
    /// </summary>
    static Stream VerifiedResource(string name, string expected)
    {
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        try
        {
            if (stream == null || !string.Equals(Hash(stream), expected, StringComparison.Ordinal))
                throw new InvalidDataException("安装包完整性校验失败，请重新下载安装包。");
            stream.Position = 0;
            return stream;
        }
        catch { if (stream != null) stream.Dispose(); throw; }
    }
    static Stream VerifiedPayload() { return VerifiedResource("payload.zip", PayloadTrust.ExpectedPayloadHash); }
    /// <summary>
    /// Checks the manifest's resource hash and then its RSA signature over the raw bytes with
    /// SHA-256. It then parses each line as "&lt;64-hex hash&gt;  &lt;path&gt;" into a
    /// case-insensitive map. A duplicate path throws from Add.
    /// </summary>
    static Dictionary<string, string> Manifest()
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (Stream stream = VerifiedResource("payload-manifest.txt", PayloadTrust.ExpectedManifestHash))
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
        {
            // Keeps the imported public key from being saved in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(ManifestTrust.Modulus),
                Exponent = Convert.FromBase64String(ManifestTrust.Exponent)
            });
            using (MemoryStream signed = new MemoryStream())
            {
                stream.CopyTo(signed);
                if (!rsa.VerifyData(signed.ToArray(), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(ManifestTrust.Signature)))
                    throw new InvalidDataException("程序文件清单签名无效。");
            }
            // The reader has not buffered anything yet, so rewinding lets it parse from the first
            // byte.
            stream.Position = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // 64 hash characters plus two spaces plus at least one path character gives the
                // minimum of 67.
                if (line.Length < 67 || line.Substring(64, 2) != "  ") throw new InvalidDataException("程序文件清单格式无效。");
                files.Add(line.Substring(66), line.Substring(0, 64));
            }
        }
        return files;
    }
    /// <summary>
    /// Lazily yields files depth-first and throws on any reparse point, so links cannot lead
    /// verification outside the folder. Exceptions surface during enumeration, not at the call.
    /// </summary>
    static IEnumerable<string> RegularFiles(string directory)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("程序目录包含无效链接。");
        foreach (string file in Directory.EnumerateFiles(directory))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("程序目录包含无效文件链接。");
            yield return file;
        }
        foreach (string child in Directory.EnumerateDirectories(directory))
            foreach (string file in RegularFiles(child)) yield return file;
    }
    /// <summary>
    /// Every file under App and Runtime must be in the manifest with a matching hash. Files at the
    /// root, such as the launcher and the marker, are not checked.
    /// </summary>
    static void VerifyInstallation(string root)
    {
        Dictionary<string, string> manifest = Manifest();
        foreach (string folder in new[] { "App", "Runtime" })
            foreach (string file in RegularFiles(Path.Combine(root, folder)))
            {
                // For example, root "D:\Live" and "D:\Live\App\client.pyc" give "App/client.pyc".
                string relative = file.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                string expected;
                if (!manifest.TryGetValue(relative, out expected)) throw new InvalidDataException("程序目录出现未授权文件：" + relative);
                using (FileStream stream = File.OpenRead(file))
                    if (!string.Equals(Hash(stream), expected, StringComparison.Ordinal)) throw new InvalidDataException("程序文件校验失败：" + relative);
                // Matched entries are removed, so only missing files remain for the final count.
                manifest.Remove(relative);
            }
        if (manifest.Count != 0) throw new InvalidDataException("程序文件不完整，请重新安装。");
    }
    /// <summary>
    /// Extraction follows the payload's entries; the manifest here only drives cleanup. Open later
    /// compares the result against the manifest.
    /// </summary>
    static void Install(string root, string desktop)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Dictionary<string, string> verified = Manifest();
        using (Stream payload = VerifiedPayload())
        using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            Directory.CreateDirectory(root);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string target = ProgramFile(root, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Each file goes to a ".new" sibling first, and only a fully written file replaces
                // the old one.
                string temp = target + ".new";
                entry.ExtractToFile(temp, true);
                ReplaceFile(temp, target);
            }
        }
        // Each compiled file in the manifest removes its source. "App/client.pyc" deletes
        // "App/client.py".
        foreach (string pyc in verified.Keys.Where(name => name.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase)))
        {
            File.Delete(ProgramFile(root, pyc.Substring(0, pyc.Length - 1)));
            // Under Runtime the ".pyw" variant is also removed, so "Runtime/x.pyc" deletes
            // "Runtime/x.pyw".
            if (pyc.StartsWith("Runtime/", StringComparison.Ordinal)) File.Delete(ProgramFile(root, pyc.Substring(0, pyc.Length - 1) + "w"));
        }
        // Files listed here are deleted unless the current manifest still ships them.
        foreach (string obsolete in new[] { "App/bridge.js", "App/platform_bridge.js", "App/demo-wechat.html", "App/demo-pdd.html", "Runtime/tcl/tix8.4.3/pref/WmDefault.py" })
            if (!verified.ContainsKey(obsolete)) File.Delete(ProgramFile(root, obsolete));
        string launcher = Path.Combine(root, Launcher);
        // Skipped when this process already runs as the installed launcher.
        if (!SamePath(assembly.Location, launcher)) { File.Copy(assembly.Location, launcher + ".new", true); ReplaceFile(launcher + ".new", launcher); }
        File.WriteAllText(Path.Combine(root, Marker), Name);
        // Creates the desktop shortcut through the WScript.Shell COM object. It starts the
        // launcher with "--open".
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(Path.Combine(desktop, Name + ".lnk"));
        shortcut.TargetPath = launcher;
        shortcut.Arguments = "--open";
        shortcut.WorkingDirectory = root;
        shortcut.IconLocation = Path.Combine(root, "App", "client.ico") + ",0";
        shortcut.Save();
        // Removes a shortcut with another name only if it points at this launcher.
        RemoveShortcut(desktop, "直播中控客户端", launcher);
    }
    /// <summary>
    /// Deletes only what the payload lists, plus cache files, emptied folders, shortcuts, the
    /// launcher and the marker. Data kept elsewhere and unknown files are left, and folders still
    /// holding them stay.
    /// </summary>
    static void Remove(string root, string desktop, bool requireMarker = true)
    {
        string marker = Path.Combine(root, Marker);
        if (requireMarker && !File.Exists(marker)) throw new InvalidOperationException("安装标记缺失，已停止卸载。");
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (Stream payload = VerifiedPayload())
        using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string target = ProgramFile(root, entry.FullName);
                // An older install may lack a folder that this payload has; deleting there would
                // throw, so only files that exist are deleted.
                if (File.Exists(target)) File.Delete(target);
                string directory = Path.GetDirectoryName(target);
                // Also removes the CPython 3.10 cache files (plain, opt-1 and opt-2) for each
                // source file.
                if (Path.GetExtension(target) == ".py")
                {
                    string cache = Path.Combine(directory, "__pycache__");
                    if (Directory.Exists(cache))
                    {
                        string compiled = Path.GetFileNameWithoutExtension(target) + ".cpython-310";
                        foreach (string suffix in new[] { ".pyc", ".opt-1.pyc", ".opt-2.pyc" }) File.Delete(Path.Combine(cache, compiled + suffix));
                        directories.Add(cache);
                    }
                }
                // Records every folder from the file up to the root. ProgramFile guarantees the
                // walk reaches the root.
                while (!SamePath(directory, root)) { directories.Add(directory); directory = Path.GetDirectoryName(directory); }
            }
        }
        // Longest paths first, so children are deleted before their parents.
        foreach (string directory in directories.OrderByDescending(path => path.Length))
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        string launcher = Path.Combine(root, Launcher);
        RemoveShortcut(desktop, Name, launcher);
        RemoveShortcut(desktop, "直播中控客户端", launcher);
        File.Delete(launcher);
        File.Delete(marker);
        // The root is deleted only once it is empty.
        if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
    }
    /// <summary>
    /// A shortcut with the same name that points somewhere else is kept.
    /// </summary>
    static void RemoveShortcut(string desktop, string name, string launcher)
    {
        string path = Path.Combine(desktop, name + ".lnk");
        if (!File.Exists(path)) return;
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(path);
        if (string.Equals((string)shortcut.TargetPath, launcher, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
    }
    /// <summary>
    /// File.Replace needs an existing target; a new file is moved into place instead.
    /// </summary>
    static void ReplaceFile(string source, string target)
    {
        if (File.Exists(target)) File.Replace(source, target, null);
        else File.Move(source, target);
    }
}
