/*
 * Immutable choice of one interface language: the culture name, the name shown to users in that
 * language itself, and the language string sent in the login protocol.
 */
namespace PigeonChat.Localization;

/// <summary>设置里可选的界面语言。</summary>
public sealed class AppLanguageOption
{
    public AppLanguageOption(string cultureName, string nativeDisplayName, string protocolLanguage)
    {
        CultureName = cultureName;
        NativeDisplayName = nativeDisplayName;
        ProtocolLanguage = protocolLanguage;
    }

    /// <summary>空字符串表示跟随系统。</summary>
    public string CultureName { get; }

    public string NativeDisplayName { get; }

    /// <summary>TCP 1004 登录时 UserInfo.language，与手机端 Java language(1) 一致。</summary>
    public string ProtocolLanguage { get; }
}
