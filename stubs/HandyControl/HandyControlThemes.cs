// Stand-in for the HandyControl package (not served here): PigeonChat imports HandyControl.Themes but uses none of its members, so this only makes the namespace exist.
namespace HandyControl.Themes;

public static class HandyControlThemes
{
}
