/*
 * Code-behind for the system message row; it only loads its XAML.
 */
using System.Windows.Controls;

namespace PigeonChat.UserControls
{
  public partial class MessageSystem : UserControl
  {
    public MessageSystem()
    {
      this.InitializeComponent();
    }
  }
}
