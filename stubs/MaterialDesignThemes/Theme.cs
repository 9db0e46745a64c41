// Stand-in for the MaterialDesignThemes package (not served here): the theme value that PaletteHelper hands out and takes back.
namespace MaterialDesignThemes.Wpf;

public class Theme
{
    internal BaseTheme BaseTheme { get; private set; } = BaseTheme.Light;

    public void SetBaseTheme(BaseTheme baseTheme) => BaseTheme = baseTheme;

    internal Theme Copy() => new() { BaseTheme = BaseTheme };
}
