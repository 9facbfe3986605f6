/*
 * Shared fixtures for the test assembly: isolated folders under one per-run home; zip, jar and
 * manifest builders; a loopback HTTP server that serves registered bytes and records request
 * paths; and Ui helpers that show a form, click its buttons, answer its dialogs and pump its
 * messages until a condition holds. Parallel runs are disabled because the tests share
 * process-wide state such as environment variables, the registry, settings on disk and the current
 * thread's synchronization context.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeLor.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// One folder per test run, unique by GUID, holding every temporary folder and the XDG data and
    /// config roots.
    /// </summary>
    internal static readonly string Home = Path.Combine(Path.GetTempPath(), "WeldeLor.Tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>The stand-in programs (stubs/StandIns), built beside the tests.</summary>
    internal static readonly string StandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandIns.exe");

    /// <summary>
    /// LocalApplicationData and ApplicationData follow these variables under Mono, so LauncherPaths
    /// and .minecraft land in a fresh folder before any test reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    }

    /// <summary>
    /// Each call creates a new uniquely named folder and returns its full path.
    /// </summary>
    internal static string Temp() => Directory.CreateDirectory(Path.Combine(Home, "tmp", Guid.NewGuid().ToString("N"))).FullName;

    internal static string Copy(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Parent folders are created first and an existing target is overwritten, so Game can be
        // called again for the same folder.
        File.Copy(source, target, true);
        return target;
    }

    internal static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed; the archive must
        // be disposed first, which writes its central directory, before ToArray returns a complete
        // zip.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, content) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(content);
        return buffer.ToArray();
    }

    /// <summary>An installed NeoForge version profile in a launcher folder.</summary>
    internal static void Loader(string root, string id, string game)
    {
        Directory.CreateDirectory(Path.Combine(root, "versions", id));
        // A minimal version profile: the id plus inheritsFrom naming the game version it builds
        // on.
        File.WriteAllText(Path.Combine(root, "versions", id, id + ".json"), $"{{\"id\":\"{id}\",\"inheritsFrom\":\"{game}\"}}");
    }

    /// <summary>
    /// A mod jar here is just a zip with one manifest entry; content lets two jars differ.
    /// </summary>
    internal static void Jar(string path, string content = "mod") => File.WriteAllBytes(path, Zip(("META-INF/MANIFEST.MF", content)));

    internal static string Sha256(byte[] data) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// The manifest's size and hash are computed from pack; minecraft packs get a per-version
    /// download path such as /minecraft/1.21.4/&lt;name&gt;, other games a path at the server root.
    /// </summary>
    internal static string Manifest(string game, string version, byte[] pack, string loader = "", string modpackVersion = "1.0.0", bool eac = false)
    {
        var name = game == "minecraft" ? "Zalmemex-Minecraft-Modpack.zip" : "Zalmemex-Modpack.zip";
        return JsonSerializer.Serialize(new ModManifest
        {
            SchemaVersion = 1, Game = game, GameVersion = version, LoaderVersion = loader, ModpackVersion = modpackVersion, Eac = eac,
            File = new ManifestFile { Name = name, SizeBytes = pack.Length, Sha256 = Sha256(pack), DownloadPath = game == "minecraft" ? $"/minecraft/{version}/{name}" : "/" + name }
        });
    }
}

/// <summary>The mod server: static files on 127.0.0.1, where plain HTTP is allowed.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    internal readonly Dictionary<string, byte[]> Files = new();
    internal readonly Dictionary<string, int> Status = new();
    internal readonly List<string> Requests = new();
    internal readonly string Root;

    internal LocalServer()
    {
        // Binding port 0 lets the OS pick a free port, which is released again for HttpListener to
        // claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Root);
        _listener.Start();
        // Serving runs in the background for the server's lifetime; the constructor does not wait
        // for it.
        _ = Task.Run(ServeAsync);
    }

    internal string Url(string path) => Root + path.TrimStart('/');
    internal void Add(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url.AbsolutePath;
            // Recorded before the lookup, so requests for unknown paths are counted too.
            lock (Requests) Requests.Add(path);
            if (Files.TryGetValue(path, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else context.Response.StatusCode = Status.TryGetValue(path, out var status) ? status : 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Drives a window as a user would: click a button, answer its dialogs with OK.</summary>
internal static class Ui
{
    /// <summary>
    /// Continuations of a window's operations queue here and run on the test's own thread while it
    /// waits; the test threads change, so a context tied to one thread would stall.
    /// </summary>
    private sealed class TestThreadContext : SynchronizationContext
    {
        internal readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Queue = new();
        /// <summary>
        /// Only Post is overridden; queued work runs when WaitFor drains the queue, on whichever
        /// thread is waiting.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => Queue.Enqueue((callback, state));
    }

    internal static T Show<T>(T form) where T : Form
    {
        // Installed on the calling thread before the form shows, so awaits in its handlers capture
        // this context and resume through WaitFor.
        SynchronizationContext.SetSynchronizationContext(new TestThreadContext());
        form.Show();
        Application.DoEvents();
        return form;
    }

    internal static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? new[] { match } : []).Concat(All<T>(child)));

    internal static string Status(Form form, string start) => All<Label>(form).Select(label => label.Text).LastOrDefault(text => text.StartsWith(start, StringComparison.Ordinal)) ?? "";

    /// <summary>
    /// Returns once the clicked operation has finished: every window locks its buttons while one
    /// runs, and its first button is always unlocked afterwards.
    /// </summary>
    internal static void Click(Form form, string text)
    {
        // Single throws unless exactly one button carries this text.
        var button = All<Button>(form).Single(item => item.Text == text);
        using var answer = new System.Windows.Forms.Timer { Interval = 50 };
        // Every 50 ms, each modal dialog the operation has opened is given OK, which closes it and
        // lets the operation continue.
        answer.Tick += (_, _) => { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open.Modal).ToList()) dialog.DialogResult = DialogResult.OK; };
        answer.Start();
        button.PerformClick();
        WaitFor(() => All<Button>(form).First().Enabled);
    }

    internal static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("The window did not finish in time.");
            Application.DoEvents();
            while (SynchronizationContext.Current is TestThreadContext context && context.Queue.TryDequeue(out var work)) work.Item1(work.Item2);
            Thread.Sleep(10);
        }
    }
}
