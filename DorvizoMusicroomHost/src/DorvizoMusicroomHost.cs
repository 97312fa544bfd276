/*
 * Reads exactly one "initialize" request from standard input, validates its keys and profile path,
 * and then prepares the process before opening the web-content window. The window's exit status
 * becomes the process exit code. Any exception during startup or while the window runs is reported
 * once on standard output as a "host_startup" error, and the process returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class DorvizoMusicroomHost
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string value);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The decoder throws on invalid UTF-8 bytes, so malformed input lands in the catch
            // block instead of being silently replaced.
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true), false, 4096));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            // Command-line arguments are never accepted; all input comes through the protocol
            // message.
            if (args.Length != 0) throw new InvalidDataException();
            Dictionary<string, object> message = HostProtocol.Read();
            // A null message exits with 1 without emitting an error line.
            if (message == null) return 1;
            HostProtocol.Keys(message, "command", "profile");
            if (HostProtocol.Text(message, "command", 40) != "initialize") throw new InvalidDataException();
            string profile = HostProtocol.ProfilePath(HostProtocol.Text(message, "profile", 32700));
            List<string> variables = new List<string>();
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                // The prefix is matched case-insensitively, so every inherited WEBVIEW2_ variable
                // is cleared before the form starts the browser engine.
                if (((string)entry.Key).StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase))
                {
                    variables.Add((string)entry.Key);
                }
            }
            foreach (string variable in variables)
            {
                Environment.SetEnvironmentVariable(variable, null);
            }
            // The return value is ignored, so a refusal here does not abort startup.
            SetProcessDpiAwarenessContext(new IntPtr(-4));
            SetCurrentProcessExplicitAppUserModelID("DORVIZO.Beta.Desktop");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (MusicroomForm form = new MusicroomForm(profile))
            {
                Application.Run(form);
                return form.ExitStatus;
            }
        }
        catch
        {
            HostProtocol.Emit("error", "code", "host_startup");
            return 1;
        }
    }
}

/// <summary>
/// The methods are declared in the interface's vtable order, and PreserveSig returns their HRESULTs
/// directly, so their order must not change.
/// </summary>
[Guid("973510DB-7D7F-452B-8975-74A85828D354")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
public interface IFolderPickerDialogEvents
{
    [PreserveSig] int OnFileOk(IntPtr dialog);
    [PreserveSig] int OnFolderChanging(IntPtr dialog, IntPtr folder);
    [PreserveSig] int OnFolderChange(IntPtr dialog);
    [PreserveSig] int OnSelectionChange(IntPtr dialog);
    [PreserveSig] int OnShareViolation(IntPtr dialog, IntPtr item, out uint response);
    [PreserveSig] int OnTypeChange(IntPtr dialog);
    [PreserveSig] int OnOverwrite(IntPtr dialog, IntPtr item, out uint response);
}
