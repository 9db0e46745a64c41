using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.UserControls;

/// <summary>
/// 消息气泡右键弹出框：顶部预览（可空）、回应表情行、功能列表（对齐 MsgHandler.showMemu）。
/// One instance is shared by ChatMessageContextMenuService and rebound for each message.
/// </summary>
public partial class MessageActionPopup : UserControl
{
    private static readonly Brush DeleteBrush = CreateDeleteBrush();

    private Message? _message;

    /// <summary>Raised with the chosen item's ActionId and the bound message.</summary>
    public event Action<int, Message>? ActionSelected;

    /// <summary>Raised with the bound message and the chosen face from the reaction row.</summary>
    public event Action<Message, ReplyFaceEntry>? FaceReplySelected;

    public MessageActionPopup()
    {
        InitializeComponent();
    }

    private static Brush CreateDeleteBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0xE5, 0x4C, 0x3C));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Rebuilds the rows from the menu model, in the model's order. The face row leans to the side
    /// of the bubble: right for outgoing messages, left for incoming ones.
    /// </summary>
    public void Bind(Message message, ChatMessageMenuModel model, bool isOutgoing)
    {
        _message = message;

        // The preview block is hidden whole when there is no content; the sender line only shows
        // when the model asks for it.
        var hasPreview = !string.IsNullOrWhiteSpace(model.PreviewContent);
        PreviewPanel.Visibility = hasPreview ? Visibility.Visible : Visibility.Collapsed;
        PreviewSenderText.Text = model.PreviewSender ?? string.Empty;
        PreviewSenderText.Visibility = hasPreview && model.ShowPreviewSender && !string.IsNullOrWhiteSpace(model.PreviewSender)
            ? Visibility.Visible
            : Visibility.Collapsed;
        PreviewContentText.Text = model.PreviewContent ?? string.Empty;

        FaceRow.Children.Clear();
        var showFaces = model.ShowReactionFaces && model.ReactionFaces.Count > 0;
        if (showFaces)
        {
            foreach (var face in model.ReactionFaces)
                FaceRow.Children.Add(CreateFaceButton(face));
        }

        FaceRow.HorizontalAlignment = isOutgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        FaceRow.Visibility = showFaces ? Visibility.Visible : Visibility.Collapsed;
        // The divider only separates two parts that are both shown.
        FaceDivider.Visibility = showFaces && model.Actions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        ActionList.Children.Clear();
        foreach (var item in model.Actions)
            ActionList.Children.Add(CreateActionButton(item));
    }

    private Button CreateFaceButton(ReplyFaceEntry face)
    {
        var button = new Button
        {
            Style = (Style)FindResource("ActionRowStyle"),
            Padding = new Thickness(4),
            Content = new Image
            {
                Width = 28,
                Height = 28,
                Stretch = Stretch.Uniform,
                Source = LottieImageCache.GetOrLoad(face.PngPath, 56)
            }
        };
        button.Click += (_, _) =>
        {
            if (_message != null)
                FaceReplySelected?.Invoke(_message, face);
        };
        return button;
    }

    private Button CreateActionButton(ChatMessageMenuItem item)
    {
        var button = new Button
        {
            Style = (Style)FindResource("ActionRowStyle"),
            Padding = new Thickness(12, 7, 12, 7),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new TextBlock
            {
                Text = item.Title,
                FontSize = 13
            }
        };
        // The delete item is drawn in red, as on the phone.
        if (item.IsDelete)
            button.Foreground = DeleteBrush;
        var actionId = item.ActionId;
        button.Click += (_, _) =>
        {
            if (_message != null)
                ActionSelected?.Invoke(actionId, _message);
        };
        return button;
    }
}
