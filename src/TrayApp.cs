/*
 * Shows a notification-area icon for the local server and talks to that server over HTTP on one
 * port read from the config file in the data folder. The constructor resolves the data folder and
 * port once, and every URL and request afterwards uses that port. Send is the one route to the
 * server: it returns an HTTP status code or -1, and RefreshStatus, Rescan and Exit act on that
 * code. Results reach the user as balloon tips through Notify. When ExitThread ends the message
 * loop, the ThreadExit handler stops the timer and removes the icon.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// The tray icon itself: notify icon, context menu, left click and a light
/// status poll. Everything it shows is read from the running server.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Used when the config file is missing or unreadable, or when it holds no valid server.port.
    /// </summary>
    private const int DefaultPort = 7788;
    /// <summary>
    /// The status line refreshes every 15 seconds. Each tick runs on the UI thread and can wait on
    /// up to two requests.
    /// </summary>
    private const int StatusIntervalMs = 15000;

    private readonly NotifyIcon icon;
    private readonly ToolStripMenuItem statusItem;
    private readonly Timer statusTimer;
    private readonly string dataDir;
    private readonly int port;

    public TrayApp()
    {
        dataDir = ResolveDataDir();
        // The port is read only once, so a config change takes effect only after the tray
        // restarts.
        port = ReadPort(Path.Combine(dataDir, "ggtv-config.json"));

        statusItem = new ToolStripMenuItem("Status: Checking...");
        // Disabled so the status line reads as text and cannot be clicked.
        statusItem.Enabled = false;

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Giant Gamers TV", null, delegate(object s, EventArgs e) { OpenUrl("/app"); });
        menu.Items.Add("Open Mobile Remote", null, delegate(object s, EventArgs e) { OpenUrl("/remote"); });
        menu.Items.Add("Rescan Media Folders", null, delegate(object s, EventArgs e) { Rescan(); });
        menu.Items.Add("Open Config Folder", null, delegate(object s, EventArgs e) { OpenFolder(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, delegate(object s, EventArgs e) { Exit(); });

        icon = new NotifyIcon();
        icon.Icon = MakeIcon();
        icon.Text = "Giant Gamers TV";
        icon.ContextMenuStrip = menu;
        icon.Visible = true;
        icon.MouseClick += delegate(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                OpenUrl("/app");
            }
        };

        statusTimer = new Timer();
        statusTimer.Interval = StatusIntervalMs;
        statusTimer.Tick += delegate(object s, EventArgs e) { RefreshStatus(); };
        statusTimer.Start();
        // Called at once so the line leaves "Checking..." without waiting 15 seconds for the first
        // tick.
        RefreshStatus();

        // ThreadExit fires when ExitThread ends the loop started by Application.Run. The icon is
        // hidden before it is disposed so it does not linger in the tray.
        ThreadExit += delegate(object s, EventArgs e)
        {
            statusTimer.Stop();
            statusTimer.Dispose();
            icon.Visible = false;
            icon.Dispose();
        };
    }

    // ----- configuration ---------------------------------------------------

    /// <summary>
    /// Where the server keeps its data: GGTV_DATA_DIR if set, otherwise the
    /// installed data folder, or a data folder beside the program's folder
    /// when only that one exists.
    /// </summary>
    internal static string ResolveDataDir()
    {
        string env = Environment.GetEnvironmentVariable("GGTV_DATA_DIR");
        if (!string.IsNullOrEmpty(env))
        {
            return Path.GetFullPath(env);
        }
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string installed = Path.Combine(local, "Giant Gamers TV", "data");
        string source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data"));
        // If the installed folder is missing but a data folder exists one level above the
        // executable's folder, that folder is used. If neither exists, the installed path is
        // returned, and OpenFolder can create it.
        return (Directory.Exists(installed) || !Directory.Exists(source)) ? installed : source;
    }

    /// <summary>Pull server.port straight out of the JSON without a dependency.</summary>
    internal static int ReadPort(string configFile)
    {
        try
        {
            if (!File.Exists(configFile))
            {
                return DefaultPort;
            }
            string text = File.ReadAllText(configFile, Encoding.UTF8);
            // Matches "server": { and then, without crossing a closing brace, "port": followed by
            // 1 to 5 digits. So {"server":{"port":8080}} yields 8080. A port placed after a nested
            // object inside server is not found, and the default applies.
            Match m = Regex.Match(text, "\"server\"\\s*:\\s*\\{[^}]*?\"port\"\\s*:\\s*(\\d{1,5})");
            int port;
            // Five digits can reach 99999, which is why the range is checked as 1 to 65535.
            if (m.Success && int.TryParse(m.Groups[1].Value, out port) && port >= 1 && port <= 65535)
            {
                return port;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return DefaultPort;
    }

    // ----- server status & actions ----------------------------------------

    private void RefreshStatus()
    {
        statusItem.Text = IsRunning()
            ? "Status: Running on Port " + port
            : "Status: Not running";
    }

    private bool IsRunning()
    {
        // The /api/status request runs only when /app does not return 200, because ||
        // short-circuits.
        return Send("GET", "/app", null) == 200 || Send("GET", "/api/status", null) == 200;
    }

    private void Rescan()
    {
        // Sends an empty JSON object. When there is no response, Send gives -1, and the status < 0
        // branch reports that the server is not running.
        int status = Send("POST", "/api/scan", "{}");
        string message;
        if (status >= 200 && status < 300)
        {
            message = "Rescan started.";
        }
        else if (status == 401)
        {
            message = "Sign in to the web app to rescan.";
        }
        else if (status == 409)
        {
            message = "A library scan is already running.";
        }
        else if (status < 0)
        {
            message = "Giant Gamers TV is not running.";
        }
        else
        {
            message = "The rescan was refused (HTTP " + status + ").";
        }
        Notify(message);
    }

    /// <summary>
    /// Fire-and-forget: ask the server to stop itself, then close the tray.
    /// </summary>
    private void Exit()
    {
        // The result is ignored, including -1 when the server is down, so the tray closes either
        // way.
        Send("POST", "/api/admin/shutdown", "{}");
        ExitThread();
    }

    private void OpenUrl(string path)
    {
        try
        {
            // Process.Start hands the URL to the default browser. This uses localhost, while Send
            // uses 127.0.0.1.
            Process.Start("http://localhost:" + port + path);
        }
        catch (Exception ex)
        {
            Notify("Could not open the browser: " + ex.Message);
        }
    }

    private void OpenFolder()
    {
        if (!Directory.Exists(dataDir))
        {
            try
            {
                // A failure here is swallowed; the second existence check decides what to report.
                Directory.CreateDirectory(dataDir);
            }
            catch
            {
            }
        }
        if (!Directory.Exists(dataDir))
        {
            Notify("The config folder does not exist yet: " + dataDir);
            return;
        }
        Process.Start("explorer.exe", "\"" + dataDir + "\"");
    }

    private void Notify(string message)
    {
        icon.ShowBalloonTip(4000, "Giant Gamers TV", message, ToolTipIcon.Info);
    }

    /// <summary>
    /// Local request to the running server on localhost. Returns the HTTP
    /// status code, or -1 when the server cannot be reached.
    /// </summary>
    private int Send(string method, string path, string body)
    {
        try
        {
            // A new request is built for each call, and no state is kept between calls.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            req.Method = method;
            // Timeout bounds GetRequestStream and GetResponse; ReadWriteTimeout bounds writes to
            // the request stream.
            req.Timeout = 5000;
            req.ReadWriteTimeout = 5000;
            req.ContentType = "application/json";
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                return (int)response.StatusCode;
            }
        }
        catch (WebException ex)
        {
            // GetResponse throws a WebException for 4xx and 5xx answers with the response
            // attached, so their status codes are returned. No response means a connection failure
            // or timeout, which is returned as -1.
            HttpWebResponse bad = ex.Response as HttpWebResponse;
            if (bad == null)
            {
                return -1;
            }
            int code = (int)bad.StatusCode;
            // Closes the error response to release its connection.
            bad.Close();
            return code;
        }
    }

    // ----- icon ------------------------------------------------------------

    /// <summary>
    /// The icon associated with the executable, at small icon size. Falls
    /// back to a plain drawn G only if extraction fails, so the tray never
    /// shows a blank slot.
    /// </summary>
    private static Icon MakeIcon()
    {
        try
        {
            Icon own = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (own != null)
            {
                // Builds a new icon at the system's small icon size from the extracted one.
                return new Icon(own, SystemInformation.SmallIconSize);
            }
        }
        catch (Exception)
        {
        }
        return DrawIcon();
    }

    /// <summary>A drawn orange "G" icon, used only as a fallback.</summary>
    private static Icon DrawIcon()
    {
        using (Bitmap bitmap = new Bitmap(16, 16))
        using (Graphics g = Graphics.FromImage(bitmap))
        using (Font font = new Font("Consolas", 9f, FontStyle.Bold, GraphicsUnit.Point))
        using (Brush orange = new SolidBrush(Color.FromArgb(255, 176, 0)))
        using (Brush black = new SolidBrush(Color.Black))
        {
            g.Clear(Color.Transparent);
            g.FillRectangle(orange, 0, 0, 16, 16);
            // The -1 and -2 offsets shift the glyph up and left so it fits inside the 16-pixel
            // square.
            g.DrawString("G", font, black, -1f, -2f);
            // The bitmap is disposed when the using block ends, but the returned icon wraps the
            // separate handle created by GetHicon.
            return Icon.FromHandle(bitmap.GetHicon());
        }
    }
}
