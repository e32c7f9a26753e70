/*
 * Starts a desktop web app by running a shared Electron engine against an app bundle embedded in
 * this executable. Main builds a per-user data folder. PrepareEngine then shows a small dialog
 * while EnsureEngine, on a worker thread, downloads the engine zip through FetchEngine, checks its
 * size and SHA-256, and extracts it into a folder named by that hash. Unpack extracts the embedded
 * app zip into a folder named by its hash, and electron.exe is started with the app folder and a
 * profile directory. Both installs extract into a temporary folder and then move it into place, so
 * a final folder containing its marker file is a complete install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Launcher
{
    private const string ProductId = "web-app-99feaabb2ccf3bf9eb3e";
    private const string AppHash = "c6f8352bd92a02b1d420854bbc6d0c3a2ff4e43552a25c554d3870146941a6f4";

    /// <summary>
    /// The hash, resource name and byte count below are chosen together by process bitness and must
    /// all describe the same engine build.
    /// </summary>
    private static readonly bool UseX64 = Environment.Is64BitProcess;
    private static readonly string EngineHash = UseX64 ? "20155c8b8aa5b1f575f3757bdf21490e0bac2f19a65a26ce9ba99bcf9f2c69bd" : "db6c43087f871281af3d80624138b15ee58b9964c8e9ac5e2a880928f5a6c0d5";
    private static readonly string EngineResource = UseX64 ? "engine-url.txt" : "engine-url-x86.txt";
    private static readonly long EngineBytes = UseX64 ? 158528093L : 131157309L;

    /// <summary>
    /// Returns parent/version at once if requiredFile is already there, so version acts as a cache
    /// key: changing the embedded zip without changing version reuses the old extraction.
    /// </summary>
    private static string Unpack(string parent, string version, string resource, string requiredFile)
    {
        Directory.CreateDirectory(parent);
        string target = Path.Combine(parent, version);
        if (File.Exists(Path.Combine(target, requiredFile))) return target;
        string temporary = Path.Combine(parent, ".extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) archive.ExtractToDirectory(temporary);
            if (!File.Exists(Path.Combine(temporary, requiredFile))) throw new InvalidDataException("缺少组件：" + requiredFile);
            // If another launcher moved its copy in first, the move throws IOException. That is
            // accepted when target now holds requiredFile, and the finally removes the leftover
            // temporary copy.
            try { Directory.Move(temporary, target); }
            catch (IOException) { if (!File.Exists(Path.Combine(target, requiredFile))) throw; }
            return target;
        }
        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
    }

    /// <summary>
    /// Writes to file, which must not already exist because of CreateNew. A final URI that is not
    /// HTTPS, for example after a redirect, is rejected, as is a declared Content-Length other than
    /// EngineBytes. An unknown length of -1 passes and is checked by counting bytes.
    /// </summary>
    private static void FetchEngine(Uri url, string file, Action<string> report)
    {
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("内核下载地址需要 HTTPS。");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "PeltaTro-Launcher/1.0";
        request.Timeout = 45000;
        request.ReadWriteTimeout = 60000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (FileStream output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            if (response.ResponseUri.Scheme != Uri.UriSchemeHttps || (response.ContentLength >= 0 && response.ContentLength != EngineBytes))
                throw new InvalidDataException("内核下载响应无效。");
            byte[] buffer = new byte[81920]; long total = 0; int read; int percent = -1;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Stops as soon as more than EngineBytes arrive, so an oversized body is never
                // fully written.
                total += read; if (total > EngineBytes) throw new InvalidDataException("内核下载大小不符。");
                output.Write(buffer, 0, read);
                // The product is computed in long before the cast, and a report is sent only when
                // the value changes, which gives at most 101 messages. Example: 79264046 of
                // 158528093 bytes gives 49.
                int next = (int)(total * 100 / EngineBytes); if (next != percent) { report("正在下载软件内核  " + next + "%"); percent = next; }
            }
            // A body that ends early fails here.
            if (total != EngineBytes) throw new EndOfStreamException("内核下载不完整，请重试。");
        }
    }

    /// <summary>
    /// Opens the lock file with FileShare.None and retries every 250 ms while the low 16 bits of
    /// HResult are 32 or 33, the Win32 sharing and lock violations. Other IO errors propagate, and
    /// the wait has no timeout. Disposing the returned stream releases the lock.
    /// </summary>
    private static FileStream Acquire(string path, Action<string> report)
    {
        report("正在等待共享内核安装…");
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException error) { if ((error.HResult & 0xffff) != 32 && (error.HResult & 0xffff) != 33) throw; System.Threading.Thread.Sleep(250); }
        }
    }

    private static string EnsureEngine(string parent, Action<string> report)
    {
        Directory.CreateDirectory(parent);
        string target = Path.Combine(parent, EngineHash), marker = Path.Combine(target, "electron.exe");
        // This fast path skips the lock. The check is repeated after acquiring it because another
        // process may have finished the install during the wait.
        if (File.Exists(marker)) return target;
        using (FileStream lockFile = Acquire(Path.Combine(parent, EngineHash + ".lock"), report))
        {
            if (File.Exists(marker)) return target;
            string temporary = Path.Combine(parent, ".install-" + Guid.NewGuid().ToString("N")), zip = Path.Combine(temporary, "engine.zip"), extracted = Path.Combine(temporary, "engine");
            Directory.CreateDirectory(temporary);
            try
            {
                // The download URL comes from the embedded text resource for this bitness, with
                // surrounding whitespace trimmed.
                string url; using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(EngineResource))) url = reader.ReadToEnd().Trim();
                report("正在连接内核下载服务器…");
                FetchEngine(new Uri(url), zip, report);
                report("正在校验内核…");
                using (FileStream stream = File.OpenRead(zip)) using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter yields uppercase pairs separated by dashes. Dropping the dashes
                    // and comparing case-insensitively lets the result match the lowercase
                    // EngineHash.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!actual.Equals(EngineHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("内核 SHA-256 校验失败，请联系发布方。");
                }
                report("正在解压内核…");
                ZipFile.ExtractToDirectory(zip, extracted);
                if (!File.Exists(Path.Combine(extracted, "electron.exe"))) throw new InvalidDataException("内核不完整。");
                try { Directory.Move(extracted, target); }
                catch (IOException) { if (!File.Exists(marker)) throw; }
                return target;
            }
            finally { Directory.Delete(temporary, true); }
        }
    }

    /// <summary>
    /// If the engine already exists, it is returned without any UI. Otherwise a modal dialog starts
    /// EnsureEngine when shown and closes itself on success or failure, and a captured error is
    /// rethrown as IOException with the original as inner exception.
    /// </summary>
    private static string PrepareEngine(string parent)
    {
        string existing = Path.Combine(parent, EngineHash); if (File.Exists(Path.Combine(existing, "electron.exe"))) return existing;
        Exception error = null; string engine = null;
        using (Form form = new Form())
        {
            form.Text = "软件内核下载中 · 请勿中途关闭"; form.ClientSize = new System.Drawing.Size(360, 70); form.FormBorderStyle = FormBorderStyle.FixedDialog;
            // Hiding the control box removes the close button, so the dialog closes only through
            // the Shown handler.
            form.StartPosition = FormStartPosition.CenterScreen; form.ControlBox = form.MinimizeBox = form.MaximizeBox = false;
            Label label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "正在下载软件内核" };
            form.Controls.Add(label);
            form.Shown += async delegate
            {
                try
                {
                    // The Progress is created on the UI thread, so reports from the worker run
                    // there. The IsDisposed check ignores messages that arrive after the form is
                    // gone.
                    IProgress<string> progress = new Progress<string>(delegate(string message) { if (!label.IsDisposed) label.Text = message; });
                    engine = await Task.Run(delegate { return EnsureEngine(parent, progress.Report); });
                }
                catch (Exception exception) { error = exception; }
                finally { form.Close(); }
            };
            form.ShowDialog();
        }
        if (error != null) throw new IOException("无法安装共享内核。请检查网络后重新打开软件。\n" + error.Message, error);
        return engine;
    }

    [STAThread]
    private static void Main()
    {
        try
        {
            // Including the user's SID gives each Windows account its own data. Engines are shared
            // across products, while root is separate per ProductId.
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeltaTroData", System.Security.Principal.WindowsIdentity.GetCurrent().User.Value), root = Path.Combine(local, ProductId);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string engine = PrepareEngine(Path.Combine(local, "engines"));
            string app = Unpack(Path.Combine(root, "apps"), AppHash, "app.zip", "package.json");
            string profile = Directory.CreateDirectory(Path.Combine(root, "userdata")).FullName;
            // The app path is quoted so that spaces survive as a single argument.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(engine, "electron.exe"), "\"" + app + "\"");
            start.WorkingDirectory = engine; start.UseShellExecute = false;
            start.EnvironmentVariables["WEBPACKAGER_PROFILE_DIR"] = profile;
            // These variables would change how electron.exe or its Node runtime starts. For
            // example, ELECTRON_RUN_AS_NODE makes it run as plain Node.
            foreach (string key in new[] { "ELECTRON_RUN_AS_NODE", "NODE_OPTIONS", "NODE_PATH" }) start.EnvironmentVariables.Remove(key);
            // The launcher does not wait for the app. Any exception from the steps above is shown
            // in a message box.
            Process.Start(start);
        }
        catch (Exception error) { MessageBox.Show(error.Message, "启动失败"); }
    }
}
