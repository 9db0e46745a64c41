using PigeonChat.Models;

namespace PigeonChat.UserControls
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using MaterialDesignThemes.Wpf;
    using PigeonChat.Localization;
    using PigeonChat.MobileTcp;

    public class ChatInfoSidebar : System.Windows.Controls.UserControl, 
        System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        
        private bool _suppressMuteEvent;

        private bool _suppressPinEvent;

        private bool _groupTypeEditable;

        private bool _groupAutoDeleteEditable;

        internal System.Windows.Controls.StackPanel SingleChatHeader;
        
        internal System.Windows.Controls.Image PeerAvatar;
        
        internal System.Windows.Controls.TextBlock PeerName;
        
        internal System.Windows.Controls.StackPanel AddMemberSection;
        
        internal System.Windows.Controls.StackPanel GroupMembersSection;
        
        internal System.Windows.Controls.TextBlock GroupMembersTitle;
        
        internal System.Windows.Controls.ItemsControl GroupMembersList;
        
        internal System.Windows.Controls.StackPanel GroupSettingsSection;
        
        internal System.Windows.Controls.TextBlock GroupNameValueText;
        
        internal System.Windows.Controls.Button GroupTypeButton;
        
        internal System.Windows.Controls.TextBlock GroupTypeValueText;
        
        internal MaterialDesignThemes.Wpf.PackIcon GroupTypeChevron;
        
        internal System.Windows.Controls.TextBlock GroupNoticeValueText;
        
        internal System.Windows.Controls.Button GroupAutoDeleteButton;
        
        internal System.Windows.Controls.MenuItem MenuGroupAutoDelete1Day;
        
        internal System.Windows.Controls.MenuItem MenuGroupAutoDelete7Days;
        
        internal System.Windows.Controls.MenuItem MenuGroupAutoDelete30Days;
        
        internal System.Windows.Controls.MenuItem MenuGroupAutoDeleteNever;
        
        internal System.Windows.Controls.TextBlock GroupAutoDeleteValueText;
        
        internal MaterialDesignThemes.Wpf.PackIcon GroupAutoDeleteChevron;
        
        internal System.Windows.Controls.Grid MuteRow;
        
        internal System.Windows.Controls.Primitives.ToggleButton MuteToggle;
        
        internal System.Windows.Controls.Primitives.ToggleButton PinToggle;
        
        internal System.Windows.Controls.TextBlock SearchHistoryLabel;
        
        internal System.Windows.Controls.Button TransferGroupButton;
        
        internal System.Windows.Controls.Button DismissGroupButton;
        
        internal System.Windows.Controls.Button LeaveGroupButton;
        
        private bool _contentLoaded;

        public event EventHandler? ClearHistoryRequested;

        public event System.EventHandler? SearchHistoryRequested;

        public event EventHandler<bool>? MuteChanged;

        public event EventHandler<bool>? PinChanged;

        public event EventHandler? AddMemberRequested;

        public event EventHandler<ChatInfoGroupMemberItem>? GroupMemberClicked;

        public event EventHandler? InviteGroupMemberRequested;

        public event EventHandler? RemoveGroupMemberRequested;

        public event EventHandler? RenameGroupRequested;

        public event EventHandler<string>? ChangeGroupTypeRequested;

        public event EventHandler? GroupNoticeRequested;

        public event EventHandler<int>? GroupAutoDeleteDaysRequested;

        public event EventHandler? TransferGroupRequested;

        public event EventHandler? DismissGroupRequested;

        public event EventHandler? LeaveGroupRequested;
        
        public ChatInfoSidebar()
        {
            this.InitializeComponent();
            this.MuteToggle.Checked += this.MuteToggle_OnChanged;
            this.MuteToggle.Unchecked += this.MuteToggle_OnChanged;
            this.PinToggle.Checked += this.PinToggle_OnChanged;
            this.PinToggle.Unchecked += this.PinToggle_OnChanged;
        }

        public void Bind(string displayName, System.Windows.Media.ImageSource? avatar, bool isSingleChat,
            bool isGuestChat = false)
        {
            this.PeerName.Text = displayName;
            this.PeerAvatar.Source = avatar;
            this.SingleChatHeader.Visibility =
                isSingleChat ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            this.GroupMembersSection.Visibility =
                isSingleChat ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            this.GroupSettingsSection.Visibility =
                isSingleChat ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!isSingleChat)
            {
                this.SetGroupNameValue(displayName);
            }

            this.AddMemberSection.Visibility =
                isSingleChat && !isGuestChat ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            this.MuteRow.Visibility =
                isGuestChat ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            this.SearchHistoryLabel.Text = isSingleChat ? L10n.S("ChatInfo_SearchChat") : L10n.S("ChatInfo_Search");

            if (isSingleChat)
            {
                this.ClearGroupMembers();
                this.SetGroupOwnerDangerActionsVisible(false);
                this.SetLeaveGroupVisible(false);
            }
        }

        public void SetGroupNameValue(string groupName)
        {
            this.GroupNameValueText.Text = string.IsNullOrWhiteSpace(groupName) ? string.Empty : groupName.Trim();
        }

        public void SetGroupTypeValue(string groupType, bool editable)
        {
            this._groupTypeEditable = editable;
            this.GroupTypeValueText.Text = ImGroupTypeDisplay(groupType);
            this.GroupTypeChevron.Visibility = editable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public void SetGroupNoticeValue(string notice)
        {
            var display = notice?.Replace("\r\n", " ").Replace('\n', ' ').Trim() ?? string.Empty;
            this.GroupNoticeValueText.Text = display;
        }

        public void SetGroupAutoDeleteValue(int days, bool editable)
        {
            this._groupAutoDeleteEditable = editable;
            this.GroupAutoDeleteValueText.Text = ImAutoClearService.FormatSidebarValue(days);
            this.GroupAutoDeleteChevron.Visibility = editable
                ? Visibility.Visible
                : Visibility.Collapsed;
            this.RefreshGroupAutoDeleteMenuChecks(days);
        }

        public void SetGroupOwnerDangerActionsVisible(bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            this.TransferGroupButton.Visibility = visibility;
            this.DismissGroupButton.Visibility = visibility;
        }

        public void SetLeaveGroupVisible(bool visible)
        {
            this.LeaveGroupButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshGroupAutoDeleteMenuChecks(int days)
        {
            this.MenuGroupAutoDelete1Day.IsChecked = days == 1;
            this.MenuGroupAutoDelete7Days.IsChecked = days == 7;
            this.MenuGroupAutoDelete30Days.IsChecked = days == 30;
            this.MenuGroupAutoDeleteNever.IsChecked = days == 0;
        }

        private static string ImGroupTypeDisplay(string groupType)
        {
            return string.Equals(groupType?.Trim(), "1", StringComparison.Ordinal)
                ? L10n.S("ChatInfo_GroupPrivate")
                : L10n.S("ChatInfo_GroupPublic");
        }

        public void SetGroupMembers(IReadOnlyList<ChatInfoGroupMemberItem> members)
        {
            this.GroupMembersList.ItemsSource = members;
            var memberCount = 0;
            foreach (var member in members)
            {
                if (member.IsMember)
                {
                    ++memberCount;
                }
            }

            this.GroupMembersTitle.Text = memberCount > 0
                ? L10n.F("ChatInfo_GroupMembersCount", memberCount)
                : L10n.S("ChatInfo_GroupMembers");
        }

        public void SetGroupMembersTitle(string title)
        {
            this.GroupMembersTitle.Text = string.IsNullOrWhiteSpace(title)
                ? L10n.S("ChatInfo_GroupMembers")
                : title;
        }

        public void ClearGroupMembers()
        {
            this.GroupMembersList.ItemsSource = null;
            this.GroupMembersTitle.Text = L10n.S("ChatInfo_GroupMembers");
        }

        public void SetMute(bool enabled)
        {
            this._suppressMuteEvent = true;
            try
            {
                this.MuteToggle.IsChecked = enabled;
            }
            finally
            {
                this._suppressMuteEvent = false;
            }
        }

        public void SetPin(bool enabled)
        {
            this._suppressPinEvent = true;
            try
            {
                this.PinToggle.IsChecked = enabled;
            }
            finally
            {
                this._suppressPinEvent = false;
            }
        }

        public bool IsMuteEnabled => this.MuteToggle.IsChecked == true;

        public bool IsPinEnabled => this.PinToggle.IsChecked == true;

        private void MuteToggle_OnChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._suppressMuteEvent)
            {
                return;
            }

            this.MuteChanged?.Invoke(this, this.IsMuteEnabled);
        }

        private void PinToggle_OnChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._suppressPinEvent)
            {
                return;
            }

            this.PinChanged?.Invoke(this, this.IsPinEnabled);
        }

        private void ClearHistory_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ClearHistoryRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SearchHistory_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SearchHistoryRequested?.Invoke(this, EventArgs.Empty);
        }

        private void AddMember_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.AddMemberRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RenameGroup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.RenameGroupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void GroupType_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!this._groupTypeEditable)
            {
                return;
            }

            if (this.GroupTypeButton.ContextMenu == null)
            {
                return;
            }

            this.GroupTypeButton.ContextMenu.PlacementTarget = this.GroupTypeButton;
            this.GroupTypeButton.ContextMenu.IsOpen = true;
        }

        private void GroupTypePublic_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ChangeGroupTypeRequested?.Invoke(this, "0");
        }

        private void GroupTypePrivate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ChangeGroupTypeRequested?.Invoke(this, "1");
        }

        private void GroupNotice_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.GroupNoticeRequested?.Invoke(this, EventArgs.Empty);
        }

        private void GroupAutoDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!this._groupAutoDeleteEditable)
            {
                this.GroupAutoDeleteDaysRequested?.Invoke(this, -1);
                return;
            }

            if (this.GroupAutoDeleteButton.ContextMenu == null)
            {
                return;
            }

            this.GroupAutoDeleteButton.ContextMenu.PlacementTarget = this.GroupAutoDeleteButton;
            this.GroupAutoDeleteButton.ContextMenu.IsOpen = true;
        }

        private void GroupAutoDeleteOption_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string raw } || !int.TryParse(raw, out var days))
            {
                return;
            }

            this.GroupAutoDeleteDaysRequested?.Invoke(this, days);
        }

        private void TransferGroup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.TransferGroupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void DismissGroup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DismissGroupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void LeaveGroup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.LeaveGroupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void GroupMember_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: ChatInfoGroupMemberItem item })
            {
                return;
            }

            switch (item.Kind)
            {
                case ChatInfoGroupMemberKind.Add:
                    this.InviteGroupMemberRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case ChatInfoGroupMemberKind.Remove:
                    this.RemoveGroupMemberRequested?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    this.GroupMemberClicked?.Invoke(this, item);
                    break;
            }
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
            System.Uri resourceLocater = new System.Uri("/PigeonChat;component/usercontrols/chatinfosidebar.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\UserControls\ChatInfoSidebar.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    
                    #line 58 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.SingleChatHeader = ((System.Windows.Controls.StackPanel)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 2:
                    
                    #line 60 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.PeerAvatar = ((System.Windows.Controls.Image)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 3:
                    
                    #line 61 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.PeerName = ((System.Windows.Controls.TextBlock)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 4:
                    this.AddMemberSection = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 5:
                    
                    #line 69 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddMember_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 6:
                    
                    #line 77 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupMembersSection = ((System.Windows.Controls.StackPanel)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 7:
                    
                    #line 79 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupMembersTitle = ((System.Windows.Controls.TextBlock)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 8:
                    
                    #line 84 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupMembersList = ((System.Windows.Controls.ItemsControl)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 10:
                    this.GroupSettingsSection = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 11:
                    
                    #line 103 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RenameGroup_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 12:
                    
                    #line 104 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupNameValueText = ((System.Windows.Controls.TextBlock)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 13:
                    this.GroupTypeButton = ((System.Windows.Controls.Button)(target));
                    
                    #line 108 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupTypeButton.Click += new System.Windows.RoutedEventHandler(this.GroupType_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 14:
                    
                    #line 112 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.GroupTypePublic_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 15:
                    
                    #line 113 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.GroupTypePrivate_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 16:
                    
                    #line 122 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupTypeValueText = ((System.Windows.Controls.TextBlock)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 17:
                    
                    #line 127 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupTypeChevron = ((MaterialDesignThemes.Wpf.PackIcon)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 18:
                    
                    #line 136 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.GroupNotice_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 19:
                    
                    #line 137 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupNoticeValueText = ((System.Windows.Controls.TextBlock)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 20:
                    this.GroupAutoDeleteButton = ((System.Windows.Controls.Button)(target));
                    
                    #line 141 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupAutoDeleteButton.Click += new System.Windows.RoutedEventHandler(this.GroupAutoDelete_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 21:
                    this.MenuGroupAutoDelete1Day = ((System.Windows.Controls.MenuItem)(target));
                    
                    #line 145 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.MenuGroupAutoDelete1Day.Click += new System.Windows.RoutedEventHandler(this.GroupAutoDeleteOption_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 22:
                    this.MenuGroupAutoDelete7Days = ((System.Windows.Controls.MenuItem)(target));
                    
                    #line 146 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.MenuGroupAutoDelete7Days.Click += new System.Windows.RoutedEventHandler(this.GroupAutoDeleteOption_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 23:
                    this.MenuGroupAutoDelete30Days = ((System.Windows.Controls.MenuItem)(target));
                    
                    #line 147 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.MenuGroupAutoDelete30Days.Click += new System.Windows.RoutedEventHandler(this.GroupAutoDeleteOption_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 24:
                    this.MenuGroupAutoDeleteNever = ((System.Windows.Controls.MenuItem)(target));
                    
                    #line 148 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.MenuGroupAutoDeleteNever.Click += new System.Windows.RoutedEventHandler(this.GroupAutoDeleteOption_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 25:
                    
                    #line 152 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupAutoDeleteValueText = ((System.Windows.Controls.TextBlock)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 26:
                    
                    #line 157 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.GroupAutoDeleteChevron = ((MaterialDesignThemes.Wpf.PackIcon)(target));
                    
                    #line default
                    #line hidden
                    break;
                case 27:
                    this.MuteRow = ((System.Windows.Controls.Grid)(target));
                    return;
                case 28:
                    this.MuteToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;
                case 29:
                    this.PinToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;
                case 30:
                    
                    #line 210 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SearchHistory_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 31:
                    this.SearchHistoryLabel = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 32:
                    
                    #line 231 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearHistory_Click);
                    
                    #line default
                    #line hidden
                    break;
                case 33:
                    this.TransferGroupButton = ((System.Windows.Controls.Button)(target));
                    
                    #line 239 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.TransferGroupButton.Click += new System.Windows.RoutedEventHandler(this.TransferGroup_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 34:
                    this.DismissGroupButton = ((System.Windows.Controls.Button)(target));
                    
                    #line 247 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.DismissGroupButton.Click += new System.Windows.RoutedEventHandler(this.DismissGroup_Click);
                    
                    #line default
                    #line hidden
                    return;
                case 35:
                    this.LeaveGroupButton = ((System.Windows.Controls.Button)(target));
                    
                    #line 255 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                    this.LeaveGroupButton.Click += new System.Windows.RoutedEventHandler(this.LeaveGroup_Click);
                    
                    #line default
                    #line hidden
                    return;
                default:
                    this._contentLoaded = true;
                    break;
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            if ((connectionId == 9))
            {
                
                #line 94 "..\..\..\UserControls\ChatInfoSidebar.xaml"
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.GroupMember_Click);
                
                #line default
                #line hidden
            }
        }
    }
}
