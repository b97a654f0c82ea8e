using System.Collections.Generic;

/// <summary>A release manifest, and the saved record of the verified essential files.</summary>
public class Release {
    public int schemaVersion;
    public string version;
    public List<ReleaseFile> files;
}

public class ReleaseFile {
    public string path;
    public string url;
    public long size;
    public string sha256;
}
