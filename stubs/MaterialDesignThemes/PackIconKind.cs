// Stand-in for the MaterialDesignThemes package (not served here): only the icon kinds PigeonChat names.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    ArrowLeft,
    ChevronRight,
    Close,
    DotsHorizontal,
    Download,
    GenderFemale,
    GenderMale,
    MessageTextOutline,
    PauseCircle,
    PhoneOutline,
    Play,
    PlayCircle,
    PlayCircleOutline,
    Upload,
    VideoOutline,
}
