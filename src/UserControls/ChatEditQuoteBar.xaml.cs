namespace PigeonChat.UserControls
{
    using System.Windows.Controls;

    public class ChatEditQuoteBar : System.Windows.Controls.UserControl, 
        System.Windows.Markup.IComponentConnector
    {
        
        private bool _contentLoaded;
        
        public ChatEditQuoteBar()
        {
            this.InitializeComponent();
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PigeonChat;component/usercontrols/chateditquotebar.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\UserControls\ChatEditQuoteBar.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            this._contentLoaded = true;
        }
    }
}
