/*
 * Holds hooks the chat view sets: a multi-select state query and a per-message selection toggle.
 */
using PigeonChat.Models;

namespace PigeonChat.UserControls
{
    using System;

    public static class ChatMessageMultiSelectService
    {
        public static Func<bool> IsActive { get; set; }

        public static Action<Message> ToggleSelection { get; set; }
    }
}
