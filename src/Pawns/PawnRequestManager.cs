/*
 * Turns viewer requests stored as Supabase rows into pawns on the current map, and reports those
 * pawns' deaths and resurrections back to the same table. All network work runs on short-lived
 * background threads. Every 300 ticks a poll takes the oldest pending request, parses it and puts
 * a SpawnRequest on a locked queue. The game tick drains that queue on the main thread and builds
 * and places each pawn by its arrival method, or hands Queue requests to WorldPawnPool's deploy
 * queue. Each outcome is written back as a queued, spawned or rejected status. Separate tick
 * counters drive a dead-pawn check and a resurrection poll, and tunnel arrivals wait in a deferred
 * list until their emergence tick.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;
using Verse.Sound;
using UnityEngine;
using System.Threading;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Pawns
{
    /// <summary>
    /// GameComponent의 Tick에서 Supabase 폴링 + pawn 생성
    /// </summary>
    public class PawnRequestManager : GameComponent
    {
        /// <summary>
        /// RimWorld builds game components through a constructor that takes the Game, so this one
        /// exists only to satisfy that pattern and stores nothing.
        /// </summary>
        public PawnRequestManager(Game game) { }

        /// <summary>
        /// These static flags are copied from ModsConfig in FinalizeInit, so other code can read
        /// DLC state cheaply. They keep their previous value (false at first) until FinalizeInit
        /// has run.
        /// </summary>
        public static bool HasRoyalty { get; private set; }
        public static bool HasBiotech { get; private set; }
        public static bool HasAnomaly { get; private set; }
        public static bool HasIdeology { get; private set; }

        /// <summary>
        /// The DLC flags are refreshed before the two background jobs start. Both jobs return at
        /// once when no channel id is configured.
        /// </summary>
        public override void FinalizeInit()
        {
            base.FinalizeInit();
            HasRoyalty = ModsConfig.RoyaltyActive;
            HasBiotech = ModsConfig.BiotechActive;
            HasAnomaly = ModsConfig.AnomalyActive;
            HasIdeology = ModsConfig.IdeologyActive;
            Log.Message($"[WorldOfRim] DLC: Royalty={HasRoyalty} Biotech={HasBiotech} Ideology={HasIdeology} Anomaly={HasAnomaly}");
            PushGameId();
            RestoreDeployQueue();
        }

        private void PushGameId()
        {
            // Without a channel id there is no streamer_config row to address, so nothing is sent.
            string channelId = Main.Settings?.channelId;
            if (string.IsNullOrEmpty(channelId)) return;

            // The game id is the seed joined to the world's persistentRandomValue by an
            // underscore; for example, seed "abc" and value 12345 give "abc_12345".
            // CheckForDeadPawns rebuilds the same format, so its death reports carry a matching
            // id.
            string seed = Find.World.info.seedString ?? "unknown";
            int randomValue = Find.World.info.persistentRandomValue;
            string gameId = $"{seed}_{randomValue}";

            // The PATCH runs on its own thread so the network call does not stall game loading. A
            // failure is only logged, and the push is not retried.
            new Thread(() =>
            {
                try
                {
                    string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/streamer_config" +
                        $"?channel_id=eq.{Uri.EscapeDataString(channelId)}";
                    // Esc escapes backslashes and quotes so the id stays a valid JSON string
                    // inside the hand-built body.
                    string body = "{\"game_id\":\"" + Esc(gameId) + "\"}";
                    SupabaseClient.Patch(url, body, useServiceKey: false);
                    Log.Message($"[WorldOfRim] game_id pushed: {gameId}");
                }
                catch (Exception ex)
                {
                    Log.Warning("[WorldOfRim] Failed to push game_id: " + ex.Message);
                }
            }).Start();
        }

        /// <summary>
        /// Reads every request for this channel that the server still has in queued status, ordered
        /// oldest first by created_at, and puts each one back into WorldPawnPool's deploy queue
        /// when the game initialises.
        /// </summary>
        private void RestoreDeployQueue()
        {
            string channelId = Main.Settings?.channelId;
            if (string.IsNullOrEmpty(channelId)) return;

            new Thread(() =>
            {
                try
                {
                    string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                        $"?channel_id=eq.{Uri.EscapeDataString(channelId)}&status=eq.queued&order=created_at.asc";
                    string json = SupabaseClient.Get(url, useServiceKey: false);
                    // A null response or an empty JSON array means there is nothing to restore.
                    if (json == null || json == "[]") return;

                    string[] objects = JsonParser.SplitObjects(json);
                    foreach (string obj in objects)
                    {
                        string reqId = JsonParser.ExtractString(obj, "id");
                        string tid = JsonParser.ExtractString(obj, "twitch_id");
                        string vname = JsonParser.ExtractString(obj, "viewer_name");
                        string config = JsonParser.ExtractObject(obj, "pawn_config");
                        // Rows that lack an id or a pawn_config object are skipped. A missing
                        // viewer name falls back to "Colonist".
                        if (reqId != null && config != null)
                        {
                            WorldPawnPool.EnqueueDeploy(reqId, tid, vname ?? "Colonist", config);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[WorldOfRim] Failed to restore deploy queue: " + ex.Message);
                }
            }).Start();
        }

        /// <summary>
        /// Each call does the following in order: one-time pawn generation, due tunnel emergences,
        /// draining the spawn queue, the death and resurrection checks, and then the request poll,
        /// which is gated by its own interval.
        /// </summary>
        public override void GameComponentTick()
        {
            // TwitchAuth 완료 + 맵 존재 시 한 번만 pawn 생성
            if (!_pawnGenTriggered && TwitchAuth.IsAuthenticated && Find.CurrentMap != null)
            {
                // The flag is set before the generator calls, so a throw inside them does not
                // cause a retry on later ticks. Because the flag is an instance field, generation
                // runs once per component instance.
                _pawnGenTriggered = true;
                TwitchPawnGenerator.FetchAndGeneratePawns();
                TwitchPawnGenerator.RefillPoolIfNeeded();
            }
            // 지연 Tunnel 스폰 처리
            if (deferredSpawns.Count > 0)
                ProcessDeferredSpawns();

            // 메인 스레드에서 큐 처리
            lock (queueLock)
            {
                // The lock is held for the whole drain, so the polling thread's Enqueue waits
                // until this loop ends. Each request is dequeued before any work on it, so a
                // request that throws is never attempted again.
                while (spawnQueue.Count > 0)
                {
                    var req = spawnQueue.Dequeue();
                    try
                    {
                        // Queue requests are not placed on the map. They join WorldPawnPool's
                        // deploy queue, and the continue skips the spawned status update below.
                        if (req.spawnMethod == SpawnMethod.Queue)
                        {
                            WorldPawnPool.EnqueueDeploy(req.requestId, req.twitchId, req.pawnName, req.pawnConfigJson);
                            // 큐 대기 중 — 상태를 queued로 갱신
                            string qReqId = req.requestId;
                            new Thread(() =>
                            {
                                try
                                {
                                    string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                                        $"?id=eq.{Uri.EscapeDataString(qReqId)}";
                                    SupabaseClient.Patch(url, "{\"status\":\"queued\"}", useServiceKey: false);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("[WorldOfRim] Failed to update request status: " + ex.Message);
                                }
                            }).Start();
                            continue;
                        }

                        // Any return from SpawnPawn that does not throw counts as success here,
                        // and the row is then patched to spawned on a fire-and-forget thread so
                        // the tick never waits on the network.
                        SpawnPawn(req);
                        Log.Message($"[WorldOfRim] Pawn '{req.pawnName}' spawned via {req.spawnMethod}!");

                        // Supabase: 상태 업데이트
                        string reqId = req.requestId;
                        new Thread(() =>
                        {
                            try
                            {
                                string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                                    $"?id=eq.{Uri.EscapeDataString(reqId)}";
                                SupabaseClient.Patch(url, "{\"status\":\"spawned\"}", useServiceKey: false);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("[WorldOfRim] Failed to update request status: " + ex.Message);
                            }
                        }).Start();
                    }
                    catch (Exception ex)
                    {
                        // Any exception from spawning or from the Queue branch marks the row
                        // rejected, so it no longer appears as pending on the server.
                        Log.Error("[WorldOfRim] Failed to spawn pawn: " + ex.Message);

                        {
                            string errReqId = req.requestId;
                            new Thread(() =>
                            {
                                try
                                {
                                    string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                                        $"?id=eq.{Uri.EscapeDataString(errReqId)}";
                                    SupabaseClient.Patch(url, "{\"status\":\"rejected\"}", useServiceKey: false);
                                }
                                catch (Exception ex2)
                                {
                                    Log.Warning("[WorldOfRim] Failed to reject failed request: " + ex2.Message);
                                }
                            }).Start();
                        }
                    }
                }
            }
            // 조건 충족 폰 사망 감지 (매 틱 빠르게 실행)
            string channelId = Main.Settings?.channelId;
            // The death check and the resurrection poll are called on every tick but throttle
            // themselves with their own counters. They run before the poll-interval return below,
            // so tickCounter does not gate them. Both return at once when the channel id is empty.
            CheckForDeadPawns(channelId);
            PollResurrections(channelId);

            // tickCounter counts calls since the last reset. For example, a poll can start on the
            // 300th call after the last one, and then the counter goes back to 0.
            tickCounter++;
            if (tickCounter < PollIntervalTicks) return;
            tickCounter = 0;

            if (string.IsNullOrEmpty(channelId)) return;

            // 폴링 중이면 스킵 (겹침 방지)
            if (polling) return;
            // polling is set on the main thread before the worker starts. If a poll is still
            // running when the next interval comes, that interval is skipped instead of starting a
            // second overlapping request.
            polling = true;

            // 백그라운드 스레드에서 폴링
            new Thread(() =>
            {
                try
                {
                    // The query asks only for the oldest pending row (limit=1), so at most one new
                    // request reaches the spawn queue per interval. For example, four pending rows
                    // need at least four intervals, which is 1200 ticks.
                    // Taken rows that were read as pending again are left out, so one that stays
                    // pending (no pawn_config, or a status patch that failed) does not hold back
                    // the rows behind it.
                    string stalled;
                    lock (handledRequestIds) stalled = string.Join(",", stalledRequestIds);
                    string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                        $"?channel_id=eq.{Uri.EscapeDataString(channelId)}" +
                        $"&status=eq.pending&order=created_at.asc&limit=1" +
                        (stalled.Length > 0 ? "&id=not.in.(" + Uri.EscapeDataString(stalled) + ")" : "");
                    string json = SupabaseClient.Get(url, useServiceKey: false);

                    // The check for an "id" key quickly rejects responses that hold no row before
                    // any parsing is done.
                    if (json == null || json == "[]" || !json.Contains("\"id\""))
                    {
                        polling = false;
                        return;
                    }

                    // 가장 오래된 pending 엔트리 처리
                    string firstObj = JsonParser.ExtractFirstObject(json);
                    if (firstObj == null) { polling = false; return; }

                    string requestId = JsonParser.ExtractString(firstObj, "id");
                    if (requestId == null) { polling = false; return; }

                    // 중복 방지
                    lock (handledRequestIds)
                    {
                        // The set remembers every id taken during this session. If the status
                        // patch from an earlier round has not reached the server yet, the same row
                        // still reads as pending and is skipped here rather than spawned twice.
                        // Such a row is also left out of later polls.
                        if (handledRequestIds.Contains(requestId)) { stalledRequestIds.Add(requestId); polling = false; return; }
                        handledRequestIds.Add(requestId);
                    }

                    // DB 컬럼에서 직접 읽기 (twitch_id, viewer_name + pawn_config)
                    string twitchId = JsonParser.ExtractString(firstObj, "twitch_id");
                    string viewerName = JsonParser.ExtractString(firstObj, "viewer_name");
                    string configJson = JsonParser.ExtractObject(firstObj, "pawn_config");
                    string spawnTypeStr = JsonParser.ExtractString(firstObj, "spawn_type");

                    if (requestId == null || configJson == null)
                    {
                        Log.Warning("[WorldOfRim] Failed to parse pawn request JSON.");
                        polling = false;
                        return;
                    }

                    SpawnMethod method = ParseSpawnMethod(spawnTypeStr);

                    string configName = JsonParser.ExtractString(configJson, "name");
                    // The display name is chosen in this order: the viewer_name column, then the
                    // name inside pawn_config, then "Colonist".
                    string pawnName = viewerName ?? configName ?? "Colonist";

                    // Twitch 데이터 파싱 (pawn_config에서)
                    TwitchInfo twitchInfo = null;
                    // The optional twitch sub-object fills TwitchInfo. Each count is parsed with
                    // int.TryParse, which writes 0 into the field when the text does not parse. A
                    // missing key leaves the field at its default.
                    string twitchObj = JsonParser.ExtractObject(configJson, "twitch");
                    if (twitchObj != null)
                    {
                        twitchInfo = new TwitchInfo();
                        string status = JsonParser.ExtractString(twitchObj, "status");
                        if (status != null) twitchInfo.status = status;
                        string subM = JsonParser.ExtractNumber(twitchObj, "sub_months");
                        if (subM != null) int.TryParse(subM, out twitchInfo.subMonths);
                        string followM = JsonParser.ExtractNumber(twitchObj, "follow_months");
                        if (followM != null) int.TryParse(followM, out twitchInfo.followMonths);
                        string to = JsonParser.ExtractNumber(twitchObj, "timeouts");
                        if (to != null) int.TryParse(to, out twitchInfo.timeouts);
                        string bn = JsonParser.ExtractNumber(twitchObj, "bans");
                        if (bn != null) int.TryParse(bn, out twitchInfo.bans);
                        // Without a twitch sub-object but with a twitch_id, a bare TwitchInfo is
                        // still made, so SpawnPawn registers the pawn and renames it.
                        twitchInfo.twitchId = twitchId;
                    }
                    else if (twitchId != null)
                    {
                        // twitch_id만 있고 twitch 데이터 없을 경우 최소 기본값 생성
                        twitchInfo = new TwitchInfo { twitchId = twitchId };
                    }

                    Log.Message($"[WorldOfRim] Pawn request received: {pawnName} " +
                        $"from {viewerName} (spawn: {method})");

                    // Enqueueing uses the same lock that the tick holds while draining, so a
                    // request is never added halfway through a dequeue.
                    lock (queueLock)
                    {
                        spawnQueue.Enqueue(new SpawnRequest
                        {
                            requestId = requestId,
                            twitchId = twitchId,
                            pawnName = pawnName,
                            pawnConfigJson = configJson,
                            twitchInfo = twitchInfo,
                            spawnMethod = method,
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("[WorldOfRim] Polling error: " + ex.Message);
                }
                finally
                {
                    // The finally block clears polling on every path, including exceptions. The
                    // early returns above also clear it themselves.
                    polling = false;
                }
            }).Start();
        }

        /// <summary>
        /// deathCheckRunning is set on the main thread and cleared by the worker thread, which is
        /// why it is volatile. While it is set, the check is skipped but the counter keeps rising,
        /// so the next check starts on the first tick after the worker finishes.
        /// </summary>
        private volatile bool deathCheckRunning = false; // 동시 실행 방지 플래그

        /// <summary>
        /// 조건 충족 폰 사망 감지 — 등록된 폰 중 사망한 폰을 Supabase에 보고
        /// </summary>
        private void CheckForDeadPawns(string channelId)
        {
            if (string.IsNullOrEmpty(channelId)) return;
            deathCheckTickCounter++;
            // The scan runs at most once every DeathCheckTicks (180) calls, and never while a
            // previous report thread is still running.
            if (deathCheckTickCounter < DeathCheckTicks || deathCheckRunning) return;
            deathCheckTickCounter = 0;

            if (TwitchPawnData.Instance == null) return;

            var allRegistered = TwitchPawnData.Instance.GetAllRegistered();
            if (allRegistered.Count == 0) return;

            List<DeadPawnReport> deadList = null;
            foreach (var entry in allRegistered)
            {
                int thingId = entry.Key;
                var info = entry.Value;
                if (string.IsNullOrEmpty(info.twitchId)) continue;
                // reportedDeadPawns makes each death reported once. ClearDeadReport removes the
                // entry after a resurrection so a later death is reported again.
                if (reportedDeadPawns.Contains(thingId)) continue;

                // The pawn is looked up by twitch id rather than by the registry key. A pawn that
                // is not found, or that is alive, is left unmarked and checked again on the next
                // scan; one that belongs to another entry of the same viewer is reported by that
                // entry alone.
                var pawn = TwitchPawnData.Instance.FindPawnByTwitchId(info.twitchId);
                if (pawn == null || !pawn.Dead || pawn.thingIDNumber != thingId) continue;

                reportedDeadPawns.Add(thingId);
                // Nick and Last come from the NameTriple that SpawnPawn sets (nickname and request
                // name). Other name types fall back to the short label and an empty viewer name.
                string nickname = (pawn.Name as NameTriple)?.Nick ?? pawn.LabelShort;
                string viewerName = (pawn.Name as NameTriple)?.Last ?? "";
                string worldSeed = Find.World?.info?.seedString ?? "unknown";
                int randomValue = Find.World?.info?.persistentRandomValue ?? 0;
                // This uses the same seed_value format as PushGameId. When no world is loaded, the
                // id becomes "unknown_0".
                string gameId = $"{worldSeed}_{randomValue}";

                // The list is created only when a death is found, so no thread is started on quiet
                // scans.
                if (deadList == null) deadList = new List<DeadPawnReport>();
                deadList.Add(new DeadPawnReport
                {
                    twitchId = info.twitchId,
                    nickname = nickname,
                    viewerName = viewerName,
                    gameId = gameId,
                });
                Log.Message($"[WorldOfRim] Pawn death detected: {nickname} (twitch_id={info.twitchId})");
            }
            if (deadList == null || deadList.Count == 0) return;
            // The flag is raised only when there is work to do, just before the worker starts.
            deathCheckRunning = true;

            new Thread(() =>
            {
                try
                {
                    foreach (var rpt in deadList)
                    {
                        // Each report has its own try block, so one failed network call does not
                        // stop the remaining reports.
                        try
                        {
                            // twitch_id + channel_id로 가장 최근 요청 조회
                            string patchUrl = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                                $"?twitch_id=eq.{Uri.EscapeDataString(rpt.twitchId)}" +
                                $"&channel_id=eq.{Uri.EscapeDataString(channelId)}" +
                                $"&status=in.(spawned,queued,resurrected)&order=created_at.desc&limit=1";
                            // This finds the viewer's newest request on this channel whose status
                            // is spawned, queued or resurrected, and that row is marked dead.
                            string qRes = SupabaseClient.Get(patchUrl, useServiceKey: false);
                            string reqId = null;
                            if (!string.IsNullOrEmpty(qRes) && qRes != "[]")
                            {
                                string obj = JsonParser.ExtractFirstObject(qRes);
                                if (obj != null) reqId = JsonParser.ExtractString(obj, "id");
                            }

                            if (reqId != null)
                            {
                                string statusUrl = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                                    $"?id=eq.{Uri.EscapeDataString(reqId)}";
                                SupabaseClient.Patch(statusUrl, "{\"status\":\"dead\"}", useServiceKey: false);
                                Log.Message($"[WorldOfRim] Pawn request {reqId} marked as dead.");
                            }
                            else
                            {
                                // When no such row exists, a new row is posted with status dead,
                                // the game id, and a minimal pawn_config holding the nickname,
                                // slot_index 1 and the viewer name.
                                string postUrl = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests";
                                string configJson = $"{{\"nickname\":\"{Esc(rpt.nickname)}\",\"slot_index\":1,\"name\":\"{Esc(rpt.viewerName)}\"}}";
                                string postBody = $"{{\"channel_id\":\"{Esc(channelId)}\",\"twitch_id\":\"{Esc(rpt.twitchId)}\",\"viewer_name\":\"{Esc(rpt.viewerName)}\",\"pawn_config\":{configJson},\"status\":\"dead\",\"game_id\":\"{Esc(rpt.gameId)}\"}}";
                                SupabaseClient.Post(postUrl, postBody, null, useServiceKey: false);
                                Log.Message($"[WorldOfRim] Created dead pawn_request for {rpt.twitchId}.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"[WorldOfRim] Death report error for {rpt.twitchId}: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex) { Log.Warning($"[WorldOfRim] Death check thread error: {ex.Message}"); }
                finally { deathCheckRunning = false; }
            }).Start();
        }

        /// <summary>
        /// 해당 twitchId 폰의 사망 보고 기록을 지움 (부활 후 다시 보고되도록)
        /// </summary>
        public void ClearDeadReport(string twitchId)
        {
            // The method finds the first registered entry with this twitch id whose death was
            // reported and removes that entry's key from reportedDeadPawns. It does nothing when
            // the id is empty or no registry instance exists.
            if (string.IsNullOrEmpty(twitchId)) return;
            if (TwitchPawnData.Instance != null)
            {
                foreach (var kvp in TwitchPawnData.Instance.GetAllRegistered())
                {
                    if (kvp.Value.twitchId == twitchId && reportedDeadPawns.Remove(kvp.Key))
                    {
                        Log.Message($"[WorldOfRim] Cleared dead report for thingId={kvp.Key} twitchId={twitchId}");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// This uses the same counter-and-flag pattern as the death check, with ResurrectPollTicks
        /// (300). Each poll takes at most one waiting-resurrect row, and the query gives no order.
        /// </summary>
        private void PollResurrections(string channelId)
        {
            if (string.IsNullOrEmpty(channelId)) return;
            resurrectTickCounter++;
            if (resurrectTickCounter < ResurrectPollTicks || resurrectPolling) return;
            resurrectTickCounter = 0;
            resurrectPolling = true;

            new Thread(() =>
            {
                try
                {
                    string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests" +
                        $"?channel_id=eq.{Uri.EscapeDataString(channelId)}&status=eq.waiting-resurrect&limit=1";
                    string json = SupabaseClient.Get(url, useServiceKey: false);
                    if (json == null || json == "[]") return;

                    var firstObj = JsonParser.ExtractFirstObject(json);
                    if (firstObj == null) return;
                    string reqId = JsonParser.ExtractString(firstObj, "id");
                    if (reqId == null) return;
                    // The id is marked as handled before the pawn is looked up, so a row whose
                    // pawn cannot be found is not tried again during this session. The set is
                    // apart from the spawn poll's, since a spawned row is set to waiting-resurrect
                    // after its pawn died.
                    lock (handledResurrectIds)
                    {
                        if (handledResurrectIds.Contains(reqId)) return;
                        handledResurrectIds.Add(reqId);
                    }
                    string twitchId = JsonParser.ExtractString(firstObj, "twitch_id");
                    if (reqId == null || twitchId == null) return;

                    // The event is queued with asynchronous execution off, so its body runs on the
                    // game thread rather than the polling thread, which is where pawns and the map
                    // are touched.
                    LongEventHandler.QueueLongEvent(() =>
                    {
                        try
                        {
                            var pawn = TwitchPawnData.Instance?.FindPawnByTwitchId(twitchId);
                            if (pawn == null || !pawn.Dead) { Log.Warning($"[WorldOfRim] Resurrect: no dead pawn found for {twitchId}"); return; }

                            // After the resurrection, ClearDeadReport lets CheckForDeadPawns
                            // report this pawn again if it dies later.
                            ResurrectionUtility.TryResurrect(pawn, null);
                            Log.Message($"[WorldOfRim] Pawn resurrected: {pawn.LabelShort}");

                            ClearDeadReport(twitchId);
                            if (pawn.Map != null)
                            {
                                // The visual effect is played only when the resurrected pawn is on
                                // a map.
                                FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.PsycastAreaEffect, 2.0f);
                            }
                            // The resurrected status is sent only when the steps above finish
                            // without throwing. A failure is logged and leaves the server row as
                            // it was.
                            new Thread(() =>
                            {
                                try
                                {
                                    string patchUrl = $"{SupabaseClient.SupabaseUrl}/rest/v1/pawn_requests?id=eq.{Uri.EscapeDataString(reqId)}";
                                    SupabaseClient.Patch(patchUrl, "{\"status\":\"resurrected\"}", useServiceKey: false);
                                    // The row can be marked dead and waiting-resurrect again.
                                    lock (handledResurrectIds) handledResurrectIds.Remove(reqId);
                                }
                                catch (Exception ex) { Log.Warning("[WorldOfRim] Failed to update resurrect status: " + ex.Message); }
                            }).Start();
                        }
                        catch (Exception ex) { Log.Error($"[WorldOfRim] Resurrect failed: {ex.Message}"); }
                    }, "WorldOfRim_Resurrecting", false, null, true, false);
                }
                catch (Exception ex) { Log.Warning("[WorldOfRim] Resurrect poll error: " + ex.Message); }
                finally { resurrectPolling = false; }
            }).Start();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a"b\ becomes a\"b\\. Null gives an empty string.
        /// </summary>
        private static string Esc(string s) => s?.Replace("\\", "\\\\")?.Replace("\"", "\\\"") ?? "";

        // ─────────────────────────────────────────
        // SPAWN METHOD HELPERS
        // ─────────────────────────────────────────

        private static SpawnMethod ParseSpawnMethod(string str)
        {
            // Matching is exact and case-sensitive. Null, empty and unknown strings all map to
            // Queue, so an unrecognised type is queued rather than spawned.
            if (string.IsNullOrEmpty(str)) return SpawnMethod.Queue;
            switch (str)
            {
                case "queue": return SpawnMethod.Queue;
                case "edge_wander": return SpawnMethod.EdgeWander;
                case "walk_in": return SpawnMethod.WalkIn;
                case "refugee_pod": return SpawnMethod.RefugeePod;
                case "drop_pod": return SpawnMethod.DropPod;
                case "stranger_in_black": return SpawnMethod.StrangerInBlack;
                case "infestation": return SpawnMethod.Infestation;
                case "shuttle": return SpawnMethod.Shuttle;
                case "raid_edge_walk": return SpawnMethod.RaidEdgeWalk;
                case "raid_drop_pod": return SpawnMethod.RaidDropPod;
                case "raid_infestation": return SpawnMethod.RaidInfestation;
                case "raid_shuttle": return SpawnMethod.RaidShuttle;
                case "siege": return SpawnMethod.Siege;
                default: return SpawnMethod.Queue;
            }
        }

        private bool IsEnemySpawn(SpawnMethod method)
        {
            // The five raid methods decide two things in SpawnPawn: the pawn gets a hostile
            // faction, and its spawnType becomes "enemy".
            switch (method)
            {
                case SpawnMethod.RaidEdgeWalk:
                case SpawnMethod.RaidDropPod:
                case SpawnMethod.RaidInfestation:
                case SpawnMethod.RaidShuttle:
                case SpawnMethod.Siege:
                    return true;
                default:
                    return false;
            }
        }

        private Faction GetHostileFaction()
        {
            // The first visible faction that is hostile to the player, not hidden and humanlike is
            // used. Otherwise the first Pirate faction is used, and if there is none, the player
            // faction.
            foreach (Faction f in Find.FactionManager.AllFactionsVisible)
            {
                if (f.HostileTo(Faction.OfPlayer) && !f.def.hidden && f.def.humanlikeFaction)
                    return f;
            }
            return Find.FactionManager.FirstFactionOfDef(FactionDefOf.Pirate)
                   ?? Faction.OfPlayer;
        }

        private void SpawnPawn(SpawnRequest req)
        {
            // SpawnPawn is called only from the tick's queue drain, so it runs on the main thread.
            // A missing map returns without throwing, which the caller treats as a spawn.
            var map = Find.CurrentMap;
            if (map == null)
            {
                Log.Warning("[WorldOfRim] No current map, cannot spawn pawn.");
                return;
            }

            bool isEnemy = IsEnemySpawn(req.spawnMethod);
            Faction faction = isEnemy ? GetHostileFaction() : Faction.OfPlayer;

            // PawnBuilder에서 적대 faction으로 직접 적용
            Pawn pawn = PawnBuilder.Build(req.pawnConfigJson, req.pawnName, req.twitchId, faction, PawnBuildContext.InGame);
            if (pawn == null)
            {
                // Thrown so the caller marks the request rejected rather than spawned.
                throw new Exception("PawnBuilder.Build returned null for " + req.pawnName);
            }

            // The nickname used in letters comes from pawn_config and falls back to the request
            // name.
            string nickname = JsonParser.ExtractString(req.pawnConfigJson, "nickname") ?? req.pawnName;

            // TwitchInfo 등록 — 적대 폰은 spawnType을 "enemy"로 override해서 정착 시 처형되도록
            if (req.twitchInfo != null && TwitchPawnData.Instance != null)
            {
                // Only raid methods and EdgeWander override spawnType. Every other method keeps
                // whatever spawnType the TwitchInfo already held.
                if (isEnemy)
                    req.twitchInfo.spawnType = "enemy";
                else if (req.spawnMethod == SpawnMethod.EdgeWander)
                    req.twitchInfo.spawnType = "wanderer";
                TwitchPawnData.Instance.RegisterPawn(pawn, req.twitchInfo);

                // 트위치 상태 → 이름 prefix
                string namePrefix = TwitchStatusHelper.ToLabel(
                    TwitchStatusHelper.Parse(req.twitchInfo.status));
                // NameTriple takes first, nick and last, giving status label, nickname and request
                // name. CheckForDeadPawns reads the Nick and Last parts of this name back.
                pawn.Name = new NameTriple(namePrefix, nickname, req.pawnName);
            }

            // spawnCell defaults to the map centre. The camera jump and letter target use it
            // whenever a branch does not set its own cell.
            IntVec3 center = map.Center;
            IntVec3 spawnCell = center;
            string letterTitle;
            string letterDesc;
            LetterDef letterType;

            switch (req.spawnMethod)
            {
                case SpawnMethod.Queue:
                    // Queue pawns don't reach here (enqueued at spawn request level)
                    Log.Warning("[WorldOfRim] Queue should not reach SpawnPawn — enqueue instead.");
                    // Returning here skips UpsertPawn, the camera jump and the letter.
                    return;

                case SpawnMethod.EdgeWander:
                    // Pick a random reachable edge cell
                    if (RCellFinder.TryFindRandomPawnEntryCell(out var edgeCell, map, 0f, false))
                    {
                        GenSpawn.Spawn(pawn, edgeCell, map, WipeMode.Vanish);
                        spawnCell = edgeCell;
                    }
                    else
                    {
                        GenSpawn.Spawn(pawn, center, map, WipeMode.Vanish);
                    }
                    // The pawn is spawned first, then stripped of its faction and made a WildMan
                    // kind that joins if rescued. The psychotic wander state is started only when
                    // its def exists.
                    pawn.SetFactionDirect(null);
                    pawn.kindDef = PawnKindDefOf.WildMan;
                    pawn.mindState.WillJoinColonyIfRescued = true;
                    var wanderMood = DefDatabase<MentalStateDef>.GetNamedSilentFail("Wander_Psychotic");
                    if (wanderMood != null)
                        pawn.mindState.mentalStateHandler.TryStartMentalState(wanderMood, null, false, false);

                    letterTitle = "WorldOfRim_LetterVagabond".Translate();
                    letterDesc = string.Format("WorldOfRim_DescVagabond".Translate(), nickname);
                    letterType = LetterDefOf.NeutralEvent;
                    break;

                case SpawnMethod.WalkIn:
                    // Spawn at map edge, walk toward colony (no raid faction)
                    spawnCell = SpawnAtEdge(pawn, map, center);
                    letterTitle = "WorldOfRim_LetterWalkIn".Translate();
                    letterDesc = string.Format("WorldOfRim_DescWalkIn".Translate(), nickname);
                    letterType = LetterDefOf.PositiveEvent;
                    break;

                case SpawnMethod.RefugeePod:
                    // Open crashed pod — apply damage, no raid, joins if rescued
                    HealthUtility.DamageUntilDowned(pawn);
                    HealthUtility.DamageLegsUntilIncapableOfMoving(pawn);
                    pawn.mindState.WillJoinColonyIfRescued = true;
                    var podSpot = CellFinderLoose.RandomCellWith(
                        (IntVec3 c) => GenGrid.Standable(c, map) && !c.Roofed(map) && !c.Fogged(map), map);
                    DropPodUtility.MakeDropPodAt(podSpot, map, new ActiveTransporterInfo
                    {
                        SingleContainedThing = pawn,
                        openDelay = 40,
                        leaveSlag = true,
                    });
                    spawnCell = podSpot;
                    letterTitle = "WorldOfRim_LetterRefugeePod".Translate();
                    letterDesc = string.Format("WorldOfRim_DescRefugeePod".Translate(), nickname);
                    letterType = LetterDefOf.NeutralEvent;
                    break;

                case SpawnMethod.DropPod:
                    // The pod lands near the map centre, can punch through roofs, opens after 110
                    // ticks and leaves its contents forbidden.
                    DropPodUtility.DropThingsNear(center, map, new List<Thing> { pawn },
                        openDelay: 110, leaveSlag: false, canRoofPunch: true, forbid: true);
                    spawnCell = center;
                    letterTitle = "WorldOfRim_LetterDropPod".Translate();
                    letterDesc = string.Format("WorldOfRim_DescDropPod".Translate(), nickname);
                    letterType = LetterDefOf.PositiveEvent;
                    break;

                case SpawnMethod.StrangerInBlack:
                    // Spawn at edge, give black apparel
                    if (CellFinder.TryFindRandomEdgeCellWith(
                        (IntVec3 c) => GenGrid.Standable(c, map) && !c.Fogged(map) && map.reachability.CanReachColony(c),
                        map, CellFinder.EdgeRoadChance_Friendly, out var sibEdge))
                    {
                        GenSpawn.Spawn(pawn, sibEdge, map, WipeMode.Vanish);
                        spawnCell = sibEdge;
                    }
                    else
                    {
                        GenSpawn.Spawn(pawn, center, map, WipeMode.Vanish);
                    }
                    TryGiveBlackApparel(pawn);
                    letterTitle = "WorldOfRim_LetterStrangerInBlack".Translate();
                    letterDesc = string.Format("WorldOfRim_DescStrangerInBlack".Translate(), nickname);
                    letterType = LetterDefOf.PositiveEvent;
                    break;

                case SpawnMethod.Infestation:
                    // The pawn is not placed yet; ProcessDeferredSpawns places it later. Passing
                    // false means the deferred record carries no faction, so no raid AI is added
                    // when it emerges.
                    if (!InfestationCellFinder.TryFindCell(out var infCell, map))
                        infCell = center;
                    SpawnTunnelWithDeferredPawn(pawn, infCell, map, false);
                    spawnCell = infCell;
                    letterTitle = "WorldOfRim_LetterInfestation".Translate();
                    letterDesc = string.Format("WorldOfRim_DescInfestation".Translate(), nickname);
                    letterType = LetterDefOf.ThreatBig;
                    break;

                case SpawnMethod.Shuttle:
                    spawnCell = SpawnShuttle(pawn, map, center);
                    letterTitle = "WorldOfRim_LetterShuttle".Translate();
                    letterDesc = string.Format("WorldOfRim_DescShuttle".Translate(), nickname);
                    letterType = LetterDefOf.PositiveEvent;
                    break;

                case SpawnMethod.RaidEdgeWalk:
                    spawnCell = SpawnAtEdge(pawn, map, center);
                    // The pawn is already on the map when its assault lord is created.
                    SetupRaidBehavior(pawn, faction, map);
                    letterTitle = "WorldOfRim_LetterRaid".Translate();
                    letterDesc = string.Format("WorldOfRim_DescRaid".Translate(), nickname);
                    letterType = LetterDefOf.ThreatBig;
                    break;

                case SpawnMethod.RaidDropPod:
                    DropPodUtility.DropThingsNear(center, map, new List<Thing> { pawn },
                        openDelay: 110, leaveSlag: false, canRoofPunch: true, forbid: true);
                    spawnCell = center;
                    SetupRaidBehavior(pawn, faction, map);
                    letterTitle = "WorldOfRim_LetterRaidPod".Translate();
                    letterDesc = string.Format("WorldOfRim_DescRaidPod".Translate(), nickname);
                    letterType = LetterDefOf.ThreatBig;
                    break;

                case SpawnMethod.RaidInfestation:
                    if (!InfestationCellFinder.TryFindCell(out var rinfCell, map))
                        rinfCell = center;
                    // With true, the deferred record keeps the pawn's hostile faction, and raid AI
                    // is added when the pawn emerges from the tunnel.
                    SpawnTunnelWithDeferredPawn(pawn, rinfCell, map, true);
                    spawnCell = rinfCell;
                    letterTitle = "WorldOfRim_LetterRaidInfestation".Translate();
                    letterDesc = string.Format("WorldOfRim_DescRaidInfestation".Translate(), nickname);
                    letterType = LetterDefOf.ThreatBig;
                    break;

                case SpawnMethod.RaidShuttle:
                    spawnCell = SpawnShuttle(pawn, map, center);
                    SetupRaidBehavior(pawn, faction, map);
                    letterTitle = "WorldOfRim_LetterRaidShuttle".Translate();
                    letterDesc = string.Format("WorldOfRim_DescRaidShuttle".Translate(), nickname);
                    letterType = LetterDefOf.ThreatBig;
                    break;

                case SpawnMethod.Siege:
                    // If the siege position search throws, the pawn is placed at the map centre
                    // instead.
                    IntVec3 siegePos;
                    try
                    {
                        siegePos = RCellFinder.FindSiegePositionFrom(center, map);
                    }
                    catch { siegePos = center; }
                    GenSpawn.Spawn(pawn, siegePos, map, WipeMode.Vanish);
                    spawnCell = siegePos;
                    // The siege lord is anchored at the same cell the pawn was placed on.
                    SetupSiegeBehavior(pawn, faction, map, siegePos);
                    letterTitle = "WorldOfRim_LetterSiege".Translate();
                    letterDesc = string.Format("WorldOfRim_DescSiege".Translate(), nickname);
                    letterType = LetterDefOf.ThreatBig;
                    break;

                default:
                    // Any other method value falls back to an edge spawn with the default letter.
                    spawnCell = SpawnAtEdge(pawn, map, center);
                    letterTitle = "WorldOfRim_LetterDefault".Translate();
                    letterDesc = string.Format("WorldOfRim_DescDefault".Translate(), nickname);
                    letterType = LetterDefOf.PositiveEvent;
                    break;
            }

            // WorldPawnPool에 폰 등록/갱신
            if (req.twitchId != null && req.pawnConfigJson != null)
                WorldPawnPool.UpsertPawn(req.twitchId, req.pawnName, req.pawnConfigJson);

            // 스폰 방식별 Letter 알림 + 카메라
            CameraJumper.TryJump(new GlobalTargetInfo(spawnCell, map));
            // The letter targets spawnCell, which is the tunnel cell for infestations and the
            // landing spot for shuttles.
            Find.LetterStack.ReceiveLetter(letterTitle, letterDesc, letterType,
                new TargetInfo(spawnCell, map));
        }

        /// <summary>
        /// The method looks for a standable, unfogged edge cell using the friendly road chance. If
        /// none is found, it spawns the pawn at the fallback cell. It returns the cell actually
        /// used.
        /// </summary>
        private IntVec3 SpawnAtEdge(Pawn pawn, Map map, IntVec3 fallback)
        {
            if (CellFinder.TryFindRandomEdgeCellWith(
                (IntVec3 c) => GenGrid.Standable(c, map) && !c.Fogged(map),
                map, CellFinder.EdgeRoadChance_Friendly, out var edgeCell))
            {
                GenSpawn.Spawn(pawn, edgeCell, map, WipeMode.Vanish);
                return edgeCell;
            }
            GenSpawn.Spawn(pawn, fallback, map, WipeMode.Vanish);
            return fallback;
        }

        /// <summary>
        /// The shuttle lands at a distant raid drop centre, and its Unload job is added before
        /// FlyAway, so it lets the pawn out before leaving. Both a missing def and any exception
        /// place the pawn directly at the fallback cell.
        /// </summary>
        private IntVec3 SpawnShuttle(Pawn pawn, Map map, IntVec3 fallback)
        {
            try
            {
                var shuttleDef = TransportShipDefOf.Ship_Shuttle;
                if (shuttleDef == null)
                {
                    Log.Warning("[WorldOfRim] Ship_Shuttle def not found (Royalty DLC required). This should not happen.");
                    GenSpawn.Spawn(pawn, fallback, map, WipeMode.Vanish);
                    return fallback;
                }
                IntVec3 dropSpot = DropCellFinder.FindRaidDropCenterDistant(map, false);
                var ship = TransportShipMaker.MakeTransportShip(shuttleDef,
                    new List<Thing> { pawn });
                ship.ArriveAt(dropSpot, map.Parent);
                ship.AddJob(ShipJobDefOf.Unload);
                ship.AddJob(ShipJobDefOf.FlyAway);
                return dropSpot;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Shuttle spawn failed: " + ex.Message);
                GenSpawn.Spawn(pawn, fallback, map, WipeMode.Vanish);
                return fallback;
            }
        }

        /// <summary>
        /// Each call creates a new one-pawn lord, so every raid pawn acts as its own group. A
        /// failure is logged and leaves the pawn without raid AI.
        /// </summary>
        private void SetupRaidBehavior(Pawn pawn, Faction faction, Map map)
        {
            try
            {
                LordMaker.MakeNewLord(faction,
                    new LordJob_AssaultColony(faction,
                        true, true,
                        false, false,
                        true, false, false),
                    map, new List<Pawn> { pawn });
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Failed to setup raid AI: " + ex.Message);
            }
        }

        /// <summary>
        /// If the siege lord cannot be created, the pawn gets an ordinary assault lord instead.
        /// </summary>
        private void SetupSiegeBehavior(Pawn pawn, Faction faction, Map map, IntVec3 siegeSpot)
        {
            try
            {
                LordMaker.MakeNewLord(faction,
                    new LordJob_Siege(faction, siegeSpot, 200f), map,
                    new List<Pawn> { pawn });
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Siege setup failed, falling back to assault: " + ex.Message);
                SetupRaidBehavior(pawn, faction, map);
            }
        }

        /// <summary>
        /// The defs are looked up with GetNamedSilentFail, so a missing def simply skips that item.
        /// Both items are made from Cloth when that def exists.
        /// </summary>
        private void TryGiveBlackApparel(Pawn pawn)
        {
            try
            {
                // Try to give a duster cloak + hat
                ThingDef cloakDef = DefDatabase<ThingDef>.GetNamedSilentFail("Apparel_Duster");
                ThingDef hatDef = DefDatabase<ThingDef>.GetNamedSilentFail("Apparel_CowboyHat");
                ThingDef clothDef = DefDatabase<ThingDef>.GetNamedSilentFail("Cloth");

                if (cloakDef != null)
                {
                    // The tint of 0.1 on each channel is applied only when the item has a
                    // colorable comp. Otherwise the item keeps its default colour.
                    var cloak = (Apparel)ThingMaker.MakeThing(cloakDef, clothDef);
                    if (cloak.TryGetComp<CompColorable>() != null)
                        cloak.SetColor(new Color(0.1f, 0.1f, 0.1f));
                    pawn.apparel.Wear(cloak);
                }
                if (hatDef != null)
                {
                    var hat = (Apparel)ThingMaker.MakeThing(hatDef, clothDef);
                    if (hat.TryGetComp<CompColorable>() != null)
                        hat.SetColor(new Color(0.1f, 0.1f, 0.1f));
                    pawn.apparel.Wear(hat);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Failed to give black apparel: " + ex.Message);
            }
        }

        /// <summary>
        /// The tunnel spawner is placed at once, and the pawn is recorded to emerge 300 ticks
        /// later. If anything here throws, the pawn spawns directly at the cell, with raid AI when
        /// it is an enemy.
        /// </summary>
        private void SpawnTunnelWithDeferredPawn(Pawn pawn, IntVec3 cell, Map map, bool isEnemy)
        {
            try
            {
                // 내부 폰 스폰 없이 빈 껍데기 — 폰은 지연 스폰
                var spawner = ThingMaker.MakeThing(ThingDefOf.TunnelHiveSpawner);
                var tunnel = spawner as TunnelHiveSpawner;
                if (tunnel != null)
                {
                    // Zero insect points and spawnHive set to false leave only the tunnel visual,
                    // so no insects or hive appear with the pawn.
                    tunnel.insectsPoints = 0f;
                    tunnel.spawnHive = false;
                }
                GenSpawn.Spawn(spawner, cell, map, WipeMode.Vanish);

                int delayTicks = 300; // 5초 지연 — 땅 뚫고 나오는 연출
                // For example, a spawner placed at TicksGame 60000 releases its pawn on the first
                // tick at or after 60300.
                int spawnTick = Find.TickManager.TicksGame + delayTicks;
                // Only enemy records keep a faction, and ProcessDeferredSpawns uses it to decide
                // whether to add raid AI.
                Faction faction = isEnemy ? pawn.Faction : null;

                deferredSpawns.Add(new DeferredSpawn
                {
                    pawn = pawn,
                    cell = cell,
                    map = map,
                    spawnTick = spawnTick,
                    isEnemy = isEnemy,
                    faction = faction,
                    tunnelThing = spawner,
                });

                Log.Message($"[WorldOfRim] Tunnel spawner placed at {cell}, pawn will emerge in {delayTicks} ticks");
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Tunnel spawn failed, spawning directly: " + ex.Message);
                GenSpawn.Spawn(pawn, cell, map, WipeMode.Vanish);
                if (isEnemy && pawn.Faction != null)
                    SetupRaidBehavior(pawn, pawn.Faction, map);
            }
        }

        private void ProcessDeferredSpawns()
        {
            int currentTick = Find.TickManager.TicksGame;
            // The list is walked backwards so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = deferredSpawns.Count - 1; i >= 0; i--)
            {
                var ds = deferredSpawns[i];
                if (currentTick >= ds.spawnTick)
                {
                    // The entry is removed before the work, so a failing emergence is logged once
                    // instead of being retried on every tick.
                    deferredSpawns.RemoveAt(i);
                    try
                    {
                        // 빈 Hive 파괴
                        if (ds.tunnelThing != null && !ds.tunnelThing.Destroyed)
                            ds.tunnelThing.Destroy(DestroyMode.Vanish);

                        // 흙먼지 이펙트
                        FleckMaker.ThrowDustPuffThick(ds.cell.ToVector3Shifted(), ds.map, 3f,
                            new Color(0.55f, 0.45f, 0.35f)); // mud brown tint
                        SoundDefOf.Roof_Collapse.PlayOneShot(new TargetInfo(ds.cell, ds.map));

                        // 스탠더블 셀 찾기
                        IntVec3 spawnPos = ds.cell;
                        // When the tunnel cell is not standable, the code looks for a standable,
                        // unfogged cell within 10 cells. If none is found, it keeps the original
                        // cell.
                        if (!GenGrid.Standable(ds.cell, ds.map))
                        {
                            if (!CellFinder.TryFindRandomCellNear(ds.cell, ds.map, 10,
                                (IntVec3 c) => GenGrid.Standable(c, ds.map) && !c.Fogged(ds.map),
                                out spawnPos))
                            {
                                spawnPos = ds.cell;
                            }
                        }

                        // 폰 스폰
                        GenSpawn.Spawn(ds.pawn, spawnPos, ds.map, WipeMode.Vanish);

                        // 적대 폰이면 레이드 AI 부여
                        if (ds.isEnemy && ds.faction != null)
                            SetupRaidBehavior(ds.pawn, ds.faction, ds.map);

                        // Jump to the emergence location
                        CameraJumper.TryJump(new GlobalTargetInfo(ds.cell, ds.map));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("[WorldOfRim] Deferred spawn failed: " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// SpawnRequest carries one parsed request from the polling thread to the main thread
        /// through spawnQueue.
        /// </summary>
        private class SpawnRequest
        {
            public string requestId;
            public string twitchId;
            public string pawnName;
            public string pawnConfigJson;
            public TwitchInfo twitchInfo;
            public SpawnMethod spawnMethod;
        }

        /// <summary>
        /// DeadPawnReport holds the strings read from game objects on the main thread, so the
        /// report thread never touches pawns.
        /// </summary>
        private class DeadPawnReport
        {
            public string twitchId;
            public string nickname;
            public string viewerName;
            public string gameId;
        }

        /// <summary>
        /// DeferredSpawn is one pending tunnel emergence: the pawn, where and when it appears, its
        /// optional raid faction, and the spawner to remove.
        /// </summary>
        private class DeferredSpawn
        {
            public Pawn pawn;
            public IntVec3 cell;
            public Map map;
            public int spawnTick;
            public bool isEnemy;
            public Faction faction;
            public Thing tunnelThing;
        }

        /// <summary>
        /// tickCounter counts ticks toward the next request poll.
        /// </summary>
        private int tickCounter;
        private const int PollIntervalTicks = 300; // 5 seconds at 60 ticks/sec
        /// <summary>
        /// polling is volatile because the worker thread clears it while the main thread reads it.
        /// </summary>
        private volatile bool polling;
        private int resurrectTickCounter;
        private const int ResurrectPollTicks = 300;
        private volatile bool resurrectPolling;
        private int deathCheckTickCounter;
        private const int DeathCheckTicks = 180;

        /// <summary>
        /// reportedDeadPawns holds registry keys of pawns whose death has already been sent. It is
        /// used on the main thread only.
        /// </summary>
        private readonly HashSet<int> reportedDeadPawns = new HashSet<int>();

        private readonly Queue<SpawnRequest> spawnQueue = new Queue<SpawnRequest>();
        private readonly object queueLock = new object();
        /// <summary>
        /// handledRequestIds holds request ids already taken by the request poll during this
        /// session, and stalledRequestIds those of them that a later poll read as pending again;
        /// both are locked on handledRequestIds. handledResurrectIds holds those taken by the
        /// resurrection poll and is locked on itself.
        /// </summary>
        private readonly HashSet<string> handledRequestIds = new HashSet<string>();
        private readonly HashSet<string> stalledRequestIds = new HashSet<string>();
        private readonly HashSet<string> handledResurrectIds = new HashSet<string>();

        /// <summary>
        /// deferredSpawns is filled by SpawnPawn and drained by ProcessDeferredSpawns, both on the
        /// main thread, so it needs no lock.
        /// </summary>
        private readonly List<DeferredSpawn> deferredSpawns = new List<DeferredSpawn>();
        /// <summary>
        /// _pawnGenTriggered makes the tick's one-time pawn generation run once for this component
        /// instance.
        /// </summary>
        private bool _pawnGenTriggered = false;
    }
}
