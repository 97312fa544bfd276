/*
 * Stand-in for the WebView2 runtime: the Edge WebView2 Runtime and the native loader of the
 * Microsoft.Web.WebView2 package, which these machines lack. It keeps the package's namespaces and
 * the signatures of the members that MusicroomForm uses, so the same source builds against either.
 * It loads pages over HTTP with its own cookies, raises the events the host subscribes to on the
 * UI thread, and writes the messages posted to the page on standard error. The page's own actions
 * are JSON lines, read in order from the file named by STANDIN_PAGE_ACTIONS, so that a person or a
 * test can act as the page; the lines already there when a document finishes loading run before
 * its NavigationCompleted, as an inline script would, and later lines run when they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception { }
    [Flags]
    public enum CoreWebView2ReleaseChannels { None = 0, Stable = 1, Beta = 2, Dev = 4, Canary = 8 }
    public enum CoreWebView2WebResourceContext { All = 0 }
    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }
    public enum CoreWebView2WebErrorStatus { Unknown = 0, CannotConnect = 12, OperationCanceled = 14 }
    public class CoreWebView2CustomSchemeRegistration { }

    public class CoreWebView2EnvironmentOptions {
        /// <summary>
        /// Only AllowSingleSignOnUsingOSPrimaryAccount is kept here. The browser arguments,
        /// language, target version and scheme registrations are dropped, unlike the real options
        /// class, which stores each one in its property.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string AdditionalBrowserArguments = null, string Language = null, string TargetCompatibleBrowserVersion = null, bool AllowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> CustomSchemeRegistrations = null) {
            this.AllowSingleSignOnUsingOSPrimaryAccount = AllowSingleSignOnUsingOSPrimaryAccount;
        }
        public CoreWebView2ReleaseChannels ReleaseChannels { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
        public bool AreBrowserExtensionsEnabled { get; set; }
        public bool ExclusiveUserDataFolderAccess { get; set; }
        public bool IsCustomCrashReportingEnabled { get; set; }
    }

    public class CoreWebView2ControllerOptions {
        internal CoreWebView2ControllerOptions() { }
        public string ProfileName { get; set; }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class CoreWebView2ProcessInfo {
        internal CoreWebView2ProcessInfo() { }
    }

    /// <summary>
    /// One user data folder. Its browser counts as running while a view made on it is alive.
    /// </summary>
    public class CoreWebView2Environment {
        internal int Views;
        private CoreWebView2Environment(string folder) { UserDataFolder = folder; }
        public string UserDataFolder { get; private set; }
        public string BrowserVersionString { get { return GetAvailableBrowserVersionString(null, null); } }
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;
        /// <summary>
        /// The stand-in's own four-part assembly version, 1.0.0.0.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions environmentOptions) {
            // Both arguments are ignored, and no WebView2RuntimeNotFoundException is thrown here,
            // unlike WebView2, whose version lookup throws that exception when no runtime is
            // installed.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            // The browser folder and options are ignored. A null userDataFolder makes
            // Directory.CreateDirectory throw ArgumentNullException here, while WebView2 falls
            // back to a default folder beside the executable.
            return Task.FromResult(new CoreWebView2Environment(Directory.CreateDirectory(userDataFolder).FullName));
        }
        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() {
            return Views > 0 ? new[] { new CoreWebView2ProcessInfo() } : new CoreWebView2ProcessInfo[0];
        }
        /// <summary>
        /// Content and Headers are dropped, so the response carries only its status and reason,
        /// unlike WebView2, which keeps the body stream and headers.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
            return new CoreWebView2WebResourceResponse(StatusCode, ReasonPhrase);
        }
        internal void RaiseExited(uint id) {
            EventHandler<CoreWebView2BrowserProcessExitedEventArgs> handler = BrowserProcessExited;
            if (handler != null) handler(this, new CoreWebView2BrowserProcessExitedEventArgs(id));
        }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs {
        internal CoreWebView2BrowserProcessExitedEventArgs(uint id) { BrowserProcessId = id; }
        public uint BrowserProcessId { get; private set; }
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, int status, CoreWebView2WebErrorStatus error) {
            NavigationId = id;
            HttpStatusCode = status;
            IsSuccess = status >= 200 && status < 400;
            WebErrorStatus = error;
        }
        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }
    public class CoreWebView2WebResourceRequest {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; set; }
    }
    public class CoreWebView2WebResourceResponse {
        internal CoreWebView2WebResourceResponse(int status, string reason) { StatusCode = status; ReasonPhrase = reason; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2Cookie {
        internal CoreWebView2Cookie(Cookie cookie) {
            Name = cookie.Name; Value = cookie.Value; Domain = cookie.Domain; Path = cookie.Path; IsHttpOnly = cookie.HttpOnly;
        }
        public string Name { get; private set; }
        public string Value { get; set; }
        public string Domain { get; private set; }
        public string Path { get; private set; }
        public bool IsHttpOnly { get; set; }
    }
    public class CoreWebView2CookieManager {
        private readonly CookieContainer jar;
        internal CoreWebView2CookieManager(CookieContainer cookies) { jar = cookies; }
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            List<CoreWebView2Cookie> found = new List<CoreWebView2Cookie>();
            // A null or empty uri throws in the Uri constructor here, while WebView2 returns every
            // cookie of the profile in that case.
            foreach (Cookie cookie in jar.GetCookies(new Uri(uri))) found.Add(new CoreWebView2Cookie(cookie));
            return Task.FromResult(found);
        }
    }
    public class CoreWebView2Settings {
        internal CoreWebView2Settings() { }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
    }
    public class CoreWebView2Profile {
        internal CoreWebView2Profile() { }
        public string DefaultDownloadFolderPath { get; set; }
    }

    /// <summary>
    /// The browser of one view. Every event is raised on the UI thread that created it.
    /// </summary>
    public class CoreWebView2 {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly CoreWebView2Environment environment;
        private readonly SynchronizationContext ui;
        private readonly Action changed;
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly List<Regex> filters = new List<Regex>();
        private readonly System.Windows.Forms.Timer actions = new System.Windows.Forms.Timer();
        private long actionsRead;
        private ulong lastNavigation;
        private ulong currentNavigation;
        private bool loading;
        private bool documentLoaded;
        private bool acting;
        internal bool Alive = true;
        internal CoreWebView2(CoreWebView2Environment owner, Action sourceChanged) {
            environment = owner;
            environment.Views++;
            ui = SynchronizationContext.Current;
            changed = sourceChanged;
            Source = "about:blank";
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile();
            CookieManager = new CoreWebView2CookieManager(cookies);
            actions.Interval = 100;
            actions.Tick += delegate { if (!loading && documentLoaded) RunActions(); };
            actions.Start();
        }
        public string Source { get; private set; }
        /// <summary>
        /// Returns the id of the host's own process, whereas WebView2 reports the separate browser
        /// process.
        /// </summary>
        public uint BrowserProcessId { get { return (uint)System.Diagnostics.Process.GetCurrentProcess().Id; } }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) {
            // ResourceContext is ignored, so a filter matches every kind of request, unlike
            // WebView2, which applies the filter only to the given context.
            filters.Add(new Regex("\\A" + Regex.Escape(uri).Replace("\\*", ".*") + "\\z"));
        }
        /// <summary>
        /// Writes the message as one line on standard error: standard output is the parent's.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) {
            Console.Error.WriteLine("page-message: " + webMessageAsJson);
        }
        /// <summary>
        /// Starts a navigation; a newer one makes an older one complete as cancelled.
        /// </summary>
        public void Navigate(string uri) {
            ulong id = currentNavigation = ++lastNavigation;
            loading = true;
            ui.Post(delegate { Start(uri, id); }, null);
        }
        private void Start(string uri, ulong id) {
            if (!Alive) return;
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            Raise(NavigationStarting, starting);
            if (starting.Cancel) {
                if (id == currentNavigation) loading = false;
                Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(id, 0, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            Load(uri, delegate(int status) {
                if (!Alive) return;
                if (id != currentNavigation) status = -1;
                else {
                    loading = false;
                    if (status > 0) {
                        Source = uri;
                        documentLoaded = true;
                        changed();
                        RunActions();
                    }
                }
                Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(id, Math.Max(status, 0),
                    status < 0 ? CoreWebView2WebErrorStatus.OperationCanceled : status == 0 ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown));
            });
        }
        /// <summary>
        /// Passes a request through WebResourceRequested where a filter matches, then GETs it with
        /// the view's cookies unless a handler answered. done gets the status, or 0 when nothing
        /// answered, on the UI thread.
        /// </summary>
        private void Load(string uri, Action<int> done) {
            if (filters.Exists(filter => filter.IsMatch(uri))) {
                CoreWebView2WebResourceRequestedEventArgs request = new CoreWebView2WebResourceRequestedEventArgs(uri);
                Raise(WebResourceRequested, request);
                if (request.Response != null) { done(request.Response.StatusCode); return; }
            }
            Task.Run(delegate { return Get(uri); }).ContinueWith(delegate(Task<int> task) {
                ui.Post(delegate { done(task.Result); }, null);
            });
        }
        private int Get(string uri) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                request.CookieContainer = cookies;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode;
            }
            catch (WebException error) {
                HttpWebResponse response = error.Response as HttpWebResponse;
                if (response == null) return 0;
                using (response) return (int)response.StatusCode;
            }
            catch (Exception) { return 0; }
        }
        /// <summary>
        /// Runs the complete lines added to the page-actions file since the last read. A navigate
        /// action ends the run: the lines after it act on the document it loads.
        /// </summary>
        private void RunActions() {
            string file = Environment.GetEnvironmentVariable("STANDIN_PAGE_ACTIONS");
            if (acting || !Alive || String.IsNullOrEmpty(file) || !File.Exists(file)) return;
            acting = true;
            try {
                byte[] data;
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    input.Seek(actionsRead, SeekOrigin.Begin);
                    data = new BinaryReader(input).ReadBytes((int)(input.Length - actionsRead));
                }
                int start = 0;
                for (int end; Alive && (end = Array.IndexOf(data, (byte)'\n', start)) >= 0; start = end + 1) {
                    actionsRead += end + 1 - start;
                    string line = Encoding.UTF8.GetString(data, start, end - start).Trim();
                    if (line.Length > 0 && Act(Json.Deserialize<Dictionary<string, object>>(line))) break;
                }
            }
            finally { acting = false; }
        }
        private string Resolve(object value) {
            return new Uri(new Uri(Source), (string)value).AbsoluteUri;
        }
        /// <summary>
        /// One action of the page on the current document; true when it starts a navigation.
        /// </summary>
        private bool Act(Dictionary<string, object> action) {
            object value;
            if (action.TryGetValue("postMessage", out value))
                Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(Source, Json.Serialize(value)));
            else if (action.TryGetValue("replaceState", out value)) { Source = Resolve(value); changed(); }
            else if (action.TryGetValue("navigate", out value)) { Navigate(Resolve(value)); return true; }
            else if (action.TryGetValue("open", out value)) Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs());
            else if (action.TryGetValue("frame", out value))
                Raise(FrameNavigationStarting, new CoreWebView2NavigationStartingEventArgs(Resolve(value), ++lastNavigation));
            else if (action.TryGetValue("fetch", out value)) Load(Resolve(value), delegate { });
            else if (action.TryGetValue("download", out value)) Raise(DownloadStarting, new CoreWebView2DownloadStartingEventArgs());
            else if (action.TryGetValue("permission", out value)) Raise(PermissionRequested, new CoreWebView2PermissionRequestedEventArgs());
            else if (action.TryGetValue("launch", out value)) Raise(LaunchingExternalUriScheme, new CoreWebView2LaunchingExternalUriSchemeEventArgs());
            else if (action.TryGetValue("crash", out value)) Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs());
            return false;
        }
        private void Raise<T>(EventHandler<T> handler, T args) {
            if (handler != null) handler(this, args);
        }
        /// <summary>
        /// Ends the browser; BrowserProcessExited follows on the UI thread with the same id.
        /// </summary>
        internal void End() {
            Alive = false;
            actions.Dispose();
            environment.Views--;
            uint id = BrowserProcessId;
            ui.Post(delegate { environment.RaiseExited(id); }, null);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    /// <summary>
    /// The view control. It paints the address of the document it holds.
    /// </summary>
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null) {
            // A null environment throws NullReferenceException in the CoreWebView2 constructor
            // here, while WebView2 creates a default environment. controllerOptions is ignored.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, Invalidate);
            return Task.FromResult(0);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle, ForeColor);
        }
        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null && CoreWebView2.Alive) CoreWebView2.End();
            base.Dispose(disposing);
        }
    }
}
