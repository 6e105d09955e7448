/*
 * Runs the installer's Main in-process, once or twice per test, and answers each modal message box
 * it shows. Each test gets a fresh temp home, with the XDG data and desktop variables and the
 * current directory pointed into it. A WinForms timer records each box's caption and text, then
 * closes it with a chosen answer. The tests then check the installed files, the shortcuts saved as
 * Name=value lines, the Node.js warning under different PATH values, and the error dialog on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Runs Main of Program.exe as built, in a fresh temp home, answering each message box it shows.
public class InstallerTests : IDisposable {
    static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels above the test output directory. This folder holds the expected package files
    /// under pkg, and the node the check finds once it is on PATH.
    /// </summary>
    static readonly string stubs = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "stubs"));
    readonly string home = Path.Combine(Path.GetTempPath(), "costintel-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the directory before it
    /// is changed to home.
    /// </summary>
    readonly string originalDir = Environment.CurrentDirectory;
    readonly string originalPath = Environment.GetEnvironmentVariable("PATH");
    readonly string desktop;

    public InstallerTests() {
        desktop = Path.Combine(home, "Desktop");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        // The test expects a "CostIntel Industrial" shortcut folder directly under home, which is
        // where relative paths now resolve.
        Environment.CurrentDirectory = home;
    }

    public void Dispose() {
        Environment.CurrentDirectory = originalDir;
        Environment.SetEnvironmentVariable("PATH", originalPath);
        Directory.Delete(home, true);
    }

    // Each message box shown, as its caption and its text.
    static List<string[]> Run(DialogResult answer) {
        var shown = new List<string[]>();
        // A Forms timer ticks through the message loop that a modal box runs, so it fires while
        // Main is blocked showing one.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) => {
            if (Application.OpenForms.Count == 0) return;
            Form box = Application.OpenForms[0];
            // Skips a box that was already answered, so each showing is recorded once.
            if (box.DialogResult != DialogResult.None) return;
            var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            shown.Add(new[] { box.Text, (string)text.GetValue(box) });
            // Setting DialogResult on a modal form closes it, and ShowDialog returns this value.
            box.DialogResult = answer;
        };
        timer.Start();
        try {
            // Main is invoked with no arguments. Any exception it throws arrives wrapped in a
            // TargetInvocationException.
            Assembly.LoadFrom(Path.Combine(baseDir, "Program.exe")).EntryPoint.Invoke(null, null);
        } finally {
            timer.Dispose();
        }
        return shown;
    }

    [Fact]
    public void InstallsFilesAndShortcutsAndOverwritesOnSecondRun() {
        // The desktop must exist for the shortcut to save. The failure test leaves it missing.
        Directory.CreateDirectory(desktop);
        string installDir = Path.Combine(home, "data", "Programs", "CostIntel Industrial");
        string bat = Path.Combine(installDir, "iniciar-costintel.bat");
        for (int run = 0; run < 2; run++) {
            var shown = Run(DialogResult.No);
            Assert.Single(shown);
            Assert.Contains("Instalacao concluida", shown[0][0]);
            Assert.Equal(File.ReadAllText(Path.Combine(stubs, "pkg", "iniciar-costintel.bat")), File.ReadAllText(bat));
            Assert.True(File.Exists(Path.Combine(installDir, "costintel.ico")));
            foreach (var lnk in new[] { desktop, Path.Combine(home, "CostIntel Industrial") }) {
                string shortcut = File.ReadAllText(Path.Combine(lnk, "CostIntel Industrial.lnk"));
                Assert.Matches(@"TargetPath=.*iniciar-costintel\.bat", shortcut);
                Assert.Matches(@"IconLocation=.*costintel\.ico,0", shortcut);
            }
            // Changes the .bat so that the second run must overwrite it.
            File.WriteAllText(bat, "left by an earlier install");
        }
    }

    [Fact]
    public void NodeCheckWarnsOnlyWhenNodeIsNotOnPath() {
        Directory.CreateDirectory(desktop);
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + originalPath);
        Assert.DoesNotContain("AVISO", Run(DialogResult.No)[0][1]);
        Environment.SetEnvironmentVariable("PATH", stubs);
        Assert.Contains("AVISO: Node.js nao foi detectado", Run(DialogResult.No)[0][1]);
    }

    [Fact]
    public void FailureShowsErrorDialogWithMessageAndStackTrace() {
        // No desktop directory was created, so saving the desktop shortcut throws.
        var shown = Run(DialogResult.OK);
        Assert.Single(shown);
        Assert.Contains("Erro", shown[0][0]);
        Assert.Contains("Falha ao criar atalho " + Path.Combine(desktop, "CostIntel Industrial.lnk"), shown[0][1]);
        Assert.Contains("at Program.Main", shown[0][1]);
        // A locked file stops the extraction; the temporary package copy is still deleted.
        int tempZips = Directory.GetFiles(Path.GetTempPath(), "costintel_pkg_*.zip").Length;
        // FileShare.None keeps the .bat from the first run locked, so the second run cannot
        // extract over it.
        using (File.Open(Path.Combine(home, "data", "Programs", "CostIntel Industrial", "iniciar-costintel.bat"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Contains("iniciar-costintel.bat", Run(DialogResult.OK)[0][1]);
        Assert.Equal(tempZips, Directory.GetFiles(Path.GetTempPath(), "costintel_pkg_*.zip").Length);
    }
}
