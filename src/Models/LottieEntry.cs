/*
 * Init-only description of a Lottie animation, whose .json and .png paths are built from Name by
 * LottiePaths on every read.
 */
using PigeonChat.Utils;

namespace PigeonChat.Models;

public class LottieEntry
{
    public string Name { get; init; } = "";
    /// <summary>显示在 ListBox 中的名称</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>对应的 .json 文件全路径</summary>
    public string FilePath => LottiePaths.JsonPath(Name);
    /// <summary>同名静态图全路径（.png）</summary>
    public string PngPath => LottiePaths.PngPath(Name);
}
