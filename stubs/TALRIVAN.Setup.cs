// Stand-in for the real TALRIVAN Acomodador DTF Pro installer and for the installed program: both are the
// product's own and not in this repository. The bridge embeds it as TALRIVAN.Setup.exe.
// As the installer: /D=<folder> comes last and unquoted (the rest of the line, spaces included); without it,
// the per-user folder. It copies its own file in as the program, writes talrivan-version.txt and records the
// folder as InstallLocation (HKLM with /allusers, else HKCU). Exit code 0 when installed, 2 when it could not.
// Run as "TALRIVAN Acomodador DTF Pro.exe": it appends its arguments to talrivan-arranques.txt and ends.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class SetupStub {
    private const string Version = "1.32.50";
    private const string ProductName = "TALRIVAN Acomodador DTF Pro";
    private const string ProductRegistryKey = @"Software\a2e9cd9a-4a92-5661-afba-c354d387d784";
    private const string ExecutableName = ProductName + ".exe";

    private static int Main(string[] args) {
        string self = Assembly.GetExecutingAssembly().Location;
        if (string.Equals(Path.GetFileName(self), ExecutableName, StringComparison.OrdinalIgnoreCase)) {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "talrivan-arranques.txt"), string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ProductName);
        bool allUsers = false;
        for (int i = 0; i < args.Length; i++) {
            if (string.Equals(args[i], "/allusers", StringComparison.OrdinalIgnoreCase)) allUsers = true;
            if (!args[i].StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) continue;
            directory = string.Join(" ", args, i, args.Length - i).Substring(3).Trim().Trim('"');
            break;
        }
        try {
            Directory.CreateDirectory(directory);
            string executable = Path.Combine(directory, ExecutableName);
            File.Delete(executable);
            File.Copy(self, executable);
            File.WriteAllText(Path.Combine(directory, "talrivan-version.txt"), Version);
            using (RegistryKey key = (allUsers ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(ProductRegistryKey))
                key.SetValue("InstallLocation", directory);
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
    }
}
