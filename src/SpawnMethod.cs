namespace WorldOfRim
{
    /// <summary>Pawn spawn method.</summary>
    public enum SpawnMethod
    {
        /// <summary>Queue for natural arrival.</summary>
        Queue = 0,

        /// <summary>Pawn walks in from the map edge</summary>
        EdgeWander = 1,

        WalkIn = 2,

        RefugeePod = 3,

        /// <summary>Drop pod arrival event</summary>
        DropPod = 4,

        /// <summary>Stranger in Black visit event</summary>
        StrangerInBlack = 5,

        /// <summary>Infestation subterranean spawn</summary>
        Infestation = 6,

        /// <summary>Shuttle arrival event</summary>
        Shuttle = 7,

        /// <summary>Hostile raid: pawn walks in from map edge</summary>
        RaidEdgeWalk = 8,

        /// <summary>Hostile raid: drop pod insertion</summary>
        RaidDropPod = 9,

        /// <summary>Hostile raid: infestation subterranean spawn</summary>
        RaidInfestation = 10,

        /// <summary>Hostile raid: shuttle landing</summary>
        RaidShuttle = 11,

        /// <summary>Hostile raid: siege</summary>
        Siege = 12
    }
}
