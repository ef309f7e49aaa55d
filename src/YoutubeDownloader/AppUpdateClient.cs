namespace YoutubeDownloader;

/// <summary>Where the app's updates may come from.</summary>
internal static class AppUpdateClient
{
    private static readonly Uri DownloadsUri = new("https://updates.example/supertubedownloaderx/downloads/");

    /// <summary>Accepts only HTTPS on the update host's default port, in its downloads folder, with the
    /// expected setup file name and nothing else in the address.</summary>
    public static bool IsAllowedDownloadUri(Uri uri, string fileName) =>
        uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        string.Equals(uri.IdnHost, DownloadsUri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        uri.AbsolutePath == DownloadsUri.AbsolutePath + Uri.EscapeDataString(fileName);
}
