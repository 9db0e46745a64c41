using PigeonChat.Models;

namespace PigeonChat.UserControls
{
    using System;

    /// <summary>
    /// The chat view sets this to scroll to the message a quote refers to.
    /// </summary>
    public static class ChatMessageQuoteNavigationService
    {
        public static Action<Message> NavigateToQuoted { get; set; }

        /// <summary>
        /// A click on a row's quote block: jumps only while the quote is clickable (not recalled) and
        /// the chat view has set the hook; returns whether it did.
        /// </summary>
        public static bool TryNavigate(Message message)
        {
            if (message == null || !message.IsQuoteClickable || NavigateToQuoted == null)
            {
                return false;
            }

            NavigateToQuoted(message);
            return true;
        }
    }
}
