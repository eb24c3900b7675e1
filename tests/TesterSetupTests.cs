/*
 * Exercises the TesterSetup assembly by reflection on its private static members, and once by
 * running it under mono as a separate process. Each test instance gets its own temporary folder,
 * which Dispose deletes, and Profile redirects XDG_CONFIG_HOME into that folder so profile files
 * land there too. The tests check extraction into an empty folder only, that a reinstall keeps
 * user files and sets the profile archive aside, and that symbolic links are refused with nothing
 * changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
public class TesterSetupTests : IDisposable {
    static readonly Type Setup = Assembly.Load("TesterSetup").GetType("TesterSetup");
    /// <summary>
    /// The tests treat this private list as the exact set of client files that extract and install
    /// write.
    /// </summary>
    static readonly string[] Names = (string[])Setup.GetField("Names", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(temp, true); }
    /// <summary>
    /// Exceptions from the invoked method arrive wrapped in TargetInvocationException, so callers
    /// check InnerException.
    /// </summary>
    static object Call(string method, params object[] args) { return Setup.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
    static int Run(string file, string args) { using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) { process.WaitForExit(); return process.ExitCode; } }
    /// <summary>
    /// Relies on the ln command, so these tests need a Unix-like system.
    /// </summary>
    static void Link(string target, string link) { Assert.Equal(0, Run("ln", "-s \"" + target + "\" \"" + link + "\"")); }
    /// <summary>
    /// Names are sorted ordinally so the comparisons do not depend on enumeration order or culture.
    /// </summary>
    static string[] Entries(string folder) { return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray(); }
    /// <summary>
    /// Only sets the variable and builds the path; callers create the folder or link themselves.
    /// </summary>
    string Profile() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config")); return Path.Combine(temp, "config", "OTClientV8", "evolighttest3"); }

    [Fact] public void ExtractWritesTheNineClientFilesOnlyIntoAnEmptyFolder() {
        string exe = "\"" + Setup.Assembly.Location + "\"", folder = Path.Combine(temp, "client");
        Assert.Equal(0, Run("mono", exe + " /extract \"" + folder + "\""));
        Assert.Equal(Names.OrderBy(n => n, StringComparer.Ordinal), Entries(folder));
        File.WriteAllText(Path.Combine(folder, "LICENSE.txt"), "mine");
        // A second extract into the now non-empty folder must fail with exit code 1 and leave the
        // user's file untouched.
        Assert.Equal(1, Run("mono", exe + " /extract \"" + folder + "\""));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "LICENSE.txt")));
        // /install with no folder argument is expected to exit with 2.
        Assert.Equal(2, Run("mono", exe + " /install"));
    }

    [Fact] public void ReinstallRestoresClientFilesAndSetsTheProfileArchiveAside() {
        string root = Path.Combine(temp, "root"), profile = Directory.CreateDirectory(Profile()).FullName, license = Path.Combine(root, "LICENSE.txt");
        Call("Install", root); string bundled = File.ReadAllText(license);
        File.WriteAllText(license, "changed"); File.WriteAllText(Path.Combine(root, "notes.txt"), "user");
        File.WriteAllText(Path.Combine(profile, "data.zip"), "resources"); File.WriteAllText(Path.Combine(profile, "data.zip.before-reinstall"), "older"); File.WriteAllText(Path.Combine(profile, "settings.otml"), "settings");
        // Expected result: the bundled license comes back, notes.txt stays, data.zip replaces the
        // older set-aside copy, and settings.otml is left alone.
        Call("Install", root); Call("RestoreBundledResources");
        Assert.Equal(bundled, File.ReadAllText(license));
        Assert.Equal(Names.Concat(new[] { "notes.txt" }).OrderBy(n => n, StringComparer.Ordinal), Entries(root));
        Assert.Equal(new[] { "data.zip.before-reinstall", "settings.otml" }, Entries(profile));
        Assert.Equal("resources", File.ReadAllText(Path.Combine(profile, "data.zip.before-reinstall")));
    }

    [Fact] public void LinksAreRefusedAndNothingIsLeftChanged() {
        string root = Path.Combine(temp, "root"), game = Path.Combine(root, "EvoLight.exe"), elsewhere = Directory.CreateDirectory(Path.Combine(temp, "elsewhere")).FullName;
        Call("Install", root); File.WriteAllText(game, "earlier");
        // data.zip becomes a dangling link into the other folder, where no such file exists.
        File.Delete(Path.Combine(root, "data.zip")); Link(Path.Combine(elsewhere, "data.zip"), Path.Combine(root, "data.zip"));
        Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => Call("Install", root)).InnerException);
        // The unchanged game file shows the link was refused before anything was written.
        Assert.Equal("earlier", File.ReadAllText(game));
        // This time the profile folder itself is a link.
        string profile = Profile(); Directory.CreateDirectory(Path.GetDirectoryName(profile)); Link(elsewhere, profile);
        File.WriteAllText(Path.Combine(elsewhere, "data.zip"), "resources");
        Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => Call("RestoreBundledResources")).InnerException);
        // The linked archive was neither renamed nor moved.
        Assert.Equal(new[] { "data.zip" }, Entries(elsewhere));
    }
}
