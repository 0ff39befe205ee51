/*
 * Drives the built bridge end to end: each fact makes a case folder with Case, starts the bridge
 * through Run or RunBridge with HOME, the Mono registry path, TMPDIR and a log path redirected
 * into that folder, then checks the exit code, the installed files and lines in puente.log. The
 * installed program appends its launch arguments to talrivan-arranques.txt, which AssertRestarted
 * polls to confirm the restart. Where a dialog is expected, RunBridge dismisses it through
 * xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the built bridge under Mono, each case in its own HOME, machine registry, temp folder and log.
public sealed class BootstrapTests : IDisposable {
    private const string ProgramName = "TALRIVAN Acomodador DTF Pro.exe";
    private const string BridgeName = "TALRIVAN-Acomodador-DTF-Pro-Setup-1.32.50.exe";
    private static readonly string BuiltBridge = Path.Combine(AppContext.BaseDirectory, BridgeName);
    /// <summary>
    /// xUnit makes a new instance for each fact, so each fact gets its own work folder, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("talrivan-pruebas-").FullName;

    public void Dispose() {
        Directory.Delete(work, true);
    }

    [Fact]
    public void UpdatesTestFolderVerifiesAndRestarts() {
        // A non-null folder reaches the bridge as TALRIVAN_BOOTSTRAP_TEST_INSTALL_DIR, and dialog
        // false makes RunBridge fail if any TALRIVAN window shows up.
        string root = Case("prueba"), folder = Path.Combine(root, "instalada");
        Assert.Equal(0, Run(root, folder, false));
        Assert.Equal("1.32.50", File.ReadAllText(Path.Combine(folder, "talrivan-version.txt")));
        AssertRestarted(folder);
        Assert.Contains("La versión 1.32.50 quedó instalada y verificada.", Log(root));
        // Scratch folders named TALRIVAN-puente-* under the redirected TMPDIR must be gone once
        // the bridge exits.
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "tmp"), "TALRIVAN-puente-*"));
    }

    [Fact]
    public void FreshInstallRunsInstallerWithCallerArguments() {
        string root = Case("nueva"), folder = Path.Combine(root, "carpeta nueva");
        // /D= comes last and unquoted, with a space in the folder name, which the installer takes
        // as the rest of the line.
        Assert.Equal(0, Run(root, null, false, "/S", "/D=" + folder));
        Assert.True(File.Exists(Path.Combine(folder, ProgramName)));
        Assert.Contains("No hay instalación anterior", Log(root));
    }

    [Fact]
    public void FindsInstallationThroughRegistryAndDirectoryArgument() {
        // The installer's default per-user folder; with HOME redirected, LocalApplicationData
        // resolves to home/.local/share.
        string root = Case("buscar"), installed = Path.Combine(root, "home", ".local", "share", "Programs", "TALRIVAN Acomodador DTF Pro");
        // The first run installs into the default folder and records it as InstallLocation under
        // HKCU, so the second run must find it through the registry.
        Assert.Equal(0, Run(root, null, false));
        Assert.Equal(0, Run(root, null, false, "--talrivan-auto-update"));
        Assert.Contains("Instalación detectada en " + installed + ".", Log(root));
        AssertRestarted(installed);

        string other = Path.Combine(root, "otra carpeta");
        Directory.CreateDirectory(other);
        // An existing folder given with /D= is taken over the location found in the registry.
        Assert.Equal(0, Run(root, null, false, "--talrivan-auto-update", "/D=" + other));
        AssertRestarted(other);
    }

    [Fact]
    public void UninstallEntryIsFoundByDisplayName() {
        // Each row pairs an uninstall value name with a format that embeds the folder, so each
        // value form must lead the bridge back to that folder.
        string[][] entries = {
            new[] { "InstallLocation", "{0}" },
            new[] { "DisplayIcon", "\"{0}/" + ProgramName + "\",0" },
            new[] { "UninstallString", "\"{0}/Desinstalar TALRIVAN.exe\" /S" }
        };
        foreach (string[] entry in entries) {
            string root = Case(entry[0]), folder = Path.Combine(root, "antigua");
            Directory.CreateDirectory(folder);
            // Only an empty program file exists beforehand, so the restart trace has to come from
            // the program the update copies in.
            File.WriteAllText(Path.Combine(folder, ProgramName), "");
            // The key is written straight into the folder layout Mono's registry reads for
            // CurrentUser under the redirected HOME.
            string key = Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "talrivan-antiguo");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">TALRIVAN Acomodador DTF Pro 1.31</value>"
                + "<value name=\"" + entry[0] + "\" type=\"string\">" + string.Format(entry[1], folder) + "</value></values>");
            Assert.Equal(0, Run(root, null, false, "--talrivan-auto-update"));
            AssertRestarted(folder);
        }
    }

    [Fact]
    public void UpdatedArgumentSkipsRestart() {
        string root = Case("sin-reinicio");
        // With --updated the bridge still installs and verifies, but the log must lack the restart
        // line.
        Assert.Equal(0, Run(root, Path.Combine(root, "instalada"), false, "--updated"));
        Assert.Contains("quedó instalada y verificada", Log(root));
        Assert.DoesNotContain("Aplicación reiniciada", Log(root));
    }

    [Fact]
    public void UpdatePackageWithoutInstallationStops() {
        string root = Case("paquete");
        // No installation exists and the run expects a dialog, exit code 1, and no default install
        // folder afterwards.
        Assert.Equal(1, Run(root, null, true, "--talrivan-auto-update"));
        Assert.Contains("No se encontró la instalación existente", Log(root));
        Assert.False(Directory.Exists(Path.Combine(root, "home", ".local", "share", "Programs")));

        // A copy of the bridge started from inside the temporary folder, with no arguments, must
        // be refused the same way.
        string package = Path.Combine(root, "tmp", BridgeName);
        File.Copy(BuiltBridge, package);
        Assert.Equal(1, RunBridge(package, root, null, true));
        Assert.False(Directory.Exists(Path.Combine(root, "home", ".local", "share", "Programs")));
    }

    [Fact]
    public void InstallerFailureIsReported() {
        string root = Case("fallo"), blocked = Path.Combine(root, "ocupada");
        // A plain file at the install path makes the installer's CreateDirectory throw, so it
        // exits with 2 and the bridge exits with 1.
        File.WriteAllText(blocked, "");
        Assert.Equal(1, Run(root, blocked, true));
        Assert.Contains("El instalador terminó con el código", Log(root));
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "tmp"), "TALRIVAN-puente-*"));
    }

    [Fact]
    public void DifferentInstalledVersionIsRefused() {
        string root = Case("version"), folder = Path.Combine(root, "instalada");
        Directory.CreateDirectory(folder);
        // Linked to /dev/null, the version file reads back empty even after the installer writes
        // to it, so verification finds a different version.
        File.CreateSymbolicLink(Path.Combine(folder, "talrivan-version.txt"), "/dev/null");
        Assert.Equal(1, Run(root, folder, true));
        Assert.Contains("la versión encontrada sigue siendo", Log(root));
    }

    private string Case(string name) {
        string root = Path.Combine(work, name);
        Directory.CreateDirectory(Path.Combine(root, "tmp"));
        return root;
    }

    private static string Log(string root) {
        return File.ReadAllText(Path.Combine(root, "puente.log"));
    }

    private static void AssertRestarted(string folder) {
        string trace = Path.Combine(folder, "talrivan-arranques.txt");
        string text = "";
        // Up to 100 polls at 100 ms, about ten seconds, until the trace ends with a newline, since
        // Run waits only for the bridge and not for the program it restarts.
        for (int i = 0; i < 100 && !text.EndsWith("\n"); i++) {
            Thread.Sleep(100);
            if (File.Exists(trace)) text = File.ReadAllText(trace);
        }
        // Exactly one launch, carrying only --updated, is accepted; a second launch would add a
        // line and fail the check.
        Assert.Equal("--updated", text.Trim());
    }

    private static int Run(string root, string installDirectory, bool dialog, params string[] args) {
        return RunBridge(BuiltBridge, root, installDirectory, dialog, args);
    }

    // Starts the bridge; where a dialog is expected, waits for it and closes it with Return as a user would.
    private static int RunBridge(string bridge, string root, string installDirectory, bool dialog, params string[] args) {
        ProcessStartInfo info = new ProcessStartInfo("mono");
        info.ArgumentList.Add(bridge);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Path.Combine(root, "home");
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registro");
        info.Environment["TMPDIR"] = Path.Combine(root, "tmp");
        info.Environment["TALRIVAN_BOOTSTRAP_TEST_LOG"] = Path.Combine(root, "puente.log");
        // Removed first so that a value inherited from the test runner cannot reach the cases that
        // pass null.
        info.Environment.Remove("TALRIVAN_BOOTSTRAP_TEST_INSTALL_DIR");
        if (installDirectory != null) info.Environment["TALRIVAN_BOOTSTRAP_TEST_INSTALL_DIR"] = installDirectory;
        using (Process process = Process.Start(info)) {
            bool shown = false;
            // Each 500 ms wait that times out searches for a TALRIVAN window and presses Return on
            // the first match, for up to 120 tries, about a minute.
            for (int i = 0; dialog && i < 120 && !process.WaitForExit(500); i++) {
                string window = Xdotool("search", "--name", "TALRIVAN");
                if (window.Length == 0) continue;
                shown = true;
                Xdotool("key", "--window", window.Split('\n')[0], "Return");
            }
            // After the dialog loop, or right away when no dialog is expected, the bridge gets 60
            // seconds before its whole process tree is killed.
            if (!process.WaitForExit(60000)) {
                process.Kill(true);
                throw new TimeoutException("El puente no terminó.");
            }
            // A window seen when none was expected, or none seen when one was, fails the test.
            Assert.Equal(dialog, shown);
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns xdotool's trimmed standard output, which is empty when the search matches no window.
    /// </summary>
    private static string Xdotool(params string[] args) {
        ProcessStartInfo info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using (Process process = Process.Start(info)) {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }
}
