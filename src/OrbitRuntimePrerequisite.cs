using System;
using System.IO;

/// <summary>The host's side of the Visual C++ runtime check.</summary>
public interface IOrbitRuntimeActions {
    bool IsRuntimeInstalled();
    /// <summary>Downloads the runtime's installer and returns its path.</summary>
    string DownloadInstaller();
    /// <summary>Runs an installer and returns its exit code.</summary>
    int RunInstaller(string installer);
}

public static class OrbitRuntimePrerequisite {
    /// <summary>
    /// Makes sure the Microsoft Visual C++ 2015-2022 runtime (x64) that the client needs is
    /// installed. The installer's codes 0, 1638 (a newer one is already installed) and 3010
    /// (installed, restart needed) are accepted, and the runtime must then be found.
    /// </summary>
    public static void Ensure(IOrbitRuntimeActions actions, Action<string, int> progress) {
        if (actions.IsRuntimeInstalled()) return;
        progress("Downloading the Microsoft Visual C++ runtime...", 0);
        string installer = actions.DownloadInstaller();
        progress("Installing the Microsoft Visual C++ runtime...", 50);
        int code = actions.RunInstaller(installer);
        if ((code != 0 && code != 1638 && code != 3010) || !actions.IsRuntimeInstalled())
            throw new IOException("Orbit needs the Microsoft Visual C++ 2015-2022 runtime (x64), and it could not be installed (code " + code + "). Install the Microsoft Visual C++ runtime, then reopen the launcher.");
    }
}
