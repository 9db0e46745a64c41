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
    }
}
