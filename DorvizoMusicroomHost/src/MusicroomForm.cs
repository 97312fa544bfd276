/*
 * Hosts a WebView2 view in a Windows Forms window and mediates between its page and a parent
 * process that speaks HostProtocol. Parent messages are read on a background thread and replayed
 * in order on the UI thread, and replies go out through HostProtocol.Emit. A one-time parent
 * "navigate" fixes the only loopback port; after that only that origin's root may load, and every
 * other resource gets a 403. Page messages either confirm authentication or start a diagnostics or
 * personal-data save, and parent commands drive a COM folder picker that a timer watches. Closing
 * runs RequestClose, then BeginDrain once the parent acknowledges or is lost, and finishes only
 * after the browser exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Every member of this form runs on the UI thread that built it. The only exceptions are
/// ReadParent, which runs on a background thread and reaches the form only through Queue, and the
/// export fetch, which runs on the thread pool.
/// </summary>
internal sealed class MusicroomForm : Form {
    private readonly string profile;
    private readonly WebView2 view = new WebView2();
    private readonly ToolStripStatusLabel serviceStatus;
    private readonly ToolStripStatusLabel updateStatus;
    private readonly ToolStripMenuItem updateItem;
    private readonly ToolStripMenuItem channelItem;
    private readonly Label waiting;
    /// <summary>
    /// Its Begin, Complete, ClaimRetry, Close and ConfirmAuthentication results decide when the
    /// view is rendered and reported. Its State, Active, Authenticated and Generation values also
    /// gate the picker, page exports and retry.
    /// </summary>
    private readonly NavigationRecoveryState navigation = new NavigationRecoveryState();
    private readonly Panel recoveryPanel;
    private readonly Button retryNavigation;
    /// <summary>
    /// The retry availability sent in the last navigation event. A parent "status" message re-emits
    /// navigation only when RetryAvailable no longer matches this value.
    /// </summary>
    private bool? lastNavigationRetry;
    /// <summary>
    /// Set only by a parent "status" message. Retry stays disabled unless this is "running", and
    /// coreText is what the status bar shows whenever navigation is ready.
    /// </summary>
    private string coreState = "starting";
    private string coreText = "결 음악실을 준비하고 있습니다.";
    private readonly Timer drainTimer;
    private CoreWebView2Environment environment;
    /// <summary>
    /// Stays true until InitializeView finishes, whether it succeeded or failed. BeginDrain will
    /// not dispose the view before then, and InitializeView's finally block calls BeginDrain again.
    /// </summary>
    private bool initializing = true;
    private bool initialized;
    /// <summary>
    /// Drain starts on one of two triggers: a parent "shutdown-complete" message sets
    /// parentAcknowledged, and a broken parent stream sets parentLost. Either one also makes
    /// running pickers and exports cancel themselves.
    /// </summary>
    private bool parentAcknowledged;
    private bool parentLost;
    private bool closeRequested;
    private bool drainStarted;
    private bool browserExitObserved;
    private bool noBrowserStarted;
    /// <summary>
    /// OnClosing cancels every close until PollDrain sets this flag, just before its own Close
    /// call.
    /// </summary>
    private bool closePermitted;
    private bool cleanupPendingReported;
    private DateTime drainStartedAt;
    /// <summary>
    /// Stays zero until the controller exists. Once set, OnBrowserExited ignores exit events that
    /// carry any other process id.
    /// </summary>
    private uint browserPid;
    /// <summary>
    /// Stays zero until Navigate accepts the first URL, and from then on Navigate refuses every
    /// further "navigate" command. All origin and root checks compare against this port, so they
    /// all fail while it is zero.
    /// </summary>
    private int approvedPort;
    /// <summary>
    /// The exact bootstrap URL, including its admin fragment. NavigationStarting admits it once
    /// while bootstrapNavigationPending is set, because RootNavigationAllowed only accepts the bare
    /// root with no fragment.
    /// </summary>
    private string initialBootstrap;
    private bool bootstrapNavigationPending;
    private bool firstNavigationCompleted;
    /// <summary>
    /// Starts at zero and is set to 1 on every failure path. Nothing resets it.
    /// </summary>
    internal int ExitStatus;
    private readonly Timer pickerTimer;
    /// <summary>
    /// Captured in the constructor, so the form must be built on the thread that will pump its
    /// messages. MainOwner and the dialog checks compare against these values.
    /// </summary>
    private readonly uint uiThread;
    private readonly int uiSession;
    /// <summary>
    /// At most one folder-picker operation exists at a time. It stays non-null while its dialog is
    /// up, and forever if its cleanup could not be confirmed. A non-null picker blocks page exports
    /// and retry.
    /// </summary>
    private PickerOperation picker;
    /// <summary>
    /// The id of the last picker whose result was emitted. Repeated open, cancel or focus commands
    /// for that id become no-ops instead of protocol errors.
    /// </summary>
    private string lastPickerId;
    private readonly Timer diagnosticsTimer;
    /// <summary>
    /// Shared by diagnostics and personal-data saves, so only one export runs at a time.
    /// personalDataSaving records which kind is running, so that a cancel message of the other kind
    /// cannot stop it.
    /// </summary>
    private bool diagnosticsBusy;
    private bool diagnosticsDialogShowing;
    private bool diagnosticsDialogError;
    private bool personalDataSaving;
    private bool diagnosticsCleanupUnknown;
    /// <summary>
    /// The first save-dialog window seen during the current ChooseExportPath call. If a different
    /// window appears later, it is flagged as a dialog error. If this window still exists after the
    /// dialog returns, cleanup is marked unknown.
    /// </summary>
    private IntPtr diagnosticsWindow;
    private HttpWebRequest diagnosticsRequest;
    /// <summary>
    /// lastDiagnosticsId turns a repeated save request with the same id into a no-op.
    /// activeDiagnosticsId is what a cancel message must match.
    /// </summary>
    private string lastDiagnosticsId;
    private string activeDiagnosticsId;
    private bool diagnosticsCancelled;
    private bool diagnosticsTimedOut;
    private bool diagnosticsCloseAttempted;
    private bool diagnosticsNativeCancelAttempted;
    /// <summary>
    /// Restarted for each save dialog. PollDiagnosticSave forces a cancel once it reaches 90
    /// seconds.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch diagnosticsDialogClock = new System.Diagnostics.Stopwatch();
    /// <summary>
    /// Non-null only while the COM save dialog path of ChooseExportPath is open. When it is null,
    /// PollDiagnosticSave finds the WinForms dialog through the disabled owner window instead.
    /// </summary>
    private FolderDialogNative.IFileSaveDialog diagnosticsDialog;

    /// <summary>
    /// Builds the menus, the status bar, the web view and the recovery panel, and wires three UI
    /// timers. The timers tick every 100 ms for the picker and save-dialog watchdogs and every 200
    /// ms for the drain.
    /// </summary>
    internal MusicroomForm(string approvedProfile) {
        profile = approvedProfile;
        uiThread = FolderDialogNative.GetCurrentThreadId();
        uiSession = Process.GetCurrentProcess().SessionId;
        pickerTimer = new Timer();
        pickerTimer.Interval = 100;
        // The ticks arrive through the modal loop of whatever dialog is open on this thread. That
        // is how the picker is watched while Dialog.Show blocks.
        pickerTimer.Tick += delegate { PollPicker(); };
        diagnosticsTimer = new Timer();
        diagnosticsTimer.Interval = 100;
        diagnosticsTimer.Tick += delegate { PollDiagnosticSave(); };
        Text = "결 · DORVIZO";
        Name = "DORVIZO.Musicroom";
        AutoScaleMode = AutoScaleMode.Dpi;
        System.Drawing.Rectangle display = Screen.PrimaryScreen.WorkingArea;
        // Clamped to the primary working area. For example, a 1366×728 working area gives a
        // 1200×728 window and an 800×600 minimum.
        Size = new System.Drawing.Size(Math.Min(1200, display.Width), Math.Min(840, display.Height));
        MinimumSize = new System.Drawing.Size(Math.Min(800, display.Width), Math.Min(600, display.Height));
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        KeyPreview = false;

        MenuStrip menu = new MenuStrip();
        ToolStripMenuItem root = new ToolStripMenuItem("DORVIZO");
        ToolStripMenuItem logs = new ToolStripMenuItem("로그 폴더");
        // Menu items only forward fixed command ids to the parent. EmitCommand drops them once
        // closing or draining has begun.
        logs.Click += delegate { EmitCommand(102); };
        ToolStripMenuItem support = new ToolStripMenuItem("고객지원");
        ToolStripMenuItem supportOpen = new ToolStripMenuItem("고객지원 열기");
        supportOpen.Click += delegate { OpenCustomerSupport(); };
        support.DropDownItems.Add(supportOpen);
        ToolStripMenuItem quit = new ToolStripMenuItem("DORVIZO 종료");
        quit.Click += delegate { RequestClose(); };
        root.DropDownItems.Add(logs);
        root.DropDownItems.Add(support);
        root.DropDownItems.Add(new ToolStripSeparator());
        root.DropDownItems.Add(quit);
        ToolStripMenuItem update = new ToolStripMenuItem("업데이트");
        updateItem = new ToolStripMenuItem("업데이트 확인 / 적용");
        // Both update items stay disabled until a parent "status" message sets update_enabled.
        updateItem.Enabled = false;
        updateItem.Click += delegate { EmitCommand(104); };
        channelItem = new ToolStripMenuItem("채널: Stable");
        channelItem.Enabled = false;
        channelItem.Click += delegate { EmitCommand(105); };
        update.DropDownItems.Add(updateItem);
        update.DropDownItems.Add(channelItem);
        menu.Items.Add(root);
        menu.Items.Add(update);
        MainMenuStrip = menu;

        StatusStrip status = new StatusStrip();
        serviceStatus = new ToolStripStatusLabel("결 음악실을 준비하고 있습니다.");
        serviceStatus.Spring = true;
        serviceStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        updateStatus = new ToolStripStatusLabel("");
        status.Items.Add(serviceStatus);
        status.Items.Add(updateStatus);

        view.Name = "DORVIZO.Musicroom.WebView";
        view.Dock = DockStyle.Fill;
        view.TabStop = true;
        view.AllowExternalDrop = false;

        waiting = new Label();
        waiting.Text = "결 음악실을 준비하고 있습니다.";
        waiting.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        waiting.Dock = DockStyle.Fill;
        waiting.Font = new System.Drawing.Font("Segoe UI", 13);

        recoveryPanel = new Panel();
        recoveryPanel.Name = "DORVIZO.Musicroom.Recovery";
        recoveryPanel.Dock = DockStyle.Fill;
        FlowLayoutPanel actions = new FlowLayoutPanel();
        actions.Dock = DockStyle.Bottom;
        actions.Height = 64;
        actions.WrapContents = false;
        actions.Padding = new Padding(12, 8, 12, 8);
        retryNavigation = new Button();
        retryNavigation.Name = "DORVIZO.Musicroom.Retry";
        retryNavigation.Text = "다시 시도";
        retryNavigation.AutoSize = true;
        retryNavigation.Font = new System.Drawing.Font("Segoe UI", 11);
        retryNavigation.MinimumSize = new System.Drawing.Size(120, 40);
        // The retry button stays hidden and disabled until RenderNavigation shows a failed,
        // authenticated navigation with retry available.
        retryNavigation.Enabled = false;
        retryNavigation.Visible = false;
        retryNavigation.Click += delegate { RetryNavigation(); };
        Button closeApp = new Button();
        closeApp.Name = "DORVIZO.Musicroom.Close";
        closeApp.Text = "DORVIZO 종료";
        closeApp.AutoSize = true;
        closeApp.Font = new System.Drawing.Font("Segoe UI", 11);
        closeApp.MinimumSize = new System.Drawing.Size(120, 40);
        closeApp.Click += delegate { RequestClose(); };
        actions.Controls.Add(retryNavigation);
        actions.Controls.Add(closeApp);
        recoveryPanel.Controls.Add(waiting);
        recoveryPanel.Controls.Add(actions);
        // The two Fill controls overlap. The menu and status strip are added last, so they claim
        // their edges first, and RenderNavigation chooses between view and recovery panel with
        // Visible and BringToFront.
        Controls.Add(view);
        Controls.Add(recoveryPanel);
        Controls.Add(status);
        Controls.Add(menu);

        drainTimer = new Timer();
        drainTimer.Interval = 200;
        drainTimer.Tick += delegate { PollDrain(); };
        // The parent reader starts only after the window is shown, so the handle exists and
        // Queue's BeginInvoke can deliver its messages.
        Shown += delegate {
            Thread reader = new Thread(ReadParent);
            reader.Name = "dorvizo-host-parent";
            reader.IsBackground = true;
            reader.Start();
            InitializeView();
        };
        FormClosing += OnClosing;
        // Tells the parent whether the browser exit was actually seen, whether no browser was ever
        // started, and whether the parent was lost.
        FormClosed += delegate {
            drainTimer.Stop();
            drainTimer.Dispose();
            pickerTimer.Stop();
            pickerTimer.Dispose();
            diagnosticsTimer.Stop();
            diagnosticsTimer.Dispose();
            HostProtocol.Emit("closed", "browser_exited", browserExitObserved,
                "no_browser_started", noBrowserStarted, "parent_lost", parentLost);
        };
    }

    /// <summary>
    /// Reads a picker command's id after HostProtocol.Keys has been given the allowed keys.
    /// Anything other than exactly 32 lowercase hex characters throws, and Receive turns that into
    /// a host_protocol error and a close.
    /// </summary>
    private static string PickerId(Dictionary<string, object> message) {
        HostProtocol.Keys(message, "command", "id");
        string id = HostProtocol.Text(message, "id", 32);
        if (!Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException();
        return id;
    }

    /// <summary>
    /// Returns false rather than throwing unless all of these hold. The call must be on the
    /// recorded STA UI thread, and the operation's owner must be this live form's handle. That
    /// window must belong to the UI thread and this process, and the process must still be in the
    /// recorded session, which must be above zero.
    /// </summary>
    private bool MainOwner(PickerOperation operation) {
        if (FolderDialogNative.GetCurrentThreadId() != uiThread ||
            Thread.CurrentThread.GetApartmentState() != ApartmentState.STA ||
            IsDisposed ||
            !IsHandleCreated ||
            Handle != operation.Owner ||
            !FolderDialogNative.IsWindow(operation.Owner)) return false;
        uint pid;
        return FolderDialogNative.GetWindowThreadProcessId(operation.Owner, out pid) == uiThread &&
            (int)pid == Process.GetCurrentProcess().Id &&
            Process.GetCurrentProcess().SessionId == uiSession && uiSession > 0;
    }

    /// <summary>
    /// Runs from the picker timer, the dialog's event sink, FocusPicker and CancelPicker. Until the
    /// dialog exposes a window through IOleWindow it simply returns, and later calls try again.
    /// </summary>
    private void ObservePicker(PickerOperation operation) {
        if (!ReferenceEquals(picker, operation) || operation.CleanupUnknown || operation.Dialog == null) return;
        if (!MainOwner(operation)) {
            PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
            return;
        }
        IntPtr window;
        int result = ((FolderDialogNative.IOleWindow)operation.Dialog).GetWindow(out window);
        if (result < 0 || window == IntPtr.Zero || !FolderDialogNative.IsWindow(window)) return;
        // The dialog window must never change for the life of the operation. Any different window
        // counts as an owner failure.
        if (operation.Window != IntPtr.Zero && operation.Window != window) {
            PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
            return;
        }
        operation.Window = window;
        uint pid;
        uint thread = FolderDialogNative.GetWindowThreadProcessId(window, out pid);
        if (thread != uiThread || (int)pid != Process.GetCurrentProcess().Id ||
            FolderDialogNative.GetWindow(window, FolderDialogNative.GW_OWNER) != operation.Owner) {
            PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
            return;
        }
        // A disabled owner is taken as proof that the modal dialog is up. If the owner becomes
        // enabled again after the dialog was opened, the operation fails.
        if (FolderDialogNative.IsWindowEnabled(operation.Owner)) {
            if (operation.Opened) PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
            return;
        }
        // Sent once per operation, the first time the window, owner and thread checks all pass.
        if (!operation.Opened) {
            operation.Opened = true;
            HostProtocol.Emit("folder-picker-opened", "id", operation.Id,
                "hwnd", window.ToInt64(), "owner_hwnd", operation.Owner.ToInt64(),
                "pid", Process.GetCurrentProcess().Id, "thread", (long)uiThread, "session", uiSession);
        }
    }

    /// <summary>
    /// Ignored for any operation that is not current. A non-negative result is replaced by the
    /// fixed fallback code, so failures always carry a negative HRESULT. Setting CancelRequested
    /// makes the next poll close the dialog.
    /// </summary>
    private void PickerFailure(PickerOperation operation, string code, int result) {
        if (!ReferenceEquals(picker, operation)) return;
        operation.State = "error";
        operation.Path = "";
        operation.Code = code;
        operation.Result = result < 0 ? result : unchecked((int)0x80004005);
        operation.CancelRequested = true;
    }

    /// <summary>
    /// Cancels in two steps. The first call asks the dialog to Close with the same code a cancelled
    /// result carries, and every later call falls through to CancelOwnedPicker.
    /// </summary>
    private void CancelPicker() {
        PickerOperation operation = picker;
        if (operation == null || operation.CleanupUnknown) return;
        operation.CancelRequested = true;
        if (!operation.Showing || operation.Dialog == null) return;
        if (operation.CloseAttempted) {
            CancelOwnedPicker(operation);
            return;
        }
        // Close waits until the dialog window has been observed. If it is still unknown,
        // CloseAttempted stays false and the next timer tick tries again.
        if (operation.Window == IntPtr.Zero && MainOwner(operation)) {
            ObservePicker(operation);
            if (operation.Window == IntPtr.Zero) return;
        }
        operation.CloseAttempted = true;
        try {
            int hr = operation.Dialog.Close(unchecked((int)0x800704c7));
            if (hr < 0 && operation.Code == "none") PickerFailure(operation, "dialog_failed", hr);
        }
        catch {
            PickerFailure(operation, "dialog_failed", unchecked((int)0x80004005));
        }
    }

    /// <summary>
    /// The last-resort native cancel, tried at most once. It runs only after Close has already been
    /// attempted, the dialog is still showing and opened, and the same window is still owned by
    /// this form with the owner disabled.
    /// </summary>
    private void CancelOwnedPicker(PickerOperation operation) {
        if (!ReferenceEquals(picker, operation) || operation.NativeCancelAttempted ||
            operation.CleanupUnknown || !operation.CancelRequested || !operation.CloseAttempted ||
            !operation.Showing || operation.ShowReturned || !operation.Opened ||
            operation.Dialog == null || !MainOwner(operation)) return;
        IntPtr window;
        int result = ((FolderDialogNative.IOleWindow)operation.Dialog).GetWindow(out window);
        if (result < 0 || window == IntPtr.Zero || !FolderDialogNative.IsWindow(window)) return;
        uint pid;
        if (window != operation.Window ||
            FolderDialogNative.GetWindowThreadProcessId(window, out pid) != uiThread ||
            (int)pid != Process.GetCurrentProcess().Id ||
            FolderDialogNative.GetWindow(window, FolderDialogNative.GW_OWNER) != operation.Owner ||
            FolderDialogNative.IsWindowEnabled(operation.Owner)) {
            PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
            return;
        }
        operation.NativeCancelAttempted = true;
        FolderDialogNative.CancelOwnedDialog(window);
    }

    /// <summary>
    /// Also turns any close or drain signal into a cancel request, so a dialog open during shutdown
    /// gets closed by the watchdog.
    /// </summary>
    private void PollPicker() {
        PickerOperation operation = picker;
        if (operation == null || operation.CleanupUnknown) return;
        try {
            ObservePicker(operation);
            if (closeRequested || parentAcknowledged || parentLost) operation.CancelRequested = true;
            if (operation.CancelRequested) CancelPicker();
        }
        catch {
            PickerFailure(operation, "dialog_failed", unchecked((int)0x80004005));
            CancelPicker();
        }
    }

    /// <summary>
    /// A late focus command for the last finished id is ignored, and an unknown id throws. The
    /// reply is "shown" only when the dialog window is actually in the foreground after this form
    /// is activated.
    /// </summary>
    private void FocusPicker(string id) {
        if (id == lastPickerId && (picker == null || picker.Id != id)) return;
        PickerOperation operation = picker;
        if (operation == null || operation.Id != id) throw new InvalidDataException();
        if (operation.CleanupUnknown) return;
        Activate();
        ObservePicker(operation);
        bool shown = operation.Opened && operation.Window != IntPtr.Zero &&
            FolderDialogNative.GetForegroundWindow() == operation.Window;
        HostProtocol.Emit("folder-picker-focus", "id", id, "shown", shown);
    }

    /// <summary>
    /// Serialises the full result once, only to measure it in UTF-8 plus the console newline. If
    /// that is over 32768 bytes, or serialising fails, the result becomes a "wire_limit" error with
    /// the path cleared. An extremely long selected path is one way to get there.
    /// </summary>
    private void EmitPickerResult(PickerOperation operation) {
        Dictionary<string, object> payload = new Dictionary<string, object> {
            {"event", "folder-picker-result"},
            {"id", operation.Id},
            {"state", operation.State},
            {"path", operation.State == "selected" ? operation.Path : ""},
            {"code", operation.Code},
            {"hresult", operation.Result},
            {"released", true}
        };
        bool fits = false;
        try {
            int encodedSize = Encoding.UTF8.GetByteCount(HostProtocol.Json.Serialize(payload)) +
                Encoding.UTF8.GetByteCount(Console.Out.NewLine);
            fits = encodedSize <= 32768;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        if (!fits) {
            operation.State = "error";
            operation.Path = "";
            operation.Code = "wire_limit";
            operation.Result = unchecked((int)0x80070057);
        }
        // "released" is always true here, because OpenPicker calls this only after every COM
        // release was confirmed.
        HostProtocol.Emit("folder-picker-result", "id", operation.Id,
            "state", operation.State, "path", operation.State == "selected" ? operation.Path : "",
            "code", operation.Code, "hresult", operation.Result, "released", true);
    }

    /// <summary>
    /// Shows the folder picker modally and always ends in its finally block, which releases COM
    /// objects and either emits a result or marks cleanup unknown. A second open for the same id is
    /// ignored, and a different id while one is active throws.
    /// </summary>
    private void OpenPicker(string id) {
        if (id == lastPickerId && picker == null) return;
        if (picker != null) {
            if (picker.Id == id) return;
            throw new InvalidDataException();
        }
        PickerOperation operation = new PickerOperation();
        operation.Id = id;
        operation.Owner = IsHandleCreated ? Handle : IntPtr.Zero;
        operation.Thread = uiThread;
        operation.Session = uiSession;
        // Registered before any check, because PickerFailure only updates the current operation
        // and the finally block must see it.
        picker = operation;
        try {
            // Opening is refused unless the first navigation has completed and is idle and ready,
            // no export is running, nothing is closing, and the form is a visible, enabled owner.
            if (!initialized || !firstNavigationCompleted || navigation.State != "ready" ||
                navigation.Active || diagnosticsBusy || closeRequested ||
                parentAcknowledged || parentLost || !Visible || !MainOwner(operation) ||
                !FolderDialogNative.IsWindowEnabled(operation.Owner)) {
                PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
                return;
            }
            operation.ComOwner = new FolderDialogNative.FileOpenDialog();
            operation.Dialog = (FolderDialogNative.IFileOpenDialog)operation.ComOwner;
            uint options;
            FolderDialogNative.Check(operation.Dialog.GetOptions(out options));
            // Fixed option bits are ORed in and masked out before SetOptions. Each Check call
            // throws on a failed HRESULT, and the catch block records it as dialog_failed.
            options |= 0x00000868;
            options &= ~0x00000380u;
            FolderDialogNative.Check(operation.Dialog.SetOptions(options));
            FolderDialogNative.Check(operation.Dialog.SetTitle("결 · 음악 폴더를 선택하세요"));
            FolderDialogNative.Check(operation.Dialog.SetOkButtonLabel("폴더 선택"));
            Guid pickerGuid = new Guid("C12E9A71-1344-4304-8DD2-7F6700CC7131");
            FolderDialogNative.Check(operation.Dialog.SetClientGuid(ref pickerGuid));
            operation.Sink = new PickerEvents(this, operation);
            // Advised is set only after Advise succeeds, so the finally block unadvises only a
            // registration that exists.
            FolderDialogNative.Check(operation.Dialog.Advise(operation.Sink, out operation.Cookie));
            operation.Advised = true;
            // A cancel that arrives during setup skips Show entirely, and the operation keeps its
            // default cancelled result.
            if (operation.CancelRequested || closeRequested || parentAcknowledged || parentLost) return;
            pickerTimer.Start();
            operation.Showing = true;
            // Blocks in the dialog's modal loop. The picker timer and the PickerEvents callbacks
            // run on this thread meanwhile and may record a failure or request a cancel.
            int show = operation.Dialog.Show(operation.Owner);
            operation.ShowReturned = true;
            operation.Showing = false;
            if (operation.Code != "none") {
                // The event path has already recorded a bounded failure.
            }
            else if (show != 0 && show != unchecked((int)0x800704c7)) PickerFailure(operation, "dialog_failed", show);
            else if (operation.CancelRequested || show == unchecked((int)0x800704c7)) {
                operation.State = "cancelled";
                operation.Result = unchecked((int)0x800704c7);
            }
            else if (!operation.Opened || !MainOwner(operation)) {
                PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
            }
            else {
                show = operation.Dialog.GetResult(out operation.Item);
                if (show < 0 || operation.Item == null) PickerFailure(operation, "path_unavailable", show);
                else {
                    IntPtr namePointer = IntPtr.Zero;
                    string rawPath;
                    try {
                        // The display-name buffer is COM-allocated and is freed in the finally
                        // block even when the path is rejected.
                        show = operation.Item.GetDisplayName(FolderDialogNative.SIGDN_FILESYSPATH, out namePointer);
                        if (show < 0 || namePointer == IntPtr.Zero) {
                            PickerFailure(operation, "path_unavailable", show); return;
                        }
                        rawPath = Marshal.PtrToStringUni(namePointer);
                    }
                    finally {
                        if (namePointer != IntPtr.Zero) Marshal.FreeCoTaskMem(namePointer);
                    }
                    string error;
                    // FolderDialogNative.SupportedPath decides whether the path is accepted, and a
                    // rejected path fails with the code and HRESULT it returns.
                    if (!FolderDialogNative.SupportedPath(rawPath, out error, out show)) {
                        PickerFailure(operation, error, show);
                        return;
                    }
                    operation.State = "selected";
                    operation.Path = rawPath;
                    operation.Code = "none";
                    operation.Result = 0;
                }
            }
        }
        catch (Exception error) {
            PickerFailure(operation, "dialog_failed", error.HResult);
        }
        finally {
            pickerTimer.Stop();
            // Starts false only if Show was entered and never returned. Any release that leaves a
            // non-zero reference count, or a dialog window that still exists, also clears it.
            bool released = !operation.Showing || operation.ShowReturned;
            try {
                if (operation.Advised) {
                    int hr = operation.Dialog.Unadvise(operation.Cookie);
                    if (hr < 0) released = false;
                    else {
                        operation.Advised = false;
                        operation.Sink = null;
                    }
                }
                if (operation.Item != null) {
                    if (Marshal.FinalReleaseComObject(operation.Item) != 0) released = false;
                    else operation.Item = null;
                }
                if (operation.ComOwner != null) {
                    if (Marshal.FinalReleaseComObject(operation.ComOwner) != 0) released = false;
                    else { operation.Dialog = null; operation.ComOwner = null; }
                }
                if (operation.Window != IntPtr.Zero && FolderDialogNative.IsWindow(operation.Window))
                    released = false;
            }
            catch {
                released = false;
            }
            // When cleanup is unconfirmed the operation stays in picker, so no new picker or
            // export can start. The problem is reported to the parent once, and the window begins
            // closing.
            if (!released) {
                operation.CleanupUnknown = true;
                operation.Path = "";
                ExitStatus = 1;
                if (!operation.CleanupReported) {
                    operation.CleanupReported = true;
                    HostProtocol.Emit("error", "code", "picker_cleanup_pending");
                }
                serviceStatus.Text = "폴더 선택 창의 종료를 확인하지 못했습니다. 창과 시험 자료를 보존하고 진단을 요청하세요.";
                RequestClose();
            }
            else {
                // A cancel that arrived after a folder was picked still wins, so a selection is
                // never returned once a cancel was requested.
                if (operation.CancelRequested && operation.State == "selected") {
                    operation.State = "cancelled";
                    operation.Path = "";
                    operation.Code = "none";
                    operation.Result = unchecked((int)0x800704c7);
                }
                lastPickerId = operation.Id;
                picker = null;
                EmitPickerResult(operation);
                // A drain that BeginDrain deferred while this picker was active is resumed here.
                if (parentAcknowledged || parentLost) BeginDrain();
            }
        }
    }
    /// <summary>
    /// Export messages are honoured only while the first navigation is done and idle, nothing is
    /// closing, and both the message source and the view's current source pass
    /// DiagnosticsExport.TrustedRoot for the approved port.
    /// </summary>
    private bool DiagnosticsOrigin(string source) {
        return initialized && firstNavigationCompleted && navigation.State == "ready" &&
            !navigation.Active && approvedPort != 0 &&
            !closeRequested && !parentAcknowledged && !parentLost && !drainStarted &&
            DiagnosticsExport.TrustedRoot(source, approvedPort) &&
            DiagnosticsExport.TrustedRoot(view.CoreWebView2.Source, approvedPort);
    }

    /// <summary>
    /// Results are dropped silently once the page has left the approved root. The personal-data
    /// reply may carry a byte count, and diagnostics replies never do.
    /// </summary>
    private void ExportResult(string id, string state, string code, bool personalData, int? bytes = null) {
        try {
            if (view.CoreWebView2 == null || !DiagnosticsOrigin(view.CoreWebView2.Source)) return;
            Dictionary<string, object> result = new Dictionary<string, object> {
                { "type", personalData ? "personalDataSave" : "diagnosticsSaved" },
                { "id", id }, { "status", state }, { "code", code }
            };
            // Return only a save count, never the export's account or play data.
            if (personalData && bytes.HasValue) result.Add("bytes", bytes.Value);
            view.CoreWebView2.PostWebMessageAsJson(HostProtocol.Json.Serialize(result));
        }
        catch {
            if (!IsDisposed) serviceStatus.Text = "진단 저장 결과를 화면에 전달하지 못했습니다.";
        }
    }

    private void DiagnosticsProgress(string id, string stage) {
        if (!DiagnosticsOrigin(view.CoreWebView2.Source)) return;
        view.CoreWebView2.PostWebMessageAsJson(HostProtocol.Json.Serialize(
            new Dictionary<string, object> { { "type", "diagnosticsProgress" }, { "id", id }, { "stage", stage } }));
    }

    /// <summary>
    /// Watchdog for the save dialog, called by its timer, by the FileOk handler, by cancel messages
    /// and by close paths. After 90 seconds it marks the dialog as both timed out and cancelled.
    /// </summary>
    private void PollDiagnosticSave() {
        if (!diagnosticsDialogShowing) return;
        IntPtr owner = IsHandleCreated ? Handle : IntPtr.Zero;
        if (owner == IntPtr.Zero) return;
        if (diagnosticsDialogClock.Elapsed.TotalSeconds >= 90) { diagnosticsTimedOut = true; diagnosticsCancelled = true; }
        IntPtr dialogWindow = IntPtr.Zero;
        if (diagnosticsDialog != null) {
            try { ((FolderDialogNative.IOleWindow)diagnosticsDialog).GetWindow(out dialogWindow); }
            catch { diagnosticsDialogError = true; }
        }
        else if (!FolderDialogNative.IsWindowEnabled(owner))
            dialogWindow = DiagnosticDialogNative.OwnedDialog(uiThread, owner);
        if (dialogWindow != IntPtr.Zero) {
            if (diagnosticsWindow != IntPtr.Zero && diagnosticsWindow != dialogWindow) {
                diagnosticsDialogError = true;
                return;
            }
            diagnosticsWindow = dialogWindow;
        }
        uint pid;
        // Cancels in the same two steps as the picker. A COM Close comes first, and once that has
        // been attempted, or when no COM dialog exists, one native cancel is tried after the
        // window, process and owner have been re-verified.
        if (diagnosticsCancelled || closeRequested || parentAcknowledged || parentLost) {
            if (diagnosticsDialog != null && !diagnosticsCloseAttempted) {
                diagnosticsCloseAttempted = true;
                try {
                    if (diagnosticsDialog.Close(unchecked((int)0x800704c7)) < 0) diagnosticsDialogError = true;
                }
                catch { diagnosticsDialogError = true; }
            }
            else if (dialogWindow != IntPtr.Zero && !diagnosticsNativeCancelAttempted &&
                     FolderDialogNative.IsWindow(dialogWindow) && dialogWindow == diagnosticsWindow &&
                     FolderDialogNative.GetWindowThreadProcessId(dialogWindow, out pid) == uiThread &&
                     (int)pid == Process.GetCurrentProcess().Id &&
                     FolderDialogNative.GetWindow(dialogWindow, FolderDialogNative.GW_OWNER) == owner &&
                     !FolderDialogNative.IsWindowEnabled(owner)) {
                diagnosticsNativeCancelAttempted = true;
                FolderDialogNative.CancelOwnedDialog(dialogWindow);
            }
        }
    }

    /// <summary>
    /// Returns the chosen path, or null on cancel. It throws when called off the UI thread, when
    /// the form is hidden, disabled or gone, or when the session changed. A timeout throws
    /// TimeoutException so that SavePageExport reports "choosing_timeout".
    /// </summary>
    private string ChooseExportPath(bool alternate, bool personalData) {
        if (FolderDialogNative.GetCurrentThreadId() != uiThread ||
            Thread.CurrentThread.GetApartmentState() != ApartmentState.STA ||
            !IsHandleCreated || !Visible || IsDisposed || !FolderDialogNative.IsWindow(Handle) ||
            !FolderDialogNative.IsWindowEnabled(Handle) ||
            Process.GetCurrentProcess().SessionId != uiSession || uiSession <= 0)
            throw new InvalidDataException();
        // Clears the per-dialog watchdog state before each dialog, so a window, error or close
        // attempt from an earlier save cannot carry over.
        diagnosticsWindow = IntPtr.Zero;
        diagnosticsDialogError = false;
        diagnosticsCloseAttempted = diagnosticsNativeCancelAttempted = false;
        diagnosticsDialogClock.Restart();
        string selected = null;
        string title = personalData ? "결 · 내 자료 저장" : "결 · 진단 정보 저장";
        // Named with a local time stamp to the second plus .json, with a different prefix for
        // personal data and for diagnostics.
        string fileName = (personalData ? "dorvizo-personal-data-" : "dorvizo-diagnostics-") +
            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json";
        try {
            Activate();
            // The alternate flag, set only by a "saveDiagnosticsFallback" request, swaps the COM
            // save dialog for the classic WinForms one.
            if (!alternate) {
                object dialog = new FolderDialogNative.FileSaveDialog();
                try {
            diagnosticsDialog = (FolderDialogNative.IFileSaveDialog)dialog;
                    const uint FOS_NOREADONLYRETURN = 0x00008000;
                    const uint FOS_FORCEFILESYSTEM = 0x00000040;
                    const uint FOS_PATHMUSTEXIST = 0x00000800;
                    Marshal.ThrowExceptionForHR(diagnosticsDialog.SetOptions(
                        FOS_NOREADONLYRETURN | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST));
                    Marshal.ThrowExceptionForHR(diagnosticsDialog.SetTitle(title));
                    Marshal.ThrowExceptionForHR(diagnosticsDialog.SetDefaultExtension("json"));
                    Marshal.ThrowExceptionForHR(diagnosticsDialog.SetFileName(fileName));
                    diagnosticsDialogShowing = true;
                    diagnosticsTimer.Start();
                    int hr = diagnosticsDialog.Show(Handle);
                    diagnosticsDialogShowing = false;
                    // A timeout outranks any result. A cancel result, or any cancel or close flag
                    // raised while the dialog was up, yields null, and any other failing HRESULT
                    // is thrown.
                    if (diagnosticsTimedOut) throw new TimeoutException();
                    if (hr != unchecked((int)0x800704C7) && !diagnosticsCancelled &&
                        !closeRequested && !parentAcknowledged && !parentLost) {
                        Marshal.ThrowExceptionForHR(hr);
                        FolderDialogNative.IShellItem item = null;
                        IntPtr name = IntPtr.Zero;
                        try {
                            Marshal.ThrowExceptionForHR(diagnosticsDialog.GetResult(out item));
                            Marshal.ThrowExceptionForHR(item.GetDisplayName(
                                FolderDialogNative.SIGDN_FILESYSPATH, out name));
                            return Marshal.PtrToStringUni(name);
                        }
                        finally {
                            if (name != IntPtr.Zero) Marshal.FreeCoTaskMem(name);
                            if (item != null) Marshal.ReleaseComObject(item);
                        }
                    }
                    return null;
                }
                finally {
                    diagnosticsDialog = null;
                    Marshal.ReleaseComObject(dialog);
                }
            }
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.AutoUpgradeEnabled = false;
                dialog.Title = title;
                dialog.Filter = "진단 정보 (*.json)|*.json";
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                dialog.CheckPathExists = true;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                dialog.ValidateNames = true;
                dialog.FileName = fileName;
                // The WinForms dialog has no COM handle to close. Its OK is refused here instead
                // whenever the watchdog saw an error or a cancel was raised, and a refusal is
                // recorded as a dialog error.
                dialog.FileOk += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
                    PollDiagnosticSave();
                    if (diagnosticsDialogError || diagnosticsCancelled || closeRequested ||
                        parentAcknowledged || parentLost) {
                        e.Cancel = true;
                        diagnosticsDialogError = true;
                    }
                };
                diagnosticsDialogShowing = true;
                diagnosticsTimer.Start();
                DialogResult result = dialog.ShowDialog(this);
                diagnosticsDialogShowing = false;
                if (diagnosticsTimedOut) throw new TimeoutException();
                // A dialog error during a close is treated as a cancel rather than a failure.
                if (diagnosticsDialogError && !closeRequested && !parentAcknowledged && !parentLost)
                    throw new InvalidDataException();
                if (result == DialogResult.OK && !closeRequested && !parentAcknowledged && !parentLost)
                    selected = dialog.FileName;
            }
            return selected;
        }
        finally {
            diagnosticsDialogShowing = false;
            diagnosticsTimer.Stop();
            // If the save window still exists after either path returns, the export cleanup is
            // marked unknown. That flag holds BeginDrain back and starts a close.
            if (diagnosticsWindow != IntPtr.Zero && FolderDialogNative.IsWindow(diagnosticsWindow)) {
                diagnosticsCleanupUnknown = true;
                ExitStatus = 1;
                HostProtocol.Emit("error", "code", "diagnostics_cleanup_pending");
                serviceStatus.Text = personalData ?
                    "내 자료 저장 창의 종료를 확인하지 못했습니다." :
                    "진단 저장 창의 종료를 확인하지 못했습니다. 창과 진단 자료를 보존하세요.";
                RequestClose();
            }
        }
    }

    /// <summary>
    /// Handles every page message other than the authentication notice. Any parse or origin failure
    /// is reported as a blocked "download" security event and gets no reply. Once a save starts,
    /// the finally block always clears the busy state, reports the outcome and resumes a pending
    /// drain.
    /// </summary>
    private async void SavePageExport(CoreWebView2WebMessageReceivedEventArgs e) {
        string id = null, stage = "choosing", state = "error", code = "export_failed";
            string origin;
            string raw;
        string requestedType;
        string route;
        bool personalData;
        Dictionary<string, object> message;
        try {
            origin = e.Source;
            if (!DiagnosticsOrigin(origin)) throw new InvalidDataException();
            raw = e.WebMessageAsJson;
            // The raw JSON is limited to 1004096 characters and a nesting depth of 4 before any
            // field is read.
            if (string.IsNullOrEmpty(raw) || raw.Length > PersonalDataExport.MaximumMessageChars)
                throw new InvalidDataException();
            message = new JavaScriptSerializer {
                MaxJsonLength = PersonalDataExport.MaximumMessageChars, RecursionLimit = 4
            }.Deserialize<Dictionary<string, object>>(raw);
            requestedType = HostProtocol.Text(message, "type", 32);
            personalData = requestedType == "savePersonalData" || requestedType == "cancelPersonalData";
            if (personalData) {
                // Personal-data saves also need the navigation's confirmed authentication and a
                // 32-hex-digit id checked here. Diagnostics ids come from
                // DiagnosticsExport.RequestId instead.
                if (!navigation.Authenticated) throw new InvalidDataException();
                id = HostProtocol.Text(message, "id", 32);
                if (!Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException();
                route = PersonalDataExport.Route(message, requestedType);
            }
            else {
                id = DiagnosticsExport.RequestId(raw);
                route = "/api/diagnostics";
            }
        }
        catch {
            SecurityEvent("download");
            return;
        }
        // A cancel only affects the running export with the same kind and id. It aborts any HTTP
        // request in flight and pokes the dialog watchdog, and it never gets a reply of its own.
        if (requestedType == "cancelDiagnostics" || requestedType == "cancelPersonalData") {
            if (diagnosticsBusy && personalDataSaving == personalData && id == activeDiagnosticsId) {
                diagnosticsCancelled = true;
                if (diagnosticsRequest != null) diagnosticsRequest.Abort();
                PollDiagnosticSave();
            }
            return;
        }
        // A repeated id is ignored without a reply. A new save while another save or the picker is
        // active gets "busy".
        if (id == lastDiagnosticsId) return;
        if (diagnosticsBusy || picker != null) {
            ExportResult(id, "error", "busy", personalData);
            return;
        }
        diagnosticsBusy = true;
        personalDataSaving = personalData;
        activeDiagnosticsId = id;
        diagnosticsCancelled = diagnosticsTimedOut = false;
        lastDiagnosticsId = id;
        code = "export_failed";
        stage = "preparing";
        int? savedBytes = null;
        try {
            string cookieUri = MusicroomForm.CanonicalOrigin(approvedPort) + route;
            if (!personalData) DiagnosticsProgress(id, "preparing");
            Task<List<CoreWebView2Cookie>> cookiesTask = view.CoreWebView2.CookieManager.GetCookiesAsync(cookieUri);
            // The cookie read is limited to 5 seconds while the stage is still "preparing", so a
            // slow read reports "preparing_timeout". The abandoned task's exception is observed
            // later so that it does not go unobserved.
            Task completed = await Task.WhenAny(cookiesTask, Task.Delay(5000));
            if (!ReferenceEquals(completed, cookiesTask)) {
                cookiesTask.ContinueWith(delegate(Task task) { var ignored = task.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException();
            }
            List<CoreWebView2Cookie> cookies = await cookiesTask;
            // The origin is re-checked after every await. Returning early still runs the finally
            // block, but ExportResult then drops the reply.
            if (!DiagnosticsOrigin(origin)) return;
            if (diagnosticsCancelled) { state = "cancelled"; code = "none"; return; }
            string session = null;
            // Exactly one HttpOnly session cookie, with this host, root path and value shape, must
            // be found. A second match throws and ends as "save_failed", and none ends as
            // "authentication_failed".
            foreach (CoreWebView2Cookie cookie in cookies)
                if (cookie.Name == "dorvizo_session" && cookie.Domain == "127.0.0.1" && cookie.Path == "/" &&
                    cookie.IsHttpOnly && Regex.IsMatch(cookie.Value ?? "",
                        "\\A[A-Za-z0-9_-]+\\.[0-9a-f]{64}\\z")) {
                    if (session != null) throw new InvalidDataException();
                    session = cookie.Value;
                }
            if (session == null) { code = "authentication_failed"; return; }
            stage = "choosing";
            if (!personalData) DiagnosticsProgress(id, "choosing");
            // Only the "saveDiagnosticsFallback" request uses the alternate dialog. Personal-data
            // saves always use the COM dialog.
            string destination = ChooseExportPath(
                requestedType == "saveDiagnosticsFallback", personalData);
            if (destination == null || diagnosticsCancelled) {
                state = "cancelled"; code = "none"; return;
            }
            if (!DiagnosticsOrigin(origin)) return;
            stage = "fetching";
            if (!personalData) DiagnosticsProgress(id, "fetching");
            HttpWebRequest request = personalData ?
                PersonalDataExport.CreateRequest(approvedPort, session, message) :
                DiagnosticsExport.CreateRequest(approvedPort, session);
            diagnosticsRequest = request;
            // The blocking fetch runs on the thread pool, and its request object is also stored so
            // that a cancel can call Abort on it.
            Task<byte[]> exportRequest = Task.Run(delegate {
                return personalData ?
                    PersonalDataExport.Fetch(request, message) :
                    DiagnosticsExport.Fetch(request);
            });
            // After 20 seconds the request is aborted and given 3 more seconds to finish. If it
            // still has not finished, cleanup is marked unknown, which holds back the drain.
            Task timeout = await Task.WhenAny(exportRequest, Task.Delay(20000));
            if (!ReferenceEquals(timeout, exportRequest)) {
                request.Abort();
                Task drain = await Task.WhenAny(exportRequest, Task.Delay(3000));
                if (!ReferenceEquals(drain, exportRequest)) {
                    diagnosticsCleanupUnknown = true;
                    ExitStatus = 1;
                    HostProtocol.Emit("error", "code", "diagnostics_request_cleanup_pending");
                }
                exportRequest.ContinueWith(delegate(Task task) { var ignored = task.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException();
            }
            byte[] exported = await exportRequest;
            if (!DiagnosticsOrigin(origin)) return;
            if (diagnosticsCancelled) { state = "cancelled"; code = "none"; return; }
            stage = "writing";
            // Only the personal-data path keeps the byte count, and only this count is returned to
            // the page.
            if (personalData) {
                PersonalDataExport.WriteNew(destination, exported);
                savedBytes = exported.Length;
            } else {
                DiagnosticsExport.WriteNew(destination, exported);
            }
            state = "saved"; code = "none";
        }
        catch (PersonalDataExportException error) {
            if (diagnosticsCancelled) { state = "cancelled"; code = "none"; }
            else code = error.Code;
        }
        catch (DiagnosticsExportTooLargeException) { code = "too_large"; }
        catch (TimeoutException) { code = stage + "_timeout"; }
        catch (WebException) {
            // An aborted personal-data request after a cancel counts as cancelled, while
            // diagnostics report any WebException as "request_failed".
            if (personalData && diagnosticsCancelled) { state = "cancelled"; code = "none"; }
            else code = "request_failed";
        }
        catch { code = "save_failed"; }
        finally {
            diagnosticsRequest = null;
            diagnosticsBusy = false;
            personalDataSaving = false;
            activeDiagnosticsId = null;
            // Only diagnostics progress is reported to the parent. Personal-data outcomes go only
            // to the page and the status bar.
            if (!personalData)
                HostProtocol.Emit("diagnostics-export", "stage", stage, "state", state, "code", code);
            ExportResult(id, state, code, personalData, savedBytes);
            serviceStatus.Text = personalData ?
                (state == "saved" ? "내 자료를 저장했습니다." : state == "cancelled" ? "내 자료 저장을 취소했습니다." : "내 자료를 저장하지 못했습니다.") :
                (state == "saved" ? "진단 정보를 저장했습니다." :
                state == "cancelled" ? "진단 정보 저장을 취소했습니다." :
                code == "too_large" ?
                  "진단 정보가 안전한 저장 한도(64 MiB)를 넘어 저장하지 못했습니다. 원본 로그를 보존하고 지원을 요청하세요." :
                "진단 정보를 저장하지 못했습니다.");
            if (parentAcknowledged || parentLost) BeginDrain();
            // A navigation failure that arrived during the export is rendered again, so the
            // export's status text does not hide it.
            if (navigation.State != "ready") RenderNavigation();
        }
    }

    private void EmitCommand(int id) { if (!closeRequested && !parentAcknowledged && !drainStarted) HostProtocol.Emit("command", "id", id); }

    /// <summary>
    /// Opens the support page in the default browser through the shell. If that fails, the status
    /// bar asks the user to open it by hand.
    /// </summary>
    private void OpenCustomerSupport() {
        try {
            ProcessStartInfo info = new ProcessStartInfo("https://support.example/support/");
            info.UseShellExecute = true;
            using (Process.Start(info)) { }
        }
        catch { serviceStatus.Text = "브라우저에서 support.example/support/를 열어 주세요."; }
    }

    /// <summary>
    /// Runs on the background reader thread until the parent stream ends. Each message is queued to
    /// the UI thread in arrival order. End of input is treated as losing the parent, and a read
    /// error also reports parent_protocol.
    /// </summary>
    private void ReadParent() {
        try {
            for (;;) {
                Dictionary<string, object> message = HostProtocol.Read();
                if (message == null) {
                    Queue(delegate { LoseParent(); });
                    return;
                }
                Queue(delegate { Receive(message); });
            }
        }
        catch {
            Queue(delegate {
                HostProtocol.Emit("error", "code", "parent_protocol");
                ExitStatus = 1;
                LoseParent();
            });
        }
    }

    /// <summary>
    /// Hands work to the UI thread with BeginInvoke, so actions run in the order they were queued.
    /// The action is dropped if the form is already disposed, whether at queue time or at run time,
    /// and a race with handle destruction is swallowed.
    /// </summary>
    private void Queue(Action action) {
        try {
            if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate {
                if (!IsDisposed) action();
            });
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Creates the WebView2 environment on the approved profile folder and an InPrivate controller
    /// on it. Every failure is mapped to one error code and message, and a close follows.
    /// </summary>
    private async void InitializeView() {
        try {
            CoreWebView2EnvironmentOptions environmentOptions =
                new CoreWebView2EnvironmentOptions(null, null, null, false, null);
            environmentOptions.ReleaseChannels =
                CoreWebView2ReleaseChannels.Stable;
            environmentOptions.AllowSingleSignOnUsingOSPrimaryAccount = false;
            environmentOptions.AreBrowserExtensionsEnabled = false;
            environmentOptions.ExclusiveUserDataFolderAccess = true;
            environmentOptions.IsCustomCrashReportingEnabled = true;
            string runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(
                null, environmentOptions);
            if (!Regex.IsMatch(runtimeVersion ?? "", @"^\d+\.\d+\.\d+\.\d+$") || runtimeVersion == "0.0.0.0") {
                InitializationFailed("runtime_missing",
                    "Microsoft Edge WebView2 Runtime이 필요합니다. Microsoft 공식 WebView2 Runtime을 설치하거나 복구한 뒤 결을 다시 실행하세요. 사용자 DATA는 삭제하지 마세요.");
                return;
            }
            environment = await CoreWebView2Environment.CreateAsync(null, profile, environmentOptions);
            environment.BrowserProcessExited += OnBrowserExited;
            // The environment must really use the approved profile, compared case-insensitively
            // with any trailing separator trimmed. A mismatch throws and is reported as
            // webview_initialization.
            if (!String.Equals(Path.GetFullPath(environment.UserDataFolder).TrimEnd(Path.DirectorySeparatorChar),
                profile, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
            CoreWebView2ControllerOptions controllerOptions =
                environment.CreateCoreWebView2ControllerOptions();
            controllerOptions.ProfileName = "DorvizoSession";
            controllerOptions.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(environment, controllerOptions);
            browserPid = view.CoreWebView2.BrowserProcessId;
            ConfigureSecurity();
            initialized = true;
            // Tells the parent the window handle, the process ids and the runtime version. The
            // parent is expected to reply with "navigate".
            HostProtocol.Emit("ready", "hwnd", Handle.ToInt64(), "pid", Process.GetCurrentProcess().Id,
                "browser_pid", browserPid, "runtime", environment.BrowserVersionString);
        }
        catch (WebView2RuntimeNotFoundException) {
            InitializationFailed("runtime_missing",
                "Microsoft Edge WebView2 Runtime이 필요합니다. Microsoft 공식 WebView2 Runtime을 설치하거나 복구한 뒤 결을 다시 실행하세요. 사용자 DATA는 삭제하지 마세요.");
        }
        catch (DllNotFoundException) {
            InitializationFailed("loader_missing",
                "결 음악실 화면 구성 파일이 없습니다. 결 설치 파일을 복구한 뒤 다시 실행하세요. 사용자 DATA는 삭제하지 마세요.");
        }
        catch {
            InitializationFailed("webview_initialization",
                "결 음악실 화면을 시작하지 못했습니다. WebView2 Runtime과 결 설치 상태를 확인한 뒤 다시 실행하세요. 사용자 DATA는 삭제하지 마세요.");
        }
        finally {
            initializing = false;
            // A shutdown that arrived while initialising was deferred by BeginDrain and is resumed
            // here.
            if (parentAcknowledged || parentLost) BeginDrain();
        }
    }

    private void InitializationFailed(string code, string message) {
        ExitStatus = 1;
        waiting.Text = message;
        serviceStatus.Text = "음악실 화면을 시작하지 못했습니다.";
        HostProtocol.Emit("error", "code", code);
        RequestClose();
    }

    /// <summary>
    /// Locks the browser to the approved loopback origin. Frames, pop-ups, downloads, permissions
    /// and external schemes are all refused, and every refusal is reported as a security event.
    /// </summary>
    private void ConfigureSecurity() {
        CoreWebView2 core = view.CoreWebView2;
        // Native downloads are not a user-visible recovery path; the local
        // server export path provides DORVIZO's explicit save workflow.
        core.Profile.DefaultDownloadFolderPath = this.profile;
        CoreWebView2Settings settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;
        core.WebMessageReceived += HandlePageMessage;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
            // The bootstrap URL, which carries the admin fragment, is allowed exactly once. Every
            // other top-level navigation must be the bare root of the approved origin, and nothing
            // is allowed once closing or draining has begun.
            bool bootstrap = bootstrapNavigationPending &&
                String.Equals(NormalizeRuntimeUri(e.Uri), initialBootstrap, StringComparison.Ordinal);
            bool allowed = !closeRequested && !drainStarted &&
                (bootstrap || RootNavigationAllowed(e.Uri));
            if (!allowed) {
                e.Cancel = true;
                SecurityEvent("navigation");
                return;
            }
            if (bootstrap) {
                bootstrapNavigationPending = false;
                initialBootstrap = null;
            }
            // Render and emit happen only when the navigation state accepts this navigation id as
            // a new attempt.
            if (navigation.Begin(e.NavigationId)) {
                RenderNavigation();
                EmitNavigation();
            }
        };
        core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
            e.Cancel = true;
            SecurityEvent("frame");
        };
        core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;
            SecurityEvent("popup");
        };
        core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) {
            e.Cancel = true;
            e.Handled = true;
            SecurityEvent("download");
            if (navigation.State == "ready")
                serviceStatus.Text = "안전을 위해 앱 창의 파일 내려받기를 차단했습니다.";
            else RenderNavigation();
        };
        core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
            SecurityEvent("permission");
        };
        core.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) {
            e.Cancel = true;
            SecurityEvent("external_scheme");
        };
        // Every request of every kind passes through this filter. Anything outside the approved
        // origin gets a synthetic 403 that may not be cached.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            if (!OriginAllowed(e.Request.Uri)) {
                e.Response = environment.CreateWebResourceResponse(null, 403, "Blocked",
                    "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
                SecurityEvent("resource");
            }
        };
        core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            // A navigation counts as successful only with a 2xx status and the view still on the
            // exact root. A cancelled navigation is reported separately from a failed one.
            bool success = e.IsSuccess && e.HttpStatusCode >= 200 && e.HttpStatusCode < 300 &&
                RootNavigationAllowed(core.Source);
            bool cancelled = !e.IsSuccess &&
                e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled;
            // Stale or unknown navigation ids are ignored. The first success sets
            // firstNavigationCompleted, which unlocks the picker and page exports.
            if (!navigation.Complete(e.NavigationId, success, cancelled)) return;
            if (success) {
                firstNavigationCompleted = true;
                initialBootstrap = null;
            }
            RenderNavigation();
            EmitNavigation();
            if (success && ContainsFocus) view.Focus();
        };
        // A failed browser process is not retried. Navigation is closed, the recovery panel shows
        // a restart message, and a close is requested.
        core.ProcessFailed += delegate {
            ExitStatus = 1;
            HostProtocol.Emit("error", "code", "webview_process_failed");
            navigation.Close();
            retryNavigation.Enabled = false;
            recoveryPanel.Visible = true;
            recoveryPanel.BringToFront();
            waiting.Text = "음악실 화면 실행이 중단되었습니다. 결을 종료한 뒤 다시 실행하세요.";
            waiting.Visible = true;
            RequestClose();
        };
    }

    /// <summary>
    /// Retry needs a retryable navigation, a running Core, finished initialisation, no closing,
    /// drain or parent loss, and no active picker or export.
    /// </summary>
    private bool RetryAvailable() {
        return navigation.CanRetry && coreState == "running" && initialized &&
            !closeRequested && !parentAcknowledged && !parentLost && !drainStarted &&
            picker == null && !diagnosticsBusy;
    }

    /// <summary>
    /// Nothing is sent before the first navigation or after navigation has closed. The value sent
    /// is remembered for change detection in the "status" handler.
    /// </summary>
    private void EmitNavigation() {
        if (navigation.Generation == 0 || navigation.Closing) return;
        lastNavigationRetry = RetryAvailable();
        HostProtocol.Emit("navigation", "generation", navigation.Generation,
            "state", navigation.State, "error", navigation.Error, "retry", RetryAvailable());
    }

    private void RenderNavigation() {
        // A queued render cannot revive the view, recovery panel, or retry
        // affordance after RequestClose/BeginDrain has closed the navigation
        // generation.
        if (navigation.Closing || closeRequested || parentAcknowledged || drainStarted) {
            retryNavigation.Enabled = false;
            return;
        }
        // The retry button only appears for failures after the page confirmed authentication.
        // Before that, the text tells the user to restart instead.
        bool failed = navigation.State == "failed" || navigation.State == "cancelled";
        retryNavigation.Visible = failed && navigation.Authenticated;
        retryNavigation.Enabled = RetryAvailable();
        if (navigation.RetryPending || navigation.State == "loading" || navigation.State == "waiting") {
            waiting.Text = "음악실 화면을 불러오고 있습니다. 잠시 기다리거나 GYEOL을 종료할 수 있습니다.";
            recoveryPanel.Visible = true;
            recoveryPanel.BringToFront();
            serviceStatus.Text = "Core 실행 상태와 별개로 음악실 화면을 준비하고 있습니다.";
        }
        else if (failed) {
            string cause = navigation.State == "cancelled" ?
                "음악실 화면 불러오기를 취소했습니다. (NAV02)" :
                "음악실 화면을 불러오지 못했습니다. (NAV01)";
            waiting.Text = cause + "\r\n\r\n" +
                (navigation.Authenticated ?
                    "다시 시도를 누르세요. 계속 실패하면 GYEOL을 정상 종료한 뒤 다시 실행하세요." :
                    "처음 연결을 안전하게 확인하지 못했습니다. GYEOL을 정상 종료한 뒤 다시 실행하세요.") +
                "\r\n사용자 DATA를 삭제하거나 초기화할 필요는 없습니다.";
            recoveryPanel.Visible = true;
            recoveryPanel.BringToFront();
            serviceStatus.Text = cause;
        }
        else {
            recoveryPanel.Visible = false;
            serviceStatus.Text = coreText;
        }
    }

    /// <summary>
    /// Reached from the retry button and from the parent's "reload". A refused retry still re-emits
    /// navigation, so the parent learns the current retry value.
    /// </summary>
    private void RetryNavigation() {
        // Refuse a queued click after Core/protocol shutdown has removed the
        // final loopback origin.
        if (!RetryAvailable() || !navigation.ClaimRetry()) {
            EmitNavigation(); return;
        }
        RenderNavigation();
        try {
            // Always load the exact canonical Core root.
            view.CoreWebView2.Navigate(CanonicalOrigin(approvedPort) + "/");
        }
        catch {
            ExitStatus = 1;
            navigation.Close();
            retryNavigation.Enabled = false;
            recoveryPanel.Visible = true;
            recoveryPanel.BringToFront();
            waiting.Text = "음악실 화면을 다시 시작하지 못했습니다. GYEOL을 정상 종료한 뒤 다시 실행하세요. 사용자 DATA는 삭제하지 마세요.";
            HostProtocol.Emit("error", "code", "webview_initialization");
            RequestClose();
        }
    }

    /// <summary>
    /// Handles the page's short authentication notice, which must be at most 128 characters and
    /// have exactly one key, "type", equal to "musicroomAuthenticated". Every other message,
    /// including malformed ones, goes on to SavePageExport, which does its own validation.
    /// </summary>
    private void HandlePageMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        try {
            string raw = e.WebMessageAsJson;
            if (raw != null && raw.Length <= 128) {
                Dictionary<string, object> message =
                    new JavaScriptSerializer { MaxJsonLength = 128, RecursionLimit = 4 }
                        .Deserialize<Dictionary<string, object>>(raw);
                object type;
                if (message != null && message.Count == 1 && message.TryGetValue("type", out type) &&
                    type is string && (string)type == "musicroomAuthenticated") {
                    // Authentication counts only from the exact root of the approved origin while
                    // nothing is closing. Navigation is emitted here only when it is not mid-load,
                    // since loading is reported on completion.
                    if (initialized && approvedPort != 0 && !closeRequested &&
                        !parentAcknowledged && !parentLost && !drainStarted &&
                        RootNavigationAllowed(e.Source) &&
                        RootNavigationAllowed(view.CoreWebView2.Source) &&
                        navigation.ConfirmAuthentication()) {
                        RenderNavigation();
                        if (navigation.State != "loading") EmitNavigation();
                    }
                    return;
                }
            }
        }
        catch { }
        SavePageExport(e);
    }
    private static string CanonicalOrigin(int port) {
        return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryCanonicalLoopback(string raw, out Uri uri, out int port) {
        uri = null;
        port = 0;
        if (String.IsNullOrEmpty(raw) || raw.Length > 32768) return false;
        foreach (char character in raw) if (Char.IsControl(character) || Char.IsWhiteSpace(character) || character == '\\') return false;
        Match match = Regex.Match(raw, @"\Ahttp://127\.0\.0\.1:([1-9][0-9]{0,4})/");
        if (!match.Success || !Int32.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) return false;
        return Uri.TryCreate(raw, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" &&
            uri.Port == port && String.IsNullOrEmpty(uri.UserInfo);
    }
    private string NormalizeRuntimeUri(string raw) {
        if (approvedPort == 80 && raw != null && raw.StartsWith("http://127.0.0.1/", StringComparison.Ordinal))
            return "http://127.0.0.1:80/" + raw.Substring("http://127.0.0.1/".Length);
        return raw;
    }
    private bool OriginAllowed(string raw) {
        Uri uri;
        int port;
        return approvedPort != 0 && TryCanonicalLoopback(NormalizeRuntimeUri(raw), out uri, out port) && port == approvedPort;
    }
    /// <summary>
    /// Only the exact root string of the approved origin passes, so any path, query or fragment
    /// makes it false.
    /// </summary>
    private bool RootNavigationAllowed(string raw) {
        return OriginAllowed(raw) && String.Equals(
            NormalizeRuntimeUri(raw), CanonicalOrigin(approvedPort) + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a single bootstrap URL, and only while approvedPort is still zero. It must be the
    /// root of a canonical loopback origin with no query and a "#admin=" fragment of 43 URL-safe
    /// characters, written in exactly canonical form.
    /// </summary>
    private void Navigate(string raw) {
        if (!initialized || closeRequested || drainStarted || approvedPort != 0)
            throw new InvalidDataException();
        Uri uri;
        int port;
        if (!TryCanonicalLoopback(raw, out uri, out port) || uri.AbsolutePath != "/" ||
            !String.IsNullOrEmpty(uri.Query) ||
            !Regex.IsMatch(uri.Fragment, @"\A#admin=[A-Za-z0-9_-]{43}\z") ||
            !String.Equals(raw, CanonicalOrigin(port) + "/" + uri.Fragment, StringComparison.Ordinal))
            throw new InvalidDataException();
        // The port and bootstrap URL are recorded before Navigate, because NavigationStarting may
        // fire during the call and checks them.
        approvedPort = port;
        initialBootstrap = raw;
        bootstrapNavigationPending = true;
        view.CoreWebView2.Navigate(raw);
    }

    /// <summary>
    /// Dispatches one parent command on the UI thread. An unknown command, or any validation
    /// failure, marks the exit as failed, reports host_protocol and requests a close.
    /// </summary>
    private void Receive(Dictionary<string, object> message) {
        try {
            string command = HostProtocol.Text(message, "command", 40);
            if (command == "folder-picker-open") OpenPicker(PickerId(message));
            else if (command == "folder-picker-cancel") {
                string id = PickerId(message);
                // A cancel for the picker that just finished is a no-op, while a cancel for any
                // other unknown id is a protocol error.
                if (id == lastPickerId && (picker == null || picker.Id != id)) return;
                if (picker == null || picker.Id != id) throw new InvalidDataException();
                CancelPicker();
            }
            else if (command == "folder-picker-focus") FocusPicker(PickerId(message));
            else if (command == "navigate") { HostProtocol.Keys(message, "command", "url"); Navigate(HostProtocol.Text(message, "url", 4096)); }
            else if (command == "reload") { HostProtocol.Keys(message, "command"); RetryNavigation(); }
            else if (command == "activate") {
                HostProtocol.Keys(message, "command");
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
            }
            else if (command == "status") {
                HostProtocol.Keys(message, "command", "state", "text", "update_status", "channel", "update_enabled");
                string state = HostProtocol.Text(message, "state", 20);
                // Only the six listed Core states and the two channels are accepted, and anything
                // else ends the session as a protocol error.
                if (!Regex.IsMatch(state, "^(starting|running|validating|stopping|failed|stopped)$")) throw new InvalidDataException();
                coreState = state;
                coreText = HostProtocol.Text(message, "text", 2048);
                updateStatus.Text = HostProtocol.Text(message, "update_status", 2048);
                string channel = HostProtocol.Text(message, "channel", 10);
                if (channel != "stable" && channel != "beta") throw new InvalidDataException();
                channelItem.Text = "채널: " + (channel == "stable" ? "Stable" : "Beta");
                // Update items stay disabled once closing or draining, even if the parent says
                // updates are enabled.
                bool updateEnabled = HostProtocol.Boolean(message, "update_enabled") && !closeRequested && !drainStarted;
                updateItem.Enabled = updateEnabled;
                channelItem.Enabled = updateEnabled;
                RenderNavigation();
                if (navigation.Generation != 0 && navigation.State != "loading" &&
                    lastNavigationRetry != RetryAvailable())
                    EmitNavigation();
            }
            else if (command == "shutdown-complete") {
                HostProtocol.Keys(message, "command");
                parentAcknowledged = true;
                BeginDrain();
            }
            else throw new InvalidDataException();
        }
        catch {
            ExitStatus = 1;
            HostProtocol.Emit("error", "code", "host_protocol");
            RequestClose();
        }
    }
    /// <summary>
    /// Idempotent. It closes navigation, starts cancelling any picker or export and tells the
    /// parent "close-request". The window only closes later, when the parent replies
    /// "shutdown-complete", or is lost, and BeginDrain finishes.
    /// </summary>
    private void RequestClose() {
        if (closeRequested) return;
        closeRequested = true;
        initialBootstrap = null;
        bootstrapNavigationPending = false;
        navigation.Close();
        retryNavigation.Enabled = false;
        CancelPicker();
        if (diagnosticsRequest != null) diagnosticsRequest.Abort();
        PollDiagnosticSave();
        updateItem.Enabled = false;
        channelItem.Enabled = false;
        serviceStatus.Text = "종료 중 · 저장 및 작업 정리가 끝날 때까지 기다려 주세요.";
        HostProtocol.Emit("close-request");
    }
    /// <summary>
    /// Runs once. It requests a close and tries to drain at once, without waiting for an
    /// acknowledgement that can no longer arrive.
    /// </summary>
    private void LoseParent() {
        if (parentLost) return;
        parentLost = true;
        ExitStatus = 1;
        HostProtocol.Emit("error", "code", "parent_lost");
        RequestClose();
        BeginDrain();
    }
    /// <summary>
    /// Every close, whether from the title bar, the keyboard or an early Close call, is cancelled
    /// and turned into RequestClose until PollDrain permits it.
    /// </summary>
    private void OnClosing(object sender, FormClosingEventArgs e) {
        if (!closePermitted) { e.Cancel = true; RequestClose(); }
    }
    protected override void WndProc(ref Message message) {
        // WM_QUERYENDSESSION: request a close and refuse the session end
        // until the close is permitted.
        if (message.Msg == 0x0011) {
            RequestClose();
            message.Result = new IntPtr(closePermitted ? 1 : 0);
            return;
        }
        base.WndProc(ref message);
    }
    private void SecurityEvent(string category) { HostProtocol.Emit("security", "category", category, "blocked", true); }
    /// <summary>
    /// An exit before drain began is unexpected and fails the run. Either way, PollDrain is called
    /// so that an exit seen during drain can finish closing.
    /// </summary>
    private void OnBrowserExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e) {
        if (browserPid != 0 && browserPid != e.BrowserProcessId) return;
        browserExitObserved = true;
        HostProtocol.Emit("browser-exited", "browser_pid", e.BrowserProcessId, "observed", true);
        if (!drainStarted) {
            ExitStatus = 1;
            HostProtocol.Emit("error", "code", "browser_unexpected_exit");
            RequestClose();
        }
        PollDrain();
    }

    /// <summary>
    /// Waits for an export and then for a picker, cancelling them and letting their completion
    /// paths call back in. It also waits for initialisation and for a parent acknowledgement or
    /// loss. It then disposes the view and waits for the browser to exit.
    /// </summary>
    private void BeginDrain() {
        if (diagnosticsBusy || diagnosticsCleanupUnknown) {
            PollDiagnosticSave(); return;
        }
        if (picker != null) { CancelPicker(); return; }
        if (drainStarted || initializing || (!parentAcknowledged && !parentLost)) return;
        drainStarted = true;
        navigation.Close();
        retryNavigation.Enabled = false;
        recoveryPanel.Visible = true;
        recoveryPanel.BringToFront();
        drainStartedAt = DateTime.UtcNow;
        waiting.Text = "음악실 화면을 종료하고 있습니다.";
        waiting.Visible = true;
        try {
            view.Dispose();
            // With no environment, or with no browser pid and no processes, no exit event can
            // arrive, so the close is allowed to go ahead without one.
            if (environment == null) noBrowserStarted = true;
            else {
                if (browserPid == 0 && environment.GetProcessInfos().Count == 0)
                    noBrowserStarted = true;
            }
        }
        catch {
            ExitStatus = 1;
            HostProtocol.Emit("error", "code", "webview_dispose");
        }
        if (!closePermitted && !IsDisposed) {
            drainTimer.Start();
            PollDrain();
        }
    }
    /// <summary>
    /// Closes as soon as the browser exit is observed or no browser was ever started. After 10
    /// seconds without an exit it reports once that cleanup is pending, but it keeps waiting.
    /// </summary>
    private void PollDrain() {
        if (closePermitted || IsDisposed || !drainStarted || (!parentAcknowledged && !parentLost)) return;
        if (browserExitObserved || noBrowserStarted) {
            drainTimer.Stop();
            closePermitted = true;
            Close();
        }
        else if (!cleanupPendingReported &&
                 DateTime.UtcNow - drainStartedAt > TimeSpan.FromSeconds(10)) {
            cleanupPendingReported = true;
            HostProtocol.Emit("error", "code", "browser_cleanup_pending");
            serviceStatus.Text = "WebView2 정리를 기다리고 있습니다. 시험 프로필과 진단 자료를 보존하세요.";
        }
    }
    /// <summary>
    /// The COM event sink registered with the folder picker. Its callbacks run on the UI thread
    /// during Show and keep ObservePicker's window checks current while the user browses.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class PickerEvents : IFolderPickerDialogEvents {
        private readonly MusicroomForm form;
        private readonly PickerOperation operation;
        internal PickerEvents(MusicroomForm owner, PickerOperation value) {
            form = owner;
            operation = value;
        }
        private void Observe() {
            try {
                form.ObservePicker(operation);
            }
            catch { form.PickerFailure(operation, "dialog_failed", unchecked((int)0x80004005)); }
        }
        /// <summary>
        /// Any non-zero success return refuses the OK and keeps the dialog open. That happens
        /// whenever the dialog was never seen opened, a cancel is pending or a failure was
        /// recorded. A choice made before the dialog was seen opened also records
        /// owner_unavailable.
        /// </summary>
        public int OnFileOk(IntPtr dialog) {
            Observe();
            if (!operation.Opened || operation.CancelRequested || operation.Code != "none") {
                if (!operation.Opened && operation.Code == "none")
                    form.PickerFailure(operation, "owner_unavailable", unchecked((int)0x80004005));
                return 1;
            }
            return 0;
        }
        public int OnFolderChanging(IntPtr dialog, IntPtr folder) { return 0; }
        public int OnFolderChange(IntPtr dialog) { Observe(); return 0; }
        public int OnSelectionChange(IntPtr dialog) { Observe(); return 0; }
        public int OnShareViolation(IntPtr dialog, IntPtr item, out uint response) {
            response = 0; return 0;
        }
        public int OnTypeChange(IntPtr dialog) { return 0; }
        public int OnOverwrite(IntPtr dialog, IntPtr item, out uint response) {
            response = 0; return 0;
        }
    }
    /// <summary>
    /// Holds one picker request's COM objects, window handles, progress flags and result. The
    /// defaults are a cancelled state, the cancellation code and Code "none". OpenPicker treats any
    /// Code other than "none" as a failure already recorded by the events.
    /// </summary>
    private sealed class PickerOperation {
        internal string Id;
        internal IntPtr Owner;
        internal IntPtr Window;
        internal uint Thread;
        internal uint Cookie;
        internal int Session;
        internal object ComOwner;
        internal FolderDialogNative.IFileOpenDialog Dialog;
        internal FolderDialogNative.IShellItem Item;
        internal PickerEvents Sink;
        internal bool Advised;
        internal bool Showing;
        internal bool ShowReturned;
        internal bool Opened;
        internal bool CancelRequested;
        internal bool CloseAttempted;
        internal bool NativeCancelAttempted;
        internal bool CleanupUnknown;
        internal bool CleanupReported;
        internal string State = "cancelled";
        internal string Path = "";
        internal string Code = "none";
        internal int Result = unchecked((int)0x800704c7);
    }
}
