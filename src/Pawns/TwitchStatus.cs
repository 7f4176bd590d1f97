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
}
