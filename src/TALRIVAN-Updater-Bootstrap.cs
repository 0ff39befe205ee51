/*
 * Extracts an installer stored as a manifest resource into a new temporary folder for each run,
 * looks for an existing installation, and then runs that installer. If nothing is found, it runs
 * as the normal wizard. If an installation is found, it runs silently against that folder with the
 * matching scope and elevation. The lookup tries these sources in order: an environment-variable
 * override, a /D= argument, a running process with the expected executable name, and finally
 * registry product and Uninstall keys in both 64-bit and 32-bit views. After a silent run it
 * checks the exit code and the installed version, then relaunches the application with --updated
 * unless this run already carried that flag. Every step is appended to a log, failures end in a
 * message box and exit code 1, and the temporary folder is deleted on every path out of Main.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// Compact update bridge. Its only job is to extract the embedded installer
// and ask Windows to run it. It removes its temporary files.
internal static class UpgradeBootstrap {
    private const string Version = "1.32.50";
    private const string ProductName = "TALRIVAN Acomodador DTF Pro";
    private const string ProductRegistryKey = @"Software\a2e9cd9a-4a92-5661-afba-c354d387d784";
    private const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\a2e9cd9a-4a92-5661-afba-c354d387d784";
    private const string ExecutableName = ProductName + ".exe";
    private const string EmbeddedSetupName = "TALRIVAN.Setup.exe";

    /// <summary>
    /// Windows Forms UI, here the error message box, is meant to run on a single-threaded apartment
    /// thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        // A GUID in "N" format (32 hex digits, no hyphens) makes the folder unique per run, so the
        // CreateNew open in ExtractSetup cannot collide with a file left by an earlier run.
        string root = Path.Combine(Path.GetTempPath(), "TALRIVAN-puente-" + Guid.NewGuid().ToString("N"));
        // An environment variable can redirect the log; otherwise it goes to a folder named after
        // the product under local application data.
        string log = Environment.GetEnvironmentVariable("TALRIVAN_BOOTSTRAP_TEST_LOG");
        if (string.IsNullOrWhiteSpace(log)) {
            log = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductName,
                "actualizador-puente.log");
        }
        try {
            Directory.CreateDirectory(root);
            // The log folder is created before the first Log call because Log swallows write
            // errors, so without it every entry would be lost silently.
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            Log(log, "Inicio del instalador puente " + Version + ".");
            bool restart = HasArgument(args, "--updated");
            // --updated also counts as an update, as does being started from the temp folder under
            // the setup file name, so these runs never fall back to the wizard.
            bool updatePackage = HasArgument(args, "--talrivan-auto-update") || restart || IsLegacyUpdatePackage();

            // The installer is extracted before the scope decision, so both the wizard path and
            // the silent path use the same extracted file.
            Installation existing = FindInstallation(args);
            string installer = Path.Combine(root, "TALRIVAN-Acomodador-DTF-Pro-Setup-" + Version + ".exe");
            ExtractSetup(installer);

            if (existing == null) {
                // In update mode a missing installation is an error rather than a fresh install,
                // so an update cannot create a second copy in a default folder.
                if (updatePackage) {
                    throw new InvalidOperationException(
                        "No se encontró la instalación existente. La actualización se detuvo para no abrir un asistente ni instalar otra copia en una carpeta diferente.");
                }
                Log(log, "No hay instalación anterior; se abre el asistente normal.");
                // A fresh install forwards the caller's arguments re-quoted by JoinArguments and
                // never requests elevation itself.
                return RunInstaller(installer, JoinArguments(args), false, log);
            }

            string executable = Path.Combine(existing.Directory, ExecutableName);
            Log(log, "Instalación detectada en " + existing.Directory + ".");
            Log(log, "La instancia anterior será cerrada por el instalador elevado.");

            string scope = existing.AllUsers ? "/allusers" : "/currentuser";
            // Example: "--updated /S /allusers /D=C:\Program Files\App". The directory stays
            // unquoted and last, which is the same layout GetDirectoryArgument expects when it
            // rejoins trailing tokens.
            string innerArguments = "--updated /S " + scope + " /D=" + existing.Directory;
            // Elevation is requested only for an all-users installation; a current-user
            // installation runs unelevated.
            int code = RunInstaller(installer, innerArguments, existing.AllUsers, log);
            if (code != 0) throw new InvalidOperationException("El instalador terminó con el código " + code + ".");
            // A zero exit code alone is not accepted; the files on disk must also report the new
            // version.
            VerifyInstalledVersion(executable);
            Log(log, "La versión " + Version + " quedó instalada y verificada.");

            // A run that already received --updated does not start a new instance, so the
            // application is not launched twice.
            if (!restart) {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = executable;
                info.Arguments = "--updated";
                info.WorkingDirectory = existing.Directory;
                info.UseShellExecute = true;
                Process.Start(info);
                Log(log, "Aplicación reiniciada desde la ruta actualizada.");
            }
            return 0;
        } catch (Exception exception) {
            Log(log, "ERROR: " + exception);
            MessageBox.Show("No se pudo completar la actualización de TALRIVAN.\r\n\r\n" + exception.Message + "\r\n\r\nRegistro: " + log,
                "Actualización de TALRIVAN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally {
            // Cleanup errors are swallowed so they cannot replace the return value or the
            // exception already being handled.
            try { Directory.Delete(root, true); } catch {}
        }
    }

    /// <summary>
    /// When the override variable is set, it wins and forces current-user scope. Example for a /D=
    /// folder that exists: if the registry shows a current-user install, AllUsers is false; with no
    /// registry entry at all, it defaults to true, which means machine scope and elevation.
    /// </summary>
    private static Installation FindInstallation(string[] args) {
        string test = Environment.GetEnvironmentVariable("TALRIVAN_BOOTSTRAP_TEST_INSTALL_DIR");
        if (!string.IsNullOrWhiteSpace(test)) {
            return new Installation { Directory = Path.GetFullPath(test), AllUsers = false };
        }

        string argDirectory = GetDirectoryArgument(args);
        if (!string.IsNullOrWhiteSpace(argDirectory) && Directory.Exists(argDirectory)) {
            Installation knownScope = FindRegisteredInstallation();
            return new Installation {
                Directory = Path.GetFullPath(argDirectory),
                AllUsers = knownScope == null || knownScope.AllUsers
            };
        }

        Installation running = FindRunningInstallation();
        if (running != null) return running;
        return FindRegisteredInstallation();
    }

    private static Installation FindRegisteredInstallation() {
        // A 64-bit OS checks the 64-bit view first and then the 32-bit view. Within each view the
        // order is: machine product key, user product key, machine Uninstall scan, user Uninstall
        // scan. The first hit wins.
        foreach (RegistryView view in (Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Default })) {
            Installation machine = ReadInstallation(RegistryHive.LocalMachine, view, true);
            if (machine != null) return machine;
            Installation user = ReadInstallation(RegistryHive.CurrentUser, view, false);
            if (user != null) return user;
            machine = ScanUninstallRegistry(RegistryHive.LocalMachine, view, true);
            if (machine != null) return machine;
            user = ScanUninstallRegistry(RegistryHive.CurrentUser, view, false);
            if (user != null) return user;
        }
        return null;
    }

    /// <summary>
    /// Accepts the first Uninstall entry whose DisplayName starts with the product name, ignoring
    /// case. The directory comes from InstallLocation, then DisplayIcon, then UninstallString.
    /// Access and I/O errors make the hive count as having no match.
    /// </summary>
    private static Installation ScanUninstallRegistry(RegistryHive hive, RegistryView view, bool allUsers) {
        try {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false)) {
                if (uninstall == null) return null;
                foreach (string name in uninstall.GetSubKeyNames()) {
                    using (RegistryKey key = uninstall.OpenSubKey(name, false)) {
                        if (key == null) continue;
                        string displayName = key.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName) || !displayName.StartsWith(ProductName, StringComparison.OrdinalIgnoreCase)) continue;
                        string directory = key.GetValue("InstallLocation") as string;
                        if (string.IsNullOrWhiteSpace(directory))
                            directory = DirectoryFromExecutableString(key.GetValue("DisplayIcon") as string);
                        if (string.IsNullOrWhiteSpace(directory))
                            directory = DirectoryFromUninstallString(key.GetValue("UninstallString") as string);
                        Installation found = CreateInstallation(directory, allUsers);
                        if (found != null) return found;
                    }
                }
            }
        } catch (UnauthorizedAccessException) {
        } catch (System.Security.SecurityException) {
        } catch (IOException) {
        }
        return null;
    }

    private static Installation FindRunningInstallation() {
        foreach (Process process in Process.GetProcesses()) {
            // The using statement disposes every Process handle, including the ones skipped by
            // continue or by the empty catch.
            using (process) {
                try {
                    // Reading MainModule throws for processes of another bitness or a higher
                    // privilege level; the catch below skips those processes.
                    string executable = process.MainModule == null ? null : process.MainModule.FileName;
                    if (string.IsNullOrWhiteSpace(executable) || !string.Equals(Path.GetFileName(executable), ExecutableName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Scope is inferred from the path: under Program Files means all users,
                    // anywhere else means current user.
                    Installation found = CreateInstallation(Path.GetDirectoryName(executable), IsMachineDirectory(executable));
                    if (found != null) return found;
                } catch {
                }
            }
        }
        return null;
    }

    private static Installation ReadInstallation(RegistryHive hive, RegistryView view, bool allUsers) {
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view)) {
            // The product's own key is tried first, then InstallLocation under its Uninstall key,
            // then the folder of its UninstallString.
            string directory = ReadRegistryString(root, ProductRegistryKey, "InstallLocation");
            if (string.IsNullOrWhiteSpace(directory)) directory = ReadRegistryString(root, UninstallRegistryKey, "InstallLocation");
            if (string.IsNullOrWhiteSpace(directory)) directory = DirectoryFromUninstallString(ReadRegistryString(root, UninstallRegistryKey, "UninstallString"));
            return CreateInstallation(directory, allUsers);
        }
    }

    /// <summary>
    /// Example: " \"%ProgramFiles%\App\" " is trimmed, unquoted and expanded to C:\Program
    /// Files\App. The result is accepted only if it is rooted and the product executable exists
    /// there; otherwise null is returned.
    /// </summary>
    private static Installation CreateInstallation(string directory, bool allUsers) {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        directory = Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"'));
        if (!Path.IsPathRooted(directory)) return null;
        directory = Path.GetFullPath(directory);
        if (!File.Exists(Path.Combine(directory, ExecutableName))) return null;
        return new Installation { Directory = directory, AllUsers = allUsers };
    }

    private static string ReadRegistryString(RegistryKey root, string path, string name) {
        using (RegistryKey key = root.OpenSubKey(path, false)) return key == null ? null : key.GetValue(name) as string;
    }

    private static string DirectoryFromUninstallString(string command) {
        if (string.IsNullOrWhiteSpace(command)) return null;
        string trimmed = command.Trim();
        string executable;
        if (trimmed.StartsWith("\"")) {
            int closing = trimmed.IndexOf('"', 1);
            if (closing < 2) return null;
            executable = trimmed.Substring(1, closing - 1);
        } else {
            int extension = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (extension < 0) return null;
            executable = trimmed.Substring(0, extension + 4);
        }
        return Path.GetDirectoryName(executable);
    }

    private static string DirectoryFromExecutableString(string command) {
        if (string.IsNullOrWhiteSpace(command)) return null;
        string value = command.Trim();
        int comma = value.LastIndexOf(',');
        int icon;
        // DisplayIcon often carries an icon index, as in "C:\App\app.exe,0" or
        // "C:\App\app.exe,-101". The suffix is dropped only when the text after the last comma
        // parses as an integer, so a comma inside the path is kept.
        if (comma > 0 && int.TryParse(value.Substring(comma + 1).Trim(), out icon)) value = value.Substring(0, comma).Trim();
        value = value.Trim('"');
        return Path.GetDirectoryName(value);
    }

    private static bool IsMachineDirectory(string executable) {
        string full = Path.GetFullPath(executable);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return IsInside(full, programFiles) || IsInside(full, programFilesX86);
    }

    private static bool IsInside(string path, string directory) {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        // The trailing separator prevents prefix matches on sibling folders. Example: C:\Program
        // Files Extra\app.exe does not count as inside C:\Program Files.
        string normalized = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts as an update package when this executable sits directly or indirectly under the temp
    /// folder and its file name has the setup prefix used when extracting the installer.
    /// </summary>
    private static bool IsLegacyUpdatePackage() {
        string executable = Assembly.GetExecutingAssembly().Location;
        string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fileName = Path.GetFileName(executable);
        return executable.StartsWith(temp, StringComparison.OrdinalIgnoreCase)
            && fileName.StartsWith("TALRIVAN-Acomodador-DTF-Pro-Setup-", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetDirectoryArgument(string[] args) {
        for (int i = 0; i < args.Length; i++) {
            // Only the first /D= token is used. All later arguments are appended with single
            // spaces because a path containing spaces arrives split. Example: ["/S",
            // "/D=C:\Program", "Files\App"] gives "C:\Program Files\App".
            if (!args[i].StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) continue;
            string value = args[i].Substring(3);
            for (int next = i + 1; next < args.Length; next++) value += " " + args[next];
            return value.Trim().Trim('"');
        }
        return null;
    }

    private static bool HasArgument(string[] args, string expected) {
        foreach (string argument in args) if (string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void ExtractSetup(string destination) {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedSetupName)) {
            if (input == null) throw new InvalidOperationException("El instalador interno no está disponible.");
            // CreateNew throws if the file already exists; the unique folder from Main keeps that
            // from happening.
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
        }
        // A result under 1 MiB (1,048,576 bytes) is rejected unless the install-directory override
        // variable is set.
        if (new FileInfo(destination).Length < 1024 * 1024
            && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TALRIVAN_BOOTSTRAP_TEST_INSTALL_DIR"))) throw new InvalidOperationException("El instalador interno está incompleto.");
    }

    private static int RunInstaller(string installer, string arguments, bool elevate, string logPath) {
        Log(logPath, "Ejecutando instalador interno con destino controlado.");
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = installer;
        info.Arguments = arguments;
        info.WorkingDirectory = Path.GetDirectoryName(installer);
        // Shell execute is required for the "runas" verb. With shell execute, Process.Start may
        // return null, which is handled below. A declined elevation prompt surfaces as an
        // exception that Main logs.
        info.UseShellExecute = true;
        if (elevate && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TALRIVAN_BOOTSTRAP_TEST_INSTALL_DIR"))) info.Verb = "runas";
        using (Process process = Process.Start(info)) {
            if (process == null) throw new InvalidOperationException("Windows no pudo iniciar el instalador.");
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Polls every 250 ms, comparing the full main-module path of each process with the given
    /// executable, until no match remains. If the deadline passes first, it throws IOException. The
    /// processes from each pass are disposed in the finally block.
    /// </summary>
    private static void WaitForApplicationExit(string executable, TimeSpan timeout) {
        DateTime deadline = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < deadline) {
            bool running = false;
            Process[] processes = Process.GetProcesses();
            try {
                foreach (Process process in processes) {
                    try {
                        string candidate = process.MainModule == null ? null : process.MainModule.FileName;
                        if (!string.IsNullOrWhiteSpace(candidate) && string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) { running = true; break; }
                    } catch {
                    }
                }
            } finally {
                foreach (Process process in processes) process.Dispose();
            }
            if (!running) return;
            System.Threading.Thread.Sleep(250);
        }
        throw new IOException("El programa anterior no terminó de cerrarse.");
    }

    private static void VerifyInstalledVersion(string executable) {
        if (!File.Exists(executable)) throw new FileNotFoundException("No se encontró el programa después de instalar.", executable);
        string markerPath = Path.Combine(Path.GetDirectoryName(executable), "talrivan-version.txt");
        // A talrivan-version.txt marker next to the executable takes precedence over the file's
        // version resource; a missing FileVersion becomes "" and fails the check.
        string version = File.Exists(markerPath)
            ? File.ReadAllText(markerPath).Trim()
            : FileVersionInfo.GetVersionInfo(executable).FileVersion ?? "";
        if (!version.StartsWith(Version, StringComparison.Ordinal)) throw new InvalidOperationException("La instalación terminó, pero la versión encontrada sigue siendo " + version + ".");
    }

    private static string JoinArguments(string[] args) {
        if (args == null || args.Length == 0) return "";
        string value = "";
        // Arguments containing spaces are wrapped in quotes with inner quotes backslash-escaped;
        // other arguments pass unchanged. Example: ["C:\My App", "/S"] gives "\"C:\My App\" /S".
        foreach (string arg in args) { if (value.Length > 0) value += " "; value += arg.IndexOf(' ') >= 0 ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg; }
        return value;
    }

    private static void Log(string logPath, string message) {
        // Timestamps are UTC in the round-trip "o" format, and write failures are ignored so
        // logging can never stop the update.
        try { File.AppendAllText(logPath, "[" + DateTime.UtcNow.ToString("o") + "] " + message + Environment.NewLine); } catch {}
    }

    /// <summary>
    /// Directory holds a full path, and AllUsers selects both the /allusers or /currentuser switch
    /// and whether the installer is elevated.
    /// </summary>
    private sealed class Installation {
        public string Directory;
        public bool AllUsers;
    }
}
