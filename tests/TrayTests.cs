/*
 * Exercises the tray's menu jobs and configuration rules under xUnit, with each test pointing
 * GGTV_DATA_DIR at a fresh temp folder whose ggtv-config.json names either a FakeServer's port or
 * a free port where nothing listens. FakeServer runs an HttpListener on a background thread. It
 * records each request as "METHOD path body" under a lock and answers with whatever Status holds
 * at that moment, so a test can change the reply between clicks. Menu items are found by
 * reflection on the private icon field and clicked with PerformClick, and Balloon and WaitFor then
 * read back what the tray did. Within runs blocking code such as Main or Application.Run on a
 * background thread with a deadline, so a hung tray fails the test instead of stalling the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share environment variables, the working directory and the UI, so they run one at a
// time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test a job of the tray, through Program and TrayApp as Main joins them, and the
/// configuration rules those jobs rest on. The server is an HttpListener of the test's own on a
/// free loopback port, named in ggtv-config.json in a GGTV_DATA_DIR of the test's own.
/// </summary>
public sealed class TrayTests
{
    [Fact]
    public void StartReturnsAtOnceWhileAnotherCopyHoldsTheMutex()
    {
        // Created already owned, so the name is held by the test thread before Main runs.
        using (FakeServer server = new FakeServer())
        using (Mutex held = new Mutex(true, "GiantGamersTV.Tray"))
        {
            UseDataDir(server.Port);
            // Main is not public, so it is fetched by reflection and invoked with no instance and
            // no arguments.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Run on another thread with a 10 s limit, so a Main that went on into a message loop
            // fails the assertion rather than hanging the test.
            Assert.True(Within(10000, delegate { main.Invoke(null, null); }));
            // A tray that started would have probed the server at once.
            Assert.Empty(server.Requests);
            // ReleaseMutex must run on the thread that owns the mutex, which is why it stays here
            // on the test thread rather than inside Within.
            held.ReleaseMutex();
        }
    }

    [Fact]
    public void StartupFailureIsWrittenToTheErrorLog()
    {
        string home = NewDir();
        // A separate process gets its own copy of the environment, so removing DISPLAY there
        // leaves this test process untouched.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(TrayApp).Assembly.Location + "\"");
        start.UseShellExecute = false;
        // With no display the tray cannot be built; Mono puts LocalApplicationData under
        // XDG_DATA_HOME.
        start.EnvironmentVariables.Remove("DISPLAY");
        start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        using (Process tray = Process.Start(start))
        {
            Assert.True(tray.WaitForExit(60000));
        }
        string log = File.ReadAllText(Path.Combine(home, "Giant Gamers TV", "data", "tray-error.log"));
        Assert.Contains("] MainCatch: ", log);
    }

    [Fact]
    public void StatusLineShowsWhetherTheServerAnswers()
    {
        using (FakeServer server = new FakeServer())
        {
            WithTray(server.Port, delegate(TrayApp tray)
            {
                Assert.Equal("Status: Running on Port " + server.Port, Item(tray, "Status:").Text);
            });
        }
        // FreePort returns a port that was just released, so nothing answers there and the status
        // is expected to read Not running.
        WithTray(FreePort(), delegate(TrayApp tray)
        {
            Assert.Equal("Status: Not running", Item(tray, "Status:").Text);
        });
    }

    [Fact]
    public void RescanPostsToTheServerAndSaysHowItWent()
    {
        // Not in a using block, because the test disposes it midway to make the server stop
        // answering.
        FakeServer server = new FakeServer();
        WithTray(server.Port, delegate(TrayApp tray)
        {
            int[] statuses = { 202, 401, 409, 500 };
            string[] messages =
            {
                "Rescan started.",
                "Sign in to the web app to rescan.",
                "A library scan is already running.",
                "The rescan was refused (HTTP 500).",
            };
            for (int i = 0; i < statuses.Length; i++)
            {
                // The serving thread reads Status on each request, so the next click gets this
                // code back.
                server.Status = statuses[i];
                Item(tray, "Rescan Media Folders").PerformClick();
                Assert.Equal(messages[i], Balloon());
            }
            // The tray's scan request is expected to carry an empty JSON object as its body.
            Assert.Contains("POST /api/scan {}", server.Requests);
            // Closing the listener ends Serve and leaves the port closed, so the next click finds
            // no server.
            server.Dispose();
            Item(tray, "Rescan Media Folders").PerformClick();
            Assert.Equal("Giant Gamers TV is not running.", Balloon());
        });
    }

    [Fact]
    public void OpenPagesHandTheConfiguredPortToTheShell()
    {
        // Mono runs the URL as a program path under the working directory, so a script standing
        // there shows which URL the tray asked the shell to open.
        int port = FreePort();
        string work = NewDir();
        string site = Path.Combine(work, "http:", "localhost:" + port);
        Directory.CreateDirectory(site);
        string[] pages = { "app", "remote" };
        foreach (string page in pages)
        {
            // $0 is the script's own path, so each script drops a marker named after its page.
            WriteScript(Path.Combine(site, page), "touch \"$0.opened\"");
        }
        string before = Environment.CurrentDirectory;
        // The working directory is process-wide; it is put back in finally even if a click throws.
        Environment.CurrentDirectory = work;
        try
        {
            WithTray(port, delegate(TrayApp tray)
            {
                Item(tray, "Open Giant Gamers TV").PerformClick();
                Item(tray, "Open Mobile Remote").PerformClick();
            });
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }
        foreach (string page in pages)
        {
            string opened = Path.Combine(site, page + ".opened");
            // The scripts are started without waiting, so the markers are polled for about 10 s;
            // the path serves as the failure message.
            Assert.True(WaitFor(delegate { return File.Exists(opened); }), opened);
        }
    }

    [Fact]
    public void OpenConfigFolderCreatesItAndHandsItQuotedToExplorer()
    {
        string bin = NewDir();
        string seen = Path.Combine(bin, "seen");
        // Writing $# and $1 shows the argument count and the first argument, so the line reads
        // 1:<path> only if the path with spaces arrived as one argument.
        WriteScript(Path.Combine(bin, "explorer.exe"), "echo \"$#:$1\" > \"" + seen + "\"");
        // The folder name has spaces and does not exist yet, which tests both its creation and its
        // quoting.
        string data = Path.Combine(NewDir(), "not yet made");
        Environment.SetEnvironmentVariable("GGTV_DATA_DIR", data);
        string path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first on PATH makes this script win over any other explorer.exe.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            TrayApp tray = new TrayApp();
            Item(tray, "Open Config Folder").PerformClick();
            tray.ExitThread();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.True(Directory.Exists(data));
        // The file's length is checked too, since the shell creates the file before echo writes to
        // it.
        Assert.True(WaitFor(delegate { return File.Exists(seen) && new FileInfo(seen).Length > 0; }));
        Assert.Equal("1:" + data, File.ReadAllText(seen).Trim());
    }

    [Fact]
    public void ExitShutsTheServerDownAndEndsTheMessageLoop()
    {
        using (FakeServer server = new FakeServer())
        {
            UseDataDir(server.Port);
            // Application.Run blocks until the message loop ends, so it runs under Within with a
            // 20 s limit; ended is false if Exit never ends the loop.
            bool ended = Within(20000, delegate
            {
                TrayApp tray = new TrayApp();
                // A Forms timer ticks on the message loop's thread, so the click happens from
                // inside Application.Run after the loop has started.
                System.Windows.Forms.Timer click = new System.Windows.Forms.Timer();
                click.Interval = 100;
                click.Tick += delegate(object s, EventArgs e)
                {
                    // Stopped first so the click fires only once.
                    click.Stop();
                    Item(tray, "Exit").PerformClick();
                };
                click.Start();
                Application.Run(tray);
            });
            Assert.True(ended);
            Assert.Contains("POST /api/admin/shutdown {}", server.Requests);
        }
    }

    [Fact]
    public void ReadPortTakesOnlyAValidPortInsideTheServerObject()
    {
        string file = Path.Combine(NewDir(), "ggtv-config.json");
        // The file does not exist yet, so the default 7788 is expected.
        Assert.Equal(7788, TrayApp.ReadPort(file));
        string[] configs =
        {
            "{\"name\": \"x\", \"server\": {\"host\": \"a\", \"port\": 8123}}",
            "{\"server\": {\"host\": \"a\"}, \"port\": 8123}",
            "{\"server\": {\"port\": 0}}",
            "{\"server\": {\"port\": 65536}}",
            "{\"server\": {\"tls\": {\"on\": true}, \"port\": 8123}}",
        };
        // ports[i] is the expected result for configs[i]; only the first config is expected to
        // yield its own port.
        int[] ports = { 8123, 7788, 7788, 7788, 7788 };
        for (int i = 0; i < configs.Length; i++)
        {
            File.WriteAllText(file, configs[i]);
            Assert.Equal(ports[i], TrayApp.ReadPort(file));
        }
    }

    [Fact]
    public void ResolveDataDirTakesTheOverrideAsAFullPath()
    {
        // A relative path, expected back resolved against the current working directory.
        Environment.SetEnvironmentVariable("GGTV_DATA_DIR", Path.Combine("not", "made"));
        Assert.Equal(Path.GetFullPath(Path.Combine("not", "made")), TrayApp.ResolveDataDir());
    }

    // ----- helpers -----------------------------------------------------------

    private static string NewDir()
    {
        // A GUID in N form, 32 hex digits, keeps each folder apart between tests and runs.
        string dir = Path.Combine(Path.GetTempPath(), "ggtv-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the probe stops at once, so the number is free when
        // read but not held.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Points GGTV_DATA_DIR at a new folder whose config names the port.</summary>
    private static void UseDataDir(int port)
    {
        string dir = NewDir();
        // Only server.port is written, which is all ReadPort reads.
        File.WriteAllText(Path.Combine(dir, "ggtv-config.json"), "{\"server\": {\"port\": " + port + "}}");
        Environment.SetEnvironmentVariable("GGTV_DATA_DIR", dir);
    }

    /// <summary>Builds a tray for the port, hands it to the body, then lets it go as Exit would.</summary>
    private static void WithTray(int port, Action<TrayApp> body)
    {
        UseDataDir(port);
        TrayApp tray = new TrayApp();
        try
        {
            body(tray);
        }
        finally
        {
            // In finally, so a failing assertion still lets the tray go.
            tray.ExitThread();
        }
    }

    /// <summary>The tray's first menu item whose text starts with the given text.</summary>
    private static ToolStripItem Item(TrayApp tray, string text)
    {
        // icon is a private TrayApp field; if GetField finds no field of that name, GetValue
        // throws on null and every menu lookup fails.
        NotifyIcon icon = (NotifyIcon)typeof(TrayApp).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        foreach (ToolStripItem item in icon.ContextMenuStrip.Items)
        {
            // Prefix match, because items such as the status line carry changing text after a
            // fixed start.
            if (item.Text != null && item.Text.StartsWith(text, StringComparison.Ordinal))
            {
                return item;
            }
        }
        throw new InvalidOperationException("No menu item " + text);
    }

    /// <summary>The message of the newest balloon, which Mono shows as a form.</summary>
    private static string Balloon()
    {
        // Pending messages are processed first so a balloon raised by the last click has its form
        // open.
        Application.DoEvents();
        string text = null;
        foreach (Form form in Application.OpenForms)
        {
            // Forms are matched by type name, and each later match overwrites text, so the last
            // one in OpenForms is returned.
            if (form.GetType().Name == "BalloonWindow")
            {
                text = form.Text;
            }
        }
        return text;
    }

    private static void WriteScript(string file, string command)
    {
        File.WriteAllText(file, "#!/bin/sh\n" + command + "\n");
        Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
    }

    private static bool WaitFor(Func<bool> done)
    {
        // Polls up to 100 times at 100 ms, about 10 s, then checks once more so the result
        // reflects the final state.
        for (int i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(100);
        }
        return done();
    }

    /// <summary>
    /// Runs the body on a thread of its own and tells whether it ended in time; its exception, if
    /// any, is thrown here.
    /// </summary>
    private static bool Within(int ms, ThreadStart body)
    {
        Exception error = null;
        Thread thread = new Thread(delegate()
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        // Background, so a body that never ends does not keep the process alive after the tests.
        thread.IsBackground = true;
        thread.Start();
        bool ended = thread.Join(ms);
        // If the thread timed out, error may still be null here, and only false is returned.
        if (error != null)
        {
            // Wrapped so the body's exception and its stack stay as the inner exception.
            throw new TargetInvocationException(error);
        }
        return ended;
    }

    /// <summary>
    /// A stand-in server: answers every request with Status and records it as "METHOD path body".
    /// </summary>
    private sealed class FakeServer : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Port is set before the prefix is
        /// built from it.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly List<string> Requests = new List<string>();
        public volatile int Status = 200;
        private readonly HttpListener listener = new HttpListener();

        public FakeServer()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Thread serve = new Thread(Serve);
            serve.IsBackground = true;
            serve.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The whole body is read before recording; an empty body leaves the entry
                    // ending in a space after the path.
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests)
                    {
                        Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                    }
                    // Status is volatile, so this thread sees values the test thread sets between
                    // requests.
                    context.Response.StatusCode = Status;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public void Dispose()
        {
            // Closing makes the blocked GetContext throw, which ends Serve through its catch.
            listener.Close();
        }
    }
}
