/// <summary>OrbitLauncher.json beside the client.</summary>
public class LauncherConfig {
    public string manifestUrl;
    public string executable;
}
