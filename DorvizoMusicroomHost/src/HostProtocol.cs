/*
 * The parent protocol: one JSON object a line on standard input, one event object a line on
 * standard output. Read parses the next line, and Keys, Text and Boolean check a message's fields,
 * throwing InvalidDataException so that each caller can turn a bad message into its own error.
 * ProfilePath turns the profile value into the full local path that InitializeView compares with
 * the environment's user data folder. Emit writes whole lines, even when two threads emit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
/// <summary>
/// Reads parent messages and writes host events, one JSON object a line.
/// </summary>
internal static class HostProtocol {
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly object Output = new object();
    /// <summary>
    /// Returns the next line's object, or null at the end of input. A line that is not one JSON
    /// object throws InvalidDataException.
    /// </summary>
    internal static Dictionary<string, object> Read() {
        string line = Console.In.ReadLine();
        if (line == null) return null;
        Dictionary<string, object> message;
        try { message = Json.Deserialize<Dictionary<string, object>>(line); }
        catch (Exception error) { throw new InvalidDataException("Malformed parent message", error); }
        if (message == null) throw new InvalidDataException("Malformed parent message");
        return message;
    }
    /// <summary>
    /// The message must hold exactly the listed keys, no more and no fewer.
    /// </summary>
    internal static void Keys(Dictionary<string, object> message, params string[] keys) {
        if (message == null || message.Count != keys.Length) throw new InvalidDataException("Unexpected message fields");
        foreach (string key in keys) if (!message.ContainsKey(key)) throw new InvalidDataException("Unexpected message fields");
    }
    /// <summary>
    /// Returns a string value of at most maximum characters; any other value throws.
    /// </summary>
    internal static string Text(Dictionary<string, object> message, string key, int maximum) {
        object value;
        string text = message != null && message.TryGetValue(key, out value) ? value as string : null;
        if (text == null || text.Length > maximum) throw new InvalidDataException("Invalid text field " + key);
        return text;
    }
    internal static bool Boolean(Dictionary<string, object> message, string key) {
        object value;
        if (message == null || !message.TryGetValue(key, out value) || !(value is bool)) throw new InvalidDataException("Invalid boolean field " + key);
        return (bool)value;
    }
    /// <summary>
    /// Returns the profile folder as a full local path with no trailing separator.
    /// </summary>
    internal static string ProfilePath(string value) {
        return LocalPath(value).TrimEnd(Path.DirectorySeparatorChar);
    }
    /// <summary>
    /// Returns the full form of an absolute local path. A relative or drive-relative path, a UNC
    /// or device path such as \\server\share or \\?\C:\, and a stray colon all throw.
    /// </summary>
    internal static string LocalPath(string value) {
        if (String.IsNullOrEmpty(value) || value.StartsWith(@"\\") || value.StartsWith("//") ||
            value.IndexOf(':', Math.Min(2, value.Length)) >= 0 || !Path.IsPathRooted(value))
            throw new InvalidDataException("Absolute local path required");
        string full = Path.GetFullPath(value);
        if (!String.Equals(Path.GetPathRoot(value), Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Absolute local path required");
        return full;
    }
    /// <summary>
    /// Writes {"event":name,key1:value1,...} as one line on standard output.
    /// </summary>
    internal static void Emit(string name, params object[] fields) {
        Dictionary<string, object> payload = new Dictionary<string, object> { { "event", name } };
        for (int i = 0; i + 1 < fields.Length; i += 2) payload[(string)fields[i]] = fields[i + 1];
        string line = Json.Serialize(payload);
        lock (Output) {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
