// Stand-in for the Qiniu package (not served here): optional upload settings; PigeonChat passes none.
namespace Qiniu.Storage;

public class PutExtra
{
}
