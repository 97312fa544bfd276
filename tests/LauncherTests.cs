/*
 * The launcher: end to end through the bundled DorvizoEntry executable in a made install folder,
 * and the rules of DorvizoEntry.Command that those launches rest on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Each test gets its own unique temp folder from the constructor, and Dispose deletes it.
/// XDG_DATA_HOME is set for the whole process, which works because the assembly attribute in
/// HostSession.cs turns off parallel test runs.
/// </summary>
public class LauncherTests : IDisposable {
    private const string AppId = "C079A468-9AB0-49EE-B9CD-6B5D0DFE1237";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// local is the "share" folder under a fresh temp folder, and Dispose deletes that parent so
    /// the sibling install folder goes with it.
    /// </summary>
    private readonly string local = Path.Combine(Path.GetTempPath(), "dorvizo-" + Guid.NewGuid().ToString("N"), "share");
    private readonly string root;
    /// <summary>
    /// Set by Update and read afterwards by the tests that check the worker's launched.txt or
    /// tamper with its files.
    /// </summary>
    private string transaction;

    /// <summary>
    /// An install folder named "share\Gyeol" beside the local data folder, so its path is the local
    /// data folder, a backslash and a name, with version 1.2.3's runtime in place.
    /// </summary>
    public LauncherTests() {
        root = local + "\\Gyeol";
        // Creating root does not create local, because the backslash makes root a sibling named
        // "share\Gyeol" on this platform, so local is created on the next line.
        Directory.CreateDirectory(Path.Combine(root, "versions", "1.2.3", "runtime"));
        Directory.CreateDirectory(local);
        // The stub runtime has to exist at versions/1.2.3/runtime, because the tests expect
        // Command()[0] to point at it and read launched.txt from the same folder.
        File.Copy(Path.Combine(HostSession.Root, "stubs/pythonw/pythonw.exe"), Path.Combine(root, "versions", "1.2.3", "runtime", "pythonw.exe"));
        Ini("[DORVIZO]\nAppId=" + AppId + "\nVersion=1.2.3\n");
        // Only the in-process DorvizoEntry.Command calls use this; Launch sets the variable again
        // for the child process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
    }
    public void Dispose() { Directory.Delete(Path.GetDirectoryName(local), true); }

    private void Ini(string text) { File.WriteAllText(Path.Combine(root, "install-state.ini"), text); }
    private static void Write(string path, object value) { File.WriteAllText(path, Json.Serialize(value)); }
    /// <summary>
    /// Lowercase hex without separators: the bytes AB 01 become "AB-01" from BitConverter, then
    /// "ab01".
    /// </summary>
    private static string Hash(string path) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// An update left in the given journal phase, with an approved, hashed worker.
    /// </summary>
    private void Update(string phase, string extraName = null) {
        string id = "00112233445566778899aabbccddeeff";
        transaction = Path.Combine(root, "updates", id);
        // Clearing an existing transaction lets a test call Update again to reset the files it has
        // just tampered with.
        if (Directory.Exists(transaction)) Directory.Delete(transaction, true);
        string worker = Path.Combine(transaction, "worker");
        Directory.CreateDirectory(Path.Combine(worker, "runtime"));
        Directory.CreateDirectory(Path.Combine(worker, "app", "dorvizo"));
        File.Copy(Path.Combine(HostSession.Root, "stubs/pythonw/pythonw.exe"), Path.Combine(worker, "runtime", "pythonw.exe"));
        File.WriteAllText(Path.Combine(worker, "app", "dorvizo", "update_worker.py"), "# worker\n");
        Dictionary<string, object> files = new Dictionary<string, object> {
            { "runtime/pythonw.exe", Hash(Path.Combine(worker, "runtime", "pythonw.exe")) },
            { "app/dorvizo/update_worker.py", Hash(Path.Combine(worker, "app", "dorvizo", "update_worker.py")) }
        };
        // The extra entry copies the pythonw hash, so only its path can make it wrong, for example
        // "../outside.exe", which points outside the worker folder.
        if (extraName != null) files[extraName] = files["runtime/pythonw.exe"];
        Write(Path.Combine(worker, "payload-manifest.json"), new Dictionary<string, object> { { "files", files } });
        // The write order matters: update-entry.json hashes approved.json and the manifest after
        // they are written, so appending even a space to either one afterwards breaks the match.
        Write(Path.Combine(transaction, "journal.json"), new Dictionary<string, object> { { "root", root }, { "id", id }, { "phase", phase } });
        Write(Path.Combine(transaction, "approved.json"), new Dictionary<string, object> { { "id", id }, { "root", root } });
        Write(Path.Combine(root, "update-entry.json"), new Dictionary<string, object> { { "directory", transaction }, { "id", id },
            { "approval_sha256", Hash(Path.Combine(transaction, "approved.json")) }, { "manifest_sha256", Hash(Path.Combine(worker, "payload-manifest.json")) } });
        Write(Path.Combine(root, "update-state.json"), new Dictionary<string, object> { { "directory", transaction }, { "id", id } });
    }
    private string[] Command(params string[] args) { return DorvizoEntry.Command(root, args); }
    /// <summary>
    /// Any IOException subclass counts as a refusal.
    /// </summary>
    private void Refused(params string[] args) { Assert.ThrowsAny<IOException>(() => Command(args)); }

    /// <summary>
    /// Runs the bundled launcher from the install folder. Mono's process start turns the
    /// backslash of the runtime's path into a slash, so share/Gyeol leads to the same folder.
    /// </summary>
    private int Launch(params string[] args) {
        string launcher = Path.Combine(root, "DorvizoEntry");
        // File.Copy fails if the file already exists, so Launch can run only once per test.
        File.Copy(Path.Combine(HostSession.Root, "DorvizoEntry/bin/Debug/DorvizoEntry"), launcher);
        Process.Start("ln", "-s \"" + root + "\" \"" + Path.Combine(local, "Gyeol") + "\"").WaitForExit();
        ProcessStartInfo info = new ProcessStartInfo(launcher, String.Join(" ", args)) { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = local;
        using (Process process = Process.Start(info)) {
            // A launcher still running after 5 seconds is taken to be showing its "DORVIZO"
            // message box: the window is focused and Return is pressed, and the launcher then has
            // 15 more seconds to exit.
            if (!process.WaitForExit(5000)) {
                HostSession.Xdotool("search --sync --onlyvisible --name \"^DORVIZO$\" windowfocus --sync key Return");
                Assert.True(process.WaitForExit(15000));
            }
            Thread.Sleep(1000);
            return process.ExitCode;
        }
    }

    [Fact]
    public void NormalLaunchStartsTheInstalledRuntime() {
        // The options after the fixed interpreter and module prefix reach the runtime unchanged.
        Assert.Equal(0, Launch("--no-browser", "--port", "8765"));
        Assert.Equal(new[] { "-B", "-X", "utf8", "-m", "dorvizo.desktop_windows", "--no-browser", "--port", "8765" },
            File.ReadAllLines(Path.Combine(root, "versions", "1.2.3", "runtime", "launched.txt")));
    }

    [Fact]
    public void UnfinishedUpdateStartsTheRecoveryWorker() {
        Update("installing");
        // The "installing" phase makes the worker's own runtime start with --transaction and the
        // transaction folder.
        Assert.Equal(0, Launch());
        Assert.Equal(new[] { "-B", "-X", "utf8", "-m", "dorvizo.update_worker", "--transaction", transaction },
            File.ReadAllLines(Path.Combine(transaction, "worker", "runtime", "launched.txt")));
    }

    [Fact]
    public void RefusalShowsAnErrorBoxAndExitsOne() {
        Assert.Equal(1, Launch("--bogus"));
        // With no launched.txt, the refused launch never started the runtime.
        Assert.False(File.Exists(Path.Combine(root, "versions", "1.2.3", "runtime", "launched.txt")));
    }

    [Fact]
    public void OwnerMustBeALocalInstallWithTheAppId() {
        Assert.Equal(Path.Combine(root, "versions", "1.2.3", "runtime", "pythonw.exe"), Command()[0]);
        // Neither the data folder itself nor an unrelated folder counts as an install.
        Assert.ThrowsAny<IOException>(() => DorvizoEntry.Command(local, new string[0]));
        Assert.ThrowsAny<IOException>(() => DorvizoEntry.Command(Path.GetTempPath(), new string[0]));
        // Folders with other names under local are refused even with a valid copied
        // install-state.ini.
        foreach (string folder in new[] { local + "\\Dorvizo", local + "\\DorvizoBeta\\x" }) {
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(root, "install-state.ini"), Path.Combine(folder, "install-state.ini"));
            Assert.ThrowsAny<IOException>(() => DorvizoEntry.Command(folder, new string[0]));
        }
        Ini("[DORVIZO]\nAppId=00000000-0000-0000-0000-000000000000\nVersion=1.2.3\n");
        Refused();
    }

    [Fact]
    public void LaunchOptionsArePassedOnOrRefused() {
        // The command is the runtime path, then -B, -X, utf8, -m and the module, so the options
        // start at index 6.
        Assert.Equal(new[] { "--data", "d", "--bind", "127.0.0.1", "--no-browser" }, new ArraySegment<string>(Command("--data", "d", "--bind", "127.0.0.1", "--no-browser"), 6, 5));
        Refused("--verbose");
        // --port without its value is refused.
        Refused("--port");
    }

    [Theory]
    [InlineData("; note\n[dorvizo]\nAppId=x\n[DORVIZO]\nappid=" + AppId + "\nVERSION = 1.20.3\n", "1.20.3")]
    [InlineData("AppId=" + AppId + "\n[DORVIZO]\nVersion=1.2.3\n", null)]
    [InlineData("[DORVIZO]\nAppId=" + AppId + "\nVersion=1.2.3\n[DORVIZO]\n", null)]
    [InlineData("[DORVIZO]\nAppId=" + AppId + "\nAppId=" + AppId + "\nVersion=1.2.3\n", null)]
    [InlineData("[DORVIZO]\nAppId=" + AppId + "\nVersion\n", null)]
    [InlineData("[DORVIZO]\nAppId=" + AppId + "\nVersion=01.2.3\n", null)]
    [InlineData("[DORVIZO]\nAppId=" + AppId + "\nVersion=70000.0.0\n", null)]
    public void InstallStateAndVersionRules(string ini, string version) {
        Ini(ini);
        if (version == null) Refused();
        else Assert.Equal(Path.Combine(root, "versions", version, "runtime", "pythonw.exe"), Command()[0]);
    }

    [Fact]
    public void FinishedJournalFallsThroughAndUnknownPhaseIsRefused() {
        Update("committed");
        // A "committed" journal falls through to the normal desktop module at index 5.
        Assert.Equal("dorvizo.desktop_windows", Command()[5]);
        Update("paused");
        Refused();
    }

    [Fact]
    public void ChangedApprovalManifestOrWorkerIsRefused() {
        Update("recovering");
        // "recovering" starts the worker, the same as "installing".
        Assert.Equal("dorvizo.update_worker", Command()[5]);
        File.AppendAllText(Path.Combine(transaction, "worker", "app", "dorvizo", "update_worker.py"), "# changed\n");
        Refused();
        Update("recovering");
        File.AppendAllText(Path.Combine(transaction, "worker", "payload-manifest.json"), " ");
        Refused();
        Update("recovering");
        File.AppendAllText(Path.Combine(transaction, "approved.json"), " ");
        Refused();
    }

    [Fact]
    public void UnlistedOrEscapingWorkerFilesAreRefused() {
        Update("recovering");
        // A file in the worker folder that the manifest does not list is enough to refuse.
        File.WriteAllText(Path.Combine(transaction, "worker", "app", "extra.py"), "");
        Refused();
        Update("recovering", "../outside.exe");
        Refused();
    }
}
