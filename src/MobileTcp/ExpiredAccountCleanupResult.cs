/*
 * Holds counts of friend and group rows marked in an expired-account cleanup plus the affected
 * ids; Any is true when either count is above zero, whatever the id lists hold.
 */
using System;
using System.Collections.Generic;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp
{
    public sealed class ExpiredAccountCleanupResult
    {
        public int MarkedFriendRows { get; init; }

        public int MarkedGroupRows { get; init; }

        public IReadOnlyList<string> AffectedFriendUids { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> AffectedGroupIds { get; init; } = Array.Empty<string>();

        public bool Any => MarkedFriendRows > 0 || MarkedGroupRows > 0;
    }
}
