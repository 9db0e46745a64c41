/*
 * Code-behind for a sent message row: it loads the XAML, attaches the shared context-menu
 * behavior, and routes mouse input on the row's Message data context. A left press in multi-select
 * mode toggles selection; outside that mode, releasing on a quote tries to jump to the quoted
 * message.
 */
using PigeonChat.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PigeonChat.UserControls
{
  public partial class MessageSend : UserControl
  {
    public MessageSend()
    {
      this.InitializeComponent();
      ChatMessageContextMenuBehavior.Attach(this);
    }

    private void MultiSelect_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Models.Message dataContext = this.DataContext as Models.Message;
      if (dataContext == null || !dataContext.MultiSelectCheckVisible)
        return;
      // Handled is set even if no toggle callback is registered, stopping the press here.
      ChatMessageMultiSelectService.ToggleSelection?.Invoke(dataContext);
      e.Handled = true;
    }

    private void Quote_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // In multi-select mode the press already ticked the row; the release must not jump.
      if ((this.DataContext as Models.Message)?.MultiSelectCheckVisible == true)
        return;
      // Handled only on a successful jump, so otherwise the release keeps routing.
      e.Handled = ChatMessageQuoteNavigationService.TryNavigate(this.DataContext as Models.Message);
    }
  }
}
