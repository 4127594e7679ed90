using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using EvriNix.Desktop.Common;
using EvriNix.Desktop.Patro;
using Microsoft.Win32;
using Xunit;

// The forms, the settings file, the registry and the sync service are shared state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSupport
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxviVel";
    public static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvriNix", "SajiloPatro", "config.txt");
    public static readonly string CacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriNix", "SajiloPatro", "sync_2083.json");
    public static readonly string CrashLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvriNix", "SajiloPatro", "logs", "crash.log");

    /// <summary>
    /// Fresh settings, cache, holidays and Run key in the run's throwaway HOME. The Run key exists,
    /// as on Windows; it is made on disk so that this process holds no stale copy of it.
    /// </summary>
    public static void Reset()
    {
        foreach (string file in new[] { ConfigFile, CacheFile })
            if (File.Exists(file)) File.Delete(file);
        Registry.CurrentUser.DeleteSubKeyTree(RunKey, false);
        Directory.CreateDirectory(RegistryDir(RunKey));
        NepaliCalendar.ClearDynamicHolidays();
    }

    // Mono keeps HKCU under HOME as one folder per key, lower case, with a values.xml.
    public static string RegistryDir(string key) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant());

    /// <summary>The values of a key as written on disk (by this process or another).</summary>
    public static Dictionary<string, string> RegistryValues(string key)
    {
        string file = Path.Combine(RegistryDir(key), "values.xml");
        if (!File.Exists(file)) return new Dictionary<string, string>();
        return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    public static void SetField(object owner, string name, object value) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);

    public static object Call(object owner, string name, params object[] args) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(owner, args);

    /// <summary>Raises a control's Click (or DoubleClick) as a mouse would.</summary>
    public static void Raise(Control control, string onEvent) =>
        typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

    public static ToolStripMenuItem Item(ToolStripItemCollection items, string text) =>
        items.OfType<ToolStripMenuItem>().First(i => i.Text.Contains(text));

    /// <summary>Pumps the message queue until the condition holds.</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static Program.PatroAppContext StartApp()
    {
        var app = new Program.PatroAppContext(false);
        Application.DoEvents();
        return app;
    }

    /// <summary>Stops the app's timers and closes its windows, as Exit does, without ending the run.</summary>
    public static void Close(Program.PatroAppContext app)
    {
        foreach (FieldInfo f in app.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            if (f.GetValue(app) is IDisposable d) d.Dispose();
    }
}

/// <summary>The sync-server stand-in (stubs/SyncServer) on localhost:8000, stopped by its process id.</summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process process;

    private StubServer(params string[] args)
    {
        Assert.False(PortOpen(), "port 8000 is already taken");
        string dll = Path.Combine(RepoRoot(), "stubs", "SyncServer", "bin", "Debug", "net10.0", "SyncServer.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // The stand-in's own line says it listens: a connection made while HttpListener.Start runs
        // can crash the listener on Linux, so the port is not probed until then.
        var listening = new ManualResetEventSlim();
        process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("Sync stand-in listening")) listening.Set(); };
        process.BeginOutputReadLine();
        if (!listening.Wait(20000))
        {
            Dispose();
            Assert.Fail("the sync stand-in did not start");
        }
    }

    public static StubServer Start(params string[] args) => new StubServer(args);

    private static bool PortOpen()
    {
        try { using (new TcpClient("localhost", 8000)) return true; }
        catch (SocketException) { return false; }
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit(5000);
        while (PortOpen()) Thread.Sleep(50);
    }
}
