/*
 * Picks the content template for a received message from its ContentKind, using one settable
 * template property per kind, normally assigned in XAML. A null or non-Message item, and any kind
 * without its own case, gets TextTemplate. A kind whose property was left unset returns null.
 */
using PigeonChat.Models;
using System.Windows;
using System.Windows.Controls;

namespace PigeonChat.UserControls
{
  public sealed class MessageReceivedContentTemplateSelector : DataTemplateSelector
  {
    public DataTemplate TextTemplate { get; set; }

    public DataTemplate LottieTemplate { get; set; }

    public DataTemplate ImageTemplate { get; set; }

    public DataTemplate VoiceTemplate { get; set; }

    public DataTemplate VideoTemplate { get; set; }

    public DataTemplate FileTemplate { get; set; }

    public DataTemplate ContactTemplate { get; set; }

    public DataTemplate VoipTemplate { get; set; }

    public DataTemplate LocationTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      Models.Message message = item as Models.Message;
      // A null item also lands here, since the as-cast yields null for it.
      if (message == null)
        return this.TextTemplate;
      switch (message.ContentKind)
      {
        case MessageContentKind.Lottie:
          return this.LottieTemplate;
        case MessageContentKind.Image:
          return this.ImageTemplate;
        case MessageContentKind.Voice:
          return this.VoiceTemplate;
        case MessageContentKind.Video:
          return this.VideoTemplate;
        case MessageContentKind.File:
          return this.FileTemplate;
        case MessageContentKind.Contact:
          return this.ContactTemplate;
        case MessageContentKind.Voip:
          return this.VoipTemplate;
        case MessageContentKind.Location:
          return this.LocationTemplate;
        // Covers every kind not listed above, including plain text, so unknown kinds still render
        // as text.
        default:
          return this.TextTemplate;
      }
    }
  }
}
