/*
 * Exercises the installer window end to end by preparing registry keys and files, showing the
 * form, pressing its buttons and reading its private fields through reflection. The constructor
 * resets the registry SOFTWARE keys and the scratch folders before each test. Each test then
 * registers or copies browser executables, calls Start, and only after that calls Click. Click
 * answers modal message boxes from a timer so a test never blocks, and Until pumps the message
 * loop while it polls. Launched reads /proc to see which programs started from the scratch folder;
 * WaitForLaunch and Dispose rely on it. Tests run one at a time because they share the registry,
 * folders, PATH and running processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives InstallerForm under Mono on a 1920x1080 X display by clicking its buttons. HOME,
/// LocalApplicationData and the local machine's registry lie in the scratch folder that
/// test.runsettings gives the test host; the stand-in browser and libuser32.so are built beside
/// the tests.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Launched treats every process whose executable path starts with this prefix as one the tests
    /// started.
    /// </summary>
    private const string Scratch = "/tmp/installer-tests";
    private const string AppPaths = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\";
    private const string Wow6432AppPaths = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\";
    private static readonly string Home = Path.Combine(Scratch, "home");
    private static readonly string Browsers = Path.Combine(Home, "browsers");
    /// <summary>
    /// Read from the environment the test host sets. The constructor deletes this whole folder, so
    /// Folder and Brave do not exist when a test begins.
    /// </summary>
    private static readonly string Data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Folder = Path.Combine(Data, "Programs", "Dorrinix", "NTSA Helper");
    /// <summary>
    /// Not registered in App Paths, so a browser here can only be found by checking this path
    /// directly.
    /// </summary>
    private static readonly string Brave = Path.Combine(Data, "BraveSoftware", "Brave-Browser", "Application", "brave.exe");
    /// <summary>
    /// Text of each message box that Click closed, in the order they appeared.
    /// </summary>
    private readonly List<string> messages = new List<string>();
    private InstallerForm form;

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test. The HOME
    /// check stops the deletes below from running against folders other than the scratch ones.
    /// Passing false to DeleteSubKeyTree keeps it from throwing when SOFTWARE is already gone.
    /// </summary>
    public InstallerTests()
    {
        Assert.Equal(Home, Environment.GetEnvironmentVariable("HOME"));
        Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE", false);
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        foreach (string folder in new[] { Browsers, Data }.Where(Directory.Exists))
        {
            Directory.Delete(folder, true);
        }
        // Only Browsers is recreated, because Browser copies into it. Data stays absent until a
        // test creates something under it.
        Directory.CreateDirectory(Browsers);
    }

    public void Dispose()
    {
        form?.Dispose();
        // Kills the programs started during this test, so they are not counted by the next test's
        // Launched().
        foreach (string[] browser in Launched())
        {
            Process.GetProcessById(int.Parse(browser[0])).Kill();
        }
    }

    [Fact]
    public void MainOpensTheSetupWindowAndSaysWhenNoBrowserIsFound()
    {
        List<string> texts = new List<string>();
        Timer look = new Timer { Interval = 100 };
        // Main blocks inside its message loop until the form closes. This timer is started first,
        // so it ticks inside that loop. Once the form is visible, it records every control's text
        // and the install button's state, then closes the form so Invoke returns.
        look.Tick += delegate
        {
            form = Application.OpenForms.OfType<InstallerForm>().FirstOrDefault();
            if (form != null && form.Visible)
            {
                look.Stop();
                Collect(form, texts);
                texts.Add(Field<Button>("installButton").Enabled ? "enabled" : "disabled");
                form.Close();
            }
        };
        look.Start();
        typeof(Installer).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        foreach (string text in new[] { "Dorrinix NTSA Helper", "1   Choose browsers", "2   Extension folder", Folder, "Open folder", "Install and get started", "No supported browsers were detected.", "disabled" })
        {
            Assert.Contains(text, texts);
        }
        Assert.Contains(texts, text => text.StartsWith("The browser opens beside this guide."));
    }

    [Fact]
    public void DetectsBrowsersInAppPathsAndAtFallbackPaths()
    {
        // The value is quoted; the expected Executable below has no quotes, so detection must
        // strip them.
        Register(Registry.CurrentUser, AppPaths + "chrome.exe", "\"" + Browser("chrome.exe") + "\"");
        Browser(Brave);
        Start();

        // Every detected browser starts checked, and install is enabled once at least one is
        // found.
        Assert.Equal(new[] { "Google Chrome", "Brave" }, Detected().Select(browser => browser.CheckBox.Text));
        Assert.Equal(new[] { Path.Combine(Browsers, "chrome.exe"), Brave }, Detected().Select(browser => browser.Executable));
        Assert.All(Detected(), browser => Assert.True(browser.CheckBox.Checked));
        Assert.True(Field<Button>("installButton").Enabled);
        Assert.Equal("Your browser settings and policies will not be changed.", Text("status"));
    }

    [Fact]
    public void AppPathsPreferTheCurrentUserAndAnExistingFile()
    {
        // The current-user entry has surrounding spaces, quotes and %HOME%, and sits in the
        // WOW6432Node view. It still wins over the machine entry and resolves to
        // Browsers/msedge.exe. For launcher.exe, the current-user path is missing, so the existing
        // machine file is chosen.
        Register(Registry.CurrentUser, Wow6432AppPaths + "msedge.exe", " \"%HOME%/browsers/msedge.exe\" ");
        Register(Registry.LocalMachine, AppPaths + "msedge.exe", Browser("machine-msedge.exe"));
        Browser("msedge.exe");
        Register(Registry.CurrentUser, AppPaths + "launcher.exe", Path.Combine(Browsers, "missing.exe"));
        Register(Registry.LocalMachine, Wow6432AppPaths + "launcher.exe", Browser("launcher.exe"));
        Start();

        Assert.Equal(new[] { Path.Combine(Browsers, "msedge.exe"), Path.Combine(Browsers, "launcher.exe") }, Detected().Select(browser => browser.Executable));
    }

    [Fact]
    public void InstallWritesTheExtensionFilesAndOpensTheFirstBrowser()
    {
        Chrome();
        Directory.CreateDirectory(Folder);
        // A longer existing file: the byte comparison below fails unless the old content is fully
        // replaced, including its tail.
        File.WriteAllText(Path.Combine(Folder, "manifest.json"), "an older copy, longer than the new one " + new string('x', 400));
        Start();
        Click("installButton");

        Assert.Equal(Folder, Text("pathBox"));
        foreach (string name in new[] { "manifest.json", "helper.js", "logo.jpeg" })
        {
            MemoryStream expected = new MemoryStream();
            // The expected bytes are the resources embedded in the installer's assembly.
            typeof(InstallerForm).Assembly.GetManifestResourceStream(name).CopyTo(expected);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(Folder, name)));
        }
        // JsonReaderWriterFactory maps the JSON to XML so its fields can be read as elements.
        XElement manifest = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(Path.Combine(Folder, "manifest.json")), XmlDictionaryReaderQuotas.Max));
        Assert.Equal("3", manifest.Element("manifest_version").Value);
        Assert.Equal("Dorrinix NTSA Helper", manifest.Element("name").Value);
        Assert.Equal("helper.js", manifest.Element("background").Element("service_worker").Value);
        Assert.Equal("logo.jpeg", manifest.Element("icons").Elements().Single().Value);
        Assert.False(Detected()[0].CheckBox.Enabled);
        // After install, the install button is hidden and the confirm and skip buttons take its
        // place.
        Assert.True(!Field<Button>("installButton").Visible && Field<Button>("nextButton").Visible && Field<Button>("skipButton").Visible);
        WaitForLaunch("chrome.exe", "chrome://extensions/");
        Assert.Empty(messages);
    }

    [Fact]
    public void InstallWithNoBrowserSelectedAsksForOne()
    {
        Chrome();
        Start();
        Detected()[0].CheckBox.Checked = false;
        Click("installButton");

        Assert.Equal(new[] { "Select at least one browser." }, messages);
        // No folder was created, so the selection is checked before any files are written.
        Assert.False(Directory.Exists(Folder));
        Assert.True(Field<Button>("installButton").Visible && Field<Button>("installButton").Enabled);
    }

    [Fact]
    public void FailedExtractionReportsItAndLetsInstallBeRetried()
    {
        Chrome();
        // A directory with the file's name makes writing helper.js fail.
        Directory.CreateDirectory(Path.Combine(Folder, "helper.js"));
        Start();
        Click("installButton");

        Assert.Equal("Installation failed.", Text("status"));
        Assert.StartsWith("The extension files could not be installed.\r\n\r\n", Assert.Single(messages));
        Assert.True(Field<Button>("installButton").Enabled && !Field<Button>("nextButton").Visible);
        // selectedBrowsers is emptied on failure and filled again when the retry succeeds.
        Assert.Empty(Field<List<BrowserInfo>>("selectedBrowsers"));

        Directory.Delete(Path.Combine(Folder, "helper.js"));
        Click("installButton");
        Assert.Single(Field<List<BrowserInfo>>("selectedBrowsers"));
        Assert.True(File.Exists(Path.Combine(Folder, "helper.js")));
    }

    [Fact]
    public void OpenFolderBeforeInstallShowsWhereTheFilesWillGo()
    {
        Start();
        Click("openFolderButton");

        Assert.Equal(new[] { "The extension files will be created here when you start installation:\r\n\r\n" + Folder }, messages);
    }

    [Fact]
    public void EachSelectedBrowserOpensInTurnAtItsExtensionsPage()
    {
        Chrome();
        Register(Registry.CurrentUser, AppPaths + "msedge.exe", Browser("msedge.exe"));
        Browser(Brave);
        Register(Registry.LocalMachine, AppPaths + "launcher.exe", Browser("launcher.exe"));
        Start();
        Click("installButton");

        // Executable and URL expected for each browser, in Detected order. The Brave entry is a
        // full path; Path.Combine returns a rooted second argument unchanged, so WaitForLaunch
        // matches it as is.
        string[][] expected = { new[] { "chrome.exe", "chrome://extensions/" }, new[] { "msedge.exe", "edge://extensions/" }, new[] { Brave, "chrome://extensions/" }, new[] { "launcher.exe", "opera://extensions/" } };
        for (int index = 0; index < 4; index++)
        {
            BrowserInfo browser = Detected()[index];
            WaitForLaunch(expected[index][0], expected[index][1]);
            // The count grows by one per step: browsers open one at a time, and earlier ones keep
            // running.
            Assert.Equal(index + 1, Launched().Count);
            Assert.StartsWith("BROWSER " + (index + 1) + " OF 4  |  " + browser.Name + "\r\n", Text("instructions"));
            Assert.Equal("●  " + browser.Name + " — current", browser.CheckBox.Text);
            Click("nextButton");
            Assert.Equal("✓  " + browser.Name + " — ready", browser.CheckBox.Text);
        }
    }

    [Fact]
    public void CompletionListsReadyThenSkippedAndUnselectedBrowsers()
    {
        Chrome();
        Register(Registry.CurrentUser, AppPaths + "msedge.exe", Browser("msedge.exe"));
        Browser(Brave);
        Start();
        // Only the first two browsers are selected. Next confirms the first, and Skip is pressed
        // on the second.
        Detected()[2].CheckBox.Checked = false;
        Click("installButton");
        Click("nextButton");
        WaitForLaunch("msedge.exe", "edge://extensions/");
        Click("skipButton");

        // A skipped browser is unchecked and relabelled.
        Assert.Equal("Microsoft Edge — not set up", Detected()[1].CheckBox.Text);
        Assert.False(Detected()[1].CheckBox.Checked);
        Assert.Equal("Done! You can now use Upgrade or Downgrade DL in:\r\n✓  Google Chrome — ready\r\n\r\nNot set up (for example, blocked by browser policy):\r\n○  Microsoft Edge — skipped or not allowed\r\n○  Brave — not selected\r\n\r\nCheckmarks reflect your confirmation; the installer cannot verify browser approval automatically.", Text("instructions"));
        Assert.Equal("Setup complete. The extension is ready in the checked browsers.", Text("status"));
        Assert.Equal("Close", Text("installButton"));
        Assert.True(Field<Button>("installButton").Visible && !Field<Button>("nextButton").Visible && !Field<Button>("skipButton").Visible);
    }

    [Fact]
    public void CompletionWithNoBrowserReadySaysSoAndCloseEndsSetup()
    {
        Chrome();
        Start();
        Click("installButton");
        Click("skipButton");

        Assert.StartsWith("Setup finished, but no browser was confirmed as ready.", Text("instructions"));
        Assert.Equal(Color.FromArgb(255, 245, 225), Field<Label>("instructions").BackColor);
        Assert.Equal("No browser was confirmed ready.", Text("status"));
        Assert.Equal(Color.FromArgb(155, 91, 22), Field<Label>("status").ForeColor);
        // On the completion screen the install button reads Close. It disposes the form and leaves
        // browserWindowTimer stopped.
        Click("installButton");
        Assert.True(form.IsDisposed);
        Assert.False(Field<Timer>("browserWindowTimer").Enabled);
    }

    [Fact]
    public void OpenFolderAfterInstallRunsExplorerAndReportsAFailure()
    {
        // A shell script named explorer.exe on PATH writes its first argument to the opened file,
        // which shows the path passed in. PATH is restored in finally because later tests share
        // the process environment.
        string bin = Path.Combine(Scratch, "bin"), opened = Path.Combine(Scratch, "opened"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(bin);
        // Clears a file left by an earlier run; File.Delete does not throw if the file is missing.
        File.Delete(opened);
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf %s \"$1\" > " + opened + "\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        Chrome();
        Start();
        Click("installButton");
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Click("openFolderButton");
            // The script runs in its own process, so the test waits for its output.
            Until(() => File.Exists(opened) && File.ReadAllText(opened) == Folder);
            Assert.Empty(messages);

            // With no explorer.exe on PATH, starting it fails and the form reports that.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            Click("openFolderButton");
            Assert.StartsWith("The extension folder could not be opened.\r\n\r\n", Assert.Single(messages));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void FailedLaunchWarnsAndLeavesConfirmAndSkip()
    {
        string chrome = Chrome();
        Start();
        // Deleted after Start, so detection still lists the browser but launching it fails.
        File.Delete(chrome);
        Click("installButton");

        Assert.Equal("Could not open Google Chrome. Retry or skip this browser.", Text("status"));
        Assert.StartsWith("The Google Chrome extensions page could not be opened.", Assert.Single(messages));
        Assert.True(Field<Button>("nextButton").Visible && Field<Button>("nextButton").Enabled && Field<Button>("skipButton").Visible);
        // Confirming still works after a failed launch.
        Click("nextButton");
        Assert.Equal("✓  Google Chrome — ready", Detected()[0].CheckBox.Text);
    }

    [Fact]
    public void TheBrowserIsPlacedBesideTheGuide()
    {
        Chrome();
        Start();
        Click("installButton");
        // This status appears once the browser window has been found and moved.
        Until(() => Text("status") == "Browser is beside this guide. Follow the steps, then confirm below.");

        Rectangle area = Screen.FromControl(form).WorkingArea;
        Assert.True(area.Width >= 1048);
        // The guide takes the left half, less an 8 px gap. For a working area at x 0 and 1920
        // wide, its width is (1920 - 8) / 2 = 956.
        Assert.Equal(new Rectangle(area.Left, area.Top, (area.Width - 8) / 2, form.Height), form.Bounds);
        int left = form.Left + form.Width + 8;
        // The browser window is found by its title, the URL it was given. With the numbers above,
        // it spans from 956 + 8 = 964 to the right edge: 956 wide and the full working height.
        Assert.Equal(new Rectangle(left, area.Top, area.Right - left, area.Height), WindowBounds("chrome://extensions/"));
    }

    [Fact]
    public void ABrowserThatShowsNoWindowIsLeftAfterTwentyTries()
    {
        // A program that shows no window, so the window search runs out of attempts.
        File.Copy("/bin/sleep", Chrome(), true);
        Start();
        Click("installButton");
        Until(() => !Field<Timer>("browserWindowTimer").Enabled);

        Assert.Equal(20, Field<int>("browserWindowSearchAttempts"));
        Assert.Equal("Browser opened. If it is not beside this guide, move it next to this window.", Text("status"));
    }

    /// <summary>
    /// Show is not modal, so the test keeps running; Until pumps events until the form is visible.
    /// </summary>
    private void Start()
    {
        form = new InstallerForm();
        form.Show();
        Until(() => form.Visible);
    }

    /// <summary>Clicks a button; a message box it opens is answered with OK and its text kept.</summary>
    private void Click(string button)
    {
        // PerformClick runs the handler synchronously. A message box the handler shows runs its
        // own message loop, and this timer ticks inside it. Each tick reads the box's private
        // msgbox_text through reflection, then closes the box so the handler can go on.
        Timer answer = new Timer { Interval = 100 };
        answer.Tick += delegate
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.GetType().Name == "MessageBoxForm").ToList())
            {
                messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        };
        answer.Start();
        Field<Button>(button).PerformClick();
        answer.Dispose();
        // Handles messages queued by the click before the test reads the form's state.
        Application.DoEvents();
    }

    /// <summary>
    /// Reads a private instance field of InstallerForm from the current form. T must match the
    /// field's type or the cast throws.
    /// </summary>
    private T Field<T>(string name)
    {
        return (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private string Text(string control)
    {
        return Field<Control>(control).Text;
    }

    private List<BrowserInfo> Detected()
    {
        return Field<List<BrowserInfo>>("browsers");
    }

    /// <summary>
    /// Depth first, with each parent's text before its children's.
    /// </summary>
    private static void Collect(Control control, List<string> texts)
    {
        texts.Add(control.Text);
        foreach (Control child in control.Controls)
        {
            Collect(child, texts);
        }
    }

    /// <summary>
    /// Polls for up to 15 seconds, pumping events between 20 ms sleeps. The final assertion makes a
    /// timeout fail the test instead of letting it go on.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        for (DateTime end = DateTime.Now.AddSeconds(15); !done() && DateTime.Now < end; Thread.Sleep(20))
        {
            Application.DoEvents();
        }
        Assert.True(done());
    }

    /// <summary>A copy of the stand-in browser at the path given, or under Browsers by that name.</summary>
    private static string Browser(string path)
    {
        // A rooted path replaces Browsers in Path.Combine, so full paths are used as given.
        path = Path.Combine(Browsers, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Overwrite is on, so a test can copy onto an existing path.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser"), path, true);
        return path;
    }

    private static string Chrome()
    {
        string chrome = Browser("chrome.exe");
        // Unquoted path under the current user's plain App Paths key.
        Register(Registry.CurrentUser, AppPaths + "chrome.exe", chrome);
        return chrome;
    }

    private static void Register(RegistryKey hive, string key, string value)
    {
        using (RegistryKey appPath = hive.CreateSubKey(key))
        {
            // A null name sets the key's default value, which holds the executable path under App
            // Paths.
            appPath.SetValue(null, value);
        }
    }

    /// <summary>The programs running from the scratch folder: process id, path, first argument.</summary>
    private static List<string[]> Launched()
    {
        List<string[]> launched = new List<string[]>();
        // Each process has a folder in /proc whose cmdline holds its arguments separated by NUL.
        // Folders without one, or processes that exit mid-read, throw and are skipped. An empty
        // cmdline yields "", which never matches Scratch.
        foreach (string process in Directory.GetDirectories("/proc"))
        {
            try
            {
                string[] command = File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
                if (command[0].StartsWith(Scratch))
                {
                    // The process id is the /proc folder's name.
                    launched.Add(new[] { Path.GetFileName(process), command[0], command.Length > 1 ? command[1] : "" });
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return launched;
    }

    private static void WaitForLaunch(string executable, string url)
    {
        // A bare name is looked up under Browsers; a rooted path is compared as is.
        Until(() => Launched().Any(browser => browser[1] == Path.Combine(Browsers, executable) && browser[2] == url));
    }

    /// <summary>Where xwininfo finds the window with this title.</summary>
    private static Rectangle WindowBounds(string title)
    {
        Process xwininfo = Process.Start(new ProcessStartInfo { FileName = "xwininfo", Arguments = "-name " + title, UseShellExecute = false, RedirectStandardOutput = true });
        // Keeps the "key: value" lines of xwininfo's output. Split(':')[1] takes the text after
        // the first colon, which suffices for the numeric fields read below.
        Dictionary<string, string> values = xwininfo.StandardOutput.ReadToEnd().Split('\n').Where(line => line.Contains(": ")).ToDictionary(line => line.Split(':')[0].Trim(), line => line.Split(':')[1].Trim());
        return new Rectangle(int.Parse(values["Absolute upper-left X"]), int.Parse(values["Absolute upper-left Y"]), int.Parse(values["Width"]), int.Parse(values["Height"]));
    }
}
