/*
 * Game component that drives the Twitch sync from ticks. Once the pool and registry are ready, it
 * runs the missing-id reconstruction a single time. Every tick it applies results queued by the
 * worker thread, under queueLock. Every 3750 ticks, when authenticated and the registry exists, it
 * starts a worker that fetches five lists and queues one SyncResult. Every tenth such interval it
 * first asks for a pool refill. The volatile syncing flag keeps a second fetch from starting while
 * one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;

namespace WorldOfRim.Sync
{
    public class TwitchSyncManager : GameComponent
    {
        private int tickCounter = 0;
        /// <summary>
        /// At 60 ticks per second (normal speed) this is 62.5 seconds; the pool check runs every 10
        /// intervals, i.e. every 37500 ticks.
        /// </summary>
        private const int SyncIntervalTicks = 3750;
        private int poolCheckCounter = 0;
        private const int PoolCheckInterval = 10;
        /// <summary>
        /// Volatile because the worker clears it in its finally block while the game thread reads
        /// it.
        /// </summary>
        private volatile bool syncing = false;
        private bool twitchIdsReconstructed = false;
        private bool loggedFirstSync = false;
        private readonly Queue<SyncResult> resultQueue = new Queue<SyncResult>();
        private readonly object queueLock = new object();

        public TwitchSyncManager(Game game) { }

        public override void GameComponentTick()
        {
            // One-time startup: reconstruct missing twitchIds from pool
            if (!twitchIdsReconstructed && WorldPawnPool.Loaded && TwitchPawnData.Instance != null)
            {
                StatusSyncer.ReconstructMissingTwitchIds();
                twitchIdsReconstructed = true;
                // Trigger an immediate sync on first world tick after reconstruction
                tickCounter = SyncIntervalTicks;
            }

            // SAFETY: process sync results queued by background thread — must run on game thread
            // before the early-return in the interval check (Map objects are valid here)
            lock (queueLock)
            {
                // Results are applied under the lock, including any BanEnforcer calls, so a worker
                // trying to enqueue waits until draining ends.
                while (resultQueue.Count > 0)
                {
                    var result = resultQueue.Dequeue();
                    StatusSyncer.ApplySyncResult(result);
                }
            }

            tickCounter++;
            if (tickCounter < SyncIntervalTicks) return;
            tickCounter = 0;

            if (!TwitchAuth.IsAuthenticated)
            {
                // The warning appears once; the flag is also set when a sync starts, so later loss
                // of authentication isn't reported.
                if (!loggedFirstSync)
                {
                    Log.Warning("[WorldOfRim] TwitchSync: not authenticated -- sync disabled. Connect to Twitch in mod settings.");
                    loggedFirstSync = true;
                }
                return;
            }

            if (TwitchPawnData.Instance == null) return;

            // Periodic pool health check
            poolCheckCounter++;
            if (poolCheckCounter >= PoolCheckInterval)
            {
                poolCheckCounter = 0;
                TwitchPawnGenerator.RefillPoolIfNeeded();
            }

            // While a previous fetch is still running this interval is skipped; the counter is
            // already reset, so the next try comes a full interval later.
            if (syncing) return;
            syncing = true;
            loggedFirstSync = true;

            // Run all HTTP on background thread — game thread is never blocked
            var bgThread = new System.Threading.Thread(() =>
            {
                try
                {
                    string streamerId = TwitchAuth.StreamerId;
                    // Without a streamer id the worker exits without queuing anything.
                    if (string.IsNullOrEmpty(streamerId)) { syncing = false; return; }

                    // The five lists are fetched one after another on this thread; each stops
                    // early on a failed page, so one bad endpoint yields a partial or empty set.
                    var moderatorIds = StatusSyncer.FetchAllUserIds(
                        "https://api.twitch.tv/helix/moderation/moderators?broadcaster_id=" + streamerId + "&first=100");
                    var vipIds = StatusSyncer.FetchAllUserIds(
                        "https://api.twitch.tv/helix/channels/vips?broadcaster_id=" + streamerId + "&first=100");
                    var bannedIds = StatusSyncer.FetchAllUserIds(
                        "https://api.twitch.tv/helix/moderation/banned?broadcaster_id=" + streamerId + "&first=100");
                    var subscriberIds = StatusSyncer.FetchAllUserIds(
                        "https://api.twitch.tv/helix/subscriptions?broadcaster_id=" + streamerId + "&first=100");
                    var followerIds = StatusSyncer.FetchAllUserIds(
                        "https://api.twitch.tv/helix/channels/followers?broadcaster_id=" + streamerId + "&first=100");

                    // Logging is handed to LongEventHandler.ExecuteWhenFinished instead of being
                    // done from the worker.
                    LongEventHandler.ExecuteWhenFinished(() =>
                    {
                        Log.Message($"[WorldOfRim] TwitchSync fetched: {moderatorIds.Count} mods, {vipIds.Count} VIPs, {bannedIds.Count} banned, {subscriberIds.Count} subs, {followerIds.Count} followers");
                    });

                    lock (queueLock)
                    {
                        // Queued under the lock; the next game tick drains and applies it.
                        resultQueue.Enqueue(new SyncResult
                        {
                            moderatorIds = moderatorIds,
                            vipIds = vipIds,
                            bannedIds = bannedIds,
                            subscriberIds = subscriberIds,
                            followerIds = followerIds
                        });
                    }
                }
                catch (Exception ex)
                {
                    LongEventHandler.ExecuteWhenFinished(() =>
                    {
                        Log.Error("[WorldOfRim] TwitchSyncManager error: " + ex.Message);
                    });
                }
                finally { syncing = false; }
            });
            // Not joined: the game thread learns of completion only through the queue and the
            // syncing flag.
            bgThread.Start();
        }
    }
}
