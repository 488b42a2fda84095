/*
 * A Windows Forms setup wizard that finds supported Chromium-family browsers, writes three
 * embedded extension files into a per-user folder, and then walks the user through loading that
 * folder in each chosen browser, one browser at a time. InstallerForm builds its whole layout and
 * detects browsers in its constructor, so the list of browsers is fixed before any click. The
 * install click copies the resources and starts a loop driven by an index into selectedBrowsers.
 * OpenCurrentBrowser launches a browser, a 500 ms timer polls for its window to place it beside
 * the form, and the confirm and skip handlers advance the index. When the index runs past the end,
 * ShowCompletion turns the install button into a Close button and writes a summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Per-browser record used by detection, the step loop and the final summary; its CheckBox stands
/// for the user's selection and later shows progress.
/// </summary>
internal sealed class BrowserInfo
{
    /// <summary>
    /// ExtensionsUrl is passed as the only command-line argument when the browser is launched.
    /// </summary>
    public string Name, Executable, ExtensionsUrl;
    public CheckBox CheckBox;
    /// <summary>
    /// The confirm and skip handlers set these flags as opposites; both stay false for browsers the
    /// user never selected.
    /// </summary>
    public bool Confirmed, Skipped;
}

/// <summary>
/// The form moves through three states (browser selection, one step per selected browser,
/// completion), and the fields below carry state between its event handlers.
/// </summary>
internal sealed class InstallerForm : Form
{
    private readonly List<BrowserInfo> browsers = new List<BrowserInfo>();
    private readonly FlowLayoutPanel browserList = new FlowLayoutPanel();
    private readonly Button installButton = new Button();
    private readonly Button nextButton = new Button();
    private readonly Button skipButton = new Button();
    private readonly Button openFolderButton = new Button();
    private readonly Label instructions = new Label();
    private readonly Label status = new Label();
    private readonly TextBox pathBox = new TextBox();
    /// <summary>
    /// Filled from the checked boxes on each install click and cleared again if extraction fails,
    /// so a retry does not append duplicates.
    /// </summary>
    private readonly List<BrowserInfo> selectedBrowsers = new List<BrowserInfo>();
    /// <summary>
    /// A Windows Forms timer, so its ticks run on the UI thread and can update controls directly.
    /// </summary>
    private readonly Timer browserWindowTimer = new Timer();
    /// <summary>
    /// Position in selectedBrowsers; a value equal to its Count means every selected browser has
    /// been handled.
    /// </summary>
    private int currentBrowserIndex;
    /// <summary>
    /// The browser whose window the timer searches for; it is set only when the screen is wide
    /// enough for side-by-side layout.
    /// </summary>
    private BrowserInfo browserToArrange;
    /// <summary>
    /// Reset for each browser and capped at 20 ticks, which is about 10 seconds at the 500 ms
    /// interval.
    /// </summary>
    private int browserWindowSearchAttempts;
    /// <summary>
    /// Working area of the screen, without the taskbar; OpenCurrentBrowser replaces it with the
    /// area of the screen that holds the form.
    /// </summary>
    private Rectangle desktopArea;
    /// <summary>
    /// A per-user path that pathBox shows and the user must pick in the browser's Load unpacked
    /// dialog.
    /// </summary>
    private readonly string installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dorrinix", "NTSA Helper");

    public InstallerForm()
    {
        Text  = "Dorrinix NTSA Helper Setup";
        ClientSize = new Size(520, 660);
        MinimumSize = new Size(520, 660);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5F);
        BackColor = Color.FromArgb(246, 248, 252);
        // Only a starting value; it is refreshed before each browser opens, because the form may
        // have moved to another monitor.
        desktopArea = Screen.PrimaryScreen.WorkingArea;
        browserWindowTimer.Interval = 500;
        browserWindowTimer.Tick += new EventHandler(ArrangeBrowserWindow);

        Panel header = new Panel();
        header.Location = new Point(0, 0); header.Size = new Size(520, 130);
        header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        header.BackColor = Color.FromArgb(15, 35, 63);
        header.Controls.Add(CreateLabel("Dorrinix NTSA Helper", new Point(32, 30), new Size(450, 42), new Font("Segoe UI", 23F, FontStyle.Bold), Color.White));
        header.Controls.Add(CreateLabel("A quick, guided setup for your supported browsers", new Point(35, 83), new Size(450, 27), new Font("Segoe UI", 10F, FontStyle.Bold), Color.FromArgb(91, 225, 210)));
        Controls.Add(header);

        Controls.Add(CreateLabel("1   Choose browsers", new Point(24, 145), new Size(330, 27), new Font("Segoe UI", 12F, FontStyle.Bold), Color.FromArgb(28, 43, 68)));
        Label text = CreateLabel("Select the browsers where you want to load the extension.", new Point(25, 173), new Size(470, 24), Font, Color.FromArgb(94, 107, 128));
        text.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(text);
        browserList.Location = new Point(24, 202); browserList.Size = new Size(472, 82);
        browserList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        browserList.FlowDirection = FlowDirection.TopDown; browserList.WrapContents = false; browserList.AutoScroll = true;
        browserList.BackColor = Color.White; browserList.Padding = new Padding(12, 4, 8, 4);
        // Detection must run here, before the status text and installButton.Enabled below, because
        // both read browsers.Count.
        Controls.Add(browserList); AddDetectedBrowsers();

        Controls.Add(CreateLabel("2   Extension folder", new Point(24, 299), new Size(330, 27), new Font("Segoe UI", 12F, FontStyle.Bold), Color.FromArgb(28, 43, 68)));
        pathBox.Text = installDirectory; pathBox.ReadOnly = true;
        pathBox.Location = new Point(24, 333); pathBox.Size = new Size(350, 28);
        pathBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pathBox.BorderStyle = BorderStyle.FixedSingle; pathBox.BackColor = Color.White;
        Controls.Add(pathBox);
        openFolderButton.Text = "Open folder";
        openFolderButton.Location = new Point(384, 330); openFolderButton.Size = new Size(112, 32);
        openFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        openFolderButton.FlatStyle = FlatStyle.Flat; openFolderButton.BackColor = Color.White; openFolderButton.ForeColor = Color.FromArgb(25, 99, 172);
        openFolderButton.Click += new EventHandler(OpenExtensionFolder);
        Controls.Add(openFolderButton);

        instructions.Location = new Point(24, 378); instructions.Size = new Size(472, 145);
        instructions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        instructions.Padding = new Padding(14, 11, 12, 8); instructions.BackColor = Color.FromArgb(232, 245, 255); instructions.ForeColor = Color.FromArgb(40, 67, 94);
        instructions.Text = "The browser opens beside this guide. For each browser:\r\n\r\n1   Open Extensions in the browser's Settings\r\n2   Turn on Developer mode\r\n3   Choose Load unpacked and select the exact folder shown above\r\n\r\nConfirm below after the extension appears. Browser approval is always manual.";
        Controls.Add(instructions);

        status.Location = new Point(25, 540); status.Size = new Size(465, 40);
        status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        status.ForeColor = Color.FromArgb(83, 98, 120);
        // With zero browsers detected, this message shows and the install button below stays
        // disabled, so the wizard cannot start.
        status.Text = browsers.Count == 0 ? "No supported browsers were detected." : "Your browser settings and policies will not be changed.";
        Controls.Add(status);
        installButton.Text = "Install and get started";
        installButton.Location = new Point(306, 592); installButton.Size = new Size(190, 42);
        installButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        installButton.Enabled = browsers.Count > 0; StylePrimaryButton(installButton); installButton.Click += new EventHandler(InstallAndOpenBrowsers);
        Controls.Add(installButton);
        nextButton.Text = "I loaded it — Next browser";
        // Sits at the same spot as installButton; the handlers keep only one of the two visible at
        // a time.
        nextButton.Location = new Point(306, 592); nextButton.Size = new Size(190, 42);
        nextButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        StylePrimaryButton(nextButton);
        nextButton.Visible = false; nextButton.Click += new EventHandler(ConfirmCurrentBrowser); Controls.Add(nextButton);
        skipButton.Text = "Not allowed / Skip";
        skipButton.Location = new Point(155, 592); skipButton.Size = new Size(143, 42);
        skipButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        skipButton.FlatStyle = FlatStyle.Flat; skipButton.BackColor = Color.White; skipButton.ForeColor = Color.FromArgb(94, 107, 128);
        skipButton.Visible = false; skipButton.Click += new EventHandler(SkipCurrentBrowser);
        Controls.Add(skipButton);
    }

    private static Label CreateLabel(string text, Point location, Size size, Font font, Color color)
    {
        return new Label { Text = text, Location = location, Size = size, Font = font, ForeColor = color };
    }

    private static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(18, 123, 177);
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The order of these calls sets the order of the checkboxes and of the setup steps.
    /// </summary>
    private void AddDetectedBrowsers()
    {
        AddBrowser("Google Chrome", "chrome.exe", new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe") });
        AddBrowser("Microsoft Edge", "msedge.exe", new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe") });
        AddBrowser("Brave", "brave.exe", new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraveSoftware", "Brave-Browser", "Application", "brave.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "BraveSoftware", "Brave-Browser", "Application", "brave.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveSoftware", "Brave-Browser", "Application", "brave.exe") });
        // Opera is looked up through App Paths under launcher.exe, then through its fallbacks, and
        // only then through opera.exe in the program folders.
        AddBrowser("Opera", "launcher.exe", new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Opera", "launcher.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Opera", "launcher.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Opera", "launcher.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Opera", "opera.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Opera", "opera.exe") });
    }

    /// <summary>
    /// Takes the App Paths entry if one exists, otherwise the first fallback file that exists; a
    /// browser found neither way gets no checkbox and no entry.
    /// </summary>
    private void AddBrowser(string name, string appPathName, string[] fallbacks)
    {
        string executable = FindAppPath(appPathName);
        if (executable == null)
        {
            foreach (string fallback in fallbacks)
            {
                if (!string.IsNullOrEmpty(fallback) && File.Exists(fallback))
                {
                    executable = fallback;
                    break;
                }
            }
        }

        if (executable == null)
        {
            return;
        }

        CheckBox checkBox = new CheckBox();
        checkBox.Text = name;
        checkBox.Checked = true;
        checkBox.AutoSize = true;
        checkBox.Margin = new Padding(3, 5, 3, 5);
        browserList.Controls.Add(checkBox);
        browsers.Add(new BrowserInfo { Name = name, Executable = executable, ExtensionsUrl = name == "Opera" ? "opera://extensions/" : (name == "Microsoft Edge" ? "edge://extensions/" : "chrome://extensions/"), CheckBox = checkBox });
    }

    /// <summary>
    /// Searches HKCU before HKLM and, in each hive, the native key before WOW6432Node, reading the
    /// key's default value. It returns the first path that exists on disk, or null.
    /// </summary>
    private static string FindAppPath(string executableName)
    {
        string[] keys = new[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + executableName, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + executableName };
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (string keyName in keys)
            {
                // OpenSubKey returns null for a missing key, which the next check treats as "try
                // the next key".
                using (RegistryKey key = hive.OpenSubKey(keyName))
                {
                    if (key == null)
                    {
                        continue;
                    }
                    string path = key.GetValue(null) as string;
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }
                    // Whitespace is trimmed before quotes, so a value such as
                    // "%ProgramFiles%\App\app.exe"  loses the spaces, then the quotes, and then
                    // the variable is expanded.
                    path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Handles the first press of installButton; ShowCompletion later detaches this handler so the
    /// same button can close the form.
    /// </summary>
    private void InstallAndOpenBrowsers(object sender, EventArgs e)
    {
        // Takes a snapshot of the selection at click time, kept in detection order.
        foreach (BrowserInfo browser in browsers)
        {
            if (browser.CheckBox.Checked)
            {
                selectedBrowsers.Add(browser);
            }
        }

        if (selectedBrowsers.Count == 0)
        {
            MessageBox.Show(this, "Select at least one browser.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Disabled before extraction so the button cannot start a second pass; the catch below
        // enables it again.
        installButton.Enabled = false;
        try
        {
            // Creating a folder that already exists is allowed, and ExtractResource overwrites
            // existing files, so running setup again refreshes the files.
            Directory.CreateDirectory(installDirectory);
            ExtractResource("manifest.json", Path.Combine(installDirectory, "manifest.json"));
            ExtractResource("helper.js", Path.Combine(installDirectory, "helper.js"));
            ExtractResource("logo.jpeg", Path.Combine(installDirectory, "logo.jpeg"));
            // Locks the checkboxes so the selection cannot change mid-loop; from here on they only
            // show progress.
            foreach (BrowserInfo browser in browsers)
            {
                browser.CheckBox.Enabled = false;
            }
            installButton.Visible = false;
            nextButton.Visible = true;
            skipButton.Visible = true;
            openFolderButton.Enabled = true;
            instructions.BackColor = Color.FromArgb(232, 245, 255);
            // The loop always starts from the first selected browser.
            currentBrowserIndex = 0;
            OpenCurrentBrowser();
        }
        catch (Exception ex)
        {
            status.Text = "Installation failed.";
            // Any exception from resource extraction, or one that escapes OpenCurrentBrowser,
            // lands here and returns the form to the selection state.
            MessageBox.Show(this, "The extension files could not be installed.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            installButton.Enabled = true;
            selectedBrowsers.Clear();
        }
    }

    /// <summary>
    /// One step of the loop, called after install, confirm and skip. At the end of the list it
    /// moves to completion; otherwise it updates the text and launches the next browser.
    /// </summary>
    private void OpenCurrentBrowser()
    {
        if (currentBrowserIndex >= selectedBrowsers.Count)
        {
            ShowCompletion();
            return;
        }

        BrowserInfo browser = selectedBrowsers[currentBrowserIndex];
        int ordinal = currentBrowserIndex + 1;
        browser.CheckBox.Text = "●  " + browser.Name + " — current";
        instructions.Text = "BROWSER " + ordinal + " OF " + selectedBrowsers.Count + "  |  " + browser.Name + "\r\n\r\n1. Open Extensions in the browser's Settings (the page may already be open).  2. Turn on Developer mode.  3. Choose Load unpacked and select the folder shown above. When the extension appears in the browser, choose “I loaded it” to continue. Use “Open folder” if you need to locate the exact folder.";
        status.Text = "Complete this browser before moving on. Your progress is saved here.";
        nextButton.Text = "I loaded it — Next browser";
        nextButton.Enabled = true;
        skipButton.Text = "Not allowed / Skip";
        // Read from the screen that holds the form, so the split layout uses the correct monitor.
        desktopArea = Screen.FromControl(this).WorkingArea;
        // Splits only when two minimum-width windows and an 8 px gap fit: with a minimum width of
        // 520 that needs 1048. On a 1920-wide area the form becomes (1920 - 8) / 2 = 956 wide and
        // moves to the top-left corner.
        if (desktopArea.Width >= MinimumSize.Width * 2 + 8)
        {
            Width = (desktopArea.Width - 8) / 2;
            Location = new Point(desktopArea.Left, desktopArea.Top);
            // Replaces the generic status set a few lines above with text that matches the chosen
            // layout.
            status.Text = "The screen is split between this guide and the browser. Follow each step, then confirm below.";
        }
        else
        {
            status.Text = "The screen is too narrow for two side-by-side windows. Use Alt+Tab to switch between browser and guide.";
        }
        try
        {
            // Launches the browser's own executable with its extensions URL as the argument, so
            // the page opens in that browser and not in the default one.
            Process.Start(new ProcessStartInfo { FileName = browser.Executable, Arguments = browser.ExtensionsUrl, UseShellExecute = true });
            // The window search starts only in split mode; on narrow screens the browser stays
            // wherever it opens.
            if (desktopArea.Width >= MinimumSize.Width * 2 + 8)
            {
                browserToArrange = browser;
                browserWindowSearchAttempts = 0;
                browserWindowTimer.Start();
            }
        }
        catch (Exception ex)
        {
            status.Text = "Could not open " + browser.Name + ". Retry or skip this browser.";
            MessageBox.Show(this, "The " + browser.Name + " extensions page could not be opened.\r\n\r\n" + ex.Message + "\r\n\r\nOpen " + browser.Name + " yourself and go to its Extensions page, then complete setup here or skip it.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Timer tick: searches for the browser's window and, once found, stops the timer and fills the
    /// rest of the working area to the right of the form with it. Example: working area 0–1920,
    /// form at 0 with width 956, so the browser gets left 964 and width 956.
    /// </summary>
    private void ArrangeBrowserWindow(object sender, EventArgs e)
    {
        browserWindowSearchAttempts++;
        IntPtr window = FindBrowserWindow(browserToArrange);
        if (window != IntPtr.Zero)
        {
            browserWindowTimer.Stop();
            int left = this.Left + this.Width + 8, width = desktopArea.Right - left;
            // 9 is the Win32 SW_RESTORE command, which takes a minimized or maximized window out
            // of that state so the size set next takes effect.
            NativeWindowMethods.ShowWindow(window, 9);
            // 0x0040 is SWP_SHOWWINDOW; IntPtr.Zero as insertAfter is HWND_TOP.
            if (NativeWindowMethods.SetWindowPos(window, IntPtr.Zero, left, desktopArea.Top, width, desktopArea.Height, 0x0040))
            {
                status.Text = "Browser is beside this guide. Follow the steps, then confirm below.";
            }
            else
            {
                status.Text = "Browser opened. If it is not beside this guide, move it next to this window.";
            }
        }
        else if (browserWindowSearchAttempts >= 20)
        {
            browserWindowTimer.Stop();
            status.Text = "Browser opened. If it is not beside this guide, move it next to this window.";
        }
    }

    /// <summary>
    /// Walks the top-level windows in z-order, skips hidden ones, and matches each window's process
    /// by the full path of its main module against the detected executable, ignoring case; the
    /// first match ends the walk.
    /// </summary>
    private static IntPtr FindBrowserWindow(BrowserInfo browser)
    {
        if (browser == null)
        {
            return IntPtr.Zero;
        }
        IntPtr foundWindow = IntPtr.Zero;
        // The delegate lives in a local variable, and EnumWindows calls it synchronously, so it
        // stays reachable for the whole walk.
        EnumWindowsCallback callback = delegate(IntPtr window, IntPtr state)
        {
            if (!NativeWindowMethods.IsWindowVisible(window))
            {
                return true;
            }

            uint processId;
            NativeWindowMethods.GetWindowThreadProcessId(window, out processId);
            try
            {
                // Reading another process's main module can fail when the process has exited or
                // access is denied; the catches below just move on to the next window.
                using (Process process = Process.GetProcessById((int)processId))
                {
                    string path = process.MainModule.FileName;
                    if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(browser.Executable), StringComparison.OrdinalIgnoreCase))
                    {
                        foundWindow = window;
                        // Returning false tells EnumWindows to stop enumerating.
                        return false;
                    }
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            catch (System.Security.SecurityException) { }
            return true;
        };
        NativeWindowMethods.EnumWindows(callback, IntPtr.Zero);
        return foundWindow;
    }

    /// <summary>
    /// The index guard ignores clicks after the last browser; otherwise the current browser is
    /// marked ready and the next one opens.
    /// </summary>
    private void ConfirmCurrentBrowser(object sender, EventArgs e)
    {
        if (currentBrowserIndex >= selectedBrowsers.Count)
        {
            return;
        }

        BrowserInfo browser = selectedBrowsers[currentBrowserIndex];
        browser.Confirmed = true;
        browser.Skipped = false;
        // Re-checks the box, because ShowCompletion reports an unchecked box without flags as "not
        // selected".
        browser.CheckBox.Checked = true;
        browser.CheckBox.Text = "✓  " + browser.Name + " — ready";
        currentBrowserIndex++;
        OpenCurrentBrowser();
    }

    /// <summary>
    /// Marks the current browser as skipped and moves on; the unchecked box is still reported as
    /// skipped because ShowCompletion tests Skipped before Checked.
    /// </summary>
    private void SkipCurrentBrowser(object sender, EventArgs e)
    {
        if (currentBrowserIndex >= selectedBrowsers.Count)
        {
            return;
        }

        BrowserInfo browser = selectedBrowsers[currentBrowserIndex];
        browser.Skipped = true;
        browser.Confirmed = false;
        browser.CheckBox.Checked = false;
        browser.CheckBox.Text = browser.Name + " — not set up";
        currentBrowserIndex++;
        OpenCurrentBrowser();
    }

    /// <summary>
    /// Before installation the folder does not exist, so the handler shows the path it will use
    /// instead of starting Explorer.
    /// </summary>
    private void OpenExtensionFolder(object sender, EventArgs e)
    {
        if (!Directory.Exists(installDirectory))
        {
            MessageBox.Show(this, "The extension files will be created here when you start installation:\r\n\r\n" + installDirectory, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The path is quoted so Explorer takes a folder path that contains spaces as one
            // argument.
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + installDirectory + "\"", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The extension folder could not be opened.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Stops the timer first, in case the last browser's window search is still running.
    /// </summary>
    private void ShowCompletion()
    {
        browserWindowTimer.Stop();
        nextButton.Visible = false;
        skipButton.Visible = false;
        installButton.Visible = true;
        installButton.Text = "Close";
        installButton.Enabled = true;
        // Removing a new delegate works because delegate equality compares the target and the
        // method; without this line, Close would run the install handler as well.
        installButton.Click -= new EventHandler(InstallAndOpenBrowsers);
        installButton.Click += new EventHandler(CloseInstaller);

        List<string> ready = new List<string>();
        List<string> attention = new List<string>();
        // Goes through every detected browser, not only the selected ones, so browsers left
        // unchecked from the start appear as "not selected".
        foreach (BrowserInfo browser in browsers)
        {
            if (browser.Confirmed)
            {
                ready.Add("✓  " + browser.Name + " — ready");
            }
            else if (browser.Skipped)
            {
                attention.Add("○  " + browser.Name + " — skipped or not allowed");
            }
            else if (!browser.CheckBox.Checked)
            {
                attention.Add("○  " + browser.Name + " — not selected");
            }
        }

        // Example: Chrome confirmed and Edge skipped gives a "Done!" message listing Chrome,
        // followed by an attention section that lists Edge.
        string summary = ready.Count > 0
            ? "Done! You can now use Upgrade or Downgrade DL in:\r\n" + string.Join("\r\n", ready.ToArray())
            : "Setup finished, but no browser was confirmed as ready. You can reopen a browser's Extensions page and load the extension from the folder above.";
        if (attention.Count > 0)
        {
            summary += "\r\n\r\nNot set up (for example, blocked by browser policy):\r\n" + string.Join("\r\n", attention.ToArray());
        }
        summary += "\r\n\r\nCheckmarks reflect your confirmation; the installer cannot verify browser approval automatically.";
        instructions.Text = summary;
        // Green background when at least one browser was confirmed, amber when none was.
        instructions.BackColor = ready.Count > 0 ? Color.FromArgb(226, 248, 239) : Color.FromArgb(255, 245, 225);
        status.Text = ready.Count > 0 ? "Setup complete. The extension is ready in the checked browsers." : "No browser was confirmed ready.";
        instructions.Location = new Point(24, 378);
        instructions.Height = 145;
        if (ready.Count == 0)
        {
            status.ForeColor = Color.FromArgb(155, 91, 22);
        }
    }

    private void CloseInstaller(object sender, EventArgs e)
    {
        browserWindowTimer.Stop();
        Close();
    }

    /// <summary>
    /// The names must match the assembly's manifest resource names exactly; a missing resource
    /// gives a null stream, which becomes an exception that InstallAndOpenBrowsers catches.
    /// FileMode.Create truncates any existing file.
    /// </summary>
    private static void ExtractResource(string resourceName, string destination)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream source = assembly.GetManifestResourceStream(resourceName))
        {
            if (source == null)
            {
                throw new InvalidOperationException("Installer resource is missing: " + resourceName);
            }
            using (FileStream target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(target);
            }
        }
    }

}

/// <summary>
/// Entry point; Windows Forms needs the single-threaded apartment that STAThread sets, and visual
/// styles must be enabled before the form is created.
/// </summary>
internal static class Installer
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
    }
}

/// <summary>
/// Signature of the EnumWindows callback; returning true continues the walk and false stops it.
/// </summary>
internal delegate bool EnumWindowsCallback(IntPtr window, IntPtr state);

/// <summary>
/// user32 P/Invoke declarations used only to find the browser window and to place it.
/// </summary>
internal static class NativeWindowMethods
{
    [DllImport("user32.dll")]
    internal static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr state);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr window, int command);
}
