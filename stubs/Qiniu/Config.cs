// Stand-in for the Qiniu package (not served here): upload settings handed to UploadManager.
namespace Qiniu.Storage;

public class Config
{
    public Zone? Zone { get; set; }

    /// <summary>Scheme for a zone host given without one.</summary>
    public bool UseHttps { get; set; }

    /// <summary>Kept for the callers; a zone here carries a single upload host, so there is no CDN host to prefer.</summary>
    public bool UseCdnDomains { get; set; }
}
