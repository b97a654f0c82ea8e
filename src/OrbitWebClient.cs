using System;
using System.Net;

/// <summary>
/// A WebClient whose requests time out, so a stalled update server ends in the launcher's error
/// path instead of a window that waits for ever.
/// </summary>
public class OrbitWebClient : WebClient {
    protected override WebRequest GetWebRequest(Uri address) {
        var request = base.GetWebRequest(address);
        request.Timeout = 30000;
        var http = request as HttpWebRequest;
        if (http != null) http.ReadWriteTimeout = 30000;
        return request;
    }
}
