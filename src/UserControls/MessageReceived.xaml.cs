/*
 * Code-behind for a received message row: the constructor loads the XAML and attaches the shared
 * context-menu behavior, and each mouse handler reads the row's Message data context. In
 * multi-select mode a left press toggles selection and the quote and avatar handlers step aside;
 * otherwise quotes navigate and the sender avatar opens a profile popup or context menu on the
 * hosting MainWindow.
 */
using PigeonChat.Models;
using PigeonChat.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PigeonChat.UserControls
{
  public partial class MessageReceived : UserControl
  {
    public MessageReceived()
    {
      this.InitializeComponent();
      ChatMessageContextMenuBehavior.Attach(this);
    }

    private void MultiSelect_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Models.Message dataContext = this.DataContext as Models.Message;
      if (dataContext == null || !dataContext.MultiSelectCheckVisible)
        return;
      // The event is marked handled even when no toggle callback is registered, so the press never
      // reaches controls underneath.
      ChatMessageMultiSelectService.ToggleSelection?.Invoke(dataContext);
      e.Handled = true;
    }

    private void Quote_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // In multi-select mode the press already ticked the row; the release must not jump.
      if ((this.DataContext as Models.Message)?.MultiSelectCheckVisible == true)
        return;
      // Handled only when navigation succeeded, so a failed jump lets the release keep routing.
      e.Handled = ChatMessageQuoteNavigationService.TryNavigate(this.DataContext as Models.Message);
    }

    private void SenderAvatar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Models.Message dataContext = this.DataContext as Models.Message;
      // Because && binds tighter than ||, the popup is skipped only when group layout and the
      // sender header are both off.
      if (dataContext == null || dataContext.MultiSelectCheckVisible || !dataContext.UsesGroupLayout && !dataContext.ShowSenderHeader || !(Window.GetWindow(this) is MainWindow window))
        return;
      e.Handled = true;
      UIElement placementTarget = sender as UIElement;
      window.ShowPeerProfilePopup(dataContext, placementTarget);
    }

    private void SenderAvatar_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      Models.Message dataContext = this.DataContext as Models.Message;
      // Unlike the left press, the menu needs both group layout and a visible sender header.
      if (dataContext == null || dataContext.MultiSelectCheckVisible || !dataContext.UsesGroupLayout || !dataContext.ShowSenderHeader || !(Window.GetWindow(this) is MainWindow window))
        return;
      UIElement placementTarget = sender as UIElement;
      if (placementTarget == null)
        return;
      e.Handled = true;
      window.ShowAvatarAtContextMenu(dataContext, placementTarget);
    }
  }
}
