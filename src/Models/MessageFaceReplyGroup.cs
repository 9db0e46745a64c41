/*
 * Holds display data for face-reply aggregates. Each face gets one immutable group with its count,
 * newest timestamp and avatar list. Each avatar item's image can be swapped after creation and
 * raises change notification, so bound views update when async loading finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PigeonChat.Models
{
    /// <summary>按表情聚合的回复。</summary>
    public sealed class MessageFaceReplyGroup
    {
        public string FaceName { get; init; } = string.Empty;
        public string FacePngPath { get; init; } = string.Empty;
        /// <summary>
        /// Can exceed Avatars.Count, since BuildGroups caps the avatars at five.
        /// </summary>
        public int Count { get; init; }
        public bool IncludesMe { get; init; }
        public long LatestTimestamp { get; init; }
        public IReadOnlyList<MessageFaceReplyAvatar> Avatars { get; init; } = System.Array.Empty<MessageFaceReplyAvatar>();
    }

    /// <summary>详情列表项：用户 uid + 头像（异步填充）。</summary>
    public sealed class MessageFaceReplyAvatar : INotifyPropertyChanged
    {
        private ImageSource? _image;
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Uid { get; init; } = string.Empty;

        public ImageSource? Image
        {
            get => _image;
            set
            {
                // Assigning the same reference raises no notification.
                if (ReferenceEquals(_image, value)) return;
                _image = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
