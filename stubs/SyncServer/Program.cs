// Stand-in for the vendor's holiday sync and update server, for runs and tests on this machine.
// It answers what HolidaySyncService (src/portable_sync.cs) asks on http://localhost:8000/:
//   GET /api/v1/desktop_sync.php?year=Y&version=V  and  GET /api/v1/desktop/sync?year=Y&version=V
// Holidays come from holidays-Y.tsv beside the program. Command line:
//   --latest VERSION  latest_binary_version (default: the version the client sends, so no update)
//   --notes TEXT      release_notes_ne
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

internal static class SyncServer
{
    private const string Prefix = "http://localhost:8000/";
    private const string DownloadPrefix = "https://patro-updates.example/downloads/";

    private static void Main(string[] args)
    {
        string latest = null;
        string notes = "";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--latest") latest = args[i + 1];
            else if (args[i] == "--notes") notes = args[i + 1];
        }

        var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        Console.WriteLine("Sync stand-in listening on " + Prefix);

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context, latest, notes);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private static void Answer(HttpListenerContext context, string latest, string notes)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
        if (request.HttpMethod != "GET" || (path != "/api/v1/desktop_sync.php" && path != "/api/v1/desktop/sync"))
        {
            Write(context.Response, 404, "{\"status\": \"error\", \"message\": \"not found\"}");
            return;
        }

        string year = request.QueryString["year"] ?? "";
        string version = request.QueryString["version"] ?? "0.0.0";
        string dataFile = Path.Combine(AppContext.BaseDirectory, "holidays-" + year + ".tsv");
        if (!int.TryParse(year, out _) || !File.Exists(dataFile))
        {
            Write(context.Response, 404, "{\"status\": \"error\", \"message\": " + JsonSerializer.Serialize("no holidays for year " + year) + "}");
            return;
        }

        string latestVersion = latest ?? version;
        bool hasUpdate = Version.TryParse(latestVersion, out Version latestV) &&
                         Version.TryParse(version, out Version askedV) && latestV > askedV;

        var items = new List<string>();
        foreach (string line in File.ReadAllLines(dataFile, Encoding.UTF8))
        {
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split('\t');
            items.Add("    {\"id\": " + int.Parse(f[0]) + ", \"bs_month\": " + int.Parse(f[1]) + ", \"bs_day\": " + int.Parse(f[2]) +
                      ", \"title_ne\": " + JsonSerializer.Serialize(f[3]) + ", \"is_gazetted\": " + (f[4].Trim() == "true" ? "true" : "false") + "}");
        }

        var json = new StringBuilder();
        json.Append("{\n");
        json.Append("  \"status\": \"success\",\n");
        json.Append("  \"year\": " + int.Parse(year) + ",\n");
        json.Append("  \"latest_binary_version\": " + JsonSerializer.Serialize(latestVersion) + ",\n");
        json.Append("  \"has_binary_update\": " + (hasUpdate ? "true" : "false") + ",\n");
        json.Append("  \"release_notes_ne\": " + JsonSerializer.Serialize(notes) + ",\n");
        json.Append("  \"setup_exe\": " + JsonSerializer.Serialize(DownloadPrefix + "Setup-v" + latestVersion + ".exe") + ",\n");
        json.Append("  \"holidays\": [\n" + string.Join(",\n", items) + "\n  ]\n");
        json.Append("}\n");
        Write(context.Response, 200, json.ToString());
    }

    private static void Write(HttpListenerResponse response, int status, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
