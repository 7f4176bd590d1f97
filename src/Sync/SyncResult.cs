using System.Collections.Generic;

namespace WorldOfRim.Sync
{
    /// <summary>Result of Twitch sync.</summary>
    public struct SyncResult
    {
        public HashSet<string> moderatorIds;
        public HashSet<string> vipIds;
        public HashSet<string> bannedIds;
        public HashSet<string> subscriberIds;
        public HashSet<string> followerIds;
    }
}
