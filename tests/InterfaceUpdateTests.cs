/*
 * One test a job, through the program's own code: the window's prefilled folder, Update and
 * Restore from the window and from the command line, the installation check's rules, and the
 * bundled interface resources. The hash check stays in force, so every made folder is rejected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests reach private members of InterfaceUpdate and UpdateForm through reflection. Parallel runs
/// are turned off for the assembly because the tests change process-wide state: the current user's
/// registry, Console.Error and the thread's synchronization context.
/// </summary>
public class InterfaceUpdateTests {
    /// <summary>
    /// Every rejection of a made folder must carry exactly this text, whether it appears as the
    /// window's status or as an exception message.
    /// </summary>
    private const string Official = "Choose the folder containing the official Charms Universe 0.7.0 Windows installation.";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A9BB6143-8D70-4614-84C1-24A01E96CC41}_is1";

    /// <summary>
    /// GetField returns null for an unknown or misspelled name, so the GetValue call then throws a
    /// NullReferenceException instead of returning a value.
    /// </summary>
    private static T Field<T>(object owner, string name) {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    private static int RunMain(params string[] args) {
        // The argument array is wrapped in an object array so reflection passes it as Main's
        // single string[] parameter instead of spreading it. The boxed result is unboxed as the
        // exit code.
        return (int)typeof(InterfaceUpdate).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    /// <summary>
    /// A folder laid out like an installation, whose files hold the wrong bytes.
    /// </summary>
    private static string MadeInstallation() {
        // A dash-free GUID gives each call its own folder under the temp path, so repeated calls
        // never collide.
        var root = Path.Combine(Path.GetTempPath(), "interface-test-" + Guid.NewGuid().ToString("N"));
        var resources = Directory.CreateDirectory(Path.Combine(root, "desktop-runtime", "resources", "app")).FullName;
        File.WriteAllText(Path.Combine(root, "desktop-runtime", "Charms-Desktop.exe"), "made");
        // Every expected file exists but holds the text "made", so the layout passes existence
        // checks while any hash comparison fails.
        foreach (var name in new[] { "package.json", "main.cjs", "policy.cjs", "offline.html" }) {
            File.WriteAllText(Path.Combine(resources, name), "made");
        }
        return root;
    }

    [Fact]
    public void WindowPrefillsTheRegistryLocationOrTheProgramsFolder() {
        // Passing false lets the delete succeed when the key is absent, so the fallback path is
        // checked first.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Charms Universe");
        // With no registry entry, InstallLocation is expected to fall back to Programs under local
        // application data.
        Assert.Equal(programs, InterfaceUpdate.InstallLocation());
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("Inno Setup: App Path", "/opt/made-install");
        }
        try {
            using (var form = new UpdateForm()) {
                Assert.Equal("/opt/made-install", Field<TextBox>(form, "location").Text);
            }
        } finally {
            // The key is removed even when the assertion fails, so later runs start without it.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }

    [Fact]
    public void UpdateAndRestoreButtonsShowTheRejectionAndEnableTheInputsAgain() {
        // Application.Run gives the UI thread this context, so Run's await resumes there.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var form = new UpdateForm()) {
            form.Show();
            Field<TextBox>(form, "location").Text = MadeInstallation();
            foreach (var name in new[] { "apply", "restore" }) {
                var button = Field<Button>(form, name);
                var status = Field<Label>(form, "status");
                // Clearing the status makes the second button's rejection show freshly instead of
                // leaving the first button's text in place.
                status.Text = "";
                button.PerformClick();
                // The click finishes asynchronously. DoEvents pumps the message queue so the
                // continuation posted to the context can run. The loop polls every 10 ms for up to
                // 10 seconds before asserting.
                for (var wait = Stopwatch.StartNew(); status.Text != Official && wait.Elapsed.TotalSeconds < 10;) {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.Equal(Official, status.Text);
                // After a rejection, the clicked button, the browse button and the location box
                // must all be enabled again.
                Assert.True(button.Enabled && Field<Button>(form, "browse").Enabled && Field<TextBox>(form, "location").Enabled);
            }
        }
    }

    [Fact]
    public void CommandLineReturnsItsExitCodes() {
        var root = MadeInstallation();
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try {
            // A rejected apply or restore is expected to return 1, and an unknown option 64.
            Assert.Equal(1, RunMain("--apply", root));
            Assert.Equal(1, RunMain("--restore", root));
            Assert.Equal(64, RunMain("--bad"));
        } finally {
            Console.SetError(previous);
        }
        // Splitting on Official gives n+1 pieces for n occurrences, so the captured error text
        // must hold the message exactly twice.
        Assert.Equal(2, error.ToString().Split(new[] { Official }, StringSplitOptions.None).Length - 1);

        using (var held = new ManualResetEvent(false))
        using (var release = new ManualResetEvent(false)) {
            // A mutex must be released by the thread that owns it, so a separate thread takes the
            // named mutex and keeps it until release is set. The held event makes sure Main runs
            // only after ownership is taken.
            var holder = new Thread(() => {
                using (var mutex = new Mutex(true, @"Local\CharmsUniverseDesktopInterface07")) {
                    held.Set();
                    release.WaitOne();
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            held.WaitOne();
            try {
                // While another thread holds the mutex, Main with no arguments is expected to
                // return 2.
                Assert.Equal(2, RunMain());
            } finally {
                // Setting release before Join lets the holder thread release the mutex and end
                // even when the assertion fails.
                release.Set();
                holder.Join();
            }
        }
    }

    [Fact]
    public void InstallationCheckRejectsMissingWrongAndLinkedFolders() {
        var missing = Assert.Throws<InvalidDataException>(() => InterfaceUpdate.Apply(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), false));
        Assert.Equal(Official, missing.Message);
        var root = MadeInstallation();
        Assert.Equal(Official, Assert.Throws<InvalidDataException>(() => InterfaceUpdate.Apply(root, false)).Message);

        var link = root + "-link";
        // The external ln command makes the link. The next line confirms it is a reparse point
        // before Apply is expected to reject it with an IOException and a different message.
        Process.Start("ln", "-s \"" + root + "\" \"" + link + "\"").WaitForExit();
        Assert.Equal(FileAttributes.ReparsePoint, File.GetAttributes(link) & FileAttributes.ReparsePoint);
        Assert.Equal("Choose an installation in a regular local folder.", Assert.Throws<IOException>(() => InterfaceUpdate.Apply(link, true)).Message);
    }

    [Fact]
    public void ProgramCarriesEachBundledInterfaceFile() {
        var files = (string[])typeof(InterfaceUpdate).GetField("Files", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Each of the six listed names must exist as an embedded resource named "Interface." plus
        // the name. Each must be non-empty and byte-identical to the file in the interface folder
        // beside the test binaries.
        Assert.Equal(6, files.Length);
        foreach (var name in files) {
            using (var resource = typeof(InterfaceUpdate).Assembly.GetManifestResourceStream("Interface." + name))
            using (var bytes = new MemoryStream()) {
                resource.CopyTo(bytes);
                Assert.NotEmpty(bytes.ToArray());
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "interface", name)), bytes.ToArray());
            }
        }
    }
}
