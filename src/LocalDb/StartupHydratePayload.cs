/*
 * Immutable startup hydration result: bootstrap flag, roster sync result, conversation list (empty
 * array by default) and elapsed milliseconds.
 */
using System.Collections.Generic;
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb;

public sealed class StartupHydratePayload
{
    public bool NeedsBootstrap { get; init; }
    public ImPostLoginSyncResult? Roster { get; init; }
    public IReadOnlyList<ConversationListRecord> Conversations { get; init; } =
        System.Array.Empty<ConversationListRecord>();
    public long ElapsedMs { get; init; }
}
