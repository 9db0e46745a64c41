// Stand-in for the MaterialDesignThemes package (not served here): only the icon kinds PigeonChat names.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AlertCircleOutline,
    ArrowLeft,
    Check,
    CheckAll,
    ChevronRight,
    ClockOutline,
    Close,
    DotsHorizontal,
    Download,
    GenderFemale,
    GenderMale,
    MessageTextOutline,
    Minus,
    PauseCircle,
    PhoneOutline,
    Play,
    PlayCircle,
    PlayCircleOutline,
    Plus,
    Upload,
    VideoOutline,
}
