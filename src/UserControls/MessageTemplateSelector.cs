/*
 * Chooses the row template for each message: system info, auto-clear notices and group VoIP
 * records use System when it is set, and other messages use Received for Type 1 or Send otherwise.
 */
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using System.Windows;
using System.Windows.Controls;

namespace PigeonChat.UserControls
{
  public class MessageTemplateSelector : DataTemplateSelector
  {
    public DataTemplate Received { get; set; }

    public DataTemplate Send { get; set; }

    public DataTemplate System { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      // The direct cast requires every item to be a Message.
      Models.Message message = (Models.Message) item;
      if (message.MsgType == MobileTcpConst.MsgTypeSystemInfo && this.System != null)
        return this.System;
      if (message.MsgType == MobileTcpConst.MsgTypeAutoClearMessage && this.System != null)
        return this.System;
      if (message.MsgType == MobileTcpConst.MsgTypeGroupVoipRecord && this.System != null)
        return this.System;
      // When System is null, system-type messages also fall through to this Type check.
      return message.Type == 1 ? this.Received : this.Send;
    }
  }
}
