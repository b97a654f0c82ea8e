// Stand-in for the game client NorneTro.exe, which is not part of this project. It only records
// that the launcher started it: client-started.txt in its working folder holds the
// ORBIT_UPDATER_CHECKED_ROOT value it was given.
using System;
using System.IO;

public static class NorneTro {
    public static void Main() {
        string root = Environment.GetEnvironmentVariable("ORBIT_UPDATER_CHECKED_ROOT") ?? "";
        File.WriteAllText("client-started.txt", root);
        Console.WriteLine("NorneTro started with ORBIT_UPDATER_CHECKED_ROOT=" + root);
    }
}
