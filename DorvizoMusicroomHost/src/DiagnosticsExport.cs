/*
 * Fetches the diagnostics bundle from the Core's loopback endpoint and writes it atomically to a
 * validated save path; PersonalDataExport builds on the same request, fetch, path and write
 * steps. TrustedRoot and RequestId check a page message's origin and shape before anything is
 * requested. Fetch accepts only a 200 JSON attachment with the expected file name, within a size
 * limit, and lets PersonalDataExport.CheckError name a recognised refusal first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text.RegularExpressions;
/// <summary>
/// Requests the diagnostics bundle from the local host endpoint and writes it to a new file.
/// </summary>
internal static class DiagnosticsExport {
    internal const int MaximumBytes = 64 * 1024 * 1024;
    internal const string Filename = "dorvizo-diagnostics.json";
    private static readonly HashSet<string> Actions = new HashSet<string>(StringComparer.Ordinal) { "saveDiagnostics", "saveDiagnosticsFallback", "cancelDiagnostics" };
    /// <summary>
    /// True only for exactly "http://127.0.0.1:PORT/".
    /// </summary>
    internal static bool TrustedRoot(string source, int port) {
        return port > 0 && String.Equals(source, Origin(port) + "/", StringComparison.Ordinal);
    }
    private static string Origin(int port) {
        return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns the 32-lowercase-hex id of a diagnostics save or cancel message that has exactly
    /// "type" and "id"; anything else throws.
    /// </summary>
    internal static string RequestId(string raw) {
        Dictionary<string, object> message = HostProtocol.Json.Deserialize<Dictionary<string, object>>(raw);
        HostProtocol.Keys(message, "type", "id");
        string id = HostProtocol.Text(message, "id", 32);
        if (!Actions.Contains(HostProtocol.Text(message, "type", 32)) || !Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException();
        return id;
    }
    /// <summary>
    /// A GET of http://127.0.0.1:PORT + route carrying the session cookie, with no proxy and no
    /// redirects.
    /// </summary>
    internal static HttpWebRequest CreateLocalRequest(int port, string credential, string route) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Origin(port) + route);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Headers[HttpRequestHeader.Cookie] = "dorvizo_session=" + credential;
        return request;
    }
    internal static HttpWebRequest CreateRequest(int port, string session) {
        return CreateLocalRequest(port, session, "/api/diagnostics");
    }
    internal static byte[] Fetch(HttpWebRequest request) {
        return Fetch(request, MaximumBytes, Filename);
    }
    /// <summary>
    /// Returns the body of a 200 JSON response that names filename as its attachment. A body past
    /// maximumBytes throws DiagnosticsExportTooLargeException, and an error response first goes
    /// through PersonalDataExport.CheckError.
    /// </summary>
    internal static byte[] Fetch(HttpWebRequest request, int maximumBytes, string filename) {
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException error) {
            HttpWebResponse refused = error.Response as HttpWebResponse;
            if (refused != null) using (refused) PersonalDataExport.CheckError(refused, request.RequestUri);
            throw;
        }
        using (response) {
            string disposition = response.Headers["Content-Disposition"];
            if (response.StatusCode != HttpStatusCode.OK || disposition == null ||
                !(response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            ContentDisposition attachment = new ContentDisposition(disposition);
            if (!attachment.DispositionType.Equals("attachment", StringComparison.OrdinalIgnoreCase) || attachment.FileName != filename)
                throw new InvalidDataException();
            if (response.ContentLength > maximumBytes) throw new DiagnosticsExportTooLargeException();
            using (Stream body = response.GetResponseStream())
            using (MemoryStream copy = new MemoryStream()) {
                byte[] buffer = new byte[81920];
                for (int read; (read = body.Read(buffer, 0, buffer.Length)) > 0;) {
                    if (copy.Length + read > maximumBytes) throw new DiagnosticsExportTooLargeException();
                    copy.Write(buffer, 0, read);
                }
                return copy.ToArray();
            }
        }
    }
    /// <summary>
    /// Returns the directory of an absolute local .json path whose directory exists and whose file
    /// does not. More than maximumBytes throws DiagnosticsExportTooLargeException.
    /// </summary>
    internal static string ValidateSavePath(string path, byte[] bytes, int maximumBytes) {
        if (bytes.Length > maximumBytes) throw new DiagnosticsExportTooLargeException();
        if (!String.Equals(HostProtocol.LocalPath(path), path, StringComparison.Ordinal) ||
            !String.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
        string directory = Path.GetDirectoryName(path);
        if (!Directory.Exists(directory) || File.Exists(path) || Directory.Exists(path)) throw new IOException("Save path unavailable");
        return directory;
    }
    /// <summary>
    /// The same create-new write as PersonalDataExport.WriteNew: a temp file in the validated
    /// directory, moved onto path, never overwriting, and deleted when the write or move fails.
    /// </summary>
    internal static void WriteNew(string path, byte[] bytes) {
        string directory = ValidateSavePath(path, bytes, MaximumBytes);
        string temp = Path.Combine(directory, ".dorvizo-diagnostics-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool completed = false;
        try {
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough)) {
                completed = true;
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            File.Move(temp, path);
            completed = false;
        }
        finally {
            if (completed) File.Delete(temp);
        }
    }
}
/// <summary>
/// An export larger than its limit.
/// </summary>
internal sealed class DiagnosticsExportTooLargeException : IOException {
    internal DiagnosticsExportTooLargeException() : base("Export too large") { }
}
/// <summary>
/// A refusal of the personal-data export that the Core names in its reply; Code is its reason.
/// </summary>
internal sealed class PersonalDataExportException : Exception {
    internal string Code { get; private set; }
    internal PersonalDataExportException(string code) : base(code) { Code = code; }
}
