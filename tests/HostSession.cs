/*
 * Acts as the parent process of DorvizoMusicroomHost.exe: starts the Core stand-in and the built
 * host under Mono (the tests run under xvfb-run), types protocol lines into the host's standard
 * input, and waits for the events on its standard output and the page messages on its standard
 * error. Lines written to Actions are the page's own actions (STANDIN_PAGE_ACTIONS).
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class HostSession : IDisposable {
    internal static readonly string Root = FindRoot();
    internal static readonly string HostExe = Path.Combine(Root, "DorvizoMusicroomHost/bin/Debug/DorvizoMusicroomHost.exe");
    internal readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorvizo-" + Guid.NewGuid().ToString("N"))).FullName;
    internal readonly string Url;
    internal readonly int Port;
    private Process core;
    private Process host;
    private Process manager;
    private readonly BlockingCollection<string> events = new BlockingCollection<string>();
    private readonly BlockingCollection<string> page = new BlockingCollection<string>();
    internal readonly StringBuilder Seen = new StringBuilder();

    /// <summary>
    /// Starts the Core stand-in, writes the page's first actions, and starts the host; with
    /// windowManager, after a window manager for minimising and the title bar's close.
    /// </summary>
    internal HostSession(string actions = "{\"replaceState\":\"/\"}\n{\"postMessage\":{\"type\":\"musicroomAuthenticated\"}}\n", bool windowManager = false) {
        if (windowManager) {
            manager = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true });
            Thread.Sleep(1000);
        }
        core = Run("python3", Path.Combine(Root, "stubs/core/core.py") + " 0");
        Url = core.StandardOutput.ReadLine();
        Port = new Uri(Url).Port;
        File.WriteAllText(Actions, actions);
        host = Run("mono", HostExe);
        Pump(host.StandardOutput, events);
        Pump(host.StandardError, page);
    }
    internal string Actions { get { return Path.Combine(Folder, "actions.jsonl"); } }

    private Process Run(string file, string arguments) {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        info.EnvironmentVariables["STANDIN_PAGE_ACTIONS"] = Actions;
        return Process.Start(info);
    }
    private static void Pump(StreamReader reader, BlockingCollection<string> lines) {
        new Thread(delegate() {
            for (string line; (line = reader.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
    }
    private static string FindRoot() {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Dorvizo.slnx"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    internal void Send(string line) {
        host.StandardInput.Write(line + "\n");
        host.StandardInput.Flush();
    }
    internal void Act(string action) { File.AppendAllText(Actions, action + "\n"); }
    /// <summary>
    /// Waits for the next event line that holds every fragment, passing over the others.
    /// </summary>
    internal string Expect(params string[] fragments) { return Next(events, fragments); }
    internal string ExpectPage(params string[] fragments) { return Next(page, fragments); }
    private string Next(BlockingCollection<string> lines, string[] fragments) {
        string line;
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        while (lines.TryTake(out line, (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds))) {
            Seen.AppendLine(line);
            if (Array.TrueForAll(fragments, fragment => line.Contains(fragment))) return line;
        }
        throw new Xunit.Sdk.XunitException("no line with " + String.Join(" ", fragments) + " after:\n" + Seen);
    }

    /// <summary>
    /// Initialize, ready, and the bootstrap navigation to its ready state.
    /// </summary>
    internal void Open() {
        Send("{\"command\":\"initialize\",\"profile\":\"" + Path.Combine(Folder, "profile") + "\"}");
        Expect("\"event\":\"ready\"");
        Send("{\"command\":\"navigate\",\"url\":\"" + Url + "\"}");
        Expect("\"navigation\"", "\"generation\":1", "\"loading\"");
        Expect("\"navigation\"", "\"generation\":1", "\"state\":\"ready\"");
    }
    internal void Running() {
        Send("{\"command\":\"status\",\"state\":\"running\",\"text\":\"Core\",\"update_status\":\"\",\"channel\":\"stable\",\"update_enabled\":true}");
    }
    internal void StopCore() { core.Kill(); core.WaitForExit(); }
    /// <summary>
    /// Acknowledges the close and returns the host's exit code after "closed".
    /// </summary>
    internal int Finish() {
        Send("{\"command\":\"shutdown-complete\"}");
        Expect("\"event\":\"closed\"");
        Assert.True(host.WaitForExit(30000));
        return host.ExitCode;
    }
    internal int Lose() {
        host.StandardInput.Close();
        Expect("\"code\":\"parent_lost\"");
        Expect("\"event\":\"closed\"", "\"parent_lost\":true");
        Assert.True(host.WaitForExit(30000));
        return host.ExitCode;
    }
    /// <summary>
    /// Clicks a point given relative to the first visible window whose name matches.
    /// </summary>
    internal static void Click(string name, int x, int y) {
        string window = Xdotool("search --sync --onlyvisible --name \"" + name + "\"").Split('\n')[0];
        Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1");
        Thread.Sleep(700);
    }
    /// <summary>
    /// Opens the DORVIZO menu with a click and goes on with the keys, e.g. "Down Return" for its
    /// first item or "Right Return" for the first of the update menu.
    /// </summary>
    internal static void Menu(string keys) {
        Click(" DORVIZO$", 52, 13);
        Xdotool("key --delay 300 " + keys);
        Thread.Sleep(700);
    }
    /// <summary>
    /// X, Y, WIDTH and HEIGHT of the first visible window whose name matches.
    /// </summary>
    internal static int[] Geometry(string name) {
        string shell = Xdotool("search --sync --onlyvisible --name \"" + name + "\" getwindowgeometry --shell");
        return Array.ConvertAll(new[] { "X", "Y", "WIDTH", "HEIGHT" }, key => int.Parse(Regex.Match(shell, key + "=(\\d+)").Groups[1].Value));
    }
    /// <summary>
    /// The pixels of the status bar's text, as ImageMagick lists them.
    /// </summary>
    internal static string StatusBar() {
        int[] window = Geometry(" DORVIZO$");
        return Xdotool("-window root -crop 600x16+" + window[0] + "+" + (window[1] + window[3] - 19) + " txt:-", "import");
    }
    /// <summary>
    /// Runs an X tool, xdotool unless another is named, for at most 20 seconds; returns its output.
    /// </summary>
    internal static string Xdotool(string arguments, string tool = "xdotool") {
        using (Process run = Process.Start(new ProcessStartInfo("timeout", "20 " + tool + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = run.StandardOutput.ReadToEnd().Trim();
            run.WaitForExit();
            return output;
        }
    }
    public void Dispose() {
        foreach (Process process in new[] { host, core, manager })
            try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
