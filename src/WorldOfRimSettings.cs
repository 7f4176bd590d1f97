/*
 * Holds the values the mod keeps between sessions: the channel id, the Twitch tokens and streamer
 * identity, and the Supabase tokens. They are saved in the game's mod settings file, and each
 * defaults to an empty string.
 */
using Verse;

namespace WorldOfRim
{
    public class WorldOfRimSettings : ModSettings
    {
        public string channelId            = "";
        public string twitchAccessToken    = "";
        public string twitchRefreshToken   = "";
        public string twitchStreamerId     = "";
        public string twitchStreamerName   = "";
        public string supabaseToken        = "";
        public string supabaseRefreshToken = "";

        /// <summary>
        /// Each field is saved and loaded under a key equal to its name; a key missing from the
        /// file loads as an empty string.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref channelId,            "channelId",            "");
            Scribe_Values.Look(ref twitchAccessToken,    "twitchAccessToken",    "");
            Scribe_Values.Look(ref twitchRefreshToken,   "twitchRefreshToken",   "");
            Scribe_Values.Look(ref twitchStreamerId,     "twitchStreamerId",     "");
            Scribe_Values.Look(ref twitchStreamerName,   "twitchStreamerName",   "");
            Scribe_Values.Look(ref supabaseToken,        "supabaseToken",        "");
            Scribe_Values.Look(ref supabaseRefreshToken, "supabaseRefreshToken", "");
            base.ExposeData();
        }
    }
}
