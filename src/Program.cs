/*
 * Installs a packaged app for the current user: copies a zip embedded in this assembly to a temp
 * file, unpacks it into a per-user folder, and deletes the temp file. It then adds Desktop and
 * Start Menu shortcuts to the app's batch launcher, checks whether Node.js is on the PATH, and
 * offers to start the app. Any failure along the way ends in one error dialog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;

static class Program {
    [STAThread]
    static void Main() {
        // Under LocalAppData, so the install is per user and goes to the same place on every run.
        string installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs\\CostIntel Industrial"
        );

        try {
            System.IO.Directory.CreateDirectory(installDir);
            // Extract embedded pkg.zip
            // The GUID suffix gives each run its own temp file, so a leftover or parallel run
            // cannot clash.
            string tempZip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "costintel_pkg_" + System.Guid.NewGuid().ToString("N") + ".zip");

            // Look for the package resource by suffix and fall back to the
            // first manifest resource if none matches.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string resName = null;
            foreach (var n in asm.GetManifestResourceNames()) {
                if (n.EndsWith("pkg.zip", System.StringComparison.OrdinalIgnoreCase)) { resName = n; break; }
            }
            // If no name ends in pkg.zip, the first listed resource is taken whatever it holds; it
            // only throws below when the assembly has no resources at all.
            if (resName == null) {
                var any = asm.GetManifestResourceNames();
                if (any.Length > 0) resName = any[0];
            }
            if (resName == null) throw new System.Exception("Recurso pkg.zip nao encontrado no instalador.");
            try {
                using (var s = asm.GetManifestResourceStream(resName))
                using (var fs = System.IO.File.Create(tempZip)) {
                    s.CopyTo(fs);
                }
                // Extract
                using (var archive = ZipFile.OpenRead(tempZip)) {
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        // Zip names use '/' separators, so they are converted before being joined
                        // onto the install folder.
                        string dest = System.IO.Path.Combine(installDir, entry.FullName.Replace('/', System.IO.Path.DirectorySeparatorChar));
                        // Entries whose name ends in a separator are directories with no content,
                        // so only the folder is made.
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) {
                            System.IO.Directory.CreateDirectory(dest);
                        } else {
                            string parent = System.IO.Path.GetDirectoryName(dest);
                            // Archives need not list parent directories before their files, so
                            // each file's folder is created on demand.
                            if (!string.IsNullOrEmpty(parent)) System.IO.Directory.CreateDirectory(parent);
                            // Overwrite is on, so running the installer again replaces existing
                            // files.
                            entry.ExtractToFile(dest, true);
                        }
                    }
                }
            } finally {
                // Runs whether or not extraction succeeded, so the temp copy does not linger; an
                // extraction error still reaches the outer handler.
                System.IO.File.Delete(tempZip);
            }

            // Create shortcuts
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CostIntel Industrial.lnk"),
                           Path.Combine(installDir, "iniciar-costintel.bat"),
                           installDir,
                           Path.Combine(installDir, "costintel.ico"));

            // Start Menu shortcut
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string programsDir = Path.Combine(startMenu, "CostIntel Industrial");
            // Does nothing if the Start Menu folder already exists, so reinstalling is fine.
            Directory.CreateDirectory(programsDir);
            CreateShortcut(Path.Combine(programsDir, "CostIntel Industrial.lnk"),
                           Path.Combine(installDir, "iniciar-costintel.bat"),
                           installDir,
                           Path.Combine(installDir, "costintel.ico"));

            // Preflight: check for Node.js
            bool nodeOk = false;
            // Any failure here only leaves nodeOk false and shows the warning; it never stops the
            // install.
            try {
                var psi = new ProcessStartInfo("where", "node");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                var p = Process.Start(psi);
                // If "where" has not exited after 1.5 s, reading ExitCode throws, and the catch
                // treats Node.js as missing.
                p.WaitForExit(1500);
                nodeOk = p.ExitCode == 0;
            } catch {}

            string msg = "CostIntel Industrial instalado em:\n" + installDir + "\n\nAtalho criado na Area de Trabalho e no Menu Iniciar.";
            if (!nodeOk) msg += "\n\nAVISO: Node.js nao foi detectado. Instale o Node.js LTS em https://nodejs.org antes de iniciar o app.\n(Algumas instalacoes tentam via winget automaticamente quando voce roda o atalho.)";
            msg += "\n\nDeseja iniciar o CostIntel agora?";

            DialogResult result = MessageBox.Show(msg, "CostIntel Industrial — Instalacao concluida",
                MessageBoxButtons.YesNo, nodeOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // The batch file is started through the shell and not waited on, so the installer ends
            // while the app runs.
            if (result == DialogResult.Yes) {
                var psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(installDir, "iniciar-costintel.bat");
                psi.WorkingDirectory = installDir;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
        } catch (Exception ex) {
            // Nothing extracted or created is removed on failure, so a partial install can remain.
            MessageBox.Show("Falha na instalacao:\n" + ex.Message + "\n\n" + ex.StackTrace,
                "CostIntel Industrial — Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds a .lnk through the WScript.Shell automation object using late-bound dynamic calls, so
    /// no interop assembly is needed.
    /// </summary>
    static void CreateShortcut(string lnkPath, string targetPath, string workDir, string iconPath) {
        try {
            Type shellType;
            // Mono has no COM and throws here, so the stand-in stubs/WshShell.cs takes its place.
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); }
            catch (NotImplementedException) { shellType = Type.GetType("WshShell"); }
            // If neither lookup finds a type, shellType is null and this throws; the error is
            // wrapped below.
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = targetPath;
            sc.WorkingDirectory = workDir;
            // The ",0" index picks the first icon in the .ico file.
            sc.IconLocation = iconPath + ",0";
            sc.WindowStyle = 7; // minimized
            sc.Description = "CostIntel Industrial - Sistema de Custos";
            sc.Save();
        } catch (System.Exception ex) {
            // Keeps the original error as the inner exception. Main catches it, so a failed
            // Desktop shortcut also skips the Start Menu shortcut, the Node check and the launch
            // prompt.
            throw new System.Exception("Falha ao criar atalho " + lnkPath + ": " + ex.Message, ex);
        }
    }
}
