/*
 * The rules that the host's jobs rest on: the parent protocol's checks, the export route, request,
 * fetch and write (against the Core stand-in), the save path, the navigation state and the picked
 * folder check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class HostRulesTests {
    private static Dictionary<string, object> Message(string json) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }

    [Fact]
    public void ProtocolReadsObjectsAndChecksFields() {
        // Console streams are global, so the originals are kept and restored in finally; otherwise
        // a failed assertion would leave later code reading the fake input.
        TextReader input = Console.In;
        TextWriter output = Console.Out;
        StringWriter written = new StringWriter();
        try {
            // The three lines are an object, an array and a null literal. The first parses, the
            // next two each throw, and the fourth Read hits end of input and returns null.
            Console.SetIn(new StringReader("{\"command\":\"reload\",\"on\":true}\n[1]\nnull\n"));
            Dictionary<string, object> message = HostProtocol.Read();
            // Keys demands exactly the listed set: a message with command and on passes, while a
            // missing key or a different key throws.
            HostProtocol.Keys(message, "command", "on");
            Assert.Throws<InvalidDataException>(() => HostProtocol.Keys(message, "command"));
            Assert.Throws<InvalidDataException>(() => HostProtocol.Keys(message, "command", "url"));
            // The number is a maximum length: "reload" has 6 characters, so 6 passes and 5 throws.
            // A boolean field also fails Text, and a string field fails Boolean.
            Assert.Equal("reload", HostProtocol.Text(message, "command", 6));
            Assert.Throws<InvalidDataException>(() => HostProtocol.Text(message, "command", 5));
            Assert.Throws<InvalidDataException>(() => HostProtocol.Text(message, "on", 5));
            Assert.True(HostProtocol.Boolean(message, "on"));
            Assert.Throws<InvalidDataException>(() => HostProtocol.Boolean(message, "command"));
            Assert.Throws<InvalidDataException>(() => HostProtocol.Read());
            Assert.Throws<InvalidDataException>(() => HostProtocol.Read());
            Assert.Null(HostProtocol.Read());
            Console.SetOut(written);
            // Emit takes the event name and then alternating keys and values. The newline in
            // "a\nb" is escaped, so the event stays one line ending in Environment.NewLine.
            HostProtocol.Emit("closed", "browser_exited", true, "code", "a\nb");
        }
        finally {
            Console.SetIn(input);
            Console.SetOut(output);
        }
        Assert.Equal("{\"event\":\"closed\",\"browser_exited\":true,\"code\":\"a\\nb\"}" + Environment.NewLine, written.ToString());
    }

    [Fact]
    public void ProfileAndPickedFolderMustBeLocalAndAbsolute() {
        string folder = Path.GetTempPath().TrimEnd('/');
        // The trailing slash is dropped, so "/tmp/" comes back as "/tmp".
        Assert.Equal(folder, HostProtocol.ProfilePath(folder + "/"));
        string code;
        int hresult;
        Assert.True(FolderDialogNative.SupportedPath(folder, out code, out hresult));
        foreach (string path in new[] { "relative/music", @"\\server\share\music" }) {
            Assert.Throws<InvalidDataException>(() => HostProtocol.ProfilePath(path));
            Assert.False(FolderDialogNative.SupportedPath(path, out code, out hresult));
            Assert.Equal("unsupported_path", code);
            // A failure HRESULT has its top bit set, so it reads as negative.
            Assert.True(hresult < 0);
        }
        // An absolute path that does not exist is told apart from an unsupported one by the code
        // path_unavailable.
        Assert.False(FolderDialogNative.SupportedPath(folder + "/missing-" + Guid.NewGuid(), out code, out hresult));
        Assert.Equal("path_unavailable", code);
    }

    [Fact]
    public void PersonalDataRouteShapes() {
        // A full revision is "8." followed by 64 hex characters.
        string revision = "\"export_revision\":\"8." + new string('a', 64) + "\"";
        string id = "\"0123456789abcdef0123456789abcdef\"";
        // The second argument names the operation expected. Cancel messages need no route and give
        // null, while an unknown operation name throws (see the last assert).
        Assert.Null(PersonalDataExport.Route(Message("{\"type\":\"cancelPersonalData\",\"id\":\"x\"}"), "cancelPersonalData"));
        // Without a revision the sections go into the query string comma-joined, in the order
        // given.
        Assert.Equal("/api/personal-data/export?sections=playlists,favorites",
            PersonalDataExport.Route(Message("{\"type\":\"t\",\"id\":\"x\",\"sections\":[\"playlists\",\"favorites\"]}"), "savePersonalData"));
        // With a revision and playlist ids the route carries no query string.
        Assert.Equal("/api/personal-data/export",
            PersonalDataExport.Route(Message("{\"type\":\"t\",\"id\":\"x\",\"sections\":[\"playlists\"]," + revision + ",\"playlist_ids\":[" + id + "]}"), "savePersonalData"));
        // Refused are playlist ids without a revision or without the playlists section, and
        // duplicate ids. Also refused are duplicate, unknown or empty sections, and a revision
        // shorter than the full form.
        foreach (string refused in new[] {
            "\"sections\":[\"playlists\"],\"playlist_ids\":[" + id + "]",
            "\"sections\":[\"favorites\"]," + revision + ",\"playlist_ids\":[" + id + "]",
            "\"sections\":[\"playlists\"]," + revision + ",\"playlist_ids\":[" + id + "," + id + "]",
            "\"sections\":[\"favorites\",\"favorites\"]",
            "\"sections\":[\"passwords\"]",
            "\"sections\":[]",
            "\"sections\":[\"playlists\"],\"export_revision\":\"8.abc\"" })
            Assert.Throws<InvalidDataException>(() => PersonalDataExport.Route(Message("{\"type\":\"t\",\"id\":\"x\"," + refused + "}"), "savePersonalData"));
        Assert.Throws<InvalidDataException>(() => PersonalDataExport.Route(Message("{\"type\":\"t\",\"id\":\"x\",\"sections\":[\"playlists\"]}"), "deletePersonalData"));
    }

    [Fact]
    public void ExportsAreFetchedFromTheCoreWithTheSessionCookie() {
        ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(HostSession.Root, "stubs/core/core.py") + " 0") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process core = Process.Start(info)) {
            try {
                int port = new Uri(core.StandardOutput.ReadLine()).Port;
                string revision = core.StandardOutput.ReadLine();
                HttpWebRequest page = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
                page.CookieContainer = new CookieContainer();
                page.GetResponse().Close();
                // A plain request to the root sets the dorvizo_session cookie that every export
                // request below must carry.
                string session = page.CookieContainer.GetCookies(page.RequestUri)["dorvizo_session"].Value;

                string bundle = Encoding.UTF8.GetString(DiagnosticsExport.Fetch(DiagnosticsExport.CreateRequest(port, session)));
                Assert.Contains("\"requests_served\"", bundle);
                // The second argument is a byte limit, and the 16-byte limit is below the bundle's
                // size. A third argument naming the personal-data file does not match a
                // diagnostics response and gives InvalidDataException.
                Assert.Throws<DiagnosticsExportTooLargeException>(() => DiagnosticsExport.Fetch(DiagnosticsExport.CreateRequest(port, session), 16, DiagnosticsExport.Filename));
                Assert.Throws<InvalidDataException>(() => DiagnosticsExport.Fetch(DiagnosticsExport.CreateRequest(port, session), DiagnosticsExport.MaximumBytes, PersonalDataExport.Filename));
                // A well-formed but unknown session token is rejected by Core, which surfaces as a
                // WebException.
                Assert.Throws<WebException>(() => DiagnosticsExport.Fetch(DiagnosticsExport.CreateRequest(port, "x." + new string('0', 64))));

                Func<string, byte[]> save = delegate(string fields) {
                    Dictionary<string, object> message = Message("{\"type\":\"savePersonalData\",\"id\":\"x\"," + fields + "}");
                    return PersonalDataExport.Fetch(PersonalDataExport.CreateRequest(port, session, message), message);
                };
                Assert.Contains("\"favorites\"", Encoding.UTF8.GetString(save("\"sections\":[\"favorites\"]")));
                // Only the chosen playlist is exported: "Late night" appears and "Morning" does
                // not.
                string chosen = Encoding.UTF8.GetString(save("\"sections\":[\"playlists\"],\"export_revision\":\"" + revision + "\",\"playlist_ids\":[\"6b8e1d2f4a7c9e0b3d5f8a1c2e4b7d90\"]"));
                Assert.Contains("Late night", chosen);
                Assert.DoesNotContain("Morning", chosen);
                // Core's refusal codes reach the caller through PersonalDataExportException.Code:
                // an unknown id gives one code and a stale revision ("1." plus zeros) gives
                // another.
                Assert.Equal("portability_invalid_playlist_selection", Assert.Throws<PersonalDataExportException>(() =>
                    save("\"sections\":[\"playlists\"],\"export_revision\":\"" + revision + "\",\"playlist_ids\":[\"ffffffffffffffffffffffffffffffff\"]")).Code);
                Assert.Equal("portability_export_changed", Assert.Throws<PersonalDataExportException>(() =>
                    save("\"sections\":[\"favorites\"],\"export_revision\":\"1." + new string('0', 64) + "\"")).Code);
            }
            finally { core.Kill(); }
        }
    }

    [Fact]
    public void SavePathsAndWritesNeverOverwrite() {
        // A unique folder per run keeps the no-overwrite checks from colliding with leftovers.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorvizo-" + Guid.NewGuid().ToString("N"))).FullName;
        try {
            string path = Path.Combine(folder, "export.json");
            byte[] bytes = Encoding.UTF8.GetBytes("{}");
            // ValidateSavePath returns the containing folder. The third argument is a size limit:
            // the 2-byte "{}" passes at 2 and is too large at 1.
            Assert.Equal(folder, DiagnosticsExport.ValidateSavePath(path, bytes, 2));
            Assert.Throws<DiagnosticsExportTooLargeException>(() => DiagnosticsExport.ValidateSavePath(path, bytes, 1));
            // Refused are a bare relative name, a non-.json name and a missing parent folder. A
            // ".." segment is refused too, even though it resolves back into the same folder.
            foreach (string refused in new[] { "export.json", Path.Combine(folder, "export.txt"), Path.Combine(folder, "missing", "export.json"), folder + "/../" + Path.GetFileName(folder) + "/export.json" })
                Assert.ThrowsAny<Exception>(() => DiagnosticsExport.ValidateSavePath(refused, bytes, 2));
            PersonalDataExport.WriteNew(path, bytes);
            Assert.ThrowsAny<Exception>(() => PersonalDataExport.WriteNew(path, Encoding.UTF8.GetBytes("[1]")));
            Assert.ThrowsAny<Exception>(() => DiagnosticsExport.WriteNew(path, Encoding.UTF8.GetBytes("[2]")));
            DiagnosticsExport.WriteNew(Path.Combine(folder, "diagnostics.json"), bytes);
            // Both classes write only new files, so the second write fails and the first content
            // "{}" survives.
            Assert.Equal("{}", File.ReadAllText(path));
            // Only the two written files remain, so the refused writes left nothing behind.
            string[] left = Array.ConvertAll(Directory.GetFileSystemEntries(folder), Path.GetFileName);
            Array.Sort(left, StringComparer.Ordinal);
            Assert.Equal(new[] { "diagnostics.json", "export.json" }, left);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void NavigationStateAcceptsOnlyTheCurrentAttempt() {
        NavigationRecoveryState state = new NavigationRecoveryState();
        // Generation 0 is never accepted and a repeated generation returns false; only a newer one
        // begins an attempt.
        Assert.False(state.Begin(0));
        Assert.True(state.Begin(7));
        Assert.False(state.Begin(7));
        Assert.True(state.Begin(8));
        // Completing the superseded attempt 7 is ignored once 8 has begun. Arguments false, true
        // end attempt 8 with navigation_cancelled.
        Assert.False(state.Complete(7, true, false));
        Assert.True(state.Complete(8, false, true));
        Assert.Equal("navigation_cancelled", state.Error);
        // Retry is unavailable until authentication is confirmed, and then it can be claimed
        // exactly once.
        Assert.False(state.ClaimRetry());
        Assert.True(state.ConfirmAuthentication());
        Assert.True(state.ClaimRetry());
        Assert.False(state.ClaimRetry());
        Assert.True(state.Begin(9));
        Assert.True(state.Complete(9, false, false));
        // Completing with false, false leaves the state failed.
        Assert.Equal("failed", state.State);
        state.Close();
        Assert.False(state.ClaimRetry());
        Assert.False(state.Begin(10));
        // After Close both retry and Begin are refused. Generation counts the accepted Begins: 7,
        // 8 and 9, so 3.
        Assert.Equal(3ul, state.Generation);
    }
}
