/*
 * Installs a client payload embedded in the executable into a per-user Programs folder, or, given
 * "/extract <dir>", unpacks it into an empty directory with no prompts. Main picks the destination
 * and calls Install, which stages every zip entry, checks that the set matches Names exactly, and
 * then swaps each file into place, undoing already placed files if a step fails. A normal install
 * then moves the profile's data.zip aside, creates shortcuts and offers to launch. Exit codes are
 * 0 for success or cancel, 1 for failure and 2 for bad arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
internal static class InstallerProfile { public const string Name = "evolighttest3"; }
static class TesterSetup {
    const string Title = "EvoLight Test Client";
    static readonly string[] Names = new[] { "EvoLight.exe", "EvoLightGL.exe", "libEGL.dll", "libGLESv2.dll", "d3dcompiler_47.dll", "data.zip", "LICENSE.txt", "ValleFen-License.txt", "ValleFen-Credits.txt" };
    [STAThread]static int Main(string[] args) {
        // Any arguments other than exactly "/extract" plus one path return 2; for example,
        // "/extract" alone has length 1 and is rejected.
        Application.EnableVisualStyles(); bool extract = args.Length == 2 && args[0] == "/extract"; if (args.Length > 0 && !extract) return 2;
        try {
            // A missing extraction folder is accepted because Install creates it. The reinstall
            // note appears only when the profile archive that RestoreBundledResources moves
            // already exists.
            string root; if (extract) { root = Path.GetFullPath(args[1]); if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length != 0) throw new IOException("Extraction requires an empty destination."); } else { root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Title); string prompt = "Install EvoLight for this Windows account?\n\n" + root + "\n\nA desktop shortcut will open the game. It checks for test updates before sign-in."; if (File.Exists(ProfileArchive())) prompt += "\n\nReinstalling will restore the bundled game resources and keep your settings and maps."; if (MessageBox.Show(prompt, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0; }
            // Extraction returns before profile data or shortcuts are touched. A shortcut failure
            // only warns, and the installed files stay in place.
            Install(root); if (extract) return 0; RestoreBundledResources(); string executable = Path.Combine(root, "EvoLight.exe"); try { Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), executable); Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), executable); } catch (Exception ex) { MessageBox.Show("EvoLight is installed at " + executable + ".\n\nWindows could not create a shortcut. " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            if (MessageBox.Show("EvoLight is ready. Open the game now?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { ProcessStartInfo start = new ProcessStartInfo(executable); start.WorkingDirectory = root; Process.Start(start); }
            return 0;
        } catch (Exception ex) { if (!extract) MessageBox.Show("Installation could not finish. Close any running EvoLight test client and try again.\n\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
    /// <summary>
    /// The path is under roaming AppData and is keyed by InstallerProfile.Name.
    /// </summary>
    static string ProfileArchive() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OTClientV8", InstallerProfile.Name, "data.zip"); }
    static void RestoreBundledResources() {
        string archive = ProfileArchive(); if (!File.Exists(archive)) return;
        string data = Path.GetDirectoryName(archive), backup = Path.Combine(data, "data.zip.before-reinstall");
        // The check covers the profile folder, its data folder, the archive and the backup, and
        // rejects any of them that already exists as a reparse point.
        foreach (string path in new[] { Path.GetDirectoryName(data), data, archive, backup }) if ((Directory.Exists(path) || File.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("A profile resource path is a link: " + path);
        // With an existing backup, the archive replaces it and no third copy is kept, so only the
        // latest pre-reinstall archive survives. Either way, data.zip is gone from its original
        // path afterwards.
        if (File.Exists(backup)) File.Replace(archive, backup, null);
        else File.Move(archive, backup);
    }
    /// <summary>
    /// Both the desktop and Start-menu Programs folders get a shortcut named Title plus ".lnk",
    /// created through the WScript.Shell COM object.
    /// </summary>
    static void Shortcut(string folder, string executable) { Directory.CreateDirectory(folder); dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)); dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, Title + ".lnk")); shortcut.TargetPath = executable; shortcut.WorkingDirectory = Path.GetDirectoryName(executable); shortcut.IconLocation = executable + ",0"; shortcut.Description = "Play EvoLight"; shortcut.Save(); }
    static void Install(string root) {
        Directory.CreateDirectory(root); if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("The install folder is a link.");
        // FileShare.None stops a second installer from opening the lock while this one runs, and
        // DeleteOnClose removes the lock file on dispose.
        using (FileStream installerLock = new FileStream(Path.Combine(root, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose)) {
        // Staging inside root keeps the later moves and replaces on the same volume. partial
        // records the placed names in order for rollback.
        string staging = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging); var partial = new System.Collections.Generic.List<string>(); bool rollbackIncomplete = false;
        try {
            var expected = new System.Collections.Generic.HashSet<string>(Names, StringComparer.Ordinal);
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvoLight.Payload"))
            using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                // Remove fails for a name outside Names or a repeated entry, so each expected file
                // is written exactly once.
                foreach (ZipArchiveEntry entry in zip.Entries) { if (!expected.Remove(entry.FullName)) throw new InvalidDataException("Unexpected installer content."); using (FileStream output = new FileStream(Path.Combine(staging, entry.FullName), FileMode.CreateNew)) using (Stream content = entry.Open()) { content.CopyTo(output); if (output.Length != entry.Length) throw new InvalidDataException("Incomplete installer content."); } }
            }
            // Any name left in the set was absent from the payload.
            if (expected.Count != 0) throw new InvalidDataException("Incomplete installer.");
            foreach (string name in Names) {
                string destination = Path.Combine(root, name);
                // The displaced old file is kept in staging as name.previous, which the rollback
                // restores.
                if (File.Exists(destination)) { if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("A client file is a link: " + name); File.Replace(Path.Combine(staging, name), destination, Path.Combine(staging, name + ".previous")); }
                else File.Move(Path.Combine(staging, name), destination);
                partial.Add(name);
            }
        } catch {
            // Rollback walks in reverse. It puts back the .previous copy, or deletes a file that
            // had no predecessor, and records any failure.
            for (int i = partial.Count - 1; i >= 0; i--) { string name = partial[i]; string backup = Path.Combine(staging, name + ".previous"), destination = Path.Combine(root, name); try { if (File.Exists(backup)) File.Replace(backup, destination, null); else File.Delete(destination); } catch { rollbackIncomplete = true; } }
            throw;
        } finally {
            // After a failed rollback, staging is left in place so the .previous backups survive.
            if (!rollbackIncomplete) { foreach (string name in Names) { File.Delete(Path.Combine(staging, name)); File.Delete(Path.Combine(staging, name + ".previous")); } Directory.Delete(staging); }
        }
        }
    }
}
