/*
 * Declares the player-state contract: settable root count and abilities, read-only tallies and
 * entity, quest completion, and events for stormpods, roots, geysers and abilities.
 */
using System;
using PeltaTro.Elements;
using OpacsData;
using OpacsPhysics;
namespace PeltaTro.Components
{
    public interface IPlayerService
    {
        int RootCount { get; set; }
        Ability Abilities { get; set; }

        int Deaths { get; }
        bool IsOverTopine { get; }

        PlayerEntity PlayerEntity { get; }

        void CompletedQuest();

        TimeSpan TimePlayed { get; }
        int TotalRoots { get; }

        event EventHandler<StormpodEventArgs> StormpodDetonated;
        event EventHandler<RootCollectedEventArgs> RootCollected;
        event EventHandler<GeyserEventArgs> GeyserJumped;
        event EventHandler AbilityCollected;
    }
}
