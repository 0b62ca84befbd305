using System;

namespace BraviLio.Licensing
{
    /// <summary>
    /// The setting NUMPROOF_SERVER: when set and not empty, an address keeps its path and takes the
    /// setting's scheme and host, e.g. https://api.example/whereami becomes
    /// http://127.0.0.1:8931/whereami. Unset, every address stays as written.
    /// </summary>
    internal static class ServerAddress
    {
        public static string Of(string url)
        {
            string server = Environment.GetEnvironmentVariable("NUMPROOF_SERVER");
            if (string.IsNullOrEmpty(server)) return url;
            int path = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
            return server.TrimEnd('/') + (path < 0 ? "" : url.Substring(path));
        }
    }
}
