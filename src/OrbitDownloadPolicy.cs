using System;

/// <summary>How often and how patiently OrbitAssetDownload.Fetch tries a file.</summary>
public class OrbitDownloadPolicy {
    public int Attempts = 5;
    public TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    public TimeSpan Timeout = TimeSpan.FromSeconds(30);
}
