/*
 * Checks and carries out requests to export personal data from a local HTTP endpoint, and tracks
 * page-load state for the host window. Route validates a message, CreateRequest turns the same
 * message into a request, Fetch uploads the JSON body when needed and downloads the result, and
 * WriteNew commits the bytes to the save path. CheckError turns recognised export refusals into
 * PersonalDataExportException. OwnedDialog finds one dialog window owned by a given window.
 * NavigationRecoveryState keeps load, retry and shutdown flags consistent, so stale completions
 * and repeated retries are ignored.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Media;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
/// <summary>
/// Requests a user-selected Personal Data Export from the local host endpoint and writes it atomically to a validated save path.
/// </summary>
internal static class PersonalDataExport {
    internal const int MaximumBytes = 16 * 1024 * 1024;
    internal const string Filename = "dorvizo-personal-data.json";
    internal const int MaximumMessageChars = 1004096;
    private const string ExportRoute = "/api/personal-data/export";
    private static readonly HashSet<string> Sections = new HashSet<string>(StringComparer.Ordinal) { "playlists", "favorites", "display_decisions", "metadata_overrides", "work_links", "listening_sessions" };
    /// <summary>
    /// Returns the request path, or null for a cancel action. A message carrying export_revision
    /// goes to the plain route and its fields travel in the POST body. Otherwise the sections go in
    /// the query string, so ["playlists","favorites"] yields
    /// "/api/personal-data/export?sections=playlists,favorites".
    /// </summary>
    internal static string Route(Dictionary<string, object> message, string action) {
        if (action == "cancelPersonalData") {
            HostProtocol.Keys(message, "type", "id");
            return null;
        }
        bool revision = message.ContainsKey("export_revision");
        bool playlists = message.ContainsKey("playlist_ids");
        // The allowed key set depends on which optional fields are present, so each shape is
        // checked against its own key list.
        if (!revision) HostProtocol.Keys(message, "type", "id", "sections");
        else if (playlists) HostProtocol.Keys(message, "type", "id", "sections", "export_revision", "playlist_ids");
        else HostProtocol.Keys(message, "type", "id", "sections", "export_revision");
        if (revision && !Regex.IsMatch(message["export_revision"] as string ?? "", "\\A[0-9]{1,20}\\.[0-9a-f]{64}\\z")) throw new InvalidDataException();
        IList requested = message["sections"] as IList;
        // Any action other than cancelPersonalData and savePersonalData is rejected here, after
        // the key check. A list longer than Sections is rejected before any duplicate check.
        if (action != "savePersonalData" || requested == null || requested.Count == 0 || requested.Count > Sections.Count) throw new InvalidDataException();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        List<string> names = new List<string>();
        foreach (object value in requested) {
            string name = value as string;
            // Each entry must be a known section name and appear only once, so
            // ["favorites","favorites"] fails on the second Add.
            if (name == null || !Sections.Contains(name) || !seen.Add(name)) throw new InvalidDataException();
            names.Add(name);
        }
        if (playlists) {
            IList requestedIds = message["playlist_ids"] as IList;
            // playlist_ids is only accepted alongside the playlists section. It must hold 1 to
            // 25000 unique lowercase hex strings of 32 characters.
            if (!seen.Contains("playlists") || requestedIds == null || requestedIds.Count == 0 || requestedIds.Count > 25000) throw new InvalidDataException();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object value in requestedIds) {
                string id = value as string;
                if (!Regex.IsMatch(id ?? "", "\\A[0-9a-f]{32}\\z") || !ids.Add(id)) throw new InvalidDataException();
            }
        }
        return revision ? ExportRoute : "/api/personal-data/export?sections=" + String.Join(",", names.ToArray());
    }
    /// <summary>
    /// Runs Route again with the save action, so a message that fails validation never becomes a
    /// request. Fetch relies on the method set here to decide whether to send a body.
    /// </summary>
    internal static HttpWebRequest CreateRequest(int port, string credential, Dictionary<string, object> message) {
        string route = Route(message, "savePersonalData");
        HttpWebRequest request = DiagnosticsExport.CreateLocalRequest(port, credential, route);
        request.Headers["X-Dorvizo-Client"] = "1";
        if (route == ExportRoute) {
            request.Method = "POST";
            request.ContentType = "application/json";
        }
        return request;
    }
    internal static byte[] Fetch(HttpWebRequest request, Dictionary<string, object> message) {
        if (request.Method == "POST") {
            // Only the validated fields are copied into the body, so any other key in message is
            // not sent.
            Dictionary<string, object> body = new Dictionary<string, object> { { "sections", message["sections"] }, { "export_revision", message["export_revision"] } };
            if (message.ContainsKey("playlist_ids")) body.Add("playlist_ids", message["playlist_ids"]);
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaximumMessageChars, RecursionLimit = 4 };
            byte[] serialized = Encoding.UTF8.GetBytes(serializer.Serialize(body));
            // HttpWebRequest needs ContentLength set before GetRequestStream is opened.
            request.ContentLength = serialized.Length;
            using (Stream upload = request.GetRequestStream()) upload.Write(serialized, 0, serialized.Length);
        }
        return DiagnosticsExport.Fetch(request, MaximumBytes, Filename); }
    /// <summary>
    /// Returns without throwing if the response came from a different URI than the one requested.
    /// It throws only for the listed reason codes: 400 or 413 with a portability limit or selection
    /// reason, or 409 when the export changed or the service is busy. Any other status is left to
    /// the caller.
    /// </summary>
    internal static void CheckError(HttpWebResponse response, Uri expectedUri) {
        if (!String.Equals(response.ResponseUri.AbsoluteUri, expectedUri.AbsoluteUri, StringComparison.Ordinal)) return;
        int status = (int)response.StatusCode;
        string reason = response.Headers["X-Dorvizo-Export-Error"] ?? response.Headers["X-Dorvizo-Export-Limit"];
        if ((status == 400 || status == 413) && (reason == "portability_entry_limit" || reason == "portability_bundle_too_large" || reason == "portability_playlist_entry_limit" || reason == "portability_depth_limit" || reason == "portability_invalid_playlist_selection" || reason == "portability_export_selection_too_large") || status == 409 && (reason == "portability_export_changed" || reason == "portability_busy")) throw new PersonalDataExportException(reason);
    }
    /// <summary>
    /// Writes to a uniquely named temp file in the validated directory, then moves it onto path.
    /// CreateNew and File.Move both fail if their target already exists, so an existing file is
    /// never overwritten. The completed flag is true from the moment the temp file exists until the
    /// move succeeds, so a failed write or move deletes the temp file.
    /// </summary>
    internal static void WriteNew(string path, byte[] bytes) { string directory = DiagnosticsExport.ValidateSavePath(path, bytes, MaximumBytes); string temp = Path.Combine(directory, ".dorvizo-personal-data-" + Guid.NewGuid().ToString("N") + ".tmp"); bool completed = false; try { using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough)) { completed = true; output.Write(bytes, 0, bytes.Length); output.Flush(true); } File.Move(temp, path); completed = false; } finally { if (completed) File.Delete(temp); } }
}
/// <summary>
/// Finds the single standard dialog window on a thread of this process that is owned by the given window.
/// </summary>
internal static class DiagnosticDialogNative {
    internal delegate bool WindowCallback(IntPtr window, IntPtr parameter);
    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint thread, WindowCallback callback, IntPtr parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int length);
    /// <summary>
    /// Returns a handle only when exactly one window matches. Zero or several matches both give
    /// IntPtr.Zero.
    /// </summary>
    internal static IntPtr OwnedDialog(uint thread, IntPtr owner) {
        IntPtr found = IntPtr.Zero;
        int matches = 0;
        WindowCallback callback = delegate (IntPtr window, IntPtr unused) {
            uint owningProcess;
            StringBuilder className = new StringBuilder(32);
            // A window matches when it belongs to the given thread, its out id equals this
            // process's id, its GetWindow result equals owner and its class name is "#32770".
            if (FolderDialogNative.GetWindowThreadProcessId(window, out owningProcess) == thread && (int)owningProcess == Process.GetCurrentProcess().Id && FolderDialogNative.GetWindow(window, FolderDialogNative.GW_OWNER) == owner && GetClassName(window, className, className.Capacity) != 0 && className.ToString() == "#32770") { found = window; matches++; }
            return true;
        };
        EnumThreadWindows(thread, callback, IntPtr.Zero);
        // Keeps the delegate reachable until the native enumeration has returned.
        GC.KeepAlive(callback);
        return matches == 1 ? found : IntPtr.Zero;
    }
}
/// <summary>
/// Tracks one navigation at a time. NavigationId ties each Complete call to its Begin, and
/// Generation counts accepted Begin calls. After Close, no further Begin, Complete or
/// authentication is accepted.
/// </summary>
internal sealed class NavigationRecoveryState {
    internal ulong Generation { get; private set; }
    internal ulong NavigationId { get; private set; }
    internal string State { get; private set; }
    internal string Error { get; private set; }
    internal bool Active { get; private set; }
    internal bool Authenticated { get; private set; }
    internal bool Closing { get; private set; }
    internal bool RetryPending { get; private set; }
    internal NavigationRecoveryState() { State = "waiting"; Error = "none"; }
    internal bool CanRetry { get { return Authenticated && !Closing && !Active && !RetryPending && (State == "ready" || State == "failed" || State == "cancelled"); } }
    internal bool Begin(ulong id) {
        // Rejects id 0 and a repeat of the current id. For example, Begin(7) twice returns false
        // the second time.
        if (Closing || id == 0 || NavigationId == id) return false;
        if (Generation == ulong.MaxValue) throw new InvalidDataException();
        Generation++; NavigationId = id; State = "loading"; Error = "none"; Active = true; RetryPending = false;
        return true;
    }
    internal bool Complete(ulong id, bool success, bool cancelled) {
        // Completions for any id but the active one are ignored. After Begin(8), Complete(7, ...)
        // returns false and changes nothing.
        if (Closing || !Active || id != NavigationId) return false;
        Active = false; RetryPending = false; State = success ? "ready" : cancelled ? "cancelled" : "failed"; Error = success ? "none" : cancelled ? "navigation_cancelled" : "navigation_failed"; return true;
    }
    internal bool ConfirmAuthentication() { if (Closing || Authenticated) return false; Authenticated = true; return true; }
    /// <summary>
    /// Setting RetryPending makes CanRetry false, so only one caller wins until Begin or Complete
    /// clears it.
    /// </summary>
    internal bool ClaimRetry() { if (!CanRetry) return false; RetryPending = true; return true; }
    /// <summary>
    /// Nothing resets Closing, so this state is final.
    /// </summary>
    internal void Close() { Closing = true; Active = false; RetryPending = false; }
}
