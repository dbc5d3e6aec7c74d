using System;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// ggtv-tray.exe: the Windows tray companion for Giant Gamers TV.
///
/// It puts an icon in the notification area with a right-click menu to open
/// the app, open the mobile remote, rescan, open the config folder or exit,
/// and a live status line. A left click opens the Giant Gamers TV web app.
///
/// The companion does no library work itself. Status, shutdown and rescan are
/// all requests to the running server's /api/status, /api/admin/shutdown and
/// /api/scan endpoints. If the server is not running the menu still works and
/// simply opens the URL.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Routes exceptions raised on the UI thread to ThreadException instead of the default
        // error dialog, so they reach the log and the tray stays up.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
        {
            LogError("ThreadException", e.Exception);
        };
        // Catches failures on other threads as well; ExceptionObject need not be an Exception, so
        // the cast can yield null, which LogError records as "null".
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
        {
            LogError("UnhandledException", e.ExceptionObject as Exception);
        };

        try
        {
            // One copy at a time: a second launch notices the mutex and exits
            // cleanly instead of stacking tray icons.
            bool isFirst;
            // The mutex is held for the whole Run call; disposing it at the end of the using
            // releases the name for the next launch.
            using (new System.Threading.Mutex(true, "GiantGamersTV.Tray", out isFirst))
            {
                if (!isFirst)
                {
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApp());
            }
        }
        catch (Exception ex)
        {
            // A startup failure must never be swallowed silently: that is how a
            // tray icon just never appears. Record it in the error log.
            LogError("MainCatch", ex);
        }
    }

    /// <summary>
    /// Writes to the installed data folder, not the resolved one, so errors still land somewhere
    /// even if the configured directory is unusable.
    /// </summary>
    private static void LogError(string source, Exception ex)
    {
        try
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = Path.Combine(local, "Giant Gamers TV", "data");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Round-trip UTC timestamps keep lines sortable across restarts; each call appends one
            // line.
            File.AppendAllText(Path.Combine(dir, "tray-error.log"),
                string.Format("[{0}] {1}: {2}\r\n", DateTime.UtcNow.ToString("o"), source, ex != null ? ex.ToString() : "null"));
        }
        catch
        {
            // Nothing left to report to; never let the logger throw.
        }
    }
}
