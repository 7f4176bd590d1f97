/*
 * Holds the Twitch-side record for one pawn and writes it into, or reads it from, the save through
 * Scribe_Values.
 */
using Verse;

namespace WorldOfRim.Pawns
{
    public class TwitchInfo : IExposable
    {
        public string status = "viewer";
        public string twitchId;
        public int subMonths;
        public int followMonths;
        public int timeouts;
        public int bans;
        public bool followLoaded;
        public string spawnType;

        /// <summary>
        /// The defaults passed here match the field initializers, so a save missing a key loads
        /// status "viewer", zero counts and false. twitchId and spawnType load as null.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref status, "status", "viewer");
            Scribe_Values.Look(ref twitchId, "twitchId");
            Scribe_Values.Look(ref subMonths, "subMonths", 0);
            Scribe_Values.Look(ref followMonths, "followMonths", 0);
            Scribe_Values.Look(ref timeouts, "timeouts", 0);
            Scribe_Values.Look(ref bans, "bans", 0);
            Scribe_Values.Look(ref followLoaded, "followLoaded", false);
            Scribe_Values.Look(ref spawnType, "spawnType");
        }
    }
}
