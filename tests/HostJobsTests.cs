/*
 * One end-to-end test a job of the music-room host, through the built DorvizoMusicroomHost.exe under
 * Mono and Xvfb with the Core stand-in and a page-actions file (HostSession).
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built host as a child process and judges each job only by the JSON lines it prints and
/// by its exit code. Most tests open a HostSession first. They then drive the host with parent
/// commands (Send), page-side actions (Act) or desktop input (Menu, Click, Xdotool). Expect waits
/// for an output line that holds every given fragment, and ExpectPage waits for a message posted to
/// the page. Finish returns the exit code: these tests expect 0 after normal closes and 1 after a
/// protocol error or a failed browser.
/// </summary>
public class HostJobsTests {
    /// <summary>
    /// The four rejected first exchanges are an extra key, a first command other than initialize, a
    /// relative profile path and an unknown command-line argument.
    /// </summary>
    [Theory]
    [InlineData("", "{\"command\":\"initialize\",\"profile\":\"/tmp/p\",\"extra\":1}")]
    [InlineData("", "{\"command\":\"navigate\",\"profile\":\"/tmp/p\"}")]
    [InlineData("", "{\"command\":\"initialize\",\"profile\":\"relative/p\"}")]
    [InlineData("--debug", "{\"command\":\"initialize\",\"profile\":\"/tmp/p\"}")]
    public void BadStartIsRefused(string arguments, string line) {
        // The process is started by hand so that the raw arguments and first line can be chosen
        // freely; only standard input and output are redirected.
        ProcessStartInfo info = new ProcessStartInfo("mono", HostSession.HostExe + " " + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using (Process host = Process.Start(info)) {
            host.StandardInput.Write(line + "\n");
            // Closing input right after the one line means the host has nothing more to read, so
            // ReadToEnd below ends once the host stops writing; the whole trimmed output must be
            // that single error line.
            host.StandardInput.Close();
            Assert.Equal("{\"event\":\"error\",\"code\":\"host_startup\"}", host.StandardOutput.ReadToEnd().Trim());
            // ExitCode can only be read once the process has exited, so the wait must come first.
            host.WaitForExit();
            Assert.Equal(1, host.ExitCode);
        }
    }

    [Fact]
    public void BootstrapNavigationLoadsOnceAndASecondNavigateCloses() {
        using (HostSession session = new HostSession()) {
            session.Open();
            // A navigate sent after Open is refused even when it names the session's own URL,
            // because the bootstrap navigation happens only once; the refusal is followed by a
            // close request and exit code 1.
            session.Send("{\"command\":\"navigate\",\"url\":\"" + session.Url + "\"}");
            session.Expect("\"code\":\"host_protocol\"");
            session.Expect("\"event\":\"close-request\"");
            Assert.Equal(1, session.Finish());
        }
    }

    [Fact]
    public void RetryWaitsForThePageAuthentication() {
        // The string given here is one page action, a replaceState to the root.
        using (HostSession session = new HostSession("{\"replaceState\":\"/\"}\n")) {
            session.Open();
            session.Running();
            session.Send("{\"command\":\"reload\"}");
            // The reload is reported with retry still false, because retry stays disabled until
            // the page confirms authentication.
            session.Expect("\"navigation\"", "\"generation\":1", "\"retry\":false");
            session.Act("{\"postMessage\":{\"type\":\"musicroomAuthenticated\"}}");
            // The same generation 1 becomes ready with retry true, so authentication updates the
            // current attempt instead of starting a new one.
            session.Expect("\"navigation\"", "\"generation\":1", "\"state\":\"ready\"", "\"retry\":true");
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void StatusEnablesRetryAndTheUpdateMenu() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Running();
            session.Expect("\"navigation\"", "\"state\":\"ready\"", "\"retry\":true");
            // The key sequence Right, Return picks the menu item that is forwarded as command id
            // 104.
            HostSession.Menu("Right Return");
            session.Expect("\"event\":\"command\"", "\"id\":104");
            // This status line ends in a host_protocol error and a close request, so Finish
            // returns 1.
            session.Send("{\"command\":\"status\",\"state\":\"running\",\"text\":\"\",\"update_status\":\"\",\"channel\":\"nightly\",\"update_enabled\":true}");
            session.Expect("\"code\":\"host_protocol\"");
            session.Expect("\"event\":\"close-request\"");
            Assert.Equal(1, session.Finish());
        }
    }

    [Fact]
    public void ReloadAndTheRetryButtonNavigateTheRootAgain() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Running();
            session.Send("{\"command\":\"reload\"}");
            // Each reload starts a new generation, here 2, and it moves from loading to ready.
            session.Expect("\"generation\":2", "\"loading\"");
            session.Expect("\"generation\":2", "\"state\":\"ready\"", "\"retry\":true");
            session.StopCore();
            session.Send("{\"command\":\"reload\"}");
            session.Expect("\"generation\":3", "\"state\":\"failed\"", "\"error\":\"navigation_failed\"", "\"retry\":true");
            // The retry button, "다시 시도": xdotool's C locale does not match Hangul by name.
            HostSession.Click("^[^ D]+ [^ ]+$", 60, 20);
            // The retry button starts generation 4. It fails again because Core is still down, yet
            // the host stays open, so Finish returns 0.
            session.Expect("\"generation\":4", "\"loading\"");
            session.Expect("\"generation\":4", "\"state\":\"failed\"");
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void ActivateRestoresAndActivatesTheWindow() {
        using (HostSession session = new HostSession(windowManager: true)) {
            session.Open();
            // The window is found by a visible title ending in " DORVIZO".
            string window = HostSession.Xdotool("search --onlyvisible --name \" DORVIZO$\"");
            HostSession.Xdotool("windowminimize --sync " + window);
            // The empty search result proves the window is hidden before activate is sent.
            Assert.Equal("", HostSession.Xdotool("search --onlyvisible --name \" DORVIZO$\""));
            session.Send("{\"command\":\"activate\"}");
            // --sync makes the search wait until the window is visible again. The sleep after it
            // gives focus time to settle before the active window is read.
            Assert.Equal(window, HostSession.Xdotool("search --sync --onlyvisible --name \" DORVIZO$\""));
            Thread.Sleep(1000);
            Assert.Equal(window, HostSession.Xdotool("getactivewindow"));
            Assert.Equal(0, session.Finish());
        }
    }

    /// <summary>
    /// Here the support page cannot be opened (Mono's shell start fails), so the status bar says so.
    /// </summary>
    [Fact]
    public void MenusForwardCommandsAndSupportAnswersInTheStatusBar() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Running();
            // Menus are driven by key sequences. "Down Return" is forwarded as id 102 and "Right
            // Down Return" as id 105.
            HostSession.Menu("Down Return");
            HostSession.Menu("Right Down Return");
            session.Expect("\"event\":\"command\"", "\"id\":102");
            session.Expect("\"event\":\"command\"", "\"id\":105");
            string before = HostSession.StatusBar();
            // The support item sends no command to the parent; the only visible result is a
            // changed status bar text.
            HostSession.Menu("Down Down Right Return");
            Assert.NotEqual(before, HostSession.StatusBar());
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void QuitMenuAndTitleBarAskTheParentAndCloseOnAcknowledgement() {
        using (HostSession session = new HostSession()) {
            session.Open();
            // Three Downs and Return pick the quit item. The host asks the parent with
            // close-request and exits with code 0 once acknowledged.
            HostSession.Menu("Down Down Down Return");
            session.Expect("\"event\":\"close-request\"");
            Assert.Equal(0, session.Finish());
        }
        using (HostSession session = new HostSession(windowManager: true)) {
            session.Open();
            // wmctrl -c closes the window by its title, which stands in for the title-bar close
            // button.
            HostSession.Xdotool("-c DORVIZO", "wmctrl");
            session.Expect("\"event\":\"close-request\"");
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void LostParentClosesTheHost() {
        using (HostSession session = new HostSession()) {
            session.Open();
            // Lose returns the host's exit code after the parent goes away, and it must be 1.
            Assert.Equal(1, session.Lose());
        }
    }

    [Fact]
    public void PageActionsOutsideTheRootAreBlocked() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Act("{\"navigate\":\"http://127.0.0.1:1/elsewhere\"}");
            session.Expect("\"category\":\"navigation\"", "\"blocked\":true");
            foreach (string action in new[] { "frame\":\"/frame", "open\":\"/", "download\":\"/a.zip", "permission\":\"camera", "launch\":\"mailto:a@b.example", "fetch\":\"http://localhost/x" })
                session.Act("{\"" + action + "\"}");
            // The categories are listed in the same order as the actions above, one blocked report
            // per action.
            foreach (string category in new[] { "frame", "popup", "download", "permission", "external_scheme", "resource" })
                session.Expect("\"category\":\"" + category + "\"", "\"blocked\":true");
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void FolderPickerIsRefusedInSessionZero() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Send("{\"command\":\"folder-picker-open\",\"id\":\"0123456789abcdef0123456789abcdef\"}");
            // The open is refused with owner_unavailable, and released true is reported with it.
            session.Expect("\"folder-picker-result\"", "\"state\":\"error\"", "\"code\":\"owner_unavailable\"", "\"released\":true");
            session.Send("{\"command\":\"folder-picker-cancel\",\"id\":\"0123456789abcdef0123456789abcdef\"}");
            session.Send("{\"command\":\"folder-picker-focus\",\"id\":\"fedcba9876543210fedcba9876543210\"}");
            // The protocol error after the cancel and focus commands ends the session with exit
            // code 1.
            session.Expect("\"code\":\"host_protocol\"");
            Assert.Equal(1, session.Finish());
        }
    }

    [Fact]
    public void DiagnosticsSaveReportsProgressAndTheSessionZeroRefusal() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Act("{\"postMessage\":{\"type\":\"saveDiagnostics\",\"id\":\"0123456789abcdef0123456789abcdef\"}}");
            // Progress goes to the page first as preparing, then as choosing.
            session.ExpectPage("\"diagnosticsProgress\"", "\"stage\":\"preparing\"");
            session.ExpectPage("\"diagnosticsProgress\"", "\"stage\":\"choosing\"");
            // The failure at the choosing stage is reported both to the parent
            // (diagnostics-export) and to the page (diagnosticsSaved). A save error does not close
            // the host, so Finish returns 0.
            session.Expect("\"diagnostics-export\"", "\"stage\":\"choosing\"", "\"state\":\"error\"", "\"code\":\"save_failed\"");
            session.ExpectPage("\"diagnosticsSaved\"", "\"status\":\"error\"", "\"code\":\"save_failed\"");
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void PersonalDataSaveAnswersThePage() {
        using (HostSession session = new HostSession()) {
            session.Open();
            session.Act("{\"postMessage\":{\"type\":\"savePersonalData\",\"id\":\"0123456789abcdef0123456789abcdef\",\"sections\":[\"playlists\"]}}");
            // A failed personal-data save is reported to the page only, and the host still exits
            // with code 0.
            session.ExpectPage("\"personalDataSave\"", "\"status\":\"error\"", "\"code\":\"save_failed\"");
            Assert.Equal(0, session.Finish());
        }
    }

    [Fact]
    public void BrowserFailureClosesTheHost() {
        using (HostSession session = new HostSession()) {
            session.Open();
            // The crash action makes the browser process fail. The host reports
            // webview_process_failed, asks to close, and exits with code 1.
            session.Act("{\"crash\":true}");
            session.Expect("\"code\":\"webview_process_failed\"");
            session.Expect("\"event\":\"close-request\"");
            Assert.Equal(1, session.Finish());
        }
    }
}
