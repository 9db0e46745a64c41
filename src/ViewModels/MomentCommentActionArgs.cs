/*
 * Pairs a feed item view model with a comment; both are settable only at initialization.
 */
namespace PigeonChat.ViewModels
{
    public sealed class MomentCommentActionArgs
    {
        public MomentFeedItemViewModel Item { get; init; }
        public PigeonChat.MobileTcp.Models.MomentComment Comment { get; init; }
    }
}
