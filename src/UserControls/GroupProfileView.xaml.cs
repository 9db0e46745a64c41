/*
 * Shows a group's avatar, name, id label, member count and notice, and raises an event when its
 * send-message button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PigeonChat.Models;

namespace PigeonChat.UserControls
{
    public partial class GroupProfileView : UserControl
    {
        /// <summary>
        /// Carries no group data, so listeners must already know which group is shown.
        /// </summary>
        public event EventHandler? SendMessageRequested;

        public GroupProfileView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies values once and does not keep the profile, so later changes need another Bind
        /// call.
        /// </summary>
        public void Bind(GroupProfileDisplay profile)
        {
            ProfileAvatar.Source = profile.Avatar;
            ProfileDisplayName.Text = profile.DisplayName;
            ProfileGroupId.Text = profile.IdLabel;
            ProfileMemberCount.Text = profile.MemberCountText;
            ProfileNotice.Text = profile.NoticeText;
        }

        private void SendMessage_Click(object sender, RoutedEventArgs e)
        {
            SendMessageRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
