using System.Collections.Generic;
using UnityEngine;

namespace WorldOfRim.Pawns
{
    /// <summary>Twitch user status.</summary>
    public enum TwitchStatus
    {
        Viewer = 0,
        Follower = 1,
        Subscriber = 2,
        Vip = 3,
        Moderator = 4,
        Banned = 5
    }

    /// <summary>
    /// Rules between the stored status text, the Twitch role sets and what the pawn shows. The
    /// stored text is the enum name lowercased ("viewer" ... "banned").
    /// </summary>
    public static class TwitchStatusHelper
    {
        /// <summary>The stored status text back to its status; unknown or empty text is Viewer.</summary>
        public static TwitchStatus Parse(string status)
        {
            switch ((status ?? "").Trim().ToLowerInvariant())
            {
                case "follower": return TwitchStatus.Follower;
                case "subscriber": return TwitchStatus.Subscriber;
                case "vip": return TwitchStatus.Vip;
                case "moderator": return TwitchStatus.Moderator;
                case "banned": return TwitchStatus.Banned;
                default: return TwitchStatus.Viewer;
            }
        }

        /// <summary>Banned first, then the highest role the viewer holds by the enum's order.</summary>
        public static TwitchStatus FromSets(string twitchId, HashSet<string> moderatorIds, HashSet<string> vipIds,
            HashSet<string> subscriberIds, HashSet<string> followerIds, HashSet<string> bannedIds)
        {
            if (bannedIds != null && bannedIds.Contains(twitchId)) return TwitchStatus.Banned;
            if (moderatorIds != null && moderatorIds.Contains(twitchId)) return TwitchStatus.Moderator;
            if (vipIds != null && vipIds.Contains(twitchId)) return TwitchStatus.Vip;
            if (subscriberIds != null && subscriberIds.Contains(twitchId)) return TwitchStatus.Subscriber;
            if (followerIds != null && followerIds.Contains(twitchId)) return TwitchStatus.Follower;
            return TwitchStatus.Viewer;
        }

        /// <summary>The short label shown as the pawn's first name and the tab's heading.</summary>
        public static string ToLabel(TwitchStatus status)
        {
            switch (status)
            {
                case TwitchStatus.Follower: return "Follower";
                case TwitchStatus.Subscriber: return "Sub";
                case TwitchStatus.Vip: return "VIP";
                case TwitchStatus.Moderator: return "Mod";
                case TwitchStatus.Banned: return "Banned";
                default: return "Viewer";
            }
        }

        /// <summary>The heading colour of the Twitch tab.</summary>
        public static Color ToTabColor(TwitchStatus status)
        {
            switch (status)
            {
                case TwitchStatus.Follower: return new Color(0.3f, 0.5f, 1f);
                case TwitchStatus.Subscriber: return new Color(0.57f, 0.27f, 1f);
                case TwitchStatus.Vip: return new Color(0.9f, 0.2f, 0.6f);
                case TwitchStatus.Moderator: return new Color(0.2f, 0.8f, 0.3f);
                case TwitchStatus.Banned: return new Color(0.8f, 0.15f, 0.15f);
                default: return new Color(0.8f, 0.8f, 0.8f);
            }
        }
    }
}
