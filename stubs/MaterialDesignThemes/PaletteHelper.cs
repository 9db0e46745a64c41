// Stand-in for the MaterialDesignThemes package (not served here): keeps the chosen theme in memory; the app's own dictionaries do the colours.
namespace MaterialDesignThemes.Wpf;

public class PaletteHelper
{
    private static readonly object Gate = new();
    private static Theme _current = new();

    /// <summary>Returns a copy, so changes take effect only when passed to SetTheme.</summary>
    public Theme GetTheme()
    {
        lock (Gate)
        {
            return _current.Copy();
        }
    }

    public void SetTheme(Theme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        lock (Gate)
        {
            _current = theme.Copy();
        }
    }
}
