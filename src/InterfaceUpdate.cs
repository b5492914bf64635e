/*
 * Checks that a chosen installation folder holds the expected release by comparing SHA-256 hashes
 * of its executable, its package.json manifest and three interface files. It then either installs
 * six bundled interface files into one of two alternating subfolders and rewrites the manifest's
 * "main" entry to point there, or rewrites that entry back to the root main.cjs. Apply rejects
 * network paths, junctions and symlinks, checks the hashes, and holds the executable open for
 * writing before handing off to Activate, which does the switching. Every file write goes through
 * PutFile, which writes a temporary file beside the target and then swaps it in. Main takes a
 * per-session named mutex, then either runs Apply from the command line or shows the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class InterfaceUpdate {
    /// <summary>
    /// Each name is used twice: as the suffix of an embedded resource ("Interface." + name) and as
    /// a file name inside the slot folder, so a name added here needs a matching bundled resource.
    /// </summary>
    private static readonly string[] Files = new[] { "main.cjs", "policy.cjs", "loading.html", "offline.html", "shell.css", "connection.css" };
    /// <summary>
    /// Encoding writes no byte-order mark, and decoding throws on invalid UTF-8 instead of
    /// substituting characters, so the manifest text round-trips byte for byte.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Expected hash of package.json after any slot "main" entry has been reset to "main.cjs", so
    /// one value accepts both patched and unpatched manifests.
    /// </summary>
    private const string PackageHash = "1B7844CC7120566764EE09599DB468C355C8378608E21EAC97200759863C949E";
    private const string EngineHash = "AF7ABDD0E6436A2328DB27B368233567E646F8007944983AE2EE6B88194C3132";
    private const string MainHash = "FE8C48D73ED740A93937CFA6493CDF086A16BBB20251BD76D8E70202E375D67B";
    private const string PolicyHash = "B36E7C4DA6FBF92992AA7178B73D83323F02FA90F66F915646D4C564630F8FCB";
    private const string OfflineHash = "08B1DBF13A22328E02F8778194C24FBE905669CB7598B8D4A8032383A7117430";

    internal static string InstallLocation() {
        // Reads the path from the per-user uninstall entry; if the key or a string value is
        // missing, it falls back to the default per-user Programs folder.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A9BB6143-8D70-4614-84C1-24A01E96CC41}_is1")) {
            if (key != null && key.GetValue("Inno Setup: App Path") is string value) {
                return value;
            }
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Charms Universe");
    }

    private static string Hash(Stream source) {
        using (var sha = SHA256.Create()) {
            // Produces uppercase hex with no dashes, the same form as the constants above, because
            // the comparisons are exact string matches.
            return BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
        }
    }

    private static string FileHash(string name) {
        using (var stream = File.OpenRead(name)) {
            return Hash(stream);
        }
    }

    private static string TextHash(string value) {
        using (var source = new MemoryStream(Utf8.GetBytes(value))) {
            return Hash(source);
        }
    }

    private static void RequireHash(string path, string hash) {
        // A missing file and a wrong file produce the same message.
        if (!File.Exists(path) || FileHash(path) != hash) {
            throw new InvalidDataException("Choose the folder containing the official Charms Universe 0.7.0 Windows installation.");
        }
    }

    private static void CheckPath(string path) {
        // Walks from the full path up through every ancestor to the root, where GetDirectoryName
        // returns null; for C:\a\b.txt it checks C:\a\b.txt, C:\a and C:\, and throws on any
        // junction or symlink.
        for (var current = Path.GetFullPath(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            try {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("Choose an installation in a regular local folder.");
                }
            } catch (FileNotFoundException) {
                // Missing components are errors only where a file is required.
            } catch (DirectoryNotFoundException) {
                // Continue checking the remaining local ancestors.
            }
        }
    }

    private static FileStream LockClosedEngine(string executable) {
        try {
            // Opening for writing fails while another process holds the executable without write
            // sharing, and that failure is reported as the app still being open.
            return new FileStream(executable, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        } catch (IOException) {
            throw new IOException("Save your work and close Charms Universe before applying the interface update.");
        }
    }

    private static Stream Payload(string name) {
        var stream = typeof(InterfaceUpdate).Assembly.GetManifestResourceStream("Interface." + name);
        if (stream == null) {
            throw new InvalidDataException("This update is incomplete. Download a fresh copy.");
        }

        return stream;
    }

    private static void PutFile(string path, Stream source) {
        CheckPath(path);
        // The temporary file sits in the target's own folder, so Replace or Move stays on one
        // volume; the random GUID together with CreateNew avoids reusing an existing file.
        var temp = Path.Combine(Path.GetDirectoryName(path), ".charms-interface-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                source.CopyTo(output);
                // Flush(true) forces the bytes to disk before the temporary file takes the
                // target's place.
                output.Flush(true);
            }

            if (File.Exists(path)) {
                File.Replace(temp, path, null);
            } else {
                File.Move(temp, path);
            }
        } finally {
            // After a successful Replace or Move the temporary file no longer exists, so this
            // removes only what a failed write leaves behind.
            if (File.Exists(temp)) {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// True only when every listed file exists and hashes the same as its bundled resource; All
    /// stops at the first mismatch, and a reparse point throws rather than returning false.
    /// </summary>
    private static bool MatchesPayload(string folder) {
        return Files.All(name => {
            var path = Path.Combine(folder, name);
            CheckPath(path);
            using (Stream payload = Payload(name)) {
                return File.Exists(path) && FileHash(path) == Hash(payload);
            }
        });
    }

    /// <summary>
    /// Returns a status message for the user and signals every rejection by throwing; a wrong
    /// folder is reported before the check that the app is closed.
    /// </summary>
    internal static string Apply(string root, bool restore) {
        var app = Path.GetFullPath(root);
        // A full path of the form \\server\share is reported as UNC here.
        if (new Uri(app).IsUnc) {
            throw new IOException("Choose a local installation folder.");
        }

        var executable = Path.Combine(app, "desktop-runtime", "Charms-Desktop.exe");
        var resources = Path.Combine(app, "desktop-runtime", "resources", "app");
        var package = Path.Combine(resources, "package.json");
        var checkedPaths = new[] { executable, package, Path.Combine(resources, "main.cjs"), Path.Combine(resources, "policy.cjs"), Path.Combine(resources, "offline.html") };
        foreach (var path in checkedPaths) {
            CheckPath(path);
        }

        RequireHash(executable, EngineHash);
        RequireHash(Path.Combine(resources, "main.cjs"), MainHash);
        RequireHash(Path.Combine(resources, "policy.cjs"), PolicyHash);
        RequireHash(Path.Combine(resources, "offline.html"), OfflineHash);
        // The manifest's content is validated later in Activate, against its normalized hash.
        if (!File.Exists(package)) {
            throw new InvalidDataException("The selected Charms installation is incomplete.");
        }

        // The write handle on the executable stays open for the whole activation and is disposed
        // when Activate returns or throws.
        using (LockClosedEngine(executable)) {
            return Activate(resources, package, restore);
        }
    }

    /// <summary>
    /// The slot folders are created inside the resources folder.
    /// </summary>
    private static string Activate(string resources, string package, bool restore) {
        var original = Utf8.GetString(File.ReadAllBytes(package));
        // Both patched entries are mapped back to the root entry so one hash covers all three
        // states.
        var baseline = original
            .Replace("\"main\": \"interface-a/main.cjs\"", "\"main\": \"main.cjs\"")
            .Replace("\"main\": \"interface-b/main.cjs\"", "\"main\": \"main.cjs\"");
        if (TextHash(baseline) != PackageHash) {
            throw new InvalidDataException("This update supports the official 0.7.0 desktop installation. Check the selected folder.");
        }

        // The active slot is inferred from the manifest text; null means the original interface is
        // active.
        var current = original.Contains("\"main\": \"interface-a/main.cjs\"") ? "interface-a"
            : original.Contains("\"main\": \"interface-b/main.cjs\"") ? "interface-b"
            : null;

        if (restore && current == null) {
            return "The original interface is already active.";
        }

        // When the active slot already holds the bundled files, nothing is rewritten.
        if (!restore && current != null && MatchesPayload(Path.Combine(resources, current))) {
            return "The desktop interface is up to date.";
        }

        var next = baseline;
        if (!restore) {
            // Always writes the inactive slot, so the files the manifest currently points to are
            // untouched: "interface-a" leads to "interface-b", and null or "interface-b" leads to
            // "interface-a".
            var slot = current == "interface-a" ? "interface-b" : "interface-a";
            var folder = Path.Combine(resources, slot);
            CheckPath(folder);
            Directory.CreateDirectory(folder);
            foreach (var name in Files) {
                using (Stream payload = Payload(name)) {
                    PutFile(Path.Combine(folder, name), payload);
                }
            }
            // Files are re-hashed on disk before the manifest is pointed at them.
            if (!MatchesPayload(folder)) {
                throw new IOException("The interface files could not be verified. Run the update again.");
            }

            next = baseline.Replace("\"main\": \"main.cjs\"", slot == "interface-a"
                ? "\"main\": \"interface-a/main.cjs\""
                : "\"main\": \"interface-b/main.cjs\"");
        }

        // Re-reads the manifest to catch changes made since the first read; throwing here leaves
        // any newly written slot in place but the manifest unchanged.
        if (Utf8.GetString(File.ReadAllBytes(package)) != original) {
            throw new IOException("The installation changed during the update. Run it again.");
        }

        // When restoring, the baseline text is written back, and the slot folders stay on disk.
        using (var replacement = new MemoryStream(Utf8.GetBytes(next))) {
            PutFile(package, replacement);
        }

        return restore
            ? "Original interface restored. You can reopen Charms Universe."
            : "Interface updated. You can reopen Charms Universe.";
    }

    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool acquired;
        // The Local\ prefix limits the mutex to the current session; a second instance exits with
        // code 2 without waiting.
        using (var mutex = new Mutex(false, @"Local\CharmsUniverseDesktopInterface07")) {
            try {
                acquired = mutex.WaitOne(0);
            } catch (AbandonedMutexException) {
                acquired = true;
            }

            if (!acquired) {
                return 2;
            }

            try {
                // Exit codes are 0 for success or no change needed, 1 for failure with the
                // exception on stderr, and 64 for any other arguments; the message from Apply is
                // discarded.
                if (args.Length == 2 && (args[0] == "--apply" || args[0] == "--restore")) {
                    try {
                        Apply(args[1], args[0] == "--restore");
                        return 0;
                    } catch (Exception error) {
                        Console.Error.WriteLine(error);
                        return 1;
                    }
                }
                if (args.Length != 0) {
                    return 64;
                }
                Application.Run(new UpdateForm());
                return 0;
            } finally {
                // Reached only after the mutex was acquired, because the early return above
                // happens outside this try.
                mutex.ReleaseMutex();
            }
        }
    }

}
