/*
 * An inspector tab for pawns that TwitchPawnData links to a viewer shows status, Twitch ID, sub
 * and follow durations, timeouts and bans. When the streamer is authenticated, the first draw
 * starts a background thread that queries the Twitch Helix follower and subscription endpoints.
 * The results are queued back to the game's thread as a long event to update the shared
 * TwitchInfo. The static fetching set holds ids with a request in flight, which blocks repeat
 * requests and drives the "Syncing..." line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Pawns;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.UI
{
    public class ITab_Pawn_Twitch : ITab
    {
        private Vector2 scrollPosition;

        public ITab_Pawn_Twitch()
        {
            // labelKey is the translation key for the tab caption.
            size = new Vector2(400f, 320f);
            labelKey = "TabTwitch";
        }

        public override bool IsVisible
        {
            get
            {
                // The tab is hidden unless pawn data exists and this pawn has an entry.
                if (TwitchPawnData.Instance == null) return false;
                Pawn pawn = SelPawn;
                if (pawn == null) return false;
                TwitchInfo info;
                return TwitchPawnData.Instance.TryGetInfo(pawn, out info);
            }
        }

        protected override void FillTab()
        {
            try
            {
                Pawn pawn = SelPawn;
                if (pawn == null) return;
                if (TwitchPawnData.Instance == null) return;
                TwitchInfo info;
                if (!TwitchPawnData.Instance.TryGetInfo(pawn, out info)) return;

                // Fetches only when the id is present, the streamer is authenticated, the follow
                // data is not loaded and no request is running. A success sets followLoaded and
                // stops later fetches, while a failure leaves it false so a later draw retries.
                if (!string.IsNullOrEmpty(info.twitchId) && TwitchAuth.IsAuthenticated && !info.followLoaded && !fetching.Contains(info.twitchId))
                {
                    FetchPawnDetails(info);
                }

                Rect innerRect = new Rect(0f, 0f, size.x, size.y).ContractedBy(16f);
                // innerRect is 368 by 288 after the 16-pixel contraction; the fixed 280-high view
                // sits inside it, 16 pixels narrower to leave room for the scrollbar.
                Rect viewRect = new Rect(0f, 0f, innerRect.width - 16f, 280f);
                Widgets.BeginScrollView(innerRect, ref scrollPosition, viewRect, true);

                float y = 0f;
                float lineHeight = 28f;
                float width = viewRect.width;

                // The font, anchor and colour are saved so they can be restored after the tab
                // changes them.
                TextAnchor oldAnchor = Text.Anchor;
                GameFont oldFont = Text.Font;
                Color oldColor = GUI.color;

                Text.Font = GameFont.Medium;
                Text.Anchor = TextAnchor.MiddleCenter;

                // The status string is parsed once and then picks both the label text and its
                // colour.
                TwitchStatus status = TwitchStatusHelper.Parse(info.status);
                GUI.color = TwitchStatusHelper.ToTabColor(status);
                string statusLabel = TwitchStatusHelper.ToLabel(status);
                Widgets.Label(new Rect(0f, y, width, 36f), statusLabel);
                y += 40f;

                GUI.color = new Color(1f, 1f, 1f, 0.3f);
                Widgets.DrawLineHorizontal(0f, y, width);
                y += 8f;

                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.MiddleLeft;
                GUI.color = Color.white;

                if (!string.IsNullOrEmpty(info.twitchId))
                    DrawInfoLine(ref y, lineHeight, width, "Twitch ID", info.twitchId, new Color(0.6f, 0.4f, 1f));

                DrawInfoLine(ref y, lineHeight, width, "Abonnement", FormatMonths(info.subMonths), new Color(0.6f, 0.2f, 0.8f));
                DrawInfoLine(ref y, lineHeight, width, "Follow", FormatMonths(info.followMonths), new Color(0.3f, 0.5f, 1f));

                y += 8f;
                GUI.color = new Color(1f, 1f, 1f, 0.3f);
                Widgets.DrawLineHorizontal(0f, y, width);
                y += 8f;

                GUI.color = Color.white;
                // Non-zero timeout and ban counts get warning colours, and zero stays white.
                DrawInfoLine(ref y, lineHeight, width, "Timeouts", info.timeouts.ToString(), info.timeouts > 0 ? new Color(1f, 0.7f, 0.2f) : Color.white);
                DrawInfoLine(ref y, lineHeight, width, "Bans", info.bans.ToString(), info.bans > 0 ? new Color(1f, 0.3f, 0.3f) : Color.white);

                if (fetching.Contains(info.twitchId))
                {
                    y += 8f;
                    GUI.color = new Color(0.6f, 0.6f, 0.6f);
                    Text.Anchor = TextAnchor.MiddleCenter;
                    Widgets.Label(new Rect(0f, y, width, lineHeight), "Syncing...");
                }

                Text.Anchor = oldAnchor;
                Text.Font = oldFont;
                GUI.color = oldColor;

                Widgets.EndScrollView();
            }
            catch (Exception e)
            {
                Log.ErrorOnce("[WorldOfRim] ITab_Pawn_Twitch error: " + e.Message, 947523);
            }
        }

        /// <summary>
        /// Ids are added on the UI thread when a fetch starts and removed inside the queued
        /// callbacks.
        /// </summary>
        private static readonly HashSet<string> fetching = new HashSet<string>();

        private static void FetchPawnDetails(TwitchInfo info)
        {
            string twitchId = info.twitchId;
            string streamerId = TwitchAuth.StreamerId;
            // Without a streamer id nothing is marked, so each later draw checks again.
            if (string.IsNullOrEmpty(streamerId)) return;

            // The id is added before the thread starts, so the next frame's FillTab does not
            // launch a second request.
            fetching.Add(twitchId);
            new Thread(() =>
            {
                try
                {
                    string followUrl = "https://api.twitch.tv/helix/channels/followers?broadcaster_id=" + streamerId + "&user_id=" + twitchId;
                    string followJson = TwitchAuth.TwitchGet(followUrl);
                    string followedAt = null;
                    bool isFollower = false;
                    if (followJson != null)
                    {
                        string data = JsonParser.ExtractArrayContent(followJson, "data");
                        // A non-empty data array counts as following, even if followed_at cannot
                        // be read.
                        if (data != null && data.Trim().Length > 0)
                        {
                            followedAt = JsonParser.ExtractString(data, "followed_at");
                            isFollower = true;
                        }
                    }

                    string subUrl = "https://api.twitch.tv/helix/subscriptions?broadcaster_id=" + streamerId + "&user_id=" + twitchId;
                    string subJson = TwitchAuth.TwitchGet(subUrl);
                    bool isSub = false;
                    if (subJson != null)
                    {
                        string subData = JsonParser.ExtractArrayContent(subJson, "data");
                        if (subData != null && subData.Trim().Length > 0)
                        {
                            string subUserId = JsonParser.ExtractString(subData, "user_id");
                            // Counts as a subscriber when the first data object has a user_id.
                            isSub = (subUserId != null);
                        }
                    }

                    // A failed request goes to the error path below, so nothing is changed and
                    // a later draw retries.
                    if (followJson == null || subJson == null)
                        throw new Exception("Twitch API request failed");

                    // The results are applied by a long event on the game's thread, not written
                    // from the worker thread.
                    LongEventHandler.QueueLongEvent(() =>
                    {
                        if (followedAt != null)
                            info.followMonths = JsonParser.CalculateMonthsSince(followedAt);
                        info.followLoaded = true;

                        if (isSub)
                        {
                            // A subscriber keeps a larger existing count and otherwise gets at
                            // least 1, so 5 stays 5 and 0 becomes 1. A non-subscriber is reset to
                            // 0.
                            if (info.subMonths < 1) info.subMonths = 1;
                        }
                        else
                        {
                            info.subMonths = 0;
                        }

                        TwitchStatus currentStatus = TwitchStatusHelper.Parse(info.status);
                        // Moderator and Vip statuses are kept; any other status is replaced by the
                        // fetched subscriber, follower or viewer status.
                        if (currentStatus != TwitchStatus.Moderator && currentStatus != TwitchStatus.Vip)
                        {
                            if (isSub) info.status = "subscriber";
                            else if (isFollower) info.status = "follower";
                            else info.status = "viewer";
                        }

                        fetching.Remove(twitchId);
                        Log.Message("[WorldOfRim] TwitchTab fetched for " + twitchId + ": follow=" + isFollower + " (" + info.followMonths + "mo), sub=" + isSub);
                    }, "WorldOfRim_FetchingTwitchDetails", false, null, true, false);
                }
                catch (Exception e)
                {
                    // The error path still removes the id, which lets a later draw retry.
                    LongEventHandler.QueueLongEvent(() =>
                    {
                        fetching.Remove(twitchId);
                        Log.Warning("[WorldOfRim] TwitchTab fetch error for " + twitchId + ": " + e.Message);
                    }, "WorldOfRim_FetchingTwitchDetails", false, null, true, false);
                }
            }).Start();
        }

        /// <summary>
        /// Draws a gray label in the left 45% and a right-aligned coloured value in the remaining
        /// 55%. It then resets the anchor to MiddleLeft, restores the colour and advances y by one
        /// line.
        /// </summary>
        private void DrawInfoLine(ref float y, float lineHeight, float width, string label, string value, Color valueColor)
        {
            Color prevColor = GUI.color;
            GUI.color = Color.gray;
            Widgets.Label(new Rect(0f, y, width * 0.45f, lineHeight), label);
            GUI.color = valueColor;
            Text.Anchor = TextAnchor.MiddleRight;
            Widgets.Label(new Rect(width * 0.45f, y, width * 0.55f, lineHeight), value);
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = prevColor;
            y += lineHeight;
        }

        private static string FormatMonths(int months)
        {
            // Examples: 14 gives "1 an 2 mois", 24 gives "2 ans" and 5 gives "5 mois".
            if (months >= 12)
            {
                int years = months / 12;
                int rem = months % 12;
                if (rem > 0) return years + " an" + (years > 1 ? "s" : "") + " " + rem + " mois";
                return years + " an" + (years > 1 ? "s" : "");
            }
            return months + " mois";
        }
    }
}
