namespace WorldOfRim.Pawns
{
    /// <summary>Build context for pawn generation.</summary>
    public enum PawnBuildContext
    {
        /// <summary>During game setup (Faction.OfPlayer/NonHostilePlayerSided may be null)</summary>
        PreGame = 0,
        /// <summary>After map generation (safe to access factions)</summary>
        InGame = 1
    }
}
