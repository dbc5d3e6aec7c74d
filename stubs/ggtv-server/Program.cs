using System;
using System.Net;
using System.Text;

/// <summary>
/// Stand-in for the Giant Gamers TV server, a host program that these machines lack. It serves no
/// library: it answers on localhost the requests that ggtv-tray makes (the /app and /remote pages,
/// /api/status, /api/scan and /api/admin/shutdown) and prints one line for each request.
/// Usage: mono ggtv-server.exe [PORT], 7788 when no port is given.
/// </summary>
internal static class Program
{
    /// <summary>How long a scan started by POST /api/scan runs.</summary>
    private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(5);

    private static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 7788;
        HttpListener listener = new HttpListener();
        // Loopback only: the tray asks 127.0.0.1 and sends the browser to localhost.
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Giant Gamers TV server stand-in listening on port " + port);
        DateTime scanEnds = DateTime.MinValue;
        bool running = true;
        while (running)
        {
            HttpListenerContext context = listener.GetContext();
            string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            bool scanning = DateTime.UtcNow < scanEnds;
            int status = 200;
            string type = "application/json";
            string body = "{}";
            if (request == "GET /app" || request == "GET /remote")
            {
                type = "text/html";
                body = "<!DOCTYPE html><html><body><h1>Giant Gamers TV server stand-in</h1><p>This page stands in for the "
                    + (request == "GET /app" ? "web app" : "mobile remote") + ".</p></body></html>";
            }
            else if (request == "GET /api/status")
            {
                body = "{\"scanning\": " + (scanning ? "true" : "false") + "}";
            }
            else if (request == "POST /api/scan")
            {
                // One scan at a time, as the tray's 409 message expects.
                status = scanning ? 409 : 202;
                if (!scanning)
                {
                    scanEnds = DateTime.UtcNow + ScanTime;
                }
            }
            else if (request == "POST /api/admin/shutdown")
            {
                // Answered first, then the loop ends and the listener stops.
                running = false;
            }
            else
            {
                status = 404;
            }
            Console.WriteLine(request + " " + status);
            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
        listener.Stop();
    }
}
