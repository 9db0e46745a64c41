// Stand-in for the Qiniu package (not served here): uploads a file as a multipart/form-data POST to the zone's upload host.
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Qiniu.Http;

namespace Qiniu.Storage;

public class UploadManager
{
    private static readonly HttpClient Client = new();

    private readonly Config _config;

    public UploadManager(Config config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _config = config;
    }

    /// <summary>
    /// Sends the form fields "token" and "key" and the file as "file", and returns the response's
    /// status code and body whatever the status. Network failures are thrown.
    /// </summary>
    public HttpResult UploadFile(string localFile, string key, string token, PutExtra putExtra)
    {
        ArgumentException.ThrowIfNullOrEmpty(localFile);
        ArgumentNullException.ThrowIfNull(token);

        using var file = File.OpenRead(localFile);
        using var fileContent = new StreamContent(file);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(token), "token");
        if (key is not null)
            form.Add(new StringContent(key), "key");
        form.Add(fileContent, "file", Path.GetFileName(localFile));

        using var request = new HttpRequestMessage(HttpMethod.Post, UploadUri()) { Content = form };
        using var response = Client.Send(request);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        return new HttpResult
        {
            Code = (int)response.StatusCode,
            Text = reader.ReadToEnd(),
        };
    }

    private Uri UploadUri()
    {
        var zone = _config.Zone ?? throw new InvalidOperationException("No zone is set in the upload config.");
        var host = zone.UploadHost;
        if (string.IsNullOrEmpty(host))
            throw new InvalidOperationException(
                $"No upload host is configured for zone {zone.Name} (set QINIU_UPLOAD_HOST_{zone.Name}).");

        var address = host.Contains("://", StringComparison.Ordinal)
            ? host
            : (_config.UseHttps ? "https://" : "http://") + host;
        return new Uri(address.TrimEnd('/') + "/");
    }
}
