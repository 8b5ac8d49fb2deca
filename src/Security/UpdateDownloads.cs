namespace RC.Shared.Security;

/// <summary>
/// Makes each user-authorized update request distinct so no Windows, browser,
/// or HTTP cache can satisfy a normal update download from local content.
/// </summary>
public static class UpdateDownloads
{
    public static string FreshUrl(string url)
    {
        var builder = new UriBuilder(url);
        if (builder.Scheme != Uri.UriSchemeHttp && builder.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Update downloads require HTTP or HTTPS.", nameof(url));

        // The nonce does not change an authenticated payload's hash.
        // It changes only the requested URI.
        var query = builder.Query.TrimStart('?');
        builder.Query = query.Length == 0
            ? $"rc_update={Guid.NewGuid():N}"
            : $"{query}&rc_update={Guid.NewGuid():N}";
        return builder.Uri.AbsoluteUri;
    }

    public static void DisableCaching(System.Net.Http.HttpClient client)
    {
        client.DefaultRequestHeaders.CacheControl = new()
        {
            NoCache = true,
            NoStore = true
        };
    }
}
