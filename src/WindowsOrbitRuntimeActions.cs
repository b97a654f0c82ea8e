using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

/// <summary>Finds, downloads and runs the Visual C++ runtime's installer on Windows.</summary>
public class WindowsOrbitRuntimeActions : IOrbitRuntimeActions {
    public bool IsRuntimeInstalled() {
        // The runtime records itself in the 32-bit view of the registry, also on 64-bit Windows.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            return key != null && Equals(key.GetValue("Installed"), 1);
    }

    public string DownloadInstaller() {
        string path = Path.Combine(Path.GetTempPath(), "vc_redist.x64.exe");
        using (var client = new OrbitWebClient()) client.DownloadFile("https://aka.ms/vs/17/release/vc_redist.x64.exe", path);
        return path;
    }

    public int RunInstaller(string installer) {
        using (var process = Process.Start(new ProcessStartInfo(installer, "/install /quiet /norestart") { Verb = "runas", UseShellExecute = true })) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
