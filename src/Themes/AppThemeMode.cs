/*
 * Two theme choices, Light at 0 and Dark at 1.
 */
namespace PigeonChat.Themes;

public enum AppThemeMode
{
    Light,
    Dark,
}
