// Stand-in for the MaterialDesignThemes package (not served here): the light/dark choice.
namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Light,
    Dark,
}
