/*
 * Tests reach the launcher's private static members by reflection, calling methods by name and
 * checking what they leave on disk under a fresh temporary folder for each test. Engine tests
 * first swap the static EngineHash and EngineBytes fields so that they match or mismatch the stub
 * archive. Dispose restores the values captured at construction and deletes the folder, so one
 * test's changes never reach another. One test runs the whole launcher under mono and parses the
 * single tab-separated key=value line that it prints.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Runs the launcher's own code through reflection on the built Launcher.exe. The engine tests fetch
// from stubs/engine-server, which tests/run starts.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Passing true makes the class fail at once if the Launcher type cannot be resolved.
    /// </summary>
    private static readonly Type Launcher = Type.GetType("Launcher, Launcher", true);
    /// <summary>
    /// Four levels up from the test output directory is the base for every stubs and src path used
    /// here.
    /// </summary>
    private static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    private static readonly byte[] Archive = File.ReadAllBytes(Path.Combine(Top, "stubs/engine/bin/engine.zip"));
    /// <summary>
    /// Lowercase hex SHA-256 of the stub archive, the form EnsureEngine also uses as the engine
    /// folder name, as the assertion at 98 expects.
    /// </summary>
    private static readonly string ArchiveHash = BitConverter.ToString(SHA256.Create().ComputeHash(Archive)).Replace("-", "").ToLowerInvariant();
    private static readonly Uri ArchiveUrl = new Uri(File.ReadAllText(Path.Combine(Top, "src/engine-url.txt")).Trim());
    /// <summary>
    /// Only the path is chosen here; nothing creates the folder until a test or the launcher does.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before any test calls SetEngine, so Dispose can put back the launcher's own values.
    /// </summary>
    private readonly object engineHash = Field("EngineHash"), engineBytes = Field("EngineBytes");

    public void Dispose()
    {
        SetEngine(engineHash, engineBytes);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private static object Field(string name) => Launcher.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    private static void SetEngine(object hash, object bytes)
    {
        Launcher.GetField("EngineHash", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, hash);
        Launcher.GetField("EngineBytes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, bytes);
    }

    private static object Call(string name, params object[] args)
    {
        // Invoke wraps exceptions in TargetInvocationException; rethrowing the inner one with its
        // stack lets Assert.Throws see the launcher's own exception type, and the bare throw after
        // it is never reached.
        try { return Launcher.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    [Fact]
    public void StartRunsTheEngineWithTheAppAndItsProfile()
    {
        // Lays out an installed copy inside the test folder before the launcher is started there.
        Process.Start("bash", Path.Combine(Top, "stubs/start") + " --install " + folder).WaitForExit();
        ProcessStartInfo start = new ProcessStartInfo("mono", Launcher.Assembly.Location) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        // These are set on purpose; the last assertion expects the reported seen value to be empty
        // despite them.
        foreach (string key in new[] { "ELECTRON_RUN_AS_NODE", "NODE_OPTIONS", "NODE_PATH" }) start.EnvironmentVariables[key] = "1";
        string line;
        using (Process launcher = Process.Start(start))
        {
            // A failure shows a message box that waits, so the launcher is killed after a time limit.
            Task<string> read = launcher.StandardOutput.ReadLineAsync();
            // If no line arrives within 60 seconds, line stays null, so the NotNull assertion
            // fails instead of the test hanging.
            line = read.Wait(60000) ? read.Result : null;
            if (!launcher.WaitForExit(10000)) launcher.Kill();
        }
        Assert.NotNull(line);
        // Each part is split only at its first '=', so for "a=b=c" the key is a and the value is
        // b=c.
        var seen = line.Split('\t').ToDictionary(part => part.Split('=')[0], part => part.Substring(part.IndexOf('=') + 1));
        // Single requires exactly one directory under PeltaTroData.
        string data = Directory.GetDirectories(Path.Combine(folder, "PeltaTroData")).Single(), product = Path.Combine(data, (string)Field("ProductId"));
        Assert.Equal(Path.Combine(product, "apps", (string)Field("AppHash")), seen["app"]);
        Assert.True(File.Exists(Path.Combine(seen["app"], "package.json")));
        Assert.Equal("web-app", seen["name"]);
        Assert.Equal(Path.Combine(product, "userdata"), seen["profile"]);
        Assert.Equal(Path.Combine(data, "engines", (string)engineHash), seen["cwd"]);
        Assert.Equal("", seen["seen"]);
    }

    [Fact]
    public void UnpackExtractsEachVersionOnce()
    {
        string app = (string)Call("Unpack", folder, "1", "app.zip", "package.json");
        File.Delete(Path.Combine(app, "index.html"));
        DateTime written = Directory.GetLastWriteTimeUtc(folder);
        // A second call for the same version returns the same path without extracting again, so
        // the deleted file stays gone.
        Assert.Equal(app, Call("Unpack", folder, "1", "app.zip", "package.json"));
        Assert.False(File.Exists(Path.Combine(app, "index.html")));
        // An extraction would have made and deleted an .extract-* folder beside it.
        Assert.Equal(written, Directory.GetLastWriteTimeUtc(folder));
    }

    [Fact]
    public void UnpackRefusesAnArchiveWithoutTheRequiredFile()
    {
        // The empty-folder check also shows that Unpack created the folder and removed its partial
        // output after refusing.
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => Call("Unpack", folder, "1", "app.zip", "missing.txt"));
        Assert.Contains("missing.txt", error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void EnsureEngineInstallsTheServedArchive()
    {
        SetEngine(ArchiveHash, Archive.LongLength);
        ConcurrentQueue<string> reports = new ConcurrentQueue<string>();
        string engine = (string)Call("EnsureEngine", folder, (Action<string>)reports.Enqueue);
        Assert.Equal(Path.Combine(folder, ArchiveHash), engine);
        Assert.True(File.Exists(Path.Combine(engine, "electron.exe")));
        // At least one progress report must end in " 100%".
        Assert.Contains(reports, report => report.EndsWith(" 100%"));
        // No .install-* staging folder may remain after a successful install.
        Assert.Empty(Directory.GetDirectories(folder, ".install-*"));
    }

    [Fact]
    public void FetchEngineRefusesPlainHttpAndABodyOfAnotherLength()
    {
        Directory.CreateDirectory(folder);
        Action<string> report = delegate { };
        // A plain http URL is refused before any download is written.
        Assert.Throws<InvalidDataException>(() => Call("FetchEngine", new Uri("http://localhost:8443/"), Path.Combine(folder, "http.zip"), report));
        // One byte too few expected makes the longer body fail as invalid data, while one byte too
        // many runs the stream out and throws EndOfStreamException.
        SetEngine(ArchiveHash, Archive.LongLength - 1);
        Assert.Throws<InvalidDataException>(() => Call("FetchEngine", ArchiveUrl, Path.Combine(folder, "long.zip"), report));
        SetEngine(ArchiveHash, Archive.LongLength + 1);
        Assert.Throws<EndOfStreamException>(() => Call("FetchEngine", ArchiveUrl, Path.Combine(folder, "short.zip"), report));
    }

    [Fact]
    public void EnsureEngineRefusesAnArchiveOfAnotherHash()
    {
        string hash = new string('0', 64);
        SetEngine(hash, Archive.LongLength);
        Assert.Throws<InvalidDataException>(() => Call("EnsureEngine", folder, (Action<string>)delegate { }));
        // A refused archive must leave no folder under the rejected hash.
        Assert.False(Directory.Exists(Path.Combine(folder, hash)));
    }

    [Fact]
    public void EnsureEngineWaitsForTheLockAndTakesTheEngineItsHolderInstalled()
    {
        string engine = Path.Combine(folder, (string)engineHash);
        ConcurrentQueue<string> reports = new ConcurrentQueue<string>();
        Task<object> ensure;
        Directory.CreateDirectory(folder);
        // FileShare.None keeps the lock file held, so EnsureEngine must block on its own open of
        // it.
        using (new FileStream(engine + ".lock", FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            ensure = Task.Run(() => Call("EnsureEngine", folder, (Action<string>)reports.Enqueue));
            Thread.Sleep(1000);
            // After one second the call must still be waiting on the lock.
            Assert.False(ensure.IsCompleted);
            // Stands in for the lock holder finishing an install before the lock is released.
            Directory.CreateDirectory(engine);
            File.WriteAllText(Path.Combine(engine, "electron.exe"), "");
        }
        Assert.Equal(engine, ensure.Result);
        // Only the waiting message is reported, so no download took place after the lock was
        // freed.
        Assert.Equal(new[] { "正在等待共享内核安装…" }, reports);
    }
}
