/*
 * Tracks three one-time quests as public static flags. Each quest is awarded once, when the
 * player's bounding rectangle first overlaps a fixed room rectangle. Each Process method is
 * independent and can be called repeatedly, because its flag makes any later overlap do nothing.
 * The flags are static, so they last for the whole process; only Reset clears them, which lets
 * each quest be awarded again.
 */
using Microsoft.Xna.Framework;
using PeltaTro.Components;
using OpacsPhysics;

namespace PeltaTro
{
    public static class QuestLogic
    {
        public static bool IsBigMushroomFound = false;
        public static bool HasSpelledYalta = false;
        public static bool HasMassagedVos = false;

        public static void Reset()
        {
            IsBigMushroomFound = false;
            HasSpelledYalta = false;
            HasMassagedVos = false;
        }

        /// <summary>
        /// The room rectangle is rebuilt from constants on every call, so the room cannot move at
        /// run time.
        /// </summary>
        public static void ProcessMushroomLevel(IPlayerService player)
        {
            BoundingRectangle mushroomRoomBB =
                BoundingRectangle.Calculate(
                    new Vector2(2826, 2017),
                new Vector2(220, 272));

            if (player.PlayerEntity.BoundingRectangle.Intersects(
                mushroomRoomBB) &&
                !IsBigMushroomFound)
            {
                // CompletedQuest runs before the flag is set. If it throws, the flag stays false
                // and the next call tries again.
                player.CompletedQuest();
                IsBigMushroomFound = true;
            }
        }

        public static void ProcessYaltaLevel(IPlayerService player)
        {
            // Calculate the axis aligned bounding rectangle of the spell room
            BoundingRectangle spellRoomBB =
                BoundingRectangle.Calculate(
                    new Vector2(384.0f, 1920.0f),
                new Vector2(512.0f, 256.0f));

            // Same pattern as the mushroom room: overlap plus an unset flag awards the quest once.
            if (player.PlayerEntity.BoundingRectangle.Intersects(
                spellRoomBB) &&
                !HasSpelledYalta) // did player already complete quest
            {
                player.CompletedQuest();
                HasSpelledYalta = true;
            }
        }

        public static void ProcessMassageLevel(IPlayerService player)
        {
            // Calculate the axis aligned bounding rectangle of the massage room
            BoundingRectangle vosBB =
                BoundingRectangle.Calculate(
                    new Vector2(2752.0f, 512.0f),
                new Vector2(512.0f, 256.0f));

            // Awarded only on the first overlap; after that the set flag short-circuits the check.
            if (player.PlayerEntity.BoundingRectangle.Intersects(
                vosBB) &&
                !HasMassagedVos) // did player already complete quest
            {
                player.CompletedQuest();
                HasMassagedVos = true;
            }
        }
    }
}
