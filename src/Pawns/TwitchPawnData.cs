/*
 * Keeps, for the current game, a map from pawn thingIDNumber to TwitchInfo plus a reverse map from
 * Twitch id to thingIDNumber, both written to the save. The static Instance points to the latest
 * constructed or initialized component. Registrations made while it is still null wait in a static
 * list until FinalizeInit applies them. Looking up by Twitch id first resolves the stored number,
 * then scans map pawns and world pawns for it.
 */
using System.Collections.Generic;
using RimWorld.Planet;
using Verse;

namespace WorldOfRim.Pawns
{
    public class TwitchPawnData : GameComponent
    {
        /// <summary>
        /// Assigned in the constructor and again in FinalizeInit.
        /// </summary>
        public static TwitchPawnData Instance { get; private set; }

        /// <summary>
        /// Keyed by thingIDNumber, so registering the same pawn again replaces its info.
        /// </summary>
        private Dictionary<int, TwitchInfo> registry = new Dictionary<int, TwitchInfo>();
        /// <summary>
        /// Holds one pawn per Twitch id. A later registration with the same id overwrites the
        /// earlier mapping.
        /// </summary>
        private Dictionary<string, int> twitchIdToThingId = new Dictionary<string, int>();

        public TwitchPawnData(Game game)
        {
            Instance = this;
        }

        public void RegisterPawn(Pawn pawn, TwitchInfo info)
        {
            if (pawn == null || info == null) return;
            registry[pawn.thingIDNumber] = info;
            if (!string.IsNullOrEmpty(info.twitchId))
            {
                twitchIdToThingId[info.twitchId] = pawn.thingIDNumber;
            }
        }

        /// <summary>
        /// Removes the reverse entry using the id stored in the registered info, when it still
        /// points to this pawn, then the pawn entry. Pawns that were never registered are ignored.
        /// </summary>
        public void UnregisterPawn(Pawn pawn)
        {
            if (pawn == null) return;
            if (registry.TryGetValue(pawn.thingIDNumber, out TwitchInfo info))
            {
                if (!string.IsNullOrEmpty(info.twitchId)
                    && twitchIdToThingId.TryGetValue(info.twitchId, out int mapped) && mapped == pawn.thingIDNumber)
                {
                    twitchIdToThingId.Remove(info.twitchId);
                }
                registry.Remove(pawn.thingIDNumber);
            }
        }

        public TwitchInfo GetTwitchInfo(Pawn pawn)
        {
            if (pawn == null) return null;
            registry.TryGetValue(pawn.thingIDNumber, out TwitchInfo info);
            return info;
        }

        /// <summary>
        /// Returns the live dictionary itself, so changes made by callers alter the registry.
        /// </summary>
        public Dictionary<int, TwitchInfo> GetAllRegistered()
        {
            return registry;
        }

        /// <summary>
        /// Resolves the stored thingIDNumber, then scans every pawn on every map, followed by all
        /// world pawns, dead ones included. It returns null when the id is unknown or no pawn with
        /// that number is found.
        /// </summary>
        public Pawn FindPawnByTwitchId(string twitchId)
        {
            if (string.IsNullOrEmpty(twitchId)) return null;
            if (!twitchIdToThingId.TryGetValue(twitchId, out int thingId)) return null;

            if (Find.Maps != null)
            {
                foreach (Map map in Find.Maps)
                {
                    foreach (Pawn pawn in map.mapPawns.AllPawns)
                    {
                        if (pawn.thingIDNumber == thingId) return pawn;
                    }
                }
            }

            foreach (Pawn pawn in Find.WorldPawns.AllPawnsAliveOrDead)
            {
                if (pawn.thingIDNumber == thingId) return pawn;
            }

            return null;
        }

        // Queue for pawns registered before TwitchPawnData.Instance exists
        private static readonly List<PendingRegistration> pendingRegistrations =
            new List<PendingRegistration>();

        /// <summary>
        /// Pairs a pawn with its info while no component instance exists.
        /// </summary>
        private struct PendingRegistration
        {
            public Pawn pawn;
            public TwitchInfo info;
        }

        /// <summary>
        /// Registers at once when an instance exists and queues otherwise. A null pawn or null info
        /// is dropped in both cases.
        /// </summary>
        public static void RegisterOrQueue(Pawn pawn, TwitchInfo info)
        {
            if (pawn == null || info == null) return;
            if (Instance != null)
            {
                Instance.RegisterPawn(pawn, info);
            }
            else
            {
                pendingRegistrations.Add(new PendingRegistration
                {
                    pawn = pawn,
                    info = info
                });
            }
        }

        public bool TryGetInfo(Pawn pawn, out TwitchInfo info)
        {
            info = null;
            if (pawn == null) return false;
            return registry.TryGetValue(pawn.thingIDNumber, out info);
        }

        /// <summary>
        /// Each dictionary is saved as two parallel lists whose indexes match. In the LoadingVars
        /// pass, the one that reads the lists, both maps are rebuilt from them by pairing entries
        /// index by index, stopping at the shorter list, and a later duplicate key overwrites an
        /// earlier one.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            List<int> thingIds = new List<int>();
            List<TwitchInfo> infos = new List<TwitchInfo>();
            List<string> twitchIds = new List<string>();
            List<int> mappedIds = new List<int>();

            if (Scribe.mode == LoadSaveMode.Saving)
            {
                foreach (KeyValuePair<int, TwitchInfo> kvp in registry)
                {
                    thingIds.Add(kvp.Key);
                    infos.Add(kvp.Value);
                }
                foreach (KeyValuePair<string, int> kvp in twitchIdToThingId)
                {
                    twitchIds.Add(kvp.Key);
                    mappedIds.Add(kvp.Value);
                }
            }

            Scribe_Collections.Look(ref thingIds, "twitchPawnKeys", LookMode.Value);
            // LookMode.Deep runs each TwitchInfo's own ExposeData. The other lists hold plain
            // values.
            Scribe_Collections.Look(ref infos, "twitchPawnValues", LookMode.Deep);
            Scribe_Collections.Look(ref twitchIds, "twitchIdKeys", LookMode.Value);
            Scribe_Collections.Look(ref mappedIds, "twitchIdValues", LookMode.Value);

            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                registry = new Dictionary<int, TwitchInfo>();
                if (thingIds != null && infos != null)
                {
                    for (int i = 0; i < thingIds.Count && i < infos.Count; i++)
                    {
                        registry[thingIds[i]] = infos[i];
                    }
                }
                twitchIdToThingId = new Dictionary<string, int>();
                if (twitchIds != null && mappedIds != null)
                {
                    for (int i = 0; i < twitchIds.Count && i < mappedIds.Count; i++)
                    {
                        twitchIdToThingId[twitchIds[i]] = mappedIds[i];
                    }
                }
            }
        }

        /// <summary>
        /// Sets Instance, then applies the queued registrations, skipping any with a null pawn. It
        /// logs the number queued and clears the list so nothing is applied twice.
        /// </summary>
        public override void FinalizeInit()
        {
            base.FinalizeInit();
            Instance = this;
            if (pendingRegistrations.Count > 0)
            {
                foreach (PendingRegistration pr in pendingRegistrations)
                {
                    if (pr.pawn != null)
                        RegisterPawn(pr.pawn, pr.info);
                }
                Log.Message($"[WorldOfRim] Registered {pendingRegistrations.Count} pending Twitch pawns.");
                pendingRegistrations.Clear();
            }
        }
    }
}
