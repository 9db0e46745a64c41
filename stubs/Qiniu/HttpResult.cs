// Stand-in for the Qiniu package (not served here): the status code and body of an upload response.
namespace Qiniu.Http;

public class HttpResult
{
    public int Code { get; init; }

    public string Text { get; init; } = string.Empty;
}
